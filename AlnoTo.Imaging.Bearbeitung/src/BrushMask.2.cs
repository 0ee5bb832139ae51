namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Pinsel aus einem oder mehreren Strichen, deren Abdeckung zu 0 bis 1 zusammengesetzt wird.
/// Strich für Strich durchprobt ist der Pinsel bei vielen oder auch nur normalen Strichen
/// zu teuer, daher wird vorab eine Rasterung der Striche gebildet, in der jede
/// Rasterzelle nur die Strichabschnitte referenziert, die durch sie laufen können.
/// </summary>
public sealed record BrushMask : PhotoMask
{
    /// <summary>
    /// Cache der Rasterung. Keine Eigenschaft des Wertes; alle Halter gelten als gleich.
    /// Die gecachte <see cref="Grid" /> wird vor jeder Nutzung auf das Seitenverhältnis geprüft.
    /// </summary>
    private readonly GridHolder _grid = new();

    /// <param name="strokes">Mindestens ein Strich; je ein Einzelpunkt-Strich entspricht einem Kreis.</param>
    public BrushMask(IReadOnlyList<BrushStroke> strokes)
    {
        ArgumentNullException.ThrowIfNull(strokes);
        if (strokes.Count == 0)
        {
            throw new ArgumentException("Ein Pinsel braucht mindestens einen Strich.", nameof(strokes));
        }

        foreach (BrushStroke stroke in strokes)
        {
            ArgumentNullException.ThrowIfNull(stroke, nameof(strokes));
        }

        // The array copy detaches the strokes from later changes to the caller's list.
        Strokes = new ValueList<BrushStroke>(strokes.ToArray());
    }

    public IReadOnlyList<BrushStroke> Strokes { get; }

    private protected override double ShapeCoverage(double u, double v, double aspectRatio)
    {
        // The grid depends on the aspect ratio and is rebuilt when a different ratio comes in.
        Grid grid = _grid.Get(Strokes, aspectRatio);
        double pixelX = u * aspectRatio;
        // -1 means the point lies outside the strokes' bounding box widened by their radii, so no
        // stroke reaches it.
        int cell = grid.CellOf(pixelX, v);
        if (cell < 0)
        {
            return 0;
        }

        List<long>? segments = grid.Cells[cell];
        if (segments is null)
        {
            return 0;
        }

        // Die Einträge einer Zelle sind nach Strichen gruppiert; je Strich zählt der kleinste Abstand.
        double combined = 1;
        int stroke = -1;
        double strokeDistance = double.PositiveInfinity;
        foreach (long entry in segments)
        {
            // This decoding must match the packing in Build.
            int index = (int)(entry >> 32);
            int segment = (int)(entry & 0xFFFFFFFFL);
            // A change of index ends the previous stroke. This relies on Build adding entries in
            // ascending stroke order. A stroke appearing again later in the list would be counted
            // twice.
            if (index != stroke)
            {
                if (stroke >= 0)
                {
                    combined *= 1 - Strokes[stroke].Shape(strokeDistance, aspectRatio);
                }

                stroke = index;
                strokeDistance = double.PositiveInfinity;
            }

            strokeDistance = Math.Min(
                strokeDistance,
                Strokes[index].SegmentDistance(segment, pixelX, v, aspectRatio));
        }

        // The last stroke in the cell is not followed by an index change, so it is flushed here.
        if (stroke >= 0)
        {
            combined *= 1 - Strokes[stroke].Shape(strokeDistance, aspectRatio);
        }

        // Strokes combine as 1 - Π(1 - c), so the result stays in 0 to 1. Example: two strokes at
        // 0.5 each give 0.75.
        return 1 - combined;
    }

    /// <summary>
    /// Rasterung der Striche. Zelle (x,y) liegt an der Position
    /// (y * Columns + x). Einträge tragen den Strichindex in den oberen und den
    /// Abschnittsindex in den unteren 32 Bit und liegen je Zelle in aufsteigender
    /// Strichreihenfolge.
    /// </summary>
    private sealed class Grid
    {
        private const int MaxCellsPerAxis = 256;

        private Grid(double aspect, double minX, double minY,
            double cellSize, int columns, int rows, List<long>?[] cells)
        {
            Aspect = aspect;
            MinX = minX;
            MinY = minY;
            CellSize = cellSize;
            Columns = columns;
            Rows = rows;
            Cells = cells;
        }

        public double Aspect { get; }
        public double MinX { get; }
        public double MinY { get; }
        public double CellSize { get; }
        public int Columns { get; }
        public int Rows { get; }
        public List<long>?[] Cells { get; }

