/*
 * Copies a shape's parsed DrawingML properties onto a frame. Opacity, dashes, caps, joins and
 * compound-line bands are always copied, and every preset except Line also gets one fill. The fill
 * kind is chosen in the order image, pattern, gradient. A gradient becomes either a path gradient
 * or a linear axis in normalized frame coordinates from LinearAxis.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>Überträgt DrawingML-Formeigenschaften auf einen Rahmen. Linien erhalten keine Füllung, kein Muster und kein Bild.</summary>
public static class DrawingMlShapeStyle
{
    public static void Apply(ShapeFrame frame, DrawingMlShapeProperties properties, double rotationDeg = 0, double pageHeight = 0)
    {
        frame.FillOpacity = properties.FillAlpha;
        frame.StrokeOpacity = properties.StrokeAlpha;
        frame.DashLengths = properties.DashPattern;
        frame.LineCap = properties.LineCap;
        frame.LineJoin = properties.LineJoin;
        // Bands are derived from frame.LineWidth as it is at this point, and only when a stroke
        // colour is present.
        if (properties.CompoundLine != DrawingMlCompoundLine.None && properties.StrokeHex is not null)
            frame.StrokeBands = CompoundBands(properties.CompoundLine, frame.LineWidth);
        if (properties.Preset != DrawingMlPreset.Line)
            ApplyFill(frame, properties, double.IsFinite(rotationDeg) ? rotationDeg : 0, pageHeight);
    }

    /// <summary>
    /// The first matching fill kind wins and returns; an image also clears any colour and gradient.
    /// </summary>
    static void ApplyFill(ShapeFrame frame, DrawingMlShapeProperties properties, double rotationDeg, double pageHeight)
    {
        if (properties.ImageFill is { } image)
        {
            frame.FillImage = image;
            frame.FillColor = null;
            frame.FillGradient = null;
            return;
        }
        if (properties.PatternPreset is { } presetName)
        {
            IReadOnlyList<double> foreground = DrawingMlColors.ToRgb(properties.FillHex) ?? [0, 0, 0];
            IReadOnlyList<double>? background = DrawingMlColors.ToRgb(properties.PatternBackgroundHex);
            if (DrawingMlPatterns.Create(presetName, foreground, background, pageHeight) is { } pattern)
            {
                frame.FillPattern = pattern;
                frame.FillGradient = null;
                frame.FillColor ??= foreground;
            }
            // Returns even when no pattern was created, so the gradient branch is not tried.
            return;
        }
        List<ColorStop>? stops = GradientStops(properties);
        // Fewer than two readable stops leave the frame's fill unchanged.
        if (stops is not { Count: >= 2 }) return;
        bool rotatesWithShape = properties.GradientRotatesWithShape;
        if (properties.GradientPath is { } path)
        {
            (double CenterX, double CenterY) center = properties.GradientCenter;
            // The centre's Y is flipped with 1 - CenterY, so a centre Y of 0.2 becomes 0.8.
            frame.FillGradient = FrameGradient.Path(center.CenterX, 1 - center.CenterY, path == "circle", stops, true, rotationDeg, rotatesWithShape);
            return;
        }
        // A missing angle defaults to 270 degrees, which with no shape rotation yields the axis
        // (0.5, 0) to (0.5, 1).
        var (startX, startY, endX, endY) = LinearAxis(properties.GradientAngleDeg ?? 270, properties.GradientScaled, rotatesWithShape, rotationDeg, frame.FrameSize.Width, frame.FrameSize.Height);
        frame.FillGradient = FrameGradient.Linear(startX, startY, endX, endY, Farbraum.Rgb, stops, true, true, null);
    }

    static List<ColorStop>? GradientStops(DrawingMlShapeProperties properties)
    {
        List<ColorStop> result = [];
        foreach ((double position, string hex) in properties.GradientStops)
            if (DrawingMlColors.ToRgb(hex) is { } rgb) result.Add(new ColorStop(position, rgb));
        return result.Count >= 2 ? result : null;
    }

    /// <summary>Wandelt den DrawingML-Verlaufswinkel in normierte Startpunkt/Endpunkt-Koordinaten um.</summary>
    public static (double StartX, double StartY, double EndX, double EndY) LinearAxis(double angleDeg, bool scaled, bool rotatesWithShape, double rotationDeg, double width, double height)
    {
        double safeWidth = double.IsFinite(width) && width > 0 ? width : 1;
        double safeHeight = double.IsFinite(height) && height > 0 ? height : 1;
        double radians = (double.IsFinite(angleDeg) ? angleDeg : 0) * Math.PI / 180;
        double dx = Math.Cos(radians), dy = Math.Sin(radians);
        // When scaled, the direction is stretched by the frame's width and height and
        // renormalized; a zero or NaN length falls back to (0, 1).
        if (scaled)
        {
            dx *= safeWidth;
            dy *= safeHeight;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (!(length > 1e-12)) { dx = 0; dy = 1; } else { dx /= length; dy /= length; }
        }
        (double unscaleX, double unscaleY) = rotatesWithShape ? (dx, dy) : Turn(dx, dy, -rotationDeg);
        (double shapeX, double shapeY) = rotatesWithShape ? Turn(dx, dy, rotationDeg) : (dx, dy);
        // half is the frame's half-extent along the direction, in frame units.
        double half = (Math.Abs(unscaleX) * safeWidth + Math.Abs(unscaleY) * safeHeight) / 2;
        double rectX = shapeX * half / safeWidth, rectY = shapeY * half / safeHeight;
        // Y is negated, so normalized Y runs against the sine of the angle. Example: angle 0,
        // width 2, height 1, no rotation gives half 1 and rectX 0.5, so the axis runs from (0,
        // 0.5) to (1, 0.5).
        return (0.5 - rectX, 0.5 + rectY, 0.5 + rectX, 0.5 - rectY);
    }

    static (double X, double Y) Turn(double x, double y, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        return (x * Math.Cos(radians) - y * Math.Sin(radians), x * Math.Sin(radians) + y * Math.Cos(radians));
    }

    /// <summary>Zerlegt a:ln/@cmpd in nebeneinanderliegende Zugstreifen mit Mittellinienversatz und Breite, jeweils senkrecht zur Kontur.</summary>
    public static IReadOnlyList<(double Offset, double Width)> CompoundBands(DrawingMlCompoundLine kind, double width)
    {
        // Offsets and widths are fractions of the line width. For example, Double with width 3
        // gives two bands of width 1 at offsets ±1, with a gap of 1 and outer edges at ±1.5.
        // Unknown kinds give one full-width band.
        double safe = double.IsFinite(width) && width > 0 ? width : 1;
        return kind switch
        {
            DrawingMlCompoundLine.Double => [(safe / 3, safe / 3), (-safe / 3, safe / 3)],
            DrawingMlCompoundLine.ThickThin => [(safe / 4, safe / 2), (-3 * safe / 8, safe / 4)],
            DrawingMlCompoundLine.ThinThick => [(3 * safe / 8, safe / 4), (-safe / 4, safe / 2)],
            DrawingMlCompoundLine.Triple => [(3 * safe / 7, safe / 7), (0, 3 * safe / 7), (-3 * safe / 7, safe / 7)],
            _ => [(0, safe)]
        };
    }
}
