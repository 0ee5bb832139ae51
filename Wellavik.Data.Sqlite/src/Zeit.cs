namespace Wellavik.Data.Sqlite;

/// <summary>Die Umrechnung der julianischen Tageszahl, wie SQLite sie für Datum und Zeit ablegt.</summary>
internal static class Zeit
{
    /// <summary>Die julianische Tageszahl von 0001-01-01 00:00 (proleptisch gregorianisch).</summary>
    private const double JulianischNull = 1721425.5;

    /// <summary>Der Zeitpunkt zur julianischen Tageszahl.</summary>
    internal static DateTime AusJulianisch(double tage)
    {
        // SQLite computes in whole milliseconds: the day count times 86400000, rounded.
        long ms = (long)Math.Round((tage - JulianischNull) * 86400000.0);
        return new DateTime(ms * TimeSpan.TicksPerMillisecond);
    }

    /// <summary>Die julianische Tageszahl des Zeitpunkts.</summary>
    internal static double Julianisch(DateTime zeit)
        => JulianischNull + zeit.Ticks / (double)TimeSpan.TicksPerDay;
}
