using System;
using System.Collections.Generic;
using System.Globalization;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Markierbarer Knotenpunkt einer Form: Lage (<c>X</c>/<c>Y</c>) sowie ein- und ausgehender Tangentenwinkel
/// (<c>In</c>/<c>Out</c>, Bogenmass, Y nach unten). <c>HasIn</c>/<c>HasOut</c> geben an, ob der jeweilige Winkel
/// vorhanden ist.
/// </summary>
public readonly record struct SvgMarkerEcke(
    double X,
    double Y,
    double In,
    double Out,
    bool HasIn,
    bool HasOut);

/// <summary>
/// Berechnungen fuer SVG-Marker: Knotenpunkte einer Form und die Transformation, mit der ein Marker an einem
/// Knotenpunkt gezeichnet wird.
/// </summary>
public static class SvgMarker
{
    /// <summary>
    /// Baut die Transformation eines Markers an <paramref name="vertex"/>. Ausgewertet werden <c>orient</c>
    /// (<c>auto</c>, <c>auto-start-reverse</c> oder fester Winkel in Grad, sonst 0), <c>markerWidth</c>/<c>markerHeight</c>
    /// (Vorgabe 3), <c>refX</c>/<c>refY</c> (Vorgabe 0), <c>markerUnits</c> (Vorgabe <c>strokeWidth</c>: Skalierung mit
    /// <paramref name="strokeWidth"/>, bei <c>userSpaceOnUse</c> keine) und <c>viewBox</c>. Liefert
    /// <see langword="null"/>, wenn Breite, Hoehe oder Skalierung nicht positiv sind oder die Matrix nicht endlich ist.
    /// </summary>
    public static SvgMatrix? Matrix(SvgElement marker, SvgMarkerEcke vertex, bool isFirst, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(marker);

        var orient = marker.Attribute("orient")?.Trim();
        double angleDeg;
        if (orient == "auto" || orient == "auto-start-reverse")
        {
            // Winkel returns radians, but the rotation here takes degrees.
            angleDeg = Winkel(vertex) * 180.0 / Math.PI;
            if (orient == "auto-start-reverse" && isFirst)
            {
                // Only the first vertex is turned round, so a start marker points back along the
                // path.
                angleDeg += 180.0;
            }
        }
        else if (orient is not null && orient.Length > 0 && double.TryParse(
                     orient,
                     NumberStyles.Float,
                     CultureInfo.InvariantCulture,
                     out var fixedAngle))
        {
            angleDeg = fixedAngle;
        }
        else
        {
            // fehlendes oder ungueltiges orient: Winkel 0.
            angleDeg = 0.0;
        }

        // Percent basis 0 makes percentages 0, which the check below rejects. Malformed text
        // throws instead of returning null.
        var targetWidth = SvgLength.ParseUserUnitsOrDefault(marker.Attribute("markerWidth"), 0.0, 3.0);
        var targetHeight = SvgLength.ParseUserUnitsOrDefault(marker.Attribute("markerHeight"), 0.0, 3.0);
        // The negated comparison also rejects NaN.
        if (!(targetWidth > 0.0) || !(targetHeight > 0.0))
        {
            return null;
        }

        var refX = SvgLength.ParseUserUnitsOrDefault(marker.Attribute("refX"), 0.0, 0.0);
        var refY = SvgLength.ParseUserUnitsOrDefault(marker.Attribute("refY"), 0.0, 0.0);
        // Any markerUnits value other than exactly userSpaceOnUse scales by strokeWidth.
        var scale = (marker.Attribute("markerUnits") ?? "strokeWidth") == "userSpaceOnUse"
            ? 1.0
            : strokeWidth;
        if (!(scale > 0.0))
        {
            return null;
        }

        // viewBox: nur bei vier Zahlen mit positiver Breite und Hoehe; sonst bleibt die Skalierung 1.
        var (sx, sy) = (1.0, 1.0);
        var viewBox = marker.Attribute("viewBox");
        if (!string.IsNullOrWhiteSpace(viewBox))
        {
            var scan = new SvgNumberScanner(viewBox.AsSpan());
            // Fewer than four numbers or a non-positive size leave sx and sy unchanged.
            if (scan.TryReadNumber(out var minX)
                && scan.TryReadNumber(out var minY)
                && scan.TryReadNumber(out var vbWidth)
                && scan.TryReadNumber(out var vbHeight)
                && vbWidth > 0.0
                && vbHeight > 0.0)
            {
                sx = targetWidth / vbWidth;
                sy = targetHeight / vbHeight;
                // refX and refY lie in viewBox units, so the viewBox origin cancels out of the anchor.
            }
        }

        // After scaling, the reference point lands on the origin: refX 5 with sx 0.3 gives 1.5 −
        // 1.5 = 0. The vertex translation then puts it on the vertex.
        var viewBoxToTarget = SvgMatrix.Translate(-refX * sx, -refY * sy)
            .Concat(SvgMatrix.Scale(sx, sy));
        var baseMatrix = SvgMatrix.Translate(vertex.X, vertex.Y)
            .Concat(SvgMatrix.Rotate(angleDeg))
            .Concat(SvgMatrix.Scale(scale, scale))
            .Concat(viewBoxToTarget);
        // A non-finite matrix, e.g. from an extreme strokeWidth, yields null instead of a marker.
        return baseMatrix.IsFinite ? baseMatrix : null;
    }

