namespace AlnoTo.Fonts;

/// <summary>
/// Ein Zeichen im SFD (dem Quellformat von FontForge): Name, Kodierung, Vorschubbreite und Umrisse.
/// </summary>
/// <param name="Name">Der FontForge-Zeichenname.</param>
/// <param name="Encoding">Die Kodierung — meist der Unicodepunkt; <c>-1</c>, wenn keine gegeben war.</param>
/// <param name="Width">Die Vorschubbreite des Zeichens.</param>
/// <param name="Contours">Die Umrisse.</param>
public sealed record SfdGlyph(string Name, int Encoding, double Width, IReadOnlyList<UfoContour> Contours);
