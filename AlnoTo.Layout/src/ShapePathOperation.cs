/*
 * Enumerates the path commands from which a shape outline is built.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum ShapePathOperation
{
    MoveTo,
    LineTo,
    CurveTo,
    Close,
}
