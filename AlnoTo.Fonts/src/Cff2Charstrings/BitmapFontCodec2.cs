using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;
using Resources;

namespace Cff2Charstrings;

/// <summary>
/// FNT bitmap fonts (.fnt, or the font resources of an NE executable).
/// Decoded into the common <see cref="BitmapFont"/> model and encoded back from it.
/// </summary>
internal static class BitmapFontCodec2
{
    /// <summary>
    /// Also the offset of the glyph table in a version-2 file; Decode and SerializeFont both place
    /// the first table entry here.
    /// </summary>
    private const int HeaderSize    = 0x76; // 118: version-2 fixed header
    private const int HeaderSizeV3  = 0x94; // 148: version-3 header with its extra fields
    /// <summary>
    /// Caps the resource type groups walked in MzFntRegions, so a table with no zero terminator
    /// cannot loop through the whole file.
    /// </summary>
    private const int MaxGlyphs     = 4096; // bounds resource-table iteration

    /// <summary>Does the buffer look like an FNT font file?</summary>
    internal static bool HasValidFntHeader(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize) return false;
        // A TrueType sfnt header is not an FNT font.
        if (BinaryPrimitives.ReadUInt32BigEndian(data) == 0x0001_0000) return false;
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(data);
        // Version 1.0 passes this check so such files are recognised, but Decode then rejects them
        // as unsupported.
        if (version is not (0x0100 or 0x0200 or 0x0300)) return false;
        uint fileSize = BinaryPrimitives.ReadUInt32LittleEndian(data[2..]);
        // The declared size must cover at least the fixed header and be no more than 64 MiB.
        return fileSize >= HeaderSize && fileSize <= 0x0400_0000;
    }

    /// <summary>Does the buffer start an MZ image (a .exe, possibly carrying fonts)?</summary>
    internal static bool HasDosHeader(ReadOnlySpan<byte> data)
        => data.Length >= 0x40 && data[0] == 'M' && data[1] == 'Z';

    /// <summary>Decodes a standalone FNT file — or the first font of an MZ image.</summary>
    internal static BitmapFont ReadFont(ReadOnlySpan<byte> data)
        => HasDosHeader(data) ? DecodeMzFirstFont(data) : Decode(data);

    /// <summary>
    /// Decodes every font in a file: the single font of a standalone .fnt; for an MZ
    /// image, each of its FNT resources. Fonts that fail to decode are skipped; throws
    /// only if none survive.
    /// </summary>
    internal static IReadOnlyList<BitmapFont> ReadAllFonts(ReadOnlySpan<byte> data)
    {
        if (!HasDosHeader(data))
            return new SingleItemCollection<BitmapFont>(Decode(data));

        var fonts = new List<BitmapFont>();
        // Keeps only the first failure, which is rethrown if no font decodes. Exceptions of any
        // other type propagate at once.
        Exception? first = null;
        foreach (var (start, size) in MzFntRegions(data))
        {
            try { fonts.Add(Decode(data.Slice(start, size))); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            { first ??= ex; }
        }
        // An MZ image with no font resources reaches here with nothing caught, so it gets the
        // generic error.
        return fonts.Count == 0 ? throw first ?? new InvalidDataException(Messages.Sl()) : fonts;
    }

    /// <summary>For an MZ image, decodes its first decodable FNT resource; throws if there is none.</summary>
    private static BitmapFont DecodeMzFirstFont(ReadOnlySpan<byte> data)
    {
        var regions = MzFntRegions(data);
        // An image with no font resources gets its own error, separate from one whose fonts all
        // fail to decode.
        if (regions.Count == 0)
            throw new InvalidDataException(Messages.SM());

        Exception? first = null;
        foreach (var (start, size) in regions)
        {
            try { return Decode(data.Slice(start, size)); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            { first ??= ex; }
        }
        throw first ?? new InvalidDataException(Messages.Sl());
    }

    /// <summary>Walks an NE resource table and returns the file regions of its font resources.</summary>
    private static List<(int Start, int Size)> MzFntRegions(ReadOnlySpan<byte> data)
    {
        var regions = new List<(int Start, int Size)>();
        // Offset 60 (0x3C) of the MZ header holds the offset of the new-style header. A value of
        // 2^31 or more turns negative when cast and is rejected below.
        int neOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[60..]);
        if (neOffset < 0 || neOffset + 64 > data.Length)
            throw new InvalidDataException(Messages.Sm());
        if (data[neOffset] == 'P' && data[neOffset + 1] == 'E')
            throw new NotSupportedException(Messages.SN());
        if (data[neOffset] != 'N' || data[neOffset + 1] != 'E')
            throw new InvalidDataException(Messages.Sn());

        // The resource table offset is relative to the NE header, not to the start of the file.
        ushort resourceTable = BinaryPrimitives.ReadUInt16LittleEndian(data[(neOffset + 36)..]);
        if (resourceTable == 0)
            return regions;

        int tableStart = neOffset + resourceTable;
        if (tableStart + 2 > data.Length)
            throw new InvalidDataException(Messages.SO());

        ushort alignShift = BinaryPrimitives.ReadUInt16LittleEndian(data[tableStart..]);
        // Resource offsets and lengths are stored in units of 1 << alignShift bytes.
        if (alignShift > 16)
            throw new InvalidDataException($"{Messages.So()}{alignShift}{Messages.ay()}");

        int pos = tableStart + 2;
        int groups = 0;
        // Each type group starts with an 8-byte header: type id, resource count and four reserved
        // bytes. A type id of 0 ends the table.
        while (pos + 8 <= data.Length && groups++ < MaxGlyphs)
        {
            ushort typeId = BinaryPrimitives.ReadUInt16LittleEndian(data[pos..]);
            if (typeId == 0)
                break;

            ushort count = BinaryPrimitives.ReadUInt16LittleEndian(data[(pos + 2)..]);
            pos += 8;
            for (int i = 0; i < count; i++)
            {
                // A truncated entry stops the walk but keeps the regions already found instead of
                // failing.
                if (pos + 12 > data.Length)
                    return regions;

                if (typeId == 0x8008) // RT_FONT
                {
                    // With a shift of 16, a 16-bit value can overflow int and turn negative. The
                    // start > 0 and size > 0 checks drop such entries.
                    int start = BinaryPrimitives.ReadUInt16LittleEndian(data[pos..]) << alignShift;
                    int size = BinaryPrimitives.ReadUInt16LittleEndian(data[(pos + 2)..]) << alignShift;
                    if (start > 0 && start < data.Length && size > 0)
                        regions.Add((start, Math.Min(size, data.Length - start)));
                }
                pos += 12;
            }
        }
        return regions;
    }

    /// <summary>Decodes a single FNT font (version 2.0 or 3.0, raster only).</summary>
    private static BitmapFont Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException(Messages.SP());

        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(data);
        // The dfType check comes before the version check, so a vector font is reported as vector
        // whatever its version.
        if ((BinaryPrimitives.ReadUInt16LittleEndian(data[66..]) & 1) != 0) // dfType: vector font
            throw new NotSupportedException(Messages.Sp());
        if (version is not (0x0200 or 0x0300))
            throw new NotSupportedException(Messages.SQ() + version.ToString(Messages.jX()) + Messages.Sq());

        ushort ascent = BinaryPrimitives.ReadUInt16LittleEndian(data[74..]);
        ushort pixHeight = BinaryPrimitives.ReadUInt16LittleEndian(data[88..]);
        byte firstChar = data[95];
        byte lastChar = data[96];
        if (lastChar < firstChar)
            throw new InvalidDataException($"{Messages.SR()}{firstChar}{Messages.Mi()}{lastChar}{Messages.ay()}");
        if (pixHeight is 0 or > 4096)
            throw new InvalidDataException($"{Messages.Sr()}{pixHeight}{Messages.ay()}");

        string name = ReadFaceName(data);
        bool isV3 = version >= 0x0300;
        int tableStart = isV3 ? HeaderSizeV3 : HeaderSize;
        int entrySize = isV3 ? 6 : 4;
        int glyphCount = lastChar - firstChar + 1;
        // The +1 covers the sentinel entry after the last glyph. For example, characters 32..126
        // in version 2 need 118 + 96 * 4 = 502 bytes.
        if (tableStart + (glyphCount + 1) * entrySize > data.Length)
            throw new InvalidDataException(Messages.SS());

        // Clamped so that an ascent larger than the cell height does not produce a negative
        // descent.
        int descent = Math.Max(0, pixHeight - ascent);
        var glyphs = new List<BitmapGlyph>(glyphCount);
        for (int i = 0; i < glyphCount; i++)
        {
            int entry = tableStart + i * entrySize;
            ushort width = BinaryPrimitives.ReadUInt16LittleEndian(data[entry..]);
            // Version-3 entries are 6 bytes with a 32-bit image offset; version-2 entries are 4
            // bytes with a 16-bit offset.
            int offset = isV3
                ? (int)BinaryPrimitives.ReadUInt32LittleEndian(data[(entry + 2)..])
                : BinaryPrimitives.ReadUInt16LittleEndian(data[(entry + 2)..]);
            // A zero-width entry is an absent glyph and gets height 0 and no bits.
            int height = width > 0 ? pixHeight : 0;
            glyphs.Add(new BitmapGlyph(firstChar + i, null, width, height, 0, -descent, width,
                ReadGlyphBits(data, offset, width, pixHeight)));
        }

        return new BitmapFont(name, pixHeight, ascent, descent, glyphs);
    }

    /// <summary>Reads a column-major glyph bitmap and returns it row-major.</summary>
    private static ReadOnlyMemory<byte> ReadGlyphBits(ReadOnlySpan<byte> data, int offset, int width, int height)
    {
        if (width <= 0 || width > 4096)
            return ReadOnlyMemory<byte>.Empty;

        int rowBytes = (width + 7) / 8;
        int size = rowBytes * height;
        // The long sum avoids int overflow. An out-of-range image leaves the glyph with its width
        // but no bits.
        if (offset <= 0 || size <= 0 || (long)offset + size > data.Length)
            return ReadOnlyMemory<byte>.Empty;

        var bits = new byte[size];
        // Each 8-pixel-wide strip is stored as `height` consecutive bytes. For width 10 and height
        // 16, strip 1, row 3 is at offset + 1 * 16 + 3.
        for (int byteIndex = 0; byteIndex < rowBytes; byteIndex++)
        {
            for (int row = 0; row < height; row++)
                bits[row * rowBytes + byteIndex] = data[offset + byteIndex * height + row];
        }
        return bits;
    }

    /// <summary>
    /// Encodes a mono font as a version-0x0200 FNT file, or 0x0300 when its images pass the 16-bit
    /// offsets. Glyph heights must be uniform.
    /// </summary>
    internal static byte[] SerializeFont(BitmapFont font)
    {
        ArgumentNullException.ThrowIfNull(font, Messages.O());
        if (font.Glyphs.Count == 0)
            throw new ArgumentException(Messages.Bd(), Messages.O());

        // FNT has a single pixel height per font, hence the uniform-height rule. Zero-width glyphs
        // are written as absent, so their height (0 from Decode) does not count.
        int glyphHeight = (font.Glyphs.FirstOrDefault(g => g.Width > 0) ?? font.Glyphs[0]).Height;
        foreach (var glyph in font.Glyphs)
        {
            if (glyph.Width > 0 && glyph.Height != glyphHeight)
                throw new NotSupportedException(Messages.Ss());
            // First and last character are stored as single bytes, so codepoints must fit 0..255.
            if (glyph.Codepoint is < 0 or > 0xFF)
                throw new NotSupportedException(Messages.ST() + glyph.Codepoint + Messages.St());
        }

        // The ascent is clamped into the cell so it fits the 16-bit field and a re-read descent
        // stays non-negative.
        int ascent = Math.Clamp(font.Ascent, 0, glyphHeight);
        var byCodepoint = new Dictionary<int, BitmapGlyph>();
        foreach (var glyph in font.Glyphs)
            byCodepoint[glyph.Codepoint] = glyph;

        int firstCh = byCodepoint.Keys.Min();
        int lastCh = byCodepoint.Keys.Max();
        int glyphCount = lastCh - firstCh + 1;

        // Version 2 stores 16-bit image offsets; images that reach past 64 KiB need version 3,
        // whose 6-byte entries hold 32-bit offsets after its longer header.
        bool isV3 = HeaderSize + (glyphCount + 1) * 4 + byCodepoint.Values.Where(g => g.Width > 0).Sum(g => (g.Width + 7) / 8 * glyphHeight) > 0xFFFF;
        int headerSize = isV3 ? HeaderSizeV3 : HeaderSize, entrySize = isV3 ? 6 : 4;
        // The +1 reserves the terminating entry. For codepoints 65..67 this gives 118 + 4 * 4 =
        // 134.
        int tableStart = headerSize + (glyphCount + 1) * entrySize;

        // Lay out all glyph column data first (contiguously starting at tableStart),
        // so each table entry can carry an absolute image offset.
        var glyphData = new byte[glyphCount][];
        var glyphOffsets = new int[glyphCount];
        int cursor = tableStart;
        for (int i = 0; i < glyphCount; i++)
        {
            int code = firstCh + i;
            // Codepoints in the gaps of the range get width-0 entries and no image data.
            if (byCodepoint.TryGetValue(code, out var glyph) && glyph.Width > 0)
            {
                glyphData[i] = GlyphToColumns(glyph, glyphHeight);
                glyphOffsets[i] = cursor;
                cursor += glyphData[i].Length;
            }
            else
            {
                glyphData[i] = Array.Empty<byte>();
                glyphOffsets[i] = 0; // width 0 in the table marks the glyph absent
            }
        }

        // The face name follows the glyph images, and dfFace points here.
        int dataStart = cursor;
        byte[] faceBytes = Encoding.Latin1.GetBytes(string.IsNullOrEmpty(font.Name)
            ? Messages.SU()
            : font.Name);
        int fileSize = dataStart + faceBytes.Length + 1;

        // The array starts zeroed, so header fields not written below are 0.
        var file = new byte[fileSize];
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(0), (ushort)(isV3 ? 0x0300 : 0x0200));
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(2), (uint)fileSize);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(66), 0); // dfType: raster
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(74), (ushort)ascent);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(88), (ushort)glyphHeight);
        file[95] = (byte)firstCh;
        file[96] = (byte)lastCh;
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(105), (uint)dataStart); // dfFace

        for (int i = 0; i < glyphCount; i++)
        {
            int code = firstCh + i;
            int width = byCodepoint.TryGetValue(code, out var glyph) ? glyph.Width : 0;
            int entry = headerSize + i * entrySize;
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(entry), (ushort)width);
            if (isV3) BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(entry + 2), (uint)glyphOffsets[i]);
            else BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(entry + 2), (ushort)glyphOffsets[i]);
        }
        // Terminating dummy record: width 0 marks the end of the table.
        int dummy = headerSize + glyphCount * entrySize;
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(dummy), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(dummy + 2), 0);

        for (int i = 0; i < glyphCount; i++)
            glyphData[i].CopyTo(file, glyphOffsets[i]);

        faceBytes.CopyTo(file, dataStart);
        file[dataStart + faceBytes.Length] = 0;

        return file;
    }

    /// <summary>Column-major, byte-per-8-pixels glyph layout.</summary>
    private static byte[] GlyphToColumns(BitmapGlyph glyph, int glyphHeight)
    {
        int rowBytes = (glyph.Width + 7) / 8;
        var bits = glyph.Bits.ToArray();
        var columns = new byte[rowBytes * glyphHeight];
        for (int byteIndex = 0; byteIndex < rowBytes; byteIndex++)
        {
            for (int row = 0; row < glyphHeight; row++)
            {
                int src = row * rowBytes + byteIndex;
                // Bits shorter than width times height are padded with zero bytes.
                columns[byteIndex * glyphHeight + row] = src < bits.Length ? bits[src] : (byte)0;
            }
        }
        return columns;
    }

    /// <summary>Reads the zero-terminated typeface name that dfFace points to.</summary>
    private static string ReadFaceName(ReadOnlySpan<byte> data)
    {
        // The 4-byte dfFace pointer at offset 105 must be readable.
        if (data.Length < 109)
            return string.Empty;

        int start = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[105..]);
        if (start <= 0 || start >= data.Length)
            return string.Empty;

        int end = start;
        // A name with no terminator runs to the end of the buffer.
        while (end < data.Length && data[end] != 0)
            end++;

        return Encoding.Latin1.GetString(data.Slice(start, end - start));
    }
}
