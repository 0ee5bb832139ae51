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
}
