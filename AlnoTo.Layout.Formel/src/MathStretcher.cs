/*
 * Makes a glyph cover a requested height or width in points. It first tries the font's ready-made
 * size variants in order. If none is large enough, it builds an assembly from glyph parts.
 * TryBuildAssembly adds one more copy of each extender part per pass until the parts, joined at
 * the minimum connector overlap, reach the target. ComputeRuleConnectorOverlaps then widens those
 * overlaps to shrink the result back toward the target, and AssembleVertical or AssembleHorizontal
 * places the parts. If both routes fail, the last variant listed is returned, or the base glyph
 * when there are no variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlnoTo.Fonts;

namespace AlnoTo.Layout.Formel;

/// <summary>Builds stretchy delimiters and accents from glyph constructions.</summary>
public static class MathStretcher
{
    /// <summary>
    /// Sets the maximum number of copies of each extender. If the target is still not reached at
    /// this count, TryBuildAssembly returns null.
    /// </summary>
    private const int MaxExtenderRepeats = 1000;

    /// <summary>
    /// Sets a tolerance in design units below which a remaining deficit or capacity counts as zero.
    /// This keeps floating-point residue from prolonging the distribution loop.
    /// </summary>
    private const double glyphAssemblyEpsilon = 1e-9;

    /// <summary>Stretches a vertical base glyph to cover <paramref name="targetPt"/> height.</summary>
    public static MathBox StretchVertical(MathFont font, int baseGlyphId, double targetPt, double sizePt)
    {
        if (!font.Math.Variants.TryGetVertical(baseGlyphId, out var con) || con is null)
            return GlyphAsBox(font.GlyphBox(baseGlyphId, sizePt));

        var lastId = baseGlyphId;
        // Variants are tried in list order, and the first whose advance in points reaches the
        // target wins. lastId keeps the last one seen for the fallback.
        foreach (var variant in con.Variants)
        {
            lastId = variant.GlyphId;
            if (font.ToPoints(variant.AdvanceMeasurement, sizePt) >= targetPt)
                return GlyphAsBox(font.GlyphBox(variant.GlyphId, sizePt));
        }

        // This is reached only when no variant is big enough. An assembly with no parts is
        // skipped.
        if (con.Assembly is { Parts.Count: > 0 } asm)
        {
            var built = TryBuildAssembly(font, asm, font.Math.Variants.MinConnectorOverlap, targetPt, sizePt, vertical: true);
            if (built is not null) return built;
        }

        return GlyphAsBox(font.GlyphBox(lastId, sizePt));
    }

    /// <summary>Stretches a horizontal base glyph to cover <paramref name="targetPt"/> width.</summary>
    public static MathBox StretchHorizontal(MathFont font, int baseGlyphId, double targetPt, double sizePt)
    {
        if (!font.Math.Variants.TryGetHorizontal(baseGlyphId, out var con) || con is null)
            return font.GlyphBox(baseGlyphId, sizePt);

        var lastId = baseGlyphId;
        foreach (var variant in con.Variants)
        {
            lastId = variant.GlyphId;
            if (font.ToPoints(variant.AdvanceMeasurement, sizePt) >= targetPt)
                return font.GlyphBox(variant.GlyphId, sizePt);
        }

        if (con.Assembly is { Parts.Count: > 0 } asm)
        {
            var built = TryBuildAssembly(font, asm, font.Math.Variants.MinConnectorOverlap, targetPt, sizePt, vertical: false);
            if (built is not null) return built;
        }

        return font.GlyphBox(lastId, sizePt);
    }

    /// <summary>
    /// Wraps a single glyph as a one-child composite. The glyph's y is its depth, matching how
    /// AssembleVertical places each part.
    /// </summary>
    private static MathBox GlyphAsBox(GlyphBox box) =>
        new CompositeBox([(box, 0, box.Depth)]);

    private static MathBox? TryBuildAssembly(
        MathFont font,
        MathGlyphAssembly asm,
        int overlapDesign,
        double targetPt,
        double sizePt,
        bool vertical)
    {
        var parts = asm.Parts;
        // Without an extender, every pass builds the same sequence. In that case a sequence that
        // is too short returns null at once instead of looping.
        var hasExtender = parts.Any(p => p.IsExtender);

        for (var extenderRepeats = 1; extenderRepeats <= MaxExtenderRepeats; extenderRepeats++)
        {
            var sequence = ExpandParts(parts, extenderRepeats);
            if (sequence.Count == 0)
                return null;

            // Computes the natural length in design units: the sum of full advances minus the
            // minimum overlap at each of the Count−1 joins. For example, parts of 500, 300 and 500
            // with overlap 50 give 1300 − 100 = 1200.
            var natural = sequence.Sum(p => p.FullAdvance) - (double)overlapDesign * (sequence.Count - 1);
            var naturalPt = font.ToPoints(natural, sizePt);
            if (naturalPt < targetPt)
            {
                if (!hasExtender)
                    return null;

                continue;
            }

            // The sequence is now at least as long as the target, and the joins take back the
            // excess.
            var overlaps = ComputeRuleConnectorOverlaps(
                sequence,
                overlapDesign,
                natural,
                font.ToDesign(targetPt, sizePt));

            return vertical
                ? AssembleVertical(font, sequence, overlaps, sizePt)
                : AssembleHorizontal(font, sequence, overlaps, sizePt);
        }

        return null;
    }

    /// <summary>
    /// Copies each part once, in the original order, except that extender parts appear
    /// extenderRepeats times in place. For example, [top, ext, bottom] with 3 repeats gives [top,
    /// ext, ext, ext, bottom].
    /// </summary>
    private static List<MathGlyphPart> ExpandParts(IReadOnlyList<MathGlyphPart> parts, int extenderRepeats)
    {
        var sequence = new List<MathGlyphPart>();
        foreach (var part in parts)
        {
            var repeats = part.IsExtender ? extenderRepeats : 1;
            for (var r = 0; r < repeats; r++)
                sequence.Add(part);
        }

        return sequence;
    }

    /// <summary>Greedy connector distribution; may stop before reaching <paramref name="targetDesign"/>.</summary>
    private static double[] ComputeRuleConnectorOverlaps(
        IReadOnlyList<MathGlyphPart> parts,
        int overlapDesign,
        double naturalDesign,
        double targetDesign)
    {
        // There is one slot per join between neighbouring parts. Each slot starts at the minimum
        // overlap. Its extra capacity is the shorter of the two facing connectors minus that
        // minimum, floored at zero.
        var slots = parts.Count - 1;
        var overlaps = new double[Math.Max(slots, 0)];
        var capacity = new double[overlaps.Length];

        for (var s = 0; s < slots; s++)
        {
            overlaps[s] = overlapDesign;
            var pairCap = Math.Min(parts[s].EndConnectorLength, parts[s + 1].StartConnectorLength);
            capacity[s] = Math.Max(0, pairCap - overlapDesign);
        }

        // The deficit is the excess length to absorb. Each round splits it evenly among the slots
        // with capacity left, and each slot takes at most its remaining capacity. For example, a
        // deficit of 90 over capacities 20 and 100 gives a share of 45. The slots take 20 and 45,
        // leaving 25, which the second slot alone takes in the next round.
        var deficit = naturalDesign - targetDesign;
        while (deficit > glyphAssemblyEpsilon)
        {
            var eligible = capacity.Count(c => c > glyphAssemblyEpsilon);
            // When no capacity is left, the loop stops and the assembly stays longer than the
            // target.
            if (eligible == 0)
                break;

            var share = deficit / eligible;
            var placed = 0.0;
            for (var s = 0; s < slots; s++)
            {
                if (capacity[s] <= glyphAssemblyEpsilon)
                    continue;

                var take = Math.Min(share, capacity[s]);
                overlaps[s] += take;
                capacity[s] -= take;
                placed += take;
            }

            if (placed <= glyphAssemblyEpsilon)
                break;

            deficit -= placed;
        }

        return overlaps;
    }

    private static MathBox AssembleVertical(
        MathFont font,
        IReadOnlyList<MathGlyphPart> parts,
        double[] overlaps,
        double sizePt)
    {
        var children = new List<(MathBox Box, double X, double Y)>(parts.Count);
        var advance = 0.0;
        for (var i = 0; i < parts.Count; i++)
        {
            var box = font.GlyphBox(parts[i].GlyphId, sizePt);
            // Each part's y is the running advance plus its own depth. Successive parts therefore
            // move along y by their advance less the overlap at their join.
            var y = advance + box.Depth;
            children.Add((box, 0, y));

            advance += font.ToPoints(parts[i].FullAdvance, sizePt);
            // The last part has no following join, so no overlap is subtracted after it.
            if (i < overlaps.Length)
                advance -= font.ToPoints(overlaps[i], sizePt);
        }

        return new CompositeBox(children);
    }

    private static MathBox AssembleHorizontal(
        MathFont font,
        IReadOnlyList<MathGlyphPart> parts,
        double[] overlaps,
        double sizePt)
    {
        var children = new List<(MathBox Box, double X, double Y)>(parts.Count);
        var advance = 0.0;
        for (var i = 0; i < parts.Count; i++)
        {
            var box = font.GlyphBox(parts[i].GlyphId, sizePt);
            // Parts sit on a common baseline, and each part's x is the running advance less the
            // earlier overlaps.
            children.Add((box, advance, 0.0));

            advance += font.ToPoints(parts[i].FullAdvance, sizePt);
            if (i < overlaps.Length)
                advance -= font.ToPoints(overlaps[i], sizePt);
        }

        return new CompositeBox(children);
    }
}
