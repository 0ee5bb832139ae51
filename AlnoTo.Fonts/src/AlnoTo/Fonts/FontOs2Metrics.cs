namespace AlnoTo.Fonts;

/// <summary>
/// Rohwerte der metrischen Felder der OS/2-Tabelle (siehe
/// https://learn.microsoft.com/en-us/typography/opentype/spec/os2).
/// </summary>
/// <param name="WeightClass">Weight class.</param>
/// <param name="WidthClass">Width class.</param>
/// <param name="FsType">Fs type.</param>
/// <param name="TypoAscender">Typo ascender.</param>
/// <param name="TypoDescender">Typo descender.</param>
/// <param name="TypoLineGap">Typo line gap.</param>
/// <param name="WinAscent">Win ascent.</param>
/// <param name="WinDescent">Win descent.</param>
/// <param name="XHeight">X height.</param>
/// <param name="CapHeight">Cap height.</param>
/// <param name="Panose">Panose.</param>
/// <param name="Version">Version.</param>
public readonly record struct FontOs2Metrics(
    int WeightClass, int WidthClass, int FsType, int TypoAscender, int TypoDescender, int TypoLineGap,
    int WinAscent, int WinDescent, int XHeight, int CapHeight, IReadOnlyList<byte> Panose, int Version);
