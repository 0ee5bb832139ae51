/*
 * Runs one Redis command over a new TCP connection and turns the reply into a one-column table
 * result. The command text is split by Resp.Zerlege. On the same stream, and in this order, an
 * optional AUTH, an optional SELECT and then the command itself are sent, and each reply is read
 * before the next request goes out. An error reply to AUTH or SELECT ends the run with that
 * message as an error, and the command is not sent. The measured time covers connecting, these
 * preliminary steps and the command.
 */
using System.Diagnostics;
using Wellavik.Data.MelsaNo.Cli.Argumente;
using Wellavik.Data.MelsaNo.Cli.Modell;
using Wellavik.Data.Zugaenge;

namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

/// <summary>Führt einen Redis-Befehl aus – über ein einfaches TCP-Protokoll.</summary>
internal static class RedisZugang
{
    /// <summary>Schickt einen Redis-Befehl an den Server und liest seine Antwort.</summary>
    public static async Task<Abfrageergebnis> AusfuehrenAsync(Optionen optionen, string befehl, CancellationToken abbruch)
    {
        // Split before connecting, so a blank or whitespace-only command fails without opening a
        // socket.
        List<string> teile = Resp.Zerlege(befehl);
        if (teile.Count == 0)
        {
            throw new ZugangProtokollException("Der Redis-Befehl ist leer.");
        }

        // Started before connecting, so the reported time includes the connect, AUTH and SELECT as
        // well as the command.
        Stopwatch uhr = Stopwatch.StartNew();
        using System.Net.Sockets.TcpClient tcp = new();
        // Only failures of the connect itself become ZugangNichtErreichbarException; errors while
        // writing or reading later propagate unwrapped.
        try
        {
            await tcp.ConnectAsync(optionen.Host, optionen.WirksamerPort, abbruch).ConfigureAwait(false);
        }
        catch (Exception ausnahme) when (ausnahme is System.Net.Sockets.SocketException or IOException)
        {
            throw new ZugangNichtErreichbarException(
                $"Die Redis-Verbindung zu {optionen.Host}:{optionen.WirksamerPort.ToString(System.Globalization.CultureInfo.InvariantCulture)} kam nicht zustande: {ausnahme.Message}", ausnahme);
        }

        await using System.Net.Sockets.NetworkStream strom = tcp.GetStream();

        if (!string.IsNullOrEmpty(optionen.Kennwort))
        {
            // With a user name the three-argument form AUTH user password is sent, otherwise AUTH
            // password alone.
            string[] auth = string.IsNullOrEmpty(optionen.Benutzer) ? ["AUTH", optionen.Kennwort] : ["AUTH", optionen.Benutzer, optionen.Kennwort];
            RespWert antwort = await SendeAsync(strom, auth, abbruch).ConfigureAwait(false);
            if (antwort is not null && antwort.Art == RespArt.Fehler)
            {
                return Fehlerergebnis(antwort.Text, uhr);
            }
        }

        // SELECT is sent only when Datenbank parses as an integer, e.g. "2"; a value like "x" is
        // passed over without any message and no SELECT is sent.
        if (!string.IsNullOrWhiteSpace(optionen.Datenbank) && int.TryParse(optionen.Datenbank, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            RespWert antwort = await SendeAsync(strom, ["SELECT", optionen.Datenbank!], abbruch).ConfigureAwait(false);
            if (antwort is not null && antwort.Art == RespArt.Fehler)
            {
                return Fehlerergebnis(antwort.Text, uhr);
            }
        }

        RespWert autoantwort = await SendeAsync(strom, teile, abbruch).ConfigureAwait(false);
        uhr.Stop();

        return Wandle(autoantwort, uhr.Elapsed);
    }

    private static async Task<RespWert> SendeAsync(Stream strom, IReadOnlyList<string> teile, CancellationToken abbruch)
    {
        byte[] bytes = Resp.Kodiere(teile);
        await strom.WriteAsync(bytes, abbruch).ConfigureAwait(false);
        await strom.FlushAsync(abbruch).ConfigureAwait(false);
        return await Resp.LiesAsync(strom, abbruch).ConfigureAwait(false);
    }

    private static Abfrageergebnis Fehlerergebnis(string? text, Stopwatch uhr)
    {
        // The clock is stopped here because these early returns bypass the Stop call in
        // AusfuehrenAsync.
        uhr.Stop();
        return new Abfrageergebnis([], [new Meldung(null, text ?? "Redis-Fehler.", true)], uhr.Elapsed);
    }

    private static Abfrageergebnis Wandle(RespWert wert, TimeSpan laufzeit)
    {
        if (wert.Art == RespArt.Fehler)
        {
            return new Abfrageergebnis([], [new Meldung(null, wert.Text ?? "Redis-Fehler.", true)], laufzeit);
        }

        List<IReadOnlyList<string>> zeilen = [];

        // A top-level list gives one row per element; a list whose count was negative has no
        // element list, so it yields a table with only the header.
        if (wert is { Art: RespArt.Liste, Liste: { } teile })
        {
            foreach (RespWert element in teile)
            {
                zeilen.Add([ElementText(element)]);
            }
        }
        else if (wert.Art != RespArt.Liste)
        {
            zeilen.Add([ElementText(wert)]);
        }

        Abfragemenge menge = new(["wert"], zeilen, Mengenart.Tabelle);

        return new Abfrageergebnis([menge], [], laufzeit);
    }

    /// <summary>
    /// Nil values and nil bulk strings become null; nested lists are flattened to text, so a nested
    /// list of a and nil shows as "[a, (nil)]".
    /// </summary>
    private static string? ElementText(RespWert wert) => wert.Art switch
    {
        RespArt.Null => null,
        RespArt.Liste => wert.Liste is null ? null : "[" + string.Join(", ", TexteDerListe(wert.Liste)) + "]",
        RespArt.Bulk when wert.Text is null => null,
        _ => wert.Text,
    };

    private static string[] TexteDerListe(IReadOnlyList<RespWert> liste)
    {
        string[] texte = new string[liste.Count];
        for (int i = 0; i < liste.Count; i++)
        {
            texte[i] = ElementText(liste[i]) ?? "(nil)";
        }

        return texte;
    }
}
