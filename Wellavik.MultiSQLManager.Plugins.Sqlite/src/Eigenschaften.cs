using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Wellavik.Data.Sqlite;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Datei;
using Wellavik.Data.Sqlite.Schema;
using Wellavik.Data.Sqlite.Sql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Eigenschaften: <see cref="Datei"/>/<see cref="Datenbank"/>/<see cref="Objekt"/> für den
/// Bearbeitungsdialog, <c>VACUUM INTO</c> für die <see cref="Sichern"/>-Seite.
/// </summary>
/// <remarks>
/// Nur Lesen – das Dialogmodell ist auf nur lesend festgelegt. Der Neuaufbau einer Tabelle
/// (Eigenschaften von Tabelle und Index) fehlt noch; <c>VACUUM INTO</c> schreibt
/// aber ohnehin eine neue Datei und verändert die gelesene nicht.
/// </remarks>
internal static class Eigenschaften
{
    /// <summary>Der Hinweis, dass sich Eigenschaften nicht ändern lassen.</summary>
    internal const string HinweisAnwenden = "Die Datei ist nur lesend geöffnet (Stufe 1); Eigenschaften lassen sich nicht ändern.";

    /// <summary>Die ehrliche Erklärung neben der Zielangabe der Sichern-Seiten: eine Seitenkopie.</summary>
    internal const string HinweisSicherung = "Die Sicherung ist eine Seitenkopie des gelesenen Stands (VACUUM INTO): anders als SQLite verdichtet sie nicht,"
        + " freie Seiten bleiben. Das Ziel darf es nicht geben oder es muss leer sein.";

    // --- Dialogmodelle -----------------------------------------------------------

    /// <summary>Das Eigenschaften-Dialogmodell für ein Ziel, eine Datenbank oder ein Objekt.</summary>
    internal static Dialogmodell Erzeuge(Sitzungskontext kontext, Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        // The connection in the context must be this library's SqliteConnection; any other type
        // makes the cast throw before any field is read.
        SqliteConnection sqlite = (SqliteConnection)kontext.Verbindung;
        // Target, database and the four object kinds each get their own list; any other node kind
        // throws NotSupportedException and no model is built.
        List<Dialogfeld> felder = knoten.Art switch
        {
            Knotenart.Ziel => Datei(sqlite, kontext.Faehigkeiten),
            Knotenart.Datenbank => Datenbank(sqlite, Baum.DatenbankVon(knoten)),
            Knotenart.Tabelle or Knotenart.Index or Knotenart.Sicht or Knotenart.Trigger
                => Objekt(sqlite, knoten),
            var andere => throw new NotSupportedException($"Für {andere} gibt es bei SQLite keinen Eigenschaftsdialog."),
        };
        // The model always has exactly one page, "allgemein", and its title carries the node's
        // display name.
        return new Dialogmodell(
            Dialogart.Eigenschaften, "Eigenschaften – " + knoten.Anzeigename, knoten,
            [new Dialogseite("allgemein", "Allgemein", felder)]);
    }

    /// <summary>
    /// Das Sichern-Dialogmodell: Datenbank, Zieldatei und Hinweis.
    /// </summary>
    internal static Dialogmodell Sichern(Knoten knoten)
    {
        // The database name comes from the node, so backing up an attached database names that
        // database in the title and in the read-only field.
        string db = Baum.DatenbankVon(knoten);
        return new Dialogmodell(
            Dialogart.Sichern, "Sichern – " + db, knoten, [
                new Dialogseite("allgemein", "Allgemein", [
                    Feld("datenbank", "Datenbank", db),
                    new Dialogfeld("ziel", "Zieldatei (voller Pfad)", Feldart.Text, null, null, null, null, null, true),
                    Feld("hinweis", "Hinweis", HinweisSicherung),
                ]),
            ]);
    }

