#pragma warning disable CS1591, CS1573, CS0108, CS0618, CA1707, CA1591
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Sqlite;
using Wellavik.Data.Sqlite.Schema;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>Der Objektbaum einer SQLite-Verbindung: eine Datei mit ihren fest angeschlossenen Datenbaken.</summary>
internal static class Baum
{
    /// <summary>Die feste Kennung des Wurzelknotens.</summary>
    internal const string ServerKennung = "server";

    /// <summary>Die längste Anzeige, die der Baum malt; längere Texte werden gekürzt und enden mit „…".</summary>
    internal const int MaxText = 512;

    /// <summary>Die Kinder eines Knotens. Der Baum lädt nur auf Anfrage, also je Aufklappen einmal.</summary>
    internal static async ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten? eltern, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // Any other connection type throws an ArgumentException instead of producing an empty
        // tree.
        var v = kontext.Verbindung as SqliteConnection
            ?? throw new ArgumentException("Das SQLite-Plugin zeigt nur Verbindungen von Wellavik.Data.Sqlite.", nameof(kontext));
        // The top level is a single server node for the file behind the connection.
        if (eltern is null)
            return [Wurzel(v)];
        switch (eltern.Art)
        {
            // Der Server trägt nur die feste Gruppe „Datenbanken".
            case Knotenart.Server:
                // The generic Ordner kind is created here and nowhere else in this class, so
                // expanding an Ordner always means listing databases.
                return [new Knoten(Knotenart.Ordner, "dbs", "Datenbanken", null, erweiterbar: true)];
            case Knotenart.Ordner:
                return await DatenbankenAsync(v, ct).ConfigureAwait(false);
            case Knotenart.Datenbank:
                {
                    // A database node carries its schema name in Objekt.Datenbank. The folders
                    // pass null as object, giving identifiers such as "db:main/tabs".
                    var db = DatenbankVon(eltern);
                    return [Ordner(Knotenart.OrdnerTabellen, db, null, "/tabs", "Tabellen"),
                            Ordner(Knotenart.OrdnerSichten, db, null, "/views", "Sichten")];
                }
            case Knotenart.OrdnerTabellen:
                {
                    var db = DatenbankVon(eltern);
                    // The system-tables folder comes first, then the user tables, spread into one
                    // flat list.
                    return [Ordner(Knotenart.OrdnerSysTab, db, null, "/tabs/sys", "Systemtabellen"), .. Objekte(v, db, Bereich.Tabellen)];
                }
            case Knotenart.OrdnerSysTab:
                return Objekte(v, DatenbankVon(eltern), Bereich.System);
            case Knotenart.OrdnerSichten:
                return Objekte(v, DatenbankVon(eltern), Bereich.Sichten);
            case Knotenart.Tabelle:
                {
                    // Eine Tabelle, die das Schema nicht lesen konnte, zeigt sich als das, was sie ist — ohne Unterordner,
                    // die auf ein Schema abzielen, das es nicht gibt.
                    if (eltern.Merkmale?.ContainsKey("nicht_lesbar") is true)
                        return [];
                    // For a table node, ObjektVon reads Objekt.Name. The five folders then carry
                    // the table in Eltern, e.g. "db:main/obj:t/cols".
                    var (db, tab) = ObjektVon(eltern);
                    return [Ordner(Knotenart.OrdnerSpalten, db, tab, "/cols", "Spalten"),
                            Ordner(Knotenart.OrdnerSchluessel, db, tab, "/keys", "Schlüssel"),
                            Ordner(Knotenart.OrdnerPruefungen, db, tab, "/checks", "Einschränkungen"),
                            Ordner(Knotenart.OrdnerTrigger, db, tab, "/triggers", "Trigger"),
                            Ordner(Knotenart.OrdnerIndizes, db, tab, "/indexes", "Indizes")];
                }
            case Knotenart.Sicht:
                {
                    if (eltern.Merkmale?.ContainsKey("nicht_lesbar") is true)
                        return [];
                    var (db, sicht) = ObjektVon(eltern);
                    // Views get only columns and triggers; keys, checks and indexes are offered
                    // for tables only.
                    return [Ordner(Knotenart.OrdnerSpalten, db, sicht, "/cols", "Spalten"),
                            Ordner(Knotenart.OrdnerTrigger, db, sicht, "/triggers", "Trigger")];
                }
            case Knotenart.OrdnerSpalten:
                return await SpaltenAsync(v, eltern, ct).ConfigureAwait(false);
            case Knotenart.OrdnerSchluessel:
                return await SchluesselAsync(v, eltern, ct).ConfigureAwait(false);
            case Knotenart.OrdnerPruefungen:
                return Pruefungen(v, eltern);
            case Knotenart.OrdnerTrigger:
                return Trigger(v, eltern);
            case Knotenart.OrdnerIndizes:
                return await IndizesAsync(v, eltern, ct).ConfigureAwait(false);
            // Leaf kinds such as columns, keys, indexes or triggers end here with no children.
            default:
                return [];
        }
    }

    /// <summary>Die Datenbank, von der ein Knoten getragen wird: der Schlüsselname (<c>main</c>, <c>temp</c>, …).</summary>
    internal static string DatenbankVon(Knoten knoten)
    {
        var db = knoten.Objekt?.Datenbank;
        // A missing or empty schema name throws rather than falling back to some default schema.
        return !string.IsNullOrEmpty(db)
            ? db
            : throw new ArgumentException($"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) trägt keine Datenbank in Objekt.Datenbank.", nameof(knoten));
    }

    /// <summary>Die Datenbank und das Objekt eines Knotens. Ein Objektknoten nennt sie in <see cref="Objektname.Name"/>,
    /// ein Ordner in <see cref="Objektname.Eltern"/>. Wer nicht unterscheidet, greift bei einem Ordner ins Leere.</summary>
    internal static (string Datenbank, string Objekt) ObjektVon(Knoten knoten)
    {
        var db = DatenbankVon(knoten);
        // Only Tabelle and Sicht count as object nodes. Every other kind, including column and key
        // nodes, is read through Eltern.
        var objekt = knoten.Art is Knotenart.Tabelle or Knotenart.Sicht ? knoten.Objekt?.Name : knoten.Objekt?.Eltern;
        return !string.IsNullOrEmpty(objekt)
            ? (db, objekt)
            : throw new ArgumentException($"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) nennt kein Objekt.", nameof(knoten));
    }

    private static Knoten Wurzel(SqliteConnection v)
    {
        var datei = v.DataSource;
        var name = Path.GetFileName(datei);
        // When the file name part is empty, "(Datei)" is shown instead. The full DataSource,
        // shortened by Kurz, becomes the node's secondary text.
        return new Knoten(Knotenart.Server, ServerKennung, name.Length == 0 ? "(Datei)" : name, null, erweiterbar: true, Kurz(datei));
    }

    /// <summary>Eine Kennung aus der Datenbank und dem Objekt, an dem der Knoten hängt.</summary>
    private static string Kennung(string db, string? objekt, string ende) => "db:" + db + (objekt is null ? "" : "/obj:" + objekt) + ende;

    /// <summary>
    /// Folders carry no Name, only the owning object in Eltern. Kennung("main", "t", "/cols") gives
    /// "db:main/obj:t/cols", and Kennung("main", null, "/tabs") gives "db:main/tabs".
    /// </summary>
    private static Knoten Ordner(Knotenart art, string db, string? objekt, string ende, string anzeige) =>
        new(art, Kennung(db, objekt, ende), anzeige, new Objektname(db, null, null, eltern: objekt), erweiterbar: true);

    private static async ValueTask<IReadOnlyList<Knoten>> DatenbankenAsync(SqliteConnection v, CancellationToken ct)
    {
        var liste = new List<Knoten>();
        foreach (var z in await ZeilenAsync(v, "SELECT name, file FROM pragma_database_list", [], ct).ConfigureAwait(false))
        {
            var name = Convert.ToString(z[0], CultureInfo.InvariantCulture) ?? "";
            // Empty names and the temp schema (compared case-insensitively) are left out, so main
            // and the attached schemas remain.
            if (name.Length == 0 || string.Equals(name, "temp", StringComparison.OrdinalIgnoreCase))
                continue;
            var datei = Convert.ToString(z[1], CultureInfo.InvariantCulture) ?? "";
            // The identifier "db:" + name matches the prefix that Kennung builds for everything
            // below this database.
            liste.Add(new Knoten(Knotenart.Datenbank, "db:" + name, name, new Objektname(name), erweiterbar: true, Kurz(datei)));
        }
        return liste;
    }

    private static List<Knoten> Objekte(SqliteConnection v, string db, Bereich bereich)
    {
        // Objects come from the already loaded catalog, not from SQL, which is why this method is
        // synchronous.
        var katalog = v.Sitzung.Verbund.Katalog(db);
        var liste = new List<Knoten>();
        // „sqlite_schema“ selbst gehört zur Gruppe „Systemtabellen" — wie die Schattentabellen der Module auch.
        if (bereich == Bereich.System)
            liste.Add(Tabelle(db, "sqlite_schema", null));
        // sqlite_schema is added ahead with no definition, so Tabelle makes it non-expandable and
        // gives it no flags.
        foreach (var o in katalog.Objekte)
        {
            switch (o)
            {
                // Case order matters: this guarded case must come before the unguarded one. A
                // table is skipped in the view range, and otherwise kept only when its system
                // status matches the range. For example, "sqlite_stat1" in Tabellen gives true !=
                // false, so it is skipped; in System it gives true != true, so it is kept.
                case Tabellendefinition t when bereich == Bereich.Sichten || IstSystem(t) != (bereich == Bereich.System):
                    continue;
                case Tabellendefinition t:
                    liste.Add(Tabelle(db, t.Name, t));
                    break;
                // Views appear only in the Sichten range.
                case Sichtdefinition when bereich != Bereich.Sichten:
                    continue;
                case Sichtdefinition s:
                    liste.Add(new Knoten(Knotenart.Sicht, Kennung(db, s.Name, ""), s.Name, new Objektname(db, null, s.Name), erweiterbar: true,
                        merkmale: Unlesbar(s)));
                    break;
                // Ein Objekt, das SQLite nennt, der Treiber aber nicht als Tabelle noch als Sicht erkennt, zeigt der
                // Baum dennoch: unter seinem Namen, als das, was „sqlite_schema" sagt.
                case Unbekanntesobjekt u when string.Equals(u.Typ, bereich == Bereich.Sichten ? "view" : "table", StringComparison.Ordinal):
                    // Without a definition there is no shadow flag, so only the name prefix
                    // decides what counts as system.
                    if (bereich != Bereich.Sichten && IstSystemname(u.Name) != (bereich == Bereich.System))
                        continue;
                    // These nodes are never expandable, since no definition exists to build child
                    // folders from.
                    liste.Add(new Knoten(bereich == Bereich.Sichten ? Knotenart.Sicht : Knotenart.Tabelle,
                        Kennung(db, u.Name, ""), u.Name, new Objektname(db, null, u.Name), erweiterbar: false,
                        merkmale: Unlesbar(u)));
                    break;
            }
        }
        return liste;
    }

    /// <summary>Eine Tabelle des Schemas gehört zu den Systemtabellen, sobald sie SQLite gehört: der Daten-Schatten
    /// eines Moduls oder ein Name, der mit <c>sqlite_</c> beginnt.</summary>
    private static bool IstSystem(Tabellendefinition t) => t.Schatten || IstSystemname(t.Name);

    private static bool IstSystemname(string name) => name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase);

    private static Knoten Tabelle(string db, string name, Tabellendefinition? t)
    {
        // Ordinal keys; the flags become the node's merkmale.
        var merkmale = new Dictionary<string, string>(StringComparer.Ordinal);
        string? anzeige = null;
        if (t is not null)
        {
            if (t.OhneRowid)
                merkmale["ohne_rowid"] = "1";
            if (t.Strikt)
                merkmale["strict"] = "1";
            if (t.Virtuell)
            {
                // The module name is stored as given, or as "" when it is null.
                merkmale["virtuell"] = t.Modul ?? "";
                anzeige = "virtuell (" + t.Modul + ")";
                // An unknown module marks the table unreadable with a message naming the module.
                if (!t.ModulBekannt)
                    merkmale["nicht_lesbar"] = "Das Modul „" + t.Modul + "“ kennt der Treiber nicht; die Tabelle lässt sich nicht lesen.";
            }
            if (t.Schatten)
                merkmale["schatten"] = "1";
            // Ein Schema, das der Treiber nicht lesen konnte, reicht er mit seinem Grund weiter.
            if (t.Unlesbar is { } grund)
                merkmale["nicht_lesbar"] = grund;
        }
        // The driver's own reason is written after the module message, so it replaces that message
        // when both apply.
        var lesbar = !merkmale.ContainsKey("nicht_lesbar");
        // Only a readable table with a definition can expand. The secondary text prefers the
        // shortened reason over the virtual label, and merkmale is null when no flag was set.
        // Example: a virtual table over a known module "m" gets {virtuell: m}, shows "virtuell
        // (m)" and can expand.
        return new Knoten(Knotenart.Tabelle, Kennung(db, name, ""), name, new Objektname(db, null, name), lesbar && t is not null,
            merkmale.TryGetValue("nicht_lesbar", out var weil) ? Kurz(weil) : anzeige, merkmale.Count == 0 ? null : merkmale);
    }

    /// <summary>
    /// Objects without a reason get null, so nodes without problems carry no merkmale.
    /// </summary>
    private static Dictionary<string, string>? Unlesbar(Schemaobjekt o) =>
        o.Unlesbar is { } grund ? new(StringComparer.Ordinal) { ["nicht_lesbar"] = grund } : null;

    private static async ValueTask<IReadOnlyList<Knoten>> SpaltenAsync(SqliteConnection v, Knoten ordner, CancellationToken ct)
    {
        var (db, objekt) = ObjektVon(ordner);
        // The lookup is case-insensitive. A null result means the catalog has no table by that
        // name, and the object is treated as a view.
        var tab = Definition(v, db, objekt);
        var liste = new List<Knoten>();
        if (tab is null)
        {
            // Keine Tabellendefinition — also eine Sicht: ihre Spalten zeigt die Anweisung selbst.
            foreach (var (n, typ) in await SichtspaltenOderNamenAsync(v, db, objekt, ct).ConfigureAwait(false))
                liste.Add(new Knoten(Knotenart.Spalte, Kennung(db, objekt, "/col:" + n), n,
                    new Objektname(db, null, n, objekt), false, Kurz(typ.Length == 0 ? "ohne Typ" : typ)));
            // View columns are leaves; their secondary text is the chosen type, or "ohne Typ" when
            // it is empty.
            return liste;
        }
        // Strict tables derive affinity with AusStrikt, other tables with Aus.
        var strikt = tab.Strikt;
        foreach (var z in await ZeilenAsync(v,
            "SELECT cid, name, type, \"notnull\", pk, hidden FROM pragma_table_xinfo($o, $db)",
            [("$o", objekt), ("$db", db)], ct).ConfigureAwait(false))
        {
            var name = Text(z[1]);
            var typ = Text(z[2]);
            var teile = new List<string> { typ.Length == 0 ? "ohne Typ" : typ, "Affinität " + Affinitaetsname(strikt ? Affinitaet.AusStrikt(typ) : Affinitaet.Aus(typ)) };
            if (Zahl(z[3]) != 0)
                teile.Add("NOT NULL");
            if (Zahl(z[4]) != 0)
                teile.Add("PK");
            var versteckt = Zahl(z[5]);
            // hidden is 1 for a hidden column, 2 for a virtual generated one and 3 for a stored
            // generated one. 0 gives "", which the Where filter drops, so a plain key column reads
            // e.g. "INTEGER, Affinität INTEGER, NOT NULL, PK".
            teile.Add(versteckt switch { 2 => "berechnet (virtuell)", 3 => "berechnet (gespeichert)", 1 => "versteckt", _ => "" });
            liste.Add(new Knoten(Knotenart.Spalte, Kennung(db, objekt, "/col:" + name), name,
                new Objektname(db, null, name, objekt), false, Kurz(string.Join(", ", teile.Where(t => t.Length > 0)))));
        }
        return liste;
    }

    /// <summary>
    /// Every value not named here, Blob included, shows as BLOB.
    /// </summary>
    private static string Affinitaetsname(Affinitaetsart a) => a switch
    {
        Affinitaetsart.Text => "TEXT",
        Affinitaetsart.Numeric => "NUMERIC",
        Affinitaetsart.Integer => "INTEGER",
        Affinitaetsart.Real => "REAL",
        _ => "BLOB",
    };

    private static async ValueTask<IReadOnlyList<Knoten>> SchluesselAsync(SqliteConnection v, Knoten ordner, CancellationToken ct)
    {
        var (db, tabelle) = ObjektVon(ordner);
        var liste = new List<Knoten>();

        // Der Primärschlüssel trägt seine Spalten der Reihe nach (pragma_table_xinfo.pk, 1-basiert).
        var pk = new List<(long Reihe, string Spalte)>();
        // The pk column is 0 for non-key columns and the 1-based position within the key
        // otherwise.
        foreach (var z in await ZeilenAsync(v,
            "SELECT name, pk FROM pragma_table_xinfo($o, $db)", [("$o", tabelle), ("$db", db)], ct).ConfigureAwait(false))
            if (Zahl(z[1]) > 0)
                pk.Add((Zahl(z[1]), Text(z[0])));
        if (pk.Count > 0)
        {
            // Positions order the columns: pk 2 for "b" and pk 1 for "a" gives "PRIMARY KEY (a,
            // b)".
            var spalten = string.Join(", ", pk.OrderBy(p => p.Reihe).Select(p => p.Spalte));
            liste.Add(Schluessel(db, tabelle, "PRIMARY KEY", "PRIMARY KEY (" + spalten + ")", "pk"));
        }

        // Die Unique-Schlüssel: jeder Index, der aus einer UNIQUE-Einschränkung stammt.
        foreach (var z in await ZeilenAsync(v,
            "SELECT name, origin FROM pragma_index_list($o, $db) ORDER BY seq DESC",
            [("$o", tabelle), ("$db", db)], ct).ConfigureAwait(false))
        {
            // Origin "u" marks an index created by a UNIQUE constraint. Indexes from CREATE INDEX
            // ("c") or from the primary key ("pk") are skipped here.
            if (string.Equals(Text(z[1]), "u", StringComparison.Ordinal))
            {
                var name = Text(z[0]);
                liste.Add(Schluessel(db, tabelle, name, "UNIQUE", "unique"));
            }
        }

        // Die Fremdschlüssel, je Id zusammengesetzt, in der Reihenfolge der Spalten.
        var fremd = new SortedDictionary<long, (string Ziel, List<string> Von, List<string> Auf)>();
        // Each row is one column pair of a foreign key. Rows sharing an id belong to the same key,
        // ordered by seq.
        foreach (var z in await ZeilenAsync(v,
            "SELECT id, seq, \"table\", \"from\", \"to\" FROM pragma_foreign_key_list($o, $db) ORDER BY id, seq",
            [("$o", tabelle), ("$db", db)], ct).ConfigureAwait(false))
        {
            var id = Zahl(z[0]);
            // The first row of an id creates the entry with its target table; later rows only
            // append columns.
            if (!fremd.TryGetValue(id, out var f))
                fremd[id] = f = (Text(z[2]), [], []);
            f.Von.Add(Text(z[3]));
            // A missing "to" column means the reference points at the target's primary key, shown
            // as "(Schlüssel)".
            f.Auf.Add(z[4] is null or DBNull ? "(Schlüssel)" : Text(z[4]));
        }
        // SortedDictionary yields the ids in ascending order.
        foreach (var (id, f) in fremd)
        {
            // Example: id 0 with columns a, b to table p (x, y) gives "FK 0" with the text "(a, b)
            // → p (x, y)".
            var name = "FK " + id.ToString(CultureInfo.InvariantCulture);
            liste.Add(Schluessel(db, tabelle, name,
                "(" + string.Join(", ", f.Von) + ") → " + f.Ziel + " (" + string.Join(", ", f.Auf) + ")", "fremd"));
        }
        return liste;
    }

    /// <summary>
    /// The kind of key ("pk", "unique" or "fremd") is kept in merkmale under "art".
    /// </summary>
    private static Knoten Schluessel(string db, string tabelle, string name, string untertitel, string art) =>
        new(Knotenart.Schluessel, Kennung(db, tabelle, "/key:" + name), name,
            new Objektname(db, null, name, tabelle), false, Kurz(untertitel), new Dictionary<string, string>(StringComparer.Ordinal) { ["art"] = art });

    private static List<Knoten> Pruefungen(SqliteConnection v, Knoten ordner)
    {
        var (db, tabelle) = ObjektVon(ordner);
        // Einschränkungen liest der Baum aus der Tabellendefinition des Katalogs.
        var liste = new List<Knoten>();
        // Without a table definition, e.g. for a view, the folder stays empty.
        var tab = Definition(v, db, tabelle);
        if (tab is null)
            return liste;
        for (var i = 0; i < tab.Pruefungen.Count; i++)
        {
            var pruef = tab.Pruefungen[i];
            // Unnamed checks are numbered from 1 for display, while the identifier uses the
            // 0-based index: the second unnamed check shows "CHECK 2" under ".../check:1".
            var name = pruef.Name ?? "CHECK " + (i + 1).ToString(CultureInfo.InvariantCulture);
            liste.Add(new Knoten(Knotenart.Pruefung, Kennung(db, tabelle, "/check:" + i.ToString(CultureInfo.InvariantCulture)), name,
                new Objektname(db, null, name, tabelle), false,
                Kurz((pruef.Spalte is null ? "" : pruef.Spalte + ": ") + pruef.Ausdruck)));
        }
        return liste;
    }

    private static List<Knoten> Trigger(SqliteConnection v, Knoten ordner)
    {
        var (db, tabelle) = ObjektVon(ordner);
        var liste = new List<Knoten>();
        // Triggers are found in the catalog by type "trigger" and a case-insensitive match on the
        // table name, so view triggers are found the same way.
        foreach (var o in v.Sitzung.Verbund.Katalog(db).Objekte)
            if (string.Equals(o.Typ, "trigger", StringComparison.Ordinal) && string.Equals(o.Tabellenname, tabelle, StringComparison.OrdinalIgnoreCase))
                liste.Add(new Knoten(Knotenart.Trigger, Kennung(db, tabelle, "/trigger:" + o.Name), o.Name,
                    new Objektname(db, null, o.Name, eltern: tabelle), false, merkmale: Unlesbar(o)));
        return liste;
    }

    private static async ValueTask<IReadOnlyList<Knoten>> IndizesAsync(SqliteConnection v, Knoten ordner, CancellationToken ct)
    {
        var (db, tabelle) = ObjektVon(ordner);
        var liste = new List<Knoten>();
        foreach (var z in await ZeilenAsync(v,
            "SELECT name, \"unique\", origin, partial FROM pragma_index_list($o, $db) ORDER BY seq DESC",
            [("$o", tabelle), ("$db", db)], ct).ConfigureAwait(false))
        {
            var name = Text(z[0]);
            var teile = new List<string>
            {
                Text(z[2]) switch { "pk" => "Primärschlüssel", "u" => "UNIQUE", _ => "CREATE INDEX" },
            };
            if (Zahl(z[1]) != 0)
                teile.Add("eindeutig");
            if (Zahl(z[3]) != 0)
                teile.Add("teilweise");
            // The raw origin value is also kept in merkmale under "herkunft".
            liste.Add(new Knoten(Knotenart.Index, Kennung(db, tabelle, "/index:" + name), name,
                new Objektname(db, null, name, eltern: tabelle), false, string.Join(", ", teile),
                new Dictionary<string, string>(StringComparer.Ordinal) { ["herkunft"] = Text(z[2]) }));
        }
        return liste;
    }

    internal static async ValueTask<List<(string Name, string Typ)>> SichtspaltenAsync(SqliteConnection v, string db, string sicht, CancellationToken ct)
    {
        // Typ für Typ: passt der deklarierte Typ zur Affinität der Spalte, zählt er; sonst steht die Affinität
        // selbst als Typ, und ohne bekannte Affinität bleibt der Typ leer.
        await using var befehl = v.CreateCommand();
        // LIMIT 0 makes SQLite compile the SELECT and report its result columns without returning
        // any rows. A view that cannot compile throws here.
        befehl.CommandText = "SELECT * FROM " + SqliteText.Zweiteilig(db, sicht) + " LIMIT 0";
        await using var r = (SqliteDataReader)await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var liste = new List<(string, string)>(r.FieldCount);
        for (var i = 0; i < r.FieldCount; i++)
        {
            var affinitaet = r.Affinitaet(i);
            // Example: declared "INTEGER" with Integer affinity keeps "INTEGER". A column with no
            // declared type but Real affinity gets "REAL", and an unknown affinity gives "".
            var typ = r.DeklarierterTyp(i) is { Length: > 0 } d && affinitaet == Affinitaet.Aus(d)
                ? d
                : affinitaet switch
                {
                    Affinitaetsart.Text => "TEXT",
                    Affinitaetsart.Integer => "INT",
                    Affinitaetsart.Real => "REAL",
                    Affinitaetsart.Numeric => "NUM",
                    Affinitaetsart.Blob => "BLOB",
                    _ => "",
                };
            // Columns keep the order the reader reports them in.
            liste.Add((r.GetName(i), typ));
        }
        return liste;
    }

    /// <summary>Eine Sicht, deren Anweisung die Datenbank nicht übersetzen kann (ein fehlendes Objekt, ein Tippfehler
    /// im SELECT): <c>LIMIT 0</c> übersetzt die Anweisung, also scheitern auch die Spalten — die zeigt der Baum
    /// dennoch, aus den Namen der Sichtendefinition; der deklarierte Typ wird nicht geraten, also der ehrliche Grund.</summary>
    internal static async ValueTask<List<(string Name, string Typ)>> SichtspaltenOderNamenAsync(SqliteConnection v, string db, string sicht, CancellationToken ct)
    {
        // The fallback applies only to an SqliteException and only when the catalog has a view by
        // that name; anything else propagates unchanged.
        try
        {
            return await SichtspaltenAsync(v, db, sicht, ct).ConfigureAwait(false);
        }
        catch (SqliteException e) when (v.Sitzung.Verbund.Katalog(db).Sicht(sicht) is { } s)
        {
            // Every column gets the same text, the database error after "Typ unbekannt: ", which
            // SpaltenAsync shows shortened as the column's secondary text.
            var grund = "Typ unbekannt: " + e.Message;
            return [.. Sichtspalten.Namen(v.Sitzung.Verbund.Katalog(db), s).Select(n => (n, grund))];
        }
    }

    /// <summary>
    /// The first table whose name matches case-insensitively wins.
    /// </summary>
    private static Tabellendefinition? Definition(SqliteConnection v, string db, string name) =>
        v.Sitzung.Verbund.Katalog(db).Objekte.OfType<Tabellendefinition>().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lädt alle Zeilen eines kleinen Metadaten-SELECT.</summary>
    private static async ValueTask<List<object?[]>> ZeilenAsync(SqliteConnection v, string sql, (string Name, string Wert)[] parameter, CancellationToken ct)
    {
        await using var befehl = v.CreateCommand();
        befehl.CommandText = sql;
        // All parameters are bound as strings: object names and schema names.
        foreach (var (name, wert) in parameter)
            befehl.Parameters.AddWithValue(name, wert);
        var liste = new List<object?[]>();
        // Rows are copied into arrays before the reader is disposed, so callers can use them after
        // the command is gone.
        await using (var r = (await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false)))
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var z = new object?[r.FieldCount];
                for (var i = 0; i < z.Length; i++)
                    z[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                liste.Add(z);
            }
        return liste;
    }

    /// <summary>
    /// BLOB values are decoded as UTF-8. Everything else is converted with the invariant culture,
    /// and null becomes "".
    /// </summary>
    private static string Text(object? wert) => wert switch
    {
        null => "",
        string s => s,
        byte[] b => System.Text.Encoding.UTF8.GetString(b),
        _ => Convert.ToString(wert, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// Values that are neither long nor int are parsed from their invariant text. Anything
    /// unparseable, such as "1.5", counts as 0.
    /// </summary>
    private static long Zahl(object? wert) => wert switch
    {
        long l => l,
        int i => i,
        null => 0,
        _ => long.TryParse(Convert.ToString(wert, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0,
    };

    /// <summary>
    /// Example: a 600-character text becomes its first 512 characters plus "…", 513 characters in
    /// all.
    /// </summary>
    private static string Kurz(string text) => text.Length <= MaxText ? text : text[..MaxText] + "…";

    /// <summary>
    /// The three ranges that Objekte filters catalog objects by.
    /// </summary>
    private enum Bereich { Tabellen, System, Sichten }
}
