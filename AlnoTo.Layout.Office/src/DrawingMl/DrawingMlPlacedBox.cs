using System;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// An inline box that draws an already laid-out <see cref="LayoutObject"/> (an OMath hit, an
/// inline picture, an embedded chart …) inside a paragraph. The paragraph reserves
/// <see cref="Width"/>; <see cref="Draw"/> maps the run's pen position through the
/// <see cref="Place"/> delegate and draws the inner object at the resulting position.
/// </summary>
public sealed class DrawingMlPlacedBox : IInlineBox
{
    private readonly LayoutObject _inner;
    private readonly Func<double, double, (double X, double Baseline)> _place;
    private readonly double _width;
    private readonly double _ascent;

    /// <param name="inner">the already laid-out artwork (stored as-is, not copied).</param>
    /// <param name="place">
    /// maps the pen position the paragraph assigns (the run's left edge, on the text
    /// baseline — see <see cref="IInlineBox.Draw"/>) to this artwork box's own
    /// <c>(X, Baseline)</c>.
    /// </param>
    /// <param name="width">the advance (pt) the paragraph reserves for this box; non-finite/non-positive → <c>0</c>.</param>
    /// <param name="ascent">the ascent (pt); non-finite/non-positive → <c>0</c>.</param>
    public DrawingMlPlacedBox(
        LayoutObject inner,
        Func<double, double, (double X, double Baseline)> place,
        double width = 0d,
        double ascent = 0d
    )
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(place);
        _inner = inner;
        _place = place;
        // A NaN, infinite, zero or negative width becomes 0, so the paragraph reserves no advance
        // rather than a negative or NaN one. The same clamp applies to the ascent below.
        _width = double.IsFinite(width) && width > 0d ? width : 0d;
        _ascent = double.IsFinite(ascent) && ascent > 0d ? ascent : 0d;
    }

    public LayoutObject Inner => _inner;

    /// <summary>maps the pen position ((X-pt, baseline) in page coords) to this wrapper's own drawn X / baseline.</summary>
    public Func<double, double, (double X, double Baseline)> Place => _place;

    public double Width => _width;

    public double Ascent => _ascent;

    /// <summary>
    /// The box sits wholly on or above the baseline, so the descent is always 0.
    /// </summary>
    public double Descent => 0d;

    public StyledRun ToRun(TextStyle? style = null) => StyledRun.ForInline(this, style);

    public void Draw(IZeichenflaeche canvas, double xPoints, double baselinePoints)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        var (placedX, placedBaseline) = this.Place(xPoints, baselinePoints);
        // If Place yields a non-finite position, nothing is drawn, but the reserved width still
        // stays in the line.
        if (!double.IsFinite(placedX) || !double.IsFinite(placedBaseline))
        {
            return;
        }

        // The inner object's own X/Y are subtracted so its drawing lands on the placed point. For
        // example, placedX 72 with Inner.X 10 passes an offset of 62.
        this.Inner.Draw(canvas, placedX - this.Inner.X, placedBaseline - this.Inner.Y);
    }
}
