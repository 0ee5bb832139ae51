/*
 * Drives SqlitePlugin the way the host does, against a real database file that Testdatei builds
 * with the sqlite3 shell. xUnit builds a new instance per test, so each test gets a fresh file
 * from the field initializer. InitializeAsync opens a connection and builds the Sitzungskontext
 * from ErkenneAsync before the test runs, and DisposeAsync closes it and deletes the file's
 * folder. The tests cover the plug-in's metadata, object tree, commands, scripts, dialogs, grid
 * columns, batch splitting and error lines, the check for open transactions, the catalog and query
 * plans.
 */
using System.Data.Common;
using Wellavik.Data.Sqlite;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite.Tests;

/// <summary>The plug-in's jobs as the host calls them, on a file made by sqlite3.</summary>
public sealed class SqlitePluginTests : IAsyncLifetime
{
    /// <summary>
    /// A new database file in its own temp folder for every test instance.
    /// </summary>
    private readonly string _pfad = Testdatei.Erzeuge();
    private readonly SqlitePlugin _plugin = new();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test; the null! only holds until
    /// then.
    /// </summary>
    private DbConnection _verbindung = null!;
    private Sitzungskontext _kontext = null!;

    public async Task InitializeAsync()
    {
        // Opened with an empty password; the profile turns pooling off, so disposing the
        // connection closes the file and DisposeAsync can delete the folder.
        _verbindung = _plugin.ErzeugeVerbindung(Profil(_pfad), string.Empty);
        _verbindung.Open();
        _kontext = new Sitzungskontext(_verbindung, await _plugin.ErkenneAsync(_verbindung, default));
    }

