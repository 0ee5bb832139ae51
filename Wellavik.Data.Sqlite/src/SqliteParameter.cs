namespace Wellavik.Data.Sqlite;

using System.Data;
using System.Data.Common;

using Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Der Parameter, den ein Befehl einfügt.
/// </summary>
/// <remarks>
/// <para>
/// Über dem Parameter aus <see cref="DbParameter"/> hat er SQLites Speicherklassen. Fehlt ein
/// <see cref="SqliteType"/>, wird er aus dem Wert abgeleitet; <see cref="DbType"/> wird dafür nicht gelesen.
/// </para>
/// <para>
/// <see cref="Size"/>, <see cref="IsNullable"/>, <see cref="SourceColumn"/> und
/// <see cref="SourceColumnNullMapping"/> werden nur gespeichert; <see cref="Direction"/> kennt nur
/// <see cref="ParameterDirection.Input"/>.
/// </para>
/// </remarks>
public sealed class SqliteParameter : DbParameter
{
    /// <summary>
    /// Starts empty and the setter turns null into empty, so name lookups never compare against a
    /// null name.
    /// </summary>
    private string _name = string.Empty;
    /// <summary>
    /// Same null-to-empty rule as the name; the value is only stored.
    /// </summary>
    private string _quellspalte = string.Empty;
    /// <summary>
    /// Null means the type is derived from Value. Once set, the type sticks until ResetDbType.
    /// Strings, numbers, bools, enums, decimals and byte arrays still bind by their runtime type,
    /// so a string under Integer binds as text.
    /// </summary>
    private SqliteType? _typ;

    /// <summary>
    /// Legt einen Parameter ohne Namen und ohne Wert an; solange kein Typ gesetzt ist, wird er aus dem Wert
    /// abgeleitet.
    /// </summary>
    public SqliteParameter() { }

    /// <summary>
    /// Legt einen Parameter mit einem Namen und einem Wert an.
    /// </summary>
    /// <param name="name">Der Name, der im Befehlstext steht.</param>
    /// <param name="value">Der Wert; <see cref="DBNull.Value"/> wird NULL.</param>
    public SqliteParameter(string name, object value)
    {
        ParameterName = name;
        // Value is kept as given. Its runtime type decides both the derived SqliteType and the
        // bound form, and a null here makes binding throw.
        Value = value;
    }

    /// <summary>
    /// Legt einen Parameter mit einem Namen und einem Typ an.
    /// </summary>
    /// <param name="name">Der Name, der im Befehlstext steht.</param>
    /// <param name="type">Der SQLite‑Typ, der für ihn gilt.</param>
    public SqliteParameter(string name, SqliteType type)
    {
        ParameterName = name;
        // Value stays null, so binding throws until a value is assigned; NULL needs DBNull.Value.
        SqliteType = type;
    }

    /// <summary>
    /// Sagt, was für einen Wert der Parameter erwartet; steht keiner fest, wird er aus dem Wert abgeleitet.
    /// </summary>
    /// <remarks>
    /// Die Ableitung: ein Ganzzahltyp, <see cref="bool"/> und <see cref="System.Enum"/> sind INTEGER,
    /// Fließkommatypen sind REAL, ein Byte‑Array ist BLOB, das Übrige ist TEXT. Ein gesetzter Typ wählt für
    /// Zeichen, Zeiten und Guids, wie der Wert gebunden wird.
    /// </remarks>
    public SqliteType SqliteType
    {
        // The type is worked out again on every read, so with none set it follows Value's current
        // runtime type and changes when a new value is assigned. AlsWert asks this getter only for
        // char, dates, times, TimeSpan and Guid. With nothing set, these derive Text and bind as
        // text, so only an explicit Integer, Real or Blob picks the code point, the day-based
        // number or the byte form. For example, a TimeOnly of 06:00 under Real binds as 0.25 of a
        // day.
        get => _typ ?? Ableite(Value);
        set => _typ = value;
    }

