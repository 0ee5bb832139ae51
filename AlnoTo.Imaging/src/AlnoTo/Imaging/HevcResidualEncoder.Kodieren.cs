/*
 * Writes one transform block's coefficients into the CABAC encoder with the same bin order and
 * context choices that HevcResidualCoding.DecodeResidual reads, so the two must change together.
 * EncodeResidual finds the last nonzero coefficient in scan order and writes its position. It then
 * handles the 4×4 sub-blocks backwards: coded flag, significance flags, greater1 and greater2
 * flags, signs and remaining levels. The greater1 state c1 carries across sub-blocks with
 * coefficients just as in the decoder.
 */
using System;

namespace AlnoTo.Imaging;

public static partial class HevcResidualEncoder
{
    /// <summary>
    /// Schreibt residual_coding eines Blocks (zeilenweise Koeffizienten, Index y · size + x) in
    /// der Reihenfolge, die <see cref="HevcResidualCoding.DecodeResidual(HevcCabacDecoder, HevcContextModels, int, int, int, bool, bool, out bool)"/>
    /// liest: transform_skip_flag (nur bei 4x4 und eingeschaltetem Transform-Skip), letzte
    /// Position, je Unterblock rueckwaerts coded_sub_block_flag, sig_coeff_flag,
    /// greater1/greater2, Vorzeichen und coeff_abs_level_remaining. Ohne Vorzeichenversteckung.
    /// </summary>
    public static void EncodeResidual(HevcCabacEncoder cabac, HevcContextModels ctx,
        int[] coeffs, int log2TrafoSize, int cIdx, int scanIdx, bool transformSkipEnabled, bool skip = false)
    {
        ArgumentNullException.ThrowIfNull(cabac);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(coeffs);
        int size = 1 << log2TrafoSize;
        if (coeffs.Length != size * size)
            throw new ArgumentException($"Koeffizientenzahl {coeffs.Length} passt nicht zu {size}×{size}.", nameof(coeffs));

        if (transformSkipEnabled && log2TrafoSize == 2)
            cabac.EncodeDecision(ref ctx.TransformSkipFlag[cIdx == 0 ? 0 : 1], skip ? 1 : 0);

        int sbWidth = size >> 2;
        (int X, int Y)[] subScan = HevcScanOrder.Build(scanIdx, sbWidth);
        (int X, int Y)[] scan4 = HevcScanOrder.Build(scanIdx, 4);

        // Letzter von null verschiedener Koeffizient in Abtastreihenfolge.
        int lastSubBlock = -1, lastScanPos = -1;
        // Searching backwards through both scans, the first nonzero value met is the last
        // coefficient in scan order. The outer condition stops the search once it is found.
        for (int i = subScan.Length - 1; i >= 0 && lastSubBlock < 0; i--)
        {
            for (int n = 15; n >= 0; n--)
            {
                int xC = (subScan[i].X << 2) + scan4[n].X;
                int yC = (subScan[i].Y << 2) + scan4[n].Y;
                if (coeffs[yC * size + xC] != 0)
                {
                    lastSubBlock = i;
                    lastScanPos = n;
                    break;
                }
            }
        }
        if (lastSubBlock < 0)
            throw new ArgumentException("Ein Block ohne Koeffizienten wird ueber cbf = 0 geschrieben, nicht hier.", nameof(coeffs));

        int lastX = (subScan[lastSubBlock].X << 2) + scan4[lastScanPos].X;
        int lastY = (subScan[lastSubBlock].Y << 2) + scan4[lastScanPos].Y;
        EncodeLastSignificantCoeff(cabac, ctx, log2TrafoSize, cIdx, scanIdx, lastX, lastY);

        var codedSubBlock = new bool[sbWidth * sbWidth];
        // c1 starts at 1, so the first sub-block with coefficients keeps its base context set.
        int c1 = 1;
        Span<int> level = stackalloc int[16];
        for (int i = lastSubBlock; i >= 0; i--)
        {
            int xS = subScan[i].X, yS = subScan[i].Y;
            bool right = xS + 1 < sbWidth && codedSubBlock[yS * sbWidth + xS + 1];
            bool below = yS + 1 < sbWidth && codedSubBlock[(yS + 1) * sbWidth + xS];
            // level holds the sub-block in scan order, so level[n] lines up with the decoder's
            // per-position arrays.
            for (int n = 0; n < 16; n++)
                level[n] = coeffs[((yS << 2) + scan4[n].Y) * size + (xS << 2) + scan4[n].X];

            bool anySig = false;
            for (int n = 0; n < 16; n++)
                anySig |= level[n] != 0;
            bool coded = anySig;

            bool inferSbDc = false;
            // As in the decoder, only middle sub-blocks write the flag. The DC sub-block and the
            // last sub-block are forced to coded, so the DC sub-block may be coded with every
            // significance flag 0.
            if (i < lastSubBlock && i > 0)
            {
                int csbfCtx = (right || below ? 1 : 0) + (cIdx > 0 ? 2 : 0);
                cabac.EncodeDecision(ref ctx.CodedSubBlockFlag[csbfCtx], coded ? 1 : 0);
                inferSbDc = true;
            }
            else
            {
                coded = true;
            }
            codedSubBlock[yS * sbWidth + xS] = coded;
            if (!coded)
                continue;

            int prevCsbf = (right ? 1 : 0) | (below ? 2 : 0);
            int startPos = i == lastSubBlock ? lastScanPos - 1 : 15;
            // Stopping at position 0 while inferSbDc is still set is consistent: a coded middle
            // sub-block with nothing at positions 15..1 must have a nonzero DC, which the decoder
            // infers.
            for (int n = startPos; n >= 0; n--)
            {
                // Der DC eines kodierten Unterblocks ohne weitere Signifikanz wird nicht geschrieben.
                if (n == 0 && inferSbDc)
                    break;
                int xC = (xS << 2) + scan4[n].X;
                int yC = (yS << 2) + scan4[n].Y;
                int sigCtx = HevcResidualCoding.SignificantCoeffContext(xC, yC, log2TrafoSize, cIdx, scanIdx, prevCsbf);
                int bin = level[n] != 0 ? 1 : 0;
                cabac.EncodeDecision(ref ctx.SignificantCoeffFlag[sigCtx], bin);
                if (bin == 1)
                    inferSbDc = false;
            }

            // Ein Unterblock ohne Koeffizienten (nur der erste kann so kodiert sein) laesst
            // den greater1-Kontext unberuehrt.
            if (!anySig)
                continue;
            int ctxSet = (i == 0 || cIdx > 0) ? 0 : 2;
            if (c1 == 0)
                ctxSet++;
            c1 = 1;
            int numGreater1 = 0, lastGreater1ScanPos = -1;
            // The first eight nonzero levels in reverse order get greater1 flags. Among them, the
            // highest position with magnitude above 1 alone gets a greater2 flag.
            for (int n = 15; n >= 0; n--)
            {
                if (level[n] == 0 || numGreater1 >= 8)
                    continue;
                int flag = Math.Abs(level[n]) > 1 ? 1 : 0;
                cabac.EncodeDecision(ref ctx.CoeffAbsLevelGreater1[ctxSet * 4 + c1 + (cIdx > 0 ? 16 : 0)], flag);
                numGreater1++;
                if (flag == 1)
                {
                    c1 = 0;
                    if (lastGreater1ScanPos == -1)
                        lastGreater1ScanPos = n;
                }
                else if (c1 > 0 && c1 < 3)
                {
                    c1++;
                }
            }
            if (lastGreater1ScanPos != -1)
                cabac.EncodeDecision(ref ctx.CoeffAbsLevelGreater2[ctxSet + (cIdx > 0 ? 4 : 0)],
                    Math.Abs(level[lastGreater1ScanPos]) > 2 ? 1 : 0);

            // Every sign is written as one bypass bin per nonzero level. A decoder with sign
            // hiding on skips one sign whenever the significant positions span more than three, so
            // these blocks must be read with it off.
            for (int n = 15; n >= 0; n--)
                if (level[n] != 0)
                    cabac.EncodeBypass(level[n] < 0 ? 1 : 0);

            int numSigCoeff = 0, riceParam = 0, greater1Seen = 0;
            for (int n = 15; n >= 0; n--)
            {
                if (level[n] == 0)
                    continue;
                int abs = Math.Abs(level[n]);
                // baseLevel wie beim Lesen: 1 + greater1 (nur fuer die ersten acht) + greater2.
                int baseLevel = 1;
                if (greater1Seen < 8)
                {
                    greater1Seen++;
                    if (abs > 1)
                        baseLevel = n == lastGreater1ScanPos && abs > 2 ? 3 : 2;
                }
                // baseLevel equals what the decoder holds after the flags. Abs 5 at the greater2
                // position gives base 3 and remaining 2. Abs 2 elsewhere among the first eight
                // gives base 2 and remaining 0. Abs 2 at the greater2 position gives base 2, below
                // threshold 3, so nothing more is written.
                int threshold = numSigCoeff < 8 ? (n == lastGreater1ScanPos ? 3 : 2) : 1;
                if (baseLevel == threshold)
                {
                    EncodeCoeffAbsLevelRemaining(cabac, abs - baseLevel, riceParam);
                    // Uses the same Rice update as the decoder on the full magnitude, keeping both
                    // sides' parameter in step.
                    if (abs > 3 * (1 << riceParam))
                        riceParam = Math.Min(riceParam + 1, 4);
                }
                numSigCoeff++;
            }
        }
    }
}
