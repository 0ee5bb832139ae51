using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Haengt einer Schrift Glyphenplaetze an, ohne vorhandene Glyphen umzunummerieren. In glyf-Schriften werden
/// <c>glyf</c> und <c>loca</c> neu gebaut (<see cref="GlyphOutlineTables.BuildGlyf"/>,
/// <see cref="GlyphOutlineTables.BuildLocaLong"/>, loca stets in der langen Form); CFF-Schriften werden ueber
/// <see cref="GlyphOutlineEditor.BuildOpenTypeCff"/> neu geschrieben. Die angehaengten Plaetze haben eine leere Kontur.
/// </summary>
public static class GlyphSlotEditor
{
    /// <summary>
    /// Die groesste Glyphenzahl, die eine Schriftdatei traegt: <c>maxp.numGlyphs</c> ist eine 16-Bit-Zahl.
    /// </summary>
    public const int MaxGlyphen = 0xFFFF;

    /// <summary>
    /// Gibt die Schrift mit <paramref name="anzahl"/> angehaengten Glyphenplaetzen zurueck. Die neuen Glyphen haben
    /// eine leere Kontur und den Vorschub <paramref name="vorschub"/>.
    /// </summary>
    /// <exception cref="NotSupportedException">Die Schrift traegt CFF2-Umrisse.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Die Schrift haette mehr als <see cref="MaxGlyphen"/> Glyphen.</exception>
    public static byte[] AppendGlyphs(byte[] font, int anzahl = 1, int vorschub = 0)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentOutOfRangeException.ThrowIfLessThan(anzahl, 1);

        var quelle = GlyphOutlineEditor.Parse(font);
        if (quelle.HasCff2Outlines) throw new NotSupportedException(
            "Einen Glyphenplatz anzulegen geht in glyf- und CFF-Schriften, nicht in CFF2 (variabel).");
        int neueZahl = quelle.GlyphCount + anzahl;
        // This is checked before any rebuild so that the 16-bit numGlyphs and numberOfHMetrics
        // fields cannot wrap.
        if (neueZahl > MaxGlyphen)
            throw new ArgumentOutOfRangeException(nameof(anzahl),
                $"Die Schrift haette {neueZahl} Glyphen; das Format traegt hoechstens {MaxGlyphen}.");

        if (quelle.HasCffOutlines) return BaueCff(quelle, neueZahl, vorschub, null);

        var neue = new Dictionary<int, GlyphPath>();
        for (int glyphId = quelle.GlyphCount; glyphId < neueZahl; glyphId++)
            neue[glyphId] = new GlyphPath { AdvanceWidth = vorschub };

