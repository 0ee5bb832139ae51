using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// One run within a paragraph – a slice of text with a single TextStyle, OR
/// an inline element (figure, table, tab, break, footnote-reference, …)
/// that displaces its own width and shifts subsequent runs.
/// </summary>
public sealed record KdocRun(
    String                 Text,
    TextStyle              Style,
    Boolean?               Hyphenate             = null,
    String?                HyphenationLanguage   = null)
{
    /// <summary>
    /// When non-null, this run is an inline object (figure placement,
    /// table-in-paragraph, anchored item, footnote-reference). <see cref="Text"/>
    /// is ignored in that case.
    /// Style on the run is the style at the position of the object in the
    /// paragraph.
    /// </summary>
    public KdocObject? InlineObject { get; init; }

    /// <summary>Width allocated for the inline object, including its insets. Only meaningful when <see cref="InlineObject"/> is non-null.</summary>
    public Double InlineWidth { get; init; }

    /// <summary>Paragraph-level style (alignment, indents, tabs, hanging). Required when this run is the first run of a paragraph; ignored otherwise.</summary>
    public TextStyle? ParagraphStyle { get; init; }

    /// <summary>Inline-object ascent above the baseline. Only meaningful when <see cref="InlineObject"/> is non-null.</summary>
    public Double    InlineAscent  { get; init; }
    /// <summary>Inline-object descent below the baseline. Only meaningful when <see cref="InlineObject"/> is non-null.</summary>
    public Double    InlineDescent { get; init; }

    /// <summary>External hyperlink URL, or null.</summary>
    public String?   LinkUrl    { get; init; }

    /// <summary>Internal-link target (cross-doc/page/element), or null.</summary>
    public String?   LinkTarget { get; init; }

    /// <summary>Anchor reference of the run, or null.</summary>
    public String?   Anchor     { get; init; }

    /// <summary>Language attribute of the run, or null.</summary>
    public String?   Language   { get; init; }

    /// <summary>Highlight color components, or null.</summary>
    public System.Collections.Generic.IReadOnlyList<Double>? HighlightColor { get; init; }

    /// <summary>Cross-reference destination identifier, or null.</summary>
    public String? CrossReferenceName { get; init; }

    /// <summary>
    /// Null when the run has no color scheme reference. It is not a constructor parameter, so it
    /// can only be set through an object initializer or a with-expression, and a with-expression
    /// copies it unless overridden. Like every member of this record, it takes part in generated
    /// value equality, so two runs that differ only here compare unequal.
    /// </summary>
    public String? ColorSchemeRef { get; init; }
}
