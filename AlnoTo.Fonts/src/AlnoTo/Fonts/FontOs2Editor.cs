/*
 * Reads and rewrites fields of a font's OS/2 table at fixed byte offsets, and checks declared
 * heights against glyph outlines and the hhea table. Each reader finds the table through
 * TryGetTable, returns null when it is too short or runs past the font bytes, and decodes
 * big-endian values. Each setter copies the table, patches fields in the copy, saturates values
 * into the field's 16-bit range, and passes the copy to FontMerger.Merge to get new font bytes.
 * CheckHeights builds on Read, so both follow the same version and length rules.
 */
using System.Buffers.Binary;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>The identity fields of an OS/2 table: xAvgCharWidth, fsSelection, the Unicode and code page ranges and achVendID.</summary>
public readonly record struct FontOs2Identity(
    int XAvgCharWidth, int FsSelection, IReadOnlyList<uint> UnicodeRanges, IReadOnlyList<uint>? CodePageRanges, string VendorId);

/// <summary>One mismatch between a declared height value and what the font actually measures.</summary>
/// <param name="Code">Stable identifier of the finding class.</param>
/// <param name="Message">Human-readable detail of the mismatch.</param>
/// <param name="Declared">The value the font declares.</param>
/// <param name="Measured">The value measured from the font.</param>
public sealed record FontHeightFinding(string Code, string Message, int Declared, int Measured);

/// <summary>
/// All offsets here are relative to the start of the OS/2 table, not to the start of the font file.
/// </summary>
public static class FontOs2Editor
{
    private const int VersionOffset = 0;

    private const int WeightClassOffset = 4;

    private const int WidthClassOffset = 6;

    private const int FsTypeOffset = 8;

    private const int PanoseOffset = 32;

    private const int TypoAscenderOffset = 68;

    private const int TypoDescenderOffset = 70;

    private const int TypoLineGapOffset = 72;

    private const int WinAscentOffset = 74;

    private const int WinDescentOffset = 76;

    private const int XHeightOffset = 86;

    private const int CapHeightOffset = 88;

    /// <summary>Length of the PANOSE classification in bytes.</summary>
    public const int PanoseLength = 10;

    /// <summary>The fsSelection bit for an italic font.</summary>
    public const int FsSelectionItalic = 0x01;

    /// <summary>The fsSelection bit for a bold font.</summary>
    public const int FsSelectionBold = 0x20;

    /// <summary>The fsSelection bit for a regular font.</summary>
    public const int FsSelectionRegular = 0x40;

    /// <summary>The fsSelection bit telling applications to use the sTypo* metrics.</summary>
    public const int FsSelectionUseTypoMetrics = 0x80;

    private const int AvgCharWidthOffset = 2;

    private const int UnicodeRangeOffset = 42;

    private const int VendorIdOffset = 58;

    private const int FsSelectionOffset = 62;

    private const int CodePageRangeOffset = 78;

