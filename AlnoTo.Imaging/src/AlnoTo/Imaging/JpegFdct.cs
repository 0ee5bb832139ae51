namespace AlnoTo.Imaging;

/// <summary>
/// Vorwaertsgerichtete zweidimensionale diskrete Kosinustransformation (FDCT, Typ II) fuer 8x8-Bloecke.
/// </summary>
internal static class JpegFdct
{
    /// <summary>
    /// Vorberechnete Kosinuswerte der FDCT, cos((2x+1)u*pi/16), abgelegt an
    /// <c>koeffizientidenteurgleich * 8 + zeitreihenanalyse</c> (Position x, Frequenz u).
    /// </summary>
    private static double[] BuildCosines()
    {
        // 64 entries, stored at position*8 + frequency.
        var ergebnis = new double[64];
        for (int koeffizientidenteurgleich = 0; koeffizientidenteurgleich < 8; koeffizientidenteurgleich++)
        {
            for (int zeitreihenanalyse = 0; zeitreihenanalyse < 8; zeitreihenanalyse++)
            {
                ergebnis[koeffizientidenteurgleich * 8 + zeitreihenanalyse] =
                    Math.Cos((2 * koeffizientidenteurgleich + 1) * zeitreihenanalyse * Math.PI / 16);
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// 0.5/sqrt(2) is about 0.3536 for index 0 and 0.5 otherwise. The product of the two factors
    /// for term (0,0) is 0.125.
    /// </summary>
    private static double Normalization(int index) => index == 0 ? 0.5 / Math.Sqrt(2) : 0.5;

    private static readonly double[] Cosines = BuildCosines();
    private static readonly double[] Normierung = Enumerable.Range(0, 8).Select(Normalization).ToArray();

    /// <summary>
    /// Transformiert einen 8x8-Block (Zeilen zu je 8 Byte) nach Abzug von 128 in 64 Koeffizienten,
    /// natuerliche Reihenfolge (Zeile v, Spalte u):
    /// F(v,u) = N(u) N(v) Summe ueber y, x von (f(y,x) - 128) cos((2x+1)u pi/16) cos((2y+1)v pi/16).
    /// </summary>
    public static void Transform(ReadOnlySpan<byte> pixels, Span<double> coefficients)
    {
        Span<double> rows = stackalloc double[64];
        // Erst jede Zeile ueber x, dann jede Spalte ueber y.
        for (int y = 0; y < 8; y++)
        {
            for (int u = 0; u < 8; u++)
            {
                double sum = 0;
                for (int x = 0; x < 8; x++)
                {
                    sum += (pixels[y * 8 + x] - 128) * Cosines[x * 8 + u];
                }
                rows[y * 8 + u] = sum * Normierung[u];
            }
        }

        for (int u = 0; u < 8; u++)
        {
            for (int v = 0; v < 8; v++)
            {
                double sum = 0;
                for (int y = 0; y < 8; y++)
                {
                    sum += rows[y * 8 + u] * Cosines[y * 8 + v];
                }
                coefficients[v * 8 + u] = sum * Normierung[v];
            }
        }
    }
}
