using System.Globalization;

namespace AlnoTo.Imaging;

/// <summary>Reads PNM (Netpbm) image files — the plain-text (P1/P2/P3: bitmap/graymap/pixmap) and binary (P4/P5/P6) formats, with Netpbm '#' comments and maxvals up to 65535.</summary>
public static class PnmDecoder
{
    /// <summary>Decodes a PNM image into a top-down 8-bit-per-channel <see cref="RgbaImage"/> (alpha always <c>255</c> — PNM has no transparency concept).
    /// Bitmaps (P1/P4) are fixed "maxval 1" in the spec; any other <c>maxval</c> than 255 rescales every value to the full 8-bit range, rounding down.</summary>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (span.Length < 2 || span[0] != (byte)'P') { throw new InvalidDataException("Not a PNM file (missing the 'P' signature)."); }

        // A non-digit second byte gives a kind outside 1..6, which the next line rejects.
        int kind = span[1] - '0', pos = 2;
        if (kind is < 1 or > 6) { throw new InvalidDataException($"Unknown PNM kind 'P{kind}'."); }
        int width = NextToken(span, ref pos), height = NextToken(span, ref pos);
        // P1 and P4 headers have no maxval token, so the next bytes are already pixel data.
        int maxValue = kind is 1 or 4 ? 1 : NextToken(span, ref pos); // KIND1/KIND4 (bitmaps) are fixed maxval 1
        if (width <= 0 || height <= 0 || maxValue <= 0 || maxValue > 0xFFFF) { throw new InvalidDataException($"Bad {width}x{height} image, maxval {maxValue}."); }
        // This cap keeps the pixel buffer size within int range: 64,000,000 x 4 = 256,000,000
        // bytes.
        if ((long)width * height > 64_000_000L) { throw new InvalidDataException($"{width}x{height} image is too large."); }

        // NextToken stops at the byte right after the last header digit, and binary raster data
        // starts one separator past it.
        if (kind >= 4 && pos < span.Length && IsPnmSeparator(span[pos])) { pos++; } // 'single whitespace after header', for raster PNMs.

        var pixels = new byte[width * height * 4];
        int channels = kind is 3 or 6 ? 3 : 1; // PlainPPM/BinPPM carry three samples per pixel.

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                byte r, g, b;
                switch (kind)
                {
                    // Any nonzero token counts as black.
                    case 1: { byte v = NextToken(span, ref pos) == 0 ? (byte)255 : (byte)0; r = g = b = v; } break; // PlainPBM bitmap: 1 = black
                    case 4:
                    {
                        // BinPBM raster rows are padded bits MSB-first (8 to a byte), unlike every other raster branch here, which reads whole samples.
                        int g4 = pos + y * ((width + 7) / 8) + (x >> 3);
                        if (g4 >= span.Length) { throw new InvalidDataException("PNM bitmap data ended prematurely."); }
                        byte v = (span[g4] >> (7 - (x & 7)) & 1) == 1 ? (byte)0 : (byte)255; // 1 = black
                        r = g = b = v;
                        break;
                    }
                    case 2 or 3: { r = Scale(NextToken(span, ref pos), maxValue); g = channels == 3 ? Scale(NextToken(span, ref pos), maxValue) : r; b = channels == 3 ? Scale(NextToken(span, ref pos), maxValue) : r; break; }
                    default: { r = Scale(NextSample(span, ref pos, maxValue), maxValue); g = channels == 3 ? Scale(NextSample(span, ref pos, maxValue), maxValue) : r; b = channels == 3 ? Scale(NextSample(span, ref pos, maxValue), maxValue) : r; break; }
                }
                pixels[o] = r; pixels[o+1] = g; pixels[o+2] = b; pixels[o+3] = 255;
            }
        }
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>
    /// With maxval 1023, the value 512 maps to 512 * 255 / 1023 = 127, and values above maxval
    /// clamp to 255. The product is at most 65535 * 255, which fits in int.
    /// </summary>
    private static byte Scale(int value, int maxValue) => maxValue == 255 ? (byte)Math.Clamp(value, 0, 255) : (byte)Math.Clamp(value * 255 / maxValue, 0, 255);

    private static int NextSample(ReadOnlySpan<byte> span, ref int pos, int maxValue)
    {
        if (maxValue <= 255)
        {
            if (pos >= span.Length) { throw new InvalidDataException("PNM image data ended prematurely."); }
            return span[pos++];
        }
        // A maxval above 255 means two bytes per sample, most significant byte first.
        if (pos + 1 >= span.Length) { throw new InvalidDataException("PNM image data ended prematurely."); }
        int value = (span[pos] << 8) | span[pos+1]; pos += 2;
        return value;
    }

    private static int NextToken(ReadOnlySpan<byte> span, ref int pos)
    {
        while (pos < span.Length)
        {
            // A comment runs to the end of its line, and that newline is then skipped as a
            // separator.
            if (span[pos] == (byte)'#') { while (pos < span.Length && span[pos] != (byte)'\n') { pos++; } }
            else if (IsPnmSeparator(span[pos])) { pos++; }
            else { break; }
        }
        int start = pos;
        // Only digits form a token, so a sign or any other byte ends it, and an empty token
        // throws.
        while (pos < span.Length && char.IsAsciiDigit((char)span[pos])) { pos++; }
        if (pos == start) { throw new InvalidDataException("Bad PNM file."); }
        return int.Parse(System.Text.Encoding.ASCII.GetString(span[start..pos]), CultureInfo.InvariantCulture);
    }

    private static bool IsPnmSeparator(byte b) => b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n' or (byte)'\v' or (byte)'\f';
}
