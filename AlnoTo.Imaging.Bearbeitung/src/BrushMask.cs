/*
 * Computes a brush-painted mask's coverage at a point by combining the falloff of each brush
 * stroke whose segments are registered near it. ComputeCoverage asks CacheHolder for a StrokeGrid
 * built for the current aspect ratio, finds the cell that holds the point, and measures distances
 * only to the stroke segments listed in that cell. The grid is rebuilt whenever the aspect ratio
 * differs from the one it was built for, and record copies share the same cache. X coordinates are
 * multiplied by the aspect ratio throughout, so the grid, the query point and the stroke radii all
 * live in one scaled space.
 */
#nullable enable

using System;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Die Bürstenmaske.
/// </summary>
public sealed record BrushMask : PhotoMask, IEquatable<BrushMask>
{
    #region Felder

    /// <summary>
    /// Every CacheHolder equals every other one and hashes to 0, so this cache never changes
    /// whether two masks compare equal.
    /// </summary>
    private readonly CacheHolder spatialIndex = new CacheHolder();
    private readonly IReadOnlyList<BrushStroke> strokes;

    #endregion

    #region Eigenschaften

    /// <inheritdoc/>
    protected override Type EqualityContract => typeof(BrushMask);

    /// <summary>
    /// Die Pinselstriche.
    /// </summary>
    public IReadOnlyList<BrushStroke> Strokes => strokes;

    #endregion

    #region Methoden

    /// <summary>
    /// Erzeugt aus den Pinselstrichen eine <see cref="BrushMask"/>.
    /// </summary>
    /// <param name="strokes">Die Pinselstriche.</param>
    public BrushMask(IReadOnlyList<BrushStroke> strokes)
    {
        // An empty list and null entries are rejected, so every stroke index stored in the grid
        // later refers to a real stroke.
        ArgumentNullException.ThrowIfNull(strokes);
        if (strokes.Count == 0)
        {
            throw new ArgumentException("Die Pinselmaske muss wenigstens einen Pinselstrich enthalten.", nameof(strokes));
        }
        foreach (var strokeItem in strokes)
        {
            ArgumentNullException.ThrowIfNull(strokeItem);
        }
        // ToArray copies the list, so later changes to the caller's list do not alter this mask.
        this.strokes = strokes.ToArray();
    }

    private protected override double ComputeCoverage(double x, double y, double aspectRatio)
    {
        // The first query for an aspect ratio pays for a full grid build, and later queries with
        // the same ratio reuse that grid.
        var index = spatialIndex.GetGrid(Strokes, aspectRatio);
        // The query x is scaled exactly as the grid and the stroke points are scaled, so cell
        // lookup and distances agree.
        var localX = x * aspectRatio;
        var cellIndex = index.CellIndex(localX, y);

        // A result of -1 means the point lies outside the grid, whose bounds already include every
        // stroke's radius, so no stroke reaches it.
        if (cellIndex < 0)
        {
            return 0;
        }

        var strokeIndices = index.Cells[cellIndex];
        // A null cell was never touched by any segment's enlarged bounding box.
        if (strokeIndices is null)
        {
            return 0;
        }

        // Die Einträge einer Zelle sind nach Pinselstrich gruppiert, da sie in der Reihenfolge der Striche eingetragen werden.
        var coverage = 1d;
        // Holds the stroke whose entries are being read, or -1 before the first entry.
        int firstStroke = -1;
        var distance = double.PositiveInfinity;

        foreach (var packed in strokeIndices)
        {
            // The high 32 bits hold the stroke index and the low 32 bits the segment: stroke 2,
            // segment 5 is packed as (2 << 32) | 5 and unpacks back to 2 and 5.
            var strokeIndex = (int)(packed >> 32);
            var segment = (int)(packed & 0xFFFFFFFFL);

            if (strokeIndex != firstStroke)
            {
                // Deckkraft des vorigen Striches einrechnen; die Striche überlagern sich unabhängig voneinander.
                if (firstStroke >= 0)
                {
                    // The previous stroke counts once, using the nearest of its segments in this
                    // cell, so overlapping segments of one stroke do not add up.
                    coverage *= 1d - Strokes[firstStroke].FalloffAt(distance, aspectRatio);
                }

                firstStroke = strokeIndex;
                distance = double.PositiveInfinity;
            }

            distance = Math.Min(distance, Strokes[strokeIndex].SegmentDistance(segment, localX, y, aspectRatio));
        }

        // The loop only closes a stroke when the next one starts, so the last stroke is folded in
        // here.
        if (firstStroke >= 0)
        {
            coverage *= 1d - Strokes[firstStroke].FalloffAt(distance, aspectRatio);
        }

        // coverage is the product of (1 - falloff) over the strokes: falloffs 0.5 and 0.4 give 0.5
        // × 0.6 = 0.3, so the result is 0.7.
        return 1d - coverage;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(@"IDWellavik.Global.Imaging.Bearbeitung.BrushMask");
        stringBuilder.Append(@" { ");

        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');

        return stringBuilder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append(nameof(Strokes));
        builder.Append(" = ");
        builder.Append(Strokes);

        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hashCode = base.GetHashCode();

        hashCode = hashCode * -1521134295 + EqualityComparer<CacheHolder>.Default.GetHashCode(spatialIndex);
        hashCode = hashCode * -1521134295 + EqualityComparer<IReadOnlyList<BrushStroke>>.Default.GetHashCode(Strokes);

        return hashCode;
    }

