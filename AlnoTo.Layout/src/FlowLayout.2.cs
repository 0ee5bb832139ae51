/*
 * Flows one layout object through a chain of boxes. Each pass copies the box's position, sizing,
 * rotation and opacity onto the object, lays it out at the box's frame size, passes the result to
 * draw and records a step. It then continues with the remainder in the box that nextBox returns.
 * The run ends when nothing remains, when a box after the first places no height, or when nextBox
 * returns null, in which case the remainder is reported as overflow.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

public readonly record struct FlowBox(
    double X,
    double Y,
    Size FrameSize,
    SizingMode Sizing,
    double Rotation,
    double Opacity,
    int PageIndex,
    IZeichenflaeche Canvas,
    LayoutObject? Owner = null);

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
        var current = content;
        var first = true;

        while (true)
        {
            current.X = box.X;
            current.Y = box.Y;
            // A fixed, positive frame size is kept. For example, Fixed 100×50 stays as it is
            // inside a 200×300 box, although Layout still receives the box's size.
            if (!HasOwnFrameSize(current))
                current.FrameSize = box.FrameSize;
            current.Sizing = box.Sizing;
            current.Rotation = box.Rotation;
            current.Opacity = box.Opacity;
            beforeLayout?.Invoke(current);
            var result = current.Layout(box.FrameSize);
            // A table that places no height gets one retry after splitting an oversized row.
            if (result.PlacedSize.Height <= 0 && current is TableFrame frame
                && frame.TrySplitOversizedRow(box.FrameSize))
                result = current.Layout(box.FrameSize); // Zeilen-Umbruch
            draw(current, box, result);
            steps.Add(new FlowStep(current, box, result));

            // Only a later box placing zero height counts as dropped; the first box may pass
            // everything on.
            if (!first && result.PlacedSize.Height <= 0)
                return new FlowOutcome(steps, null, DroppedContent: true);

            if (result.Remainder is not { } rest)
                return new FlowOutcome(steps, null, DroppedContent: false); // komplett platziert

            var candidate = nextBox(box);
            if (candidate is not { } next)
                return new FlowOutcome(steps, rest, DroppedContent: false); // kein Platz mehr → Über-Läufer
            current = rest;
            box = next;
            first = false;
        }
    }

    /// <summary>Eigene FrameSize gesetzt → nicht mit der Eingabe-Box überschreiben.</summary>
    public static bool HasOwnFrameSize(LayoutObject obj)
        => obj is { Sizing: SizingMode.Fixed, FrameSize.Width: > 0, FrameSize.Height: > 0 };
}
