namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Fotografische Bildnachbearbeitung: Vignette und Körnung. Alle arbeiten auf einem
/// entpackten RGBA-Bild und liefern ein neues Bild.
/// </summary>
public static class PhotoEffects
{
    /// <summary>
    /// Vignette: die Helligkeit fällt mit der Entfernung vom Bildzentrum quadratisch ab.
    /// Der Alphakanal bleibt unverändert.
    /// </summary>
    /// <param name="amount">Anteil, um den die Helligkeit in den Ecken sinkt.</param>
    public static RgbaImage ApplyVignette(RgbaImage source, double amount)
    {
        System.ArgumentNullException.ThrowIfNull(source);
        System.ArgumentOutOfRangeException.ThrowIfNegative(amount, nameof(amount));
        if (amount == 0d) return Kopiere(source);

        int w = source.Width, h = source.Height;
        double middleX = (w - 1) / 2d, middleY = (h - 1) / 2d;
        double halbdiagonale = System.Math.Sqrt(middleX * middleX + middleY * middleY);
        // A 1×1 image has a half-diagonal of zero. Using 1 avoids dividing zero by zero and leaves
        // the distance at 0.
        if (halbdiagonale <= 0d) halbdiagonale = 1d;

        ReadOnlySpan<byte> src = source.Pixels;
        byte[] dest = new byte[src.Length];
        for (int y = 0; y < h; y++)
        {
            double deltaY = y - middleY;
            for (int x = 0; x < w; x++)
            {
                // Distance is scaled so that a corner is 1. With amount 0.4, a pixel halfway to a
                // corner gets 1 - 0.4·0.25 = 0.9, so 200 becomes 180. An amount above 1 clamps the
                // corners to black.
                double distanz = System.Math.Sqrt((x - middleX) * (x - middleX) + deltaY * deltaY) / halbdiagonale;
                double faktor = System.Math.Clamp(1d - amount * distanz * distanz, 0d, 1d);
                int i = (y * w + x) * 4;
                dest[i] = DrittesByte(src[i] * faktor);
                dest[i + 1] = DrittesByte(src[i + 1] * faktor);
                dest[i + 2] = DrittesByte(src[i + 2] * faktor);
                dest[i +3] = src[i +3];
            }
        }
        return new RgbaImage(w, h, dest);
    }

    /// <summary>
    /// Körnung mit festem <paramref name="seed"/>: addiert ein mittelwertfreies, gleichverteiltes
    /// Rauschen gleichermaßen auf alle Farbkanäle, lässt Alpha unverändert. Wiederholung mit dem
    /// gleichen Seed liefert Byte für Byte dasselbe Bild.
    /// </summary>
    /// <param name="amount">Größte Abweichung als Anteil des 8-Bit-Wertebereichs.</param>
    public static RgbaImage ApplyGrain(RgbaImage source, double amount, int seed)
    {
        System.ArgumentNullException.ThrowIfNull(source);
        System.ArgumentOutOfRangeException.ThrowIfNegative(amount, nameof(amount));
        if (amount == 0d) return Kopiere(source);

        System.Random rng = new(seed);
        ReadOnlySpan<byte> src = source.Pixels;
        byte[] dest = new byte[src.Length];
        double maßstab = amount * 255d;
        for (int i = 0; i < src.Length; i += 4)
        {
            // One draw per pixel, shared by all three colour channels, keeps the grain colourless.
            // Draws are taken in pixel order, which makes a seed reproducible. An amount of 0.1
            // gives up to ±25.5.
            double rauschen = (rng.NextDouble() * 2d - 1d) * maßstab;
            dest[i] = DrittesByte(src[i] + rauschen);
            dest[i + 1] = DrittesByte(src[i + 1] + rauschen);
            dest[i + 2] = DrittesByte(src[i + 2] + rauschen);
            dest[i + 3] = src[i + 3];
        }
        return new RgbaImage(source.Width, source.Height, dest);
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 becomes 2.
    /// </summary>
    private static byte DrittesByte(double wert) =>
        (byte)System.Math.Clamp(System.Math.Round(wert), 0d, 255d);

    /// <summary>
    /// Cloning keeps the result from sharing the array that ToRgbaBytes returns.
    /// </summary>
    private static RgbaImage Kopiere(RgbaImage b) =>
        new(b.Width, b.Height, (byte[])b.ToRgbaBytes().Clone());
}
