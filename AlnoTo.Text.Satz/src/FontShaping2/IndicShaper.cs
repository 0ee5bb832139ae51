using AlnoTo.Fonts;
using AlnoTo.Text;
using AlnoTo.Text.Satz;

namespace FontShaping2;

/// <summary>
/// Shapes Indic text one syllable at a time. The form value selects the script data: the split
/// vowel table, the RA and virama codepoints, and whether reph is attempted.
/// </summary>
sealed internal class IndicShaper
{
    public static IndicShaper Create(ShapingForm form, TrueTypeFont font)
    {
        // Either the substituter or the positioner may be null; the stage it serves is then
        // skipped.
        return new IndicShaper(form, font, LayoutCache.GetSubstituter(font), LayoutCache.GetPositioner(font));
    }

    public int[] GetGlyphs(IReadOnlyList<int> codepoints) => this.GetGlyphs(codepoints, null);

    internal int[] GetGlyphs(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        ArgumentNullException.ThrowIfNull(codepoints, Texts.StringTable.StringAt5());

        List<int>                expanded = new(codepoints.Count + 2);
        // sources runs parallel to expanded: sources[k] is the original index of the codepoint
        // that produced expanded[k]. A split Tamil sign at index 3 becomes two entries, both with
        // source 3.
        List<int>                sources  = new(codepoints.Count + 2);

        for (int index = 0; index < codepoints.Count; index++)
        {
            int                  cp = codepoints[index];

            if (this.SplitVowels.TryGetValue(cp, out int[]? parts))
            {
                expanded.AddRange(parts);
                
                for (int n = 0; n < parts.Length; n++) 
                    sources.Add(index);
            }
            else
            {
                expanded.Add(cp);
                sources.Add(index);
            }
        }

        /* Shaping is per-syllable, so the sequence is segmented and each syllable shaped on its own. */
        List<int>                output = new(expanded.Count);
        int                      start  = 0;
        
        // Each pass consumes at least one codepoint, because FindSyllableEnd always returns more
        // than start.
        while (start < expanded.Count)
        {
            int                  end    = this.FindSyllableEnd(expanded, start);
            int                  first  = output.Count;

            this.ShapeSyllable(expanded, start, end, output);
            
            // Every glyph of a syllable gets the original index of the syllable's first codepoint,
            // so cluster values never decrease.
            for (int k = first; cluster != null && k < output.Count; k++)
                cluster.Add(sources[start]);

            start = end;
        }
        
        return output.ToArray();
    }

    public ShapedGlyph[] ShapeGlyphs(IReadOnlyList<int> codepoints) => this.ShapeGlyphs(codepoints, null);

    internal ShapedGlyph[] ShapeGlyphs(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        int[]           glyphs = this.GetGlyphs(codepoints, cluster);
        ShapedGlyph[]   result = new ShapedGlyph[glyphs.Length];

        for (int i = 0; i < glyphs.Length; i++)
            result[i] = new ShapedGlyph(glyphs[i], font.AdvanceWidth(glyphs[i]));

        // Without a positioner, the glyphs carry only their advance widths.
        return positioner == null ? result : positioner.ApplyFeatures(result, positioningFeatures);
    }
    private readonly TrueTypeFont     font;
    private readonly GsubSubstituter  substituter;
    private readonly LayoutShaper     positioner;
    private readonly ShapingForm      form;
    /// <summary>
    /// These features are applied one at a time in this order, each on the previous result, so
    /// reordering the list changes the output.
    /// </summary>
    private static readonly string[] substitutionFeatures =
    {
        Texts.StringTable.StringAt8(),
        Texts.StringTable.StringAt9(),
        Texts.StringTable.StringAt10(), 
        Texts.StringTable.StringAt11(),
        Texts.StringTable.StringAt12(), 
        Texts.StringTable.StringAt13(),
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
    };

    private static readonly string[] positioningFeatures =
    {
        Texts.StringTable.StringAt25(),
        Texts.StringTable.StringAt26(),
        Texts.StringTable.StringAt27(),
        Texts.StringTable.StringAt28(),
        Texts.StringTable.StringAt29()
    };

