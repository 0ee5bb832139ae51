using AlnoTo.Imaging;

namespace AlnoTo.Layout;

/// <summary>
/// A grayscale coverage mask of a vector silhouette: one floating point value per sample, 1 inside
/// (fully covered), 0 outside, with partial coverage along the boundary. The mask can be measured
/// with a distance transform, blurred, and drawn as a color plane plus an alpha plane.
/// </summary>
public sealed class SilhouetteRaster
{
    /// <summary>
    /// Maximum dimension, in samples, of one mask: larger areas are rasterized at a proportionally
    /// lower resolution instead.
    /// </summary>
    private const int MaxDimension = 1600;

    /// <summary>Samples per page point when no valid resolution is given, and sample lines per row.</summary>
    private const int DefaultResolution = 4;

    private readonly double originX;
    private readonly double baselineY;
    private readonly double resolution;
    private readonly int width;
    private readonly int height;

    /// <summary>
    /// Row major, width * height values; row zero is the top, so sample y grows downward, unlike
    /// page y.
    /// </summary>
    private readonly float[] coverage;

    private SilhouetteRaster(double originX, double baselineY, double resolution, int width, int height, float[] coverage)
    {
        this.originX = originX;
        this.baselineY = baselineY;
        this.resolution = resolution;
        this.width = width;
        this.height = height;
        this.coverage = coverage;
    }

    /// <summary>The left edge of the raster area in page points.</summary>
    public double OriginX => originX;

    /// <summary>The bottom edge of the raster area in page points.</summary>
    public double OriginY => baselineY;

    /// <summary>The sampling resolution in samples per page point.</summary>
    public double Resolution => resolution;

    /// <summary>The mask width in samples.</summary>
    public int Width => width;

    /// <summary>The mask height in samples.</summary>
    public int Height => height;

    /// <summary>The coverage, row major, row zero at the top of the raster area.</summary>
    public float[] Coverage => coverage;

    /// <summary>The raster area width in page points.</summary>
    public double WidthPoints => width / resolution;

    /// <summary>The raster area height in page points.</summary>
    public double HeightPoints => height / resolution;

    /// <summary>
    /// Rasterizes closed contours onto a grayscale coverage mask of the area starting at
    /// <paramref name="left"/> and <paramref name="bottom"/> with the given width and height in
    /// page points, at <paramref name="resolution"/> samples per point (the default when it is not
    /// a positive finite number), lowered so neither dimension exceeds the maximum sample count.
    /// Coverage follows the nonzero winding rule, or even/odd parity when <paramref name="evenOdd"/>
    /// is set, averaged over four sample lines per row. Returns null for a non-finite or empty area.
    /// </summary>
    public static SilhouetteRaster? Rasterize(IEnumerable<IReadOnlyList<(double X, double Y)>> contours, bool evenOdd, double left, double bottom, double width, double height, double resolution = DefaultResolution)
    {
        // The negated comparisons also reject NaN widths and heights, which plain <= 0 tests would
        // let through.
        if (!double.IsFinite(left) || !double.IsFinite(bottom) || !(width > 0) || !(height > 0) || !double.IsFinite(width) || !double.IsFinite(height))
            return null;

        // A NaN, infinite, zero or negative resolution falls back to four samples per point.
        double samplesPerPoint = double.IsFinite(resolution) && resolution > 0 ? resolution : DefaultResolution;
        // Example: a 500 point wide area at 4 samples per point would need 2000 samples, so the
        // resolution drops to 4 * 1600 / 2000 = 3.2 and the mask gets 1600 columns.
        double maximumExtent = Math.Max(width, height) * samplesPerPoint;
        if (maximumExtent > MaxDimension)
            samplesPerPoint *= MaxDimension / maximumExtent;

        // Rounded up so the whole area is covered, and at least one sample even for a tiny area;
        // the mask can therefore reach slightly past the requested width and height.
        int columns = Math.Max(1, (int)Math.Ceiling(width * samplesPerPoint));
        int rows = Math.Max(1, (int)Math.Ceiling(height * samplesPerPoint));
        double originX = left;
        // The top comes from the rounded up row count, so any extra fraction of a sample lies
        // above the area and the bottom stays at the requested bottom.
        double topY = bottom + rows / samplesPerPoint;

        var edges = new List<(double X0, double Y0, double X1, double Y1, int Dir)>();

        foreach (var contour in contours)
        {
            for (int i = 0; i < contour.Count; i++)
            {
                var start = contour[i];
                // The modulo closes each contour from its last point back to the first, so a
                // contour need not repeat its start point.
                var end = contour[(i + 1) % contour.Count];
                // Sample space: x grows rightward from the left edge, y grows downward from the
                // top.
                double x0 = (start.X - originX) * samplesPerPoint, y0 = (topY - start.Y) * samplesPerPoint;
                double x1 = (end.X - originX) * samplesPerPoint, y1 = (topY - end.Y) * samplesPerPoint;
                // Horizontal edges cross no sample line and would divide by zero in the crossing
                // formula.
                if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(x1) || !double.IsFinite(y1) || y0 == y1)
                    continue;

                // Edges are stored top to bottom; Dir keeps the original direction (+1 running
                // down in sample space) for the winding count.
                edges.Add(y0 < y1 ? (x0, y0, x1, y1, 1) : (x1, y1, x0, y0, -1));
            }
        }