    /// <inheritdoc cref="DbParameter.Direction"/>
    /// <exception cref="ArgumentException"><paramref name="value"/>.</exception>
    /// <remarks>
    /// Nur <see cref="ParameterDirection.Input"/>: SQLite kennt keine Rückgabe durch den Parameter aus dem Befehl heraus.
    /// </remarks>
    public override ParameterDirection Direction
    {
        get => ParameterDirection.Input;
        set
        {
            // Input is accepted and nothing is stored, since the getter always answers Input.
            if (value != ParameterDirection.Input)
                throw new ArgumentException($"Die Richtung {value} wird nicht unterstützt; SQLite kennt nur Eingabeparameter.", nameof(value));
        }
    }

    /// <inheritdoc cref="DbParameter.DbType"/>
    /// <remarks>
    /// Nur im Gedächtnis; der SQLite‑Typ eines Parameters ohne <see cref="SqliteType"/> wird aus dem
    /// <b>Wert</b> abgeleitet, nicht aus <see cref="DbType"/>.
    /// </remarks>
    public override DbType DbType { get; set; } = DbType.String;

    /// <inheritdoc cref="DbParameter.IsNullable"/>
    /// <remarks>Nur im Gedächtnis.</remarks>
    public override bool IsNullable { get; set; }

    /// <inheritdoc cref="DbParameter.ParameterName"/>
    public override string ParameterName { get => _name; [param: System.Diagnostics.CodeAnalysis.AllowNull] set => _name = value ?? string.Empty; }

    /// <inheritdoc cref="DbParameter.Size"/>
    /// <remarks>Nur im Gedächtnis; SQLite nutzt eine mitgegebene Größe nirgends.</remarks>
    public override int Size { get; set; }

    /// <inheritdoc cref="DbParameter.SourceColumn"/>
    /// <remarks>Nur im Gedächtnis.</remarks>
    public override string SourceColumn { get => _quellspalte; [param: System.Diagnostics.CodeAnalysis.AllowNull] set => _quellspalte = value ?? string.Empty; }

    /// <inheritdoc cref="DbParameter.SourceColumnNullMapping"/>
    /// <remarks>Nur im Gedächtnis.</remarks>
    public override bool SourceColumnNullMapping { get; set; }

    /// <inheritdoc cref="DbParameter.Value"/>
    /// <remarks>
    /// <see cref="DBNull"/> ist NULL; null ist kein Wert und lässt das Binden scheitern. Die erlaubten Typen
    /// stehen bei <see cref="AlsWert"/>.
    /// </remarks>
    public override object Value { get; set; }

    /// <inheritdoc cref="DbParameter.ResetDbType"/>
    public override void ResetDbType()
    {
        // DbType is only remembered, so resetting it alone would leave binding unchanged.
        DbType = DbType.String;
        // Dropping the explicit type makes SqliteType derive from Value again; a Guid set to Blob
        // goes back to upper-case text binding.
        _typ = null;
    }

