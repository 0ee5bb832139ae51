using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Wählt für einen rechteckigen Block (typisch eine CTU) den SAO-Parameter
/// aus dem Originalbild und dem rekonstruierten Bild. SAO („Sample Adaptive
/// Offset") mindert nach der Rekonstruktion verbleibende systematische Fehler:
/// je Kantenklasse (oder je vier aufeinanderfolgenden Intensitätsbändern)
/// gibt es vier Offsets, von denen jede Probe höchstens einen erhält.
/// 
/// Entscheidungsregel: gewählt wird der Arbeitspunkt mit der höchsten
/// Bewertung Gewinn − λ·Bits, sofern sie den Mindestgewinn erreicht.
/// </summary>
public static class HevcSaoDecision
{
    /// <summary>Größter Offset-Betrag.</summary>
    public const int MaxBetrag = 7;

    /// <summary>Mindestvorteil gegenüber „Aus", sonst bleibt Aus.</summary>
    public const long MindestGewinn = 64;

    /// <summary>Lagrange-Multiplikator „λ" zur qp.</summary>
    public static double Lambda(int qp) => 0.57 * Math.Pow(2.0, (qp - 12) / 3.0);

    /// <summary>Wählt Art und Offsets für einen Block. <paramref name="original"/>
    /// und <paramref name="reconstructed"/> sind gleich große, zeilenweise
    /// abgelegte Bilder; der Block startet an (x0, y0) und hat die angegebene
    /// Größe.</summary>
    public static HevcSaoChoice Choose(int[] original, int[] reconstructed,
        int width, int height, int x0, int y0, int blockWidth, int blockHeight,
        int bitDepth = 8, double lambda = 0)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(reconstructed);
        if (original.Length != width * height || reconstructed.Length != width * height)
        {
            throw new ArgumentException("Pufferlängen passen nicht zur Bildgröße", nameof(original));
        }

        HevcSaoChoice best = HevcSaoChoice.Aus;
        // A candidate replaces Aus only with a score above 63. With the default lambda of 0
        // that means a gain of at least 64, so smaller gains leave SAO off.
        double bestScore = MindestGewinn - 1;

        // Only a strictly higher score replaces the best. On a tie the lower edge class wins, and
        // any edge class wins over band.
        for (int classIdx = 0; classIdx < 4; classIdx++)
        {
            (long gain, int[] versuch) =
                BestedCandidate(original, reconstructed, width, height,
                    x0, y0, blockWidth, blockHeight, classIdx);
            // The default lambda of 0 makes the choice on distortion alone. Type and class bins
            // are counted because this block signals them itself.
            double score = gain
                - lambda * BinsOf(2, versuch, true);
            if (score > bestScore)
            {
                bestScore = score;
                best = new HevcSaoChoice(2, classIdx, 0, versuch);
            }
        }

        (long bandGain, int bandPosition, int[] bandVersuch) =
            BestedCandidateBand(original, reconstructed, width,
                x0, y0, blockWidth, blockHeight, bitDepth);
        double bandScore = bandGain
            - lambda * BinsOf(1, bandVersuch, true);
        if (bandScore > bestScore)
        {
            best = new HevcSaoChoice(1, 0, bandPosition, bandVersuch);
        }

