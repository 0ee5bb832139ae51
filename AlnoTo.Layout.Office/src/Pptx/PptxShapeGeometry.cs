using AlnoTo.Layout.Office.DrawingMl;

namespace AlnoTo.Layout.Office.Pptx;
/// <summary>
/// The decoded presentation-level fill, stroke and geometry of one
/// slide shape.
/// </summary>
/// <remarks>
/// <para>
/// A null colour means "not drawn this way": a null
/// <see cref="FillHex"/> leaves the shape unfilled (gradient fills are
/// carried by the <see cref="GradientStartHex"/> / <see cref="GradientEndHex"/>
/// pair instead), a null <see cref="StrokeHex"/> draws no outline.
/// </para>
/// </remarks>
/// <param name="Preset">The preset geometry of the shape.</param>
/// <param name="FillHex">The solid fill colour, or null for none.</param>
/// <param name="StrokeHex">The outline colour, or null for none.</param>
/// <param name="StrokeWidthPt">The outline width in points.</param>
/// <param name="GradientStartHex">The gradient's first colour, or null.</param>
/// <param name="GradientEndHex">The gradient's last colour, or null.</param>
/// <param name="HasShadow">Whether the shape carries an outer shadow.</param>
public sealed record PptxShapeGeometry(
    PptxPresetGeometry Preset,
    string? FillHex,
    string? StrokeHex,
    double StrokeWidthPt,
    string? GradientStartHex,
    string? GradientEndHex,
    bool HasShadow)
{
    /// <summary>Gets the richer DrawingML vocabulary mirror for high-fidelity consumers.</summary>
    public DrawingMlShapeProperties? DrawingMl { get; init; }
}
