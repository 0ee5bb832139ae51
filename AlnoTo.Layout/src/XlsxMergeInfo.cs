namespace AlnoTo.Layout;

/// <summary>
/// Plattformübergreifende Zellzusammenführungs-Info.
/// </summary>
public sealed record XlsxMergeInfo(
    int Row1,
    int Column1,
    int Row2,
    int Column2);
