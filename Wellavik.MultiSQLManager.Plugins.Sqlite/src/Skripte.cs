/*
 * Builds SQL script text for a table, view, index or trigger node on a SQLite connection.
 * ErzeugeAsync checks the requested kind against Arten and looks the object up by type and name in
 * the catalog of the node's database. It then writes a header line with a timestamp and notes, and
 * adds one of three bodies: the stored CREATE text through Erstellen and Haenge, a DROP IF EXISTS
 * through Loeschen, or a placeholder template built from column lists in VorlageAsync. Template
 * placeholders pass through Harmlos so their contents cannot break out of the angle-bracket form.
 */
using System.Globalization;
using System.Text;

using Wellavik.Data.Sqlite;
using Wellavik.Data.Sqlite.Schema;
using Wellavik.Data.Sqlite.Sql;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Skripte zu Tabelle, Sicht, Index und Auslöser. Die CREATE-Texte kommen aus dem gespeicherten
/// Text in sqlite_schema; die Vorlagen für Abfragen und Änderungen tragen Platzhalter je Spalte.
/// </summary>
internal static class Skripte
{
    /// <summary>
    /// Used with the invariant culture in the header, so the timestamp reads the same whatever the
    /// user's culture is.
    /// </summary>
    internal const string Datumsformat = "M/d/yyyy h:mm:ss tt";
    internal const string HinweisNurLesen = "-- Hinweis: Diese Verbindung liest nur (Stufe 1); das Skript läuft hier nicht, nur in einem anderen Werkzeug.";
    internal const string HinweisDatenbank = "-- Hinweis: Der gespeicherte CREATE-Text nennt keine Datenbank; er legt das Objekt dort an, wo das Skript läuft.";
    internal const string GrundAendernTabelle =
        "SQLite ändert Tabellen nur eingeschränkt (ALTER TABLE); ein Skript „Ändern“ gibt es für Tabellen nicht.";

    /// <summary>Welche Skripte es je Knotenart gibt.</summary>
    internal static Skriptart[] Arten(Knotenart art) => art switch
    {
        Knotenart.Tabelle => [Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen, Skriptart.DatenAuswaehlen, Skriptart.Einfuegen, Skriptart.Aktualisieren, Skriptart.Entfernen],
        Knotenart.Sicht => [Skriptart.Erstellen, Skriptart.Aendern, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen, Skriptart.DatenAuswaehlen],
        Knotenart.Index => [Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen],
        Knotenart.Trigger => [Skriptart.Erstellen, Skriptart.Aendern, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen],
        _ => [],
    };

    internal static async ValueTask<string> ErzeugeAsync(Sitzungskontext kontext, Knoten knoten, Skriptart art, TimeProvider zeit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        // This runs before the general Arten check because Arten for Tabelle has no Aendern, so
        // the caller gets the specific reason instead of the generic message.
        if (art == Skriptart.Aendern && knoten.Art == Knotenart.Tabelle)
            throw new NotSupportedException(GrundAendernTabelle);
        if (!Arten(knoten.Art).Contains(art))
            throw new NotSupportedException($"„Skript als“ ({art}) gibt es für {knoten.Art} bei SQLite nicht.");

        // Any other connection type makes this cast throw InvalidCastException.
        SqliteConnection v = (SqliteConnection)kontext.Verbindung;
        string db = Baum.DatenbankVon(knoten);
        string name = knoten.Objekt?.Name ?? throw new ArgumentException($"Der Knoten \"{knoten.Kennung}\" nennt kein Objekt.", nameof(knoten));
        string typ = Typ(knoten.Art);

        // Type is matched ordinally against the lowercase value from Typ, and the name through
        // Namen.Gleich; the first match in catalog order wins.
        IReadOnlyList<Schemaobjekt> objekte = v.Sitzung.Verbund.Katalog(db).Objekte;
        Schemaobjekt objekt = objekte.FirstOrDefault(o => string.Equals(o.Typ, typ, StringComparison.Ordinal) && Namen.Gleich(o.Name, name))
            ?? throw new InvalidOperationException($"Das Objekt „{name}“ steht nicht (mehr) in {db}.sqlite_schema.");
        // A null Sql marks an object SQLite creates itself, such as an automatic index.
        if (objekt.Sql is null)
            throw new InvalidOperationException($"Das Objekt „{objekt.Name}“ legt SQLite selbst an; ein Skript dafür gibt es nicht.");
        string voll = SqliteText.Zweiteilig(db, objekt.Name);

        StringBuilder b = new();
        // Both names pass through Entschaerfe because they end up inside a comment line of the
        // script.
        b.Append("-- Object: ").Append(SqliteText.Entschaerfe(Objektart(knoten.Art)))
            .Append(' ').Append(SqliteText.Entschaerfe(voll)).Append("    Script Date: ")
            .Append(zeit.GetLocalNow().ToString(Datumsformat, CultureInfo.InvariantCulture)).Append('\n');
        // SELECT is the one kind that only reads, so it alone skips the note saying the script
        // will not run here.
        if (art != Skriptart.DatenAuswaehlen)
            b.Append(HinweisNurLesen).Append('\n');
        // Only kinds that emit CREATE text get this note. Outside main, the stored text's missing
        // schema name would create the object wherever the script runs.
        if ((art is Skriptart.Erstellen or Skriptart.Aendern or Skriptart.LoeschenUndErstellen) && !Namen.Gleich(db, "main"))
            b.Append(HinweisDatenbank).Append('\n');

        switch (art)
        {
            case Skriptart.Erstellen:
                Erstellen(b, objekt, objekte);
                break;
            case Skriptart.Loeschen:
                Loeschen(b, typ, voll);
                break;
            // Aendern produces exactly what LoeschenUndErstellen produces: a drop followed by the
            // stored CREATE text.
            case Skriptart.Aendern:
            case Skriptart.LoeschenUndErstellen:
                Loeschen(b, typ, voll);
                Erstellen(b, objekt, objekte);
                break;
            // After the Arten check, the kinds left here are DatenAuswaehlen, Einfuegen,
            // Aktualisieren and Entfernen.
            default:
                await VorlageAsync(b, v, db, objekt.Name, knoten.Art, art, ct).ConfigureAwait(false);
                break;
        }
        return b.ToString();
    }

