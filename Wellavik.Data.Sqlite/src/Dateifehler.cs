using System.Globalization;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Die Fehler beim Lesen der Datei: eine beschädigte Seite, eine Datei, die keine Datenbank ist,
/// und eine Datei, die sich während des Lesens geändert hat.
/// </summary>
internal static class Dateifehler
{
    /// <summary>Die Datei ist beschädigt (<c>SQLITE_CORRUPT</c>); <paramref name="seite"/> nennt die Seite.</summary>
    internal static SqliteException Korrupt(uint seite, string grund)
        => new(string.Create(CultureInfo.InvariantCulture, $"Die Datei ist beschädigt (Seite {seite}): {grund}"), Sqlitecode.Corrupt);

    /// <summary>Die Datei ist beschädigt (<c>SQLITE_CORRUPT</c>), ohne bestimmte Seite.</summary>
    internal static SqliteException Korrupt(string grund)
        => new("Die Datei ist beschädigt: " + grund, Sqlitecode.Corrupt);

    /// <summary>Die Datei ist keine Datenbank (<c>SQLITE_NOTADB</c>).</summary>
    internal static SqliteException KeineDatenbank(string grund)
        => new("Die Datei ist keine Datenbank: " + grund, Sqlitecode.Notadb);

    /// <summary>Die Datei hat sich während des Lesens geändert (<c>SQLITE_BUSY</c>).</summary>
    internal static SqliteException Geaendert()
        => new("Die Datei wurde während des Lesens von einem anderen Prozess geändert.", Sqlitecode.Busy);
}
