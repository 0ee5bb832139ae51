/*
 * An immutable variation axis: tag, display name, and min/default/max values.
 */
namespace AlnoTo.Fonts;

public sealed record VariableFontAxis(string Tag, string Name, double Min, double Default, double Max);
