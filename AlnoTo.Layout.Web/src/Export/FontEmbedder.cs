/*
 * Collects, per font program, the set of glyph ids that the text encoded so far uses, then writes
 * one subset file for each program. EncodeText first looks up the PhysicalFont by reference and
 * falls back to a SHA-256 hash of its program bytes, so font objects with identical bytes share
 * one FontSubset and one glyph set. WriteFontResources reads those glyph sets, so every EncodeText
 * call must come before it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Fonts;
using Strings;

namespace Export;

/// <summary>
/// Baut aus den belegten Glyphen je physischer Schrift Unterschnitte und legt sie als WOFF2- oder
/// WOFF-Dateien in der Ergebnissammlung ab, samt einer Kopfdatei, die alle Schnitte aufführt.
/// </summary>
internal sealed class FontEmbedder
{
    /// <summary>
    /// Keyed by object identity, so the hash is computed only the first time a given font object is
    /// seen.
    /// </summary>
    private readonly Dictionary<PhysicalFont, FontSubset> schnitteJeSchrift =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by the hex SHA-256 of the program bytes, so equal programs from different font objects
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, FontSubset> schnitteJeInhalt =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Creation order. An entry at index i was numbered i + 1, which WriteFontResources reuses for
    /// the file name.
    /// </summary>
    private readonly List<FontSubset> schnitte = [];

    /// <summary>
    /// Sammelt die Glyphen des Textes für den Unterschnitt der Schrift und liefert den Verweis auf
    /// ihren Schnittnamen.
    /// </summary>
    internal string EncodeText(PhysicalFont schrift, string text)
    {
        TrueTypeFont program = schrift.Program;

        if (!schnitteJeSchrift.TryGetValue(schrift, out FontSubset? eintrag))
        {
            string schlüssel = Convert.ToHexString(SHA256.HashData(program.Bytes.Span));

            if (!schnitteJeInhalt.TryGetValue(schlüssel, out eintrag))
            {
                // Numbered from the current count, so the third distinct program gets the suffix
                // 3.
                eintrag = new(StringTable.GetString180() + (schnitte.Count + 1).ToString(CultureInfo.InvariantCulture),
                    program);
                schnitteJeInhalt[schlüssel] = eintrag;
                schnitte.Add(eintrag);
            }
            schnitteJeSchrift[schrift] = eintrag;
        }
        foreach (System.Text.Rune zeichen in text.EnumerateRunes())
        {
            // Glyph 0 is the TrueType missing-glyph slot, so unmapped code points add nothing, but
            // the reference is still returned.
            int gid = program.GidForCodepoint(zeichen.Value);
            if (gid > 0)
            {
                // The SortedSet drops repeats and keeps the ids ascending.
                eintrag.GetGlyphIds().Add(gid);
            }
        }
        return StringTable.GetString181() + eintrag.GetResourceName() + StringTable.GetString182();
    }

    /// <summary>
    /// Legt die belegten Schnitte als WOFF2- bzw. WOFF-Dateien und den Kopf an; nicht umwandelbare
    /// Schnitte werden als Warnung gezählt. Liefert <c>false</c>, sobald es schlicht nichts
    /// einzubetten gibt.
    /// </summary>
    internal bool WriteFontResources(IDictionary<string, byte[]> ergebnis, IDictionary<string, int> warnungen)
    {
        // No EncodeText call ever happened, so neither files nor a header are written.
        if (schnitte.Count == 0)
        {
            return false;
        }

        StringBuilder kopf = new();
        for (var i = 0; i < schnitte.Count; i++)
        {
            FontSubset eintrag = schnitte[i];
            byte[] konvertiert;
            string endung;
            try
            {
                byte[] ttf = TrueTypeSubsetter.Subset(eintrag.GetFont(), eintrag.GetGlyphIds());
                try
                {
                    // Only NotSupportedException from WOFF2 triggers the WOFF fallback. An
                    // InvalidDataException, or a failing fallback, goes to the outer catch.
                    konvertiert = FontConverter.Convert(ttf, FontFormat.Woff2, 0.5);
                    endung = StringTable.GetString183();
                }
                catch (NotSupportedException)
                {
                    konvertiert = FontConverter.Convert(ttf, FontFormat.Woff, 0.5);
                    endung = StringTable.GetString184();
                }
            }
            catch (Exception fehler) when (fehler is InvalidDataException or NotSupportedException)
            {
                var warnung = StringTable.GetString185() + fehler.GetType().Name;
                // Counted per exception type name, so two failures of the same type give a count
                // of 2.
                warnungen[warnung] = warnungen.TryGetValue(warnung, out int anzahl) ? anzahl + 1 : 1;
                // A skipped subset gets no file and no header entry, so file numbers can have
                // gaps.
                continue;
            }

            var schnittName = StringTable.GetString186() + (i + 1).ToString(CultureInfo.InvariantCulture) +
                StringTable.GetString7() + endung;
            ergebnis[schnittName] = konvertiert;
            kopf.Append(StringTable.GetString187()).Append(eintrag.GetResourceName()).Append(StringTable.GetString188())
                .Append(schnittName).Append(StringTable.GetString189()).Append(endung).Append(StringTable.GetString190());
        }

        // Written even when every subset failed, and the method still returns true.
        ergebnis[StringTable.GetString191()] = Encoding.UTF8.GetBytes(kopf.ToString());
        return true;
    }

    private sealed class FontSubset(string name, TrueTypeFont schnitt)
    {
        private readonly SortedSet<int> glyphen = [];

        internal string GetResourceName() => name;

        internal TrueTypeFont GetFont() => schnitt;

        internal SortedSet<int> GetGlyphIds() => glyphen;
    }
}
