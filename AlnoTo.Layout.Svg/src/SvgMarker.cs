#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using App.Strings;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Abbildung der Marker-Ecken eines Vektorelements und Aufbau der auf das Element
/// abgebildeten Trafomatrix ℳ_M (IMPLEMENTATION §24.7).
/// </summary>
public static class SvgMarker
{
    /// <summary>
    /// Abbildung M: Markermaße mit Vorgabe 3 je Maß, Strichbreite als Faktor außer
    /// unter <c>userSpaceOnUse</c> (dort 1), viewBox-Abbild (§24.7).
    /// </summary>
    /// <param name="marker">Das Markersockel-Element.</param>
    /// <param name="vertex">Die Marker-Ecke.</param>
    /// <param name="isFirst">Marker eines <c>marker-start</c>-Auftrags.</param>
    /// <param name="strokeWidth">Breite der zugehörigen Strichbeschreibung.</param>
    /// <returns>Die Matrix; <c>null</c> bei ungültigen Maßen oder nicht endlicher Matrix.</returns>
    public static SvgMatrix? Matrix(
        SvgElement marker, SvgMarkerEcke vertex, bool isFirst, double strokeWidth)
    {
        // Only the marker element is checked; the vertex is a struct and cannot be null.
        ArgumentNullException.ThrowIfNull(marker);

        // A missing attribute stays null and ends in the 0° default below.
        string? orientAttribute = marker.Attribute(StringTable.bi())?.Trim();
        double angleDegrees;
        // Both keywords use the averaged path direction. The second keyword also turns the start
        // marker by 180°.
        if (orientAttribute == StringTable.bJ() || orientAttribute == StringTable.bj())
        {
            // Winkel returns radians; the matrix rotation takes degrees.
            angleDegrees = Winkel(vertex) * 180.0 / Math.PI;
            if (orientAttribute == StringTable.bj() && isFirst)
            {
                angleDegrees += 180.0;
            }
        }
        else if (orientAttribute is { Length: > 0 }
            && double.TryParse(orientAttribute, NumberStyles.Float, CultureInfo.InvariantCulture, out double numericAngle))
        {
            // The angle is parsed with the invariant culture, so a comma-decimal locale does not
            // change its meaning.
            angleDegrees = numericAngle;
        }
        else
        {
            // Ungültiger Winkel: sichere Vorgabe 0°.
            angleDegrees = 0.0;
        }

        // The default of 3 applies only to a missing or blank attribute. A percentage resolves
        // against 0, yields 0, and is rejected below.
        double markerWidth = SvgLength.ParseUserUnitsOrDefault(marker.Attribute(StringTable.bK()), 0.0, 3.0);
        double markerHeight = SvgLength.ParseUserUnitsOrDefault(marker.Attribute(StringTable.bk()), 0.0, 3.0);
        // The negated comparisons reject zero, negative and NaN sizes alike.
        if (!(markerWidth > 0.0) || !(markerHeight > 0.0))
        {
            return null;
        }

        double refX = SvgLength.ParseUserUnitsOrDefault(marker.Attribute(StringTable.bL()), 0.0, 0.0);
        double refY = SvgLength.ParseUserUnitsOrDefault(marker.Attribute(StringTable.bl()), 0.0, 0.0);

        // The unit mode is set only on an exact, untrimmed match. Otherwise the stroke width
        // scales the marker.
        bool userSpaceOnUse = (marker.Attribute(StringTable.bM()) ?? StringTable.bm()) == StringTable.Fragment12();
        double strokeFactor = userSpaceOnUse ? 1.0 : strokeWidth;
        // A stroke width of zero, a negative width or NaN leaves nothing to scale, so no matrix is
        // returned.
        if (!(strokeFactor > 0.0))
        {
            return null;
        }

        double viewScaleX = 1.0;
        double viewScaleY = 1.0;
        string? viewBox = marker.Attribute(StringTable.bN());
        if (!string.IsNullOrWhiteSpace(viewBox))
        {
            // The viewBox must give four numbers with positive width and height. Otherwise scale
            // stays 1, with no error.
            var scanner = new SvgNumberScanner(viewBox.AsSpan());
            if (scanner.TryReadNumber(out double viewX)
                && scanner.TryReadNumber(out double viewY)
                && scanner.TryReadNumber(out double viewWidth)
                && scanner.TryReadNumber(out double viewHeight)
                && viewWidth > 0.0 && viewHeight > 0.0)
            {
                // Example: a marker width of 3 with a viewBox width of 10 gives a scale of 0.3.
                viewScaleX = markerWidth / viewWidth;
                viewScaleY = markerHeight / viewHeight;
                // refX and refY lie in viewBox units, so the viewBox origin cancels out of the anchor.
            }
        }

        SvgMatrix innerAnchor = SvgMatrix.Translate(-refX * viewScaleX, -refY * viewScaleY);
        SvgMatrix innerScale = SvgMatrix.Scale(viewScaleX, viewScaleY);
        SvgMatrix innerLocal = innerAnchor.Concat(innerScale);

        SvgMatrix placement = SvgMatrix.Translate(vertex.X, vertex.Y);
        SvgMatrix rotation = SvgMatrix.Rotate(angleDegrees);
        placement = placement.Concat(rotation);
        SvgMatrix strokeScale = SvgMatrix.Scale(strokeFactor, strokeFactor);
        placement = placement.Concat(strokeScale);

        SvgMatrix matrix = placement.Concat(innerLocal);
        // Extreme coordinates or factors can make the product non-finite. The caller then gets
        // null instead of the matrix.
        return matrix.IsFinite ? matrix : null;
    }

