/*
 * Reads, rewrites and checks the OS/2 table of a TrueTypeFont by fixed big-endian byte offsets.
 * Read and ReadIdentity locate the table with TryGetTable, accept it only when it is at least
 * CodePageAt bytes long, and decode fields into FontOs2Metrics or FontOs2Identity. SetMetrics and
 * SetIdentity do the same checks, patch a copy of the table bytes through the clamping helpers U16
 * and I16, and pass only that copy to FontTableEditing.Rebuild, returning its bytes. CheckHeights
 * builds on Read to compare declared heights with glyph outlines and the head bounds, while
 * ComputeXAvgCharWidth derives a value for the XAvgCharWidth field from advance widths alone.
 */
namespace AlnoTo.Fonts;

/// <summary>
/// Die <c>OS/2</c>-Tabelle: Masse, Gewicht, Panose und Identitaetsfelder lesen, schreiben und pruefen.
/// </summary>
public static class FontOs2Editor
{
    /// <summary>
    /// Byte offsets counted from the start of the OS/2 table; Panose occupies 0x20 up to 0x2A.
    /// </summary>
    private const int VersionAt = 0, WeightAt = 4, WidthAt = 6, FsTypeAt = 8, PanoseAt = 0x20;

    /// <summary>Zehn Kennziffern — so lang ist Panose im <c>OS/2</c>-Alphabet.</summary>
    public const int PanoseLength = 10;

    /// <summary>Kursiv im Auswahl-Bit-Feld: Italic.</summary>
    public const int FsSelectionItalic = 1 << 0;

    /// <summary>Fett im Auswahl-Bit-Feld: Bold.</summary>
    public const int FsSelectionBold = 1 << 5;

    /// <summary>Aufrecht im Auswahl-Bit-Feld: Regular.</summary>
    public const int FsSelectionRegular = 1 << 6;

    /// <summary>
    /// <c>USE_TYPO_METRICS</c>: die typographischen Masse — nicht die Windows-Masse — sind
    /// massgeblich, wo Windows die Zeile rechnet.
    /// </summary>
    public const int FsSelectionUseTypoMetrics = 1 << 7;

    /// <summary>
    /// The minimum length of 0x4E (78) used by every method makes every field through WinDescent
    /// (ending at 78) readable; the code page words at 0x4E to 0x56 and the heights at 0x56 to 0x5A
    /// need their own length checks.
    /// </summary>
    private const int XAvgAt = 2, UnicodeRangeAt = 0x2A, VendorAt = 0x3A, FsSelectionAt = 0x3E, CodePageAt = 0x4E,
        TypoAscenderAt = 0x44, TypoDescenderAt = 0x46, TypoLineGapAt = 0x48, WinAscentAt = 0x4A, WinDescentAt = 0x4C,
        XHeightAt = 0x56, CapHeightAt = 0x58;

    /// <summary>Die Vitalmasse; <c>null</c> ohne <c>OS/2</c>.</summary>
    public static FontOs2Metrics? Read(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // A table shorter than 78 bytes counts as absent, so callers get null rather than a
        // partial record.
        if (!font.TryGetTable("OS/2", out int offset, out int length) || offset < 0 || length < CodePageAt) return null;

        ReadOnlySpan<byte> raw = font.Bytes.Span;
        // Guards against a table directory entry that points past the end of the font bytes.
        if (offset + length > raw.Length) return null;

        int version = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[offset..]);
        // x-height and cap height exist only from version 2 and need the table to reach 0x5A (90
        // bytes); otherwise both are reported as 0.
        bool carriesHeights = version >= 2 && length >= XHeightAt + 4;
        // ToArray detaches the Panose digits from the font buffer, so the record does not alias
        // it.
        byte[] panose = raw.Slice(offset + PanoseAt, PanoseLength).ToArray();

