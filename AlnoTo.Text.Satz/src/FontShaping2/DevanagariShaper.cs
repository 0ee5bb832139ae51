/*
 * Shapes Devanagari text one syllable at a time. GetGlyphs cuts the codepoints into syllables with
 * FindSyllableEnd and passes each to ShapeSyllable. ShapeSyllable splits off a reph, moves
 * left-side vowel signs before the first consonant, maps the codepoints to glyphs and runs the
 * substitution features in array order. Every glyph of a syllable is tagged in the cluster list
 * with the syllable's start index. ShapeGlyphs then adds advance widths and applies the
 * positioning features. The substituter and positioner come from LayoutCache, and when either is
 * null its stage is skipped.
 */
using AlnoTo.Fonts;
using AlnoTo.Text;
using AlnoTo.Text.Satz;

namespace FontShaping2;

internal sealed class DevanagariShaper
{
    public static DevanagariShaper Create(TrueTypeFont font)
    {
        return new DevanagariShaper(font, LayoutCache.GetSubstituter(font), LayoutCache.GetPositioner(font));
    }

    public int[] GetGlyphs(IReadOnlyList<int> codepoints) => this.GetGlyphs(codepoints, null);

    /// <summary>
    /// cluster is appended to, with one entry for each returned glyph.
    /// </summary>
    internal int[] GetGlyphs(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        if (codepoints == null)
            throw new ArgumentNullException(Texts.StringTable.StringAt5());

        List<int>                glyphs = new(codepoints.Count);
        int                      count  = codepoints.Count;
        int                      start  = 0;
        
        // FindSyllableEnd always returns a value above start, so each pass advances and the loop
        // ends.
        while (start < count)
        {
            int                  end    = this.FindSyllableEnd(codepoints, start);
            int                  first  = glyphs.Count;

            this.ShapeSyllable(codepoints, start, end, glyphs);
            
            // A syllable starting at index 5 that shapes to two glyphs adds 5 and 5.
            for (int m = first; cluster != null && m < glyphs.Count; m++)
                cluster.Add(start);

            start = end;
        }
        
        return glyphs.ToArray();
    }

    /// <summary>
    /// For consonant, virama, consonant, vowel sign, the base takes index 0, the joiner and
    /// consonant take 1 and 2, and the mark loop takes 3, giving end 4. Any codepoint that is not a
    /// base forms a one-codepoint syllable.
    /// </summary>
    private int FindSyllableEnd(IReadOnlyList<int> codepoints, int start)
    {
        int                              end                     = start;
        int                              count                   = codepoints.Count;
        IndicSyllabic                    first                   = IndicCategory.Syllabic(codepoints[end]);

        if (first is IndicSyllabic.Consonant or IndicSyllabic.VowelIndependent or IndicSyllabic.ConsonantPlaceholder)
        {
            end++;

            if (end < count && IndicCategory.Syllabic(codepoints[end]) == IndicSyllabic.Nukta)
                end++;

            while (end < count && IsJoiner(codepoints[end]))
            {
                // A joiner with no consonant after it stays in the syllable and ends the joiner
                // loop; marks may still follow it.
                if (end + 1 >= count || !IsConsonant(codepoints[end + 1]))
                {
                    end++;
                    break;
                }

                end += 2;

                if (end < count && IndicCategory.Syllabic(codepoints[end]) == IndicSyllabic.Nukta)
                    end++;
            }
        }
        // 012's IndicSyllabic has no dotted-circle or symbol category: U+25CC is a ConsonantPlaceholder
        // and takes the branch above.
        else
        {
            return start + 1;
        }

        while (end < count && IndicCategory.Syllabic(codepoints[end]) is IndicSyllabic.VowelDependent or IndicSyllabic.Nukta or IndicSyllabic.Bindu or IndicSyllabic.Visarga or IndicSyllabic.ToneMark or IndicSyllabic.CantillationMark or IndicSyllabic.GeminationMark or IndicSyllabic.SyllableModifier)
            end++;

        return end <= start ? start + 1 : end;
    }

