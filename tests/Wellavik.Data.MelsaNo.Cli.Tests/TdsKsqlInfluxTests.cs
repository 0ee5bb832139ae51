/*
 * Runs the melsano command line against its tds, ksql and influx servers and checks exit code,
 * standard output and error output. Each test builds an argument array, starts the program with
 * Melsano.Starte or Melsano.MitEingabe, and reads Code, Aus and Fehler from the result. Names of
 * tables and measurements come from Server.Tabelle. Each test creates its object first, then
 * writes to it, then reads it back. Before comparing, Aus has "\r\n" reduced to "\n", so the
 * expected CSV text holds on any platform.
 */
namespace Wellavik.Data.MelsaNo.Cli.Tests;

/// <summary>
/// Die Zugänge tds, ksql und influx gegen ihre Stellvertreter aus stubs/ (TdsServer, mit --ksql als MelsaNo-Server,
/// und InfluxServer vor Debians InfluxDB 1.6), die .ci/run startet. Rechner und Port kommen aus
/// MELSANO_{TDS,KSQL,INFLUX3}_{HOST,PORT}. Der TdsServer zeigt ein selbst signiertes Zertifikat, daher --unsicher.
/// </summary>
public sealed class TdsKsqlInfluxTests
{
    /// <summary>
    /// Puts the subcommand first, then the arguments Server.Sql builds from the upper-cased name,
    /// the name and the number, then --unsicher, then the rest. For example, Tds("tds", 1433,
    /// "query", "--query", q) gives query, the Server.Sql arguments, --unsicher, --query, q.
    /// </summary>
    private static string[] Tds(string port, int vorgabe, params string[] weiter) =>
        [.. weiter.Take(1), .. Server.Sql(port.ToUpperInvariant(), port, vorgabe), "--unsicher", .. weiter.Skip(1)];

    [Fact]
    public void TdsAbfrageSchreibtErgebnisAlsCsv()
    {
        var tabelle = Server.Tabelle("tds");
        // The CREATE must end with code 0 before the INSERT can run. The second row puts NULL in
        // name.
        Assert.Equal(0, Melsano.Starte(Tds("tds", 1433, "query", "--query", $"CREATE TABLE {tabelle} (id int, name nvarchar(20), preis decimal(10,2))")).Code);
        Assert.Equal(0, Melsano.Starte(Tds("tds", 1433, "query", "--query", $"INSERT INTO {tabelle} VALUES (1, 'Anna', 3.5), (2, NULL, 12.25)")).Code);

        var lauf = Melsano.Starte(Tds("tds", 1433, "query", "--query", $"SELECT id, name, preis FROM {tabelle} ORDER BY id", "--format", "csv"));

        Assert.Equal(0, lauf.Code);
        // The NULL name becomes an empty field, and decimal(10,2) prints 3.5 as 3.50.
        Assert.Equal("id,name,preis\n1,Anna,3.50\n2,,12.25\n", lauf.Aus.Replace("\r\n", "\n", StringComparison.Ordinal));
    }

    [Fact]
    public void TdsFehlerDesServersEndetMitEins()
    {
        // The misspelt keyword makes the server reject the statement. The message is searched in
        // both streams joined, so it may arrive on either one.
        var lauf = Melsano.Starte(Tds("tds", 1433, "query", "--query", "SELEC 1"));

        Assert.Equal(1, lauf.Code);
        Assert.Contains("syntax error", lauf.Fehler + lauf.Aus, StringComparison.Ordinal);
    }

