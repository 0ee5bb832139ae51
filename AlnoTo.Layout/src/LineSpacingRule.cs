/*
 * Enumerates the rules that decide how a paragraph's line spacing is set.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum LineSpacingRule
{
    Auto,
    Exactly,
    AtLeast,
    Multiple,
}
