/*
 * Enumerates liquid layout rules and the edges an object can pin to.
 */
using System;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum LiquidLayoutRule
{
    Scale,
    Recenter,
    ObjectBased,
    GuideBased,
}

/// <summary>
/// Each edge is its own bit, so Left | Top equals 5.
/// </summary>
[Flags]
public enum LiquidPinEdges
{
    None = 0,
    Left = 1 << 0,
    Right = 1 << 1,
    Top = 1 << 2,
    Bottom = 1 << 3,
}
