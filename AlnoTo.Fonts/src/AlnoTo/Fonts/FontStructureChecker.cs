/*
 * Checks an SFNT font without rejecting it. The table directory is parsed once into a tag-to-bytes
 * inventory. A fixed sequence of checks then adds findings to one shared list: required tables,
 * directory checksums, hhea/hmtx sizes, loca against glyf for non-CFF fonts, and cmap glyph ids.
 * Each check returns silently when the tables it needs are absent or too short, because missing
 * tables are already reported.
 */
using System.IO;
using System.Buffers.Binary;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

public static partial class FontStructureChecker
{
    /// <summary>
    /// Prüft, ob eine SFNT-Datei intern konsistent ist. <c>Ok</c> bedeutet
    /// nur, dass die Datei parsbar ist; fehlende Pflichttabellen, falsche
    /// Directory-Prüfsummen sowie unstimmige Header, Loca und cmap stehen
    /// in <c>Findings</c>.
    /// </summary>
    public static FontStructureResult Check(ReadOnlyMemory<byte> sfnt)
    {
        IReadOnlyList<(string Tag, byte[] Data)> tables;
        uint version;

        // An unreadable table directory is the only failure that makes Ok false. Other exception
        // types are not caught here and propagate.
        try
        {
            tables = TableHelpers.ReadSortedTables(sfnt.Span, out version);
        }
        catch (InvalidDataException exception)
        {
            return new FontStructureResult(
                false, Array.Empty<FontStructureFinding>(),
                FontStructureSeverity.Fehler, exception.Message);
        }

        var inventory = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (tag, data) in tables) inventory[tag] = data;

        var findings = new List<FontStructureFinding>();
        // The presence of a "CFF " table alone decides which required list applies and whether
        // loca is checked at all.
        var cff = inventory.ContainsKey("CFF ");
        string[] required = cff ? CffTables : OutlineTables;
        foreach (var tag in required)
            if (!inventory.ContainsKey(tag))
                findings.Add(new FontStructureFinding(
                    FontStructureSeverity.Fehler, "table-missing",
                    $"Pflichttabelle '{tag}' fehlt."));

        // Checksums come from the raw directory bytes because the inventory keeps only tag and
        // data.
        CheckChecksums(sfnt.Span, inventory, findings);
        CheckHeaders(inventory, findings);
        if (!cff) CheckLoca(inventory, findings);
        CheckCmapInRange(sfnt, inventory, findings);

        // Overall severity is the highest finding by enum order, or Info when there are no
        // findings.
        var severity = findings.Count == 0
            ? FontStructureSeverity.Info
            : findings.Max(static finding => finding.Severity);

