using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>Represents an uncompressed header for an intra-only frame.</summary>
public sealed class Av1FrameHeader
{
    /// <summary>The reserved reference-frame identifier used by <c>PRIMARY_REF_NONE</c> when no prior frame is referenced.</summary>
    public const int PrimaryRefNone = 7;

    private const int SuperresNumerator = 8;
    private const int SuperresDenominatorBits = 3;
    private const int SuperresDenominatorMinimum = 9;
    private const int RenderDimensionBits = 16;
    private const int DeltaResolutionBits = 2;
    private const int Av1SmallBlockMiLog2 = 2;
    private const int Av1MaximumTileWidth = 4096;
    /// <summary>
    /// 9437184 samples, which is the area limit before it is converted to superblocks.
    /// </summary>
    private const int Av1MaximumTileArea = 4096 * 2304;
    private const int Av1MaximumTileColumns = 64;
    private const int Av1MaximumTileRows = 64;
    private const int TileSizeOffsetBits = 2;
    private const int MaximumCeilLogSearch = 32;
    private const int BaseQIndexBits = 8;
    private const int Av1QuantizationMatrixBits = 4;
    private const int MaximumQuantizerBits = 7;
    private const int MaximumSegments = 8;
    private const int FeaturesPerSegment = 8;
    private const int FrameLoopFilterLevelCount = 4;
    private const int LoopFilterLevelBits = 6;
    private const int LoopFilterSharpnessBits = 3;
    private const int LoopFilterReferenceDeltaCount = 8;
    private const int LoopFilterModeDeltaCount = 2;
    private const int Av1ReducedCdefDamping = 3;
    private const int Av1ReducedCdefBits = 0;
    private const int CdefDampingBits = 2;
    private const int CdefDampingBias = 3;
    private const int CdefStrengthIndexBits = 2;
    private const int CdefStrengthBits = 4;
    private const int MaximumPlanes = 3;
    private const int FrameRestorationTypeBits = 2;
    private const int LoopRestorationSizeBit = 1;
    private const int Av1BaseLoopRestorationSize = 256;
    private const int Av1MaximumLoopRestorationSizeLog2 = 2;

    /// <summary>
    /// All three tables are indexed by feature number and must stay FeaturesPerSegment long.
    /// </summary>
    private static readonly int[] SegmentationFeatureBits = [8, 6, 6, 6, 6, 3, 0, 0];
    private static readonly int[] SegmentationMaximumFeatureValues = [255, 63, 63, 63, 63, 7, 0, 0];
    private static readonly bool[] SegmentationSignedFeatures = [true, true, true, true, true, false, false, false];
    /// <summary>
    /// Index is the 2-bit frame_restoration_type code.
    /// </summary>
    private static readonly Av1RestorationType[] RestorationTypes =
    [
        Av1RestorationType.None, Av1RestorationType.Switchable, Av1RestorationType.Wiener, Av1RestorationType.SgrProj
    ];

    /// <summary>Gets the default loop-filter reference deltas.</summary>
    private static readonly int[] DefaultLoopFilterReferenceDeltas = [1, 0, 0, 0, -1, 0, -1, -1];

    /// <summary>
    /// Only Parse creates instances. These defaults give empty lists, never nulls.
    /// </summary>
    private Av1FrameHeader()
    {
        LoopFilterLevel = new int[4];
        LoopFilterRefDeltas = DefaultLoopFilterReferenceDeltas;
        CdefYPrimaryStrength = Array.Empty<int>();
        CdefYSecondaryStrength = Array.Empty<int>();
        CdefUvPrimaryStrength = Array.Empty<int>();
        CdefUvSecondaryStrength = Array.Empty<int>();
        FrameRestorationType = Array.Empty<Av1RestorationType>();
        LoopRestorationSize = Array.Empty<int>();
        MiColStarts = Array.Empty<int>();
        MiRowStarts = Array.Empty<int>();
        Segmentation = new Av1Segmentation(false, new bool[8, 8], new int[8, 8]);
    }

    /// <summary>Gets the frame type.</summary>
    public Av1FrameType FrameType { get; private init; }

    /// <summary>Gets a value indicating whether this frame uses intra-only reconstruction.</summary>
    public bool FrameIsIntra { get; private init; }

    /// <summary>Gets a value indicating whether CDF updates are disabled.</summary>
    public bool DisableCdfUpdate { get; private init; }

    /// <summary>Gets a value indicating whether screen content tools are enabled.</summary>
    public bool AllowScreenContentTools { get; private init; }

    /// <summary>Gets a value indicating whether intra block copy is enabled.</summary>
    public bool AllowIntraBlockCopy { get; private init; }

    /// <summary>Gets the primary reference frame identifier.</summary>
    public int PrimaryRefFrame { get; private init; }

    /// <summary>Gets the coded frame width.</summary>
    public int FrameWidth { get; private init; }

    /// <summary>Gets the coded frame height.</summary>
    public int FrameHeight { get; private init; }

    /// <summary>Gets the upscaled width before render sizing.</summary>
    public int UpscaledWidth { get; private init; }

    /// <summary>Gets the render width signaled for downstream display.</summary>
    public int RenderWidth { get; private init; }

    /// <summary>Gets the render height signaled for downstream display.</summary>
    public int RenderHeight { get; private init; }

    /// <summary>Gets the number of 4-pixel luma columns.</summary>
    public int MiCols { get; private init; }

