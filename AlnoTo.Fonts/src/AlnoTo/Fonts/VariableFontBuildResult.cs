/*
 * Positional record carrying font bytes and a list of string notes.
 */
namespace AlnoTo.Fonts;

public sealed record VariableFontBuildResult(byte[] Font, IReadOnlyList<string> Notes);
