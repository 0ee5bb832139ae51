/*
 * Immutable records for a font: its naming and metrics, plus glyphs carrying code points, an
 * optional advance width and contours of points.
 */
using System.Collections.Generic;

namespace AlnoTo.Fonts;

public sealed record UfoContour(IReadOnlyList<UfoPoint> Points);

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record UfoGlyph(
    string Name,
    IReadOnlyList<int> Unicodes,
    double? AdvanceWidth,
    IReadOnlyList<UfoContour> Contours);

public sealed record UfoFontInfo(
    string FamilyName,
    string StyleName,
    int VersionMajor,
    int VersionMinor,
    double UnitsPerEm,
    double Ascender,
    double Descender,
    double? CapHeight,
    double? XHeight,
    double? ItalicAngle);

public sealed record UfoFont(UfoFontInfo FontInfo, IReadOnlyList<UfoGlyph> Glyphs);
