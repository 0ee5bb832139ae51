/*
 * Wraps a layout object as an inline box, taking width and ascent from its frame size unless
 * given, and draws it relative to the text baseline.
 */
using AlnoTo.Fonts;
using System;

namespace AlnoTo.Layout;

public sealed class AnchoredObject : IInlineBox
{
    private readonly LayoutObject inner;
    private readonly double ascent;
    private readonly double descent;
    public AnchoredObject(LayoutObject inner, double? width = null, double? ascent = null, double? descent = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        this.inner = inner;
        Width = width ?? inner.FrameSize.Width;

        // By default the whole frame height sits above the baseline, with zero descent.
        this.ascent = ascent ?? inner.FrameSize.Height;
        this.descent = descent ?? 0.0;
    }

    public double Width { get; }
    public double Ascent => ascent;
    public double Descent => descent;
    public LayoutObject Inner => inner;

    public StyledRun ToRun(TextStyle? style = null) => StyledRun.ForInline(this, style);

    public void Draw(IZeichenflaeche canvas, double xPoints, double baselinePoints)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // Offsets cancel the inner object's own X and Y, so baseline 100, descent 2 and Y 5 give
        // 93.
        inner.Draw(canvas, xPoints - inner.X, baselinePoints - Descent - inner.Y);
    }
}
