using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Describes the styling of a text block — which font to use, at which size, what colour,
/// and how lines are aligned and spaced. Immutable; derive variants with the standard C# 9
/// <c>with</c> expression:
/// <code>
///     var body    = new TextStyle(StandardFont.TimesRoman, FontSize: 12);
///     var heading = body with { FontSize = 18 };
/// </code>
/// Passed into <see cref="ParagraphContainer"/> to configure how the paragraph's text is set.
/// </summary>
public sealed record TextStyle(
    StandardFont Font = StandardFont.Helvetica,
    double FontSize = 12,
    IReadOnlyList<double>? Color = null,
    TextAlignment Alignment = TextAlignment.Left,
    double LineHeight = 0,
    double ParagraphSpacing = 0,
    PhysicalFont? EmbeddedFont = null,
    string? FontName = null)
{
    /// <summary>Baseline shift. Positive raises the text, negative lowers it — used for
    /// sub- and superscript.</summary>
    public double Rise { get; init; }

    /// <summary>How glyphs are painted (fill, stroke, ...).</summary>
    public TextRenderMode RenderMode { get; init; }

    /// <summary>Extra space added after each ASCII space glyph.</summary>
    public double WordSpacing { get; init; }

    /// <summary>Extra horizontal advance added after every glyph rendered.</summary>
    public double CharacterSpacing { get; init; }

    /// <summary>Horizontal stretch/squeeze as a percentage; 100 = normal width, 150 = 1.5x wider.</summary>
    public double HorizontalScaling { get; init; } = 100;

    /// <summary>If true, the paragraph is laid out as a single line — lines are never
    /// broken at word boundaries, even when wider than the column.</summary>
    public bool NoWrap { get; init; }

    /// <summary>Horizontal indentation of each paragraph's first line, in points.</summary>
    public double TextIndent { get; init; }

    /// <summary>Left indentation of the paragraph's lines, in points.</summary>
    public double LeftIndent { get; init; }

    /// <summary>Right margin — shrinks the usable column width on the right side for every
    /// line, in points.</summary>
    public double RightIndent { get; init; }

    /// <summary>Extra vertical space inserted before each paragraph's first line, in points.</summary>
    public double SpaceBefore { get; init; }

    /// <summary>Letter-case transformation applied to glyphs on layout.</summary>
    public TextCase Casing { get; init; }

    /// <summary>Font-size ratio applied to characters mapped for <see cref="TextCase.SmallCaps"/>.</summary>
    public double SmallCapsScale { get; init; } = 0.8;

    /// <summary>If true (default), a discretionary U+00AD soft hyphen in a text fragment allows
    /// a line break there even inside a long word, drawing a visible hyphen only when the
    /// break is taken. If false, soft hyphens are invisible to the line breaker entirely.</summary>
    public bool RespectSoftHyphens { get; init; } = true;

    /// <summary>If true, a word wider than the column is allowed to break mid-word so text
    /// never overflows. If false, such a word overflows the column's right edge rather than
    /// being split. Default: false.</summary>
    public bool BreakLongWords { get; init; }

    /// <summary>If true, the whole paragraph is laid out as a single cost-minimising pass
    /// (Knuth-Plass) so lines share similar raggedness. Default: false (greedy line-by-line).</summary>
    public bool OptimalLineBreaking { get; init; }

    /// <summary>Background fill color painted behind the area the paragraph's lines occupy,
    /// or null (default) for none.</summary>
    public IReadOnlyList<double>? ParagraphBackgroundColor { get; init; }

    /// <summary>Color of a horizontal rule drawn above the paragraph's first line, or null
    /// (default) for no rule.</summary>
    public IReadOnlyList<double>? RuleAboveColor { get; init; }

    /// <summary>Stroke width (in points) of the rule drawn above the paragraph's first line.
    /// Default 0.5. Ignored unless <see cref="RuleAboveColor"/> is non-null.</summary>
    public double RuleAboveWidth { get; init; } = 0.5;

    /// <summary>Color of a horizontal rule drawn below the paragraph's last line, or null
    /// (default) for no rule.</summary>
    public IReadOnlyList<double>? RuleBelowColor { get; init; }

    /// <summary>Stroke width (in points) of the rule drawn below the paragraph's last line.
    /// Default 0.5. Ignored unless <see cref="RuleBelowColor"/> is non-null.</summary>
    public double RuleBelowWidth { get; init; } = 0.5;

    /// <summary>True iff this style has any paragraph-level decoration (a background fill,
    /// or a rule above or below) set.</summary>
    public bool HasParagraphDecoration => ParagraphBackgroundColor is not null || RuleAboveColor is not null || RuleBelowColor is not null;

    /// <summary>The paragraph's tab-stop positions, configuration for tab characters found in
    /// a paragraph's text, or null (default) for none.</summary>
    public TabStopSettings? Tabs { get; init; } = null;

    /// <summary>The original name of the font this style was created from, or null for a
    /// style that wasn't created from a parsed font.</summary>
    public string? SourceFontName { get; init; }

    /// <summary>Underline decoration under each line. False for the common, undecorated case.</summary>
    public bool Underline { get; init; }

    /// <summary>OpenType feature tags to request for this style — e.g. <c>["smcp"]</c> for
    /// true small caps, <c>["liga"]</c> for typographic ligatures, <c>["kern"]</c> for pair
    /// kerning. null (default) means no feature changes are requested.</summary>
    public IReadOnlyList<string>? OpenTypeFeatures { get; init; }

    /// <summary>Strikethrough decoration through each line, mirroring <see cref="Underline"/>.
    /// False for the common, undecorated case.</summary>
    public bool LineThrough { get; init; }

    /// <summary>True iff this style has any text-level decoration — <see cref="Underline"/> or
    /// <see cref="LineThrough"/>. Cheap, mirroring <see cref="HasParagraphDecoration"/>.</summary>
    public bool HasTextDecoration => Underline || LineThrough;

    /// <summary>Fill color of a drop shadow painted behind every glyph this style lays
    /// out, or null (default) for none.</summary>
    public IReadOnlyList<double>? TextShadowColor { get; init; }

    /// <summary>Horizontal offset (dx) of the <see cref="TextShadowColor"/> drop shadow,
    /// in points. Ignored unless <see cref="TextShadowColor"/> is non-null.</summary>
    public double TextShadowOffsetX { get; init; }

    /// <summary>Vertical offset (dy) of the <see cref="TextShadowColor"/> drop shadow, in
    /// points. Ignored unless <see cref="TextShadowColor"/> is non-null.</summary>
    public double TextShadowOffsetY { get; init; }

    /// <summary>True iff this style has a text shadow (<see cref="TextShadowColor"/>) set.
    /// Cheap, mirroring <see cref="HasTextDecoration"/>.</summary>
    public bool HasTextShadow => TextShadowColor is not null;

    /// <summary>Step of the baseline grid that line baselines are snapped to.
    /// 0 (default) = disabled.</summary>
    public double BaselineGridStep { get; init; }

    /// <summary>Offset added to <see cref="BaselineGridStep"/>'s baseline grid. Ignored unless
    /// <see cref="BaselineGridStep"/> is non-zero.</summary>
    public double BaselineGridOffset { get; init; }

    /// <summary>When true, optical margin alignment is applied to the paragraph's lines.</summary>
    public bool OpticalMarginAlignment { get; init; }

    /// <summary>True iff any of the PDF text-state parameters (a finite non-zero
    /// <see cref="Rise"/>, a non-default <see cref="RenderMode"/>, a finite non-zero
    /// <see cref="WordSpacing"/> or <see cref="CharacterSpacing"/>, or a finite
    /// <see cref="HorizontalScaling"/> other than 100) is set.</summary>
    public bool HasTextState => (double.IsFinite(Rise) && Rise != 0) || RenderMode != TextRenderMode.Fill
        || (double.IsFinite(WordSpacing) && WordSpacing != 0) || (double.IsFinite(CharacterSpacing) && CharacterSpacing != 0)
        || (double.IsFinite(HorizontalScaling) && HorizontalScaling != 100);
}
