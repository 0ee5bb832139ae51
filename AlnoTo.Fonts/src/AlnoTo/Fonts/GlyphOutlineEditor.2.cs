using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest die Umrisse der Glyphen einer Schrift aus und schreibt sie wieder
/// hinein. Ohne dieses Gegenstueck waere der Glyph-Editor nur ein Betrachter:
/// eine gezeichnete Kontur liesse sich zwar speichern, aber nie sichtbar in
/// eine Schrift zurueckschreiben.
/// </summary>
/// <remarks>
/// Unterstuetzt werden <b>glyf</b>- und <b>CFF</b>-Schriften. Beim Schreiben
/// entsteht die Schrift neu; Tabellen, die die Umrisse nicht betreffen,
/// werden unveraendert uebernommen.
/// </remarks>
public static class GlyphOutlineEditor
{
    /// <summary>Die Kontur einer Glyphe, aus glyf <b>oder</b> CFF.</summary>
    public static GlyphPath ReadOutline(byte[] font, int glyphId)
    {
        ArgumentNullException.ThrowIfNull(font);
        var parsed = Parse(font);
        if (glyphId < 0 || glyphId >= parsed.GlyphCount)
            throw new ArgumentOutOfRangeException(nameof(glyphId),
                "Die Glyph-ID liegt ausserhalb der Schrift.");
        return ReadOutline(parsed, GlyphBoundsReader.Create(parsed), glyphId);
    }

