using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// JBIG2 pattern dictionary: GRAYMAX+1 equally sized patterns, coded side by side as one
/// collective bitmap with the arithmetic generic region procedure.
/// </summary>
public static class Jbig2PatternDictionary {
    /// <summary>
    /// Decodes the collective bitmap of GRAYMAX+1 patterns, each <paramref name="hdpw"/> by
    /// <paramref name="hdph"/>, with the generic region <paramref name="template"/>, and cuts it into the patterns.
    /// </summary>
    public static IReadOnlyList<Jbig2Bitmap> Decode(MqDecoder decoder, int hdpw, int hdph, int grayMax, int template) {
        ArgumentNullException.ThrowIfNull(decoder);
        // Validation runs before anything is decoded, so oversized or zero dimensions throw
        // InvalidDataException before the collective bitmap is allocated.
        ValidateDictionarySize(hdpw, hdph, grayMax);
        // Encode builds its parameters through the same helper, so both directions use identical
        // contexts and adaptive pixels.
        Jbig2GenericRegionParameters collectiveParameters = CollectiveRegionParameters(hdpw, hdph, grayMax, template);
        Jbig2Bitmap collective = Jbig2GenericRegion.Decode(decoder, collectiveParameters);
        return SliceIntoPatterns(collective, hdpw, hdph, grayMax);
    }

    /// <summary>
    /// Encodes a pattern dictionary body from a list of equally-sized patterns (HDPW/HDPH are taken
    /// from the patterns themselves). <see cref="Jbig2PatternDictionarySegment.EncodeSegmentData"/>
    /// is the ready-to-use counterpart to <see cref="Jbig2PatternDictionarySegment.Decode"/>.
    /// </summary>
    public static void Encode(MqEncoder encoder, IReadOnlyList<Jbig2Bitmap> patterns, int template) {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(patterns);
        if (patterns.Count is 0) throw new ArgumentException("At least one pattern must be supplied.", nameof(patterns));
        int hdpw = patterns[0].Width;
        int hdph = patterns[0].Height;
        int grayMax = patterns.Count - 1;
        // All patterns sit side by side in one row strip. For example, 4 patterns of 8x6 give a
        // 32x6 collective bitmap.
        Jbig2Bitmap collective = new Jbig2Bitmap((grayMax + 1) * hdpw, hdph);
        for (int index = 0; index <= grayMax; index++) {
            Jbig2Bitmap pattern = patterns[index];
            // HDPW and HDPH come only from pattern 0, so every later pattern must match it
            // exactly.
            if (pattern.Width != hdpw || pattern.Height != hdph) throw new ArgumentException("All patterns must have identical dimensions.", nameof(patterns));
            for (int y = 0; y < hdph; y++)
                for (int x = 0; x < hdpw; x++)
                    collective.Set(index * hdpw + x, y, pattern.Get(x, y));
        }
        Jbig2GenericRegion.Encode(encoder, collective, CollectiveRegionParameters(hdpw, hdph, grayMax, template));
    }

    /// <summary>
    /// Generic-region parameters for the collective bitmap: the nominal parameters of the template,
    /// with the first adaptive pixel moved one pattern width to the left on the same row.
    /// </summary>
    private static Jbig2GenericRegionParameters CollectiveRegionParameters(int hdpw, int hdph, int grayMax, int template) {
        Jbig2GenericRegionParameters baseParameters = Jbig2GenericRegionParameters.Nominal((grayMax + 1) * hdpw, hdph, template);
        // The arrays are copied, and only the copies are changed, so the arrays of baseParameters
        // are never written.
        sbyte[] atX = (sbyte[])baseParameters.AtX.Clone();
        sbyte[] atY = (sbyte[])baseParameters.AtY.Clone();
        // The first adaptive pixel points at the same pixel of the previous pattern. With HDPW 8,
        // atX[0] is -8.
        atX[0] = (sbyte)-hdpw;
        atY[0] = 0;
        return baseParameters with { AtX = atX, AtY = atY };
    }

    /// <summary>Cuts the (GRAYMAX+1) side-by-side patterns back out of the collectively decoded bitmap.</summary>
    private static IReadOnlyList<Jbig2Bitmap> SliceIntoPatterns(Jbig2Bitmap collective, int hdpw, int hdph, int grayMax) {
        List<Jbig2Bitmap> patterns = new List<Jbig2Bitmap>(grayMax + 1);
        for (int index = 0; index <= grayMax; index++) {
            Jbig2Bitmap pattern = new Jbig2Bitmap(hdpw, hdph);
            for (int y = 0; y < hdph; y++)
                for (int x = 0; x < hdpw; x++)
                    pattern.Set(x, y, collective.Get(index * hdpw + x, y));
            patterns.Add(pattern);
        }
        return patterns;
    }

    private static void ValidateDictionarySize(int hdpw, int hdph, int grayMax) {
        if (hdpw <= 0 || hdph <= 0) throw new InvalidDataException("JBIG2 pattern dictionary has no pattern dimensions.");
        // GRAYMAX must lie in 0..65536, so grayMax + 1 never overflows.
        if (grayMax is < 0 or > 65536) throw new InvalidDataException("JBIG2 pattern dictionary GRAYMAX exceeds the spec's sanity limit.");
        // The product is taken in long because 65537 * 255 * 255 would overflow int. The limit is
        // 64 million pixels.
        if ((long)(grayMax + 1) * hdpw * hdph > 64_000_000L) throw new InvalidDataException("JBIG2 pattern dictionary collective bitmap is unreasonably large.");
    }
}
