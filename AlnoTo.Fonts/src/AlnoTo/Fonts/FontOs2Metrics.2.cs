namespace AlnoTo.Fonts;

/// <summary>
/// Metrik-Werte der <c>OS/2</c>-Tabelle.
/// </summary>
/// <param name="WeightClass">usWeightClass (Strichstaerke).</param>
/// <param name="WidthClass">usWidthClass (Breitenklasse).</param>
/// <param name="FsType">fsType (Einbettungsrecht).</param>
/// <param name="TypoAscender">sTypoAscender (typografischer Oberlaengenwert).</param>
/// <param name="TypoDescender">sTypoDescender (typografischer Unterlaengenwert).</param>
/// <param name="TypoLineGap">sTypoLineGap (typografischer Zeilenabstand).</param>
/// <param name="WinAscent">usWinAscent (Windows-Oberlaenge).</param>
/// <param name="WinDescent">usWinDescent (Windows-Unterlaenge).</param>
/// <param name="XHeight">sxHeight.</param>
/// <param name="CapHeight">sCapHeight.</param>
/// <param name="Panose">Panose-Klassifikation.</param>
/// <param name="Version">usVersion der Tabelle.</param>
public readonly record struct FontOs2Metrics(
    int WeightClass,
    int WidthClass,
    int FsType,
    int TypoAscender,
    int TypoDescender,
    int TypoLineGap,
    int WinAscent,
    int WinDescent,
    int XHeight,
    int CapHeight,
    IReadOnlyList<byte> Panose,
    int Version);
