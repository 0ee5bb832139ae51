/*
 * Enumerates the color spaces a mesh can use: gray, RGB or CMYK.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum MeshColorSpaceKind
{
    Gray,
    Rgb,
    Cmyk,
}
