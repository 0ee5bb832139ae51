namespace AlnoTo.Imaging;

/// <summary>
/// Ergebnis der Chunk-Ebene der PNG-Hülle: die Angaben aus dem <c>IHDR</c>-Kopf, Palette und Transparenz (falls vorhanden)
/// sowie der zusammengesetzte, noch zlib-gehüllte IDAT-Strang.
/// </summary>
public sealed record PngChunks(
    int Width,
    int Height,
    int BitDepth,
    int ColorType,
    bool Interlaced,
    byte[]? Palette,
    byte[]? Transparency,
    byte[] Idat)
{
    /// <summary>Wie viele Werte ein Bildpunkt ausmacht: 3 für Vollfarbe (Typ 2), 2 für Graubild mit Alpha (Typ 4), 4 für Vollfarbe mit Alpha (Typ 6), sonst 1 (Graubild, Palettenbild).</summary>
    public int Channels => ColorType switch { 2 => 3, 4 => 2, 6 => 4, _ => 1 };
}
