using AlnoTo.Grafik;
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Applies a <see cref="DrawingMlShapeProperties"/> block's fill/stroke styling onto a
/// <see cref="ShapeFrame"/>: opacities, dash pattern, caps/joins, compound-line bands and —
/// except for a <see cref="DrawingMlPreset.Line"/> shape — its picture, pattern or gradient fill.
/// </summary>
public static class DrawingMlShapeStyle {
    /// <param name="frame">the frame whose styling is updated (its own <c>Path</c>/<c>Text</c> is untouched).</param>
    /// <param name="properties">the <c>&lt;a:spPr&gt;</c> block the fill/stroke/style options are read from.</param>
    /// <param name="rotationDeg">
    /// the shape's own rotation (degrees); a non-finite value counts as <c>0</c>. The gradient
    /// axis is turned with it (see <see cref="LinearAxis"/>).
    /// </param>
    /// <param name="pageHeight">the page height handed on to the pattern fill.</param>
    public static void Apply(ShapeFrame frame, DrawingMlShapeProperties properties,
        double rotationDeg = 0d, double pageHeight = 0d) {
        frame.FillOpacity = properties.FillAlpha;
        frame.StrokeOpacity = properties.StrokeAlpha;
        frame.DashLengths = properties.DashPattern;
        frame.LineCap = properties.LineCap;
        frame.LineJoin = properties.LineJoin;
        // Bands are set only for a non-single compound kind with a stroke colour. Otherwise
        // StrokeBands keeps whatever the frame already had.
        if (properties.CompoundLine != DrawingMlCompoundLine.Single && properties.StrokeHex != null) {
            frame.StrokeBands = CompoundBands(properties.CompoundLine, frame.LineWidth);
        }
        // Line presets never get a picture, pattern or gradient fill. The stroke settings above
        // still apply to them.
        if (properties.Preset != DrawingMlPreset.Line) {
            ApplyFill(frame, properties, double.IsFinite(rotationDeg) ? rotationDeg : 0d,
                pageHeight);
        }
    }

    private static void ApplyFill(ShapeFrame frame, DrawingMlShapeProperties properties,
        double rotationDeg, double pageHeight) {
        var imageFill = properties.ImageFill;
        // The precedence is picture, then pattern, then gradient. Each branch returns, so at most
        // one of them is applied.
        if (imageFill != null) {
            // spPr-embedded picture fill — supersedes the solid/gradient base fill
            frame.FillImage = imageFill;
            frame.FillColor = null;
            frame.FillGradient = null;
            return;
        }
        var patternPreset = properties.PatternPreset;
        if (patternPreset != null) {
            // pattern fill overrides the gradient — a missing foreground renders black
            var foreground = DrawingMlColors.ToRgb(properties.FillHex)
                ?? new[] { 0d, 0d, 0d };
            var background = DrawingMlColors.ToRgb(properties.PatternBackgroundHex);
            var tilingPattern = DrawingMlPatterns.Create(patternPreset, foreground, background,
                pageHeight);
            // If no tiling pattern can be built, the fill is left unchanged, and no gradient is
            // tried either.
            if (tilingPattern != null) {
                frame.FillPattern = tilingPattern;
                frame.FillGradient = null;
                // An existing flat colour is kept; the foreground is used only when none is set.
                frame.FillColor ??= foreground;
            }
            return;
        }
        var stops = GradientStops(properties);
        if (stops == null || stops.Count < 2) {
            return; // fewer than two stops keep the frame's flat fill
        }
        var rotatesWithShape = properties.GradientRotatesWithShape;
        var gradientPath = properties.GradientPath;
        if (gradientPath != null) {
            // path gradient around the fill-to-rect centre
            var (centreX, centreY) = properties.GradientCenter;
            // The centre Y is mirrored before it is handed on, so 0.25 becomes 0.75. Only the
            // "circle" path kind passes true; every other path kind passes false.
            frame.FillGradient = FrameGradient.Path(centreX, 1d - centreY, gradientPath == "circle",
                stops, true, rotationDeg, rotatesWithShape);
            return;
        }
        // Without an angle, 270° is used.
        var (startX, startY, endX, endY) = LinearAxis(properties.GradientAngleDeg ?? 270d,
            properties.GradientScaled, rotatesWithShape, rotationDeg, frame.FrameSize.Width,
            frame.FrameSize.Height);
        frame.FillGradient = FrameGradient.Linear(startX, startY, endX, endY, Farbraum.Rgb, stops,
            true, true);
    }

    private static List<ColorStop>? GradientStops(DrawingMlShapeProperties properties) {
        var stops = new List<ColorStop>();
        foreach (var (position, hex) in properties.GradientStops) {
            var rgb = DrawingMlColors.ToRgb(hex);
            // Stops whose colour cannot be read are dropped before the two-stop check. Positions
            // are kept as given and are not sorted.
            if (rgb != null) {
                stops.Add(new ColorStop(position, rgb));
            }
        }
        return stops.Count >= 2 ? stops : null;
    }

