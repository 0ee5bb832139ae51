/*
 * Decodes a TGA byte buffer into 8 bit RGBA. Decode reads the 18-byte header, checks type, depth
 * and size, builds the optional palette, then walks raw or RLE pixel data. Every pixel, whether
 * palette, grayscale, 15/16-bit or BGR(A), goes through DecodeEntry, which also unpacks two-byte
 * palette entries. Pixels arrive in file order and are placed into top-down rows, flipped when the
 * descriptor puts the origin at the bottom.
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// TGA decoder (Targa). The format has no magic number; recognition is therefore the responsibility of the caller. Supported: types 1, 2, 3, 9, 10, 11 with 8/15/16/24/32 bit pixels, origin bit, optional color map. Other types → <see cref="InvalidDataException"/>, other bit depths → <see cref="NotSupportedException"/>.
/// </summary>
public static class TgaDecoder
{
    /// <summary>Decodes the raw bytes into an <see cref="RgbaImage"/>.</summary>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (span.Length < 18)
            throw new InvalidDataException("TGA-header te kort.");

        byte idLength = span[0];
        int colorMapType = span[1];
        byte imageType = span[2];
        // Header fields are little-endian 16-bit values, low byte first; bytes 0x00,0x01 give 256.
        int cmOrigin = span[3] | (span[4] << 8);
        int cmLength = span[5] | (span[6] << 8);
        byte cmBits = span[7];
        int width = span[12] | (span[13] << 8);
        int height = span[14] | (span[15] << 8);
        byte pixelDepth = span[16];
        byte descriptor = span[17];
        // Descriptor bit 5 (0x20) marks a top-left origin; without it, rows are stored bottom-up.
        bool originTop = (descriptor & 0x20) != 0;

        if (width <= 0 || height <= 0)
            throw new InvalidDataException($"Afmetingen moeten positief zijn: {width}x{height}.");
        // This is checked as a long before allocating, because each dimension can reach 65535 and
        // the int product could overflow. After it passes, width*height*4 fits in an int.
        if ((long)width * height > RgbaImage.MaxPixels)
            throw new InvalidDataException($"Afbeelding {width}x{height} overschrijdt de rasterlimiet voor TGA.");

        bool rle = imageType is 9 or 10 or 11;
        // Modulo 8 maps the RLE types 9, 10 and 11 onto 1 (color-mapped), 2 (true-color) and 3
        // (grayscale); a result of 0 or 4..7 is rejected.
        int baseType = imageType % 8;
        if (baseType is 0 or > 3)
            throw new InvalidDataException($"Onbekend of geen TGA-beeldtype: {imageType}.");
        switch (pixelDepth)
        {
            case 8 or 15 or 16 or 24 or 32:
                break;
            default:
                throw new NotSupportedException($"TGA-pixeldiepte {pixelDepth} wordt niet ondersteund.");
        }

        // Data starts after the 18-byte header and the image ID field, whose length is byte 0.
        int cursor = 18 + idLength;
        byte[] palette = Array.Empty<byte>();
        if (colorMapType == 1)
        {
            int entryBytes = (cmBits + 7) / 8;
            // Palette slots are four RGBA bytes indexed by entry number, so filling starts at
            // cmOrigin; slots that are never filled stay all zero.
            palette = new byte[((int)cmOrigin + (int)cmLength) * 4];
            for (int i = 0; i < cmLength; i++)
            {
                int p = cursor + i * entryBytes;
                // A truncated color map stops filling early, but the cursor below still skips the
                // full declared length.
                if (p + entryBytes > span.Length)
                    break;
                int di = (cmOrigin + i) * 4;
                // Two-byte entries hold five bits per channel, unpacked like 15-bit pixels.
                if (entryBytes == 2)
                {
                    (palette[di], palette[di + 1], palette[di + 2], palette[di + 3]) = DecodeEntry(span, p, 15, 2, palette);
                    continue;
                }
                // Entries of 3 or 4 bytes are stored B,G,R(,A). For 1-byte entries the byte is
                // copied into all three color channels.
                palette[di] = entryBytes >= 3 ? span[p + 2] : span[p];
                palette[di + 1] = entryBytes >= 3 ? span[p + 1] : span[p];
                palette[di + 2] = span[p];
                palette[di + 3] = entryBytes == 4 ? span[p + 3] : (byte)255;
            }
            cursor += cmLength * entryBytes;
        }

        // 15- and 16-bit pixels both take 2 bytes, 24-bit take 3 and 32-bit take 4.
        int bytesPerPixel = (pixelDepth + 7) / 8;
        var output = new byte[(long)width * height * 4];
        int total = width * height;
        int pixelIndex = 0;
        int i2 = cursor;

        while (pixelIndex < total)
        {
            int runLength = 1;
            bool isRun = false;
            if (rle)
            {
                if (i2 >= span.Length)
                    throw new InvalidDataException("TGA RLE-data ontbreekt of is afgekapt.");
                // In the packet header, the low 7 bits hold the count minus one and the high bit
                // selects a run. 0x83 repeats one pixel 4 times, while 0x03 is followed by 4
                // literal pixels.
                byte packet = span[i2++];
                runLength = (packet & 0x7F) + 1;
                isRun = (packet & 0x80) != 0;
            }
            // Stopping at total cuts off a packet that would overrun the image; packets may span
            // rows because pixelIndex is linear.
            for (int r = 0; r < runLength && pixelIndex < total; r++)
            {
                if (!isRun || r == 0)
                {
                    // A run reads its single pixel at the same offset every time, so only its
                    // first repetition needs the bounds check.
                    if (i2 + bytesPerPixel > span.Length)
                        throw new InvalidDataException("TGA RLE-data ontbreekt of is afgekapt.");
                }
                int p = isRun ? i2 : i2;
                // Without alpha bits in the descriptor, 16-bit pixels are read as opaque 15-bit ones.
                var (r1, g1, b1, a1) = DecodeEntry(span, p, pixelDepth == 16 && (descriptor & 0x0F) == 0 ? 15 : pixelDepth, baseType, palette);
                int x = pixelIndex % width;
                int yi = pixelIndex / width;
                // In a bottom-up file, file row 0 goes to the last output row; with height 4 it
                // lands on row 3.
                int destRow = originTop ? yi : (height - 1 - yi);
                int off = (destRow * width + x) * 4;
                output[off] = r1;
                output[off + 1] = g1;
                output[off + 2] = b1;
                output[off + 3] = a1;
                pixelIndex++;
                if (!isRun)
                    i2 += bytesPerPixel;
            }
            // A run's one stored pixel is skipped only after all its repetitions, while raw pixels
            // advance inside the loop.
            if (rle && isRun)
                i2 += bytesPerPixel;
        }

        return new RgbaImage(width, height, output);
    }

    /// <summary>Converts one file-format entry into R,G,B,A via palette/grayscale/BGRA depending on the pixel depth.</summary>
    private static (byte r, byte g, byte b, byte a) DecodeEntry(ReadOnlySpan<byte> data, int offset, int pixelDepth, int baseType, byte[] palette)
    {
        switch (pixelDepth)
        {
            case 8:
            {
                // A color-mapped value indexes the palette. An index past its end, which includes
                // every index when there is no color map, gives opaque black.
                if (baseType == 1)
                {
                    int pi = data[offset] * 4;
                    return pi + 3 < palette.Length ? (palette[pi], palette[pi + 1], palette[pi + 2], palette[pi + 3]) : ((byte)0, (byte)0, (byte)0, (byte)255);
                }
                byte gray = data[offset];
                return (gray, gray, gray, 255);
            }
            case 15 or 16:
            {
                // This is a little-endian word with R in bits 10-14, G in 5-9 and B in 0-4; bit 15
                // is the alpha bit for 16-bit pixels.
                int v = data[offset] | (data[offset + 1] << 8);
                int R = (v >> 10) & 0x1F;
                int G = (v >> 5) & 0x1F;
                int B = v & 0x1F;
                byte A = (pixelDepth == 16 && (v & 0x8000) == 0) ? (byte)0 : (byte)255;
                // Five-bit values are widened with truncating division: 31 gives 255, and 16 gives
                // 4080/31 = 131.
                return ((byte)(R * 255 / 31), (byte)(G * 255 / 31), (byte)(B * 255 / 31), A);
            }
            case 24:
                // 24-bit pixels are stored as B,G,R; they are swapped to R,G,B and made opaque.
                return (data[offset + 2], data[offset + 1], data[offset], 255);
            default:
                // 32-bit pixels are stored as B,G,R,A.
                return (data[offset + 2], data[offset + 1], data[offset], data[offset + 3]);
        }
    }
}