        return best;
    }

    /// <summary>Wählt den SAO-Parameter für beide Farbkomponenten gemeinsam.
    /// Cb und Cr teilen Art und Klasse; Offsets und Bandposition wählt jede
    /// Komponente selbst.</summary>
    public static (HevcSaoChoice cb, HevcSaoChoice cr) ChooseChroma(
        int[] originalCb, int[] reconstructedCb,
        int[] originalCr, int[] reconstructedCr,
        int width, int height, int x0, int y0,
        int blockWidth, int blockHeight, int bitDepth = 8, double lambda = 0)
    {
        ArgumentNullException.ThrowIfNull(originalCb);
        ArgumentNullException.ThrowIfNull(reconstructedCb);
        ArgumentNullException.ThrowIfNull(originalCr);
        ArgumentNullException.ThrowIfNull(reconstructedCr);
        if (originalCb.Length != width * height || originalCr.Length != width * height)
        {
            throw new ArgumentException("Pufferlängen passen nicht zur Bildgröße", nameof(originalCb));
        }

        var best = (HevcSaoChoice.Aus, HevcSaoChoice.Aus);
        double bestScore = MindestGewinn - 1;

        // Cb and Cr must share one class index, so each class is scored on their summed gain
        // rather than the best class per component.
        for (int classIdx = 0; classIdx < 4; classIdx++)
        {
            (long gainCb, int[] versuchCb) = BestedCandidate(originalCb, reconstructedCb,
                width, height, x0, y0, blockWidth, blockHeight, classIdx);
            (long gainCr, int[] versuchCr) = BestedCandidate(originalCr, reconstructedCr,
                width, height, x0, y0, blockWidth, blockHeight, classIdx);
            // Cr's bins leave out type and class because Cb's estimate already pays for the shared
            // syntax.
            double score = gainCb + gainCr
                - lambda * (BinsOf(2, versuchCb, true)
                    + BinsOf(2, versuchCr, false));
            if (score > bestScore)
            {
                bestScore = score;
                best = (new HevcSaoChoice(2, classIdx, 0, versuchCb),
                        new HevcSaoChoice(2, classIdx, 0, versuchCr));
            }
        }

        (long bandCbGain, int bandCbPosition, int[] bandCbVersuch) =
            BestedCandidateBand(originalCb, reconstructedCb, width,
                x0, y0, blockWidth, blockHeight, bitDepth);
        (long bandCrGain, int bandCrPosition, int[] bandCrVersuch) =
            BestedCandidateBand(originalCr, reconstructedCr, width,
                x0, y0, blockWidth, blockHeight, bitDepth);
        // Each component picks its own band position, but the band type is taken or rejected for
        // both together.
        double bandScore = bandCbGain + bandCrGain
            - lambda * (BinsOf(1, bandCbVersuch, true)
                + BinsOf(1, bandCrVersuch, false));
        if (bandScore > bestScore)
        {
            best = (new HevcSaoChoice(1, 0, bandCbPosition, bandCbVersuch),
                    new HevcSaoChoice(1, 0, bandCrPosition, bandCrVersuch));
        }

        return best;
    }

    /// <summary>Verzerrungsgewinn eines gewählten Parameters gegenüber
    /// „Aus".</summary>
    public static long GainOf(HevcSaoChoice choice, int[] original, int[] reconstructed,
        int width, int height, int x0, int y0, int blockWidth, int blockHeight,
        int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(reconstructed);
        // Type 0 changes no sample, so the gain is zero.
        if (choice.Type == 0)
        {
            return 0;
        }
        if (choice.Type == 1)
        {
            // With shift = bitDepth − 5 the range splits into 32 bands. At 8 bits each band spans
            // 8 values, so sample 100 falls into band 12.
            int shift = bitDepth - 5;
            long gain = 0;
            for (int py = y0; py < y0 + blockHeight; py++)
            {
                for (int px = x0; px < x0 + blockWidth; px++)
                {
                    int i = py * width + px;
                    // Subtracting the position and masking with 31 wraps the four-band window.
                    // With position 30, band 1 gives (1 − 30) & 31 = 3, the last slot.
                    int slot = ((reconstructed[i] >> shift) - choice.BandPosition) & 31;
                    if (slot < 4)
                    {
                        gain += Gauge(choice.Offsets[slot],
                            original[i] - reconstructed[i], 1);
                    }
                }
            }
            return gain;
        }
        {
        // The result is indexed by category 0 to 4 below.
        int[] kantenOffsets = HevcSaoChoice.KantenOffsets(choice.Offsets);
        (int dx, int dy) = choice.EoClass switch { 0 => (1, 0), 1 => (0, 1), 2 => (1, 1), _ => (1, -1) };
        {
            long gain = 0;
            for (int py = y0; py < y0 + blockHeight; py++)
            {
                for (int px = x0; px < x0 + blockWidth; px++)
                {
                    // Class 0 compares left and right neighbours, 1 above and below, 2 the falling
                    // diagonal and 3 the rising one. A sample with a neighbour outside the picture
                    // is skipped, but neighbours outside the block and inside the picture still
                    // count.
                    int x1 = px - dx, y1 = py - dy, x2 = px + dx, y2 = py + dy;
                    if (x1 < 0 || y1 < 0 || x1 >= width || y1 >= height
                        || x2 < 0 || y2 < 0 || x2 >= width || y2 >= height)
                    {
                        continue;
                    }
                    int i = py * width + px;
                    int c = reconstructed[i];
                    // The category is 2 plus the two neighbour signs. So 0 is a local minimum, 4 a
                    // local maximum, and 2 is flat or mixed.
                    int kategorie = 2 + Vorzeichen(c - reconstructed[y1 * width + x1])
                        + Vorzeichen(c - reconstructed[y2 * width + x2]);
                    gain += Gauge(kantenOffsets[kategorie],
                        original[i] - c, 1);
                }
            }
            return gain;
        }
        }
    }

    /// <summary>Geschätzte Zahl der Bins: jeder Offset unär mit Grenze 7;
    /// beim Band zusätzlich ein Vorzeichenbit je Offset ungleich Null und
    /// fünf Bit Bandposition; mit Art und Klasse zwei weitere Bins, bei
    /// der Kantenklasse noch zwei für die Klasse.</summary>
    public static int EstimatedBits(HevcSaoChoice choice, bool withTypeAndClass = true)
    {
        // Off sends no offsets, so this estimate charges nothing for it.
        if (choice.Type == 0)
        {
            return 0;
        }
        return BinsOf(choice.Type, choice.Offsets, withTypeAndClass);
    }

    /// <summary>Beste Offset-Werte für eine Kantenklasse mit zugehörigem
    /// Verzerrungsgewinn. Die Kategorien 0, 1, 3 und 4 erhalten je einen
    /// Offset (Betrag 0 bis 7); Kategorie 2 bleibt ohne Offset. Für die
    /// Kategorien 3 und 4 wird der Betrag mit umgekehrtem Vorzeichen
    /// abgelegt.</summary>
    private static (long Gain, int[] Versuch) BestedCandidate(int[] original, int[] reconstructed,
        int width, int height, int x0, int y0, int blockWidth, int blockHeight, int eoClass)
    {
        (int dx, int dy) = eoClass switch { 0 => (1, 0), 1 => (0, 1), 2 => (1, 1), _ => (1, -1) };
        // Each category keeps only the summed error (original − reconstructed) and its sample
        // count, which is all Round and Gauge need.
        long[] summeD = new long[5];
        long[] anzahlD = new long[5];
        for (int py = y0; py < y0 + blockHeight; py++)
        {
            for (int px = x0; px < x0 + blockWidth; px++)
            {
                int x1 = px - dx, y1 = py - dy, x2 = px + dx, y2 = py + dy;
                if (x1 < 0 || y1 < 0 || x1 >= width || y1 >= height
                    || x2 < 0 || y2 < 0 || x2 >= width || y2 >= height)
                {
                    continue;
                }
                int w = py * width + px;
                int probe = reconstructed[w];
                int kategorie = 2 + Vorzeichen(probe - reconstructed[y1 * width + x1])
                    + Vorzeichen(probe - reconstructed[y2 * width + x2]);
                summeD[kategorie] += original[w] - probe;
                anzahlD[kategorie]++;
            }
        }
        int[] versuch = new int[4];
        long gain = 0;
        // Category 2 gets no offset, so only 0, 1, 3 and 4 are fitted, in that slot order.
        int[] plaetze = [0, 1, 3, 4];
        for (int k = 0; k < 4; k++)
        {
            int plaetze2 = plaetze[k];
            // Minima (0, 1) may only be raised and maxima (3, 4) only lowered. The sum is negated
            // for 3 and 4 and the mean clamped to 0..7, so an error in the wrong direction yields
            // 0.
            int bekanntes = Round(plaetze2 < 2 ? summeD[plaetze2] : -summeD[plaetze2],
                anzahlD[plaetze2], 0, MaxBetrag);
            int geprueft = plaetze2 < 2 ? bekanntes : -bekanntes;
            // versuch keeps the non-negative magnitude, while the gain uses the offset as applied,
            // negated for 3 and 4. Example: category 3 with sum −25 over 10 samples gives
            // magnitude 3, applied −3, gain 2·(−3)·(−25) − 10·9 = 60.
            versuch[k] = bekanntes;
            // The offset is the rounded, clamped mean, so each category's gain is never negative.
            gain += Gauge(geprueft, summeD[plaetze2], anzahlD[plaetze2]);
        }
        return (gain, versuch);
    }

    /// <summary>Beste Bandposition mit den Offsets ihrer vier Bänder und
    /// zugehörigem Verzerrungsgewinn.</summary>
    private static (long gain, int position, int[] versuch) BestedCandidateBand(
        int[] original, int[] reconstructed, int width, int x0, int y0,
        int blockWidth, int blockHeight, int bitDepth)
    {
        const int BandAnzahl = 32;
        int shift = bitDepth - 5;
        long[] summeD = new long[BandAnzahl];
        long[] anzahlD = new long[BandAnzahl];
        for (int py = y0; py < y0 + blockHeight; py++)
        {
            for (int px = x0; px < x0 + blockWidth; px++)
            {
                int w = py * width + px;
                // Samples must lie in 0..2^bitDepth − 1. Otherwise the band index leaves 0..31 and
                // the array access throws.
                int band = reconstructed[w] >> shift;
                summeD[band] += original[w] - reconstructed[w];
                anzahlD[band]++;
            }
        }

        int[] bandOffsets = new int[BandAnzahl];
        long[] gainD = new long[BandAnzahl];
        for (int band = 0; band < BandAnzahl; band++)
        {
            // Band offsets are signed (−7..7), since a band may need raising or lowering.
            bandOffsets[band] = Round(summeD[band], anzahlD[band], -MaxBetrag, MaxBetrag);
            gainD[band] = Gauge(bandOffsets[band], summeD[band], anzahlD[band]);
        }

        int position = 0;
        // Starting at long.MinValue ensures a position is always set. Strict > keeps the lowest
        // start on ties, which is position 0 when every band gain is 0.
        long bestGain = long.MinValue;
        for (int startPos = 0; startPos < BandAnzahl; startPos++)
        {
            long gain = 0;
            for (int slot = 0; slot < 4; slot++)
            {
                // Windows wrap past band 31, so start 30 covers bands 30, 31, 0 and 1. Only these
                // four bands get offsets, so only their gains count.
                gain += gainD[(startPos + slot) & 31];
            }
            if (gain > bestGain)
            {
                bestGain = gain;
                position = startPos;
            }
        }
        int[] versuch = new int[4];
        for (int slot = 0; slot < 4; slot++)
        {
            versuch[slot] = bandOffsets[(position + slot) & 31];
        }
        return (bestGain, position, versuch);
    }

    private static int Round(long summe, long anzahl, int min, int max)
    {
        // The mean error is rounded half away from zero and then clamped; an empty category gets
        // 0. Example: sum 25 over 10 samples is 2.5, which becomes 3, and sum −25 becomes −3.
        return anzahl == 0 ? 0 : Math.Clamp((int)Math.Round(summe / (double)anzahl, MidpointRounding.AwayFromZero), min, max);
    }

    private static long Gauge(int versuch, long summeD, long anzahlD)
    {
        // This is the drop in squared error when offset o is added to n samples with total error
        // S: Σe² − Σ(e − o)² = 2·o·S − n·o². Example: S = 30, n = 10, o = 3 gives 180 − 90 = 90.
        return versuch != 0 ? 2L * versuch * summeD - anzahlD * versuch * versuch : 0;
    }

    private static int Vorzeichen(int d) => Math.Sign(d);

    private static int BinsOf(int type, int[] offsets, bool mitArtUndKlasse)
    {
        // Each offset costs its magnitude in ones plus a terminating zero, which is dropped at the
        // maximum 7. Example: edge offsets {3, 0, 7, 2} with type and class cost 2 + 4 + 1 + 7 + 3
        // + 2 = 19 bins.
        int bins = mitArtUndKlasse ? 2 : 0;
        foreach (int betrag in offsets)
        {
            int abs = Math.Abs(betrag);
            bins += abs + (abs < MaxBetrag ? 1 : 0);
        }

        // Band adds one sign bin per non-zero offset and five for the position, but no class bins.
        // Example: {3, 0, 7, −2} gives 2 + 15 + 3 + 5 = 25.
        if (type == 1)
        {
            foreach (int betrag in offsets)
            {
                if (betrag != 0)
                {
                    bins++; // Vorzeichen
                }
            }
            return bins + 5; // Band-Position (5-Bit-Festlänge)
        }

        // Without type and class, as for Cr in ChooseChroma, the edge class bins are left out too.
        return mitArtUndKlasse ? bins + 2 : bins;
    }
}
