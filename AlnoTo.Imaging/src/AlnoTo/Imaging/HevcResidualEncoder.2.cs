/*
 * Writes the residual syntax that HevcResidualCoding reads, through a CABAC encoder and the same
 * context arrays. The last position is written as two truncated-unary prefixes, then two bypass
 * suffixes. Level remainders use Rice or Exp-Golomb bypass codes. The prefix and suffix splitting
 * here inverts the decoder's ResolveLastPosition and DecodeCoeffAbsLevelRemaining, so a change on
 * one side needs the same change on the other.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Spiegel zu <see cref="HevcResidualCoding"/>: schreibt die letzte Koeffizient-Position,
/// baut die Signifikanz-Unterblockmaske (Text-Reihenfolge vorwärts für
/// greater1/greater2), Vorzeichen und coeff_abs_level_remaining. Nutzt
/// <see cref="HevcCabacEncoder"/> und die Kontextstrukturen des Decoders.
/// </summary>
public static partial class HevcResidualEncoder
{
    /// <summary>Variante ohne Vorzeichenversteckung.</summary>
    public static void EncodeResidual(HevcCabacEncoder cabac, HevcContextModels ctx,
        int[] coeffs, int log2TrafoSize, int cIdx, int scanIdx)
    {
        // Forwards with both extra flags false.
        EncodeResidual(cabac, ctx, coeffs, log2TrafoSize, cIdx, scanIdx, false, false);
    }

    /// <summary>Schreibt last_sig_coeff_x/y.</summary>
    private static void EncodeLastSignificantCoeff(HevcCabacEncoder cabac, HevcContextModels ctx,
        int log2TrafoSize, int cIdx, int scanIdx, int lastX, int lastY)
    {
        // For scanIdx 2 the two coordinates are exchanged before coding.
        if (scanIdx == 2)
            (lastX, lastY) = (lastY, lastX);

        int ctxOffset, ctxShift;
        if (cIdx == 0)
        {
            // Uses the same context offset and shift as the decoder; any difference would select
            // other probability models than the decoder reads with.
            ctxOffset = 3 * (log2TrafoSize - 2) + ((log2TrafoSize - 1) >> 2);
            ctxShift = (log2TrafoSize + 1) >> 2;
        }
        else
        {
            ctxOffset = 15;
            ctxShift = log2TrafoSize - 2;
        }
        int cMax = (log2TrafoSize << 1) - 1;

        // Example: position 13 gives prefix 7 and the value 1 in a 2-bit suffix.
        var (prefX, prefixLenX, suffixX) = ZerlegeStelle(lastX);
        var (prefY, prefixLenY, suffixY) = ZerlegeStelle(lastY);
        EncodeLastPrefix(cabac, ctx.LastSignificantX, cMax, ctxOffset, ctxShift, prefX);
        EncodeLastPrefix(cabac, ctx.LastSignificantY, cMax, ctxOffset, ctxShift, prefY);
        // Suffixes come after both prefixes and only for positions above 3, where the suffix
        // length is nonzero.
        if (prefixLenX > 0)
            cabac.EncodeBypassBits(suffixX, prefixLenX);
        if (prefixLenY > 0)
            cabac.EncodeBypassBits(suffixY, prefixLenY);
    }

    /// <summary>Zerlegt eine Position in Prefix/Suffix-Länge nach HEVC.</summary>
    private static (int Prefix, int PrefixLen, int Suffix) ZerlegeStelle(int position)
    {
        if (position <= 3)
            return (position, 0, 0);
        // Tries prefixes upward until the range from base to base + 2^k contains the position. The
        // ranges are contiguous: prefix 4 covers 4-5, prefix 5 covers 6-7 and prefix 6 covers
        // 8-11.
        for (int p = 4;; p++)
        {
            int k = (p >> 1) - 1;
            int baseOffs = (1 << k) * (2 + (p & 1));
            if (position < baseOffs + (1 << k))
                return (p, k, position - baseOffs);
        }
    }

    private static void EncodeLastPrefix(HevcCabacEncoder cabac, HevcCabacContext[] contexts, int cMax,
        int ctxOffset, int ctxShift, int prefix)
    {
        for (int i = 0; i < prefix; i++)
            cabac.EncodeDecision(ref contexts[ctxOffset + (i >> ctxShift)], 1);
        // The terminating 0 is omitted at cMax because the decoder stops reading there.
        if (prefix < cMax)
            cabac.EncodeDecision(ref contexts[ctxOffset + (prefix >> ctxShift)], 0);
    }

    /// <summary>Schreibt coeff_abs_level_remaining (Rice-Prefix bis 3, Exp-Golomb darüber).</summary>
    private static void EncodeCoeffAbsLevelRemaining(HevcCabacEncoder cabac, int value, int cRiceParam)
    {
        int prefix = value >> cRiceParam;
        // Small values are written as prefix ones, a 0, then the low cRiceParam bits.
        if (prefix < 4)
        {
            for (int i = 0; i < prefix; i++)
                cabac.EncodeBypass(1);
            cabac.EncodeBypass(0);
            if (cRiceParam > 0)
                cabac.EncodeBypassBits(value & ((1 << cRiceParam) - 1), cRiceParam);
            return;
        }
        int p = 4;
        // Finds the largest prefix, at most 18, whose range starts at or below value. Example:
        // value 13 with cRiceParam 1 gives p 5, because Basis(5) is 12 and Basis(6) is 20; the
        // suffix is then 1 in 3 bits.
        while (p < 18 && value >= Basis(p + 1, cRiceParam))
            p++;
        for (int i = 0; i < p; i++)
            cabac.EncodeBypass(1);
        cabac.EncodeBypass(0);
        cabac.EncodeBypassBits(value - Basis(p, cRiceParam), p - 3 + cRiceParam);
    }

    /// <summary>
    /// First value coded with a given prefix above 3; prefix 4 with cRiceParam 1 gives 8.
    /// </summary>
    private static int Basis(int prefix, int cRiceParam) => ((1 << (prefix - 3)) + 2) << cRiceParam;
}