    public Task DisposeAsync()
    {
        _verbindung.Dispose();
        // Deletes the whole temp folder Testdatei made, not just the file.
        Directory.Delete(Path.GetDirectoryName(_pfad)!, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passed options replace the defaults entirely, so a caller that passes its own has to repeat
    /// Pooling=false, as HaengtDateienAusDemProfilAn does.
    /// </summary>
    private static Verbindungsprofil Profil(string pfad, IReadOnlyDictionary<string, string>? optionen = null)
        => new() { Server = pfad, Optionen = optionen ?? new Dictionary<string, string> { ["Pooling"] = "false" } };

    private static Knoten Datenbank() => new(Knotenart.Datenbank, "db:main", "main", new Objektname("main"), true);

    /// <summary>
    /// Example: Tabelle("kunde") has the id "db:main/obj:kunde" and the object name main, null,
    /// kunde.
    /// </summary>
    private static Knoten Tabelle(string name) => new(Knotenart.Tabelle, "db:main/obj:" + name, name, new Objektname("main", null, name), true);

    /// <summary>
    /// Depth-first walk: each node is added before its own children, and a null parent asks for the
    /// root nodes.
    /// </summary>
    private async Task<List<Knoten>> Alle(Knoten? eltern = null)
    {
        var liste = new List<Knoten>();
        foreach (var k in await _plugin.KinderAsync(_kontext, eltern!, default))
        {
            liste.Add(k);
            if (k.HatKinder)
                liste.AddRange(await Alle(k));
        }
        return liste;
    }

    [Fact]
    public void BeschreibtSich()
    {
        Assert.Equal(new PluginInfo("sqlite", "SQLite", "Wellavik.Data.Sqlite", 0, "SQL"), _plugin.Info);
        var ganz = new Tabellenspalte("n", "INTEGER", true, false, false);
        // A numeric text stays bare for an INTEGER column, a non-numeric one such as "12 kg"
        // becomes a quoted string, and "0x" text for a BLOB column becomes an X'' literal.
        Assert.Equal("12", _plugin.Dialekt.Literal("12", ganz));
        Assert.Equal("'12 kg'", _plugin.Dialekt.Literal("12 kg", ganz));
        Assert.Equal("X'AB12'", _plugin.Dialekt.Literal("0xAB12", new Tabellenspalte("b", "BLOB", true, false, false)));
        // An embedded double quote is doubled inside the quoted identifier.
        Assert.Equal("\"a\"\"b\"", _plugin.Dialekt.Bezeichner("a\"b"));
    }

    [Fact]
    public void ErkenntDieDatei()
    {
        var f = _kontext.Faehigkeiten;
        Assert.Equal("SQLite", f.Server.Produkt);
        // File properties land as text in Merkmale under fixed keys.
        Assert.Equal("4096", f.Server.Merkmale["seitengroesse"]);
        Assert.Equal("UTF-8", f.Server.Merkmale["kodierung"]);
        Assert.True(f.Hat(Faehigkeit.Tabellen | Faehigkeit.Views));
        Assert.False(f.Hat(Faehigkeit.Prozeduren));
        // The plug-in gives a reason text for this context; the assertion checks only that it is
        // not null.
        Assert.NotNull(_plugin.NurLesenGrund(_kontext));
    }

    /// <summary>
    /// Each case sets exactly one thing that has no meaning for SQLite: a password, a user name or
    /// an unknown option.
    /// </summary>
    [Theory]
    [InlineData("kennwort", null, null)]
    [InlineData(null, "benutzer", null)]
    [InlineData(null, null, "Unbekannt")]
    public void ProfilOhneSqliteSinnWirdAbgelehnt(string? kennwort, string? benutzer, string? option)
    {
        var profil = new Verbindungsprofil
        {
            Server = _pfad,
            Benutzer = benutzer,
            Optionen = option is null ? new Dictionary<string, string>() : new Dictionary<string, string> { [option] = "1" },
        };
        Assert.Throws<ArgumentException>(() => _plugin.ErzeugeVerbindung(profil, kennwort ?? string.Empty));
    }

    [Fact]
    public async Task HaengtDateienAusDemProfilAn()
    {
        // A second file with one table, attached under the alias "zwei" through an "Anhaengen"
        // option written as alias=path.
        string zweite = Testdatei.Erzeuge("CREATE TABLE t(a);");
        using var v = _plugin.ErzeugeVerbindung(Profil(_pfad, new Dictionary<string, string> { ["Anhaengen"] = "zwei=" + zweite, ["Pooling"] = "false" }), string.Empty);
        v.Open();
        var kontext = new Sitzungskontext(v, await _plugin.ErkenneAsync(v, default));
        // The first root node's first child is the folder whose children are the databases.
        var ordner = (await _plugin.KinderAsync(kontext, (await _plugin.KinderAsync(kontext, null!, default))[0], default))[0];
        var datenbanken = await _plugin.KinderAsync(kontext, ordner, default);
        // main comes first, then the attached database under its alias.
        Assert.Equal(["main", "zwei"], datenbanken.Select(d => d.Anzeigename));
    }

    [Fact]
    public async Task BaumZeigtObjekteUndTeile()
    {
        var alle = await Alle();
        // Formats a node as kind, name and, when there is one, the subtitle after a dash.
        string Zeige(Knoten k) => k.Art + " " + k.Anzeigename + (k.Untertitel is { } u ? " — " + u : "");
        var texte = alle.Select(Zeige).ToList();
        Assert.Contains("Tabelle kunde", texte);
        Assert.Contains("Sicht umsatz", texte);
        Assert.Contains("Tabelle sqlite_schema", texte);
        // A column's subtitle shows its declared type, its affinity and NOT NULL.
        Assert.Contains("Spalte name — TEXT, Affinität TEXT, NOT NULL", texte);
        Assert.Contains("Schluessel FK 0 — (kunde_id) → kunde (id)", texte);
        Assert.Contains("Schluessel sqlite_autoindex_kunde_1 — UNIQUE", texte);
        Assert.Contains("Index ix_best_kunde — CREATE INDEX", texte);
        Assert.Contains("Trigger tr_best", texte);
        Assert.Contains("Pruefung CHECK 1 — punkte: punkte >= 0", texte);
        // The view column summe comes from sum() and has no declared type.
        Assert.Contains("Spalte summe — ohne Typ", texte);
    }

    [Fact]
    public void BefehleFolgenDerKnotenart()
    {
        var befehle = _plugin.Befehle(_kontext, Tabelle("kunde"));
        // The top-1000 command points at a script query of the first rows and is enabled.
        Assert.Contains(befehle, b => b.Kennung == "abfrage.top1000" && b.Aktiv && b.Ziel == new SkriptAbfrageZiel(Skriptart.ErsteZeilenAuswaehlen, true));
        Assert.Contains(befehle, b => b.Kennung == "skript.erstellen" && b.Aktiv);
        // Deleting is offered but disabled, with a reason.
        Assert.Contains(befehle, b => b.Kennung == "dialog.loeschen" && !b.Aktiv && b.Grund is not null);
        // A node carrying a "nicht_lesbar" property: scripting is disabled and the property's
        // value becomes the reason.
        var unlesbar = new Knoten(Knotenart.Tabelle, "x", "x", new Objektname("main", null, "x"), false, null,
            new Dictionary<string, string> { ["nicht_lesbar"] = "kaputt" });
        Assert.Contains(_plugin.Befehle(_kontext, unlesbar), b => b.Kennung == "skript.erstellen" && !b.Aktiv && b.Grund == "kaputt");
    }

    [Fact]
    public async Task SkriptetObjekte()
    {
        // The create script for a table also carries its index and trigger.
        string erstellen = await _plugin.SkriptAsync(_kontext, Tabelle("bestellung"), Skriptart.Erstellen, default);
        Assert.Contains("CREATE TABLE bestellung(nr INTEGER PRIMARY KEY", erstellen);
        Assert.Contains("CREATE INDEX ix_best_kunde ON bestellung(kunde_id);", erstellen);
        Assert.Contains("CREATE TRIGGER tr_best", erstellen);
        Assert.EndsWith("DROP TABLE IF EXISTS \"main\".\"kunde\";\n", await _plugin.SkriptAsync(_kontext, Tabelle("kunde"), Skriptart.Loeschen, default));
        // DatenAuswaehlen lists every column with leading commas and ends with a semicolon and
        // newline.
        Assert.EndsWith("SELECT \"id\"\n      ,\"name\"\n      ,\"stadt\"\n      ,\"punkte\"\n  FROM \"main\".\"kunde\";\n",
            await _plugin.SkriptAsync(_kontext, Tabelle("kunde"), Skriptart.DatenAuswaehlen, default));
        // ErsteZeilenAuswaehlen matches exactly: the same column list, LIMIT 1000 and no
        // semicolon.
        Assert.Equal("SELECT \"id\"\n      ,\"name\"\n      ,\"stadt\"\n      ,\"punkte\"\n  FROM \"main\".\"kunde\"\n LIMIT 1000",
            await _plugin.SkriptAsync(_kontext, Tabelle("kunde"), Skriptart.ErsteZeilenAuswaehlen, default));
        await Assert.ThrowsAsync<NotSupportedException>(async () => await _plugin.SkriptAsync(_kontext, Tabelle("kunde"), Skriptart.Aendern, default));
    }

    [Fact]
    public async Task DialogeUndSicherung()
    {
        // Expects 2 tables and 1 view, so sqlite_schema, which the tree does show, is not counted
        // here.
        var modell = await _plugin.DialogAsync(_kontext, Datenbank(), Dialogart.Eigenschaften, default);
        var felder = modell.Seiten.SelectMany(s => s.Felder).ToDictionary(f => f.Kennung, f => f.Wert);
        Assert.Equal("2", felder["tabellen"]);
        Assert.Equal("1", felder["sichten"]);
        Assert.Equal(_pfad, felder["datei"]);

        string ziel = Path.Combine(Path.GetDirectoryName(_pfad)!, "kopie.db");
        var sichern = await _plugin.DialogAsync(_kontext, Datenbank(), Dialogart.Sichern, default);
        // The dialog model is immutable, so the "ziel" field is filled by copying pages and fields
        // with `with`.
        var ausgefuellt = sichern with { Seiten = [.. sichern.Seiten.Select(p => p with { Felder = [.. p.Felder.Select(f => f.Kennung == "ziel" ? f with { Wert = ziel } : f)] })] };
        var skript = await _plugin.AnwendenAsync(_kontext, ausgefuellt, default);
        // Backing up becomes a VACUUM INTO script with the target path in single quotes, which the
        // test then runs itself.
        Assert.Equal("VACUUM \"main\" INTO '" + ziel + "';\n", skript.Text);
        using (var b = _verbindung.CreateCommand())
        {
            b.CommandText = skript.Text;
            b.ExecuteNonQuery();
        }
        // Opens the copy read-only to prove it holds both orders.
        using var kopie = new SqliteConnection("Data Source=" + ziel + ";Mode=ReadOnly;Pooling=False");
        kopie.Open();
        using var z = kopie.CreateCommand();
        z.CommandText = "SELECT count(*) FROM bestellung";
        Assert.Equal(2L, z.ExecuteScalar());
    }

    [Fact]
    public async Task SpaltenFuerDasRaster()
    {
        Assert.Equal("\"main\".\"kunde\"", _plugin.Tabellenname(Tabelle("kunde")));
        var spalten = await _plugin.SpaltenAsync(_kontext, Tabelle("kunde"), default);
        // id is INTEGER PRIMARY KEY, and name is NOT NULL; the boolean flags differ only for those
        // two columns.
        Assert.Equal(
            [new("id", "INTEGER", true, true, false), new("name", "TEXT", false, false, false), new("stadt", "TEXT", true, false, false), new Tabellenspalte("punkte", "REAL", true, false, false)],
            spalten);
    }

    [Fact]
    public void FehlerWerdenDerSkriptzeileZugeordnet()
    {
        var stapel = Assert.Single(_plugin.TeileInStapel("\n\n  SELECT 1;\nSELECT * FROM nix;\n"));
        Assert.Equal(3, stapel.Startzeile);
        using var b = _verbindung.CreateCommand();
        b.CommandText = stapel.Text;
        // The error for the second statement surfaces only when the reader moves on with
        // NextResult.
        var x = Assert.Throws<SqliteException>(() => { using var r = b.ExecuteReader(); while (r.NextResult()) { } });
        var meldung = _plugin.MeldungAus(stapel, x)!;
        Assert.Equal(4, _plugin.ZeileImSkript(stapel, meldung));
        Assert.True(_plugin.TraegtNummer(x, 1));
        // TraegtNummer is false for an exception that is not a SqliteException.
        Assert.False(_plugin.TraegtNummer(new InvalidOperationException(), 1));
        // A script of only whitespace gives no batch at all.
        Assert.Empty(_plugin.TeileInStapel("  \n "));
    }

    [Fact]
    public async Task OffeneTransaktionWirdGemeldet()
    {
        Assert.Null(await _plugin.PruefeNachLaufAsync(_verbindung, default));
        using var b = _verbindung.CreateCommand();
        b.CommandText = "BEGIN";
        b.ExecuteNonQuery();
        // After BEGIN without COMMIT the check returns a message instead of null.
        Assert.NotNull(await _plugin.PruefeNachLaufAsync(_verbindung, default));
    }

    [Fact]
    public async Task KatalogNenntTabellenUndSichtspalten()
    {
        // Holds table and view columns, but no internal sqlite_ objects.
        var katalog = await _plugin.KatalogAsync(_kontext, default);
        Assert.Contains(new Katalogspalte("main", "kunde", "name", "TEXT"), katalog);
        Assert.Contains(katalog, k => k.Objekt == "umsatz" && k.Spalte == "summe");
        Assert.DoesNotContain(katalog, k => k.Objekt.StartsWith("sqlite_", StringComparison.Ordinal));
    }

    [Fact]
    public void PlanWirdZumBaum()
    {
        var lauf = _plugin.Plane(_kontext, "SELECT * FROM kunde WHERE id = 1;\nINSERT INTO kunde VALUES (9, 'x', 'y', 1);\nSELECT * FROM umsatz;", Planart.Explain);
        Assert.Equal([1, 3], lauf.Stapel.Select(s => s.Startzeile));
        // Each batch is run and its rows are fed to LiesPlan, which must yield exactly one plan
        // per batch.
        var baeume = lauf.Stapel.Select(s =>
        {
            using var b = _verbindung.CreateCommand();
            b.CommandText = s.Text;
            using var r = b.ExecuteReader();
            var spalten = Enumerable.Range(0, r.FieldCount).Select(i => new Ergebnisspalte(r.GetName(i), null)).ToList();
            var zeilen = new List<object?[]>();
            while (r.Read())
                zeilen.Add(Enumerable.Range(0, r.FieldCount).Select(r.GetValue).ToArray());
            return Assert.Single(_plugin.LiesPlan(new Ergebnismenge(spalten, zeilen), Planart.Explain)).Wurzel;
        }).ToList();
        Assert.Equal("SEARCH kunde USING INTEGER PRIMARY KEY (rowid=?)", baeume[0].Detail);
        Assert.Equal("SEARCH", baeume[0].Operator);
        // The view query's root has two children, and the first of them has three children of its
        // own.
        Assert.Equal(["CO-ROUTINE umsatz", "SCAN umsatz"], baeume[1].Kinder.Select(k => k.Detail));
        Assert.Equal(3, baeume[1].Kinder[0].Kinder.Count);
    }
}
