/*
 * Enumerates the line patterns that a table rule can be drawn with.
 */
using System;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum TableLineDash
{
    Solid,
    Dashed,
    Dotted,
    Double,
}
