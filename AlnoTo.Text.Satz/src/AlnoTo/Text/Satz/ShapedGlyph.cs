/*
 * Turns a list of Unicode codepoints into glyphs of a TrueTypeFont, in visual order. ShapeVisual
 * resolves one bidi level per codepoint with BidiAlgorithm, splits the text into maximal
 * same-level runs and hands each run to ShapeVisualRun. ShapeVisualRun strips explicit bidi
 * formatting characters and itemizes the rest by script. It then sends each script run either to a
 * dedicated shaper or to plain cmap mapping with optional substitution and kerning, and
 * AssignClusters stamps every glyph with its source index. ShapeVisual shifts those indices to
 * global ones, reverses odd-level runs and concatenates the runs in the order ReorderRuns returns.
 * No state is kept between calls, and per-font layout data comes from LayoutCache.
 */
using System;
using System.Collections.Generic;
using FontShaping2;
using AlnoTo.Fonts;
using Texts;

namespace AlnoTo.Text.Satz;

/// <summary>
/// One glyph that the shaper emitted for a text run.
/// </summary>
/// <remarks>
/// <para>
/// A shaping call turns a sequence of Unicode codepoints into a sequence of
/// font glyph indices, each with its horizontal advance width together with
/// an attached offset vector.  The advance width tells the caller how far
/// along the baseline to move after drawing the glyph, in font units.
/// <see cref="Cluster"/> is the index of the source codepoint in the input.
/// </para>
/// </remarks>
public record struct ShapedGlyph(
    int Glyph,
    int XAdvance,
    int XOffset = 0,
    int YOffset = 0,
    int Cluster = 0);

/// <summary>
/// Stateless text shaper that wraps <see cref="TrueTypeFont"/> lookups
/// for callers who need glyph indices, advance widths, or kerning
/// without touching the font's other APIs.
/// </summary>
public static class TextShaper {
    /// <summary>
    /// Sentinel for paragraph-direction detection from the first strong
    /// character (UAX 9 / BidiAlgorithm.Resolve).
    /// </summary>
    public const int AutoBase = -1;

    /// <summary>
    /// Force left-to-right paragraph base (UAX 9 / BidiAlgorithm.Resolve).
    /// </summary>
    public const int LeftToRightBase = 0;

    /// <summary>
    /// Force right-to-left paragraph base — use this to shape RTL strings
    /// when the input string itself contains no strong RTL character
    /// (e.g. pure ASCII digits / brackets / punctuation meant to be drawn
    /// inside a larger RTL paragraph).
    /// </summary>
    public const int RightToLeftBase = 1;

    /// <summary>
    /// Resolve the UAX #9 <b>paragraph base level</b> the shaper will use
    /// when rendering <paramref name="codepoints"/> (LTR = 0, RTL = 1).
    /// </summary>
    /// <remarks>
    /// <para>
    /// An empty string resolves like <see cref="LeftToRightBase"/>
    /// (there are no strong characters to pick a direction from).  For a
    /// non-empty string, returns <see cref="RightToLeftBase"/> iff
    /// <see cref="BidiAlgorithm.Resolve"/>'s returned
    /// <see cref="BidiResolution.ParagraphLevel"/> has odd bit-0, otherwise
    /// <see cref="LeftToRightBase"/>.  That matches the same paragraph
    /// level the shaper uses internally when the caller passes
    /// <see cref="AutoBase"/> to <see cref="ShapeVisual"/>.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="codepoints"/> is <c>null</c>.</exception>
    public static int ResolveParagraphBaseDirection(
        System.Collections.Generic.IReadOnlyList<int> codepoints) {
        // Null is checked before the empty test, so a null list throws even though an empty one
        // never reaches the resolver.
        ArgumentNullException.ThrowIfNull(codepoints);
        if (codepoints.Count == 0) {
            return LeftToRightBase;
        }

        // Resolving with AutoBase takes the level from the first strong character, which is the
        // same call ShapeVisual makes when it is given AutoBase.
        int level = BidiAlgorithm.Resolve(codepoints, baseDirection: AutoBase).ParagraphLevel;
        // Only bit 0 counts: level 1 or any other odd level gives RightToLeftBase, and level 0 or
        // 2 gives LeftToRightBase.
        return (level & 1) == 1 ? RightToLeftBase : LeftToRightBase;
    }

