/*
 * Flattens a SmartArt data model into indented text lines. ReadPoints maps each point id to its
 * type and trimmed text. ReadConnections turns qualifying connections into ordered parent-to-child
 * edges and records which points have a parent. NodeLines then walks those edges depth first from
 * the root points, emitting one line for each visited point of the StringTable.Oe() type that has
 * text. A visited set and MaxDepth bound the walk, so cycles and deep chains end instead of
 * recursing without limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Converts SmartArt data-model text points into document-order text lines.
/// </summary>
public static class DrawingMlDiagramData
{
    /// <summary>
    /// MaxPoints caps how many points are read and MaxDepth caps nesting; depths 0 through 32 are
    /// emitted, and deeper points are dropped.
    /// </summary>
    private const int MaxPoints = 5_000, MaxDepth = 32;

    /// <summary>
    /// Extracts flattened node lines from a DrawingML diagram data model.
    /// </summary>
    /// <param name="dataModel">The data model root.</param>
    /// <returns>A document-ordered list of node lines.</returns>
    public static IReadOnlyList<DrawingMlDiagramNode> NodeLines(System.Xml.Linq.XElement? dataModel)
    {
        if (dataModel == null)
        {
            return [];
        }
        Dictionary<string, (string Type, string Text)> points = ReadPoints(dataModel);
        if (points.Count == 0)
        {
            return [];
        }
        (Dictionary<string, List<(int Order, string Target)>> children, HashSet<string> hasParent) = ReadConnections(dataModel, points);
        List<DrawingMlDiagramNode> lines = [];
        HashSet<string> visited = new(StringComparer.Ordinal);

        // Depth counts only points of the StringTable.Oe() type; other points pass their own depth
        // to their children and add no level. The depth test runs before visited.Add, so a point
        // cut off as too deep is not marked and can still be reached later by a shorter path.
        void Visit(string id, int depth)
        {
            if (depth > MaxDepth || !visited.Add(id))
            {
                return;
            }
            (string type, string text) = points[id];
            bool document = type == StringTable.Oe();
            if (document && text.Length > 0)
            {
                lines.Add(new(depth, text));
            }
            if (children.TryGetValue(id, out List<(int Order, string Target)>? edges))
            {
                // OrderBy is stable, so edges with equal order keep their XML order. Example: root
                // R of the StringTable.aDX() type with children A (order 1, Alpha) and B (order 0,
                // Beta), where A has child C (Gamma), gives Beta at 0, Alpha at 0 and Gamma at 1.
                foreach ((_, string target) in edges.OrderBy(c => c.Order))
                {
                    Visit(target, document ? depth + 1 : depth);
                }
            }
        }

        // Points of the StringTable.aDX() type are walked first, and parentless text points
        // follow; any point already reached from an earlier root is skipped.
        foreach (KeyValuePair<string, (string Type, string Text)> point in points.Where(p => p.Value.Type == StringTable.aDX()))
        {
            Visit(point.Key, 0);
        }
        foreach (KeyValuePair<string, (string Type, string Text)> point in points.Where(p => p.Value.Type == StringTable.Oe() && !hasParent.Contains(p.Key)))
        {
            Visit(point.Key, 0);
        }
        return lines;
    }

    private static Dictionary<string, (string Type, string Text)> ReadPoints(XElement document)
    {
        Dictionary<string, (string, string)> points = new(StringComparer.Ordinal);
        XElement? pointList = Child(document, StringTable.Od());
        foreach (XElement point in pointList?.Elements().Where(e => e.Name.LocalName == StringTable.Ls()) ?? [])
        {
            // Reading stops once MaxPoints distinct ids are held; a repeated id overwrites the
            // earlier entry without raising the count.
            if (points.Count >= MaxPoints)
            {
                break;
            }
            string? id = (string?)point.Attribute(StringTable.OE());
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }
            StringBuilder text = new();
            XElement? textBody = Child(point, StringTable.CS());
            // Paragraph texts are joined with one space, added only once some text exists, so
            // leading empty paragraphs add nothing. Within a paragraph, the values of all
            // descendants with the same local name as the text body are concatenated.
            foreach (XElement paragraph in textBody?.Elements().Where(e => e.Name.LocalName == StringTable.SN()) ?? [])
            {
                if (text.Length > 0)
                {
                    text.Append(' ');
                }
                foreach (XElement run in paragraph.Descendants().Where(e => e.Name.LocalName == StringTable.CS()))
                {
                    text.Append(run.Value);
                }
            }
            // A missing type attribute counts as the text type; the text is trimmed, so a
            // whitespace-only point ends up empty and emits no line.
            points[id] = ((string?)point.Attribute(StringTable.Ci()) ?? StringTable.Oe(), text.ToString().Trim());
        }
        return points;
    }

    private static (Dictionary<string, List<(int, string)>>, HashSet<string>) ReadConnections(XElement document, Dictionary<string, (string, string)> points)
    {
        Dictionary<string, List<(int, string)>> children = new(StringComparer.Ordinal);
        HashSet<string> hasParent = new(StringComparer.Ordinal);
        XElement? list = Child(document, StringTable.OF());
        foreach (XElement connection in list?.Elements().Where(e => e.Name.LocalName == StringTable.oK()) ?? [])
        {
            // A missing type attribute counts as StringTable.Of(); connections of any other type
            // are ignored.
            if (((string?)connection.Attribute(StringTable.Ci()) ?? StringTable.Of()) != StringTable.Of())
            {
                continue;
            }
            string? source = (string?)connection.Attribute(StringTable.OG()), target = (string?)connection.Attribute(StringTable.Og());
            // Edges must join two points that ReadPoints kept, so links to points beyond the cap
            // are dropped.
            if (source == null || target == null || !points.ContainsKey(source) || !points.ContainsKey(target))
            {
                continue;
            }
            // Missing or non-integer order values become 0, and ties keep XML order when sorted
            // later.
            int order = int.TryParse((string?)connection.Attribute(StringTable.OH()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
            if (!children.TryGetValue(source, out List<(int, string)>? edges))
            {
                children[source] = edges = [];
            }
            edges.Add((order, target));
            // Every accepted target counts as having a parent, even when its source is never
            // reached from a root.
            hasParent.Add(target);
        }
        return (children, hasParent);
    }

    /// <summary>
    /// First child by local name, or null when the parent is null or has no such child.
    /// </summary>
    private static XElement? Child(XElement? parent, string name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
}

/// <summary>
/// Represents one flattened SmartArt text line.
/// </summary>
/// <param name="Level">The zero-based nesting level.</param>
/// <param name="Text">The node text.</param>
public sealed record DrawingMlDiagramNode(int Level, string Text);
