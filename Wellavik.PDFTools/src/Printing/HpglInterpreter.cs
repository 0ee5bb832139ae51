using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Printing;

/// <summary>
/// Interprets HP-GL/2 plotter code into device-independent printing operations.
/// </summary>
/// <remarks>
/// HP-GL/2 describes plotter strokes: pen moves, lines, arcs, polygons, character labels
/// and coordinate windows. Every command is translated into HpglOp operations.
/// </remarks>
internal static class HpglInterpreter
{
    private const double PtPerUnit = 0.07086614173228346; // 0.025 mm plotter unit in points
    private const double MmToPt = 2.834645669291339;
    private const double CmToPt = 28.346456692913385;
    private const double DefaultLineWidthPt = 1.0;
    private const double DefaultLabelSizePt = 10.0;
    // Default plotting-area limits P1 and P2 in plotter units.
    private const double DefaultFrameWidthPlu = 10160.0;
    private const double DefaultFrameHeightPlu = 7620.0;
    // Default chord angle for arc (AA/AR) and wedge (WG/EW) approximation, in
    // degrees of arc per straight segment.
    private const double DefaultChordDeg = 5.0;
    // Smallest chord angle HP-GL/2 accepts; smaller values are raised to it.
    private const double MinChordDeg = 0.5;

    // Default pen colors as RGB fractions, indexed by pen number.
    private static readonly double[][] PenPalette =
    [
        new double[] { 0, 0, 0 },
        new double[] { 0, 0, 0 },
        new double[] { 0.8, 0, 0 },
        new double[] { 0, 0.55, 0 },
        new double[] { 0, 0, 0.85 },
        new double[] { 0, 0.6, 0.6 },
        new double[] { 0.7, 0, 0.7 },
        new double[] { 0.7, 0.6, 0 },
    ];

    // LT line-type patterns: (dash length, gap length), cycled by the line type
    // number; line type 0 or a missing type is solid.
    private static readonly (double Dash, double Gap)[] DashPatterns =
    [
        (6, 4), (2, 3), (8, 3), (2, 2), (10, 4), (4, 6),
    ];

    /// <summary>
    /// Interprets one HP-GL/2 block, starting at <paramref name="pos"/> in <paramref name="data"/>.
    /// </summary>
    /// <remarks>
    /// The block's HP-GL/2 code runs up to the ESC%...A terminator or the end of the job;
    /// <paramref name="pos"/> is advanced past the terminator. Coordinates are placed
    /// around the print position given by <paramref name="originX"/> and
    /// <paramref name="originY"/>.
    /// </remarks>
    public static IReadOnlyList<HpglOp> Run(
        byte[] data,
        ref int pos,
        double originX,
        double originY,
        Action<string, string> note)
    {
        var (blockLength, blockEnd) = FindEnd(data, pos);
        byte[] block = data.AsSpan(pos, blockLength).ToArray();
        pos = blockEnd;
        return Interpret(block, originX, originY, note);
    }

    private static (int BlockLength, int EndPosition) FindEnd(byte[] data, int start)
    {
        for (int i = start; i < data.Length; i++)
        {
            if (data[i] != 0x1B || i + 1 >= data.Length || data[i + 1] != 0x25)
                continue;
            int j = i + 2;
            while (j < data.Length && data[j] != 0x41 && data[j] != 0x1B)
                j++;
            if (j < data.Length && data[j] == 0x41)
                return (i - start, j + 1);
        }
        return (data.Length - start, data.Length);
    }