    /// <summary>
    /// Shape a codepoint run into visually ordered glyphs using the
    /// UAX 9 bidi algorithm: per-codepoint bidi levels drive per-level
    /// run splitting, RTL runs are shaped independently and reversed
    /// within themselves, then the L2 reorder rule is applied across
    /// runs.  Paragraph base direction is detected from the first
    /// strong character (UAX 9 P2/P3).
    /// </summary>
    public static ShapedGlyph[] ShapeVisual(
        System.Collections.Generic.IReadOnlyList<int> codepoints,
        TrueTypeFont font) => ShapeVisual(codepoints, font, AutoBase);

    /// <summary>
    /// Shape a codepoint run with an explicit paragraph base
    /// direction.  Pass <c>true</c> to force the base RTL — use
    /// this when the input string lacks a strong RTL character
    /// and you still want the RTL output order.
    /// </summary>
    public static ShapedGlyph[] ShapeVisual(
        System.Collections.Generic.IReadOnlyList<int> codepoints,
        TrueTypeFont font,
        bool forceRtlBase) => ShapeVisual(codepoints, font, forceRtlBase ? RightToLeftBase : AutoBase);

    /// <summary>
    /// Shape a codepoint run with an explicit <see cref="BidiAlgorithm"/>
    /// paragraph base level (<see cref="AutoBase"/> / <see cref="LeftToRightBase"/> / <see cref="RightToLeftBase"/>).
    /// </summary>
    public static ShapedGlyph[] ShapeVisual(
        System.Collections.Generic.IReadOnlyList<int> codepoints,
        TrueTypeFont font,
        int baseDirection) => ShapeVisual(codepoints, font, baseDirection, standardFeatures: false);

