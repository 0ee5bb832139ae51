using System.Collections.Generic;
using AlnoTo.Layout.Office.DrawingMl;
namespace AlnoTo.Layout.Office.Pptx;

/// <summary>A single styled text run within a paragraph.
/// When <see cref="ColorSchemeRef"/> is non-null, its value (a usually-<c>"tx1"</c>,
/// <c>"tx2"</c>, …, <c>"hlink"</c>) is written as <c>&lt;a:schemeClr val="…"/&gt;</c> in
/// the run's run-properties instead of the literal <c>&lt;a:solidFill&gt;</c> form. A
/// viewer resolves the scheme reference against the embedded slide master's colour map,
/// which is what the metadata catalogue's declared role colours are. <see cref="ColorSchemeRef"/>
/// takes precedence over <see cref="ColorHex"/> when set.</summary>
public sealed record PptxRun(string Text, bool Bold, bool Italic, double FontSizePt, string ColorHex, string? ColorSchemeRef = null);

/// <summary>A paragraph of a text body: a sequence of runs plus paragraph properties
/// (alignment, bullet, indentation, line spacing, tab stops). Mirrors DOCX's
/// <see cref="Docx.DocxParagraph"/> at the paragraph level.</summary>
public sealed record PptxParagraph(
    IReadOnlyList<PptxRun> Runs,
    PptxAlign Align,
    PptxBulletKind Bullet = PptxBulletKind.None,
    string? BulletChar = null,
    int IndentLevel = 0,
    double MarginLeftPt = 0.0,
    double LineSpacingPercent = 100.0,
    IReadOnlyList<double>? TabStopsPt = null);

/// <summary>A table cell: a stack of paragraphs, the unit of a PPTX table row.
/// Mirrors the spirit of <see cref="Docx.DocxCell"/> but holds typed PPTX paragraphs.</summary>
public sealed record PptxTableCell(IReadOnlyList<PptxParagraph> Paragraphs);

/// <summary>A table slide object: column widths (EMU-converted downstream) and a grid of
/// cells. The producer-side mirror of <see cref="Docx.DocxTable"/>.</summary>
public sealed record PptxTable(IReadOnlyList<double> ColumnWidthsPt, IReadOnlyList<IReadOnlyList<PptxTableCell>> Rows);

/// <summary>An abstract geometry/style description for a generated slide shape.
///
/// <param name="Preset">An abstract geometry kind from the shared vocabulary. A PPTX rasteriser
/// would map this onto DrawingML <c>prstGeom</c>; this implementation draws geometry directly.</param>
/// <param name="FillHex">Fill colour as a bare 6-digit hex string (no <c>#</c>), or <c>null</c> for no fill.</param>
/// <param name="StrokeHex">Outline colour as a bare hex string, or <c>null</c> for no outline.</param>
/// <param name="StrokeWidthPt">Outline width in points. Ignored when <paramref name="StrokeHex"/> is null.</param>
/// <param name="GradientStartHex">Linear-gradient start colour as a bare hex string, or <c>null</c>.
/// Used only when both gradient endpoints are non-null; the gradient takes precedence over a flat
/// <paramref name="FillHex"/>.</param>
/// <param name="GradientEndHex">Linear-gradient end colour as a bare hex string (diagonal gradient,
/// angle = 45°), or <c>null</c>.</param>
/// <param name="HasShadow">Whether a drop shadow is rendered.</param>
/// <param name="DrawingMl">The <see cref="DrawingMlShapeProperties"/> the producer used to emit real
/// DrawingML for this shape. Held for traceability and reuse downstream; this rasteriser draws
/// geometry directly and does not parse it.</param></summary>
public sealed record PptxShapeGeometry(
    PptxPresetGeometry Preset,
    string? FillHex,
    string? StrokeHex,
    double StrokeWidthPt,
    string? GradientStartHex,
    string? GradientEndHex,
    bool HasShadow)
{
    /// <summary>
    /// Not a positional parameter, so the constructor leaves this at its type's default. It can
    /// only be set in an object initializer or a with expression. Deconstruction does not return
    /// it. Record equality and hashing still include it, so two shapes with identical geometry but
    /// different DrawingML properties compare unequal. A with expression copies it unchanged unless
    /// it is reassigned there.
    /// </summary>
    public DrawingMlShapeProperties DrawingMl { get; init; }
}
