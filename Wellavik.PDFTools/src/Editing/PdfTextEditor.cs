/*
 * Replaces every occurrence of a search string inside the text-showing operators of each page's
 * content stream and returns the edited PDF together with replacement counts and notes. EditText
 * opens the document, then for each page builds font decoders and a map of the page's own font
 * resources, and hands the parsed operations to RewritePage. RewritePage tracks the font set by
 * the latest Tf and inverts that font's decoder through CodeMap. It then encodes both strings into
 * font codes and splices the bytes via ReplaceInShowOp and ReplaceBytes. Simple embedded fonts
 * that lack glyphs for the replacement are collected per page, and EditText swaps in substitute
 * font programs before saving.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// <b>Textersetzung</b> im Inhaltsstrom der Seiten: jede Fundstelle des Suchtexts in einem Show-Operator
/// (<c>Tj</c>, <c>TJ</c>, <c>'</c>, <c>"</c>) wird bytegenau in der Kodierung der jeweils gesetzten Schrift ersetzt.
/// Lässt sich der Ersatztext in dieser Kodierung nicht darstellen, bleibt die Stelle unverändert und es wird ein
/// Hinweis vermerkt. Fehlen einer eingebetteten einfachen Schrift Glyphen für den Ersatztext, wird eine
/// Substitut-Schrift eingebettet.
/// </summary>
public static class PdfTextEditor
{
    /// <summary>Ersetzt jede Fundstelle von <paramref name="find"/> durch <paramref name="replace"/> in allen Seiten
    /// von <paramref name="pdf"/>. Lässt sich das Dokument nicht öffnen oder bearbeiten, wird es unverändert
    /// zurückgegeben.</summary>
    public static PdfTextEditResult EditText(ReadOnlyMemory<byte> pdf, string find, string replace)
    {
        // An empty needle would match at every position in ReplaceBytes without advancing the
        // index, so it is rejected up front.
        if (string.IsNullOrEmpty(find)) throw new ArgumentException("Der Suchtext darf nicht leer sein.", nameof(find));
        ArgumentNullException.ThrowIfNull(replace);

        List<string> notes = [];
        // An unopenable document yields a copy of the input with zero counts and the flag false,
        // unlike the true returned once opening succeeded.
        if (PdfEditor.TryOpen(pdf) is not { } editor) return new(pdf.ToArray(), 0, 0, false, notes);
        try
        {
            ObjectResolver resolver = editor.Document.Resolver;
            int count = 0, addedSlots = 0;
            // Ids of indirect font objects already rebuilt, shared across pages so a font
            // referenced by several pages gets its substitute embedded once.
            HashSet<PdfObjectId> passed = [];

            IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, editor.Document.Catalog);
            for (int index = 0; index < pages.Count; index++)
            {
                if (resolver.GetObject(pages[index]) is not PdfDictionary pageDict) continue;
                if (PageContentEditor.TryOpenPage(editor, index) is not { } content) continue;

                // Decoders come from the effective, possibly inherited resources, while fontSlots
                // below are read only from the page's own Resources entry.
                Dictionary<string, IFontDecoder> decoders = PageFontDecoders.Build(resolver, PageEditing.EffectiveResources(resolver, pageDict));
                // The raw entries are kept unresolved so the code can later tell whether Resources
                // and Font are references or direct objects, which decides which object must be
                // rewritten.
                PdfObject? stoResources = pageDict.TryGetValue("Resources", out PdfObject? ro) ? ro : null;
                PdfDictionary? resources = resolver.Resolve(stoResources) as PdfDictionary;
                PdfObject? stoFonts = resources is not null && resources.TryGetValue("Font", out PdfObject? fo) ? fo : null;
                PdfDictionary? fonts = resolver.Resolve(stoFonts) as PdfDictionary;
                Dictionary<string, FontSlot> fontSlots = MapFonts(resolver, fonts);
                // Resource names whose fonts lack glyphs for the replacement; filled by
                // RewritePage, fresh for each page.
                HashSet<string> subst = new(StringComparer.Ordinal);
                (IReadOnlyList<ContentOperation> ops, bool changed, int replacements) = RewritePage(resolver, content.Read(), decoders, fontSlots, find, replace, subst, notes);
                if (changed)
                {
                    content.Write(ops, preserveReadableOperators: true);
                    count += replacements;
                }

                bool fontsChanged = false;
                foreach (string subFont in subst)
                {
                    if (!fontSlots.TryGetValue(subFont, out FontSlot slot)) continue;
                    byte[]? program = LoadSubstituteBytes(slot.BaseFont);
                    // A base name without a substitute program leaves that font as it is, with a
                    // note; the replaced text stays in the content stream.
                    if (program is null) { notes.Add("Keine Substitut-Schrift fuer «" + slot.BaseFont + "» (z. B. Symbol/ZapfDingbats) — Stelle unveraendert."); continue; }
                    // For an indirect font the object itself is replaced; passed.Add returns false
                    // for an id handled on an earlier page, so Build is skipped then.
                    if (slot.Id is { } id) { if (passed.Add(id) && SimpleFontEmbedding.Build(editor, slot.Font, program, resolver) is { } simple) { editor.Update(id, simple); addedSlots++; } }
                    else if (fonts is not null && SimpleFontEmbedding.Build(editor, slot.Font, program, resolver) is { } direct)
                    {
                        // A direct font dictionary is replaced inside the in-memory Font
                        // dictionary, so its owner still has to be written back below.
                        fonts[subFont] = direct;
                        fontsChanged = true;
                        addedSlots++;
                    }
                }

                if (fontsChanged)
                {
                    // Writes the nearest indirect owner of the changed Font dictionary: the Font
                    // dictionary itself, else Resources, else the page; fontsChanged is only set
                    // when fonts is non-null.
                    if (stoFonts is PdfReference fontsRef) editor.Update(fontsRef.Id, fonts!);
                    else if (stoResources is PdfReference resourcesRef) editor.Update(resourcesRef.Id, resources!);
                    else editor.Update(pages[index], pageDict);
                }
            }

            // Substitutes are only requested after a replacement, so count is positive whenever
            // addedSlots is; with no replacement the original bytes are returned unsaved.
            return count > 0 ? new(editor.Save(), count, addedSlots, true, notes) : new(pdf.ToArray(), 0, 0, true, notes);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            // Only these exception types yield the unchanged input; any other exception propagates
            // to the caller.
            return new(pdf.ToArray(), 0, 0, false, notes);
        }
    }
    /// <summary>
    /// BaseFont holds null when the font has no BaseFont name; Id is null for fonts stored directly
    /// in the Font dictionary.
    /// </summary>
    readonly record struct FontSlot(PdfDictionary Font, PdfObjectId? Id, bool Embedded, bool Simple, string BaseFont);

    /// <summary>Erfasst die Schrift-Ressourcen einer Seite: Schriftverzeichnis, Objektnummer (falls indirekt),
    /// Einbettung, ob es eine einfache Schrift (<c>Type1</c>/<c>TrueType</c>) ist, und den Basisnamen.</summary>
    static Dictionary<string, FontSlot> MapFonts(ObjectResolver resolver, PdfDictionary? fontDict)
    {
        // Ordinal keys match the resource names taken from Tf operands in RewritePage.
        Dictionary<string, FontSlot> slots = new(StringComparer.Ordinal);
        if (fontDict is null) return slots;
        foreach ((string name, PdfObject value) in fontDict.Entries)
        {
            PdfObjectId? id = value is PdfReference reference ? reference.Id : null;
            // Entries that do not resolve to a dictionary get no slot, so they never trigger a
            // substitution.
            if (resolver.Resolve(value) is not PdfDictionary font) continue;
            string? baseFont = (resolver.Resolve(font.TryGetValue("BaseFont", out PdfObject? bf) ? bf : null) as PdfName)?.Value;
            string? subtype = (resolver.Resolve(font.TryGetValue("Subtype", out PdfObject? st) ? st : null) as PdfName)?.Value;
            // Simple is true only for the Type1 and TrueType subtypes, so only those are checked
            // for missing glyphs.
            slots[name] = new FontSlot(font, id, SimpleFontEmbedding.IsEmbedded(resolver, font), subtype is "Type1" or "TrueType", baseFont!);
        }
        return slots;
    }

    /// <summary>Lädt das eingebettete Schriftprogramm (<c>FontFile2</c> oder <c>FontFile3</c>) einer Schrift,
    /// mit Zwischenspeicher je Schriftverzeichnis; <c>null</c>, wenn keines vorhanden oder lesbar ist.</summary>
    static TrueTypeFont? GetProgram(ObjectResolver resolver, PdfDictionary font, Dictionary<PdfDictionary, TrueTypeFont?> cache)
    {
        // Null results are cached too, so a missing or unreadable program is not searched for
        // again within the same page.
        if (cache.TryGetValue(font, out TrueTypeFont? hit)) return hit;
        TrueTypeFont? program = null;
        try
        {
            PdfObject? sto = font.TryGetValue("FontDescriptor", out PdfObject? fd) ? fd : null;
            // FontFile2 is checked before FontFile3, and the first stream found ends the search
            // even if its parse fails.
            if (resolver.Resolve(sto) is PdfDictionary descriptor)
                foreach (string file in new[] { "FontFile2", "FontFile3" })
                    if (resolver.Resolve(descriptor.TryGetValue(file, out PdfObject? ff) ? ff : null) is PdfStream stream)
                    { program = TryParse(PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, 64L * 1024 * 1024)); break; }
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) { program = null; }
        // Stored after the try so a parse failure also caches null.
        cache[font] = program;
        return program;
    }

    /// <summary>Liest die Bytes als TrueType/OpenType; misslingt das, wird ein rohes CFF-Programm in
    /// OpenType verpackt und erneut gelesen.</summary>
    static TrueTypeFont? TryParse(byte[]? bytes)
    {
        // The second attempt wraps the bytes as raw CFF, which covers FontFile3 streams holding
        // bare CFF data.
        try { return TrueTypeFont.Parse(bytes); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) { try { return TrueTypeFont.Parse(CffOpenTypeWrapper.Wrap(bytes)); } catch (Exception ex2) when (ex2 is InvalidDataException or NotSupportedException) { return null; } }
    }

    /// <summary>Durchläuft die Operationen einer Seite und ersetzt jede Fundstelle von <paramref name="find"/> in den
    /// Show-Operatoren <c>Tj</c>/<c>TJ</c>/<c>'</c>/<c>"</c>, kodiert in der zuletzt mit <c>Tf</c> gesetzten Schrift.
    /// Fehlen einer eingebetteten einfachen Schrift Glyphen für den Ersatztext, wird ihr Ressourcenname in
    /// <paramref name="substituteNames"/> vermerkt.</summary>
    static (IReadOnlyList<ContentOperation> Ops, bool Changed, int Replacements) RewritePage(
        ObjectResolver resolver, IReadOnlyList<ContentOperation> operations,
        IReadOnlyDictionary<string, IFontDecoder> decoders, IReadOnlyDictionary<string, FontSlot> fonts,
        string find, string replace, HashSet<string> substituteNames, List<string> notes)
    {
        // Same text as UnencodableNote, so notes.Contains collapses repeats for one resource name
        // across operators and pages.
        string NoteFor(string font) => "Ersatztext in Schrift-Ressource «" + font + "» nicht kodierbar (Zeichen ausserhalb der Schrift-Kodierung) — Stelle unveraendert.";
        Dictionary<PdfDictionary, TrueTypeFont?> cache = new();
        // Building a CodeMap can probe 65536 codes, so one map per decoder instance is reused for
        // the whole page.
        Dictionary<IFontDecoder, CodeMap> encoders = new();
        // Stays null until the first change; then it receives a copy of the earlier operations and
        // every later one, which is why the other paths use rebuilt?.Add.
        List<ContentOperation>? rebuilt = null;
        // Only a Tf operator changes this value; other operators leave it as it is.
        string? fontName = null;
        int count = 0;
        for (int i = 0; i < operations.Count; i++)
        {
            ContentOperation op = operations[i];
            if (op.Operator == "Tf" && op.Operands.Count >= 1 && op.Operands[0] is PdfName gewaehlteSchrift)
            { fontName = gewaehlteSchrift.Value; if (rebuilt is not null) rebuilt.Add(op); continue; }
            // Operations before any Tf, non-show operators and fonts without a decoder pass
            // through unchanged.
            if (fontName is null || !ShowsText(op.Operator) || !decoders.TryGetValue(fontName, out IFontDecoder? decoder)) { rebuilt?.Add(op); continue; }
            CodeMap map = encoders.TryGetValue(decoder, out CodeMap? hit) ? hit : encoders[decoder] = CodeMap.Build(decoder);
            byte[]? needle = map.Encode(find);
            byte[]? repl = map.Encode(replace);
            // If the search text has no encoding in this font it cannot occur here, so no note is
            // recorded.
            if (needle is null) { rebuilt?.Add(op); continue; }
            if (repl is null)
            {
                string note = NoteFor(fontName);
                if (!notes.Contains(note)) notes.Add(note);
                rebuilt?.Add(op);
                continue;
            }

            (IReadOnlyList<PdfObject> replacement, int made) = ReplaceInShowOp(op.Operator, op.Operands, needle, repl);
            if (made == 0) { rebuilt?.Add(op); continue; }
            count += made;
            (rebuilt ?? (rebuilt = [.. operations.Take(i)])).Add(op with { Operands = replacement });
            // Any replacement character whose code point maps to glyph id 0 in the embedded
            // program marks the font for substitution; one missing character suffices.
            if (fonts.TryGetValue(fontName, out FontSlot slot) && slot.Embedded && slot.Simple)
            {
                TrueTypeFont? program = GetProgram(resolver, slot.Font, cache);
                if (program is not null)
                    foreach (char c in replace)
                        if (program.GidForCodepoint(c) == 0) { substituteNames.Add(fontName); break; }
            }
        }
        // Unchanged pages return the original list, so EditText skips rewriting the content
        // stream.
        return rebuilt is null ? (operations, false, 0) : (rebuilt, true, count);
    }

    /// <summary>Ersetzt bei <c>TJ</c> in der Verkettung aller Textteile des Arrays; sonst im letzten
    /// Zeichenketten-Operanden (<c>Tj</c>, <c>'</c>, <c>"</c>). Liefert eine neue Operandenliste;
    /// das Original bleibt unberührt.</summary>
    static (IReadOnlyList<PdfObject> Ops, int Replacements) ReplaceInShowOp(string op, IReadOnlyList<PdfObject> operands, byte[] needle, byte[] repl)
    {
        // TJ text is matched across array elements: [(Hel) -20 (lo)] with find "Hello"
        // concatenates to "Hello", so the match spans both strings.
        if (op == "TJ")
        {
            if (operands.Count < 1 || operands[0] is not PdfArray array) return (operands, 0);
            List<byte> strip = [];
            bool anyText = false, anyHex = false;
            foreach (PdfObject element in array)
                if (element is PdfString part)
                { strip.AddRange(part.Bytes.ToArray()); anyHex |= part.IsHex; anyText = true; }
            if (!anyText) return (operands, 0);
            (byte[] merged, int made) = ReplaceBytes(strip.ToArray(), needle, repl);
            // Without a match the original array, including its spacing numbers, is kept.
            if (made == 0) return (operands, 0);
            // Die Abstandszahlen des Arrays entfallen; alle Textteile werden zu einer Zeichenkette zusammengefasst.
            return ([new PdfArray([new PdfString(merged, anyHex)])], made);
        }
        // Only the last string operand is searched, which for the double-quote operator is the
        // string after its two spacing numbers; the loop returns after that operand.
        for (int j = operands.Count - 1; j >= 0; j--)
            if (operands[j] is PdfString text)
            {
                (byte[] modified, int made) = ReplaceBytes(text.Bytes.Span, needle, repl);
                if (made == 0) return (operands, 0);
                // Operands before and after the string are copied unchanged around the new string.
                return ([.. operands.ToList()[..j], new PdfString(modified, text.IsHex), .. operands.ToList()[(j + 1)..]], made);
            }
        return (operands, 0);
    }

    /// <summary>Ersetzt jede überlappungsfreie Fundstelle der Bytekette
    /// (früheste zuerst). Ergibt die neuen Bytes und die Zahl der Ersetzungen.</summary>
    static (byte[] Bytes, int Replacements) ReplaceBytes(ReadOnlySpan<byte> source, byte[] needle, byte[] repl)
    {
        // Scanning resumes after each match, so "aaa" with needle "aa" and repl "b" gives "ba" and
        // one replacement.
        List<byte> sink = new(source.Length);
        int made = 0;
        for (int i = 0; i < source.Length;)
            if (Matches(source, i, needle)) { sink.AddRange(repl); i += needle.Length; made++; }
            else { sink.Add(source[i]); i++; }
        return (sink.ToArray(), made);
    }

    static bool Matches(ReadOnlySpan<byte> source, int at, byte[] needle)
    {
        // A needle running past the end cannot match, which keeps the loop below inside the span.
        if (at + needle.Length > source.Length) return false;
        for (int k = 0; k < needle.Length; k++) if (source[at + k] != needle[k]) return false;
        return true;
    }

    /// <summary>Ist der Operator ein Show-Operator, der Text ausgibt?</summary>
    static bool ShowsText(string op) => op is "Tj" or "TJ" or "'" or "\"";

    /// <summary>Liefert das Programm der Substitut-Schrift zu einem Basisnamen oder <c>null</c>.</summary>
    private static byte[]? LoadSubstituteBytes(string baseFont) => StandardFontOutlineSource.ErsatzschriftBytes(baseFont);

    /// <summary>
    /// Builds the same note text that RewritePage records for an unencodable replacement.
    /// </summary>
    internal static string UnencodableNote(string font) => "Ersatztext in Schrift-Ressource «" + font + "» nicht kodierbar (Zeichen ausserhalb der Schrift-Kodierung) — Stelle unveraendert.";

    /// <summary>Umkehrung des Schrift-Decoders: ordnet jedem eindeutig dekodierbaren Zeichen seinen
    /// Ein- oder Zweibyte-Code zu.</summary>
    sealed class CodeMap
    {
        /// <summary>
        /// Each character maps to the byte sequence of the first code found that decodes to it.
        /// </summary>
        readonly Dictionary<char, byte[]> _charToCode;

        CodeMap(Dictionary<char, byte[]> charToCode) => _charToCode = charToCode;

        public static CodeMap Build(IFontDecoder decoder)
        {
            Dictionary<char, byte[]> map = new();
            // If the decoder counts the two probe bytes as two codes, the font is treated as
            // single-byte; otherwise every code is assumed to be two bytes.
            if (decoder.CodeCount(new byte[] { 0x41, 0x42 }) == 2)
            {
                for (int code = 0; code < 256; code++)
                {
                    byte single = (byte)code;
                    string text = decoder.Decode(new ReadOnlySpan<byte>(in single));
                    // Codes that decode to several characters or to the replacement character
                    // U+FFFD are left out; TryAdd keeps the lowest code for a character.
                    if (text.Length == 1 && text[0] != '\uFFFD') map.TryAdd(text[0], [single]);
                }
            }
            else
            {
                Span<byte> pair = stackalloc byte[2];
                for (int code = 0; code < 65536; code++)
                {
                    // Codes are split big-endian: code 321 gives high byte 1 and low byte 65.
                    byte high = (byte)(code >> 8);
                    byte low = (byte)(code & 0xFF);
                    pair[0] = high;
                    pair[1] = low;
                    string text = decoder.Decode(pair);
                    // A character outside the Basic Multilingual Plane decodes to two chars, so it
                    // is never mapped and never encodable.
                    if (text.Length == 1 && text[0] != '\uFFFD') map.TryAdd(text[0], [high, low]);
                }
            }
            return new CodeMap(map);
        }

        /// <summary>
        /// Returns null as soon as any character lacks a code; an empty string encodes to an empty
        /// array, so an empty replacement deletes each match.
        /// </summary>
        public byte[]? Encode(string text)
        {
            List<byte> bytes = new(text.Length);
            foreach (char c in text)
            {
                if (!_charToCode.TryGetValue(c, out byte[]? code)) return null;
                bytes.AddRange(code);
            }
            return bytes.ToArray();
        }
    }
}
