/*
 * Names five drawing operation kinds: rectangles, ellipses, polylines, polygons, text.
 */
namespace Wellavik.PDFTools.Metafile;

public enum MetafileOperationKind
{
    Rectangle,
    Ellipse,
    Polyline,
    Polygon,
    Text,
}
