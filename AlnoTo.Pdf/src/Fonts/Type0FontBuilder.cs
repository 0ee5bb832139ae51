using System.Globalization;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// Builds the Type 0 font structure that embeds a TrueType or an OpenType CFF font
/// into PDF dictionaries (PDF 32000 §9.7):
/// <code>
/// Type0  → Encoding /Identity-H, ToUnicode, DescendantFonts → [CIDFontType2 | CIDFontType0]
/// CIDFont → W, FontDescriptor → /FontFile2 (TrueType) or /FontFile3 (OpenType, or the bare CFF
///           of a CID-keyed font with the CIDSystemInfo of its charset)
/// </code>
/// </summary>
public static class Type0FontBuilder
{
    // BaseFont name used when the font has no usable PostScript name
    private const string FallbackBaseFont = "WellavikTTF";

    // Characters that are not written into a PDF name
    private const string NameDelimiters = "()<>[]{}/%#";

    /// <summary>
    /// Builds the objects of an embeddable font (ascending object number range:
    /// first + 0 = Type0 font, + 1 = CIDFont, + 2 = FontDescriptor, + 3 = FontFile2/FontFile3,
    /// + 4 = ToUnicode).
    /// </summary>
    /// <param name="font">A parsed TrueType or CFF-OpenType font.</param>
    /// <param name="glyphToText">gid → actually used Unicode text (the font's cmap may not cover every used glyph; the writer sends the assignment).</param>
    public static EmbeddedFont Build(
        TrueTypeFont font,
        int firstObjectNumber,
        bool compress = false,
        IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        ArgumentNullException.ThrowIfNull(font);

        // One name is used for the Type0 font, the CIDFont and the FontDescriptor, so all three
        // always agree.
        string baseFont = BaseFontName(font);
        // Object numbers are fixed offsets from firstObjectNumber, e.g. first 10 gives 10 to 14;
        // the objects list and the returned next number (15) depend on this layout.
        var type0Id = new PdfObjectId(firstObjectNumber, 0);
        var cidFontId = new PdfObjectId(firstObjectNumber + 1, 0);
        var descriptorId = new PdfObjectId(firstObjectNumber + 2, 0);
        var fontFileId = new PdfObjectId(firstObjectNumber + 3, 0);
        var toUnicodeId = new PdfObjectId(firstObjectNumber + 4, 0);

        // PDF /W and advance values are 1/1000 text units: font unit → PDF unit conversion factor.
        double widthScale = 1000.0 / font.UnitsPerEm;

        // For a CID-keyed CFF font the PDF CID is the charset-CID (not the gid). gidToCid is null
        // for TrueType — then the PDF CID is the gid.
        IReadOnlyList<int>? gidToCid = font.CidKeyedGidToCid();

        // CIDSystemInfo and /W are written in this PDF CID (charset-CID for CID-keyed CFF, otherwise gid).
        (string Registry, string Ordering, int Supplement)? cidInfo = gidToCid == null ? null : font.CidSystemInfo();
        // Without a charset mapping, PDF CIDs are glyph ids, which is what the Adobe-Identity-0
        // ordering describes.
        var cidSystemInfo = cidInfo.HasValue
            ? new PdfDictionary
            {
                ["Registry"] = new PdfString(Encoding.ASCII.GetBytes(cidInfo.Value.Registry), false),
                ["Ordering"] = new PdfString(Encoding.ASCII.GetBytes(cidInfo.Value.Ordering), false),
                ["Supplement"] = new PdfInteger(cidInfo.Value.Supplement),
            }
            : new PdfDictionary
            {
                ["Registry"] = new PdfString(Encoding.ASCII.GetBytes("Adobe"), false),
                ["Ordering"] = new PdfString(Encoding.ASCII.GetBytes("Identity"), false),
                ["Supplement"] = new PdfInteger(0),
            };

        PdfArray wArray;
        if (gidToCid != null)
        {
            // One entry per glyph: the glyph's PDF CID followed by [advance].
            wArray = [];
            // Charset CIDs need not be consecutive, so each glyph gets its own "c [w]" pair: two
            // /W entries per glyph.
            for (int gid = 0; gid < font.GlyphCount; gid++)
            {
                wArray.Add(new PdfInteger(CidForGid(gid, gidToCid)));
                wArray.Add(new PdfArray { new PdfInteger(Advance(gid, font, widthScale)) });
            }
        }
        else
        {
            // Glyph order (CID = gid): advance of glyph i is wArray[i] (PDF /W indexing starts at 0).
            var widths = new PdfArray();
            for (int gid = 0; gid < font.GlyphCount; gid++)
            {
                // With UnitsPerEm 2048, an advance of 1229 font units becomes round(1229 × 1000 /
                // 2048) = round(600.1) = 600.
                widths.Add(new PdfInteger(Advance(gid, font, widthScale)));
            }

            // A single "0 [w0 w1 …]" run works only because CID equals gid and the gids run from 0
            // without gaps.
            wArray = [new PdfInteger(0), widths];
        }

        // CFF-flavoured fonts (Type1-CFF or CID-keyed CFF) are embedded as FontFile3
        // (Subtype of the CIDFont is CIDFontType0); TrueType-flavoured ones as FontFile2 /CIDFontType2.
        bool cffFlavoured = font.HasCffOutlines;
        // DW is the advance of glyph 0; readers use it for any CID missing from /W.
        var cidFontDict = new PdfDictionary
        {
            ["Type"] = new PdfName("Font"),
            ["Subtype"] = new PdfName(cffFlavoured ? "CIDFontType0" : "CIDFontType2"),
            ["BaseFont"] = new PdfName(baseFont),
            ["CIDSystemInfo"] = cidSystemInfo,
            ["FontDescriptor"] = new PdfReference(descriptorId.Number, 0),
            ["DW"] = new PdfInteger(Advance(0, font, widthScale)), // missing glyph width fallback
            ["W"] = wArray,
        };
        if (!cffFlavoured)
        {
            // CIDToGIDMap only for CIDFontType2 (TrueType) fonts.
            cidFontDict["CIDToGIDMap"] = new PdfName("Identity");
        }

        var descriptorDict = new PdfDictionary
        {
            ["Type"] = new PdfName("FontDescriptor"),
            ["FontName"] = new PdfName(baseFont),
            ["Flags"] = new PdfInteger(32), // Nonsymbolic
        };
        // The bounding box uses the same scale factor as the widths, so all values share 1/1000
        // units.
        descriptorDict["FontBBox"] = new PdfArray
        {
            new PdfInteger(Advance(font.FontBBox.Item1, widthScale)),
            new PdfInteger(Advance(font.FontBBox.Item2, widthScale)),
            new PdfInteger(Advance(font.FontBBox.Item3, widthScale)),
            new PdfInteger(Advance(font.FontBBox.Item4, widthScale)),
        };
        descriptorDict["ItalicAngle"] = new PdfInteger(0);
        descriptorDict["Ascent"] = new PdfInteger(Advance(font.Ascent, widthScale));
        descriptorDict["Descent"] = new PdfInteger(Advance(font.Descent, widthScale));
        descriptorDict["CapHeight"] = new PdfInteger(Advance(font.Ascent, widthScale));
        descriptorDict["StemV"] = new PdfInteger(80);

        // FontFile2: TrueType; FontFile3: the CFF program (OpenType file or bare CID-keyed CFF).
        descriptorDict[cffFlavoured ? "FontFile3" : "FontFile2"] = new PdfReference(fontFileId.Number, 0);

        // A CID-keyed CFF font embeds only its CFF table (CIDFontType0C); other CFF fonts embed
        // the whole OpenType file, TrueType fonts the whole font file with /Length1.
        ReadOnlyMemory<byte> fontFileBytes;
        PdfDictionary fontFileUnframedDict;
        // The bare CFF table is embedded only when the font is CID-keyed and the table lies fully
        // inside the font bytes, so Slice cannot throw. Otherwise a CFF font falls back to the
        // whole OpenType file.
        if (gidToCid != null
            && font.TryGetTable("CFF ", out int cffOffset, out int cffLength)
            && cffOffset >= 0 && cffLength > 0
            && cffOffset + cffLength <= font.Bytes.Length)
        {
            fontFileBytes = font.Bytes.Slice(cffOffset, cffLength);
            fontFileUnframedDict = new PdfDictionary { ["Subtype"] = new PdfName("CIDFontType0C") };
        }
        else if (cffFlavoured)
        {
            fontFileBytes = font.Bytes;
            fontFileUnframedDict = new PdfDictionary { ["Subtype"] = new PdfName("OpenType") };
        }
        else
        {
            fontFileBytes = font.Bytes;
            // /Length1 is the length of the unencoded font program, so it stays font.Bytes.Length
            // even when the stream is compressed.
            fontFileUnframedDict = new PdfDictionary { ["Length1"] = new PdfInteger(font.Bytes.Length) };
        }

        PdfStream fontFileStream = compress
            ? FlateEncoder.CompressStream(fontFileUnframedDict, fontFileBytes)
            : new PdfStream(fontFileUnframedDict, fontFileBytes);

        // The CMap is keyed by the same PDF CIDs as /W, so text and width line up for every code.
        byte[] toUnicodeCMap = BuildToUnicodeCMap(font, gidToCid, glyphToText);
        PdfStream toUnicodeStream = compress ? FlateEncoder.CompressStream(new PdfDictionary(), toUnicodeCMap) : new PdfStream(new PdfDictionary(), toUnicodeCMap);

        var type0Dict = new PdfDictionary
        {
            ["Type"] = new PdfName("Font"),
            ["Subtype"] = new PdfName("Type0"),
            ["BaseFont"] = new PdfName(baseFont),
            ["Encoding"] = new PdfName("Identity-H"),
            ["DescendantFonts"] = new PdfArray { new PdfReference(cidFontId.Number, 0) },
            ["ToUnicode"] = new PdfReference(toUnicodeId.Number, 0),
        };

        // This order follows the object number offsets given in the summary.
        var objects = new List<(PdfObjectId, PdfObject)>
        {
            (type0Id, type0Dict),
            (cidFontId, cidFontDict),
            (descriptorId, descriptorDict),
            (fontFileId, fontFileStream),
            (toUnicodeId, toUnicodeStream),
        };

        // first + 5 is the next free object number for the caller.
        return new EmbeddedFont(new PdfReference(type0Id.Number, 0), objects, firstObjectNumber + 5);
    }