    /// <summary>
    /// Das Sicherungsskript aus den vom Benutzer befüllten Feldern
    /// (<see cref="Dialogart.Sichern"/>): <c>VACUUM "&lt;db&gt;" INTO '&lt;ziel&gt;'</c>.
    /// </summary>
    /// <remarks>
    /// Ohne Angabe im Feld <c>ziel</c> entsteht kein Skript, nur eine Meldung. Ohne Bezug des
    /// Modells gilt die Datenbank <c>main</c>.
    /// </remarks>
    internal static Aenderungsskript SichernSkript(Dialogmodell modell)
    {
        // A model without a Bezug falls back to main, so the script still addresses the primary
        // database.
        string db = modell.Bezug is { } bezug ? Baum.DatenbankVon(bezug) : "main";
        // The target is the first field keyed ziel across all pages, trimmed; a missing field, a
        // null value and whitespace alone all end as null or empty.
        string? ziel = modell.Seiten.SelectMany(s => s.Felder).FirstOrDefault(f => f.Kennung == "ziel")?.Wert?.Trim();
        // An empty target yields an empty script carrying a request message instead of throwing;
        // otherwise the database name is quoted as an identifier and the path as a string literal,
        // and the note about page copying travels with the script.
        return string.IsNullOrEmpty(ziel)
            ? new Aenderungsskript(string.Empty, ["Bitte eine Zieldatei angeben."])
            : new Aenderungsskript("VACUUM " + SqliteText.Bezeichner(db) + " INTO " + SqliteText.Literal(ziel) + ";\n", [HinweisSicherung]);
    }

    // --- Dialogseiten ------------------------------------------------------------

    private static List<Dialogfeld> Datei(SqliteConnection v, Faehigkeiten f) => [
        Feld("pfad", "Pfad", v.DataSource),
        Feld("groesse", "Grösse (Bytes)", f.Server.Merkmale.GetValueOrDefault("dateigroesse")),
        Feld("produkt", "Produkt", f.Server.Produkt),
        Feld("fassung", "Nachgebildete SQLite-Fassung", f.Server.Fassung),
        Feld("treiber", "Treiber", "Wellavik.Data.Sqlite " + typeof(SqliteConnection).Assembly.GetName().Version?.ToString()),
        Feld("nur_lesen", "Nur lesend", "ja"),
    ];

    /// <summary>
    /// Header values come from the header of the named database and object counts from its catalog;
    /// Z formats every number with the invariant culture, so the page does not depend on the UI
    /// culture.
    /// </summary>
    private static List<Dialogfeld> Datenbank(SqliteConnection v, string db)
    {
        string Z(long wert) => wert.ToString(CultureInfo.InvariantCulture);
        Dateikopf k = v.Dateikopf(db);
        List<Schemaobjekt> objekte = v.Sitzung.Verbund.Katalog(db).Objekte;
        // Types are compared ordinally, so only the exact lowercase strings table, view, index and
        // trigger used below are counted.
        int Zahl(string typ) => objekte.Count(o => string.Equals(o.Typ, typ, StringComparison.Ordinal));
        // Seitenzahl shows 0 when the header reports an empty file. auto_vacuum is off when the
        // largest root page is 0, otherwise incremental when the incremental flag is non-zero: a
        // largest root page of 5 with flag 1 gives "2 (inkrementell)". The journal reads wal only
        // for write version 2.
        return [
            Feld("datei", "Datei", Datei(v, db)),
            Feld("seitengroesse", "Seitengrösse", Z(k.Seitengroesse)),
            Feld("seitenzahl", "Seitenzahl", Z(k.Leer ? 0 : k.Seitenzahl)),
            Feld("freie_seiten", "Freie Seiten", Z(k.Freilistenseiten)),
            Feld("kodierung", "Kodierung", Erkennung.Kodierung(k.Kodierung)),
            Feld("user_version", "user_version", Z(k.UserVersion)),
            Feld("application_id", "application_id", Z(k.ApplicationId)),
            Feld("auto_vacuum", "auto_vacuum",
                k.GroessteWurzelseite == 0 ? "0 (aus)" : k.Inkrementell != 0 ? "2 (inkrementell)" : "1 (voll)"),
            Feld("journal", "Journal", k.Schreibfassung == 2 ? "wal" : "rollback"),
            Feld("wal_rahmen", "WAL-Rahmen bis zum Commit", Z(v.WalRahmen(db))),
            Feld("schemaformat", "Schemaformat", Z(k.Schemaformat)),
            Feld("schreiberfassung", "Schreiberfassung", Z(k.Schreibfassung)),
            Feld("aenderungszaehler", "Änderungszähler", Z(k.Aenderungszaehler)),
            Feld("reserviert", "Reservierte Bytes je Seite", Z(k.Reserviert)),
            Feld("tabellen", "Tabellen", Z(Zahl("table"))),
            Feld("sichten", "Sichten", Z(Zahl("view"))),
            Feld("indizes", "Indizes", Z(Zahl("index"))),
            Feld("trigger", "Trigger", Z(Zahl("trigger"))),
        ];
    }

