/*
 * Flows one layout object through a chain of boxes. Each pass places the object in the current
 * box, lays it out, draws it and records a step, then continues with the remainder in the box that
 * nextBox returns. The loop ends in one of three ways: nothing remains; no further box exists, and
 * the leftover is returned as overflow; or a later box places nothing, which is reported as
 * dropped content.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AlnoTo.Layout;

public sealed record FlowStep(LayoutObject Content, FlowBox Box, LayoutResult Result);

public sealed record FlowOutcome(
    IReadOnlyList<FlowStep> Steps,
    LayoutObject? Overflow,
    bool DroppedContent);

public static class FlowLayout
{
    public static FlowOutcome Run(
        LayoutObject content,
        FlowBox firstBox,
        Func<FlowBox, FlowBox?> nextBox,
        Action<LayoutObject, FlowBox, LayoutResult> draw,
        Action<LayoutObject>? beforeLayout = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(nextBox);
        ArgumentNullException.ThrowIfNull(draw);

        var steps = new List<FlowStep>();
        var box = firstBox;
        LayoutObject current = content;
        var isFirst = true;

        while (true)
        {
            current.X = box.X;
            current.Y = box.Y;

            // A fixed-size object with positive width and height keeps its own frame size. Layout
            // below still measures against the box's size.
            if (!HasOwnFrameSize(current))
            {
                current.FrameSize = box.FrameSize;
            }

            current.Sizing = box.Sizing;
            current.Rotation = box.Rotation;
            current.Opacity = box.Opacity;

            beforeLayout?.Invoke(current);
            var result = current.Layout(box.FrameSize);

            // When nothing fits, a table may split an oversized row so part of it can be placed,
            // and layout is rerun in the same box.
            if (result.PlacedSize.Height <= 0)
            {
                if (current is TableFrame tableWithUnbreakableRow && tableWithUnbreakableRow.TrySplitOversizedRow(box.FrameSize))
                {
                    result = current.Layout(box.FrameSize);
                }
            }

            draw(current, box, result);
            steps.Add(new FlowStep(current, box, result));

            // A zero-height first box does not stop the flow, so the content can move to the next
            // box. In any later box, zero placed height ends it.
            if (!isFirst && result.PlacedSize.Height <= 0)
            {
                return new FlowOutcome(steps, null, DroppedContent: true);
            }

            if (result.Remainder is null)
            {
                return new FlowOutcome(steps, null, DroppedContent: false);
            }

            var next = nextBox(box);
            if (next is null)
            {
                return new FlowOutcome(steps, result.Remainder, DroppedContent: false);
            }

            current = result.Remainder;
            box = next.Value;
            isFirst = false;
        }
    }

    /// <summary>
    /// Example: Fixed sizing with width 0 returns false, so the box size is applied.
    /// </summary>
    public static bool HasOwnFrameSize(LayoutObject obj)
    {
        return obj.Sizing == SizingMode.Fixed && obj.FrameSize.Width > 0 && obj.FrameSize.Height > 0;
    }
}
