/*
 * Names which sides of an obstacle text may wrap around.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum TextWrapSide
{
    BothSides,
    LeftOnly,
    RightOnly,
}
