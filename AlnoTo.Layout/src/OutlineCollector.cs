using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Collects bookmark anchors in document order. The collector keeps a flat list of
/// (depth, title, pageIndex, x, y) tuples and folds them into a tree at the end. Decoupling
/// outline collection from the live <see cref="IZeichenflaeche"/> keeps the recording
/// independent of the drawing surface.
/// </summary>
public sealed class OutlineCollector
{
    private readonly List<OutlineEntry> _entries = new();

    /// <summary>Records a heading anchor in document order.</summary>
    public void Record(string title, int level, int pageIndex, double x, double y)
    {
        // Levels below 1 are clamped to 1, so zero or negative levels become top-level entries.
        _entries.Add(new OutlineEntry(title, level < 1 ? 1 : level, pageIndex, x, y));
    }

    /// <summary>Materialises the recorded entries into a forest of <see cref="OutlineItem"/>
    /// roots. An entry becomes a child of the nearest preceding entry with a lower level, or a
    /// new root when there is none, so the resulting tree mirrors an indented outline.</summary>
    public IReadOnlyList<OutlineItem> BuildRoots()
    {
        List<OutlineItem> roots = new();
        Stack<(int Level, OutlineItem Item)> stack = new();
        foreach (OutlineEntry entry in _entries)
        {
            while (stack.Count > 0 && stack.Peek().Level >= entry.Level) stack.Pop();
            OutlineItem item;
            if (stack.Count == 0)
            {
                item = new OutlineItem(entry.Title, entry.PageIndex, entry.X, entry.Y);
                roots.Add(item);
            }
            else
            {
                item = stack.Peek().Item.AddChild(entry.Title, entry.PageIndex, entry.X, entry.Y);
            }
            // Every entry stays available as a parent for later, deeper entries.
            stack.Push((entry.Level, item));
        }
        // With no recorded entries this is an empty list.
        return roots;
    }

    /// <summary>Returns the entries in record order (useful for tests).</summary>
    public IReadOnlyList<(string Title, int Level, int PageIndex)> FlatEntries()
        => _entries.Select(e => (e.Title, e.Level, e.PageIndex)).ToList();

    /// <summary>One outline anchor in document order.</summary>
    private readonly record struct OutlineEntry(string Title, int Level, int PageIndex, double X, double Y);
}
