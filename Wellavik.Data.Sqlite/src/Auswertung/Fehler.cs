namespace Wellavik.Data.Sqlite.Auswertung;

/// <summary>Die Ergebniscodes, mit denen die Auswertung ihre Fehler meldet.</summary>
internal static class Fehler
{
    /// <summary><c>SQLITE_CORRUPT</c>.</summary>
    internal const int Korrupt = Sqlitecode.Corrupt;

    /// <summary><c>SQLITE_TOOBIG</c>.</summary>
    internal const int TooBig = Sqlitecode.Toobig;
}
