/*
 * Turns a tree node into the list of commands offered for it, in display order, and builds the
 * row-selection query that those commands lead to. Fuer switches on the node kind and fills a
 * single list through small helpers: Ein makes an enabled command, Aus makes a disabled one with a
 * reason, and Mit chooses between them by the session's capabilities. Zeilen and SkriptBefehle
 * disable their entries when the node carries a nicht_lesbar mark. ErsteZeilenAsync reads column
 * names over the open SQLite connection and writes a SELECT with a LIMIT.
 */
using System.Text;
using Wellavik.Data.Sqlite;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Baut aus einem Baumknoten die angebotenen Befehle.
/// </summary>
internal static class Befehlsbau
{
    /// <summary>
    /// Every generated SQL text uses this as its line break, so the output has LF on any platform.
    /// </summary>
    internal const char Umbruch = '\n';
    /// <summary>
    /// Reason shown on the maintenance commands that would write to the file.
    /// </summary>
    internal const string GrundWartungSchreibt = "Schreibt in die Datei; Stufe 1 liest nur.";

    internal static IReadOnlyList<Befehl> Fuer(Sitzungskontext kontext, Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        var faehigkeiten = kontext.Faehigkeiten;
        var liste = new List<Befehl>(8);
        // The mark's value doubles as the disable reason for the row and script commands below; if
        // Merkmale is null or lacks the key, it stays null and does not disable them.
        var unlesbar = knoten.Merkmale?.TryGetValue("nicht_lesbar", out var m) is true ? m : null;
        switch (knoten.Art)
        {
            case Knotenart.Verbindung:
                liste.Add(Ein("abfrage.neu", "Neue Abfrage", new AbfrageZiel(string.Empty, false)));
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                liste.Add(Mit(faehigkeiten, Faehigkeit.Sitzungsbeobachtung, "dialog.aktivitaet", "Aktivitätsmonitor",
                    new DialogZiel(Dialogart.Aktivitaet)));
                break;
            case Knotenart.Datenbank:
                // A database node without an object falls back to its display name as the schema
                // name.
                var db = knoten.Objekt?.Datenbank ?? knoten.Anzeigename;
                liste.Add(Ein("abfrage.neu", "Neue Abfrage",
                    new AbfrageZiel("-- Datenbank: " + SqliteText.Entschaerfe(SqliteText.Bezeichner(db)) + Umbruch, false)));
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                liste.Add(Mit(faehigkeiten, Faehigkeit.Sichern, "dialog.sichern", "Sichern…", new DialogZiel(Dialogart.Sichern)));
                // Maintenance entries are added here, so they appear between Sichern and
                // Wiederherstellen.
                Wartung(db, liste);
                liste.Add(Mit(faehigkeiten, Faehigkeit.Wiederherstellen, "dialog.wiederherstellen", "Wiederherstellen…",
                    new DialogZiel(Dialogart.Wiederherstellen)));
                liste.Add(Mit(faehigkeiten, Faehigkeit.Sicherheit, "dialog.berechtigungen", "Sicherheit…",
                    new DialogZiel(Dialogart.Berechtigungen)));
                break;
            case Knotenart.OrdnerTabellen:
                liste.Add(Mit(faehigkeiten, Faehigkeit.Entwerfen, "dialog.neu", "Neue Tabelle…", new DialogZiel(Dialogart.Neu)));
                break;
            case Knotenart.OrdnerSichten:
                // Creating a view is always offered disabled, whatever the capabilities say.
                liste.Add(Aus("dialog.neu", "Neue Sicht…", new DialogZiel(Dialogart.Neu),
                    "Stufe 1 liest nur: SQLite-Dateien werden nicht verändert."));
                break;
            case Knotenart.Tabelle:
                liste.Add(Zeilen(unlesbar, "abfrage.top1000", "Erste 1000 Zeilen auswählen",
                    Skriptart.ErsteZeilenAuswaehlen));
                liste.Add(Zeilen(unlesbar, "abfrage.bearbeiten200", "Erste 200 Zeilen bearbeiten",
                    Skriptart.ErsteZeilenBearbeiten));
                liste.Add(Mit(faehigkeiten, Faehigkeit.Entwerfen, "dialog.entwerfen", "Entwerfen", new DialogZiel(Dialogart.Entwerfen)));
                // Deleting is always disabled, independent of the capabilities, unlike Entwerfen
                // above it.
                liste.Add(Aus("dialog.loeschen", "Löschen…", new DialogZiel(Dialogart.Loeschen),
                    "Stufe 1 liest nur: SQLite-Dateien werden nicht verändert."));
                liste.Add(Mit(faehigkeiten, Faehigkeit.Sicherheit, "dialog.berechtigungen", "Sicherheit…",
                    new DialogZiel(Dialogart.Berechtigungen)));
                SkriptBefehle(knoten, "Tabelle", unlesbar, liste);
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;
            case Knotenart.Sicht:
                liste.Add(Zeilen(unlesbar, "abfrage.top1000", "Erste 1000 Zeilen auswählen", Skriptart.ErsteZeilenAuswaehlen));
                liste.Add(Aus("dialog.loeschen", "Löschen…", new DialogZiel(Dialogart.Loeschen),
                    "Stufe 1 liest nur: SQLite-Dateien werden nicht verändert."));
                SkriptBefehle(knoten, "Sicht", unlesbar, liste);
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;
            case Knotenart.Index:
                // Einen automatischen Index (UNIQUE-/PRIMARY-KEY-Ableitung, Katalogname `sqlite_autoindex_`)
                // legt `CREATE INDEX` nicht an; sein Konzept-Skript ist deshalb eine Mitteilung.
                SkriptBefehle(knoten, "Index",
                    knoten.Anzeigename.StartsWith("sqlite_autoindex_", StringComparison.OrdinalIgnoreCase)
                        ? "Einen automatischen Index legt SQLite selbst an; er hat keinen CREATE-Text." : unlesbar,
                    liste);
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;
            case Knotenart.Trigger:
                SkriptBefehle(knoten, "Trigger", unlesbar, liste);
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;
        }
        // Refresh is appended for any node with children, including node kinds not handled in the
        // switch, which otherwise get an empty list.
        if (knoten.HatKinder) liste.Add(Ein("aktualisieren", "Aktualisieren", new AktualisierenZiel()));
        return liste;
    }

