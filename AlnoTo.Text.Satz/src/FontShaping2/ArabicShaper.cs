/*
 * Maps Arabic codepoints to glyph ids and can then place marks. Construction reads four
 * single-substitution maps, one per positional form, from the font's substitution table, and also
 * loads a ligature substituter and a mark positioner. GetGlyphs asks ArabicJoiner for each
 * codepoint's joining form and swaps the nominal glyph through the matching map. It then lets the
 * ligature substituter merge glyphs, recording the input index each output glyph came from.
 * ShapeGlyphs builds on that result by adding advance widths and shifting each mark onto the
 * nearest preceding non-mark glyph.
 */
using System.Buffers.Binary;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Text;
using AlnoTo.Text.Satz;

namespace FontShaping2;

internal sealed class ArabicShaper
{
    private readonly TrueTypeFont                   font;
    /// <summary>
    /// Keys are nominal glyph ids and values are the substitute for that joining form; a glyph
    /// missing from a map keeps its nominal id.
    /// </summary>
    private readonly Dictionary<int, int>           isolatedForms;
    private readonly Dictionary<int, int>           finalForms;
    private readonly Dictionary<int, int>           initialForms;
    private readonly Dictionary<int, int>           medialForms;
    private readonly GlyphSubstitution              ligatures;
    private readonly MarkPositioner                 marks;

    private ArabicShaper(TrueTypeFont font, Dictionary<int, int> isolated, Dictionary<int, int> final, Dictionary<int, int> initial, Dictionary<int, int> medial, GlyphSubstitution rlig, MarkPositioner marks)
    {
        this.font = font;
        this.isolatedForms = isolated;
        this.finalForms = final;
        this.initialForms = initial;
        this.medialForms = medial;
        this.ligatures = rlig;
        this.marks = marks;
    }

    /// <summary>
    /// Read returns an empty map when the font lacks the table or the feature, so such a font still
    /// shapes, only with nominal glyphs.
    /// </summary>
    public static  ArabicShaper Create(TrueTypeFont font) => new ArabicShaper(font, Read(font, Texts.StringTable.StringAt0()), Read(font, Texts.StringTable.StringAt1()), Read(font, Texts.StringTable.StringAt2()), Read(font, Texts.StringTable.StringAt3()), GlyphSubstitution.Build(font, [Texts.StringTable.StringAt4()]), MarkPositioner.Load(font, Array.Empty<string>()));

    public int[] GetGlyphs(IReadOnlyList<int> codepoints) => this.GetGlyphs(codepoints, null);

    /// <summary>
    /// When cluster is given, it is appended to rather than cleared, with one source codepoint
    /// index for each returned glyph.
    /// </summary>
    internal int[] GetGlyphs(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        if (codepoints == null)
            throw new ArgumentNullException(Texts.StringTable.StringAt5());

        JoiningForm[] forms = ArabicJoiner.Join(codepoints);
        int[]          res  = new int[codepoints.Count];

        for (int i = 0; i < codepoints.Count; i++)
        {
            int                   gid  = this.font.GidForCodepoint(codepoints[i]);
            // Forms other than the four positional ones get no map and keep the nominal glyph.
            Dictionary<int, int>? map  = forms[i] switch
                                          {
                                             JoiningForm.Isolated  => this.isolatedForms,
                                             JoiningForm.Final     => this.finalForms,
                                             JoiningForm.Initial   => this.initialForms,
                                             JoiningForm.Medial    => this.medialForms,
                                             _                     => null
                                          };

            res[i] = map != null && map.TryGetValue(gid, out int mapped) ? mapped : gid;
        }

        // After the positional forms are resolved, substitute ligature glyphs.

        if (this.ligatures != null)
        {
            List<int> shaped = new(res.Length);
            // res holds one glyph per codepoint, so positions in res are codepoint indices; each
            // run adds one glyph and its FirstIndex to the cluster.
            IReadOnlyList<GlyphSubstitution.Run> runs = this.ligatures.Apply(res);
            
            foreach (var item in runs)
            {
                GlyphSubstitution.Run run = item;
                shaped.Add(run.Glyph);
                
                cluster?.Add(run.FirstIndex);
            }


            return shaped.ToArray();
        }
        else
        {
            // Without a ligature step glyph i comes from codepoint i, so the cluster reads 0, 1, 2
            // and so on.
            for (int i = 0; cluster != null && i < res.Length; i++)
                cluster.Add(i);

            return res;
        }
    }

    public ShapedGlyph[] ShapeGlyphs(IReadOnlyList<int> codepoints) => this.ShapeGlyphs(codepoints, null);

    internal ShapedGlyph[] ShapeGlyphs(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        int[]           glyphs = this.GetGlyphs(codepoints, cluster);
        ShapedGlyph[]   result = new ShapedGlyph[glyphs.Length];

        for (int i = 0; i < glyphs.Length; i++)
            result[i] = new ShapedGlyph(glyphs[i], font.AdvanceWidth(glyphs[i]));

        // For each mark, walk back past other marks to the nearest non-mark glyph; with base,
        // mark, mark, both marks attach to the base. If no offset exists for that pair the mark
        // keeps its offsets, and the search stops either way.
        if (marks != null)
            for (int i = 0; i < result.Length; i++)
                if (marks.HasMark(result[i].Glyph))
                    for (int j = i - 1; j >= 0; j--)
                        if (!marks.HasMark(result[j].Glyph))
                        {
                            if (!this.marks.TryGetMarkOffset(result[j].Glyph, result[i].Glyph, out int dx, out int dy))
                                break;

                            ShapedGlyph mark = result[i];

                            mark.XOffset = dx;
                            mark.YOffset = dy;
                            result[i]    = mark;

                            break;
                        }

        return result;
    }