    /// <summary>Reads the OS/2 metrics of the font, or returns null when the table is missing or too short.</summary>
    public static FontOs2Metrics? Read(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // 78 bytes is the smallest length that still covers usWinDescent at offsets 76–77, the
        // last field read unconditionally.
        if (!font.TryGetTable("OS/2", out int offset, out int length) || offset < 0 || length < 78)
        {
            return null;
        }
        var span = font.Bytes.Span;
        // A table directory entry can claim more bytes than the file holds; such a font yields
        // null instead of a slice exception.
        if (offset+ length > span.Length)
        {
            return null;
        }

        ushort version = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset));
        // xHeight and sCapHeight sit at offsets 86–89, so they are read only for version 2 or
        // later with at least 90 bytes; otherwise both are reported as 0.
        bool cjkLayout = version >= 2 && length >= 90;
        // The ten PANOSE bytes are copied into a new array, so the result holds no view of the
        // font buffer.
        var panose = (IReadOnlyList<byte>)span.Slice(offset + 32, 10).ToArray();
        ushort weight = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 4));
        ushort width = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 6));
        ushort fsType = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 8));
        short typoAscender = BinaryPrimitives.ReadInt16BigEndian(span.Slice(offset + 68));
        short typoDescender = BinaryPrimitives.ReadInt16BigEndian(span.Slice(offset + 70));
        short typoLineGap = BinaryPrimitives.ReadInt16BigEndian(span.Slice(offset + 72));
        ushort winAscent = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 74));
        ushort winDescent = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 76));
        int xHeight = cjkLayout ? BinaryPrimitives.ReadInt16BigEndian(span.Slice(offset + 86)) : 0;
        int capHeight = cjkLayout ? BinaryPrimitives.ReadInt16BigEndian(span.Slice(offset + 88)) : 0;
        return new FontOs2Metrics(weight, width, fsType, typoAscender, typoDescender, typoLineGap, winAscent, winDescent, xHeight, capHeight, panose, version);
    }

    /// <summary>Writes new values into the OS/2 metric fields and returns the rebuilt font bytes.</summary>
    public static byte[] SetMetrics(TrueTypeFont font, FontOs2Metrics metrics)
    {
        ArgumentNullException.ThrowIfNull(font);
        // A null or empty PANOSE list keeps the stored bytes; any count other than 0 or 10 is
        // rejected before the table is touched.
        if (metrics.Panose is not null && metrics.Panose.Count is not 0 and not 10)
        {
            throw new ArgumentException($"Panose must be empty or exactly {PanoseLength} bytes.", nameof(metrics));
        }

        if (!font.TryGetTable("OS/2", out int offset, out int length) || offset < 0 || length < 78 || offset + length > font.Bytes.Length)
        {
            throw new InvalidDataException("The font has no usable OS/2 table to rewrite.");
        }

        var span = font.Bytes.Span;
        // The setter patches a copy, so the font's own bytes stay unchanged, and bytes it does not
        // write keep their old values.
        var table = span.Slice(offset, length).ToArray();
        var version = BinaryPrimitives.ReadUInt16BigEndian(table);
        var cjkLayout = version >= 2 && length >= 90;
        // Nonzero heights cannot be stored in a table without those fields, so the call fails
        // instead of dropping them. Zero is accepted because Read reports 0 for such tables, which
        // lets a Read result be passed back unchanged.
        if (!cjkLayout && (metrics.XHeight != 0 || metrics.CapHeight != 0))
        {
            throw new ArgumentException("xHeight and capHeight require the OS/2 version 2 layout.", nameof(metrics));
        }

        // The helpers clamp out-of-range values instead of rejecting them; for example, a
        // TypoDescender of -40000 is written as -32768.
        WriteUInt16(table, 4, metrics.WeightClass);
        WriteUInt16(table, 6, metrics.WidthClass);
        WriteUInt16(table, 8, metrics.FsType);
        WriteInt16(table, 68, metrics.TypoAscender);
        WriteInt16(table, 70, metrics.TypoDescender);
        WriteInt16(table, 72, metrics.TypoLineGap);
        // A negative WinAscent or WinDescent is stored as 0.
        WriteUInt16(table, 74, Math.Max(0, metrics.WinAscent));
        WriteUInt16(table, 76, Math.Max(0, metrics.WinDescent));
        if (cjkLayout)
        {
            WriteInt16(table, 86, metrics.XHeight);
            WriteInt16(table, 88, metrics.CapHeight);
        }

        if (metrics.Panose is not null && metrics.Panose.Count == PanoseLength)
        {
            for (var i = 0; i < PanoseLength; i++)
            {
                table[32 + i] = metrics.Panose[i];
            }
        }

        // Only the OS/2 entry goes to the merge, keyed by the exact tag under ordinal comparison.
        return FontMerger.Merge(font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["OS/2"] = table });
    }

    /// <summary>Reads the OS/2 identity fields of the font, or returns null when the table is missing or too short.</summary>
    public static FontOs2Identity? ReadIdentity(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // The 78-byte minimum is the same one Read uses; every field read unconditionally below
        // ends within it.
        if (!font.TryGetTable("OS/2", out int offset, out int length) || offset < 0 || length < CodePageRangeOffset || offset + length > font.Bytes.Length)
        {
            return null;
        }

        var table = font.Bytes.Span.Slice(offset, length);
        ushort version = BinaryPrimitives.ReadUInt16BigEndian(table);
        var unicodeRanges = new uint[]
        {
            BinaryPrimitives.ReadUInt32BigEndian(table.Slice(UnicodeRangeOffset)),
            BinaryPrimitives.ReadUInt32BigEndian(table.Slice(46)),
            BinaryPrimitives.ReadUInt32BigEndian(table.Slice(50)),
            BinaryPrimitives.ReadUInt32BigEndian(table.Slice(54)),
        };
        // The code page ranges occupy offsets 78–85, so they need version 1 or later and at least
        // 86 bytes, the value of XHeightOffset; otherwise CodePageRanges is null.
        var codePageRanges = version >= 1 && length >= XHeightOffset
            ? new uint[]
            {
                BinaryPrimitives.ReadUInt32BigEndian(table.Slice(CodePageRangeOffset)),
                BinaryPrimitives.ReadUInt32BigEndian(table.Slice(82)),
            }
            : null;
        // achVendID is decoded as four ASCII bytes with padding included, so a vendor stored as
        // "AB" reads back as "AB" followed by two spaces.
        var vendor = System.Text.Encoding.ASCII.GetString(table.Slice(VendorIdOffset, 4));
        return new FontOs2Identity(
            BinaryPrimitives.ReadInt16BigEndian(table.Slice(AvgCharWidthOffset)),
            BinaryPrimitives.ReadUInt16BigEndian(table.Slice(FsSelectionOffset)),
            unicodeRanges,
            codePageRanges,
            vendor);
    }

    /// <summary>Writes new OS/2 identity fields and returns the rebuilt font bytes.</summary>
    public static byte[] SetIdentity(TrueTypeFont font, FontOs2Identity identity)
    {
        ArgumentNullException.ThrowIfNull(font);
        var vendor = identity.VendorId ?? string.Empty;
        // Only characters 0x20 through 0x7E pass, so the ASCII encoding below never has to
        // substitute a character.
        if (vendor.Length > 4 || vendor.Any(ch => ch < 0x20 || ch > 0x7E))
        {
            throw new ArgumentException("VendorId must be the at most four printable-ASCII characters of achVendID.", nameof(identity));
        }

        var unicodeRanges = identity.UnicodeRanges;
        if (unicodeRanges is null || unicodeRanges.Count != 4)
        {
            throw new ArgumentException("UnicodeRanges must supply exactly four 32-bit ranges (ulUnicodeRange1-4).", nameof(identity));
        }

        if (!font.TryGetTable("OS/2", out int offset, out int length) || offset < 0 || length < 78 || offset + length > font.Bytes.Length)
        {
            throw new InvalidDataException("The font has no usable OS/2 table to rewrite.");
        }

        var span = font.Bytes.Span;
        var table = span.Slice(offset, length).ToArray();
        var version = BinaryPrimitives.ReadUInt16BigEndian(table);
        // This is true for version 1 or later when there is room for both code page ranges at
        // offsets 78–85.
        var cjkVersion = version >= 1 && length >= 86;
        var codePageRanges = identity.CodePageRanges;
        // A null CodePageRanges keeps the stored ranges. A non-null one must hold exactly two
        // entries, and the table must have room for them.
        if (codePageRanges is not null && (!cjkVersion || codePageRanges.Count != 2))
        {
            throw new ArgumentException(cjkVersion
                    ? "CodePageRanges must supply exactly two 32-bit ranges (ulCodePageRange1-2)." : "CodePageRanges requires the version 1 OS/2 layout.", nameof(identity));
        }

        // XAvgCharWidth and FsSelection go through the clamping helpers, so out-of-range values
        // are saturated rather than truncated.
        WriteInt16(table, 2, identity.XAvgCharWidth);
        WriteUInt16(table, 0x3E, identity.FsSelection);
        for (var i = 0; i < 4; i++)
        {
            // The four ranges are stored back to back, with range i at offset 42 + 4i; for
            // example, the last range lands at 54.
            BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(42 + (i * 4)), identity.UnicodeRanges[i]);
        }

        if (codePageRanges is not null)
        {
            BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(78), codePageRanges[0]);
            BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(82), codePageRanges[1]);
        }

        // PadRight fills with spaces up to four characters, so an empty or null VendorId is stored
        // as four spaces.
        System.Text.Encoding.ASCII.GetBytes(vendor.PadRight(4)).CopyTo(table, 58);
        return FontMerger.Merge(font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["OS/2"] = table });
    }

    /// <summary>Computes the average advance width over all glyphs with a positive advance.</summary>
    public static int ComputeXAvgCharWidth(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // The sum is a long, so many glyphs with wide advances cannot overflow before the
        // division.
        long sum = 0;
        int count = 0;
        for (int g = 0; g < font.GlyphCount; g++)
        {
            var advance = font.AdvanceWidth(g);
            // Glyphs with a zero or negative advance are left out of both the sum and the count.
            if (advance <= 0)
            {
                continue;
            }

            sum += advance;
            count++;
        }

        // A tie rounds away from zero: advances 500 and 501 average 500.5, which gives 501. A font
        // with no positive advance gives 0.
        return count == 0 ? 0 : (int)Math.Round(sum / (double)count, MidpointRounding.AwayFromZero);
    }

    /// <summary>Compares the OS/2 height declarations against what the outlines and the hhea table actually say.</summary>
    public static IReadOnlyList<FontHeightFinding> CheckHeights(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var findings = new List<FontHeightFinding>();
        // Without a readable OS/2 table there is nothing to compare, so the result is an empty
        // list rather than null.
        if (Read(font) is not { } os2)
        {
            return findings;
        }

        // The tolerance scales with the em: 1000 units per em gives 20, while 64 units per em
        // gives 1, which is raised to the floor of 2.
        var tolerance = Math.Max(2, font.UnitsPerEm / 50);
        void Check(char ch, int declared, string declaredName, string label)
        {
            var gid = font.GidForCodepoint(ch);
            // Characters that map to glyph 0 or below are skipped, and so are tables older than
            // version 2. For those tables Read reports heights of 0, which would otherwise be
            // flagged against every real glyph.
            if (gid <= 0 || os2.Version < 2)
            {
                return;
            }

            var outline = GlyphOutlineEditor.ReadOutline(font, gid);
            if (outline.IsEmpty)
            {
                return;
            }

            // The fourth value of the outline bounds is rounded and compared with the declared
            // value. With a tolerance of 20, a declared 700 and a measured 722 differ by 22 and
            // produce a finding.
            var measured = (int)Math.Round(outline.Bounds().Item4);
            if (Math.Abs(measured - declared) > tolerance)
            {
                findings.Add(new FontHeightFinding(declaredName, $"{label} declares {declared} while the '{ch}' glyph measures {measured} units.", declared, measured));
            }
        }

        Check('H', os2.CapHeight, "INC-HEIGHT-CAP", "cap height");
        Check('x', os2.XHeight, "INC-HEIGHT-X", "x-height");
        // hhea must hold at least 36 bytes; its ascender and descender are signed 16-bit values at
        // offsets 4 and 6.
        if (font.TryGetTable("hhea", out int hheaOffset, out int hheaLength) && hheaOffset >= 0 && hheaLength >= 36 && hheaOffset + hheaLength <= font.Bytes.Length)
        {
            var hhea = font.Bytes.Span.Slice(hheaOffset, hheaLength);
            short hheaDescender = BinaryPrimitives.ReadInt16BigEndian(hhea.Slice(6));
            short hheaAscender = BinaryPrimitives.ReadInt16BigEndian(hhea.Slice(4));
            if (os2.WinAscent < hheaAscender)
            {
                findings.Add(new FontHeightFinding("INC-HEIGHT-ASCENDER", $"usWinAscent {os2.WinAscent} < hhea.ascender {hheaAscender} - clipped at win* platforms while Mac sees it.", os2.WinAscent, hheaAscender));
            }

            // hhea stores the descender as a negative number and usWinDescent as a positive one,
            // so the comparison negates it. For example, winDescent 200 against descender -250
            // tests 200 < 250 and reports 250 as measured.
            if (os2.WinDescent < -hheaDescender)
            {
                findings.Add(new FontHeightFinding("DEC-HEIGHT-DESCENDER", $"declared descender {os2.WinDescent} < hhea.descender {hheaDescender} - clipped at win* platforms while Mac sees it.", os2.WinDescent, -hheaDescender));
            }
        }

        return findings;
    }

    /// <summary>
    /// Clamping to 0..65535 saturates instead of wrapping; a direct cast of 70000 would give 4464.
    /// </summary>
    private static void WriteUInt16(byte[] table, int offset, int value) => BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(offset), (ushort)Math.Clamp(value, 0, ushort.MaxValue));

    /// <summary>
    /// The value saturates to the signed 16-bit range before the big-endian write.
    /// </summary>
    private static void WriteInt16(byte[] table, int offset, int value) => BinaryPrimitives.WriteInt16BigEndian(table.AsSpan(offset), (short)Math.Clamp(value, short.MinValue, short.MaxValue));
}
