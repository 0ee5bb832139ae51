using System.Collections.Generic;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// One bookmark (PDF outline / SVG anchor link) with an explicit destination.
/// </summary>
/// <param name="Title">Bookmark label.</param>
/// <param name="Page">Page index the destination targets.</param>
/// <param name="X">Destination x in page points.</param>
/// <param name="Y">Destination y in page points.</param>
/// <param name="Open">Whether the node renders expanded.</param>
/// <param name="Children">Nested child bookmarks.</param>
public sealed record KdocOutlineItem(
    string Title,
    int Page,
    double X,
    double Y,
    bool Open,
    IReadOnlyList<KdocOutlineItem> Children);
