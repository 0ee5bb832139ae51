using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Encodes a whole 1-bit page as a complete symbol-coded JBIG2 embedded stream:
/// symbol dictionary + text region + generic residue region + end-of-page, glyph shapes
/// reproduced exactly.
/// </summary>
/// <remarks>
/// Connected components are extracted, distinct glyphs grouped into one dictionary and their
/// placements encoded in a text region. Foreground pixels not covered by any placed glyph are
/// written as a generic region after the text region.
/// </remarks>
public static class Jbig2SymbolPageEncoder
{
    /// <summary>
    /// Encodes the page; <c>null</c> if the page has no foreground pixels.
    /// </summary>
    public static byte[]? TryEncode(Jbig2Bitmap bitmap, int template, bool tpgdon,
        Jbig2ComponentOptions? components = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        var found = Jbig2ConnectedComponents.Find(bitmap, components);
        if (found.Count == 0)
        {
            return null;
        }

        var grouped = Jbig2SymbolGrouping.Group(found);
        var glyphs = grouped.Glyphs;
        var placements = grouped.Placements;
        if (glyphs.Count == 0)
        {
            return null;
        }

        var output = new System.Collections.Generic.List<byte>();
        Jbig2Encoder.AppendPageInfoSegment(output, bitmap.Width, bitmap.Height, 0);

        // Symbol dictionary (segment 1).
        var paramsDict = Jbig2GenericRegionParameters.Nominal(1, 1, template);
        var dictData = Jbig2SymbolDictionary.EncodeSegmentData(
            glyphs.Select(glyph => (glyph, true)).ToList(), template, paramsDict.AtX, paramsDict.AtY,
            Array.Empty<bool>());
        // Segment 1 is type 0 (symbol dictionary), refers to no segment and belongs to page 1.
        Jbig2Encoder.AppendSegmentHeader(output, 1, 0, dictData, [], 1);

        // Text region (segment 2) over the page, referring to the dictionary.
        var textData = Jbig2TextRegionSegment.EncodeSegmentData(
            bitmap.Width, bitmap.Height, glyphs, placements);
        // Type 7 is an immediate lossless text region. It refers to segment 1, and its placement
        // IDs index glyphs in the order the dictionary was written.
        Jbig2Encoder.AppendSegmentHeader(output, 2, 7, textData, [1], 1);

        // Background generic region (segment 3) behind the text.
        uint number = 3;
        // Numbering stays consecutive: the end-of-page segment gets 4 when a residue region is
        // written and 3 otherwise.
        var background = BuildResidueBackground(bitmap, glyphs, placements);
        if (background is not null)
        {
            Jbig2Encoder.AppendGenericRegionSegment(output, background, template, tpgdon, number++, false);
        }

        // End of page.
        Jbig2Encoder.AppendSegmentHeader(output, number, 49, [], [], 1);

        return output.ToArray();
    }

    /// <summary>
    /// The same whole-page symbol encoding as <see cref="TryEncode"/>, with a refinement
    /// dictionary: a glyph that differs from an earlier glyph of the same size in at most one
    /// eighth of its pixels is coded as a refinement of that glyph. <c>null</c> if the page has
    /// no foreground pixels or no glyph is coded as a refinement.
    /// </summary>
    public static byte[]? TryEncodeMitVerfeinerung(Jbig2Bitmap bitmap, int template, bool tpgdon,
        Jbig2ComponentOptions? components = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        var found = Jbig2ConnectedComponents.Find(bitmap, components);
        if (found.Count == 0)
        {
            return null;
        }

        var (distinct, occurrences) = Jbig2SymbolGrouping.Group(found);
        if (distinct.Count == 0)
        {
            return null;
        }

        var (newSymbols, refined) = PartitionIntoNewAndRefined(distinct);
        // In this mode a page with foreground but no near-duplicate glyph still yields null.
        if (refined.Count == 0)
        {
            return null;
        }

        // Symbol order: new symbols first, then refined ones.
        var order = newSymbols.Concat(refined.Select(r => r.SymbolIndex)).ToList();
        var ranks = new int[distinct.Count];
        for (var rank = 0; rank < order.Count; rank++)
        {
            ranks[order[rank]] = rank;
        }

        var symbols = order.Select(index => distinct[index]).ToList();
        var positions = occurrences.Select(p => (SymbolIndex: ranks[p.SymbolIndex], p.X, p.Y)).ToList();
        var dictionary = newSymbols.Select(index => distinct[index]).ToList();

        var output = new System.Collections.Generic.List<byte>();
        Jbig2Encoder.AppendPageInfoSegment(output, bitmap.Width, bitmap.Height, 0);

        // Symbol dictionary (segment 1) with the new symbols.
        var paramsDict = Jbig2GenericRegionParameters.Nominal(1, 1, template);
        var dictData = Jbig2SymbolDictionary.EncodeSegmentData(
            dictionary.Select(glyph => (glyph, true)).ToList(), template, paramsDict.AtX, paramsDict.AtY,
            Array.Empty<bool>());
        Jbig2Encoder.AppendSegmentHeader(output, 1, 0, dictData, [], 1);

        // Refinement dictionary (segment 2), referring to segment 1.
        var refinementData = Jbig2SymbolDictionary.EncodeRefinedSegmentData(
            refined.Select(r => (distinct[r.SymbolIndex], true, r.ReferenceIndex)).ToList(),
            1, Enumerable.Repeat(true, dictionary.Count).ToArray(), dictionary);
        Jbig2Encoder.AppendSegmentHeader(output, 2, 0, refinementData, [1], 1);

        // Text region (segment 3) over the page, referring to the refinement dictionary.
        var textData = Jbig2TextRegionSegment.EncodeSegmentData(
            bitmap.Width, bitmap.Height, symbols, positions);
        // This type 7 text region refers to segment 2, and its symbol IDs are the ranks computed
        // above.
        Jbig2Encoder.AppendSegmentHeader(output, 3, 7, textData, [2], 1);

        // Background generic region (segment 4) behind the text.
        uint number = 4;
        // The residue uses the same ranked symbols and positions as the text region, so the glyph
        // indices agree.
        var background = BuildResidueBackground(bitmap, symbols, positions);
        if (background is not null)
        {
            Jbig2Encoder.AppendGenericRegionSegment(output, background, template, tpgdon, number++, false);
        }

        // End of page.
        Jbig2Encoder.AppendSegmentHeader(output, number, 49, [], [], 1);

        return output.ToArray();
    }

