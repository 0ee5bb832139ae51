/*
 * Computes a cover's page sizes, panel positions in points and page labels once in a factory
 * method, then exposes them read-only. Create handles the outer/inner sheet and four-single-page
 * variants, and CreateWithFlaps builds one wide press sheet with a flap at each end. Both
 * factories validate their inputs and convert millimetre widths to points before placing panels
 * left to right. CreaseLines later reads Variant, TrimSize, Bleed and the spine and flap widths
 * back, so its fold positions must stay in step with the panel offsets chosen in the factories.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Berechnet die physische Umschlagbahn aus Endformat, Ruecken und Variante vollstaendig vor.
/// </summary>
public sealed class CoverLayout
{
    /// <summary>
    /// 72 points per inch divided by 25.4 millimetres per inch; a 10 mm spine becomes about 28.35
    /// pt.
    /// </summary>
    private const double PointsPerMillimeter = 2.834645669291339;

    /// <summary>
    /// Only the factories call this. The flap width defaults to 0, so layouts without flaps report
    /// a FlapWidthPoints of 0.
    /// </summary>
    private CoverLayout(
        PageSize trimSize,
        double spineWidthMillimeters,
        CoverLayoutVariant variant,
        PageBleed bleed,
        IReadOnlyList<PageSize> pageSizes,
        IReadOnlyList<CoverPanelPlacement> panels,
        IReadOnlyList<(int PageIndex, string Label)> pageLabels,
        double flapWidthMillimeters = 0)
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

    public PageSize TrimSize { get; }

    public double SpineWidthMillimeters { get; }

    /// <summary>
    /// Derived from the stored millimetres on every read and not cached, so it always matches
    /// SpineWidthMillimeters.
    /// </summary>
    public double SpineWidthPoints => SpineWidthMillimeters * PointsPerMillimeter;

    /// <summary>Klappenbreite; 0 ohne Klappe.</summary>
    public double FlapWidthMillimeters { get; }

    public double FlapWidthPoints => FlapWidthMillimeters * PointsPerMillimeter;

    public CoverLayoutVariant Variant { get; }

    public PageBleed Bleed { get; }

    public IReadOnlyList<PageSize> PageSizes { get; }

    public IReadOnlyList<CoverPanelPlacement> Panels { get; }

    public IReadOnlyList<(int PageIndex, string Label)> PageLabels { get; }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a non-finite or non-positive spine or trim size. It
    /// also throws for any variant other than the two handled here, including SoftcoverWithFlaps,
    /// which only CreateWithFlaps produces.
    /// </summary>
    public static CoverLayout Create(
        PageSize trimSize,
        double spineWidthMillimeters,
        CoverLayoutVariant variant,
        PageBleed bleed = default)
    {
        if (!double.IsFinite(spineWidthMillimeters) || spineWidthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(spineWidthMillimeters), spineWidthMillimeters,
                "Die Rueckenstaerke muss endlich und groesser als 0 sein.");
        }

        double trimWidth = trimSize.WidthPoints;
        double trimHeight = trimSize.HeightPoints;
        if (!double.IsFinite(trimWidth) || trimWidth <= 0
            || !double.IsFinite(trimHeight) || trimHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trimSize), trimSize,
                "Das Endformat muss endliche, positive Masse haben.");
        }

        double spineWidthPoints = spineWidthMillimeters * PointsPerMillimeter;
        switch (variant)
        {
            case CoverLayoutVariant.OuterAndInnerSheet:
                // Aussen- und Innenbogen als zwei Druckseiten: U4|Ruecken|U1 aussen,
                // U2|Ruecken|U3 innen.
                PageSize sheet = PageSize.Custom(
                    2 * trimWidth + spineWidthPoints,
                    trimHeight,
                    LengthUnit.Points);
                // Left edge of the third panel on each sheet (U1 outside, U3 inside). It is shared
                // by both sheets because their layouts are mirrored in the same positions.
                double outerBackWidth = trimWidth + spineWidthPoints;
                // Page index 0 is the outer sheet and 1 the inner one; every panel starts at Y 0
                // and spans the full trim height.
                CoverPanelPlacement[] firstSheet =
                {
                    new(CoverPanel.U4, 0, 0, 0, trimWidth, trimHeight),
                    new(CoverPanel.SpineOutside, 0, trimWidth, 0, spineWidthPoints, trimHeight),
                    new(CoverPanel.U1, 0, outerBackWidth, 0, trimWidth, trimHeight),
                    new(CoverPanel.U2, 1, 0, 0, trimWidth, trimHeight),
                    new(CoverPanel.SpineInside, 1, trimWidth, 0, spineWidthPoints, trimHeight),
                    new(CoverPanel.U3, 1, outerBackWidth, 0, trimWidth, trimHeight),
                };
                return new CoverLayout(
                    trimSize, spineWidthMillimeters, variant, bleed,
                    new[] { sheet, sheet },
                    firstSheet,
                    new[] { (0, "U4|U1"), (1, "U2|U3") });

            // Each cover page is a separate trim-sized page at the origin. The spine width is
            // stored but takes no panel here.
            case CoverLayoutVariant.FourSinglePages:
                CoverPanelPlacement[] fourPages =
                {
                    new(CoverPanel.U1, 0, 0, 0, trimWidth, trimHeight),
                    new(CoverPanel.U2, 1, 0, 0, trimWidth, trimHeight),
                    new(CoverPanel.U3, 2, 0, 0, trimWidth, trimHeight),
                    new(CoverPanel.U4, 3, 0, 0, trimWidth, trimHeight),
                };
                return new CoverLayout(
                    trimSize, spineWidthMillimeters, variant, bleed,
                    new[] { trimSize, trimSize, trimSize, trimSize },
                    fourPages,
                    new[] { (0, "U1"), (1, "U2"), (2, "U3"), (3, "U4") });

            default:
                throw new ArgumentOutOfRangeException(nameof(variant), variant,
                    "Unbekannte Umschlag-Variante.");
        }
    }

    /// <summary>
    /// Broschurumschlag mit Klappen als eine Druckseite:
    /// Klappe hinten | U4 | Ruecken | U1 | Klappe vorn.
    /// </summary>
    public static CoverLayout CreateWithFlaps(
        PageSize trimSize,
        double spineWidthMillimeters,
        double flapWidthMillimeters,
        PageBleed bleed = default)
    {
        if (!double.IsFinite(spineWidthMillimeters) || spineWidthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(spineWidthMillimeters), spineWidthMillimeters,
                "Die Rueckenstaerke muss endlich und groesser als 0 sein.");
        }

        double trimWidth = trimSize.WidthPoints;
        double trimHeight = trimSize.HeightPoints;
        if (!double.IsFinite(trimWidth) || trimWidth <= 0
            || !double.IsFinite(trimHeight) || trimHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trimSize), trimSize,
                "Das Endformat muss endliche, positive Masse haben.");
        }

        // The flap check runs after the spine and trim checks, so a bad spine is reported first.
        if (!double.IsFinite(flapWidthMillimeters) || flapWidthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(flapWidthMillimeters), flapWidthMillimeters,
                "Die Klappenbreite muss endlich und groesser als 0 sein.");
        }

        double spineWidthPoints = spineWidthMillimeters * PointsPerMillimeter;
        double flapWidthPoints = flapWidthMillimeters * PointsPerMillimeter;
        // A flap exactly as wide as the trim is accepted; only wider flaps are rejected.
        if (flapWidthPoints > trimWidth)
        {
            throw new ArgumentOutOfRangeException(
                nameof(flapWidthMillimeters), flapWidthMillimeters,
                "Die Klappe darf nicht breiter sein als das Endformat — sonst faltet sie ueber den Ruecken hinaus.");
        }

        // Each value is a running sum of the panels to its left. With a 283.46 pt flap, 420 pt
        // trim and 28.35 pt spine, U4 starts at 283.46, the spine at 703.46, U1 at 731.81, the
        // front flap at 1151.81, and the sheet is 1435.27 pt wide.
        double flapLeft = flapWidthPoints;
        double backLeft = flapWidthPoints + trimWidth;
        double spineLeft = flapWidthPoints + trimWidth + spineWidthPoints;
        double frontLeft = flapWidthPoints + 2 * trimWidth + spineWidthPoints;
        double pressWidth = 2 * flapWidthPoints + 2 * trimWidth + spineWidthPoints;
        PageSize sheet = PageSize.Custom(pressWidth, trimHeight, LengthUnit.Points);
        CoverPanelPlacement[] panels =
        {
            new(CoverPanel.FlapBack, 0, 0, 0, flapWidthPoints, trimHeight),
            new(CoverPanel.U4, 0, flapLeft, 0, trimWidth, trimHeight),
            new(CoverPanel.SpineOutside, 0, backLeft, 0, spineWidthPoints, trimHeight),
            new(CoverPanel.U1, 0, spineLeft, 0, trimWidth, trimHeight),
            new(CoverPanel.FlapFront, 0, frontLeft, 0, flapWidthPoints, trimHeight),
        };
        // The variant is fixed here, and the flap width is passed through so that FlapWidthPoints
        // and CreaseLines can use it.
        return new CoverLayout(
            trimSize, spineWidthMillimeters, CoverLayoutVariant.SoftcoverWithFlaps, bleed,
            new[] { sheet },
            panels,
            new[] { (0, "Klappe|U4|U1|Klappe") },
            flapWidthMillimeters);
    }

    /// <summary>
    /// Ritzlinien (Crease-DieLine) an den Panel-Grenzen — vertikale Geraden, von der unteren zur
    /// oberen Beschnittkante. Vier Einzelseiten haben keine.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DieLineShape> CreaseLines(DieLine crease = null)
    {
        // Falls back to a new default crease line on each call when none is given.
        DieLine line = crease ?? DieLine.Crease();
        double w = TrimSize.WidthPoints;
        // Lines run through the bleed, from below the bottom trim edge to above the top one; y 0
        // is the bottom trim edge.
        double bottom = -Bleed.Bottom, top = TrimSize.HeightPoints + Bleed.Top;
        switch (Variant)
        {
            // Two folds at the spine's left and right edges, matching the spine panel offsets on
            // both sheets.
            case CoverLayoutVariant.OuterAndInnerSheet:
                return new[]
                {
                    DieLineShape.Line(line, w, bottom, w, top),
                    DieLineShape.Line(line, w + SpineWidthPoints, bottom, w + SpineWidthPoints, top),
                };
            case CoverLayoutVariant.SoftcoverWithFlaps:
                double f = FlapWidthPoints, s = SpineWidthPoints;
                // Four folds at the inner panel borders, the same x values as the flap, spine and
                // front offsets in CreateWithFlaps. The outer sheet edges get no line.
                double[] xs = { f, f + w, f + w + s, f + 2 * w + s };
                var list = new System.Collections.Generic.List<DieLineShape>();
                list.AddRange(xs.Select(x => DieLineShape.Line(line, x, bottom, x, top)));
                return list;
            default:
                // FourSinglePages, and any other variant, has no folds and yields an empty list.
                return System.Array.Empty<DieLineShape>();
        }
    }
}

/// <summary>
/// Position and size in points on the page given by PageIndex; the factories here always set Y to
/// 0.
/// </summary>
public sealed record CoverPanelPlacement(CoverPanel Panel, int PageIndex, double X, double Y, double Width, double Height);