    internal static async ValueTask<string> ErsteZeilenAsync(Sitzungskontext kontext, Knoten knoten,
        int zeilen, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var (db, name) = Baum.ObjektVon(knoten);
        var con = (SqliteConnection)kontext.Verbindung;
        var spalten = new List<string>();
        // Versteckte Spalten (hidden = 1) bleiben aus der Projektion.
        if (knoten.Art is Knotenart.Sicht)
            spalten.AddRange((await Baum.SichtspaltenOderNamenAsync(con, db, name, ct).ConfigureAwait(false))
                .Select(s => s.Name));
        else
        {
            await using var befehl = con.CreateCommand();
            befehl.CommandText = "SELECT name, hidden FROM pragma_table_xinfo($o, $db)";
            befehl.Parameters.AddWithValue("$o", name);
            befehl.Parameters.AddWithValue("$db", db);
            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await leser.ReadAsync(ct).ConfigureAwait(false))
                if (leser.GetInt64(1) is not 1) spalten.Add(leser.GetString(0));
        }
        var sb = new StringBuilder(128).Append("SELECT ");
        // If no column name is found, the projection falls back to *, so SELECT is never left
        // without a column list.
        if (spalten.Count == 0) sb.Append('*');
        for (var i = 0; i < spalten.Count; i++)
        {
            // Each column after the first starts a new line with a leading comma; six spaces and
            // the comma fill the width of "SELECT ", so the names line up.
            if (i > 0) sb.Append(Umbruch).Append("      ,");
            sb.Append(SqliteText.Bezeichner(spalten[i]));
        }
        return sb.Append(Umbruch).Append("  FROM ").Append(SqliteText.Zweiteilig(db, name)).Append(Umbruch)
            .Append(" LIMIT ").Append(zeilen.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToString();
    }

