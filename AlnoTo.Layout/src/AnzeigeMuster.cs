/*
 * Holds a tile's size, its horizontal and vertical step distances, and the display elements
 * forming one cell.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed record AnzeigeMuster(double Breite, double Hoehe, double SchrittX, double SchrittY, IReadOnlyList<AnzeigeElement> Zelle);
