using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging
{
    /// <summary>Options controlling JPEG 2000 encoder decomposition and code-block sizing.</summary>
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
        IReadOnlyList<int>? PrecinctSizes = null
    );
}