    /* Tamil two-part vowel signs (U+0BCA-U+0BCC) split into their left and right parts. */
    private static readonly IReadOnlyDictionary<int, int[]> tamilSplitVowels =
        new Dictionary<int, int[]> { [0x0BCA] = [0x0BC6, 0x0BBE], [0x0BCB] = [0x0BC7, 0x0BBE], [0x0BCC] = [0x0BC6, 0x0BD7] };

    /* Bengali two-part vowel signs (U+09CB, U+09CC) split into their left and right parts. */
    private static readonly IReadOnlyDictionary<int, int[]> bengaliSplitVowels =
        new Dictionary<int, int[]> { [0x09CB] = [0x09C7, 0x09BE], [0x09CC] = [0x09C7, 0x09D7] };

    /* Malayalam two-part vowel signs (U+0D4A-U+0D4C) split into their left and right parts. */
    private static readonly IReadOnlyDictionary<int, int[]> malayalamSplitVowels =
        new Dictionary<int, int[]> { [0x0D4A] = [0x0D46, 0x0D3E], [0x0D4B] = [0x0D47, 0x0D3E], [0x0D4C] = [0x0D46, 0x0D57] };

    /* Telugu ai sign (U+0C48) split into e sign and ai length mark. */
    private static readonly IReadOnlyDictionary<int, int[]> teluguSplitVowels =
        new Dictionary<int, int[]> { [0x0C48] = [0x0C46, 0x0C56] };

    /* Kannada vowel signs split into their base sign and length marks. */
    private static readonly IReadOnlyDictionary<int, int[]> kannadaSplitVowels =
        new Dictionary<int, int[]> { [0x0CC0] = [0x0CBF, 0x0CD5], [0x0CC7] = [0x0CC6, 0x0CD5], [0x0CC8] = [0x0CC6, 0x0CD6], [0x0CCA] = [0x0CC6, 0x0CC2], [0x0CCB] = [0x0CC6, 0x0CC2, 0x0CD5] };

    /// <summary>
    /// A form with no split table gets this empty map, so every codepoint passes through unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int[]> noSplitVowels = new Dictionary<int, int[]>();
    private IReadOnlyDictionary<int, int[]> SplitVowels => this.form switch
    {
        ShapingForm.Isolated   => tamilSplitVowels,
        ShapingForm.Final      => bengaliSplitVowels,
        ShapingForm.Initial    => malayalamSplitVowels,
        ShapingForm.Medial     => teluguSplitVowels,
        ShapingForm.Ligated    => kannadaSplitVowels,
        _                      => noSplitVowels
    };

    /* The script's RA and virama; RA + virama at the start of a syllable forms the reph.
     */
    private int RaCodepoint => this.form switch
    {
        ShapingForm.Isolated   => 2992,
        ShapingForm.Final      => 2480,
        ShapingForm.Initial    => 3376,
        ShapingForm.Medial     => 3120,
        ShapingForm.Ligated    => 3248,
        ShapingForm.Contextual => 6042,
        _ => 4123
    };

    private int ViramaCodepoint => this.form switch
    {
        ShapingForm.Isolated   => 3021,
        ShapingForm.Final      => 2509,
        ShapingForm.Initial    => 3405,
        ShapingForm.Medial     => 3149,
        ShapingForm.Ligated    => 3277,
        ShapingForm.Contextual => 6098,
        _ => 4153
    };

    /// <summary>
    /// Reph detection runs only for the Final form.
    /// </summary>
    private bool UsesReph => this.form == ShapingForm.Final;
    private IndicShaper(ShapingForm form, TrueTypeFont font, GsubSubstituter substituter, LayoutShaper positioner)
    {
        this.form = form;
        this.font = font;
        this.substituter = substituter;
        this.positioner = positioner;
    }

