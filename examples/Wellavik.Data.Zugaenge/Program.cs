// Beispiel zu Wellavik.Data.Zugaenge: je Auftrag ein Aufruf gegen einen Dienst RECHNER:PORT.
//   graphql RECHNER:PORT TEXT | schema RECHNER:PORT | sparql RECHNER:PORT TEXT
//   influx RECHNER:PORT DB TEXT | influx-schreiben RECHNER:PORT DB DATEI | influx-katalog RECHNER:PORT DB
//   redis RECHNER:PORT TEXT | redis-katalog RECHNER:PORT
using Wellavik.Data.Zugaenge;
using Wellavik.Data.Zugaenge.Http;
using Wellavik.Data.Zugaenge.Resp;

if (args.Length < 2)
{
    Console.Error.WriteLine("Aufruf: JOB RECHNER:PORT [DB] [TEXT|DATEI]");
    return 2;
}

// The target splits at every colon, and only the first two parts are used as host and port.
var teile = args[1].Split(':');
var ziel = new Zugangsziel { Adresse = teile[0], Port = int.Parse(teile[1]) };
// The same token, which never cancels, goes to every call.
var abbruch = CancellationToken.None;

try
{
    switch (args[0])
    {
        case "graphql": Zeige(await GraphQlClient.AusfuehrenAsync(ziel, args[2], abbruch)); break;
        // A SPARQL text beginning with INSERT, ignoring case and leading blanks, is sent with the
        // last flag set to true.
        case "sparql": Zeige(await SparqlClient.AusfuehrenAsync(ziel, args[2], abbruch, args[2].TrimStart().StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))); break;
        // with copies the target with Datenbank set from the DB argument, leaving ziel itself
        // unchanged.
        case "influx": Zeige(await InfluxClient.AusfuehrenAsync(ziel with { Datenbank = args[2] }, InfluxSprache.InfluxQl, args[3], abbruch)); break;
        case "redis": Zeige(await RedisKonsole.AusfuehrenAsync(ziel, args[2], abbruch)); break;
        case "schema":
            var schema = await GraphQlClient.SchemaAsync(ziel, abbruch);
            Console.WriteLine($"Abfrage: {schema.Abfragetyp}, Änderung: {schema.Aenderungstyp}");
            foreach (var typ in schema.Typen)
                Console.WriteLine($"{typ.Art} {typ.Name}: {string.Join(", ", typ.Felder.Select(f => f.Name + " " + f.Typ))}");
            break;
        case "influx-schreiben":
            // ReadLinesAsync reads the file lazily, so lines reach the client as it consumes them;
            // 5000 is passed as given.
            var schreiben = await InfluxClient.SchreibeDateiAsync(ziel with { Datenbank = args[2] }, InfluxSprache.InfluxQl, File.ReadLinesAsync(args[3]), 5000, abbruch);
            Console.WriteLine($"{schreiben.Zeilen} Punkte");
            foreach (var meldung in schreiben.Meldungen) Console.WriteLine($"Meldung {meldung.Nummer}: {meldung.Text}");
            break;
        case "influx-katalog":
            var katalog = await Zugangskatalog.InfluxAsync(ziel with { Datenbank = args[2] }, abbruch);
            Console.WriteLine("Datenbanken: " + string.Join(", ", katalog.Datenbanken));
            foreach (var messung in katalog.Messungen)
                Console.WriteLine($"{messung.Name}: Felder {string.Join(", ", messung.Felder.Select(f => f.Name + " " + f.Typ))}; Tags {string.Join(", ", messung.Tags)}");
            break;
        case "redis-katalog":
            foreach (var schluessel in await Zugangskatalog.RedisAsync(ziel, abbruch))
                Console.WriteLine($"{schluessel.Name}\t{schluessel.Typ}");
            break;
        default:
            Console.Error.WriteLine("Unbekannter Auftrag " + args[0]);
            return 2;
    }
    return 0;
}
catch (Exception fehler) when (fehler is ZugangNichtErreichbarException or ZugangProtokollException)
{
    // Only the two Zugang exception types map to exit code 1; any other exception propagates.
    Console.Error.WriteLine(fehler.Message);
    return 1;
}

// Each result set prints as a tab-separated header and rows, with null values shown as NULL;
// messages go to standard error, labelled Fehler or Hinweis by IstFehler.
static void Zeige(Zugangsergebnis ergebnis)
{
    foreach (var menge in ergebnis.Ergebnismengen)
    {
        Console.WriteLine(string.Join('\t', menge.Spalten));
        foreach (var zeile in menge.Zeilen) Console.WriteLine(string.Join('\t', zeile.Select(w => w ?? "NULL")));
    }
    foreach (var meldung in ergebnis.Meldungen) Console.Error.WriteLine($"{(meldung.IstFehler ? "Fehler" : "Hinweis")} {meldung.Nummer}: {meldung.Text}");
}
