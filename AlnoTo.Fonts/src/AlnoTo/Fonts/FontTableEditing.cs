namespace AlnoTo.Fonts;

/// <summary>
/// Re-emission of a TrueType/OpenType file: every table is kept unchanged except those
/// explicitly replaced.
/// </summary>
internal static class FontTableEditing
{
    /// <summary>Final bytes of the font after replacing tables.</summary>
    public static byte[] Rebuild(TrueTypeFont font, IReadOnlyDictionary<string, byte[]> replacements)
    {
        // Reading the font's own bytes keeps its sfnt flavor for the output.
        var tables = SfntTables.Read(font.Bytes.Span, out var flavor);
        var dict = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (tag, data) in tables)
            dict[tag] = data;
        // Replacements override same-tag tables and add new ones. Tags compare ordinally, so "CFF
        // " needs its trailing space.
        foreach (var (tag, data) in replacements)
            dict[tag] = data;

        return SfntWriter.Write(flavor, dict.Select(kv => (kv.Key, kv.Value)).ToList());
    }
}
