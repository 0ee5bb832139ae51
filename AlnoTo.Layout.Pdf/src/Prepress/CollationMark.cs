/*
 * Records one signature's collation mark rectangle, with every measure in millimetres.
 */
namespace AlnoTo.Layout.Pdf.Prepress
{
    public sealed record CollationMark(int SignatureIndex, double XMm, double YMm, double WidthMm, double HeightMm);
}
