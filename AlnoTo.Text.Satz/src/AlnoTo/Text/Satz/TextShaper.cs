/*
 * Turns a logical codepoint sequence into glyphs in visual order. ShapeVisual gets bidi levels,
 * cuts the text into runs of one level and shapes each run with ShapeRun. It then shifts cluster
 * numbers to the whole input, reverses odd-level runs and appends the runs in the order
 * ReorderRuns gives. ShapeRun drops bidi format controls and splits the text by script. Each
 * script run goes to a script shaper or to a generic path that uses the per-thread GSUB and GPOS
 * engines from MotorSpeicher. AssignClusters then ties each glyph back to an input index.
 */
using System.Globalization;
using AlnoTo.Fonts;

namespace AlnoTo.Text.Satz;

/// <summary>
/// Formt eine logische Codepunktfolge zu gesetzten Glyphen in darstellender
/// Reihenfolge.
/// </summary>
public static class TextShaper {
    /// <summary>
    /// Absatzrichtung automatisch nach UAX #9.
    /// </summary>
    public const int AutoBase = -1;

    /// <summary>
    /// Grundrichtung links nach rechts.
    /// </summary>
    public const int LeftToRightBase = 0;

    /// <summary>
    /// Grundrichtung rechts nach links.
    /// </summary>
    public const int RightToLeftBase = 1;

    /// <summary>
    /// Rückgabe ist das Bit der aufgelösten Absatzstufe: null für
    /// links nach rechts, eins für rechts nach links.
    /// </summary>
    public static int ResolveParagraphBaseDirection(IReadOnlyList<int> codepoints) {
        ArgumentNullException.ThrowIfNull(codepoints);
        // An empty list counts as left to right, without running the bidi algorithm.
        if (codepoints.Count == 0)
            return LeftToRightBase;
        int level = BidiAlgorithm.Resolve(codepoints, AutoBase).ParagraphLevel;
        // Only the parity of the level counts: level 1 gives right to left, level 2 gives left to
        // right.
        return (level & 1) == 1 ? RightToLeftBase : LeftToRightBase;
    }

    /// <inheritdoc cref="ShapeVisual(IReadOnlyList{int},TrueTypeFont,bool)"/>
    public static ShapedGlyph[] ShapeVisual(
        IReadOnlyList<int> codepoints, TrueTypeFont font) =>
        ShapeVisual(codepoints, font, AutoBase);

    /// <summary>
    /// Die darstellende Folge wird in der Reihenfolge der Laufsätze bestückt;
    /// innerhalb eines ungeraden Laufsatzes tritt das letzte Glyph links ein.
    /// <paramref name="forceRtlBase"/> erzwingt die Grundrichtung rechts nach links.
    /// </summary>
    public static ShapedGlyph[] ShapeVisual(
        IReadOnlyList<int> codepoints, TrueTypeFont font, bool forceRtlBase) =>
        ShapeVisual(codepoints, font, forceRtlBase ? RightToLeftBase : AutoBase);

    /// <summary>
    /// <paramref name="baseDirection"/> legt die Grundrichtung fest;
    /// <see cref="AutoBase"/> bestimmt sie aus dem Text.
    /// </summary>
    public static ShapedGlyph[] ShapeVisual(
        IReadOnlyList<int> codepoints, TrueTypeFont font, int baseDirection) =>
        ShapeVisual(codepoints, font, baseDirection, standardFeatures: false);

