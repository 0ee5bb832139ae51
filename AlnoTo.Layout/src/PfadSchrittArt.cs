/*
 * Enumerates the kinds of step a path can take: move, line, curve, close.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum PfadSchrittArt
{
    MoveTo,
    LineTo,
    CurveTo,
    ClosePath,
}