    /// <summary>Gets the number of 4-pixel luma rows.</summary>
    public int MiRows { get; private init; }

    /// <summary>Gets the tile column count.</summary>
    public int TileCols { get; private init; }

    /// <summary>Gets the tile row count.</summary>
    public int TileRows { get; private init; }

    /// <summary>Gets the log2 tile-column count.</summary>
    public int TileColsLog2 { get; private init; }

    /// <summary>Gets the log2 tile-row count.</summary>
    public int TileRowsLog2 { get; private init; }

    /// <summary>Gets the 4-pixel-column start list, including the terminal sentinel.</summary>
    public IReadOnlyList<int> MiColStarts { get; private init; }

    /// <summary>Gets the 4-pixel-row start list, including the terminal sentinel.</summary>
    public IReadOnlyList<int> MiRowStarts { get; private init; }

    /// <summary>Gets the context-update tile identifier.</summary>
    public int ContextUpdateTileId { get; private init; }

    /// <summary>Gets the byte count used for tile-group sizes when more than one tile exists.</summary>
    public int TileSizeBytes { get; private init; }

    /// <summary>Gets the base quantizer index.</summary>
    public int BaseQIdx { get; private init; }

    /// <summary>Gets the luma DC quantizer delta.</summary>
    public int DeltaQYDc { get; private init; }

    /// <summary>Gets the U-plane DC quantizer delta.</summary>
    public int DeltaQUDc { get; private init; }

    /// <summary>Gets the U-plane AC quantizer delta.</summary>
    public int DeltaQUAc { get; private init; }

    /// <summary>Gets the V-plane DC quantizer delta.</summary>
    public int DeltaQVDc { get; private init; }

    /// <summary>Gets the V-plane AC quantizer delta.</summary>
    public int DeltaQVAc { get; private init; }

    /// <summary>Gets a value indicating whether quantizer matrices are enabled.</summary>
    public bool UsingQMatrix { get; private init; }

    /// <summary>Gets the quantizer-matrix index for luma.</summary>
    public int QmY { get; private init; }

    /// <summary>Gets the quantizer-matrix index for U.</summary>
    public int QmU { get; private init; }

    /// <summary>Gets the quantizer-matrix index for V.</summary>
    public int QmV { get; private init; }

    /// <summary>Gets the segmentation header.</summary>
    public Av1Segmentation Segmentation { get; private init; }

    /// <summary>Gets a value indicating whether superblock delta quantization is present.</summary>
    public bool DeltaQPresent { get; private init; }

    /// <summary>Gets the delta-quantizer resolution.</summary>
    public int DeltaQRes { get; private init; }

    /// <summary>Gets a value indicating whether loop-filter deltas are present.</summary>
    public bool DeltaLfPresent { get; private init; }

    /// <summary>Gets the loop-filter delta resolution.</summary>
    public int DeltaLfRes { get; private init; }

    /// <summary>Gets a value indicating whether multiple loop-filter deltas are present.</summary>
    public bool DeltaLfMulti { get; private init; }

    /// <summary>Gets a value indicating whether every segment is coded losslessly by dequantization.</summary>
    public bool CodedLossless { get; private init; }

    /// <summary>Gets a value indicating whether the frame is coded losslessly without superresolution.</summary>
    public bool AllLossless { get; private init; }

    /// <summary>Gets the loop-filter levels.</summary>
    public IReadOnlyList<int> LoopFilterLevel { get; private init; }

    /// <summary>Gets the loop-filter sharpness level.</summary>
    public int LoopFilterSharpness { get; private init; }

    /// <summary>Gets a value indicating whether loop-filter deltas are enabled.</summary>
    public bool LoopFilterDeltaEnabled { get; private init; }

    /// <summary>Gets the reference-frame delta values.</summary>
    public IReadOnlyList<int> LoopFilterRefDeltas { get; private init; }

    /// <summary>Gets the signaled CDEF damping value.</summary>
    public int CdefDamping { get; private init; }

    /// <summary>Gets the CDEF strength index bit count.</summary>
    public int CdefBits { get; private init; }

    /// <summary>Gets the CDEF primary strengths for luma.</summary>
    public IReadOnlyList<int> CdefYPrimaryStrength { get; private init; }

    /// <summary>Gets the CDEF secondary strengths for luma.</summary>
    public IReadOnlyList<int> CdefYSecondaryStrength { get; private init; }

    /// <summary>Gets the CDEF primary strengths for chroma.</summary>
    public IReadOnlyList<int> CdefUvPrimaryStrength { get; private init; }

    /// <summary>Gets the CDEF secondary strengths for chroma.</summary>
    public IReadOnlyList<int> CdefUvSecondaryStrength { get; private init; }

    /// <summary>Gets the restoration type of each plane.</summary>
    public IReadOnlyList<Av1RestorationType> FrameRestorationType { get; private init; }

    /// <summary>Gets the restoration sizes for luma and chroma.</summary>
    public IReadOnlyList<int> LoopRestorationSize { get; private init; }

    /// <summary>Gets the transform block-size selection mode.</summary>
    public Av1TxMode TxMode { get; private init; }

    /// <summary>Gets a value indicating whether the reduced intra transform set is selected.</summary>
    public bool ReducedTxSet { get; private init; }

    /// <summary>Gets a value indicating whether film-grain synthesis parameters are present.</summary>
    public bool ApplyGrain { get; private init; }

    /// <summary>Gets the bit-accurate number of header bits consumed before tile-group data.</summary>
    public int HeaderBitCount { get; private init; }

