using AlnoTo.Fonts;
using AlnoTo.Grafik;
using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Describes how a run of text should be rendered: which font, size, colour and vertical metrics to use.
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
        /// <summary>
        /// Text rise above the baseline, in text units.
        /// </summary>
        public double Rise { get; init; } = 0;

        /// <summary>
        /// Text rendering mode used for text output.
        /// </summary>
        public TextRenderMode RenderMode { get; init; } = TextRenderMode.Fill;

        /// <summary>
        /// Additional spacing between words in text units.
        /// </summary>
        public double WordSpacing { get; init; } = 0;

        /// <summary>
        /// Additional spacing between character glyphs in text units.
        /// </summary>
        public double CharacterSpacing { get; init; } = 0;

        /// <summary>
        /// Horizontal scaling percentage of the text (normally 100).
        /// </summary>
        public double HorizontalScaling { get; init; } = 100;

        /// <summary>Do not wrap lines within this style; paragraphs stay on a single line.</summary>
        public bool NoWrap { get; init; } = false;

        /// <summary>Offset applied to the first line of each block (like HTML <c>text-indent</c>).</summary>
        public double TextIndent { get; init; } = 0;

        /// <summary>Block indent from the left margin for every line.</summary>
        public double LeftIndent { get; init; } = 0;

        /// <summary>Block indent from the right margin for every line.</summary>
        public double RightIndent { get; init; } = 0;

        /// <summary>Extra vertical space before the first line of each block.</summary>
        public double SpaceBefore { get; init; } = 0;

        /// <summary>Letter casing transform applied to text before measuring and drawing.</summary>
        public TextCase Casing { get; init; } = TextCase.None;

        /// <summary>
        /// For <see cref="TextCase.SmallCaps"/>, the glyph size as a fraction of
        /// <see cref="FontSize"/>.
        /// </summary>
        public double SmallCapsScale { get; init; } = 0.8;
        /// <summary>Whether explicit U+00AD soft hyphens should introduce wrap points and render as visible hyphens at a break.</summary>
        public bool RespectSoftHyphens { get; init; } = true;
        /// <summary>Whether words longer than the available line may be split.</summary>
        public bool BreakLongWords { get; init; }

        /// <summary>Whether wrapping should minimize whole-block line slack instead of only filling each line independently.</summary>
        public bool OptimalLineBreaking { get; init; }

        /// <summary>
        /// Optional color (0–1 components: gray, RGB, or CMYK) filled behind each line the
        /// style renders. <see langword="null"/> (the default) leaves the backdrop untouched.
        /// </summary>
        public IReadOnlyList<double>? ParagraphBackgroundColor { get; init; }

        /// <summary>
        /// Optional color (0–1 components: gray, RGB, or CMYK) for a horizontal rule drawn just above
        /// the first line a paragraph occupies. Set together with (or without) <see cref="RuleBelowColor"/>;
        /// <see langword="null"/> (the default) suppresses it.
        /// </summary>
        public IReadOnlyList<double>? RuleAboveColor { get; init; }

        /// <summary>Stroke thickness, in points, of the rule drawn above the first line.</summary>
        public double RuleAboveWidth { get; init; } = 0.5;

        /// <summary>
        /// Optional color (0–1 components: gray, RGB, or CMYK) for a horizontal rule drawn just below
        /// the last line a paragraph occupies. Set together with (or without) <see cref="RuleAboveColor"/>;
        /// <see langword="null"/> (the default) suppresses it.
        /// </summary>
        public IReadOnlyList<double>? RuleBelowColor { get; init; }

        /// <summary>Stroke thickness, in points, of the rule drawn below the last line.</summary>
        public double RuleBelowWidth { get; init; } = 0.5;

        /// <summary>
        /// <see langword="true"/> when the style draws a per-paragraph backdrop or rule — a
        /// <see cref="ParagraphBackgroundColor"/> fill, or a <see cref="RuleAboveColor"/> /
        /// <see cref="RuleBelowColor"/> rule.
        /// </summary>
        public bool HasParagraphDecoration =>
            ParagraphBackgroundColor != null || RuleAboveColor != null || RuleBelowColor != null;

        /// <summary>
        /// Tab stops applied to text under this style.
        /// </summary>
        public TabStopSettings? Tabs { get; init; }

        /// <summary>
        /// Font family name as written in the source.
        /// </summary>
        public string? SourceFontName { get; init; }
        /// <summary>Whether a baseline underline should be drawn after text.</summary>
        public bool Underline { get; init; }

        /// <summary>OpenType features that the shaper must enable/disable for this run.</summary>
        public IReadOnlyList<string>? OpenTypeFeatures { get; init; }

        /// <summary>Whether a strike-through should be drawn after text.</summary>
        public bool LineThrough { get; init; }

        /// <summary>True when text decorations were explicitly requested for this run.</summary>
        public bool HasTextDecoration => Underline || LineThrough;

        /// <summary>Optional shadow color.</summary>
        public IReadOnlyList<double>? TextShadowColor { get; init; }

        /// <summary>Shadow X offset in points.</summary>
        public double TextShadowOffsetX { get; init; }

        /// <summary>Shadow Y offset in points.</summary>
        public double TextShadowOffsetY { get; init; }

        /// <summary>True when a text shadow color is set.</summary>
        public bool HasTextShadow => TextShadowColor != null;

        /// <summary>Snap text baselines to this grid step when greater than zero.</summary>
        public double BaselineGridStep { get; init; }

        /// <summary>Baseline grid offset in points.</summary>
        public double BaselineGridOffset { get; init; }

        /// <summary>Allow optical modification to outer glyph bearings.</summary>
        public bool OpticalMarginAlignment { get; init; }
        /// <summary>True when draw methods must emit non-default PDF text state.</summary>
        public bool HasTextState => (double.IsFinite(Rise) && Rise != 0) || RenderMode != TextRenderMode.Fill ||
                                    (double.IsFinite(WordSpacing) && WordSpacing != 0) ||
                                    (double.IsFinite(CharacterSpacing) && CharacterSpacing != 0) ||
                                    (double.IsFinite(HorizontalScaling) && HorizontalScaling != 100);

    }
}
