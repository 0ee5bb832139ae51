/*
 * Names the side of a two-page spread that something sits on.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum SpreadSide
{
    Left,
    Right,
}
