/*
 * Builds the start of the js-debug DAP server. It first checks that a Node.js path is given, then
 * finds dapDebugServer.js from the typescript.debugger.pfad setting or a VS Code extension folder,
 * and reserves a loopback port. It returns Node with the server path, port and address as
 * arguments. The port is also set on the start record, so the caller connects over TCP instead of
 * standard input and output.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.TypeScript;

/// <summary>
/// Der Node-Debugger «pwa-node» (js-debug): sein DAP-Server <c>dapDebugServer.js</c> läuft mit Node.js und lauscht
/// an einem freien Port dieses Rechners.
/// </summary>
internal static class JsDebugQuelle
{
    public const string Typ = "pwa-node";
    private const string Server = "dapDebugServer.js";

    /// <summary>Der Start: Node.js mit dem DAP-Server und dem Port, an dem er lauscht.</summary>
    public static async Task<DebugAdapterStart> AdapterAsync(
        ErweiterungsKontext kontext, string? node, DebugKonfiguration konfiguration, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(konfiguration);
        abbruch.ThrowIfCancellationRequested();
        if (node == null)
            throw new InvalidOperationException("Für den Node-Debugger fehlt Node.js; den Pfad in typescript.node setzen.");
        var einstellung = await kontext.LiesEinstellungAsync("typescript.debugger.pfad").ConfigureAwait(false);
        // The setting is checked first, and the VS Code folder is searched only when the setting
        // names neither the file nor a folder holding it. If neither yields a server, the method
        // throws.
        var server = SucheServer(einstellung, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".vscode", "extensions", "ms-vscode.js-debug-*"))
            ?? throw new InvalidOperationException($"Der Node-Debugger fehlt: js-debug ({Server}) holen und den Pfad in typescript.debugger.pfad setzen.");
        var port = FreierPort();
        return new DebugAdapterStart(node, [server, port.ToString(CultureInfo.InvariantCulture), IPAddress.Loopback.ToString()])
        {
            Port = port,
            Konfiguration = konfiguration,
        };
    }

    /// <summary>Ort des Servers: die Einstellung (Datei oder Ordner von js-debug), sonst die VS-Code-Erweiterung, sonst null.</summary>
    internal static string? SucheServer(string? einstellung, string vsCodeMuster)
    {
        if (!string.IsNullOrWhiteSpace(einstellung))
        {
            // A setting that names an existing file is taken as the server itself, whatever that
            // file is called.
            if (File.Exists(einstellung)) return einstellung;
            if (ImOrdner(einstellung) is { } fund) return fund;
        }
        return Beschaffung.NeuesterOrdner(vsCodeMuster) is { } ordner ? ImOrdner(ordner) : null;
    }

    private static string? ImOrdner(string ordner)
    {
        // Two layouts are tried in order: src directly under the folder, then js-debug/src beneath
        // it.
        foreach (var datei in new[] { Path.Combine(ordner, "src", Server), Path.Combine(ordner, "js-debug", "src", Server) })
            if (File.Exists(datei)) return datei;
        return null;
    }

    private static int FreierPort()
    {
        // Port 0 lets the operating system pick a free loopback port. Disposing the listener on
        // return releases the port again, so the Node server can bind to it.
        using var lauscher = new TcpListener(IPAddress.Loopback, 0);
        lauscher.Start();
        return ((IPEndPoint)lauscher.LocalEndpoint).Port;
    }
}
