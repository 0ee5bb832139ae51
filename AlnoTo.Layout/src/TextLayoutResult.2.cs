/*
 * Groups the placed words, leftover text, height consumed and number of lines.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed record TextLayoutResult(IReadOnlyList<PositionedWord> Words, string RemainingText, double ConsumedHeight, int LineCount);
