/*
 * Computes, in points, the output page sizes, panel rectangles, page labels and crease lines for a
 * book cover, from a trim size and a spine width given in millimetres. Create builds the two-sheet
 * and four-page variants, and CreateWithFlaps builds the single flapped spread. Both validate
 * their inputs, build the placements and hand everything to the private constructor, after which
 * the instance is read-only. CreaseLines reads the stored variant, widths and bleed and places
 * vertical lines at the same panel boundaries the placements use.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed class CoverLayout
{
    /// <summary>
    /// Points per millimetre, from 72 points and 25.4 mm per inch: 10 mm is about 28.35 points.
    /// </summary>
    private const double millimetersToPoints = 72.0 / 25.4;

    public PageSize TrimSize { get; }

    /// <summary>
    /// Kept in millimetres; SpineWidthPoints converts it on each read.
    /// </summary>
    public double SpineWidthMillimeters { get; }
    public double SpineWidthPoints => SpineWidthMillimeters * millimetersToPoints;

    /// <summary>
    /// Zero for layouts built by Create, because only CreateWithFlaps passes a flap width to the
    /// constructor.
    /// </summary>
    public double FlapWidthMillimeters { get; }
    public double FlapWidthPoints => FlapWidthMillimeters * millimetersToPoints;

    public CoverLayoutVariant Variant { get; }

    /// <summary>
    /// Stored for CreaseLines, which extends its lines into the bleed. Page sizes and panel
    /// positions are computed without it, so panels start at x 0.
    /// </summary>
    public PageBleed Bleed { get; }

    public IReadOnlyList<PageSize> PageSizes { get; }

    public IReadOnlyList<CoverPanelPlacement> Panels { get; }

    /// <summary>
    /// Pairs each output page index with its display label, one entry per page.
    /// </summary>
    public IReadOnlyList<(int PageIndex, string Label)> PageLabels { get; }

    private CoverLayout(PageSize trimSize, double spineWidthMillimeters, CoverLayoutVariant variant, PageBleed bleed,
        IReadOnlyList<PageSize> pageSizes, IReadOnlyList<CoverPanelPlacement> panels,
        IReadOnlyList<(int PageIndex, string Label)> pageLabels, double flapWidthMillimeters = 0)
    {
        TrimSize = trimSize;
        SpineWidthMillimeters = spineWidthMillimeters;
        Variant = variant;
        Bleed = bleed;
        PageSizes = pageSizes;
        Panels = panels;
        PageLabels = pageLabels;
        FlapWidthMillimeters = flapWidthMillimeters;
    }

    /// <summary>Derives the PDF page sizes and panel positions for a cover spread.</summary>
    public static CoverLayout Create(PageSize trimSize, double spineWidthMillimeters,
        CoverLayoutVariant variant, PageBleed bleed = default)
    {
        // NaN, infinities, zero and negative widths are rejected before any geometry is derived.
        // This check applies even to FourSinglePages, which places no spine panel.
        if (!double.IsFinite(spineWidthMillimeters) || spineWidthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(spineWidthMillimeters), spineWidthMillimeters,
                "must be a positive spine width.");
        }

        double width = trimSize.WidthPoints;
        double height = trimSize.HeightPoints;
        if (!double.IsFinite(width) || width <= 0 || !double.IsFinite(height) || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trimSize), trimSize,
                "trim size must be finite and have a positive width and height.");
        }

        double spineWidth = spineWidthMillimeters * millimetersToPoints;
        switch (variant)
        {
            // Builds two pages of the same size, each holding a left panel, a spine and a right
            // panel side by side. With a 420-point trim width and a 10 mm spine, the pages are
            // about 868.35 points wide and the right panel starts at about 448.35. Page 0 carries
            // U4, the outer spine and U1; page 1 uses the same positions for U2, the inner spine
            // and U3.
            case CoverLayoutVariant.OuterAndInnerSheet:
            {
                var oneInnerPage = PageSize.Custom(2 * width + spineWidth, height, LengthUnit.Points);
                double frontX = width + spineWidth;
                var panels = new[]
                {
                    new CoverPanelPlacement(CoverPanel.U4, 0, 0, 0, width, height),
                    new CoverPanelPlacement(CoverPanel.SpineOutside, 0, width, 0, spineWidth, height),
                    new CoverPanelPlacement(CoverPanel.U1, 0, frontX, 0, width, height),
                    new CoverPanelPlacement(CoverPanel.U2, 1, 0, 0, width, height),
                    new CoverPanelPlacement(CoverPanel.SpineInside, 1, width, 0, spineWidth, height),
                    new CoverPanelPlacement(CoverPanel.U3, 1, frontX, 0, width, height),
                };

                return new CoverLayout(
                    trimSize,
                    spineWidthMillimeters,
                    variant,
                    bleed,
                    [oneInnerPage, oneInnerPage],
                    panels,
                    [(0, "Aussen- und Innenseite A"), (1, "Aussen- und Innenseite B")]);
            }

            // Each panel fills its own trim-sized page at the origin, in page order U1, U2, U3,
            // U4. The spine width is validated but used for no placement.
            case CoverLayoutVariant.FourSinglePages:
            {
                var panels = new[]
                {
                    new CoverPanelPlacement(CoverPanel.U1, 0, 0, 0, width, height),
                    new CoverPanelPlacement(CoverPanel.U2, 1, 0, 0, width, height),
                    new CoverPanelPlacement(CoverPanel.U3, 2, 0, 0, width, height),
                    new CoverPanelPlacement(CoverPanel.U4, 3, 0, 0, width, height),
                };

                return new CoverLayout(
                    trimSize,
                    spineWidthMillimeters,
                    variant,
                    bleed,
                    [trimSize, trimSize, trimSize, trimSize],
                    panels,
                    [(0, "Vorderseite"), (1, "Innenseite - Vorderseite"), (2, "Innenseite - Rueckseite"), (3, "Rueckseite")]);
            }

            // SoftcoverWithFlaps also ends up here, because only CreateWithFlaps builds that
            // variant.
            default:
                throw new ArgumentOutOfRangeException(nameof(variant), variant, "unsupported cover layout variant.");
        }
    }

    /// <summary>
    /// Softcover with flaps: a single outer spread carrying flap - back - spine - front - flap.
    /// </summary>
    public static CoverLayout CreateWithFlaps(PageSize trimSize, double spineWidthMillimeters,
        double flapWidthMillimeters, PageBleed bleed = default)
    {
        if (!double.IsFinite(spineWidthMillimeters) || spineWidthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(spineWidthMillimeters), spineWidthMillimeters,
                "must be a positive spine width.");
        }
        double width = trimSize.WidthPoints;
        double height = trimSize.HeightPoints;
        if (!double.IsFinite(width) || width <= 0 || !double.IsFinite(height) || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trimSize), trimSize,
                "trim size must be finite and have a positive width and height.");
        }
        if (!double.IsFinite(flapWidthMillimeters) || flapWidthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(flapWidthMillimeters), flapWidthMillimeters,
                "must be a positive flap width.");
        }

        double spineWidth = spineWidthMillimeters * millimetersToPoints;
        double flapWidth = flapWidthMillimeters * millimetersToPoints;
        // A flap exactly as wide as the trim is allowed; only a wider one is rejected. This check
        // runs after the spine, the trim size and the flap width have each been validated, in that
        // order.
        if (flapWidth > width)
        {
            throw new ArgumentOutOfRangeException(nameof(flapWidthMillimeters), flapWidthMillimeters,
                "must not be wider than the trim width (tab flaps must fit within the outer spread).");
        }

        // flapLeftX is where U4 starts, backX where the spine starts, spineX where U1 starts and
        // frontX where the front flap starts. Each one is the previous position plus the width of
        // the panel before it.
        double flapLeftX = flapWidth;
        double backX = flapWidth + width;
        double spineX = flapWidth + width + spineWidth;
        double frontX = flapWidth + 2 * width + spineWidth;

        // Places five panels side by side on one page. With an 80 mm flap (about 226.77 points), a
        // 420-point trim width and a 10 mm spine, the page is about 1321.89 points wide.
        var page = PageSize.Custom(2 * flapWidth + 2 * width + spineWidth, height, LengthUnit.Points);
        var panels = new[]
        {
            new CoverPanelPlacement(CoverPanel.FlapBack, 0, 0, 0, flapWidth, height),
            new CoverPanelPlacement(CoverPanel.U4, 0, flapLeftX, 0, width, height),
            new CoverPanelPlacement(CoverPanel.SpineOutside, 0, backX, 0, spineWidth, height),
            new CoverPanelPlacement(CoverPanel.U1, 0, spineX, 0, width, height),
            new CoverPanelPlacement(CoverPanel.FlapFront, 0, frontX, 0, flapWidth, height),
        };

        return new CoverLayout(
            trimSize,
            spineWidthMillimeters,
            CoverLayoutVariant.SoftcoverWithFlaps,
            bleed,
            [page],
            panels,
            [(0, "Cover")],
            flapWidthMillimeters);
    }

    /// <summary>Vertical crease lines at the panel boundaries, running through the bleed; a caller passes an
    /// explicit <paramref name="crease"/> to override the default crease die line.</summary>
    public IReadOnlyList<DieLineShape> CreaseLines(DieLine? crease = null)
    {
        // A null argument falls back to DieLine.Crease().
        var creaseLine = (crease ?? DieLine.Crease());
        double trimWidth = TrimSize.WidthPoints;
        // Lines run from below the trim bottom to above the trim top by the bleed amounts, so
        // bottom is negative whenever there is bottom bleed.
        double bottom = -Bleed.Bottom;
        double top = TrimSize.HeightPoints + Bleed.Top;

        switch (Variant)
        {
            // Two lines mark the spine edges, at the trim width and at the trim width plus the
            // spine. These match the panel boundaries on both pages of this variant; with the
            // numbers above they sit at 420 and about 448.35.
            case CoverLayoutVariant.OuterAndInnerSheet:
            {
                double spineWidth = SpineWidthPoints;
                return
                [
                    DieLineShape.Line(creaseLine, trimWidth, bottom, trimWidth, top),
                    DieLineShape.Line(creaseLine, trimWidth + spineWidth, bottom, trimWidth + spineWidth, top),
                ];
            }

            case CoverLayoutVariant.SoftcoverWithFlaps:
            {
                double flapWidth = FlapWidthPoints;
                // The four boundaries between flap, back, spine, front and flap, at the same
                // positions CreateWithFlaps uses for its panels.
                double[] lineX =
                [
                    flapWidth,
                    flapWidth + trimWidth,
                    flapWidth + TrimSize.WidthPoints + SpineWidthPoints,
                    flapWidth + 2 * TrimSize.WidthPoints + SpineWidthPoints,
                ];
                var lines = new List<DieLineShape>();
                foreach (double x in lineX)
                {
                    lines.Add(DieLineShape.Line(creaseLine, x, bottom, x, top));
                }
                return lines;
            }

            // FourSinglePages, whose panels each sit on their own page, and any other variant get
            // an empty list.
            default:
                return [];
        }
    }
}
