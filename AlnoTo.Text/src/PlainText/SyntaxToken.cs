/*
 * Records a classified span of text by start index and length.
 */
namespace AlnoTo.Text.PlainText;

public readonly record struct SyntaxToken(int Index, int Length, SyntaxTokenKind Kind);