    /// <summary>
    /// Shape with bidi and, when <paramref name="standardFeatures"/> is
    /// <c>true</c>, glyph substitution and kerning on runs that have no
    /// dedicated script shaper.
    /// </summary>
    public static ShapedGlyph[] ShapeVisual(
        System.Collections.Generic.IReadOnlyList<int> codepoints,
        TrueTypeFont font,
        int baseDirection,
        bool standardFeatures) {
        // Both arguments are checked before the empty case, so a null font throws even for empty
        // text.
        ArgumentNullException.ThrowIfNull(codepoints);
        ArgumentNullException.ThrowIfNull(font);
        // Empty input returns an empty array without calling BidiAlgorithm.
        if (codepoints.Count == 0) {
            return [];
        }

        // Levels holds one embedding level per codepoint, indexed like codepoints, and the run
        // split below relies on that.
        System.Collections.Generic.IReadOnlyList<int> levels =
            BidiAlgorithm.Resolve(codepoints, baseDirection).Levels;

        // Split codepoints into maximal same-level runs in logical order.
        System.Collections.Generic.List<int> runStarts = [];
        System.Collections.Generic.List<int> runLengths = [];
        System.Collections.Generic.List<int> runDirs = [];
        // Example: levels [0,0,1,1,0] give runStarts [0,2,4], runLengths [2,2,1] and runDirs
        // [0,1,0]. The inner while always advances i at least once, so this loop ends.
        for (int i = 0; i < codepoints.Count;) {
            int level = levels[i];
            int start = i;
            while (i < codepoints.Count && levels[i] == level) {
                i++;
            }

            runStarts.Add(start);
            runLengths.Add(i - start);
            // The full level is stored, not just its parity, because ReorderRuns needs the actual
            // levels to nest runs.
            runDirs.Add(level);
        }

        // Shape each run in logical order.  RTL runs are reversed
        // within themselves afterwards.
        List<ShapedGlyph>?[] runShaped = new List<ShapedGlyph>?[runStarts.Count];
        for (int r = 0; r < runStarts.Count; r++) {
            int runStart = runStarts[r];
            int runLength = runLengths[r];
            int runDir = runDirs[r];
            // Each run is copied to its own zero-based array because ShapeVisualRun takes int[]
            // and reports clusters relative to it.
            int[] runCp = new int[runLength];
            for (int k = 0; k < runLength; k++) {
                runCp[k] = codepoints[runStart + k];
            }

            // The result is in the run's logical order, and its clusters index runCp.
            List<ShapedGlyph> s = ShapeVisualRun(runCp, runDir, font, standardFeatures);

            // Translate run-local cluster indices to global codepoint
            // indices.
            for (int gi = 0; gi < s.Count; gi++) {
                // Example: a glyph with cluster 1 in the run that starts at 2 becomes cluster 3,
                // its index in the caller's codepoints.
                s[gi] = s[gi] with { Cluster = s[gi].Cluster + runStart };
            }

            // An odd level means RTL. Reversing here puts the run's own glyphs into visual order
            // before the runs themselves are reordered, and the cluster values travel with their
            // glyphs.
            if ((runDir & 1) == 1) {
                // RTL run: visual = logical reversed.
                s.Reverse();
            }

            runShaped[r] = s;
        }

        // Apply UAX 9 L2 across the runs and concatenate them in
        // visual order.
        int[] visualRunOrder = ReorderRuns(runDirs.ToArray());
        // The capacity is only a starting size, because glyph count can differ from codepoint
        // count through decomposition, substitution or filtering.
        List<ShapedGlyph> output = new(codepoints.Count);
        foreach (int runIdx in visualRunOrder) {
            // Every slot of runShaped was filled in the loop above, so the null-forgiving operator
            // holds.
            output.AddRange(runShaped[runIdx]!);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Shape a single uniform-bidi-level run.  Inputs are codepoints
    /// already extracted from the global logical string; the returned
    /// glyph sequence is in the run's own internal logical order, so
    /// the caller must reverse it (RTL runs) before concatenating
    /// with neighbours.  Clusters are run-local codepoint indices.
    /// </summary>
    private static List<ShapedGlyph> ShapeVisualRun(int[] codepoints, int runDir, TrueTypeFont font, bool standardFeatures) {
        // Only the parity of the level matters here. It gates the Arabic and Hebrew shapers and
        // picks the kerning direction.
        bool rtl = (runDir & 1) == 1;
        // Strip explicit bidi formatting characters before itemization.
        int[] shapeIn = FilterGlyphlessForScriptItemization(codepoints, out int[] filteredToOriginal);
        // A run made only of formatting characters yields no glyphs, so ShapeVisual adds nothing
        // for it.
        if (shapeIn.Length == 0) {
            return [];
        }

        List<ShapedGlyph> output = new(shapeIn.Length);

        // Per-script-run cluster buffer: each arm records, for every
        // emitted glyph, its index within the script run.
        List<int> clusters = new(shapeIn.Length);

        // ScriptItemizer works on the filtered array, so run.Start and run.Length index shapeIn
        // and not codepoints.
        foreach (ScriptRun run in ScriptItemizer.Itemize(shapeIn)) {
            int[] scriptCp = new int[run.Length];
            System.Array.Copy(shapeIn, run.Start, scriptCp, 0, run.Length);

            // Index of the first glyph this script run adds to the output.
            int runOutBase = output.Count;

            // The list is cleared per script run so that its entries line up only with the glyphs
            // this run appends from runOutBase on.
            clusters.Clear();

            // Arabic and Hebrew get their own shapers only inside an RTL bidi run. In an LTR run
            // they fall through to the plain branch.
            if (run.Script == Script.Arabic && rtl) {
                output.AddRange(ArabicShaper.Create(font).ShapeGlyphs(scriptCp, clusters));
            } else if (run.Script == Script.Devanagari) {
                foreach (int gid in DevanagariShaper.Create(font).GetGlyphs(scriptCp, clusters)) {
                    // DevanagariShaper returns bare glyph ids, so the advance comes from the font
                    // and both offsets stay zero.
                    output.Add(new ShapedGlyph(gid, font.AdvanceWidth(gid), 0, 0, 0));
                }
            } else if (run.Script == Script.Tamil) {
                // Each Indic script uses the same IndicShaper, created with a different
                // ShapingForm value.
                output.AddRange(IndicShaper.Create(ShapingForm.Isolated, font).ShapeGlyphs(scriptCp, clusters));
            } else if (run.Script == Script.Bengali) {
                output.AddRange(IndicShaper.Create(ShapingForm.Final, font).ShapeGlyphs(scriptCp, clusters));
            } else if (run.Script == Script.Oriya) {
                output.AddRange(IndicShaper.Create(ShapingForm.Initial, font).ShapeGlyphs(scriptCp, clusters));
            } else if (run.Script == Script.Telugu) {
                output.AddRange(IndicShaper.Create(ShapingForm.Medial, font).ShapeGlyphs(scriptCp, clusters));
            } else if (run.Script == Script.Kannada) {
                output.AddRange(IndicShaper.Create(ShapingForm.Ligated, font).ShapeGlyphs(scriptCp, clusters));
            } else if (run.Script == Script.Malayalam) {
                output.AddRange(IndicShaper.Create(ShapingForm.Contextual, font).ShapeGlyphs(scriptCp, clusters));
            } else if (run.Script == Script.Sinhala) {
                output.AddRange(IndicShaper.Create(ShapingForm.Ordinal, font).ShapeGlyphs(scriptCp, clusters));
            } else if (run.Script == Script.Thai) {
                // ThaiShaper appends one source index to clusters for every glyph it emits, which
                // keeps AssignClusters aligned.
                output.AddRange(ThaiShaper.ForFont(font).ShapeWithClusters(scriptCp, clusters));
            } else if (run.Script == Script.Hebrew && rtl) {
                // Hebrew: GSUB substitution, then GPOS positioning with
                // right-to-left advance handling.
                List<int> gids = MapToGlyphIds(scriptCp, font, clusters);
                // Without a substituter the cmap glyphs pass through unchanged. Otherwise the
                // substituter also receives clusters, together with three strings from
                // StringTable.
                GsubSubstituter? substituter = LayoutCache.GetSubstituter(font);
                List<int> substituted = substituter != null
                    ? substituter.Substitute(gids, clusters,
                        [StringTable.StringAt8(), StringTable.StringAt4(), StringTable.StringAt23()])
                    : gids;
                // Advances are read after substitution, so they belong to the substituted glyphs.
                ShapedGlyph[] glyphs = new ShapedGlyph[substituted.Count];
                for (int k = 0; k < substituted.Count; k++) {
                    glyphs[k] = new ShapedGlyph(substituted[k], font.AdvanceWidth(substituted[k]), 0, 0, 0);
                }

                LayoutShaper? positioner = LayoutCache.GetPositioner(font);
                // Passing true selects RTL advance handling in the positioner. Without a
                // positioner the glyphs keep their plain advances.
                output.AddRange(positioner != null
                    ? positioner.ApplyFeaturesWithAdvanceMode(glyphs, true,
                        [StringTable.StringAt28(), StringTable.StringAt25(), StringTable.StringAt48()])
                    : glyphs);
            } else {
                // Plain cmap mapping; substitution and kerning only with
                // standard features.
                List<int> gids = MapToGlyphIds(scriptCp, font, clusters);
                // Without standardFeatures neither substitution nor kerning runs, and each
                // codepoint maps to exactly one glyph.
                GsubSubstituter? substituter = standardFeatures ? LayoutCache.GetSubstituter(font) : null;
                List<int> substituted = substituter != null
                    ? substituter.Substitute(gids, clusters,
                        [StringTable.StringAt8(), StringTable.StringAt49(), StringTable.StringAt24()])
                    : gids;
                ShapedGlyph[] glyphs = new ShapedGlyph[substituted.Count];
                for (int k = 0; k < substituted.Count; k++) {
                    glyphs[k] = new ShapedGlyph(substituted[k], font.AdvanceWidth(substituted[k]), 0, 0, 0);
                }

                // Kerning receives the run's direction so that RTL pairs adjust the later glyph.
                output.AddRange(standardFeatures ? ApplyKerning(glyphs, font, rtl) : glyphs);
            }

            // This runs after every branch, so all glyphs of this script run carry clusters before
            // the next script run appends more.
            AssignClusters(output, runOutBase, clusters, filteredToOriginal, run.Start, codepoints);
        }

        return output;
    }

    /// <summary>
    /// Map each codepoint to its glyph id and record its index as cluster.
    /// </summary>
    private static List<int> MapToGlyphIds(int[] codepoints, TrueTypeFont font, List<int> clusters) {
        // One cluster is added per codepoint in the same order, which keeps the list aligned with
        // the returned glyph ids.
        List<int> gids = new(codepoints.Length);
        for (int i = 0; i < codepoints.Length; i++) {
            gids.Add(font.GidForCodepoint(codepoints[i]));
            clusters.Add(i);
        }

        return gids;
    }

    /// <summary>
    /// Apply GPOS positioning when the font has it, otherwise pairwise
    /// kerning from the font's kern data.  In RTL mode the kerning value
    /// is added to the second glyph of each pair.
    /// </summary>
    private static ShapedGlyph[] ApplyKerning(ShapedGlyph[] glyphs, TrueTypeFont font, bool rtl) {
        // When the font has a positioner, it replaces the kern loop below entirely.
        LayoutShaper? positioner = LayoutCache.GetPositioner(font);
        if (positioner != null) {
            return positioner.ApplyFeaturesWithAdvanceMode(glyphs, rtl,
                [StringTable.StringAt48(), StringTable.StringAt28(), StringTable.StringAt29()]);
        }

        // HasKerning sits in the loop condition, so a font without kerning returns the glyphs
        // unchanged. Example for LTR: a pair (A,B) with kerning -50 reduces A's advance by 50.
        for (int i = 0; font.HasKerning && i + 1 < glyphs.Length; i++) {
            // The array is still in logical order. In RTL the pair is looked up as (next,
            // current), and the value goes to the later glyph.
            if (rtl) {
                glyphs[i + 1] = glyphs[i + 1] with {
                    XAdvance = glyphs[i + 1].XAdvance + font.Kerning(glyphs[i + 1].Glyph, glyphs[i].Glyph),
                };
            } else {
                glyphs[i] = glyphs[i] with {
                    XAdvance = glyphs[i].XAdvance + font.Kerning(glyphs[i].Glyph, glyphs[i + 1].Glyph),
                };
            }
        }

        // The input array is changed in place and then returned.
        return glyphs;
    }

    /// <summary>
    /// Stamp run-local codepoint indices onto the glyphs a script run
    /// added.  Combining marks and ZWJ join the cluster of the glyph
    /// before them.
    /// </summary>
    private static void AssignClusters(
        List<ShapedGlyph> output,
        int runOutBase,
        List<int> clusters,
        int[] filteredToOriginal,
        int runStart,
        int[] codepoints) {
        // aligned is true when the shaper reported exactly one cluster per glyph it added.
        // Otherwise every glyph falls back to position 0 of the script run.
        bool aligned = clusters.Count == output.Count - runOutBase;
        for (int i = runOutBase; i < output.Count; i++) {
            // Example: a script run starting at filtered index 3 with run-local cluster 2 gives
            // filtered index 5. If one formatting character was stripped before it,
            // filteredToOriginal maps 5 to 6 in the unfiltered run.
            int cluster = filteredToOriginal[runStart + (aligned ? clusters[i - runOutBase] : 0)];
            // The first glyph of a script run never joins back. A later mark or ZWJ takes the
            // previous glyph's cluster, which may itself have been joined back, so a chain of
            // marks shares its base's cluster.
            if (i > runOutBase && IsCombiningOrJoiner(codepoints[cluster])) {
                cluster = output[i - 1].Cluster;
            }

            output[i] = output[i] with { Cluster = cluster };
        }
    }

    private static bool IsCombiningOrJoiner(int codepoint) {
        // U+200D ZERO WIDTH JOINER has category Format, so it is matched before the category test.
        if (codepoint == 0x200D) {
            return true;
        }

        // The uint cast also sends negative values here, which keeps the category lookup to valid
        // code points.
        if ((uint)codepoint > 0x10FFFF) {
            return false;
        }

        System.Globalization.UnicodeCategory category =
            System.Globalization.CharUnicodeInfo.GetUnicodeCategory(codepoint);
        return category is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark
            or System.Globalization.UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// Strip explicit bidi formatting characters (embeddings, overrides,
    /// isolates and their terminators) from <paramref name="codepoints" />.
    /// </summary>
    /// <param name="codepoints">Codepoints of one bidi run.</param>
    /// <param name="filteredToOriginal">
    /// Maps each filtered output index back to its source index inside
    /// <paramref name="codepoints" />.
    /// </param>
    private static int[] FilterGlyphlessForScriptItemization(
        int[] codepoints,
        out int[] filteredToOriginal) {
        // The two lists grow together, so survivorIdx[j] is the source index of survivors[j].
        // Example: [A, RLE, B] gives [A, B] and the map [0, 2].
        List<int> survivors = new(codepoints.Length);
        List<int> survivorIdx = new(codepoints.Length);
        for (int k = 0; k < codepoints.Length; k++) {
            if (IsExplicitFormatting(codepoints[k])) {
                continue;
            }

            survivors.Add(codepoints[k]);
            survivorIdx.Add(k);
        }

        filteredToOriginal = survivorIdx.ToArray();
        return survivors.ToArray();
    }

    private static bool IsExplicitFormatting(int codepoint) {
        // Only these nine classes are stripped. Other characters, including ZWJ, are kept and
        // reach the shapers.
        BidiClass bc = BidiClassTable.Of(codepoint);
        return bc is BidiClass.LRE
            or BidiClass.LRO
            or BidiClass.RLE
            or BidiClass.RLO
            or BidiClass.PDF
            or BidiClass.LRI
            or BidiClass.RLI
            or BidiClass.FSI
            or BidiClass.PDI;
    }

    /// <summary>
    /// Apply UAX 9 L2: reverse contiguous runs whose level is at
    /// least <c>i</c> for each <c>i</c> from the maximum level down
    /// to the minimum odd level.
    /// </summary>
    public static int[] ReorderRuns(int[] runLevels) {
        // ordered starts as the identity permutation of run indices and is reversed in place.
        int n = runLevels.Length;
        int[] ordered = new int[n];
        for (int i = 0; i < n; i++) {
            ordered[i] = i;
        }

        if (n == 0) {
            return ordered;
        }

        // max starts at 0, and minOdd at int.MaxValue, which marks that no odd level has been
        // seen.
        int max = 0;
        int minOdd = int.MaxValue;
        foreach (int lvl in runLevels) {
            if (lvl > max) {
                max = lvl;
            }

            if ((lvl & 1) == 1 && lvl < minOdd) {
                minOdd = lvl;
            }
        }

        if (minOdd == int.MaxValue) {
            return ordered; // No odd levels — entire string stays as is.
        }

        // Example: levels [0,1,2,1,0] give max 2 and minOdd 1. Pass 2 reverses only run 2, and
        // pass 1 reverses positions 1 to 3, giving [0,3,2,1,4].
        for (int targetLevel = max; targetLevel >= minOdd; targetLevel--) {
            int i = 0;
            while (i < n) {
                // Levels are read through ordered because earlier passes have already moved runs.
                if (runLevels[ordered[i]] >= targetLevel) {
                    int end = i;
                    while (end < n && runLevels[ordered[end]] >= targetLevel) {
                        end++;
                    }

                    // Each maximal stretch at or above targetLevel is reversed, and the scan
                    // resumes after it.
                    Array.Reverse(ordered, i, end - i);
                    i = end;
                } else {
                    i++;
                }
            }
        }

        return ordered;
    }
}
