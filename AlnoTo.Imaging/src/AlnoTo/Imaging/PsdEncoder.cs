/*
 * Writes an RgbaImage as an 8-bit, single-version PSD that PsdDecoder can read back. Encode writes
 * the 26-byte header and three empty sections. It then writes the compression code and the channel
 * data that Pack builds from the planes of Components. Components splits the pixels into grey,
 * CMYK or RGB planes, adding an alpha plane only for RGB images that are not fully opaque. Rle
 * implements PackBits for each row used by the RLE option.
 */
namespace AlnoTo.Imaging;

using System.IO.Compression;

public sealed record PsdEncodeOptions(PsdCompression Compression = PsdCompression.Rle, PsdColorMode Mode = PsdColorMode.Rgb);

/// <summary>PSD (<b>Adobe Photoshop</b>), 8-Bit-Ganzzahlkanäle,
/// Graustufen, RGB oder CMYK, bei RGB ein Alphakanal, Kompression RLE, ZIP oder unkomprimiert.
/// Farbabschnitt, Bildressourcen und Ebeneninformation sind leer; CMYK wird mit dem
/// Kehrwert 255 − H gespeichert.</summary>
public static class PsdEncoder
{
    public static byte[] Encode(RgbaImage image, PsdEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        options ??= new PsdEncodeOptions();
        var plane = Components(image, options.Mode);
        // This value goes into the header's colour mode field, not the channel count: 1 for
        // greyscale, 4 for CMYK and 3 otherwise. PsdDecoder.Assemble reads 3 as RGB and 4 as CMYK.
        var channels = options.Mode switch { PsdColorMode.Grayscale => 1, PsdColorMode.Cmyk => 4, _ => 3 };

        var result = new List<byte>();
        result.AddRange("8BPS"u8);
        Put16(result, 1);
        result.AddRange(new byte[6]);
        // The channel count is the real number of planes, so an RGB image with alpha writes 4 here
        // while its mode stays 3.
        Put16(result, plane.Length);
        Put32(result, (uint)image.Height);
        Put32(result, (uint)image.Width);
        Put16(result, 8);
        Put16(result, channels);
        // The colour data, image resources, and layer and mask sections are each written as a zero
        // length and no content.
        Put32(result, 0); Put32(result, 0); Put32(result, 0);  // Farbabschnitt, Ressourcen, Ebenen
        // The enum's numeric value is stored as the compression code; PsdDecoder reads 0 as raw, 1
        // as RLE, and 2 or 3 as ZIP.
        Put16(result, (int)options.Compression);
        result.AddRange(Pack(plane, image.Width, image.Height, options.Compression));
        return result.ToArray();
    }

    /// <summary>Rohdaten, je Kanal eine Ebene von 8-Bit-Werten: Grau, CMYK oder RGB, bei RGB samt Alpha,
    /// falls das Bild nicht vollständig deckend ist.</summary>
    private static byte[][] Components(RgbaImage image, PsdColorMode mode)
    {
        var rgba = image.ToRgbaBytes();
        var n = image.Width * image.Height;
        var opaque = true;
        // The scan stops at the first pixel whose alpha is not 255; the result only matters for
        // RGB.
        for (var i = 0; i < n && opaque; i++) opaque = rgba[i * 4 + 3] == 255;

        switch (mode)
        {
            case PsdColorMode.Grayscale:
            {
                var gray = new byte[n];
                for (var i = 0; i < n; i++)
                    gray[i] = (byte)((rgba[i * 4] * 299 + rgba[i * 4 + 1] * 587 + rgba[i * 4 + 2] * 114) / 1000);
                return new[] { gray };
            }
            case PsdColorMode.Cmyk:
            {
                var cc = new byte[n]; var m = new byte[n]; var y = new byte[n]; var k = new byte[n];
                for (var i = 0; i < n; i++)
                {
                    var r = rgba[i * 4]; var g = rgba[i * 4 + 1]; var b = rgba[i * 4 + 2];
                    var max = Math.Max(r, Math.Max(g, b));
                    var keLess = 255 - max;
                    // CmykChannel gives the ink amount, and storing 255 minus it matches the
                    // inversion PsdDecoder undoes. For example, (200, 100, 0) has max 200 and
                    // stores C 255, M 128, Y 0 and K 200, which decodes back to (200, 100, 0).
                    cc[i] = (byte)(255 - CmykChannel(r, max));
                    m[i] = (byte)(255 - CmykChannel(g, max));
                    y[i] = (byte)(255 - CmykChannel(b, max));
                    k[i] = (byte)(255 - keLess);
                }
                return new[] { cc, m, y, k };
            }
        }
        var red = new byte[n]; var green = new byte[n]; var blue = new byte[n];
        var alpha = opaque ? (byte[]?)null : new byte[n];
        for (var i = 0; i < n; i++)
        {
            red[i] = rgba[i * 4];
            green[i] = rgba[i * 4 + 1];
            blue[i] = rgba[i * 4 + 2];
            if (alpha != null) alpha[i] = rgba[i * 4 + 3];
        }
        return alpha != null ? new[] { red, green, blue, alpha } : new[] { red, green, blue };
    }

