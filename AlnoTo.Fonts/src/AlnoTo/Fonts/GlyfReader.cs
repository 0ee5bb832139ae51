using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Reads and writes the outline tables of a TrueType font: loca, glyf
/// and hmtx. Nothing here knows about the platform's glyph model —
/// it handles raw font bytes and understands nothing but their geometry.
/// </summary>
internal sealed class GlyfReader
{
    private readonly TrueTypeFont _font;
    private readonly int _glyf;
    private readonly int _loca;
    private readonly int _hmtx;
    private readonly int _numHMetrics;
    private readonly bool _longLoca;

    /// <summary>Number of glyphs in the font (<c>maxp.numGlyphs</c>).</summary>
    public int GlyphCount { get; }

    public GlyfReader(TrueTypeFont font)
    {
        _font = font;
        var span = font.Bytes.Span;
        font.TryGetTable("glyf", out _glyf, out _);
        font.TryGetTable("loca", out _loca, out _);
        font.TryGetTable("hmtx", out _hmtx, out _);
        font.TryGetTable("head", out var head, out _);
        font.TryGetTable("hhea", out var hhea, out _);
        font.TryGetTable("maxp", out var maxp, out _);
        // head.indexToLocFormat lives at byte 50, where 1 means 32-bit loca offsets.
        _longLoca = head >= 0 && U16(span, head + 50) == 1;
        // hhea.numberOfHMetrics lives at byte 34. Without hhea, every advance reads as 0.
        _numHMetrics = hhea < 0 ? 0 : U16(span, hhea + 34);
        GlyphCount = maxp < 0 ? 0 : U16(span, maxp + 4);
    }

    /// <summary>Advance width of a glyph straight from hmtx.</summary>
    public int AdvanceWidth(int gid)
    {
        var span = _font.Bytes.Span;
        if (_hmtx < 0 || _numHMetrics == 0) return 0;
        // Glyphs past numberOfHMetrics share the last long metric's advance.
        var metric = gid < _numHMetrics ? gid : _numHMetrics - 1;
        return U16(span, _hmtx + metric * 4);
    }

    /// <summary>Left side bearing of a glyph straight from hmtx.</summary>
    public int LeftSideBearing(int gid)
    {
        var span = _font.Bytes.Span;
        if (_hmtx < 0) return 0;
        return gid < _numHMetrics
            ? (short)U16(span, _hmtx + gid * 4 + 2)
            : (short)U16(span, _hmtx + _numHMetrics * 4 + (gid - _numHMetrics) * 2);
    }

    private (int Start, int Next) GlyphRange(int gid)
    {
        var span = _font.Bytes.Span;
        return _longLoca
            ? ((int)U32(span, _loca + gid * 4), (int)U32(span, _loca + (gid + 1) * 4))
            : (U16(span, _loca + gid * 2) * 2, U16(span, _loca + (gid + 1) * 2) * 2);
    }

    /// <summary>Extracts the outline of a glyph from glyf+loca.</summary>
    public MutableGlyph Read(int gid)
    {
        var (start, next) = GlyphRange(gid);
        // Equal consecutive offsets mark a glyph with no outline, for example a space.
        if (next <= start)
            return MutableGlyph.Empty(AdvanceWidth(gid));
        return MutableGlyph.Parse(
            _font.Bytes.Span, _glyf + start, AdvanceWidth(gid), LeftSideBearing(gid));
    }

