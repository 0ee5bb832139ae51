/*
 * Declares enumerations for shapes: text alignment, bullet kind, a short list of preset geometries
 * ending in Other, and the shape kind.
 */
namespace AlnoTo.Layout.Office.Pptx;

public enum PptxAlign
{
    Left,
    Center,
    Right
}

public enum PptxBulletKind
{
    None,
    Char,
    AutoNumber
}

public enum PptxPresetGeometry
{
    Rectangle,
    RoundRect,
    Ellipse,
    RightArrow,
    LeftArrow,
    UpArrow,
    DownArrow,
    Star5,
    Callout,
    Other
}

public enum PptxShapeKind
{
    Text,
    Picture,
    Table,
    Group,
    Chart,
    SmartArt
}
