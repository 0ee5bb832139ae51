using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging.Bearbeitung
{
    /// <summary>
    /// Ein Knoten im Schlagwort-Baum, erzeugt aus den hierarchischen Schlagworten des Kataloges.
    /// </summary>
    /// <param name="Name">Nur der Knotenname (das letzte Pfadsegment).</param>
    /// <param name="Path">Der volle, <c>|</c>-getrennte Pfad des Knotens.</param>
    /// <param name="Count">Anzahl der Bilder, deren Schlagworte diesen Knoten oder einen seiner Nachkommen enthalten.</param>
    /// <param name="Children">Untergeordnete Knoten.</param>
    public sealed record PhotoKeywordNode(
        string Name,
        string Path,
        int Count,
        IReadOnlyList<PhotoKeywordNode> Children);

    /// <summary>Erzeugt den Schlagwort-Baum aus den hierarchischen Schlagworten des Kataloges.</summary>
    public static class PhotoKeywordTree
    {
        /// <summary>
        /// Erstellt die Wurzelknoten des Schlagwort-Baumes aus den
        /// <see cref="PhotoCatalogEntry.HierarchicalKeywords"/> von <paramref name="entries"/>.
        /// </summary>
        public static IReadOnlyList<PhotoKeywordNode> Build(IEnumerable<PhotoCatalogEntry> entries)
        {
            ArgumentNullException.ThrowIfNull(entries);

            // Schlagwort-Pfad -> eindeutige Bildpfade. Zaehlt Bilder und nicht Auftreten, damit ein
            // Bild mit zwei Schlagworten desselben Pfads nicht doppelt zaehlt.
            Dictionary<string, HashSet<string>> counting =
                new(StringComparer.OrdinalIgnoreCase);

            foreach (PhotoCatalogEntry entry in entries)
            {
                foreach (string keyword in entry.HierarchicalKeywords)
                {
                    // TrimEntries and the empty-segment skip below normalise spelling, so " Motiv
                    // | | Natur " counts under the same keys as "Motiv|Natur".
                    string[] segments = keyword.Split('|', StringSplitOptions.TrimEntries);
                    string prefix = string.Empty;
                    foreach (string segment in segments)
                    {
                        if (segment.Length == 0)
                        {
                            continue;
                        }
                        // Every ancestor gets the image too. "Motiv|Natur|Wald" adds it to
                        // "Motiv", "Motiv|Natur" and "Motiv|Natur|Wald", so parent counts include
                        // descendants.
                        prefix = prefix.Length == 0 ? segment : prefix + "|" + segment;
                        if (!counting.TryGetValue(prefix, out HashSet<string>? paths))
                        {
                            // Keys ignore case, so the first spelling seen becomes the node path.
                            // Image paths compare ordinally, so paths differing only in case count
                            // as two images.
                            paths = new HashSet<string>(StringComparer.Ordinal);
                            counting[prefix] = paths;
                        }
                        paths.Add(entry.Path);
                    }
                }
            }

            // No entries, or no hierarchical keywords, yield an empty root list.
            return BuildChildren(string.Empty, counting);
        }

        /// <summary>
        /// A child has exactly one more segment: under "A|B" (one pipe), only keys with two pipes
        /// qualify.
        /// </summary>
        private static IReadOnlyList<PhotoKeywordNode> BuildChildren(
            string prefix, Dictionary<string, HashSet<string>> counting)
        {
            // Die direkt-untergeordneten Knoten sind jene mit genau einem "|"-Segment mehr; die
            // Wurzel (prefix leer) hat Segment-Anzahl 1.
            IEnumerable<string> children = counting.Keys
                .Where(path => prefix.Length == 0
                    ? !path.Contains('|')
                    : path.StartsWith(prefix + "|", StringComparison.OrdinalIgnoreCase)
                      && path.Count(c => c == '|') + 1 == (prefix.Length == 0 ? 1 : prefix.Count(c => c == '|') + 2))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);

            // Name is the text after the last pipe. For root paths LastIndexOf returns -1, so the
            // whole path is used.
            return children.Select(path =>
                new PhotoKeywordNode(
                    path[(path.LastIndexOf('|') + 1)..],
                    path,
                    counting[path].Count,
                    BuildChildren(path, counting))).ToList();
        }
    }
}