    /// <summary>Builds a complete font with new outlines and advances:
    /// all other tables are carried over verbatim.</summary>
    /// <param name="newGlyphs">New glyf data as simple outlines, one per glyph id.</param>
    /// <param name="advances">Advance widths for hmtx.</param>
    /// <param name="lsbs">Left side bearings for hmtx.</param>
    public byte[] Rebuild(byte[][] newGlyphs, int[] advances, int[] lsbs)
    {
        var span = _font.Bytes.Span;
        using var glyfData = new MemoryStream();
        // There is one offset per glyph plus one more that marks the end of the last glyph.
        var offsets = new int[GlyphCount + 1];
        for (var gid = 0; gid < GlyphCount; gid++)
        {
            offsets[gid] = (int)glyfData.Length;
            // Offsets must be 2-byte aligned for the short loca format,
            // so glyph data of odd length gets a padding byte.
            glyfData.Write(newGlyphs[gid]);
            if ((glyfData.Length & 1) != 0) glyfData.WriteByte(0);
        }
        offsets[GlyphCount] = (int)glyfData.Length;
        var newGlyf = glyfData.ToArray();
        // Short loca can hold at most 0xFFFF × 2 = 0x1FFFE. Because every offset is even, anything
        // above 0x1FFFF needs the long format.
        var longLoca = offsets[GlyphCount] > 0x1FFFF;
        var newLoca = BuildLoca(offsets, longLoca);
        var newHmtx = BuildHmtx(advances, lsbs);
        // Variation tables describe deltas against the outlines of the original
        // file; the rebuilt outlines are static, so those tables are dropped.
        var variationTables = new HashSet<string>(StringComparer.Ordinal)
            { "fvar", "gvar", "avar", "HVAR", "MVAR", "STAT", "cvar" };
        // numTables sits at byte 4, and the 16-byte table records start at byte 12.
        var tableCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(4));
        var tables = new List<(string Tag, byte[] Data)>();
        for (var i = 0; i < tableCount; i++)
        {
            var record = 12 + i * 16;
            var tag = Encoding.ASCII.GetString(span.Slice(record, 4));
            if (variationTables.Contains(tag)) continue;
            var offset = (int)U32(span, record + 8);
            var length = (int)U32(span, record + 12);
            var data = tag switch
            {
                "glyf" => newGlyf,
                "loca" => newLoca,
                "hmtx" => newHmtx,
                _ => span.Slice(offset, length).ToArray(),
            };
            if (tag == "head")
            {
                data = (byte[])data.Clone();
                // indexToLocFormat has to match the loca format just chosen, or the glyph offsets
                // are misread.
                BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(50), (short)(longLoca ? 1 : 0));
            }
            else if (tag == "hhea")
            {
                // The rebuilt hmtx carries one long metric per glyph, so
                // numberOfHMetrics equals the glyph count.
                data = (byte[])data.Clone();
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(34), (ushort)GlyphCount);
            }
            tables.Add((tag, data));
        }
        // The table directory is written in ordinal tag order.
        tables.Sort((a, b) => string.CompareOrdinal(a.Tag, b.Tag));
        return Assemble(span, tables);
    }

    private byte[] BuildHmtx(int[] advances, int[] lsbs)
    {
        using var hmtx = new MemoryStream();
        for (var gid = 0; gid < GlyphCount; gid++)
        {
            // Advances outside the uint16 range are clamped rather than wrapped.
            WriteU16(hmtx, (ushort)Math.Clamp(advances[gid], 0, 65535));
            WriteI16(hmtx, (short)lsbs[gid]);
        }
        return hmtx.ToArray();
    }

    private static byte[] BuildLoca(int[] offsets, bool longLoca)
    {
        if (longLoca)
        {
            var result = new byte[offsets.Length * 4];
            for (var i = 0; i < offsets.Length; i++)
                BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(i * 4), (uint)offsets[i]);
            return result;
        }
        var shortResult = new byte[offsets.Length * 2];
        for (var i = 0; i < offsets.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(shortResult.AsSpan(i * 2), (ushort)(offsets[i] / 2));
        return shortResult;
    }

    private static byte[] Assemble(ReadOnlySpan<byte> original,
        List<(string Tag, byte[] Data)> tables)
    {
        var scalerType = BinaryPrimitives.ReadUInt32BigEndian(original);
        var count = tables.Count;
        var directorySize = 12 + count * 16;
        long total = directorySize;
        // Each table starts on a 4-byte boundary, so every length is rounded up to a multiple of
        // 4.
        foreach (var table in tables) total += (table.Data.Length + 3) & ~3;
        var result = new byte[total];
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(0), scalerType);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(4), (ushort)count);
        var p = 0;
        while ((1 << (p + 1)) <= count) p++;
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(6), (ushort)((1 << p) * 16));
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(8), (ushort)p);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(10), (ushort)(count * 16 - (1 << p) * 16));
        var cursor = directorySize;
        for (var i = 0; i < count; i++)
        {
            var (tag, data) = tables[i];
            data.CopyTo(result.AsSpan(cursor));
            var record = 12 + i * 16;
            for (var k = 0; k < 4; k++)
                result[record + k] = k < tag.Length ? (byte)tag[k] : (byte)' ';
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(record + 4), TableChecksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(record + 8), (uint)cursor);
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(record + 12), (uint)data.Length);
            cursor += (data.Length + 3) & ~3;
        }
        return result;
    }

    private static uint TableChecksum(byte[] data)
    {
        uint sum = 0;
        for (var i = 0; i < data.Length; i += 4)
        {
            uint word = 0;
            for (var k = 0; k < 4; k++)
            {
                // A trailing partial word is padded with zero bytes.
                word = word << 8 | (i + k < data.Length ? data[i + k] : 0u);
            }
            // The sum is taken modulo 2^32. In an unchecked context the addition simply wraps.
            sum += word;
        }
        return sum;
    }

    private static void WriteI16(MemoryStream s, short v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    private static void WriteU16(MemoryStream s, ushort v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s.Slice(at));
    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s.Slice(at));
}
