namespace AlnoTo.Imaging;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Dekodierung von ICO-Symboldateien und von CUR-Zeigerdateien (selbes Behaelterformat;
/// bei CUR tragen die Eintraege im Feld fuer Farbflaechen die Klickstelle).
/// </summary>
/// <remarks>
/// Je Eintrag liegt entweder ein PNG-Bild oder ein DIB: der BITMAPINFOHEADER ohne den vorn
/// angehaengten Kopf der Bilddatei, die Hoehe meldet doppelt so viele Zeilen (Bild plus
/// UND-Maske darunter). Der DIB-Weg setzt den 14-Byte-Bitmap-Kopf wieder davor.
/// </remarks>
public static class IcoDecoder
{
    /// <summary>
    /// Decodiert das groesste (nach Flaeche) vorhandene Bild der Datei.
    /// </summary>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        // Never empty here, since DecodeAll throws when no entry decodes. Ties go to the earlier
        // entry.
        return DecodeAll(data).MaxBy(b => b.Image.Width * b.Image.Height)!.Image;
    }

    /// <summary>
    /// <see langword="true"/>, wenn der Dateikopf den Bildtyp 2 nennt, also eine Zeigerdatei.
    /// </summary>
    public static bool IsCursor(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        return span.Length >= 4 && span[0] == 0 && span[1] == 0 && span[2] == 2 && span[3] == 0;
    }

    /// <summary>
    /// Decodiert alle Eintraege der Datei, die Zeigerdateien sind je Eintrag mit ihrer
    /// Klickstelle versehen (<see cref="IconImage.HotspotX"/>, <see cref="IconImage.HotspotY"/>).
    /// </summary>
    /// <exception cref="InvalidDataException">Wenn die Datei kein ICO/CUR ist oder kein Eintrag brauchbar ist.</exception>
    public static IReadOnlyList<IconImage> DecodeAll(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (span.Length < 6 || span[0] != 0 || span[1] != 0
            || (span[2] != 1 && span[2] != 2) || span[3] != 0)
        {
            throw new InvalidDataException("Kein ICO/CUR: der Dateikopf passt nicht.");
        }

        bool cursor = span[2] == 2;
        // This is a little-endian 16-bit count. Each entry takes 16 bytes after the 6-byte header,
        // so 3 entries need at least 54 bytes.
        int entryCount = span[4] | (span[5] << 8);
        if (entryCount <= 0 || 6 + entryCount * 16 > span.Length)
        {
            throw new InvalidDataException("ICO: unbrauchbare Anzahl Bilder.");
        }

        var results = new List<IconImage>();
        for (int index = 0; index < entryCount; index++)
        {
            int at = 6 + index * 16;
            int length = (int)ReadU32(span, at + 8);
            // Values above int.MaxValue turn negative on the cast and are rejected below. The sum
            // is taken in long so it cannot wrap.
            int offset = (int)ReadU32(span, at + 12);
            if (offset < 0 || length <= 0 || (long)offset + length > span.Length)
            {
                continue;
            }

            // In an ICO these bytes hold colour planes and bit count, so they are read as the
            // click point only for cursors.
            int hotX = cursor ? span[at + 4] | (span[at + 5] << 8) : 0;
            int hotY = cursor ? span[at + 6] | (span[at + 7] << 8) : 0;

            try
            {
                results.Add(new IconImage(DecodeEntry(data.Slice(offset, length)), hotX, hotY));
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
            {
                // Ein einzelner beschaedigter Eintrag kostet nur dieses Bild.
            }
        }

        if (results.Count == 0)
        {
            throw new InvalidDataException("ICO: kein brauchbares Bild enthalten.");
        }

        return results;
    }
    private static RgbaImage DecodeEntry(ReadOnlyMemory<byte> image)
    {
        var span = image.Span;
        if (span.Length >= 8 && span[0] == 0x89 && span[1] == 'P' && span[2] == 'N' && span[3] == 'G')
        {
            return PngDecoder.Decode(image.Span);
        }

        return DecodeDib(image);
    }

    /// <summary>
    /// Decodiert einen DIB-Eintrag: BITMAPINFOHEADER plus Farbtabelle plus Bilddaten plus
    /// UND-Maske. Davor kommt ein 14-Byte-Bitmap-Kopf, die Hoehe im Kopf wird auf die
    /// Bildhoehe gesetzt; die UND-Maske wird von Hand auf das Alpha gelegt.
    /// </summary>
    private static RgbaImage DecodeDib(ReadOnlyMemory<byte> dib)
    {
        var span = dib.Span;
        if (span.Length < 40)
        {
            throw new InvalidDataException("ICO: der Bildkopf ist zu kurz.");
        }

        int width = (int)ReadU32(span, 4);
        // The stored height covers the image plus the AND mask below it, so 64 in the header means
        // 32 image rows.
        int height = (int)ReadU32(span, 8) / 2;
        int bits = span[14] | (span[15] << 8);
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException($"ICO: unbrauchbare Masse {width}x{height}.");
        }

        // 14-Byte-Bitmap-Kopf davor, damit der Bitmap-Decoder weiss, wo die Pixel beginnen.
        var wrapped = new byte[14 + span.Length];
        wrapped[0] = (byte)'B';
        wrapped[1] = (byte)'M';
        WriteU32(wrapped, 2, (uint)wrapped.Length);
        // Up to 8 bits, a colour count of zero at offset 32 means the full table of 1 << bits
        // entries; 4 bits gives 16.
        int paletteEntries = bits <= 8
            ? ReadU32(span, 32) == 0 ? 1 << bits : (int)ReadU32(span, 32)
            : 0;
        // Pixels start after the 14-byte prefix, the 40-byte info header and the palette: 54 + 16
        // * 4 = 118 for 4 bits.
        WriteU32(wrapped, 10, (uint)(54 + paletteEntries * 4));
        span.CopyTo(wrapped.AsSpan(14));
        // Offset 22 is the info header's height field. It must be written after the copy, which
        // brings back the doubled height that would pull the mask rows into the image.
        WriteU32(wrapped, 22, (uint)height);

        RgbaImage image = BmpDecoder.Decode(wrapped);

        // UND-Maske: 1 Bit je Pixel, unten anfangend, je Zeile auf vier Byte aufgefuellt.
        // 32-Bit-Bilder fuehren ein Alpha und brauchen die Maske nicht.
        if (bits < 32)
        {
            ApplyAndMask(image, span, width, height, bits, paletteEntries);
        }

        return image;
    }

    /// <summary>
    /// Setzt das Alpha aller Pixel, an denen die 1-Bit-UND-Maske gesetzt ist, auf null.
    /// Ist die Maske zu kurz, bleibt das Bild unveraendert opak.
    /// </summary>
    private static void ApplyAndMask(
        RgbaImage image, ReadOnlySpan<byte> dib, int width, int height, int bits, int paletteEntries)
    {
        // Rows are padded to four bytes: 16 pixels at 4 bits need 8 bytes, and the 1-bit mask row
        // needs 4.
        int rowBytes = ((width * bits) + 31) / 32 * 4;
        int maskRowBytes = ((width + 31) / 32) * 4;
        int maskOffset = 40 + (paletteEntries * 4) + (rowBytes * height);
        if (maskOffset + (maskRowBytes * height) > dib.Length)
        {
            return;
        }

        byte[] rgba = image.ToRgbaBytes();

        // Die Maske liegt von unten nach oben, die erste Maskenzeile gehoert zur untersten Bildzeile.
        for (int row = 0; row < height; row++)
        {
            int maskRow = maskOffset + ((height - 1 - row) * maskRowBytes);
            for (int column = 0; column < width; column++)
            {
                // Bits run from the most significant, so column 0 is bit 7 of the row's first
                // byte.
                int bit = (dib[maskRow + (column >> 3)] >> (7 - (column & 7))) & 1;
                if (bit == 1)
                {
                    rgba[(row * width + column) * 4 + 3] = 0;
                }
            }
        }
    }

    private static uint ReadU32(ReadOnlySpan<byte> span, int at) =>
        (uint)(span[at] | (span[at + 1] << 8) | (span[at + 2] << 16) | (span[at + 3] << 24));

    private static void WriteU32(byte[] buffer, int at, uint value)
    {
        buffer[at] = (byte)value;
        buffer[at + 1] = (byte)(value >> 8);
        buffer[at + 2] = (byte)(value >> 16);
        buffer[at + 3] = (byte)(value >> 24);
    }
}
