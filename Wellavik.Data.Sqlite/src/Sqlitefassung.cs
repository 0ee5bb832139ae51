namespace Wellavik.Data.Sqlite;

/// <summary>Die Fassung von SQLite, deren Verhalten nachgebildet wird.</summary>
internal static class Sqlitefassung
{
    internal const string Text = "3.50.4";
    /// <summary>
    /// The number is major × 1000000 + minor × 1000 + patch: 3 × 1000000 + 50 × 1000 + 4 = 3050004.
    /// </summary>
    internal const int Nummer = 3050004;
}
