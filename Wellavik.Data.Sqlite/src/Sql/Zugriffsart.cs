namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Wie auf die Zeilen einer Tabelle zugegriffen wird.</summary>
internal enum Zugriffsart : byte
{
    /// <summary>
    /// Vollscan is zero, so an unset access kind means a full scan.
    /// </summary>
    Vollscan = 0,
    RowidGleich = 1,
    RowidListe = 2,
    RowidBereich = 3,
    Index = 4,
}
