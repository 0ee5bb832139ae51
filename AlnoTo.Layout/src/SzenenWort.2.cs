/*
 * A word's text at horizontal position X on the baseline Grundlinie, with its text style.
 */
using System;
using AlnoTo.Text;

namespace AlnoTo.Layout;

public sealed record SzenenWort(String Text, Double X, Double Grundlinie, TextStyle Stil);
