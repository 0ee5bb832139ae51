/*
 * Represents page dimensions in PostScript points and builds them from several sources. Named ISO
 * A/B/C and photo sizes are held in millimetres and converted on lookup. US sizes are fixed point
 * values, and custom sizes come from a number plus a unit or from unit-labelled strings. Every
 * factory except the public constructor rejects non-positive or non-finite extents. Portrait and
 * Landscape swap the two sides only when needed, so the result always has the requested
 * orientation.
 */
namespace AlnoTo.Layout;

public readonly record struct PageSize(double WidthPoints, double HeightPoints)
{
    public const double PointsPerInch = 72;
    /// <summary>
    /// Equals 72 / 25.4, the number of points in one millimetre.
    /// </summary>
    public const double PointsPerMillimeter = 2.834645669291339;

    /// <summary>
    /// These go through the same conversion as FromIso, so A4 and FromIso("A4") are equal at about
    /// 595.28 × 841.89 points.
    /// </summary>
    public static PageSize A0 { get; } = FromMillimeters(841, 1189);
    public static PageSize A1 { get; } = FromMillimeters(594, 841);
    public static PageSize A2 { get; } = FromMillimeters(420, 594);
    public static PageSize A3 { get; } = FromMillimeters(297, 420);
    public static PageSize A4 { get; } = FromMillimeters(210, 297);
    public static PageSize A5 { get; } = FromMillimeters(148, 210);
    public static PageSize A6 { get; } = FromMillimeters(105, 148);
    /// <summary>
    /// Stored directly in points: 8.5 × 11 inches × 72 gives 612 × 792.
    /// </summary>
    public static PageSize Letter { get; } = new(612, 792);
    public static PageSize Legal { get; } = new(612, 1008);
    public static PageSize Tabloid { get; } = new(792, 1224);
    public static PageSize Executive { get; } = new(522, 756);

    /// <summary>
    /// Width and height are in millimetres, for example (35, 45). The keys are upper case and
    /// compared ordinally, so lookups must upper-case the code first.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (double Width, double Height)> PhotoSpecs =
        new Dictionary<string, (double Width, double Height)>(StringComparer.Ordinal)
        {
            ["PASSPORT"] = (35, 45),
            ["35X45"] = (35, 45),
            ["US_PASSPORT"] = (51, 51),
            ["2X2"] = (51, 51),
            ["9X13"] = (89, 127),
            ["10X15"] = (102, 152),
            ["13X18"] = (127, 178),
            ["15X20"] = (152, 203),
            ["15X21"] = (152, 216),
            ["20X30"] = (203, 305),
            ["4X6"] = (101.6, 152.4),
            ["5X7"] = (127, 177.8),
            ["6X8"] = (152.4, 203.2),
            ["8X10"] = (203.2, 254),
        };

    /// <summary>
    /// Millimetre sizes for the ISO A, B and C series, with keys in upper case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (double Width, double Height)> IsoSpecs =
        new Dictionary<string, (double Width, double Height)>(StringComparer.Ordinal)
        {
            ["A0"] = (841, 1189),
            ["A1"] = (594, 841),
            ["A2"] = (420, 594),
            ["A3"] = (297, 420),
            ["A4"] = (210, 297),
            ["A5"] = (148, 210),
            ["A6"] = (105, 148),
            ["A7"] = (74, 105),
            ["A8"] = (52, 74),
            ["A9"] = (37, 52),
            ["A10"] = (26, 37),
            ["B0"] = (1000, 1414),
            ["B1"] = (707, 1000),
            ["B2"] = (500, 707),
            ["B3"] = (353, 500),
            ["B4"] = (250, 353),
            ["B5"] = (176, 250),
            ["B6"] = (125, 176),
            ["B7"] = (88, 125),
            ["B8"] = (62, 88),
            ["B9"] = (44, 62),
            ["B10"] = (31, 44),
            ["C0"] = (917, 1297),
            ["C1"] = (648, 917),
            ["C2"] = (458, 648),
            ["C3"] = (324, 458),
            ["C4"] = (229, 324),
            ["C5"] = (162, 229),
            ["C6"] = (114, 162),
            ["C7"] = (81, 114),
            ["C8"] = (57, 81),
            ["C9"] = (40, 57),
            ["C10"] = (28, 40),
        };

    /// <summary>
    /// Checks the raw values before scaling, so zero, negative, NaN or infinite input throws
    /// whatever the unit.
    /// </summary>
    public static PageSize Custom(double width, double height, LengthUnit unit = LengthUnit.Points)
    {
        if (!ValidExtent(width)) throw new ArgumentException("The page width must be a finite, positive length.", nameof(width));
        if (!ValidExtent(height)) throw new ArgumentException("The page height must be a finite, positive length.", nameof(height));
        double factor = UnitConverter.PointsPer(unit);
        return new PageSize(width * factor, height * factor);
    }

    /// <summary>An unambiguously-labelled page extent - a decimal followed by its unit abbreviation.</summary>
    public static PageSize Custom(string width, string height)
    {
        ArgumentNullException.ThrowIfNull(width);
        ArgumentNullException.ThrowIfNull(height);
        return new PageSize(ParseLabelled(width, nameof(width)), ParseLabelled(height, nameof(height)));
    }

    private static double ParseLabelled(string value, string parameter)
    {
        if (!UnitNotation.TryParse(value, out UnitNotationValue parsed))
            throw new ArgumentException($"'{value}' is not a unambiguous length - write a decimal, then its unit ('mm', 'cm', 'in', 'pt', or 'px').", parameter);
        // A string can parse correctly and still be rejected here, for example a zero or negative
        // length.
        if (!ValidExtent(parsed.Points)) throw new ArgumentException($"The page extent '{value}' is not a finite, positive length.", parameter);
        return parsed.Points;
    }

    /// <summary>
    /// A square page is returned unchanged, because the comparison uses &gt;=.
    /// </summary>
    public PageSize Portrait()
        => HeightPoints >= WidthPoints ? this : new PageSize(HeightPoints, WidthPoints);

    public PageSize Landscape()
        => WidthPoints >= HeightPoints ? this : new PageSize(HeightPoints, WidthPoints);

    public PageSize WithOrientation(PageOrientation orientation) => orientation switch
    {
        PageOrientation.Portrait => Portrait(),
        PageOrientation.Landscape => Landscape(),
        _ => throw new ArgumentOutOfRangeException(nameof(orientation), orientation, "Unsupported page orientation."),
    };

    public static PageSize FromIso(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Trimming and upper-casing let " a4 " match "A4".
        if (IsoSpecs.TryGetValue(code.Trim().ToUpperInvariant(), out var spec))
            return FromMillimeters(spec.Width, spec.Height);
        throw new ArgumentException($"'{code}' is not a standard ISO page.", nameof(code));
    }

    public static PageSize FromName(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        string normalized = code.Trim().ToUpperInvariant();
        // Lookup order is ISO, then photo, then the four US names. Any other code throws.
        if (IsoSpecs.TryGetValue(normalized, out var iso)) return FromMillimeters(iso.Width, iso.Height);
        if (PhotoSpecs.TryGetValue(normalized, out var photo)) return FromMillimeters(photo.Width, photo.Height);
        if (normalized == "LETTER") return Letter;
        if (normalized == "LEGAL") return Legal;
        if (normalized == "TABLOID") return Tabloid;
        if (normalized == "EXECUTIVE") return Executive;
        throw new ArgumentException($"Page code '{code}' is not recognized.", nameof(code));
    }

    /// <summary>
    /// NaN fails the value &gt; 0 test, and positive infinity fails the finiteness test.
    /// </summary>
    private static bool ValidExtent(double value) => value > 0 && double.IsFinite(value);

    private static PageSize FromMillimeters(double width, double height)
        => new(width * PointsPerMillimeter, height * PointsPerMillimeter);
}
