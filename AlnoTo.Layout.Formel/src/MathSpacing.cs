/*
 * Looks up the gap to put between two adjacent math atoms. An 8×8 table indexed by the left and
 * right atom types gives the gap in eighteenths of the em size. A parallel flag table drops some
 * of those gaps when the style is at script size or smaller.
 */
namespace AlnoTo.Layout.Formel;

/// <summary>Inter-atom spacing tables for math typesetting.</summary>
public static class MathSpacing
{
    /// <summary>
    /// Rows are the left atom and columns the right atom, and both are indexed by the enum's
    /// integer value. The MathAtomType order must therefore match these labels.
    /// </summary>
    private static readonly int[,] Spacing =
    {
        // Ord Op   Bin  Rel  Open Close Punct Inner
        { 0,  3,   4,   5,   0,   0,    0,    3 },   // Ord
        { 3,  3,   0,   5,   0,   0,    0,    3 },   // Op
        { 4,  4,   0,   0,   4,   0,    0,    4 },   // Bin
        { 5,  5,   0,   0,   5,   0,    0,    5 },   // Rel
        { 0,  0,   0,   0,   0,   0,    0,    0 },   // Open
        { 0,  3,   4,   5,   0,   0,    0,    3 },   // Close
        { 3,  3,   0,   3,   3,   3,    3,    3 },   // Punct
        { 3,  3,   4,   5,   3,   0,    3,    3 },   // Inner
    };

    /// <summary>
    /// Has the same layout as Spacing. A true entry marks a pair whose gap is removed when
    /// SizeLevel is 1 or more.
    /// </summary>
    private static readonly bool[,] NoEm =
    {
        { false, false, true,  true,  false, false, false, true },
        { false, false, false, true,  false, false, false, true },
        { true,  true,  false, false, true,  false, false, true },
        { true,  true,  false, false, true,  false, false, true },
        { false, false, false, false, false, false, false, false },
        { false, false, true,  true,  false, false, false, true },
        { true,  true,  false, true,  true,  true,  true,  true },
        { true,  false, true,  true,  true,  false, true,  true },
    };

    /// <summary>Returns spacing between two adjacent atoms in points.</summary>
    public static double Between(MathAtomType left, MathAtomType right,
        MathStyle style, double emSizePt)
    {
        int val = Spacing[(int)left, (int)right];
        // A zero entry returns before the style flag is checked.
        if (val == 0) return 0;
        if (style.SizeLevel() >= 1 && NoEm[(int)left, (int)right])
            return 0;
        // For example, Ord followed by Rel has the value 5, so at a 10 pt em the gap is 5 / 18 ×
        // 10 ≈ 2.78 pt.
        return val / 18.0 * emSizePt;
    }
}
