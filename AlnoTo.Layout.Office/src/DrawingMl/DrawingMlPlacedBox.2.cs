/*
 * Wraps a layout object so it can sit in inline text with a fixed width and ascent and no descent.
 * When drawn, the Place delegate maps the pen x and baseline to a target point. The inner object
 * is then shifted so its own X/Y origin lands exactly on that point.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Ausgelagerter DrawingML-Inhalt einer Fläche oder eines Gelenkpfads. Er nutzt nur <see cref="LayoutObject"/>, nicht die konkreten Gruppen-, Pfad- oder Bildtypen.
/// </summary>
public sealed class DrawingMlPlacedBox : IInlineBox
{
    public DrawingMlPlacedBox(LayoutObject inner, Func<double, double, (double X, double Y)> place, double width = 0, double ascent = 0)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(place);
        Inner = inner;
        Place = place;
        // Zero, negative, NaN or infinite sizes collapse to 0.
        Width = double.IsFinite(width) && width > 0 ? width : 0;
        Ascent = double.IsFinite(ascent) && ascent > 0 ? ascent : 0;
    }

    public LayoutObject Inner { get; }
    public Func<double, double, (double X, double Y)> Place { get; }
    public double Width { get; }
    public double Ascent { get; }
    public double Descent => 0;
    public StyledRun ToRun(TextStyle? style = null) => StyledRun.ForInline(this, style);

    public void Draw(IZeichenflaeche canvas, double xPoints, double baselinePoints)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        (double X, double Y) target = Place(xPoints, baselinePoints);
        if (!double.IsFinite(target.X) || !double.IsFinite(target.Y)) return;
        // Subtracting Inner.X/Y moves the object's origin onto the target. Example: Inner.X 10 and
        // target.X 50 give an x offset of 40.
        Inner.Draw(canvas, target.X - Inner.X, target.Y - Inner.Y);
    }
}
