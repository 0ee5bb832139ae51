// Plays the host's part for the SQLite plug-in (032) and its engine (018):
//   query  FILE SQL              run SQL with the engine and print every result set
//   schema FILE [COLLECTION]     print a GetSchema collection (default Tables)
//   info   FILE                  plug-in info, dialect and the capabilities read from the file
//   tree   FILE                  walk the whole object tree with each node's commands
//   script FILE TABLE [ART]      "script as" for a table of main (default Erstellen)
//   dialog FILE [TARGET]         properties of database main, and the backup script to TARGET
//   columns FILE TABLE           the grid-editing columns of a table
//   run    FILE SQL              split into batches and run them; errors as the host shows them
//   catalog FILE                 the autocompletion catalogue
//   plan   FILE SQL              EXPLAIN QUERY PLAN as a plan tree
using System.Data.Common;
using System.Globalization;
using Wellavik.Data.Sqlite;
using Wellavik.MultiSQLManager.Core;
using Wellavik.MultiSQLManager.Plugins.Sqlite;

// Runs one job on a SQLite file named on the command line, the way a host would drive the SQLite
// plug-in. The jobs "query" and "schema" skip the plug-in and read through a direct
// SqliteConnection. Every other job first opens the plug-in's own connection, builds a
// Sitzungskontext from it and the capabilities the plug-in detects, and passes that context to
// each plug-in call. Datenbank and Tabelle build the tree nodes the jobs act on, Zweig and
// Knotenplan print trees with two spaces of indent per level, and Zeige formats one cell value. A
// usage error or an unknown job returns 2, and a finished job returns 0.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: JOB FILE [ARGS...]  (jobs: query schema info tree script dialog columns run catalog plan)");
    return 2;
}
string job = args[0];
// The full path resolves a relative file name against the current folder before it goes into the
// connection string or the profile.
string datei = Path.GetFullPath(args[1]);
// No job can be cancelled, so every async plug-in call gets CancellationToken.None.
CancellationToken ct = CancellationToken.None;

if (job is "query" or "schema")
{
    // The connection string asks for read-only mode, so these two jobs open the file without the
    // plug-in.
    using var c = new SqliteConnection($"Data Source={datei};Mode=ReadOnly");
    c.Open();
    if (job == "schema")
    {
        // The third argument names the collection and defaults to "Tables"; the output is one
        // header line of column names followed by one line per row.
        var t = c.GetSchema(args.Length > 2 ? args[2] : "Tables");
        Console.WriteLine(string.Join(" | ", t.Columns.Cast<System.Data.DataColumn>().Select(s => s.ColumnName)));
        foreach (System.Data.DataRow r in t.Rows)
            Console.WriteLine(string.Join(" | ", r.ItemArray.Select(Zeige)));
        return 0;
    }
    using var befehl = c.CreateCommand();
    // The query job needs a third argument, the SQL text, which runs as a single command.
    befehl.CommandText = args[2];
    using var leser = befehl.ExecuteReader();
    // The loop is do/while, so the column header of the first result set prints even when it has
    // no rows, and NextResult moves on to each further set, which gets its own header.
    do
    {
        Console.WriteLine(string.Join(" | ", Enumerable.Range(0, leser.FieldCount).Select(leser.GetName)));
        while (leser.Read())
            Console.WriteLine(string.Join(" | ", Enumerable.Range(0, leser.FieldCount).Select(i => Zeige(leser.GetValue(i)))));
    } while (leser.NextResult());
    return 0;
}

var plugin = new SqlitePlugin();
using DbConnection verbindung = plugin.ErzeugeVerbindung(new Verbindungsprofil { Server = datei }, string.Empty);
verbindung.Open();
// The context pairs the open connection with the detected capabilities; every job below hands this
// same context to the plug-in.
var kontext = new Sitzungskontext(verbindung, await plugin.ErkenneAsync(verbindung, ct));
// Database main gets the key "db:main", and each table gets "db:main/obj:" plus its name, so "t1"
// becomes "db:main/obj:t1".
Knoten Datenbank() => new(Knotenart.Datenbank, "db:main", "main", new Objektname("main"), true);
Knoten Tabelle(string name) => new(Knotenart.Tabelle, "db:main/obj:" + name, name, new Objektname("main", null, name), true);

