using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Text;

namespace AlnoTo.Layout;

public sealed partial class FlowDocument
{
    /// <summary>A plain paragraph with an optional style override.</summary>
    private sealed record ParagraphBlock(string Text, int Indent, bool KeepWithNext = false, TextStyle? Style = null)
        : Block
    {
        /// <summary>
        /// Declaring Style here replaces the property the record would otherwise generate from the
        /// parameter of the same name. The initializer copies the constructor argument into it.
        /// Without the initializer, Style would stay null whatever the caller passed, yet
        /// Deconstruct, equality and `with` copies would all still read this property. The init
        /// accessor keeps the style replaceable through a `with` expression.
        /// </summary>
        public TextStyle? Style { get; init; } = Style;
    }

    /// <summary>A paragraph given as one marked-up string in a base style.</summary>
    private sealed record MarkupParagraph(
        string Text,
        TextStyle Style,
        bool KeepLastLineTogether = false,
        bool? OpticalAlignment = null,
        string? ParagraphStyle = null) : Block;

    /// <summary>Inline rich text: styled runs over a base style.</summary>
    private sealed record StyledParagraph(
        IReadOnlyList<StyledRun> Runs,
        TextStyle Style,
        bool KeepLastLineTogether = false,
        IReadOnlyList<(int Ordinal, string Text)>? Footnotes = null,
        bool? OpticalAlignment = null,
        string? ParagraphStyle = null,
        string? Language = null) : Block;

    /// <summary>A first letter enlarged into a multi-line block with the following text wrapped beside it.</summary>
    private sealed record DropCapParagraph(string Text, DropCap DropCap, TextStyle Style, IReadOnlyList<double> BreakFractions)
        : Block;

    /// <summary>Fixed vertical space.</summary>
    private sealed record VerticalSpace(double Height) : Block;

    /// <summary>Start the next content on a page of the given parity.</summary>
    private sealed record PageBreak(PageParity Parity) : Block;

    /// <summary>A bitmap image in the flow.</summary>
    private sealed record ImageBlock(
        ReadOnlyMemory<byte> ImageBytes,
        double WidthMm,
        double MaxHeightMm,
        ImageFit Fit,
        string? Alt,
        string? AltKey,
        bool AltTextVisible = false)
        : Block;

    /// <summary>An image floating inside the text column, wrapped by the paragraphs beside it.</summary>
    private sealed record FloatingImageBlock(
        ReadOnlyMemory<byte> ImageBytes,
        double WidthMm,
        double MaxHeightMm,
        double MarginMm,
        double GapMm,
        ImageFit Fit,
        Action<TextWrapSettings> Configure,
        int Side,
        string? Alt,
        string? AltKey)
        : Block;

    /// <summary>A table frame in the flow.</summary>
    private sealed record TableBlock(TableFrame Frame) : Block;

    /// <summary>A decorative box around content.</summary>
    private sealed record BoxBlock(BoxFrame Frame) : Block;

    /// <summary>A free-position layout object.</summary>
    private sealed record FreeObjectBlock(LayoutObject Object) : Block;

    /// <summary>An extension frame in the flow.</summary>
    private sealed record ExtensionBlock(ErweiterungsRahmen Object) : Block;

    /// <summary>A separator between paragraphs.</summary>
    private sealed record SeparatorBlock : Block;
}
