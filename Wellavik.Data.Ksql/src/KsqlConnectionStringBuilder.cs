using System.Globalization;
using Wellavik.Data.Tds;

namespace Wellavik.Data.Ksql;

/// <summary>Ein Verbindungszeichenketten-Aufbaumittel mit MelsaNo-Standardtor.</summary>
public sealed class KsqlConnectionStringBuilder : TdsConnectionStringBuilder
{
    /// <summary>Legt ein leeres Aufbaumittel an.</summary>
    public KsqlConnectionStringBuilder()
    {
    }

    /// <summary>Legt ein Aufbaumittel aus einer vorhandenen Verbindungszeichenkette an.</summary>
    public KsqlConnectionStringBuilder(string? connectionString) : base(connectionString)
    {
    }

    /// <summary>Fügt einen Tor an einen Datenort ohne Tor an: ein ausdrücklicher bleibt; ein
    /// leerer Datenort, ein <c>np:</c>-, <c>lpc:</c>- oder <c>(localdb)</c>-Datenort und einer mit Instanzname auch.</summary>
    public static string WithDefaultPort(string dataSource, int port)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        // The trimmed value is used for the checks and the appended result, but an unchanged
        // source is returned untrimmed.
        string quelle = dataSource.Trim();
        // With port 1333, "db1" gives "db1,1333". "db1,1444", "db1\inst", "np:..." and an empty
        // source are returned as given.
        return quelle.Length == 0 || quelle.Contains(',', StringComparison.Ordinal) || quelle.Contains('\\', StringComparison.Ordinal)
            || quelle.StartsWith("np:", StringComparison.OrdinalIgnoreCase) || quelle.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase)
            || quelle.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase)
                ? dataSource
                : quelle + "," + port.ToString(CultureInfo.InvariantCulture);
    }
}
