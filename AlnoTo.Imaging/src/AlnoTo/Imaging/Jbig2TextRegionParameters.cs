namespace AlnoTo.Imaging;

/// <summary>
/// The text region segment header fields — width/height, instance count, symbol code length,
/// reference corner and transposition — as a positional record, so callers name
/// their fields at the use site.
/// </summary>
/// <param name="Width">The region width in pixels.</param>
/// <param name="Height">The region height in pixels.</param>
/// <param name="NumInstances">The number of symbol instances in the region.</param>
/// <param name="SymCodeLen">The symbol code length (number of bits per symbol ID).</param>
/// <param name="RefCorner">The reference corner.</param>
/// <param name="Transposed">A value indicating whether to use transposed mode.</param>
public sealed record Jbig2TextRegionParameters(
    int Width,
    int Height,
    int NumInstances,
    int SymCodeLen,
    int RefCorner = 1,
    bool Transposed = false);