    /// <summary>
    /// Mit <paramref name="standardFeatures"/> wendet der allgemeine Zweig die
    /// Merkmale <c>ccmp</c>, <c>liga</c> und <c>clig</c> sowie die Positionierung
    /// an; sonst bleibt es dort bei nominalen Glyphen.
    /// </summary>
    /// <remarks>
    /// <see cref="ShapedGlyph.Cluster"/> hält je Glyph den Index des
    /// Startcodepunkts in <paramref name="codepoints"/>.
    /// </remarks>
    public static ShapedGlyph[] ShapeVisual(
        IReadOnlyList<int> codepoints, TrueTypeFont font, int baseDirection,
        bool standardFeatures) {
        ArgumentNullException.ThrowIfNull(codepoints);
        ArgumentNullException.ThrowIfNull(font);
        // Empty input yields an empty array.
        if (codepoints.Count == 0)
            return [];

        var analysis = BidiAlgorithm.Resolve(codepoints, baseDirection);
        IReadOnlyList<int> levels = analysis.Levels;

        // Läufe gleicher Einbettungsstufe.
        var cutStart = new List<int>();
        var cutLength = new List<int>();
        var cutLevel = new List<int>();
        int runStart = 0;
        // Levels [0,0,1,1,0] give the runs (start 0, length 2, level 0), (2, 2, 1) and (4, 1, 0).
        while (runStart < codepoints.Count) {
            int level = levels[runStart];
            int runEnd = runStart;
            while (runEnd < codepoints.Count && levels[runEnd] == level)
                runEnd++;
            cutStart.Add(runStart);
            cutLength.Add(runEnd - runStart);
            cutLevel.Add(level);
            runStart = runEnd;
        }

        var runResults = new List<ShapedGlyph>[cutStart.Count];
        for (int i = 0; i < cutStart.Count; i++) {
            var subLine = new int[cutLength[i]];
            for (int j = 0; j < subLine.Length; j++)
                subLine[j] = codepoints[cutStart[i] + j];
            // Each run is shaped in logical order on its own copy, so its cluster values start at
            // 0 for that run.
            var result = ShapeRun(subLine, cutLevel[i], font, standardFeatures);
            for (int k = 0; k < result.Count; k++)
                result[k] = result[k] with { Cluster = result[k].Cluster + cutStart[i] };
            // This reversal puts an odd run's glyphs into visual order; ReorderRuns only moves
            // whole runs.
            if ((cutLevel[i] & 1) == 1)
                result.Reverse();
            runResults[i] = result;
        }

        // order lists the run indices in visual order.
        int[] order = ReorderRuns([.. cutLevel]);
        var total = new List<ShapedGlyph>(codepoints.Count);
        foreach (int i in order)
            total.AddRange(runResults[i]);
        return total.ToArray();
    }