        var coverage = new float[columns * rows];
        var crossings = new List<(double X, int Dir)>();

        for (int row = 0; row < rows; row++)
        {
            for (int sub = 0; sub < DefaultResolution; sub++)
            {
                // Sample lines sit at quarter offsets inside the row: row 0 samples y = 0.125,
                // 0.375, 0.625 and 0.875.
                double sampleY = row + (sub + 0.5) / DefaultResolution;
                crossings.Clear();

                // The half open test counts a vertex shared by two edges once, not twice.
                foreach (var edge in edges)
                    if (sampleY >= edge.Y0 && sampleY < edge.Y1)
                        crossings.Add((edge.X0 + (sampleY - edge.Y0) / (edge.Y1 - edge.Y0) * (edge.X1 - edge.X0), edge.Dir));

                if (crossings.Count < 2)
                    continue;

                crossings.Sort((p, q) => p.X.CompareTo(q.X));
                int winding = 0;

                // Each span between neighboring crossings is judged by the crossings to its left;
                // the last crossing only closes the last span.
                for (int k = 0; k + 1 < crossings.Count; k++)
                {
                    winding += crossings[k].Dir;
                    bool inside = evenOdd ? k % 2 == 0 : winding != 0;

                    if (inside)
                        AddCoverage(coverage, row * columns, columns, crossings[k].X, crossings[k + 1].X, 1f / DefaultResolution);
                }
            }
        }