    private static List<Dialogfeld> Objekt(SqliteConnection v, Knoten knoten)
    {
        string db = Baum.DatenbankVon(knoten);
        // A node without an object name is rejected, because the catalog lookup below needs the
        // name.
        string name = knoten.Objekt?.Name
            ?? throw new ArgumentException("Der Knoten \"" + knoten.Kennung + "\" nennt kein Objekt.", nameof(knoten));
        // Any kind other than table, view and index falls to trigger; Erzeuge only routes Trigger
        // nodes here besides the other three.
        string typ = knoten.Art switch
        {
            Knotenart.Tabelle => "table",
            Knotenart.Sicht => "view",
            Knotenart.Index => "index",
            _ => "trigger",
        };
        // The schema table has no row in itself, so it is answered directly; its b-tree starts at
        // page 1 of the file.
        if (typ == "table" && Namen.Gleich(name, "sqlite_schema"))
            return [Feld("name", "Name", name), Feld("art", "Art", "Schematabelle"), Feld("wurzel", "Wurzelseite", "1")];

        // Type must match exactly and the name through Namen.Gleich; an object no longer in the
        // catalog throws rather than showing stale data.
        Schemaobjekt objekt = v.Sitzung.Verbund.Katalog(db).Objekte
                .FirstOrDefault(x => string.Equals(x.Typ, typ, StringComparison.Ordinal) && Namen.Gleich(x.Name, name))
            ?? throw new InvalidOperationException($"Das Objekt „{name}“ steht nicht (mehr) in {db}.sqlite_schema.");
        List<Dialogfeld> felder = [Feld("name", "Name", objekt.Name), Feld("datenbank", "Datenbank", db)];
        switch (objekt)
        {
            case Tabellendefinition t:
                // Virtual takes precedence over shadow: a virtual table shows its module even if
                // it is also flagged as a shadow table.
                felder.Add(Feld("art", "Art", t.Virtuell ? "virtuell (" + t.Modul + ")" : t.Schatten ? "Schattentabelle" : "Tabelle"));
                felder.Add(Feld("ohne_rowid", "WITHOUT ROWID", t.OhneRowid ? "ja" : "nein"));
                felder.Add(Feld("strict", "STRICT", t.Strikt ? "ja" : "nein"));
                break;
            case Indexdefinition i:
                felder.Add(Feld("tabelle", "Tabelle", i.Tabellenname));
                felder.Add(Feld("eindeutig", "Eindeutig", i.Eindeutig ? "ja" : "nein"));
                // An index counts as partial exactly when it carries a WHERE condition.
                felder.Add(Feld("teilweise", "Teilweise (WHERE)", i.Bedingung is null ? "nein" : "ja"));
                break;
            default:
                // In sqlite_schema a view's table name equals its own name, so this mainly lists
                // the table a trigger belongs to.
                if (!string.Equals(objekt.Tabellenname, objekt.Name, StringComparison.Ordinal))
                    felder.Add(Feld("tabelle", "Tabelle", objekt.Tabellenname));
                break;
        }
        // Only tables and indexes own a b-tree, so only they get a root page.
        if (typ is "table" or "index")
            felder.Add(Feld("wurzel", "Wurzelseite", objekt.Wurzel.ToString(CultureInfo.InvariantCulture)));
        // An entry marked unreadable still shows its reason and its SQL text instead of failing
        // the whole dialog.
        if (objekt.Unlesbar is { } grund)
            felder.Add(Feld("nicht_lesbar", "Nicht lesbar", grund));
        felder.Add(Feld("sql", "SQL-Text", objekt.Sql));
        return felder;
    }

    /// <summary>Der Dateipfad einer Datenbank laut <c>PRAGMA database_list</c>; null, wenn sie dort fehlt.</summary>
    private static string? Datei(SqliteConnection v, string db)
    {
        // Rows of database_list hold seq, name and file; the name in column 1 is matched, and the
        // file in column 2 is returned, with non-text cells counting as absent.
        Wert[]? zeile = v.Sitzung.Verbund.Pragma("database_list", null, null).Zeilen
            .FirstOrDefault(z => Klartext(z[1]) is { } n && Namen.Gleich(n, db));
        return zeile is null ? null : Klartext(zeile[2]);
    }

    /// <summary>
    /// The value fills both value slots, and the final flag, which the backup target sets to true,
    /// stays false.
    /// </summary>
    private static Dialogfeld Feld(string kennung, string beschriftung, string? wert)
        => new(kennung, beschriftung, Feldart.Nurlesen, wert, wert, null, null, null, false);

    /// <summary>Der Klartext einer Zelle – nur bei Textzellen, sonst null.</summary>
    internal static string? Klartext(Wert w) => w.Klasse == Speicherklasse.Text ? w.AlsText : null;
}
