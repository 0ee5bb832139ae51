/*
 * Declares the enumerations shared across the font library: source file formats, outline path,
 * segment and point kinds, contour direction, stroke caps and joins, color-font bitmap and paint
 * settings, math kern corners and the built-in standard faces. Every member carries an explicit
 * number, so a member's numeric value does not shift when members are added or reordered.
 */
namespace AlnoTo.Fonts;

public enum BitmapFontFormat
{
    Unknown = 0,
    Bdf = 1,
    Pcf = 2,
    Fnt = 3,
    Fon = 4,
    Psf1 = 5,
    Psf2 = 6,
}

public enum Cff2PathKind
{
    Move = 0,
    Line = 1,
    Curve = 2,
    Close = 3,
}

public enum CmapEditFormat
{
    Format4 = 0,
    Format6 = 1,
    Format12 = 2,
}

public enum ColorBitmapKind
{
    None = 0,
    Cbdt = 1,
    Sbix = 2,
}

/// <summary>
/// The numbers match the OpenType COLR version 1 composite mode codes, 0 for clear through 27 for
/// luminosity, so a code read from a font maps onto a member by a plain cast.
/// </summary>
public enum ColorV1CompositeMode
{
    Clear = 0,
    Src = 1,
    Dest = 2,
    SrcOver = 3,
    DestOver = 4,
    SrcIn = 5,
    DestIn = 6,
    SrcOut = 7,
    DestOut = 8,
    SrcAtop = 9,
    DestAtop = 10,
    Xor = 11,
    Plus = 12,
    Screen = 13,
    Overlay = 14,
    Darken = 15,
    Lighten = 16,
    ColorDodge = 17,
    ColorBurn = 18,
    HardLight = 19,
    SoftLight = 20,
    Difference = 21,
    Exclusion = 22,
    Multiply = 23,
    Hue = 24,
    Saturation = 25,
    Color = 26,
    Luminosity = 27,
}

/// <summary>
/// Pad, Repeat and Reflect take the COLR extend codes 0 to 2 in that order.
/// </summary>
public enum ColorV1Extend
{
    Pad = 0,
    Repeat = 1,
    Reflect = 2,
}

public enum ColorV1FillKind
{
    Solid = 0,
    LinearGradient = 1,
    RadialGradient = 2,
    SweepGradient = 3,
}

public enum FontFormat
{
    Ttf = 0,
    Otf = 1,
    Woff = 2,
    Woff2 = 3,
    Pfb = 4,
    Pfa = 5,
}

public enum GlyphContourDirection
{
    CounterClockwise = 0,
    Clockwise = 1,
}

public enum GlyphSegmentKind
{
    Line = 0,
    Quadratic = 1,
    Cubic = 2,
}

public enum GlyphStrokeCap
{
    Butt = 0,
    Round = 1,
    Square = 2,
}

public enum GlyphStrokeJoin
{
    Miter = 0,
    Round = 1,
    Bevel = 2,
}

public enum MathKernCorner
{
    TopRight = 0,
    TopLeft = 1,
    BottomRight = 2,
    BottomLeft = 3,
}

public enum PhysicalFontKind
{
    Standard = 0,
    Embedded = 1,
}

public enum StandardFont
{
    Helvetica = 0,
    HelveticaBold = 1,
    HelveticaOblique = 2,
    HelveticaBoldOblique = 3,
    TimesRoman = 4,
    TimesBold = 5,
    TimesItalic = 6,
    TimesBoldItalic = 7,
    Courier = 8,
    CourierBold = 9,
    CourierOblique = 10,
    CourierBoldOblique = 11,
}

public enum UfoPointType
{
    Move = 0,
    Line = 1,
    Curve = 2,
    QCurve = 3,
    OffCurve = 4,
}