    /// <summary>
    /// Returns the exclusive end of the syllable beginning at start; start must be below the count.
    /// A base (consonant, independent vowel or placeholder) takes an optional nukta, then
    /// joiner-consonant pairs, each with an optional nukta. A run of marks then follows. Any other
    /// codepoint is a syllable by itself. Consonant, virama, consonant, vowel sign gives one syllable of four.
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
                // A joiner at the end of the text, or one before a non-consonant, stays in this
                // syllable and ends the chain.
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

    private void ShapeSyllable(IReadOnlyList<int> codepoints, int start, int end, List<int> output)
    {
        var                        syllable = new List<int>(end - start);
        
        for (int j = start; j < end; j++) 
            syllable.Add(codepoints[j]);

        // Reph as a glyph feature: detect the RA + virama pattern and let the
        // GSUB substitute the reph form.

        int rephPrefix=-1;
        
        // Reph needs RA, the virama and then a consonant. RA and virama alone, or before a vowel,
        // are shaped normally.
        if ( this.UsesReph && syllable.Count >= 3 && syllable[0] == this.RaCodepoint && syllable[1] == this.ViramaCodepoint && IsConsonant(syllable[2]) && this.substituter != null)
        {
            List<int>               rph        = this.substituter.Substitute(
                                                   new ReadOnlyArray<int>(
                                                   [
                                                      this.font.GidForCodepoint(this.RaCodepoint),
                                                      this.font.GidForCodepoint(this.ViramaCodepoint)
                                                   ]),
                                                   [Texts.StringTable.StringAt7()]);

            // The reph is accepted only when the feature merges the two glyphs into exactly one.
            // Otherwise the syllable is shaped unchanged.
            if (rph.Count == 1)
            {
                rephPrefix = rph[0];

                // RA and the virama are removed so that they are not shaped a second time.
                syllable.RemoveRange(0, 2);
            }
        }

        var consonant = -1;
        
        for (int k = 0; k < syllable.Count; k++)

            if (IsConsonant(syllable[k]))

            {
                consonant = k;
                break;
            }

        // Pre-base dependent vowel signs move before the first consonant.
        if (consonant >= 0)
        {
            var      moved = new List<int>();
            // The backward scan stops RemoveAt from shifting entries not yet visited, and
            // Insert(0) keeps the original order. [C, V1, N, V2] with both vowel signs pre-base
            // becomes [V1, V2, C, N].
            for (int m = syllable.Count - 1; m > consonant; m--)
            {
                if (IndicCategory.Positional(syllable[m]) == IndicPositional.Left  &&  IndicCategory.Syllabic(syllable[m])  == IndicSyllabic.VowelDependent)
                {
                    moved.Insert(0, syllable[m]);
                    syllable.RemoveAt(m);
                }
            }

            syllable.InsertRange(consonant, moved);
        }

        List<int>                  glyphs     = new List<int>(syllable.Count);
        
        foreach (var k in syllable)
            glyphs.Add(font.GidForCodepoint(k));

        if (substituter != null)
            foreach (string feature in substitutionFeatures)
                glyphs = this.substituter.Substitute(glyphs, [feature]);

        // The reph glyph goes after all other glyphs of the syllable.
        if (rephPrefix >= 0)

            glyphs.Add(rephPrefix);

        output.AddRange(glyphs);
    }

    /// <summary>
    /// This is wider than the base test in FindSyllableEnd. A subjoined consonant can
    /// follow a joiner inside a syllable, but on its own it forms a syllable by
    /// itself.
    /// </summary>
    private static bool IsConsonant(int codepoint)
    {
        IndicSyllabic              syl    = IndicCategory.Syllabic(codepoint);
        return syl is IndicSyllabic.Consonant or IndicSyllabic.VowelIndependent or IndicSyllabic.ConsonantPlaceholder or IndicSyllabic.ConsonantSubjoined;
    }

    private static bool IsJoiner(int codepoint)
    {
        IndicSyllabic              syl    = IndicCategory.Syllabic(codepoint);
        return syl is IndicSyllabic.Virama or IndicSyllabic.InvisibleStacker or IndicSyllabic.Joiner;
    }}
