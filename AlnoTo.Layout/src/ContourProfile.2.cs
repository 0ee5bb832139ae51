using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Konturmaske eines Objekts: je waagrechtem Band die belegten Spannen, erweitert um die Abstaende
/// oben, unten, links und rechts. Sie liefert die blockierten Intervalle einer Textzeile.
/// </summary>
public sealed class ContourProfile
{
    /// <summary>Hoechstzahl der Bands der Kontur (sonst eines je Pixelzeile).</summary>
    public const int MaxBands = 1024;

    /// <summary>Ab diesem 8-Bit-Wert gilt ein Pixel als Objekt (sonst laeuft der Text durch).</summary>
    private const byte OpaqueThreshold = 128;

    /// <summary>Rastergroesse, auf die ein Polygon gespielt wird.</summary>
    private const int PolygonRaster = 256;

    /// <summary>Horizontalbelegung einer Bildzeile in Bildbox-Ebenenkoordinaten.</summary>
    private readonly record struct Run(double Left, double Right);

    /// <summary>
    /// Ein waagrechtes Band der Maske: Ober- und Unterkante in Box-Ebenenkoordinaten und die darin
    /// belegten Spannen.
    /// </summary>
    private readonly record struct BandRow(double Top, double Bottom, Run[] Runs);

    private readonly BandRow[] _bands;
    private readonly double _insetLeft, _insetRight, _insetTop, _insetBottom;
    private readonly TextWrapSide _side;

    private ContourProfile(
        BandRow[] bands, double insetLeft, double insetRight, double insetTop, double insetBottom, TextWrapSide side)
    {
        _bands = bands;
        _insetLeft = insetLeft;
        _insetRight = insetRight;
        _insetTop = insetTop;
        _insetBottom = insetBottom;
        _side = side;
    }

    /// <summary>
    /// Baut die Maske aus Alpha-Rohdaten — zeilenweise von oben nach unten in hoechstens
    /// <see cref="MaxBands"/> Bands geschnitten. Arbeitet nur auf einem Byte-Array und ist dadurch
    /// ohne Bilddekodierung testbar. <c>Null</c> bei kaputten Eingaben.
    /// </summary>
    public static ContourProfile TryBuild(
        byte[] alpha,
        int pixelWidth,
        int pixelHeight,
        double boxLeft,
        double boxBottom,
        double boxRight,
        double boxTop,
        TextWrapSettings wrap)
    {
        // The pixel count is multiplied in long so that width times height cannot overflow int and
        // slip past the length check. A longer array is accepted, and only the first width*height
        // bytes are read.
        if (alpha == null || pixelWidth <= 0 || pixelHeight <= 0
            || (long)pixelWidth * pixelHeight > alpha.Length)
        {
            return null;
        }

        if (!(double.IsFinite(boxLeft) && double.IsFinite(boxBottom) && double.IsFinite(boxRight)
            && double.IsFinite(boxTop)) || boxRight <= boxLeft || boxTop <= boxBottom)
        {
            return null;
        }

        double boxWidth = boxRight - boxLeft;
        double boxHeight = boxTop - boxBottom;
        int bandCount = Math.Min(pixelHeight, MaxBands);
        var bands = new BandRow[bandCount];
        var covered = new bool[pixelWidth];
        var runsOfBand = new List<Run>();
        for (int band = 0; band < bandCount; band++)
        {
            // Rows are split as evenly as integer division allows. With 3000 rows and 1024 bands,
            // band 0 covers rows [0,2) and band 1 covers rows [2,5), so every band is 2 or 3 rows
            // tall. At 1024 rows or fewer, every band is exactly one row.
            int y0 = (int)((long)band * pixelHeight / bandCount); // Pixelzeile von oben
            int y1 = (int)((long)(band + 1) * pixelHeight / bandCount);
            if (y1 <= y0)
            {
                y1 = y0 + 1;
            }

            // A column counts as covered if any row of the band reaches the threshold, so a band
            // is the union of its rows.
            Array.Clear(covered);
            for (int y = y0; y < y1; y++)
            {
                long row = (long)y * pixelWidth;
                for (int x = 0; x < pixelWidth; x++)
                {
                    if (alpha[row + x] >= OpaqueThreshold)
                    {
                        covered[x] = true;
                    }
                }
            }

            runsOfBand.Clear();
            int runStart = -1;
            for (int x = 0; x < pixelWidth; x++)
            {
                if (covered[x])
                {
                    if (runStart < 0)
                    {
                        runStart = x;
                    }
                }
                else if (runStart >= 0)
                {
                    runsOfBand.Add(PixelRun(runStart, x, pixelWidth, boxLeft, boxWidth));
                    runStart = -1;
                }
            }

            if (runStart >= 0)
            {
                runsOfBand.Add(PixelRun(runStart, pixelWidth, pixelWidth, boxLeft, boxWidth));
            }

            // Pixelzeilenbereich [y0, y1) von oben in Box-Ebenenkoordinaten (Oberkante absteigend):
            double bandTop = boxTop - (double)y0 / pixelHeight * boxHeight;
            // Pixel rows count from the top while box y grows upward. Example: 4 rows, boxTop 100,
            // height 40: band 1 (rows [1,2)) spans from 90 down to 80.
            double bandBottom = boxTop - (double)y1 / pixelHeight * boxHeight;
            bands[band] = new BandRow(bandTop, bandBottom, runsOfBand.ToArray());
        }

        return new ContourProfile(bands, wrap.InsetLeft, wrap.InsetRight, wrap.InsetTop, wrap.InsetBottom, wrap.Side);
    }

