/*
 * Immutable record pairing a paragraph level with level and visual-order lists.
 */
using System.Collections.Generic;
namespace AlnoTo.Text;
public sealed record BidiResult(int ParagraphLevel, IReadOnlyList<int> Levels, IReadOnlyList<int> VisualOrder);