    private static void Wartung(string datenbank, List<Befehl> liste)
    {
        var bezeichner = SqliteText.Bezeichner(datenbank);
        liste.Add(Ein("wartung.integritaet", "Wartung > Integrität prüfen (integrity_check)",
            new AbfrageZiel("PRAGMA " + bezeichner + ".integrity_check;" + Umbruch, true)));
        liste.Add(Ein("wartung.schnell", "Wartung > Schnell prüfen (quick_check)",
            new AbfrageZiel("PRAGMA " + bezeichner + ".quick_check;" + Umbruch, true)));
        foreach (var (kennung, text) in new[] {
            ("wartung.vacuum", "Wartung > Verdichten (VACUUM)"),
            ("wartung.analyze", "Wartung > Statistiken aktualisieren (ANALYZE)"),
            ("wartung.reindex", "Wartung > Indizes neu erstellen (REINDEX)"),
            ("wartung.checkpoint", "Wartung > WAL zurückschreiben (wal_checkpoint)")})
            liste.Add(Aus(kennung, text, new AbfrageZiel(string.Empty, false), GrundWartungSchreibt));
    }

    /// <summary>
    /// Adds one command per script kind that Skripte.Arten allows for the node kind, with an id
    /// built from the lower-cased enum name (DatenAuswaehlen gives skript.datenauswaehlen); a
    /// non-null grund disables all of them with that text. Tables also get a disabled Ändern entry,
    /// which is added whatever grund is.
    /// </summary>
    private static void SkriptBefehle(Knoten knoten, string objektart, string? grund, List<Befehl> liste)
    {
        foreach (var art in Skripte.Arten(knoten.Art))
        {
            var kennung = "skript." + art.ToString().ToLowerInvariant();
            var text = "Skript für " + objektart + " als > " + Name(art);
            liste.Add(grund is null ? Ein(kennung, text, new SkriptZiel(art))
                : Aus(kennung, text, new SkriptZiel(art), grund));
        }
        if (knoten.Art is Knotenart.Tabelle)
            liste.Add(Aus("skript.aendern", "Skript für Tabelle als > " + Name(Skriptart.Aendern),
                new SkriptZiel(Skriptart.Aendern),
                "SQLite ändert Tabellen nur eingeschränkt (ALTER TABLE); ein Skript „Ändern“ gibt es für Tabellen nicht."));
    }

    /// <summary>
    /// Any script kind not listed, not only Entfernen, falls to the last arm and is labelled as
    /// DELETE.
    /// </summary>
    private static string Name(Skriptart art) => art switch
    {
        Skriptart.Erstellen => "Erstellen (CREATE)", Skriptart.Aendern => "Ändern (DROP und CREATE)",
        Skriptart.Loeschen => "Löschen (DROP)", Skriptart.LoeschenUndErstellen => "Löschen und Erstellen (DROP und CREATE)",
        Skriptart.DatenAuswaehlen => "Auswählen (SELECT)", Skriptart.Einfuegen => "Einfügen (INSERT)",
        Skriptart.Aktualisieren => "Aktualisieren (UPDATE)", _ => "Entfernen (DELETE)",
    };

    private static Befehl Ein(string kennung, string text, Befehlsziel ziel)
        => new(kennung, text, ziel, true);

    private static Befehl Aus(string kennung, string text, Befehlsziel ziel, string grund)
        => new(kennung, text, ziel, false, grund);

    /// <summary>
    /// When the capability is missing, a non-empty reason from Gruende is shown; otherwise the text
    /// names the enum member, so Faehigkeit.Sichern gives "SQLite unterstützt Sichern nicht."
    /// </summary>
    private static Befehl Mit(Faehigkeiten f, Faehigkeit fh, string kennung, string text, Befehlsziel ziel)
        => f.Hat(fh) ? Ein(kennung, text, ziel)
            : Aus(kennung, text, ziel,
                f.Gruende.TryGetValue(fh, out var grund) && grund.Length > 0 ? grund : $"SQLite unterstützt {fh} nicht.");

    /// <summary>
    /// Row commands open a script-backed query for the given kind; a non-null unlesbar disables
    /// them, with that text as the reason.
    /// </summary>
    private static Befehl Zeilen(string? unlesbar, string kennung, string text, Skriptart art)
    {
        var ziel = new SkriptAbfrageZiel(art, true);
        return unlesbar is null ? Ein(kennung, text, ziel) : Aus(kennung, text, ziel, unlesbar);
    }
}
