namespace AlnoTo.Imaging;

/// <summary>
/// HEVC-Intra-Modusbestimmung (Spezifikation, 8.4.2).
///
/// Der Encoder waehlt einen von 35 Intra-Modi (0 Planar, 1 DC, 2-34 gerichtet)
/// und traegt ihn im Bitstrom ein – aber nicht absolut, sondern ueber eine
/// Vorhersage, die beide Seiten aus den Modi der Nachbarbloecke ableiten.
/// Erst beide zusammen ergeben den fuer die Vorhersage benutzten Modus.
/// </summary>
public static class HevcIntraMode
{
    /// <summary>
    /// Vertical is the third fallback candidate in BuildCandidateList.
    /// </summary>
    private const int Planar = 0, Vertical = 26;
    internal const int Dc = 1;

    // Drei wahrscheinlichste Modi (8.4.2).
    public static int[] BuildCandidateList(int candModeA, int candModeB)
    {
        var c = new int[3];
        if (candModeA == candModeB)
        {
            // Two equal non-angular neighbours give no direction to extend, so the fixed list
            // Planar, DC, Vertical is used.
            if (candModeA < 2) // Planar oder DC
            {
                c[0] = Planar;
                c[1] = Dc;
                c[2] = Vertical;
            }
            else
            {
                c[0] = candModeA;
                // These are the two angular neighbours of candModeA and wrap within 2..34. For
                // example, mode 10 gives 9 and 11, mode 2 gives 33 and 3, and mode 34 gives 33 and
                // 3.
                c[1] = 2 + (candModeA + 29) % 32;
                c[2] = 2 + (candModeA - 2 + 1) % 32;
            }
        }
        else
        {
            c[0] = candModeA;
            c[1] = candModeB;
            // The third candidate is the first of Planar, DC and Vertical not already in the list,
            // so the three entries never repeat.
            if (candModeA != Planar && candModeB != Planar) c[2] = Planar;
            else if (candModeA != Dc && candModeB != Dc) c[2] = Dc;
            else c[2] = Vertical;
        }
        return c;
    }

    /// <summary>Der fuer die Vorhersage benutzte Luma-Modus.</summary>
    public static int DeriveLuma(int candModeA, int candModeB,
        bool prevIntraLumaPredFlag, int mpmIdx, int remIntraLumaPredMode)
    {
        var cand = BuildCandidateList(candModeA, candModeB);
        // mpmIdx must be 0..2.
        if (prevIntraLumaPredFlag) return cand[mpmIdx];

        // Der Rest-Modus liegt in einem um die drei Kandidaten verkuerzten Feld
        // und ist um so viele Plaetze zu verschieben, wie Kandidaten kleiner sind.
        var sorted = (int[])cand.Clone();
        // The candidates must be sorted ascending so each step can move past a later candidate.
        // With candidates {0,1,26} and remainder 24, the mode steps to 25, 26 and then 27.
        Array.Sort(sorted);
        var mode = remIntraLumaPredMode;
        for (var i = 0; i < 3; i++)
            if (mode >= sorted[i]) mode++;
        return mode;
    }

    // Abbildung des Luma-Modus auf den Chroma-Modus bei 4:2:2.
    private static readonly int[] Chroma422Tabelle =
        { 0, 1, 2, 2, 2, 2, 3, 5, 7, 8, 10, 11, 13, 15, 16, 18, 19, 20,
          21, 22, 23, 23, 24, 24, 25, 25, 26, 27, 27, 28, 28, 29, 29,
          30, 31 };

    /// <summary>
    /// Der Chroma-Modus bei 4:2:2. Der Chromablock ist dort halb so breit wie
    /// der Lumablock, daher wird der Modus ueber eine feste Tabelle auf den
    /// passenden Chroma-Modus abgebildet.
    /// </summary>
    public static int MapChroma422(int mode)
    {
        // There are 35 modes, matching table indices 0..34.
        ArgumentOutOfRangeException.ThrowIfNegative(mode);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(mode, 34);
        return Chroma422Tabelle[mode];
    }
}
