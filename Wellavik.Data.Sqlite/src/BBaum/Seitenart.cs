namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>Der Typ einer Seite des B-Baums, wie er im ersten Byte des Seitenkopfs steht.</summary>
internal enum Seitenart : byte
{
    /// <summary>
    /// A first byte other than these four is not a B-tree page type.
    /// </summary>
    IndexInnen = 0x02,
    TabelleInnen = 0x05,
    IndexBlatt = 0x0A,
    TabelleBlatt = 0x0D,
}
