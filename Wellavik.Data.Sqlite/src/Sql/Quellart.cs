namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Woher die Zeilen einer Quelle kommen.</summary>
internal enum Quellart : byte
{
    /// <summary>
    /// Tabelle is zero, so an unset source kind reads as Tabelle.
    /// </summary>
    Tabelle = 0,
    Sicht = 1,
    Pragma = 2,
}
