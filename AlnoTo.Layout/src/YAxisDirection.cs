/*
 * Names whether the vertical axis grows upward or downward.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum YAxisDirection
{
    Up,
    Down,
}
