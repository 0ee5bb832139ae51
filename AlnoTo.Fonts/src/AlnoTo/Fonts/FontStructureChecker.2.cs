/*
 * Checks a font's raw sfnt bytes for structural integrity and collects findings instead of
 * throwing. Check first splits the bytes into tables through SfntTables.Read. If that throws
 * InvalidDataException, it returns Ok false with the exception message and runs no further checks.
 * Otherwise it builds one tag-to-data map that every helper reads, then checks required tables,
 * checksums, horizontal metrics, loca/glyf (TrueType outlines only) and cmap glyph ids, each
 * appending to one shared findings list. Helpers return quietly when a table they need is absent
 * or too short, leaving that to the required-table check.
 */
namespace AlnoTo.Fonts;

/// <summary>
/// Structural integrity analysis of a TrueType/OpenType font: a valid sfnt container, the
/// required tables (FED.8), the checksums from the table records and consistency with the
/// font's own tables.
/// </summary>
public static partial class FontStructureChecker
{
    /// <summary>
    /// Fonts with TrueType outlines need loca and glyf; the CFF list below has neither, and its
    /// "CFF " tag keeps the trailing space that fills the four-byte tag.
    /// </summary>
    private static readonly string[] RequiredTrueTypeTables = ["cmap", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "name", "post"];

    private static readonly string[] RequiredCffTables = ["cmap", "CFF ", "head", "hhea", "hmtx", "maxp", "name", "post"];

    public static FontStructureResult Check(ReadOnlyMemory<byte> sfnt)
    {
        List<(string Tag, byte[] Data)> tables;
        uint flavor;
        try
        {
            tables = SfntTables.Read(sfnt.Span, out flavor);
        }
        catch (InvalidDataException ex)
        {
            return new FontStructureResult(false, Array.Empty<FontStructureFinding>(), FontStructureSeverity.Fehler, ex.Message);
        }

        // If a tag occurs twice, the later table overwrites the earlier one, so only the last is
        // checked.
        var dict = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var table in tables)
            dict[table.Tag] = table.Data;

        var findings = new List<FontStructureFinding>();
        // The outline kind depends only on whether a "CFF " table exists, so a font with neither
        // CFF nor glyf is judged against the TrueType list.
        var isCff = dict.ContainsKey("CFF ");
        var required = isCff ? RequiredCffTables : RequiredTrueTypeTables;
        foreach (var tag in required)
        {
            if (!dict.ContainsKey(tag))
                findings.Add(new FontStructureFinding(FontStructureSeverity.Fehler, "FED8_TABLE_MISSING", "Pflichttabelle '" + tag + "' fehlt."));
        }

        CheckChecksums(sfnt.Span, dict, findings);
        CheckHMetrics(dict, findings);
        if (!isCff)
            CheckLocaGlyf(dict, findings);
        CheckCmapGidRange(sfnt, dict, findings);