        public static Grid Build(IReadOnlyList<BrushStroke> strokes, double aspect)
        {
            double left = double.PositiveInfinity;
            double top = double.PositiveInfinity;
            double right = double.NegativeInfinity;
            double bottom = double.NegativeInfinity;
            foreach (BrushStroke stroke in strokes)
            {
                // Shape divides by Radius * aspect, so the brush circle has this radius on both
                // axes, including vertically.
                double radius = stroke.Radius * aspect;
                foreach (BrushPoint point in stroke.Points)
                {
                    left = Math.Min(left, point.X * aspect - radius);
                    right = Math.Max(right, point.X * aspect + radius);
                    top = Math.Min(top, point.Y - radius);
                    bottom = Math.Max(bottom, point.Y + radius);
                }
            }

            double span = Math.Max(right - left, bottom - top);
            // The longer axis is split into 256 cells. Example: a span of 2.56 gives a cell size
            // of 0.01.
            double cellSize = span > 0 && double.IsFinite(span) ? span / MaxCellsPerAxis : 1;
            // The clamp keeps at least one cell and caps rounding overshoot at 256.
            int columns = Math.Clamp((int)Math.Ceiling((right - left) / cellSize), 1, MaxCellsPerAxis);
            int rows = Math.Clamp((int)Math.Ceiling((bottom - top) / cellSize), 1, MaxCellsPerAxis);

            // Clamping places widened edges that fall outside into the border cells.
            int Column(double value)
                => Math.Clamp((int)Math.Floor((value - left) / cellSize), 0, columns - 1);
            int Row(double value)
                => Math.Clamp((int)Math.Floor((value - top) / cellSize), 0, rows - 1);

            List<long>?[] cells = new List<long>?[columns * rows];
            for (int index = 0; index < strokes.Count; index++)
            {
                BrushStroke stroke = strokes[index];
                double radius = stroke.Radius * aspect;
                for (int segment = 0; segment < stroke.SegmentCount; segment++)
                {
                    BrushPoint a = stroke.Points[segment];
                    // A single point is a segment of zero length, as in SegmentDistance.
                    BrushPoint b = stroke.Points.Count == 1 ? a : stroke.Points[segment + 1];
                    // The segment's box widened by the radius is conservative. Its cells can hold
                    // entries the stroke does not reach, and the exact test happens in Shape.
                    int lowColumn = Column(Math.Min(a.X, b.X) * aspect - radius);
                    int highColumn = Column(Math.Max(a.X, b.X) * aspect + radius);
                    int lowRow = Row(Math.Min(a.Y, b.Y) - radius);
                    int highRow = Row(Math.Max(a.Y, b.Y) + radius);
                    for (int row = lowRow; row <= highRow; row++)
                    {
                        for (int column = lowColumn; column <= highColumn; column++)
                        {
                            List<long>? list = cells[row * columns + column]
                                ??= new List<long>();
                            // Example: stroke 3, segment 5 packs to 0x0000_0003_0000_0005. The
                            // uint cast keeps the segment from sign-extending into the upper half.
                            list.Add((long)index << 32 | (uint)segment);
                        }
                    }
                }
            }

            return new Grid(aspect, left, top, cellSize, columns, rows, cells);
        }

        public int CellOf(double px, double py)
        {
            double x = (px - MinX) / CellSize;
            double y = (py - MinY) / CellSize;
            // !(x >= 0) also rejects NaN. x == Columns is allowed and maps to the last column
            // below.
            if (!(x >= 0) || !(y >= 0) || x > Columns || y > Rows)
            {
                return -1;
            }

            int column = Math.Min((int)x, Columns - 1);
            int row = Math.Min((int)y, Rows - 1);
            return row * Columns + column;
        }
    }

    /// <summary>
    /// Thread-sicherer Halter der Rasterung. Alle Halter gelten als gleich und haben denselben
    /// Hashcode, damit die Gleichheit der Maske nur von den Strichen abhängt.
    /// </summary>
    private sealed class GridHolder
    {
        private Grid? _grid;

        public Grid Get(IReadOnlyList<BrushStroke> strokes, double aspect)
        {
            // Concurrent callers may each build a grid. Each caller uses its own result, and the
            // last write stays. Alternating aspect ratios rebuild on every switch.
            Grid? grid = Volatile.Read(ref _grid);
            if (grid is null || grid.Aspect != aspect)
            {
                grid = Grid.Build(strokes, aspect);
                Volatile.Write(ref _grid, grid);
            }

            return grid;
        }

        /// <summary>
        /// Every holder compares equal, so the record's generated equality depends on the strokes
        /// only.
        /// </summary>
        public override bool Equals(object? obj) => obj is GridHolder;

        public override int GetHashCode() => 0;
    }
}