    /// <summary>
    /// BaseFont name: a six-letter tag derived from the font bytes, '+' and the cleaned PostScript name;
    /// without a usable PostScript name the fallback name.
    /// </summary>
    private static string BaseFontName(TrueTypeFont font)
    {
        string? name = CleanName(font.PostScriptName);
        if (name != null)
        {
            // The tag is added only in front of a real name; every nameless font shares the
            // untagged fallback name.
            return SubsetTag(font) + "+" + name;
        }

        return FallbackBaseFont;
    }

    /// <summary>Six uppercase letters from the FNV-1a hash of the font bytes (same font → same tag).</summary>
    private static string SubsetTag(TrueTypeFont font)
    {
        // These are the 64-bit FNV-1a offset basis and prime. Empty font bytes leave the basis
        // unchanged and so always give the same tag.
        ulong hash = 14695981039346656037ul;
        ReadOnlySpan<byte> bytes = font.Bytes.Span;
        for (int i = 0; i < bytes.Length; i++)
        {
            // ulong multiplication wraps modulo 2^64 in the default unchecked context.
            hash = (hash ^ bytes[i]) * 1099511628211ul;
        }

        var tag = new char[6];
        // The tag is six base-26 digits taken from the low end of the hash, about 28 bits of it
        // (26^6 ≈ 3.09e8).
        for (int i = 0; i < 6; i++)
        {
            tag[i] = (char)('A' + (int)(hash % 26ul));
            hash /= 26ul;
        }

        return new string(tag);
    }

