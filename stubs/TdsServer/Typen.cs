// Steht für einen TDS-Server: wählt für die Spalten, die SQLite liefert, TDS-Typen, aus dem erklärten
// Spaltentyp oder, bei Ausdrücken, aus den Werten. Für MelsaNo tragen JSON und BOOLEAN ihren
// Benutzertyp und DECFLOAT, INTERVAL, ARRAY, MULTISET und ROW gehen als UDT mit ihrer Textform.
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Wellavik.TdsServer;

internal static partial class Typen
{
    /// <summary>Der Benutzertyp, an dem der Treiber eine nvarchar-Spalte als JSON und eine bit-Spalte als BOOLEAN erkennt.</summary>
    private const uint Json = 244, Boolean = 16;

    public static List<(string Name, Spaltentyp Typ)> Spalten(SqliteConnection sqlite, SqliteDataReader leser, List<object?[]> zeilen, bool ksql)
    {
        var erklaert = Erklaert(sqlite, leser);
        var spalten = new List<(string, Spaltentyp)>();
        for (var i = 0; i < leser.FieldCount; i++)
        {
            var werte = zeilen.Select(z => z[i]).Where(w => w is not null).ToList();
            // A column computed from an expression takes its type from its first non-null value,
            // while SQL Server derives the type from the expression itself.
            var typ = erklaert[i] is { } text ? AusText(text, ksql) : AusWert(werte.FirstOrDefault());
            // A column whose values do not all convert to its type is sent as nvarchar instead;
            // SQL Server always sends the column's own type.
            if (!Passt(typ, werte)) typ = new Spaltentyp(Spaltentyp.NVarChar, 8000, Benutzertyp: typ.Benutzertyp == Json ? Json : 0);
            if (typ.Tds is Spaltentyp.NVarChar or Spaltentyp.VarBinary && werte.Any(w => (w is byte[] b ? b.Length : Antwort.Text(w!).Length * 2) > 8000))
                typ = typ with { Laenge = 0xFFFF };
            spalten.Add((leser.GetName(i), typ));
        }
        return spalten;
    }

    /// <summary>Die Spalten einer Tabelle nach ihren erklärten Typen (für den Massenkopierer).</summary>
    public static List<(string Name, Spaltentyp Typ)> Tabellenspalten(SqliteConnection sqlite, string tabelle, bool ksql)
    {
        var spalten = new List<(string, Spaltentyp)>();
        using var befehl = sqlite.CreateCommand();
        befehl.CommandText = "SELECT name, type FROM pragma_table_info(@t)";
        befehl.Parameters.AddWithValue("@t", tabelle);
        using var leser = befehl.ExecuteReader();
        while (leser.Read())
        {
            var typ = AusText(leser.GetString(1), ksql);
            spalten.Add((leser.GetString(0), typ.Tds == Spaltentyp.Udt ? new Spaltentyp(Spaltentyp.NVarChar, 0xFFFF) : typ));
        }
        return spalten;
    }

    /// <summary>Der erklärte Typ je Spalte: aus der Tabelle, aus der sie stammt; null bei einem Ausdruck.</summary>
    private static string?[] Erklaert(SqliteConnection sqlite, SqliteDataReader leser)
    {
        var typen = new string?[leser.FieldCount];
        var schema = leser.GetSchemaTable();
        for (var i = 0; i < typen.Length; i++)
        {
            if (schema.Rows[i]["BaseTableName"] is not string tabelle || schema.Rows[i]["BaseColumnName"] is not string spalte || tabelle.Length == 0) continue;
            using var befehl = sqlite.CreateCommand();
            befehl.CommandText = "SELECT type FROM pragma_table_info(@t) WHERE name = @s";
            befehl.Parameters.AddWithValue("@t", tabelle);
            befehl.Parameters.AddWithValue("@s", spalte);
            typen[i] = befehl.ExecuteScalar() is string text && text.Length > 0 ? text : null;
        }
        return typen;
    }

    [GeneratedRegex(@"\((?<p>\d+)(\s*,\s*(?<s>\d+))?\)")]
    private static partial Regex Stellen();

    [GeneratedRegex(@"\b(ARRAY|MULTISET)\b|^ROW\s*\(", RegexOptions.IgnoreCase)]
    private static partial Regex Sammlung();

