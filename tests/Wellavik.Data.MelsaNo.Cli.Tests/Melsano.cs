/*
 * Helpers shared by the end-to-end tests. Melsano runs the built CLI through dotnet as a child
 * process, feeds optional standard input and returns the exit code and both output streams. Server
 * reads host, port, credentials and database from MELSANO_ environment variables with loopback
 * defaults, and builds argument lists and unique names from them. Knotendienste starts the GraphQL
 * and SPARQL Node scripts on free ports for the lifetime of a test class and kills them on
 * disposal.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Wellavik.Data.MelsaNo.Cli.Tests;

/// <summary>Startet das Programm melsano als eigenen Prozess, wie die Befehlszeile es tut.</summary>
internal static class Melsano
{
    /// <summary>
    /// Exit code, standard output and standard error of one run.
    /// </summary>
    internal sealed record Lauf(int Code, string Aus, string Fehler);

    /// <summary>
    /// The CLI assembly is expected next to the test assembly in the output folder.
    /// </summary>
    private static string Programm => Path.Combine(AppContext.BaseDirectory, "Wellavik.Data.MelsaNo.Cli.dll");

    public static Lauf MitEingabe(string? eingabe, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Programm);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Removing MELSANO_KENNWORT keeps a password set in the test environment from reaching the
        // child, so only -p supplies one.
        start.Environment.Remove("MELSANO_KENNWORT");
        using var prozess = Process.Start(start)!;
        // Both output streams are drained before input is written or the wait begins, so a child
        // that fills a pipe cannot block waiting for a reader.
        var aus = prozess.StandardOutput.ReadToEndAsync();
        var fehler = prozess.StandardError.ReadToEndAsync();
        if (eingabe is not null) prozess.StandardInput.Write(eingabe);
        // Closing input signals end of input, which is how shell runs come to an end.
        prozess.StandardInput.Close();
        if (!prozess.WaitForExit(TimeSpan.FromSeconds(90)))
        {
            // Kill(true) takes down the whole process tree before the timeout is reported with the
            // arguments.
            prozess.Kill(true);
            throw new TimeoutException("melsano " + string.Join(' ', args));
        }
        return new Lauf(prozess.ExitCode, aus.Result, fehler.Result);
    }

    public static Lauf Starte(params string[] args) => MitEingabe(null, args);

    /// <summary>Ein Port, auf dem nichts hört.</summary>
    public static int FreierPort()
    {
        // Binding to port 0 lets the system pick an unused loopback port, which is read back and
        // then released.
        var lauscher = new TcpListener(IPAddress.Loopback, 0);
        lauscher.Start();
        var port = ((IPEndPoint)lauscher.LocalEndpoint).Port;
        lauscher.Stop();
        return port;
    }
}

/// <summary>Die Server der Tests; Rechner und Port kommen aus der Umgebung, sonst Loopback mit Vorgabe-Port.</summary>
internal static class Server
{
    public static string Rechner(string dienst) => Environment.GetEnvironmentVariable($"MELSANO_{dienst}_HOST") ?? "127.0.0.1";

    public static string Port(string dienst, int vorgabe) => Environment.GetEnvironmentVariable($"MELSANO_{dienst}_PORT") ?? vorgabe.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string Benutzer => Environment.GetEnvironmentVariable("MELSANO_TEST_BENUTZER") ?? "melsano";

    public static string Kennwort => Environment.GetEnvironmentVariable("MELSANO_TEST_KENNWORT") ?? "melsano";

    public static string Datenbank => Environment.GetEnvironmentVariable("MELSANO_TEST_DATENBANK") ?? "melsano";

    /// <summary>Die Verbindungsangaben für einen SQL-Zugang: MYSQL (MariaDB) oder PG.</summary>
    public static string[] Sql(string dienst, string port, int vorgabe) =>
        ["--port", port, "--host", Rechner(dienst), "--tds-port", Port(dienst, vorgabe), "-u", Benutzer, "-p", Kennwort, "--db", Datenbank];

    /// <summary>Ein Tabellenname, den kein anderer Test nimmt.</summary>
    public static string Tabelle(string vorsilbe) => vorsilbe + "_" + Guid.NewGuid().ToString("N")[..10];
}

/// <summary>Der GraphQL- und der SPARQL-Stellvertreter aus stubs/, je auf einem freien Loopback-Port gestartet.</summary>
public sealed class Knotendienste : IDisposable
{
    private readonly List<Process> _prozesse = [];

    public Knotendienste()
    {
        var stubs = AppContext.BaseDirectory;
        // Walks up from the output folder until one holds stubs/GraphQlServer; at the file-system
        // root GetDirectoryName returns null and the search throws.
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "GraphQlServer")))
            stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new DirectoryNotFoundException("stubs/ nicht gefunden.");
        GraphQlPort = Starte(Path.Combine(stubs, "stubs", "GraphQlServer", "server.js"), "GRAPHQL");
        SparqlPort = Starte(Path.Combine(stubs, "stubs", "SparqlServer", "server.js"), "SPARQL");
    }

    public int GraphQlPort { get; }

    public int SparqlPort { get; }

    private int Starte(string skript, string name)
    {
        var port = Melsano.FreierPort();
        // MELSANO_NODE can name the node executable; each script reads its port and host from the
        // NAME_PORT and NAME_HOST variables set here.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("MELSANO_NODE") ?? "node") { UseShellExecute = false };
        start.ArgumentList.Add(skript);
        start.Environment[name + "_PORT"] = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        start.Environment[name + "_HOST"] = "127.0.0.1";
        _prozesse.Add(Process.Start(start)!);
        var frist = DateTime.UtcNow.AddSeconds(20);
        // Polls the port every 100 ms until a TCP connect succeeds; the exception filter stops
        // catching after 20 seconds, so the last SocketException then escapes the constructor.
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                return port;
            }
            catch (SocketException) when (DateTime.UtcNow < frist)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        // Kill(true) ends each script together with any child processes.
        foreach (var prozess in _prozesse)
        {
            prozess.Kill(true);
            prozess.Dispose();
        }
    }
}