    /// <summary>
    /// These are the type values stored in sqlite_schema. Only the four kinds that pass Arten reach
    /// this method, so the fallback can only mean Trigger.
    /// </summary>
    private static string Typ(Knotenart art) => art switch
    {
        Knotenart.Tabelle => "table",
        Knotenart.Sicht => "view",
        Knotenart.Index => "index",
        _ => "trigger",
    };

    private static string Objektart(Knotenart art) => art switch
    {
        Knotenart.Tabelle => "Table",
        Knotenart.Sicht => "View",
        Knotenart.Index => "Index",
        _ => "Trigger",
    };

    /// <summary>
    /// IF EXISTS lets the drop succeed on a file that lacks the object.
    /// </summary>
    private static void Loeschen(StringBuilder b, string typ, string voll) =>
        b.Append("DROP ").Append(typ.ToUpperInvariant()).Append(" IF EXISTS ").Append(voll).Append(';').Append('\n');

    /// <summary>
    /// For a table or view, the indexes and triggers whose Tabellenname matches follow the object
    /// in catalog order. Those with null Sql (automatic indexes) are skipped here so that Haenge
    /// does not reject them.
    /// </summary>
    private static void Erstellen(StringBuilder b, Schemaobjekt objekt, IReadOnlyList<Schemaobjekt> objekte)
    {
        Haenge(b, objekt);
        if (objekt.Typ is "table" or "view")
            foreach (Schemaobjekt n in objekte)
                if (n.Typ is "index" or "trigger" && n.Sql is not null && Namen.Gleich(n.Tabellenname, objekt.Name))
                    Haenge(b, n);
    }

    private static void Haenge(StringBuilder b, Schemaobjekt o)
    {
        // The checks run in order: unreadable, no text, then the guard check. Any failure throws,
        // and the partly built script is discarded.
        if (o.Unlesbar is { } grund)
            throw new InvalidOperationException($"Das Objekt „{o.Name}“ ist nicht lesbar ({grund}); ein Skript aus seinem Text gibt es nicht.");
        if (o.Sql is not { Length: > 0 })
            throw new InvalidOperationException($"Das Objekt „{o.Name}“ hat keinen CREATE-Text (SQLite legt es selbst an, etwa einen automatischen Index).");
        if (Schutzpruefung.Grund(o.Sql, o.Typ, o.Name) is { } befund)
            throw new InvalidOperationException($"Der gespeicherte Text von „{o.Name}“ besteht die Schutzprüfung nicht: {befund}");
        // Trailing whitespace is trimmed before the semicolon test, so "CREATE TABLE t(x);  " gets
        // no second semicolon.
        string quelle = o.Sql.TrimEnd();
        b.Append(quelle);
        if (!quelle.EndsWith(';'))
            b.Append(';');
        b.Append('\n');
    }