        return new SilhouetteRaster(left, topY - rows / samplesPerPoint, samplesPerPoint, columns, rows, coverage);
    }

    /// <summary>Adds the sub sample's horizontal partial coverage of one row span, in sample columns.</summary>
    private static void AddCoverage(float[] values, int rowOffset, int width, double fromColumn, double toColumn, float weight)
    {
        // Crossings outside the mask are clamped, so spans leaving the area are cut at its edges.
        fromColumn = Math.Clamp(fromColumn, 0, width);
        toColumn = Math.Clamp(toColumn, 0, width);
        if (toColumn <= fromColumn)
            return;

        int first = (int)Math.Floor(fromColumn);
        // A span ending exactly at the right edge would floor to width; Min keeps the last column
        // in range.
        int last = Math.Min(width - 1, (int)Math.Floor(toColumn));

        // Example: a span 2.25..2.75 adds 0.5 * weight to column 2 alone.
        if (first == last)
        {
            values[rowOffset + first] += (float)(toColumn - fromColumn) * weight;
            return;
        }

        // Example: a span 1.5..4.25 adds 0.5, 1, 1 and 0.25 times the weight to columns 1 to 4.
        values[rowOffset + first] += (float)(first + 1 - fromColumn) * weight;

        for (int column = first + 1; column < last; column++)
            values[rowOffset + column] += weight;

        if (last < width)
            values[rowOffset + last] += (float)(toColumn - last) * weight;
    }

    /// <summary>The page point of a sample's middle, sample (0, 0) being the top left one of the raster area.</summary>
    public (double X, double Y) PagePoint(int px, int py)
        => (originX + (px + 0.5) / resolution, baselineY + HeightPoints - (py + 0.5) / resolution);

    /// <summary>
    /// Computes a Euclidean distance transform of this mask with the linear separable algorithm of
    /// Felzenszwalb and Huttenlocher, one dimensional transforms taken first along every column and
    /// then along every row. A sample counts as covered at coverage of at least one half. With
    /// <paramref name="inside"/> true every covered sample gets its distance to the nearest uncovered
    /// sample, with false every uncovered sample its distance to the nearest covered one; all other
    /// samples get zero. Distances are in page points, less half a sample.
    /// </summary>
    public float[] Distance(bool inside)
    {
        var squared = new double[width * height];

        for (int i = 0; i < squared.Length; i++)
        {
            bool covered = coverage[i] >= 0.5f;
            // Samples whose distance is wanted start at a large finite stand in for infinity, the
            // rest are zero distance sources; a mask without any source leaves those values huge.
            squared[i] = covered == inside ? 1e20 : 0;
        }

        // One set of buffers sized for the longer side serves both passes; boundaries needs one
        // extra slot for the sentinel after the last parabola.
        var scratch = new double[Math.Max(width, height)];
        var read = new double[scratch.Length];
        var vertices = new int[scratch.Length];
        var boundaries = new double[scratch.Length + 1];

        // The column pass leaves squared vertical distances; the row pass over them yields squared
        // Euclidean distances.
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
                scratch[y] = squared[y * width + x];

            FelzenszwalbHuttenlocher1D(scratch, height, read, vertices, boundaries);

            for (int y = 0; y < height; y++)
                squared[y * width + x] = read[y];
        }

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
                scratch[x] = squared[y * width + x];

            FelzenszwalbHuttenlocher1D(scratch, width, read, vertices, boundaries);

            for (int x = 0; x < width; x++)
                squared[y * width + x] = read[x];
        }

        var distance = new float[squared.Length];

        for (int i = 0; i < squared.Length; i++)
            distance[i] = squared[i] <= 0 ? 0f : (float)Math.Max(0, (Math.Sqrt(squared[i]) - 0.5 /* the sample's midline sits half a sample from its edge */) / Resolution);

        return distance;
    }

    /// <summary>One pass of the Felzenszwalb and Huttenlocher linear time one dimensional Euclidean distance transform.</summary>
    private static void FelzenszwalbHuttenlocher1D(double[] values, int n, double[] read, int[] vertices, double[] boundaries)
    {
        // Builds the lower envelope of the parabolas (y - q)^2 + values[q]: vertices holds their
        // apexes, boundaries the position where each one takes over from the previous.
        int vertex = 0;

        vertices[0] = 0;
        boundaries[0] = double.NegativeInfinity;
        boundaries[1] = double.PositiveInfinity;

        for (int q = 1; q < n; q++)
        {
            // The position where the parabola of q meets the rightmost envelope parabola.
            double crossing = (values[q] + q * q - (values[vertices[vertex]] + vertices[vertex] * vertices[vertex])) / (2.0 * q - 2.0 * vertices[vertex]);

            // Parabolas the new one hides are dropped; boundaries[0] = -infinity stops the loop at
            // vertex zero.
            while (crossing <= boundaries[vertex])
            {
                vertex--;
                crossing = (values[q] + q * q - (values[vertices[vertex]] + vertices[vertex] * vertices[vertex])) / (2.0 * q - 2.0 * vertices[vertex]);
            }

            vertex++;
            vertices[vertex] = q;
            boundaries[vertex] = crossing;
            boundaries[vertex + 1] = double.PositiveInfinity;
        }

        vertex = 0;

        // Reads each position off the envelope parabola whose range contains it.
        for (int q = 0; q < n; q++)
        {
            while (boundaries[vertex + 1] < q)
                vertex++;

            read[q] = (q - vertices[vertex]) * (q - vertices[vertex]) + values[vertices[vertex]];
        }
    }

    /// <summary>
    /// Blurs an image in place with three successive separable moving average passes, which
    /// together approximate a Gauss blur of the given deviation in page points. Values beyond the
    /// image's edges count as zero. Deviations below half a sample leave the image unchanged.
    /// </summary>
    public static void GaussBlur(float[] values, int width, int height, double sigmaPoints, double resolution)
    {
        // The deviation is converted from page points to samples.
        double sigma = sigmaPoints * resolution;
        if (!double.IsFinite(sigma) || sigma < 0.5)
            return;

        // Example: a deviation of 4 samples gives (sqrt(65) - 1) / 2 = 3.53, so radius 4 and a
        // window of 9.
        int radius = Math.Max(1, (int)Math.Round((Math.Sqrt(4 * sigma * sigma + 1) - 1) / 2));
        var scratch = new float[values.Length];

        // Each pass blurs values into scratch along rows and back along columns, so the result
        // ends up in values.
        for (int pass = 0; pass < 3; pass++)
        {
            BlurAxis(values, scratch, width, height, radius, horizontal: true);
            BlurAxis(scratch, values, width, height, radius, horizontal: false);
        }
    }

    /// <summary>One one dimensional moving average pass of <see cref="GaussBlur"/> from memory into memory, along rows or along columns.</summary>
    private static void BlurAxis(float[] source, float[] target, int width, int height, int radius, bool horizontal)
    {
        // length counts the lines, span the samples along each line.
        int length = horizontal ? height : width, span = horizontal ? width : height;
        int window = 2 * radius + 1;

        float Get(int index, int along) => index < 0 || index >= span ? 0f : horizontal ? source[along * width + index] : source[index * width + along];

        for (int line = 0; line < length; line++)
        {
            // The running sum starts with the window around index zero.
            float sum = 0;
            for (int offset = -radius; offset <= radius; offset++)
                sum += Get(offset, line);

            for (int index = 0; index < span; index++)
            {
                // Dividing by the full window even at the edges makes samples outside the image
                // count as zero.
                float average = sum / window;
                if (horizontal)
                    target[line * width + index] = average;
                else
                    target[index * width + line] = average;

                // Slides the window one step: the entering sample is added, the leaving one
                // dropped.
                sum += Get(index + radius + 1, line) - Get(index - radius, line);
            }
        }
    }

    /// <summary>
    /// Draws the given alpha values as a solid <paramref name="rgb"/> color plus alpha image over
    /// this mask's area on the canvas. A fully transparent result paints nothing.
    /// </summary>
    public void DrawColor(IZeichenflaeche canvas, float[] alpha, IReadOnlyList<double> rgb)
    {
        var colorSamples = new byte[width * height * 3];
        var alphaSamples = new byte[width * height];

        // A color with fewer than three channels draws black.
        byte r = rgb.Count >= 3 ? ByteColorValue(rgb[0]) : (byte)0;
        byte g = rgb.Count >= 3 ? ByteColorValue(rgb[1]) : (byte)0;
        byte b = rgb.Count >= 3 ? ByteColorValue(rgb[2]) : (byte)0;

        bool any = false;
        for (int i = 0; i < alphaSamples.Length; i++)
        {
            colorSamples[i * 3 + 0] = r;
            colorSamples[i * 3 + 1] = g;
            colorSamples[i * 3 + 2] = b;
            // Alpha values outside 0..1 are clamped by the byte conversion.
            alphaSamples[i] = ByteColorValue(alpha[i]);
            any |= alphaSamples[i] != 0;
        }

        // Skipping an all transparent image avoids an image that would paint nothing.
        if (any)
            DrawRgba(canvas, colorSamples, alphaSamples);
    }

    /// <summary>Draws prepared color and alpha plane bytes as a PNG image over this mask's area on the canvas.</summary>
    public void DrawRgba(IZeichenflaeche canvas, byte[] samples, byte[] alpha)
    {
        byte[] png = PngEncoder.WriteTrueColor(width, height, samples, 3, alpha, null, false);
        canvas.DrawImage(png, originX, baselineY, WidthPoints, HeightPoints);
    }

    /// <summary>The byte a normalized channel value maps to: clamped to 0..1 and rounded to the nearest of 0 to 255.</summary>
    internal static byte ByteColorValue(double channel)
        => (byte)Math.Clamp((int)Math.Round(Math.Clamp(channel, 0, 1) * 255), 0, 255);
}