    /// <summary>
    /// Ausrichtungswinkel nach svg-core-2 §11.6.9.2 (<c>orient="auto"</c>):
    /// eintretende und austretende Richtung mitteln; fehlt eine Seite, gilt die
    /// andere, fehlen beide, 0.
    /// </summary>
    /// <param name="v">Marker-Ecke.</param>
    /// <returns>Der Winkel im Bogenmaß.</returns>
    public static double Winkel(SvgMarkerEcke v)
    {
        if (!v.HasIn)
        {
            // If only the outgoing side exists, its direction is used. A vertex with neither side
            // gets 0.
            return v.HasOut ? v.Out : 0.0;
        }
        if (!v.HasOut)
        {
            return v.In;
        }
        // Directions are summed as unit vectors, so angles either side of ±π average correctly.
        // For example, 170° and -170° give 180°, not 0°.
        return Math.Atan2(Math.Sin(v.In) + Math.Sin(v.Out), Math.Cos(v.In) + Math.Cos(v.Out));
    }

    /// <summary>
    /// Marker-Ecken einer abgesetzten Pfadkette in den Gitterkoordinaten
    /// (svg-core-2 §11.6.9.2): jeder Anfangspunkt einer Teilfigur und jeder
    /// Endpunkt einer Linie oder Kubik; eine Schließkante setzt nur die austretende
    /// Richtung der letzten Ecke.
    /// </summary>
    /// <param name="shape">Der abgesetzte Pfad in den Gitterkoordinaten.</param>
    /// <returns>Die Marker-Ecken in Reihenfolge.</returns>
    public static List<SvgMarkerEcke> Ecken(SvgShape shape)
    {
        // Tuples are kept here because the last vertex's outgoing angle is filled in only when the
        // next segment arrives.
        var sammlung = new List<(double X, double Y, double In, double Out, bool HasIn, bool HasOut)>();
        double cx = 0.0, cy = 0.0;
        // Start of the current subpath, used as the target of ClosePath.
        double ox = 0.0, oy = 0.0;

        foreach (SvgPathSegment seg in shape.Segments)
        {
            switch (seg.Kind)
            {
                case SvgSegmentKind.MoveTo:
                    cx = seg.X; cy = seg.Y;
                    ox = cx; oy = cy;
                    // A subpath start has no directions yet. Two MoveTos in a row leave a vertex
                    // with neither, so its angle is 0.
                    sammlung.Add((cx, cy, 0.0, 0.0, false, false));
                    break;
                case SvgSegmentKind.LineTo:
                {
                    // The line direction is both the outgoing angle of the previous vertex and the
                    // incoming angle of the new one.
                    double richtung = SegmentAngle(cx, cy, seg.X, seg.Y);
                    SetLastOutAngle(sammlung, richtung);
                    sammlung.Add((seg.X, seg.Y, richtung, 0.0, true, false));
                    cx = seg.X; cy = seg.Y;
                    break;
                }
                case SvgSegmentKind.CurveTo:
                {
                    // A curve gives different tangents at its two ends, so the start and end
                    // angles are computed separately.
                    double einl = CurveStartAngle(cx, cy, seg.X1, seg.Y1, seg.X2, seg.Y2, seg.X, seg.Y);
                    double ausl = CurveEndAngle(cx, cy, seg.X1, seg.Y1, seg.X2, seg.Y2, seg.X, seg.Y);
                    SetLastOutAngle(sammlung, einl);
                    sammlung.Add((seg.X, seg.Y, ausl, 0.0, true, false));
                    cx = seg.X; cy = seg.Y;
                    break;
                }
                case SvgSegmentKind.ClosePath:
                {
                    // ClosePath adds no vertex. If the last point already equals the subpath
                    // start, Atan2(0, 0) makes this 0.
                    double schluss = SegmentAngle(cx, cy, ox, oy);
                    SetLastOutAngle(sammlung, schluss);
                    cx = ox; cy = oy;
                    break;
                }
            }
        }

        return sammlung
            .Select(v => new SvgMarkerEcke(v.X, v.Y, v.In, v.Out, v.HasIn, v.HasOut))
            .ToList();
    }

