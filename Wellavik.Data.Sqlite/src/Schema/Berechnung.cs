namespace Wellavik.Data.Sqlite.Schema;

/// <summary>Ob und wie eine Spalte berechnet wird.</summary>
internal enum Berechnung : byte
{
    /// <summary>
    /// Keine is zero, so an unset value means the column is not computed.
    /// </summary>
    Keine = 0,
    Virtuell = 1,
    Gespeichert = 2,
}
