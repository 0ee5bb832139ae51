/*
 * Enumerates the marker shapes that can cap a line end: arrowheads, slashes, circles, squares, a
 * diamond and cardinality marks, with None naming no marker.
 */
namespace AlnoTo.Layout;

public enum LineEndKind
{
    None,
    OpenArrow,
    FilledArrow,
    HollowArrow,
    FilledStealth,
    HollowStealth,
    DoubleFilledArrow,
    Slash,
    BackSlash,
    FilledCircleCentered,
    HollowCircleCentered,
    FilledSquareCentered,
    HollowSquareCentered,
    FilledCircle,
    HollowCircle,
    HollowDiamond,
    One,
    OnlyOne,
    Many,
    OneOrMany,
    ZeroOrMany,
    ZeroOrOne,
    BarAndFilledCircle,
}
