/*
 * Positional record naming an instance with string-keyed double coordinate values.
 */
namespace AlnoTo.Fonts;

public sealed record VariableFontInstance(
    string Name,
    IReadOnlyDictionary<string, double> Coordinates);
