namespace AlnoTo.Fonts;

/// <summary>
/// Die Identitaetsfelder des <c>OS/2</c>: wer die Schrift verfasst hat und was sie abdeckt.
/// </summary>
/// <remarks>
/// Mittlere Gliederbreite, Auswahl-Bits, Unicode- und Codepage-Bereiche, Herstellerkennung.
/// </remarks>
public readonly record struct FontOs2Identity(
    int XAvgCharWidth, int FsSelection, IReadOnlyList<uint> UnicodeRanges,
    IReadOnlyList<uint>? CodePageRanges, string VendorId);

/// <summary>Ein Hoehen-Befund: was das Feld angibt und was die Glyphe tatsaechlich misst.</summary>
public sealed record FontHeightFinding(string Code, string Message, int Declared, int Measured);
