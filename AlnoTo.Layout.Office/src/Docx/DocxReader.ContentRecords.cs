/*
 * Declares private records, nested in the partial DocxReader, that bundle values: floating objects
 * with side, run and optional placement; paragraph runs with style and DrawingML paragraphs; tab
 * segments; and run and paragraph formatting.
 */
using System.Collections.Generic;

using AlnoTo.Layout;

namespace AlnoTo.Layout.Office.Docx;

public static partial class DocxReader
{
    /// <summary>
    /// Placement defaults to null, so callers may leave it out.
    /// </summary>
    private sealed record FloatingObject(
        LayoutObject Object,
        FloatSide Side,
        StyledRun Run,
        AnchoredPlacement? Placement = null
    );

    private sealed record ParagraphContent(
        IReadOnlyList<StyledRun> Runs,
        TextStyle Style,
        IReadOnlyList<AlnoTo.Layout.Office.DrawingMl.DrawingMlTextParagraph> DrawingMlParagraphs
    );

    private sealed record TabSegment(
        string Text,
        double Position,
        string Align,
        double? Width
    );

    /// <summary>
    /// As a record struct it gets value equality, but Values is compared by list reference, not by
    /// its elements.
    /// </summary>
    private readonly record struct RunFormatting(
        bool Bold,
        bool Italic,
        bool Underline,
        bool Strike,
        bool Superscript,
        bool Subscript,
        int Level,
        IReadOnlyList<double> Values,
        double Size,
        string Color
    );

    private readonly record struct ParagraphFormatting(
        TextAlignment Alignment,
        double LeftIndent,
        double RightIndent,
        double FirstLineIndent,
        double SpacingAfter,
        bool KeepTogether
    );
}
