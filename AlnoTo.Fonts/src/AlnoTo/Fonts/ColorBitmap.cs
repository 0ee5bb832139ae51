using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>A decoded color-emoji glyph image (a PNG) with its placement metrics.</summary>
public readonly record struct ColorBitmapGlyph(
    byte[] ImageBytes, int PixelWidth, int PixelHeight,
    int OffsetX, int OffsetY, double Ppem, int Advance = 0);

/// <summary>
/// Detection and extraction of color (emoji) glyphs stored as bitmaps in a
/// TrueType sfnt — Apple <c>sbix</c> / Google <c>CBLC</c>+<c>CBDT</c>. This layer
/// simply hands the embedded PNG bytes to a bitmap pipeline.
/// </summary>
public static class ColorBitmapFont
{
    private const int CblcHeaderSize = 8;
    /// <summary>
    /// Each CBLC strike record is 48 bytes, with its ppemX and ppemY bytes at offsets 44 and 45.
    /// </summary>
    private const int SbitLineMetricsStrikeSize = 48;
    private const int PpemXOffset = 44;
    private const int PpemYOffset = 45;
    private const int SbixHeaderSize = 8;

    /// <summary>True if the font carries any PNG color-bitmap table.</summary>
    public static bool IsColorBitmap(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        return HasCbdt(font) || HasSbix(font);
    }

    /// <summary>
    /// Both CBLC and CBDT must be present. A negative table offset counts as absent.
    /// </summary>
    internal static bool HasCbdt(TrueTypeFont font) =>
        font.TryGetTable("CBLC", out int cblc, out _) && cblc >= 0 &&
        font.TryGetTable("CBDT", out int cbdt, out _) && cbdt >= 0;

    internal static bool HasSbix(TrueTypeFont font) =>
        font.TryGetTable("sbix", out int sbix, out _) && sbix >= 0;

