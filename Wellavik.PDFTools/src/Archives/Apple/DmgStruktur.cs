/*
 * Enums naming UDIF block encodings and Apple file system kinds.
 */
namespace Wellavik.PDFTools.Archives.Apple;

internal enum UdifBlockArt
{
    Null,
    Roh,
    Frei,
    Adc,
    Zlib,
    Bzip2,
    Lzfse,
    Lzma,
}

internal enum AppleDateisystemArt
{
    HfsPlus,
    Apfs,
}
