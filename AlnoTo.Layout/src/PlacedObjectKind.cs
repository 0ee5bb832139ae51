/*
 * Enumerates the kinds of object that can be placed in a layout.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum PlacedObjectKind { Text, TextBlock, Rectangle, Ellipse, Line, Image, Svg, Barcode, Formula, ForeignPage, LayoutFrame }
