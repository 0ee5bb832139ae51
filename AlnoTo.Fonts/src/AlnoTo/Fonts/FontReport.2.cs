namespace AlnoTo.Fonts;

/// <summary>
/// Aggregate of all glyphs that no configured font could cover.
/// </summary>
public sealed class FontReport
{
    private FontReport(IReadOnlyList<UnresolvedFontGlyph> unresolved) => Unresolved = unresolved;

    /// <summary>Every unresolved glyph, ordered by codepoint, with the number of occurrences across all lines.</summary>
    public IReadOnlyList<UnresolvedFontGlyph> Unresolved { get; }

    public bool HasUnresolved => Unresolved.Count > 0;

    /// <summary>Aggregates the per-line resolutions into one report (each distinct codepoint reported once).</summary>
    public static FontReport From(IEnumerable<FontResolution> resolutions)
    {
        ArgumentNullException.ThrowIfNull(resolutions);

        var counts = new Dictionary<int, int>();
        foreach (var resolution in resolutions)
            foreach (var missing in resolution.Unresolved)
                counts[missing.Codepoint] = counts.TryGetValue(missing.Codepoint, out var existing) ? existing + 1 : 1;

        // Sorting by codepoint makes the order independent of input order. Empty input gives an
        // empty list, so HasUnresolved is false.
        var unresolved = counts.OrderBy(entry => entry.Key).Select(entry => new UnresolvedFontGlyph(entry.Key, entry.Value)).ToList();
        return new FontReport(unresolved);
    }
}
