/*
 * Maps each XZ stream check type to its header ID value.
 */
namespace Wellavik.PDFTools.Archives;

/// <summary>Prüfsummenart eines XZ-Stroms.</summary>
public enum XzPruefsummenart
{
    Keine = 0x00,
    Crc32 = 0x01,
    Crc64 = 0x04,
    Sha256 = 0x0A,
}