    /// <summary>
    /// The syllable is copied first, so removing and reordering never touch the caller's list.
    /// </summary>
    private void ShapeSyllable(IReadOnlyList<int> codepoints, int start, int end, List<int> output)
    {
        List<int>                       syllable           = new List<int>(end - start);
        for (int j = start; j < end; j++) 
            syllable.Add(codepoints[j]);

        /* Reph as a font feature: detect the RA + virama + consonant pattern and let
         * the font substitute the reph form.
         */
        int                              reph                          = -1;
        
        // Reph needs a substituter and a syllable that starts with RA, the virama and a consonant.
        if (syllable.Count >= 3 && syllable[0] == Ra && syllable[1] == Virama && IsConsonant(syllable[2]) && this.substituter != null)
        {
            // The reph feature is tried on the RA and virama glyphs alone, and only a single-glyph
            // result counts. Both codepoints are then dropped, so RA, virama, KA continues from
            // KA.
            List<int>                    rephGlyphs      = this.substituter.Substitute(
                                                             new ReadOnlyArray<int>(
                                                             [
                                                                this.font.GidForCodepoint(Ra),
                                                                this.font.GidForCodepoint(Virama)
                                                             ]),
                                                             [Texts.StringTable.StringAt7()]);

            if (rephGlyphs.Count == 1)
            {
                reph = rephGlyphs[0];

                syllable.RemoveRange(0, 2);
            }
        }

        int                              lastConsonant                 = -1;

        /* The last and the first consonant of the syllable; pre-base dependent vowel signs
         * move before the first consonant.
         */
        for (int j = 0; j < syllable.Count; j++)
            if (IsConsonant(syllable[j]))
                lastConsonant = j;

        int                              firstConsonant                = -1;
        
        for (int j = 0; j < syllable.Count; j++)
            if (IsConsonant(syllable[j]))
            {
                firstConsonant = j;
                break;
            }

        if (firstConsonant >= 0 && lastConsonant >= 0)
        {
            List<int>                    moved           = new();

            // Walking backwards keeps the removal indices valid, and Insert(0) keeps the signs in
            // their original order. Consonant, virama, consonant, left sign becomes left sign,
            // consonant, virama, consonant.
            for (int j = syllable.Count - 1; j > firstConsonant; j--)
            {
                if (IndicCategory.Positional(syllable[j]) == IndicPositional.Left && IndicCategory.Syllabic(syllable[j]) == IndicSyllabic.VowelDependent)
                {
                    moved.Insert(0, syllable[j]);
                    syllable.RemoveAt(j);
                }
            }

            syllable.InsertRange(firstConsonant, moved);
        }

        List<int>                    glyphs = new(syllable.Count);

        foreach (var codepoint in syllable)
            glyphs.Add(this.font.GidForCodepoint(codepoint));

        // Each feature is a separate pass over the previous pass's output, so the array order
        // decides which rules see which glyphs.
        if (this.substituter != null)
            foreach (string feature in substitutionFeatures)
                glyphs = this.substituter.Substitute(glyphs, [feature]);

        // -1 means no reph was formed; the reph glyph goes after the syllable's own glyphs.
        if (reph >= 0)

            glyphs.Add(reph);

        output.AddRange(glyphs);
    }

    public ShapedGlyph[] ShapeGlyphs(IReadOnlyList<int> codepoints) => this.ShapeGlyphs(codepoints, null);

    internal ShapedGlyph[] ShapeGlyphs(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        int[]           glyphs = this.GetGlyphs(codepoints, cluster);
        ShapedGlyph[]   result = new ShapedGlyph[glyphs.Length];

        for (int i = 0; i < glyphs.Length; i++)
            result[i] = new ShapedGlyph(glyphs[i], font.AdvanceWidth(glyphs[i]));

        // Without a positioner the glyphs keep only their advance widths.
        return positioner == null ? result : positioner.ApplyFeatures(result, positioningFeatures);
    }
    private readonly TrueTypeFont     font;
    private readonly GsubSubstituter  substituter;
    /// <summary>
    /// ShapeSyllable applies these in this order, one feature per pass.
    /// </summary>
    private static readonly string[] substitutionFeatures =
    [
        Texts.StringTable.StringAt8(),
        Texts.StringTable.StringAt9(),
        Texts.StringTable.StringAt10(), 
        Texts.StringTable.StringAt11(),
        Texts.StringTable.StringAt12(), 
        Texts.StringTable.StringAt13(),
        Texts.StringTable.StringAt30(),
        Texts.StringTable.StringAt14(),
        Texts.StringTable.StringAt15(),
        Texts.StringTable.StringAt16(),
        Texts.StringTable.StringAt17(),
        Texts.StringTable.StringAt18(),
        Texts.StringTable.StringAt19(),
        Texts.StringTable.StringAt20(),
        Texts.StringTable.StringAt21(),
        Texts.StringTable.StringAt22(),
        Texts.StringTable.StringAt23(),
        Texts.StringTable.StringAt24()
    ];

    /// <summary>
    /// These are passed together in one ApplyFeatures call.
    /// </summary>
    private static readonly string[] positioningFeatures =
    {
        Texts.StringTable.StringAt25(),
        Texts.StringTable.StringAt26(),
        Texts.StringTable.StringAt27(),
        Texts.StringTable.StringAt28(),
        Texts.StringTable.StringAt29()
    };

    /*
     * Devanagari RA
     */
    private const int Ra = 0x0930;

    /*
     * Devanagari virama
     */
    private const int Virama = 0x094D;

    private readonly LayoutShaper     positioner;
    private DevanagariShaper(TrueTypeFont font, GsubSubstituter substituter, LayoutShaper positioner)
    {
        this.font = font;
        this.substituter = substituter;
        this.positioner = positioner;
    }

    /// <summary>
    /// This includes subjoined consonants, which the base test in FindSyllableEnd does
    /// not accept.
    /// </summary>
    private static bool IsConsonant(int codepoint)
    {
        IndicSyllabic                    syl    = IndicCategory.Syllabic(codepoint);
        return syl is IndicSyllabic.Consonant or IndicSyllabic.VowelIndependent or IndicSyllabic.ConsonantPlaceholder or IndicSyllabic.ConsonantSubjoined;
    }

    /// <summary>
    /// A joiner followed by a consonant lets FindSyllableEnd carry the syllable on to that
    /// consonant.
    /// </summary>
    private static bool IsJoiner(int codepoint)
    {
        IndicSyllabic                    syl    = IndicCategory.Syllabic(codepoint);
        return syl is IndicSyllabic.Virama or IndicSyllabic.InvisibleStacker or IndicSyllabic.Joiner;
    }
}
