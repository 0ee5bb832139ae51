using System;
using System.Collections.Generic;
using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// A heading paragraph. <paramref name="Text"/> is the heading text and
/// <see cref="Runs"/> is the rich representation with per-run inline formatting.
/// </summary>
public sealed record FlowHeadingItem(string Text, int Level) : FlowContentItem
{
    public IReadOnlyList<FlowContentRun>? Runs { get; init; }
}

/// <summary>
/// A body paragraph. <paramref name="Runs"/> carries the inline formatting.
/// <see cref="Footnotes"/> is a list of (number, markdown) pairs.
/// </summary>
public sealed record FlowParagraphItem(IReadOnlyList<FlowContentRun> Runs) : FlowContentItem
{
    public IReadOnlyList<(int Number, string Markdown)>? Footnotes { get; init; }
}

/// <summary>
/// Record equality compares Cells, Merges and other list members by reference, so two tables built
/// alike are unequal unless they share the same list instances.
/// </summary>
public sealed record FlowTableItem(
    int Rows,
    int Columns,
    IReadOnlyList<FlowTableCellItem> Cells,
    IReadOnlyList<(int StartRow, int StartCol, int RowSpan, int ColSpan)> Merges,
    int HeaderRows) : FlowContentItem
{
    // Number of leading header columns.
    public int HeaderColumns { get; init; }
}

/// <summary>
/// A cell is not a FlowContentItem, so it carries no paragraph settings and declares its own
/// FrameName.
/// </summary>
public sealed record FlowTableCellItem(
    int Row,
    int Col,
    IReadOnlyList<FlowContentRun> Runs)
{
    public string? FrameName { get; init; }
}

public sealed record FlowImageItem(
    ReadOnlyMemory<byte> Bytes,
    double Width,
    double Height) : FlowContentItem;
