using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// <para>Deutsch: Ein Verbindungslinien-Element, das zwei benannte Objekte auf
/// derselben Ebene verbindet. Der Pfad entsteht aus der relativen Anordnung der
/// Enden — der Anwender gibt nur Quelle, Ziel und Andockpunkte (oder
/// Prozentbrüche der Formen) an, nicht Zeichencodes und nicht Maße. Fehlt ein
/// benanntes Ende, wird die Verbindung nicht aufgelöst und keine Linie
/// gezeichnet.</para>
/// <para>English: A connector-line element that joins two named objects on the
/// same page. The route is derived from the relative placement of the ends —
/// the author supplies source, target and glue points (or fractions of the
/// shapes), not drawing codes and not measurements. If a named end is missing,
/// the connection stays unresolved and no line is drawn.</para>
/// </summary>
public sealed class ConnectorFrame : LayoutObject
{
    /// <summary>Aufgelöste Linienpunkte (x/y relativ zur Rahmenposition) der
    /// letzten erfolgreichen Auflösung.</summary>
    // EN: Resolved line points (x/y relative to the frame position) of the last
    // successful resolution.
    private IReadOnlyList<(double X, double Y)> resolvedPoints = Array.Empty<(double, double)>();

    /// <summary>Name des Quell-Objekts.</summary>
    // EN: Name of the source object.
    public string? SourceName { get; set; }

    /// <summary>Name des Ziel-Objekts.</summary>
    // EN: Name of the target object.
    public string? TargetName { get; set; }

    /// <summary>Quell-Andocker-Knoten.</summary>
    // EN: Anchor node at the source.
    public GluePoint SourceGlue { get; set; }

    /// <summary>Ziel-Andocker-Knoten.</summary>
    // EN: Anchor node at the target.
    public GluePoint TargetGlue { get; set; }

    /// <summary>Verbindungsartig — gerader bzw. orthogonaler Pfad.</summary>
    // EN: Routing style — straight or orthogonal.
    public ConnectorRouting Routing { get; set; }

    /// <summary>Minimaler Orthogonal-Abstand vom Objekt in Punkten.</summary>
    // EN: Minimum orthogonal clear distance from the object in points.
    public double Gap { get; set; }

    /// <summary>Linienfarbe als Grau/RGB-Liste. Wer <see langword="null"/> setzt,
    /// zeichnet schwarz.</summary>
    // EN: Line color as a grey/RGB list. A null value draws black.
    public IReadOnlyList<double>? StrokeColor { get; set; }

    /// <summary>Linienstärke in Punkten.</summary>
    // EN: Stroke width in points.
    public double LineWidth { get; set; } = 1.0;

    /// <summary>Linienmuster.</summary>
    // EN: Line dash pattern.
    public TableLineDash Dash { get; set; }

    /// <summary>Geschlossene Pfeilkappe am Ziel-Ende; wirkt nur, wenn
    /// <see cref="TargetEnd"/> nicht gesetzt ist.</summary>
    // EN: Closed arrowhead at the target end; only applies when
    // <see cref="TargetEnd"/> is not set.
    public bool ArrowAtTarget { get; set; } = true;

    /// <summary>Geschlossene Pfeilkappe am Quell-Ende (z. B. für Doppel-Pfeile).</summary>
    // EN: Closed arrowhead at the source end (e.g. double arrows).
    public bool ArrowAtSource { get; set; }

    /// <summary>Pfeilkappengröße in Punkten.</summary>
    // EN: Arrowhead size in points.
    public double ArrowSize { get; set; } = 8.0;

    /// <summary>Abschluss am Quell-Ende; <see langword="null"/> = keiner, außer
    /// <see cref="ArrowAtSource"/> ist gesetzt (dann Pfeil).</summary>
    // EN: End treatment at the source end; null = none unless
    // <see cref="ArrowAtSource"/> is set (then an arrowhead).
    public LineEnd? SourceEnd { get; set; }

    /// <summary>Abschluss am Ziel-Ende.</summary>
    // EN: End treatment at the target end.
    public LineEnd? TargetEnd { get; set; }

