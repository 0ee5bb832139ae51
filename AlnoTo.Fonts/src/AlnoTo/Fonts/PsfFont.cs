/*
 * Converts between raw bytes and a BitmapFont for the two Linux console bitmap font formats, where
 * each glyph carries a codepoint (-1 for none), a fixed raster and row-packed bits. Callers test a
 * buffer with LooksLikePsf1 or LooksLikePsf2 and then call the matching Parse method. Each Parse
 * method checks the header sizes against the buffer length, fills a codepoint array from the
 * optional Unicode table that follows the glyph bitmaps, and then copies out one bit array per
 * glyph. The Write methods run the other way: they require all glyphs to share one raster, then
 * emit the header, the bitmaps, and a Unicode table only when some glyph has a usable codepoint.
 * All multi-byte values are little-endian.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Die beiden Linux-Konsolenschriften (PSF): <b>PSF1</b> (Magic <c>0x36 0x04</c>, 256/512 Zeichen, je Zeichen
/// <i>exakt</i> 8 Bildpunkte breit und bis zu 64 hoch) und <b>PSF2</b> (Magic <c>72 b5 4a 86</c>, beliebige Breite,
/// jede Zeile auf ganze Bytes gepolstert).
/// </summary>
internal static class PsfFont
{
    private static readonly byte[] Psf2Magic = [0x72, 0xB5, 0x4A, 0x86];

    private const int Psf1Magic0 = 0x36, Psf1Magic1 = 0x04;
    private const int Psf1ModeHasTab = 0x02, Psf1Mode512 = 0x01;

    private const uint Psf2HasUnicodeTable = 0x1;

    /// <summary>
    /// Four bytes are required because the PSF1 header is two magic bytes, a mode byte and a height
    /// byte.
    /// </summary>
    internal static bool LooksLikePsf1(ReadOnlySpan<byte> b) =>
        b.Length >= 4 && b[0] == Psf1Magic0 && b[1] == Psf1Magic1;

    /// <summary>
    /// The 32-byte minimum covers the fixed header whose fields ParsePsf2 reads at offsets 8
    /// through 28.
    /// </summary>
    internal static bool LooksLikePsf2(ReadOnlySpan<byte> b) =>
        b.Length >= 32 && b[0] == Psf2Magic[0] && b[1] == Psf2Magic[1] && b[2] == Psf2Magic[2] && b[3] == Psf2Magic[3];

    internal static BitmapFont ParsePsf1(ReadOnlySpan<byte> b)
    {
        if (!LooksLikePsf1(b))
        {
            throw new InvalidDataException("Die Bytes tragen nicht die PSF1-Kennung 0x36 0x04.");
        }

        // In the mode byte, bit 0 selects 512 glyphs instead of 256, and bit 1 says a Unicode
        // table follows the bitmaps.
        var mode = b[2];
        byte charSize = b[3];
        // Every PSF1 row is one byte of 8 pixels, so charSize is both the height and the byte
        // count per glyph.
        if (charSize is 0 or > 64)
        {
            throw new InvalidDataException($"PSF1 nennt eine unbrauchbare Zeichenhoehe ({charSize}).");
        }

        var numGlyphs = (mode & Psf1Mode512) != 0 ? 512 : 256;
        // For example, 256 glyphs of height 16 end at 4 + 4096 = 4100, which is where any Unicode
        // table begins.
        var dataEnd = 4 + (numGlyphs * charSize);
        if (dataEnd > b.Length)
        {
            throw new InvalidDataException("PSF1-Datei ist fuer die angegebene Zeichenzahl/-hoehe zu kurz.");
        }

        // A value of -1 means the glyph has no codepoint; it stays that way when the table is
        // absent or too short.
        var codepoints = new int[numGlyphs];
        for (var i = 0; i < numGlyphs; i++)
        {
            codepoints[i] = -1;
        }

        if ((mode & Psf1ModeHasTab) != 0)
        {
            ReadPsf1UnicodeTable(b[dataEnd..], numGlyphs, codepoints);
        }

        var glyphs = new List<BitmapGlyph>(numGlyphs);
        var offset = 4;
        for (var i = 0; i < numGlyphs; i++)
        {
            // ToArray copies the rows, so the glyph does not depend on the input span.
            var bits = b.Slice(offset, charSize).ToArray();
            glyphs.Add(new BitmapGlyph(Codepoint: codepoints[i], Name: null, Width: 8, Height: charSize, OffsetX: 0,
                OffsetY: 0, Advance: 8, Bits: bits));
            offset += charSize;
        }

        return new BitmapFont("PSF1", 0, charSize, 0, glyphs);
    }

    /// <remarks>
    /// Je Zeichen steht eine Liste von Codepunkten, mit <c>0xFFFF</c> abgeschlossen; <c>0xFFFE</c>-Marken werden
    /// übersprungen. Übernommen wird nur der erste Codepunkt.
    /// </remarks>
    private static void ReadPsf1UnicodeTable(ReadOnlySpan<byte> tab, int numGlyphs, int[] codepoints)
    {
        var i = 0;
        // The outer loop stops once fewer than two bytes remain, so glyphs past a truncated table
        // keep -1.
        for (var glyph = 0; glyph < numGlyphs && i + 1 < tab.Length; glyph++)
        {
            var first = true;
            while (i + 1 < tab.Length)
            {
                // For example, the words 0x0041 then 0xFFFF give the current glyph codepoint 0x41
                // and move on to the next glyph.
                var cp = BinaryPrimitives.ReadUInt16LittleEndian(tab[i..]);
                i += 2;
                if (cp == 0xFFFF)
                {
                    break;
                }

                if (cp == 0xFFFE)
                {
                    continue;
                }

                if (first)
                {
                    codepoints[glyph] = cp;
                    first = false;
                }
            }
        }
    }

    /// <summary>
    /// Eine PSF1-Schrift aus einem flachen Zeichenfeld — 8 Bildpunkte breit, alle Zeichen gleich hoch. Höhen über 64
    /// Bildpunkten lehnt das Format ab.
    /// </summary>
    /// <param name="wide512">512 statt 256 Plätze schreiben.</param>
    internal static byte[] WritePsf1(BitmapFont font, bool wide512 = false)
    {
        ArgumentNullException.ThrowIfNull(font);
        // An empty font is rejected because the first glyph supplies the reference height.
        if (font.Glyphs.Count == 0)
        {
            throw new ArgumentException("Die Schrift traegt keine Zeichen.", nameof(font));
        }

        var height = font.Glyphs[0].Height;
        foreach (var g in font.Glyphs)
        {
            if (g.Width != 8)
            {
                throw new NotSupportedException("PSF1 kennt nur die feste Breite 8 Bildpunkte — dieses Zeichen ist breiter/schmaler.");
            }

            if (g.Height != height)
            {
                throw new NotSupportedException("PSF1 verlangt fuer alle Zeichen dieselbe Hoehe.");
            }
        }

        if (height is > 64 or 0)
        {
            throw new NotSupportedException($"PSF1 kennt nur Hoehen 1..64 ({height} ist unbrauchbar).");
        }

        // The slot count is fixed by the mode, whatever the number of glyphs in the font.
        var numGlyphs = wide512 ? 512 : 256;
        var slots = new byte[numGlyphs][];
        var codepoints = new int[numGlyphs];
        for (var i = 0; i < numGlyphs; i++)
        {
            codepoints[i] = -1;
        }

        // Platz = Codepunkt, soweit in der Tabelle vorhanden; sonst die nächste freie Stelle.
        var nextFree = 0;
        var anyMapped = false;
        foreach (var g in font.Glyphs)
        {
            int slot;
            // With 256 slots, codepoint 65 lands in slot 65, while codepoint 300 or -1 goes to the
            // lowest slot filled by nothing placed so far.
            if (g.Codepoint >= 0 && g.Codepoint < numGlyphs)
            {
                slot = g.Codepoint;
                anyMapped = true;
            }
            else
            {
                while (nextFree < numGlyphs && slots[nextFree] != null)
                {
                    nextFree++;
                }

                // When no empty slot is left, the glyph is left out of the output.
                if (nextFree >= numGlyphs)
                {
                    continue;
                }

                slot = nextFree;
            }

            // Bits are padded or cut to exactly height bytes, one byte per row.
            slots[slot] = PadOrTrim(g.Bits.ToArray(), height);
            // The codepoint is recorded even if it is out of table range, because the table writer
            // filters it.
            codepoints[slot] = g.Codepoint;
        }

        // For example, wide512 with at least one mapped glyph gives mode 3 (bits 0 and 1 set).
        var mode = (byte)((wide512 ? 1 : 0) | (anyMapped ? 2 : 0));
        using var ms = new MemoryStream();
        ms.WriteByte(Psf1Magic0);
        ms.WriteByte(Psf1Magic1);
        ms.WriteByte(mode);
        ms.WriteByte((byte)height);

        // Empty slots are written as zero rows, so the bitmap block is always numGlyphs × height
        // bytes, which matches the length check in ParsePsf1.
        var empty = new byte[height];
        for (var i = 0; i < numGlyphs; i++)
        {
            var bits = slots[i] ?? empty;
            ms.Write(bits, 0, height);
        }

        if (anyMapped)
        {
            Span<byte> word = stackalloc byte[2];
            for (var i = 0; i < numGlyphs; i++)
            {
                // A slot whose codepoint is outside 0..0xFFFF gets only its terminator, so every
                // slot has exactly one 0xFFFF and the reader stays aligned.
                if (codepoints[i] >= 0 && codepoints[i] <= 0xFFFF)
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(word, (ushort)codepoints[i]);
                    ms.Write(word);
                }

                BinaryPrimitives.WriteUInt16LittleEndian(word, 0xFFFF);
                ms.Write(word);
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Returns the same array when the length already fits; otherwise it returns a zero-filled copy
    /// that is padded or cut to height bytes.
    /// </summary>
    private static byte[] PadOrTrim(byte[] bits, int height)
    {
        if (bits.Length == height)
        {
            return bits;
        }

        var padded = new byte[height];
        Array.Copy(bits, padded, Math.Min(bits.Length, height));
        return padded;
    }

    internal static BitmapFont ParsePsf2(ReadOnlySpan<byte> b)
    {
        if (!LooksLikePsf2(b))
        {
            throw new InvalidDataException("Die Bytes tragen nicht die PSF2-Kennung.");
        }

        // Offset 4 is not read; these casts from uint can turn large values negative, which the
        // range check below rejects.
        var headerSize = (int)ReadU32(b, 8);
        var flags = ReadU32(b, 12);
        var numGlyphs = (int)ReadU32(b, 16);
        var bytesPerGlyph = (int)ReadU32(b, 20);
        var height = (int)ReadU32(b, 24);
        var width = (int)ReadU32(b, 28);

        // These bounds reject negative sizes and keep the per-glyph raster small enough for int
        // arithmetic.
        if (headerSize < 32 || numGlyphs < 0 || numGlyphs > 1_000_000 || bytesPerGlyph <= 0 || width <= 0 || height <= 0 ||
            height > 4096 || width > 4096)
        {
            throw new InvalidDataException("PSF2-Kopf nennt unbrauchbare Masse.");
        }

        var glyphBytesPerRow = (width + 7) / 8;
        // Rows are padded to whole bytes: width 10 gives 2 bytes per row, so height 16 needs
        // bytesPerGlyph of at least 32; any bytes beyond that are skipped when reading.
        if ((long)glyphBytesPerRow * height > bytesPerGlyph)
        {
            throw new InvalidDataException("PSF2: bytesperglyph passt nicht zu Breite/Hoehe.");
        }

        var glyphsOffset = headerSize;
        var glyphTableBytes = (long)numGlyphs * bytesPerGlyph;
        // Using long arithmetic keeps a huge glyph count times glyph size from overflowing before
        // the comparison.
        if (glyphsOffset + glyphTableBytes > b.Length)
        {
            throw new InvalidDataException("PSF2-Datei ist fuer Zeichenzahl/-groesse zu kurz.");
        }

        var codepoints = new int[numGlyphs];
        for (var i = 0; i < numGlyphs; i++)
        {
            codepoints[i] = -1;
        }

        if ((flags & Psf2HasUnicodeTable) != 0)
        {
            // The table starts right after the glyph block, and that block starts at headerSize,
            // so headers longer than 32 bytes are stepped over.
            var tableStart = glyphsOffset + (int)glyphTableBytes;
            if (tableStart < b.Length)
            {
                ReadPsf2UnicodeTable(b[tableStart..], numGlyphs, codepoints);
            }
        }

        var glyphs = new List<BitmapGlyph>(numGlyphs);
        var off = glyphsOffset;
        for (var i = 0; i < numGlyphs; i++)
        {
            // Only the row data is kept, and the copy pointer advances by the full bytesPerGlyph.
            var bits = new byte[glyphBytesPerRow * height];
            for (var y = 0; y < height; y++)
            {
                b.Slice(off + (y * glyphBytesPerRow), glyphBytesPerRow).CopyTo(bits.AsSpan(y * glyphBytesPerRow));
            }

            glyphs.Add(new BitmapGlyph(Codepoint: codepoints[i], Name: null, Width: width, Height: height, OffsetX: 0,
                OffsetY: 0, Advance: width, Bits: bits));
            off += bytesPerGlyph;
        }

        return new BitmapFont("PSF2", height, height, 0, glyphs);
    }

    /// <remarks>
    /// Je Zeichen ist die Liste der zu ihm gehörenden UTF-8-Codepunkte mit <c>0xFF</c> abgeschlossen; die
    /// Sequenzmarken (<c>0xFE</c>) werden übersprungen. Übernommen wird nur der erste gültige Codepunkt.
    /// </remarks>
    private static void ReadPsf2UnicodeTable(ReadOnlySpan<byte> tab, int numGlyphs, int[] codepoints)
    {
        var p = 0;
        // As with PSF1, glyphs that the table does not reach keep -1.
        for (var glyph = 0; glyph < numGlyphs && p < tab.Length; glyph++)
        {
            var first = true;
            while (p < tab.Length)
            {
                var b = tab[p];
                if (b == 0xFF)
                {
                    p++;
                    break;
                }

                if (b == 0xFE)
                {
                    p++;
                    continue;
                }

                // DecodeUtf8 always consumes at least one byte, so the loop advances; an
                // unreadable lead byte yields -1, which is not taken as a codepoint.
                var (cp, used) = DecodeUtf8(tab[p..]);
                p += used;
                if (first && cp >= 0)
                {
                    codepoints[glyph] = cp;
                    first = false;
                }
            }
        }
    }

    /// <summary>
    /// Chooses the sequence length from the lead byte's high bits; for example, C3 A9 gives (0x03
    /// &lt;&lt; 6) | 0x29 = 0xE9. A sequence cut off by the span end returns (-1, 1).
    /// </summary>
    private static (int CodePoint, int BytesConsumed) DecodeUtf8(ReadOnlySpan<byte> s)
    {
        if (s.Length == 0)
        {
            return (-1, 1);
        }

        var b0 = s[0];
        if (b0 < 0x80)
        {
            return (b0, 1);
        }

        if ((b0 & 0xE0) == 0xC0 && s.Length >= 2)
        {
            return ((((b0 & 0x1F) << 6) | (s[1] & 0x3F)), 2);
        }

        if ((b0 & 0xF0) == 0xE0 && s.Length >= 3)
        {
            return ((((b0 & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F)), 3);
        }

        if ((b0 & 0xF8) == 0xF0 && s.Length >= 4)
        {
            return ((((b0 & 0x07) << 18) | ((s[1] & 0x3F) << 12) | ((s[2] & 0x3F) << 6) | (s[3] & 0x3F)), 4);
        }

        return (-1, 1);
    }

    /// <summary>
    /// Reads a little-endian 32-bit field at a byte offset into the header.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);

    /// <summary>
    /// Eine PSF2-Schrift — alle Zeichen müssen dasselbe Raster aus Breite und Höhe teilen. Zeichen ohne Codepunkt
    /// erhalten in der Unicodetabelle nur den Abschluss <c>0xFF</c>.
    /// </summary>
    internal static byte[] WritePsf2(BitmapFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (font.Glyphs.Count == 0)
        {
            throw new ArgumentException("Die Schrift traegt keine Zeichen.", nameof(font));
        }

        // The first glyph's width and height form the raster that every other glyph must match.
        var width = font.Glyphs[0].Width;
        var height = font.Glyphs[0].Height;
        foreach (var g in font.Glyphs)
        {
            if (g.Width != width || g.Height != height)
            {
                throw new NotSupportedException("PSF2 verlangt fuer alle Zeichen dasselbe Bildpunktraster (Breite und Hoehe).");
            }
        }

        var glyphBytesPerRow = (width + 7) / 8;
        var bytesPerGlyph = glyphBytesPerRow * height;
        var numGlyphs = font.Glyphs.Count;
        // The Unicode table and its flag bit are written only if at least one glyph has a
        // codepoint of 0 or more.
        var hasUnicodeTable = font.Glyphs.Any(g => g.Codepoint >= 0);

        using var ms = new MemoryStream();
        ms.Write(Psf2Magic);
        // These fields are version 0, header size 32, flags, count, bytes per glyph, height and
        // width; with the 4-byte magic they make exactly 32 bytes, so the glyphs start at the
        // header size written.
        WriteU32(ms, 0);
        WriteU32(ms, 32);
        WriteU32(ms, hasUnicodeTable ? Psf2HasUnicodeTable : 0);
        WriteU32(ms, (uint)numGlyphs);
        WriteU32(ms, (uint)bytesPerGlyph);
        WriteU32(ms, (uint)height);
        WriteU32(ms, (uint)width);

        foreach (var g in font.Glyphs)
        {
            var bits = g.Bits.ToArray();
            var bitsPadded = new byte[bytesPerGlyph];
            // Each glyph is copied into a zero-filled buffer of bytesPerGlyph bytes, so shorter
            // bit arrays are padded and longer ones are cut.
            Array.Copy(bits, bitsPadded, Math.Min(bits.Length, bytesPerGlyph));
            ms.Write(bitsPadded);
        }

        if (hasUnicodeTable)
        {
            foreach (var g in font.Glyphs)
            {
                if (g.Codepoint >= 0)
                {
                    WriteUtf8(ms, g.Codepoint);
                }

                // Every glyph gets exactly one 0xFF, so table entries line up with glyph order
                // when ReadPsf2UnicodeTable reads them back.
                ms.WriteByte(0xFF);
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Writes the value as four little-endian bytes from a stack buffer.
    /// </summary>
    private static void WriteU32(Stream s, uint value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, value);
        s.Write(b);
    }

    private static void WriteUtf8(Stream s, int codepoint)
    {
        // ConvertFromUtf32 gives a surrogate pair for codepoints above 0xFFFF, and UTF-8 encoding
        // then yields the 1-to-4-byte sequence that DecodeUtf8 reads back.
        var chars = char.ConvertFromUtf32(codepoint);
        var utf8 = Encoding.UTF8.GetBytes(chars);
        s.Write(utf8);
    }
}
