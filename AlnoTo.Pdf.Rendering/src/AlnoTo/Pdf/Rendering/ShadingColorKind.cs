/*
 * Declares three shading color models, ordered by component count: one, three, then four.
 */
namespace AlnoTo.Pdf.Rendering;

public enum ShadingColorKind
{
    Gray = 0,
    Rgb = 1,
    Cmyk = 2,
}
