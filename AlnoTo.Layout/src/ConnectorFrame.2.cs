using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout
{
    /// <summary>Verbinder zwischen zwei namentlich bezeichneten Geschwisterrahmen.
    /// Der Weg wird aus den aktuellen Positionen der verbundenen Rahmen aufgelöst
    /// (<see cref="Resolve"/>) und beim Malen als Linie oder Kurve gezeichnet.</summary>
    public sealed class ConnectorFrame : LayoutObject
    {
        /// <summary>Ergebnis des letzten <see cref="Resolve"/>-Laufs (relativ zur eigenen Box);
        /// leer vor dem ersten Lauf oder bei ungelöstem Verbinder.</summary>
        private IReadOnlyList<(double X, double Y)> _points = Array.Empty<(double, double)>();
        /// <summary>
        /// True when the last resolved path is a four-point curve. It is reset at the start of
        /// every Resolve.
        /// </summary>
        private bool _isCurve;

        public ConnectorFrame()
        {
        }

        /// <summary>Name des Start-Rahmens.</summary>
        public string? SourceName { get; set; }

        /// <summary>Name des Ziel-Rahmens.</summary>
        public string? TargetName { get; set; }

        public GluePoint SourceGlue { get; set; }
        public GluePoint TargetGlue { get; set; }
        public ConnectorRouting Routing { get; set; }

        /// <summary>Mindestabstand von den Rahmenkanten beim Weg um die Rahmen herum.</summary>
        public double Gap { get; set; }

        public double LineWidth { get; set; } = 1.0;

        /// <summary>Strichfarbe; null = Schwarz.</summary>
        public IReadOnlyList<double>? StrokeColor { get; set; }

        public TableLineDash Dash { get; set; }

        /// <summary>Pfeilspitze am Ziel; wird nur gemalt, wenn kein <see cref="TargetEnd"/>
        /// gesetzt ist.</summary>
        public bool ArrowAtTarget { get; set; } = true;
        public bool ArrowAtSource { get; set; }
        public double ArrowSize { get; set; } = 8.0;

        /// <summary>Linienende am Verbindungsbeginn; null = keine.</summary>
        public LineEnd? SourceEnd { get; set; }

        /// <summary>Linienende am Verbindungsende; null = keine.</summary>
        public LineEnd? TargetEnd { get; set; }

        /// <summary>Ziel-Ansatzpunkt als Bruchteil der Rahmenbreite/-höhe (0..1); wirkt nur,
        /// wenn X und Y gesetzt sind.</summary>
        public double? TargetOffsetXFraction { get; set; }
        public double? TargetOffsetYFraction { get; set; }

        /// <summary>Anschlusspunkt am Ziel per Name.</summary>
        public string? TargetConnectionPointName { get; set; }

        /// <summary>Ansatzpunkt am Herkunft-Ende als Bruchteil der Herkunft-Box; wirkt nur,
        /// wenn X und Y gesetzt sind.</summary>
        public double? SourceOffsetXFraction { get; set; }
        public double? SourceOffsetYFraction { get; set; }

        /// <summary>Anschlusspunkt am Herkunft-Ende per Name.</summary>
        public string? SourceConnectionPointName { get; set; }

        /// <summary>
        /// Der aufgelöste Weg in Eltern-Koordinaten — siehe <see cref="Resolve"/>; leer vor dem
        /// ersten Lauf oder bei ungelöstem Verbinder.
        /// </summary>
        public IReadOnlyList<(double X, double Y)> ResolvedPoints =>
            _points.Count == 0
                ? Array.Empty<(double, double)>()
                : new List<(double, double)>(
                    _points.Select(p => (X + p.X, Y + p.Y))).AsReadOnly(); // in Eltern-Koordinaten

        /// <summary>Ob der zuletzt aufgelöste Weg eine 4-Punkt-Kurve ist — sonst Polyline.</summary>
        public bool ResolvedIsCurve => _isCurve;

        /// <summary>Ob der letzte <see cref="Resolve"/>-Lauf einen Weg gefunden hat (beide Namen
        /// auf der Seite, zeichenbare Masse).</summary>
        public bool IsResolved { get; private set; }

        /// <summary>Warum der letzte <see cref="Resolve"/>-Lauf nichts geliefert hat; leer bei Erfolg
        /// oder vor dem ersten Lauf.</summary>
        public string UnresolvedReason { get; private set; } = string.Empty;

        /// <summary>
        /// Löst den Weg gegen die Geschwisterrahmen dieser Seite auf und setzt die eigene Box
        /// daraus: Position und FrameSize sind danach die umschriebene Box des aufgelösten Wegs.
        /// <see cref="IsResolved"/> sagt, ob der Lauf einen Weg gefunden hat; muss vor
        /// <see cref="Layout"/>/<see cref="Draw"/> gelaufen sein.
        /// </summary>
        public bool Resolve(IEnumerable<LayoutObject> siblings)
        {
            ArgumentNullException.ThrowIfNull(siblings);
            // Cleared first so every early return leaves IsResolved false and no points. X, Y and
            // FrameSize are not reset, so after a failed run they keep their earlier values. Draw
            // still paints nothing because IsResolved is false.
            _points = Array.Empty<(double, double)>();
            _isCurve = false;
            IsResolved = false;

            // Null and empty names both count as unconnected.
            if (string.IsNullOrEmpty(SourceName) || string.IsNullOrEmpty(TargetName))
            {
                UnresolvedReason = "Der Konnektor ist an keinem Ende verbunden (Start- oder Zielname fehlt).";
                return false;
            }
            // The comparison is ordinal. Equal names are rejected even if two different frames
            // carry that name.
            if (string.Equals(SourceName, TargetName, StringComparison.Ordinal))
            {
                UnresolvedReason = $"Start und Ziel sind derselbe Rahmen ('{SourceName}').";
                return false;
            }

            LayoutObject? start = null, target = null;
            foreach (var s in siblings)
            {
                // Skips itself, other connectors and unnamed frames, so a connector never attaches
                // to another connector. The first frame with each name wins and later duplicates
                // are ignored.
                if (ReferenceEquals(s, this) || s is ConnectorFrame || s.FrameName is null) continue;
                if (start is null && string.Equals(s.FrameName, SourceName, StringComparison.Ordinal))
                    start = s;
                else if (target is null && string.Equals(s.FrameName, TargetName, StringComparison.Ordinal))
                    target = s;
            }
            if (start is null || target is null)
            {
                // When both frames are missing, the source name is the one reported.
                string missing = start is null ? SourceName : TargetName;
                UnresolvedReason = $"Der verbundene Rahmen '{missing}' liegt nicht (mehr) auf dieser Seite — der Konnektor zeichnet nichts.";
                return false;
            }

            // Sobald ein Ende einen vollständigen Bruchteil-Ansatz (X und Y) setzt, gilt der
            // Punkt-zu-Punkt-Weg; sonst das Routing über die Glue-Punkte.
            ConnectorGeometry.ConnectorPath geo;
            // Routing and Gap are ignored on the point-to-point path. A pair with only X or only Y
            // set counts as unset, and that end then uses its glue point.
            if ((TargetOffsetXFraction is not null && TargetOffsetYFraction is not null)
                || (SourceOffsetXFraction is not null && SourceOffsetYFraction is not null))
                geo = PunktWeg(ToBox(start), SourceGlue, SourceOffsetXFraction, SourceOffsetYFraction,
                    ToBox(target), TargetGlue, TargetOffsetXFraction, TargetOffsetYFraction);
            else
                geo = ConnectorGeometry.Route(ToBox(start), SourceGlue, ToBox(target), TargetGlue, Routing, Gap);
            var path = geo;
            var bounds = ConnectorGeometry.Bounds(path);
            if (bounds is null)
            {
                UnresolvedReason = "Die Rahmenmasse ergeben keinen zeichenbaren Weg.";
                return false; // Box degeneriert — der Lauf meldet nicht aufgelöst
            }
            X = bounds.Value.X;
            Y = bounds.Value.Y;
            FrameSize = new Size(bounds.Value.W, bounds.Value.H);
            // Points are stored relative to the bounds corner: with the corner at (10,20), a point
            // (50,80) is kept as (40,60). ResolvedPoints adds X and Y back to give parent
            // coordinates.
            _points = path.Points.Select(p => (p.Item1 - bounds.Value.X, p.Item2 - bounds.Value.Y)).ToList().AsReadOnly();
            _isCurve = path.IsCurve;
            IsResolved = true;
            UnresolvedReason = string.Empty;
            return true;
        }

        private static ConnectorGeometry.Box ToBox(LayoutObject obj) =>
            new(obj.X, obj.Y, obj.FrameSize.Width, obj.FrameSize.Height);

        /// <summary>Der Punkt-zu-Punkt-Weg: je Ende der Bruchteil-Punkt der Box, wenn X und Y
        /// gesetzt sind, sonst der Glue-Punkt des Endes (ohne Glue die Box-Mitte).</summary>
        private static ConnectorGeometry.ConnectorPath PunktWeg(ConnectorGeometry.Box source, GluePoint sourceGlue,
            double? sfx, double? sfy, ConnectorGeometry.Box target,
            GluePoint targetGlue, double? tfx, double? tfy)
        {
            // A non-finite box yields an empty path with no points.
            if (!source.IsFinite || !target.IsFinite)
                return new ConnectorGeometry.ConnectorPath(Array.Empty<(double, double)>(), false);
            // Fractions are measured from the box's X/Y corner and are not clamped. A box at
            // (100,50) sized 200 by 40 with 0.25 and 0.5 gives (150,70). An unset (default) glue
            // point falls back to the centre.
            var a = sfx is not null && sfy is not null
                ? (source.X + source.W * sfx.Value, source.Y + source.H * sfy.Value)
                : ConnectorGeometry.GluePointOf(
                    source, sourceGlue == default ? GluePoint.Center : sourceGlue);
            var b = tfx is not null && tfy is not null
                ? (target.X + target.W * tfx.Value, target.Y + target.H * tfy.Value)
                : ConnectorGeometry.GluePointOf(target,
                    targetGlue == default ? GluePoint.Center : targetGlue);
            // This path is always a straight two-point line, never a curve.
            return new ConnectorGeometry.ConnectorPath(new[] { a, b }, false);
        }

        public override LayoutObject Clone()
        {
            var n = new ConnectorFrame
            {
                SourceName = SourceName, TargetName = TargetName,
                SourceGlue = SourceGlue, TargetGlue = TargetGlue,
                Routing = Routing, Gap = Gap, StrokeColor = StrokeColor,
                LineWidth = LineWidth, Dash = Dash, ArrowAtTarget = ArrowAtTarget,
                ArrowAtSource = ArrowAtSource, ArrowSize = ArrowSize, SourceEnd = SourceEnd,
                TargetEnd = TargetEnd,
                TargetOffsetXFraction = TargetOffsetXFraction,
                TargetOffsetYFraction = TargetOffsetYFraction,
                TargetConnectionPointName = TargetConnectionPointName,
                SourceOffsetXFraction = SourceOffsetXFraction,
                SourceOffsetYFraction = SourceOffsetYFraction,
                SourceConnectionPointName = SourceConnectionPointName,
            };
            CopyBaseTo(n);
            return n; // die Auflösung läuft je Render-Lauf neu (Box ist geklont)
        }

        /// <summary>Der Bedarf ist die aufgelöste Box vom letzten <see cref="Resolve"/>-Lauf;
        /// vor dem ersten Lauf 0.</summary>
        public override LayoutResult Layout(Size available) =>
            new LayoutResult(FrameSize, FrameSize);

        /// <summary>Malt den aufgelösten Weg als Strich, dazu Linienenden bzw. Pfeilspitzen
        /// je Seite.</summary>
        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            // Fewer than two points leave no segment to stroke or to orient an end.
            if (!IsResolved || _points.Count < 2) return; // ungeloest → nichts
            double absX = originX + X, absY = originY + Y;
            if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(LineWidth)) return;

            // Absolutwerte vorab, damit Linienende auf demselben Weg rechnet wie der Stroke.
            var abs = _points.Select(p => (absX + p.X, absY + p.Y)).ToList();

            double opacity = double.IsFinite(Opacity) ? Opacity : 1.0;
            // Save and Restore bracket only the opacity and dash settings. The flag is computed
            // once, so Restore always pairs with Save.
            bool needsSave = opacity != 1.0 || Dash != TableLineDash.Solid;
            if (needsSave) canvas.Save();
            if (opacity != 1.0) canvas.SetOpacity(opacity);
            if (Dash != TableLineDash.Solid)
                canvas.SetDashPattern(new TableLineStyle(LineWidth, null, Dash).DashPattern(), 0);
            // Without a colour, a single 0 component is used, which is black as a grey value.
            var stroke = StrokeColor ?? new double[] { 0 };
            canvas.SetStrokeColor(stroke);
            canvas.SetLineWidth(LineWidth);
            // Linienende: den Strich bis zur Hülle kürzen — der Strich endet hinter dem Pfeil.
            var pts = _isCurve && abs.Count == 4 ? abs : LineEndRenderer.Shorten(abs, SourceEnd, TargetEnd).ToList();
            canvas.MoveTo(pts[0].Item1, pts[0].Item2);
            if (_isCurve && pts.Count == 4)
                canvas.CurveTo(pts[1].Item1, pts[1].Item2, pts[2].Item1, pts[2].Item2, pts[3].Item1, pts[3].Item2);
            else
                for (int i = 1; i < pts.Count; i++) canvas.LineTo(pts[i].Item1, pts[i].Item2);
            canvas.StrokePath();
            // Linienende am Ziel (letztes Segment) / Herkunft (erstes Segment); die Pfeilspitze
            // bleibt als Fallback, wenn kein Ende gesetzt ist.
            if (TargetEnd is { } tEnd)
                LineEndRenderer.Draw(canvas, abs[^1], abs[^2], tEnd, stroke, LineWidth);
            else if (ArrowAtTarget)
                DrawArrow(canvas, abs[^1], abs[^2], stroke);
            // Each end is oriented by its neighbouring point. On a curve that point is the control
            // point, so the end follows the curve's tangent. A set line end replaces the arrow on
            // that side.
            if (SourceEnd is { } sEnd)
                LineEndRenderer.Draw(canvas, abs[0], abs[1], sEnd, stroke, LineWidth);
            else if (ArrowAtSource)
                DrawArrow(canvas, abs[0], abs[1], stroke);
            if (needsSave) canvas.Restore();
        }

        /// <summary>
        /// Draws a filled triangle with its tip at tip, its base sz back along the direction, and a
        /// half-width of 0.4 × sz. Size 8 pointing right at (100,0) gives base corners (92,3.2) and
        /// (92,-3.2).
        /// </summary>
        private void DrawArrow(IZeichenflaeche canvas, (double X, double Y) tip, (double X, double Y) from,
            IReadOnlyList<double> farbe)
        {
            // Im Seiten-Modell (Y aufwärts): Pfeil zeigt von `from` auf `tip`; voll gefüllt.
            double sz = double.IsFinite(ArrowSize) ? Math.Max(0, ArrowSize) : 0.0;
            // A zero, negative or non-finite size draws no arrow.
            if (sz <= 0) return;
            double dx = tip.X - from.X, dy = tip.Y - from.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Coincident points give no direction, so no arrow is drawn.
            if (!double.IsFinite(len) || len < 1e-9) return;
            double ux = dx / len, uy = dy / len; // Einheitsvektor Spitze
            // Basis um sz entlang der Richtung zurück; Flügel senkrecht dazu um ±0,4*sz.
            double w = sz * 0.4;
            double tipBs = tip.X - ux * sz, tipBss = tip.Y - uy * sz;
            // The fill colour is set to the stroke colour and stays set after the arrow.
            canvas.SetFillColor(farbe);
            canvas.MoveTo(tip.X, tip.Y);
            canvas.LineTo(tipBs - uy * w, tipBss + ux * w); // (x1 - dy*w, y1 + dx*w)
            canvas.LineTo(tipBs + uy * w, tipBss - ux * w); // (x1 + dy*w, y1 - dx*w)
            canvas.ClosePath();
            canvas.FillPath();
        }
    }
}
