using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using AlnoTo.Fonts;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// Baut aus einer <see cref="TrueTypeFont"/> die verknüpften PDF-Objekte eines eingebetteten Type-0-Fonts
/// im Identity-H-Modus (<see cref="EmbeddedFont"/> / ISO 32000-2 §9.7.4): den Composite-Font, den
/// CIDFont-Nachkommen, den FontDescriptor (letzterer verweist auf die Font-Programm-Datei) und die ToUnicode-CMap.
/// Ohne CID-keyed CFF gilt die Glyph-ID dabei als CID (Identity-H).
/// </summary>
public static class Type0FontBuilder
{
    private const string BaseFont = "WellavikTTF";

    /// <summary>
    /// Allocates five consecutive object numbers from firstObjectNumber and returns the next free
    /// one. For example, 10 gives objects 10 to 14, and the result carries 15.
    /// </summary>
    public static EmbeddedFont Build(TrueTypeFont font, int firstObjectNumber, bool compress = false, IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        System.ArgumentNullException.ThrowIfNull(font);
        // PostScript-Name mit Subset-Präfix statt eines festen Namens: sonst trügen verschiedene eingebettete
        // Schriften denselben BaseFont-Namen, was PDF-Betrachter oft vereinheitlichen.
        var pdfBaseName = ComposeBaseFont(font);
        PdfObjectId type0Id = new(firstObjectNumber, 0);
        PdfObjectId descendantId = new(firstObjectNumber + 1, 0);
        PdfObjectId descriptorId = new(firstObjectNumber + 2, 0);
        PdfObjectId programId = new(firstObjectNumber + 3, 0);
        PdfObjectId toUnicodeId = new(firstObjectNumber + 4, 0);
        // Converts font units to the 1/1000 glyph space of PDF widths. With UnitsPerEm 2048, an
        // advance of 1229 becomes 1229 × 1000 / 2048 ≈ 600.1, which rounds to 600.
        var scale = 1000.0 / font.UnitsPerEm;
        // Für CID-keyed OpenType/CFF (von LibreOffice u. a. eingebettet, z. B. Lato) ist gidToCid die CID, über die das
        // PDF den Glyph adressiert; nicht CID-keyed: null → Identity-H = Glyph-ID.
        var gidToCid = font.CidKeyedGidToCid();
        int Scaled(int nm) => (int)System.Math.Round(nm * scale);
        // A glyph ID outside the gidToCid table keeps its own value as the code.
        int CodeForGid(int gid) => gidToCid is not null && gid >= 0 && gid < gidToCid.Count ? gidToCid[gid] : gid;
        // CIDSystemInfo (§9.7.3): bei CID-keyed OpenType/CFF deren Registry/Ordering/Supplement,
        // sonst die Identity-Vorgabe Adobe-Identity-0.
        var cidSystemInfo = (gidToCid is not null ? font.CidSystemInfo() : null) is var cs && cs.HasValue
            ? new PdfDictionary { ["Registry"] = new PdfString(System.Text.Encoding.ASCII.GetBytes(cs.Value.Registry)), ["Ordering"] = new PdfString(System.Text.Encoding.ASCII.GetBytes(cs.Value.Ordering)), ["Supplement"] = new PdfInteger(cs.Value.Supplement) }
            : new PdfDictionary { ["Registry"] = new PdfString("Adobe"u8.ToArray()), ["Ordering"] = new PdfString("Identity"u8.ToArray()), ["Supplement"] = new PdfInteger(0) };

        PdfArray widths;
        if (gidToCid is not null)
        {
            // CID-keyed: W-Array (CID → Breite) als [CID [Breite]]-Liste.
            widths = [];
            // CIDs need not be consecutive here, so each glyph gets its own `cid [w]` pair. Glyphs
            // 0 to 2 mapped to CIDs 0, 5 and 9 give [0 [w0] 5 [w1] 9 [w2]].
            for (var gid = 0; gid < font.GlyphCount; gid++)
            {
                widths.Add(new PdfInteger(CodeForGid(gid)));
                widths.Add(new PdfArray { new PdfInteger(Scaled(font.AdvanceWidth(gid))) });
            }
        }
        else
        {
            // Identity-H: Glyph-ID == CID, W als Bereich ab 0
            PdfArray runWidths = [];
            for (var gid = 0; gid < font.GlyphCount; gid++)
                runWidths.Add(new PdfInteger(Scaled(font.AdvanceWidth(gid))));
            // Range form [0 [w0 w1 …]] covers glyph IDs 0 to GlyphCount−1 in order.
            widths = [new PdfInteger(0), runWidths];
        }
        var outlines = font.HasCffOutlines; // CFF/OpenType-Outlines: /FontFile3; TrueType-Outlines: /FontFile2
        // DW is the width of glyph 0 (.notdef), so any CID missing from W falls back to that
        // width.
        PdfDictionary descendant = new()
        {
            ["Type"] = new PdfName("Font"),
            ["Subtype"] = new PdfName(outlines ? "CIDFontType0" : "CIDFontType2"),
            ["BaseFont"] = new PdfName(pdfBaseName),
            ["CIDSystemInfo"] = cidSystemInfo,
            ["FontDescriptor"] = new PdfReference(descriptorId.Number, 0),
            ["DW"] = new PdfInteger(Scaled(font.AdvanceWidth(0))),
            ["W"] = widths,
        };
        // Only CIDFontType2 carries CIDToGIDMap, and Identity makes the CID equal the glyph index.
        if (!outlines)
            descendant["CIDToGIDMap"] = new PdfName("Identity");

        PdfDictionary descriptor = new()
        {
            ["Type"] = new PdfName("FontDescriptor"),
            ["FontName"] = new PdfName(pdfBaseName),
            ["Flags"] = new PdfInteger(32), // nonsymbolic
            ["FontBBox"] = new PdfArray
            {
                new PdfInteger(Scaled(font.FontBBox.xMin)), new PdfInteger(Scaled(font.FontBBox.yMin)),
                new PdfInteger(Scaled(font.FontBBox.xMax)), new PdfInteger(Scaled(font.FontBBox.yMax)),
            },
            ["ItalicAngle"] = new PdfInteger(0),
            ["Ascent"] = new PdfInteger(Scaled(font.Ascent)),
            ["Descent"] = new PdfInteger(Scaled(font.Descent)),
            ["CapHeight"] = new PdfInteger(Scaled(font.Ascent)),  // Lat. Großbuchstaben-Oberkante ≈ Ascent
            ["StemV"] = new PdfInteger(80),
        };

        // Bei CID-keyed CFF liegt der CFF-Body unter ‹CFF ›; als /Subtype /CIDFontType0C einbetten,
        // Glyphen-Lookup dann über die CID aus gidToCid. Sonst bleiben CFF-Outlines auf /Subtype /OpenType
        // (sfnt-Einbettung) und TrueType-Outlines auf /Length1.
        ReadOnlyMemory<byte> programBytes;
        PdfDictionary programDict;
        // The CFF table is sliced out only if it lies completely inside the font bytes. Otherwise
        // the whole sfnt is embedded as OpenType, or as FontFile2 for TrueType outlines.
        if (gidToCid is not null && font.TryGetTable("CFF ", out var cffOffset, out var cffLength) && cffOffset >= 0 && cffLength > 0 && cffOffset + cffLength <= font.Bytes.Length)
        {
            programBytes = font.Bytes.Slice(cffOffset, cffLength);
            programDict = new PdfDictionary { ["Subtype"] = new PdfName("CIDFontType0C") };
        }
        else if (outlines)
        {
            programBytes = font.Bytes;
            programDict = new PdfDictionary { ["Subtype"] = new PdfName("OpenType") };
        }
        else
        {
            programBytes = font.Bytes;
            // Length1 is the uncompressed program length, set before compression, so it stays
            // valid when compress is true.
            programDict = new PdfDictionary { ["Length1"] = new PdfInteger(font.Bytes.Length) };
        }
        descriptor[outlines ? "FontFile3" : "FontFile2"] = new PdfReference(programId.Number, 0);
        PdfStream programStream = compress ? FlateEncoder.CompressStream(programDict, programBytes) : new PdfStream(programDict, programBytes);
        var toUnicode = BuildToUnicode(font, gidToCid, glyphToText);
        PdfStream toUnicodeStream = compress ? FlateEncoder.CompressStream(new PdfDictionary(), toUnicode) : new PdfStream(new PdfDictionary(), toUnicode);

        PdfDictionary type0 = new()
        {
            ["Type"] = new PdfName("Font"),
            ["Subtype"] = new PdfName("Type0"),
            ["BaseFont"] = new PdfName(pdfBaseName),
            ["Encoding"] = new PdfName("Identity-H"),
            ["DescendantFonts"] = new PdfArray { new PdfReference(descendantId.Number, 0) },
            ["ToUnicode"] = new PdfReference(toUnicodeId.Number, 0),
        };

        // List order follows the object numbers, with the Type0 dictionary first.
        List<(PdfObjectId id, PdfObject obj)> objects =
        [
            (type0Id, type0),
            (descendantId, descendant),
            (descriptorId, descriptor),
            (programId, programStream),
            (toUnicodeId, toUnicodeStream),
        ];
        return new EmbeddedFont(new PdfReference(type0Id.Number, 0), objects, firstObjectNumber + 5);
    }

