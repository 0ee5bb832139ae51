using AlnoTo.Html;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Html;

/// <summary>
/// The subset of CSS the renderer understands, fully resolved for one element.
/// </summary>
internal sealed record HtmlComputedStyle
{
    /// <summary>
    /// Used only when a style is created without Root; Root always replaces it with the body size.
    /// </summary>
    public double FontSize { get; init; } = 11;
    /// <summary>
    /// Stays 0 unless set by the caller, alongside LineHeightFactor. A root style leaves both at 0.
    /// </summary>
    public double LineHeight { get; init; }
    public double LineHeightFactor { get; init; }

    /// <summary>Channels in 0..1 — the primitive colour space the backends accept.</summary>
    public IReadOnlyList<double> Color { get; init; }

    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Monospace { get; init; }

    /// <summary>
    /// The author's <c>font-family</c> value, verbatim — e.g. <c>Arial, Helvetica,
    /// sans-serif</c> or <c>Verdana</c>. Null when the author did not set one.
    /// </summary>
    public string? FontFamily { get; init; }

    public HtmlTextTransform TextTransform { get; init; }
    public bool Underline { get; init; }
    public bool LineThrough { get; init; }
    public double LetterSpacing { get; init; }
    public double WordSpacing { get; init; }

    /// Straight alpha in 0..1, stored per node; nested opacity multiplies.
    public double Opacity { get; init; } = 1;

    public HtmlTextAlign Align { get; init; }
    public bool Hidden { get; init; }
    public bool PreserveWhitespace { get; init; }
    public bool NoWrap { get; init; }

    /// Applied to the first line of a block only (CSS default).
    public double TextIndent { get; init; }

    /// Baseline shift of this span's text: positive raises, negative lowers.
    public double Rise { get; init; }

    /// The vertical alignment keyword applied to a table cell's content.
    public string? CellVerticalAlign { get; init; }

    /// How a table cell positions its content vertically — <c>top</c> (the default)
    /// puts it at the cell's content box, <c>middle</c> centres it, <c>bottom</c>
    /// anchors it at the bottom edge.
    public string? VerticalAlignMode { get; init; }

    /// <c>border-spacing</c> in points — symmetric horizontal/vertical gap between
    /// adjacent cells of a <c>border-collapse: separate</c> table.
    public double BorderSpacing { get; init; }

    /// Whether a <c>table</c> collapses adjacent cell borders into a shared line.
    public bool BorderCollapse { get; init; }

    /// The computed <c>writing-mode</c>: <c>horizontal-tb</c> (the default), or
    /// <c>vertical-rl</c>/<c>vertical-lr</c>, carried here verbatim.
    public string? WritingMode { get; init; }

    /// The computed multi-column count (<c>columns: N</c>) — 0 (single-column
    /// default) when absent.
    public int ColumnCount { get; init; }

    /// The computed multi-column gutter (<c>column-gap</c> / <c>gap</c>) — 16 when
    /// absent.
    public double ColumnGap { get; init; } = 16;

    /// The computed <c>caption-side</c>: <c>top</c> (the default), <c>bottom</c>,
    /// <c>left</c>, or <c>right</c>.
    public string? CaptionSide { get; init; }

    /// The computed <c>mix-blend-mode</c> — how this element's composited bitmap
    /// blends against whatever is already painted beneath it. Null/"normal" paints
    /// via the default source-over path.
    public string? BlendMode { get; init; }

    /// <c>text-shadow</c> colour (0..1 channels) when the author set one.
    public IReadOnlyList<double> TextShadowColor { get; init; }

    /// <c>text-shadow</c> horizontal offset in PDF points.
    public double TextShadowOffsetX { get; init; }

    /// <c>text-shadow</c> vertical offset in PDF points (positive is down).
    public double TextShadowOffsetY { get; init; }

    /// The computed <c>list-style-type</c> — none | disc | circle | square | decimal |
    /// lower-alpha | upper-alpha | lower-roman | upper-roman | lower-greek.
    public string? ListStyleType { get; init; }

    /// True when this element's <c>font-size</c> was set on the element itself
    /// rather than inherited from a parent.
    public bool FontSizeIsExplicit { get; init; }

