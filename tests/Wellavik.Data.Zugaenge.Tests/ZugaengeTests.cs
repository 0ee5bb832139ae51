/*
 * Integration tests for the access clients: Redis over RESP, InfluxDB over HTTP and a GraphQL stub
 * server, plus parser tests for RESP, CSV, SPARQL and error bodies that need no server. Every
 * target comes from Ziele, which reads host and port from MELSANO_* environment variables and
 * falls back to loopback with each service's usual port. Ziele.Name gives each run its own keys
 * and measurement names, so leftovers from earlier runs on a shared server never match an
 * assertion. The Redis and Influx tests expect live servers at those targets. HttpTests starts a
 * node stub on a free port in its constructor and kills it in Dispose; xUnit builds a new instance
 * per test, so each test gets its own stub.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Wellavik.Data.Zugaenge.Http;
using Wellavik.Data.Zugaenge.Resp;

namespace Wellavik.Data.Zugaenge.Tests;

/// <summary>Die Ziele der Tests; Rechner und Port kommen aus der Umgebung, sonst Loopback mit Vorgabe-Port.</summary>
internal static class Ziele
{
    /// <summary>
    /// Builds a target for one service: the host comes from MELSANO_{dienst}_HOST and the port from
    /// MELSANO_{dienst}_PORT, parsed with the invariant culture, so a non-numeric port variable
    /// throws FormatException here. Example: Ziel("REDIS", 6379) with neither variable set gives
    /// the loopback address, port 6379, no database and a 10-second limit.
    /// </summary>
    private static Zugangsziel Ziel(string dienst, int port, string? datenbank = null) => new()
    {
        Adresse = Environment.GetEnvironmentVariable($"MELSANO_{dienst}_HOST") ?? "127.0.0.1",
        Port = int.Parse(Environment.GetEnvironmentVariable($"MELSANO_{dienst}_PORT") ?? port.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
        Datenbank = datenbank,
        Zeitlimit = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// A property, not a field: every read builds a new target, so tests can change it with `with`
    /// without affecting each other.
    /// </summary>
    public static Zugangsziel Redis => Ziel("REDIS", 6379);

    public static Zugangsziel Influx(string datenbank) => Ziel("INFLUX", 8086, datenbank);

    /// <summary>
    /// Example: Name("k") gives "k_" followed by the first 10 hex digits of a fresh GUID, 12
    /// characters in all.
    /// </summary>
    public static string Name(string vorsilbe) => vorsilbe + "_" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Binding port 0 makes the OS choose an unused port; the listener is stopped before returning,
    /// so nothing listens there afterwards. Tests use it both as the stub's port and as a port that
    /// refuses connections.
    /// </summary>
    public static int FreierPort()
    {
        var lauscher = new TcpListener(IPAddress.Loopback, 0);
        lauscher.Start();
        var port = ((IPEndPoint)lauscher.LocalEndpoint).Port;
        lauscher.Stop();
        return port;
    }
}

public sealed class RedisTests
{
    [Fact]
    public async Task KonsoleFuehrtZeilenAusUndMeldetAbweisungen()
    {
        var schluessel = Ziele.Name("k");
        // The script mixes CRLF and LF line ends, a comment line, double and single quotes, an
        // unknown command, SUBSCRIBE and an unclosed quote, so each rejection path shows up as its
        // own row.
        var ergebnis = await RedisKonsole.AusfuehrenAsync(Ziele.Redis,
            $"# Kommentar\r\nSET {schluessel} \"zwei\\tworte\"\nGET {schluessel}\nRPUSH {schluessel}_l a 'b c'\nLRANGE {schluessel}_l 0 -1\nGIBTSNICHT\nSUBSCRIBE x\nGET \"offen",
            CancellationToken.None);

        // All lines land in one result set with the command text in column 0 and the formatted
        // reply in column 1; the comment line adds no row, so index 0 is the SET.
        var zeilen = ergebnis.Ergebnismengen.Single().Zeilen.Select(z => z[0] + " => " + z[1]).ToList();
        Assert.Equal($"SET {schluessel} \"zwei\\tworte\" => OK", zeilen[0]);
        // The \t inside the double-quoted argument reaches Redis as a real tab, and GET returns it
        // unchanged.
        Assert.Equal($"GET {schluessel} => zwei\tworte", zeilen[1]);
        // The single-quoted 'b c' stays one list element, and array replies are formatted as
        // bracketed, comma-separated items.
        Assert.Equal($"LRANGE {schluessel}_l 0 -1 => [a, b c]", zeilen[3]);
        Assert.StartsWith("GIBTSNICHT => (Fehler) ERR unknown command", zeilen[4]);
        Assert.StartsWith("SUBSCRIBE x => (Fehler) SUBSCRIBE liefert einen Datenstrom", zeilen[5]);
        Assert.StartsWith("GET \"offen => (Fehler) Ungeschlossenes", zeilen[6]);
        // The unknown command, the streaming SUBSCRIBE and the unclosed quote are the three lines
        // expected as error messages; the others succeed.
        Assert.Equal(3, ergebnis.Meldungen.Count(m => m.IstFehler));
    }

    [Fact]
    public async Task KatalogListetSchluesselMitTyp()
    {
        var name = Ziele.Name("katalog");
        // The hash is written over a separate connection that is disposed before the catalog opens
        // its own.
        await using (var verbindung = await RespClient.VerbindenAsync(Ziele.Redis, CancellationToken.None))
        {
            await verbindung.BefehlAsync(["HSET", name, "a", "1"], CancellationToken.None);
        }

        var schluessel = await Zugangskatalog.RedisAsync(Ziele.Redis, CancellationToken.None);

        // Record equality: the key must appear with the type name "hash".
        Assert.Contains(new RedisSchluessel(name, "hash"), schluessel);
    }

    [Fact]
    public async Task AbgelehnteAnmeldungUndGeschlossenerPortSindNichtErreichbar()
    {
        // A wrong password and a closed port are expected to throw the same exception type, and
        // the message text tells them apart.
        var anmeldung = await Assert.ThrowsAsync<ZugangNichtErreichbarException>(() => RespClient.VerbindenAsync(Ziele.Redis with { Kennwort = "falsch" }, CancellationToken.None));
        var zu = await Assert.ThrowsAsync<ZugangNichtErreichbarException>(() => RespClient.VerbindenAsync(Ziele.Redis with { Adresse = "127.0.0.1", Port = Ziele.FreierPort() }, CancellationToken.None));

        Assert.Contains("abgelehnt", anmeldung.Message);
        Assert.Contains("ist nicht erreichbar", zu.Message);
        // Port 0 is expected to fail argument validation with ArgumentException instead of being
        // reported as unreachable.
        await Assert.ThrowsAsync<ArgumentException>(() => RespClient.VerbindenAsync(Ziele.Redis with { Port = 0 }, CancellationToken.None));
    }

    /// <summary>
    /// Feeds raw RESP text through an in-memory stream into RespLeser, with the default limits
    /// unless a test passes tighter ones.
    /// </summary>
    private static Task<RespWert> Lies(string resp, RespDeckel? deckel = null)
        => new RespLeser(new MemoryStream(Encoding.UTF8.GetBytes(resp)), deckel ?? RespDeckel.Vorgabe).LiesAsync(CancellationToken.None).AsTask();

    /// <summary>
    /// RESP3 types: a map holding a set with a boolean, an attribute that is skipped so only the
    /// double after it remains, a verbatim string whose "txt:" prefix is dropped, a big number,
    /// nulls in both encodings and a blob error.
    /// </summary>
    [Theory]
    [InlineData("%2\r\n+a\r\n:1\r\n$1\r\nb\r\n~1\r\n#t\r\n", "{a: 1, b: [(true)]}")]
    [InlineData("|1\r\n+ttl\r\n:3\r\n,1.5\r\n", "1.5")]
    [InlineData("=9\r\ntxt:hallo\r\n", "hallo")]
    [InlineData("(123456789012345678901234567890\r\n", "123456789012345678901234567890")]
    [InlineData("*2\r\n$-1\r\n_\r\n", "[(nil), (nil)]")]
    [InlineData("!5\r\nERR x\r\n", "ERR x")]
    public async Task LeserKenntRespDreiArten(string resp, string text)
    {
        Assert.Equal(text, RespWert.Format(await Lies(resp)));
    }

    /// <summary>
    /// With depth 1 and a bulk limit of 10: nesting two levels deep, a length of 5 with only 3
    /// bytes before the stream ends, a length of 20 over the limit, a bad integer, a bare LF and an
    /// unknown type prefix are each rejected.
    /// </summary>
    [Theory]
    [InlineData("*1\r\n*1\r\n:1\r\n", "tiefer als 1")]
    [InlineData("$5\r\nabc\r\n", "Verbindung endete")]
    [InlineData("$20\r\n", "RESP-Text mit 20 Bytes")]
    [InlineData(":12a\r\n", "Ungültige RESP-Zahl")]
    [InlineData("+ok\n", "LF ohne CR")]
    [InlineData("?x\r\n", "Unbekannte RESP-Antwortart")]
    public async Task LeserWeistKaputteAntwortenAb(string resp, string meldung)
    {
        var fehler = await Assert.ThrowsAnyAsync<Exception>(() => Lies(resp, new RespDeckel(Tiefe: 1, Bulk: 10)));

        Assert.Contains(meldung, fehler.Message);
    }
}

public sealed class InfluxTests
{
    [Fact]
    public async Task InfluxQlSchreibtUndFragtAbschnittweise()
    {
        var messung = Ziele.Name("m");
        var ziel = Ziele.Influx("melsano");
        // Two points in the same measurement with different tag values, then a comment, a grouped
        // SELECT and a SELECT cut off after WHERE.
        var ergebnis = await InfluxClient.AusfuehrenAsync(ziel, InfluxSprache.InfluxQl,
            $"INSERT {messung},ort=bern wert=1.5 1700000000000000000\nINSERT {messung},ort=basel wert=2 1700000000000000000\n# gelesen\nSELECT wert FROM {messung} GROUP BY ort\nSELECT * FROM gibt_es_nicht_xy WHERE",
            CancellationToken.None);

        // GROUP BY ort yields one result set per tag value, so two sets; the broken query adds no
        // set, only a message.
        Assert.Equal(2, ergebnis.Ergebnismengen.Count);
        // Each set starts with the series name and the tag column, then time and the selected
        // field.
        Assert.Equal(["serie", "ort", "time", "wert"], ergebnis.Ergebnismengen[0].Spalten);
        // The assertion expects the "basel" group first, and the nanosecond timestamp comes back
        // as RFC 3339 text in UTC.
        Assert.Equal([messung, "basel", "2023-11-14T22:13:20Z", "2"], ergebnis.Ergebnismengen[0].Zeilen[0]);
        // Index 3 is the wert column of the second ("bern") set.
        Assert.Equal("1.5", ergebnis.Ergebnismengen[1].Zeilen[0][3]);
        Assert.Single(ergebnis.Meldungen, m => m.IstFehler && m.Nummer == 400);
    }

    [Fact]
    public async Task SchreibeDateiZaehltPunkteUndMeldetAbweisung()
    {
        var messung = Ziele.Name("d");
        // A local async iterator stands in for a file: a comment line, two points, an empty line
        // and a line Influx cannot parse.
        async IAsyncEnumerable<string> Zeilen()
        {
            yield return "# Kopf";
            yield return $"{messung} wert=1 1700000000000000000";
            yield return "";
            yield return $"{messung} wert=2 1700000001000000000";
            yield return "kaputt zeile";
            await Task.CompletedTask;
        }

        // The argument 2 is passed to SchreibeDateiAsync with the five lines.
        var ergebnis = await InfluxClient.SchreibeDateiAsync(Ziele.Influx("melsano"), InfluxSprache.InfluxQl, Zeilen(), 2, CancellationToken.None);

        // Three counted lines are the two points and the broken line; the comment and the empty
        // line are not counted.
        Assert.Equal(3, ergebnis.Zeilen);
        // The broken line shows up as one 400 error message, not as an exception.
        Assert.Single(ergebnis.Meldungen, m => m.IstFehler && m.Nummer == 400);
    }

    [Fact]
    public async Task KatalogNenntDatenbankenFelderUndTags()
    {
        var messung = Ziele.Name("kat");
        // 1i makes wert an integer field, and the quoted value makes text a string field.
        await InfluxClient.AusfuehrenAsync(Ziele.Influx("melsano"), InfluxSprache.InfluxQl, $"INSERT {messung},ort=bern wert=1i,text=\"a\"", CancellationToken.None);

        var katalog = await Zugangskatalog.InfluxAsync(Ziele.Influx("melsano"), CancellationToken.None);

        Assert.Contains("melsano", katalog.Datenbanken);
        var eintrag = Assert.Single(katalog.Messungen, m => m.Name == messung);
        // Sorted by name, because the assertion should not depend on the order the catalog returns
        // fields in.
        Assert.Equal([("text", "string"), ("wert", "integer")], eintrag.Felder.OrderBy(f => f.Name));
        Assert.Equal(["ort"], eintrag.Tags);
        // TagWerte is nullable; the catalog fills it here, so the ! is used.
        Assert.Equal(["bern"], eintrag.TagWerte!["ort"]);
    }

    [Fact]
    public void CsvVonFluxUndSql()
    {
        var mengen = new List<Ergebnismenge>();
        // Annotated Flux CSV: the leading empty column and the result and table columns are
        // dropped, and a blank line starts a second table with its own header.
        InfluxClient.LiesCsv(",result,table,_value,ort\r\n,_result,0,1,\"a,b\"\r\n\r\n,result,table,x\r\n,,1,\r\n", 3, mengen);
        // Plain CSV with only LF, no trailing newline and a doubled quote inside a quoted field.
        InfluxClient.LiesCsv("a,b\n1,\"x\"\"y\"", 0, mengen);

        Assert.Equal(["_value", "ort"], mengen[0].Spalten);
        Assert.Equal(["1", "a,b"], mengen[0].Zeilen[0]);
        // An empty cell in the data becomes null, not an empty string.
        Assert.Equal([null], mengen[1].Zeilen[0]);
        // The third set comes from the second call; "x""y" is unescaped to x"y.
        Assert.Equal(["1", "x\"y"], mengen[2].Zeilen[0]);
    }

    /// <summary>
    /// The text comes from an "error" or "message" JSON field; an empty body gives a fixed text (a
    /// separate one for 401), and a body that is not JSON is used as it stands.
    /// </summary>
    [Theory]
    [InlineData(400, "{\"error\":\"kaputt\"}", "kaputt")]
    [InlineData(404, "{\"message\":\"weg\"}", "weg")]
    [InlineData(401, "", "Die Anmeldung wurde abgelehnt.")]
    [InlineData(500, "", "Fehler ohne Text.")]
    [InlineData(502, "<html>bad</html>", "<html>bad</html>")]
    public void FehlertextAusDemRumpf(int status, string rumpf, string text)
    {
        Assert.Equal(new Zugangsmeldung(status, text, true), InfluxClient.Fehler(status, rumpf));
    }
}

public sealed class HttpTests : IDisposable
{
    private readonly Process _graphql;
    /// <summary>
    /// Picked when xUnit builds the instance, before the constructor body starts the stub on it.
    /// </summary>
    private readonly int _port = Ziele.FreierPort();

    public HttpTests()
    {
        // Walks up from the test output folder until a folder holding stubs/GraphQlServer appears;
        // TrimEnd is needed because BaseDirectory ends in a separator, and GetDirectoryName on
        // such a path returns the same folder, which would loop forever. At the file system root
        // GetDirectoryName returns null, which ends the search with DirectoryNotFoundException.
        var wurzel = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(wurzel, "stubs", "GraphQlServer")))
            wurzel = Path.GetDirectoryName(wurzel.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new DirectoryNotFoundException("stubs/ nicht gefunden.");
        // The node executable comes from MELSANO_NODE or is looked up as "node"; UseShellExecute
        // must be false for the port variable in start.Environment to reach the child process.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("MELSANO_NODE") ?? "node") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(wurzel, "stubs", "GraphQlServer", "server.js"));
        start.Environment["GRAPHQL_PORT"] = _port.ToString(CultureInfo.InvariantCulture);
        _graphql = Process.Start(start)!;
        // Polls every 100 ms for up to 20 seconds until the stub accepts a connection; once the
        // deadline passes, the exception filter no longer matches and the SocketException escapes
        // the constructor, so the test fails instead of waiting forever.
        var frist = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, _port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < frist)
            {
                Thread.Sleep(100);
            }
        }
    }

    private Zugangsziel GraphQl => new() { Adresse = "127.0.0.1", Port = _port };

    [Fact]
    public async Task GraphQlAntwortUndFehlerMitPfad()
    {
        // Plain GraphQL text, which GraphQlClient wraps in a JSON body before sending.
        var ergebnis = await GraphQlClient.AusfuehrenAsync(GraphQl, "mutation { neuerKunde(name: \"Cem\") { id name } }", CancellationToken.None);
        // Text that already is a JSON body is sent as is; it declares a required $id but sends no
        // variables, so the stub answers with an error.
        var fehler = await GraphQlClient.AusfuehrenAsync(GraphQl, "{\"query\":\"query($id:Int!){ kunde(id:$id){ name } }\"}", CancellationToken.None);

        // The whole data object is serialized into a single cell of a single row.
        Assert.Equal("{\"neuerKunde\":{\"id\":3,\"name\":\"Cem\"}}", ergebnis.Ergebnismengen.Single().Zeilen[0][0]);
        // A response with only errors gives no result set, and the error text names the variable.
        Assert.Empty(fehler.Ergebnismengen);
        Assert.Contains("$id", Assert.Single(fehler.Meldungen).Text);
    }

    [Fact]
    public async Task GraphQlSchemaMitTypenUndFeldern()
    {
        var schema = await GraphQlClient.SchemaAsync(GraphQl, CancellationToken.None);

        Assert.Equal("Query", schema.Abfragetyp);
        Assert.Equal("Mutation", schema.Aenderungstyp);
        var kunde = Assert.Single(schema.Typen, t => t.Name == "Kunde");
        Assert.Equal("OBJECT", kunde.Art);
        // Field types are written in GraphQL notation, with ! for non-null and brackets for lists.
        Assert.Equal([("id", "Int!"), ("name", "String!"), ("ort", "String")], kunde.Felder);
        Assert.Contains(schema.Typen.Single(t => t.Name == "Query").Felder, f => f == ("kunden", "[Kunde!]!"));
        // Introspection types, whose names start with "__", are filtered out of the schema.
        Assert.DoesNotContain(schema.Typen, t => t.Name.StartsWith("__", StringComparison.Ordinal));
    }

    [Fact]
    public async Task NichtErreichbarNachBeidenVersuchen()
    {
        var ziel = new Zugangsziel { Adresse = "127.0.0.1", Port = Ziele.FreierPort() };

        var fehler = await Assert.ThrowsAsync<ZugangNichtErreichbarException>(() => GraphQlClient.AusfuehrenAsync(ziel, "{ a }", CancellationToken.None));

        // The message begins with host:port, which lets the user see which target failed.
        Assert.StartsWith($"127.0.0.1:{ziel.Port} ist nicht erreichbar", fehler.Message);
    }

    /// <summary>
    /// The expected string encodes each set as columns, a bar, then rows joined by semicolons with
    /// cells joined by commas; sets are joined by slashes. SELECT bindings leave the unbound o
    /// empty, an ASK answer becomes one "ergebnis" column, a body that is not JSON becomes a
    /// one-column "graph" set, and status 500 gives no set and one error.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"head\":{\"vars\":[\"s\",\"o\"]},\"results\":{\"bindings\":[{\"s\":{\"type\":\"uri\",\"value\":\"u\"}}]}}", "s,o|u,", 0)]
    [InlineData(200, "{\"head\":{},\"boolean\":true}", "ergebnis|true", 0)]
    [InlineData(200, "@prefix ex: <x> .", "graph|@prefix ex: <x> .", 0)]
    [InlineData(500, "kaputt", "", 1)]
    public void SparqlAntwortWirdErgebnis(int status, string rumpf, string erwartet, int fehler)
    {
        // TimeSpan.Zero is passed as the duration, which plays no part in the assertions.
        var ergebnis = SparqlClient.Auswerten(status, rumpf, TimeSpan.Zero);

        var text = string.Join('/', ergebnis.Ergebnismengen.Select(m => string.Join(',', m.Spalten) + "|" + string.Join(';', m.Zeilen.Select(z => string.Join(',', z)))));
        Assert.Equal(erwartet, text);
        Assert.Equal(fehler, ergebnis.Meldungen.Count(m => m.IstFehler));
    }

    /// <summary>
    /// Plain text is wrapped as a JSON query with its newline escaped; text that already is a JSON
    /// body passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData("{ a }", "{\"query\":\"{ a }\"}")]
    [InlineData("{\"query\":\"{ b }\"}", "{\"query\":\"{ b }\"}")]
    [InlineData("query {\n x }", "{\"query\":\"query {\\n x }\"}")]
    public void GraphQlKoerper(string text, string koerper)
    {
        Assert.Equal(koerper, GraphQlClient.Koerper(text));
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, so no child process of node keeps the port.
        _graphql.Kill(true);
        _graphql.Dispose();
    }
}
