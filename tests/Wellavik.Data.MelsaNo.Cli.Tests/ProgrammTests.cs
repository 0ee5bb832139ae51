/*
 * End-to-end runs of the CLI against live servers and the Node scripts, each as a separate process
 * through Melsano, checking exit code, standard output and standard error. Exit code 0 means
 * success, 1 a failure while running and 2 a bad command line. Result sets go to standard output;
 * errors, shell help and import summaries go to standard error. Tests that write data use a table,
 * key or dataset name made unique by Server.Tabelle and drop the table in the same run where they
 * can. WebzugangTests shares one set of started scripts across its tests through a class fixture.
 */
using System.IO.Compression;

namespace Wellavik.Data.MelsaNo.Cli.Tests;

/// <summary>Die Aufträge von melsano gegen die Server auf diesem Rechner (MariaDB, PostgreSQL, Redis, InfluxDB 1.x).</summary>
public sealed class ProgrammTests
{
    /// <summary>
    /// Connection arguments come from the MYSQL and PG environment entries; the port is always
    /// passed explicitly, so the kind's own default port plays no part here.
    /// </summary>
    private static string[] MariaDb => Server.Sql("MYSQL", "mariadb", 3306);

    private static string[] Postgres => Server.Sql("PG", "postgres", 5432);

    /// <summary>
    /// Mit appends extra arguments to a base list without changing it.
    /// </summary>
    private static string[] Mit(string[] basis, params string[] mehr) => [.. basis, .. mehr];

    [Fact]
    public void QueryMariaDbLiefertMehrereMengenAlsText()
    {
        var tabelle = Server.Tabelle("kunden");
        // Several statements in one query; only the two SELECTs produce sets, printed as text with
        // a blank line between them and an empty cell for NULL.
        var lauf = Melsano.Starte(Mit(["query", .. MariaDb], "--query",
            $"CREATE TABLE {tabelle} (id INT PRIMARY KEY, name VARCHAR(20), ort VARCHAR(20) NULL); " +
            $"INSERT INTO {tabelle} VALUES (1,'Anna','Bern'),(20,'Bo',NULL); SELECT * FROM {tabelle} ORDER BY id; SELECT 42 AS antwort; DROP TABLE {tabelle}"));

        Assert.True(lauf.Code == 0, lauf.Fehler);
        Assert.Equal("id  name  ort\n--  ----  ----\n1   Anna  Bern\n20  Bo\n\nantwort\n-------\n42\n", lauf.Aus);
    }

    [Fact]
    public void QueryPostgresGibtArraysInIhrerTextform()
    {
        var lauf = Melsano.Starte(Mit(["query", .. Postgres], "--format", "csv", "--query", "SELECT ARRAY[1,2,3] AS a, ARRAY['x y',NULL] AS t"));

        // PostgreSQL arrays arrive in their text form, and CSV quotes them because they contain
        // commas and quotes.
        Assert.Equal("a,t\r\n\"{1,2,3}\",\"{\"\"x y\"\",NULL}\"\r\n", lauf.Aus);
    }

    [Fact]
    public void QueryPostgresLiefertJson()
    {
        var lauf = Melsano.Starte(Mit(["query", .. Postgres], "--format", "json", "--query", "SELECT 1 AS nr, NULL::text AS leer, 'ä' AS text"));

        Assert.True(lauf.Code == 0, lauf.Fehler);
        Assert.Equal("[\n  {\n    \"nr\": \"1\",\n    \"leer\": null,\n    \"text\": \"\\u00E4\"\n  }\n]", lauf.Aus.Replace("\r\n", "\n"));
    }