    /// <summary>Gets the byte offset where tile-group data begins after header <c>byte_alignment()</c>.</summary>
    public int TileGroupByteOffset => (HeaderBitCount + 7) / 8;

    /// <summary>Parses an uncompressed still-picture frame header payload.</summary>
    public static Av1FrameHeader Parse(ReadOnlySpan<byte> payload, Av1SequenceHeader sequence)
    {
        ArgumentNullException.ThrowIfNull(sequence);
        if (!sequence.ReducedStillPictureHeader)
        {
            // Only reduced still-picture headers are accepted. They describe only shown key
            // frames, which is why the frame type, intra flag and primary reference are fixed in
            // the result below.
            throw new NotSupportedException(Resources.Messages.Bf());
        }

        var reader = new Av1BitReader(payload);
        var planeCount = sequence.Monochrome ? 1 : 3;

        // show_existing_frame is always zero for keyframe/intra-only frame headers.
        var disableCdfUpdate = reader.ReadFlag();
        // A value of 2 leaves the choice to a per-frame flag. Any other nonzero value turns the
        // tools on with no bit read.
        var allowScreenContentTools = sequence.ForceScreenContentTools == 2 ? reader.ReadFlag() : sequence.ForceScreenContentTools != 0;
        if (allowScreenContentTools && sequence.ForceIntegerMv == 2)
        {
            // The integer-motion-vector bit is not kept, but it must be consumed so the later
            // fields stay aligned.
            reader.Skip(1);
        }

        // OrderHintBits is zero for a reduced still-picture sequence header.
        reader.Skip(sequence.OrderHintBits);

        // The frame size is always the sequence maximum, because these headers carry no size
        // override.
        var fullWidth = sequence.MaxFrameWidth;
        var height = sequence.MaxFrameHeight;
        var upscaledWidth = fullWidth;
        var superresDenominator = Av1FrameHeader.SuperresNumerator;
        if (sequence.EnableSuperres && reader.ReadFlag())
        {
            // Three bits plus 9 give a denominator of 9..16. Without the flag it stays 8, which
            // equals the numerator and means no scaling.
            superresDenominator = (int)reader.Read(Av1FrameHeader.SuperresDenominatorBits) + Av1FrameHeader.SuperresDenominatorMinimum;
        }
        // Rounds to the nearest integer. Example: upscaled 1920 with denominator 16 gives (15360 +
        // 8) / 16 = 960, and without superres the denominator 8 gives 1920 back.
        var width = (upscaledWidth * Av1FrameHeader.SuperresNumerator + (superresDenominator / 2)) / superresDenominator;
        // A zero or negative size would yield no 4-pixel units and no tiles.
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException(Resources.Messages.BG());
        }

        // Counts 4-pixel units, rounded up to an even number (8 pixels). Example: width 1921 gives
        // 2 * 241 = 482, and width 1920 gives 480.
        var miCols = 2 * ((width + 7) >> 3);
        var miRows = 2 * ((height + 7) >> 3);
        int renderWidth;
        int renderHeight;
        if (reader.ReadFlag())
        {
            // Coded minus one in 16 bits, so 1..65536.
            renderWidth = (int)reader.Read(Av1FrameHeader.RenderDimensionBits) + 1;
            renderHeight = (int)reader.Read(Av1FrameHeader.RenderDimensionBits) + 1;
        }
        else
        {
            // The default render width follows the upscaled width, not the coded width.
            renderWidth = upscaledWidth;
            renderHeight = height;
        }

        // Short-circuit order controls which bits are read: the intra-block-copy flag is consumed
        // only when screen content tools are on and the coded width equals the upscaled width, so
        // superres and intra block copy never coexist.
        var allowIntraBlockCopy = allowScreenContentTools && upscaledWidth == width && reader.ReadFlag();
        // The calls from here on follow bitstream order, and each one starts where the previous
        // one stopped. Reordering them or adding a read shifts every later field.
        var tile = ParseTileInfo(ref reader, sequence, miCols, miRows);
        var quant = ParseQuantization(ref reader, sequence, planeCount);
        var segmentation = ParseSegmentation(ref reader);
        // Superblock quantizer deltas are coded only when the base index is nonzero.
        var deltaQPresent = quant.BaseQIdx > 0 && reader.ReadFlag();
        var deltaQResolutionLog2 = deltaQPresent ? (int)reader.Read(Av1FrameHeader.DeltaResolutionBits) : 0;
        var deltaLfPresent = false;
        var deltaLfResolutionLog2 = 0;
        var deltaLfMulti = false;
        if (deltaQPresent)
        {
            // Frames using intra block copy never carry loop-filter deltas.
            deltaLfPresent = !allowIntraBlockCopy && reader.ReadFlag();
            if (deltaLfPresent)
            {
                deltaLfResolutionLog2 = (int)reader.Read(Av1FrameHeader.DeltaResolutionBits);
                deltaLfMulti = reader.ReadFlag();
            }
        }
        var allLossless = AreAllSegmentsLossless(quant, segmentation);
        // Lossless with no superres scaling. This local becomes AllLossless, while allLossless
        // becomes CodedLossless.
        var fullSizeFrame = allLossless && width == upscaledWidth;
        var loopFilter = ParseLoopFilter(ref reader, planeCount, allLossless || allowIntraBlockCopy);
        var cdef = ParseCdef(ref reader, planeCount, allLossless || allowIntraBlockCopy || !sequence.EnableCdef);
        var restoration = ParseLoopRestoration(ref reader, sequence, planeCount, fullSizeFrame || allowIntraBlockCopy || !sequence.EnableRestoration);
        // Lossless frames force 4×4 transforms, and no bit is read.
        var txMode = allLossless ? Av1TxMode.Only4x4 : (reader.ReadFlag() ? Av1TxMode.Select : Av1TxMode.Largest);
        var reducedTxSet = reader.ReadFlag();
        // The grain flag is read only when the sequence signals film-grain parameters.
        var applyGrain = sequence.FilmGrainParamsPresent && reader.ReadFlag();
        if (applyGrain)
        {
            SkipFilmGrainParams(ref reader, sequence);
        }