    /// <summary>Tangentenwinkel eines Knotenpunktes (Bogenmass): Mittel aus ein- und ausgehender Richtung.</summary>
    public static double Winkel(SvgMarkerEcke v)
    {
        if (!v.HasIn && !v.HasOut)
        {
            // keine Richtung bekannt: Winkel 0.
            return 0.0;
        }

        if (!v.HasIn)
        {
            return v.Out;
        }

        if (!v.HasOut)
        {
            return v.In;
        }

        // This averages unit vectors so the wrap at ±π is handled. For example, In 170° and Out
        // −170° give 180°, not the plain mean 0°.
        return Math.Atan2(Math.Sin(v.In) + Math.Sin(v.Out), Math.Cos(v.In) + Math.Cos(v.Out));
    }

    /// <summary>Alle markierbaren Knotenpunkte einer Form.</summary>
    public static List<SvgMarkerEcke> Ecken(SvgShape shape)
    {
        // Y points down, so positive angles turn clockwise on screen.
        double Angle(double x0, double y0, double x1, double y1) => Math.Atan2(y1 - y0, x1 - x0);
        var vertexList = new List<(double X, double Y, double In, double Out, bool HasIn, bool HasOut)>();
        // A LineTo or CubicTo before any MoveTo is measured from the origin.
        var curX = 0.0;
        var curY = 0.0;
        var subStartX = 0.0;
        var subStartY = 0.0;

        foreach (var segment in shape.Segments)
        {
            switch (segment.Kind)
            {
                case SvgSegmentKind.MoveTo:
                    curX = segment.X;
                    curY = segment.Y;
                    subStartX = curX;
                    subStartY = curY;

                    // Anfang eines Teilpfades: Richtungen folgen erst mit dem naechsten Segment.
                    vertexList.Add((curX, curY, 0, 0, false, false));
                    break;
                case SvgSegmentKind.LineTo:
                {
                    var dir = Angle(curX, curY, segment.X, segment.Y);
                    // The previous vertex gets this segment's start direction as Out before the
                    // new end vertex is added.
                    SetLastOut(vertexList, dir);
                    vertexList.Add((segment.X, segment.Y, dir, 0, true, false));
                    curX = segment.X;
                    curY = segment.Y;
                    break;
                }

                case SvgSegmentKind.CurveTo:
                    var firstDir = FirstDir(curX, curY, segment.X1, segment.Y1, segment.X2, segment.Y2, segment.X, segment.Y);
                    var lastDir = LastDir(curX, curY, segment.X1, segment.Y1, segment.X2, segment.Y2, segment.X, segment.Y);
                    SetLastOut(vertexList, firstDir);
                    vertexList.Add((segment.X, segment.Y, lastDir, 0, true, false));
                    curX = segment.X;
                    curY = segment.Y;
                    break;

                case SvgSegmentKind.Close:
                    // ClosePath adds no vertex and only sets the last vertex's Out towards the
                    // subpath start. A zero-length close gives Atan2(0, 0) = 0.
                    var outDir = Angle(curX, curY, subStartX, subStartY);
                    SetLastOut(vertexList, outDir);
                    curX = subStartX;
                    curY = subStartY;
                    break;
            }
        }

        return vertexList.ConvertAll(v => new SvgMarkerEcke(v.X, v.Y, v.In, v.Out, v.HasIn, v.HasOut));

        // Startrichtung einer kubischen Kurve: erster Kontrollpunkt, der nicht mit dem Startpunkt zusammenfaellt.
        double FirstDir(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            if (x1 != x0 || y1 != y0)
            {
                return Math.Atan2(y1 - y0, x1 - x0);
            }

            if (x2 != x0 || y2 != y0)
            {
                return Math.Atan2(y2 - y0, x2 - x0);
            }

            // This is reached only when both control points equal the start. If the end does too,
            // the angle is Atan2(0, 0) = 0.
            return Math.Atan2(y3 - y0, x3 - x0);
        }

        // Endrichtung einer kubischen Kurve: letzter Kontrollpunkt, der nicht mit dem Endpunkt zusammenfaellt.
        double LastDir(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            if (x3 != x2 || y3 != y2)
            {
                return Math.Atan2(y3 - y2, x3 - x2);
            }

            if (x3 != x1 || y3 != y1)
            {
                return Math.Atan2(y3 - y1, x3 - x1);
            }

            return Math.Atan2(y3 - y0, x3 - x0);
        }
    }

    /// <summary>
    /// Traegt die ausgehende Richtung am zuletzt erfassten Knotenpunkt nach.
    /// </summary>
    internal static void SetLastOut(List<(double X, double Y, double In, double Out, bool HasIn, bool HasOut)> list, double dir)
    {
        // On an empty list, as with a path not starting with MoveTo, the direction is dropped.
        if (list.Count > 0)
        {
            var last = list[list.Count - 1];
            list[list.Count - 1] = (last.X, last.Y, last.In, dir, last.HasIn, true);
        }
    }
}