    [Fact]
    public void TdsBulkLaedtCsvUndShellLiestSie()
    {
        var tabelle = Server.Tabelle("bulk");
        Assert.Equal(0, Melsano.Starte(Tds("tds", 1433, "query", "--query", $"CREATE TABLE {tabelle} (id int, name nvarchar(40), preis decimal(10,2))")).Code);
        var datei = Path.Combine(Path.GetTempPath(), tabelle + ".csv");
        // A header line, an empty price for Bert, and a quoted field that holds a comma.
        File.WriteAllText(datei, "id,name,preis\n1,Anna,3.50\n2,Bert,\n3,\"C, D\",7\n");
        try
        {
            var bulk = Melsano.Starte(Tds("tds", 1433, "bulk", "--tabelle", tabelle, "--datei", datei, "--kopf"));
            Assert.Equal(0, bulk.Code);

            // The shell reads the statement and then \q from standard input; the C# text "\\q" is
            // a backslash followed by q.
            var shell = Melsano.MitEingabe($"SELECT COUNT(*) AS n, SUM(preis) AS summe FROM {tabelle}\n\\q\n", Tds("tds", 1433, "shell"));
            Assert.Equal(0, shell.Code);
            // Three rows, and 3.50 + 7 = 10.5, since Bert's empty price adds nothing. The pattern
            // allows any whitespace between the columns.
            Assert.Matches(@"3\s+10\.5", shell.Aus);
        }
        finally
        {
            // The finally block removes the temp file even when an assertion fails.
            File.Delete(datei);
        }
    }

    [Fact]
    public void KsqlAbfrageLiestMelsaNoTypen()
    {
        var tabelle = Server.Tabelle("ksql");
        // Type names with spaces are quoted. In the interpolated strings, {{ and }} yield single
        // braces, so the server gets '{"a":1}' and '{1, 2}'.
        Assert.Equal(0, Melsano.Starte(Tds("ksql", 1333, "query", "--query", $"CREATE TABLE {tabelle} (j JSON, b BOOLEAN, d DECFLOAT(34), i \"INTERVAL DAY TO SECOND\", a \"int ARRAY\")")).Code);
        Assert.Equal(0, Melsano.Starte(Tds("ksql", 1333, "query", "--query", $"INSERT INTO {tabelle} VALUES ('{{\"a\":1}}', 1, 'NaN', '2 03:04:05.5', '{{1, 2}}')")).Code);

        var lauf = Melsano.Starte(Tds("ksql", 1333, "query", "--query", $"SELECT * FROM {tabelle}", "--format", "csv"));

        Assert.Equal(0, lauf.Code);
        // The JSON field is quoted with its quotes doubled, the BOOLEAN 1 reads as true, and the
        // array prints without a space.
        Assert.Equal("j,b,d,i,a\n\"{\"\"a\"\":1}\",true,NaN,2 03:04:05.5,\"{1,2}\"\n", lauf.Aus.Replace("\r\n", "\n", StringComparison.Ordinal));
    }

    [Fact]
    public void InfluxSchreibtUeberFluxUndFragtUeberSql()
    {
        var messung = Server.Tabelle("m");
        // The same connection arguments serve both bulk and query.
        var influx = new[] { "--host", Server.Rechner("INFLUX3"), "--tds-port", Server.Port("INFLUX3", 8181), "--db", Server.Datenbank };
        var datei = Path.Combine(Path.GetTempPath(), messung + ".lp");
        // One line-protocol point: tag host=a, field wert=1.5 and a nanosecond timestamp.
        File.WriteAllText(datei, $"{messung},host=a wert=1.5 1700000000000000000\n");
        try
        {
            Assert.Equal(0, Melsano.Starte(["bulk", "--port", "influx", .. influx, "--datei", datei, "--org", "wellavik"]).Code);
        }
        finally
        {
            File.Delete(datei);
        }

        var lauf = Melsano.Starte(["query", "--port", "influx", .. influx, "--query", $"SELECT host, wert FROM {messung}", "--format", "csv"]);
        var fehler = Melsano.Starte(["query", "--port", "influx", .. influx, "--query", "SELEC 1"]);

        Assert.Equal(0, lauf.Code);
        // A time column comes first although the SELECT does not name it; it holds the timestamp
        // of the point written above.
        Assert.Equal("time,host,wert\n2023-11-14T22:13:20Z,a,1.5\n", lauf.Aus.Replace("\r\n", "\n", StringComparison.Ordinal));
        Assert.Equal(1, fehler.Code);
    }
}
