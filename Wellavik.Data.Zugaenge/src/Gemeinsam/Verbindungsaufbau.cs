using System.Net.Security;
using System.Net.Sockets;
using Wellavik.Data.Zugaenge;

namespace Wellavik.Data.Gemeinsam;

/// <summary>Der Aufbau einer Verbindung zu einem <see cref="Zugangsziel"/>: TCP, wo verlangt mit TLS.</summary>
internal static class Verbindungsaufbau
{
    /// <summary>Öffnet die TCP-Verbindung zum Ziel und, wenn <see cref="Zugangsziel.Tls"/> es verlangt, TLS darüber.</summary>
    internal static async Task<(TcpClient, Stream)> OeffneAsync(Zugangsziel ziel, CancellationToken abbruch)
    {
        ziel.Pruefe();
        var tcp = new TcpClient();
        try
        {
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            frist.CancelAfter(ziel.Zeitlimit);
            await tcp.ConnectAsync(ziel.Adresse, ziel.Port, frist.Token).ConfigureAwait(false);
            Stream strom = tcp.GetStream();
            if (ziel.Tls == true)
            {
                var tls = new SslStream(strom, false, Pruefung(ziel));
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = ziel.Pruefname ?? ziel.Adresse,
                }, frist.Token).ConfigureAwait(false);
                strom = tls;
            }
            return (tcp, strom);
        }
        catch (Exception ex) when (ex is SocketException or IOException or System.Security.Authentication.AuthenticationException
                                   || ex is OperationCanceledException && !abbruch.IsCancellationRequested)
        {
            tcp.Dispose();
            throw new ZugangNichtErreichbarException(Text(ziel, ex), ex);
        }
    }

    /// <summary>
    /// Ob der nächste Versuch TLS spricht. Ein festgelegtes <see cref="Zugangsziel.Tls"/> gilt allein;
    /// sonst ist es eine Vermutung: zuerst TLS, nach einem gemerkten Wechsel ohne. Nur eine Vermutung
    /// darf bei Nichterreichen mit der anderen Art wiederholt werden.
    /// </summary>
    internal static bool WähleVermutung(Zugangsziel ziel, bool gemerkt, out bool andereProbieren)
    {
        if (ziel.Tls is { } fest)
        {
            andereProbieren = false;
            return fest;
        }

        andereProbieren = true;
        return !gemerkt;
    }

    /// <summary>Die Zertifikatsprüfung des Ziels: mit <see cref="Zugangsziel.ZertifikatVertrauen"/> gilt jedes Zertifikat.</summary>
    internal static RemoteCertificateValidationCallback Pruefung(Zugangsziel ziel)
        => ziel.ZertifikatVertrauen
            ? static (_, _, _, _) => true
            : static (_, _, _, fehler) => fehler == SslPolicyErrors.None;

    /// <summary>Der Meldungstext, wenn das Ziel nicht erreichbar ist.</summary>
    internal static string Text(Zugangsziel ziel, Exception ursache)
        => $"{ziel.Endpunkt} ist nicht erreichbar: {ursache.Message}";
}
