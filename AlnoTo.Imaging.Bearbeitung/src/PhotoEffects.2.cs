namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Die rasterbasierten Effekte — Vignette und Filmkorn.</summary>
public static class PhotoEffects
{
    /// <summary>Legt um das Zentrum eine radialsymmetrische Abdunklung, die quadratisch mit dem
    /// Abstand zur Mitte wächst (bezogen auf die halbe Bilddiagonale). <paramref name="amount"/>
    /// ist die Stärke (0 = keine); der Alpha-Kanal bleibt unverändert.</summary>
    public static RgbaImage ApplyVignette(RgbaImage source, double amount)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(amount);
        // Even at zero a new image is returned, built on a cloned copy of the pixel bytes.
        if (amount == 0) return Clone(source);

        int w = source.Width, h = source.Height;
        // The centre lies in pixel coordinates, e.g. width 4 gives cx = 1.5, so the falloff is
        // symmetric.
        double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0;
        double invRadius = Math.Sqrt(cx * cx + cy * cy);
        // A 1×1 image gives 0; its only pixel has norm 0, so any nonzero divisor leaves it
        // unchanged.
        if (invRadius <= 0) invRadius = 1;

        ReadOnlySpan<byte> src = source.Pixels;
        byte[] dst = new byte[src.Length];
        for (int y = 0; y < h; y++)
        {
            double dy = y - cy;
            for (int x = 0; x < w; x++)
            {
                double dx = x - cx;
                double norm = Math.Sqrt(dx * dx + dy * dy) / invRadius;
                // Corner pixels have norm 1, so amount 0.5 halves them and amount 1 or more turns
                // them black; the clamp stops negative factors.
                double factor = Math.Clamp(1.0 - amount * norm * norm, 0, 1);
                int i = (y * w + x) * 4;
                dst[i]     = (byte)Math.Clamp(Math.Round(src[i]     * factor), 0, 255);
                dst[i + 1] = (byte)Math.Clamp(Math.Round(src[i + 1] * factor), 0, 255);
                dst[i + 2] = (byte)Math.Clamp(Math.Round(src[i + 2] * factor), 0, 255);
                dst[i + 3] = src[i + 3];
            }
        }
        return new RgbaImage(w, h, dst);
    }

    /// <summary>Legt Filmkorn: ein additives Rauschen mit der Spannweite ±<paramref name="amount"/>·255,
    /// gleich auf allen drei Farbkanälen (0 = nichts); der Alpha-Kanal bleibt unverändert.
    /// <paramref name="seed"/> macht das Ergebnis reproduzierbar.</summary>
    public static RgbaImage ApplyGrain(RgbaImage source, double amount, int seed)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(amount);
        if (amount == 0) return Clone(source);

        var rnd = new Random(seed);
        ReadOnlySpan<byte> src = source.Pixels;
        byte[] dst = new byte[src.Length];
        double sigma = amount * 255.0;
        for (int i = 0; i < src.Length; i += 4)
        {
            // One draw per pixel is shared by all three channels, so the grain has no colour; n
            // lies in [-sigma, sigma), e.g. amount 0.1 gives ±25.5.
            double n = (rnd.NextDouble() * 2.0 - 1.0) * sigma;
            dst[i]     = (byte)Math.Clamp(Math.Round(src[i]     + n), 0, 255);
            dst[i + 1] = (byte)Math.Clamp(Math.Round(src[i + 1] + n), 0, 255);
            dst[i + 2] = (byte)Math.Clamp(Math.Round(src[i + 2] + n), 0, 255);
            dst[i + 3] = src[i + 3];
        }
        return new RgbaImage(source.Width, source.Height, dst);
    }

    private static RgbaImage Clone(RgbaImage source) =>
        new RgbaImage(source.Width, source.Height, (byte[])source.ToRgbaBytes().Clone());
}
