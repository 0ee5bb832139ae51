/*
 * Enumerates the vertical placements of content: top, middle or bottom.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum VerticalAlignment { Top, Middle, Bottom }