switch (job)
{
    case "info":
        Console.WriteLine($"{plugin.Info}");
        // The identifier sample contains a double quote and the literal sample an apostrophe, so
        // the printed line shows how the dialect escapes each of them.
        Console.WriteLine($"Dialekt: {plugin.Dialekt.Bezeichner("a\"b")} {plugin.Dialekt.Literal("it's", new Tabellenspalte("x", "TEXT", true, false, false))} {plugin.Dialekt.Zeilenbegrenzung}");
        var s = kontext.Faehigkeiten.Server;
        Console.WriteLine($"Server: {s.Produkt} {s.Fassung} ({s.Hauptfassung}); " + string.Join(", ", s.Merkmale.Select(m => m.Key + "=" + m.Value)));
        Console.WriteLine($"Fähigkeiten: {kontext.Faehigkeiten.Vorhanden}");
        Console.WriteLine($"Nur lesen: {plugin.NurLesenGrund(kontext)}");
        break;
    case "tree":
        // Starting with a null parent asks the plug-in for the top-level nodes; the ! only
        // silences the compiler, and null is still passed.
        await Zweig(null, 0);
        break;
    case "script":
        // The optional fourth argument goes through Enum.Parse, which matches case-sensitively and
        // throws on a name that Skriptart does not have.
        Console.Write(await plugin.SkriptAsync(kontext, Tabelle(args[2]), args.Length > 3 ? Enum.Parse<Skriptart>(args[3]) : Skriptart.Erstellen, ct));
        break;
    case "dialog":
        var modell = await plugin.DialogAsync(kontext, Datenbank(), Dialogart.Eigenschaften, ct);
        Console.WriteLine(modell.Titel);
        foreach (var f in modell.Seiten.SelectMany(p => p.Felder))
            Console.WriteLine($"  {f.Beschriftung}: {f.Wert}");
        var sichern = await plugin.DialogAsync(kontext, Datenbank(), Dialogart.Sichern, ct);
        // The with-expressions copy the backup model page by page and change only the field with
        // Kennung "ziel", setting the target path (the third argument or /tmp/kopie.db); every
        // other field keeps the value the plug-in gave it.
        var ausgefuellt = sichern with { Seiten = [.. sichern.Seiten.Select(p => p with { Felder = [.. p.Felder.Select(f => f.Kennung == "ziel" ? f with { Wert = args.Length > 2 ? args[2] : "/tmp/kopie.db" } : f)] })] };
        Console.Write((await plugin.AnwendenAsync(kontext, ausgefuellt, ct)).Text);
        break;
    case "columns":
        Console.WriteLine(plugin.Tabellenname(Tabelle(args[2])));
        foreach (var sp in await plugin.SpaltenAsync(kontext, Tabelle(args[2]), ct))
            Console.WriteLine($"  {sp}");
        break;
    case "run":
        // Each batch runs on its own command, so a failing batch prints its error and the next
        // batch still runs.
        foreach (var stapel in plugin.TeileInStapel(args[2]))
        {
            try
            {
                using var b = verbindung.CreateCommand();
                b.CommandText = stapel.Text;
                using var r = b.ExecuteReader();
                do
                {
                    while (r.Read())
                        Console.WriteLine(string.Join(" | ", Enumerable.Range(0, r.FieldCount).Select(i => Zeige(r.GetValue(i)))));
                } while (r.NextResult());
            }
            catch (Exception x) when (plugin.MeldungAus(stapel, x) is { } m)
            {
                // The exception filter catches only errors that MeldungAus turns into a message;
                // any other exception leaves the loop and ends the program.
                Console.WriteLine($"Fehler {m.Nummer} in Zeile {plugin.ZeileImSkript(stapel, m)} (SQLITE_ERROR: {plugin.TraegtNummer(x, 1)}): {m.Text}");
            }
        }
        // After the last batch the plug-in reports an open transaction, and a null answer prints
        // "keine offene Transaktion".
        Console.WriteLine(await plugin.PruefeNachLaufAsync(verbindung, ct) ?? "keine offene Transaktion");
        break;
    case "catalog":
        foreach (var k in await plugin.KatalogAsync(kontext, ct))
            Console.WriteLine($"{k.Datenbank}.{k.Objekt}.{k.Spalte} {k.Typ}");
        break;
    case "plan":
        // Plane splits the SQL into batches for EXPLAIN; each batch runs here, and its rows are
        // buffered, because LiesPlan takes a whole result set rather than a reader.
        var lauf = plugin.Plane(kontext, args[2], Planart.Explain);
        foreach (var stapel in lauf.Stapel)
        {
            using var b = verbindung.CreateCommand();
            b.CommandText = stapel.Text;
            using var r = b.ExecuteReader();
            // The columns carry only their names and a null second value.
            var spalten = Enumerable.Range(0, r.FieldCount).Select(i => new Ergebnisspalte(r.GetName(i), null)).ToList();
            var zeilen = new List<object?[]>();
            while (r.Read())
                zeilen.Add(Enumerable.Range(0, r.FieldCount).Select(r.GetValue).ToArray());
            foreach (var p in plugin.LiesPlan(new Ergebnismenge(spalten, zeilen), Planart.Explain))
                Knotenplan(p.Wurzel, 0);
        }
        break;
    default:
        Console.Error.WriteLine("unknown job " + job);
        return 2;
}
return 0;

async Task Zweig(Knoten? eltern, int tiefe)
{
    // The traversal is depth-first: each child prints with its kind, name, optional subtitle and
    // active command ids, and Zweig recurses only where HatKinder is set.
    foreach (var k in await plugin.KinderAsync(kontext, eltern!, ct))
    {
        var befehle = plugin.Befehle(kontext, k).Where(b => b.Aktiv).Select(b => b.Kennung);
        Console.WriteLine($"{new string(' ', 2 * tiefe)}{k.Art} {k.Anzeigename}{(k.Untertitel is { } u ? " — " + u : "")} [{string.Join(", ", befehle)}]");
        if (k.HatKinder)
            await Zweig(k, tiefe + 1);
    }
}

void Knotenplan(Planknoten k, int tiefe)
{
    Console.WriteLine($"{new string(' ', 2 * tiefe)}{k.Detail}");
    foreach (var kind in k.Kinder)
        Knotenplan(kind, tiefe + 1);
}

// Null and DBNull both print as NULL, and a byte array prints as a hex literal ({0x01, 0xAB} gives
// X'01AB'); everything else uses the invariant culture, so 1.5 prints as 1.5 under every locale.
static string Zeige(object? w) => w switch
{
    null or DBNull => "NULL",
    byte[] b => "X'" + Convert.ToHexString(b) + "'",
    _ => Convert.ToString(w, CultureInfo.InvariantCulture) ?? "",
};
