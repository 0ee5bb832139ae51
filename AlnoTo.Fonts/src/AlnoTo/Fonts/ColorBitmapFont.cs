using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Layer 1 — Color Bitmap Font Detection and Extraction
/// Reads CBDT/CBLC (Google/Android) and sbix (Apple Advanced Typography) color bitmap
/// tables from any TrueType-format font. Emoji fonts — Noto Color Emoji, Apple Color
/// Emoji, Twemoji — embed their color glyphs as PNG (or JPEG/TIFF for sbix) inside the
/// font file; this reader pulls those sub-files out so PDFi can embed them as image
/// XObjects / navigable links instead of trying to vectorize a multi-layer COLR table.
/// Reference: https://learn.microsoft.com/en-us/typography/opentype/spec/cblc
/// Reference: https://developer.apple.com/fonts/TroubleShootingGuide/ColorEmojiFAQ.html
/// Reference: https://learn.microsoft.com/en-us/typography/opentype/spec/sbix
/// </summary>
public static class ColorBitmapFont
{
    /// <summary>
    /// Returns true when the font contains a CBDT/CBLC OR a sbix color bitmap table.
    /// A CBLC table without a companion CBDT table is treated as absent — sbix-only
    /// (Apple) fonts are a legitimate positive and do not require CBLC.
    /// </summary>
    public static bool IsColorBitmap(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Either table is enough on its own. CBDT is checked first.
        return HasCbdtBitmaps(font) || HasEbdtBitmaps(font);
    }

    internal static bool HasCbdtBitmaps(TrueTypeFont font) =>
        font.TryGetTable(FontFormatConstants.CblcTable,
            out int cblcOffset, out _) && cblcOffset >= 0 &&
        font.TryGetTable(FontFormatConstants.CbdtTable,
            out int cbdtOffset, out _) && cbdtOffset >= 0;

    internal static bool HasEbdtBitmaps(TrueTypeFont font) =>
        font.TryGetTable(FontFormatConstants.SbixTable,
            out int sbixOffset, out _) && sbixOffset >= 0;

