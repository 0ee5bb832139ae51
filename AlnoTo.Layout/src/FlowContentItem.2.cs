using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// Init-only properties keep each block immutable; a with-expression makes a changed copy and
/// carries over every setting it does not name.
/// </summary>
public abstract record FlowContentItem
{
    public string? LinkUrl { get; init; }

    public FlowBreakControl Breaks { get; init; }

    public LineSpacing LineSpacing { get; init; }

    public TextAlignment? Alignment { get; init; }

    // Named paragraph style (e.g. "Title", "Subtitle", "Quote", "List Paragraph").
    public string? ParagraphStyleName { get; init; }

    // Paragraph properties
    public double SpaceBefore { get; init; }
    public double SpaceAfter { get; init; }
    public double LeftIndent { get; init; }
    public double RightIndent { get; init; }
    public double FirstLineIndent { get; init; }

    // Name of the frame this paragraph belongs to.
    public string? FrameName { get; init; }

    public string? CrossReferenceTargetName { get; init; }
}
