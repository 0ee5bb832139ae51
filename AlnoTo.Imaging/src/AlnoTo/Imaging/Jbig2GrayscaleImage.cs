namespace AlnoTo.Imaging;

using System;

/// <summary>
/// JBIG2-Graustufendekodierung (Anhang C.5): Bitebenen-Dekodierung, Gray-Rueckwandlung, Rekonstruktion.
/// Der MQ-Dekoder ist uebergeben; der umgebende JBIG2-Stream-Wrapper bleibt im Dekoder.
/// </summary>
public static class Jbig2GrayscaleImage
{
    /// <summary>
    /// Dekodiert ein Graustufenbild aus dem MQ-Kodierer (Bitebenen GSBPP, MSB zuerst); Rueckgabe Grauwerte HGTEMP[GSBPP-1..0][m].
    /// </summary>
    /// <param name="decoder">MQ-Dekoder (C.3).</param>
    /// <param name="width">Bitebenenbreite.</param>
    /// <param name="height">Bitebenenhoehe.</param>
    /// <param name="bpp">Bits je Grauwert.</param>
    /// <param name="template">Generik-Template.</param>
    /// <returns>Grauwerte, Index 0 = oben links, Zeilen-Stride = Breite.</returns>
    public static int[] Decode(MqDecoder decoder, int width, int height, int bpp, int template)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ValidateDimensions(width, height, bpp);
        var gp = Jbig2GenericRegionParameters.Nominal(width, height, template);
        var offs = Jbig2GenericRegion.BuildTemplate(template, gp.AtX, gp.AtY);
        // A single context table of 65536 states is shared across all planes. Decoding must use
        // the same plane order as Encode, MSB first, or the states diverge.
        var ctx = new int[65536];
        var planes = new Jbig2Bitmap[bpp];
        for (var j = bpp - 1; j >= 0; j--)
        {
            planes[j] = Jbig2GenericRegion.DecodeBitmap(decoder, width, height, offs, ctx);
        }

        // This turns Gray code into binary. It walks downward so planes[j + 1] is already binary
        // when XORed. For example, bpp 2 with Gray bits 1,1 gives MSB 1, bit 0 = 1^1 = 0, value 2.
        for (var j = bpp - 2; j >= 0; j--)
        {
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    planes[j].Set(x, y, (byte)(planes[j].Get(x, y) ^ planes[j + 1].Get(x, y)));
                }
            }
        }

        var values = new int[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var v = 0;
                for (var j = 0; j < bpp; j++)
                {
                    // bpp at most 30 keeps v below 2^30, so it never reaches the sign bit.
                    v |= planes[j].Get(x, y) << j;
                }

                values[y * width + x] = v;
            }
        }

        return values;
    }

    /// <summary>
    /// Kodiert ein Graustufenbild in den MQ-Kodierer: Gray -> Bitebenen MSB zuerst, jeweils nach Generik-Template GB.
    /// </summary>
    /// <param name="encoder">MQ-Kodierer.</param>
    /// <param name="values">Grauwerte, Index 0 = oben links, Zeilen-Stride = Breite.</param>
    /// <param name="width">Bitebenenbreite.</param>
    /// <param name="height">Bitebenenhoehe.</param>
    /// <param name="bpp">Bits je Grauwert.</param>
    /// <param name="template">Generik-Template.</param>
    public static void Encode(MqEncoder encoder, int[] values, int width, int height, int bpp, int template)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(values);
        ValidateDimensions(width, height, bpp);
        // The size check runs first, so width * height is capped at 64 million and cannot overflow
        // here.
        if (values.Length != (width * height))
        {
            throw new ArgumentException("values muss width*height Eintraege haben.", nameof(values));
        }

        var gp = Jbig2GenericRegionParameters.Nominal(width, height, template);
        var offs = Jbig2GenericRegion.BuildTemplate(template, gp.AtX, gp.AtY);
        var ctx = new int[65536];
        var planes = new Jbig2Bitmap[bpp];
        for (var j = 0; j < bpp; j++)
        {
            planes[j] = new Jbig2Bitmap(width, height);
        }

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var v = values[(y * width) + x];
                for (var j = 0; j < bpp; j++)
                {
                    var b = (v >> j) & 1;
                    // Values are expected within bpp bits, so the bit above the top plane is 0 and
                    // the top plane equals the MSB. For example, v = 6 with bpp 3 gives Gray bits
                    // 101.
                    var bhigh = (v >> (j + 1)) & 1;
                    planes[j].Set(x, y, (byte)(b ^ bhigh));
                }
            }
        }

        // Planes are written MSB first, the same order in which Decode reads them.
        for (var j = bpp - 1; j >= 0; j--)
        {
            Jbig2GenericRegion.EncodeBitmap(encoder, planes[j], offs, ctx);
        }
    }

    private static void ValidateDimensions(int width, int height, int bpp)
    {
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException("JBIG2: Bildmaße müssen positiv sein.");
        }

        // The upper limit of 30 keeps the shifts when rebuilding a value inside a non-negative
        // int.
        if (bpp is <= 0 or > 30)
        {
            throw new InvalidDataException("JBIG2: GSBPP muss im Bereich 1..30 liegen.");
        }

        const long MaxMissPixels = 64L * 1000 * 1000;
        if ((long)width * height > MaxMissPixels)
        {
            throw new InvalidDataException("JBIG2: Bild überschreitet das Dekodierlimit.");
        }
    }
}