    private static List<HpglOp> Interpret(byte[] body, double originX, double originY, Action<string, string> note)
    {
        var reportedKinds = new HashSet<string>(StringComparer.Ordinal);
        var ops = new List<HpglOp>();

        // Plotter position in plotter units; relative coordinates resolved against it.
        double curX = 0, curY = 0;
        bool penDown = false;
        bool relativeMode = false;
        double[] penColor = PenPalette[1];
        double lineWidthPt = DefaultLineWidthPt;

        // Coordinate window: P1/P2 anchor points plus the scale in effect.
        HpglRange scale = null; // null = plotter units
        double p1x = 0, p1y = 0, p2x = DefaultFrameWidthPlu, p2y = DefaultFrameHeightPlu;
        // Polygon buffer (PM ... FP/EP).
        bool polygonMode = false;
        var polygon = new List<(double X, double Y)>();
        // Clip window from IW; null = no clipping.
        ClipWindow clipWindow = null;
        var penPercentages = new Dictionary<int, double[]>();
        var penCount = PenPalette.Length;
        // Label character size in points, direction in degrees and origin (LO 1-9).
        double labelSizePt = DefaultLabelSizePt;
        double labelAngleDeg = 0;
        int labelOrigin = 1;
        (double Dash, double Gap)? dashPattern = null;
        int pos = 0;
        while (pos < body.Length)
        {
            byte b = body[pos];
            // Command names are case-insensitive letter pairs; separators are ignored.
            if (b <= ' ')
            {
                pos++;
                continue;
            }
            if (pos + 1 >= body.Length)
                break;
            string name = "" + char.ToUpperInvariant((char)b) + char.ToUpperInvariant((char)body[pos + 1]);
            pos += 2;

            if (name == "LB")
            {
                // LB: label text, terminated by ETX (03). The next command begins
                // at the text's end; the label is placed relative to the plotter
                // position according to the label origin and direction.
                int start = pos;
                while (pos < body.Length && body[pos] != 0x03)
                    pos++;
                var text = Encoding.ASCII.GetString(body, start, pos - start);
                pos = Math.Min(pos + 1, body.Length);
                string safeText = KeepWinAnsiChars(text);
                if (safeText.Length > 0)
                {
                    var (labelX, labelY) = LabelPosition(safeText);
                    ops.Add(new HpglLabelOp(safeText, labelX, labelY, labelSizePt, penColor));
                }
                continue;
            }
            int paramStart = pos;
            while (pos < body.Length && body[pos] != 0x3B)
                pos++;
            string paramText = Encoding.ASCII.GetString(body, paramStart, pos - paramStart);
            if (pos < body.Length)
                pos++;
            var values = ParseNumbers(paramText);
            switch (name)
            {
                case "DT":
                    // Default terminator: no effect, LB labels end at their ETX byte.
                    break;
                case "PT":
                    // Pen thickness: no effect.
                    break;
                case "IN":
                case "DF":
                    // Initialization and defaults: accepted without a state change.
                    break;
                case "VS":
                    // Velocity default: pen speed is invisible in print.
                    break;
                case "PA":
                    relativeMode = false;
                    MoveTo(values, penDown);
                    break;
                case "PR":
                    relativeMode = true;
                    MoveTo(values, penDown);
                    break;
                case "PU":
                    penDown = false;
                    if (values.Count > 0)
                        MoveTo(values, draw: false);
                    break;
                case "PD":
                    penDown = true;
                    if (values.Count > 0)
                        MoveTo(values, draw: true);
                    break;
                case "SP":
                {
                    int pen = values.Count > 0 ? (int)values[0] : 1;
                    if (penPercentages.TryGetValue(pen, out var color))
                        penColor = color;
                    else
                    {
                        int n = (pen % penCount + penCount) % penCount;
                        penColor = PenPalette[n % PenPalette.Length];
                    }
                    break;
                }
                case "PC":
                    if (values.Count == 0)
                        penPercentages.Clear();
                    else
                    {
                        int pen = (int)values[0];
                        if (values.Count >= 4)
                            penPercentages[pen] = new[] { Math.Clamp(values[1] / 255.0, 0, 1), Math.Clamp(values[2] / 255.0, 0, 1), Math.Clamp(values[3] / 255.0, 0, 1) };
                        else
                            penPercentages.Remove(pen);
                    }
                    break;
                case "NP":
                    penCount = values.Count > 0 ? Math.Max(1, (int)values[0]) : PenPalette.Length;
                    break;
                case "PW":
                    if (values.Count > 0 && values[0] > 0)
                        lineWidthPt = values[0] * MmToPt;
                    break;
                case "CI":
                {
                    if (values.Count <= 0)
                        break;
                    double r = values[0] * PtPerUnit;
                    var (cx, cy) = ToPoint(curX, curY);
                    ops.Add(new HpglEllipseOp(cx - r, cy - r, r * 2, r * 2, false, true, lineWidthPt, penColor));
                    break;
                }
                case "EA":
                case "RA":
                {
                    if (values.Count < 2)
                        break;
                    var (startX, startY) = ToPoint(curX, curY);
                    var (endX, endY) = ToPoint(values[0], values[1]);
                    ops.Add(new HpglRectOp(Math.Min(startX, endX), Math.Min(startY, endY), Math.Abs(endX - startX), Math.Abs(endY - startY), name == "RA", name == "EA", lineWidthPt, penColor));
                    break;
                }
                case "PM":
                {
                    int phase = values.Count > 0 ? (int)values[0] : 0;
                    if (phase == 0)
                    {
                        polygonMode = true;
                        polygon = [ToPoint(curX, curY)];
                    }
                    else if (phase == 2)
                        polygonMode = false;
                    break;
                }
                case "FP":
                    if (polygon.Count >= 2)
                        ops.Add(new HpglPolygonOp(polygon.ToArray(), true, false, lineWidthPt, penColor));
                    break;
                case "EP":
                    if (polygon.Count >= 2)
                        ops.Add(new HpglPolygonOp(polygon.ToArray(), false, true, lineWidthPt, penColor));
                    break;
                case "AA":
                    if (values.Count < 3)
                        break;
                    ArcChords(values[0], values[1], values[2], values.Count >= 4 ? values[3] : DefaultChordDeg);
                    break;
                case "AR":
                    if (values.Count < 3)
                        break;
                    ArcChords(curX + values[0], curY + values[1], values[2], values.Count >= 4 ? values[3] : DefaultChordDeg);
                    break;
                case "WG": // Filled wedge: radius, start angle, sweep [, chord angle]
                    if (values.Count < 3)
                        break;
                    WedgeArc(values[0], values[1], values[2], values.Count >= 4 ? values[3] : DefaultChordDeg, true);
                    break;
                case "EW": // Wedge outline (sector)
                    if (values.Count < 3)
                        break;
                    WedgeArc(values[0], values[1], values[2], values.Count >= 4 ? values[3] : DefaultChordDeg, false);
                    break;
                case "LT":
                {
                    if (values.Count > 0 && values[0] != 0)
                    {
                        int pattern = ((((int)values[0] - 1) % DashPatterns.Length) + DashPatterns.Length) % DashPatterns.Length;
                        dashPattern = DashPatterns[pattern];
                    }
                    else
                        dashPattern = null;
                    break;
                }
                case "SI":
                    labelSizePt = values.Count >= 2 ? values[1] * CmToPt : DefaultLabelSizePt;
                    break;
                case "SR":
                    labelSizePt = values.Count >= 2 ? values[1] / 100.0 * (p2y - p1y) * PtPerUnit : DefaultLabelSizePt;
                    break;
                case "DI":
                    // Direction as degrees counterclockwise from the plotter x-axis.
                    labelAngleDeg = values.Count >= 2 ? Math.Atan2(values[1], values[0]) * 180.0 / Math.PI : 0;
                    break;
                case "DR":
                    if (values.Count >= 2)
                    {
                        double dx = values[0] * (p2x - p1x);
                        double dy = values[1] * (p2y - p1y);
                        labelAngleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                    }
                    else
                        labelAngleDeg = 0;
                    break;
                case "LO":
                {
                    int origin = values.Count > 0 ? (int)values[0] : 1;
                    int normalized = ((origin % 10) + 10) % 10;
                    if (normalized >= 1 && normalized <= 9)
                        labelOrigin = normalized;
                    else
                        Note("hpgl2-lo-invalid", $"HP-GL/2 \"LO{origin}\" wird nicht unterstuetzt und uebersprungen.");
                    break;
                }
                case "SC":
                    scale = values.Count >= 4
                        ? new HpglRange(values[0], values[1], values[2], values[3])
                        : null;
                    if (scale is not null && values.Count >= 5 && values[4] != 0)
                        Note("hpgl2-sc-type", "HP-GL/2 \"SC\" mit Skalierungstyp ungleich 0 wird als Typ 0 (linear) behandelt.");
                    break;
                case "IP":
                    if (values.Count >= 4)
                    {
                        p1x = values[0];
                        p1y = values[1];
                        p2x = values[2];
                        p2y = values[3];
                    }
                    else
                    {
                        p1x = 0;
                        p1y = 0;
                        p2x = DefaultFrameWidthPlu;
                        p2y = DefaultFrameHeightPlu;
                    }
                    break;
                case "IR":
                    // P1 and P2 as percentages of the default plotting area.
                    if (values.Count >= 4)
                    {
                        p1x = values[0] / 100.0 * DefaultFrameWidthPlu;
                        p1y = values[1] / 100.0 * DefaultFrameHeightPlu;
                        p2x = values[2] / 100.0 * DefaultFrameWidthPlu;
                        p2y = values[3] / 100.0 * DefaultFrameHeightPlu;
                    }
                    else
                    {
                        p1x = 0;
                        p1y = 0;
                        p2x = DefaultFrameWidthPlu;
                        p2y = DefaultFrameHeightPlu;
                    }
                    break;
                case "IW":
                    if (values.Count >= 4)
                    {
                        double minX = Math.Min(values[0], values[2]), maxX = Math.Max(values[0], values[2]);
                        double minY = Math.Min(values[1], values[3]), maxY = Math.Max(values[1], values[3]);
                        clipWindow = new ClipWindow(minX, minY, maxX, maxY);
                    }
                    else
                        clipWindow = null;
                    break;
                default:
                    Note("hpgl2-" + name, "HP-GL/2-Anweisung \"" + name + "\" wird nicht unterstuetzt und uebersprungen.");
                    break;
            }
        }

        return ops;

        // Reports each kind of message once.
        void Note(string kind, string text)
        {
            if (reportedKinds.Add(kind))
                note(kind, text);
        }

        (double X, double Y) ToPoint(double x, double y)
        {
            double plux = scale is { } range ? range.ToPluX(x, p1x, p2x) : x;
            double pluy = scale is { } rangeY ? rangeY.ToPluY(y, p1y, p2y) : y;
            return (originX + (plux * PtPerUnit), originY - (pluy * PtPerUnit));
        }

        void EmitSegment(double x0, double y0, double x1, double y1)
        {
            if (TryClipSegment(x0, y0, x1, y1, clipWindow, out var cx0, out var cy0, out var cx1, out var cy1) == false)
                return;
            var (x0pt, y0pt) = ToPoint(cx0, cy0);
            var (x1pt, y1pt) = ToPoint(cx1, cy1);
            if (dashPattern is not { } dash)
            {
                ops.Add(new HpglLineOp(x0pt, y0pt, x1pt, y1pt, lineWidthPt, penColor));
                return;
            }
            double length = Math.Sqrt(((x1pt - x0pt) * (x1pt - x0pt)) + ((y1pt - y0pt) * (y1pt - y0pt)));
            if (length <= 0 || !double.IsFinite(length))
                return;
            double dirX = (x1pt - x0pt) / length;
            double dirY = (y1pt - y0pt) / length;
            double walked = 0;
            bool inRun = true;
            while (walked < length)
            {
                double step = Math.Min(inRun ? dash.Dash : dash.Gap, length - walked);
                if (inRun && step > 0)
                    ops.Add(new HpglLineOp(
                        x0pt + (dirX * walked),
                        y0pt + (dirY * walked),
                        x0pt + (dirX * (walked + step)),
                        y0pt + (dirY * (walked + step)),
                        lineWidthPt,
                        penColor));
                double next = walked + step;
                if (step <= 0 || next <= walked)
                    break;
                walked = next;
                inRun = !inRun;
            }
        }

        void MoveTo(IReadOnlyList<double> values, bool draw)
        {
            for (int i = 0; i + 1 < values.Count; i += 2)
            {
                double nx = relativeMode ? curX + values[i] : values[i];
                double ny = relativeMode ? curY + values[i + 1] : values[i + 1];
                if (polygonMode)
                {
                    // Polygon points are buffered, not drawn, until FP/EP.
                    curX = nx;
                    curY = ny;
                    polygon.Add(ToPoint(curX, curY));
                }
                else
                {
                    if (draw)
                        EmitSegment(curX, curY, nx, ny);
                    curX = nx;
                    curY = ny;
                }
            }
        }

        /// <summary>
        /// Emits a circular arc around (cx, cy) traced as straight chords from the
        /// plotter position. The chord count is the sweep divided by the chord angle,
        /// at least one; a chord angle outside (0, 90] uses the default and one below
        /// the HP-GL/2 minimum is raised to it. Sweeps beyond a full turn retrace the
        /// same circle, so they are traced as one turn plus the remainder.
        /// </summary>
        void ArcChords(double cx, double cy, double sweepDeg, double chordDeg)
        {
            if (!double.IsFinite(sweepDeg))
                return;
            double radius = Math.Sqrt(((curX - cx) * (curX - cx)) + ((curY - cy) * (curY - cy)));
            if (radius <= 0)
                return;
            if (Math.Abs(sweepDeg) > 360)
                sweepDeg = Math.CopySign(360 + (Math.Abs(sweepDeg) % 360), sweepDeg);
            double startAngle = Math.Atan2(curY - cy, curX - cx);
            double sweepRad = sweepDeg * Math.PI / 180.0;
            double chord = chordDeg > 0 && chordDeg <= 90 ? Math.Max(chordDeg, MinChordDeg) : DefaultChordDeg;
            int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweepDeg) / chord));
            double lastX = curX, lastY = curY;
            for (int i = 1; i <= segments; i++)
            {
                double angle = startAngle + (sweepRad * i / segments);
                var (x, y) = ArcPoint(cx, cy, radius, angle);
                if (penDown)
                    EmitSegment(lastX, lastY, x, y);
                lastX = x;
                lastY = y;
            }
            curX = lastX;
            curY = lastY;
        }

        // A wedge around the plotter position: the center followed by the arc
        // points, emitted as one polygon, filled or outlined.
        void WedgeArc(double radius, double startAngleDeg, double sweepDeg, double chordDeg, bool fill)
        {
            if (!double.IsFinite(sweepDeg))
                return;
            // A wedge covers at most one full turn.
            sweepDeg = Math.Clamp(sweepDeg, -360, 360);
            double chord = chordDeg > 0 && chordDeg <= 90 ? Math.Max(chordDeg, MinChordDeg) : DefaultChordDeg;
            int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweepDeg) / chord));
            var points = new List<(double X, double Y)> { ToPoint(curX, curY) };
            double startAngle = startAngleDeg * Math.PI / 180.0;
            double sweepRad = sweepDeg * Math.PI / 180.0;
            for (int i = 0; i <= segments; i++)
            {
                double angle = startAngle + (sweepRad * i / segments);
                var (x, y) = ArcPoint(curX, curY, radius, angle);
                points.Add(ToPoint(x, y));
            }
            ops.Add(new HpglPolygonOp(points, fill, !fill, lineWidthPt, penColor));
        }

        // Label position: the plotter position shifted by the label origin (LO)
        // within the text's extent, rotated by the label direction.
        (double X, double Y) LabelPosition(string text)
        {
            var (x, y) = ToPoint(curX, curY);
            double width = 0;
            foreach (char c in text)
                width += Standard14Fonts.GlyphWidth(StandardFont.Helvetica, c) / 1000.0 * labelSizePt;
            double height = labelSizePt;
            int column = (labelOrigin - 1) / 3;
            int row = (labelOrigin - 1) % 3;
            double fractionX = column / 2.0;
            double fractionY = row / 2.0;
            double shiftX = -fractionX * width;
            double shiftY = -fractionY * height;
            double angle = labelAngleDeg * Math.PI / 180.0;
            double rotatedX = (shiftX * Math.Cos(angle)) - (shiftY * Math.Sin(angle));
            double rotatedY = (shiftX * Math.Sin(angle)) + (shiftY * Math.Cos(angle));
            return (x + rotatedX, y + rotatedY);
        }
    }

    // HP-GL/2 coordinate values are comma-separated decimals.
    private static List<double> ParseNumbers(string text)
    {
        var values = new List<double>();
        foreach (var part in text.Split(','))
        {
            string trimmed = part.Trim();
            if (trimmed.Length == 0)
                continue;
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                values.Add(value);
        }
        return values;
    }

    // Drops characters the WinAnsi text renderer cannot encode so such glyphs
    // cannot abort the label's rendering.
    private static string KeepWinAnsiChars(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
            if (WinAnsiEncoding.TryEncode(ch, out _))
                sb.Append(ch);
        return sb.ToString();
    }

    // Liang-Barsky clip to window; no window means no clipping.
    private static bool TryClipSegment(double x0, double y0, double x1, double y1, ClipWindow window, out double cx0, out double cy0, out double cx1, out double cy1)
    {
        cx0 = x0;
        cy0 = y0;
        cx1 = x1;
        cy1 = y1;
        if (window is not { } w)
            return true;
        double dx = x1 - x0, dy = y1 - y0;
        double tMin = 0, tMax = 1;
        if (!ClipTest(-dx, x0 - w.MinX, ref tMin, ref tMax)) return false;
        if (!ClipTest(dx, w.MaxX - x0, ref tMin, ref tMax)) return false;
        if (!ClipTest(-dy, y0 - w.MinY, ref tMin, ref tMax)) return false;
        if (!ClipTest(dy, w.MaxY - y0, ref tMin, ref tMax)) return false;
        if (tMin > tMax) return false;
        cx0 = x0 + tMin * dx;
        cy0 = y0 + tMin * dy;
        cx1 = x0 + tMax * dx;
        cy1 = y0 + tMax * dy;
        return true;
    }

    private static bool ClipTest(double p, double q, ref double tMin, ref double tMax)
    {
        if (p == 0) return q >= 0;
        double r = q / p;
        if (p < 0)
        {
            if (r > tMax) return false;
            if (r > tMin) tMin = r;
        }
        else
        {
            if (r < tMin) return false;
            if (r < tMax) tMax = r;
        }
        return true;
    }

    // HP-GL/2 IW: the user clip window.
    private sealed record ClipWindow(double MinX, double MinY, double MaxX, double MaxY);

    // HP-GL/2 SC: user-unit range mapped onto the P1/P2 plotter-unit range.
    private sealed record HpglRange(double X1, double X2, double Y1, double Y2)
    {
        public double ToPluX(double userX, double p1x, double p2x) =>
            X2 != X1 ? p1x + ((userX - X1) / (X2 - X1) * (p2x - p1x)) : p1x;

        public double ToPluY(double userY, double p1y, double p2y) =>
            Y2 != Y1 ? p1y + ((userY - Y1) / (Y2 - Y1) * (p2y - p1y)) : p1y;
    }

    /// <summary>
    /// Point on the circle around (cx, cy) with the given radius at the given angle.
    /// </summary>
    internal static (double X, double Y) ArcPoint(double cx, double cy, double radius, double angleRad)
    {
        return (cx + (radius * Math.Cos(angleRad)), cy + (radius * Math.Sin(angleRad)));
    }
}
