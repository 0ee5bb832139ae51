/*
 * Record placing a Text at X and Grundlinie with a TextStyle Stil.
 */
using AlnoTo.Text;

namespace AlnoTo.Layout;

public sealed record SzenenWort(string Text, double X, double Grundlinie, TextStyle Stil);
