namespace Wellavik.Data.Sqlite.Datei;

/// <summary>Die Art eines Eintrags in einer Ptrmap-Seite.</summary>
internal enum Ptrmapart : byte
{
    /// <summary>
    /// No member is zero, so an unset Ptrmapart matches none of them.
    /// </summary>
    Wurzel = 1,
    Frei = 2,
    Overflow1 = 3,
    Overflow2 = 4,
    BBaum = 5,
}
