// Steht für einen TDS-Server (SQL Server, oder mit --ksql einen MelsaNo/KSQL-Server), den kein Paketdienst
// liefert: ein kleiner TDS-7.4-Server auf Loopback, der das SQL an SQLite (Microsoft.Data.Sqlite)
// weitergibt und die Zeilen in TDS' eigenen Typen zurückschickt.
//
//   dotnet run --project stubs/TdsServer -- [--port N] [--ksql] [--datei DB]
//
// Einstellungen auch aus der Umgebung: TDS_PORT (Vorgabe 1433, mit --ksql 1333), TDS_KSQL=1, TDS_DATEI
// (die SQLite-Datei), TDS_BENUTZER/TDS_KENNWORT (Vorgabe melsano/melsano), TDS_ZERTIFIKAT/TDS_SCHLUESSEL
// (PEM-Dateien; ohne sie ein selbst signiertes Zertifikat für localhost und 127.0.0.1).
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Wellavik.TdsServer;

var port = Umgebung("TDS_PORT");
var ksql = Environment.GetEnvironmentVariable("TDS_KSQL") is "1" or "true";
var datei = Umgebung("TDS_DATEI");
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = args[++i]; break;
        case "--ksql": ksql = true; break;
        case "--datei": datei = args[++i]; break;
        default: Console.Error.WriteLine("Aufruf: TdsServer [--port N] [--ksql] [--datei DB]"); return 2;
    }
}
var tor = port is null ? (ksql ? 1333 : 1433) : int.Parse(port, System.Globalization.CultureInfo.InvariantCulture);
var einstellungen = new Einstellungen(
    ksql,
    datei ?? Path.Combine(Path.GetTempPath(), $"tdsserver-{tor}.db"),
    Umgebung("TDS_BENUTZER") ?? "melsano",
    Umgebung("TDS_KENNWORT") ?? "melsano",
    Zertifikat());
Sitzung.Vorbereite(einstellungen);

var lauscher = new TcpListener(IPAddress.Loopback, tor);
lauscher.Start();
Console.WriteLine($"TdsServer ({(ksql ? "MelsaNo" : "SQL Server")}) auf 127.0.0.1:{tor}, Daten in {einstellungen.Datei}");
while (true)
{
    var client = await lauscher.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            try
            {
                await new Sitzung(client.GetStream(), einstellungen).LaufeAsync();
            }
            catch (Exception fehler)
            {
                Console.Error.WriteLine("Verbindung beendet: " + fehler.Message);
            }
        }
    });
}

static string? Umgebung(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } wert ? wert : null;

static X509Certificate2 Zertifikat()
{
    if (Umgebung("TDS_ZERTIFIKAT") is { } pem)
        return X509CertificateLoader.LoadPkcs12(X509Certificate2.CreateFromPemFile(pem, Umgebung("TDS_SCHLUESSEL")).Export(X509ContentType.Pfx), null);
    using var schluessel = RSA.Create(2048);
    var anfrage = new CertificateRequest("CN=localhost", schluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var namen = new SubjectAlternativeNameBuilder();
    namen.AddDnsName("localhost");
    namen.AddIpAddress(IPAddress.Loopback);
    anfrage.CertificateExtensions.Add(namen.Build());
    anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var selbst = anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(selbst.Export(X509ContentType.Pfx), null);
}

internal sealed record Einstellungen(bool Ksql, string Datei, string Benutzer, string Kennwort, X509Certificate2 Zertifikat)
{
    public string Programm => Ksql ? "MelsaNo" : "Microsoft SQL Server";
    public string Fassung => Ksql ? "1.0.0.0" : "16.0.2000.5";
}
