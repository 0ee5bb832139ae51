/*
 * Holds a token's start index, length and kind.
 */
namespace AlnoTo.Text.PlainText;

public readonly record struct SyntaxToken(int Index, int Length, SyntaxTokenKind Kind);
