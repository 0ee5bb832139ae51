using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Static convenience walks over a <see cref="LayoutDocument"/>'s content that
/// the serializers (and other downstream consumers) all want.
/// </summary>
public static class LayoutFlowWalk
{
    /// <summary>Maximum nesting depth the walk descends into boxes and groups.</summary>
    public const int MaxDepth = 16;

    /// <summary>
    /// Flattens the document's flow streams plus every page's <see cref="LayoutPage.Objects"/>
    /// into a single reading order. Boxes and groups are descended into; their leaf objects are collected.
    /// </summary>
    public static IReadOnlyList<LayoutObject> Content(LayoutDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var result = new List<LayoutObject>();
        // Flow containers are walked before pages, so flowed content always comes before
        // page-placed objects.
        foreach (var container in document.FlowContainersInOrder)
        {
            // Container types other than FlowRegion and MultiColumnRegion add nothing.
            var objs = container switch
            {
                FlowRegion fr => fr.Objects,
                MultiColumnRegion mc => mc.Objects,
                _ => Array.Empty<LayoutObject>()
            };
            WalkObjects(objs, result, 0);
        }
        foreach (var page in document.Pages)
        {
            WalkObjects(page.Objects, result, 0);
        }
        return result;
    }

    /// <summary>
    /// Resolves a frame's effective run sequence: uses <see cref="TextFrame.Runs"/> when non-empty,
    /// otherwise synthesises a single run from <see cref="TextFrame.Text"/>.
    /// </summary>
    public static IReadOnlyList<StyledRun> Runs(TextFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Explicit runs win outright, and Text is then ignored even if it differs.
        if (frame.Runs.Count > 0) return frame.Runs;
        // A frame with no runs and empty text yields an empty list rather than one empty run.
        return frame.Text.Length > 0
            ? new[] { new StyledRun(frame.Text, frame.Style) }
            : Array.Empty<StyledRun>();
    }

    /// <summary>
    /// Per-run style with a frame-style fallback: a run's own <see cref="StyledRun.Style"/>
    /// wins; otherwise the frame's <see cref="TextFrame.Style"/> applies.
    /// </summary>
    public static TextStyle StyleOf(StyledRun run, TextFrame frame)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(frame);
        return run.Style ?? frame.Style;
    }

    /// <summary>
    /// Recognises the "abstandhalter" (spacer) pattern: a transparent <see cref="ShapeFrame"/> with
    /// <c>Opacity &lt;= 0</c>.
    /// </summary>
    public static bool IstAbstandhalter(LayoutObject obj)
    {
        // Negative opacity also counts. A NaN opacity compares false, and null yields false.
        return obj is ShapeFrame
            && obj.Opacity <= 0.0;
    }

    /// <summary>
    /// True when the object has a non-empty <see cref="LayoutObject.OutlineTitle"/>,
    /// which marks it as a heading.
    /// </summary>
    public static bool IsHeading(LayoutObject obj)
    {
        return obj?.OutlineTitle is { Length: > 0 };
    }

    /// <summary>
    /// Returns the object's heading level from <see cref="LayoutObject.OutlineLevel"/>,
    /// clamped to <c>1..9</c>.
    /// </summary>
    public static int HeadingLevel(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Out-of-range levels are pulled in, so 0 becomes 1 and 12 becomes 9. This does not check
        // IsHeading.
        return Math.Clamp(obj.OutlineLevel, 1, 9);
    }

    private static void WalkObjects(IReadOnlyList<LayoutObject> objects, List<LayoutObject> sink, int depth)
    {
        // Subtrees nested deeper than MaxDepth are dropped without error. Top-level objects are
        // depth 0, so items at depth 16 are still collected.
        if (depth > MaxDepth) return;
        foreach (var obj in objects)
        {
            switch (obj)
            {
                // Boxes and groups only hold other objects. They never appear in the result
                // themselves; only their leaf descendants do.
                case BoxFrame box:
                    WalkObjects(box.Items, sink, depth + 1);
                    break;
                case ObjectGroup group:
                    WalkObjects(group.Items, sink, depth + 1);
                    break;
                default:
                    sink.Add(obj);
                    break;
            }
        }
    }
}
