using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Collects output-page cross-reference anchors: maps a name to its 0-based output page.
/// First occurrence of a name wins.
/// </summary>
public sealed class CrossReferenceCollector
{
    private readonly Dictionary<string, int> pagesByName = new();

    public void Record(string name, int pageIndex)
    {
        // Null or empty names are ignored.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // TryAdd keeps the first page recorded for a name; later records of the same name have no
        // effect.
        pagesByName.TryAdd(name, pageIndex);
    }

    /// <summary>
    /// Each read returns a new copy, which later Record calls do not change.
    /// </summary>
    public IReadOnlyDictionary<string, int> PagesByName =>
        new Dictionary<string, int>(pagesByName);
}
