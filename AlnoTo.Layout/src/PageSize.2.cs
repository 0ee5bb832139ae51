/*
 * Represents a page size as a width and height in PDF points, and turns named formats and
 * measurements into one. Named formats resolve through two millimetre tables (ISO A/B/C and photo
 * sizes), scaled by PointsPerMillimeter, or through the fixed US properties. Custom sizes come
 * from a number and LengthUnit via UnitConverter or from unit strings parsed by UnitNotation, and
 * those factories reject sides that are not finite and above zero. Portrait, Landscape and
 * WithOrientation return copies with the sides swapped as needed.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Seitenformat in PDF-Punkten (1/72 Zoll): ISO-Formate (A0–A10, B0–B10, C0–C10),
/// US-Formate (Letter, Legal, Tabloid, Executive), Fotoformate sowie eigene Masze.
/// </summary>
public readonly record struct PageSize
{
    /// <summary>PDF-Punkte je Zoll.</summary>
    public const double PointsPerInch = 72.0;

    /// <summary>PDF-Punkte je Millimeter (ein Zoll = 25.4 mm).</summary>
    public const double PointsPerMillimeter = PointsPerInch / 25.4;

    /// <summary>Seitengroesse in PDF-Punkten.</summary>
    public PageSize(double WidthPoints, double HeightPoints)
    {
        // Unlike the factories, neither the constructor nor the init accessors check the values,
        // so zero, negative or NaN sides pass through unchanged.
        this.WidthPoints = WidthPoints;
        this.HeightPoints = HeightPoints;
    }

    /// <summary>Breite in PDF-Punkten.</summary>
    public double WidthPoints { get; init; }

    /// <summary>Hoehe in PDF-Punkten.</summary>
    public double HeightPoints { get; init; }

    /// <summary>
    /// Computed once from millimetres. For A4, 210 × 72 / 25.4 ≈ 595.28 pt wide and 297 × 72 / 25.4
    /// ≈ 841.89 pt high. This is the same computation as the A entries of IsoSizesMm, so
    /// FromName("a4") equals A4.
    /// </summary>
    public static PageSize A0 { get; } = FromMillimeters(841, 1189);
    public static PageSize A1 { get; } = FromMillimeters(594, 841);
    public static PageSize A2 { get; } = FromMillimeters(420, 594);
    public static PageSize A3 { get; } = FromMillimeters(297, 420);
    public static PageSize A4 { get; } = FromMillimeters(210, 297);
    public static PageSize A5 { get; } = FromMillimeters(148, 210);
    public static PageSize A6 { get; } = FromMillimeters(105, 148);
    /// <summary>
    /// US sizes are given directly in points: 612 / 72 = 8.5 and 792 / 72 = 11 inches.
    /// </summary>
    public static PageSize Letter { get; } = new(612, 792);
    public static PageSize Legal { get; } = new(612, 1008);
    public static PageSize Tabloid { get; } = new(792, 1224);
    public static PageSize Executive { get; } = new(522, 756);

    // Fotoformate in mm.
    private static readonly IReadOnlyDictionary<string, (double Wm, double Hm)> PhotoSizesMm =
        new Dictionary<string, (double Wm, double Hm)>(StringComparer.Ordinal)
        {
            // Keys must be upper case because FromName upper-cases its input before the ordinal
            // lookup; PASSFOTO and PASSPORT, like the _US pair, are aliases with equal sizes.
            ["PASSFOTO"] = (35, 45),
            ["PASSPORT"] = (35, 45),
            ["PASSFOTO_US"] = (51, 51),
            ["PASSPORT_US"] = (51, 51),
            ["FOTO9X13"] = (89, 127),
            ["FOTO10X15"] = (102, 152),
            ["FOTO13X18"] = (127, 178),
            ["FOTO15X20"] = (152, 203),
            ["FOTO15X21"] = (152, 216),
            ["FOTO20X30"] = (203, 305),
            ["PHOTO4X6"] = (101.6, 152.4),
            ["PHOTO5X7"] = (127, 177.8),
            ["PHOTO6X8"] = (152.4, 203.2),
            ["PHOTO8X10"] = (203.2, 254),
        };

    // ISO-216-Formate in mm.
    private static readonly IReadOnlyDictionary<string, (double Wm, double Hm)> IsoSizesMm =
        new Dictionary<string, (double Wm, double Hm)>(StringComparer.Ordinal)
        {
            // Same upper-case key rule as the photo table; FromIso reads only this table, while
            // FromName reads it first.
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
    /// Lets callers write var (w, h) = size; the parameter names shadow the properties, hence the
    /// this. qualifiers.
    /// </summary>
    public void Deconstruct(out double WidthPoints, out double HeightPoints)
    {
        WidthPoints = this.WidthPoints;
        HeightPoints = this.HeightPoints;
    }

    /// <summary>Seitenmass in beliebiger <see cref="LengthUnit"/> (Standard Punkte). Beide Werte
    /// muessen endlich und groesser als null sein; die Umrechnung geschieht ueber <see cref="UnitConverter"/>.</summary>
    public static PageSize Custom(double width, double height, LengthUnit unit = LengthUnit.Points)
    {
        // Width is checked before height, so when both are invalid the error names width. The unit
        // is resolved only afterwards, so an unknown unit with valid numbers throws
        // ArgumentOutOfRangeException from PointsPer.
        if (!IsValidDimension(width))
        {
            throw new ArgumentException("Breite muss endlich und groesser als 0 sein.", nameof(width));
        }
        if (!IsValidDimension(height))
        {
            throw new ArgumentException("Hoehe muss endlich und groesser als 0 sein.", nameof(height));
        }
        var factor = UnitConverter.PointsPer(unit);
        // Example: Custom(21, 29.7, LengthUnit.Centimeters) gives about 595.28 by 841.89 points,
        // the A4 size.
        return new PageSize(width * factor, height * factor);
    }

    /// <summary>Seitenmass aus Masz-Angaben mit Einheit (etwa "210mm", "8.5i" oder "3p6").</summary>
    /// <exception cref="ArgumentException">Angabe nicht aufloesbar oder nicht groesser als 0.</exception>
    public static PageSize Custom(string width, string height)
    {
        ArgumentNullException.ThrowIfNull(width);
        ArgumentNullException.ThrowIfNull(height);
        // Width is parsed first, so its error is the one reported when both strings are bad.
        return new PageSize(ParseDimension(width, nameof(width)), ParseDimension(height, nameof(height)));
    }

    /// <summary>Masz-Angabe mit Einheit in Punkte umrechnen.</summary>
    private static double ParseDimension(string text, string parameterName)
    {
        if (!UnitNotation.TryParse(text, out var parsed))
        {
            throw new ArgumentException(
                $"'{text}' ist keine gueltige Masz-Angabe. Erwartet wird eine Zahl mit Einheit, etwa \"210mm\", \"8.5i\" oder \"3p6\".",
                parameterName);
        }
        // A string can parse successfully and still give zero or fewer points; this second check
        // rejects that with its own message.
        if (!IsValidDimension(parsed.Points))
        {
            throw new ArgumentException($"'{text}' ergibt kein Masz groesser als 0.", parameterName);
        }
        return parsed.Points;
    }

    /// <summary>Hochformat (Hoehe >= Breite); sonst werden die Werte vertauscht.</summary>
    public PageSize Portrait()
    {
        // A square page satisfies >= in both methods and comes back unchanged; for example,
        // Letter.Landscape() gives 792 × 612.
        return HeightPoints >= WidthPoints ? this : new PageSize(HeightPoints, WidthPoints);
    }

    /// <summary>Querformat (Breite >= Hoehe); sonst werden die Werte vertauscht.</summary>
    public PageSize Landscape()
    {
        return WidthPoints >= HeightPoints ? this : new PageSize(HeightPoints, WidthPoints);
    }

    /// <summary>Ausrichtung nach Wahl.</summary>
    public PageSize WithOrientation(PageOrientation orientation)
    {
        // Any enum value other than the two named members, such as a cast integer, throws.
        return orientation switch
        {
            PageOrientation.Portrait => Portrait(),
            PageOrientation.Landscape => Landscape(),
            _ => throw new ArgumentOutOfRangeException(nameof(orientation), orientation, "Unbekannte Ausrichtung."),
        };
    }

    public static PageSize FromIso(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Trimming and invariant upper-casing make " a4 " match the key "A4"; Letter and photo
        // names are not accepted here.
        var key = code.Trim().ToUpperInvariant();
        if (IsoSizesMm.TryGetValue(key, out var dims))
        {
            return FromMillimeters(dims.Wm, dims.Hm);
        }
        throw new ArgumentException(
            $"Unbekanntes ISO-Format '{code}' (erwartet A0–A10, B0–B10, C0–C10).", nameof(code));
    }

    /// <summary>Seitenname: ISO-Format (A0–A10, B0–B10, C0–C10), US-Format
    /// (Letter, Legal, Tabloid, Executive) oder Fotoformat (Passfoto/Passport, Passfoto_US/Passport_US,
    /// Foto9x13 … Foto20x30, Photo4x6 … Photo8x10). Gross-/Kleinschreibung spielt keine Rolle.</summary>
    public static PageSize FromName(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        var key = code.Trim().ToUpperInvariant();
        // Lookup order is the ISO table, then the photo table, then the US names, which return the
        // stored static properties rather than a fresh computation.
        if (IsoSizesMm.TryGetValue(key, out var iso))
        {
            return FromMillimeters(iso.Wm, iso.Hm);
        }
        if (PhotoSizesMm.TryGetValue(key, out var photo))
        {
            return FromMillimeters(photo.Wm, photo.Hm);
        }
        return key switch
        {
            "LETTER" => Letter,
            "LEGAL" => Legal,
            "TABLOID" => Tabloid,
            "EXECUTIVE" => Executive,
            _ => throw new ArgumentException(
                $"Unbekannter Formatname '{code}' (ISO A0–A10/B0–B10/C0–C10, Letter/Legal/Tabloid/Executive, Passfoto, Foto9x13/10x15/13x18/15x20/20x30, Photo4x6/5x7/8x10).",
                nameof(code)),
        };
    }

    /// <summary>
    /// NaN fails the &gt; 0 comparison and positive infinity fails IsFinite, so both are rejected
    /// along with zero and negatives.
    /// </summary>
    private static bool IsValidDimension(double value) => value > 0 && double.IsFinite(value);

    /// <summary>
    /// No validation here; it is called only with the positive constants of the tables and the A
    /// properties.
    /// </summary>
    private static PageSize FromMillimeters(double widthMm, double heightMm) =>
        new(widthMm * PointsPerMillimeter, heightMm * PointsPerMillimeter);
}
