/*
 * Decodes a PSD or PSB file into an RgbaImage by walking its sections in file order. The order is
 * header, colour mode data, image resources, layer and mask section, compression word, then the
 * merged channel data. Decode checks the header, keeps the colour mode data as a palette and skips
 * the two following sections. It then hands the position of the channel data to Channel, which
 * returns one byte plane per channel. Assemble turns those planes into four bytes per pixel
 * according to the colour mode and bit depth. Every read is bounds-checked and raises
 * InvalidDataException when the file is cut short.
 */
namespace AlnoTo.Imaging;

using System.IO.Compression;

/// <summary>PSD/PSB ist das Photoshop-Dokument; gelesen wird das <b>zusammengesetzte</b> Bild (erste Kanaldaten).
/// Unterstützt werden 1, 8 und 16 Bit, Grau, indiziert, RGB (mit Alphakanal) und CMYK, jeweils RLE, ZIP oder unkomprimiert.</summary>
public static class PsdDecoder
{
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        var s = data.Span;
        // The first four bytes must be the ASCII signature "8BPS", the same bytes PsdEncoder
        // writes, and 26 bytes is the fixed header size.
        if (s.Length < 26 || s[0] != 56 || s[1] != 66 || s[2] != 80 || s[3] != 83) throw new InvalidDataException("Keine PSD-Datei.");
        // Version 1 is PSD and version 2 is PSB; the version also decides the width of the layer
        // section length and of the RLE row counts.
        var version = R16(s, 4);
        if (version is not (1 or 2)) throw new InvalidDataException($"Unbekannte PSD-Version {version}.");
        var channels = R16(s, 12);
        // Height comes before width in the header, both as big-endian 32-bit values; a value of
        // 2^31 or more turns negative in the int cast and is rejected just below.
        var height = (int)R32(s, 14); var width = (int)R32(s, 18);
        var depth = R16(s, 22); var mode = R16(s, 24);
        if (width <= 0 || height <= 0 || channels <= 0) throw new InvalidDataException($"Ungültige PSD-Größe {width}×{height} mit {channels} Kanälen.");
        // The cap of 64,000,000 pixels bounds the RGBA buffer in Assemble to 256,000,000 bytes,
        // and it keeps width * height and n * 4 inside int there.
        if ((long)width * height > 64_000_000) throw new InvalidDataException($"PSD-Bild zu groß ({width}×{height}).");
        if (depth is not (1 or 8 or 16)) throw new NotSupportedException($"PSD-Bittiefe {depth} nicht unterstützt.");
        var pos = 26;
        // The colour mode data is kept instead of skipped, because for indexed images Assemble
        // reads it as 256 red, then 256 green, then 256 blue bytes.
        var colorData = R(s, ref pos);
        Skip(s, ref pos);  // Bildressourcen (Auflösung usw.)
        // PSB stores the layer and mask section length in 8 bytes. It is compared with the
        // remaining byte count while still unsigned, so the int cast below cannot overflow.
        if (version == 2)
        {
            if (pos + 8 > s.Length) throw new InvalidDataException("PSD: abgeschnittene Abschnittslänge.");
            var layerLen = ((ulong)R32(s, pos) << 32) | R32(s, pos + 4);
            pos += 8;
            if (layerLen > (ulong)(s.Length - pos)) throw new InvalidDataException("PSD: Abschnitt reicht über das Dateiende hinaus.");
            pos += (int)layerLen;
        }
        else Skip(s, ref pos);  // Ebenen- und Maskeninformationen
        if (pos + 2 > s.Length) throw new InvalidDataException("PSD: abgeschnittenes Bild.");
        // The compression code is 0 raw, 1 PackBits RLE, 2 ZIP or 3 ZIP with prediction; any other
        // value is rejected in Channel.
        var compression = R16(s, pos);
        pos += 2;
        return Assemble(Channel(s, pos, compression, channels, width, height, depth), width, height, mode, colorData, depth);
    }

    /// <summary>Liest die zusammengesetzten Kanaldaten je Kanal als Bildzeilen.</summary>
    private static byte[][] Channel(ReadOnlySpan<byte> s, int pos, int compression, int channels, int width, int height, int depth)
    {
        var bpp = depth == 16 ? 2 : 1;
        // At depth 1 each row holds eight pixels per byte, padded to a whole byte. For example,
        // width 10 gives rowLen 2, while width 10 at depth 16 gives 20.
        var rowLen = depth == 1 ? (width + 7) / 8 : width * bpp;
        var available = (long)s.Length - pos;
        // Rejects headers that promise far more data than the file holds before any plane is
        // allocated, so a tiny file cannot force a large allocation.
        var required = PsdDataSize(compression, rowLen, height, channels);
        if (required > available)
            throw new InvalidDataException($"PSD: {width}×{height} mit {channels} Kanälen verlangt mindestens {required} Bytes Kanaldaten, vorhanden sind nur {available}.");
        var result = new byte[channels][];
        switch (compression)
        {
            case 0:  // unkomprimiert
                for (var c = 0; c < channels; c++)
                {
                    var len = rowLen * height;
                    if (pos + len > s.Length) throw new InvalidDataException("PSD: abgeschnittene Kanaldaten.");
                    result[c] = s.Slice(pos, len).ToArray();
                    pos += len;
                }
                break;
            case 1:  // PackBits-RLE, Zeilenlängen vorangestellt
                var lens = new int[channels * height];
                // Offset 4 is the header version again: PSB stores each RLE row count in 4 bytes,
                // PSD in 2.
                var lenSize = R16(s, 4) == 2 ? 4 : 2;
                for (var i = 0; i < lens.Length; i++)
                {
                    if (pos + lenSize > s.Length) throw new InvalidDataException("PSD: abgeschnittene Zeilenlängen.");
                    lens[i] = lenSize == 4 ? (int)R32(s, pos) : R16(s, pos);
                    pos += lenSize;
                }
                // The row counts are stored channel by channel, so i keeps counting across
                // channels rather than restarting at zero.
                for (int c = 0, i = 0; c < channels; c++)
                {
                    var plane = new byte[rowLen * height];
                    for (var y = 0; y < height; y++, i++)
                    {
                        // A row length is an unsigned 16-bit value, 0 to 65535, or a 32-bit value in PSB.
                        var len = lens[i];
                        if (len < 0 || pos + len > s.Length) throw new InvalidDataException("PSD: abgeschnittene RLE-Daten.");
                        // A row whose packed data runs out early leaves its remaining bytes at
                        // zero, because the plane is freshly allocated.
                        UnPackBits(s.Slice(pos, len), plane.AsSpan(y * rowLen, rowLen));
                        pos += len;
                    }
                    result[c] = plane;
                }
                break;
            case 2 or 3:  // ZIP ohne bzw. mit Vorhersage
                // All channels form one deflate stream, stored one plane after the other.
                var total = (long)rowLen * height * channels;
                // The check keeps the int cast and the slice offsets c * rowLen * height below it
                // inside int.
                if (total > Array.MaxLength) throw new InvalidDataException($"PSD: ZIP-Kanaldaten zu groß ({total} Bytes).");
                var raw = Inflate(s.Slice(pos), (int)total);
                for (var c = 0; c < channels; c++)
                {
                    result[c] = raw.AsSpan(c * rowLen * height, rowLen * height).ToArray();
                    // Prediction is undone per plane after slicing, because the row differences
                    // never cross a channel boundary.
                    if (compression == 3) UndoPrediction(result[c], rowLen, height, depth);
                }
                break;
            default:
                throw new NotSupportedException($"PSD: Kanalkompression {compression} nicht unterstützt.");
        }
        return result;
    }

    /// <summary>Mindestumfang der Kanaldaten, den der Bildkopf verlangt: RLE braucht je Zeile zwei Bytes
    /// Längenangabe und mindestens zwei Bytes je 128 Werte, Deflate verdichtet höchstens etwa 1032:1.</summary>
    private static long PsdDataSize(int compression, int rowLen, int height, int channels)
    {
        // For example, rowLen 300, height 10 and 3 channels give rows 30. RLE then needs at least
        // 60 + 3 * 2 * 30 = 240 bytes, and ZIP needs at least (9000 + 1031) / 1032 = 9 bytes.
        var rows = (long)height * channels;
        return compression switch
        {
            0 => rowLen * rows,
            1 => 2L * rows + (rowLen + 127) / 128 * 2L * rows,
            2 or 3 => (rowLen * rows + 1031L) / 1032L,
            _ => 0L,
        };
    }

    /// <summary>Macht die zeilenweise Differenzbildung der ZIP-Vorhersage rückgängig.</summary>
    private static void UndoPrediction(byte[] plane, int rowLen, int height, int depth)
    {
        for (var y = 0; y < height; y++)
        {
            var row = y * rowLen;
            if (depth == 16)
            {
                // Each 16-bit big-endian value gets the previous decoded value added, modulo
                // 65536. For example, previous 0x00FF plus stored 0x0001 becomes 0x0100. The first
                // value of a row stays as stored.
                for (var x = 2; x + 1 < rowLen; x += 2)
                {
                    var v = ((plane[row + x - 2] << 8) | plane[row + x - 1]) + ((plane[row + x] << 8) | plane[row + x + 1]);
                    plane[row + x] = (byte)(v >> 8);
                    plane[row + x + 1] = (byte)v;
                }
            }
            else if (depth == 8)
            {
                // Byte addition wraps modulo 256: the row 10, 5, 250 becomes 10, 15, 9. Depth 1
                // rows are left unchanged.
                for (var x = 1; x < rowLen; x++) plane[row + x] += plane[row + x - 1];
            }
        }
    }

    /// <summary>PackBits: +n bedeutet n+1 Literale, -n bedeutet (1-n) Wiederholungen, 128 ist ein Leerlauf.</summary>
    private static void UnPackBits(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        var i = 0; var o = 0;
        // Decoding stops when either the packed input or the target row is used up, so surplus
        // input is ignored and missing output stays zero.
        while (i < src.Length && o < dst.Length)
        {
            var b = (sbyte)src[i++];
            if (b >= 0)
            {
                var n = b + 1;
                // A literal header that claims more bytes than remain copies only what is there.
                for (var k = 0; k < n && o < dst.Length && i < src.Length; k++) dst[o++] = src[i++];
            }
            else if (b != -128)
            {
                // Headers -1 to -127 give 2 to 128 copies; for example, -2 repeats the next byte 3
                // times.
                var n = 1 - b;
                if (i >= src.Length) break;
                var v = src[i++];
                for (var k = 0; k < n && o < dst.Length; k++) dst[o++] = v;
            }
        }
    }

    /// <summary>Inflate mit Zlib-Kopf; liest höchstens die erwartete Länge, fehlende Bytes bleiben null.</summary>
    private static byte[] Inflate(ReadOnlySpan<byte> b, int expected)
    {
        try
        {
            // ZLibStream expects the two-byte zlib header and ends at the stream's end. Any bytes
            // after it in the file are not read.
            using var ms = new MemoryStream(b.ToArray());
            using var z = new ZLibStream(ms, CompressionMode.Decompress);
            var result = new byte[expected];
            var pos = 0;
            while (pos < expected)
            {
                var n = z.Read(result, pos, expected - pos);
                // A stream that ends early returns the partly filled buffer, and the unread tail
                // stays zero.
                if (n <= 0) break;
                pos += n;
            }
            return result;
        }
        catch (InvalidDataException) { throw new InvalidDataException("PSD: ungültige ZIP-Daten."); }
    }

    /// <summary>Bildmodus → RGBA; Farbindizierung (Modus 2) über die Farbtabelle, CMYK vom
    /// Photoshop-Kehrwert in Farbe.</summary>
    private static RgbaImage Assemble(byte[][] plane, int width, int height, int mode, byte[] palette, int depth)
    {
        // n * 4 stays within int because Decode caps n at 64,000,000.
        var n = width * height;
        var pixels = new byte[n * 4];
        for (var i = 0; i < n; i++)
        {
            byte r, g, b;
            byte a = 255;
            switch (mode)
            {
                case 2:  // indiziert
                    // Without a full 768-byte table the index itself is used as a grey level.
                    // Sample returns a byte, so the index is always 0 to 255 and stays inside each
                    // third of the table.
                    if (palette.Length >= 768)
                    {
                        var index = Sample(plane[0], i, width, depth);
                        r = palette[index]; g = palette[256 + index]; b = palette[512 + index];
                    }
                    else
                    {
                        r = g = b = Sample(plane[0], i, width, depth);
                    }
                    break;
                case 3:  // RGB
                    if (plane.Length >= 3)
                    {
                        r = Sample(plane[0], i, width, depth);
                        g = Sample(plane[1], i, width, depth);
                        b = Sample(plane[2], i, width, depth);
                        // A fourth RGB channel is taken as alpha; further channels are ignored.
                        a = plane.Length >= 4 ? Sample(plane[3], i, width, depth) : (byte)255;
                    }
                    else r = g = b = Sample(plane[0], i, width, depth);
                    break;
                case 4:  // CMYK: Photoshop speichert den Wert als 255 − H
                    if (plane.Length >= 4)
                    {
                        // Undoing the stored inversion gives the real ink amounts, which are then
                        // removed from white. For example, stored C 255, M 128, Y 0, K 200 gives C
                        // 0, M 127, Y 255, K 55, and so r = 255 * 200 / 255 = 200, g = 128 * 200 /
                        // 255 = 100 and b = 0.
                        var cc = 255 - Sample(plane[0], i, width, depth);
                        var m = 255 - Sample(plane[1], i, width, depth);
                        var y = 255 - Sample(plane[2], i, width, depth);
                        var k = 255 - Sample(plane[3], i, width, depth);
                        r = (byte)((255 - cc) * (255 - k) / 255);
                        g = (byte)((255 - m) * (255 - k) / 255);
                        b = (byte)((255 - y) * (255 - k) / 255);
                    }
                    else r = g = b = Sample(plane[0], i, width, depth);
                    break;
                default:  // Grau, Bitmap, Duoton und sonstiges: erster Kanal als Grau
                    r = g = b = Sample(plane[0], i, width, depth);
                    break;
            }
            pixels[i * 4] = r; pixels[i * 4 + 1] = g; pixels[i * 4 + 2] = b; pixels[i * 4 + 3] = a;
        }
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>
    /// Returns the 8-bit value of pixel i in one plane. Indexes past the plane's end read as 0, so
    /// short planes cannot throw.
    /// </summary>
    private static byte Sample(byte[] data, int i, int width, int depth)
    {
        switch (depth)
        {
            case 1:
                var rowLen = (width + 7) / 8;
                var x = i % width;
                // Bits run most significant first, and each row starts on a byte boundary. For
                // example, width 10 and pixel 12 give row 1, x 2, byte 2 and shift 5.
                var idx = (i / width) * rowLen + (x >> 3);
                if (idx >= data.Length) return 0;
                return (data[idx] >> (7 - (x & 7)) & 1) == 1 ? (byte)0 : (byte)255;  // 1 ist Schwarz
            case 16:
                // PSD samples are big-endian, so the first byte of each pair is the high byte.
                return i * 2 < data.Length ? data[i * 2] : (byte)0;  // höherwertiges Byte
            default:
                return i < data.Length ? data[i] : (byte)0;
        }
    }

    /// <summary>
    /// Reads a section prefixed with a big-endian 32-bit length, returns a copy of its bytes and
    /// moves pos past it.
    /// </summary>
    private static byte[] R(ReadOnlySpan<byte> s, ref int pos)
    {
        if (pos + 4 > s.Length) throw new InvalidDataException("PSD: abgeschnittene Abschnittslänge.");
        var n = (int)R32(s, pos);
        pos += 4;
        // A length of 2^31 or more turns negative in the int cast and is rejected here.
        if (n < 0 || pos + n > s.Length) throw new InvalidDataException("PSD: Abschnitt reicht über das Dateiende hinaus.");
        var result = s.Slice(pos, n).ToArray();
        pos += n;
        return result;
    }

    /// <summary>
    /// Skips a length-prefixed section by reading it and discarding the copy.
    /// </summary>
    private static void Skip(ReadOnlySpan<byte> s, ref int pos) => R(s, ref pos);

    /// <summary>
    /// Both readers are big-endian, the byte order of every PSD number.
    /// </summary>
    private static int R16(ReadOnlySpan<byte> s, int i) => (s[i] << 8) | s[i + 1];
    private static uint R32(ReadOnlySpan<byte> s, int i) => ((uint)s[i] << 24) | ((uint)s[i + 1] << 16) | ((uint)s[i + 2] << 8) | s[i + 3];
}