    /// <inheritdoc/>
    public bool Equals(BrushMask? other) => ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<CacheHolder>.Default.Equals(spatialIndex, other!.spatialIndex) && EqualityComparer<IReadOnlyList<BrushStroke>>.Default.Equals(strokes, other.strokes));

    /// <summary>
    /// Hält das zuletzt erstellte Raster der Pinselstriche vor und erstellt es bei geändertem Seitenverhältnis neu.
    /// </summary>
    private sealed class CacheHolder
    {
        /// <summary>
        /// The last grid built; Volatile reads and writes hand a finished grid to other threads,
        /// and concurrent callers may each build one, with the last write kept.
        /// </summary>
        private StrokeGrid? value;

        public StrokeGrid GetGrid(IReadOnlyList<BrushStroke> strokes, double aspectRatio)
        {
            var grid = Volatile.Read(ref value);
            // Any aspect ratio that is not exactly equal to the grid's Scale triggers a rebuild.
            if (grid is null || grid.Scale != aspectRatio)
            {
                grid = StrokeGrid.Build(strokes, aspectRatio);
                Volatile.Write(ref value, grid);
            }
            return grid;
        }

        public override bool Equals(object? obj) => obj is CacheHolder;

        public override int GetHashCode() => 0;
    }

    /// <summary>
    /// Raster, das jeder Zelle die Segmente der Pinselstriche zuordnet, die sie berühren können.
    /// </summary>
    private sealed class StrokeGrid
    {
        /// <summary>
        /// Caps columns and rows at 256 each, so a grid has at most 65,536 cells.
        /// </summary>
        private const int MaxCells = 256;

        private readonly double scale;
        private readonly double minX;
        private readonly double minY;
        private readonly double cellSize;
        private readonly int columns;
        private readonly int rows;
        /// <summary>
        /// Row-major cells, indexed as row * Columns + column; each non-null list holds packed
        /// stroke/segment entries in stroke order.
        /// </summary>
        private readonly List<long>?[] cells;

        private StrokeGrid(double scale, double minX, double minY, double cellSize, int columns, int rows, List<long>?[] cells)
        {
            this.scale = scale;
            this.minX = minX;
            this.minY = minY;
            this.cellSize = cellSize;
            this.columns = columns;
            this.rows = rows;
            this.cells = cells;
        }

        public double Scale => scale;

        public double MinX => minX;

        public double MinY => minY;

        public double CellSize => cellSize;

        public int Columns => columns;

        public int Rows => rows;

        public List<long>?[] Cells => cells;

        public static StrokeGrid Build(IReadOnlyList<BrushStroke> strokes, double aspectRatio)
        {
            // Starting from the infinities lets the first point set all four bounds.
            GridBounds bounds = default;
            bounds.OriginX = double.PositiveInfinity;
            bounds.OriginY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;

            foreach (var stroke in strokes)
            {
                // The radius is scaled by the aspect ratio on both axes, matching FalloffAt, which
                // divides by Radius * aspectRatio.
                var strokeRadius = stroke.Radius * aspectRatio;
                foreach (var point in stroke.Points)
                {
                    bounds.OriginX = Math.Min(bounds.OriginX, point.X * aspectRatio - strokeRadius);
                    maxX = Math.Max(maxX, point.X * aspectRatio + strokeRadius);
                    bounds.OriginY = Math.Min(bounds.OriginY, point.Y - strokeRadius);
                    maxY = Math.Max(maxY, point.Y + strokeRadius);
                }
            }

            var extent = Math.Max(maxX - bounds.OriginX, maxY - bounds.OriginY);
            // The longer side is split into 256 cells: an x range of 512 and a y range of 128 give
            // a cell size of 2, 256 columns and 64 rows; a zero, infinite or NaN extent falls back
            // to a cell size of 1.
            bounds.CellSize = extent > 0 && double.IsFinite(extent) ? extent / MaxCells : 1;
            bounds.Columns = Math.Clamp((int)Math.Ceiling((maxX - bounds.OriginX) / bounds.CellSize), 1, MaxCells);
            bounds.Rows = Math.Clamp((int)Math.Ceiling((maxY - bounds.OriginY) / bounds.CellSize), 1, MaxCells);

            var cells = new List<long>?[bounds.Columns * bounds.Rows];

            for (var strokeIndex = 0; strokeIndex < strokes.Count; strokeIndex++)
            {
                var stroke = strokes[strokeIndex];
                var strokeRadius = stroke.Radius * aspectRatio;

                for (var segment = 0; segment < stroke.SegmentCount; segment++)
                {
                    var start = stroke.Points[segment];
                    // A one-point stroke has a single segment whose end equals its start.
                    var end = stroke.Points.Count == 1 ? start : stroke.Points[segment + 1];

                    // Each segment is entered into every cell its bounding box covers after
                    // enlarging it by the radius, so a cell may list segments that turn out to be
                    // farther than the radius.
                    var firstColumn = ColumnOf(Math.Min(start.X, end.X) * aspectRatio - strokeRadius, ref bounds);
                    var lastColumn = ColumnOf(Math.Max(start.X, end.X) * aspectRatio + strokeRadius, ref bounds);
                    var firstRow = RowOf(Math.Min(start.Y, end.Y) - strokeRadius, ref bounds);
                    var lastRow = RowOf(Math.Max(start.Y, end.Y) + strokeRadius, ref bounds);

                    for (var row = firstRow; row <= lastRow; row++)
                    {
                        for (var column = firstColumn; column <= lastColumn; column++)
                        {
                            // Strokes are visited in ascending order, which keeps each cell's
                            // entries grouped by stroke as ComputeCoverage expects.
                            var cellIndex = row * bounds.Columns + column;
                            (cells[cellIndex] ??= new List<long>()).Add((long)strokeIndex << 32 | (uint)segment);
                        }
                    }
                }
            }

            return new StrokeGrid(aspectRatio, bounds.OriginX, bounds.OriginY, bounds.CellSize, bounds.Columns, bounds.Rows, cells);
        }

        public int CellIndex(double x, double y)
        {
            var column = (x - MinX) / CellSize;
            var row = (y - MinY) / CellSize;

            // The negated >= checks also reject NaN; a value equal to Columns or Rows, the far
            // edge, is still accepted and clamped into the last cell below.
            if (!(column >= 0) || !(row >= 0) || column > Columns || row > Rows)
            {
                return -1;
            }

            var columnIndex = Math.Min((int)column, Columns - 1);
            return Math.Min((int)row, Rows - 1) * Columns + columnIndex;
        }

        /// <summary>
        /// Clamping keeps a segment's cell range inside the grid even where rounding puts an edge
        /// just outside it.
        /// </summary>
        private static int ColumnOf(double x, ref GridBounds bounds) => Math.Clamp((int)Math.Floor((x - bounds.OriginX) / bounds.CellSize), 0, bounds.Columns - 1);

        private static int RowOf(double y, ref GridBounds bounds) => Math.Clamp((int)Math.Floor((y - bounds.OriginY) / bounds.CellSize), 0, bounds.Rows - 1);

        [StructLayout(LayoutKind.Auto)]
        private struct GridBounds
        {
            public double OriginX;
            public double CellSize;
            public int Columns;
            public double OriginY;
            public int Rows;
        }
    }

    #endregion

    /// <summary>
    /// Used by record with expressions; the copy shares the stroke array and the grid cache with
    /// the original.
    /// </summary>
    private BrushMask(BrushMask original) : base(original)
    {
        spatialIndex = original.spatialIndex;
        strokes = original.strokes;
    }
    }