        return new FontOs2Metrics(
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[(offset + WeightAt)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[(offset + WidthAt)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[(offset + FsTypeAt)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(raw[(offset + TypoAscenderAt)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(raw[(offset + TypoDescenderAt)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(raw[(offset + TypoLineGapAt)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[(offset + WinAscentAt)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[(offset + WinDescentAt)..]),
            carriesHeights ? System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(raw[(offset + XHeightAt)..]) : 0,
            carriesHeights ? System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(raw[(offset + CapHeightAt)..]) : 0,
            panose, version);
    }

    /// <summary>
    /// Die Schrift mit <paramref name="metrics"/> in der <c>OS/2</c>-Tabelle.
    /// </summary>
    public static byte[] SetMetrics(TrueTypeFont font, FontOs2Metrics metrics)
    {
        ArgumentNullException.ThrowIfNull(font);

        // A null or empty Panose passes and leaves the stored digits untouched; exactly ten
        // overwrite them; any other count throws.
        if (metrics.Panose is { Count: not (0 or PanoseLength) })
            throw new ArgumentException($"Panose hat genau {PanoseLength} Kennziffern.", nameof(metrics));

        if (!font.TryGetTable("OS/2", out int offset, out int length) || offset < 0 || length < CodePageAt
            || offset + length > font.Bytes.Length)
            throw new System.IO.InvalidDataException("sfnt: 'OS/2'-Tabelle fehlt oder ist zu kurz.");

        ReadOnlySpan<byte> raw = font.Bytes.Span;
        byte[] data = raw.Slice(offset, length).ToArray();
        // Same version-and-length rule as in Read, applied to the copied table.
        bool carriesHeights = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data) >= 2 && length >= XHeightAt + 4;
        // Non-zero heights for a table without those fields are rejected rather than dropped, so a
        // value from Read round-trips (Read gives 0 there).
        if (!carriesHeights && (metrics.XHeight != 0 || metrics.CapHeight != 0))
            throw new ArgumentException($"Diese OS/2-Fassung fuehrt weder x-Hoehe noch Versalhoehe — sie anzulegen hiesse, eine hoehere Fassung zu behaupten, deren uebrige Felder geraten waeren.", nameof(metrics));
        U16(data, WeightAt, metrics.WeightClass);
        U16(data, WidthAt, metrics.WidthClass);
        U16(data, FsTypeAt, metrics.FsType);
        I16(data, TypoAscenderAt, metrics.TypoAscender);
        I16(data, TypoDescenderAt, metrics.TypoDescender);
        I16(data, TypoLineGapAt, metrics.TypoLineGap);
        // The Windows metrics are unsigned, so a negative value is written as 0; values above
        // 65535 are capped by U16.
        U16(data, WinAscentAt, Math.Max(0, metrics.WinAscent));
        U16(data, WinDescentAt, Math.Max(0, metrics.WinDescent));
        if (carriesHeights) { I16(data, XHeightAt, metrics.XHeight); I16(data, CapHeightAt, metrics.CapHeight); }

        // Only a full ten-digit Panose is copied; the count check above already excluded other
        // non-empty lengths.
        if (metrics.Panose is { Count: PanoseLength })
        {
            for (var i = 0; i < PanoseLength; i++)
                data[PanoseAt + i] = metrics.Panose[i];
        }

        // Only OS/2 is replaced; all other tables come from the font unchanged as far as this call
        // supplies.
        return FontTableEditing.Rebuild(font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["OS/2"] = data });
    }

    /// <summary>
    /// Die Identitaet einer vorhandenen Schrift: Mittlere Gliederbreite, Auswahl-Bits,
    /// Unicode- und Codepage-Bereiche, Hersteller.
    /// </summary>
    public static FontOs2Identity? ReadIdentity(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (!font.TryGetTable("OS/2", out int offset, out int length) || offset < 0 || length < CodePageAt
            || offset + length > font.Bytes.Length) return null;

        // Unlike Read, offsets below are relative to this table slice, not to the whole font.
        ReadOnlySpan<byte> raw = font.Bytes.Span.Slice(offset, length);
        ushort version = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw);
        uint[] ranges = [
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(raw[UnicodeRangeAt..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(raw[(UnicodeRangeAt + 4)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(raw[(UnicodeRangeAt + 8)..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(raw[(UnicodeRangeAt + 12)..])];
        // Code page words sit at 0x4E to 0x56, so they need version 1 or later and at least 86
        // bytes (XHeightAt); otherwise the result carries null.
        uint[]? codePages = version >= 1 && length >= XHeightAt
            ? [System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(raw[CodePageAt..]),
               System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(raw[(CodePageAt + 4)..])]
            : null;
        string vendor = System.Text.Encoding.ASCII.GetString(raw.Slice(VendorAt, 4));
        return new FontOs2Identity(
            System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(raw[2..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[FsSelectionAt..]),
            ranges, codePages, vendor);
    }

    /// <summary>
    /// Die Identitaetsfelder mit ihren Werten schreiben; Codepage-Bereiche nur, wenn angegeben.
    /// </summary>
    public static byte[] SetIdentity(TrueTypeFont font, FontOs2Identity identity)
    {
        ArgumentNullException.ThrowIfNull(font);
        string vendor = identity.VendorId ?? string.Empty;
        // A null VendorId is treated as empty; more than four characters or anything outside
        // printable ASCII 0x20 to 0x7E throws.
        if (vendor.Length > 4 || vendor.Any(c => c < 0x20 || c > 0x7E))
            throw new ArgumentException("Die Herstellerkennung (achVendID) hat hoechstens vier druckbare ASCII-Zeichen.", nameof(identity));
        if (identity.UnicodeRanges is not { Count: 4 })
            throw new ArgumentException("Die Unicode-Bereiche sind genau vier 32-Bit-Woerter.", nameof(identity));
        if (!font.TryGetTable("OS/2", out int offset, out int length) || offset < 0 || length < CodePageAt || offset + length > font.Bytes.Length)
            throw new System.IO.InvalidDataException("sfnt: 'OS/2'-Tabelle fehlt oder ist zu kurz.");

        byte[] data = font.Bytes.Span.Slice(offset, length).ToArray();
        // This flag gates the code page words: version 1 or later and at least 86 bytes.
        bool carriesHeights = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data) >= 1 && length >= XHeightAt;
        // Null CodePageRanges keeps the stored words; a non-null list must have exactly two
        // entries and the table must have room for them.
        if (identity.CodePageRanges is { } incoming && (!carriesHeights || incoming.Count != 2))
            throw new ArgumentException(carriesHeights
                ? "Die Codepage-Bereiche sind genau zwei 32-Bit-Woerter."
                : "Diese OS/2-Fassung fuehrt keine Codepage-Bereiche.", nameof(identity));
        // I16 and U16 clamp out-of-range inputs instead of wrapping them.
        I16(data, 2, identity.XAvgCharWidth);
        U16(data, FsSelectionAt, identity.FsSelection);
        for (int i = 0; i < 4; i++)
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(UnicodeRangeAt + i * 4), identity.UnicodeRanges[i]);
        if (identity.CodePageRanges is { } codePages)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(CodePageAt), codePages[0]);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(CodePageAt + 4), codePages[1]);
        }

        // The vendor is right-padded with spaces to four bytes, e.g. "AB" becomes "AB  " and an
        // empty id becomes four spaces.
        System.Text.Encoding.ASCII.GetBytes(vendor.PadRight(4)).CopyTo(data, VendorAt);
        return FontTableEditing.Rebuild(font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["OS/2"] = data });
    }

    /// <summary>
    /// Das mittlere Gliederbreite-Feld: der gerundete Mittelwert der positiven Vorschubbreiten
    /// aller Glyphen; ohne solche Glyphen Null.
    /// </summary>
    public static int ComputeXAvgCharWidth(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        long sum = 0;
        int count = 0;
        for (int g = 0; g < font.GlyphCount; g++)
        {
            int adv = font.AdvanceWidth(g);
            // Glyphs with zero or negative advance do not count toward the average.
            if (adv <= 0) continue;
            sum += adv;
            count++;
        }

        // Rounds half away from zero: advances 500 and 501 average 500.5 and give 501; with no
        // counted glyphs the result is 0.
        return count == 0 ? 0 : (int)Math.Round((double)sum / count, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Die OS/2-Hoehen gegen die eigenen Glyphen geprueft: Versalhoehe am 'H', x-Hoehe am 'x',
    /// Windows-Ober- und Unterlaenge gegen die Grenzen im <c>head</c>.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<FontHeightFinding> CheckHeights(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var befunde = new System.Collections.Generic.List<FontHeightFinding>();
        // A font without a usable OS/2 table yields an empty list, not null.
        if (Read(font) is not { } m) return befunde;
        // Tolerance is 2 % of the em with a floor of 2, e.g. 1000 units gives 20, 2048 gives 40,
        // 64 gives 2.
        int toleranz = Math.Max(2, font.UnitsPerEm / 50); // 2 % des Gevierts

        void Hoehe(char zeichen, int hoelzern, string code, string was)
        {
            int gid = font.GidForCodepoint(zeichen);
            // A glyph id of 0 or below means no glyph for the character; below version 2 the
            // declared heights were read as 0 and are not checked.
            if (gid <= 0 || m.Version < 2) return;
            var kontur = GlyphOutlineEditor.ReadOutline(font, gid);
            if (kontur.IsEmpty) return;
            // The fourth item of the outline bounds, rounded, serves as the measured height.
            int tatsaechlich = (int)Math.Round(kontur.Bounds().Item4);
            // Within tolerance no finding is added, e.g. declared 700, measured 712, tolerance 20.
            if (Math.Abs(tatsaechlich - hoelzern) <= toleranz) return;
            befunde.Add(new FontHeightFinding(code, $"{was} {hoelzern}, das '{zeichen}' reicht bis {tatsaechlich}.", hoelzern, tatsaechlich));
        }

        Hoehe('H', m.CapHeight, "OS2_CAP_HEIGHT", "Versalhoehe");
        Hoehe('x', m.XHeight, "OS2_X_HEIGHT", "x-Hoehe");

        // Windows-Grenze: ascent >= hoechste Glyphe (yMax), descent >= tiefste Glyphe (yMin).
        if (font.TryGetTable("head", out int headOffset, out int headLength) && headOffset >= 0 && headLength >= 44 && headOffset + headLength <= font.Bytes.Length)
        {
            // In head, yMin is at byte 38 and yMax at byte 42, so 44 bytes are required to read
            // both.
            ReadOnlySpan<byte> head = font.Bytes.Span.Slice(headOffset, headLength);
            short yMin = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(head.Slice(38));
            short yMax = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(head.Slice(42));
            if (m.WinAscent < yMax)
                befunde.Add(new FontHeightFinding("OS2_WIN_ASCENT_CLIPS", $"Windows-Oberlaenge {m.WinAscent} schneidet die hoechste Glyphe ab (bis {yMax}).", m.WinAscent, yMax));
            // WinDescent is a positive distance below the baseline while yMin is negative, hence
            // the negation: yMin -250 with WinDescent 200 is reported.
            if (m.WinDescent < -yMin)
                befunde.Add(new FontHeightFinding("OS2_WIN_DESCENT_CLIPS", $"Windows-Unterlaenge {m.WinDescent} schneidet die tiefste Glyphe ab (bis {yMin}).", m.WinDescent, -yMin));
        }

        return befunde;
    }

    /// <summary>
    /// Clamps to 0 to 65535, so 70000 is written as 65535 and -5 as 0.
    /// </summary>
    private static void U16(byte[] d, int at, int v) => System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(d.AsSpan(at), (ushort)Math.Clamp(v, 0, 0xFFFF));
    /// <summary>
    /// Clamps to the signed 16-bit range, so 40000 is written as 32767.
    /// </summary>
    private static void I16(byte[] d, int at, int v) => System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(d.AsSpan(at), (short)Math.Clamp(v, short.MinValue, short.MaxValue));
}
