/*
 * Bundles laid-out words with the leftover text, height used and line count.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed record TextLayoutResult(
    IReadOnlyList<PositionedWord> Words,
    string RemainingText,
    double ConsumedHeight,
    int LineCount);
