using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary>SFD glyph with its parsed outline.</summary>
public sealed record SfdGlyph(
    string Name,
    int Encoding,
    double Width,
    IReadOnlyList<UfoContour> Contours);
