/*
 * Builds small test images in memory and offers helpers around them: a gradient with a green
 * square, a three-colour pattern, an RGBA-to-RGB conversion, a largest-byte-difference measure and
 * a minimal TIFF writer. The TIFF writer lays out the header, one IFD, the out-of-line tag values
 * and a single strip in that order, then patches the strip offset once the strip's position is
 * known.
 */
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Tests;

/// <summary>Small test images made in code.</summary>
internal static class Bilder
{
    /// <summary>A 16x12 RGBA picture: red-to-blue gradient, a green square, alpha falling to the right.</summary>
    public static RgbaImage Verlauf(bool alpha = false)
    {
        const int w = 16, h = 12;
        var p = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                bool quadrat = x >= 4 && x < 10 && y >= 3 && y < 9;
                // Red falls by 20 per row from 255 to 35 and blue rises from 0 to 220, except
                // inside the 6x6 square at x 4..9, y 3..8, which is green 200.
                p[i] = quadrat ? (byte)0 : (byte)(255 - y * 20);
                p[i + 1] = quadrat ? (byte)200 : (byte)0;
                p[i + 2] = quadrat ? (byte)0 : (byte)(y * 20);
                // With alpha, opacity falls 15 per column, from 255 at x = 0 to 30 at x = 15.
                p[i + 3] = alpha ? (byte)(255 - x * 15) : (byte)255;
            }
        return new RgbaImage(w, h, p);
    }

    /// <summary>A picture with few colours, so palette formats keep it exactly.</summary>
    public static RgbaImage Flaechen()
    {
        const int w = 10, h = 7;
        var p = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                (p[i], p[i + 1], p[i + 2]) = ((x + y) % 3) switch { 0 => ((byte)255, (byte)0, (byte)0), 1 => ((byte)0, (byte)128, (byte)255), _ => ((byte)250, (byte)250, (byte)250) };
                p[i + 3] = 255;
            }
        return new RgbaImage(w, h, p);
    }

    public static DecodedImage AlsRgb(RgbaImage image)
    {
        // Drops the alpha byte of each pixel and packs the remaining three as RGB.
        var rgb = new byte[image.Width * image.Height * 3];
        for (int i = 0; i < image.Width * image.Height; i++)
        {
            rgb[i * 3] = image.Pixels[i * 4];
            rgb[i * 3 + 1] = image.Pixels[i * 4 + 1];
            rgb[i * 3 + 2] = image.Pixels[i * 4 + 2];
        }
        return new DecodedImage(image.Width, image.Height, JpegColorSpace.Rgb, rgb);
    }

    /// <summary>Largest difference of any colour sample.</summary>
    public static int MaxAbweichung(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        Assert.Equal(a.Length, b.Length);
        int max = 0;
        // Every byte is compared, so for RGBA buffers alpha counts too.
        for (int i = 0; i < a.Length; i++) max = Math.Max(max, Math.Abs(a[i] - b[i]));
        return max;
    }

    /// <summary>A classic little-endian TIFF with one strip and the given tags (id, type, values).</summary>
    public static byte[] Tiff(byte[] strip, params (int Tag, int Type, uint[] Values)[] tags)
    {
        // StripOffsets (273) and StripByteCounts (279) are added as LONG entries, and all entries
        // are sorted by tag number, since TIFF requires the IFD in ascending tag order.
        var alle = tags.Concat([(273, 4, new uint[] { 0 }), (279, 4, new uint[] { (uint)strip.Length })]).OrderBy(t => t.Item1).ToArray();
        var datei = new List<byte>();
        void U16(int v) { datei.Add((byte)v); datei.Add((byte)(v >> 8)); }
        void U32(uint v) { U16((int)(v & 0xFFFF)); U16((int)(v >> 16)); }
        // Little-endian header: II, 42, then the offset of the first IFD, 8, directly after the
        // header.
        datei.AddRange("II"u8.ToArray()); U16(42); U32(8);
        // The IFD holds a 2-byte count, 12 bytes per entry and a 4-byte next-IFD offset;
        // out-of-line values start right after it. Four entries give 2 + 48 + 4 = 54, so extra
        // data begins at 62.
        int ifdGroesse = 2 + alle.Length * 12 + 4;
        uint extra = (uint)(8 + ifdGroesse);
        var zusatz = new List<byte>();
        U16(alle.Length);
        foreach (var (tag, type, values) in alle)
        {
            U16(tag); U16(type); U32((uint)values.Length);
            // Item size from the TIFF type: BYTE 1, SHORT 2, any other type 4.
            int size = type switch { 1 => 1, 3 => 2, _ => 4 };
            if (tag == 273)
            {
                U32(0); // strip offset, patched below
                continue;
            }
            // Up to four bytes of values go into the entry itself, padded with zeros; three SHORTs
            // (6 bytes) would instead go to zusatz, with their offset in the entry.
            if (values.Length * size <= 4)
            {
                var feld = new List<byte>();
                foreach (uint v in values) { feld.Add((byte)v); if (size > 1) feld.Add((byte)(v >> 8)); if (size == 4) { feld.Add((byte)(v >> 16)); feld.Add((byte)(v >> 24)); } }
                while (feld.Count < 4) feld.Add(0);
                datei.AddRange(feld);
            }
            else
            {
                U32(extra + (uint)zusatz.Count);
                foreach (uint v in values) { zusatz.Add((byte)v); if (size > 1) zusatz.Add((byte)(v >> 8)); if (size == 4) { zusatz.Add((byte)(v >> 16)); zusatz.Add((byte)(v >> 24)); } }
            }
        }
        // A next-IFD offset of 0 ends the chain.
        U32(0);
        datei.AddRange(zusatz);
        // The strip follows the out-of-line values, so its offset is only known at this point.
        uint stripOffset = (uint)datei.Count;
        datei.AddRange(strip);
        byte[] ergebnis = datei.ToArray();
        // patch the StripOffsets value field
        int eintrag = 10 + Array.FindIndex(alle, t => t.Item1 == 273) * 12 + 8;
        BitConverter.GetBytes(stripOffset).CopyTo(ergebnis, eintrag);
        return ergebnis;
    }
}
