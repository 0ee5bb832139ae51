/*
 * Codes a set of equal-sized patterns as one collective bitmap, placed side by side in gray-value
 * order and handled as a generic region. Decode validates the sizes, decodes the strip and cuts it
 * into grayMax+1 patterns. Encode first packs the patterns into that strip. Both directions must
 * build their parameters through CollectiveParameters so the contexts match.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

public static class Jbig2PatternDictionary
{
    // Sammelbild der Muster nebeneinander -- das erste AT-Pixel zeigt ein Muster nach links.
    private static Jbig2GenericRegionParameters CollectiveParameters(int hdpw, int hdph, int grayMax, int template)
    {
        var np = Jbig2GenericRegionParameters.Nominal((grayMax + 1) * hdpw, hdph, template);

        var atx = (sbyte[])np.AtX.Clone();
        var aty = (sbyte[])np.AtY.Clone();
        // The offset -hdpw puts the first adaptive pixel at the same spot in the previous pattern.
        // The cloned arrays leave the nominal parameters unchanged.
        atx[0] = (sbyte)(-hdpw);
        aty[0] = 0;

        return np with { AtX = atx, AtY = aty };
    }

    public static IReadOnlyList<Jbig2Bitmap> Decode(MqDecoder decoder, int hdpw, int hdph, int grayMax, int template)
    {
        ArgumentNullException.ThrowIfNull(decoder);

        Validate(hdpw, hdph, grayMax);

        var collectiveParams = CollectiveParameters(hdpw, hdph, grayMax, template);
        var collective = Jbig2GenericRegion.Decode(decoder, collectiveParams);

        return Split(collective, hdpw, hdph, grayMax);
    }

    public static void Encode(MqEncoder encoder, IReadOnlyList<Jbig2Bitmap> patterns, int template)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(patterns);

        if (patterns.Count == 0)
            throw new ArgumentException("Es muss mindestens ein Muster geben.", nameof(patterns));

        // The first pattern fixes the size every other pattern must match.
        int hdpw = patterns[0].Width;
        int hdph = patterns[0].Height;
        int grayMax = patterns.Count - 1;

        var collective = new Jbig2Bitmap((grayMax + 1) * hdpw, hdph);

        for (int g = 0; g <= grayMax; g++)
        {
            var p = patterns[g];

            if (p.Width != hdpw || p.Height != hdph)
                throw new ArgumentException("Alle Muster muessen gleich gross sein.", nameof(patterns));

            for (int y = 0; y < hdph; y++)
                for (int x = 0; x < hdpw; x++)
                    collective.Set((g * hdpw) + x, y, p.Get(x, y));
        }

        var collectiveParams = CollectiveParameters(hdpw, hdph, grayMax, template);
        Jbig2GenericRegion.Encode(encoder, collective, collectiveParams);
    }

    private static IReadOnlyList<Jbig2Bitmap> Split(Jbig2Bitmap collective, int hdpw, int hdph, int grayMax)
    {
        var result = new List<Jbig2Bitmap>(grayMax + 1);

        for (int g = 0; g <= grayMax; g++)
        {
            var p = new Jbig2Bitmap(hdpw, hdph);

            for (int y = 0; y < hdph; y++)
                for (int x = 0; x < hdpw; x++)
                    p.Set(x, y, collective.Get((g * hdpw) + x, y));

            result.Add(p);
        }

        return result;
    }

    private static void Validate(int hdpw, int hdph, int grayMax)
    {
        if (hdpw <= 0 || hdph <= 0)
            throw new InvalidDataException("Muster-Dictionary: unsinnige Mustergroesse.");

        // Allows up to 65537 patterns, since the count is grayMax+1.
        if (grayMax < 0 || grayMax > 65536)
            throw new InvalidDataException("Muster-Dictionary: unsinnige Musteranzahl.");

        // Caps the strip width at 64,000,000 columns; the long product cannot overflow.
        if ((long)(grayMax + 1) * hdpw > 64000000)
            throw new InvalidDataException("Muster-Dictionary: Sammelbild zu gross.");
    }
}