    /// <summary>
    /// Wie <see cref="ReadOutline(byte[], int)"/>, aber mit einer schon
    /// geparsten Schrift.
    /// </summary>
    public static GlyphPath ReadOutline(TrueTypeFont font, int glyphId)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (glyphId < 0 || glyphId >= font.GlyphCount)
            throw new ArgumentOutOfRangeException(nameof(glyphId),
                "Die Glyph-ID liegt ausserhalb der Schrift.");
        return ReadOutline(font, GlyphBoundsReader.Create(font), glyphId);
    }

    /// <summary>Die Umrisse aller Glyphen einer Schrift — auch bei einer CFF-Schrift.</summary>
    public static IReadOnlyList<GlyphPath> ReadAllOutlines(byte[] font)
    {
        ArgumentNullException.ThrowIfNull(font);
        return ReadAllOutlines(Parse(font));
    }

    /// <summary>
    /// Ersetzt den Umriss <b>einer</b> Glyphe. Fuer <b>viele</b> Glyphen auf
    /// einmal ist <see cref="SetOutlines"/> weit billiger, weil die Schrift
    /// dort nur einmal neu gebaut wird.
    /// </summary>
    public static byte[] SetOutline(byte[] font, int glyphId, GlyphPath path, double tolerance = 0.5)
    {
        // The font itself is checked in SetOutlines, while path has to be checked here because the
        // dictionary would accept null.
        ArgumentNullException.ThrowIfNull(path);
        return SetOutlines(font,
            new Dictionary<int, GlyphPath> { [glyphId] = path }, tolerance);
    }

    /// <summary>
    /// Ersetzt die Umrisse mehrerer Glyphen in einem Durchgang.
    /// </summary>
    /// <remarks>
    /// Die ganze Schrift entsteht neu; Tabellen, die die Umrisse nicht
    /// betreffen, werden unveraendert uebernommen.
    /// </remarks>
    /// <param name="font">Die Ausgangsschrift (TrueType oder OpenType/CFF).</param>
    /// <param name="paths">Glyph-ID → neuer Umriss.</param>
    /// <param name="tolerance">
    /// Glaettung der glyf-Kurven beim Zurueckschreiben; CFF-Schriften sind hiervon nicht betroffen.
    /// </param>
    public static byte[] SetOutlines(byte[] font, IReadOnlyDictionary<int, GlyphPath> paths,
                                     double tolerance = 0.5)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(paths);
        var parsed = Parse(font);
        foreach (var id in paths.Keys)
        {
            if (id < 0 || id >= parsed.GlyphCount)
                throw new ArgumentOutOfRangeException(nameof(paths),
                    $"Die Glyph-ID {id} liegt ausserhalb der Schrift.");
        }
        // All IDs are validated before any rewrite begins. Only fonts with a CFF table take the
        // CFF branch, and the tolerance is used only on the glyf branch. A replaced glyph may be a
        // component, so the glyf branch recomputes the composite counters of maxp.
        if (parsed.HasCff2Outlines)
            throw new NotSupportedException(
                "CFF2-Umrisse lassen sich nicht zurueckschreiben; beim Neubau gingen alle uebrigen Glyphen verloren.");
        return parsed.HasCffOutlines
            ? RewriteCff(parsed, paths)
            : KomponentenInMaxp(RewriteGlyf(parsed, paths, tolerance));
    }

    /// <summary>
    /// Schreibt eine zusammengesetzte Glyphe, ohne Metriken eines Teils zu uebernehmen.
    /// </summary>
    public static byte[] SetComposite(byte[] font, int glyphId, IReadOnlyList<GlyphComponent> parts)
    {
        return SetComposite(font, glyphId, parts, null);
    }

    /// <summary>
    /// Schreibt eine zusammengesetzte Glyphe — so wie <see cref="SetOutline"/> eine
    /// einzelne Kontur ersetzt.
    /// </summary>
    /// <remarks>
    /// Die <i>Teile</i> <b>verweisen</b> auf schon vorhandene Glyphen, statt deren
    /// Umrisse zu kopieren; eine Aenderung an einem Teil kommt so automatisch in der
    /// zusammengesetzten Glyphe an. Die Bounding Box ergibt sich aus den Teilen.
    ///
    /// <para>Geschrieben wird in die <c>glyf</c>-Tabelle; bei einer CFF-Schrift gibt es
    /// eine <see cref="NotSupportedException"/>. Teile, die die Glyphe selbst
    /// (auch ueber mehrere Stufen) enthalten, werden abgelehnt, weil ihr Aufloesen
    /// endlos waere.</para></remarks>
    /// <param name="metricsFrom">
    /// Der Index des Teils, dessen Breite und linker Randabstand die ganze Glyphe
    /// bekommt — bei einem Akzentbuchstaben etwa der Grundbuchstabe.
    /// </param>
    public static byte[] SetComposite(byte[] font, int glyphId, IReadOnlyList<GlyphComponent> parts,
                                      int? metricsFrom)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(parts);
        // This index check runs before the empty-parts check, so an empty list together with a
        // metricsFrom value fails with ArgumentOutOfRangeException.
        if (metricsFrom is { } i && (i < 0 || i >= parts.Count))
            throw new ArgumentOutOfRangeException(nameof(metricsFrom), "Der Index nennt keinen Teil.");
        if (parts.Count == 0)
            throw new ArgumentException("Ein zusammengesetzter Glyph braucht mindestens einen Teil.",
                nameof(parts));
        var parsed = Parse(font);
        if (parsed.HasCffOutlines || parsed.HasCff2Outlines)
            throw new NotSupportedException(
                "Zusammengesetzte Glyphen gibt es nur in glyf-Schriften, nicht in CFF.");
        if (glyphId < 0 || glyphId >= parsed.GlyphCount)
            throw new ArgumentOutOfRangeException(nameof(glyphId),
                $"Die Glyph-ID {glyphId} liegt ausserhalb der Schrift.");
        foreach (var part in parts)
        {
            if (part.GlyphId == glyphId)
                throw new ArgumentException(
                    "Eine Glyphe darf sich nicht selbst enthalten — das waere beim Aufloesen eine Endlosschleife.",
                    nameof(parts));
            if (part.GlyphId < 0 || part.GlyphId >= parsed.GlyphCount)
                throw new ArgumentOutOfRangeException(nameof(parts),
                    $"Die Glyph-ID {part.GlyphId} liegt ausserhalb der Schrift.");
        }
        // Ringe ueber mehrere Stufen ablehnen.
        foreach (var part in parts)
            if (EnthaeltUeberStufen(parsed, part.GlyphId, glyphId, 0))
                throw new ArgumentException(
                    $"Ring: Glyphe {part.GlyphId} enthaelt (ueber ihre Teile) schon Glyphe {glyphId} — "
                    + "beim Aufloesen eine Endlosschleife.", nameof(parts));
        var gerippt = GlyphOutlineTables.BuildCompositeEntry(
            parts, CompositeBounds(parsed, parts), metricsFrom);
        // Die Komponenten-Zaehler in maxp nachziehen.
        var ausgang = KomponentenInMaxp(RewriteGlyfRaw(parsed, new Dictionary<int, byte[]>
        {
            [glyphId] = gerippt,
        }));
        if (metricsFrom is { } wo)
        {
            // The metrics are read from the rebuilt font. Width and lsb of the source part are
            // copied onto the new composite, overriding the xMin bearing that AssembleTrueType
            // wrote.
            var schrift = TrueTypeFont.Parse(ausgang);
            var quelle = parts[wo].GlyphId;
            ausgang = FontMetricsEditor.SetMetrics(schrift, new Dictionary<int, FontMetricsEditor.GlyphMetric>
            {
                [glyphId] = new(schrift.AdvanceWidth(quelle), schrift.LeftSideBearing(quelle)),
            });
        }
        return ausgang;
    }

    /// <summary>
    /// Ob <paramref name="glyphe"/> ueber ihre Teile (auch mehrstufig) die Glyphe
    /// <paramref name="gesucht"/> enthaelt. Eine zu tiefe Verschachtelung gilt als Ring.
    /// </summary>
    private static bool EnthaeltUeberStufen(TrueTypeFont font, int glyphe, int gesucht, int tiefe)
    {
        if (glyphe == gesucht) return true;
        // Nesting deeper than 32 levels is treated as a ring, so a long but acyclic chain is
        // rejected as well.
        if (tiefe > 32) return true;
        foreach (var teil in font.CompositeParts(glyphe))
            if (EnthaeltUeberStufen(font, teil.GlyphId, gesucht, tiefe + 1)) return true;
        return false;
    }

    /// <summary>
    /// Traegt die Zaehler der zusammengesetzten Glyphen in <c>maxp</c> ein:
    /// <c>maxCompositePoints</c> (Byte 10), <c>maxCompositeContours</c> (Byte 12),
    /// <c>maxComponentElements</c> (Byte 28) und <c>maxComponentDepth</c> (Byte 30).
    /// </summary>
    internal static byte[] KomponentenInMaxp(byte[] schrift)
    {
        var schriftTeil = TrueTypeFont.Parse(schrift);
        var tabellen = SfntWriter.ReadTables(schrift, out _);
        var i = tabellen.FindIndex(t => t.Tag == "maxp");
        // A maxp shorter than 32 bytes (version 0.5, as in CFF fonts) has no composite fields, so
        // the font is returned unchanged.
        if (i < 0 || tabellen[i].Data.Length < 32) return schrift;

        var span = schriftTeil.Bytes.ToArray();
        var gemerkt = new Dictionary<int, (int Punkte, int Konturen, int Tiefe)>();
        int maxPunkte = 0, maxKonturen = 0, maxElemente = 0, maxTiefe = 0;
        for (var gid = 0; gid < schriftTeil.GlyphCount; gid++)
        {
            var zahl = schriftTeil.CompositeParts(gid).Count;
            if (zahl == 0) continue;
            // Only composite glyphs are measured. Simple glyphs feed into the totals only through
            // the composites that use them.
            var mass = Ps(gid, 0);
            maxPunkte = Math.Max(maxPunkte, mass.Punkte);
            maxKonturen = Math.Max(maxKonturen, mass.Konturen);
            maxElemente = Math.Max(maxElemente, zahl);
            maxTiefe = Math.Max(maxTiefe, mass.Tiefe);
        }
        // These fields are overwritten, not only raised, so they can also shrink to fit the
        // current composites. Each value is capped at 0xFFFF.
        var maxp = (byte[])tabellen[i].Data.Clone();
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(10), (ushort)Math.Min(maxPunkte, 0xFFFF));
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(12), (ushort)Math.Min(maxKonturen, 0xFFFF));
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(28), (ushort)Math.Min(maxElemente, 0xFFFF));
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(30), (ushort)Math.Min(maxTiefe, 0xFFFF));
        tabellen[i] = ("maxp", maxp);
        return SfntWriter.Write(0x00010000, tabellen);

        // Punkte, Konturen und Verschachtelungstiefe einer Glyphe; zusammengesetzte
        // Glyphen summieren Punkte und Konturen ihrer Teile.
        (int Punkte, int Konturen, int Tiefe) Ps(int gid, int stufe)
        {
            if (gemerkt.TryGetValue(gid, out var ganz)) return ganz;
            // Results are memoised per glyph. Nesting beyond 32 levels, a missing location or an
            // entry shorter than the 10-byte header counts as (0, 0, 0) and is not memoised.
            if (stufe > 32 || !schriftTeil.TryGlyphLocation(gid, out var off, out var len)
                || len < 10 || off + 10 > span.Length)
                return (0, 0, 0);
            (int Punkte, int Konturen, int Tiefe) ergebnis;
            var zahlen = BinaryPrimitives.ReadInt16BigEndian(span.AsSpan(off));
            // A negative numberOfContours marks a composite entry.
            if (zahlen >= 0)
            {
                // Der letzte Eintrag von endPtsOfContours ergibt die Punktzahl.
                var ende = off + 10 + (zahlen - 1) * 2;
                if (zahlen == 0 || ende + 2 > span.Length)
                    ergebnis = (0, 0, 0);
                else
                    ergebnis = (BinaryPrimitives.ReadUInt16BigEndian(span.AsSpan(ende)) + 1,
                                zahlen, 0);
            }
            else
            {
                int punkte = 0, konturen = 0, tiefe = 0;
                foreach (var part in schriftTeil.CompositeParts(gid))
                {
                    var rekursiv = Ps(part.GlyphId, stufe + 1);
                    punkte += rekursiv.Punkte;
                    konturen += rekursiv.Konturen;
                    tiefe = Math.Max(tiefe, rekursiv.Tiefe);
                }
                // Eine Ebene hoeher als der tiefste Teil.
                ergebnis = (punkte, konturen, tiefe + 1);
            }
            gemerkt[gid] = ergebnis;
            return ergebnis;
        }
    }

    /// <summary>
    /// Eine Kiste, die alle Teile umschliesst — berechnet aus allen vier Ecken
    /// jedes Teils nach seiner Transformation. Ohne Teile mit Umriss ist sie leer.
    /// </summary>
    private static (int Xmin, int Ymin, int Xmax, int Ymax) CompositeBounds(
        TrueTypeFont font, IReadOnlyList<GlyphComponent> parts)
    {
        var reader = GlyphBoundsReader.Create(font);
        double xmin = double.MaxValue, ymin = double.MaxValue,
               xmax = double.MinValue, ymax = double.MinValue;
        foreach (var part in parts)
        {
            var mass = ReadOutline(font, reader, part.GlyphId);
            if (mass.IsEmpty) continue;
            var (tx0, ty0, tx1, ty1) = mass.Bounds();
            // All four corners are transformed because rotation or shear can move the extremes
            // away from the original min/max corners. For example, bounds 0..100 in x with Dx 50
            // and unit scale give 50..150.
            foreach (var (px, py) in new[] { (tx0, ty0), (tx1, ty0), (tx0, ty1), (tx1, ty1) })
            {
                var x = part.ScaleX * px + part.Scale10 * py + part.Dx;
                var y = part.Scale01 * px + part.ScaleY * py + part.Dy;
                xmin = Math.Min(xmin, x); ymin = Math.Min(ymin, y);
                xmax = Math.Max(xmax, x); ymax = Math.Max(ymax, y);
            }
        }
        // No part had an outline, so the initial MaxValue/MinValue pair is still inverted.
        if (xmin > xmax) return (0, 0, 0, 0);
        // Floor on the minimum and ceiling on the maximum keep the integer box from cutting into
        // the outline.
        return ((int)Math.Floor(xmin), (int)Math.Floor(ymin),
                (int)Math.Ceiling(xmax), (int)Math.Ceiling(ymax));
    }


    /// <summary>
    /// Schreibt eine glyf-Schrift mit <b>fertigen</b> Eintraegen. Im Unterschied
    /// zu <see cref="RewriteGlyf"/> wird hier nichts neu aus Umrissen gerechnet —
    /// die uebergebenen Eintraege werden so uebernommen, wie sie sind.
    /// </summary>
    internal static byte[] RewriteGlyfRaw(TrueTypeFont font, IReadOnlyDictionary<int, byte[]> eintraege)
    {
        var span = font.Bytes.Span;
        var entries = new List<byte[]>(font.GlyphCount);
        for (var gid = 0; gid < font.GlyphCount; gid++)
        {
            if (eintraege.TryGetValue(gid, out var neu))
            {
                entries.Add(neu);
                continue;
            }
            // Glyphs without a location, with zero length, or whose range lies outside the file
            // become empty entries.
            if (font.TryGlyphLocation(gid, out var off, out var len) && len > 0
                && off >= 0 && off + len <= span.Length)
            {
                var alt = span.Slice(off, len).ToArray();
                // (len + 3) & ~3, since + binds tighter than &: a 13-byte entry becomes 16 bytes
                // and a 16-byte entry stays at 16. The extra bytes stay zero.
                var ausgerichtet = new byte[alt.Length + 3 & ~3];
                alt.CopyTo(ausgerichtet, 0);
                entries.Add(ausgerichtet);
            }
            else entries.Add([]);
        }
        return AssembleTrueType(font, entries);
    }

    // ------------------------------------------------------------------ parsen

    internal static TrueTypeFont Parse(byte[] font)
    {
        try { return TrueTypeFont.Parse(font); }
        catch (Exception ex) when (ex is not (InvalidDataException or OutOfMemoryException))
        { throw new InvalidDataException("Keine lesbare Schriftdatei.", ex); }
    }

    public static GlyphPath ReadOutline(TrueTypeFont font, GlyphBoundsReader reader, int glyphId)
    {
        var sink = new GlyphPathSink();
        reader.TryGetOutline(glyphId, sink);
        // The advance width always comes from the font's metrics, whatever the sink set.
        sink.Path.AdvanceWidth = font.AdvanceWidth(glyphId);
        return sink.Path;
    }

    internal static IReadOnlyList<GlyphPath> ReadAllOutlines(TrueTypeFont font)
    {
        var reader = GlyphBoundsReader.Create(font);
        var result = new List<GlyphPath>(font.GlyphCount);
        for (var gid = 0; gid < font.GlyphCount; gid++)
            result.Add(ReadOutline(font, reader, gid));
        return result;
    }

    internal static string[]? CffNames(TrueTypeFont font)
    {
        if (!font.TryGetTable("CFF ", out var off, out var len)
            || off < 0 || len <= 0 || off + len > font.Bytes.Length) return null;
        var span = font.Bytes.Span;
        return CffOpenTypeWrapper.GetGlyphNames(span.Slice(off, len).ToArray());
    }

    // ------------------------------------------------------------------ schreiben

    /// <summary>Baut eine TrueType-Schrift mit neuen glyf-Eintraegen.</summary>
    internal static byte[] BuildTrueType(TrueTypeFont source, IReadOnlyList<GlyphPath> paths,
                                         double tolerance)
    {
        var entries = new List<byte[]>(paths.Count);
        // One entry per path, in list order, so list index equals glyph ID.
        foreach (var path in paths) entries.Add(GlyphOutlineTables.BuildGlyfEntry(path, tolerance));
        return AssembleTrueType(source, entries);
    }

    /// <summary>Baut eine OpenType-CFF-Schrift mit neuen CharStrings.</summary>
    internal static byte[] BuildOpenTypeCff(TrueTypeFont source, IReadOnlyList<GlyphPath> paths,
                                            IReadOnlyList<string>? names = null)
    {
        var charStrings = new List<byte[]>(paths.Count);
        for (var gid = 0; gid < paths.Count; gid++)
            charStrings.Add(GlyphOutlineTables.BuildCharString(paths[gid], source.AdvanceWidth(gid)));
        names ??= CffNames(source);
        var namen = new List<string>(Math.Max(0, paths.Count - 1));
        // Glyph 0 gets no name entry, so the list holds paths.Count - 1 names. Missing names
        // become empty strings.
        for (var gid = 1; gid < paths.Count; gid++)
            namen.Add(names is not null && gid < names.Count ? names[gid] ?? "" : "");

        var cff = GlyphOutlineTables.BuildCffTable(charStrings,
            source.PostScriptName ?? "WellavikFont", namen);
        // The TrueType instruction and hinting tables are dropped together with the old outlines.
        var tables = KeepTables(source, "glyf", "loca", "CFF ", "CFF2", "cvt ", "fpgm",
                                "prep", "gasp", "VDMX", "LTSH", "hdmx");
        tables.Add(("CFF ", cff));
        tables.RemoveAll(t => t.Tag == "maxp");
        // maxp is replaced with a version 0.5 table, which carries only the glyph count.
        tables.Add(("maxp", SfntTableBuilders.Maxp05(paths.Count)));
        PatchHeadLocFormat(tables, 0);
        // Die linken Randabstaende mitziehen: sie wandern mit den Umrissen.
        var abstaende = new int[paths.Count];
        for (var i = 0; i < paths.Count; i++)
            abstaende[i] = paths[i].IsEmpty
                ? 0 : (int)Math.Floor(paths[i].Bounds().MinX + 0.5);
        PatchHmtxSideBearings(tables, source, abstaende);
        // Written with the sfnt version for CFF-flavoured OpenType, not the TrueType 0x00010000
        // used elsewhere.
        return SfntWriter.Write(0x4F54544F, tables);
    }

    // ------------------------------------------------------------------ gemeinsames

    private static byte[] RewriteGlyf(TrueTypeFont font, IReadOnlyDictionary<int, GlyphPath> paths,
                                      double tolerance)
    {
        var span = font.Bytes.Span;
        var entries = new List<byte[]>(font.GlyphCount);
        for (var gid = 0; gid < font.GlyphCount; gid++)
        {
            if (paths.TryGetValue(gid, out var geaendert))
            {
                entries.Add(GlyphOutlineTables.BuildGlyfEntry(geaendert, tolerance));
                continue;
            }
            if (font.TryGlyphLocation(gid, out var off, out var len) && len > 0
                && off >= 0 && off + len <= span.Length)
            {
                // Unveraenderte Eintraege auf ein Vielfaches von 4 Bytes auffuellen.
                var alt = span.Slice(off, len).ToArray();
                // Same padding as in RewriteGlyfRaw: (len + 3) & ~3. A 13-byte entry becomes 16
                // bytes, so every offset in the long loca stays a multiple of 4.
                var ausgerichtet = new byte[alt.Length + 3 & ~3];
                alt.CopyTo(ausgerichtet, 0);
                entries.Add(ausgerichtet);
            }
            else entries.Add([]);
        }
        return AssembleTrueType(font, entries);
    }

    private static byte[] AssembleTrueType(TrueTypeFont source, IReadOnlyList<byte[]> entries)
    {
        // Alte Umrisstabellen (glyf/loca wie CFF/CFF2) weichen den neuen glyf-/loca-Tabellen.
        var tables = KeepTables(source, "glyf", "loca", "CFF ", "CFF2");
        tables.Add(("glyf", GlyphOutlineTables.BuildGlyf(entries)));
        tables.Add(("loca", GlyphOutlineTables.BuildLocaLong(entries)));

        // maxp muss die groessten Punkt- und Konturzahlen der Eintraege fassen,
        // head das lange loca-Format nennen.
        var maxPunkte = 0;
        var maxKonturen = 0;
        foreach (var entry in entries)
        {
            var (punkte, konturen) = GlyphOutlineTables.GlyfEntryExtent(entry);
            maxPunkte = Math.Max(maxPunkte, punkte);
            maxKonturen = Math.Max(maxKonturen, konturen);
        }
        var maxpIndex = tables.FindIndex(t => t.Tag == "maxp");
        // A 32-byte maxp (version 1.0) is patched in place. maxPoints and maxContours are only
        // ever raised, never lowered.
        if (maxpIndex >= 0 && tables[maxpIndex].Bytes.Length >= 32)
        {
            var maxp = tables[maxpIndex].Bytes;
            if (BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(6)) < maxPunkte)
                BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(6), (ushort)Math.Clamp(maxPunkte, 0, 65535));
            if (BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(8)) < maxKonturen)
                BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(8), (ushort)Math.Clamp(maxKonturen, 0, 65535));
        }
        else
        {
            // Fehlendes oder zu kurzes maxp wird neu gebaut.
            tables.RemoveAll(t => t.Tag == "maxp");
            // The rebuilt table uses the full glyph count and the measured maxima.
            tables.Add(("maxp", GlyphOutlineTables.Maxp10(entries.Count, maxPunkte, maxKonturen)));
        }
        // BuildLocaLong writes 32-bit offsets, so head must name the long format, 1.
        PatchHeadLocFormat(tables, 1);

        // Die linken Randabstaende mitziehen: die hmtx sagt, wie weit vom
        // linken Rand des Schrittes der Umriss beginnt; hier gilt xMin des Eintrags.
        var bearings = new int[entries.Count];
        for (var i = 0; i < entries.Count; i++)
            bearings[i] = entries[i].Length >= 4
                ? BinaryPrimitives.ReadInt16BigEndian(entries[i].AsSpan(2)) : 0;
        PatchHmtxSideBearings(tables, source, bearings);
        return SfntWriter.Write(0x00010000, tables);
    }

    private static byte[] RewriteCff(TrueTypeFont font, IReadOnlyDictionary<int, GlyphPath> paths)
    {
        // CID-keyed fonts are rejected before anything is read or built.
        if (font.CidKeyedGidToCid() is not null)
            throw new NotSupportedException(
                "Diese CFF-Schrift ist CID-keyed (ROS/FDArray/FDSelect). Ihre Umrisse liessen sich "
                + "zwar schreiben, aber die CID-Struktur ginge dabei verloren — deshalb wird sie "
                + "abgelehnt, statt eine Schrift zurueckzugeben, die anders zuordnet als die Ausgangsschrift.");
        // The CFF table is rebuilt as a whole, so every outline is read first and only the given
        // IDs are replaced. The IDs were range-checked in SetOutlines.
        var lesend = GlyphOutlineEditor.ReadAllOutlines(font).ToList();
        foreach (var (gid, neu) in paths) lesend[gid] = neu;
        return BuildOpenTypeCff(font, lesend);
    }

    /// <summary>Tabellen der Quelle, minus jener, die der Ersatz uebernimmt.</summary>
    private static List<(string Tag, byte[] Bytes)> KeepTables(TrueTypeFont source, params string[] drop)
    {
        var tables = SfntWriter.ReadTables(source.Bytes.Span, out _);
        if (tables.Count == 0)
            throw new InvalidDataException("Keine lesbare sfnt-Schriftdatei (Tabellenverzeichnis fehlt).");
        // The source's other tables are kept byte for byte. Callers append the replacements
        // afterwards.
        tables.RemoveAll(t => Array.IndexOf(drop, t.Tag) >= 0);
        return tables;
    }

    /// <summary>
    /// Schreibt die linken Randabstaende in die hmtx-Tabelle nach: die ersten
    /// <c>numberOfHMetrics</c> Eintraege sind 4 Bytes (Breite,sb), die
    /// mit gleicher Breite folgenden nur noch sb.
    /// </summary>
    private static void PatchHmtxSideBearings(List<(string Tag, byte[] Bytes)> tables,
                                              TrueTypeFont source, IReadOnlyList<int> leftSideBearings)
    {
        var index = tables.FindIndex(t => t.Tag == "hmtx");
        if (index < 0) return;
        var table = tables[index].Bytes;
        var n = source.NumberOfHMetrics;
        for (var gid = 0; gid < leftSideBearings.Count; gid++)
        {
            // The first n glyphs have 4-byte (advance, lsb) pairs, so their lsb sits at gid*4+2.
            // Later glyphs have bare 2-byte lsbs. With n = 3, glyph 1 is at offset 6 and glyph 5
            // is at 12 + 2*2 = 16. Offsets past the table end are skipped, and values are clamped
            // to int16.
            var off = gid < n ? gid * 4 + 2 : n * 4 + (gid - n) * 2;
            if (off + 2 <= table.Length)
                BinaryPrimitives.WriteInt16BigEndian(table.AsSpan(off),
                                                     (short)Math.Clamp(leftSideBearings[gid], short.MinValue, short.MaxValue));
        }
    }

    /// <summary>head.indexToLocFormat an die neue glyf-Tabelle anpassen (0 kurz / 1 lang).</summary>
    private static void PatchHeadLocFormat(List<(string Tag, byte[] Bytes)> tables, int format)
    {
        var index = tables.FindIndex(t => t.Tag == "head");
        // indexToLocFormat is the int16 at offset 50 of the 54-byte head table. A shorter or
        // missing head is left alone.
        if (index >= 0 && tables[index].Bytes.Length >= 54)
            BinaryPrimitives.WriteInt16BigEndian(tables[index].Bytes.AsSpan(50), (short)format);
    }
}
