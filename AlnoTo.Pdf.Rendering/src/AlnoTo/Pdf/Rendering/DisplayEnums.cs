/*
 * Enumerations for rendering: display color spaces, stroke line caps and joins, display operation
 * kinds, CMYK ink channels and shading color models. Every member has an explicit integer value,
 * so each keeps a fixed number.
 */
namespace AlnoTo.Pdf.Rendering;

public enum DisplayColorSpaceKind
{
    SeparationTint = 0,
    DeviceGray = 1,
    DeviceRgb = 2,
    DeviceCmyk = 3,
    Pattern = 4,
    Other = 5,
}

public enum DisplayLineCap
{
    Butt = 0,
    Round = 1,
    Square = 2,
}

public enum DisplayLineJoin
{
    Miter = 0,
    Round = 1,
    Bevel = 2,
}

public enum DisplayOpKind
{
    Path = 0,
    Text = 1,
    Image = 2,
    Clip = 3,
    Shading = 4,
}

public enum InkChannel
{
    Cyan = 0,
    Magenta = 1,
    Yellow = 2,
    Black = 3,
}

public enum ShadingColorKind
{
    Gray = 0,
    Rgb = 1,
    Cmyk = 2,
}
