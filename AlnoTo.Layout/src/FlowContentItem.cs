using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>A flow content item: a paragraph or a heading, with the paragraph formatting both share.</summary>
public abstract record FlowContentItem
{
    /// <summary>An optional hyperlink address for the item as a whole.</summary>
    public string? LinkUrl { get; init; }

    /// <summary>An optional break control applied to the item's paragraph.</summary>
    public FlowBreakControl? Breaks { get; init; }

    /// <summary>An optional line-spacing control applied to the item's paragraph.</summary>
    public LineSpacing? LineSpacing { get; init; }

    /// <summary>An optional horizontal alignment applied to the item's paragraph.</summary>
    public TextAlignment? Alignment { get; init; }

    /// <summary>An optional named paragraph style for the item's paragraph.</summary>
    public string? ParagraphStyleName { get; init; }

    /// <summary>Space above the item's paragraph; zero is none.</summary>
    public double SpaceBefore { get; init; }

    /// <summary>Space below the item's paragraph; zero is none.</summary>
    public double SpaceAfter { get; init; }

    /// <summary>Indentation of the item's paragraph from the left margin; zero is none.</summary>
    public double LeftIndent { get; init; }

    /// <summary>Indentation of the item's paragraph from the right margin; zero is none.</summary>
    public double RightIndent { get; init; }

    /// <summary>Indentation of the item's first line relative to its other lines; zero is none.</summary>
    public double FirstLineIndent { get; init; }

    /// <summary>An optional frame that the item's paragraph anchors inside.</summary>
    public string? FrameName { get; init; }

    /// <summary>An optional cross-reference target name.</summary>
    public string? CrossReferenceTargetName { get; init; }
}

/// <summary>A heading in the flow, with its text and level.</summary>
public sealed record FlowHeadingItem(string Text, int Level) : FlowContentItem
{
    /// <summary>Optional runs making up the heading's text; null when none are given.</summary>
    public IReadOnlyList<FlowContentRun>? Runs { get; init; }
}

/// <summary>A body paragraph in the flow, made of runs, with optional footnotes placed at offsets within its text.</summary>
public sealed record FlowParagraphItem(IReadOnlyList<FlowContentRun> Runs) : FlowContentItem
{
    /// <summary>Footnotes referenced by this paragraph, each with its offset and text.</summary>
    public IReadOnlyList<(int Offset, string Text)>? Footnotes { get; init; }
}