    /// <summary>
    /// Der BaseFont-Name nach ISO 32000-2 §9.6.4: das Subset-Präfix aus sechs Großbuchstaben A–Z, gefolgt von „+“
    /// und dem bereinigten PostScript-Namen; ohne verwertbaren PostScript-Namen ‹WellavikTTF›.
    /// </summary>
    private static string ComposeBaseFont(TrueTypeFont font) =>
        SanitizePdfName(font.PostScriptName) is { } inner ? SubsetTag(font) + "+" + inner : BaseFont;

    /// <summary>Sechs deterministische Großbuchstaben A–Z pro Instanz, abgeleitet von den Font-Bytes (FNV-1a) —
    /// bei gleichen Ressourcen byte-gleiche Ausgabe, praktisch eindeutig pro Schrift.</summary>
    private static string SubsetTag(TrueTypeFont font)
    {
        // 64-bit FNV-1a offset basis and prime. The multiplication is unchecked, so it wraps
        // modulo 2^64 instead of throwing.
        var hash = 0xCBF29CE484222325UL;
        foreach (var b in font.Bytes.Span)
            unchecked { hash = (hash ^ b) * 1099511628211UL; }
        var letters = new char[6];
        for (var i = 0; i < 6; i++)
        {
            // Each letter is one base-26 digit of the hash, least significant first. A remainder
            // of 3 gives 'D', and six digits allow 26^6 = 308,915,776 tags.
            letters[i] = (char)('A' + (int)(hash % 26));
            hash /= 26;
        }
        return new string(letters);
    }

