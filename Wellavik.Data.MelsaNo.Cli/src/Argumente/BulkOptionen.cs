using Wellavik.Data.MelsaNo.Cli.Modell;

namespace Wellavik.Data.MelsaNo.Cli.Argumente;

/// <summary>
///     Die Aufträge des Massenimports.
/// </summary>
internal sealed record BulkOptionen
{
    /// <summary>
    ///     Welcher Zugang angesprochen wird.
    /// </summary>
    public Zugangsart Art { get; init; }

    /// <summary>
    ///     Der Rechner.
    /// </summary>
    public required string Host { get; init; }

    /// <summary>
    ///     Durch <c>--tds-port</c> gewählter TCP-Port.
    /// </summary>
    public int? TcpPort { get; init; }

    /// <summary>
    ///     Anmeldename, falls der Schalter angegeben wird.
    /// </summary>
    public string? Benutzer { get; init; }

    /// <summary>
    ///     Kennwort, falls der Schalter angegeben wird.
    /// </summary>
    public string? Kennwort { get; init; }

    /// <summary>
    ///     Der Datenbankname.
    /// </summary>
    public string? Datenbank { get; init; }

    /// <summary>
    ///     Zieltabelle oder in InfluxDB der Measurement; in InfluxDB leer.
    /// </summary>
    public string Tabelle { get; init; } = string.Empty;

    /// <summary>
    ///     Der API-Token; verlangt <see cref="Zugangsart.Influx" />.
    /// </summary>
    public string? Token { get; init; }

    /// <summary>
    ///     Die Organisation; verlangt <see cref="Zugangsart.Influx" />.
    /// </summary>
    public string? Organisation { get; init; }

    /// <summary>
    ///     Die CSV-Datei.
    /// </summary>
    public required string Datei { get; init; }

    /// <summary>
    ///     Feldtrenner.
    /// </summary>
    public char Trenner { get; init; } = ',';

    /// <summary>
    ///     Erste Zeile als Spaltennamen.
    /// </summary>
    public bool Kopfzeile { get; init; }

    /// <summary>
    ///     Spalten, sonst die erste Zeile oder die des Kopfes.
    /// </summary>
    public IReadOnlyList<string>? Spalten { get; init; }

    /// <summary>
    ///     NULL-Text.
    /// </summary>
    public string? NullWert { get; init; }

    /// <summary>
    ///     Leere Zeichenketten als Text schreiben.
    /// </summary>
    public bool LeerIstText { get; init; }

    /// <summary>
    ///     Zeilen in einer Anweisung.
    /// </summary>
    public int Stapelgroesse { get; init; } = 10000;

    /// <summary>
    ///     Zertifikat, Anmeldename usw. nicht prüfend.
    /// </summary>
    public bool Unsicher { get; init; }

    /// <summary>
    ///     Der Port, den die Verbindung nimmt.
    /// </summary>
    public int WirksamerPort =>
        TcpPort ?? Art switch
        {
            Zugangsart.PostgreSql => 5432,
            Zugangsart.MySql => 3306,
            Zugangsart.MariaDb => 3307,
            Zugangsart.Influx => 8086,
            _ => 1433
        };
}