    /// <summary>Der TDS-Typ zu einem erklärten Typ.</summary>
    public static Spaltentyp AusText(string text, bool ksql)
    {
        text = text.Trim().Trim('"', '\'', '[', ']', '`');
        var wort = Regex.Match(text, @"^\w+").Value.ToLowerInvariant();
        if (ksql)
        {
            if (wort == "json") return new(Spaltentyp.NVarChar, 8000, Benutzertyp: Json);
            if (wort == "boolean") return new(Spaltentyp.BitN, 1, Benutzertyp: Boolean);
            if (wort is "decfloat" or "interval" || Sammlung().IsMatch(text))
            {
                var klasse = wort switch { "decfloat" => "KsqlDecfloat", "interval" => "KsqlInterval", "row" => "KsqlRow", _ => Regex.IsMatch(text, @"\bMULTISET\s*$", RegexOptions.IgnoreCase) ? "KsqlMultiset" : "KsqlArray" };
                return new(Spaltentyp.Udt, 0xFFFF, UdtName: text, UdtKlasse: $"Wellavik.Data.Ksql.{klasse}, Wellavik.Data.Ksql");
            }
        }
        var stellen = Stellen().Match(text);
        byte Zahl(string gruppe, byte vorgabe) => stellen.Groups[gruppe].Success ? byte.Parse(stellen.Groups[gruppe].Value, CultureInfo.InvariantCulture) : vorgabe;
        // Unlike SQL Server, real goes out as an 8-byte float rather than 4 bytes, money as
        // decimal(19,4) rather than money, and datetime and smalldatetime as datetime2 rather than
        // their own types.
        return wort switch
        {
            "bit" or "boolean" or "bool" => new(Spaltentyp.BitN, 1),
            "tinyint" => new(Spaltentyp.IntN, 1),
            "smallint" => new(Spaltentyp.IntN, 2),
            "int" or "integer" or "mediumint" => new(Spaltentyp.IntN, 4),
            "bigint" => new(Spaltentyp.IntN, 8),
            "real" or "float" or "double" => new(Spaltentyp.FltN, 8),
            "decimal" or "numeric" or "dec" => new(Spaltentyp.DecimalN, 17, Zahl("p", 18), Zahl("s", 0)),
            "money" => new(Spaltentyp.DecimalN, 17, 19, 4),
            "date" => new(Spaltentyp.DateN),
            "datetime" or "datetime2" or "smalldatetime" or "timestamp" => new(Spaltentyp.DateTime2N),
            "binary" or "varbinary" or "blob" or "image" => new(Spaltentyp.VarBinary, 8000),
            _ => new(Spaltentyp.NVarChar, 8000),
        };
    }

    private static Spaltentyp AusWert(object? wert) => wert switch
    {
        long => new(Spaltentyp.IntN, 8),
        double => new(Spaltentyp.FltN, 8),
        byte[] => new(Spaltentyp.VarBinary, 8000),
        _ => new(Spaltentyp.NVarChar, 8000),
    };

    /// <summary>Ob alle Werte sich in den Typ wandeln lassen (SQLite nimmt in jede Spalte jeden Wert).</summary>
    private static bool Passt(Spaltentyp typ, List<object?> werte)
    {
        try
        {
            foreach (var wert in werte) Wandle(typ, wert);
            return true;
        }
        catch (Exception fehler) when (fehler is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    public static object?[] Wandle(IReadOnlyList<Spaltentyp> typen, object?[] zeile) => [.. zeile.Select((w, i) => Wandle(typen[i], w))];

    private static object? Wandle(Spaltentyp typ, object? wert)
    {
        if (wert is null) return null;
        var inv = CultureInfo.InvariantCulture;
        return typ.Tds switch
        {
            Spaltentyp.IntN => typ.Laenge switch
            {
                1 => Convert.ToByte(wert, inv),
                2 => Convert.ToInt16(wert, inv),
                4 => Convert.ToInt32(wert, inv),
                _ => Convert.ToInt64(wert, inv),
            },
            Spaltentyp.BitN => wert switch
            {
                long zahl => zahl != 0,
                string text => text.ToLowerInvariant() switch { "true" or "t" or "1" => true, "false" or "f" or "0" => false, _ => throw new FormatException() },
                _ => Convert.ToBoolean(wert, inv),
            },
            Spaltentyp.FltN => Convert.ToDouble(wert, inv),
            Spaltentyp.DecimalN => decimal.Parse(Antwort.Text(wert), NumberStyles.Float, inv),
            Spaltentyp.DateTime2N or Spaltentyp.DateN => wert is string text ? DateTime.Parse(text, inv) : throw new FormatException(),
            _ => wert,
        };
    }
}
