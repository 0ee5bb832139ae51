using System.Linq;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Rectangle is zero, so a default ShapeKind is Rectangle; the rest number in declaration order.
/// </summary>
public enum ShapeKind { Rectangle, Ellipse, Line, Polygon, CompoundPath, Path }

/// <summary>
/// How an image inside a shape is fitted. Analogous to a vector
/// brush/pattern paint mode: <see cref="Stretch"/> scales the image
/// once across the whole shape; <see cref="Tile"/> repeats it at its
/// native pixel size starting from the shape origin.
/// </summary>
public enum ShapeImageFillMode { Stretch, Tile }
