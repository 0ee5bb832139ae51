/*
 * Supplies the SQLite-specific pieces that editing needs: a dialect that pairs identifier quoting
 * with the value formatting below, conversion of an edited text value into an SQL literal chosen
 * by the column's type affinity, and column lists for one table or for the whole `main` catalog.
 * Both column readers run on the session connection, which they cast to SqliteConnection, and both
 * stop at a fixed number of entries.
 */
using System.Buffers;
using Wellavik.Data.Sqlite;
using Wellavik.Data.Sqlite.Schema;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Kleine Dienste für das Bearbeiten: SQL-Dialekt, Literale, Tabellenspalten und Katalog.
/// </summary>
internal static class Bearbeitung
{
    internal const string NurLesenGrund = "Die Datei ist nur lesend geöffnet (Stufe 1).";

    /// <summary>
    /// The shared editing code gets Literal below as its value formatter, so every value it writes
    /// passes through the affinity check there.
    /// </summary>
    internal static readonly SqlDialekt Dialekt = new(SqliteText.Bezeichner, Literal, Zeilenbegrenzung.LimitSuffix,
        "DEFAULT VALUES");

    private static readonly SearchValues<char> Hexziffern = SearchValues.Create(
        "0123456789abcdefABCDEF".AsSpan());

    /// <summary>
    /// Picks the literal form by affinity: null becomes NULL; on a BLOB column "0xAbCd" becomes
    /// X'AbCd', while "0xABC" (odd length) or "0xZZ" becomes a quoted text literal; on a NUMERIC,
    /// INTEGER or REAL column "-1.5e3" stays bare and "12a" is quoted.
    /// </summary>
    internal static string Literal(string? wert, Tabellenspalte spalte)
    {
        ArgumentNullException.ThrowIfNull(spalte);
        if (wert is null) return "NULL";
        var art = Affinitaet.Aus(spalte.Datentyp);
        if (art is Affinitaetsart.Blob && wert.Length >= 2 && wert.Length % 2 == 0 &&
            wert[0] == '0' && wert[1] is 'X' or 'x' &&
            !wert.AsSpan(2).ContainsAnyExcept(Hexziffern)) return "X'" + wert[2..] + "'";
        if (art is Affinitaetsart.Numeric or Affinitaetsart.Integer or Affinitaetsart.Real && IstZahl(wert)) return wert;
        return SqliteText.Literal(wert);
    }

    /// <summary>
    /// Allows an optional leading minus, then digits with at most one dot and at least one digit,
    /// then an optional exponent with an optional sign and at least one digit, and nothing after
    /// that: "1.", ".5" and "-2E+10" pass; "+1", "1e", "1.2.3" and "" fail.
    /// </summary>
    private static bool IstZahl(string wert)
    {
        var i = wert.StartsWith('-') ? 1 : 0;
        var ziffern = 0;
        var punkt = false;
        while (i < wert.Length && (char.IsAsciiDigit(wert[i]) || wert[i] == '.' && !punkt))
        {
            if (wert[i] == '.') punkt = true; else ziffern++;
            i++;
        }
        if (ziffern == 0) return false;
        if (i < wert.Length && wert[i] is 'E' or 'e')
        {
            i++;
            if (i < wert.Length && wert[i] is '+' or '-') i++;
            var ex = 0;
            while (i < wert.Length && char.IsAsciiDigit(wert[i])) { ex++; i++; }
            if (ex == 0) return false;
        }
        return i == wert.Length;
    }

    internal static string Tabellenname(Knoten tabelle)
    {
        var (db, name) = Baum.ObjektVon(tabelle);
        return SqliteText.Zweiteilig(db, name);
    }

    internal static async ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext,
        Knoten tabelle, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var (db, name) = Baum.ObjektVon(tabelle);
        var con = (SqliteConnection)kontext.Verbindung;
        var liste = new List<Tabellenspalte>();
        await using var befehl = con.CreateCommand();
        befehl.CommandText =
            """
            SELECT name, type, "notnull", pk, hidden FROM pragma_table_xinfo($o, $db)
            """;
        befehl.Parameters.AddWithValue("$o", name);
        befehl.Parameters.AddWithValue("$db", db);
        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // The cap is tested after each read, so no more than 1024 columns are returned.
        while (await leser.ReadAsync(ct).ConfigureAwait(false) && liste.Count < 1024)
        {
            // Versteckte Spalten (hidden = 1) gehören nicht ins Formular.
            if (leser.GetInt64(4) is 1) continue;
            // The third argument is true when notnull is 0, and the fourth is true for any
            // positive pk, which is the column's place in the primary key.
            liste.Add(new(leser.GetString(0), leser.GetString(1), leser.GetInt64(2) is 0, leser.GetInt64(3) > 0, false));
        }
        return liste;
    }

    // Katalog der Datenbank `main`: Spalten von Tabellen und Sichten, begrenzt; ein unlesbarer Teil fehlt.
    internal static async ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var con = (SqliteConnection)kontext.Verbindung;
        var liste = new List<Katalogspalte>();
        foreach (var o in con.Sitzung.Verbund.Katalog("main").Objekte)
        {
            // This is tested once per object, but a whole object's columns are added at once, so
            // the list can pass 20000; the final slice trims it back.
            if (liste.Count >= 20000) break;
            // Skips unreadable or columnless tables, shadow tables, and tables whose names start
            // with sqlite_ in any letter case.
            if (o is Tabellendefinition { Unlesbar: null, HatSpalten: true } t && !t.Schatten &&
                !t.Name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase))
            {
                liste.AddRange(t.Spalten.Where(s => s.Versteckt != 1)
                    .Select(s => new Katalogspalte("main", t.Name, s.Name, s.Typ)));
            }
            else if (o is Sichtdefinition s)
            {
                // Eine Sicht, deren Spalten sich nicht ermitteln lassen, fehlt im Katalog.
                IReadOnlyList<(string Name, string Typ)> projektion;
                try { projektion = await Baum.SichtspaltenOderNamenAsync(con, "main", s.Name, ct).ConfigureAwait(false); }
                catch (SqliteException) { continue; }
                // Types beginning with "Typ unbekannt" are stored as an empty type.
                liste.AddRange(projektion.Select(x => new Katalogspalte("main", s.Name, x.Name,
                    x.Typ.StartsWith("Typ unbekannt", StringComparison.Ordinal) ? string.Empty : x.Typ)));
            }
        }
        return liste.Count > 20000 ? liste[..20000] : liste;
    }
}
