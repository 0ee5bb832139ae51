/*
 * Turns a source font and the per-glyph outlines of one instance into a static OpenType font with
 * CFF outlines, returned as a byte array. BuildFont reads an advance width for each glyph and
 * hands these and the outlines to BuildCff, which encodes every outline as a Type 2 charstring and
 * assembles a CFF table. BuildCff works out its offsets before writing anything, which relies on
 * the fixed-width DICT operands. BuildFont then copies a fixed list of tables from the source and
 * adds the CFF table. BuildSfnt sorts these tables, lays them out on 4-byte boundaries and writes
 * their checksums, patching one table's checksum field last. The only shared state is the
 * read-only tag list.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

/// <summary>Font writer that produces a static font with CFF outlines from a fixed instance.</summary>
internal static class Cff2OpenTypeWriter
{
    // Tables copied unchanged from the source font.
    private static readonly string[] s_metadataTables =
    [
        Resources.Messages.BY(), Resources.Messages.By(), Resources.Messages.BZ(),
        Resources.Messages.Bz(), Resources.Messages.bA(), Resources.Messages.ba(),
        Resources.Messages.bB(), Resources.Messages.bb()
    ];

    public static byte[] BuildFont(TrueTypeFont source, Cff2InstanceResult glyphs)
    {
        // The glyph count comes from the instance, and glyph i takes its advance from source glyph
        // i.
        var glyphCount = glyphs.Glyphs.Count;
        var advances = new int[glyphCount];
        for (var i = 0; i < glyphCount; i++)
        {
            advances[i] = source.AdvanceWidth(i);
        }

        var cff = BuildCff(glyphs, advances, source.PostScriptName
                ?? Resources.Messages.Bw());

        var tables = new List<(string Tag, byte[] Data)>();
        var span = source.Bytes.Span;
        foreach (var tag in s_metadataTables)
        {
            // A source table whose recorded range falls outside the source bytes is left out
            // rather than copied.
            if (source.TryGetTable(tag, out var offset, out var length) && offset >= 0
                    && offset + length <= span.Length)
            {
                tables.Add((tag, span.Slice(offset, length).ToArray()));
            }
        }

        // The generated CFF bytes go in as one more table under the tag from BX(); BuildSfnt sorts
        // all tables, so their order here does not matter.
        tables.Add((Resources.Messages.BX(), cff));
        return BuildSfnt(tables);
    }

    // CFF table of the instance: header, Name, Top DICT, String and Global Subr
    // INDEXes, charset, CharStrings and an empty Private DICT.
    private static byte[] BuildCff(Cff2InstanceResult glyphs, int[] advances, string fontName)
    {
        var glyphCount = glyphs.Glyphs.Count;

        var charstrings = new List<byte[]>(glyphCount);
        for (var gid = 0; gid < glyphCount; gid++)
        {
            charstrings.Add(WriteCharString(glyphs.Glyphs[gid], advances[gid]));
        }

        var glyphNames = new List<byte[]>();
        // Glyph 0 gets no name entry, so the String INDEX holds glyphCount - 1 names, built from
        // Bx() plus the glyph ID.
        for (var gid = 1; gid < glyphCount; gid++)
        {
            glyphNames.Add(Encoding.ASCII.GetBytes($"{Resources.Messages.Bx()}{gid}"));
        }

        var nameIndex = WriteIndex([Encoding.ASCII.GetBytes(Sanitize(fontName))]);
        var stringIndex = WriteIndex(glyphNames);
        var globalSubrIndex = WriteIndex([]);
        var charset = Charset(glyphCount);
        var charStringsIndex = WriteIndex(charstrings);
        byte[] privateDict = [];
        // Each Top DICT operand is five bytes, so every Top DICT is 23 bytes: four operands and
        // three operator bytes.
        var placeholder = TopDict(0, 0, 0, 0);

        // Operands have a fixed width, so the placeholder Top DICT has the final size.
        var charsetOffset = 4 + nameIndex.Length + WriteIndex([placeholder]).Length
            + stringIndex.Length + globalSubrIndex.Length;
        var charStringsOffset = charsetOffset + charset.Length;
        // The Private DICT is empty and goes last, so the Top DICT gives it size 0 at the end of
        // the CharStrings INDEX.
        var privateDictOffset = charStringsOffset + charStringsIndex.Length;
        var topDictIndex = WriteIndex([TopDict(charsetOffset, charStringsOffset,
                privateDict.Length, privateDictOffset)]);

        using var stream = new MemoryStream();
        // CFF header: major version 1, minor 0, header size 4 and absolute offset size 1, which is
        // why charsetOffset starts at 4.
        stream.WriteByte(1);
        stream.WriteByte(0);
        stream.WriteByte(4);
        stream.WriteByte(1);
        stream.Write(nameIndex);
        stream.Write(topDictIndex);
        stream.Write(stringIndex);
        stream.Write(globalSubrIndex);
        stream.Write(charset);
        stream.Write(charStringsIndex);
        stream.Write(privateDict);
        return stream.ToArray();
    }

    // CFF names must be ASCII and avoid Adobe reserved characters.
    private static string Sanitize(string name)
    {
        // Keeps only printable ASCII from '!' to '~' without the listed delimiters. If nothing is
        // left, it falls back to the name from Bw().
        var clean = new string(name.Where(character =>
                character is >= '!' and <= '~' and not ('[' or ']' or '(' or ')'
                        or '{' or '}' or '<' or '>' or '/' or '%')).ToArray());
        return clean.Length > 0 ? clean : Resources.Messages.Bw();
    }

    // Charset format 0: a generated string ID for every glyph after .notdef.
    private static byte[] Charset(int glyphCount)
    {
        using var stream = new MemoryStream();
        stream.WriteByte(0);
        for (var i = 1; i < glyphCount; i++)
        {
            // 391 is the first SID after the CFF standard strings, so glyph i maps to String INDEX
            // entry i - 1. For example, glyph 1 gets 391 and glyph 2 gets 392, matching the names
            // from BuildCff.
            var sid = 391 + (i - 1);
            stream.WriteByte((byte)(sid >> 8));
            stream.WriteByte((byte)(sid & 0xFF));
        }

        return stream.ToArray();
    }

    // Top DICT: charset, CharStrings and Private (size, offset) operators.
    private static byte[] TopDict(int charsetOffset, int charStringsOffset, int privateSize,
            int privateOffset)
    {
        using var stream = new MemoryStream();
        Operand(stream, charsetOffset);
        // Operators 15, 17 and 18 follow their operands: charset offset, CharStrings offset, then
        // Private size and offset.
        stream.WriteByte(15);
        Operand(stream, charStringsOffset);
        stream.WriteByte(17);
        Operand(stream, privateSize);
        Operand(stream, privateOffset);
        stream.WriteByte(18);
        return stream.ToArray();
    }

    // DICT integer in the fixed five-byte form.
    private static void Operand(MemoryStream stream, int value)
    {
        stream.WriteByte(29);
        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    // Type 2 charstring: relative moves, lines and curves; the first moveto carries the width.
    private static byte[] WriteCharString(Cff2GlyphOutline outline, int advance)
    {
        using var stream = new MemoryStream();
        // The cursor holds the last rounded point, so each delta is taken between rounded values
        // and rounding error does not add up along the path.
        var cursorX = 0;
        var cursorY = 0;

        var isFirst = true;
        foreach (var path in outline.Commands)
        {
            switch (path.Kind)
            {
                case Cff2PathKind.Move:
                    var (X, Y) = Round(path.Points[0]);
                    // The advance comes before the first moveto's operands as the Type 2 width.
                    // With an empty Private DICT the nominal width is 0, so the advance is written
                    // unchanged.
                    if (isFirst)
                    {
                        Number(stream, advance);
                        isFirst = false;
                    }

                    Number(stream, X - cursorX);
                    Number(stream, Y - cursorY);
                    // 21 is rmoveto, 5 rlineto, 8 rrcurveto and 14 endchar.
                    stream.WriteByte(21);
                    cursorX = X;
                    cursorY = Y;
                    break;
                case Cff2PathKind.Line:
                    var (X1, Y1) = Round(path.Points[0]);
                    Number(stream, X1 - cursorX);
                    Number(stream, Y1 - cursorY);
                    stream.WriteByte(5);
                    cursorX = X1;
                    cursorY = Y1;
                    break;
                case Cff2PathKind.Curve:
                    // The curve's three points are two control points and the end point. Each
                    // delta is taken from the point before it.
                    var (X2, Y2) = Round(path.Points[0]);
                    var (X3, Y3) = Round(path.Points[1]);
                    var (X4, Y4) = Round(path.Points[2]);
                    Number(stream, X2 - cursorX);
                    Number(stream, Y2 - cursorY);
                    Number(stream, X3 - X2);
                    Number(stream, Y3 - Y2);
                    Number(stream, X4 - X3);
                    Number(stream, Y4 - Y3);
                    stream.WriteByte(8);
                    cursorX = X4;
                    cursorY = Y4;
                    break;
                // Nothing is emitted for a close; a Type 2 subpath ends at the next moveto or at
                // endchar.
                case Cff2PathKind.Close:
                    break;
            }
        }

        // An outline with no moveto, such as an empty one, still needs its width before endchar.
        if (isFirst)
        {
            Number(stream, advance);
        }

        stream.WriteByte(14);
        return stream.ToArray();
    }

    private static (int X, int Y) Round((double X, double Y) p)
        => ((int)Math.Floor(p.X + 0.5), (int)Math.Floor(p.Y + 0.5));

    // Type 2 charstring number encoding.
    private static void Number(MemoryStream stream, int value)
    {
        switch (value)
        {
            // One byte covers -107..107, so 0 is written as 139.
            case >= -107 and <= 107:
                stream.WriteByte((byte)(value + 139));
                return;
            case >= 108 and <= 1131:
                // Example: 500 becomes 392, written as 248 and 136. Likewise -500 becomes 392,
                // written as 252 and 136.
                value -= 108;
                stream.WriteByte((byte)((value >> 8) + 247));
                stream.WriteByte((byte)(value & 0xFF));
                return;
            case >= -1131 and <= -108:
                value = -value - 108;
                stream.WriteByte((byte)((value >> 8) + 251));
                stream.WriteByte((byte)(value & 0xFF));
                return;
            case >= short.MinValue and <= short.MaxValue:
                stream.WriteByte(28);
                stream.WriteByte((byte)(value >> 8));
                stream.WriteByte((byte)(value & 0xFF));
                return;
        }

        stream.WriteByte(255);
        var negative = value * 65536;
        stream.WriteByte((byte)(negative >> 24));
        stream.WriteByte((byte)(negative >> 16));
        stream.WriteByte((byte)(negative >> 8));
        stream.WriteByte((byte)negative);
    }

    private static byte[] WriteIndex(IReadOnlyList<byte[]> items)
    {
        using var stream = new MemoryStream();
        var count = items.Count;
        stream.WriteByte((byte)(count >> 8));
        stream.WriteByte((byte)(count & 0xFF));
        // An empty INDEX is just its two-byte count, with no offSize or offsets.
        if (count == 0)
        {
            return stream.ToArray();
        }

        var dataSize = items.Sum(bytes => bytes.Length);
        int offSize;
        // Offsets start at 1, so the largest offset is dataSize + 1. Example: items of 3 and 5
        // bytes give offsets 1, 4 and 9, so offSize is 1.
        switch (dataSize + 1)
        {
            case <= 0xFF: offSize = 1; break;
            case <= 0xFFFF: offSize = 2; break;
            case <= 0xFFFFFF: offSize = 3; break;
            default: offSize = 4; break;
        }

        stream.WriteByte((byte)offSize);
        var cursor = 1;
        Offset(stream, cursor, offSize);
        foreach (var item in items)
        {
            cursor += item.Length;
            Offset(stream, cursor, offSize);
        }

        foreach (var item in items)
        {
            stream.Write(item);
        }

        return stream.ToArray();
    }

    private static void Offset(MemoryStream stream, int value, int width)
    {
        for (var shift = width - 1; shift >= 0; shift--)
        {
            stream.WriteByte((byte)(value >> (shift * 8)));
        }
    }

    // OpenType container with CFF outlines: header, table directory, padded table data.
    private static byte[] BuildSfnt(List<(string Tag, byte[] Data)> tables)
    {
        // The table directory must be sorted by tag.
        tables.Sort((a, b) => string.CompareOrdinal(a.Tag, b.Tag));
        var count = tables.Count;

        // searchRange ends as the largest power of two not above count, times 16. Example: count 5
        // gives 64, entrySelector 2 and rangeShift 16.
        var searchRange = 1;
        var entrySelector = 0;
        while (searchRange * 2 <= count)
        {
            searchRange *= 2;
            entrySelector++;
        }

        searchRange *= 16;
        var rangeShift = count * 16 - searchRange;

        var dataOffset = 12 + (count * 16);
        var offsets = new int[count];
        for (var i = 0; i < count; i++)
        {
            offsets[i] = dataOffset;
            // Each table starts on a 4-byte boundary; the padding bytes stay zero in the new
            // array.
            dataOffset += Align(tables[i].Data.Length);
        }

        var sfnt = new byte[dataOffset];
        sfnt[0] = (byte)'O';
        sfnt[1] = (byte)'T';
        sfnt[2] = (byte)'T';
        sfnt[3] = (byte)'O';
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(4), (ushort)count);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(10), (ushort)rangeShift);

        var directoryOffset = 12;
        for (var i = 0; i < count; i++)
        {
            // Tags are padded with spaces or cut so they fill exactly four bytes.
            var tag = tables[i].Tag.PadRight(4)[..4];
            sfnt[directoryOffset] = (byte)tag[0];
            sfnt[directoryOffset + 1] = (byte)tag[1];
            sfnt[directoryOffset + 2] = (byte)tag[2];
            sfnt[directoryOffset + 3] = (byte)tag[3];
            tables[i].Data.CopyTo(sfnt, offsets[i]);
            if (tables[i].Tag == Resources.Messages.BY())
            {
                // For the table tagged BY(), bytes 8 to 11 are zeroed before its own checksum is
                // taken, so the directory checksum ignores that field.
                BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(offsets[i] + 8), 0u);
            }
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(directoryOffset + 4),
                    Checksum(sfnt, offsets[i], tables[i].Data.Length));
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(directoryOffset + 8), (uint)offsets[i]);
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(directoryOffset + 12),
                    (uint)tables[i].Data.Length);
            directoryOffset += 16;
        }

        var head = tables.FindIndex(table => table.Tag == Resources.Messages.BY());
        if (head >= 0)
        {
            var position = offsets[head];
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(position + 8), 0u);
            // The whole-file checksum is taken with that field still zero. Storing the constant
            // minus this sum makes the finished file sum to the constant.
            var sum = Checksum(sfnt, 0, sfnt.Length);
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(position + 8), unchecked(0xB1B0AFBAu - sum));
        }

        return sfnt;
    }

    /// <summary>
    /// Addition binds tighter than &amp;, so this rounds up to a multiple of 4: 5 gives 8 and 8
    /// stays 8.
    /// </summary>
    private static int Align(int length) => length + 3 & ~3;

    private static uint Checksum(byte[] data, int start, int length)
    {
        uint sum = 0;
        var full = start + Align(length);
        for (var offset = start; offset < full; offset += 4)
        {
            uint word = 0;
            for (var b = 0; b < 4; b++)
            {
                // Sums big-endian 32-bit words over the padded length. Bytes past length count as
                // zero, even if the array holds padding or other data there.
                word = (word << 8)
                        | (uint)(offset + b < start + length ? data[offset + b] : 0);
            }

            sum += word;
        }

        return sum;
    }
}
