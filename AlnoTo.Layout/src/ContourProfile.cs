/*
 * Turns an alpha mask, or a polygon filled into one, into horizontal bands of inked x-ranges, and
 * answers which x-ranges a text line must avoid. TryBuild merges mask rows into at most MaxBands
 * bands, ORs the rows of each band column by column, and records each run of inked columns as an
 * x-range in box coordinates. FromPolygon fills a 256x256 mask by scanline and passes it to
 * TryBuild. BlockedIntervals grows the line by the top and bottom insets and each interval by the
 * left and right insets, then reports the intervals according to the wrap side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Per-line exclusion intervals derived from a text block's ink alpha mask (Stufe 2E-2b: contour wrap, e.g. for
/// image glyphs). Each band covers a slice of the block height; its intervals are block-relative document-space
/// x-ranges where ink spans, inflated by the wrap settings. A line overlapping a band must narrow to the gaps
/// between that band's intervals.
/// </summary>
public sealed class ContourProfile
{
    /// <summary>
    /// Upper bound on the band count. A taller mask merges adjacent rows into each band, so a mask
    /// 2048 rows tall gives 1024 bands of two rows each.
    /// </summary>
    public const int MaxBands = 1024;
    /// <summary>
    /// Alpha values at or above this count as ink, and lower values are ignored.
    /// </summary>
    private const byte InkThreshold = 128;

    /// <summary>
    /// Ordered top to bottom, because TryBuild fills them from mask row 0 downward; each band's Top
    /// lies above its Bottom.
    /// </summary>
    private readonly Band[] bands;
    private readonly double wrapLeft;
    private readonly double wrapRight;
    private readonly double wrapTop;
    private readonly double wrapBottom;
    private readonly TextWrapSide wrapSide;

    private ContourProfile(Band[] bands, double wrapLeft, double wrapRight, double wrapTop, double wrapBottom,
        TextWrapSide wrapSide)
    {
        this.bands = bands;
        this.wrapLeft = wrapLeft;
        this.wrapRight = wrapRight;
        this.wrapTop = wrapTop;
        this.wrapBottom = wrapBottom;
        this.wrapSide = wrapSide;
    }

    /// <summary>Build from a row-major, top-down alpha mask; null when the mask describes no ink.</summary>
    public static ContourProfile? TryBuild(byte[] alpha, int pixelWidth, int pixelHeight, double boxLeft,
        double boxBottom, double boxRight, double boxTop, TextWrapSettings wrap)
    {
        // Rejects empty dimensions and masks shorter than width times height. The product is taken
        // as long so it cannot overflow int before the comparison. Bytes past width times height
        // are ignored.
        if (alpha is null || pixelWidth <= 0 || pixelHeight <= 0 ||
            (long)pixelWidth * pixelHeight > alpha.Length)
        {
            return null;
        }
        if (!double.IsFinite(boxLeft) || !double.IsFinite(boxBottom) || !double.IsFinite(boxRight) || !double.IsFinite(boxTop) ||
            boxRight <= boxLeft || boxTop <= boxBottom)
        {
            return null;
        }

        double boxWidth = boxRight - boxLeft;
        double boxHeight = boxTop - boxBottom;
        int bandCount = Math.Min(pixelHeight, MaxBands);
        var bands = new Band[bandCount];
        var rowInk = new bool[pixelWidth];
        var runs = new List<InkInterval>();

        for (int band = 0; band < bandCount; band++)
        {
            // Rows are split evenly with integer division. For example, 1500 rows in 1024 bands
            // gives bands of one or two rows, while 300 rows gives 300 one-row bands.
            int rowStart = (int)((long)band * pixelHeight / bandCount);
            int rowEnd = (int)((long)(band + 1) * pixelHeight / bandCount);
            if (rowEnd <= rowStart)
            {
                rowEnd = rowStart + 1;
            }

            // rowInk is reused for every band and must be reset. A column counts as inked for the
            // band if any of its rows reaches the threshold.
            Array.Clear(rowInk);
            for (int row = rowStart; row < rowEnd; row++)
            {
                int rowOffset = row * pixelWidth;
                for (int x = 0; x < pixelWidth; x++)
                {
                    if (alpha[rowOffset + x] >= InkThreshold)
                    {
                        rowInk[x] = true;
                    }
                }
            }

            runs.Clear();
            // runStart is -1 outside a run. A run closes at the first non-inked column, which
            // becomes its exclusive end; a run still open at the right edge is closed below.
            int runStart = -1;
            for (int x = 0; x < pixelWidth; x++)
            {
                if (rowInk[x])
                {
                    if (runStart < 0)
                    {
                        runStart = x;
                    }
                }
                else if (runStart >= 0)
                {
                    runs.Add(Interval(runStart, x, pixelWidth, boxLeft, boxWidth));
                    runStart = -1;
                }
            }
            if (runStart >= 0)
            {
                runs.Add(Interval(runStart, pixelWidth, pixelWidth, boxLeft, boxWidth));
            }

            // Mask row 0 is the top of the box, so rows map downward from boxTop: with 100 rows
            // and a box from y 0 to 200, rows 10 to 20 give a band from 180 down to 160. A band
            // without ink keeps an empty interval array, so a valid mask with no ink still yields
            // a profile.
            double bandTop = boxTop - (double)rowStart / pixelHeight * boxHeight;
            double bandBottom = boxTop - (double)rowEnd / pixelHeight * boxHeight;
            bands[band] = new Band(bandTop, bandBottom, runs.ToArray());
        }

        return new ContourProfile(bands, wrap.InsetLeft, wrap.InsetRight, wrap.InsetTop, wrap.InsetBottom, wrap.Side);
    }

    /// <summary>Build from a convex-or-concave polygon given in normalized block coordinates (0..1, y-up);
    /// rasterized into the same band/interval structure as a mask (256x256 scanline fill).</summary>
    public static ContourProfile? FromPolygon(IReadOnlyList<(double X, double Y)> points, double boxLeft,
        double boxBottom, double boxRight, double boxTop, TextWrapSettings wrap)
    {
        if (points is null || points.Count < 3 || points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
        {
            return null;
        }

        const int Resolution = 256;
        // Points outside 0..1 are clamped onto the box edge instead of being rejected.
        var local = points.Select(p => (Math.Clamp(p.X, 0.0, 1.0), Math.Clamp(p.Y, 0.0, 1.0))).ToArray();
        var alpha = new byte[Resolution * Resolution];
        var xs = new List<double>();
        bool any = false;

        for (int row = 0; row < Resolution; row++)
        {
            double y = (row + 0.5) / Resolution;
            xs.Clear();
            for (int i = 0; i < local.Length; i++)
            {
                var a = local[i];
                var b = local[(i + 1) % local.Length];
                // This half-open test counts a vertex shared by two edges only once. It never
                // matches a horizontal edge, which keeps the division below from dividing by zero.
                if ((a.Item2 <= y && b.Item2 > y) || (b.Item2 <= y && a.Item2 > y))
                {
                    xs.Add(a.Item1 + (y - a.Item2) / (b.Item2 - a.Item2) * (b.Item1 - a.Item1));
                }
            }
            // Sorted crossings pair up as entry and exit, following the even-odd rule. An unpaired
            // last crossing is dropped by the loop condition.
            xs.Sort();
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                // Floor and ceiling widen each span to every pixel it touches: crossings at 0.25
                // and 0.5 fill pixels 64 through 127.
                int from = (int)Math.Floor(xs[i] * Resolution);
                int to = (int)Math.Ceiling(xs[i + 1] * Resolution);
                for (int x = Math.Max(0, from); x < Math.Min(Resolution, to); x++)
                {
                    alpha[row * Resolution + x] = 255;
                    any = true;
                }
            }
        }

        // A polygon that fills no pixel, such as one whose points all lie on one horizontal line,
        // yields null.
        return any ? TryBuild(alpha, Resolution, Resolution, boxLeft, boxBottom, boxRight, boxTop, wrap) : null;
    }

    /// <summary>
    /// to is an exclusive column index, so the end falls on the right edge of the last inked pixel.
    /// With width 100, boxLeft 10 and boxWidth 50, columns 20 up to 30 give 20 to 25.
    /// </summary>
    private static InkInterval Interval(int from, int to, int pixelWidth, double boxLeft, double boxWidth) => new(
        boxLeft + (double)from / pixelWidth * boxWidth,
        boxLeft + (double)to / pixelWidth * boxWidth);

    /// <summary>All full-block exclusion intervals (block-relative x) for a document-space line.</summary>
    public void BlockedIntervals(double lineTop, double lineBottom, List<(double Start, double End)> into)
    {
        // The line is tested with its extent grown by the insets. With lineTop 100, lineBottom 88
        // and insets of 2, the test range is 86 to 102, and a band counts only if it overlaps that
        // range with positive height.
        double testTop = lineTop + wrapBottom;
        double testBottom = lineBottom - wrapTop;
        double inkMinimum = double.PositiveInfinity;
        double inkMaximum = double.NegativeInfinity;
        foreach (var band in bands)
        {
            if (band.Top <= testBottom || band.Bottom >= testTop)
            {
                continue;
            }
            foreach (var interval in band.Intervals)
            {
                double start = interval.Start - wrapLeft;
                double end = interval.End + wrapRight;
                // Negative insets can shrink an interval to nothing. Such intervals are skipped
                // and do not affect the extremes.
                if (end <= start)
                {
                    continue;
                }
                // The list passed in is appended to, not cleared, and intervals from different
                // bands are neither merged nor deduplicated.
                if (wrapSide == TextWrapSide.BothSides)
                {
                    into.Add((start, end));
                }
                inkMinimum = Math.Min(inkMinimum, start);
                inkMaximum = Math.Max(inkMaximum, end);
            }
        }
        // Nothing is added when no band overlaps the line or every interval was skipped.
        if (wrapSide == TextWrapSide.BothSides || double.IsInfinity(inkMinimum))
        {
            return;
        }
        // One-sided wrap adds a single open-ended block instead of the individual intervals.
        // LeftOnly blocks from the leftmost ink to the far right; any other side blocks from the
        // far left to the rightmost ink.
        into.Add(wrapSide == TextWrapSide.LeftOnly
            ? (inkMinimum, double.MaxValue)
            : (double.MinValue, inkMaximum));
    }

    private readonly record struct InkInterval(double Start, double End);

    private readonly record struct Band(double Top, double Bottom, InkInterval[] Intervals);
}
