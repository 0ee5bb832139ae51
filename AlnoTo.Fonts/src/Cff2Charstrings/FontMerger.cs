/*
 * Rebuilds a font's SFNT with some tables swapped. The source's tables are read into an ordinal
 * tag map, and each replacement overwrites its tag or adds a new one. SfntWriter then writes the
 * result under the original sfnt version.
 */
using System.Buffers.Binary;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

internal static class FontMerger
{
    public static byte[] Merge(
        TrueTypeFont source,
        IReadOnlyDictionary<string, byte[]> replacements)
    {
        var original = TableHelpers.ReadSortedTables(source.Bytes.Span, out var sfntVersion);
        var tables = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (tag, data) in original)
            tables[tag] = data;

        foreach (var replacement in replacements)
            tables[replacement.Key] = replacement.Value;

        return SfntWriter.Write(
            sfntVersion,
            tables.Select(static item =>
                (item.Key, item.Value)).ToList());
    }
}
