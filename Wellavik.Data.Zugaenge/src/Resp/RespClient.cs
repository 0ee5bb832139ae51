using System.Buffers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.Zugaenge.Resp;

/// <summary>
/// Eine Redis-Verbindung, wie der RESP-Zugang sie braucht.
/// </summary>
/// <remarks>
/// Erst der Verbindungsaufbau mit der Anmeldung, dann die Befehle; eine Datenbankwahl ist kein
/// Befehl dieses Zugangs.
/// </remarks>
public sealed class RespClient : IAsyncDisposable
{
    private readonly TcpClient _client;
    private readonly Stream _strom;
    private readonly RespLeser _leser;

    private RespClient(TcpClient client, Stream strom, RespDeckel deckel)
    {
        _client = client;
        _strom = strom;
        _leser = new RespLeser(strom, deckel);
    }

    /// <summary>
    /// Baut die Verbindung auf, handelt die Anmeldung aus und gibt den geöffneten Zugang zurück.
    /// </summary>
    /// <param name="ziel">
    /// Der Redis-Zugang. Ist <see cref="Zugangsziel.Kennwort"/> gesetzt, wird AUTH gesprochen; ist
    /// <see cref="Zugangsziel.Benutzer"/> unbesetzt, mit dem Kennwort allein.
    /// </param>
    /// <param name="abbruch">Bricht Aufbau und Anmeldung ab.</param>
    /// <param name="deckel">Die Deckel des Antwortlesers; ohne Angabe die vorgegebenen.</param>
    public static async Task<RespClient> VerbindenAsync(
        Zugangsziel ziel,
        CancellationToken abbruch,
        RespDeckel? deckel = null)
    {
        ArgumentNullException.ThrowIfNull(ziel);

        var (tcp, strom) = await Verbindungsaufbau.OeffneAsync(ziel, abbruch).ConfigureAwait(false);
        var verbindung = new RespClient(tcp, strom, deckel ?? RespDeckel.Vorgabe);

        // AUTH is sent whenever a password is set, even an empty one. With no user name, or an
        // empty one, the one-argument form is used.
        if (ziel.Kennwort is { } kennwort)
        {
            string[] anmeldung = string.IsNullOrEmpty(ziel.Benutzer)
                ? ["AUTH", kennwort]
                : ["AUTH", ziel.Benutzer, kennwort];
            RespWert antwort;
            try
            {
                antwort = await verbindung.BefehlAsync(anmeldung, abbruch).ConfigureAwait(false);
            }
            catch
            {
                await verbindung.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            // The caller never receives the connection after a refusal, so it is closed here
            // before throwing.
            if (antwort is RespFehler ablehnung)
            {
                await verbindung.DisposeAsync().ConfigureAwait(false);
                throw new ZugangNichtErreichbarException(
                    $"Die Anmeldung an {ziel.Endpunkt} wurde abgelehnt: {ablehnung.Meldung}");
            }
        }

        return verbindung;
    }

    /// <summary>
    /// Schickt einen Befehl als RESP-Feld und liest die Antwort.
    /// </summary>
    /// <param name="teile">Der Befehl in Worten, das erste ist sein Name.</param>
    /// <param name="abbruch">Bricht Schreiben und Warten ab.</param>
    /// <remarks>
    /// Die Antwort kann eine Redis-Zurückweisung sein; der Zugang prüft den Befehl nicht.
    /// </remarks>
    public async Task<RespWert> BefehlAsync(
        IReadOnlyList<string> teile,
        CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(teile);

        if (teile.Count == 0)
        {
            throw new ArgumentException(
                "Ein Befehl braucht mindestens seinen Namen.", nameof(teile));
        }

        // The whole command is assembled first and sent in one write. Lengths count UTF-8 bytes,
        // not characters: ["GET", "ä"] becomes *2, $3 GET, $2 and the two bytes of ä, each
        // followed by CRLF.
        var puffer = new ArrayBufferWriter<byte>();
        Schreibe(puffer, "*" + teile.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n");

        foreach (var teil in teile)
        {
            // Eine Zeichenkette im RESP-Feld ist eine Bulk-Zeichenkette in Binärform: ihre Länge in
            // Oktetten geht voran.
            var uft = System.Text.Encoding.UTF8.GetBytes(teil);
            Schreibe(puffer, "$" + uft.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n");
            puffer.Write(uft);
            puffer.Write("\r\n"u8);
        }

        try
        {
            // Each call reads the next reply on the stream, and nothing here orders concurrent
            // calls, so calls on one connection must follow one another.
            await _strom.WriteAsync(puffer.WrittenMemory, abbruch).ConfigureAwait(false);
            await _strom.FlushAsync(abbruch).ConfigureAwait(false);
            return await _leser.LiesAsync(abbruch).ConfigureAwait(false);
        }
        catch (Exception satz) when (satz is IOException or SocketException)
        {
            throw new ZugangNichtErreichbarException(
                "Die Verbindung zum Redis-Zugang brach ab: " + satz.Message, satz);
        }
    }

    private static void Schreibe(ArrayBufferWriter<byte> puffer, string text) =>
        puffer.Write(System.Text.Encoding.ASCII.GetBytes(text));

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        await _strom.DisposeAsync().ConfigureAwait(false);
        _client.Dispose();
    }
}
