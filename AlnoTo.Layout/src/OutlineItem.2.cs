/*
 * Builds a tree of bookmark nodes, each with a title, a target page index, a target position and
 * ordered children. Create starts a tree and AddChild grows it. Both reject a null or empty title
 * and map non-finite coordinates to 0, while the public constructor stores its arguments
 * unchecked.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Ein Lesezeichenknoten mit Titel, Zielseite, Zielposition und Unterknoten.
/// </summary>
public sealed class OutlineItem
{
    /// <summary>Erzeugt einen Knoten; der Titel darf nicht leer sein, nicht endliche Positionen werden 0.</summary>
    public static OutlineItem Create(string title, int pageIndex, double x = 0, double y = 0)
    {
        if (string.IsNullOrEmpty(title))
        {
            throw new ArgumentException("Titel darf nicht leer sein.", nameof(title));
        }
        // For example, Create("Kapitel", 3, double.NaN, 12) yields X = 0 and Y = 12.
        return new OutlineItem(title, pageIndex, double.IsFinite(x) ? x : 0, double.IsFinite(y) ? y : 0);
    }

    private readonly List<OutlineItem> _children = new();

    public OutlineItem(string title, int pageIndex, double x, double y)
    {
        Title = title;
        PageIndex = pageIndex;
        X = x;
        Y = y;
    }

    public string Title { get; }
    public int PageIndex { get; }
    public double X { get; }
    public double Y { get; }

    /// <summary>Offener/geschlossener Zustand.</summary>
    public bool IsOpen { get; set; } = true;

    /// <summary>
    /// Read-only view of the list; AddChild is the only member here that appends, and it keeps
    /// insertion order.
    /// </summary>
    public IReadOnlyList<OutlineItem> Children => _children;

    public OutlineItem AddChild(string title, int pageIndex, double x = 0, double y = 0)
    {
        if (string.IsNullOrEmpty(title))
        {
            throw new ArgumentException("Titel darf nicht leer sein.", nameof(title));
        }
        var child = new OutlineItem(title, pageIndex, double.IsFinite(x) ? x : 0, double.IsFinite(y) ? y : 0);
        _children.Add(child);
        return child;
    }
}
