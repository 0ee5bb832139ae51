/*
 * Merges the unresolved glyphs of many font resolutions into one report. From counts how often
 * each codepoint appears across all of them and exposes the totals through Unresolved, sorted by
 * codepoint.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

public sealed class FontReport
{
    private FontReport(IReadOnlyList<UnresolvedFontGlyph> unresolved)
        => Unresolved = unresolved;

    public IReadOnlyList<UnresolvedFontGlyph> Unresolved { get; }
    public bool HasUnresolved => Unresolved.Count > 0;

    /// <summary>
    /// Each entry counts once, whatever Count it carries: two resolutions that each list U+00E4
    /// give one entry with Count 2. An empty input gives an empty report.
    /// </summary>
    public static FontReport From(IEnumerable<FontResolution> resolutions)
    {
        ArgumentNullException.ThrowIfNull(resolutions);
        var counts = new Dictionary<int, int>();
        foreach (var result in resolutions)
            foreach (var glyph in result.Unresolved)
                counts[glyph.Codepoint] =
                    counts.TryGetValue(glyph.Codepoint, out var seen) ? seen + 1 :
                    1;

        return new FontReport(
            counts.
                OrderBy(static item => item.Key).
                Select(static item =>
                    new UnresolvedFontGlyph(item.Key, item.Value)).
                ToList());
    }
}
