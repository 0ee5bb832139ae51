/*
 * Unit tests for the command-line tool that need no server. They cover argument parsing for the
 * query, shell and bulk commands, the CSV record reader and line-ending check used by bulk import,
 * and the output formatter for text, CSV, XML, JSON and XLSX. Argument tests check either the
 * parsed options or, on bad input, that options are null and the error text contains a given
 * phrase. Formatter tests feed one shared two-set result and compare the UTF-8 bytes as text, or
 * open the XLSX bytes as a zip archive.
 */
using System.IO.Compression;
using System.Text;
using Wellavik.Data.MelsaNo.Cli.Argumente;
using Wellavik.Data.MelsaNo.Cli.Formate;
using Wellavik.Data.MelsaNo.Cli.Modell;
using Wellavik.Data.MelsaNo.Cli.Zugaenge;

namespace Wellavik.Data.MelsaNo.Cli.Tests;

public sealed class ArgumenteTests
{
    [Theory]
    [InlineData("PG", "PostgreSql", 5432)]
    [InlineData("maria", "MariaDb", 3307)]
    [InlineData("Resp", "Redis", 6379)]
    [InlineData("ksql", "Ksql", 1333)]
    public void ZugangUndVorgabePort(string zugang, string art, int port)
    {
        // --port takes the access kind or one of its aliases, not a number; the number goes in
        // --tds-port, and without it each kind has its own default, such as 3307 for maria.
        var ergebnis = Argumente.Argumente.Lies(["query", "--port", zugang, "--host", "h", "--query", "q"]);

        Assert.Equal(art, ergebnis.Optionen!.Art.ToString());
        Assert.Equal(port, ergebnis.Optionen.WirksamerPort);
        Assert.Equal(Ausgabeformat.Text, ergebnis.Optionen.Format);
    }

    [Fact]
    public void KennwortNurMitSchalterUndPortAusTdsPort()
    {
        // Without -p the password stays null, while -p with an empty value gives an empty string;
        // --tds-port overrides the kind's default and --format ignores case.
        var ohne = Argumente.Argumente.Lies(["--port", "tds", "--host", "h", "--query", "q", "-u", "sa"]).Optionen!;
        var mit = Argumente.Argumente.Lies(["--port", "tds", "--host", "h", "--query", "q", "-p", "", "--tds-port", "5000", "--format", "XLSX"]).Optionen!;

        Assert.Null(ohne.Kennwort);
        Assert.Equal(string.Empty, mit.Kennwort);
        Assert.Equal(5000, mit.WirksamerPort);
        Assert.Equal(Ausgabeformat.Xlsx, mit.Format);
    }

    /// <summary>
    /// Each row breaks one rule: port 0, an unknown format, a blank host, --query together with
    /// --file, a command word after options, and an option that ends the list without its value.
    /// </summary>
    [Theory]
    [InlineData("'0' ist keine gültige Portnummer", "--port", "tds", "--host", "h", "--query", "q", "--tds-port", "0")]
    [InlineData("Unbekanntes Format", "--port", "tds", "--host", "h", "--query", "q", "--format", "pdf")]
    [InlineData("Der Rechner fehlt", "--port", "tds", "--host", " ", "--query", "q")]
    [InlineData("schliessen sich aus", "--port", "tds", "--host", "h", "--query", "q", "--file", "f")]
    [InlineData("Unbekanntes Argument 'query'", "--port", "tds", "query")]
    [InlineData("Zu --db fehlt", "--port", "tds", "--host", "h", "--db")]
    public void FehlerDerBefehlszeile(string meldung, params string[] args)
    {
        var ergebnis = Argumente.Argumente.Lies(args);

        Assert.Null(ergebnis.Optionen);
        Assert.Contains(meldung, ergebnis.Fehler);
    }

    [Fact]
    public void HilfeGiltNurVorEinemFehler()
    {
        // --help counts only while no error has been seen; after --bla it is ignored.
        Assert.True(Argumente.Argumente.Lies(["--help", "--bla"]).Hilfe);
        Assert.False(Argumente.Argumente.Lies(["--bla", "--help"]).Hilfe);
    }

    [Fact]
    public void ShellVerbietetAbfrage()
    {
        // With abfrageNoetig false, as for the shell, no query is needed and --file is refused
        // with a message naming the shell.
        Assert.NotNull(Argumente.Argumente.Lies(["--port", "tds", "--host", "h"], abfrageNoetig: false).Optionen);
        Assert.Contains("Shell", Argumente.Argumente.Lies(["--port", "tds", "--host", "h", "--file", "f"], abfrageNoetig: false).Fehler);
    }

