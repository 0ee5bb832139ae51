using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>Baut aus gesammelten Lesezeichen-Einträgen eine <see cref="OutlineItem"/>-Baumstruktur auf.</summary>
/// <remarks>
/// Einträge werden in Erfassungsreihenfolge mit ihrer Gliederungsebene verbucht, z. B. <c>(Title, level 1, page, x, y)</c>;
/// Ebenen unter 1 gelten als 1. Ein neuer Eintrag gehört als Kind zum letzten Eintrag geringerer Ebene; gibt es keinen solchen,
/// wird er zum neuen Stamm.
/// </remarks>
public sealed class OutlineCollector
{
    private readonly List<Entry> _records = new();
    /// <summary>
    /// A level of 0 or less is stored as 1, so it becomes a top-level entry.
    /// </summary>
    public void Record(string title, int level, int pageIndex, double x, double y) => _records.Add(new Entry(title, level < 1 ? 1 : level, pageIndex, x, y));
    public IReadOnlyList<OutlineItem> BuildRoots()
    {
        var roots = new List<OutlineItem>();
        var stack = new List<(int Level, OutlineItem Item)>();
        // Entries at the same or a deeper level are popped first. Levels 1,2,2,1 give one root
        // with two children, then a second root. A jump from 1 to 3 still makes a direct child.
        foreach (var record in _records)
        {
            while (stack.Count > 0 && stack[^1].Level >= record.Level) stack.RemoveAt(stack.Count - 1);
            OutlineItem item;
            if (stack.Count == 0) { item = new OutlineItem(record.Title, record.PageIndex, record.X, record.Y); roots.Add(item); }
            else item = stack[^1].Item.AddChild(record.Title, record.PageIndex, record.X, record.Y);
            stack.Add((record.Level, item));
        }
        return roots;
    }
    /// <summary>
    /// Levels appear as stored, already clamped, in recording order.
    /// </summary>
    public IReadOnlyList<(string Title, int Level, int PageIndex)> FlatEntries() => _records.Select(r => (r.Title, r.Level, r.PageIndex)).ToList();
    private readonly record struct Entry(string Title, int Level, int PageIndex, double X, double Y);
}
