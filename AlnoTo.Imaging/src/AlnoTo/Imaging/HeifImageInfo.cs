/*
 * Immutable result record for a HEIF image: primary item, size, codec, optional decoded pixels and
 * message, plus optional codec headers.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Trailing parameters default to null or zero, so callers can leave out codec-specific data.
/// </summary>
public readonly record struct HeifImageInfo(
    int PrimaryItemId,
    int Width,
    int Height,
    string Codec,
    bool PixelsDecoded,
    RgbaImage? Pixels,
    string Message,
    HevcSequenceParameterSet? SequenceParameterSet = null,
    int BitstreamLength = 0,
    Av1SequenceHeader? Av1Sequence = null,
    Av1Configuration? Av1Config = null,
    RgbaImage? DepthMap = null,
    Rgba64Image? HighBitDepthPixels = null);