    /// <summary>Horizontaler Prozentbruch der Zielform (0..1), der den Endpunkt
    /// definiert, wo die Linie an der Zielform ankommt. Sind beide Brüche des
    /// Ziels gesetzt, ersetzt der Punkt den <see cref="TargetGlue"/>-Knoten.
    /// Zählt an der Formgröße ab — ein Punkt außerhalb des Objekts ist
    /// erlaubt.</summary>
    // EN: Horizontal percent fraction (0..1) of the target form defining where
    // the line arrives at the target. With both target fractions set, the point
    // replaces the <see cref="TargetGlue"/> node. Counts from the form size; a
    // point outside the object is allowed.
    public double? TargetOffsetXFraction { get; set; }

    /// <summary>Vertikaler Prozentbruch der Zielform (0..1) wie oben.</summary>
    // EN: Vertical percent fraction of the target form (0..1) as above.
    public double? TargetOffsetYFraction { get; set; }

    /// <summary>Optionaler Name eines Verbindungspunkts am Ziel-Objekt.</summary>
    // EN: Optional name of a connection point on the target object.
    public string? TargetConnectionPointName { get; set; }

    /// <summary>Horizontaler Prozentbruch der Quellform (0..1); sinngemäß wie
    /// beim Ziel.</summary>
    // EN: Horizontal percent fraction of the source form (0..1); analogous to
    // the target.
    public double? SourceOffsetXFraction { get; set; }

    /// <summary>Vertikaler Prozentbruch der Quellform (0..1) wie oben.</summary>
    // EN: Vertical percent fraction of the source form (0..1) as above.
    public double? SourceOffsetYFraction { get; set; }

    /// <summary>Wie <see cref="TargetConnectionPointName"/>, aber am Quell-Ende.</summary>
    // EN: As <see cref="TargetConnectionPointName"/> but on the source end.
    public string? SourceConnectionPointName { get; set; }

    /// <summary>Meldet, ob die letzte Auflösung (siehe
    /// <see cref="Resolve(IEnumerable{LayoutObject})"/>) einen Pfad ergeben hat.</summary>
    // EN: Reports whether the last resolution (see
    // <see cref="Resolve(IEnumerable{LayoutObject})"/>) produced a path.
    public bool IsResolved { get; private set; }

    /// <summary>Grund des letzten Scheiterns der Auflösung; bei Erfolg leer.</summary>
    // EN: The reason the last resolution failed; empty after a success.
    public string UnresolvedReason { get; private set; } = string.Empty;

    /// <summary>Die aufgelösten Linienpunkte (absolut, am Papier).</summary>
    // EN: The resolved line points (absolute, on the page).
    public IReadOnlyList<(double X, double Y)> ResolvedPoints
    {
        get
        {
            IReadOnlyList<(double X, double Y)> result;
            // The frame position is added back on every read, so moving the frame after resolution
            // moves the returned points too. Each read builds a new list.
            if (resolvedPoints.Count != 0)
            {
                var translated = new List<(double X, double Y)>();
                translated.AddRange(System.Linq.Enumerable.Select(resolvedPoints, ToAbsolute));
                result = new A.a<(double X, double Y)>(translated);
                return result;
            }

            result = Array.Empty<(double X, double Y)>();
            return result;
        }
    }

    /// <summary>Ob <see cref="ResolvedPoints"/> als kubischer Pfadzug (Bézier mit
    /// den Punkten als Kontrollpunkten) statt als Geradenzug zu lesen ist.</summary>
    // EN: Whether <see cref="ResolvedPoints"/> read as a cubic path (Bézier with
    // the points as control points) instead of a straight polyline.
    public bool ResolvedIsCurve
    {
        get
        {
            return resolvedIsCurve;
        }
    }

