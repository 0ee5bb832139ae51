namespace AlnoTo.Layout;

/// <summary>
/// Plattformübergreifende Rahmen-Info.
/// </summary>
/// <param name="Style">Rahmen-Typ.</param>
/// <param name="ColorHex">HEX-Farbe der Rahmenlinie.</param>
public sealed record XlsxBorderInfo(
    XlsxBorderStyleInfo Style,
    string ColorHex);
