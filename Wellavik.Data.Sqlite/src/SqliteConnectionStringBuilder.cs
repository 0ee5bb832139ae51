/*
 * Parses and builds connection strings with a fixed set of keywords. Each keyword and its aliases
 * map case-insensitively to one canonical name. Every typed property keeps its value in a field
 * and also writes it to the base dictionary under the canonical name, so the generated text always
 * uses canonical names. The indexer converts incoming values and routes them through those
 * properties. Remove and Clear restore the field defaults: empty text, the default enum members,
 * pooling on and a 30-second timeout.
 */
using System.Collections;
using System.Data.Common;
using System.Globalization;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Die Anschlusskette: <c>Data Source</c>, <c>Mode</c>, <c>Cache</c>, <c>Password</c>,
/// <c>Pooling</c> und <c>Default Timeout</c>. Ein unbekannter Schlüssel wirft.
/// </summary>
public sealed class SqliteConnectionStringBuilder : DbConnectionStringBuilder
{
    /// <summary>
    /// Maps every accepted spelling to its canonical key: "filename" and "DataSource" both become
    /// "Data Source", and "Command Timeout" becomes "Default Timeout".
    /// </summary>
    private static readonly Dictionary<string, string> Schluessel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Data Source"] = "Data Source",
        ["DataSource"] = "Data Source",
        ["Filename"] = "Data Source",
        ["Mode"] = "Mode",
        ["Cache"] = "Cache",
        ["Password"] = "Password",
        ["Pooling"] = "Pooling",
        ["Default Timeout"] = "Default Timeout",
        ["DefaultTimeout"] = "Default Timeout",
        ["Command Timeout"] = "Default Timeout",
    };

    private string _quelle = string.Empty;
    private SqliteOpenMode _modus;
    private SqliteCacheMode _cache;
    private string _kennwort = string.Empty;
    private bool _pool = true;
    private int _frist = 30;

    /// <summary>Eine leere Kette.</summary>
    public SqliteConnectionStringBuilder()
    {
    }

    /// <summary>Eine Kette aus ihrem Text.</summary>
    public SqliteConnectionStringBuilder(string? connectionString)
    {
        ConnectionString = connectionString;
    }

    /// <summary>Der Pfad der Datei.</summary>
    public string DataSource
    {
        get => _quelle;
        // The chained assignment stores the value in the field and in the base dictionary. A null
        // value is stored as empty text.
        set => base["Data Source"] = _quelle = value ?? string.Empty;
    }

    /// <summary>Wie die Datei geöffnet wird.</summary>
    public SqliteOpenMode Mode
    {
        get => _modus;
        set => base["Mode"] = _modus = value;
    }

    /// <summary>Die Art des Seitencaches.</summary>
    public SqliteCacheMode Cache
    {
        get => _cache;
        set => base["Cache"] = _cache = value;
    }

    /// <summary>Das Kennwort einer verschlüsselten Datei.</summary>
    public string Password
    {
        get => _kennwort;
        set => base["Password"] = _kennwort = value ?? string.Empty;
    }

    /// <summary>Ob geöffnete Dateien in einem Pool bleiben.</summary>
    public bool Pooling
    {
        get => _pool;
        set => base["Pooling"] = _pool = value;
    }

    /// <summary>Die Standardfrist der Befehle in Sekunden.</summary>
    public int DefaultTimeout
    {
        get => _frist;
        set => base["Default Timeout"] = _frist = value;
    }

    /// <inheritdoc/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override object this[string keyword]
    {
        // Norm has already rejected unknown keywords, so the default arm covers only "Default
        // Timeout".
        get => Norm(keyword) switch
        {
            "Data Source" => DataSource,
            "Mode" => Mode,
            "Cache" => Cache,
            "Password" => Password,
            "Pooling" => Pooling,
            _ => DefaultTimeout,
        };
        set
        {
            string schluessel = Norm(keyword);
            // Assigning null removes the key, which also resets its field to the default.
            if (value is null)
            {
                Remove(schluessel);
                return;
            }
            switch (schluessel)
            {
                case "Data Source":
                    // Values are converted with the invariant culture. For example,
                    // "Pooling=False" yields false, and "Command Timeout=60" sets DefaultTimeout
                    // to 60. An unconvertible value throws from Convert.
                    DataSource = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                    break;
                case "Mode":
                    Mode = Aufzaehlung<SqliteOpenMode>(value, keyword);
                    break;
                case "Cache":
                    Cache = Aufzaehlung<SqliteCacheMode>(value, keyword);
                    break;
                case "Password":
                    Password = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                    break;
                case "Pooling":
                    Pooling = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    break;
                default:
                    DefaultTimeout = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    break;
            }
        }
    }

    /// <inheritdoc/>
    public override bool Remove(string keyword)
    {
        // Resets the field and removes the entry under its canonical name, so removing "Filename"
        // clears "Data Source". An unknown keyword throws in Norm.
        string schluessel = Norm(keyword);
        switch (schluessel)
        {
            case "Data Source": _quelle = string.Empty; break;
            case "Mode": _modus = default; break;
            case "Cache": _cache = default; break;
            case "Password": _kennwort = string.Empty; break;
            case "Pooling": _pool = true; break;
            default: _frist = 30; break;
        }
        return base.Remove(schluessel);
    }

    /// <inheritdoc/>
    public override void Clear()
    {
        base.Clear();
        _quelle = string.Empty;
        _modus = default;
        _cache = default;
        _kennwort = string.Empty;
        _pool = true;
        _frist = 30;
    }

    /// <inheritdoc/>
    public override bool ContainsKey(string keyword)
        => Schluessel.TryGetValue(keyword, out string? s) && base.ContainsKey(s);

    /// <inheritdoc/>
    public override bool TryGetValue(string keyword, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out object? value)
    {
        // A known keyword yields true even when it was never set, and returns the field's default:
        // "Pooling" on an empty builder gives true.
        if (!Schluessel.ContainsKey(keyword))
        {
            value = null;
            return false;
        }
        value = this[keyword];
        return true;
    }

    /// <summary>Die Kette ohne das Kennwort, wie eine geöffnete Verbindung sie zeigt.</summary>
    internal static string OhneKennwort(string kette)
    {
        // If the text has no password key, the original text is returned unchanged. Otherwise the
        // text is rebuilt from the parsed keys and their canonical names.
        var b = new SqliteConnectionStringBuilder(kette);
        if (!b.ContainsKey("Password"))
            return kette;
        b.Remove("Password");
        return b.ConnectionString;
    }

    private static string Norm(string keyword)
    {
        ArgumentNullException.ThrowIfNull(keyword);
        return Schluessel.TryGetValue(keyword, out string? s)
            ? s
            : throw new ArgumentException($"Der Schlüssel „{keyword}“ wird nicht unterstützt.", nameof(keyword));
    }

    /// <summary>
    /// Accepts an enum value directly, or text parsed without regard to case. IsDefined rejects
    /// text that parses as a number naming no member.
    /// </summary>
    private static T Aufzaehlung<T>(object wert, string keyword) where T : struct, Enum
    {
        if (wert is T t)
            return t;
        string text = Convert.ToString(wert, CultureInfo.InvariantCulture)!;
        return Enum.TryParse(text, ignoreCase: true, out T e) && Enum.IsDefined(e)
            ? e
            : throw new ArgumentException($"„{text}“ ist kein Wert für {keyword}.", nameof(wert));
    }
}