    /// <summary>
    /// Baut die Maske aus einem normalisierten Polygonpfad der Box: Punkte mit Koordinaten in 0..1
    /// bilden die Kontur — die Flaeche innen ist Hindernis; eine achsengleiche Box liefert die
    /// normale rechteckige Maske. Das Polygon wird je Rasterzeile mit seinen Kanten geschnitten und
    /// auf ein 256er-Raster gespielt; der Raster-Build uebernimmt daraus Bands, Runs und Abstaende.
    /// <c>Null</c> bei <c>null</c>/zu wenigen/nicht-endlichen Punkten oder leerer Flaeche.
    /// </summary>
    public static ContourProfile FromPolygon(
        IReadOnlyList<(double X, double Y)> points,
        double boxLeft,
        double boxBottom,
        double boxRight,
        double boxTop,
        TextWrapSettings wrap)
    {
        if (points == null || points.Count < 3
            || points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
        {
            return null;
        }

        const int Raster = PolygonRaster;
        (double X, double Y)[] unit = points
            .Select(p => (Math.Clamp(p.X, 0d, 1d), Math.Clamp(p.Y, 0d, 1d))).ToArray();
        byte[] alpha = new byte[Raster * Raster];
        var crossings = new List<double>();
        bool any = false;
        for (int row = 0; row < Raster; row++)
        {
            // The row centre keeps the scanline off vertices lying exactly on a raster row
            // boundary.
            double scanY = (row + 0.5) / Raster; // Mitte der Rasterzeile, Oben-Null
            crossings.Clear();
            for (int i = 0; i < unit.Length; i++)
            {
                (double X, double Y) a = unit[i], b = unit[(i + 1) % unit.Length];
                // The half-open test (one end at or below, the other strictly above) counts a
                // shared vertex once and skips horizontal edges, so the division below never
                // divides by zero.
                if ((a.Y <= scanY && b.Y > scanY) || (b.Y <= scanY && a.Y > scanY))
                {
                    crossings.Add(a.X + (scanY - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
            }
            crossings.Sort();
            // Sorted crossings are paired even-odd: first to second, third to fourth, and so on,
            // is inside. An odd leftover crossing is ignored.
            for (int k = 0; k + 1 < crossings.Count; k += 2)
            {
                // Floor and ceiling mark every raster cell the span touches, even partly.
                int from = (int)Math.Floor(crossings[k] * Raster);
                int to = (int)Math.Ceiling(crossings[k + 1] * Raster);
                for (int x = Math.Max(0, from); x < Math.Min(Raster, to); x++)
                {
                    alpha[row * Raster + x] = 255;
                    any = true;
                }
            }
        }

        return any ? TryBuild(
            alpha, Raster, Raster, boxLeft, boxBottom, boxRight, boxTop, wrap) : null;
    }

    /// <summary>Pixelspanne [x0,x1) → Box-Ebenenkoordinaten.</summary>
    private static Run PixelRun(int x0, int x1, int pixelWidth, double boxLeft, double boxWidth) =>
        new(boxLeft + (double)x0 / pixelWidth * boxWidth, boxLeft + (double)x1 / pixelWidth * boxWidth);

    /// <summary>
    /// Sammelt die von der Kontur blockierten Intervalle der Textzeile zwischen <c>lineBottom</c> und
    /// <c>lineTop</c> in <paramref name="into"/>; die Bands zaehlen um die Abstaende oben und unten
    /// erweitert, jede Spanne wird um die Seitenabstaende verbreitert.
    /// </summary>
    public void BlockedIntervals(double lineTop, double lineBottom, List<(double From, double To)> into)
    {
        // Testing against lineTop + insetBottom and lineBottom - insetTop is the same as
        // stretching each band up by insetTop and down by insetBottom. A band that only touches
        // the line at an edge does not count.
        double baselineTop = lineTop + _insetBottom;    // Oberkante der Textzeile (hoeher)
        double baselineBottom = lineBottom - _insetTop; // Unterkante der Textzeile (tiefer)
        double contourSpanLeft = double.PositiveInfinity;
        double contourSpanRight = double.NegativeInfinity;
        foreach (var band in _bands)
        {
            if (band.Top <= baselineBottom || band.Bottom >= baselineTop)
            {
                continue; // Band ausserhalb der Textzeile
            }

            foreach (var run in band.Runs)
            {
                double from = run.Left - _insetLeft;
                double to = run.Right + _insetRight;
                if (to <= from)
                {
                    continue; // durch negative Abstaende leer
                }

                if (_side == TextWrapSide.Both)
                {
                    into.Add((from, to));
                }

                // The extremes of all widened spans serve the one-sided modes.
                contourSpanLeft = Math.Min(contourSpanLeft, from);
                contourSpanRight = Math.Max(contourSpanRight, to);
            }
        }

        if (_side == TextWrapSide.Both || double.IsInfinity(contourSpanLeft))
        {
            return; // beidseitig schon eingetragen oder nichts belegt
        }

        // One-sided wrap blocks everything from the outermost covered edge to the far end, so gaps
        // in the contour never take text. Intervals are appended; the list is not cleared.
        if (_side == TextWrapSide.LeftOnly)
        {
            into.Add((contourSpanLeft, double.MaxValue)); // Text nur links vom Objekt
        }
        else
        {
            into.Add((double.MinValue, contourSpanRight)); // Text nur rechts vom Objekt
        }
    }
}
