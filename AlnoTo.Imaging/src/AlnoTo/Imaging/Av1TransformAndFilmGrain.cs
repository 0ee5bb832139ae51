/*
 * Declares chroma layout, frame kind and transform enums; none sets explicit values, so each
 * member's number is its declaration position.
 */
namespace AlnoTo.Imaging;

public enum Av1ChromaFormat
{
    Yuv420,
    Yuv422,
    Yuv444,
    Monochrome,
}

public enum Av1FrameType
{
    Key,
    Inter,
    IntraOnly,
    Switch,
}

internal enum Av1TransformClass
{
    TwoDimensional,
    Horizontal,
    Vertical,
}

/// <summary>
/// Square sizes come first as 0 to 4; rectangular ones follow in pairs, each beside its
/// swapped-dimension twin.
/// </summary>
internal enum Av1TransformSize
{
    Tx4x4,
    Tx8x8,
    Tx16x16,
    Tx32x32,
    Tx64x64,
    Tx4x8,
    Tx8x4,
    Tx8x16,
    Tx16x8,
    Tx16x32,
    Tx32x16,
    Tx32x64,
    Tx64x32,
    Tx4x16,
    Tx16x4,
    Tx8x32,
    Tx32x8,
    Tx16x64,
    Tx64x16,
}

/// <summary>
/// Sixteen types, numbered 0 to 15 in declaration order.
/// </summary>
internal enum Av1TransformType
{
    DctDct,
    AdstDct,
    DctAdst,
    AdstAdst,
    FlipadstDct,
    DctFlipadst,
    FlipadstFlipadst,
    AdstFlipadst,
    FlipadstAdst,
    Idtx,
    VDct,
    HDct,
    VAdst,
    HAdst,
    VFlipadst,
    HFlipadst,
}
