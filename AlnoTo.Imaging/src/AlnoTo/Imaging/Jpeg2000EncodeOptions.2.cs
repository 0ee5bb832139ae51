using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>Encoder configuration shared by lossless and lossy JPEG 2000.</summary>
/// <param name="DecompositionLevels">Number of wavelet decomposition levels.</param>
/// <param name="CodeBlockWidth">Code-block width in samples.</param>
/// <param name="CodeBlockHeight">Code-block height in samples.</param>
/// <param name="Grayscale">Treat input as single-component grayscale.</param>
/// <param name="TileWidth">Tile width in samples; zero means whole image width.</param>
/// <param name="TileHeight">Tile height in samples; zero means whole image height.</param>
/// <param name="Lossy">When true, use lossy (irreversible) encoding.</param>
/// <param name="Quality">Quality for lossy encoding; higher means better quality and larger output.</param>
/// <param name="TargetBytes">When greater than zero, the desired maximum output size in bytes.</param>
/// <param name="CompressionRatio">When greater than zero, targets original-size / encoded-size (for example 20.0 for 20:1).</param>
/// <param name="Alpha">Add an alpha component.</param>
/// <param name="TilePartsPerTile">Number of tile parts per tile (1 = no tile parts).</param>
/// <param name="Layers">Number of quality layers.</param>
/// <param name="PrecinctSize">Uniform precinct exponent used when <see cref="PrecinctSizes"/> is not supplied.</param>
/// <param name="UseMct">When true, applies the multi-component transform to three-component RGB input.</param>
/// <param name="Progression">Codestream progression order.</param>
/// <param name="BitDepth">Effective bit depth of the input samples.</param>
/// <param name="PrecinctSizes">Optional per-resolution precinct sizes. When null, <see cref="PrecinctSize"/> is used.</param>
public sealed record Jpeg2000EncodeOptions(
    int DecompositionLevels = 1,
    int CodeBlockWidth = 64,
    int CodeBlockHeight = 64,
    bool Grayscale = false,
    int TileWidth = 0,
    int TileHeight = 0,
    bool Lossy = false,
    int Quality = 80,
    int TargetBytes = 0,
    double CompressionRatio = 0.0,
    bool Alpha = false,
    int TilePartsPerTile = 1,
    int Layers = 1,
    int PrecinctSize = 0,
    bool UseMct = false,
    Jpeg2000ProgressionOrder Progression = Jpeg2000ProgressionOrder.Lrcp,
    int BitDepth = 8,
    IReadOnlyList<int>? PrecinctSizes = null);
