/*
 * Chooses between automatic sizing and a fixed, unchanging size.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum SizingMode
{
    AutoSize,
    Fixed,
}
