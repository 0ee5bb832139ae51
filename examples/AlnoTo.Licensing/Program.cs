/*
 * Dispatches one licensing job named by the first argument and prints what AlnoTo.Licensing
 * returns for it. The jobs sign and verify tokens, load licence files, gate features of a
 * registered demo product, inspect feature ids and the token payload, parse edition and limit
 * specs, build a machine request, and try activation and renewal against a local HTTP endpoint.
 * Token and file arguments go through Text, so either a path or the literal text works. Checks are
 * dated with today's local date; a missing or unknown job exits with 2, and a missing job argument
 * throws an index exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AlnoTo.Krypto;
using AlnoTo.Licensing;

// dotnet run --project examples/AlnoTo.Licensing -- JOB ARGS...   (TOKEN/DATEI = a file path, else the text itself)
if (args.Length < 1)
{
    // The usage text goes to standard error, and the process exits with 2 before any job runs.
    Console.Error.WriteLine("JOB: issue LIZENZNEHMER FEATURES [ABLAUF|-] [maschine] [DATEI] | verify TOKEN [ED25519PUBHEX] | load DATEI"
        + " | gate PRODUKT:FEATURE... | feature KENNUNG [GRANT] | codec TOKEN | specs AUSGABEN GRENZWERTE | fingerprint [ANFRAGE]"
        + " | activate CODE");
    return 2;
}
// If a file of that name exists, its content is returned trimmed, so the trailing newline that
// issue writes after the token does not become part of the token text. Otherwise the argument
// itself is the text.
static string Text(string a) => File.Exists(a) ? File.ReadAllText(a).Trim() : a;
// Taken from the local clock and passed as the reference date for issuing, verifying and
// describing tokens.
var heute = DateOnly.FromDateTime(DateTime.Now);

switch (args[0])
{
    case "issue":
    {
        // A fresh Ed25519 key made here; the embedded vendor key's private half is not available.
        var seed = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Ed25519.OeffentlicherSchluessel fills this 32-byte buffer with the public half derived
        // from the 32-byte seed.
        var oeffentlich = new byte[32];
        Ed25519.OeffentlicherSchluessel(seed, oeffentlich);
        // An absent ABLAUF, or "-", gives a token without expiry. Any other value must parse as a
        // date under the current culture, otherwise DateOnly.Parse throws.
        DateOnly? ablauf = args.Length > 3 && args[3] != "-" ? DateOnly.Parse(args[3]) : null;
        // Only the exact word "maschine" binds the token to this machine's fingerprint. Any other
        // value gives a person-bound token with no machine id.
        var maschine = args.Length > 4 && args[4] == "maschine";
        // Features are split on commas into an ordinal set, so duplicates collapse and case is
        // significant: "a,b,a" becomes {a,b}.
        var token = new LicenseToken(args[1], args[2].Split(',').ToHashSet(StringComparer.Ordinal), heute, ablauf,
            maschine ? LicenseBinding.Machine : LicenseBinding.Person, maschine ? MachineFingerprint.Current() : null);
        var code = LicenseSigner.SignEd25519(token, seed);
        // A new key pair is made on every run, so a token only checks out against the public key
        // printed alongside it. Pass that hex value to verify as ED25519PUBHEX.
        Console.WriteLine("oeffentlich " + Convert.ToHexStringLower(oeffentlich));
        Console.WriteLine(code);
        // A sixth argument names a file, and the token is written to it followed by a newline.
        if (args.Length > 5)
        {
            File.WriteAllText(args[5], code + "\n");
            Console.WriteLine("geschrieben: " + args[5]);
        }
        break;
    }
    case "verify":
    {
        var code = Text(args[1]);
        // The embedded key is always tried first. Token details are printed only from the check
        // against a key given on the command line.
        var eingebettet = LicenseVerifier.Verify(code, heute);
        Console.WriteLine($"eingebetteter Schluessel: {eingebettet.Status} (gueltig: {eingebettet.Valid})");
        if (args.Length > 2)
        {
            // Convert.FromHexString throws on odd-length or non-hex input.
            var mitSchluessel = LicenseVerifier.VerifyEd25519(code, Convert.FromHexString(args[2]), heute);
            Console.WriteLine($"gegebener Ed25519-Schluessel: {mitSchluessel.Status} (gueltig: {mitSchluessel.Valid})");
            if (mitSchluessel.Token is { } t)
                Console.WriteLine($"  {t.Licensee}: {string.Join(",", t.Features)} bis {t.Expiry?.ToString() ?? "-"} ({t.Binding})");
        }
        break;
    }
    case "load":
    {
        // The file goes in through the WELLAVIK_LICENSE setting, as a customer would place it.
        Environment.SetEnvironmentVariable(LicenseFile.PathEnvironmentVariable, Path.GetFullPath(args[1]));
        // The candidate paths are printed before loading, which shows where the file was searched
        // for.
        Console.WriteLine("Kandidaten: " + string.Join(" | ", LicenseFile.CandidatePaths()));
        // The count covers only tokens that pass validation.
        var tokens = LicenseFile.LoadValidTokens();
        Console.WriteLine($"gueltige Lizenzen: {tokens.Count}");
        foreach (var t in tokens) Console.WriteLine($"  {t.Licensee}: {string.Join(",", t.Features)}");
        break;
    }
    case "gate":
    {
        // In this demo product, export needs a licence while view is free. The basic edition
        // grants demo:view with a limit of 10 pages; the pro edition grants every demo feature
        // through "demo:*" with a limit of 1000 pages.
        var produkt = new LicenseProduct("demo", "Demo",
            [new LicenseFeature("demo:export", "Export", LicenseRequirement.Licensed), new LicenseFeature("demo:view", "Ansicht", LicenseRequirement.Free)],
            [new LicenseEdition("demo:basis", "Basis", 1, ["demo:view"], new Dictionary<string, long> { ["demo:seiten"] = 10 }),
             new LicenseEdition("demo:profi", "Profi", 2, ["demo:*"], new Dictionary<string, long> { ["demo:seiten"] = 1000 })],
            [new LicenseLimit("demo:seiten", "Seiten", "Stück")]);
        // The product must be registered before Active, Allows, Require, Limit, Edition or
        // Describe are asked.
        Licenses.Register(produkt);
        Console.WriteLine($"Durchsetzung aktiv: {Licenses.Active}");
        foreach (var f in args.Skip(1))
        {
            // Each feature is checked twice. Allows returns a bool, while Require throws
            // LicenseRequiredException, which is caught here and printed with the feature and
            // status it carries.
            Console.Write($"{f}: Allows {Licenses.Allows(f)}");
            try { Licenses.Require(f); Console.WriteLine(", Require ok"); }
            catch (LicenseRequiredException e) { Console.WriteLine($", Require verweigert ({e.Feature}, {e.Status})"); }
        }
        Console.WriteLine($"Limit demo:seiten = {Licenses.Limit("demo:seiten")}");
        Console.WriteLine($"Edition demo = {Licenses.Edition("demo").Id}");
        var zustand = Licenses.Describe();
        Console.WriteLine($"Describe: aktiv {zustand.Active}, Tokens {zustand.Tokens.Count}, Ausgaben {string.Join(",", zustand.Editions.Select(e => e.Key + "=" + e.Value))}");
        break;
    }
    case "feature":
    {
        var id = args[1];
        // The id is checked, normalised and split into its product part without any licence being
        // involved.
        Console.WriteLine($"gueltig {FeatureIds.IsValid(id)}, normalisiert {FeatureIds.Normalize(id)}, Produkt '{FeatureIds.ProductOf(id)}'");
        // An optional second argument is treated as a grant and tested for whether it covers the
        // id.
        if (args.Length > 2) Console.WriteLine($"{args[2]} deckt {id}: {FeatureIds.Covers(args[2], id)}");
        break;
    }
    case "codec":
    {
        // The token text is split on dots, and its second segment is base64url-decoded as the
        // UTF-8 canonical payload. Text with no dot throws an index exception here.
        var teile = Text(args[1]).Split('.');
        var kanonisch = Encoding.UTF8.GetString(LicenseCodec.FromBase64Url(teile[1]));
        Console.WriteLine("kanonisch: " + kanonisch);
        if (LicenseCodec.TryParseCanonical(kanonisch, out var t) && t is not null)
        {
            Console.WriteLine($"Lizenznehmer {t.Licensee}, Features {string.Join(",", t.Features)}, ausgestellt {t.IssuedAt:yyyy-MM-dd}, Ablauf {t.Expiry?.ToString("yyyy-MM-dd") ?? "-"}, {t.Binding} {t.MachineId}");
            // True means that re-encoding the parsed token reproduces the decoded payload
            // character for character.
            Console.WriteLine("wieder kodiert gleich: " + (LicenseCodec.Canonical(t) == kanonisch));
        }
        else Console.WriteLine("nicht lesbar");
        break;
    }
    case "specs":
    {
        // The limits argument is optional and is passed as null when absent.
        var ergebnis = LicenseSpecs.Parse(args[1], args.Length > 2 ? args[2] : null);
        Console.WriteLine($"ok {ergebnis.Ok}");
        foreach (var fehler in ergebnis.Errors) Console.WriteLine("  " + fehler);
        // This token has licensee "x", no features and no expiry, and carries only the parsed
        // editions and limits so that Describe can render them.
        var t = new LicenseToken("x", new HashSet<string>(), heute, null, Editions: ergebnis.Editions, Limits: ergebnis.Limits);
        Console.WriteLine(LicenseSpecs.Describe(t));
        break;
    }
    case "fingerprint":
    {
        Console.WriteLine("Kennung: " + MachineFingerprint.Current());
        // The request is printed, and an optional file argument receives it followed by a newline.
        var anfrage = LicenseRequest.ForThisMachine();
        Console.WriteLine(anfrage);
        if (args.Length > 1)
        {
            File.WriteAllText(args[1], anfrage + "\n");
            Console.WriteLine("geschrieben: " + args[1]);
            // The check is true only if TryParse succeeds on the file content and the parsed
            // request compares equal with == to the one just produced.
            Console.WriteLine("wieder gelesen: " + (LicenseRequest.TryParse(File.ReadAllText(args[1]), out var zurueck) && zurueck == anfrage));
        }
        break;
    }
    case "activate":
    {
        // Stand-in for the licence service: a loopback HTTP server that refuses every request.
        using var stelle = new TcpListener(IPAddress.Loopback, 0);
        stelle.Start();
        var adresse = $"http://127.0.0.1:{((IPEndPoint)stelle.LocalEndpoint).Port}";
        // The server runs as a discarded background task that accepts connections in an endless
        // loop until the process exits.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var verbindung = await stelle.AcceptTcpClientAsync();
                var strom = verbindung.GetStream();
                var kopf = new StringBuilder();
                var puffer = new byte[4096];
                // Reading stops at the blank line that ends the headers, or when the peer closes
                // the connection and ReadAsync returns 0.
                while (!kopf.ToString().Contains("\r\n\r\n"))
                {
                    var n = await strom.ReadAsync(puffer);
                    if (n == 0) break;
                    kopf.Append(Encoding.UTF8.GetString(puffer, 0, n));
                }
                // The request line is printed together with whatever followed the header
                // terminator in the bytes read so far.
                Console.WriteLine("Stelle erhielt: " + kopf.ToString().Split("\r\n")[0] + " " + kopf.ToString().Split("\r\n\r\n").Last());
                var koerper = "{\"fehler\":\"Der Code ist unbekannt.\"}";
                // Content-Length is the UTF-8 byte count of the body, not its character count, and
                // the connection is declared closed after each reply.
                var antwort = $"HTTP/1.1 403 Forbidden\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(koerper)}\r\nConnection: close\r\n\r\n{koerper}";
                await strom.WriteAsync(Encoding.UTF8.GetBytes(antwort));
            }
        });
        using var http = new HttpClient();
        // The local address is the only endpoint offered. The code and this machine's request are
        // sent, and the printed result reflects the 403 reply.
        var ergebnis = await Lizenzabruf.AktivierenAsync(http, [adresse], args[1], LicenseRequest.ForThisMachine());
        Console.WriteLine($"aktiviert: {ergebnis.Gelungen}, Meldung: {ergebnis.Meldung}");
        // Renewal sends the literal token text "KPL2.x.y.z" with this machine's fingerprint to the
        // same endpoint.
        var erneuert = await Lizenzabruf.ErneuernAsync(http, [adresse], "KPL2.x.y.z", MachineFingerprint.Current());
        Console.WriteLine($"erneuert: {erneuert.Gelungen}, Meldung: {erneuert.Meldung}");
        break;
    }
    default:
        Console.Error.WriteLine("Unbekannter Auftrag: " + args[0]);
        return 2;
}
return 0;