        return Baue(quelle, neueZahl, neue, vorschub);
    }

    /// <summary>
    /// Leert die Kontur einer vorhandenen Glyphe.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Die Glyphen-ID liegt ausserhalb der Schrift.</exception>
    public static byte[] ClearGlyph(byte[] font, int glyphId)
    {
        ArgumentNullException.ThrowIfNull(font);

        var schrift = GlyphOutlineEditor.Parse(font);
        // The range is checked here, before SetOutline sees the ID.
        if (glyphId < 0 || glyphId >= schrift.GlyphCount)
            throw new ArgumentOutOfRangeException(nameof(glyphId),
                $"Die Glyph-ID {glyphId} liegt ausserhalb der Schrift.");

        return GlyphOutlineEditor.SetOutline(font, glyphId, new GlyphPath(), 0.5);
    }

    /// <summary>
    /// Haengt einen Glyphenplatz mit dem Vorschub <paramref name="vorschub"/> an, gibt ihm optional den Namen
    /// <paramref name="name"/> und ordnet optional das Codepoint <paramref name="codepoint"/> im <c>cmap</c>
    /// dem neuen Platz zu.
    /// </summary>
    /// <exception cref="ArgumentException">Der Name ist kein gueltiger Glyphenname.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Das Codepoint ist kein Unicode-Skalarwert.</exception>
    public static byte[] AppendGlyph(byte[] font, int vorschub, string? name, int? codepoint)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (name != null && !GueltigerName(name))
            throw new ArgumentException(
                "Ein Glyphenname hat 1 bis 63 Zeichen aus A-Z, a-z, 0-9, Punkt, Unterstrich und Bindestrich.", nameof(name));
        // Surrogates U+D800 to U+DFFF and values above U+10FFFF are rejected.
        if (codepoint is int wert && (wert < 0 || wert > 0x10FFFF || (wert >= 0xD800 && wert <= 0xDFFF)))
            throw new ArgumentOutOfRangeException(nameof(codepoint), "Das Zeichen ist kein Unicode-Skalarwert.");

        var quelle = GlyphOutlineEditor.Parse(font);
        int vorher = quelle.GlyphCount;

        byte[] neu;
        if (quelle.HasCffOutlines && !quelle.HasCff2Outlines)
        {
            if (vorher + 1 > MaxGlyphen)
                throw new ArgumentOutOfRangeException(nameof(font),
                    $"Die Schrift haette {vorher + 1} Glyphen; das Format traegt hoechstens {MaxGlyphen}.");
            neu = BaueCff(quelle, vorher + 1, vorschub, name);
        }
        else
        {
            // CFF2 fonts reach this branch and are rejected by AppendGlyphs.
            neu = AppendGlyphs(font, 1, vorschub);
            if (name != null)
            {
                var mit = TrueTypeFont.Parse(neu);
                // In glyf fonts the name goes into the post table, and the existing names are
                // copied over.
                var namen = new Dictionary<int, string>(FontPostNames.Read(mit)) { [vorher] = name };
                neu = FontPostNames.SetNames(mit, namen);
            }
        }

        if (codepoint is int cp)
        {
            var mit = TrueTypeFont.Parse(neu);
            // vorher is the ID of the slot just appended, because new slots start at the old glyph
            // count. An existing mapping for the same code point is replaced.
            var einstellungen = new Dictionary<int, int>(mit.CmapEntries) { [cp] = vorher };
            // A cmap whose code points all stay at or below U+FFFF keeps format 4. A single code
            // point above that, such as U+1F600, forces format 12 for the whole map.
            var format = einstellungen.Keys.All(static c => c <= MaxGlyphen)
                ? CmapEditFormat.Format4 : CmapEditFormat.Format12;
            neu = FontCmapEditor.SetCmap(mit, einstellungen, format);
        }

        return neu;
    }

    private static bool GueltigerName(string name)
    {
        return name.Length is >= 1 and <= 63 && name.All(static c =>
            c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.' or '_');
    }

    /// <summary>
    /// Haengt Glyphenplaetze an eine CFF-Schrift an: liest alle vorhandenen Umrisse und Namen, schreibt
    /// <c>maxp</c> und <c>hmtx</c> fort und baut die CFF-Tabelle mit den leeren neuen Glyphen neu auf.
    /// </summary>
    private static byte[] BaueCff(TrueTypeFont quelle, int neueZahl, int vorschub, string? neueNamen)
    {
        List<(string Tag, byte[] Data)> tabellen = SfntWriter.ReadTables(quelle.Bytes.ToArray(), out _);
        if (tabellen.Count == 0) throw new InvalidDataException(
            "Keine lesbare sfnt-Schriftdatei (Tabellenverzeichnis fehlt).");
        var namen = GlyphOutlineEditor.CffNames(quelle);
        var glyphen = new List<GlyphPath>(neueZahl);
        for (int glyphId = 0; glyphId < quelle.GlyphCount; glyphId++)
            glyphen.Add(GlyphOutlineEditor.ReadOutline(quelle, glyphId));
        for (int glyphId = quelle.GlyphCount; glyphId < neueZahl; glyphId++)
            glyphen.Add(new GlyphPath { AdvanceWidth = vorschub });

        SetzeGlyphenzahl(tabellen, neueZahl);
        ErweitereHmtx(tabellen, quelle, neueZahl, vorschub);
        // 'OTTO'
        var ot = TrueTypeFont.Parse(SfntWriter.Write(0x4F54544Fu, tabellen));

        var neueNamenListe = new List<string?>(neueZahl);
        for (int i = 0; i < neueZahl; i++)
            neueNamenListe.Add(namen is not null && i < namen.Length ? namen[i] : null);
        // The name lands on the first appended slot. AppendGlyph appends exactly one.
        if (neueNamen is not null) neueNamenListe[quelle.GlyphCount] = neueNamen;

        return GlyphOutlineEditor.BuildOpenTypeCff(ot, glyphen, neueNamenListe);
    }

    /// <summary>
    /// Haengt leere glyf-Plaetze an: <c>glyf</c> und <c>loca</c> werden neu gebaut, <c>loca</c> in der langen Form,
    /// <c>hdmx</c>, <c>LTSH</c> und <c>VDMX</c> entfallen, <c>numGlyphs</c> und <c>hmtx</c> werden fortgeschrieben.
    /// </summary>
    private static byte[] Baue(
        TrueTypeFont quelle,
        int neueZahl,
        IReadOnlyDictionary<int, GlyphPath> neue,
        int vorschub)
    {
        var bytes = quelle.Bytes.ToArray();
        List<(string Tag, byte[] Data)> tabellen = SfntWriter.ReadTables(bytes, out _);
        if (tabellen.Count == 0) throw new InvalidDataException(
            "Keine lesbare sfnt-Schriftdatei (Tabellenverzeichnis fehlt).");
        if (Tabelle(tabellen, "glyf") is null) throw new NotSupportedException(
            "Die Schrift traegt keine glyf-Tabelle.");

        var eintraege = new List<byte[]>(neueZahl);
        for (int glyphId = 0; glyphId < quelle.GlyphCount; glyphId++)
        {
            // The offsets from TryGlyphLocation index the whole file. An empty, unlocatable or
            // out-of-file glyph becomes an empty entry, so it keeps its ID but has no outline.
            eintraege.Add(quelle.TryGlyphLocation(glyphId, out int anfang, out int laenge)
                          && laenge > 0 && anfang >= 0 && anfang + laenge <= bytes.Length
                ? Gepolstert(bytes.AsSpan(anfang, laenge).ToArray()) : Array.Empty<byte>());
        }
        for (int glyphId = quelle.GlyphCount; glyphId < neueZahl; glyphId++)
        {
            // Appended slots hold empty paths, so they become zero-length glyf entries.
            eintraege.Add(neue.TryGetValue(glyphId, out var pfad) && !pfad.IsEmpty
                ? GlyphOutlineTables.BuildGlyfEntry(pfad, 0.5) : Array.Empty<byte>());
        }

        // These tables hold data tied to the old glyph count, so they are dropped rather than
        // rewritten. glyf and loca are removed here and added back rebuilt.
        tabellen.RemoveAll(static t => t.Tag is "glyf" or "loca" or "hdmx" or "LTSH" or "VDMX");
        tabellen.Add(("glyf", GlyphOutlineTables.BuildGlyf(eintraege)));
        tabellen.Add(("loca", GlyphOutlineTables.BuildLocaLong(eintraege)));
        SetzeGlyphenzahl(tabellen, neueZahl);
        SetzeLocaFormatLang(tabellen);
        ErweitereHmtx(tabellen, quelle, neueZahl, vorschub);

        // 0x00010000: TrueType-Umrisse
        return SfntWriter.Write(0x00010000u, tabellen);
    }

    private static byte[] Gepolstert(byte[] roh)
    {
        // This rounds up to a multiple of 4, filling with zeros: 13 bytes become 16, and 16 stay
        // 16.
        var polster = new byte[(roh.Length + 3) & ~3];
        roh.CopyTo(polster, 0);
        return polster;
    }

    private static byte[]? Tabelle(List<(string Tag, byte[] Data)> tabellen, string tag) =>
        tabellen.Find(t => t.Tag == tag).Data;

    private static void SetzeGlyphenzahl(List<(string Tag, byte[] Data)> tabellen, int zahl)
    {
        var maxp = Tabelle(tabellen, "maxp");
        if (maxp is null || maxp.Length < 6) throw new InvalidDataException(
            "Die Schrift traegt keine brauchbare maxp-Tabelle.");
        // numGlyphs sits at maxp offset 4. The cast keeps the value only while zahl is at most
        // MaxGlyphen.
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(4), (ushort)zahl);
    }

    private static void SetzeLocaFormatLang(List<(string Tag, byte[] Data)> tabellen)
    {
        var head = Tabelle(tabellen, "head");
        if (head is null || head.Length < 52) throw new InvalidDataException(
            "Die Schrift traegt keine brauchbare head-Tabelle.");
        // indexToLocFormat sits at head offset 50. The value 1 selects the long loca that
        // BuildLocaLong writes, and the two must agree.
        BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(50), 1);
    }

    private static void ErweitereHmtx(List<(string Tag, byte[] Data)> tabellen, TrueTypeFont quelle, int neueZahl, int vorschub)
    {
        int hhea = tabellen.FindIndex(t => t.Tag == "hhea");
        int hmtx = tabellen.FindIndex(t => t.Tag == "hmtx");
        if (hhea < 0 || hmtx < 0 || tabellen[hhea].Data.Length < 36)
            throw new InvalidDataException("Die Schrift traegt keine brauchbare hhea/hmtx-Tabelle.");
        int metriken = quelle.NumberOfHMetrics;
        var daten = tabellen[hmtx].Data;
        var neu = new byte[neueZahl * 4];
        for (int glyphId = 0; glyphId < neueZahl; glyphId++)
        {
            ushort aw;
            short lsb;
            if (glyphId < quelle.GlyphCount)
            {
                // Advances are clamped to the uint16 range before writing, so 70000 becomes 65535.
                aw = (ushort)Math.Clamp(quelle.AdvanceWidth(glyphId), 0, ushort.MaxValue);
                // Glyphs past numberOfHMetrics keep only a left side bearing, stored after the
                // full records. With 3 metrics, glyph 5 reads at 3*4 + 2*2 = 16, and glyph 1 reads
                // at 1*4 + 2 = 6.
                int position = glyphId < metriken ? glyphId * 4 + 2 : metriken * 4 + (glyphId - metriken) * 2;
                lsb = position + 2 <= daten.Length ? BinaryPrimitives.ReadInt16BigEndian(daten.AsSpan(position)) : (short)0;
            }
            else
            {
                aw = (ushort)Math.Clamp(vorschub, 0, ushort.MaxValue);
                lsb = 0;
            }
            BinaryPrimitives.WriteUInt16BigEndian(neu.AsSpan(glyphId * 4), aw);
            BinaryPrimitives.WriteInt16BigEndian(neu.AsSpan(glyphId * 4 + 2), lsb);
        }
        tabellen[hmtx] = ("hmtx", neu);
        // The rebuilt hmtx holds one full record per glyph, so numberOfHMetrics at hhea offset 34
        // becomes the glyph count. The length check of 36 covers this field.
        BinaryPrimitives.WriteUInt16BigEndian(tabellen[hhea].Data.AsSpan(34), (ushort)neueZahl);
    }
}