    [Fact]
    public void BulkLiestTrennerSpaltenUndInfluxOhneTabelle()
    {
        // "\\t" is the two characters backslash and t, which the parser turns into a tab; the
        // spaces around column names are kept, so the test trims them.
        var csv = BulkArgumente.Lies(["--port", "pg", "--host", "h", "-t", "t", "-f", "d", "--trenner", "\\t", "--spalten", "a, b", "--null", "NA"]).Optionen!;
        var influx = BulkArgumente.Lies(["--port", "influx", "--host", "h", "--datei", "d"]).Optionen!;

        Assert.Equal('\t', csv.Trenner);
        Assert.Equal(["a", "b"], csv.Spalten!.Select(s => s.Trim()));
        Assert.Equal("NA", csv.NullWert);
        // Influx needs no table and gets an empty one, and the batch size defaults to 10,000.
        Assert.Equal(Zugangsart.Influx, influx.Art);
        Assert.Equal(string.Empty, influx.Tabelle);
        Assert.Equal(10000, influx.Stapelgroesse);
        // With no --port the effective port is 1433.
        Assert.Equal(1433, BulkArgumente.Lies(["--host", "h", "-t", "t", "-f", "d", "--kopf"]).Optionen!.WirksamerPort);
    }

    /// <summary>
    /// Without --spalten and without --kopf the columns are missing, and a separator must be a
    /// single character after escapes.
    /// </summary>
    [Theory]
    [InlineData("Die Spalten fehlen", "--host", "h", "-t", "t", "-f", "d")]
    [InlineData("kein gültiger Feldtrenner", "--host", "h", "-t", "t", "-f", "d", "--kopf", "--trenner", "ab")]
    [InlineData("Die Datei fehlt", "--host", "h", "-t", "t", "--kopf")]
    public void BulkFehler(string meldung, params string[] args)
    {
        Assert.Contains(meldung, BulkArgumente.Lies(args).Fehler);
    }
}

public sealed class CsvLeserTests
{
    /// <summary>
    /// Records are joined with "/" and fields with "|". Cases: plain rows; a quoted comma and
    /// doubled quotes ending in CR LF; a quoted LF inside a field and a lone CR ending a record;
    /// blank lines dropped; one empty quoted field, then two empty fields; quotes inside an
    /// unquoted field kept as text; a tab separator.
    /// </summary>
    [Theory]
    [InlineData("a,b\nc,d", ',', "a|b/c|d")]
    [InlineData("\"x,y\",\"sag \"\"hallo\"\"\"\r\n", ',', "x,y|sag \"hallo\"")]
    [InlineData("\"zwei\nzeilen\",z\r1,2", ',', "zwei\nzeilen|z/1|2")]
    [InlineData("a\n\n\nb\n", ',', "a/b")]
    [InlineData("\"\"\n,\n", ',', "/|")]
    [InlineData("ab\"c\"d;e", ';', "ab\"c\"d|e")]
    [InlineData("a\tb", '\t', "a|b")]
    public void LiestDatensaetze(string text, char trenner, string erwartet)
    {
        var saetze = CsvLeser.Lies(new StringReader(text), trenner).Select(s => string.Join('|', s));

        Assert.Equal(erwartet, string.Join('/', saetze));
    }

    /// <summary>
    /// The file's line endings decide the result; a file without any break gets LF.
    /// </summary>
    [Theory]
    [InlineData("a,b\r\nc,d\r\n", "\r\n")]
    [InlineData("a,b\nc,d\n", "\n")]
    [InlineData("a,b", "\n")]
    public void ZeilenendeDerDatei(string inhalt, string erwartet)
    {
        var datei = Path.GetTempFileName();
        File.WriteAllText(datei, inhalt);

        Assert.Equal(erwartet, BulkAusfuehrer.Zeilenende(datei));
    }
}

public sealed class FormatiererTests
{
    /// <summary>
    /// Two result sets: the first has a null in its last column, the second a header with a comma
    /// and cells with a quote and a newline, so each format shows its quoting and null rules.
    /// </summary>
    private static readonly Abfrageergebnis Zwei = new(
        [
            new Abfragemenge(["id", "x"], [["7", "ab"], ["1234", null!]]),
            new Abfragemenge(["a,b", "c"], [["x\"y", "1\n2"]]),
        ],
        [],
        TimeSpan.Zero);

    private static string Text(Abfrageergebnis ergebnis, Ausgabeformat format) => Encoding.UTF8.GetString(Formatierer.Schreibe(ergebnis, format));

    [Fact]
    public void TextRichtetSpaltenAus()
    {
        // Columns are padded to the widest cell plus two spaces (id is four wide because of
        // "1234"), dashes match the width, padding after a row's last cell is dropped, and a blank
        // line separates the sets; the newline in "1\n2" is written raw.
        Assert.Equal("id    x\n----  --\n7     ab\n1234\n\na,b  c\n---  ---\nx\"y  1\n2\n", Text(Zwei, Ausgabeformat.Text));
    }

