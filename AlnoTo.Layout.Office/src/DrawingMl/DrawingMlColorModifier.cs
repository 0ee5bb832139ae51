/*
 * Holds one color modifier as a pair of name and value strings.
 */
namespace AlnoTo.Layout.Office.DrawingMl;

public sealed record DrawingMlColorModifier(string Name, string Value);
