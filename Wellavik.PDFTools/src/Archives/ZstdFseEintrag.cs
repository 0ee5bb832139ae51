/*
 * One cell of a Zstandard FSE decoding table, indexed by state.
 */
namespace Wellavik.PDFTools.Archives;

/// <summary>Ein Eintrag einer Zstandard-FSE-Dekodiertabelle.</summary>
internal struct ZstdFseEintrag
{
    internal ushort NeuerZustand;
    internal byte Bits;
    internal byte Symbol;
}
