using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.Zugaenge.Http;

/// <summary>
/// Der gemeinsame Sendekern der Zugänge, die HTTP sprechen.
///
/// Der Rumpf wird gestreamt und ist bei <see cref="MaxAntwort"/> zu Ende. Es gibt
/// kein <c>Content.ReadAsStringAsync</c>. Der Handler ist je Anfrage frisch: Jeder
/// Versuch ist eine neue TCP- und TLS-Verbindung mit der Gültigkeitsprüfung des Ziels.
///
/// Ist beim Ziel nicht festgelegt, ob TLS gesprochen wird, gilt für einen Versuch mit
/// <c>https://</c> eine Frist von höchstens vier Sekunden, siehe <see cref="EinmalAsync"/>.
/// </summary>
internal static class HttpZugang
{
    internal const int MaxAntwort = 16 * 1024 * 1024;

    /// <summary>Die gemerkte Vermutung je Endpunkt, ob er TLS spricht.</summary>
    private static readonly ConcurrentDictionary<string, bool> MitTls = new(StringComparer.Ordinal);

    internal readonly record struct Antwort(int Status, string Rumpf)
    {
        public bool Erfolg => Status is >= 200 and < 300;
    }

    /// <summary>
    /// Jeder Versuch ist eine frische Verbindung mit eigenem Handler und eigener
    /// Frist. <paramref name="abbruch"/> bricht alle Versuche ab.
    /// </summary>
    internal static async Task<Antwort> SendeAsync(Zugangsziel ziel, Func<string, HttpRequestMessage> bau, Action<HttpRequestMessage>? anmelden, CancellationToken abbruch)
    {
        var mitTls = Verbindungsaufbau.WähleVermutung(ziel, MitTls.TryGetValue(ziel.Endpunkt, out var gemerkt) && !gemerkt, out var genauDieseProbieren);

        try
        {
            return await EinmalAsync(ziel, mitTls, bau, anmelden, abbruch).ConfigureAwait(false);
        }
        // Scheitert die Vermutung, gilt fortan die andere, und sie wird gleich versucht.
        // Ein Protokollfehler wird nicht wiederholt.
        catch (ZugangNichtErreichbarException) when (genauDieseProbieren)
        {
            // The flipped guess is stored before the second try and stays stored even if that try
            // also fails.
            MitTls[ziel.Endpunkt] = !mitTls;
            return await EinmalAsync(ziel, !mitTls, bau, anmelden, abbruch).ConfigureAwait(false);
        }
    }

    private static async Task<Antwort> EinmalAsync(Zugangsziel ziel, bool tls, Func<string, HttpRequestMessage> bau, Action<HttpRequestMessage>? anmelden, CancellationToken abbruch)
    {
        using var handler = new SocketsHttpHandler
        {
            ConnectTimeout = ziel.Zeitlimit,
            AllowAutoRedirect = false,
            UseProxy = false,
            SslOptions =
            {
                RemoteCertificateValidationCallback = Verbindungsaufbau.Pruefung(ziel),
                TargetHost = ziel.Pruefname,
            },
        };

        using var http = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            MaxResponseContentBufferSize = MaxAntwort,
        };

        using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        // Only a guessed https attempt gets the shorter deadline. A Zeitlimit of 10 s gives 4 s,
        // and one of 2 s stays 2 s. An explicit Tls always uses the full Zeitlimit.
        frist.CancelAfter(!ziel.Tls.HasValue && tls ? TimeSpan.FromTicks(Math.Min(ziel.Zeitlimit.Ticks, TimeSpan.FromSeconds(4).Ticks)) : ziel.Zeitlimit);

        var adresse = (tls ? "https://" : "http://") + ziel.Endpunkt;
        using var anfrage = bau(adresse);
        anmelden?.Invoke(anfrage);

        try
        {
            using var antwort = await http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, frist.Token).ConfigureAwait(false);

            // A declared length rejects the response before any read. Without a Content-Length
            // header, only the loop limit applies.
            if (antwort.Content.Headers.ContentLength is > MaxAntwort)
            {
                throw new ZugangProtokollException($"Die Antwort von {ziel.Endpunkt} ist grösser als {MaxAntwort.ToString(System.Globalization.CultureInfo.InvariantCulture)} Bytes.");
            }

            await using var strom = await antwort.Content.ReadAsStreamAsync(frist.Token).ConfigureAwait(false);

            var puffer = new MemoryStream();
            var stueck = new byte[65536];

            while (await strom.ReadAsync(stueck, frist.Token).ConfigureAwait(false) is var m and > 0)
            {
                // The check comes before the write, so puffer never grows past MaxAntwort. A body
                // of exactly 16,777,216 bytes is still accepted.
                if (puffer.Length + m > MaxAntwort)
                {
                    throw new ZugangProtokollException($"Die Antwort von {ziel.Endpunkt} ist grösser als {MaxAntwort.ToString(System.Globalization.CultureInfo.InvariantCulture)} Bytes.");
                }

                puffer.Write(stueck, 0, m);
            }

            // GetBuffer may be longer than the data, so only puffer.Length bytes are decoded. The
            // int cast holds because of the cap.
            return new(
                (int)antwort.StatusCode,
                Encoding.UTF8.GetString(puffer.GetBuffer(), 0, (int)puffer.Length));
        }
        // Unter einer HttpRequestException liegt die eigentliche Ursache; sie geht in
        // den Meldungstext, die ganze Ausnahme wird als innere mitgegeben.
        catch (Exception ex) when (ex is HttpRequestException or IOException or System.Net.Sockets.SocketException or System.Security.Authentication.AuthenticationException || ex is OperationCanceledException && !abbruch.IsCancellationRequested)
        {
            // A cancellation counts as unreachable only when the deadline fired. Cancelling
            // through abbruch passes through unchanged and skips the retry with the other scheme.
            throw new ZugangNichtErreichbarException(Verbindungsaufbau.Text(ziel, ex is HttpRequestException { InnerException: var inner and not null } ? inner : ex), ex);
        }
    }

    internal static bool Abgelehnt(int status) => status is 401 or 403;

    internal static string Kurz(string text) => Deckel.Kurz(text.Trim(), 2000);

    /// <summary>
    /// After clearing, every endpoint starts again from WähleVermutung without a remembered guess.
    /// </summary>
    internal static void Vergiss() => MitTls.Clear();
}