    /// <summary>Keeps the printable ASCII characters of a name that are not PDF delimiters; null if none remain.</summary>
    private static string? CleanName(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var sb = new StringBuilder(name.Length);
        foreach (char ch in name)
        {
            // This drops spaces, control characters, non-ASCII characters and the delimiters, e.g.
            // "My Font#1" becomes "MyFont1".
            if (ch > ' ' && ch < 127 && NameDelimiters.IndexOf(ch) < 0)
            {
                sb.Append(ch);
            }
        }

        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// ToUnicode CMap: glyph id → Unicode text mapping. Necessary for text extraction and copying.
    /// CID list ordering: PDF CID order, i.e. in &lt;hex4&gt; goes what the viewer codes into the glyph stream
    /// (for CID-keyed CFF: in gid order gidToCid[gid]-CID, otherwise gid).
    /// </summary>
    private static byte[] BuildToUnicodeCMap(TrueTypeFont font, IReadOnlyList<int>? gidToCid, IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        // The glyph–Unicode mapping set (several characters may map to one gid, so keep the
        // lowest code per glyph).
        var ordered = new SortedDictionary<int, string>();
        // This is keyed by CID and holds the lowest Unicode value seen, so the cmap's iteration
        // order does not change the result.
        var bestCode = new Dictionary<int, int>();
        foreach (var (unicode, gid) in font.CmapEntries)
        {
            // Glyph 0 is the missing glyph and gets no text from the cmap.
            if (gid == 0)
            {
                continue;
            }

            int cid = CidForGid(gid, gidToCid);
            if (bestCode.TryGetValue(cid, out int code) && unicode >= code)
            {
                continue;
            }

            bestCode[cid] = unicode;
            ordered[cid] = CodeToHex(unicode);
        }

        // The assignments actually used by the writer (gid → text) override the cmap, so that
        // copy/search get the actual text.
        if (glyphToText != null)
        {
            // Writer entries replace cmap entries outright and are not filtered for gid 0.
            foreach (var (gid, text) in glyphToText)
            {
                int cid = CidForGid(gid, gidToCid);
                var sb = new StringBuilder();
                // Multi-character text is concatenated, e.g. "fi" becomes 00660069.
                foreach (Rune rune in text.EnumerateRunes())
                {
                    sb.Append(CodeToHex(rune.Value));
                }

                ordered[cid] = sb.ToString();
            }
        }

        var cMap = new StringBuilder();
        cMap.Append("/CIDInit /ProcSet findresource begin\n");
        cMap.Append("12 dict begin\n");
        cMap.Append("begincmap\n");
        cMap.Append("/CIDSystemInfo << /Registry (Wellavik) /Ordering (Identity) /Supplement 0 >> def\n");
        cMap.Append("/CMapName /Wellavik-Identity-UCS def\n");
        cMap.Append("/CMapType 2 def\n");
        cMap.Append("1 begincodespacerange <0000> <FFFF> endcodespacerange\n");
        // The count written for each block must equal the number of bfchar lines that follow it.
        foreach (var block in ordered.Chunk(100))
        {
            cMap.Append(block.Length.ToString(CultureInfo.InvariantCulture)).Append(" beginbfchar\n");
            foreach (var (cid, hex) in block)
            {
                cMap.Append('<').Append(cid.ToString("X4", CultureInfo.InvariantCulture)).Append("> <").Append(hex).Append(">\n");
            }

            cMap.Append("endbfchar\n");
        }
        cMap.Append("endcmap\n");
        cMap.Append("CMapName currentdict /CMap defineresource pop\n");
        cMap.Append("end\n");
        cMap.Append("end\n");

        // ToUnicode is a PDF stream: binary safe; Latin-1 keeps byte values 1:1.
        return Encoding.Latin1.GetBytes(cMap.ToString());
    }

    /// <summary>
    /// A CMap result is a UTF-16 string: for code points beyond U+FFFF (emoji, rare CJK)
    /// write as a surrogate pair, not as a single 4-hex code.
    /// </summary>
    private static string CodeToHex(int code)
    {
        if (code <= 0xFFFF)
        {
            return code.ToString("X4", CultureInfo.InvariantCulture);
        }

        // U+1F600: v = 0xF600, high = 0xD800 + 0x3D = 0xD83D, low = 0xDC00 + 0x200 = 0xDE00,
        // giving "D83DDE00".
        int v = code - 0x10000;
        int high = 0xD800 + (v >> 10);
        int low = 0xDC00 + (v & 0x3FF);
        return high.ToString("X4", CultureInfo.InvariantCulture) + low.ToString("X4", CultureInfo.InvariantCulture);
    }

    /// <summary>Converts a font-unit length into PDF unit (1/1000).</summary>
    private static int Advance(int fontUnit, double scale) => (int)Math.Round(fontUnit * scale);

    /// <summary>Advance width of a glyph in PDF units (1/1000).</summary>
    private static int Advance(int gid, TrueTypeFont font, double scale) => Advance(font.AdvanceWidth(gid), scale);

    /// <summary>PDF CID from a GID (gid-indexed list; for TrueType, CID == gid).</summary>
    private static int CidForGid(int gid, IReadOnlyList<int>? gidToCid)
    {
        // A gid outside the list is used as its own CID.
        if (gidToCid == null || gid < 0 || gid >= gidToCid.Count)
        {
            return gid;
        }

        return gidToCid[gid];
    }
}