    /// <summary>Enumerate the available strike sizes (ppem) for a color-bitmap font,
    /// in table order with duplicates removed. For CBDT/CBLC this reads all strike
    /// headers; for sbix it reads all strike offset words. Returns an empty list
    /// for fonts without color-bitmap tables.</summary>
    public static IReadOnlyList<int> StrikePpems(TrueTypeFont font, out bool cbdt)
    {
        ReadOnlySpan<byte> d = font.Bytes.Span;
        var result = new List<int>();
        cbdt = HasCbdt(font);
        try
        {
            // The CBLC sizes take precedence, and sbix sizes are listed only when the CBLC/CBDT
            // pair is absent. The out flag tells the caller which layout the sizes describe.
            if (cbdt &&
                font.TryGetTable("CBLC", out int cblc, out _) &&
                cblc + CblcHeaderSize <= d.Length)
            {
                // CBLC: version(4) numSizes(4) strikes[…×48 bytes]
                // Per-strike: ppemX at offset 44, ppemY at offset 45.
                int numSizes = (int)U32(d, cblc + 4);
                // The loop stops at the first strike record that would run past the buffer, which
                // caps an oversized numSizes.
                for (int i = 0; i < numSizes && cblc + CblcHeaderSize + (i + 1) * SbitLineMetricsStrikeSize <= d.Length; i++)
                {
                    int strikeAbs = cblc + CblcHeaderSize + i * SbitLineMetricsStrikeSize;
                    // ppemX and ppemY are both stored; use their average as the nominal ppem.
                    int ppemX = d[strikeAbs + PpemXOffset];
                    int ppemY = d[strikeAbs + PpemYOffset];
                    // Integer average, so ppemX 109 and ppemY 108 report 108. Glyph lookup uses
                    // 108.5 for the same strike.
                    result.Add((ppemX + ppemY) / 2);
                }
            }
            else if (HasSbix(font) &&
                     font.TryGetTable("sbix", out int sbix, out _) &&
                     sbix + SbixHeaderSize <= d.Length)
            {
                // sbix: version(2) flags(2) numStrikes(4) strikeOffsets[(numStrikes) × u32]
                int numStrikes = (int)U32(d, sbix + 4);
                for (int i = 0; i < numStrikes && sbix + SbixHeaderSize + (i + 1) * 4 <= d.Length; i++)
                {
                    int strikeAbs = sbix + (int)U32(d, sbix + SbixHeaderSize + i * 4);
                    if (strikeAbs >= 0 && strikeAbs + 2 <= d.Length)
                        result.Add((int)U16(d, strikeAbs));   // ppem at strike offset+0
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException) { }
        return result.Distinct().ToList();
    }

    /// <summary>The PNG for a glyph, selecting the embedded strike closest to
    /// <paramref name="requestedPpem"/>. Null if the font has no PNG strikes or the
    /// glyph has none.</summary>
    public static ColorBitmapGlyph? TryGetGlyphBitmap(TrueTypeFont font, int glyphId, double requestedPpem)
    {
        ArgumentNullException.ThrowIfNull(font);
        try
        {
            // CBDT is tried first. If it yields nothing and the font also has sbix, sbix gets its
            // turn.
            if (HasCbdt(font))
            {
                ColorBitmapGlyph? g = TryGetCbdtGlyph(font, glyphId, requestedPpem);
                if (g is not null) return g;
            }
            if (HasSbix(font)) return TryGetSbixGlyph(font, glyphId, requestedPpem);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException) { }
        return null;
    }

    // ---- CBDT/CBLC (Google / Noto Color Emoji) ----
    private static ColorBitmapGlyph? TryGetCbdtGlyph(TrueTypeFont font, int glyphId, double requestedPpem)
    {
        if (!font.TryGetTable("CBLC", out int cblc, out _) || cblc < 0 ||
            !font.TryGetTable("CBDT", out int cbdt, out int cbdtLen) || cbdt < 0)
            return null;
        ReadOnlySpan<byte> d = font.Bytes.Span;
        if (cblc + CblcHeaderSize > d.Length) return null;      // version + numSizes
        int numSizes = (int)U32(d, cblc + 4);

        // Enumerate all available strikes, choose nearest ppem
        var strikeOffsets = new List<(double Ppem, int Offset)>();
        for (int i = 0; i < numSizes; i++)
        {
            int strikeAbs = cblc + CblcHeaderSize + i * SbitLineMetricsStrikeSize;
            if (strikeAbs + SbitLineMetricsStrikeSize > d.Length) break;
            // ppemX at +44, ppemY at +45
            byte ppemX = d[strikeAbs + PpemXOffset];
            byte ppemY = d[strikeAbs + PpemYOffset];
            double strikePpem = (ppemX + ppemY) / 2.0;
            strikeOffsets.Add((strikePpem, strikeAbs));
        }
        // List.Sort is unstable, so strikes equally far from the request (for example 32 and 48
        // when 40 is asked for) may be tried in either order.
        strikeOffsets.Sort((a, b) =>
            Math.Abs(a.Ppem - requestedPpem).CompareTo(Math.Abs(b.Ppem - requestedPpem)));

        // If the nearest strike has no image for the glyph, the next nearest is tried, so the
        // result can come from a strike far from the request.
        foreach (var (strikePpem, strikeAbs) in strikeOffsets)
        {
            ColorBitmapGlyph? g = TryGetCbdtGlyphFromStrike(d, cblc, cbdt, cbdtLen, strikeAbs, glyphId, strikePpem);
            if (g is not null) return g;
        }
        return null;
    }

    private static ColorBitmapGlyph? TryGetCbdtGlyphFromStrike(
        ReadOnlySpan<byte> d, int cblc, int cbdt, int cbdtLen, int strikeOffset, int glyphId, double ppem)
    {
        int indexSubTableArrayOffset = (int)U32(d, strikeOffset);   // offset from CBLC start
        // The u32 at +4 (the index subtable array size) is not needed here.
        int numIndexSubTables = (int)U32(d, strikeOffset + 8);
        // start/endGlyphIndex at +40, +42
        ushort startGlyph = U16(d, strikeOffset + 40);
        ushort endGlyph = U16(d, strikeOffset + 42);
        // This strike's glyph range does not cover the id, so the caller moves on to the next
        // strike.
        if (glyphId < startGlyph || glyphId > endGlyph) return null;

        int arrayAbs = cblc + indexSubTableArrayOffset;
        // Each array entry is 8 bytes: first glyph, last glyph, and the subtable offset relative
        // to the array start.
        for (int i = 0; i < numIndexSubTables; i++)
        {
            int entryAbs = arrayAbs + i * 8;
            if (entryAbs + 8 > d.Length) break;
            ushort firstGlyph = U16(d, entryAbs);
            ushort lastGlyph = U16(d, entryAbs + 2);
            if (glyphId < firstGlyph || glyphId > lastGlyph) continue;

            int subTableOffset = (int)U32(d, entryAbs + 4);
            int subTableAbs = arrayAbs + subTableOffset;
            if (subTableAbs + 8 > d.Length) continue;

            ushort indexFormat = U16(d, subTableAbs);
            ushort imageFormat = U16(d, subTableAbs + 2);
            int imageDataOffset = (int)U32(d, subTableAbs + 4);   // relative to CBDT start
            int dataStart = subTableAbs + 8;

            // Resolve per-glyph data range [dataOffset, dataOffset + dataLength) within CBDT.
            int dataOffset, dataLength;
            // Only index format 2 carries metrics in the subtable header, and image format 19
            // relies on them.
            BigMetrics? directBigMetrics = null;
            int directAdvance = 0;
            switch (indexFormat)
            {
                case 1: // variable-size glyph offsets (u32[])
                    int i1 = glyphId - firstGlyph;
                    // Entries i and i + 1 are both needed, so (i + 2) u32 words must fit after the
                    // header.
                    if (dataStart + (i1 + 2) * 4 > d.Length) return null;
                    int s1 = (int)U32(d, dataStart + i1 * 4);
                    int e1 = (int)U32(d, dataStart + (i1 + 1) * 4);
                    // Equal consecutive offsets mean the glyph has no image in this subtable.
                    if (e1 <= s1) return null;
                    dataOffset = imageDataOffset + s1;
                    dataLength = e1 - s1;
                    break;
                case 3: // variable-size glyph offsets (u16[])
                    int i3 = glyphId - firstGlyph;
                    if (dataStart + (i3 + 2) * 2 > d.Length) return null;
                    ushort s3 = U16(d, dataStart + i3 * 2);
                    ushort e3 = U16(d, dataStart + (i3 + 1) * 2);
                    if (e3 <= s3) return null;
                    dataOffset = imageDataOffset + s3;
                    dataLength = e3 - s3;
                    break;
                case 2: // constant-size glyph images: imageSize(u32), bigMetrics(8)
                    if (dataStart + 12 > d.Length) return null;
                    uint imageSize = U32(d, dataStart);
                    // bigMetrics at dataStart+4 (height, width, bearingX, bearingY as s8, + adv, + pad)
                    int bmStart = dataStart + 4;
                    directBigMetrics = new BigMetrics(
                        d[bmStart], d[bmStart + 1], (sbyte)d[bmStart + 2], (sbyte)d[bmStart + 3]);
                    directAdvance = d[bmStart + 4];
                    int i2 = glyphId - firstGlyph;
                    // Images in this format all share one size, so the glyph's record sits at
                    // imageSize * index. For example, size 500 and index 3 give offset 1500.
                    dataOffset = imageDataOffset + (int)imageSize * i2;
                    dataLength = (int)imageSize;
                    break;
                default:
                    return null;
            }

            int dataAbs = cbdt + dataOffset;
            // The per-glyph record must lie within this font's CBDT table. Bound
            // against the table-length-derived `cbdt + cbdtLen` (not just the whole
            // file) so a record can't reach past the table into the next one.
            if (dataAbs < cbdt || dataLength < 0 ||
                dataAbs + dataLength > cbdt + cbdtLen || dataAbs + dataLength > d.Length)
                return null;

            switch (imageFormat)
            {
                case 17: return ReadCbdtFormat17(d, dataAbs, ppem);   // small metrics + PNG
                case 18: return ReadCbdtFormat18(d, dataAbs, ppem);   // big metrics + PNG
                case 19: // PNG with BigGlyphMetrics — inherited from constant-size subtable header
                    if (directBigMetrics is BigMetrics bm)
                        return ReadCbdtFormat19(d, dataAbs, bm, directAdvance, ppem);
                    break;
            }
            // Only the first subtable covering the glyph is consulted. An unsupported image format
            // there ends the search in this strike.
            return null;
        }
        return null;
    }

    private static ColorBitmapGlyph? ReadCbdtFormat17(ReadOnlySpan<byte> d, int start, double ppem)
    {
        // SmallGlyphMetrics (5 BYTEs) + dataLen u32 + PNG bytes
        if (start + 9 > d.Length) return null;
        int height = d[start], width = d[start + 1];
        sbyte bearingX = (sbyte)d[start + 2], bearingY = (sbyte)d[start + 3];
        int advance = d[start + 4];  // advance at start+4
        int dataLen = (int)U32(d, start + 5);
        int dataStart = start + 9;
        return BuildGlyph(d, dataStart, dataLen, width, height, bearingX, bearingY, ppem, advance);
    }

    private static ColorBitmapGlyph? ReadCbdtFormat18(ReadOnlySpan<byte> d, int start, double ppem)
    {
        // BigGlyphMetrics (8 bytes) + dataLen u32 + PNG bytes
        if (start + 12 > d.Length) return null;
        int height = d[start], width = d[start + 1];
        sbyte bearingX = (sbyte)d[start + 2], bearingY = (sbyte)d[start + 3];
        // advance: u8 at start+4
        int dataLen = (int)U32(d, start + 8);   // BigGlyphMetrics = 8 bytes, dataLen at start+8
        int dataStart = start + 12;
        return BuildGlyph(d, dataStart, dataLen, width, height, bearingX, bearingY, ppem, d[start + 4]);
    }

    private static ColorBitmapGlyph? ReadCbdtFormat19(ReadOnlySpan<byte> d, int start, BigMetrics m, int advance, double ppem)
    {
        // dataLen u32 + PNG bytes
        if (start + 4 > d.Length) return null;
        int dataLen = (int)U32(d, start);
        int dataStart = start + 4;
        // advance: the horiAdvance of the subtable's big metrics
        return BuildGlyph(d, dataStart, dataLen, m.Width, m.Height, m.BearingX, m.BearingY, ppem, advance);
    }

    /// <summary>
    /// The PNG is copied out of the font buffer so the glyph does not depend on the span. The
    /// top-relative bearingY becomes a bottom offset, so bearingY 100 with height 128 gives OffsetY
    /// -28.
    /// </summary>
    private static ColorBitmapGlyph? BuildGlyph(
        ReadOnlySpan<byte> d, int dataStart, int dataLen,
        int width, int height, int bearingX, int bearingY, double ppem, int advance = 0)
    {
        // A length word of 2^31 or more casts to a negative dataLen and is rejected.
        if (dataLen < 0 || dataStart + dataLen > d.Length) return null;
        byte[] png = d.Slice(dataStart, dataLen).ToArray();
        // BearingY is from top of the em square; PDF OffsetY is bottom baseline
        // Convert: OffsetY_pdf = bearingY - height (so the bmp sits above the baseline)
        return new ColorBitmapGlyph(png, width, height, bearingX, bearingY - height, ppem, advance);
    }

    // ---- sbix (Apple Color Emoji, type 'png ') ----
    private static ColorBitmapGlyph? TryGetSbixGlyph(TrueTypeFont font, int glyphId, double requestedPpem)
    {
        if (!font.TryGetTable("sbix", out int sbix, out _) || sbix < 0) return null;
        ReadOnlySpan<byte> d = font.Bytes.Span;
        if (sbix + SbixHeaderSize > d.Length) return null;         // version + flags + numStrikes

        int numStrikes = (int)U32(d, sbix + 4);
        var strikeOffsets = new List<(double Ppem, int Offset)>();
        for (int i = 0; i < numStrikes; i++)
        {
            int strikeOffsetRel = sbix + SbixHeaderSize + i * 4;
            if (strikeOffsetRel + 4 > d.Length) break;
            int strikeOffset = (int)U32(d, strikeOffsetRel);
            int strikeAbs = sbix + strikeOffset;
            // A stored offset of 2^31 or more casts negative. Four bytes are needed for the ppem
            // and the following u16.
            if (strikeAbs < 0 || strikeAbs + 4 > d.Length) continue;
            double strikePpem = U16(d, strikeAbs);  // ppem at strike offset+0
            strikeOffsets.Add((strikePpem, strikeAbs));
        }
        strikeOffsets.Sort((a, b) =>
            Math.Abs(a.Ppem - requestedPpem).CompareTo(Math.Abs(b.Ppem - requestedPpem)));

        foreach (var (strikePpem, strikeAbs) in strikeOffsets)
        {
            // Each strike gets a fresh visited set, so a glyph seen while following dupes in one
            // strike can still be read in the next.
            ColorBitmapGlyph? g = TryReadSbixStrikeGlyph(d, strikeAbs, glyphId, font.GlyphCount, strikePpem, new HashSet<int>());
            if (g is not null) return g;
        }
        return null;
    }

    private static ColorBitmapGlyph? TryReadSbixStrikeGlyph(
        ReadOnlySpan<byte> d, int strikeAbs, int glyphId, int glyphCount, double ppem, HashSet<int> visited)
    {
        // The visited set ends "dupe" chains that loop back (A to B to A) with null instead of
        // recursing without end. The id is also bounded by GlyphCount, because a dupe target is
        // read straight from font data.
        if (glyphId < 0 || glyphId >= glyphCount || !visited.Add(glyphId)) return null;
        // strike offset+4 = glyphData offset array (numGlyphs + 1 u32 entries)
        int offsetArrayRel = strikeAbs + 4 + glyphId * 4;
        // The offset array has numGlyphs + 1 entries, and a glyph's record runs from its entry to
        // the next one. For example, o0 = 100 and o1 = 1300 give a 1200-byte record holding 1192
        // bytes of image.
        int dataOffsetRel = offsetArrayRel + 4;
        if (dataOffsetRel + 4 > d.Length) return null;
        int o0 = (int)U32(d, offsetArrayRel);
        int o1 = (int)U32(d, dataOffsetRel);
        // A record must be longer than its 8-byte header. Equal offsets or a header-only record
        // mean this strike has no image for the glyph.
        if (o1 <= o0 + 8) return null;
        int glyphDataAbs = strikeAbs + o0;
        int len = o1 - o0;
        // The glyph record (8-byte header followed by image data) must lie within the buffer.
        if (glyphDataAbs < 0 || glyphDataAbs + len > d.Length) return null;

        short originOffsetX = (short)U16(d, glyphDataAbs);
        short originOffsetY = (short)U16(d, glyphDataAbs + 2);
        // Image types are 4 ASCII bytes, so PNG is tagged "png " with a trailing space.
        string imageType = Encoding.ASCII.GetString(d.Slice(glyphDataAbs + 4, 4));
        int dataStart = glyphDataAbs + 8;
        int dataLen = len - 8;
        if (imageType == "dupe")
        {
            if (dataLen < 2) return null;
            ushort dupGlyph = U16(d, dataStart);
            // Only the target glyph's record is used, including its own origin offsets. The dupe
            // record's origin values are dropped.
            return TryReadSbixStrikeGlyph(d, strikeAbs, dupGlyph, glyphCount, ppem, visited);
        }

        if (imageType != "png ") return null;   // only PNG strikes
        byte[] png = d.Slice(dataStart, dataLen).ToArray();
        // sbix records store no pixel size, so width and height come from the PNG's IHDR chunk.
        if (!TryReadPngSize(png, out int width, out int height)) return null;
        return new ColorBitmapGlyph(png, width, height, originOffsetX, originOffsetY, ppem, 0);
    }

    private static bool TryReadPngSize(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = 0; height = 0;
        // 24 bytes cover the 8-byte signature, the 4-byte chunk length, the "IHDR" tag and the two
        // 4-byte dimensions.
        if (data.Length < 24) return false;
        ReadOnlySpan<byte> sig = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (!data.Slice(0, 8).SequenceEqual(sig)) return false;
        if (!data.Slice(12, 4).SequenceEqual("IHDR"u8)) return false;
        width = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16, 4));
        height = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20, 4));
        // A dimension of 2^31 or more turns negative when cast to int and is rejected here.
        return width > 0 && height > 0;
    }

    private static ushort U16(ReadOnlySpan<byte> s, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    private static uint U32(ReadOnlySpan<byte> s, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(s[at..]);

    /// <summary>Constant-size image data metrics (BigGlyphMetrics).</summary>
    private readonly record struct BigMetrics(byte Height, byte Width, sbyte BearingX, sbyte BearingY);
}
