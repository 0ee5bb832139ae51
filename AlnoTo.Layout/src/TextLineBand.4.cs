/*
 * Immutable value giving a line's horizontal start and width, plus a Skip flag.
 */
namespace AlnoTo.Layout;

public readonly record struct TextLineBand( double X , double Width , bool Skip );
