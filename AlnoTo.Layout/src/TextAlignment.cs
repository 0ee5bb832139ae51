/*
 * Enumerates the horizontal alignments of text lines, including a justified option.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum TextAlignment { Left, Center, Right, Justify }
