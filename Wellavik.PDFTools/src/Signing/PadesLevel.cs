/*
 * Names the PAdES baseline levels B-B, B-T, B-LT and B-LTA.
 */
namespace Wellavik.PDFTools.Signing;

/// <summary>Die PAdES-Stufe.</summary>
public enum PadesLevel
{
    BB,
    BT,
    BLT,
    BLTA,
}
