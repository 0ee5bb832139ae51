/*
 * Runs a loopback HTTP listener on a free port that answers every connection with one fixed status
 * and JSON body, and keeps each raw request for the test to inspect. The constructor starts the
 * listener, publishes its address and starts a background accept loop. That loop serves one
 * connection at a time: it reads the head and body, stores the text, writes the reply and closes
 * the socket. Dispose cancels the loop and stops the listener, which ends the pending accept.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlnoTo.Licensing.Tests;

/// <summary>
/// Stands in for the licence service: a loopback HTTP server that answers every request with the
/// given status and JSON body (a refusal), and records the request lines it saw.
/// </summary>
sealed class Ablehnstelle : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, and the chosen port is read back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _ende = new();
    /// <summary>
    /// Filled from the background loop under a lock on the list itself.
    /// </summary>
    public List<string> Anfragen { get; } = [];
    public string Adresse { get; }

    public Ablehnstelle(int status, string koerper)
    {
        _listener.Start();
        // LocalEndpoint carries the assigned port only after Start, so Start has to run first.
        Adresse = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(async () =>
        {
            while (!_ende.IsCancellationRequested)
            {
                TcpClient verbindung;
                // Cancellation or a stopped listener throws here, and either one ends the loop
                // without an error.
                try { verbindung = await _listener.AcceptTcpClientAsync(_ende.Token); }
                catch { return; }
                using (verbindung)
                {
                    var strom = verbindung.GetStream();
                    var text = new StringBuilder();
                    var puffer = new byte[8192];
                    // Reads the head, then as many body bytes as Content-Length names.
                    while (true)
                    {
                        var n = await strom.ReadAsync(puffer);
                        if (n == 0) break;
                        text.Append(Encoding.UTF8.GetString(puffer, 0, n));
                        var s = text.ToString();
                        var kopfEnde = s.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        // No blank line has arrived yet, so the head is incomplete and reading
                        // goes on.
                        if (kopfEnde < 0) continue;
                        // Without a Content-Length header the body length counts as 0, so reading
                        // stops as soon as the head is complete.
                        var laenge = s.Split("\r\n").FirstOrDefault(z => z.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) is { } z2
                            ? int.Parse(z2["Content-Length:".Length..].Trim()) : 0;
                        // Content-Length counts bytes, so the decoded body is re-encoded before
                        // the comparison. For example, a 60-byte body against Content-Length 60
                        // ends the read.
                        if (Encoding.UTF8.GetByteCount(s[(kopfEnde + 4)..]) >= laenge) break;
                    }
                    lock (Anfragen) Anfragen.Add(text.ToString());
                    // Content-Length is the UTF-8 byte count of the body, not its character count,
                    // and Connection: close tells the client the socket ends after this reply.
                    var antwort = $"HTTP/1.1 {status} Abgelehnt\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(koerper)}\r\nConnection: close\r\n\r\n{koerper}";
                    await strom.WriteAsync(Encoding.UTF8.GetBytes(antwort));
                }
            }
        });
    }

    public void Dispose()
    {
        _ende.Cancel();
        _listener.Stop();
    }
}