    [Fact]
    public void CsvQuotetNurWasEsMuss()
    {
        // Rows end in CR LF, null is empty, and only fields with a comma, quote or newline are
        // quoted, with inner quotes doubled.
        Assert.Equal("id,x\r\n7,ab\r\n1234,\r\n\r\n\"a,b\",c\r\n\"x\"\"y\",\"1\n2\"\r\n", Text(Zwei, Ausgabeformat.Csv));
    }

    [Fact]
    public void XmlLaesstNullWegUndFasstUngueltigeNamen()
    {
        var xml = Text(Zwei, Ausgabeformat.Xml);

        // The null x cell has no element at all; a header that is not a valid XML name becomes a
        // spalte element carrying the name as an attribute.
        Assert.Contains("<zeile>\n      <id>1234</id>\n    </zeile>", xml);
        Assert.Contains("<spalte name=\"a,b\">x\"y</spalte>", xml);
        Assert.Equal(2, System.Xml.Linq.XDocument.Parse(xml).Root!.Elements("menge").Count());
    }

    [Fact]
    public void JsonPacktMehrereMengenEin()
    {
        using var einzeln = System.Text.Json.JsonDocument.Parse(Text(new Abfrageergebnis([Zwei.Mengen[0]], [], TimeSpan.Zero), Ausgabeformat.Json));
        using var mehrere = System.Text.Json.JsonDocument.Parse(Text(Zwei, Ausgabeformat.Json));

        // One set is written as a bare array of row objects with null kept as JSON null; several
        // sets are wrapped in an object whose mengen array holds each set's zeilen.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, einzeln.RootElement[1].GetProperty("x").ValueKind);
        Assert.Equal("1\n2", mehrere.RootElement.GetProperty("mengen")[1].GetProperty("zeilen")[0].GetProperty("c").GetString());
    }

    [Fact]
    public void VerschachteltesWirdFlachOderAbgelehnt()
    {
        var flach = new Abfrageergebnis([new Abfragemenge(["Antwort"], [["{\"kunden\":[{\"id\":1,\"n\":\"a\"}]}"]], Mengenart.Verschachtelt)], [], TimeSpan.Zero);
        var tief = new Abfrageergebnis([new Abfragemenge(["Antwort"], [["{\"a\":[1],\"b\":[2]}"]], Mengenart.Verschachtelt)], [], TimeSpan.Zero);

        // A nested answer with one array of objects flattens to rows in CSV; with two arrays there
        // is no single table, so JSON prints the answer indented and XLSX throws.
        Assert.Equal("id,n\r\n1,a\r\n", Text(flach, Ausgabeformat.Csv));
        Assert.Equal("{\n  \"a\": [\n    1\n  ],\n  \"b\": [\n    2\n  ]\n}", Text(tief, Ausgabeformat.Json));
        Assert.Throws<AusgabeException>(() => Formatierer.Schreibe(tief, Ausgabeformat.Xlsx));
    }

    [Fact]
    public void XlsxIstEineMappeMitBlattJeMenge()
    {
        using var mappe = new ZipArchive(new MemoryStream(Formatierer.Schreibe(Zwei, Ausgabeformat.Xlsx)));

        Assert.NotNull(mappe.GetEntry("xl/worksheets/sheet1.xml"));
        Assert.NotNull(mappe.GetEntry("xl/worksheets/sheet2.xml"));
        Assert.NotNull(mappe.GetEntry("[Content_Types].xml"));
    }

    [Fact]
    public void XlsxOhneMengeHatEinLeeresBlatt()
    {
        // An empty result still yields a workbook with one sheet.
        using var mappe = new ZipArchive(new MemoryStream(Formatierer.Schreibe(new Abfrageergebnis([], [], TimeSpan.Zero), Ausgabeformat.Xlsx)));

        Assert.NotNull(mappe.GetEntry("xl/worksheets/sheet1.xml"));
    }

    [Fact]
    public void XlsxLaesstSteuerzeichenWeg()
    {
        var ergebnis = new Abfrageergebnis([new Abfragemenge(["a"], [["x\u0001y"]])], [], TimeSpan.Zero);
        using var mappe = new ZipArchive(new MemoryStream(Formatierer.Schreibe(ergebnis, Ausgabeformat.Xlsx)));
        using var blatt = mappe.GetEntry("xl/worksheets/sheet1.xml")!.Open();

        // Root.Value joins all text of the sheet: header "a" and cell "xy" once U+0001 is dropped.
        Assert.Equal("axy", System.Xml.Linq.XDocument.Load(blatt).Root!.Value);
    }
}
