/*
 * Immutable record of the settings for one run: access kind, host, optional port and credentials,
 * database, output format, output file, query text or query file, and an insecure flag.
 */
using Wellavik.Data.MelsaNo.Cli.Formate;
using Wellavik.Data.MelsaNo.Cli.Modell;

namespace Wellavik.Data.MelsaNo.Cli.Argumente;

internal sealed record Optionen
{
    public required Zugangsart Art { get; init; }
    public required string Host { get; init; }
    public int? TcpPort { get; init; }
    public string? Benutzer { get; init; }
    public string? Kennwort { get; init; }
    public string? Token { get; init; }
    public string? Datenbank { get; init; }
    public required Ausgabeformat Format { get; init; }
    public string? Ausgabedatei { get; init; }
    public string? Abfrage { get; init; }
    public string? Abfragedatei { get; init; }
    public bool Unsicher { get; init; }

    /// <summary>
    /// Uses TcpPort when it is set; otherwise picks a default by Art. For example, Redis with no
    /// TcpPort gives 6379. GraphQl and Sparql both map to 4000, and an Art value outside the enum
    /// yields 0.
    /// </summary>
    public int WirksamerPort => TcpPort ?? Art switch
    {
        Zugangsart.Tds => 1433,
        Zugangsart.Ksql => 1333,
        Zugangsart.GraphQl => 4000,
        Zugangsart.Sparql => 4000,
        Zugangsart.Influx => 8086,
        Zugangsart.MySql => 3306,
        Zugangsart.MariaDb => 3307,
        Zugangsart.PostgreSql => 5432,
        Zugangsart.Redis => 6379,
        _ => 0
    };
}