    /// <summary>
    /// OOXML's linear-gradient axis endpoints as cell-relative fractions. The direction is
    /// taken from the angle (degrees, measured from east); <c>scaled</c> stretches it by the
    /// frame's width/height and normalises it back to a unit vector (a zero-length vector falls
    /// back to a vertical axis). The endpoints lie on either side of the cell centre, half the
    /// spanning extent (the axis projected onto the frame's width and height) apart.
    /// </summary>
    public static (double StartX, double StartY, double EndX, double EndY) LinearAxis(
        double angleDeg, bool scaled, bool rotatesWithShape, double rotationDeg, double width,
        double height) {
        // Missing or degenerate sizes count as 1, so the divisions below never divide by zero.
        var safeWidth = double.IsFinite(width) && width > 0d ? width : 1d;
        var safeHeight = double.IsFinite(height) && height > 0d ? height : 1d;
        var angle = (double.IsFinite(angleDeg) ? angleDeg : 0d) * Math.PI / 180d;
        var dirX = Math.Cos(angle);
        var dirY = Math.Sin(angle);
        // For example, 45° on a 200×100 frame scales to (141.4, 70.7), which normalises to (0.894,
        // 0.447).
        if (scaled) {
            var scaledX = dirX * safeWidth;
            var scaledY = dirY * safeHeight;
            var magnitude = Math.Sqrt(scaledX * scaledX + scaledY * scaledY);
            if (magnitude > 1e-12) {
                dirX = scaledX / magnitude;
                dirY = scaledY / magnitude;
            } else {
                dirX = 0d;
                dirY = 1d;
            }
        }
        (double X, double Y) linearAxis;
        (double X, double Y) spanningAxis;
        if (!rotatesWithShape) {
            // rotWithShape="0" — the axis keeps its own orientation; only the spanning
            // extent is measured off the inversely rotated axis
            linearAxis = (dirX, dirY);
            // The spanning extent uses the axis turned back by the shape rotation, while the drawn
            // axis stays unturned.
            spanningAxis = Rotated(dirX, dirY, -rotationDeg);
        } else {
            // the gradient axis turns with the shape
            spanningAxis = (dirX, dirY);
            linearAxis = Rotated(dirX, dirY, rotationDeg);
        }
        // For example, 0° on a 200×100 frame gives halfSpan 100 and halfX 0.5, so the endpoints
        // are (0, 0.5) and (1, 0.5).
        var halfSpan = (Math.Abs(spanningAxis.X) * safeWidth
            + Math.Abs(spanningAxis.Y) * safeHeight) / 2d;
        var halfX = linearAxis.X * halfSpan / safeWidth;
        var halfY = linearAxis.Y * halfSpan / safeHeight;
        // Y is subtracted for the end point. So 90° runs from (0.5, 1) to (0.5, 0), and the
        // default 270° runs from (0.5, 0) to (0.5, 1).
        return (0.5 - halfX, 0.5 + halfY, 0.5 + halfX, 0.5 - halfY);
    }

    /// <summary>
    /// This is a counter-clockwise rotation by the given degrees.
    /// </summary>
    private static (double X, double Y) Rotated(double x, double y, double degrees) {
        var radians = degrees * Math.PI / 180d;
        return (x * Math.Cos(radians) - y * Math.Sin(radians),
            x * Math.Sin(radians) + y * Math.Cos(radians));
    }

    /// <summary>
    /// The band offsets (points, ± the mathematical stroke centre line) of a DrawingML compound
    /// line's own <c>&lt;a:ln cmpd&gt;</c> kind (<c>dbl</c> — two equal bands at ±width/3 each
    /// of width/3; <c>thickThin</c> — thick outer (half width) + thin inner (quarter width);
    /// <c>thinThick</c> — the mirrored stack; <c>tri</c> — two bands of width/7 at ±3/7w and a
    /// centre band of 3/7w; anything else — one centred band of the full width), consumed by
    /// <see cref="ShapeFrame.StrokeBands"/>.
    /// </summary>
    public static IReadOnlyList<(double Position, double Thickness)> CompoundBands(
        DrawingMlCompoundLine kind, double width) {
        var safeWidth = double.IsFinite(width) && width > 0d ? width : 1d;
        // Every kind keeps its outer band edges at ±width/2. For example, Double with width 9
        // gives bands spanning 1.5..4.5 and −4.5..−1.5. ThickThin with width 8 gives 0..4 and
        // −4..−2.
        return kind switch {
            DrawingMlCompoundLine.Double =>
            [
                (safeWidth / 3d, safeWidth / 3d),
                (-safeWidth / 3d, safeWidth / 3d),
            ],
            DrawingMlCompoundLine.ThickThin =>
            [
                (safeWidth / 4d, safeWidth / 2d),
                (-safeWidth * 3d / 8d, safeWidth / 4d),
            ],
            DrawingMlCompoundLine.ThinThick =>
            [
                (safeWidth * 3d / 8d, safeWidth / 4d),
                (-safeWidth / 4d, safeWidth / 2d),
            ],
            DrawingMlCompoundLine.Triple =>
            [
                (safeWidth * 3d / 7d, safeWidth / 7d),
                (0d, safeWidth * 3d / 7d),
                (-safeWidth * 3d / 7d, safeWidth / 7d),
            ],
            _ => [(0d, safeWidth)],
        };
    }
}
