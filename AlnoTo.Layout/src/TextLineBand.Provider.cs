using System;
using System.Collections.Generic;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Per-line asymmetric-inset bounds, used by flow-around wrap.
/// Each entry is one line's horizontal band; the TextBlock calls
/// this with a window of plausible next-line ranges and stashes a
/// contiguous run of bands on the wrapping line. Single-element
/// run = normal per-line override via
/// <see cref="AlnoTo.Text.TextSegment.BoundsOverride"/>;
/// multi-element run = the text breaks across the run with each
/// entry's insets applied (e.g. an item with both a left-inset
/// band above and a right-inset band below).
/// </summary>
public delegate IReadOnlyList<TextLineBand>? TextLineBandProvider(double lineTop, double lineBottom);
