namespace AlnoTo.Text;

/// <summary>IndicPositionalCategory; die Lage abhaengiger Zeichen in indischen und verwandten Schriften.</summary>
public enum IndicPositional : byte
{
    /// <summary>
    /// None is 0. Combined positions are separate sequential members, not flags, so values cannot
    /// be OR-ed together.
    /// </summary>
    None = 0, Left, Right, Top, Bottom, LeftAndRight, TopAndBottom, TopAndRight, TopAndLeft,
    TopAndLeftAndRight, BottomAndRight, BottomAndLeft, TopAndBottomAndRight, Overstruck, VisualOrderLeft, TopAndBottomAndLeft,
}
