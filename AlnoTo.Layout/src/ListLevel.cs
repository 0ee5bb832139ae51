/*
 * List level settings: marker, optional indent, and start number (default 1).
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Layout;

public sealed record ListLevel(ListMarker Marker, double? Indent = null, int StartNumber = 1);