        // The enum runs Info < Warnung < Fehler, so Max yields the most severe finding.
        var severity = findings.Count == 0 ? FontStructureSeverity.Info : findings.Max(f => f.Severity);
        return new FontStructureResult(true, findings, severity, null);
    }

    /// <summary>Each table's checksum must match the value stored in the table record.</summary>
    private static void CheckChecksums(ReadOnlySpan<byte> sfnt, Dictionary<string, byte[]> dict, List<FontStructureFinding> findings)
    {
        // The 12-byte sfnt header holds numTables at offset 4; without it no record can be
        // located.
        if (sfnt.Length < 12)
            return;

        var numTables = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(sfnt[4..]);
        // Table records start right after the header and are 16 bytes each (tag, checksum, offset,
        // length), so record i sits at 12 + 16·i and its stored checksum at 4 bytes past that.
        var rec = 12;
        for (var i = 0; i < numTables; i++)
        {
            // A directory cut short ends the loop instead of reading past the buffer.
            if (rec + 16 > sfnt.Length)
                break;

            var tag = System.Text.Encoding.ASCII.GetString(sfnt.Slice(rec, 4));
            var stored = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(sfnt[(rec + 4)..]);
            // head is excluded because its checksumAdjustment field is zeroed while checksumming.
            if (tag != "head" && dict.TryGetValue(tag, out var data) && SfntTables.Checksum(data) != stored)
                findings.Add(new FontStructureFinding(FontStructureSeverity.Fehler, "FED8_CHECKSUM_MISMATCH", "Die Pruefsumme der Tabelle '" + tag + "' stimmt nicht mit dem Tabellenverzeichnis ueberein."));

            rec += 16;
        }
    }

    /// <summary>FED.8: hhea.numberOfHMetrics long metrics + (numGlyphs − numberOfHMetrics) advances fit hmtx.</summary>
    private static void CheckHMetrics(Dictionary<string, byte[]> dict, List<FontStructureFinding> findings)
    {
        // maxp.numGlyphs is read at offset 4 and hhea.numberOfHMetrics at offset 34, hence the
        // minimum lengths 6 and 36.
        if (!dict.TryGetValue("maxp", out var maxp) || maxp.Length < 6 || !dict.TryGetValue("hhea", out var hhea) || hhea.Length < 36 || !dict.TryGetValue("hmtx", out var hmtx))
            return;

        var numGlyphs = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(4));
        var numberOfHMetrics = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(hhea.AsSpan(34));
        if (numberOfHMetrics > numGlyphs)
        {
            findings.Add(new FontStructureFinding(FontStructureSeverity.Fehler, "FED8_HMETRICS_EXCEEDS_GLYPHCOUNT", $"hhea.numberOfHMetrics ({numberOfHMetrics}) ist groesser als maxp.numGlyphs ({numGlyphs})."));
            return;
        }

        // Each long metric is 4 bytes and each trailing advance 2 bytes; for 10 glyphs with 4
        // metrics that is 4·4 + 6·2 = 28 bytes.
        var needed = numberOfHMetrics * 4 + Math.Max(0, numGlyphs - numberOfHMetrics) * 2;
        if (hmtx.Length < needed)
            findings.Add(new FontStructureFinding(FontStructureSeverity.Fehler, "FED8_HMTX_TOO_SHORT", $"hmtx ist zu kurz fuer {numGlyphs} Glyphen (erwartet mindestens {needed} Byte, hat {hmtx.Length})."));
    }

    /// <summary>FED.8: loca must cover numGlyphs + 1 entries and its last entry must equal the size of glyf (using head.indexToLocFormat).</summary>
    private static void CheckLocaGlyf(Dictionary<string, byte[]> dict, List<FontStructureFinding> findings)
    {
        // head.indexToLocFormat lies at offset 50, so head must be at least 52 bytes long.
        if (!dict.TryGetValue("head", out var head) || head.Length < 52 || !dict.TryGetValue("loca", out var loca) || !dict.TryGetValue("glyf", out var glyf) || !dict.TryGetValue("maxp", out var maxp) || maxp.Length < 6)
            return;

        var numGlyphs = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(4));
        var locFormat = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(head.AsSpan(50));
        // Format 0 uses 2-byte entries; any other value is treated as 4-byte entries.
        var entrySize = locFormat == 0 ? 2 : 4;
        // loca has one entry more than there are glyphs; for 10 glyphs in format 0 that is 11·2 =
        // 22 bytes.
        var needed = (numGlyphs + 1) * entrySize;
        if (loca.Length < needed)
        {
            findings.Add(new FontStructureFinding(FontStructureSeverity.Fehler, "FED8_LOCA_TOO_SHORT", $"loca ist zu kurz fuer {numGlyphs} Glyphen (erwartet {needed} Byte, hat {loca.Length})."));
            return;
        }

        // The last entry sits at index numGlyphs; 2-byte entries store half the offset, so a
        // stored 600 means 1200 bytes, which must equal the glyf length.
        var lastEntry = locFormat == 0
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(loca.AsSpan(numGlyphs * 2)) * 2u
            : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(loca.AsSpan(numGlyphs * 4));
        if (lastEntry != (uint)glyf.Length)
            findings.Add(new FontStructureFinding(FontStructureSeverity.Fehler, "FED8_LOCA_GLYF_MISMATCH", $"Der letzte loca-Eintrag ({lastEntry}) stimmt nicht mit der Groesse von glyf ({glyf.Length}) ueberein."));
    }

    /// <summary>cmap must not reference glyph ids outside the font — parsed via <see cref="TrueTypeFont"/>.</summary>
    private static void CheckCmapGidRange(ReadOnlyMemory<byte> sfnt, Dictionary<string, byte[]> dict, List<FontStructureFinding> findings)
    {
        if (!dict.TryGetValue("maxp", out var maxpForGlyphs) || maxpForGlyphs.Length < 6 || !dict.ContainsKey("cmap"))
            return;

        TrueTypeFont font;
        try
        {
            // The whole font is parsed again here, and a failure becomes a finding instead of
            // ending the check.
            font = TrueTypeFont.Parse(sfnt);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            findings.Add(new FontStructureFinding(FontStructureSeverity.Fehler, "FED8_UNPARSABLE", "Die Schrift laesst sich trotz vorhandener Pflichttabellen nicht parsen: " + ex.Message));
            return;
        }

        var glyphCount = font.GlyphCount;
        foreach (var (codepoint, gid) in font.CmapEntries)
        {
            // Only the first glyph id beyond the glyph count is reported, because the method
            // returns after adding it.
            if (gid >= glyphCount)
            {
                findings.Add(new FontStructureFinding(FontStructureSeverity.Fehler, "FED8_CMAP_GID_OUT_OF_RANGE", $"cmap bildet Codepunkt U+{codepoint:X4} auf Glyph {gid} ab, aber die Schrift hat nur {glyphCount} Glyphen."));
                return;
            }
        }
    }
}