    [Fact]
    public void QueryAusDateiSchreibtXlsxInAusgabedatei()
    {
        // A temporary folder holds the query file and the target workbook.
        var ordner = Directory.CreateTempSubdirectory("melsano");
        var abfrage = Path.Combine(ordner.FullName, "abfrage.sql");
        var ziel = Path.Combine(ordner.FullName, "aus.xlsx");
        File.WriteAllText(abfrage, "SELECT 'a' AS x UNION ALL SELECT 'b'");

        var lauf = Melsano.Starte(Mit(["query", .. Postgres], "--format", "xlsx", "--file", abfrage, "-o", ziel));

        Assert.True(lauf.Code == 0, lauf.Fehler);
        // With -o the workbook goes to the file and nothing goes to standard output.
        Assert.Equal(string.Empty, lauf.Aus);
        using var mappe = ZipFile.OpenRead(ziel);
        using var blatt = new StreamReader(mappe.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var xml = blatt.ReadToEnd();
        Assert.Contains(">a<", xml);
        Assert.Contains(">b<", xml);
    }

    [Fact]
    public void QuerySqlFehlerDesServersGibtMeldungUndCodeEins()
    {
        var lauf = Melsano.Starte(Mit(["query", .. MariaDb], "--query", "SELECT * FROM gibt_es_nicht"));

        // A server error ends with code 1, and the server's message, which names the missing
        // table, appears on standard error.
        Assert.Equal(1, lauf.Code);
        Assert.Contains("gibt_es_nicht", lauf.Fehler);
    }

    [Fact]
    public void QueryRedisSchreibtUndLiest()
    {
        var schluessel = Server.Tabelle("gruss");
        // Redis takes no database option; the key comes from Server.Tabelle to keep runs apart.
        string[] redis = ["--port", "redis", "--host", Server.Rechner("REDIS"), "--tds-port", Server.Port("REDIS", 6379)];

        var setzen = Melsano.Starte([.. redis, "--query", $"SET {schluessel} \"hallo welt\""]);
        var lesen = Melsano.Starte([.. redis, "--format", "csv", "--query", $"GET {schluessel}"]);
        var falsch = Melsano.Starte([.. redis, "--query", "GIBTSNICHT"]);

        // A reply is shown as one column named wert, and SET answers OK.
        Assert.Equal("wert\n----\nOK\n", setzen.Aus);
        Assert.Equal("wert\r\nhallo welt\r\n", lesen.Aus);
        Assert.Equal(1, falsch.Code);
        Assert.Contains("unknown command", falsch.Fehler, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void QueryInfluxFragtSqlPfadDenInfluxDb1NichtKennt()
    {
        // InfluxDB 1.x answers the SQL path with HTTP 404, and the tool reports it with code 1.
        var lauf = Melsano.Starte("--port", "influx", "--host", Server.Rechner("INFLUX"), "--tds-port", Server.Port("INFLUX", 8086), "--db", Server.Datenbank, "--query", "SELECT * FROM temperatur");

        Assert.Equal(1, lauf.Code);
        Assert.Contains("404", lauf.Fehler);
    }

    [Theory]
    [InlineData("tds")]
    [InlineData("ksql")]
    public void QueryOhneTdsServerMeldetUndEndetMitEins(string zugang)
    {
        // The free port has no listener, so connecting fails; the message names SQL Server for
        // both tds and ksql.
        var lauf = Melsano.Starte("--port", zugang, "--host", "127.0.0.1", "--tds-port", Melsano.FreierPort().ToString(System.Globalization.CultureInfo.InvariantCulture), "-u", "sa", "-p", "x", "--query", "SELECT 1");

        Assert.Equal(1, lauf.Code);
        Assert.Equal(string.Empty, lauf.Aus);
        Assert.Contains("SQL Server", lauf.Fehler);
    }

    [Fact]
    public void QueryWebdienstNichtErreichbarGibtCodeEins()
    {
        // An unreachable web service is reported after "Fehler: " with host and port, and the run
        // ends with 1.
        var lauf = Melsano.Starte("--port", "graphql", "--host", "127.0.0.1", "--tds-port", Melsano.FreierPort().ToString(System.Globalization.CultureInfo.InvariantCulture), "--query", "{ a }");

        Assert.Equal(1, lauf.Code);
        Assert.StartsWith("Fehler: 127.0.0.1:", lauf.Fehler);
    }

    [Fact]
    public void ShellFuehrtZeilenAusUndStelltFormatUm()
    {
        // Input: a query in text format, \format csv, a query continued across lines by a trailing
        // backslash, \help, \q and a query after \q. The output shows the second query in CSV and
        // nothing from SELECT 3, so \q stops reading; the help text goes to standard error.
        var lauf = Melsano.MitEingabe("SELECT 1 AS eins\n\\format csv\nSELECT 2 \\\nAS zwei\n\\help\n\\q\nSELECT 3\n", ["shell", .. MariaDb]);

        Assert.Equal(0, lauf.Code);
        Assert.Equal("eins\n----\n1\nzwei\r\n2\r\n", lauf.Aus);
        Assert.Contains("\\format <f>", lauf.Fehler);
    }

    [Fact]
    public void ShellMeldetFehlerUndLiestWeiter()
    {
        var port = Melsano.FreierPort().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var lauf = Melsano.MitEingabe("{ a }\n{ b }\n", ["shell", "--port", "graphql", "--host", "127.0.0.1", "--tds-port", port]);

        Assert.Equal(0, lauf.Code);
        // Both GraphQL queries fail against the unused port; each gives one "Fehler: " line, and
        // the shell still exits with 0.
        Assert.Equal(2, lauf.Fehler.Split("Fehler: ").Length - 1);
    }

    [Fact]
    public void BulkMariaDbLaedtCsvMitLeerenFeldernUndSchraegstrichen()
    {
        var tabelle = Server.Tabelle("import");
        Assert.Equal(0, Melsano.Starte(Mit(["query", .. MariaDb], "--query", $"CREATE TABLE {tabelle} (id INT, name VARCHAR(30), pfad VARCHAR(30) NULL)")).Code);
        var datei = Path.GetTempFileName();
        // The file has a header, a quoted field with a comma, backslashes and an empty last field;
        // the read-back shows backslashes unchanged and the empty field stored as NULL (fehlt =
        // 1).
        File.WriteAllText(datei, "id,name,pfad\r\n1,\"Dora, Dr.\",C:\\tmp\\x\r\n2,Cem,\r\n");

        var lauf = Melsano.Starte(Mit(["bulk", .. MariaDb], "--tabelle", tabelle, "--datei", datei, "--kopf"));
        var inhalt = Melsano.Starte(Mit(["query", .. MariaDb], "--format", "csv", "--query", $"SELECT id, name, pfad, pfad IS NULL AS fehlt FROM {tabelle} ORDER BY id; DROP TABLE {tabelle}"));

        Assert.True(lauf.Code == 0, lauf.Fehler);
        Assert.StartsWith("2 Zeilen importiert", lauf.Fehler);
        Assert.Equal("id,name,pfad,fehlt\r\n1,\"Dora, Dr.\",C:\\tmp\\x,0\r\n2,Cem,,1\r\n", inhalt.Aus);
    }

    [Fact]
    public void BulkPostgresKopiertMitNullWortUndZaehltZeilen()
    {
        var tabelle = Server.Tabelle("artikel");
        Assert.Equal(0, Melsano.Starte(Mit(["query", .. Postgres], "--query", $"CREATE TABLE {tabelle} (nr int, bez text, preis numeric(8,2))")).Code);
        var datei = Path.GetTempFileName();
        // No header here: columns come from --spalten, fields are split on ";", a quoted field
        // spans a line break and NA is read as NULL.
        File.WriteAllText(datei, "1;Apfel;1.20\n2;\"Kiwi\nneu\";NA\n");

        var lauf = Melsano.Starte(Mit(["bulk", .. Postgres], "--tabelle", tabelle, "--datei", datei, "--spalten", "nr,bez,preis", "--trenner", ";", "--null", "NA"));
        var inhalt = Melsano.Starte(Mit(["query", .. Postgres], "--format", "json", "--query", $"SELECT bez, preis FROM {tabelle} ORDER BY nr; DROP TABLE {tabelle}"));

        Assert.True(lauf.Code == 0, lauf.Fehler);
        Assert.StartsWith("2 Zeilen importiert", lauf.Fehler);
        // The summary "2 Zeilen importiert" starts standard error, and the quoted line break and
        // NULL price read back intact.
        Assert.Contains("\"bez\": \"Kiwi\\nneu\",\n    \"preis\": null", inhalt.Aus);
    }

    [Fact]
    public void BulkPostgresAbgewiesenGibtCodeEins()
    {
        var datei = Path.GetTempFileName();
        File.WriteAllText(datei, "a\n1\n");

        // A missing target table makes PostgreSQL refuse the copy; the code is 1 and the message
        // names the table.
        var lauf = Melsano.Starte(Mit(["bulk", .. Postgres], "--tabelle", "gibt_es_nicht", "--datei", datei, "--kopf"));

        Assert.Equal(1, lauf.Code);
        Assert.Contains("gibt_es_nicht", lauf.Fehler);
    }

    [Fact]
    public void BulkInfluxSchreibtLineProtokoll()
    {
        var messung = Server.Tabelle("temperatur");
        var datei = Path.GetTempFileName();
        // Line protocol with a comment line and a blank line, both skipped, so two points are
        // counted.
        File.WriteAllText(datei, $"# Kommentar\n{messung},ort=bern wert=21.5 1700000000000000000\n\n{messung},ort=basel wert=19 1700000000000000000\n");
        string[] influx = ["--port", "influx", "--host", Server.Rechner("INFLUX"), "--tds-port", Server.Port("INFLUX", 8086), "--db", Server.Datenbank];

        var lauf = Melsano.Starte(["bulk", .. influx, "--datei", datei]);
        // The later --db replaces the earlier one, as the expected "database not found" shows.
        var falsch = Melsano.Starte(["bulk", .. influx, "--datei", datei, "--stapel", "1", "--db", "gibt_es_nicht"]);

        Assert.True(lauf.Code == 0, lauf.Fehler);
        Assert.StartsWith("2 Zeilen importiert", lauf.Fehler);
        Assert.Equal(1, falsch.Code);
        Assert.Contains("database not found", falsch.Fehler);
    }

    [Fact]
    public void BulkTdsOhneServerGibtCodeEins()
    {
        var datei = Path.GetTempFileName();
        File.WriteAllText(datei, "a,b\n1,2\n");

        // Bulk with no --port goes over TDS; with nothing listening, the error names the TDS
        // connection and the code is 1.
        var lauf = Melsano.Starte("bulk", "--host", "127.0.0.1", "--tds-port", Melsano.FreierPort().ToString(System.Globalization.CultureInfo.InvariantCulture), "-u", "sa", "-p", "x", "--tabelle", "dbo.t", "--datei", datei, "--kopf");

        Assert.Equal(1, lauf.Code);
        Assert.StartsWith("Fehler: Die TDS-Verbindung zu 127.0.0.1:", lauf.Fehler);
    }

    [Theory]
    [InlineData("--help")]
    [InlineData("bulk", "--help")]
    [InlineData("shell", "-h")]
    public void HilfeEndetMitNull(params string[] args)
    {
        // Help on the main command, bulk and shell writes usage starting with "melsano" to
        // standard output and exits with 0.
        var lauf = Melsano.Starte(args);

        Assert.Equal(0, lauf.Code);
        Assert.StartsWith("melsano", lauf.Aus);
    }

    /// <summary>
    /// Bad calls: an unknown kind, no host, no query, a query given to the shell, bulk without a
    /// table and a batch size of 0; each exits with 2 and points to --help.
    /// </summary>
    [Theory]
    [InlineData("--port", "nix", "--host", "h", "--query", "q")]
    [InlineData("--port", "tds", "--query", "q")]
    [InlineData("--port", "tds", "--host", "h")]
    [InlineData("shell", "--port", "tds", "--host", "h", "--query", "q")]
    [InlineData("bulk", "--host", "h", "--datei", "d.csv", "--kopf")]
    [InlineData("bulk", "--host", "h", "--tabelle", "t", "--datei", "d.csv", "--stapel", "0", "--kopf")]
    public void FalscherAufrufEndetMitZwei(params string[] args)
    {
        var lauf = Melsano.Starte(args);

        Assert.Equal(2, lauf.Code);
        Assert.Contains("--help zeigt die Hilfe.", lauf.Fehler);
    }
}

/// <summary>Die Web-Zugänge gegen die Stellvertreter aus stubs/.</summary>
public sealed class WebzugangTests(Knotendienste dienste) : IClassFixture<Knotendienste>
{
    /// <summary>
    /// The fixture's ports are chosen at start-up, so the argument lists are built from them on
    /// each access.
    /// </summary>
    private string[] GraphQl => ["--port", "graphql", "--host", "127.0.0.1", "--tds-port", dienste.GraphQlPort.ToString(System.Globalization.CultureInfo.InvariantCulture)];

    private string[] Sparql => ["--port", "sparql", "--host", "127.0.0.1", "--tds-port", dienste.SparqlPort.ToString(System.Globalization.CultureInfo.InvariantCulture)];

    [Fact]
    public void QueryGraphQlFlachtAntwortZuCsv()
    {
        var text = Melsano.Starte([.. GraphQl, "--query", "{ kunden { id name ort } }"]);
        var csv = Melsano.Starte([.. GraphQl, "--format", "csv", "--query", "{ kunden { id name ort } }"]);

        // In text format the GraphQL answer is printed as compact JSON, while CSV flattens its
        // single kunden array into rows with null as an empty field.
        Assert.Equal("{\"kunden\":[{\"id\":1,\"name\":\"Anna\",\"ort\":\"Bern\"},{\"id\":2,\"name\":\"Bo\",\"ort\":null}]}\n", text.Aus);
        Assert.Equal("id,name,ort\r\n1,Anna,Bern\r\n2,Bo,\r\n", csv.Aus);
    }

    [Fact]
    public void QueryGraphQlFehlerWirdMeldungMitCodeEins()
    {
        var lauf = Melsano.Starte([.. GraphQl, "--query", "{ gibtsnicht }"]);

        Assert.Equal(1, lauf.Code);
        Assert.Contains("gibtsnicht", lauf.Fehler);
    }

    [Fact]
    public void QuerySparqlSelectIstEineTabelle()
    {
        // Even under a fresh --db name the script answers with Anna and Bo; the select variables s
        // and n become the CSV columns in order.
        var csv = Melsano.Starte([.. Sparql, "--db", Server.Tabelle("select"), "--format", "csv", "--query", "SELECT ?s ?n WHERE { ?s <http://example.org/name> ?n } ORDER BY ?n"]);

        Assert.Equal("s,n\r\nhttp://example.org/anna,Anna\r\nhttp://example.org/bo,Bo\r\n", csv.Aus);
    }

    [Fact]
    public void QuerySparqlFragtAenderungUndGraph()
    {
        var datenbank = Server.Tabelle("graph");
        // Order matters: ASK runs before the insert and must answer false, then CONSTRUCT after
        // the insert must return the new triple. In JSON the ASK answer is a field ergebnis
        // holding the string "false".
        var frage = Melsano.Starte([.. Sparql, "--db", datenbank, "--format", "json", "--query", "ASK { <http://example.org/cem> ?p ?o }"]);
        var aenderung = Melsano.Starte([.. Sparql, "--db", datenbank, "--query", "INSERT DATA { <http://example.org/cem> <http://example.org/name> \"Cem\" }"]);
        var graph = Melsano.Starte([.. Sparql, "--db", datenbank, "--query", "CONSTRUCT { ?s <http://example.org/name> \"Cem\" } WHERE { ?s <http://example.org/name> \"Cem\" }"]);

        Assert.Contains("\"ergebnis\": \"false\"", frage.Aus);
        Assert.Equal(0, aenderung.Code);
        Assert.Contains("<http://example.org/cem> <http://example.org/name> \"Cem\"", graph.Aus);
        // A graph result is printed under a single header line, graph.
        Assert.StartsWith("graph\n", graph.Aus);
    }
}
