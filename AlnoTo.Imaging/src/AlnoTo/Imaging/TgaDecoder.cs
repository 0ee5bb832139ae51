/*
 * Turns a TGA byte buffer into an RgbaImage in one pass. Decode reads the 18-byte header, checks
 * size, type and depth, and builds a palette when a color map is present. It then walks the pixel
 * stream, either raw or in RLE packets, and writes each pixel into its target row. ReadPixel
 * unpacks one stored pixel at the current cursor and looks up palette entries for mapped 8-bit
 * images. Rows stored bottom-up are flipped while writing, so the result always starts with the
 * top row.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Liest Targa-Bilder (TGA) aller gaengigen Bildtypen und Bittiefen.
///
/// TGA besteht aus einem Kopf mit achtzehn Byte, dann der Farbtabelle, dann
/// den Bildpunkten, zeilenweise von unten nach oben, sofern das Kopfbit fuer
/// die umgekehrte Reihenfolge nicht gesetzt ist.
/// </summary>
public static class TgaDecoder
{
    /// <summary>Zerlegt ein TGA und liefert RGBA.</summary>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        var all = data.Span;

        if (all.Length < 18)
        {
            throw new InvalidDataException("Kein TGA: die Datei ist kuerzer als der Kopf.");
        }

        // Header fields are little-endian. Bytes 3-4 hold the first palette index, 5-6 the entry
        // count, 12-13 the width and 14-15 the height. Byte 0 is the length of the ID field, which
        // is skipped below.
        int idLength = all[0];
        bool hasColorMap = all[1] == 1;
        int imageType = all[2];
        int colorMapStart = all[3] | (all[4] << 8);
        int colorMapLength = all[5] | (all[6] << 8);
        int colorMapBits = all[7];
        int width = all[12] | (all[13] << 8);
        int height = all[14] | (all[15] << 8);
        int bits = all[16];
        bool topDown = (all[17] & 0x20) != 0;

        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException($"TGA: unbrauchbare Masse {width}x{height}.");
        }

        // The product is checked as a long before any int multiplication, so the later width *
        // height * 4 stays within int range (at most 256 million).
        if ((long)width * height > RgbaImage.MaxPixels)
        {
            throw new InvalidDataException($"TGA: {width}x{height} ueberschreitet den Pixel-Deckel.");
        }

        bool compressed = imageType is 9 or 10 or 11;
        // Types 9, 10 and 11 are the RLE forms of 1, 2 and 3, so the remainder by 8 gives the base
        // kind: 1 mapped, 2 true color, 3 black and white.
        int wantedType = imageType % 8;

        if (wantedType is not (1 or 2 or 3))
        {
            throw new InvalidDataException($"TGA-Bildtyp {imageType} wird nicht unterstuetzt.");
        }

        // An unsupported depth raises NotSupportedException, unlike the InvalidDataException used
        // for damaged headers.
        if (bits is not (8 or 15 or 16 or 24 or 32))
        {
            throw new NotSupportedException($"TGA mit {bits} Bit je Bildpunkt wird nicht unterstuetzt.");
        }

        int cursor = 18 + idLength;
        byte[] palette = [];

        if (hasColorMap)
        {
            // The entry size is rounded up to whole bytes: 15 or 16 bits give 2, 24 give 3, and 32
            // give 4.
            int paletteEntry = (colorMapBits + 7) / 8;
            // The palette is indexed by the raw pixel value, so slots below colorMapStart stay
            // zero, which is transparent black.
            palette = new byte[(colorMapStart + colorMapLength) * 4];

            for (int i = 0; i < colorMapLength; i++)
            {
                int from = cursor + i * paletteEntry;

                if (from + paletteEntry > all.Length)
                {
                    // A palette cut off by the end of the file leaves its remaining slots zero,
                    // and the cursor still skips the declared length.
                    break;
                }

                int to = (colorMapStart + i) * 4;

                if (paletteEntry == 2)
                {
                    // Two-byte entries hold five bits per channel, unpacked like 15-bit pixels.
                    var (pr, pg, pb, pa) = ReadPixel(all, from, 15, 2, palette);
                    palette[to] = pr;
                    palette[to + 1] = pg;
                    palette[to + 2] = pb;
                    palette[to + 3] = pa;
                    continue;
                }

                // Three- and four-byte entries are stored as B, G, R (and A). A one-byte entry is
                // copied into all three channels with full alpha.
                palette[to] = paletteEntry >= 3 ? all[from + 2] : all[from];
                palette[to + 1] = paletteEntry >= 3 ? all[from + 1] : all[from];
                palette[to + 2] = all[from];
                palette[to + 3] = paletteEntry == 4 ? all[from + 3] : (byte)255;
            }

            cursor += colorMapLength * paletteEntry;
        }

        int bytesPerPixel = (bits + 7) / 8;
        var rgba = new byte[width * height * 4];

        int total = width * height;
        int painted = 0;

        while (painted < total)
        {
            int runLength = 1;
            bool raw = true;

            if (compressed)
            {
                if (cursor >= all.Length)
                {
                    throw new InvalidDataException("TGA: die Bilddaten sind zu kurz.");
                }

                var packet = all[cursor++];
                // If the high bit is set, one pixel is repeated; if it is clear, that many stored
                // pixels follow. The low seven bits plus one give the count, so 0x83 is a run of 4
                // and 0x02 is 3 raw pixels.
                runLength = (packet & 0x7F) + 1;
                raw = (packet & 0x80) == 0;
            }

            for (int i = 0; i < runLength && painted < total; i++)
            {
                // A run reads the same bytes for every repetition, so only its first pixel needs a
                // length check.
                if (raw || i == 0)
                {
                    if (cursor + bytesPerPixel > all.Length)
                    {
                        throw new InvalidDataException("TGA: die Bilddaten sind zu kurz.");
                    }
                }

                int at = raw ? cursor : cursor;
                // Without alpha bits in the descriptor, 16-bit pixels are read as opaque 15-bit ones.
                var (r, g, b, a) = ReadPixel(all, at, bits == 16 && (all[17] & 0x0F) == 0 ? 15 : bits, wantedType, palette);

                int x = painted % width;
                int y = painted / width;
                // Bottom-up files fill from the last row: with height 3, painted 0 lands in row 2.
                int row = topDown ? y : height - 1 - y;
                int target = (row * width + x) * 4;

                rgba[target] = r;
                rgba[target + 1] = g;
                rgba[target + 2] = b;
                rgba[target + 3] = a;

                painted++;

                if (raw)
                {
                    cursor += bytesPerPixel;
                }
            }

            // The single stored pixel of a run packet is passed only after all its repetitions are
            // written.
            if (compressed && !raw)
            {
                cursor += bytesPerPixel;
            }
        }

        return new RgbaImage(width, height, rgba);
    }

    /// <summary>
    /// kind is the base image type, and bits decides how the bytes at 'at' are laid out.
    /// </summary>
    private static (byte r, byte g, byte b, byte a) ReadPixel(ReadOnlySpan<byte> span, int at, int bits, int kind, byte[] palette)
    {
        switch (bits)
        {
            case 8 when kind == 1:
            {
                int index = span[at] * 4;

                // An index past the palette gives opaque black instead of an exception.
                if (index + 3 >= palette.Length)
                {
                    return (0, 0, 0, 255);
                }

                return (palette[index], palette[index + 1], palette[index + 2], palette[index + 3]);
            }

            case 8:
                // 8-bit images that are not mapped are read as gray.
                return (span[at], span[at], span[at], 255);

            case 15 or 16:
            {
                int value = span[at] | (span[at + 1] << 8);
                int r = (value >> 10) & 0x1F;
                int g = (value >> 5) & 0x1F;
                int b = value & 0x1F;
                byte a = bits == 16 && (value & 0x8000) == 0 ? (byte)0 : (byte)255;
                // Five-bit channels are stretched to 0..255 with truncating division, so 31 gives
                // 255 and 16 gives 131. The top bit counts as alpha only when the pixel is read as
                // 16-bit.
                return ((byte)(r * 255 / 31), (byte)(g * 255 / 31), (byte)(b * 255 / 31), a);
            }

            case 24:
                return (span[at + 2], span[at + 1], span[at], 255);

            default:
                // Only 32-bit pixels reach this case, stored as B, G, R, A.
                return (span[at + 2], span[at + 1], span[at], span[at + 3]);
        }
    }
}
