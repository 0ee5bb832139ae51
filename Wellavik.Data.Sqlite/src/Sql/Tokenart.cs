namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Art eines Tokens im SQL-Text.</summary>
internal enum Tokenart : byte
{
    /// <summary>
    /// Wort is zero, so an unset token kind reads as Wort.
    /// </summary>
    Wort = 0,
    Bezeichner = 1,
    Zeichenkette = 2,
    Ganzzahl = 3,
    Realzahl = 4,
    Blob = 5,
    Variable = 6,
    Zeichen = 7,
    Fehler = 8,
}
