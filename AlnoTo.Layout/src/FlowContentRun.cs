namespace AlnoTo.Layout;

/// <summary>
/// Represents a single formatted segment of text within a flow content block. Each run
/// carries its own character-level formatting (bold, italic, underline, color, font size).
/// </summary>
/// <param name="Text">The text content of this run.</param>
/// <param name="Bold">Whether the text is rendered in bold.</param>
/// <param name="Italic">Whether the text is rendered in italic.</param>
/// <param name="Underline">Whether the text is underlined.</param>
/// <param name="Color">RGB text color values, each in the range 0–1.</param>
/// <param name="FontSize">Font size in points.</param>
public sealed record FlowContentRun(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Underline = false,
    IReadOnlyList<double>? Color = null,
    double FontSize = 0)
{
    /// <summary>
    /// The footnote number this run is associated with, or <see langword="null"/>.
    /// </summary>
    public int? FootnoteNumber { get; init; }

    /// <summary>
    /// The URL this run should link to, or <see langword="null"/> if there is no hyperlink
    /// attached directly to this run.
    /// </summary>
    public string? RunLinkUrl { get; init; }

    /// <summary>
    /// The link target of this run, or <see langword="null"/> if there is none.
    /// </summary>
    public string? LinkTarget { get; init; }

    /// <summary>
    /// The anchor name registered at this run's position, or <see langword="null"/>.
    /// </summary>
    public string? Anchor { get; init; }

    /// <summary>
    /// The language tag for this run, e.g. <c>"de-DE"</c>, <c>"en-US"</c>,
    /// <c>"fr-FR"</c>. <see langword="null"/> if not set.
    /// </summary>
    public string? Language { get; init; }

    /// <summary>
    /// RGB highlight (text background) color, each component in 0–1, or
    /// <see langword="null"/> for no highlight.
    /// </summary>
    public IReadOnlyList<double>? HighlightColor { get; init; }

    /// <summary>
    /// Name of the cross reference that this run belongs to, or
    /// <see langword="null"/> for plain text.
    /// </summary>
    public string? CrossReferenceName { get; init; }

    /// <summary>
    /// Whether a strikethrough line is drawn through the text.
    /// </summary>
    public bool Strikethrough { get; init; }

    /// <summary>
    /// Vertical offset (rise) in points relative to the baseline.
    /// 0 is no shift.
    /// </summary>
    public double Rise { get; init; }

    /// <summary>
    /// The font name for this run, e.g. <c>"Times-Roman"</c>, <c>"Helvetica"</c>,
    /// <c>"Courier"</c>, or <see langword="null"/> if not set.
    /// </summary>
    public string? FontName { get; init; }
}