        return new Av1FrameHeader
        {
            FrameType = Av1FrameType.Key,
            FrameIsIntra = true,
            DisableCdfUpdate = disableCdfUpdate,
            AllowScreenContentTools = allowScreenContentTools,
            AllowIntraBlockCopy = allowIntraBlockCopy,
            PrimaryRefFrame = PrimaryRefNone,
            FrameWidth = width,
            FrameHeight = height,
            UpscaledWidth = upscaledWidth,
            RenderWidth = renderWidth,
            RenderHeight = renderHeight,
            MiCols = miCols,
            MiRows = miRows,
            TileCols = tile.TileCols,
            TileRows = tile.TileRows,
            TileColsLog2 = tile.TileColsLog2,
            TileRowsLog2 = tile.TileRowsLog2,
            MiColStarts = tile.MiColStarts,
            MiRowStarts = tile.MiRowStarts,
            ContextUpdateTileId = tile.ContextUpdateTileId,
            TileSizeBytes = tile.TileSizeBytes,
            BaseQIdx = quant.BaseQIdx,
            DeltaQYDc = quant.DeltaQYDc,
            DeltaQUDc = quant.DeltaQUDc,
            DeltaQUAc = quant.DeltaQUAc,
            DeltaQVDc = quant.DeltaQVDc,
            DeltaQVAc = quant.DeltaQVAc,
            UsingQMatrix = quant.UsingQMatrix,
            QmY = quant.QmY,
            QmU = quant.QmU,
            QmV = quant.QmV,
            Segmentation = segmentation,
            DeltaQPresent = deltaQPresent,
            DeltaQRes = deltaQResolutionLog2,
            DeltaLfPresent = deltaLfPresent,
            DeltaLfRes = deltaLfResolutionLog2,
            DeltaLfMulti = deltaLfMulti,
            CodedLossless = allLossless,
            AllLossless = fullSizeFrame,
            LoopFilterLevel = loopFilter.LoopFilterLevel,
            LoopFilterSharpness = loopFilter.Sharpness,
            LoopFilterDeltaEnabled = loopFilter.DeltaEnabled,
            LoopFilterRefDeltas = loopFilter.RefDeltas,
            CdefDamping = cdef.CdefDamping,
            CdefBits = cdef.CdefBits,
            CdefYPrimaryStrength = cdef.CdefYPrimaryStrength,
            CdefYSecondaryStrength = cdef.CdefYSecondaryStrength,
            CdefUvPrimaryStrength = cdef.CdefUvPrimaryStrength,
            CdefUvSecondaryStrength = cdef.CdefUvSecondaryStrength,
            FrameRestorationType = restoration.Types,
            LoopRestorationSize = restoration.Sizes,
            TxMode = txMode,
            ReducedTxSet = reducedTxSet,
            ApplyGrain = applyGrain,
            HeaderBitCount = (int)reader.BitPosition,
        };
    }

    /// <summary>Parses tile-info syntax.</summary>
    private static TileInfo ParseTileInfo(ref Av1BitReader reader, Av1SequenceHeader sequence, int miCols, int miRows)
    {
        // Superblock size in 4-pixel units as log2: 5 means 32 units (128 pixels) and 4 means 16
        // units (64 pixels).
        var miSizeLog2 = sequence.Use128x128Superblock ? 5 : 4;
        var miLog2 = miSizeLog2 + Av1FrameHeader.Av1SmallBlockMiLog2;
        // Example: 480 MI columns with 64-pixel superblocks give (480 + 15) >> 4 = 30 superblock
        // columns.
        var miCols128 = (miCols + (1 << miSizeLog2) - 1) >> miSizeLog2;
        var miRows128 = (miRows + (1 << miSizeLog2) - 1) >> miSizeLog2;
        var maximumTileWidthSb = Av1MaximumTileWidth >> miLog2;
        // With 64-pixel superblocks (miLog2 6), the width limit is 4096 >> 6 = 64 and the area
        // limit is 9437184 >> 12 = 2304 superblocks. With 128-pixel superblocks they are 32 and
        // 576.
        var maximumTileAreaSb = Av1MaximumTileArea >> (2 * miLog2);
        var minTileColumnsLog2 = CeilLog2(maximumTileWidthSb, miCols128);
        var maxTileColumnsLog2 = CeilLog2(1, Math.Min(miCols128, Av1MaximumTileColumns));
        var maxTileRowsLog2 = CeilLog2(1, Math.Min(miRows128, Av1MaximumTileRows));
        var minTilesLog2 = Math.Max(minTileColumnsLog2, CeilLog2(maximumTileAreaSb, miRows128 * miCols128));
        var starts = new List<int>();
        var sbSizes = new List<int>();
        int tileColumnsLog2;
        int tileRowsLog2;
        if (reader.ReadFlag())
        {
            tileColumnsLog2 = minTileColumnsLog2;
            while (tileColumnsLog2 < maxTileColumnsLog2 && reader.ReadFlag())
            {
                tileColumnsLog2++;
            }
            // Superblocks per tile, rounded up. The tile count can be smaller than 1 <<
            // tileColumnsLog2. Example: 9 superblock columns with log2 3 give 2 per tile, so
            // starts 0, 2, 4, 6, 8 and 5 tiles.
            var blockStarts = (miCols128 + (1 << tileColumnsLog2) - 1) >> tileColumnsLog2;
            CollectUniformTileStarts(starts, miCols128, blockStarts, miSizeLog2, miCols);
            // The row minimum makes columns plus rows reach the tile count that the area limit
            // requires.
            tileRowsLog2 = Math.Max(minTilesLog2 - tileColumnsLog2, 0);
            while (tileRowsLog2 < maxTileRowsLog2 && reader.ReadFlag())
            {
                tileRowsLog2++;
            }
            var blockStartsX = (miRows128 + (1 << tileRowsLog2) - 1) >> tileRowsLog2;
            CollectUniformTileStarts(sbSizes, miRows128, blockStartsX, miSizeLog2, miRows);
        }
        else
        {
            var widestTileBlocks = 0;
            var currentMi = 0;
            while (currentMi < miCols128)
            {
                starts.Add(currentMi << miSizeLog2);
                // Widths are coded minus one and bounded by both the remaining columns and the
                // maximum tile width in superblocks.
                var nextBlocks = (int)reader.ReadNonSymmetric((uint)Math.Min(miCols128 - currentMi, maximumTileWidthSb)) + 1;
                widestTileBlocks = Math.Max(widestTileBlocks, nextBlocks);
                currentMi += nextBlocks;
            }
            starts.Add(miCols);
            // Log2 is rounded up, so 5 explicit columns give 3 here.
            tileColumnsLog2 = CeilLog2(1, starts.Count - 1);
            // With a nonzero minimum tile count, the area limit is halved once more than the shift
            // alone. Example: 30 * 17 = 510 superblocks and minTilesLog2 1 give 510 >> 2 = 127.
            var maximumTileAreaBlocks = minTilesLog2 > 0 ? (miRows128 * miCols128) >> (minTilesLog2 + 1) : miRows128 * miCols128;
            // The divisor guard avoids dividing by zero when no column was read. The result is at
            // least one superblock row.
            var maximumTileRowBlocks = Math.Max(maximumTileAreaBlocks / Math.Max(widestTileBlocks, 1), 1);
            currentMi = 0;
            while (currentMi < miRows128)
            {
                sbSizes.Add(currentMi << miSizeLog2);
                currentMi += (int)reader.ReadNonSymmetric((uint)Math.Min(miRows128 - currentMi, maximumTileRowBlocks)) + 1;
            }
            sbSizes.Add(miRows);
            tileRowsLog2 = CeilLog2(1, sbSizes.Count - 1);
        }
        var tileCols = starts.Count - 1;
        var tileRows = sbSizes.Count - 1;
        var contextUpdateTileId = 0;
        var tileSizeBytes = 0;
        // A single tile codes neither field, so ContextUpdateTileId stays 0 and TileSizeBytes
        // stays 0.
        if (tileColumnsLog2 > 0 || tileRowsLog2 > 0)
        {
            // The id width is the sum of both log2 values. Example: 2 + 1 reads 3 bits.
            contextUpdateTileId = (int)reader.Read(tileColumnsLog2 + tileRowsLog2);
            tileSizeBytes = (int)reader.Read(Av1FrameHeader.TileSizeOffsetBits) + 1;
        }
        return new TileInfo(tileCols, tileRows, tileColumnsLog2, tileRowsLog2, starts, sbSizes, contextUpdateTileId, tileSizeBytes);
    }

    /// <summary>Collects AV1 uniform tile starts.</summary>
    private static void CollectUniformTileStarts(List<int> starts, int miLimit, int blockCount, int miSizeLog2, int terminalSize)
    {
        // The Max guard keeps the step at least 1, so a zero count cannot loop forever. An empty
        // range adds only the sentinel.
        for (var index = 0; index < miLimit; index += Math.Max(blockCount, 1))
        {
            starts.Add(index << miSizeLog2);
        }
        // The sentinel is the exact MI count, not a superblock multiple, so the last tile can be
        // narrower than the others.
        starts.Add(terminalSize);
    }
    /// <summary>Computes CEILLOG2(numerator, denominator).</summary>
    private static int CeilLog2(int numerator, int denominator)
    {
        var value = 0;
        // The cast to long keeps the shift from overflowing for values up to 31. The cap ends the
        // loop even for a zero numerator, which never reaches the target. Example: CeilLog2(1, 30)
        // is 5, and CeilLog2(64, 30) is 0.
        while (value < Av1FrameHeader.MaximumCeilLogSearch && ((long)numerator << value) < denominator)
        {
            value++;
        }
        return value;
    }

    /// <summary>Parses quantization syntax.</summary>
    private static QuantizationParams ParseQuantization(ref Av1BitReader reader, Av1SequenceHeader sequence, int planeCount)
    {
        var baseQIdx = (int)reader.Read(Av1FrameHeader.BaseQIndexBits);
        var deltaQYDc = ParseDeltaQuantizer(ref reader);
        var deltaQUDc = 0;
        var deltaQUAc = 0;
        var deltaQVDc = 0;
        var deltaQVAc = 0;
        // Monochrome reads no chroma deltas, and all four stay 0.
        if (planeCount > 1)
        {
            // The separate-V flag exists only when the sequence allows it. Without it, V takes U's
            // deltas.
            var separateUvDeltaQ = sequence.SeparateUvDeltaQ && reader.ReadFlag();
            deltaQUDc = ParseDeltaQuantizer(ref reader);
            deltaQUAc = ParseDeltaQuantizer(ref reader);
            if (separateUvDeltaQ)
            {
                deltaQVDc = ParseDeltaQuantizer(ref reader);
                deltaQVAc = ParseDeltaQuantizer(ref reader);
            }
            else
            {
                deltaQVDc = deltaQUDc;
                deltaQVAc = deltaQUAc;
            }
        }
        var usingQMatrix = reader.ReadFlag();
        var qmY = 0;
        var qmU = 0;
        var qmV = 0;
        if (usingQMatrix)
        {
            qmY = (int)reader.Read(Av1QuantizationMatrixBits);
            qmU = (int)reader.Read(Av1QuantizationMatrixBits);
            // Without separate UV deltas, V reuses U's matrix index and no bits are read.
            qmV = sequence.SeparateUvDeltaQ ? (int)reader.Read(Av1QuantizationMatrixBits) : qmU;
        }
        return new QuantizationParams(baseQIdx, deltaQYDc, deltaQUDc, deltaQUAc, deltaQVDc, deltaQVAc, usingQMatrix, qmY, qmU, qmV);
    }

    /// <summary>Parses one quantizer delta: delta_coded followed by delta_q when coded.</summary>
    private static int ParseDeltaQuantizer(ref Av1BitReader reader) => reader.ReadFlag() ? reader.ReadSigned(Av1FrameHeader.MaximumQuantizerBits) : 0;

    /// <summary>Parses segmentation syntax.</summary>
    private static Av1Segmentation ParseSegmentation(ref Av1BitReader reader)
    {
        var enabled = new bool[MaximumSegments, FeaturesPerSegment];
        var data = new int[MaximumSegments, FeaturesPerSegment];
        var segmentationEnabled = reader.ReadFlag();
        // A disabled header still returns full 8×8 tables, so callers can index them without a
        // null check.
        if (!segmentationEnabled)
        {
            return new Av1Segmentation(false, enabled, data);
        }
        for (var segment = 0; segment < MaximumSegments; segment++)
        {
            for (var feature = 0; feature < FeaturesPerSegment; feature++)
            {
                var featureEnabled = reader.ReadFlag();
                if (!featureEnabled)
                {
                    continue;
                }
                enabled[segment, feature] = true;
                var bits = SegmentationFeatureBits[feature];
                var maximum = SegmentationMaximumFeatureValues[feature];
                // Signed features read one extra sign bit. Example: feature 0 reads 9 bits and is
                // clamped to -255..255.
                data[segment, feature] = SegmentationSignedFeatures[feature]
                    ? Math.Clamp(reader.ReadSigned(bits + 1), -maximum, maximum)
                    : Math.Clamp(checked((int)reader.Read(bits)), 0, maximum);
            }
        }
        return new Av1Segmentation(true, enabled, data);
    }

    /// <summary>Computes CodedLossless from segmentation, base QIndex, and deltas.</summary>
    private static bool AreAllSegmentsLossless(QuantizationParams quant, Av1Segmentation segmentation)
    {
        // All eight segments are checked even with segmentation off. In that case each uses the
        // base index, so the result matches a single check.
        for (var segment = 0; segment < 8; segment++)
        {
            var qIndex = quant.BaseQIdx;
            if (segmentation.Enabled && segmentation.IsFeatureEnabled(segment, 0))
            {
                // The per-segment index is clamped before the zero test. Example: base 10 with a
                // segment delta of -20 clamps to 0, which counts as lossless.
                qIndex = Math.Clamp(quant.BaseQIdx + segmentation.FeatureData(segment, 0), 0, 255);
            }
            if (qIndex != 0 || quant.DeltaQYDc != 0 || quant.DeltaQUAc != 0 || quant.DeltaQUDc != 0 || quant.DeltaQVAc != 0 || quant.DeltaQVDc != 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Parses loop-filter level and sharpness syntax.</summary>
    private static LoopFilterParams ParseLoopFilter(ref Av1BitReader reader, int planeCount, bool skip)
    {
        var levels = new int[FrameLoopFilterLevelCount];
        if (skip)
        {
            // Skipped filtering leaves all levels at 0 and returns the shared default deltas.
            return new LoopFilterParams(levels, 0, false, DefaultLoopFilterReferenceDeltas);
        }
        levels[0] = (int)reader.Read(Av1FrameHeader.LoopFilterLevelBits);
        levels[1] = (int)reader.Read(Av1FrameHeader.LoopFilterLevelBits);
        // Chroma levels are coded only with chroma planes and a nonzero luma level. Otherwise they
        // stay 0.
        if (planeCount > 1 && (levels[0] != 0 || levels[1] != 0))
        {
            levels[2] = (int)reader.Read(Av1FrameHeader.LoopFilterLevelBits);
            levels[3] = (int)reader.Read(Av1FrameHeader.LoopFilterLevelBits);
        }
        var sharpness = (int)reader.Read(Av1FrameHeader.LoopFilterSharpnessBits);
        // A copy is needed because the updates below write into it. Writing into
        // DefaultLoopFilterReferenceDeltas would change the defaults for every later header.
        var refDeltas = (int[])DefaultLoopFilterReferenceDeltas.Clone();
        var deltaEnabled = reader.ReadFlag();
        if (deltaEnabled)
        {
            var deltaUpdate = reader.ReadFlag();
            if (deltaUpdate)
            {
                for (var index = 0; index < Av1FrameHeader.LoopFilterReferenceDeltaCount; index++)
                {
                    if (reader.ReadFlag())
                    {
                        // Seven bits, sign included.
                        refDeltas[index] = reader.ReadSigned(Av1FrameHeader.MaximumQuantizerBits);
                    }
                }
                for (var index = 0; index < Av1FrameHeader.LoopFilterModeDeltaCount; index++)
                {
                    if (reader.ReadFlag())
                    {
                        _ = reader.ReadSigned(Av1FrameHeader.MaximumQuantizerBits);
                    }
                }
            }
        }
        return new LoopFilterParams(levels, sharpness, deltaEnabled, refDeltas);
    }

    /// <summary>Parses CDEF syntax.</summary>
    private static CdefParams ParseCdef(ref Av1BitReader reader, int planeCount, bool skip)
    {
        if (skip)
        {
            // When CDEF is skipped: damping 3, zero index bits, and one zero strength per list.
            return new CdefParams(Av1ReducedCdefDamping, Av1ReducedCdefBits,
                [0], [0], [0], [0]);
        }
        // The damping range is 3..6.
        var damping = (int)reader.Read(Av1FrameHeader.CdefDampingBits) + Av1FrameHeader.CdefDampingBias;
        var bits = (int)reader.Read(Av1FrameHeader.CdefStrengthIndexBits);
        // Eight-bit index count of 1, 2, 4 or 8 strength entries per list.
        var count = 1 << bits;
        var yPrimary = new int[count];
        var ySecondary = new int[count];
        var uvPrimary = new int[count];
        var uvSecondary = new int[count];
        for (var index = 0; index < count; index++)
        {
            yPrimary[index] = (int)reader.Read(Av1FrameHeader.CdefStrengthBits);
            // The two-bit secondary strength maps a coded 3 to 4, giving the values 0, 1, 2 or 4.
            ySecondary[index] = RemapReservedCount((int)reader.Read(Av1FrameHeader.CdefStrengthIndexBits));
            // Monochrome frames read no chroma strengths, and the chroma arrays stay zero.
            if (planeCount > 1)
            {
                uvPrimary[index] = (int)reader.Read(Av1FrameHeader.CdefStrengthBits);
                uvSecondary[index] = RemapReservedCount((int)reader.Read(Av1FrameHeader.CdefStrengthIndexBits));
            }
        }
        return new CdefParams(damping, bits, yPrimary, ySecondary, uvPrimary, uvSecondary);
    }

    /// <summary>Applies the secondary-strength increment.</summary>
    internal static int RemapReservedCount(int value) => value == 3 ? 4 : value;

    /// <summary>Parses loop-restoration syntax.</summary>
    private static LoopRestorationParams ParseLoopRestoration(ref Av1BitReader reader, Av1SequenceHeader sequence, int planeCount, bool skip)
    {
        // Always three entries, even for monochrome. Unused planes keep None and size 0.
        var types = new Av1RestorationType[MaximumPlanes];
        var sizes = new int[MaximumPlanes];
        if (skip)
        {
            return new LoopRestorationParams(types, sizes);
        }
        var anyRestoration = false;
        var usesChroma = false;
        for (var plane = 0; plane < planeCount; plane++)
        {
            // The 2-bit code goes through the remap table, not the enum order: 1 means Switchable
            // and 2 means Wiener.
            types[plane] = RestorationTypes[(int)reader.Read(Av1FrameHeader.FrameRestorationTypeBits)];
            if (types[plane] != Av1RestorationType.None)
            {
                anyRestoration = true;
                if (plane > 0)
                {
                    usesChroma = true;
                }
            }
        }
        // With no plane restored, no size bits are read and all sizes stay 0.
        if (!anyRestoration)
        {
            return new LoopRestorationParams(types, sizes);
        }
        int lumaSizeLog2;
        if (sequence.Use128x128Superblock)
        {
            lumaSizeLog2 = (int)reader.Read(Av1FrameHeader.LoopRestorationSizeBit) + Av1FrameHeader.LoopRestorationSizeBit;
        }
        else
        {
            lumaSizeLog2 = (int)reader.Read(Av1FrameHeader.LoopRestorationSizeBit);
            if (lumaSizeLog2 != 0)
            {
                lumaSizeLog2 += (int)reader.Read(Av1FrameHeader.LoopRestorationSizeBit);
            }
        }
        // Shift 0, 1 or 2 gives 64, 128 or 256. With 128-pixel superblocks the shift is 1 or 2, so
        // the minimum is 128.
        sizes[0] = Av1BaseLoopRestorationSize >> (Av1MaximumLoopRestorationSizeLog2 - lumaSizeLog2);
        int chromaShift;
        if (sequence.SubsamplingX == 1 && sequence.SubsamplingY == 1 && usesChroma)
        {
            // Only 4:2:0 chroma that uses restoration can halve the chroma unit. Example: 256
            // becomes 128.
            chromaShift = (int)reader.Read(Av1FrameHeader.LoopRestorationSizeBit);
        }
        else
        {
            chromaShift = 0;
        }
        sizes[1] = sizes[0] >> chromaShift;
        sizes[2] = sizes[1];
        return new LoopRestorationParams(types, sizes);
    }

    /// <summary>Consumes film_grain_params for a shown key frame, where update_grain is implied.</summary>
    private static void SkipFilmGrainParams(ref Av1BitReader reader, Av1SequenceHeader sequence)
    {
        // grain_seed
        reader.Skip(16);
        var numYPoints = (int)reader.Read(4);
        reader.Skip(16 * numYPoints);
        var chromaScalingFromLuma = !sequence.Monochrome && reader.ReadFlag();
        var numCbPoints = 0;
        var numCrPoints = 0;
        if (!sequence.Monochrome && !chromaScalingFromLuma && !(sequence.SubsamplingX == 1 && sequence.SubsamplingY == 1 && numYPoints == 0))
        {
            numCbPoints = (int)reader.Read(4);
            reader.Skip(16 * numCbPoints);
            numCrPoints = (int)reader.Read(4);
            reader.Skip(16 * numCrPoints);
        }
        // grain_scaling_minus_8
        reader.Skip(2);
        var arCoeffLag = (int)reader.Read(2);
        var numPosLuma = 2 * arCoeffLag * (arCoeffLag + 1);
        var numPosChroma = numPosLuma;
        if (numYPoints > 0)
        {
            numPosChroma = numPosLuma + 1;
            reader.Skip(8 * numPosLuma);
        }
        if (chromaScalingFromLuma || numCbPoints > 0)
        {
            reader.Skip(8 * numPosChroma);
        }
        if (chromaScalingFromLuma || numCrPoints > 0)
        {
            reader.Skip(8 * numPosChroma);
        }
        // ar_coeff_shift_minus_6 and grain_scale_shift
        reader.Skip(4);
        if (numCbPoints > 0)
        {
            // cb_mult, cb_luma_mult and cb_offset
            reader.Skip(25);
        }
        if (numCrPoints > 0)
        {
            // cr_mult, cr_luma_mult and cr_offset
            reader.Skip(25);
        }
        // overlap_flag and clip_to_restricted_range
        reader.Skip(2);
    }

    /// <summary>Packed tile information.</summary>
    /// <param name="TileCols">Tile columns.</param>
    /// <param name="TileRows">Tile rows.</param>
    /// <param name="TileColsLog2">Tile columns log two.</param>
    /// <param name="TileRowsLog2">Tile rows log two.</param>
    /// <param name="MiColStarts">MI column starts.</param>
    /// <param name="MiRowStarts">MI row starts.</param>
    /// <param name="ContextUpdateTileId">Context update tile identifier.</param>
    /// <param name="TileSizeBytes">Tile size in bytes.</param>
    private readonly record struct TileInfo(
        int TileCols,
        int TileRows,
        int TileColsLog2,
        int TileRowsLog2,
        IReadOnlyList<int> MiColStarts,
        IReadOnlyList<int> MiRowStarts,
        int ContextUpdateTileId,
        int TileSizeBytes);

    /// <summary>Packed quantization parameters.</summary>
    /// <param name="BaseQIdx">Base QIndex.</param>
    /// <param name="DeltaQYDc">Delta QYDc.</param>
    /// <param name="DeltaQUDc">Delta QUDc.</param>
    /// <param name="DeltaQUAc">Delta QUAc.</param>
    /// <param name="DeltaQVDc">Delta QVDc.</param>
    /// <param name="DeltaQVAc">Delta QVAc.</param>
    /// <param name="UsingQMatrix">The using QMatrix value.</param>
    /// <param name="QmY">QmY.</param>
    /// <param name="QmU">QmU.</param>
    /// <param name="QmV">QmV.</param>
    private readonly record struct QuantizationParams(
        int BaseQIdx,
        int DeltaQYDc,
        int DeltaQUDc,
        int DeltaQUAc,
        int DeltaQVDc,
        int DeltaQVAc,
        bool UsingQMatrix,
        int QmY,
        int QmU,
        int QmV);

    /// <summary>Packed loop-filter settings.</summary>
    private readonly record struct LoopFilterParams(
        IReadOnlyList<int> LoopFilterLevel,
        int Sharpness,
        bool DeltaEnabled,
        IReadOnlyList<int> RefDeltas);

    /// <summary>Packed CDEF settings.</summary>
    /// <param name="CdefDamping">CDEF damping.</param>
    /// <param name="CdefBits">CDEF bits.</param>
    /// <param name="CdefYPrimaryStrength">CDEF luma-plane primary strengths.</param>
    /// <param name="CdefYSecondaryStrength">CDEF luma-plane secondary strength.</param>
    /// <param name="CdefUvPrimaryStrength">CDEF chroma-plane primary strengths.</param>
    /// <param name="CdefUvSecondaryStrength">CDEF chroma-plane secondary strength.</param>
    private readonly record struct CdefParams(
        int CdefDamping,
        int CdefBits,
        IReadOnlyList<int> CdefYPrimaryStrength,
        IReadOnlyList<int> CdefYSecondaryStrength,
        IReadOnlyList<int> CdefUvPrimaryStrength,
        IReadOnlyList<int> CdefUvSecondaryStrength);

    /// <summary>Packed loop-restoration settings.</summary>
    private readonly record struct LoopRestorationParams(
        IReadOnlyList<Av1RestorationType> Types,
        IReadOnlyList<int> Sizes);
}