    /// <summary>
    /// Vorlage mit Platzhaltern: Spalten aus pragma_table_xinfo, bei einer Sicht aus ihrer Abfrage.
    /// Verborgene Spalten (hidden=1) fehlen; generierte Spalten stehen nur in der Auswahl.
    /// </summary>
    private static async ValueTask VorlageAsync(StringBuilder b, SqliteConnection v, string db, string name, Knotenart knotenart, Skriptart art, CancellationToken ct)
    {
        string voll = SqliteText.Zweiteilig(db, name);
        List<(string Name, string Typ, long Verborgen)> spalten = [];
        if (knotenart == Knotenart.Sicht)
            spalten.AddRange((await Baum.SichtspaltenOderNamenAsync(v, db, name, ct).ConfigureAwait(false)).Select(s => (s.Item1, s.Item2, 0L)));
        else
        {
            await using SqliteCommand befehl = v.CreateCommand();
            befehl.CommandText = "SELECT name, type, hidden FROM pragma_table_xinfo($o, $db)";
            befehl.Parameters.AddWithValue("$o", name);
            befehl.Parameters.AddWithValue("$db", db);
            await using System.Data.Common.DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await leser.ReadAsync(ct).ConfigureAwait(false))
                if (leser.GetInt64(2) != 1) // verborgene Spalten fehlen in der Vorlage
                    spalten.Add((leser.GetString(0), leser.GetString(1), leser.GetInt64(2)));
        }
        List<(string Name, string Typ, long Verborgen)> sichtbar = spalten.FindAll(s => s.Verborgen == 0);
        switch (art)
        {
            case Skriptart.DatenAuswaehlen:
                b.Append("SELECT ");
                // The first column follows SELECT directly, and each later one starts a new line
                // with a leading comma.
                for (int i = 0; i < spalten.Count; i++)
                    b.Append(i == 0 ? string.Empty : "\n      ,").Append(SqliteText.Bezeichner(spalten[i].Name));
                // With no known columns, SELECT * keeps the statement valid.
                if (spalten.Count == 0)
                    b.Append('*');
                b.Append('\n').Append("  FROM ").Append(voll).Append(';').Append('\n');
                break;
            case Skriptart.Einfuegen:
                b.Append("INSERT INTO ").Append(voll).Append('\n');
                // With no writable column, a column list would be empty, so DEFAULT VALUES is used
                // instead.
                if (sichtbar.Count == 0)
                {
                    b.Append("DEFAULT VALUES;").Append('\n');
                    break;
                }
                // For columns a and b this writes "(a" and then ",b)", with the closing
                // parenthesis on the last line only.
                for (int i = 0; i < sichtbar.Count; i++)
                    b.Append(i == 0 ? "           (" : "           ,").Append(SqliteText.Bezeichner(sichtbar[i].Name)).Append(i == sichtbar.Count - 1 ? ")" : string.Empty).Append('\n');
                b.Append("     VALUES").Append('\n');
                for (int i = 0; i < sichtbar.Count; i++)
                    b.Append(i == 0 ? "           (" : "           ,").Append(Platzhalter(sichtbar[i].Name, sichtbar[i].Typ)).Append(i == sichtbar.Count - 1 ? ");" : string.Empty).Append('\n');
                break;
            case Skriptart.Aktualisieren:
                // A SET clause needs at least one column, so an empty list is an error rather than
                // a broken statement.
                if (sichtbar.Count == 0)
                    throw new InvalidOperationException($"Die Tabelle {voll} hat keine Spalte, die sich ändern lässt.");
                b.Append("UPDATE ").Append(voll).Append('\n');
                for (int i = 0; i < sichtbar.Count; i++)
                    b.Append(i == 0 ? "   SET " : "      ,").Append(SqliteText.Bezeichner(sichtbar[i].Name)).Append(" = ").Append(Platzhalter(sichtbar[i].Name, sichtbar[i].Typ)).Append('\n');
                // The search-condition placeholder is left for the user to fill in.
                b.Append(" WHERE <Suchbedingungen,,>;").Append('\n');
                break;
            // Only Entfernen reaches this branch; it needs no columns.
            default:
                b.Append("DELETE FROM ").Append(voll).Append('\n').Append("      WHERE <Suchbedingungen,,>;").Append('\n');
                break;
        }
    }

    /// <summary>Platzhalter &lt;Name, Typ,&gt; mit entschärftem Inhalt (keine Anführungszeichen, kein ;).</summary>
    internal static string Platzhalter(string name, string typ) => "<" + Harmlos(name, false) + ", " + Harmlos(typ, true) + ",>";

    /// <summary>
    /// Entschaerfe runs first, and then every quoting, bracket, angle or semicolon character
    /// becomes an underscore. Commas survive only in the type, so "DECIMAL(10,2)" stays intact,
    /// while a name "a,b" becomes "a_b" and cannot split the three-part &lt;Name, Typ,&gt; form.
    /// </summary>
    private static string Harmlos(string text, bool kommaErlauben)
    {
        StringBuilder b = new(SqliteText.Entschaerfe(text));
        for (int i = 0; i < b.Length; i++)
            if (b[i] is '"' or '\'' or ';' or '<' or '>' or '[' or ']' or '`' || (b[i] == ',' && !kommaErlauben))
                b[i] = '_';
        return b.ToString();
    }
}
