namespace AlnoTo.Layout;

/// <summary>
/// Typeset text set <b>vertically</b>: the line is laid out horizontally exactly as a <see cref="TextFrame"/>
/// lays it, then the whole block is <b>rotated a quarter turn</b> about its own centre, and its measured box
/// handed to the parent.
///
/// <para>Because the rotation is composed as an ordinary child object, the measured box reported to the
/// parent is the rotated shape's, with width and height swapped.</para>
///
/// <para>Clockwise mirrors CSS <c>vertical-rl</c>, counter-clockwise mirrors <c>sideways-lr</c>; the flag is
/// the whole difference.</para>
/// </summary>
public sealed class RotatedFrame : LayoutObject
{
    private readonly TextFrame _inner;
    private readonly TextStyle _style;
    private readonly string _line;

    /// <summary>−90° when clockwise (<c>vertical-rl</c>), 90° counter-clockwise (<c>sideways-lr</c>).</summary>
    private readonly double _degrees;
    private Size _innerSize;

    /// <param name="text">The vertical line's text; a line may not break because there is only ever one.</param>
    /// <param name="style">The text style of the inner frame.</param>
    /// <param name="clockwise"><c>true</c> for <c>vertical-rl</c>, <c>false</c> for <c>sideways-lr</c>.</param>
    public RotatedFrame(string text, TextStyle style, bool clockwise)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        System.ArgumentNullException.ThrowIfNull(style);
        _style = style;

        // A vertical line cannot break: there is only one. A newline becomes a space rather than a forced
        // break; a caller that wants two rotated lines makes two of these, side by side.
        _line = text.Replace('\n', ' ').Replace('\r', ' ');
        // The sign carries the direction; Clockwise and Clone both read it back from _degrees.
        _degrees = clockwise ? -90.0 : 90.0;
        _inner = new TextFrame(_line, style) { Sizing = SizingMode.AutoSize };
    }

    public override System.Collections.Generic.IEnumerable<LayoutObject> Children => [_inner];

    /// <summary>The line as this object sees it — newlines already folded into spaces, since a vertical
    /// line cannot break at all. Cloning uses this, not the source string.</summary>
    public string Text => _line;

    public TextStyle Style => _style;

    /// <summary><c>true</c> for <c>vertical-rl</c>; cloning carries it.</summary>
    public bool Clockwise => _degrees < 0;

    // Carries Text and Style: both feed the inner text frame, so a clone without them would lay out a
    // different string than its prototype.
    public override LayoutObject Clone() => new RotatedFrame(_line, _style, _degrees < 0);

    public override LayoutResult Layout(Size available)
    {
        System.Func<string, double> measure = StyleFontResolver.MeasureFor(_style, _inner.Fonts);

        // The length of the whole line, with a little air so the last glyph is not pushed onto a new line.
        double lineLength = System.Math.Max(1, measure(_line)) + 4.0;

        // The inner frame sits at the origin, so only the position passed to Draw places it.
        _inner.X = 0;
        _inner.Y = 0;
        // The height is unbounded so the single line is never cut vertically.
        LayoutResult innerResult = _inner.Layout(new Size(lineLength, double.PositiveInfinity));
        _innerSize = innerResult.NeededSize;

        // A quarter turn swaps the two dimensions; the measured box is the rotated block's.
        Size needed = new(_innerSize.Height, _innerSize.Width);
        FrameSize = needed;
        return new LayoutResult(needed, needed);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        System.ArgumentNullException.ThrowIfNull(canvas);
        double frameLeft = originX + X, frameBottom = originY + Y;
        double width = FrameSize.Width, height = FrameSize.Height;
        if (!double.IsFinite(frameLeft) || !double.IsFinite(frameBottom) || width <= 0 || height <= 0
            || !double.IsFinite(_innerSize.Width) || !double.IsFinite(_innerSize.Height))
        {
            return;
        }

        double centreX = frameLeft + width / 2.0, centreY = frameBottom + height / 2.0;

        // The inner frame is drawn untransformed, centred on the same point the rotation turns about,
        // so a single rotation places every glyph.
        double innerLeft = centreX - _innerSize.Width / 2.0;
        double innerBottom = centreY - _innerSize.Height / 2.0;

        canvas.Save();
        // The rotation is applied before the inner draw and undone by Restore, so siblings stay
        // unrotated.
        canvas.RotateAround(_degrees, centreX, centreY);
        _inner.Draw(canvas, innerLeft, innerBottom);
        canvas.Restore();
    }
}
