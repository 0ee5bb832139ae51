/*
 * Serializes glyph outlines into OpenType binary pieces: TrueType glyf entries (simple and
 * composite), a long-format loca offset array, a maxp header, Type 2 charstrings and a minimal CFF
 * font that wraps them. Every method is static and keeps no state, and each one returns a new byte
 * array built with small shared big-endian writers and a round-half-up helper. A caller passes one
 * list of glyf entries to both BuildLocaTable and ConcatenateBytes, so the offsets index the
 * concatenated data. ReadGlyphContourInfo reads point and contour counts back from a built simple
 * entry, and those counts can feed BuildMaxpTable. Most 16-bit fields are clamped to their range
 * rather than rejected.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

internal static class FontWriter
{
    /// <summary>Packages a glyph as the body of a <c>glyf</c> entry: a quadratic contour header,
    /// the points with on/off-curve flags, and x/y deltas. Cubics are flattened to quadratics
    /// first. Degenerate contours (fewer than 2 points) are
    /// dropped; empty glyphs produce an empty array.</summary>
    public static byte[] BuildSimpleGlyph(GlyphPath glyph, double tolerance = 0.5)
    {
        // The loop below writes Control1 only for Quadratic segments and treats every other kind
        // as a plain on-curve end point, so it depends on this conversion.
        GlyphPath quadratic = glyph.ToQuadratic(tolerance);
        List<int> xs = new();
        List<int> ys = new();
        List<bool> onCurve = new();
        List<int> endPoints = new();
        foreach (GlyphContour contour in quadratic.Contours)
        {
            if (contour.Segments.Count is 0) continue;
            // This marks where the contour's first point sits in the shared lists, so a contour
            // that turns out degenerate can be rolled back.
            int start = xs.Count;
            AddPoint(contour.Start, true);
            foreach (GlyphSegment segment in contour.Segments)
            {
                if (segment.Kind is GlyphSegmentKind.Quadratic) AddPoint(segment.Control1, false);
                AddPoint(segment.End, true);
            }

            // A closing on-curve point duplicating the start would be a zero-length segment at
            // render time.
            if (xs.Count - start >= 2 && onCurve[^1] && xs[^1] == xs[start] && ys[^1] == ys[start])
            {
                xs.RemoveAt(xs.Count - 1);
                ys.RemoveAt(ys.Count - 1);
                onCurve.RemoveAt(onCurve.Count - 1);
            }

            // A contour made of one line back to its start gives 2 points, loses the duplicate and
            // falls to 1 point, so it is removed completely.
            if (xs.Count - start < 2)
            {
                xs.RemoveRange(start, xs.Count - start);
                ys.RemoveRange(start, ys.Count - start);
                onCurve.RemoveRange(start, onCurve.Count - start);
            }
            else
            {
                // End-point indices accumulate across contours; contours of 4 and 3 points record
                // 3 and 6.
                endPoints.Add(xs.Count - 1);
            }
        }

        // When no contour survives, the entry is zero-length, which the loca offsets express as
        // two equal offsets.
        if (endPoints.Count is 0) return Array.Empty<byte>();

        using MemoryStream stream = new();
        // The bounding box is taken from rounded points, including off-curve controls, so it can
        // exceed the drawn curve.
        WriteInt16(stream, endPoints.Count);
        WriteInt16(stream, xs.Min());
        WriteInt16(stream, ys.Min());
        WriteInt16(stream, xs.Max());
        WriteInt16(stream, ys.Max());
        foreach (int end in endPoints) WriteInt16(stream, end);
        WriteInt16(stream, 0); // instruction length: none.

        // Only the on-curve bit is set, with neither the short-vector nor the same-value bits, so
        // every coordinate below must be a full signed 16-bit delta.
        foreach (bool flag in onCurve) stream.WriteByte(flag ? (byte)0x01 : (byte)0x00);
        // Each coordinate is stored relative to the previous one, starting from 0; xs 10, 50, 30
        // become 10, 40, -20.
        int previous = 0;
        foreach (int x in xs)
        {
            WriteInt16(stream, x - previous);
            previous = x;
        }

        previous = 0;
        foreach (int y in ys)
        {
            WriteInt16(stream, y - previous);
            previous = y;
        }

        byte[] data = stream.ToArray();
        // (n + 3) & ~3 rounds up to a multiple of four, so 37 bytes become 40 with zero fill.
        byte[] padded = new byte[(data.Length + 3) & ~3]; // glyf entries are 4-byte aligned.
        data.CopyTo(padded, 0);
        return padded;

        // The local function closes over the three parallel lists, which keeps x, y and flag
        // indices in step.
        void AddPoint(GlyphPoint point, bool iOnCurve)
        {
            xs.Add(Round(point.X));
            ys.Add(Round(point.Y));
            onCurve.Add(iOnCurve);
        }
    }

    /// <summary>
    /// This overload sets USE_MY_METRICS on no component.
    /// </summary>
    public static byte[] BuildCompositeGlyph(IReadOnlyList<GlyphComponent> components, (int xMin, int yMin, int xMax, int yMax) bounds)
        => BuildCompositeGlyph(components, bounds, null);

    /// <summary>Packages collected composite references as a <c>glyf</c> composite entry.
    /// ARGS_ARE_XY_VALUES is always set; scales are F2Dot14 fractions of 1/16384, offsets are font units.
    /// MORE_COMPONENTS is set on all but the last component, per the OpenType contract. When
    /// <paramref name="closingComponentIndex"/> is given, that component carries USE_MY_METRICS.</summary>
    public static byte[] BuildCompositeGlyph(IReadOnlyList<GlyphComponent> components, (int xMin, int yMin, int xMax, int yMax) bounds, int? closingComponentIndex)
    {
        ArgumentNullException.ThrowIfNull(components);
        // The index is checked before the empty check, so an empty list with an index reports the
        // index as out of range.
        if (closingComponentIndex is { } index && (index < 0 || index >= components.Count))
            throw new ArgumentOutOfRangeException(nameof(closingComponentIndex));
        if (components.Count is 0) throw new ArgumentException("A composite glyph needs at least one component.", nameof(components));

        // Capacity is an upper bound: a 10-byte header plus at most 16 bytes per component (flags,
        // glyph, two word args, four scale terms).
        List<byte> data = new(10 + components.Count * 16);
        // A numberOfContours of -1 marks the entry as composite.
        AddShort(data, -1);
        AddShort(data, bounds.xMin);
        AddShort(data, bounds.yMin);
        AddShort(data, bounds.xMax);
        AddShort(data, bounds.yMax);
        for (int i = 0; i < components.Count; i++)
        {
            GlyphComponent c = components[i];
            // Byte arguments only hold -128..127; a single Dx of 200 forces words for both Dx and
            // Dy.
            bool wide = c.Dx is < -128 or > 127 || c.Dy is < -128 or > 127;
            bool anisotropic = c.Scale01 is not 0 || c.Scale10 is not 0;
            // Only one scale flag is set: 0x0080 (two-by-two) when either cross term is nonzero,
            // else 0x0040 (x and y scale) when they differ, else 0x0008 (single scale) when the
            // scale is not 1.
            ushort flags = (ushort)(0x0002 | (wide ? 0x0001 : 0) // ARGS_ARE_WORDS
                | (anisotropic ? 0x0080
                    : c.ScaleX != c.ScaleY ? 0x0040
                    : c.ScaleX != 1 ? 0x0008 : 0)
                | (i + 1 < components.Count ? 0x0020 : 0) // MORE_COMPONENTS
                | (i == closingComponentIndex ? 0x0200 : 0)); // USE_MY_METRICS
            // AddInt writes only the low 16 bits, big-endian.
            AddInt(data, flags);
            AddInt(data, c.GlyphId);
            if (wide)
            {
                AddShort(data, c.Dx);
                AddShort(data, c.Dy);
            }
            else
            {
                // The unchecked cast keeps the two's-complement byte, so -5 is stored as 0xFB.
                data.Add(unchecked((byte)(sbyte)c.Dx));
                data.Add(unchecked((byte)(sbyte)c.Dy));
            }

            // These branches repeat the flag conditions above, because a reader takes the number
            // of scale values from the flags.
            if (anisotropic)
            {
                AddF2Dot14(data, c.ScaleX);
                AddF2Dot14(data, c.Scale01);
                AddF2Dot14(data, c.Scale10);
                AddF2Dot14(data, c.ScaleY);
            }
            else if (c.ScaleX != c.ScaleY)
            {
                AddF2Dot14(data, c.ScaleX);
                AddF2Dot14(data, c.ScaleY);
            }
            else if (c.ScaleX is not 1)
            {
                AddF2Dot14(data, c.ScaleX);
            }
        }

        while (data.Count % 4 is not 0) data.Add(0);
        return data.ToArray();
    }

    /// <summary>Builds a uint32 offset array in the long <c>loca</c> format.
    /// Entry i spans <c>[array[i], array[i + 1])</c>
    /// within the data that follows.</summary>
    public static byte[] BuildLocaTable(IReadOnlyList<byte[]> entries)
    {
        // There is one more offset than entries, and the last one holds the total length; entry
        // lengths 12, 0, 8 give 0, 12, 12, 20.
        byte[] table = new byte[(entries.Count + 1) * 4];
        int offset = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            // In the long format, offsets are stored as real byte counts and are not halved.
            BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(i * 4), (uint)offset);
            offset += entries[i].Length;
        }

        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(entries.Count * 4), (uint)offset);
        return table;
    }

    /// <summary>
    /// Entries are joined in list order, which is the order BuildLocaTable assumes for its offsets.
    /// </summary>
    public static byte[] ConcatenateBytes(IReadOnlyList<byte[]> entries)
    {
        using MemoryStream stream = new();
        foreach (byte[] entry in entries) stream.Write(entry);
        return stream.ToArray();
    }

    /// <summary>Flattens a path into a CFF charstring.</summary>
    public static byte[] BuildCharString(GlyphPath glyph, int nominalWidthX)
    {
        // The loop treats every non-Line segment as cubic and reads both Control1 and Control2, so
        // it depends on this conversion.
        GlyphPath cubic = glyph.ToCubic();
        using MemoryStream stream = new();
        // In a Type 2 charstring, an extra first operand before the first stack-clearing operator
        // is read as a width; for a glyph with no contours, endchar consumes it.
        DictInt(stream, nominalWidthX);
        // The origin tracks the current point across contours, because rmoveto is relative to
        // where the previous contour ended.
        int originX = 0;
        int originY = 0;
        foreach (GlyphContour contour in cubic.Contours)
        {
            if (contour.Segments.Count is 0) continue;
            // Absolute points are rounded before any differencing, so the integer deltas add up
            // exactly to the rounded positions and never drift.
            int startX = Round(contour.Start.X);
            int startY = Round(contour.Start.Y);
            DictInt(stream, startX - originX);
            DictInt(stream, startY - originY);
            stream.WriteByte(21); // rmoveto
            originX = startX;
            originY = startY;
            for (int i = 0; i < contour.Segments.Count; i++)
            {
                GlyphSegment segment = contour.Segments[i];
                int endX = Round(segment.End.X);
                int endY = Round(segment.End.Y);
                if (segment.Kind is GlyphSegmentKind.Line)
                {
                    // A final line back to the start is not written because contours close on
                    // their own; the break leaves the origin at the last point that was drawn.
                    if (i == contour.Segments.Count - 1 && endX == startX && endY == startY) break;
                    DictInt(stream, endX - originX);
                    DictInt(stream, endY - originY);
                    stream.WriteByte(5); // rlineto
                }
                else
                {
                    int control1X = Round(segment.Control1.X);
                    int control1Y = Round(segment.Control1.Y);
                    int control2X = Round(segment.Control2.X);
                    int control2Y = Round(segment.Control2.Y);
                    DictInt(stream, control1X - originX);
                    DictInt(stream, control1Y - originY);
                    // rrcurveto arguments are chained: each control point and the end point are
                    // relative to the point before them.
                    DictInt(stream, control2X - control1X);
                    DictInt(stream, control2Y - control1Y);
                    DictInt(stream, endX - control2X);
                    DictInt(stream, endY - control2Y);
                    stream.WriteByte(8); // rrcurveto
                }
                originX = endX;
                originY = endY;
            }
        }

        stream.WriteByte(14); // endchar
        return stream.ToArray();
    }

    /// <summary>A bare CFF font around the given charstrings: header, Name INDEX, Top DICT INDEX,
    /// String INDEX, Global Subr INDEX, a format 0 charset, the CharStrings INDEX and an empty
    /// Private DICT.</summary>
    /// <param name="glyphNames">Optional unique names for glyphs 1..count-1; a falsy entry
    /// falls back to a placeholder.</param>
    public static byte[] BuildFontFile(IReadOnlyList<byte[]> charStrings, string postScriptName, IReadOnlyList<string>? glyphNames = null)
    {
        // Names cover glyphs 1..count-1 only, because the charset has no entry for glyph 0.
        int glyphCount = charStrings.Count;
        List<byte[]> names = new();
        for (int i = 1; i < glyphCount; i++)
        {
            // Missing, null or empty entries fall back to g1, g2 and so on, numbered by glyph
            // index.
            string name = glyphNames is not null && i - 1 < glyphNames.Count && !string.IsNullOrEmpty(glyphNames[i - 1])
                ? glyphNames[i - 1]
                : $"g{i}";
            names.Add(Encoding.ASCII.GetBytes(ClampName(name)));
        }

        byte[] psName = StringIndex(new[] { Encoding.ASCII.GetBytes(ClampName(postScriptName)) }); // Name INDEX
        byte[] stringIndex = StringIndex(names);
        // An empty INDEX is just a two-byte zero count.
        byte[] globalSubrs = StringIndex(Array.Empty<byte[]>());
        byte[] charset = GlyphNameIndex(glyphCount);
        byte[] charStringsIndex = StringIndex(charStrings);
        byte[] privateDict = Array.Empty<byte>();
        // DictInt32 always writes five bytes, so the placeholder Top DICT has the same 23-byte
        // length as the real one, and its INDEX size can be used to lay out offsets before those
        // offsets are known.
        byte[] placeholderTopDict = TopDict(0, 0, 0, 0);

        // The charset follows the 4-byte header, Name INDEX, Top DICT INDEX, String INDEX and
        // Global Subr INDEX, in that order.
        int charsetOffset = 4 + psName.Length + StringIndex(new[] { placeholderTopDict }).Length + stringIndex.Length + globalSubrs.Length;
        int charStringsOffset = charsetOffset + charset.Length;
        // The Private DICT is empty, so it is declared with size 0 at the end of the data.
        int privateOffset = charStringsOffset + charStringsIndex.Length;
        byte[] topDictIndex = StringIndex(new[] { TopDict(charsetOffset, charStringsOffset, privateDict.Length, privateOffset) });

        using MemoryStream stream = new();
        stream.WriteByte(1);
        stream.WriteByte(0);
        stream.WriteByte(4);
        stream.WriteByte(1); // CFF header: version 1.0, header size 4, offSize 1
        stream.Write(psName);
        stream.Write(topDictIndex);
        stream.Write(stringIndex);
        stream.Write(globalSubrs);
        stream.Write(charset);
        stream.Write(charStringsIndex);
        stream.Write(privateDict);
        return stream.ToArray();
    }

    public static byte[] BuildMaxpTable(int numGlyphs, int maxPoints, int maxContours)
    {
        // The table is 32 bytes (version 1.0), zero-filled; only numGlyphs, maxPoints, maxContours
        // and maxZones (offset 14, set to 2) are written, and the composite maxima stay 0.
        byte[] header = new byte[32];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0), 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)Math.Clamp(numGlyphs, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), (ushort)Math.Clamp(maxPoints, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(8), (ushort)Math.Clamp(maxContours, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(14), 2);
        return header;
    }

    public static (int pointCount, int contourCount) ReadGlyphContourInfo(ReadOnlySpan<byte> glyph)
    {
        // Inputs shorter than a glyf header, composite entries with negative counts, and
        // zero-contour entries all give (0, 0).
        if (glyph.Length < 10) return (0, 0);
        short numberOfContours = BinaryPrimitives.ReadInt16BigEndian(glyph);
        if (numberOfContours <= 0 || 10 + numberOfContours * 2 > glyph.Length) return (0, 0);
        // The last endPtsOfContours value plus one is the point count; end points 3 and 6 give 7
        // points.
        int pointCount = BinaryPrimitives.ReadUInt16BigEndian(glyph[(10 + (numberOfContours - 1) * 2)..]) + 1;
        return (pointCount, numberOfContours);
    }

    private static void AddInt(List<byte> data, int value)
    {
        data.Add((byte)(value >> 8));
        data.Add((byte)(value & 0xFF));
    }

    private static void AddShort(List<byte> data, int value)
    {
        // Values are clamped before the two's-complement cast, so 40000 is stored as 32767 and -1
        // as 0xFFFF.
        short s = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
        AddInt(data, unchecked((ushort)s));
    }

    private static void AddF2Dot14(List<byte> data, double value)
    {
        // F2Dot14 has 14 fraction bits: 0.5 becomes 8192 and 1.0 becomes 16384, while 2.0 or more
        // clamps to 32767.
        int f = (int)Math.Round(value * 16384d);
        AddShort(data, Math.Clamp(f, short.MinValue, short.MaxValue));
    }

    /// <summary>
    /// This rounds half toward positive infinity: 2.5 gives 3 and -2.5 gives -2, unlike the to-even
    /// default of Math.Round.
    /// </summary>
    private static int Round(double value) => (int)Math.Floor(value + 0.5);

    private static void WriteInt16(MemoryStream stream, int value)
    {
        // Out-of-range deltas are clamped to the int16 range, not wrapped.
        int truncated = Math.Clamp(value, short.MinValue, short.MaxValue);
        stream.WriteByte((byte)(truncated >> 8 & 0xFF));
        stream.WriteByte((byte)(truncated & 0xFF));
    }

    private static string ClampName(string value)
    {
        // Only printable ASCII from '!' to '~' is kept, minus the ten listed delimiters; "My Font"
        // becomes "MyFont", and null or fully filtered input becomes "font".
        string safe = new string((value ?? string.Empty).Where(c => c is >= '!' and <= '~' and not '[' and not ']' and not '(' and not ')' and not '{' and not '}' and not '<' and not '>' and not '/' and not '%').ToArray());
        return safe.Length is 0 ? "font" : safe;
    }

    /// <summary>
    /// The output is a format 0 charset: a format byte of 0, then one two-byte SID per glyph
    /// starting at glyph 1.
    /// </summary>
    private static byte[] GlyphNameIndex(int glyphCount)
    {
        using MemoryStream stream = new();
        stream.WriteByte(0);
        for (int i = 1; i < glyphCount; i++)
        {
            // CFF numbers custom strings from SID 391, so glyph i gets String INDEX entry i - 1,
            // the name built for it in BuildFontFile.
            int index = 391 + (i - 1);
            stream.WriteByte((byte)(index >> 8));
            stream.WriteByte((byte)(index & 0xFF));
        }

        return stream.ToArray();
    }

    /// <summary>
    /// CFF DICT operands come before their operator, and Private takes its size first, then its
    /// offset.
    /// </summary>
    private static byte[] TopDict(int charsetOffset, int charStringsOffset, int privateSize, int privateOffset)
    {
        using MemoryStream stream = new();
        DictInt32(stream, charsetOffset);
        stream.WriteByte(15); // charset
        DictInt32(stream, charStringsOffset);
        stream.WriteByte(17); // CharStrings
        DictInt32(stream, privateSize);
        DictInt32(stream, privateOffset);
        stream.WriteByte(18); // Private
        return stream.ToArray();
    }

    private static void DictInt32(MemoryStream stream, int value)
    {
        // Operator byte 29 introduces a four-byte big-endian integer, so the length never depends
        // on the value.
        stream.WriteByte(29);
        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void DictInt(MemoryStream stream, int value)
    {
        // This follows Type 2 charstring number encoding and is used here only for charstring
        // operands; 50 is written as the single byte 189.
        if (value is >= -107 and <= 107)
        {
            stream.WriteByte((byte)(value + 139));
        }
        else if (value is >= 108 and <= 1131)
        {
            // 500 becomes 392 and is written as the bytes 248 and 136.
            value -= 108;
            stream.WriteByte((byte)((value >> 8) + 247));
            stream.WriteByte((byte)(value & 0xFF));
        }
        else if (value is >= -1131 and <= -108)
        {
            // -500 maps to 392 and is written as the bytes 252 and 136.
            value = -value - 108;
            stream.WriteByte((byte)((value >> 8) + 251));
            stream.WriteByte((byte)(value & 0xFF));
        }
        else if (value is >= short.MinValue and <= short.MaxValue)
        {
            stream.WriteByte(28);
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)(value & 0xFF));
        }
        else
        {
            stream.WriteByte(255);
            // Byte 255 introduces a 16.16 fixed number; after the shift, only the low 16 bits of
            // the integer part survive.
            long bits = (long)value * 65536;
            stream.WriteByte((byte)(bits >> 24));
            stream.WriteByte((byte)(bits >> 16));
            stream.WriteByte((byte)(bits >> 8));
            stream.WriteByte((byte)bits);
        }
    }

    private static byte[] StringIndex(IReadOnlyList<byte[]> entries)
    {
        using MemoryStream stream = new();
        // An INDEX holds a count, then an offSize, then count + 1 offsets starting at 1, then the
        // data; an empty INDEX is only its count.
        int count = entries.Count;
        stream.WriteByte((byte)(count >> 8));
        stream.WriteByte((byte)(count & 0xFF));
        if (count is 0) return stream.ToArray();

        int dataLength = entries.Sum(e => e.Length);
        // The largest offset is dataLength + 1 because offsets are 1-based; entries of 3 and 4
        // bytes give offsets 1, 4, 8 with offSize 1.
        int offSize = dataLength + 1 <= 0xFF ? 1 : dataLength + 1 <= 0xFFFF ? 2 : dataLength + 1 <= 0xFFFFFF ? 3 : 4;
        stream.WriteByte((byte)offSize);
        int running = 1;
        WriteOffset(stream, running, offSize);
        foreach (byte[] entry in entries)
        {
            running += entry.Length;
            WriteOffset(stream, running, offSize);
        }

        foreach (byte[] entry in entries) stream.Write(entry);
        return stream.ToArray();
    }

    private static void WriteOffset(MemoryStream stream, int offset, int offSize)
    {
        // Each offset is written big-endian using exactly offSize bytes.
        for (int i = offSize - 1; i >= 0; i--) stream.WriteByte((byte)(offset >> (i * 8)));
    }
}
