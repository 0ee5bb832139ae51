/*
 * Finds table grids on one PDF page from the geometry of its vector paths alone. Extract walks the
 * display list once, turning near axis-aligned path edges into horizontal or vertical rules and
 * visible device-colored fills into CellFill boxes. Rule positions are then merged into clusters,
 * row clusters are split into groups at unusually large gaps, and AddGroupIfValid turns a group
 * into a RulingGrid when enough column lines overlap it. The rule and fill lists are built first
 * and only read by the grouping steps.
 */
using AlnoTo.Layout;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>One filled cell background (rule-delimited table shading).</summary>
/// <param name="MinX">Lower cell edge.</param>
/// <param name="MinY">Lower cell edge.</param>
/// <param name="MaxX">Upper cell edge.</param>
/// <param name="MaxY">Upper cell edge.</param>
/// <param name="Color">Device fill color (grey/RGB/CMYK).</param>
internal sealed record CellFill(double MinX, double MinY, double MaxX, double MaxY, IReadOnlyList<double> Color);

/// <summary>
/// Recovers table grids from RULING — horizontal/vertical segments of display-list path ops.
/// Segment positions are snapped to coordinate clusters (tolerance 2.5 pt); runs of ≥3
/// horizontals whose gaps stay within the typical row spacing (or are bridged by a vertical
/// line) become a <see cref="RulingGrid"/> when at least 3 clustered vertical lines fall
/// within the group. Pure geometry — no text.
/// </summary>
internal static class RulingTableExtractor
{
    /// <summary>
    /// AxisTolerance is the clustering merge distance and the slack on every band and extent test;
    /// MinLineLength is the shortest edge kept as a rule and also the least width of a fill box or
    /// a group's extent.
    /// </summary>
    private const double AxisTolerance = 2.5, MinLineLength = 8;

    public static IReadOnlyList<RulingGrid> Extract(PdfDocument source, int pageIndex)
    {
        // Rules come from filled thin rects (closed subpaths) AND line segments
        // (DisplayListBuilder preserves endpoints with the CTM already applied).
        DisplayList background = DisplayListBuilder.Build(source, pageIndex);
        // Each rule is (Pos, A, B): Pos is the shared coordinate (y for horizontals, x for
        // verticals) and A..B the ascending span on the other axis, as CollectEdge fills them.
        List<(double Pos, double A, double B)> verticals = [], horizontal = [];
        List<CellFill> fills = [];
        foreach (var opRaw in background.Operations)
        {
            // Paths with both alphas at or below 0.001 are invisible and give neither rules nor
            // fills.
            if (opRaw is not PathDisplayOp op || Math.Max(op.State.FillAlpha, op.State.StrokeAlpha) <= 0.001)
            {
                continue;
            }
            // A fill box is recorded only for filled paint with visible alpha and a color
            // DeviceColor maps; the op still goes on to rule collection either way.
            if (op.Paint is PathPaint.Fill or PathPaint.EoFill or PathPaint.FillStroke or PathPaint.EoFillStroke
                && op.State.FillAlpha > 0.001
                && PdfToLayoutDocument.DeviceColor(op.State.FillColor) is { } paintFill)
            {
                // Only subpath starts and segment endpoints are read, so one box surrounds all
                // subpaths of the op.
                double minX = double.PositiveInfinity, minY = minX, maxX = double.NegativeInfinity, maxY = maxX;
                foreach (var sp in op.Subpaths)
                {
                    ExtendFill(sp.StartX, sp.StartY, ref minX, ref minY, ref maxX, ref maxY);
                    foreach (var seg in sp.Segments)
                    {
                        ExtendFill(seg.EndX, seg.EndY, ref minX, ref minY, ref maxX, ref maxY);
                    }
                }
                // Needs at least 8 pt width and 1 pt height; a path with no finite point leaves
                // minX infinite and is skipped.
                if (double.IsFinite(minX) && maxX - minX >= MinLineLength && maxY - minY >= 1)
                {
                    fills.Add(new CellFill(minX, minY, maxX, maxY, paintFill));
                }
            }
            // Filled and stroked paths alike give rules: a thin filled rect yields its long sides
            // as rules, while its short sides fall under MinLineLength.
            foreach (var sp in op.Subpaths)
            {
                double x = sp.StartX, y = sp.StartY;
                foreach (var seg in sp.Segments)
                {
                    CollectEdge(x, y, seg.EndX, seg.EndY, verticals, horizontal);
                    x = seg.EndX;
                    y = seg.EndY;
                }
                if (sp.Closed) // a closed thin rect is the rule representation
                {
                    // The implicit closing edge is added so a rect drawn as three segments plus
                    // close still gives all four sides.
                    CollectEdge(x, y, sp.StartX, sp.StartY, verticals, horizontal);
                }
            }
        }
        // Counts are of distinct clustered positions, so repeated strokes count once; fewer than
        // three of either means no table on the page.
        List<double> xs = Cluster(verticals.Select(v => v.Pos)),
            rows = Cluster(horizontal.Select(h => h.Pos));
        if (xs.Count < 3 || rows.Count < 3)
        {
            return [];
        }
        rows.Sort();
        rows.Reverse(); // descending = top to bottom
        var gaps = new List<double>();
        for (int i = 0; i + 1 < rows.Count; i++)
        {
            gaps.Add(rows[i] - rows[i + 1]);
        }
        double median = Median(gaps);
        var grids = new List<RulingGrid>();
        int groupStart = 0;
        for (int i = 0; i + 1 < rows.Count; i++)
        {
            // A gap splits groups when it exceeds max(3×median, median+30): median 20 gives 60,
            // median 10 gives 40. A vertical rule spanning the gap keeps both sides together.
            bool boundary = rows[i] - rows[i + 1] > Math.Max(median * 3, median + 30)
                && !BridgedByVertical(rows[i], rows[i + 1], verticals);
            // The last pair always closes the current group. With five rows and a boundary at i=1,
            // rows 0–1 form a group (later rejected) and at i=3 rows 2–4 form the next.
            if (boundary || i + 2 == rows.Count)
            {
                int end = boundary ? i : i + 1;
                AddGroupIfValid(rows.GetRange(groupStart, end - groupStart + 1), verticals, horizontal, fills, grids);
                groupStart = i + 1;
            }
        }
        if (groupStart < rows.Count - 1 && grids.Count == 0)
        {
            AddGroupIfValid(rows, verticals, horizontal, fills, grids);
        }
        return grids;
    }