    /// <summary>Sucht Quelle und Ziel unter den Geschwister-Objekten und berechnet
    /// den Pfad; setzt dabei Position und Größe des Rahmens. Gibt
    /// <see langword="false"/> zurück und setzt <see cref="UnresolvedReason"/>,
    /// wenn keine Linie entstehen kann.</summary>
    // EN: Looks up source and target among the sibling objects and computes the
    // path, setting the frame's position and size. Returns false and sets
    // <see cref="UnresolvedReason"/> when no line can be produced.
    public bool Resolve(IEnumerable<LayoutObject> siblings)
    {
        // A null siblings argument throws before the reset, so the previous resolution survives.
        System.ArgumentNullException.ThrowIfNull(siblings, LayoutStringTable.mg());

        // State is cleared before any check, so every failed call leaves IsResolved false and Draw
        // draws nothing. X, Y and FrameSize are set only on success, so after a failure they keep
        // their previous values.
        resolvedPoints = Array.Empty<(double, double)>();
        resolvedIsCurve = false;
        IsResolved = false;

        if (string.IsNullOrEmpty(SourceName) || string.IsNullOrEmpty(TargetName))
        {
            UnresolvedReason = LayoutStringTable.mH();
            return false;
        }

        // The comparison is ordinal, so names differing only in case count as different objects.
        if (string.Equals(SourceName, TargetName, StringComparison.Ordinal))
        {
            UnresolvedReason = LayoutStringTable.mh() + SourceName + LayoutStringTable.mI();
            return false;
        }

        LayoutObject? source = null;
        LayoutObject? target = null;
        foreach (var sibling in siblings)
        {
            // Other connectors are skipped, including this one, so a connector can never attach to
            // another connector.
            if (ReferenceEquals(sibling, this))
            {
                continue;
            }

            if (sibling is ConnectorFrame)
            {
                continue;
            }

            var name = sibling.FrameName;
            if (name is null)
            {
                continue;
            }

            // The first sibling with a matching name wins, and later duplicates are ignored. The
            // continue stops one sibling from filling both ends, which the equal-name check above
            // already rules out.
            if (source is null && string.Equals(name, SourceName, StringComparison.Ordinal))
            {
                source = sibling;
                continue;
            }

            if (target is null && string.Equals(name, TargetName, StringComparison.Ordinal))
            {
                target = sibling;
            }
        }

        if (source is null || target is null)
        {
            // If both ends are missing, only the source name is reported.
            var missing = source is null ? SourceName! : TargetName!;
            UnresolvedReason = LayoutStringTable.mi() + missing + LayoutStringTable.mJ();
            return false;
        }

        // The offset path is used if either end has both of its fractions set. The other end then
        // falls back to its glue point. Routing and Gap are ignored, and the result is a straight
        // two-point path that is never a curve.
        var path = (TargetOffsetXFraction is not null && TargetOffsetYFraction is not null)
            || (SourceOffsetXFraction is not null && SourceOffsetYFraction is not null)
            ? ConnectorFrame.OffsetPath(
                ConnectorFrame.ToBox(source),
                SourceGlue,
                SourceOffsetXFraction,
                SourceOffsetYFraction,
                ConnectorFrame.ToBox(target),
                TargetGlue,
                TargetOffsetXFraction,
                TargetOffsetYFraction)
            : ConnectorGeometry.Route(
                ConnectorFrame.ToBox(source), SourceGlue,
                ConnectorFrame.ToBox(target), TargetGlue,
                Routing, Gap);
        var bounds = ConnectorGeometry.Bounds(path);
        if (!bounds.HasValue)
        {
            UnresolvedReason = LayoutStringTable.mj();
            return false;
        }

        var box = bounds.Value;
        // Points are stored relative to the bounds origin. For example, with box X 100 and Y 50,
        // the path point (160, 90) is stored as (60, 40).
        X = box.X;
        Y = box.Y;
        FrameSize = new Size(box.W, box.H);
        IReadOnlyList<(double X, double Y)> rel;
        var relative = new List<(double X, double Y)>();
        relative.AddRange(System.Linq.Enumerable.Select(path.Points, p =>
                new ValueTuple<double, double>(p.X - box.X, p.Y - box.Y)));
        rel = new A.a<(double X, double Y)>(relative);
        resolvedPoints = rel;
        resolvedIsCurve = path.IsCurve;
        IsResolved = true;
        UnresolvedReason = string.Empty;
        return true;
    }

    private static ConnectorGeometry.Box ToBox(LayoutObject p)
    {
        return new ConnectorGeometry.Box(
            p.X,
            p.Y,
            p.FrameSize.Width,
            p.FrameSize.Height);
    }