    /// <summary>
    /// Defaults to None rather than null, so a fresh style always has a box model to read.
    /// </summary>
    public HtmlBoxModel Box { get; init; } = HtmlBoxModel.None;
    public HtmlDisplay Display { get; init; }

    /// True for <c>display: inline-block</c>/<c>inline-flex</c> — a fragment that
    /// flows as an inline word but paints as a real box.
    public bool InlineBlock { get; init; }

    // ── flex / grid container + item properties ────────────────────────────
    public FlexDirection FlexDirection { get; init; }
    public FlexJustify FlexJustify { get; init; }
    /// <summary>
    /// Stretch matches the CSS initial value for align-items. The enum's own default would not, so
    /// it is set explicitly.
    /// </summary>
    public FlexAlign FlexAlign { get; init; } = FlexAlign.Stretch;
    public double Gap { get; init; }
    public bool FlexWrap { get; init; }
    public double FlexGrow { get; init; }
    /// <summary>
    /// A default of 1 lets items shrink to fit, matching CSS. With 0, overflowing items would keep
    /// their basis.
    /// </summary>
    public double FlexShrink { get; init; } = 1;
    /// <summary>
    /// Null means no basis was given, which is distinct from an explicit 0.
    /// </summary>
    public double? FlexBasis { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two styles with equal track contents
    /// but different list instances are unequal.
    /// </summary>
    public IReadOnlyList<GridTrack> GridColumns { get; init; }
    public IReadOnlyList<GridTrack> GridRows { get; init; }
    /// <summary>
    /// Items span one column unless told otherwise. A value of 0 would not occupy any column.
    /// </summary>
    public int GridColumnSpan { get; init; } = 1;
    public int FlexOrder { get; init; }
    /// <summary>
    /// Null means the item did not set align-self, as opposed to choosing a specific value.
    /// </summary>
    public FlexAlign? AlignSelf { get; init; }

    /// The CSS <c>content</c> value, raw.
    public string? Content { get; init; }

    /// <c>counter-reset</c> entries (insertion order preserved).
    public IReadOnlyList<(string Name, int Value)> CounterReset { get; init; }
        = System.Array.Empty<(string, int)>();

    /// <c>counter-increment</c> entries (insertion order preserved).
    public IReadOnlyList<(string Name, int Value)> CounterIncrement { get; init; }
        = System.Array.Empty<(string, int)>();

    /// <c>grid-auto-fill-min-pt</c>: the column minimum as a named extension
    /// property; 0 means not set.
    public double GridAutoFillMinPt { get; init; }

    /// <c>grid-auto-fit: 1</c> collapses trailing empty auto-fill columns.
    public bool GridAutoFit { get; init; }

    // ── float / clear / position / z-index ─────────────────────────────────
    public FloatSide Float { get; init; }
    public bool Clear { get; init; }
    public HtmlPosition Position { get; init; }
    /// <summary>
    /// The offsets are nullable so that an unset side stays distinct from an explicit 0.
    /// </summary>
    public double? PositionTop { get; init; }
    public double? PositionLeft { get; init; }
    public double? PositionRight { get; init; }
    public double? PositionBottom { get; init; }
    public int ZIndex { get; init; }

    // ── page breaks ────────────────────────────────────────────────────────
    public bool PageBreakBefore { get; init; }
    public bool PageBreakAfter { get; init; }
    public bool BreakInsideAvoid { get; init; }

    // ── images ─────────────────────────────────────────────────────────────
    public ImageFit ObjectFit { get; init; } = ImageFit.Stretch;

    /// CSS <c>filter</c> functions applied to images.
    public IReadOnlyList<ImageFilterOp> Filter { get; init; }

    /// <summary>
    /// Author <c>--*</c> custom properties, resolved.
    /// </summary>
    public IReadOnlyDictionary<string, string> CustomProperties { get; init; }

    /// <summary>
    /// Only FontSize is set here. Every other member keeps its initializer (Opacity 1, ColumnGap
    /// 16, FlexShrink 1, FlexAlign Stretch, GridColumnSpan 1, ObjectFit Fill, Box None, empty
    /// counter lists) or the type default, so Color, GridColumns, GridRows, Filter and
    /// CustomProperties are left null.
    /// </summary>
    public static HtmlComputedStyle Root(double bodySize) => new() { FontSize = bodySize };
}