    /// <summary>
    /// Black (max 0) gets no colour ink at all, which also avoids dividing by zero.
    /// </summary>
    private static int CmykChannel(int channel, int max) => max != 0 ? (max - channel) * 255 / max : 0;

    private static byte[] Pack(byte[][] plane, int width, int height, PsdCompression compression)
    {
        switch (compression)
        {
            case PsdCompression.Rle:
            {
                // Erst alle Zeilenlängen, danach alle RLE-Daten (PSD-Aufbau).
                var rows = new List<byte[]>();
                foreach (var p in plane)
                    for (var y = 0; y < height; y++)
                        rows.Add(Rle(p.AsSpan(y * width, width)));
                var sizes = new List<byte>();
                foreach (var r in rows) Put16(sizes, r.Length);
                foreach (var r in rows) sizes.AddRange(r);
                return sizes.ToArray();
            }
            case PsdCompression.Zip:
            {
                using var ms = new MemoryStream();
                // The zlib stream is disposed before ToArray so that its last deflate block and
                // checksum are in the buffer; leaveOpen keeps ms usable for that.
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                    foreach (var p in plane)
                        z.Write(p, 0, p.Length);
                // No prediction is applied; all planes go into one stream one after another, which
                // is the layout PsdDecoder slices per channel.
                return ms.ToArray();
            }
            default:
            {
                var raw = new List<byte>();
                foreach (var p in plane) raw.AddRange(p);
                return raw.ToArray();
            }
        }
    }

    /// <summary>PackBits nach Apples TIFF-Definition: Wiederholungen und Literalfolgen von bis zu 128 Bytes.</summary>
    private static byte[] Rle(ReadOnlySpan<byte> src)
    {
        var o = new List<byte>();
        var i = 0;
        while (i < src.Length)
        {
            var run = 1;
            while (i + run < src.Length && run < 128 && src[i + run] == src[i]) run++;
            if (run >= 2)
            {
                // A run header of 1 - run lies between -1 and -127. For example, a run of 3 writes
                // 0xFE and then the repeated byte.
                o.Add(unchecked((byte)(sbyte)(1 - run)));
                o.Add(src[i]);
                i += run;
            }
            else
            {
                var start = i;
                while (i < src.Length && i - start < 128)
                {
                    // A literal block ends just before three equal bytes, so they can start a run;
                    // equal pairs stay in the literal. For example, 5,5,5,7,8 becomes FE 05 01 07
                    // 08.
                    if (i + 2 < src.Length && src[i] == src[i + 1] && src[i] == src[i + 2]) break;
                    i++;
                }
                // The header is the literal count minus one, 0 to 127; the count is never zero
                // because the first byte is always taken.
                o.Add((byte)(i - start - 1));
                for (var j = start; j < i; j++) o.Add(src[j]);
            }
        }
        return o.ToArray();
    }

    /// <summary>
    /// Both writers are big-endian; Put16 keeps only the low 16 bits of v.
    /// </summary>
    private static void Put16(List<byte> o, int v) { o.Add((byte)(v >> 8)); o.Add((byte)v); }
    private static void Put32(List<byte> o, uint v) { for (var i = 3; i >= 0; i--) o.Add((byte)(v >> (i * 8))); }
}
