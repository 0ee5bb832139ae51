using AlnoTo.Pdf.Colors;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Describes a color-bar patch in PDF page points.
/// </summary>
/// <param name="X">Left edge in PDF page points.</param>
/// <param name="Y">Bottom edge in PDF page points.</param>
/// <param name="Size">Edge length in PDF page points.</param>
/// <param name="Space">Color space of the patch; <see langword="null"/> for process patches.</param>
/// <param name="Components">Ink tints in the range zero through one in the space order.</param>
public readonly record struct MarkPatch(
    double X,
    double Y,
    double Size,
    PdfColorSpace? Space,
    IReadOnlyList<double> Components);
