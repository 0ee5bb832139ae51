using System;
using System.Collections.Generic;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// One run of a mixed-formatting rich text: a substring of uniform <see cref="Style"/>, optionally
/// carrying an <see cref="Inline"/> graphic (then <see cref="Text"/> is the placeholder string
/// <see cref="InlineObjectPlaceholder"/>).
/// </summary>
public sealed record StyledRun(string Text, TextStyle? Style = null)
{
    /// <summary>The placeholder stored in <see cref="StyledRun.Text"/> for an inline-object run.</summary>
    public const char InlineObjectPlaceholder = '￼';

    /// <summary>The run's text; never null.</summary>
    public string Text { get; init; } = Text ?? throw new ArgumentNullException(nameof(Text));

    /// <summary>The inline graphic this run stands for, or <c>null</c> for a plain text run.</summary>
    public IInlineBox? Inline { get; init; }

    /// <summary>Per-run hyphenation override: true/false when set on this run; null inherits the paragraph's.</summary>
    public bool? Hyphenate { get; init; }
    /// <summary>Per-run hyphenation-language override; null = inherit the paragraph's.</summary>
    public string? HyphenationLanguage { get; init; }
    /// <summary>The enclosing paragraph's style, or <c>null</c> when none is attached.</summary>
    public TextStyle? ParagraphStyle { get; init; }
    /// <summary>A theme color reference of this run's font (<c>w:themeColor</c>), or <c>null</c> when
    /// the color is not a theme color.</summary>
    public string? ColorSchemeRef { get; init; }
    /// <summary>
    /// The hyperlink URL (external target) this run belongs to, or <c>null</c> if not a link.
    /// </summary>
    public string? LinkUrl { get; init; }
    /// <summary>The hyperlink bookmark anchor target (a bookmark name in this document), or
    /// <c>null</c> for an external link (<see cref="LinkUrl"/>).</summary>
    public string? LinkTarget { get; init; }

    /// <summary>A named anchor declared at the start of this run, or <c>null</c>.</summary>
    public string? Anchor { get; init; }

    /// <summary>The run's language (BCP-47), or <c>null</c> for document locale/unknown.</summary>
    public string? Language { get; init; }
    /// <summary>The run's text-highlight color components, or <c>null</c> for no highlight.</summary>
    public IReadOnlyList<double>? HighlightColor { get; init; }
    /// <summary>Cross-reference name resolved at drawing time; null for everything else.</summary>
    public string? CrossReferenceName { get; init; }
    /// <summary>
    /// True when the run needs drawing beyond its glyphs: a link, link target, anchor, language or
    /// highlight. Empty strings and an empty highlight list count as absent, so a run with only
    /// those set is treated as plain.
    /// </summary>
    public bool HasDrawFeatures =>
        LinkUrl is { Length: > 0 } || LinkTarget is { Length: > 0 } || Anchor is { Length: > 0 } ||
        Language is { Length: > 0 } || HighlightColor is { Count: > 0 };

    /// <summary>Creates a run carrying an <see cref="Inline"/> graphic.</summary>
    public static StyledRun ForInline(IInlineBox box, TextStyle? style = null)
    {
        // A null box throws here, so a run built by this method never has a null Inline.
        ArgumentNullException.ThrowIfNull(box, nameof(box));
        // The placeholder is a single character, so an inline run takes up one character of text;
        // the graphic is attached through Inline after construction.
        return new StyledRun(InlineObjectPlaceholder.ToString(), style) { Inline = box };
    }
}

/// <summary>One piece of laid-out mixed-format text: the substring that fit, and where it sits.</summary>
/// <param name="Text">The sub-text that fits on the line.</param>
/// <param name="X">The x-offset for the piece's baseline origin.</param>
/// <param name="RunIndex">Index into the originating <see cref="StyledRun"/> list (-1 unknown).</param>
public readonly record struct PositionedRun(string Text, double X, double Baseline,
    TextStyle Style, IInlineBox? Inline = null,
    int RunIndex = -1);

/// <summary>
/// Outcome of one layout pass: the placed pieces, the leftover runs, the height used and the line
/// count.
/// </summary>
public sealed record RunLayoutResult(IReadOnlyList<PositionedRun> Pieces,
    IReadOnlyList<StyledRun> RemainingRuns, double ConsumedHeight, int LineCount);