    private static ConnectorGeometry.ConnectorPath OffsetPath(
        ConnectorGeometry.Box source,
        GluePoint sourceGlue,
        double? offsetXFraction,
        double? offsetYFraction,
        ConnectorGeometry.Box target,
        GluePoint targetGlue,
        double? targetOffsetXFraction,
        double? targetOffsetYFraction)
    {
        if (!source.IsFinite || !target.IsFinite)
        {
            return new ConnectorGeometry.ConnectorPath(Array.Empty<(double, double)>(), false);
        }

        // Fractions are not clamped. For example, with X 10, W 100 and a fraction of 0.25, the
        // point lands at X 35. A fraction of 1.5 lands at X 160, outside the shape.
        var sourcePoint = offsetXFraction is not null && offsetYFraction is not null
            ? (
                X: source.X + source.W * offsetXFraction.Value,
                Y: source.Y + source.H * offsetYFraction.Value)
            : ConnectorGeometry.GluePointOf(
                source,
                sourceGlue == default ? GluePoint.Center : sourceGlue);
        var targetPoint = targetOffsetXFraction is not null && targetOffsetYFraction is not null
            ? (
                X: target.X + target.W * targetOffsetXFraction.Value,
                Y: target.Y + target.H * targetOffsetYFraction.Value)
            : ConnectorGeometry.GluePointOf(
                target,
                targetGlue == default ? GluePoint.Center : targetGlue);
        return new ConnectorGeometry.ConnectorPath(
            new A.A<(double X, double Y)>(new[] { sourcePoint, targetPoint }),
            false);
    }

    /// <inheritdoc/>
    public override LayoutObject Clone()
    {
        // Resolved points and IsResolved are not copied, so a clone draws nothing until Resolve is
        // called on it. StrokeColor is assigned by reference, so the clone shares the same list
        // instance.
        var clone = new ConnectorFrame
        {
            SourceName = SourceName,
            TargetName = TargetName,
            SourceGlue = SourceGlue,
            TargetGlue = TargetGlue,
            Routing = Routing,
            Gap = Gap,
            StrokeColor = StrokeColor,
            LineWidth = LineWidth,
            Dash = Dash,
            ArrowAtTarget = ArrowAtTarget,
            ArrowAtSource = ArrowAtSource,
            ArrowSize = ArrowSize,
            SourceEnd = SourceEnd,
            TargetEnd = TargetEnd,
            TargetOffsetXFraction = TargetOffsetXFraction,
            TargetOffsetYFraction = TargetOffsetYFraction,
            TargetConnectionPointName = TargetConnectionPointName,
            SourceOffsetXFraction = SourceOffsetXFraction,
            SourceOffsetYFraction = SourceOffsetYFraction,
            SourceConnectionPointName = SourceConnectionPointName,
        };
        // Members of the base class are copied here rather than in the initializer.
        CopyBaseTo(clone);
        return clone;
    }

    /// <inheritdoc/>
    public override LayoutResult Layout(Size available)
    {
        // The size reported is whatever Resolve last set, and the available space is ignored.
        return new LayoutResult(FrameSize, FrameSize, null);
    }

    /// <inheritdoc/>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        System.ArgumentNullException.ThrowIfNull(canvas, LayoutStringTable.gB());

        // At least two points are required because the end drawing below reads the last two points
        // and the first two points.
        if (!IsResolved || resolvedPoints.Count < 2)
        {
            return;
        }

        // The stored points are relative to the frame, so both the origin and the frame position
        // are added.
        var ox = originX + X;
        var oy = originY + Y;
        // A non-finite origin or line width skips drawing completely rather than drawing a partial
        // line.
        if (!double.IsFinite(ox) || !double.IsFinite(oy) || !double.IsFinite(LineWidth))
        {
            return;
        }