    /// <summary>
    /// Parses the CBLC tables and returns the available strike ppem values.
    /// When neither CBDT/CBLC nor sbix is present, returns an empty list with
    /// <paramref name="cbdt"/> set to false.
    /// </summary>
    public static IReadOnlyList<int> StrikePpems(TrueTypeFont font, out bool cbdt)
    {
        ReadOnlySpan<byte> bytes = font.Bytes.Span;
        var ppems = new List<int>();

        cbdt = HasCbdtBitmaps(font);
        try
        {
            // When CBDT/CBLC is present, only its strikes are listed, even if the font also has
            // sbix.
            if (cbdt && font.TryGetTable(FontFormatConstants.CblcTable,
                    out int cblcOff, out _) &&
                cblcOff + 8 <= bytes.Length)
            {
                uint numSizes = ReadU32(bytes, cblcOff + 4);
                // Each BitmapSize record is 48 bytes, and ppemX/ppemY sit at bytes 44 and 45. The
                // loop stops at the first record that does not lie wholly inside the file. A count
                // above int.MaxValue turns negative on the cast, so nothing is read.
                for (int i = 0; i < (int)numSizes && cblcOff + 8 + (i + 1) * 48 <= bytes.Length; i++)
                {
                    int sizeRecord = cblcOff + 8 + i * 48;
                    byte ppemX = bytes[sizeRecord + 44];
                    byte ppemY = bytes[sizeRecord + 45];
                    // Integer division truncates, so ppemX 108 and ppemY 109 report 108.
                    ppems.Add((ppemX + ppemY) / 2);
                }
            }
            else if (HasEbdtBitmaps(font) && font.TryGetTable(FontFormatConstants.SbixTable,
                    out int sbixOff, out _) &&
                sbixOff + 8 <= bytes.Length)
            {
                uint numStrikes = ReadU32(bytes, sbixOff + 4);
                for (int i = 0; i < (int)numStrikes && sbixOff + 8 + (i + 1) * 4 <= bytes.Length; i++)
                {
                    // Strike offsets are relative to the start of the sbix table, and each strike
                    // begins with its ppem as a u16.
                    int strikeOff = sbixOff + (int)ReadU32(bytes, sbixOff + 8 + i * 4);
                    if (strikeOff >= 0 && strikeOff + 2 <= bytes.Length)
                        ppems.Add(ReadU16(bytes, strikeOff));
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException) { }

        // Strikes that share a ppem collapse to one entry.
        return ppems.Distinct().ToList();
    }

    /// <summary>
    /// Resolves a glyph's color bitmap from CBDT, or from sbix when the font carries
    /// no CBDT data. Returns null when neither color table holds a glyph for the
    /// requested ppem, or when no bitmap record points at real image bytes.
    /// </summary>
    public static ColorBitmapGlyph? TryGetGlyphBitmap(
        TrueTypeFont font, int glyphId, double requestedPpem)
    {
        ArgumentNullException.ThrowIfNull(font);

        try
        {
            // sbix is consulted only when CBDT yields no glyph, not only when CBDT is absent.
            if (HasCbdtBitmaps(font))
            {
                var cbdt = TryGetCbdtGlyph(font, glyphId, requestedPpem);
                if (cbdt.HasValue) return cbdt;
            }
            if (HasEbdtBitmaps(font))
                return TryGetSbixGlyph(font, glyphId, requestedPpem);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException
            or InvalidOperationException) { }

        return null;
    }

    private static ColorBitmapGlyph? TryGetCbdtGlyph(TrueTypeFont font, int glyphId, double requestedPpem)
    {
        if (!font.TryGetTable(FontFormatConstants.CblcTable, out int cblcOff, out _) || cblcOff < 0 ||
            !font.TryGetTable(FontFormatConstants.CbdtTable, out int cbdtOff, out int cbdtLen) || cbdtOff < 0)
            return null;

        ReadOnlySpan<byte> bytes = font.Bytes.Span;
        if (cblcOff + 8 > bytes.Length) return null;

        uint numSizes = ReadU32(bytes, cblcOff + 4);

        // Collect all candidate strikes and pick the ppem nearest to requestedPpem.
        var candidates = new List<(double ppem, int sizeRecordOffset)>();
        for (int sizeIdx = 0; sizeIdx < (int)numSizes; sizeIdx++)
        {
            int sizeRecord = cblcOff + 8 + sizeIdx * 48;
            if (sizeRecord + 48 > bytes.Length) break;
            byte ppemX = bytes[sizeRecord + 44];
            byte ppemY = bytes[sizeRecord + 45];
            // Averaging as a double keeps half values. For example, ppemX 108 and ppemY 109 rank
            // as 108.5 here, while StrikePpems reports 108.
            candidates.Add(((ppemX + ppemY) / 2.0, sizeRecord));
        }
        // List.Sort is not stable, so two strikes equally far from the request may be tried in
        // either order.
        candidates.Sort((a, b) =>
            Math.Abs(a.ppem - requestedPpem).CompareTo(Math.Abs(b.ppem - requestedPpem)));

        foreach (var (ppem, sizeRecord) in candidates)
        {
            var glyph = TryGetGlyphFromStrike(bytes, cblcOff, cbdtOff, cbdtLen, sizeRecord,
                glyphId, ppem);
            if (glyph.HasValue) return glyph;
        }

        return null;
    }

    private static ColorBitmapGlyph? TryGetGlyphFromStrike(
        ReadOnlySpan<byte> bytes,
        int cblcOff, int cbdtOff, int cbdtLen,
        int sizeRecord,
        int glyphId, double ppem)
    {
        int indexSubTableArrayOffset = (int)ReadU32(bytes, sizeRecord);
        int numIndexSubTables = (int)ReadU32(bytes, sizeRecord + 8);

        uint firstGlyph = ReadU16(bytes, sizeRecord + 40);
        uint lastGlyph = ReadU16(bytes, sizeRecord + 42);
        // Glyphs outside the strike's overall range are rejected before any index subtable is
        // scanned.
        if (glyphId < firstGlyph || glyphId > lastGlyph) return null;

        int arrayBase = cblcOff + indexSubTableArrayOffset;
        for (int i = 0; i < numIndexSubTables; i++)
        {
            // Each array entry is 8 bytes: first glyph, last glyph, and the subtable offset
            // relative to arrayBase.
            int entryOff = arrayBase + i * 8;
            if (entryOff + 8 > bytes.Length) break;
            uint firstGlyph2 = ReadU16(bytes, entryOff);
            uint lastGlyph2 = ReadU16(bytes, entryOff + 2);
            if (glyphId < firstGlyph2 || glyphId > lastGlyph2) continue;

            int addrOff = (int)ReadU32(bytes, entryOff + 4);
            int subTableOff = arrayBase + addrOff;
            if (subTableOff + 8 > bytes.Length) continue;

            uint indexFormat = ReadU16(bytes, subTableOff);
            uint imageFormat = ReadU16(bytes, subTableOff + 2);
            int imageDataOffset = (int)ReadU32(bytes, subTableOff + 4);
            // The subtable header is 8 bytes: index format, image format, and the image data
            // offset into CBDT.
            int glyphDataStart = subTableOff + 8;

            int glyphDataRelOffset, glyphDataLength;
            SmallMetrics? umOffset = null;
            int umAdvance = 0;

            switch (indexFormat)
            {
                case 1:
                {
                    // Format 1: 32-bit offsets — size is offsets[id+1] - offsets[id]
                    int relIdx = glyphId - (int)firstGlyph2;
                    // The bound covers both offsets[relIdx] and offsets[relIdx + 1], which
                    // together give the glyph's length.
                    if (glyphDataStart + (relIdx + 2) * 4 > bytes.Length) return null;
                    int off0 = (int)ReadU32(bytes, glyphDataStart + relIdx * 4);
                    int off1 = (int)ReadU32(bytes, glyphDataStart + (relIdx + 1) * 4);
                    // Equal offsets mean the glyph has no image. Returning null gives up on this
                    // whole strike, and the caller moves on to the next-nearest one.
                    if (off1 <= off0) return null;
                    glyphDataRelOffset = imageDataOffset + off0;
                    glyphDataLength = off1 - off0;
                    break;
                }
                case 3:
                {
                    // Format 3: 16-bit offsets — same delta overflow protection.
                    int relIdx = glyphId - (int)firstGlyph2;
                    if (glyphDataStart + (relIdx + 2) * 2 > bytes.Length) return null;
                    ushort off0 = ReadU16(bytes, glyphDataStart + relIdx * 2);
                    ushort off1 = ReadU16(bytes, glyphDataStart + (relIdx + 1) * 2);
                    if (off1 <= off0) return null;
                    glyphDataRelOffset = imageDataOffset + off0;
                    glyphDataLength = off1 - off0;
                    break;
                }
                case 2:
                {
                    // Format 2: fixed image size shared by every glyph in the strike.
                    if (glyphDataStart + 12 > bytes.Length) return null;
                    // This reads imageSize plus the shared metrics that format 19 images use.
                    uint imageSize = ReadU32(bytes, glyphDataStart);
                    int bigPropOff = glyphDataStart + 4;
                    umOffset = new SmallMetrics(
                        bytes[bigPropOff + 0], bytes[bigPropOff + 1],
                        (sbyte)bytes[bigPropOff + 2], (sbyte)bytes[bigPropOff + 3]);
                    umAdvance = bytes[bigPropOff + 4];
                    int relIdx = glyphId - (int)firstGlyph2;
                    // Every image in a format 2 subtable has the same size, so a glyph's data sits
                    // at a fixed stride. For example, imageSize 2000 and relIdx 3 place it 6000
                    // bytes past imageDataOffset.
                    glyphDataRelOffset = imageDataOffset + (int)imageSize * relIdx;
                    glyphDataLength = (int)imageSize;
                    break;
                }
                default:
                    return null;
            }

            int absGlyphOff = cbdtOff + glyphDataRelOffset;
            // Offsets read as uint and cast to int can come out negative. The first test rejects
            // data that would start before CBDT, and the last two keep the slice inside both the
            // CBDT table and the file.
            if (absGlyphOff < cbdtOff || glyphDataLength < 0 ||
                absGlyphOff + glyphDataLength > cbdtOff + cbdtLen ||
                absGlyphOff + glyphDataLength > bytes.Length)
                return null;

            SmallMetrics umOff;

            switch (imageFormat)
            {
                case 17:
                    return ParseCbdtFormat17(bytes, absGlyphOff, ppem);
                case 18:
                    return ParseCbdtFormat18(bytes, absGlyphOff, ppem);
                case 19:
                    // Format 19 images have no metrics of their own and depend on an index format
                    // 2 subtable to supply them.
                    if (umOffset.HasValue) { umOff = umOffset.Value; var g19 = ParseCbdtFormat19(bytes, absGlyphOff, umOff, ppem); return g19 is { } v19 ? v19 with { Advance = umAdvance } : null; }
                    break;
            }
            return null;
        }
        return null;
    }

    private static ColorBitmapGlyph? ParseCbdtFormat17(ReadOnlySpan<byte> bytes, int offset, double ppem)
    {
        // The 5-byte small metrics are followed by a u32 data length.
        if (offset + 9 > bytes.Length) return null;
        byte height = bytes[offset + 0];
        byte width = bytes[offset + 1];
        sbyte bearingX = (sbyte)bytes[offset + 2];
        sbyte bearingY = (sbyte)bytes[offset + 3];
        byte advance = bytes[offset + 4];
        int dataLen = (int)ReadU32(bytes, offset + 5);
        int imageStart = offset + 9;
        return ReadBitmapBytes(bytes, imageStart, dataLen, width, height, bearingX, bearingY, ppem, advance);
    }

    private static ColorBitmapGlyph? ParseCbdtFormat18(ReadOnlySpan<byte> bytes, int offset, double ppem)
    {
        // The 8-byte big metrics are followed by a u32 data length.
        if (offset + 12 > bytes.Length) return null;
        byte height = bytes[offset + 0];
        byte width = bytes[offset + 1];
        sbyte bearingX = (sbyte)bytes[offset + 2];
        sbyte bearingY = (sbyte)bytes[offset + 3];
        byte advance = bytes[offset + 4];
        int dataLen = (int)ReadU32(bytes, offset + 8);
        int imageStart = offset + 12;
        return ReadBitmapBytes(bytes, imageStart, dataLen, width, height, bearingX, bearingY, ppem, advance);
    }

    private static ColorBitmapGlyph? ParseCbdtFormat19(ReadOnlySpan<byte> bytes, int offset,
        SmallMetrics umOff, double ppem)
    {
        if (offset + 4 > bytes.Length) return null;
        int dataLen = (int)ReadU32(bytes, offset);
        int imageStart = offset + 4;
        return ReadBitmapBytes(bytes, imageStart, dataLen,
            umOff.Width, umOff.Height,
            umOff.BearingX, umOff.BearingY,
            ppem);
    }

    private static ColorBitmapGlyph? ReadBitmapBytes(
        ReadOnlySpan<byte> bytes, int imageStart, int imageLen,
        int width, int height, int bearingX, int bearingY,
        double ppem, int advance = 0)
    {
        if (imageLen < 0 || imageStart + imageLen > bytes.Length) return null;
        // OffsetY becomes the bitmap's bottom edge relative to the baseline, since bearingY
        // measures up to the top edge. For example, bearingY 101 and height 128 give OffsetY -27.
        return new ColorBitmapGlyph(bytes.Slice(imageStart, imageLen).ToArray(), width, height,
            bearingX, bearingY - height, ppem, advance);
    }

    /// <summary>
    /// Extracts the glyph's bitmap record from the Apple Advanced Typography sbix table.
    /// Each strike stores glyphCount + 1 offsets, giving each glyph a self-delimiting slice.
    /// Dupe records (resTag "dupe") are resolved with cycle protection; only PNG records
    /// are returned.
    /// </summary>
    private static ColorBitmapGlyph? TryGetSbixGlyph(TrueTypeFont font, int glyphId, double requestedPpem)
    {
        if (!font.TryGetTable(FontFormatConstants.SbixTable, out int sbixOff, out _) || sbixOff < 0)
            return null;

        ReadOnlySpan<byte> bytes = font.Bytes.Span;
        if (sbixOff + 8 > bytes.Length) return null;

        uint numStrikes = ReadU32(bytes, sbixOff + 4);

        // 1. Collect every strike whose header lies inside the font data
        var strikes = new List<(double ppem, int strikeStart)>();
        for (int i = 0; i < (int)numStrikes; i++)
        {
            int entryPos = sbixOff + 8 + i * 4;
            if (entryPos + 4 > bytes.Length) break;
            // Strikes whose 4-byte header (ppem and ppi) falls outside the file are skipped
            // instead of ending the scan.
            int strikeStart = sbixOff + (int)ReadU32(bytes, entryPos);
            if (strikeStart >= 0 && strikeStart + 4 <= bytes.Length)
                strikes.Add((ReadU16(bytes, strikeStart), strikeStart));
        }

        if (strikes.Count == 0) return null;

        // 2. Sort by distance to requested ppem so the closest match wins
        strikes.Sort((a, b) =>
            Math.Abs(a.ppem - requestedPpem).CompareTo(Math.Abs(b.ppem - requestedPpem)));

        foreach (var (ppem, strikeStart) in strikes)
        {
            // Use DFS with visited set to cycle-protect dupe resolution
            var visited = new HashSet<int>();
            var result = TryGetSbixGlyphFromStrike(bytes, strikeStart,
                glyphId, font.GlyphCount, ppem, visited);
            if (result.HasValue) return result;
        }

        return null;
    }

    private static ColorBitmapGlyph? TryGetSbixGlyphFromStrike(
        ReadOnlySpan<byte> bytes, int strikeStart, int glyphId,
        int glyphCount, double ppem, HashSet<int> visited)
    {
        // The glyphCount bound also covers dupe targets, because the strike's offset array only
        // has glyphCount + 1 entries. A glyph already in visited means a dupe chain looped back,
        // so the result is null instead of endless recursion.
        if (glyphId < 0 || glyphId >= glyphCount || !visited.Add(glyphId)) return null;

        // Glyph data offsets are relative to strikeStart.
        int offset0Pos = strikeStart + 4 + glyphId * 4;   // +4 skips the strike ppem/ppi
        int offset1Pos = offset0Pos + 4;
        if (offset1Pos + 4 > bytes.Length) return null;

        int offset0 = (int)ReadU32(bytes, offset0Pos);
        int offset1 = (int)ReadU32(bytes, offset1Pos);
        // A record needs its 8-byte header (two origin offsets and the graphic type) plus at least
        // one data byte. Anything shorter counts as an empty slot.
        if (offset1 <= offset0 + 8) return null;   // empty slot, no record

        int recordStart = strikeStart + offset0;
        int recordLen = offset1 - offset0;
        if (recordStart < 0 || recordStart + recordLen > bytes.Length) return null;

        short originOffsetX = (short)ReadU16(bytes, recordStart + 0);
        short originOffsetY = (short)ReadU16(bytes, recordStart + 2);
        // The graphic type is a four-character ASCII tag.
        string imageType = Encoding.ASCII.GetString(bytes.Slice(recordStart + 4, 4));
        int dataPos = recordStart + 8;
        int dataLen = recordLen - 8;

        // Handle dupe records by resolving to the target glyph's bitmap
        if (imageType == FontFormatConstants.DupeGlyphTag)
        {
            if (dataLen < 2) return null;
            ushort targetGlyphId = ReadU16(bytes, dataPos);
            return TryGetSbixGlyphFromStrike(bytes, strikeStart, targetGlyphId,
                glyphCount, ppem, visited);
        }

        if (imageType != FontFormatConstants.PngGlyphTag) return null;

        byte[] imageBytes = bytes.Slice(dataPos, dataLen).ToArray();

        if (!TryGetPngDimensions(imageBytes, out int width, out int height))
            return null;

        // sbix carries no advance, so Advance stays 0.
        return new ColorBitmapGlyph(imageBytes, PixelWidth: width, PixelHeight: height,
            OffsetX: originOffsetX, OffsetY: originOffsetY, Ppem: ppem);
    }

    private static bool TryGetPngDimensions(ReadOnlySpan<byte> png, out int width, out int height)
    {
        width = 0; height = 0;
        // 24 bytes covers the 8-byte signature, the chunk length and type, and the IHDR width and
        // height.
        if (png.Length < 24) return false;

        ReadOnlySpan<byte> pngSig = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
        if (!png.Slice(0, 8).SequenceEqual(pngSig)) return false;
        // IHDR must be the first chunk, so its type sits at byte 12, right after the signature and
        // the chunk length.
        if (!png.Slice(12, 4).SequenceEqual("IHDR"u8)) return false;

        width = (int)BinaryPrimitives.ReadUInt32BigEndian(png.Slice(16, 4));
        height = (int)BinaryPrimitives.ReadUInt32BigEndian(png.Slice(20, 4));
        // Width or height above int.MaxValue turns negative on the cast and is rejected here.
        return width > 0 && height > 0;
    }

    private static ushort ReadU16(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset));

    private static uint ReadU32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset));

    /// <summary>
    /// Shared glyph metrics of a fixed-size (index format 2) CBLC subtable.
    /// </summary>
    private readonly record struct SmallMetrics(byte Height, byte Width, sbyte BearingX, sbyte BearingY);
}

/// <summary>
/// A single glyph's raw color-bitmap record from CBDT or sbix.
/// </summary>
public readonly record struct ColorBitmapGlyph(
    byte[] ImageBytes,
    int PixelWidth,
    int PixelHeight,
    int OffsetX,
    int OffsetY,
    double Ppem,
    int Advance = 0);