    /// <summary>Richtung einer Kante; eine Kante ohne Länge gilt als waagrecht.</summary>
    internal static double SegmentAngle(double vx, double vy, double nx, double ny)
        => Math.Atan2(ny - vy, nx - vx);

    /// <summary>Die zuletzt gesammelte Ecke erhält den austretenden Winkel.</summary>
    internal static void SetLastOutAngle(
        List<(double X, double Y, double In, double Out, bool HasIn, bool HasOut)> sammlung, double winkel)
    {
        // A segment before any MoveTo has no vertex to update, so its angle is dropped.
        if (sammlung.Count > 0)
        {
            var letzte = sammlung[^1];
            sammlung[^1] = (letzte.X, letzte.Y, letzte.In, winkel, letzte.HasIn, true);
        }
    }

    /// <summary>
    /// Austretender Winkel am Anfangspunkt einer Kubik nach svg-core-2 §11.6.9.2:
    /// zum Kontrollpunkt 1, fällt dieser mit dem Anfangspunkt zusammen, zum
    /// Kontrollpunkt 2, sonst zum Zielpunkt.
    /// </summary>
    internal static double CurveStartAngle(
        double vx, double vy, double x1, double y1, double x2, double y2, double qx, double qy)
    {
        // The comparisons are exact, so a control point that differs only by rounding still counts
        // as a separate point.
        if (x1 != vx || y1 != vy)
        {
            return Math.Atan2(y1 - vy, x1 - vx);
        }
        if (x2 != vx || y2 != vy)
        {
            return Math.Atan2(y2 - vy, x2 - vx);
        }
        // If all three points coincide with the start, the direction goes to the end point. If
        // that matches too, the angle is 0.
        return Math.Atan2(qy - vy, qx - vx);
    }

    /// <summary>
    /// Eintretender Winkel am Endpunkt einer Kubik nach svg-core-2 §11.6.9.2:
    /// vom Kontrollpunkt 2, fällt dieser mit dem Endpunkt zusammen, vom
    /// Kontrollpunkt 1, sonst vom Anfangspunkt.
    /// </summary>
    internal static double CurveEndAngle(
        double vx, double vy, double x1, double y1, double x2, double y2, double qx, double qy)
    {
        if (qx != x2 || qy != y2)
        {
            return Math.Atan2(qy - y2, qx - x2);
        }
        // If both control points coincide with the end, the direction is taken from the start
        // point.
        if (qx != x1 || qy != y1)
        {
            return Math.Atan2(qy - y1, qx - x1);
        }
        return Math.Atan2(qy - vy, qx - vx);
    }
}