    /// <summary>
    /// Non-finite points are ignored so one bad coordinate cannot spoil the box.
    /// </summary>
    private static void ExtendFill(double x, double y, ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            return;
        }
        minX = Math.Min(minX, x); minY = Math.Min(minY, y);
        maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
    }

    private static void AddGroupIfValid(
        List<double> groupRows,
        List<(double Pos, double A, double B)> verticals,
        List<(double Pos, double A, double B)> horizontal,
        List<CellFill> fills,
        List<RulingGrid> grids)
    {
        if (groupRows.Count < 3)
        {
            return;
        }
        // groupRows is descending, so index 0 is the top y.
        double top = groupRows[0], bottom = groupRows[^1];
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        // The table's x extent is the union of spans of the horizontals inside the row band.
        foreach (var (pos, from, to) in horizontal)
        {
            if (pos >= bottom - AxisTolerance && pos <= top + AxisTolerance)
            {
                minX = Math.Min(minX, from);
                maxX = Math.Max(maxX, to);
            }
        }
        if (!double.IsFinite(minX) || !double.IsFinite(maxX) || maxX - minX < MinLineLength)
        {
            return;
        }
        // Column lines: cluster vertical lines overlapping this row group only.
        var cols = Cluster(verticals.Where(v => v.B >= bottom - AxisTolerance && v.A <= top + AxisTolerance).Select(v => v.Pos))
            .Where(x => x >= minX - AxisTolerance && x <= maxX + AxisTolerance).ToList();
        // Columns must also lie inside that x extent, which drops vertical rules beside the table
        // at the same height.
        if (cols.Count < 3)
        {
            return;
        }
        // A fill belongs to the grid when its center lies inside the x extent and row band.
        var groupFills = fills.Where(f =>
        {
            double cx = (f.MinX + f.MaxX) / 2, cy = (f.MinY + f.MaxY) / 2;
            return cx >= minX - AxisTolerance && cx <= maxX + AxisTolerance && cy >= bottom - AxisTolerance && cy <= top + AxisTolerance;
        }).ToList();
        grids.Add(new RulingGrid(cols, groupRows, groupFills));
    }

    private static void CollectEdge(
        double ax,
        double ay,
        double bx,
        double by,
        List<(double Pos, double A, double B)> verticals,
        List<(double Pos, double A, double B)> horizontal)
    {
        double dx = Math.Abs(bx - ax), dy = Math.Abs(by - ay);
        if (!AllFinite(ax, ay, bx, by))
        {
            return;
        }
        // Edges drifting at most 1 pt and at least 8 pt long count; (10, 100.4)–(60, 100) gives
        // Pos 100.2, span 10..60. Diagonal or short edges are ignored.
        if (dy <= 1 && dx >= MinLineLength)
        {
            horizontal.Add(((ay + by) / 2, Math.Min(ax, bx), Math.Max(ax, bx)));
        }
        else if (dx <= 1 && dy >= MinLineLength)
        {
            verticals.Add(((ax + bx) / 2, Math.Min(ay, by), Math.Max(ay, by)));
        }
    }

    /// <summary>
    /// Any vertical rule covering the whole gap counts, whatever its x position.
    /// </summary>
    private static bool BridgedByVertical(double yTop, double yBottom, List<(double Pos, double A, double B)> verticals)
    {
        foreach (var (_, from, to) in verticals)
        {
            if (from <= yBottom + AxisTolerance && to >= yTop - AxisTolerance)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Greedy pass over sorted finite values: each cluster takes values within 2.5 of its first
    /// member and reports their mean, so 100, 101, 102.4, 103 gives 101.13 and 103.
    /// </summary>
    private static List<double> Cluster(IEnumerable<double> values)
    {
        List<double> sorted = [.. values.Where(double.IsFinite).OrderBy(v => v)];
        var clusters = new List<double>();
        for (int i = 0; i < sorted.Count;)
        {
            double seed = sorted[i], sum = 0;
            int count = 0;
            while (i < sorted.Count && sorted[i] - seed <= AxisTolerance)
            {
                sum += sorted[i]; count++; i++;
            }
            clusters.Add(sum / count);
        }
        return clusters;
    }

    /// <summary>
    /// Returns the element at Count/2 of a sorted copy, the upper middle for even counts; 0 when
    /// empty.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }
        List<double> sorted = [.. values.OrderBy(v => v)];
        return sorted[sorted.Count / 2];
    }

    private static bool AllFinite(params double[] values)
    {
        foreach (var v in values)
        {
            if (!double.IsFinite(v))
            {
                return false;
            }
        }
        return true;
    }
}
