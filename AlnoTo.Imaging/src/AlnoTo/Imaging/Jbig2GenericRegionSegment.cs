/*
 * Decodes a generic region segment from its region info field onward. The region info is read and
 * size-checked, then one flags byte chooses between MMR decoding of the remaining bytes and
 * arithmetic decoding, which first reads the adaptive template pixel offsets. The result pairs the
 * region info with the bitmap.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Ergebnis eines dekodierten generischen Region-Segments.
/// </summary>
/// <param name="RegionInfo">Positions- und Kombinationsinformation.</param>
/// <param name="Bitmap">Dekodierte Regionsbitmap.</param>
public sealed record class Jbig2GenericRegionSegmentResult(Jbig2RegionSegmentInfo RegionInfo, Jbig2Bitmap Bitmap);

/// <summary>
/// Zusammensetzung eines generischen Region-Segment-Datenteils: 17-Byte-RSI, Flags, ggf. AT-Pixel, Kodierungsdaten.
/// </summary>
public static class Jbig2GenericRegionSegment
{
    /// <summary>Dekodiert die Segmentdaten (ab dem RSI-Feld).</summary>
    public static Jbig2GenericRegionSegmentResult Decode(ReadOnlySpan<byte> data)
    {
        var p = 0;
        var info = Jbig2RegionSegmentInfo.Read(data, ref p);
        ValidateDimensions(info.Width, info.Height);
        if (p >= data.Length)
        {
            throw new InvalidDataException("JBIG2: Flags-Byte fehlt.");
        }

        var flags = data[p++];
        var mmr = (flags & 0x01) != 0;
        // Bits 1-2 hold the template, so flags 0x05 gives MMR on and template 2. The pattern
        // always matches, so the 0 is never used.
        var template = ((flags >> 1) & 3) is var t ? t : 0;
        var tpgdon = (flags & 0x08) != 0;

        if (mmr)
        {
            var bmp = Jbig2GenericRegion.DecodeMmr(data.Slice(p), (int)info.Width, (int)info.Height);
            return new Jbig2GenericRegionSegmentResult(info, bmp);
        }

        // Template 0 has four AT pixel pairs of two bytes each, and the other templates have one
        // pair.
        var atCount = template == 0 ? 4 : 1;
        if ((long)p + (atCount * 2) > data.Length)
        {
            throw new InvalidDataException("JBIG2: AT-Pixel abgeschnitten.");
        }

        var atX = new sbyte[atCount];
        var atY = new sbyte[atCount];
        for (var i = 0; i < atCount; i++)
        {
            // The cast is signed, so byte 0xFD becomes offset -3.
            atX[i] = (sbyte)data[p++];
            atY[i] = (sbyte)data[p++];
        }

        var gp = new Jbig2GenericRegionParameters((int)info.Width, (int)info.Height, template, atX, atY, tpgdon);
        var decoder = new MqDecoder(data.Slice(p).ToArray());
        var bitmap = Jbig2GenericRegion.Decode(decoder, gp);
        return new Jbig2GenericRegionSegmentResult(info, bitmap);
    }

    private static void ValidateDimensions(uint width, uint height)
    {
        // Both sides must fit in int for the casts in Decode. A 10000 x 10000 region is 100
        // million pixels and is refused.
        const ulong MaxPixels = 64UL * 1000 * 1000;
        if (width > int.MaxValue || height > int.MaxValue || ((ulong)width * height) > MaxPixels)
        {
            throw new InvalidDataException("JBIG2: Region überschreitet das Dekodierlimit.");
        }
    }
}