        List<(double X, double Y)> points = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(resolvedPoints, p => new ValueTuple<double, double>(ox + p.X, oy + p.Y)));

        // A non-finite Opacity is treated as fully opaque.
        var opacity = double.IsFinite(Opacity) ? Opacity : 1.0;
        // Save and Restore are called only when opacity or dash changes canvas state. The Restore
        // at the end is guarded by the same flag.
        var styled = opacity != 1.0 || Dash != TableLineDash.Solid;
        if (styled)
        {
            canvas.Save();
            if (opacity != 1.0)
            {
                canvas.SetOpacity(opacity);
            }

            if (Dash != TableLineDash.Solid)
            {
                var style = new TableLineStyle(LineWidth, null, Dash);
                canvas.SetDashPattern(style.DashPattern(), 0.0);
            }
        }

        // When StrokeColor is null, a single grey component of 0 is used, which the property
        // comment describes as black.
        var color = StrokeColor ?? new A.B<double>(0.0);
        canvas.SetStrokeColor(color);
        canvas.SetLineWidth(LineWidth);
        // A cubic path of exactly four points is stroked as given. Every other path goes through
        // LineEndRenderer.Shorten with SourceEnd and TargetEnd only, so ArrowAtTarget and
        // ArrowAtSource never change the stroked length.
        List<(double X, double Y)> stroke = resolvedIsCurve && points.Count == 4
            ? points
            : System.Linq.Enumerable.ToList(LineEndRenderer.Shorten(points, SourceEnd, TargetEnd));
        canvas.MoveTo(stroke[0].X, stroke[0].Y);
        // A curve needs exactly four points: the start, two control points and the end.
        if (resolvedIsCurve && stroke.Count == 4)
        {
            canvas.CurveTo(
                stroke[1].X, stroke[1].Y,
                stroke[2].X, stroke[2].Y,
                stroke[3].X, stroke[3].Y);
        }
        else
        {
            for (var index = 1; index < stroke.Count; index++)
            {
                canvas.LineTo(stroke[index].X, stroke[index].Y);
            }
        }

        canvas.StrokePath();

        // End shapes use the unshortened points, and their direction comes from the last two
        // points. For a curve that second point is a control point, which is the direction of the
        // curve's tangent at that end. TargetEnd takes precedence over ArrowAtTarget.
        var targetEnd = TargetEnd;
        if (targetEnd is not null)
        {
            LineEndRenderer.Draw(
                canvas,
                points[points.Count - 1],
                points[points.Count - 2],
                targetEnd.Value,
                color,
                LineWidth);
        }
        else if (ArrowAtTarget)
        {
            this.DrawArrowhead(canvas, points[points.Count - 1], points[points.Count - 2], color);
        }

        var sourceEnd = SourceEnd;
        if (sourceEnd is not null)
        {
            LineEndRenderer.Draw(
                canvas,
                points[0],
                points[1],
                sourceEnd.Value,
                color,
                LineWidth);
        }
        else if (ArrowAtSource)
        {
            this.DrawArrowhead(canvas, points[0], points[1], color);
        }

        if (styled)
        {
            canvas.Restore();
        }
    }

    private void DrawArrowhead(
        IZeichenflaeche canvas,
        (double X, double Y) tip,
        (double X, double Y) from,
        IReadOnlyList<double> farbe)
    {
        // A non-finite, zero or negative ArrowSize draws no head.
        var arrowSize = double.IsFinite(ArrowSize) ? Math.Max(0.0, ArrowSize) : 0.0;
        if (arrowSize <= 0.0)
        {
            return;
        }

        var dx = tip.X - from.X;
        var dy = tip.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A segment of near-zero length has no usable direction, so no head is drawn.
        if (!double.IsFinite(length) || length < 1e-9)
        {
            return;
        }

        var ux = dx / length;
        var uy = dy / length;
        // The base sits ArrowSize back along the segment, with half-width 0.4 × ArrowSize. For
        // example, with tip (100, 0), from (0, 0) and size 8, the base is (92, 0) and the corners
        // are (92, 3.2) and (92, −3.2).
        var baseX = tip.X - ux * arrowSize;
        var baseY = tip.Y - uy * arrowSize;
        var half = arrowSize * 0.4;
        // The fill colour is set on the canvas and is not reset afterwards.
        canvas.SetFillColor(farbe);
        canvas.MoveTo(tip.X, tip.Y);
        // (-uy, ux) is the unit perpendicular to the segment, giving the two base corners on
        // opposite sides.
        canvas.LineTo(baseX - uy * half, baseY + ux * half);
        canvas.LineTo(baseX + uy * half, baseY - ux * half);
        canvas.ClosePath();
        canvas.FillPath();
    }

    /// <summary>Zeigt an, ob <see cref="resolvedPoints"/> einen kubischen
    /// Pfadzug statt eines Geradenzugs beschreibt.</summary>
    // EN: Indicates whether <see cref="resolvedPoints"/> describes a cubic path
    // instead of a straight polyline.
    private bool resolvedIsCurve;

    private (double X, double Y) ToAbsolute((double X, double Y) point)
    {
        return new ValueTuple<double, double>(this.X + point.X, this.Y + point.Y);
    }
}