        return new FontStructureResult(true, findings, severity, null);
    }

    /// <summary>
    /// Walks the 16-byte directory records from offset 12, taking the record count from the UInt16
    /// at offset 4. A record that would run past the data ends the walk, so a directory claiming 10
    /// tables needs 172 bytes.
    /// </summary>
    private static void CheckChecksums(
        ReadOnlySpan<byte> sfnt,
        Dictionary<string, byte[]> inventory,
        List<FontStructureFinding> findings)
    {
        if (sfnt.Length < 12) return;
        var count = BinaryPrimitives.ReadUInt16BigEndian(sfnt[4..]);
        var offset = 12;
        for (var index = 0; index < count; index++)
        {
            if (offset + 16 > sfnt.Length) break;
            var tag = System.Text.Encoding.ASCII.GetString(sfnt.Slice(offset, 4));
            var recorded = BinaryPrimitives.ReadUInt32BigEndian(sfnt[(offset + 4)..]);
            // head is skipped because its directory checksum is computed with checkSumAdjustment
            // zeroed, so its stored bytes would not match. Tags absent from the inventory are
            // skipped too.
            if (tag is not "head" &&
                inventory.TryGetValue(tag, out var data) &&
                TableHelpers.CalculateChecksum(data) != recorded)
                findings.Add(new FontStructureFinding(
                    FontStructureSeverity.Fehler, "table-checksum-bad",
                    $"Directory-Prüfsumme der Tabelle '{tag}' passt nicht (Daten beschädigt)."));
            offset += 16;
        }
    }

    private static void CheckHeaders(
        Dictionary<string, byte[]> inventory,
        List<FontStructureFinding> findings)
    {
        if (!inventory.TryGetValue("maxp", out var maxp) || maxp.Length < 6 ||
            !inventory.TryGetValue("hhea", out var hhea) || hhea.Length < 36 ||
            !inventory.TryGetValue("hmtx", out var hmtx))
            return;

        var glyphs = BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(4));
        var horizontalMetrics = BinaryPrimitives.ReadUInt16BigEndian(hhea.AsSpan(34));
        if (horizontalMetrics > glyphs)
        {
            findings.Add(new FontStructureFinding(
                FontStructureSeverity.Fehler, "hmetrics-count-bad",
                $"hhea nennt {horizontalMetrics} horizontale Metriken, die Font hat aber nur {glyphs} Glyphen."));
            // Without a valid metrics count the hmtx size cannot be computed, so that check is
            // skipped.
            return;
        }

        // Full metrics take 4 bytes each and the remaining glyphs take a 2-byte side bearing each:
        // 100 glyphs with 10 metrics need 40 + 180 = 220 bytes.
        var expected = horizontalMetrics * 4 + Math.Max(0, glyphs - horizontalMetrics) * 2;
        if (hmtx.Length < expected)
            findings.Add(new FontStructureFinding(
                FontStructureSeverity.Fehler, "hmtx-too-small",
                $"Font nennt {glyphs} Glyphen, hmtx braucht mindestens {expected} Bytes, hat aber nur {hmtx.Length}."));
    }

    private static void CheckLoca(
        Dictionary<string, byte[]> inventory,
        List<FontStructureFinding> findings)
    {
        if (!inventory.TryGetValue("head", out var head) || head.Length < 52 ||
            !inventory.TryGetValue("loca", out var loca) ||
            !inventory.TryGetValue("glyf", out var glyf) ||
            !inventory.TryGetValue("maxp", out var maxp) || maxp.Length < 6)
            return;

        var glyphs = BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(4));
        // indexToLocFormat sits at head offset 50. A value of 0 means 16-bit entries storing half
        // the byte offset; any other value means 32-bit entries.
        var shortOffsets = BinaryPrimitives.ReadInt16BigEndian(head.AsSpan(50)) == 0;
        // There is one entry per glyph plus an end entry: 100 glyphs in short format need 202
        // bytes.
        var expected = (glyphs + 1) * (shortOffsets ? 2 : 4);
        if (loca.Length < expected)
        {
            findings.Add(new FontStructureFinding(
                FontStructureSeverity.Fehler, "loca-too-small",
                $"Font nennt {glyphs} Glyphen, loca braucht mindestens {expected} Bytes, hat aber nur {loca.Length}."));
            return;
        }

        // The end entry must equal the glyf length. A short value of 2048 means 4096 bytes. A long
        // value above int.MaxValue turns negative and so never matches.
        var required = shortOffsets
            ? (int)BinaryPrimitives.ReadUInt16BigEndian(loca.AsSpan(glyphs * 2)) * 2
            : unchecked((int)BinaryPrimitives.ReadUInt32BigEndian(loca.AsSpan(glyphs * 4)));
        if (required != glyf.Length)
            findings.Add(new FontStructureFinding(
                FontStructureSeverity.Fehler, "loca-end-bad",
                $"Letzter loca-Eintrag ({required}) passt nicht zur Länge der glyf-Tabelle ({glyf.Length})."));
    }

    /// <summary>
    /// Checks that each cmap mapping decoded through TrueTypeFont points below the parsed glyph
    /// count.
    /// </summary>
    private static void CheckCmapInRange(
        ReadOnlyMemory<byte> sfnt,
        Dictionary<string, byte[]> inventory,
        List<FontStructureFinding> findings)
    {
        if (!inventory.TryGetValue("maxp", out var maxp) ||
            maxp.Length < 6 ||
            !inventory.ContainsKey("cmap"))
            return;

        TrueTypeFont font;
        try
        {
            font = TrueTypeFont.Parse(sfnt);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or NotSupportedException)
        {
            findings.Add(new FontStructureFinding(
                FontStructureSeverity.Fehler, "cmap-undecodable",
                "Unicode-cmap nicht lesbar: " + exception.Message));
            return;
        }

        var glyphCount = font.GlyphCount;
        foreach (var (codepoint, glyph) in font.CmapEntries)
        {
            if (glyph < glyphCount) continue;

            findings.Add(new FontStructureFinding(
                FontStructureSeverity.Fehler, "cmap-glyph-out-of-range",
                $"Unicode U+{codepoint:X4} zeigt auf Glyph {glyph}, " +
                $"die Font hat aber nur {glyphCount} Glyphen."));
            // Only the first out-of-range mapping is reported, and the remaining mappings are not
            // examined.
            return;
        }
    }
}
