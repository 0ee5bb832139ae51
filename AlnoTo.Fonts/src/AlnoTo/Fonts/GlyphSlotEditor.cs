namespace AlnoTo.Fonts
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Cff2Charstrings;
    using Resources;

    /// <summary>
    /// Editieren der Glyphen-Slots eines Schrifttyps.
    /// </summary>
    public static class GlyphSlotEditor
    {
        /// <summary>
        /// Die höchstmögliche Anzahl an Glyphen in einem Schrifttyp. Über diese
        /// Zahl hinaus kann keine Glyphe mehr angehängt werden.
        /// </summary>
        public const Int32 MaxGlyphen = UInt16.MaxValue;

        /// <summary>
        /// Fügt an das Ende eines Schrifttyps neue, leere Glyphen-Slots an.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Die Glyph-Indizes ergeben sich in Schrifttypen nicht aus einer eigenen
        /// Tabelle, sondern implizit aus der Reihenfolge der Glyphen: Die 
        /// Glyphenliste liegt in mehreren Tabellen, deren Zeile <c>n</c> sich
        /// auf Glyphe <c>n</c> bezieht – <c>loca</c> und <c>glyf</c>,
        /// <c>maxp.numGlyphs</c>, <c>hhea.numberOfHMetrics</c> mit <c>hmtx</c>
        /// sowie, falls die Schrift eine <c>CFF</c>-Tabelle enthält, der
        /// <c>CharStrings</c>-Index. Einen Eintrag einzufügen würde die Glyphen
        /// aller nachfolgenden Slots verschieben; deshalb wird nur an das Ende
        /// angehängt.
        /// </para>
        /// <para>
        /// Der Bytecode wird nicht angerührt; die neuen Slots sind leer und
        /// tragen nur den Vorschub <paramref name="vorschub"/>.
        /// </para>
        /// </remarks>
        /// <param name="font">Der vorhandene Schrifttyp.</param>
        /// <param name="anzahl">Die Anzahl der anzufügenden Glyphen; mindestens 
        /// <c>1</c>.</param>
        /// <param name="vorschub">Der Vorschub (Fortschaltbreite) der neuen 
        /// Glyphen in Font-Units.</param>
        public static Byte[] AppendGlyphs(
            Byte[] font, Int32 anzahl = 1, Int32 vorschub = 0)
        {
            ArgumentNullException.ThrowIfNull(font);
            ArgumentOutOfRangeException.ThrowIfLessThan(anzahl, 1);

            // Schriften mit CFF2-Konturen werden nicht unterstützt
            TrueTypeFont schrift = GlyphOutlineEditor.ParseFont(font);
            // AppendGlyph also relies on this check, since it routes CFF2 fonts here.
            if (schrift.HasCff2Outlines)
            {
                throw new NotSupportedException(
                    Messages.FontSlotCff2);
            }
            // maxp holds the glyph count in 16 bits, and SetzeGlyphenzahl casts without a check.
            // The total must stay at or below 65535, so a font with 65530 glyphs accepts at most 5
            // more.
            Int32 neu = schrift.GlyphCount + anzahl;
            if (neu > MaxGlyphen)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(anzahl),
                    String.Format(
                        Messages.FontSlotTooMany, neu, MaxGlyphen));
            }

            // Bei CFF-Konturen wird die CFF-Tabelle mit den neuen Slots
            // neu aufgebaut
            if (schrift.HasCffOutlines)
            {
                return AppendCff(schrift, neu, vorschub, null);
            }

            Dictionary<Int32, GlyphPath> neueKonturen = new Dictionary<Int32, GlyphPath>();
            // New glyph ids continue the existing numbering from the old GlyphCount.
            for (Int32 glyphId = schrift.GlyphCount; glyphId < neu; glyphId++)
            {
                // Ein leerer Slot hat keine Konturen, nur einen Vorschub.
                neueKonturen[glyphId] = new GlyphPath { AdvanceWidth = vorschub };
            }
            // The advance written into the font comes from vorschub in SetzeAdvances. The empty
            // paths only yield zero-length glyf entries.
            return AppendRebuilt(schrift, neu, neueKonturen, vorschub);
        }

        /// <summary>
        /// Löscht alle Konturen der angegebenen Glyphe. Ebenso wie 
        /// <see cref="AppendGlyphs(byte[], Int32, Int32)"/> gibt es keinen 
        /// Eingriff in den Bytecode.
        /// </summary>
        /// <param name="font">Der vorhandene Schrifttyp.</param>
        /// <param name="glyphId">Der Index der schon bestehenden Glyphe</param>
        public static Byte[] ClearGlyph(Byte[] font, Int32 glyphId)
        {
            ArgumentNullException.ThrowIfNull(font);
            TrueTypeFont schrift = GlyphOutlineEditor.ParseFont(font);
            // Only existing glyphs can be cleared, and the index is checked before any rewrite
            // starts.
            if (glyphId < 0 || glyphId >= schrift.GlyphCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(glyphId),
                    String.Format(
                        Messages.GlyphOutlineOutOfRange, glyphId));
            }
            return GlyphOutlineEditor.SetOutline(font, glyphId, new GlyphPath(), 0.5);
        }

        /// <param name="codepoint">Der im Zeichenbelegungs-Verzeichnis zu
        /// belegende Unicode-Codepunkt, weggelassen wird keine Belegung 
        /// vorgenommen</param>
        public static Byte[] AppendGlyph(
            Byte[] font, Int32 vorschub, String? name, Int32? codepoint)
        {
            ArgumentNullException.ThrowIfNull(font);
            // Arguments are checked before the font is parsed, so bad input fails before any work
            // on the font.
            if (name is not null && !IstGueltigerName(name))
            {
                throw new ArgumentException(
                    Messages.FontSlotNameInvalid, 
                    nameof(name)
                );
            }
            if (codepoint.HasValue && 
                (codepoint < 0 || codepoint > 0x10FFFF || 
                (codepoint >= 0xD800 && codepoint <= 0xDFFF)))
            {
                // Surrogate sind keine Codepunkte
                throw new ArgumentOutOfRangeException(
                    nameof(codepoint), 
                    Messages.FontSlotCodepoint);
            }
            
            TrueTypeFont schrift = GlyphOutlineEditor.ParseFont(font);
            // The single new slot always lands at the old glyph count, so this is its id for the
            // post name and the cmap entry.
            Int32 index = schrift.GlyphCount;
            Byte[] ergebnis;
            // CFF2 fonts go to the else branch, where AppendGlyphs rejects them with
            // NotSupportedException.
            if (schrift.HasCffOutlines && !schrift.HasCff2Outlines)
            {
                if (index + 1 > MaxGlyphen)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(font),
                        String.Format(
                            Messages.FontSlotTooMany, index + 1, MaxGlyphen));
                }
                // Bei CFF-Konturen wird der Name beim Neuaufbau mitgegeben
                ergebnis = AppendCff(schrift, index + 1, vorschub, name);
            }
            else
            {
                // Appends exactly one slot, because anzahl keeps its default of 1.
                ergebnis = AppendGlyphs(font, vorschub: vorschub);
                if (name is not null)
                {
                    // Names are read from the rewritten font and extended, so all existing names
                    // are kept.
                    TrueTypeFont schrift2 = TrueTypeFont.Parse(ergebnis);
                    Dictionary<Int32, String> namen = new Dictionary<Int32, String>(
                        FontPostNames.Read(schrift2));
                    namen[index] = name;
                    ergebnis = FontPostNames.SetNames(schrift2, namen);
                }
            }
            if (codepoint is Int32 cp)
            {
                // The cmap is rebuilt last, on the font that already holds the new slot and its
                // name.
                TrueTypeFont schrift2 = TrueTypeFont.Parse(ergebnis);
                // Existing mappings are copied. If cp was already mapped, it now points to the new
                // glyph.
                Dictionary<Int32, Int32> belegungen = new Dictionary<Int32, Int32>(
                    schrift2.CmapEntries
                );
                // Der neue Slot erhält den Codepunkt
                belegungen[cp] = index;
                // A single codepoint above 0xFFFF, such as 0x1F600, forces the full format for the
                // whole table.
                CmapEditFormat format = belegungen.Keys.All(
                        c => c <= 0xFFFF) ?
                    // <= 65535 kann das einfache BMP-Format genügen
                    CmapEditFormat.Bmp : CmapEditFormat.Full;

                ergebnis = FontCmapEditor.SetCmap(schrift2, belegungen, format);
            }
            return ergebnis;
        }

        /// <summary>
        /// Ein gültiger <c>post</c>-Glyphenname: 1 bis 63 Zeichen, nur
        /// ASCII-Buchstaben, Ziffern, <c>.</c>, <c>_</c> und <c>-</c>
        /// </summary>
        private static Boolean IstGueltigerName(String name)
        {
            // The empty string and names of 64 or more characters are refused.
            if (name.Length is < 1 or > 63)
            {
                return false;
            }
            // Characters are compared by code value, so non-ASCII letters such as 'ä' fail.
            // "uni20AC" and "a.sc" pass, "a b" does not.
            return name.All(c =>
                (c >= 'a' && c <= 'z') ||
                (c >= 'A' && c <= 'Z') ||
                (c >= '0' && c <= '9') ||
                c == '.' || c == '_' || c == '-');
        }

        /// <summary>
        /// Hängt leere Slots an einen Schrifttyp mit CFF-Konturen an: die
        /// CFF-Tabelle wird mit allen Konturen und Glyphennamen neu aufgebaut.
        /// </summary>
        private static Byte[] AppendCff(
            TrueTypeFont schrift, Int32 neu, Int32 vorschub, String? neueNamen)
        {
            List<(String Label, Byte[] Daten)> tabellen = SfntWriter.ReadTables(
                schrift.Bytes.ToArray(), out _
            );
            if (tabellen.Count == 0)
            {
                throw new InvalidDataException(
                    Messages.FontTransformInvalid);
            }

            // Old names may be null or fewer than the glyphs, and the missing ones stay null
            // below.
            String?[]? altNamen = GlyphOutlineEditor.ReadCffGlyphNames(schrift);
            List<GlyphPath> konturen = new List<GlyphPath>(neu);
            // Every existing outline is read because the CFF table is rebuilt from the complete
            // list of contours, not extended.
            for (Int32 glyphId = 0; glyphId < schrift.GlyphCount; glyphId++)
            {
                konturen.Add(GlyphOutlineEditor.ReadOutline(schrift, glyphId));
            }
            for (Int32 glyphId = schrift.GlyphCount; glyphId < neu; glyphId++)
            {
                // Der Slot trägt den bei der Ausgabe übergebenen Vorschub 
                // (dasselbe, was der glyf-Weg für seine leeren Slots tut)
                konturen.Add(new GlyphPath { AdvanceWidth = vorschub });
            }

            // maxp and hmtx are updated before the intermediate font is written. It then reports
            // neu glyphs while its CFF table is still the old one, and BuildOttoFont receives all
            // neu outlines and names.
            SetzeGlyphenzahl(tabellen, neu);
            SetzeAdvances(tabellen, schrift, neu, vorschub);

            // Die CFF-Tabelle wird aus den Konturen neu gebaut
            TrueTypeFont zwischen = TrueTypeFont.Parse(
                SfntWriter.Write(0x4F54544Fu, tabellen)
            );
            List<String?> namen = new List<String?>(neu);
            for (Int32 i = 0; i < neu; i++)
            {
                String? nameIn = altNamen is not null && i < altNamen.Length ? altNamen[i] : null;
                namen.Add(nameIn);
            }

            if (neueNamen is not null)
            {
                // The name goes to the first new slot. AppendGlyph appends exactly one slot, and
                // AppendGlyphs passes no name.
                namen[schrift.GlyphCount] = neueNamen;
            }

            return GlyphOutlineEditor.BuildOttoFont(zwischen, konturen, namen);
        }

        /// <summary>
        /// Hängt neue Slots an einen Schrifttyp mit <c>glyf</c>-Konturen an:
        /// <c>glyf</c> und <c>loca</c> werden neu aufgebaut, weitere 
        /// glyphenbezogene Tabellen entfernt, <c>maxp</c>, <c>hhea</c> und
        /// <c>hmtx</c> angepasst.
        /// </summary>
        private static Byte[] AppendRebuilt(
            TrueTypeFont schrift, Int32 neu,
            IReadOnlyDictionary<Int32, GlyphPath> neueKonturen, Int32 vorschub)
        {
            // Offsets from TryGlyphLocation index into this copy of the whole font.
            Byte[] daten = schrift.Bytes.ToArray();
            List<(String Label, Byte[] Daten)> tabellen = SfntWriter.ReadTables(
                daten, out _
            );
            if (tabellen.Count == 0)
            {
                throw new InvalidDataException(
                    Messages.FontTransformInvalid);
            }
            // A font with neither CFF nor glyf outlines is rejected here.
            if (HoleTabelle(tabellen, Messages.Glyf) is null)
            {
                throw new NotSupportedException(
                    Messages.FontLacksGlyf);
            }

            List<Byte[]> glyphen = new List<Byte[]>(neu);
            for (Int32 glyphId = 0; glyphId < schrift.GlyphCount; glyphId++)
            {
                // Existing glyph data is copied unchanged. A missing, empty or out-of-range
                // location gives an empty glyph instead of an exception.
                glyphen.Add(
                    schrift.TryGlyphLocation(glyphId, out Int32 offset, out Int32 laenge) &&
                    laenge > 0 && offset >= 0 && offset + laenge <= daten.Length ?
                        VierAusgerichtet(daten.AsSpan(offset, laenge).ToArray()) :
                        Array.Empty<Byte>());
            }
            for (Int32 glyphId = schrift.GlyphCount; glyphId < neu; glyphId++)
            {
                // New slots get glyph data only for a non-empty path, and from AppendGlyphs they
                // are always empty.
                glyphen.Add(
                    neueKonturen.TryGetValue(glyphId, out GlyphPath? kontur) && !kontur.IsEmpty ?
                        FontWriter.BuildSimpleGlyph(kontur, 0.5) :
                        Array.Empty<Byte>());
            }

            // Tables tied to the old glyph data are dropped, not adjusted.
            tabellen.RemoveAll(t =>
                t.Label == Messages.Glyf ||
                t.Label == Messages.Loca ||
                t.Label == Messages.DroppedTable1 ||
                t.Label == Messages.DroppedTable2 ||
                t.Label == Messages.DroppedTable3);
            tabellen.Add((Messages.Glyf, FontWriter.ConcatenateBytes(glyphen)));
            // loca is built from the same list as glyf, so its offsets follow the glyph order
            // exactly.
            tabellen.Add((Messages.Loca, FontWriter.BuildLocaTable(glyphen)));

            SetzeGlyphenzahl(tabellen, neu);
            // The value 1 written here must agree with the loca just built, so changing the loca
            // layout means changing this too.
            MacheFontPostV3(tabellen);
            SetzeAdvances(tabellen, schrift, neu, vorschub);
            return SfntWriter.Write(0x00010000u, tabellen);
        }

        /// <summary>
        /// Füllt die Daten mit Nullbytes auf ein Vielfaches von 4 Bytes auf.
        /// </summary>
        private static Byte[] VierAusgerichtet(Byte[] daten)
        {
            // Rounds the length up to a multiple of 4: 13 bytes become 16, 16 stay 16 and 0 stays
            // 0. This way each glyph starts on a 4-byte boundary.
            Byte[] ausgerichtet = new Byte[(daten.Length + 3) & ~3];
            daten.CopyTo(ausgerichtet, 0);
            return ausgerichtet;
        }

        /// <summary>
        /// Die Binärdaten der Tabelle mit dem angegebenen Label, oder 
        /// <c>null</c>, wenn es sie nicht gibt.
        /// </summary>
        private static Byte[]? HoleTabelle(
            List<(String Label, Byte[] Daten)> tabellen, String label)
        {
            // Find returns a default tuple when no label matches, and its Daten is null. With
            // duplicate labels the first one wins.
            return tabellen.Find(t => t.Label == label).Daten;
        }

        /// <summary>
        /// Setzt die Glyphenzahl im <c>maxp</c> (Bytes 4–5).
        /// </summary>
        private static void SetzeGlyphenzahl(
            List<(String Label, Byte[] Daten)> tabellen, Int32 anzahl)
        {
            Byte[]? maxp = HoleTabelle(tabellen, Messages.Maxp);
            if (maxp is null || maxp.Length < 6)
            {
                throw new InvalidDataException(Messages.FontMaxpDamaged);
            }
            // The cast drops high bits silently, so callers must keep anzahl at or below
            // MaxGlyphen. The maxp array is changed in place inside the list.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(
                maxp.AsSpan(4), (UInt16)anzahl
            );
        }

        /// <summary>
        /// Setzt das Int16-Feld an Byte 50 der Tabelle auf <c>1</c>, passend
        /// zur neu gebauten <c>loca</c>-Tabelle.
        /// </summary>
        private static void MacheFontPostV3(
            List<(String Label, Byte[] Daten)> tabellen)
        {
            Byte[]? post = HoleTabelle(tabellen, Messages.Post);
            if (post is null || post.Length < 52)
            {
                throw new InvalidDataException(Messages.FontLacksPost);
            }
            // The table must be at least 52 bytes to hold the field at bytes 50–51, which is
            // changed in place.
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(
                post.AsSpan(50), 1
            );
        }

        /// <summary>
        /// Baut die <c>hmtx</c> mit einem vollständigen Eintrag je Glyphe neu
        /// und setzt <c>hhea.numberOfHMetrics</c> auf die Glyphenzahl. Neue 
        /// Slots erhalten den angegebenen Vorschub.
        /// </summary>
        private static void SetzeAdvances(
            List<(String Label, Byte[] Daten)> tabellen, TrueTypeFont schrift, 
            Int32 neu, Int32 vorschub)
        {
            Int32 hheaIndex = tabellen.FindIndex(
                t => t.Label == Messages.Hhea);
            Int32 hmtxIndex = tabellen.FindIndex(
                t => t.Label == Messages.Hmtx);
            if (hheaIndex < 0 || hmtxIndex < 0 || tabellen[hheaIndex].Daten.Length < 36)
            {
                throw new InvalidDataException(Messages.FontLacksHmtx);
            }
            // In the old hmtx only the first kurz glyphs have a 4-byte entry of advance and
            // bearing, and every later glyph has only a 2-byte bearing after them. With kurz = 3,
            // the bearing of glyph 1 is at byte 6 and that of glyph 5 at 3 * 4 + 2 * 2 = 16.
            Int32 kurz = schrift.NumberOfHMetrics;
            Byte[] alt = tabellen[hmtxIndex].Daten;
            // The new table gives every glyph a full 4-byte entry, so 10 glyphs take 40 bytes and
            // none relies on a repeated last advance.
            Byte[] neuHmtx = new Byte[neu * 4];
            for (Int32 i = 0; i < neu; i++)
            {
                UInt16 advance;
                Int16 bearing;
                if (i < schrift.GlyphCount)
                {
                    // The advance is written as an unsigned 16-bit value, so wider values are
                    // clamped: 70000 becomes 65535.
                    advance = (UInt16)Math.Clamp(schrift.AdvanceWidth(i), 
                        0, UInt16.MaxValue);
                    // Den linken Seitenabstand unverändert übernehmen
                    Int32 pos = i < kurz ? i * 4 + 2 : kurz * 4 + (i - kurz) * 2;
                    // A bearing beyond the end of a short table becomes 0 instead of failing.
                    bearing = pos + 2 <= alt.Length ?
                        System.Buffers.Binary.BinaryPrimitives
                        .ReadInt16BigEndian(alt.AsSpan(pos)) : (Int16)0;
                }
                else
                {
                    advance = (UInt16)Math.Clamp(vorschub, 
                        0, UInt16.MaxValue);
                    bearing = 0;
                }
                System.Buffers.Binary.BinaryPrimitives
                    .WriteUInt16BigEndian(neuHmtx.AsSpan(i * 4), advance);
                System.Buffers.Binary.BinaryPrimitives
                    .WriteInt16BigEndian(neuHmtx.AsSpan(i * 4 + 2), bearing);
            }
            // numberOfHMetrics must now equal the glyph count, because the rebuilt hmtx has a full
            // entry for each glyph. hhea must be at least 36 bytes for this write, which is
            // checked above.
            tabellen[hmtxIndex] = (Messages.Hmtx, neuHmtx);
            // hhea.numberOfHMetrics stehen am 34.-35. Byte im hhea
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(
                tabellen[hheaIndex].Daten.AsSpan(34), (UInt16)neu
            );
        }
    }
}
