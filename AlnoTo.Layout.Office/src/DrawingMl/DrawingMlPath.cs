/*
 * Describes a shape path as a read-only list of its subpaths.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.DrawingMl;

public sealed record DrawingMlPath(IReadOnlyList<DrawingMlSubpath> Subpaths);