    /// <summary>
    /// Parses the header words at 6 and 8 as feature-list and lookup-list offsets. It gathers
    /// lookup indices from every feature record whose four-byte ASCII tag equals feature, then
    /// collects single substitutions from each lookup's subtables.
    /// </summary>
    private static Dictionary<int,int> Read(TrueTypeFont font, string feature)
    {
        var                             res = new Dictionary<int, int>();

        try
        {
            ReadOnlySpan<byte>           b         = font.Bytes.Span;
            bool                         haveGsub  = font.TryGetTable(Texts.StringTable.StringAt6(), out int gsub, out _) && gsub >= 0;

            if (!haveGsub)
                return res;
            
            int                          featureList  = gsub   + ReadUint16Be(b, gsub   + 6);
            int                          lookupList   = gsub   + ReadUint16Be(b, gsub   + 8);
            var                          lookups      = new HashSet<int>();
            int                          featureCount = ReadUint16Be(b, featureList);
            
            for (int i = 0; i < featureCount; i++)
            {
                // Records are six bytes, a four-byte tag then a two-byte offset from the feature
                // list; the +2 skips the record count.
                int                      record    = featureList + 2 + i * 6;
                
                if (System.Text.Encoding.ASCII.GetString(b.Slice(record, 4)) != feature)
                    continue;

                int table      = featureList + ReadUint16Be(b, record + 4);
                // The lookup index count sits at offset 2 of a feature table and the indices
                // follow from 4; the set keeps a lookup named by several records only once.
                int indexCount = ReadUint16Be(b, table + 2);
                
                for (int j = 0; j < indexCount; j++) 
                    lookups.Add(ReadUint16Be(b, table + 4 + j * 2));
            }

            int lookupCount  = ReadUint16Be(b, lookupList);
            
            foreach (int s in lookups)
            {

                if (s >= lookupCount)
                    continue;

                // A lookup holds its type at 0, its subtable count at 4 and its subtable offsets
                // from 6.
                int lk      = lookupList + ReadUint16Be(b, lookupList + 2 + s * 2);
                int ty      = ReadUint16Be(b, lk);
                int st      = ReadUint16Be(b, lk + 4);

                for (int i = 0; i < st; i++)
                {
                    int sub = lk + ReadUint16Be(b, lk + 6 + i * 2);

                    switch (ty)
                    {
                        // Type 7 wraps a subtable: the word at 2 is the wrapped type and the
                        // 32-bit value at 4 is an offset from this subtable. Only a wrapped type 1
                        // is collected, and other lookup types are ignored.
                        case 7:
                            if (ReadUint16Be(b, sub + 2) == 1) Collect(b, sub + (int)ReadUint32Be(b, sub + 4), res);
                            break;
                        case 1:
                            Collect(b, sub, res);
                            break;
                    }
                }
            }

            return res;
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            return res;
        }
    }

    /// <summary>
    /// Format 1 adds a signed delta to each covered glyph, and format 2 lists one substitute per
    /// coverage position. A later lookup overwrites an earlier one for the same glyph, in the set's
    /// enumeration order.
    /// </summary>
    private static void Collect(ReadOnlySpan<byte> gsub, int offset, Dictionary<int,int> map)
    {
        int format   = ReadUint16Be(gsub, offset);
        int coverage = offset + ReadUint16Be(gsub, offset + 2);
        var glyphs   = Coverage(gsub, coverage);

        if (format == 1)
        {
            short delta = (short)ReadUint16Be(gsub, offset + 4);
                 
            foreach (var item in glyphs)
            {
                int gid = item;
               
                // The mask keeps the result within 16 bits: glyph 100 with delta -3 gives 97, and
                // glyph 2 with delta -5 gives 65533.
                map[gid] = (gid + delta) & 0xFFFF;
            }
        }
        else if (format == 2)
        {
            int gc = ReadUint16Be(gsub, offset + 4);
                       
            // Substitute i pairs with the i-th covered glyph, and the shorter count bounds the
            // loop.
            for (int i = 0; i < gc && i < glyphs.Count; i++)
                map[glyphs[i]] = ReadUint16Be(gsub, offset + 6 + i * 2);
                 
        }
    }

    /* Resolve a Coverage table into the ordered list of covered glyphs.
     */
    private static List<int> Coverage(ReadOnlySpan<byte> gsub, int offset)
    {
        var glyphs = new List<int>();
        int format = ReadUint16Be(gsub, offset);
        if (format == 1)
        {
            int count = ReadUint16Be(gsub, offset + 2);
            for (int i = 0; i < count; i++)
                glyphs.Add(ReadUint16Be(gsub, offset + 4 + i * 2));
        }
        else if (format == 2)
        {
            int count = ReadUint16Be(gsub, offset + 2);
            for (int i = 0; i < count; i++)
            {
                // Range records are six bytes: start, end and a start coverage index that is not
                // read; the range 10..12 adds 10, 11 and 12.
                int rec   = offset + 4 + i * 6;
                int start = ReadUint16Be(gsub, rec);
                int end   = ReadUint16Be(gsub, rec + 2);
                for (int g = start; g <= end; g++)
                    glyphs.Add(g);
            }
        }
        return glyphs;
    }

    private static UInt16 ReadUint16Be(ReadOnlySpan<byte> b, int offset) => BinaryPrimitives.ReadUInt16BigEndian(b.Slice(offset));
    private static UInt32 ReadUint32Be(ReadOnlySpan<byte> b, int offset) => BinaryPrimitives.ReadUInt32BigEndian(b.Slice(offset));
}