    /// <summary>
    /// Der Wert, wie er gebunden wird. Zeiten werden als Text oder – mit <see cref="SqliteType.Real"/> – als
    /// julianische Zahl gebunden, Dezimalzahlen als Text, Guids als Text oder Blob.
    /// </summary>
    /// <exception cref="InvalidOperationException">Der Parameter hat keinen Wert, für seinen Typ gibt es keine Abbildung, oder der Wert ist <see cref="double.NaN"/>.</exception>
    internal Wert AlsWert()
        => Value switch
        {
            null => throw new InvalidOperationException("Der Parameter „" + ParameterName + "“ hat keinen Wert; für NULL DBNull.Value setzen."),
            DBNull => Wert.Null,
            bool gesetzt => Wert.Ganzzahl(gesetzt ? 1 : 0),
            // Ganze werden Ganzzahl, was immer der Typ sonst sagt.
            byte or sbyte or short or ushort or int or uint or long => Wert.Ganzzahl(Convert.ToInt64(Value, System.Globalization.CultureInfo.InvariantCulture)),
            ulong unsigniert => Wert.Ganzzahl((long)unsigniert),
            char zeichen => SqliteType is SqliteType.Integer ? Wert.Ganzzahl(zeichen) : Wert.Text(zeichen.ToString()),
            float or double => Gleitzahl(Convert.ToDouble(Value, System.Globalization.CultureInfo.InvariantCulture)),
            decimal dezimal => Wert.Text(dezimal.ToString("0.0###########################", System.Globalization.CultureInfo.InvariantCulture)),
            string text => Wert.Text(text),
            byte[] bytes => Wert.Blob(bytes),
            DateTimeOffset zeitpunkt => SqliteType is SqliteType.Real ? Wert.Real(Zeit.Julianisch(zeitpunkt.UtcDateTime))
                : Wert.Text(zeitpunkt.ToString("yyyy\\-MM\\-dd HH\\:mm\\:ss.FFFFFFFzzz", System.Globalization.CultureInfo.InvariantCulture)),
            DateTime wandzeit when SqliteType is SqliteType.Real => Wert.Real(Zeit.Julianisch(wandzeit)),
            DateTime wandzeit => Wert.Text(wandzeit.ToString("yyyy\\-MM\\-dd HH\\:mm\\:ss.FFFFFFF", System.Globalization.CultureInfo.InvariantCulture)),
            DateOnly datum when SqliteType is SqliteType.Real => Wert.Real(Zeit.Julianisch(datum.ToDateTime(TimeOnly.MinValue))),
            DateOnly datum => Wert.Text(datum.ToString("yyyy\\-MM\\-dd", System.Globalization.CultureInfo.InvariantCulture)),
            TimeOnly uhrzeit when SqliteType is SqliteType.Real => Wert.Real(uhrzeit.ToTimeSpan().TotalDays),
            // Bruchteile der Sekunde nur, wenn es welche gibt.
            TimeOnly uhrzeit => Wert.Text(uhrzeit.Ticks % TimeSpan.TicksPerSecond is 0 ? uhrzeit.ToString("HH\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture) : uhrzeit.ToString("HH\\:mm\\:ss\\.fffffff", System.Globalization.CultureInfo.InvariantCulture)),
            TimeSpan dauer when SqliteType is SqliteType.Real => Wert.Real(dauer.TotalDays),
            TimeSpan dauer => Wert.Text(dauer.ToString("c", System.Globalization.CultureInfo.InvariantCulture)),
            Guid global when SqliteType is not SqliteType.Blob => Wert.Text(global.ToString().ToUpperInvariant()),
            Guid global => Wert.Blob(global.ToByteArray()),
            Enum gezählt => Wert.Ganzzahl(Convert.ToInt64(gezählt, System.Globalization.CultureInfo.InvariantCulture)),
            _ => throw new InvalidOperationException("Für den Typ " + Value.GetType().FullName + " des Parameters „" + ParameterName + "“ gibt es keine Abbildung auf SQLite.")
        };

    /// <summary>
    /// Bindet eine Gleitzahl als REAL. SQLite kann NaN nicht speichern; NaN ist daher ein Fehler, nicht NULL.
    /// </summary>
    private Wert Gleitzahl(double d)
        => double.IsNaN(d) ? throw new InvalidOperationException("Der Parameter „" + ParameterName + "“ ist NaN; SQLite kann NaN nicht speichern.") : Wert.Real(d);

    /// <summary>Den Typ nach dem Wert wählen: Ganzzahltyp, bool und Enum sind INTEGER, Fließkommatypen REAL, ein Byte‑Array BLOB, der Rest Text.</summary>
    private static SqliteType Ableite(object v) => v switch
    {
        null or DBNull => SqliteType.Text,
        bool or byte or sbyte or short or ushort or int or uint or long or ulong or Enum => SqliteType.Integer,
        float or double => SqliteType.Real,
        byte[] => SqliteType.Blob,
        _ => SqliteType.Text,
    };
}
