namespace AlnoTo.Layout;

/// <summary>
/// A maximal run of text sharing one <see cref="TextStyle"/> — the cross-layer unit that the
/// layout engine (§4.2.2), span model, and clipboard all operate on.
/// </summary>
public sealed record StyledRun(string Text, TextStyle? Style = null)
{
    /// <summary>U+FFFC — the placeholder Text of a non-text <see cref="Inline"/> run (SPEC §4.9 Layer L).</summary>
    public const char InlineObjectPlaceholder = '￼';

    /// <summary>The run text. A run carries exactly one style; differing styles MUST be split into separate runs.</summary>
    public string Text
    {
        get;
        init;
    } = Text ?? throw new ArgumentNullException(nameof(Text));

    /// <summary>
    /// A measured, positioned non-text box (<see langword="null"/> for ordinary text runs). Non-null marks the
    /// SPEC §4.9 inline-object run: the box participates as one unbreakable word.
    /// </summary>
    public IInlineBox? Inline
    {
        get;
        // Only a non-null box marks an inline object. A text run whose text happens to be U+FFFC
        // is still ordinary text.
        init;
    }

    /// <summary>Hyphenation decision this run was built under (<see langword="null"/> when unset); partial undo must not re-break differently.</summary>
    public bool? Hyphenate
    {
        get;
        init;
    }

    /// <summary>The hyphenator-registry key (e.g. <c>de-1996</c>) used to break this run, or <see langword="null"/>. Part of the SPEC §4.7 break-decision input set the undo snapshot captures so hyphenation is never re-derived.</summary>
    public string? HyphenationLanguage
    {
        get;
        init;
    }

    /// <summary>Layer D paragraph properties owned by this run (null when on a non-start run or unset).</summary>
    public TextStyle? ParagraphStyle
    {
        get;
        init;
    }

    /// <summary>Design-color scheme role (SPEC §2.2.1): <c>null</c> = no design override; non-null = the active design scheme's role key ("heading"|"subheading"|"normal"|"highlight").</summary>
    public string? ColorSchemeRef
    {
        get;
        init;
    }

    /// <summary>The run’s hyperlink target (SPEC §4.9), or <see langword="null"/> for ordinary text.</summary>
    public string? LinkUrl
    {
        get;
        // An empty string counts as no link in HasDrawFeatures. The same holds for the target,
        // anchor and language.
        init;
    }

    /// <summary>The target-window scope of <see cref="LinkUrl"/> (SPEC §4.9 <c>\target</c>; the HTML <c>target</c> attribute) — <see langword="null"/> opens in the current window.</summary>
    public string? LinkTarget
    {
        get;
        init;
    }

    /// <summary>The run’s named anchor (SPEC §4.9 inline-anchor, <c>\a{name}</c>), or <see langword="null"/> for ordinary text; the HTML <c>&lt;a name="…"&gt;</c> case.</summary>
    public string? Anchor
    {
        get;
        init;
    }

    /// <summary>The run’s language tag (SPEC §4.9 inline-language), or <see langword="null"/>.</summary>
    public string? Language
    {
        get;
        init;
    }

    /// <summary>The run’s highlight fill (SPEC §4.9 inline-highlight <c>\highlightRGB</c>; the HTML <c>&lt;mark&gt;</c> case), or <see langword="null"/> for no highlight.</summary>
    public IReadOnlyList<double>? HighlightColor
    {
        // Record equality compares this list by reference, so equal colors held in different lists
        // make the runs unequal. An empty list counts as no highlight.
        get;
        init;
    }

    /// <summary>The run’s cross-reference target name (SPEC §4.9 <c>\c{name}</c>), or <see langword="null"/>.</summary>
    public string? CrossReferenceName
    {
        // HasDrawFeatures does not count this, so a run with only a cross-reference reads as
        // plain.
        get;
        init;
    }

    /// <summary>Whether the run carries a link, link target, anchor, language or highlight (SPEC §4.9) — lets feature passes skip plain runs cheaply.</summary>
    public bool HasDrawFeatures =>
        this.LinkUrl?.Length > 0 || this.LinkTarget?.Length > 0 || this.Anchor?.Length > 0 || this.Language?.Length > 0 || this.HighlightColor?.Count > 0;

    /// <summary>Creates an inline-box placeholder run wrapping <paramref name="box"/>. <paramref name="style"/> is the box’s style <i>surrogate</i> — it is NOT the discriminator; <see cref="Inline"/> non-null is.</summary>
    public static StyledRun ForInline(IInlineBox box, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(box);
        // The text is a single U+FFFC, so the box takes one character position.
        return new StyledRun(InlineObjectPlaceholder.ToString(), style) { Inline = box };
    }

    /// <summary>Deconstructs into <c>(Text, Style)</c>; the inline-box <see cref="Inline"/> is not part of the pair.</summary>
    public void Deconstruct(out string Text, out TextStyle? Style)
    {
        // Deconstruction yields only text and style. The inline box, link, anchor, language,
        // highlight and hyphenation fields are not part of the pair.
        Text = this.Text;
        Style = this.Style;
    }
}
