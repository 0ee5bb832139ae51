namespace AlnoTo.Imaging;

/// <summary>What one still image in a HEIF container decodes to.</summary>
/// <param name="PrimaryItemId">Identifier of the displayed image within the container.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="Codec">4CC of the coded form, "hvc1" for HEVC or "av01" for AV1.</param>
/// <param name="PixelsDecoded">True when the bitstream was carried through to pixel samples.</param>
/// <param name="Pixels">Decoded pixel data.</param>
/// <param name="Message">Human readable decode state.</param>
/// <param name="SequenceParameterSet">The parsed HEVC sequence parameter set.</param>
/// <param name="BitstreamLength">Size of the coded bitstream in bytes.</param>
/// <param name="Av1Sequence">The parsed AV1 sequence header.</param>
/// <param name="Av1Config">The AV1 codec configuration carried in an AVIF container.</param>
/// <param name="DepthMap">Decoded depth plane, where the container carries one; otherwise null.</param>
/// <param name="HighBitDepthPixels">Decoded pixel data at more than eight bits per channel.</param>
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
