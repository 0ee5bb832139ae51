namespace AlnoTo.Layout;

/// <summary>
/// Where an anchored (floating) object stands once laid out.
/// Horizontally, the position is measured against the page, the content
/// margin, the left or right margin, the inside or outside margin, or the
/// text column. Vertically, it is measured against the page, the content
/// margin, the top or bottom margin, the inside or outside margin, or the
/// paragraph the anchor belongs to. Inside and outside swap on even pages.
/// </summary>
/// <param name="HorizontalReference">What the horizontal position is measured against.</param>
/// <param name="HorizontalAlign">Alignment within the horizontal reference.</param>
/// <param name="HorizontalOffset">Offset added to the reference's left edge when no alignment applies.</param>
/// <param name="HorizontalPercent">Optional relative position across the reference.</param>
/// <param name="VerticalReference">What the vertical position is measured against.</param>
/// <param name="VerticalAlign">Alignment within the vertical reference.</param>
/// <param name="VerticalOffset">Offset measured downward from the reference's top edge when no alignment applies.</param>
/// <param name="VerticalPercent">Optional relative position across the reference.</param>
/// <param name="Width">The anchor's width.</param>
/// <param name="Height">The anchor's height.</param>
/// <param name="BehindText">Whether the anchor sits behind the text.</param>
/// <param name="StackOrder">The anchor's z-order.</param>
/// <param name="LargestSide">Text wraps on the side of the placed anchor that has more room
/// within its column. Resolved during placement.</param>
public sealed record AnchoredPlacement(
    AnchorHorizontalReference HorizontalReference,
    AnchorAlignment HorizontalAlign,
    double HorizontalOffset,
    double? HorizontalPercent,
    AnchorVerticalReference VerticalReference,
    AnchorAlignment VerticalAlign,
    double VerticalOffset,
    double? VerticalPercent,
    double Width,
    double Height,
    bool BehindText,
    long StackOrder,
    bool LargestSide = false)
{
    /// <summary>
    /// Where the anchor's bounding box stands on the page, with the text
    /// column's metrics supplying the ColumnLeft, ColumnWidth and AnchorTop
    /// references.
    /// </summary>
    public (double X, double Y) Place(AnchorContext c, LayoutObject obj)
    {
        double w = Width, h = Height;
        bool odd = c.PageNumber % 2 == 1;
        double x = PlaceX(c, w, odd);
        double top = PlaceTop(c, h, odd);
        if (LargestSide)
        {
            // side="largest" resolves to whichever side of the placed anchor
            // has more room.
            double left = x - c.ColumnLeft;
            // Room on each side is measured against the column, not the page; it goes negative
            // when the box overhangs the column. Example: column 72 wide 468, x 100, w 200 gives
            // left 28 and right 240, so text wraps on the right.
            double right = (c.ColumnLeft + c.ColumnWidth) - (x + w);
            // Equal room picks Left. This writes into obj, so Place has a side effect whenever
            // LargestSide is set.
            obj.TextWrap.Side = left >= right ? TextWrapSide.LeftOnly : TextWrapSide.RightOnly;
        }
        // The returned position is the box's bottom edge.
        return (x, top - h);
    }
    private double PlaceX(AnchorContext c, double w, bool odd)
    {
        double right = c.ContentLeft + c.ContentWidth;
        (double left, double width) = HorizontalReference switch
        {
            AnchorHorizontalReference.Page => (0, c.PageWidth),
            AnchorHorizontalReference.Margin => (c.ContentLeft, c.ContentWidth),
            AnchorHorizontalReference.LeftMargin => (0, c.ContentLeft),
            AnchorHorizontalReference.RightMargin => (right, c.PageWidth - right),
            AnchorHorizontalReference.InsideMargin => odd ? (0, c.ContentLeft) : (right, c.PageWidth - right),
            AnchorHorizontalReference.OutsideMargin => odd ? (right, c.PageWidth - right) : (0, c.ContentLeft),
            _ => (c.ColumnLeft, c.ColumnWidth),
        };
        // A percent overrides alignment and offset, and it places the box's left edge, ignoring w.
        // Example: 0.25 across a 612-wide page gives x = 153.
        if (HorizontalPercent is { } pct)
            return left + width * pct;
        // Inside and Outside become Start or End from page parity first. Any alignment not listed
        // falls back to the offset.
        double aligned = Resolve(HorizontalAlign, odd) switch
        {
            AnchorAlignment.Center => left + (width - w) / 2,
            AnchorAlignment.End => left + width - w,
            AnchorAlignment.Start => left,
            _ => left + HorizontalOffset,
        };
        return aligned;
    }
    /// <summary>
    /// For the paragraph reference the span is 0, so a percent gives AnchorTop, Center gives
    /// AnchorTop + h/2 and End gives AnchorTop + h.
    /// </summary>
    private double PlaceTop(AnchorContext c, double h, bool odd)
    {
        // The vertical reference is given by its top edge and its height;
        // the result is the top of the anchor's box, with y growing upward.
        var (edge, span) = VerticalReference switch
        {
            AnchorVerticalReference.Page => (c.PageHeight, c.PageHeight),
            AnchorVerticalReference.Margin => (c.ContentTop, c.ContentTop - c.ContentBottom),
            AnchorVerticalReference.TopMargin => (c.PageHeight, c.PageHeight - c.ContentTop),
            AnchorVerticalReference.BottomMargin => (c.ContentBottom, c.ContentBottom),
            AnchorVerticalReference.InsideMargin => odd
                ? (c.PageHeight, c.PageHeight - c.ContentTop)
                : (c.ContentBottom, c.ContentBottom),
            AnchorVerticalReference.OutsideMargin => odd
                ? (c.ContentBottom, c.ContentBottom)
                : (c.PageHeight, c.PageHeight - c.ContentTop),
            _ => (c.AnchorTop, 0.0),
        };
        // The percent runs downward from the top edge. Example: 0.25 of a 792-high page gives a
        // top of 594.
        if (VerticalPercent is { } pct)
            return edge - span * pct;
        // End puts the box's bottom on the reference's bottom. Example: Margin with ContentTop
        // 720, ContentBottom 72 and h 100 gives a top of 172.
        double aligned = Resolve(VerticalAlign, odd) switch
        {
            AnchorAlignment.Center => edge - (span - h) / 2,
            AnchorAlignment.End => edge - span + h,
            AnchorAlignment.Start => edge,
            // The offset is counted downward from the reference's top edge.
            _ => edge - VerticalOffset,
        };
        return aligned;
    }
    /// <summary>
    /// On odd pages Inside means Start and Outside means End. Even pages swap them.
    /// </summary>
    private static AnchorAlignment Resolve(AnchorAlignment align, bool odd) => align switch
    {
        AnchorAlignment.Inside => odd ? AnchorAlignment.Start : AnchorAlignment.End,
        AnchorAlignment.Outside => odd ? AnchorAlignment.End : AnchorAlignment.Start,
        _ => align,
    };
}
