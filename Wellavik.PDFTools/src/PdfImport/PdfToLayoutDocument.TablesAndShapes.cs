/*
 * Rebuilds parts of a converted PDF page as layout objects: tables from a ruling grid or from
 * extracted table cells, vector shapes from painted paths, and text frames from runs grouped into
 * paragraphs. Every builder subtracts the page origin x0, y0 from page coordinates before placing
 * an object on the LayoutPage. Runs placed into a ruling table are flagged in the caller's
 * consumed array. AddParagraphs records each frame in drawOrder and collects internal link targets
 * in linkCarriers, and ApplyDrawOrder later uses drawOrder to reorder objects already added to the
 * page. TryBuildShape chooses among line, polygon, box, ellipse and free path geometry through the
 * helper predicates below.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Rendering;
using Wellavik.PDFTools.Extraction;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>
/// Converts PDF pages into <see cref="LayoutDocument"/> pages for the Wellavik.Layout output pipeline.
/// </summary>
public static partial class PdfToLayoutDocument
{
    #region Tabellen zeichnungsgerüstete Tabellen

    /// <summary>
    /// Builds one TableFrame whose column widths come from the gaps between the grid's column
    /// boundaries, and fills each cell with the unconsumed runs whose position falls inside it.
    /// Rows follow the order of RowY, which RowIndexFor treats as descending, so row 0 lies between
    /// RowY[0] and RowY[1]. A grid with fewer than two boundaries on either axis yields no table.
    /// </summary>
    private static void AddRulingTable(LayoutPage layoutPage, RulingGrid grid,
        List<TextRun> runs, bool[] consumed, double x0, double y0)
    {
        IReadOnlyList<double> colX = grid.ColumnX;
        IReadOnlyList<double> rowY = grid.RowY;
        int columns = colX.Count - 1;
        int rows = rowY.Count - 1;
        if (columns < 1 || rows < 1) { return; }

        // When RowY descends, rowY[0] is its largest value and rowY[^1] its smallest, so the run
        // filter below accepts Y values between them with one unit of tolerance.
        double left = colX[0], right = colX[^1], top = rowY[^1], bottom = rowY[0];
        List<TextRun>?[,] cellTexts = new List<TextRun>?[rows, columns];
        double fontSum = 0; int fontCount = 0;
        // Runs that are already flagged, or that lie more than one unit outside the grid, are
        // skipped; each placed run is flagged so no later pass places it again.
        for (int i = 0; i < runs.Count; i++)
        {
            TextRun run = runs[i];
            if (consumed[i] || run.X < left - 1 || run.X > right + 1
                || run.Y < top - 1 || run.Y > bottom + 1) { continue; }
            int column = ColumnIndexFor(run.X, colX);
            int row = RowIndexFor(run.Y, rowY);
            if (column < 0 || row < 0) { continue; }
            (cellTexts[row, column] ??= []).Add(run);
            consumed[i] = true;
            // A run without a positive visible size counts as 12 in the average, and a grid with
            // no text falls back to 10, so a 9-point run and a zero-size run give (9 + 12) / 2 =
            // 10.5.
            fontSum += run.VisibleFontSize > 0 ? run.VisibleFontSize : 12;
            fontCount++;
        }

        double fontSize = fontCount > 0 ? fontSum / fontCount : 10;
        double[] widths = new double[columns];
        // Each width is at least 1, so a duplicated boundary still gives a usable column.
        for (int i = 0; i < columns; i++) { widths[i] = Math.Max(1, colX[i + 1] - colX[i]); }

        // The table is placed at the first column boundary and rowY[^1], offset by the page
        // origin, with a fixed width equal to the boundary span and a height of 0.
        var table = new TableFrame(widths)
        {
            Sizing = SizingMode.Fixed,
            FrameSize = new Size(Math.Max(1, right - left), 0),
            BorderWidth = 0.5,
            X = left - x0,
            Y = top - y0
        };
        // Every cell uses Helvetica at the averaged size, whatever fonts the runs had.
        var textStyle = new TextStyle(StandardFont.Helvetica, fontSize);
        for (int r = 0; r < rows; r++)
        {
            TableCell[] cells = new TableCell[columns];
            for (int c = 0; c < columns; c++)
            {
                List<TextRun>? runsInCell = cellTexts[r, c];
                if (runsInCell is null || runsInCell.Count == 0)
                {
                    cells[c] = TableCell.Empty();
                }
                else
                {
                    // Runs in a cell are joined in reading order, higher Y first and then left to
                    // right, separated by single spaces.
                    string text = string.Join(" ", runsInCell
                        .OrderByDescending(t => t.Y)
                        .ThenBy(t => t.X)
                        .Select(t => t.Text));
                    cells[c] = new TableCell(new TextFrame(text, textStyle));
                }
                // The background is sampled only at the cell centre, so a fill needs to cover just
                // that point to colour the cell.
                IReadOnlyList<double>? background = BackgroundFor((colX[c] + colX[c + 1]) / 2,
                    (rowY[r] + rowY[r + 1]) / 2, grid.Fills);
                if (background is not null) { cells[c].Background = background; }
            }
            table.AddRow(cells);
        }
        layoutPage.Add(table);
    }

    /// <summary>
    /// Replays nested/later path objects after their containing fills so familiar vector designs
    /// retain their original stacking even when grouping separates text and paths into containers.
    /// </summary>
    private static void ApplyDrawOrder(LayoutPage layoutPage,
        Dictionary<LayoutObject, int> drawOrder)
    {
        // Only objects with a recorded order take part, and all others keep their slots. The
        // recorded objects are sorted by order, with ties kept in page order, and then written
        // back into the same set of slots. For objects at indices 2, 5 and 7 with orders 30, 10
        // and 20, the first pass exchanges slots 2 and 5, the second exchanges slots 5 and 7, and
        // the third finds the order-30 object already at 7.
        var nested = new List<(LayoutObject Object, int Order, int OriginalIndex)>();
        for (int i = 0; i < layoutPage.Objects.Count; i++)
        {
            if (drawOrder.TryGetValue(layoutPage.Objects[i], out int order))
            {
                nested.Add((layoutPage.Objects[i], order, i));
            }
        }
        if (nested.Count < 2) { return; }

        // positions is ascending because nested was filled by walking the page from index 0.
        List<int> positions = [.. nested.Select(static entry => entry.OriginalIndex)];
        List<(LayoutObject Object, int Order, int OriginalIndex)> target =
            [.. nested.OrderBy(static entry => entry.Order).ThenBy(static entry => entry.OriginalIndex)];
        for (int i = 0; i < target.Count; i++)
        {
            int desiredIndex = positions[i];
            // The index is looked up again on every pass because earlier exchanges move objects.
            int currentIndex = IndexOfObject(layoutPage, target[i].Object);
            if (currentIndex < 0 || currentIndex == desiredIndex) { continue; }
            // Swap the two entries so that the objects between them keep their places.
            int low = Math.Min(currentIndex, desiredIndex);
            int high = Math.Max(currentIndex, desiredIndex);
            layoutPage.MoveObject(high, low);
            layoutPage.MoveObject(low + 1, high);
        }
    }

    /// <summary>Returns the colour of the last non-white fill that contains the cell centre,
    /// or null when no such fill exists.</summary>
    private static IReadOnlyList<double>? BackgroundFor(double x, double y,
        IReadOnlyList<CellFill> fills)
    {
        // Every fill is checked with a tolerance of one unit, and a later match overwrites an
        // earlier one, so among overlapping fills the last one listed wins.
        IReadOnlyList<double>? result = null;
        foreach (CellFill fill in fills)
        {
            if (x >= fill.MinX - 1 && x <= fill.MaxX + 1 && y >= fill.MinY - 1 && y <= fill.MaxY + 1
                && !IsNearWhite(fill.Color))
            {
                result = fill.Color;
            }
        }

        return result;
    }

    /// <summary>
    /// Decides by component count: one component is read as grey and three as RGB, each white at
    /// 0.95 or above. Four components count as white only when every component is at most 0.05. Any
    /// other count is never white, so such a fill always colours a cell.
    /// </summary>
    private static bool IsNearWhite(IReadOnlyList<double> color)
    {
        return color.Count switch
        {
            1 => color[0] >= 0.95,
            3 => color[0] >= 0.95 && color[1] >= 0.95 && color[2] >= 0.95,
            4 => color[0] <= 0.05 && color[1] <= 0.05 && color[2] <= 0.05 && color[3] <= 0.05,
            _ => false
        };
    }

    /// <summary>
    /// Maps X to the column whose left boundary, less one unit, it reaches and whose right boundary
    /// it stays below. A value at or past the last interior boundary that matches no interval falls
    /// into the last column: with boundaries 0, 50 and 100, x = 100 gives column 1 and x = 20 gives
    /// column 0.
    /// </summary>
    private static int ColumnIndexFor(double x, IReadOnlyList<double> colX)
    {
        for (int i = 0; i + 1 < colX.Count; i++)
        {
            if (x >= colX[i] - 1 && x < colX[i + 1]) { return i; }
        }
        return x >= colX[^2] ? colX.Count - 2 : -1;
    }

    /// <summary>
    /// Expects descending boundaries and widens each row by one unit on both sides, and the first
    /// match wins. With boundaries 700, 680 and 660, a run at y = 680 lands in row 0 rather than
    /// row 1, and y = 659.5 lands in row 1.
    /// </summary>
    private static int RowIndexFor(double y, IReadOnlyList<double> rowY)
    {
        for (int i = 0; i + 1 < rowY.Count; i++)
        {
            if (y <= rowY[i] + 1 && y > rowY[i + 1] - 1) { return i; }
        }
        return -1;
    }

    #endregion
    #region Rendered vector shapes

    /// <summary>Interprets the fill/stroke intent of a PDF paint operator.</summary>
    private static (bool Fill, bool Stroke) ClassifyPaint(PathPaint paint)
    {
        // Any paint operator other than the five listed yields neither fill nor stroke.
        return paint switch
        {
            PathPaint.Fill or PathPaint.EoFill => (true, false),
            PathPaint.Stroke => (false, true),
            PathPaint.FillStroke or PathPaint.EoFillStroke => (true, true),
            _ => (false, false)
        };
    }

    /// <summary>Preserves a closed axis-aligned box; retains closed triangular/polygon paths as
    /// exact polygons and other paths as multi-subpath even-odd/non-zero path geometry.</summary>
    private static ShapeFrame? TryBuildShape(PathDisplayOp path, bool fill, bool stroke,
        double x0, double y0, bool fillIsGradient)
    {
        // Colours are resolved only for the parts the operator paints, and a path with no usable
        // colour and no gradient fill produces no shape. A gradient fill without a device colour
        // still builds the geometry and leaves FillColor null.
        IReadOnlyList<double>? fillColor = fill ? DeviceColor(path.State.FillColor) : null;
        IReadOnlyList<double>? strokeColor = stroke ? DeviceColor(path.State.StrokeColor) : null;
        if (fillColor is null && strokeColor is null && !fillIsGradient) { return null; }
        IReadOnlyList<DisplaySubpath> subpaths = path.Subpaths;
        // Only one open subpath made of one straight segment with finite endpoints takes this
        // branch. Its size is signed, so a line from (10, 20) to (40, 5) has size (30, -15). It
        // uses the stroke colour or, failing that, the fill colour.
        if (subpaths is { Count: 1 } && subpaths[0] is { Closed: false } singleOpen
            && singleOpen.Segments is { Count: 1 } && singleOpen.Segments[0] is LineSegment singleLine
            && AllFinite(singleOpen.StartX, singleOpen.StartY, singleLine.X, singleLine.Y))
        {
            // A single open straight segment becomes a stroked line shape.
            return Configure(new ShapeFrame(ShapeKind.Line)
                {
                    X = singleOpen.StartX - x0, Y = singleOpen.StartY - y0,
                    FrameSize = new Size(singleLine.X - singleOpen.StartX,
                        singleLine.Y - singleOpen.StartY)
                }, null, strokeColor ?? fillColor, path.State.LineWidth);
        }

        // Reject all-infinite/NaN geometry like a damaged path instead of emitting an empty visual.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        bool hasCurves = false;
        bool closed = true;
        int subpathCount = 0;
        // The bounds cover start points and segment end points only, so curve control points are
        // not yet included; closed stays true only if every subpath closes.
        foreach (DisplaySubpath subpath in subpaths)
        {
            subpathCount++;
            closed &= EffectivelyClosed(subpath);
            Extend(subpath.StartX, subpath.StartY, ref minX, ref minY, ref maxX, ref maxY);
            foreach (DisplaySegment segment in subpath.Segments)
            {
                hasCurves |= segment is CurveSegment;
                Extend(segment.EndX, segment.EndY, ref minX, ref minY, ref maxX, ref maxY);
            }
        }
        double width = maxX - minX, height = maxY - minY;
        // Extend skips non-finite points, so a path with none left keeps infinite bounds and is
        // rejected here. A single point is rejected too, while a horizontal or vertical line with
        // one zero extent passes.
        if (!AllFinite(minX, minY, width, height) || (width <= 0 && height <= 0)) { return null; }
        // A single closed, straight-edged subpath that is not an exact box becomes a polygon; if
        // fewer than three distinct points remain, classification continues below.
        if (subpathCount == 1 && closed && !hasCurves
            && !IsAxisAlignedRectangle(subpaths[0], minX, minY, maxX, maxY, 0.05))
        {
            List<ValueTuple<double, double>>? polygonPoints =
                BuildPolygonPoints(subpaths[0], minX, minY);
            if (polygonPoints is { Count: >= 3 })
            {
                return Configure(new ShapeFrame(ShapeKind.Polygon)
                {
                    X = minX - x0, Y = minY - y0, FrameSize = new Size(width, height),
                    Points = polygonPoints
                }, fillColor, strokeColor, path.State.LineWidth);
            }
        }
        // Rectangle here means either an exact box or the fallback, and the check below tells them
        // apart, so only the fallback is rebuilt as path segments.
        ShapeKind kind = ClassifyGeometry(subpaths, hasCurves, closed, subpathCount,
            minX, minY, maxX, maxY);
        if (kind == ShapeKind.Rectangle
            && !IsAxisAlignedRectanglePath(subpaths, subpathCount, closed, hasCurves,
                minX, minY, maxX, maxY))
        {
            // Geometry that is not an exact box is kept as path segments within its control-point bounds.
            ExtendByControlPoints(path, ref minX, ref minY, ref maxX, ref maxY);
            // The widened bounds stay in minX through maxY, so the rectangle fallback at the end
            // also uses them when no path segments can be built.
            width = maxX - minX; height = maxY - minY;
            if (AllFinite(minX, minY, width, height) && (width > 0 || height > 0))
            {
                List<ShapePathSegment>? segments = BuildPathSegments(path, minX, minY);
                if (segments != null)
                {
                    // The even-odd rule is kept only for EoFill and EoFillStroke; every other
                    // operator leaves EvenOdd false.
                    return Configure(new ShapeFrame(ShapeKind.Path)
                    {
                        X = minX - x0, Y = minY - y0, FrameSize = new Size(width, height),
                        PathSegments = segments,
                        EvenOdd = path.Paint is PathPaint.EoFill or PathPaint.EoFillStroke
                    }, fillColor, strokeColor, path.State.LineWidth);
                }
            }
        }
        // Reached for exact boxes and ellipses, and for any fallback that could not become a path.
        return Configure(new ShapeFrame(kind)
        {
            X = minX - x0, Y = minY - y0, FrameSize = new Size(width, height)
        }, fillColor, strokeColor, path.State.LineWidth);
    }

    /// <summary>Converts page-space path endpoints to shape-local polygon points, dropping a repeated closing point.</summary>
    private static List<ValueTuple<double, double>>? BuildPolygonPoints(DisplaySubpath sub,
        double minX, double minY)
    {
        // Points are made relative to the bounding-box minimum. A triangle starting at (0, 0) and
        // running through (10, 0) and (5, 8) back to (0, 0) gives four points, and the last one,
        // within 0.01 of the first, is dropped to leave three.
        List<ValueTuple<double, double>> pts = [];
        void add(double x, double y) => pts.Add((x - minX, y - minY));
        add(sub.StartX, sub.StartY);
        foreach (DisplaySegment seg in sub.Segments) { add(seg.EndX, seg.EndY); }
        if (pts.Count >= 2
            && Near(pts[^1].Item1, pts[0].Item1, 0.01) && Near(pts[^1].Item2, pts[0].Item2, 0.01))
        {
            pts.RemoveAt(pts.Count - 1);
        }
        // Fewer than three points describe no area, so null tells the caller to try another shape
        // kind.
        return pts.Count < 3 ? null : pts;
    }

    /// <summary>Classifies a path as an exact axis-aligned box or an ellipse; anything else falls back
    /// to a rectangle that the caller refines into path geometry.</summary>
    private static ShapeKind ClassifyGeometry(IReadOnlyList<DisplaySubpath> subpaths, bool hasCurves,
        bool closed, int subpathCount, double minX, double minY, double maxX, double maxY)
    {
        // An exact box also needs both sides longer than 0.05, so a degenerate box is not labelled
        // Rectangle here.
        if (subpathCount == 1 && closed && !hasCurves
            && (maxX - minX) > 0.05 && (maxY - minY) > 0.05
            && IsAxisAlignedRectangle(subpaths[0], minX, minY, maxX, maxY, 0.05))
        {
            return ShapeKind.Rectangle;
        }
        // A path that is neither a box nor an ellipse still returns Rectangle, and TryBuildShape
        // turns that into path geometry.
        return IsAxisAlignedEllipse(subpaths, minX, minY, maxX, maxY) ? ShapeKind.Ellipse : ShapeKind.Rectangle;
    }

    /// <summary>PDF paths are often left open even when the last segment closes a visual box.</summary>
    private static bool EffectivelyClosed(DisplaySubpath sub)
    {
        // An open subpath counts as closed when its last end point lies within 0.05 of its start
        // on both axes; a subpath with no segments never does.
        if (sub.Closed) { return true; }
        if (sub.Segments.Count == 0) { return false; }
        DisplaySegment last = sub.Segments[^1];
        return Near(last.EndX, sub.StartX, 0.05) && Near(last.EndY, sub.StartY, 0.05);
    }

    /// <summary>Shared exact-box predicate for a single closed, curve-free four-corner rectangle.</summary>
    private static bool IsAxisAlignedRectanglePath(IReadOnlyList<DisplaySubpath> subpaths,
        int subpathCount, bool closed, bool hasCurves, double minX, double minY, double maxX, double maxY)
    {
        // Uses the same conditions as the box test in ClassifyGeometry, so TryBuildShape can tell
        // an exact box from the fallback Rectangle.
        return subpathCount == 1 && closed && !hasCurves
            && (maxX - minX) > 0.05 && (maxY - minY) > 0.05
            && IsAxisAlignedRectangle(subpaths[0], minX, minY, maxX, maxY, 0.05);
    }

    /// <summary>A rectangle starts and ends on its four corners; arbitrary lines/curves do not.</summary>
    private static bool IsAxisAlignedRectangle(DisplaySubpath sub,
        double minX, double minY, double maxX, double maxY, double eps)
    {
        // Only the start point and the segment end points are tested, each against the four
        // corners of the given bounds within eps; both callers exclude curved paths before relying
        // on it.
        bool OnEdge(double x, double y) =>
            (Near(x, minX, eps) || Near(x, maxX, eps)) && (Near(y, minY, eps) || Near(y, maxY, eps));
        if (!OnEdge(sub.StartX, sub.StartY)) { return false; }
        foreach (DisplaySegment seg in sub.Segments)
        {
            if (!OnEdge(seg.EndX, seg.EndY)) { return false; }
        }
        return true;
    }

    /// <summary>Applies rendered colours/stroke width after constructor-enforced ShapeFrame setup.</summary>
    private static ShapeFrame Configure(ShapeFrame frame, IReadOnlyList<double>? fillColor,
        IReadOnlyList<double>? strokeColor, double lineWidth)
    {
        // A line width that is not finite or not positive becomes 1.
        frame.FillColor = fillColor;
        frame.StrokeColor = strokeColor;
        frame.LineWidth = double.IsFinite(lineWidth) && lineWidth > 0 ? lineWidth : 1;
        return frame;
    }

    /// <summary>Represents process colour components as layout RGB/grey; unsupported or invalid spaces omit paint.</summary>
    internal static IReadOnlyList<double>? DeviceColor(DisplayColor color)
    {
        // Pattern colours yield no solid colour. A separation tint becomes a single grey value
        // with the ink inverted, so tint 0.3 gives grey 0.7. Other spaces need one, three or four
        // finite components, each clamped to the range 0 to 1, so [1.2, 0.5, -0.1] becomes [1,
        // 0.5, 0]; any non-finite component drops the colour.
        if (color.Kind == DisplayColorSpaceKind.Pattern) { return null; }
        if (color.Kind == DisplayColorSpaceKind.SeparationTint)
        {
            if (color.Components.Count < 1 || !double.IsFinite(color.Components[0])) { return null; }
            double ink = Math.Clamp(color.Components[0], 0, 1);
            return [1 - ink];
        }
        IReadOnlyList<double> c = color.Components;
        if (c.Count is not 1 and not 3 and not 4) { return null; }
        double[] components = new double[c.Count];
        for (int i = 0; i < c.Count; i++)
        {
            if (!double.IsFinite(c[i])) { return null; }
            components[i] = Math.Clamp(c[i], 0.0, 1.0);
        }
        return components;
    }

    private static void Extend(double x, double y, ref double minX, ref double minY,
        ref double maxX, ref double maxY)
    {
        // Non-finite points are ignored, so they cannot turn the bounds into NaN or infinity.
        if (!double.IsFinite(x) || !double.IsFinite(y)) { return; }
        minX = Math.Min(minX, x); minY = Math.Min(minY, y);
        maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
    }

    private static bool Near(double a, double b, double eps) => Math.Abs(a - b) <= eps;

    private static bool AllFinite(params double[] values)
    {
        foreach (double value in values)
        {
            if (!double.IsFinite(value)) { return false; }
        }
        return true;
    }

    #endregion

    #region Tables

    /// <summary>
    /// Accepts an extracted table as a grid only under two conditions. At least two rows, and at
    /// least 60 percent of RowCount, must have cells in two or more distinct columns. At least two
    /// columns, and at least 60 percent of ColumnCount, must have cells in two or more distinct
    /// rows. For RowCount 5 and ColumnCount 4, three such rows pass (3 &gt;= 3.0) but two such
    /// columns fail (2 &lt; 2.4).
    /// </summary>
    private static bool IsGridTable(ExtractedTable table)
    {
        if (!table.IsTable) { return false; }

        int populatedRows = 0;
        // Each row scans every cell, so the cost grows with RowCount times the number of cells.
        for (int row = 0; row < table.RowCount; row++)
        {
            var columns = new HashSet<int>();
            foreach (ExtractedTableCell cell in table.Cells)
            {
                if (cell.Row == row) { columns.Add(cell.Column); }
            }

            if (columns.Count >= 2) { populatedRows++; }
        }

        // Require most generated columns to be occupied by at least two row bands before
        // rebuilding the block as a TableFrame.
        var columnRows = new Dictionary<int, HashSet<int>>();
        foreach (ExtractedTableCell cell in table.Cells)
        {
            if (!columnRows.TryGetValue(cell.Column, out HashSet<int>? rows))
            {
                rows = []; columnRows[cell.Column] = rows;
            }
            rows.Add(cell.Row);
        }

        int repeatedColumns = columnRows.Values.Count(rows => rows.Count >= 2);

        return populatedRows >= 2 && populatedRows >= table.RowCount * 0.6
            && repeatedColumns >= 2 && repeatedColumns >= table.ColumnCount * 0.6;
    }

    /// <summary>
    /// Places a TableFrame over the area covered by the given runs, with equal column widths and
    /// cell text taken from the extracted table. No runs, or bounds that are not finite, produce
    /// nothing.
    /// </summary>
    private static void AddTable(LayoutPage layoutPage, ExtractedTable table,
        List<TextRun> runs, double x0, double y0)
    {
        double left = double.PositiveInfinity, right = double.NegativeInfinity,
               top = double.PositiveInfinity;
        double fontSum = 0; int fontCount = 0;
        foreach (TextRun run in runs)
        {
            double fs = run.VisibleFontSize > 0 ? run.VisibleFontSize : 12;
            left = Math.Min(left, run.X);
            // The right edge is the run's start plus its advance width scaled by its visible size,
            // so a run at x = 100 with advance 2.5 at 10 points reaches 125; a zero-size run
            // contributes only its start.
            right = Math.Max(right, run.X + run.AdvanceWidth * run.VisibleFontSize);
            top = Math.Min(top, run.Y);
            fontSum += fs; fontCount++;
        }
        // Lay the columns out as equal proportions of the deterministic estimate so a generated
        // table reads as a grid rather than only absolutely-placed fragments.
        if (!AllFinite(left, right, top) || fontCount == 0) { return; }
        double meanFont = fontSum / fontCount;
        double spanWidth = Math.Max(1, right - left);
        // Every column gets the same width, so a 300-unit span over four columns gives columns 75
        // units wide.
        double columnWidth = spanWidth / table.ColumnCount;
        double[] widths = new double[table.ColumnCount];
        Array.Fill(widths, columnWidth);
        var layoutTable = new TableFrame(widths)
        {
            Sizing = SizingMode.Fixed,
            FrameSize = new Size(spanWidth, 0)
        };
        var textStyle = new TextStyle(StandardFont.Helvetica, meanFont);
        for (int r = 0; r < table.RowCount; r++)
        {
            TableCell[] cells = new TableCell[table.ColumnCount];
            for (int c = 0; c < table.ColumnCount; c++)
            {
                // Null or empty cell text gives an empty cell rather than a frame with no text.
                string text = table.CellText(r, c);
                cells[c] = string.IsNullOrEmpty(text)
                    ? TableCell.Empty()
                    : new TableCell(new TextFrame(text, textStyle));
            }
            layoutTable.AddRow(cells);
        }
        // The table's corner is the smallest X and smallest Y among the runs, offset by the page
        // origin.
        layoutTable.X = left - x0;
        layoutTable.Y = top - y0;
        layoutPage.Add(layoutTable);
    }

    #endregion
    #region Paragraphs

    /// <summary>
    /// Groups the page's runs into paragraphs and adds one TextFrame per paragraph to the page,
    /// with an optional link. Runs are visited highest Y first, then left to right. Each run joins
    /// the paragraph FindParagraph returns or starts a new one, carrying its resolved font name,
    /// weight, slant, colour, render mode and language. Frames are added by FirstY, highest first,
    /// then by LeftX, and each frame's FirstOperation is recorded in drawOrder for ApplyDrawOrder.
    /// </summary>
    [SuppressMessage("Major Code Smell", "S3776:Cognitive Complexity of methods should not be too high", Justification = "Paragraph grouping intentionally normalizes PDF text positions before grouping contiguous runs.")]
    private static void AddParagraphs(LayoutPage layoutPage, PdfDocument source, PdfDictionary page,
        double x0, double y0,
        FontTakeover fonts, IReadOnlyList<TextRun> pageRuns, IReadOnlyList<ExtractedLink> links,
        HashSet<ExtractedLink> consumedLinks, int pageIndex,
        List<(int, LayoutObject, int, double?)> linkCarriers, TextStyleLookup textStyles,
        Dictionary<LayoutObject, int> drawOrder, IReadOnlyDictionary<int, string> languages)
    {
        var ordered = pageRuns.OrderByDescending(r => r.Y).ThenBy(r => r.X).ToList();
        // One Layout text object per paragraph in reading order.
        var paragraphs = new List<Paragraph>();
        foreach (TextRun run in ordered)
        {
            string fontName = fonts.ResolveFontName(source.Resolver, page, run);
            (bool bold, bool italic) = ResolveFontStyle(source.Resolver, page, run.FontResource);
            IReadOnlyList<double>? color = textStyles.ColorOf(run);
            var renderMode = textStyles.RenderModeOf(run);
            string? language = LanguageOf(languages, run);
            Paragraph? paragraph = FindParagraph(paragraphs, run);
            if (paragraph is null) { paragraphs.Add(new Paragraph(run, fontName, bold, italic, color, renderMode, language)); continue; }
            paragraph.Append(run, bold, italic, fontName, color, renderMode, language);
        }
        foreach (Paragraph paragraph in paragraphs.OrderByDescending(p => p.FirstY)
            .ThenBy(p => p.LeftX))
        {
            TextFrame frame = paragraph.Build(x0, y0);
            // Each matched link is added to consumedLinks, which is owned by the caller and passed
            // to MatchLink for every paragraph.
            ExtractedLink? overlapping = paragraph.MatchLink(links, consumedLinks);
            if (overlapping is not null)
            {
                consumedLinks.Add(overlapping);
                // An external URL takes precedence, and only a link without one falls back to its
                // destination page index; a link with neither is still marked consumed.
                if (!string.IsNullOrEmpty(overlapping.Url))
                {
                    frame.LinkUrl = overlapping.Url;
                }
                else if (overlapping.DestinationPageIndex is int destinationPage)
                {
                    // Record the internal target so it can be resolved once all pages are converted.
                    linkCarriers.Add((pageIndex, frame, destinationPage, null));
                }
            }
            drawOrder[frame] = paragraph.FirstOperation;
            layoutPage.Add(frame);
        }
    }
    #endregion

}