    private static List<ShapedGlyph> ShapeRun(
        int[] rawCodepoints, int level, TrueTypeFont font, bool standardFeatures) {

        // Level parity alone decides direction, so Arabic and Hebrew runs at an even level fall
        // through to the generic branch.
        bool rtl = (level & 1) == 1;

        // Steuerzeichen unsichtbarer Formatierung sind keine Ligatur-Stelle
        // und gewinnen auch keine Marke. origin hält je verbleibender Stelle
        // den Index in rawCodepoints.
        int[] codepoints = FilterInvisibleFormatControls(rawCodepoints, out int[] origin);
        // A run made only of format controls gives no glyphs.
        if (codepoints.Length == 0)
            return [];

        var result = new List<ShapedGlyph>(codepoints.Length);
        var cluster = new List<int>(codepoints.Length);

        foreach (var run in ScriptItemizer.Itemize(codepoints)) {
            var sub = new int[run.Length];
            Array.Copy(codepoints, run.Start, sub, 0, run.Length);
            // first marks where this script run's glyphs begin in result. cluster is cleared
            // because each branch fills it with indices into sub.
            int first = result.Count;
            cluster.Clear();

            if (run.Script == Script.Arabic && rtl) {
                result.AddRange(ArabicShaper.For(font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Devanagari) {
                // Devanagari glyphs get the plain advance and no offsets; no GPOS step runs for
                // them here.
                foreach (int g in DevanagariShaper.For(font).ShapeTracked(sub, cluster))
                    result.Add(new(g, font.AdvanceWidth(g), 0, 0, 0));
            } else if (run.Script == Script.Tamil) {
                result.AddRange(BrahmicShaper.For(
                    BrahmicScript.Tamil, font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Bengali) {
                result.AddRange(BrahmicShaper.For(
                    BrahmicScript.Bengali, font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Malayalam) {
                result.AddRange(BrahmicShaper.For(
                    BrahmicScript.Malayalam, font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Telugu) {
                result.AddRange(BrahmicShaper.For(
                    BrahmicScript.Telugu, font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Kannada) {
                result.AddRange(BrahmicShaper.For(
                    BrahmicScript.Kannada, font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Khmer) {
                result.AddRange(BrahmicShaper.For(
                    BrahmicScript.Khmer, font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Myanmar) {
                result.AddRange(BrahmicShaper.For(
                    BrahmicScript.Myanmar, font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Thai) {
                result.AddRange(ThaiShaper.For(font).ShapePositionedTracked(sub, cluster));
            } else if (run.Script == Script.Hebrew && rtl) {
                // This branch applies ccmp, rlig and calt, then mark, dist and kern, whatever
                // standardFeatures says. A missing engine leaves the glyphs as they are.
                var glyphs = Nominal(sub, font, cluster);
                var gsub = MotorSpeicher.Gsub(font);
                var shaped = gsub != null
                    ? gsub.ApplyTracked(glyphs, cluster, ["ccmp", "rlig", "calt"])
                    : glyphs;
                var drawn = new ShapedGlyph[shaped.Count];
                for (int i = 0; i < shaped.Count; i++)
                    drawn[i] = new(shaped[i], font.AdvanceWidth(shaped[i]), 0, 0, 0);
                var gpos = MotorSpeicher.Gpos(font);
                result.AddRange(gpos != null
                    ? gpos.Apply(drawn, rtl: true, ["mark", "dist", "kern"])
                    : drawn);
            } else {
                var glyphs = Nominal(sub, font, cluster);
                // Without standardFeatures, this branch yields nominal glyphs with plain advances
                // only.
                var gsub = standardFeatures ? MotorSpeicher.Gsub(font) : null;
                var shaped = gsub != null
                    ? gsub.ApplyTracked(glyphs, cluster, ["ccmp", "liga", "clig"])
                    : glyphs;
                var drawn = new ShapedGlyph[shaped.Count];
                for (int i = 0; i < shaped.Count; i++)
                    drawn[i] = new(shaped[i], font.AdvanceWidth(shaped[i]), 0, 0, 0);
                result.AddRange(standardFeatures
                    ? Position(drawn, font, rtl)
                    : drawn);
            }

            // run.Start indexes the filtered codepoints, and AssignClusters maps it back through
            // origin.
            AssignClusters(result, first, cluster, origin, run.Start, rawCodepoints);
        }
        return result;
    }

    // Nominale Glyphen je Codepunkt; cluster hält je Glyph den Index in sub.
    private static List<int> Nominal(int[] sub, TrueTypeFont font, List<int> cluster) {
        var glyphs = new List<int>(sub.Length);
        for (int i = 0; i < sub.Length; i++) {
            // There is one glyph per codepoint, so cluster entry i is simply i.
            glyphs.Add(font.GidForCodepoint(sub[i]));
            cluster.Add(i);
        }
        return glyphs;
    }

    private static ShapedGlyph[] Position(ShapedGlyph[] glyphs, TrueTypeFont font,
        bool rtl) {
        // A null from either a missing engine or from Apply leads to the pairwise fallback.
        var positioned = MotorSpeicher.Gpos(font)?.Apply(glyphs, rtl,
            ["kern", "mark", "mkmk"]);
        if (positioned != null)
            return positioned;

        // Ohne GPOS-Motor: paarweise Unterschneidung aus der Schrift.
        for (int i = 0; font.HasKerning && i + 1 < glyphs.Length; i++) {
            if (rtl)
                glyphs[i + 1] = glyphs[i + 1] with {
                    XAdvance = glyphs[i + 1].XAdvance +
                               font.Kerning(glyphs[i + 1].Glyph, glyphs[i].Glyph)
                };
            else
                glyphs[i] = glyphs[i] with {
                    XAdvance = glyphs[i].XAdvance +
                               font.Kerning(glyphs[i].Glyph, glyphs[i + 1].Glyph)
                };
        }
        return glyphs;
    }

    private static void AssignClusters(List<ShapedGlyph> result, int first,
        List<int> cluster, int[] origin, int subStart, int[] rawCodepoints) {
        // mapped holds when the branch left one cluster entry per glyph it added; otherwise every
        // glyph of the script run gets the run's first codepoint.
        bool mapped = cluster.Count == result.Count - first;
        for (int j = first; j < result.Count; j++) {
            // Through origin the index points into rawCodepoints, the level run before filtering,
            // and ShapeVisual adds the run start later. The combining check skips the first glyph
            // of each script run, and U+200D counts as combining too.
            int c = origin[subStart + (mapped ? cluster[j - first] : 0)];
            // Ein kombinierendes Zeichen übernimmt den Cluster des vorigen Glyphs.
            if (j > first && IsCombining(rawCodepoints[c]))
                c = result[j - 1].Cluster;
            result[j] = result[j] with { Cluster = c };
        }
    }

    /// <summary>
    /// The range check comes first because GetUnicodeCategory(int) throws for values outside
    /// Unicode.
    /// </summary>
    private static bool IsCombining(int cp) =>
        cp == 0x200D || ((uint)cp <= 0x10FFFF &&
            (CharUnicodeInfo.GetUnicodeCategory(cp) is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark));

    // Unsichtbare Bidi-Steuerzeichen werden vor der Formung abgezogen;
    // origin hält den Index jedes verbleibenden Codepunkts.
    private static int[] FilterInvisibleFormatControls(int[] codepoints, out int[] origin) {
        // Keeps the relative order. origin[k] is the raw index of the k-th kept codepoint, so [A,
        // RLI, B] gives [A, B] and origin [0, 2].
        var result = new List<int>(codepoints.Length);
        var origins = new List<int>(codepoints.Length);
        for (int i = 0; i < codepoints.Length; i++)
            if (!IsInvisibleFormatControl(codepoints[i])) {
                result.Add(codepoints[i]);
                origins.Add(i);
            }
        origin = origins.ToArray();
        return result.ToArray();
    }

    private static bool IsInvisibleFormatControl(int cp) {
        // Einbettungen, Überschreibungen und Isolate (LRE, LRO, RLE, RLO, PDF,
        // LRI, RLI, FSI, PDI) erzeugen kein Glyph.
        var bidiClass = BidiClassTable.Of(cp);
        return bidiClass is BidiClass.LeftToRightEmbedding or BidiClass.LeftToRightOverride
            or BidiClass.RightToLeftEmbedding or BidiClass.RightToLeftOverride
            or BidiClass.PopDirectionalFormat or BidiClass.LeftToRightIsolate
            or BidiClass.RightToLeftIsolate or BidiClass.FirstStrongIsolate
            or BidiClass.PopDirectionalIsolate;
    }

    /// <summary>
    /// Reorders runs as UAX #9 rule L2 does for characters. From the highest level down to the
    /// lowest odd level, each maximal sequence of adjacent runs at or above that level is reversed.
    /// Levels [0,1,2,1] give order [0,3,2,1]: level 2 reverses run 2 alone, then level 1 reverses
    /// positions 1 to 3.
    /// </summary>
    public static int[] ReorderRuns(int[] runLevels) {
        int count = runLevels.Length;
        var order = new int[count];
        for (int i = 0; i < count; i++)
            order[i] = i;
        if (count == 0)
            return order;

        int maxLevel = 0, minOdd = int.MaxValue;
        foreach (int l in runLevels) {
            if (l > maxLevel)
                maxLevel = l;
            if ((l & 1) == 1 && l < minOdd)
                minOdd = l;
        }
        if (minOdd == int.MaxValue)
            return order; // ausschließlich gerade Schichtung, keine Umstellung

        for (int level = maxLevel; level >= minOdd; level--) {
            int i = 0;
            while (i < count) {
                // Levels are looked up through order because earlier passes have already moved
                // runs.
                if (runLevels[order[i]] >= level) {
                    int e = i;
                    while (e < count && runLevels[order[e]] >= level)
                        e++;
                    Array.Reverse(order, i, e - i);
                    i = e;
                } else {
                    i++;
                }
            }
        }
        return order;
    }
}