    /// <summary>PostScript-Name → PDF-Name (§7.3.5): Zeichen bis einschließlich Leerzeichen, ab 127 sowie <c>( ) &lt; &gt; [ ] { } / % #</c> entfernt; leer → null.</summary>
    private static string? SanitizePdfName(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            // Nur druckbares ASCII ohne Delimiter und ohne '#' bleibt stehen.
            if (c > ' ' && c < 127 && "()<>[]{}/%#".IndexOf(c) < 0)
                sb.Append(c);
        }
        // A name that sanitises to nothing yields null, and the caller then uses the fixed
        // BaseFont.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>ToUnicode-CMap als bfchar: CID (gidToCid[gid]; ohne CID-keyed die Glyph-ID) → UTF-16BE
    /// des zugehörigen Codepoints (kleinster cmap-Codepoint je Glyph). Der bfchar-Wert ist UTF-16, damit
    /// Codepoints jenseits U+FFFF als Surrogatenpaar vorliegen.</summary>
    private static byte[] BuildToUnicode(TrueTypeFont font, IReadOnlyList<int>? gidToCid, IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        // Glyph-ID → CID-Code; nicht CID-keyed: Glyph-ID == Code
        int Code(int gid) => gidToCid is not null && gid >= 0 && gid < gidToCid.Count ? gidToCid[gid] : gid;
        var mappings = new SortedDictionary<int, string>(); // CID → UTF-16BE-Hex
        var bestCodepoint = new Dictionary<int, int>();     // CID → kleinster bisher gesehener Codepoint
        foreach (var (codepoint, gid) in font.CmapEntries)
        {
            if (gid == 0)
                continue; // .notdef bildet den Codepoint nicht ab
            var cid = Code(gid);
            // The smallest codepoint wins, so the result does not depend on cmap order. U+0041 and
            // U+FF21 on the same glyph give 0041.
            if (!bestCodepoint.TryGetValue(cid, out var best) || codepoint < best)
            {
                bestCodepoint[cid] = codepoint;
                mappings[cid] = Utf16BeHex(codepoint);
            }
        }
        // Glyphen aus dem Satz (z. B. Ligaturen oder Formvarianten ohne eigenen Codepoint) bekommen ihren Text
        // aus glyphToText; dieser überschreibt den Eintrag aus der cmap.
        if (glyphToText is not null)
            foreach (var (gid, text) in glyphToText)
            {
                // Applied after the cmap pass, so these entries replace the cmap text for the same
                // CID.
                var cid = Code(gid);
                var sb = new System.Text.StringBuilder();
                foreach (var r in text.EnumerateRunes())
                    sb.Append(Utf16BeHex(r.Value));
                mappings[cid] = sb.ToString();
            }

        var sbCMap = new StringBuilder();
        sbCMap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sbCMap.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sbCMap.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sbCMap.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // A bfchar block holds at most 100 entries, so longer maps are written in several blocks.
        foreach (var block in mappings.Chunk(100))
        {
            sbCMap.Append(block.Length.ToString(CultureInfo.InvariantCulture)).Append(" beginbfchar\n");
            foreach (var (cid, hex) in block)
                sbCMap.Append('<').Append(cid.ToString("X4", CultureInfo.InvariantCulture)).Append("> <").Append(hex).Append(">\n");
            sbCMap.Append("endbfchar\n");
        }
        sbCMap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        // Latin1 encodes every character as one byte, and the CMap text is ASCII only.
        return Encoding.Latin1.GetBytes(sbCMap.ToString()); // reines ASCII
    }

    private static string Utf16BeHex(int codepoint)
    {
        if (codepoint <= 0xFFFF)
            return codepoint.ToString("X4", CultureInfo.InvariantCulture);
        // Surrogate pair example: U+1F600 gives v = 0xF600, hi = 0xD83D and lo = 0xDE00, so the
        // result is "D83DDE00".
        var v = codepoint - 0x10000;
        var hi = 0xD800 + (v >> 10);
        var lo = 0xDC00 + (v & 0x3FF);
        return hi.ToString("X4", CultureInfo.InvariantCulture) + lo.ToString("X4", CultureInfo.InvariantCulture);
    }
}
