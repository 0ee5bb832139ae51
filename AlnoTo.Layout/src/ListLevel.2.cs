/*
 * One list level: marker, optional indent, first number (default 1).
 */
using AlnoTo.Text;

namespace AlnoTo.Layout;

public sealed record ListLevel(
    ListMarker Marker,
    double? Indent = null,
    int StartNumber = 1);