    /// <summary>
    /// Greedy matching in glyph order: each glyph is compared with the already-chosen new symbols
    /// of the same size; if the closest one differs in at most one eighth of its pixels, the glyph
    /// is coded as a refinement of it, otherwise it becomes a new symbol.
    /// </summary>
    /// <returns>
    /// The glyph indices of the new symbols, and each refined glyph as (glyph index, index into the
    /// new-symbol list of its reference).
    /// </returns>
    internal static (List<int> NewSymbols, List<(int SymbolIndex, int ReferenceIndex)> Refined)
        PartitionIntoNewAndRefined(IReadOnlyList<Jbig2Bitmap> glyphs)
    {
        var newSymbols = new List<int>();
        var refined = new List<(int SymbolIndex, int ReferenceIndex)>();
        for (var index = 0; index < glyphs.Count; index++)
        {
            var bitmap = glyphs[index];
            var area = bitmap.Width * bitmap.Height;
            var bestReference = -1;
            var bestDifference = int.MaxValue;
            // Only new symbols are candidates, so every reference is a symbol stored in segment 1
            // and never another refined glyph.
            for (var candidate = 0; candidate < newSymbols.Count; candidate++)
            {
                var other = glyphs[newSymbols[candidate]];
                if (other.Width == bitmap.Width && other.Height == bitmap.Height)
                {
                    // Passing the current best as the cap stops counting once this candidate can
                    // no longer win. A capped result equals the best and fails the strict
                    // comparison, so ties keep the earlier candidate.
                    var difference = DifferentPixelCount(bitmap, other, bestDifference);
                    if (difference < bestDifference)
                    {
                        bestDifference = difference;
                        bestReference = candidate;
                    }
                }
            }

            // A glyph is refined only when at most one eighth of its pixels differ: a 10x12 glyph
            // (area 120) refines with up to 15 differences but not 16.
            if (bestReference >= 0 && bestDifference * 8 <= area)
            {
                refined.Add((index, bestReference));
            }
            else
            {
                newSymbols.Add(index);
            }
        }

        return (newSymbols, refined);
    }

    private static int DifferentPixelCount(Jbig2Bitmap bitmap, Jbig2Bitmap reference, int cap)
    {
        var differences = 0;
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                if (bitmap.Get(x, y) != reference.Get(x, y))
                {
                    if (++differences >= cap)
                    {
                        return differences;
                    }
                }
            }
        }

        return differences;
    }

    /// <summary>
    /// 1 where the page has a foreground pixel that the exact reconstruction (glyph stamps at the
    /// placements) would miss; <c>null</c> when the reconstruction is already exact.
    /// </summary>
    private static Jbig2Bitmap? BuildResidueBackground(
        Jbig2Bitmap bitmap, IReadOnlyList<Jbig2Bitmap> glyphs,
        IReadOnlyList<(int SymbolIndex, int X, int Y)> placements)
    {
        // Start from a full copy of the page; whatever stays set after clearing is the residue.
        var reconstruction = new Jbig2Bitmap(bitmap.Width, bitmap.Height);
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                reconstruction.Set(x, y, bitmap.Get(x, y));
            }
        }

        // Clear every page pixel covered by a placed glyph.
        foreach (var (index, x, y) in placements)
        {
            var glyph = glyphs[index];
            for (var iy = 0; iy < glyph.Height; iy++)
            {
                for (var ix = 0; ix < glyph.Width; ix++)
                {
                    if (glyph.Get(ix, iy) != 0)
                    {
                        // Only set glyph pixels clear the copy; a white glyph pixel leaves the
                        // page pixel as it is.
                        reconstruction.Set(x + ix, y + iy, 0);
                    }
                }
            }
        }

        for (var y = 0; y < reconstruction.Height; y++)
        {
            for (var x = 0; x < reconstruction.Width; x++)
            {
                if (reconstruction.Get(x, y) != 0)
                {
                    // A single remaining foreground pixel is enough to require the residue region.
                    return reconstruction;
                }
            }
        }

        // All foreground is covered, so null is returned and no generic region segment is written.
        return null;
    }
}
