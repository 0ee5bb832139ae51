/*
 * Decodes a single AV1 intra frame into sample planes, and the same code also codes one. Decode
 * scans the OBUs for a sequence header and the first frame, checks that the features are
 * supported, runs DecodeTile on each tile and then PostFilter. Within a tile, DecodePartition
 * splits superblocks into blocks, and DecodeBlock codes mode info and transform size. Each
 * transform block is then predicted from neighbouring samples, its coefficients are coded and
 * added, and its cells are marked available. Every syntax element goes through ISymbolCoder calls
 * that take a preferred value and return the symbol used, which is how the choosing path (options
 * set) steers the same walk. Per-4x4 grids keep modes, sizes and skips for later blocks' contexts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Vp8Codec;
using AlnoTo.Imaging;

namespace Transforms;

internal sealed partial class FrameDecoder
{
    private readonly Av1SequenceHeader sequenceHeader;
    /// <summary>
    /// Not readonly because DecodeWithHeader swaps it for the length of one filtering run.
    /// </summary>
    private Av1FrameHeader frameHeader;
    /// <summary>
    /// Working sample planes sized to whole 4x4 units (miCols·4 by miRows·4, chroma shifted by
    /// subsampling); prediction and reconstruction write here, and the filters edit them.
    /// </summary>
    private readonly Av1FramePlane[] planes;
    private readonly int planeCount;
    private readonly int subsamplingX;
    private readonly int subsamplingY;
    private readonly int bitDepth;
    /// <summary>
    /// Frame size in 4x4 luma units; every per-cell grid is row-major with stride miCols.
    /// </summary>
    private readonly int miCols;
    private readonly int miRows;
    /// <summary>
    /// Superblock width in 4x4 units, the step DecodeTile uses to walk superblocks.
    /// </summary>
    private readonly int superblockSize4;
    private readonly Av1BlockSize superblockSize;
    /// <summary>
    /// Per-4x4 grids filled as blocks are coded and read for later blocks' contexts through the *At
    /// helpers, which return fallbacks outside the frame.
    /// </summary>
    private readonly Av1IntraMode[] yModes;
    private readonly Av1IntraMode[] uvModes;
    private readonly Av1BlockSize[] blockSizes;
    private readonly bool[] skips;
    private readonly TransformSize[] txSizes;
    private readonly TransformKind[] txTypes;
    /// <summary>
    /// Per-plane transform sizes by 4x4 position, for deblocking.
    /// </summary>
    private readonly TransformSize[][] planeTxSizes;
    /// <summary>
    /// CDEF index at each 64x64 area origin; −1 until DecodeCdefIndex codes one.
    /// </summary>
    private readonly int[] cdefIndices;
    /// <summary>
    /// Set per tile by DecodeTile; every syntax element is read or written through it.
    /// </summary>
    private ISymbolCoder coder;
    /// <summary>
    /// CDFs, reset to defaults at each tile start and adapted as symbols are coded.
    /// </summary>
    private Av1CdfContext cdf;
    private QuantizerTables quantizer;
    private CoefficientContext coefficientContext;

    /// <summary>
    /// Current tile's bounds in 4x4 units, half-open.
    /// </summary>
    private int tileRowStart;
    private int tileRowEnd;
    private int tileColStart;
    private int tileColEnd;
    /// <summary>
    /// Per plane, the current superblock's grid of reconstructed cells, with a one-cell border for
    /// the row above and the column to the left; rebuilt for each superblock.
    /// </summary>
    private bool[][][] availability;
    /// <summary>
    /// Current block, set by SetBlock and read by the mode, context and residual steps.
    /// </summary>
    private int blockRow;
    private int blockCol;
    private Av1BlockSize blockSize;

    /// <summary>
    /// Whether the current block carries chroma, and whether its above and left neighbours lie in
    /// the tile; the chroma flags may look two 4x4 units away.
    /// </summary>
    private bool hasChroma;
    private bool availableUp;
    private bool availableLeft;
    private bool availableUpChroma;
    private bool availableLeftChroma;
    private bool skip;
    private Av1IntraMode yMode;
    private Av1IntraMode uvMode;
    private int angleDeltaY;
    private int angleDeltaUv;
    private bool useFilterIntra;
    private int filterIntraMode;
    private int cflAlphaU;
    private int cflAlphaV;
    private TransformSize txSize;
    private int superblockRow4;
    private int superblockColumn4;
    /// <summary>
    /// End of the latest luma transform block, in luma samples; CflLumaAverage clamps luma reads
    /// below it.
    /// </summary>
    private int maxLumaX;
    private int maxLumaY;
    /// <summary>
    /// Number of Split levels above the current DecodePartition call; recursion stops past 8.
    /// </summary>
    private int partitionDepth;
    /// <summary>
    /// Null when decoding. When set, the partition, mode and coefficient steps choose preferred
    /// values against the source planes in options.FramePlanes.
    /// </summary>
    private PredictionOptions? options;
    /// <summary>
    /// Per-superblock plan from EvaluatePartition, keyed by position and size.
    /// </summary>
    private Dictionary<(int row, int column, Av1BlockSize size), Av1PartitionType>? partitionDecisions;
    /// <summary>
    /// Values ChooseModes picks and DecodeIntraFrameModeInfo hands to the coder as preferred
    /// symbols; they keep their defaults when decoding.
    /// </summary>
    private bool preferredSkip;
    private Av1IntraMode preferredYMode;
    private int preferredAngleDeltaY;

    private Av1IntraMode preferredUvMode;
    private bool preferredCfl;
    private int preferredCflAlphaU;
    private int preferredCflAlphaV;
    private int preferredAngleDeltaUv;
    private TransformKind preferredTxType;
    /// <summary>
    /// Loop restoration state built by InitRestoration: per plane, the unit grid, each unit's type
    /// and parameters, and the running references used for coding.
    /// </summary>
    private Av1RestorationType[][] restorationTypes;
    private int[][][] wienerCoefficients;
    private int[][] sgrSets;
    private int[][][] sgrXqd;
    private int[] restorationUnitCols;
    private int[] restorationUnitRows;
    private int[][][] wienerReference;
    private int[][] sgrReference;

    /// <summary>
    /// Sizes the planes and per-cell grids from the headers. Monochrome streams get one plane, with
    /// subsampling treated as 1 on both axes. Grids start zeroed except cdefIndices, which is set
    /// to −1 so DecodeCdefIndex can tell that no index has been coded. InitRestoration runs last
    /// because it reads frameHeader and planeCount.
    /// </summary>
    private FrameDecoder(Av1SequenceHeader sequence, Av1FrameHeader frame)
    {
        sequenceHeader = sequence;
        frameHeader = frame;
        bitDepth = sequence.BitDepth;
        planeCount = sequence.Monochrome ? 1 : 3;
        subsamplingX = sequence.Monochrome ? 1 : sequence.SubsamplingX;
        subsamplingY = sequence.Monochrome ? 1 : sequence.SubsamplingY;
        miCols = frame.MiCols;
        miRows = frame.MiRows;
        superblockSize = sequence.Use128x128Superblock ? Av1BlockSize.Block128x128 : Av1BlockSize.Block64x64;
        superblockSize4 = Av1Partition.Width4(superblockSize);
        var width = miCols * 4;
        var height = miRows * 4;
        planes = new Av1FramePlane[planeCount];
        planes[0] = new Av1FramePlane(width, height);
        for (var plane = 1; plane < planeCount; plane++)
        {
            planes[plane] = new Av1FramePlane(width >> subsamplingX, height >> subsamplingY);
        }

        var cells = miCols * miRows;
        yModes = new Av1IntraMode[cells];
        uvModes = new Av1IntraMode[cells];
        blockSizes = new Av1BlockSize[cells];
        skips = new bool[cells];
        txSizes = new TransformSize[cells];
        txTypes = new TransformKind[cells];
        planeTxSizes = new TransformSize[planeCount][];
        for (var plane = 0; plane < planeCount; plane++)
        {
            planeTxSizes[plane] = new TransformSize[cells];
        }

        cdefIndices = new int[cells];
        Array.Fill(cdefIndices, -1);
        InitRestoration();
    }

    /// <summary>
    /// Parses and decodes one frame from a run of OBUs, returning null with a reason on the first
    /// failure. Only the first frame header or frame OBU is used, and a sequence header must come
    /// before it. Each tile gets its own symbol decoder over a copy of its bytes, and in-loop
    /// filtering runs once after all tiles. The returned frame carries the mi-sized planes together
    /// with the header's frame width and height.
    /// </summary>
    internal static Av1DecodedFrame? Decode(ReadOnlySpan<byte> data, out string reason)
    {
        reason = string.Empty;
        Av1SequenceHeader? sequence = null;
        byte[]? frameData = null;
        foreach (Av1ObuInfo obu in Av1Obu.Enumerate(data))
        {
            var payload = data.Slice(obu.PayloadOffset, obu.PayloadLength);
            if (obu.Type == Av1ObuType.SequenceHeader)
            {
                try
                {
                    sequence = Av1SequenceHeader.Parse(payload);
                }
                catch (InvalidDataException)
                {
                    reason = Resources.Messages.InvalidSequenceHeader();
                    return null;
                }
                continue;
            }
            if (obu.Type is Av1ObuType.FrameHeader or Av1ObuType.Frame)
            {
                frameData = payload.ToArray();
                break;
            }
        }

        if (sequence is null || frameData is null)
        {
            reason = Resources.Messages.MissingHeaders();
            return null;
        }

        Av1FrameHeader header;
        try
        {
            header = Av1FrameHeader.Parse(frameData, sequence);
        }
        catch (InvalidDataException ex)
        {
            reason = ex.Message;
            return null;
        }

        var unsupported = CheckSupport(sequence, header);
        if (unsupported is not null)
        {
            reason = unsupported;
            return null;
        }

        var decoder = new FrameDecoder(sequence, header);
        // The tile group starts TileGroupByteOffset bytes into the frame OBU payload; an offset
        // past the end is rejected.
        var offset = header.TileGroupByteOffset;
        if (offset < 0 || offset > frameData.Length)
        {
            reason = Resources.Messages.InvalidTileGroupOffset();
            return null;
        }

        var tileData = frameData.AsSpan(offset);
        var tiles = Av1TileGroup.Split(tileData, header);
        if (tiles.Count == 0)
        {
            reason = Resources.Messages.MissingTiles();
            return null;
        }

        foreach (Av1TileData tile in tiles)
        {
            decoder.DecodeTile(new Av1SymbolDecoder(tileData.Slice(tile.Offset, tile.Length).ToArray(), header.DisableCdfUpdate), tile);
        }

        decoder.PostFilter();
        return new Av1DecodedFrame(decoder.planes, header.FrameWidth, header.FrameHeight, sequence.BitDepth, decoder.subsamplingX, decoder.subsamplingY, sequence.Monochrome, sequence.MatrixCoefficients, sequence.FullRangeColor);
    }

    /// <summary>
    /// Returns the message for the first unsupported feature, checked in a fixed order, or null.
    /// Supported frames are intra only, without quantizer matrices, delta q, delta loop filter,
    /// segmentation, intra block copy, screen content tools or superres, at bit depth 8, 10 or 12.
    /// </summary>
    private static string? CheckSupport(Av1SequenceHeader sequence, Av1FrameHeader frame)
    {
        if (!frame.FrameIsIntra)
        {
            return Resources.Messages.NotIntraFrame();
        }

        if (frame.UsingQMatrix)
        {
            return Resources.Messages.QuantizerMatrixUnsupported();
        }

        if (frame.DeltaQPresent)
        {
            return Resources.Messages.DeltaQUnsupported();
        }

        if (frame.DeltaLfPresent)
        {
            return Resources.Messages.DeltaLfUnsupported();
        }

        if (frame.Segmentation.Enabled)
        {
            return Resources.Messages.SegmentationUnsupported();
        }

        if (frame.AllowIntraBlockCopy)
        {
            return Resources.Messages.IntraBlockCopyUnsupported();
        }

        if (frame.AllowScreenContentTools)
        {
            return Resources.Messages.ScreenContentUnsupported();
        }

        if (frame.UpscaledWidth != frame.FrameWidth)
        {
            return Resources.Messages.SuperresUnsupported();
        }

        return sequence.BitDepth is 8 or 10 or 12 ? null : $"{Resources.Messages.BitDepthUnsupported()}{sequence.BitDepth}{Resources.Messages.BitDepthSuffix()}";
    }

    /// <summary>
    /// Codes one tile with the given coder. CDFs, quantizer tables, coefficient contexts and
    /// restoration references start fresh for each tile, so tiles share no coding state, while
    /// planes and per-cell grids are shared. Superblocks go in raster order; for each one,
    /// availability is reset and its restoration units are coded before its partition tree.
    /// </summary>
    private void DecodeTile(ISymbolCoder symbolCoder, Av1TileData tile)
    {
        coder = symbolCoder;
        cdf = Av1CdfContext.CreateDefault();
        quantizer = QuantizerTables.FromBaseQIndex(frameHeader.BaseQIdx);
        coefficientContext = new CoefficientContext(planeCount, miCols, miRows, subsamplingX, subsamplingY);
        coefficientContext.ClearAll();

        tileRowStart = frameHeader.MiRowStarts[tile.Row];
        tileRowEnd = frameHeader.MiRowStarts[tile.Row + 1];
        tileColStart = frameHeader.MiColStarts[tile.Column];
        tileColEnd = frameHeader.MiColStarts[tile.Column + 1];
        ResetRestorationReferences();
        for (var row = tileRowStart; row < tileRowEnd; row += superblockSize4)
        {
            for (var col = tileColStart; col < tileColEnd; col += superblockSize4)
            {
                ResetAvailability(row, col);
                DecodeRestorationUnits(row, col, superblockSize);
                partitionDepth = 0;
                DecodePartition(row, col, superblockSize);
            }
        }
    }

    /// <summary>
    /// Builds each plane's availability grid for a new superblock. Cells inside the superblock
    /// start unavailable; the row above is available across the remaining tile width, and the left
    /// column down the remaining tile height. Grid indices are offset by one, so row −1 and column
    /// −1 are stored at 0. For example, with 8 columns left in the tile, the above cells from
    /// column −1 to 7 are available.
    /// </summary>
    private void ResetAvailability(int row, int col)
    {
        availability = new bool[planeCount][][];
        for (var plane = 0; plane < planeCount; plane++)
        {
            var ssx = plane > 0 ? subsamplingX : 0;
            var ssy = plane > 0 ? subsamplingY : 0;
            var colsLeft = tileColEnd - col >> ssx;
            var rowsLeft = tileRowEnd - row >> ssy;
            var rows = (superblockSize4 >> ssy) + 2;
            var cols = (superblockSize4 >> ssx) + 2;
            var grid = new bool[rows][];
            for (var r = 0; r < rows; r++)
            {
                grid[r] = new bool[cols];
            }

            for (var r = -1; r <= superblockSize4 >> ssy; r++)
            {
                for (var c = -1; c <= superblockSize4 >> ssx; c++)
                {
                    grid[r + 1][c + 1] = (r < 0 && c < colsLeft) || (c < 0 && r < rowsLeft);
                }
            }

            // The left-column cell just below the superblock is cleared, so below-left never
            // reaches under the superblock's bottom edge.
            grid[(superblockSize4 >> ssy) + 1][0] = false;
            availability[plane] = grid;
        }
    }

    /// <summary>
    /// Cells outside the grid count as unavailable.
    /// </summary>
    private bool IsAvailable(int plane, int row, int col)
    {
        var grid = availability[plane];
        var r = row + 1;
        var c = col + 1;
        return r >= 0 && r < grid.Length && c >= 0 && c < grid[r].Length && grid[r][c];
    }

    /// <summary>
    /// Cells outside the grid are ignored.
    /// </summary>
    private void MarkAvailable(int plane, int row, int col)
    {
        var grid = availability[plane];
        var r = row + 1;
        var c = col + 1;
        if (r >= 0 && r < grid.Length && c >= 0 && c < grid[r].Length)
        {
            grid[r][c] = true;
        }
    }

    /// <summary>
    /// Half-open test in 4x4 units, used for above and left contexts and for neighbour
    /// availability.
    /// </summary>
    private bool IsInsideTile(int row, int col)
    {
        return col >= tileColStart && col < tileColEnd && row >= tileRowStart && row < tileRowEnd;
    }

    /// <summary>
    /// Codes the partition tree of one square node and the blocks it yields. hasRows and hasCols
    /// say whether the bottom and right halves start inside the frame. With both inside, the full
    /// partition symbol is coded; with one outside, a binary split-or-half symbol; with both
    /// outside, Split is implied. Blocks starting past the frame are not coded. For example, a node
    /// with Width4 16 has half4 8, so Split visits offsets (0,0), (0,8), (8,0) and (8,8).
    /// </summary>
    private void DecodePartition(int row, int col, Av1BlockSize size)
    {
        if (row >= miRows || col >= miCols || partitionDepth > 8)
        {
            return;
        }

        var up = IsInsideTile(row - 1, col);
        var left = IsInsideTile(row, col - 1);
        var half4 = Av1Partition.Width4(size) >> 1;
        var quarter4 = half4 >> 1;
        var hasRows = row + half4 < miRows;
        var hasCols = col + half4 < miCols;
        Av1PartitionType partition;
        // When choosing, ChoosePartition's answer is passed as the preferred symbol; decoding
        // passes None.
        var preferred = options is null ? Av1PartitionType.None : ChoosePartition(row, col, size, hasRows, hasCols);
        if (size < Av1BlockSize.Block8x8)
        {
            partition = Av1PartitionType.None;
        }
        else if (hasRows && hasCols)
        {
            partition = (Av1PartitionType)coder.WriteSymbol(PartitionCdf(row, col, size, up, left), (int)preferred);
        }
        else if (hasCols)
        {
            // Bottom half outside the frame: only Split or Horizontal is possible.
            partition = DecodeSplitOrHalf(row, col, size, up, left, true, preferred == Av1PartitionType.Split) ? Av1PartitionType.Split : Av1PartitionType.Horizontal;
        }
        else if (hasRows)
        {
            // Right half outside the frame: only Split or Vertical is possible.
            partition = DecodeSplitOrHalf(row, col, size, up, left, false, preferred == Av1PartitionType.Split) ? Av1PartitionType.Split : Av1PartitionType.Vertical;
        }
        else
        {
            partition = Av1PartitionType.Split;
        }

        var subsize = Av1Partition.Subsize(partition, size);
        var splitSize = Av1Partition.Subsize(Av1PartitionType.Split, size);
        // Without a subsize, the node is coded as one block at its own size.
        if (subsize is null)
        {
            DecodeBlock(row, col, size);
            return;
        }

        var sub = subsize.Value;
        // The A and B types mix a half-size block with split-size quarters; split falls back to
        // the subsize when no split size exists.
        var split = splitSize ?? sub;
        switch (partition)
        {
            case Av1PartitionType.None:
                DecodeBlock(row, col, sub);
                break;
            case Av1PartitionType.Horizontal:
                DecodeBlock(row, col, sub);
                if (hasRows)
                {
                    DecodeBlock(row + half4, col, sub);
                }

                break;
            case Av1PartitionType.Vertical:
                DecodeBlock(row, col, sub);
                if (hasCols)
                {
                    DecodeBlock(row, col + half4, sub);
                }

                break;
            case Av1PartitionType.Split:
                // Only Split raises the depth counter checked at the top.
                partitionDepth++;
                DecodePartition(row, col, sub);
                DecodePartition(row, col + half4, sub);
                DecodePartition(row + half4, col, sub);
                DecodePartition(row + half4, col + half4, sub);
                partitionDepth--;
                break;
            case Av1PartitionType.HorizontalA:
                DecodeBlock(row, col, split);
                DecodeBlock(row, col + half4, split);
                DecodeBlock(row + half4, col, sub);
                break;
            case Av1PartitionType.HorizontalB:
                DecodeBlock(row, col, sub);
                DecodeBlock(row + half4, col, split);
                DecodeBlock(row + half4, col + half4, split);
                break;
            case Av1PartitionType.VerticalA:
                DecodeBlock(row, col, split);
                DecodeBlock(row + half4, col, split);
                DecodeBlock(row, col + half4, sub);
                break;
            case Av1PartitionType.VerticalB:
                DecodeBlock(row, col, sub);
                DecodeBlock(row, col + half4, split);
                DecodeBlock(row + half4, col + half4, split);
                break;
            case Av1PartitionType.Horizontal4:
                DecodeBlock(row, col, sub);
                DecodeBlock(row + quarter4, col, sub);
                DecodeBlock(row + 2 * quarter4, col, sub);
                if (row + 3 * quarter4 < miRows)
                {
                    DecodeBlock(row + 3 * quarter4, col, sub);
                }

                break;
            default:
                DecodeBlock(row, col, sub);
                DecodeBlock(row, col + quarter4, sub);
                DecodeBlock(row, col + 2 * quarter4, sub);
                if (col + 3 * quarter4 < miCols)
                {
                    DecodeBlock(row, col + 3 * quarter4, sub);
                }

                break;
        }
    }

    /// <summary>
    /// Selects the partition CDF by node width and a neighbour context. Bit 0 is set when the above
    /// block (inside the tile) is narrower, and bit 1 when the left block is shorter, comparing
    /// ceil log2 of 4x4 units. For example, Width4 16 gives sizeLog2 4 and the PartitionW64 tables,
    /// and an above block of Width4 8 sets bit 0. Outside the frame, BlockSizeAt reports 64x64.
    /// </summary>
    private ushort[] PartitionCdf(int row, int col, Av1BlockSize size, bool up, bool left)
    {
        var sizeLog2 = CeilLog2(Av1Partition.Width4(size));
        var above = up && CeilLog2(Av1Partition.Width4(BlockSizeAt(row - 1, col))) < sizeLog2;
        var context = ((left && CeilLog2(Av1Partition.Height4(BlockSizeAt(row, col - 1))) < sizeLog2 ? 1 : 0) * 2) + (above ? 1 : 0);
        return sizeLog2 switch
        {
            1 => cdf.PartitionW8[context],
            2 => cdf.PartitionW16[context],
            3 => cdf.PartitionW32[context],
            4 => cdf.PartitionW64[context],
            _ => cdf.PartitionW128[context]
        };
    }

    /// <summary>
    /// Codes the binary split choice at a frame edge. The split probability is the summed mass of
    /// the partition symbols listed for this edge (symbol 9 or 8 only below 128x128), turned into a
    /// two-entry CDF. For example, a sum of 12000 gives a first entry of 20768, so split has
    /// probability 12000/32768.
    /// </summary>
    private bool DecodeSplitOrHalf(int row, int col, Av1BlockSize size, bool up, bool left, bool horizontal, bool preferSplit)
    {
        var probabilities = PartitionCdf(row, col, size, up, left);
        var count = probabilities.Length - 1;

        int Probability(int symbol)
        {
            // Mass of one symbol from the cumulative table; symbol 0 and symbols from count upward
            // give 0.
            return symbol > 0 && symbol < count ? probabilities[symbol] - probabilities[symbol - 1] : 0;
        }

        int sum;
        if (horizontal)
        {
            sum = Probability(2) + Probability(3) + Probability(4) + Probability(6) + Probability(7);
            if (size != Av1BlockSize.Block128x128)
            {
                sum += Probability(9);
            }
        }
        else
        {
            sum = Probability(1) + Probability(3) + Probability(4) + Probability(5) + Probability(6);
            if (size != Av1BlockSize.Block128x128)
            {
                sum += Probability(8);
            }
        }

        ushort[] splitCdf = { (ushort)Math.Clamp(32768 - sum, 0, 32768), 32768, 0 };
        return coder.WriteSymbol(splitCdf, preferSplit ? 1 : 0) != 0;
    }

    /// <summary>
    /// Codes one block: its mode info, its transform size, then every transform block's residual.
    /// Modes are stored into the per-cell grids before the residual, and skips and block sizes
    /// after it. A block starting past the frame is ignored, and cells past the frame are not
    /// stored.
    /// </summary>
    private void DecodeBlock(int row, int col, Av1BlockSize size)
    {
        if (row >= miRows || col >= miCols)
        {
            return;
        }

        SetBlock(row, col, size);
        var width4 = Av1Partition.Width4(size);
        var height4 = Av1Partition.Height4(size);
        DecodeIntraFrameModeInfo();
        DecodeTxSize();
        // A skipped block codes no coefficients, so its coefficient contexts are cleared over its
        // area.
        if (skip)
        {
            ResetCoefficientContext(width4, height4);
        }

        for (var r = 0; r < height4; r++)
        {
            for (var c = 0; c < width4; c++)
            {
                Store(row + r, col + c, yModes, yMode);
                if (hasChroma)
                {
                    Store(row + r, col + c, uvModes, uvMode);
                }
            }
        }

        DecodeResidual();
        for (var r = 0; r < height4; r++)
        {
            for (var c = 0; c < width4; c++)
            {
                Store(row + r, col + c, skips, skip);
                Store(row + r, col + c, blockSizes, blockSize);
            }
        }
    }

    /// <summary>
    /// Makes a block current and derives its chroma and neighbour flags. With subsampling, a block
    /// one 4x4 unit high at an even row, or one unit wide at an even column, has no chroma of its
    /// own. The block at the odd position carries it, and its chroma neighbours are looked up two
    /// units away. For example, in 4:2:0 a 4x4 block at row 6 has no chroma, the one at row 7 does,
    /// and that block's above chroma test uses row 5.
    /// </summary>
    private void SetBlock(int row, int col, Av1BlockSize size)
    {
        blockRow = row;
        blockCol = col;
        blockSize = size;
        var width4 = Av1Partition.Width4(size);
        var height4 = Av1Partition.Height4(size);
        if (height4 == 1 && subsamplingY == 1 && (row & 1) == 0)
        {
            hasChroma = false;
        }
        else if (width4 == 1 && subsamplingX == 1 && (col & 1) == 0)
        {
            hasChroma = false;
        }
        else
        {
            hasChroma = planeCount > 1;
        }

        availableUp = IsInsideTile(row - 1, col);
        availableLeft = IsInsideTile(row, col - 1);
        availableUpChroma = availableUp;
        availableLeftChroma = availableLeft;
        if (hasChroma)
        {
            if (subsamplingY == 1 && height4 == 1)
            {
                availableUpChroma = IsInsideTile(row - 2, col);
            }

            if (subsamplingX == 1 && width4 == 1)
            {
                availableLeftChroma = IsInsideTile(row, col - 2);
            }
        }
        else
        {
            availableUpChroma = false;
            availableLeftChroma = false;
        }
    }

    /// <summary>
    /// Clears the top contexts across the block's columns and the left contexts down its rows in
    /// each coded plane, in plane 4x4 units. For example, blockCol 5, width4 1 and ssx 1 clear
    /// chroma column 2 only.
    /// </summary>
    private void ResetCoefficientContext(int width4, int height4)
    {
        for (var plane = 0; plane < 1 + (hasChroma ? 1 : 0) * 2; plane++)
        {
            var ssx = plane > 0 ? subsamplingX : 0;
            var ssy = plane > 0 ? subsamplingY : 0;
            for (var c = blockCol >> ssx; c < (blockCol + width4 >> ssx); c++)
            {
                coefficientContext.ResetTop(plane, c);
            }

            for (var r = blockRow >> ssy; r < (blockRow + height4 >> ssy); r++)
            {
                coefficientContext.ResetLeft(plane, r);
            }
        }
    }

    /// <summary>
    /// Codes the current block's mode info in stream order: skip, CDEF index, delta q, luma mode
    /// and angle, then, for chroma blocks, the UV mode or CfL with its alphas and the UV angle, and
    /// finally filter intra. When choosing, ChooseModes first fills the preferred values passed
    /// with each symbol.
    /// </summary>
    private void DecodeIntraFrameModeInfo()
    {
        if (options is not null)
        {
            ChooseModes();
        }

        skip = DecodeSkip();
        DecodeCdefIndex();
        DecodeDeltaQ();
        yMode = (Av1IntraMode)coder.WriteSymbol(YModeCdf(), (int)preferredYMode);
        angleDeltaY = DecodeAngleDelta(yMode, preferredAngleDeltaY);
        uvMode = Av1IntraMode.Dc;
        angleDeltaUv = 0;
        cflAlphaU = 0;
        cflAlphaV = 0;
        var cfl = false;
        if (hasChroma)
        {
            if (CflAllowed())
            {
                // With CfL allowed, CfL is one symbol of the same alphabet. A CfL result leaves
                // uvMode at DC and sets CflActive, which prediction and transform type selection
                // read.
                var symbol = coder.WriteSymbol(cdf.UvModeCfl[(int)yMode], (int)(preferredCfl ? Av1IntraMode.Cfl : preferredUvMode));
                cfl = symbol == (int)Av1IntraMode.Cfl;
                uvMode = cfl ? Av1IntraMode.Dc : (Av1IntraMode)symbol;
                CflActive = cfl;
            }
            else
            {
                uvMode = (Av1IntraMode)coder.WriteSymbol(cdf.UvMode[(int)yMode], (int)preferredUvMode);
                CflActive = false;
            }

            if (cfl)
            {
                DecodeCflAlphas();
            }

            angleDeltaUv = DecodeAngleDelta(uvMode, preferredAngleDeltaUv);
        }
        else
        {
            CflActive = false;
        }

        DecodeFilterIntra();
    }

    /// <summary>
    /// Whether the current block's chroma uses CfL; every call of DecodeIntraFrameModeInfo sets it.
    /// </summary>
    private bool CflActive { get; set; }

    /// <summary>
    /// CfL needs the block's larger side to be at most 32 samples; in lossless frames it needs a
    /// 4x4 chroma block.
    /// </summary>
    private bool CflAllowed()
    {
        if (!frameHeader.CodedLossless)
        {
            return Math.Max(Av1Partition.Width(blockSize), Av1Partition.Height(blockSize)) <= 32;
        }

        var chromaSize = SubsampledSize(blockSize, 1);
        return chromaSize == Av1BlockSize.Block4x4;
    }

    /// <summary>
    /// The skip context counts the above and left neighbours inside the tile that were skipped,
    /// from 0 to 2.
    /// </summary>
    private bool DecodeSkip()
    {
        var context = 0;
        if (availableUp && SkipAt(blockRow - 1, blockCol))
        {
            context++;
        }

        if (availableLeft && SkipAt(blockRow, blockCol - 1))
        {
            context++;
        }

        return coder.WriteSymbol(cdf.Skip[context], preferredSkip ? 1 : 0) != 0;
    }

    /// <summary>
    /// Codes the CDEF index once per 64x64 area, at the first non-skipped block in it, and writes
    /// it at every 64x64 origin the block covers. Skipped blocks code nothing, so an area with only
    /// skipped blocks keeps −1.
    /// </summary>
    private void DecodeCdefIndex()
    {
        if (skip || frameHeader.CodedLossless || !sequenceHeader.EnableCdef || frameHeader.AllowIntraBlockCopy)
        {
            return;
        }

        var step = Av1Partition.Width4(Av1BlockSize.Block64x64);
        var mask = ~(step - 1);
        var row = blockRow & mask;
        var col = blockCol & mask;
        if (CdefIndexAt(row, col) != -1)
        {
            return;
        }

        var index = (int)coder.WriteLiteral(frameHeader.CdefBits, 0u);
        var width4 = Av1Partition.Width4(blockSize);
        var height4 = Av1Partition.Height4(blockSize);
        for (var r = row; r < row + height4; r += step)
        {
            for (var c = col; c < col + width4; c += step)
            {
                if (r >= 0 && r < miRows && c >= 0 && c < miCols)
                {
                    cdefIndices[(r * miCols) + c] = index;
                }
            }
        }
    }

    private int CdefIndexAt(int row, int col)
    {
        return row >= 0 && row < miRows && col >= 0 && col < miCols ? cdefIndices[(row * miCols) + col] : 0;
    }

    /// <summary>
    /// Nothing is coded when delta q is off, or for a skipped block that fills a whole superblock.
    /// </summary>
    private void DecodeDeltaQ()
    {
        if (!frameHeader.DeltaQPresent || (blockSize == superblockSize && skip))
        {
            return;
        }

        var deltaQ = coder.WriteSymbol(cdf.DeltaQ, 0);
        if (deltaQ == 3)
        {
            var bits = (int)coder.WriteLiteral(3, 0u) + 1;
            deltaQ = (int)coder.WriteLiteral(bits, 0u) + (1 << bits) + 1;
        }

        if (deltaQ != 0)
        {
            coder.WriteLiteral(1, 0u);
        }
    }

    /// <summary>
    /// Picks the intra-frame Y mode CDF by the context classes of the above and left luma modes; an
    /// unavailable neighbour counts as mode 0.
    /// </summary>
    private ushort[] YModeCdf()
    {
        var above = availableUp ? (int)YModeAt(blockRow - 1, blockCol) : 0;
        var left = availableLeft ? (int)YModeAt(blockRow, blockCol - 1) : 0;
        return cdf.IntraFrameYMode[intraModeContext[above]][intraModeContext[left]];
    }

    /// <summary>
    /// Only directional modes at 8x8 and above carry a delta. Symbol s gives delta s − 3, so the
    /// preferred delta is sent as preferred + 3; AngleDelta is indexed by mode − 1.
    /// </summary>
    private int DecodeAngleDelta(Av1IntraMode mode, int preferred)
    {
        return blockSize < Av1BlockSize.Block8x8 || !IsDirectional(mode) ? 0 : coder.WriteSymbol(cdf.AngleDelta[(int)mode - 1], preferred + 3) - 3;
    }

    /// <summary>
    /// Sign class: 0 for zero, 1 for negative, 2 for positive.
    /// </summary>
    private static int SignOf(int value)
    {
        return value != 0 ? value < 0 ? 1 : 2 : 0;
    }

    /// <summary>
    /// Codes both CfL alphas as one joint sign symbol, signU·3 + signV − 1; both zero is not coded,
    /// hence the −1. Each non-zero magnitude is then coded minus 1, under a context from its own
    /// sign and the other sign. For example, U negative and V positive give symbol 4, which decodes
    /// back to signU (4+1)/3 = 1 and signV (4+1) % 3 = 2.
    /// </summary>
    private void DecodeCflAlphas()
    {
        var signs = coder.WriteSymbol(cdf.CflSign, (SignOf(preferredCflAlphaU) * 3) + SignOf(preferredCflAlphaV) - 1);
        var signU = (signs + 1) / 3;
        var signV = (signs + 1) % 3;
        if (signU != 0)
        {
            var context = ((signU - 1) * 3) + signV;
            cflAlphaU = 1 + coder.WriteSymbol(cdf.CflAlpha[context], Math.Max(0, Math.Abs(preferredCflAlphaU) - 1));
            if (signU == 1)
            {
                cflAlphaU = -cflAlphaU;
            }
        }
        else
        {
            cflAlphaU = 0;
        }

        if (signV != 0)
        {
            var context = ((signV - 1) * 3) + signU;
            cflAlphaV = 1 + coder.WriteSymbol(cdf.CflAlpha[context], Math.Max(0, Math.Abs(preferredCflAlphaV) - 1));
            if (signV == 1)
            {
                cflAlphaV = -cflAlphaV;
            }
        }
        else
        {
            cflAlphaV = 0;
        }
    }

    /// <summary>
    /// Filter intra is coded only when it is enabled, the luma mode is DC and neither side exceeds
    /// 32 samples; otherwise it stays off.
    /// </summary>
    private void DecodeFilterIntra()
    {
        useFilterIntra = false;
        filterIntraMode = 0;
        if (!sequenceHeader.EnableFilterIntra || yMode != Av1IntraMode.Dc || Math.Max(Av1Partition.Width(blockSize), Av1Partition.Height(blockSize)) > 32)
        {
            return;
        }

        useFilterIntra = coder.WriteSymbol(cdf.UseFilterIntra[(int)blockSize], 0) != 0;
        if (useFilterIntra)
        {
            filterIntraMode = coder.WriteSymbol(cdf.FilterIntraMode, 0);
        }
    }

    /// <summary>
    /// Lossless blocks use 4x4 transforms without coding a size. The luma size is stored for every
    /// cell of the block for later TxSizeContext lookups.
    /// </summary>
    private void DecodeTxSize()
    {
        txSize = TransformSize.Tx4x4;
        if (!frameHeader.CodedLossless)
        {
            txSize = ReadTxSize();
        }

        var width4 = Av1Partition.Width4(blockSize);
        var height4 = Av1Partition.Height4(blockSize);
        for (var row = blockRow; row < blockRow + height4; row++)
        {
            for (var col = blockCol; col < blockCol + width4; col++)
            {
                Store(row, col, txSizes, txSize);
            }
        }
    }

    /// <summary>
    /// Starts from the block's largest transform. In Select mode, for blocks above 4x4, it codes a
    /// depth and applies splitTxSizes that many times. The CDF category is maxDepth clamped to 1–4,
    /// minus 1.
    /// </summary>
    private TransformSize ReadTxSize()
    {
        var maxSize = maxTxSizes[(int)blockSize];
        var maxDepth = maxTxDepths[(int)blockSize];
        var size = maxSize;
        if (blockSize > Av1BlockSize.Block4x4 && frameHeader.TxMode == Av1TxMode.Select)
        {
            var context = TxSizeContext(maxSize);
            var category = Math.Clamp(maxDepth, 1, 4) - 1;
            var depth = coder.WriteSymbol(cdf.TxSize[category][context], 0);
            for (var i = 0; i < depth; i++)
            {
                size = splitTxSizes[(int)size];
            }
        }

        return size;
    }

    /// <summary>
    /// Counts the neighbours whose transform reaches this block's maximum: the above transform's
    /// width against the maximum width, and the left transform's height against the maximum height.
    /// An unavailable neighbour counts 0.
    /// </summary>
    private int TxSizeContext(TransformSize maxSize)
    {
        var maxWidth = LogScale.Exponent(maxSize);
        var maxHeight = LogScale.Mantissa(maxSize);
        var aboveWidth = availableUp ? LogScale.Exponent(TxSizeAt(blockRow - 1, blockCol)) : 0;
        var leftHeight = availableLeft ? LogScale.Mantissa(TxSizeAt(blockRow, blockCol - 1)) : 0;
        return (aboveWidth >= maxWidth ? 1 : 0) + (leftHeight >= maxHeight ? 1 : 0);
    }

    private void DecodeResidual()
    {
        const int firstPlane = 0;
        const int lastPlane = 2;
        ForEachTransformBlock(firstPlane, lastPlane, ReconstructTransformBlock);
    }

    /// <summary>
    /// Calls action for each transform block of the current block in coding order. Blocks wider or
    /// taller than 64 are walked in 64x64 chunks, with luma before chroma inside each chunk and
    /// transform blocks in raster order within a plane. action receives the plane, the block's
    /// plane-pixel origin, the transform size, and the transform block's column and row in plane
    /// 4x4 units from that origin, chunk offset included. Planes outside firstPlane..lastPlane, or
    /// with no subsampled size, are skipped.
    /// </summary>
    private void ForEachTransformBlock(int firstPlane, int lastPlane, Action<int, int, int, TransformSize, int, int> action)
    {
        var mask = sequenceHeader.Use128x128Superblock ? 31 : 15;
        var blocksWide = Math.Max(1, Av1Partition.Width(blockSize) >> 6);
        var blocksHigh = Math.Max(1, Av1Partition.Height(blockSize) >> 6);
        var stepSize = blocksWide > 1 || blocksHigh > 1 ? Av1BlockSize.Block64x64 : blockSize;
        for (var by = 0; by < blocksHigh; by++)
        {
            for (var bx = 0; bx < blocksWide; bx++)
            {
                var row = blockRow + (by << 4);
                var col = blockCol + (bx << 4);
                superblockRow4 = row & mask;
                superblockColumn4 = col & mask;
                for (var plane = 0; plane < 1 + (hasChroma ? 1 : 0) * 2; plane++)
                {
                    if (plane < firstPlane || plane > lastPlane)
                    {
                        continue;
                    }

                    // Lossless frames use 4x4 throughout; otherwise the size comes from
                    // PlaneTxSize.
                    var size = frameHeader.CodedLossless ? TransformSize.Tx4x4 : PlaneTxSize(plane);
                    var stepX = LogScale.Exponent(size) >> 2;
                    var stepY = LogScale.Mantissa(size) >> 2;
                    var planeSize = SubsampledSize(stepSize, plane);
                    if (planeSize is null)
                    {
                        continue;
                    }

                    var width4 = Av1Partition.Width4(planeSize.Value);
                    var height4 = Av1Partition.Height4(planeSize.Value);
                    var ssx = plane > 0 ? subsamplingX : 0;
                    var ssy = plane > 0 ? subsamplingY : 0;
                    var baseX = (blockCol >> ssx) * 4;
                    var baseY = (blockRow >> ssy) * 4;
                    for (var y4 = 0; y4 < height4; y4 += stepY)
                    {
                        for (var x4 = 0; x4 < width4; x4 += stepX)
                        {
                            action(plane, baseX, baseY, size, x4 + (bx << 4 >> ssx), y4 + (by << 4 >> ssy));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Luma uses the coded txSize. Chroma uses the largest transform for its subsampled block, with
    /// any 64-sample side cut to 32: 16x64 becomes 16x32, 64x16 becomes 32x16, and the others
    /// become 32x32.
    /// </summary>
    private TransformSize PlaneTxSize(int plane)
    {
        if (plane == 0)
        {
            return txSize;
        }

        var planeSize = SubsampledSize(blockSize, plane).GetValueOrDefault();
        var size = maxTxSizes[(int)planeSize];
        if (LogScale.Exponent(size) == 64 || LogScale.Mantissa(size) == 64)
        {
            if (LogScale.Exponent(size) == 16)
            {
                return TransformSize.Tx16x32;
            }

            return LogScale.Mantissa(size) == 16 ? TransformSize.Tx32x16 : TransformSize.Tx32x32;
        }

        return size;
    }

    /// <summary>
    /// Plane 0 reads column 0 of the table, which holds the size unchanged.
    /// </summary>
    private Av1BlockSize? SubsampledSize(Av1BlockSize size, int plane)
    {
        var ssx = plane > 0 ? subsamplingX : 0;
        var ssy = plane > 0 ? subsamplingY : 0;
        var result = subsampledSizes[(int)size][(ssx * 2) + ssy];
        return result >= 0 ? (Av1BlockSize)result : null;
    }

    /// <summary>
    /// Converts a transform block's plane 4x4 offsets into plane pixels, luma 4x4 positions
    /// (shifting back by subsampling) and superblock-relative positions (mask 31 with 128-wide
    /// superblocks, 15 otherwise). For example, 4:2:0 chroma at x 40 gives column4 20, and
    /// superblock column 4 with 64-wide superblocks. The region is Available when its top-left
    /// sample lies in the plane.
    /// </summary>
    private BlockRegion Region(int plane, int baseX, int baseY, TransformSize size, int column, int row)
    {
        var x = baseX + (4 * column);
        var y = baseY + (4 * row);
        var ssx = plane > 0 ? subsamplingX : 0;
        var ssy = plane > 0 ? subsamplingY : 0;
        var row4 = y << ssy >> 2;
        var column4 = x << ssx >> 2;
        var mask = sequenceHeader.Use128x128Superblock ? 31 : 15;
        var width4 = LogScale.Exponent(size) >> 2;
        var height4 = LogScale.Mantissa(size) >> 2;
        var planeWidth = miCols * 4 >> ssx;
        var planeHeight = miRows * 4 >> ssy;
        return new BlockRegion(x < planeWidth && y < planeHeight, x, y, row4, column4, row4 & mask, column4 & mask, width4, height4, planeWidth, planeHeight);
    }

    /// <summary>
    /// Left and above are available when the block's neighbour lies in the tile, or when the
    /// transform block is not in the block's first column or row. Above-right and below-left come
    /// from the availability grid just past the transform block's top-right and bottom-left
    /// corners.
    /// </summary>
    private (bool Left, bool Above, bool AboveRight, bool BelowLeft) Neighbors(int plane, BlockRegion region, int column, int row)
    {
        var ssx = plane > 0 ? subsamplingX : 0;
        var ssy = plane > 0 ? subsamplingY : 0;
        return ((plane == 0 ? availableLeft : availableLeftChroma) || column > 0, (plane == 0 ? availableUp : availableUpChroma) || row > 0,
            IsAvailable(plane, (region.SuperblockRow4 >> ssy) - 1, (region.SuperblockColumn4 >> ssx) + region.Width4), IsAvailable(plane, (region.SuperblockRow4 >> ssy) + region.Height4,
                (region.SuperblockColumn4 >> ssx) - 1));
    }

    /// <summary>
    /// Sets or clears the availability cells a transform block covers; cells outside the grid are
    /// skipped.
    /// </summary>
    private void SetAvailable(int plane, BlockRegion region, bool value)
    {
        var ssx = plane > 0 ? subsamplingX : 0;
        var ssy = plane > 0 ? subsamplingY : 0;
        for (var r = 0; r < region.Height4; r++)
        {
            for (var c = 0; c < region.Width4; c++)
            {
                var grid = availability[plane];
                var gridRow = (region.SuperblockRow4 >> ssy) + r + 1;
                var gridCol = (region.SuperblockColumn4 >> ssx) + c + 1;
                if (gridRow >= 0 && gridRow < grid.Length && gridCol >= 0 && gridCol < grid[gridRow].Length)
                {
                    grid[gridRow][gridCol] = value;
                }
            }
        }
    }

    /// <summary>
    /// Predicts one transform block into the planes and adds CfL for chroma when it is active.
    /// Unless the block is skipped or its coded length is zero, it then adds the
    /// inverse-transformed residual. Afterwards its cells become available to later neighbours, and
    /// its size is stored for deblocking.
    /// </summary>
    private void ReconstructTransformBlock(int plane, int baseX, int baseY, TransformSize size, int column, int row)
    {
        var region = Region(plane, baseX, baseY, size, column, row);
        if (!region.Available)
        {
            return;
        }

        var x = region.X;
        var y = region.Y;
        var row4 = region.Row4;
        var column4 = region.Column4;
        var sbRow4 = region.SuperblockRow4;
        var sbColumn4 = region.SuperblockColumn4;
        var width4 = region.Width4;
        var height4 = region.Height4;
        var planeWidth = region.PlaneWidth;
        var planeHeight = region.PlaneHeight;
        var ssx = plane > 0 ? subsamplingX : 0;
        var ssy = plane > 0 ? subsamplingY : 0;
        var cfl = plane > 0 && CflActive;
        var mode = plane == 0 ? yMode : (cfl ? Av1IntraMode.Dc : uvMode);
        var (left, above, aboveRight, belowLeft) = Neighbors(plane, region, column, row);
        Predict(plane, x, y, left, above, aboveRight, belowLeft, mode, size, planeWidth - 1, planeHeight - 1);
        if (cfl)
        {
            ApplyCfl(plane, x, y, size);
        }

        // Records where this luma transform block ends; chroma CfL later clamps luma reads below
        // it.
        if (plane == 0)
        {
            maxLumaX = x + (width4 * 4);
            maxLumaY = y + (height4 * 4);
        }

        int[] levels;
        TransformKind kind;
        // When choosing, CodeCoefficients quantizes against the prediction just written into the
        // plane.
        if (!skip && CodeCoefficients(plane, x, y, size, out levels, out kind) > 0)
        {
            Reconstruct(plane, x, y, size, levels, kind);
        }

        for (var r = 0; r < height4; r++)
        {
            for (var c = 0; c < width4; c++)
            {
                MarkAvailable(plane, (sbRow4 >> ssy) + r, (sbColumn4 >> ssx) + c);
                StorePlaneTxSize(plane, (row4 >> ssy) + r, (column4 >> ssx) + c, size);
            }
        }
    }

    /// <summary>
    /// Writes the computed prediction row by row into the plane; filter intra applies to luma only.
    /// </summary>
    private void Predict(int plane, int x, int y, bool haveLeft, bool haveAbove, bool haveAboveRight, bool haveBelowLeft, Av1IntraMode mode, TransformSize size, int maxX,
        int maxY)
    {
        var width = LogScale.Exponent(size);
        var height = LogScale.Mantissa(size);
        var prediction = ComputePrediction(plane, x, y, haveLeft, haveAbove, haveAboveRight, haveBelowLeft, mode, plane == 0 ? angleDeltaY : angleDeltaUv, plane == 0 && useFilterIntra, size, maxX, maxY);
        var target = planes[plane];
        for (var r = 0; r < height; r++)
        {
            for (var c = 0; c < width; c++)
            {
                target.SetSample(x + c, y + r, prediction[(r * width) + c]);
            }
        }
    }

    /// <summary>
    /// Builds the above row and left column, each width + height long, plus the corner sample, and
    /// hands them to Av1IntraPrediction. A missing edge borrows the other edge's nearest sample;
    /// when both are missing, midpoint values are used: for 8-bit, 127 above, 129 left and 128 for
    /// the corner. Reads along an edge stop at the last allowed sample and repeat it. That limit is
    /// twice the size when above-right or below-left is available, and never goes past maxX or
    /// maxY.
    /// </summary>
    private int[] ComputePrediction(int plane, int x, int y, bool haveLeft, bool haveAbove, bool haveAboveRight, bool haveBelowLeft, Av1IntraMode mode, int angleDelta,
        bool filterIntra, TransformSize size, int maxX, int maxY)
    {
        var width = LogScale.Exponent(size);
        var height = LogScale.Mantissa(size);
        var length = width + height;
        var source = planes[plane];
        var middle = 1 << bitDepth - 1;
        var aboveRow = new int[length];
        var leftColumn = new int[length];
        if (!haveAbove & haveLeft)
        {
            Array.Fill(aboveRow, source.At(x - 1, y));
        }
        else if (!haveAbove)
        {
            Array.Fill(aboveRow, middle - 1);
        }
        else
        {
            var lastX = Math.Min(maxX, x + (haveAboveRight ? 2 * width : width) - 1);
            for (var i = 0; i < length; i++)
            {
                aboveRow[i] = source.At(Math.Min(lastX, x + i), y - 1);
            }
        }

        if (!haveLeft & haveAbove)
        {
            Array.Fill(leftColumn, source.At(x, y - 1));
        }
        else if (!haveLeft)
        {
            Array.Fill(leftColumn, middle + 1);
        }
        else
        {
            var lastY = Math.Min(maxY, y + (haveBelowLeft ? 2 * height : height) - 1);
            for (var i = 0; i < length; i++)
            {
                leftColumn[i] = source.At(x - 1, Math.Min(lastY, y + i));
            }
        }

        int corner = haveAbove && haveLeft ? source.At(x - 1, y - 1) : haveAbove ? source.At(x, y - 1) : haveLeft ? source.At(x - 1, y) : middle;
        if (filterIntra)
        {
            return Av1IntraPrediction.PredictFilterIntra(filterIntraMode, width, height, aboveRow, leftColumn, corner, bitDepth);
        }

        return Av1IntraPrediction.Predict(mode, width, height,
            aboveRow, leftColumn, corner, haveAbove, haveLeft,
            bitDepth, angleDelta, sequenceHeader.EnableIntraEdgeFilter, SmoothContext(plane), maxX - x + 1, maxY - y + 1);
    }

    /// <summary>
    /// Returns 1 when the above or left neighbour's mode is a smooth mode, using the UV mode for
    /// chroma. With chroma subsampling, the positions are moved so both coordinates are odd, the
    /// cells whose blocks carry chroma and so store a UV mode.
    /// </summary>
    private int SmoothContext(int plane)
    {
        var aboveSmooth = false;
        var leftSmooth = false;
        if (plane == 0 ? availableUp : availableUpChroma)
        {
            var row = blockRow - 1;
            var col = blockCol;
            if (plane > 0)
            {
                if (subsamplingX == 1 && (blockCol & 1) == 0)
                {
                    col++;
                }

                if (subsamplingY == 1 && (blockRow & 1) != 0)
                {
                    row--;
                }
            }

            aboveSmooth = IsSmooth(row, col, plane);
        }

        if (plane == 0 ? availableLeft : availableLeftChroma)
        {
            var row = blockRow;
            var col = blockCol - 1;
            if (plane > 0)
            {
                if (subsamplingX == 1 && (blockCol & 1) != 0)
                {
                    col--;
                }

                if (subsamplingY == 1 && (blockRow & 1) == 0)
                {
                    row++;
                }
            }

            leftSmooth = IsSmooth(row, col, plane);
        }

        return aboveSmooth || leftSmooth ? 1 : 0;
    }

    private bool IsSmooth(int row, int col, int plane)
    {
        var mode = plane == 0 ? YModeAt(row, col) : UvModeAt(row, col);
        return mode is Av1IntraMode.Smooth or Av1IntraMode.SmoothVertical or Av1IntraMode.SmoothHorizontal;
    }

    /// <summary>
    /// Adds the scaled luma term to the prediction already in the plane and clamps to the sample
    /// range; alpha is cflAlphaU for plane 1 and cflAlphaV otherwise.
    /// </summary>
    private void ApplyCfl(int plane, int x, int y, TransformSize size)
    {
        var width = LogScale.Exponent(size);
        var height = LogScale.Mantissa(size);
        var alpha = plane == 1 ? cflAlphaU : cflAlphaV;
        var target = planes[plane];
        var luma = CflLumaAverage(x, y, size);
        var maxValue = (1 << bitDepth) - 1;
        for (var r = 0; r < height; r++)
        {
            for (var c = 0; c < width; c++)
            {
                var sample = target.At(x + c, y + r);
                target.SetSample(x + c, y + r, Math.Clamp(sample + ScaleCfl(alpha, luma[(r * width) + c]), 0, maxValue));
            }
        }
    }

    /// <summary>
    /// alpha·luma / 64, rounded half away from zero: alpha −3 and luma 50 give −((150 + 32)
    /// &gt;&gt; 6) = −2.
    /// </summary>
    private static int ScaleCfl(int alpha, int luma)
    {
        return (int)RoundShiftSigned((long)alpha * luma, 6);
    }

    /// <summary>
    /// Builds the CfL luma term for a chroma block. Each chroma sample sums its covering luma
    /// samples and shifts by 3 − ssx − ssy, giving eight times their mean for any subsampling (for
    /// 4:2:0, four samples shifted by 1). The block mean is then subtracted. Luma positions are
    /// clamped below maxLumaX and maxLumaY, so samples past the reconstructed luma repeat the last
    /// available ones. The mean uses a rounded shift by log2 of the sample count.
    /// </summary>
    private int[] CflLumaAverage(int x, int y, TransformSize size)
    {
        var width = LogScale.Exponent(size);
        var height = LogScale.Mantissa(size);
        var luma = planes[0];
        var result = new int[width * height];
        var sum = 0L;
        for (var r = 0; r < height; r++)
        {
            var lumaY = y + r << subsamplingY;
            lumaY = Math.Min(lumaY, maxLumaY - (1 << subsamplingY));
            for (var c = 0; c < width; c++)
            {
                var lumaX = x + c << subsamplingX;
                lumaX = Math.Min(lumaX, maxLumaX - (1 << subsamplingX));
                var total = 0;
                for (var dy = 0; dy <= subsamplingY; dy++)
                {
                    for (var dx = 0; dx <= subsamplingX; dx++)
                    {
                        total += luma.At(lumaX + dx, lumaY + dy);
                    }
                }

                var value = total << 3 - subsamplingX - subsamplingY;
                result[(r * width) + c] = value;
                sum += value;
            }
        }

        var shift = LogScale.ExponentLog2(size) + LogScale.MantissaLog2(size);
        var average = (int)RoundShift(sum, shift);
        for (var i = 0; i < result.Length; i++)
        {
            result[i] -= average;
        }

        return result;
    }

    /// <summary>
    /// Codes one transform block's coefficients through BlockCoder.CodeBlock and returns the
    /// result's Length; zero means nothing is added. When choosing, QuantizeResidual's levels are
    /// passed as the target. The callback, run inside CodeBlock, codes the luma transform type and
    /// reports the kind from ComputeTxType, and that captured kind is what Reconstruct inverts.
    /// </summary>
    private int CodeCoefficients(int plane, int x, int y, TransformSize size, out int[] levels, out TransformKind kind)
    {
        var column4 = x >> 2;
        var row4 = y >> 2;
        var planeBlock = SubsampledSize(blockSize, plane).GetValueOrDefault();
        var blockWidth = Av1Partition.Width(planeBlock);
        var blockHeight = Av1Partition.Height(planeBlock);
        int[]? target = null;
        if (options is not null)
        {
            target = QuantizeResidual(plane, x, y, size, column4, row4);
        }

        var chosen = TransformKind.DctDct;
        var result = BlockCoder.CodeBlock(coder, quantizer, coefficientContext, plane, column4, row4, size, TransformKind.DctDct, blockWidth, blockHeight, () =>
        {
            if (plane == 0)
            {
                DecodeTxType(column4, row4, size);
            }

            chosen = ComputeTxType(plane, size, column4, row4);
            return chosen;
        }, target);
        levels = result.Levels;
        kind = chosen;
        return result.Length;
    }

    /// <summary>
    /// Codes the luma transform type where the set and base q index allow one, otherwise uses
    /// DctDct, and stores it over the transform's cells for TxTypeAt. The CDF depends on the set,
    /// on LogScale.Minimum of the size and on the intra direction, with filter intra mapped to a
    /// direction. A preferred kind not in the set is sent as symbol 0.
    /// </summary>
    private void DecodeTxType(int column4, int row4, TransformSize size)
    {
        var set = TxSetFor(size);
        var kind = TransformKind.DctDct;
        if (TxTypeCoded(size))
        {
            var intraDir = useFilterIntra ? filterIntraModeToIntraMode[filterIntraMode] : yMode;
            var category = (int)LogScale.Minimum(size);
            var kinds = set == 1 ? txTypeSet1 : txTypeSet2;
            var preferred = Math.Max(0, Array.IndexOf(kinds, preferredTxType));
            var symbol = set == 1
                ? coder.WriteSymbol(cdf.IntraTxTypeSet1[category][(int)intraDir], preferred)
                : coder.WriteSymbol(cdf.IntraTxTypeSet2[category][(int)intraDir], preferred);
            kind = kinds[symbol];
        }

        var width4 = LogScale.Exponent(size) >> 2;
        var height4 = LogScale.Mantissa(size) >> 2;
        for (var c = 0; c < width4; c++)
        {
            for (var r = 0; r < height4; r++)
            {
                Store(row4 + r, column4 + c, txTypes, kind);
            }
        }
    }

    /// <summary>
    /// A type is coded only in a non-zero set and when the base q index is above 0.
    /// </summary>
    private bool TxTypeCoded(TransformSize size)
    {
        return TxSetFor(size) > 0 && frameHeader.BaseQIdx > 0;
    }

    /// <summary>
    /// Lossless blocks and sizes whose LogScale.Maximum exceeds 3 use DctDct. Luma reads the stored
    /// type. Chroma maps its mode (Cfl when active) through modeToTxType and falls back to DctDct
    /// if that kind is not in the set.
    /// </summary>
    private TransformKind ComputeTxType(int plane, TransformSize size, int column4, int row4)
    {
        if (frameHeader.CodedLossless || (int)LogScale.Maximum(size) > 3)
        {
            return TransformKind.DctDct;
        }

        if (plane == 0)
        {
            return TxTypeAt(row4, column4);
        }

        var set = TxSetFor(size);
        var kind = modeToTxType[(int)(CflActive ? Av1IntraMode.Cfl : uvMode)];
        return txTypeInSet[set][(int)kind] ? kind : TransformKind.DctDct;
    }

    /// <summary>
    /// Set 0, where no type is coded, when LogScale.Maximum is 3 or more; set 2 for a reduced set
    /// or a LogScale.Minimum of 2; otherwise set 1.
    /// </summary>
    private int TxSetFor(TransformSize size)
    {
        var minimum = (int)LogScale.Minimum(size);
        var maximum = (int)LogScale.Maximum(size);
        if (maximum > 3)
        {
            return 0;
        }

        if (maximum == 3)
        {
            return 0;
        }

        if (frameHeader.ReducedTxSet || minimum == 2)
        {
            return 2;
        }

        return 1;
    }

    /// <summary>
    /// Dequantizes the levels and places them in the top-left of a full-size coefficient array; at
    /// most 32x32 are coded, and the rest stays zero. It then inverse transforms and adds the
    /// residual to the prediction in the plane, clamping to the sample range.
    /// </summary>
    private void Reconstruct(int plane, int x, int y, TransformSize size, int[] levels, TransformKind kind)
    {
        var width = LogScale.Exponent(size);
        var height = LogScale.Mantissa(size);
        var codedWidth = Math.Min(32, width);
        var codedHeight = Math.Min(32, height);
        var (dcIndex, acIndex) = QIndices(plane);
        var dequantized = Av1Dequantization.Dequantize(levels, width, height, dcIndex, acIndex, bitDepth);
        var coefficients = new long[width * height];
        for (var r = 0; r < codedHeight; r++)
        {
            for (var c = 0; c < codedWidth; c++)
            {
                coefficients[(r * width) + c] = dequantized[(r * codedWidth) + c];
            }
        }

        var residual = InverseTransform.InverseTransform2D(coefficients, size, kind, bitDepth, frameHeader.CodedLossless);
        var flipRows = InverseTransform.UsesIdentityRow(kind);
        var flipColumns = InverseTransform.UsesIdentityColumn(kind);
        var maxValue = (1 << bitDepth) - 1;
        var target = planes[plane];
        for (var r = 0; r < height; r++)
        {
            for (var c = 0; c < width; c++)
            {
                var targetX = flipColumns ? width - c - 1 : c;
                var targetY = flipRows ? height - r - 1 : r;
                var value = target.At(x + targetX, y + targetY) + residual[(r * width) + c];
                target.SetSample(x + targetX, y + targetY, (int)Math.Clamp(value, 0L, maxValue));
            }
        }
    }

    /// <summary>
    /// DC and AC quantizer indices per plane: the base q index plus the header deltas; luma AC has
    /// no delta.
    /// </summary>
    private (int DcQ, int AcQ) QIndices(int plane)
    {
        var baseIndex = frameHeader.BaseQIdx;
        return plane switch
        {
            0 => (baseIndex + frameHeader.DeltaQYDc, baseIndex),
            1 => (baseIndex + frameHeader.DeltaQUDc, baseIndex + frameHeader.DeltaQUAc),
            _ => (baseIndex + frameHeader.DeltaQVDc, baseIndex + frameHeader.DeltaQVAc)
        };
    }

    /// <summary>
    /// Directional modes are the enum range from Vertical to Directional67.
    /// </summary>
    private static bool IsDirectional(Av1IntraMode mode)
    {
        return mode >= Av1IntraMode.Vertical && mode <= Av1IntraMode.Directional67;
    }

    /// <summary>
    /// Smallest r with 2^r ≥ value: 16 gives 4, 3 gives 2, 1 gives 0.
    /// </summary>
    private static int CeilLog2(int value)
    {
        var result = 0;
        while (1 << result < value)
        {
            result++;
        }

        return result;
    }

    /// <summary>
    /// Right shift rounding halves up: (5, 1) gives 3.
    /// </summary>
    private static long RoundShift(long value, int shift)
    {
        return shift > 0 ? value + (1L << shift - 1) >> shift : value;
    }

    /// <summary>
    /// Rounds the magnitude, so (−5, 1) gives −3.
    /// </summary>
    private static long RoundShiftSigned(long value, int shift)
    {
        return value < 0 ? -RoundShift(-value, shift) : RoundShift(value, shift);
    }

    /// <summary>
    /// Writes a per-cell grid; positions outside the frame are ignored.
    /// </summary>
    private void Store<T>(int row, int col, T[] grid, T value)
    {
        if (row >= 0 && row < miRows && col >= 0 && col < miCols)
        {
            grid[(row * miCols) + col] = value;
        }
    }

    /// <summary>
    /// Reads a per-cell grid, returning fallback outside the frame.
    /// </summary>
    private T Load<T>(int row, int col, T[] grid, T fallback)
    {
        return row >= 0 && row < miRows && col >= 0 && col < miCols ? grid[(row * miCols) + col] : fallback;
    }

    private Av1IntraMode YModeAt(int row, int col)
    {
        return Load(row, col, yModes, Av1IntraMode.Dc);
    }

    private Av1IntraMode UvModeAt(int row, int col)
    {
        return Load(row, col, uvModes, Av1IntraMode.Dc);
    }

    /// <summary>
    /// Outside the frame, a neighbour counts as 64x64 for the partition context.
    /// </summary>
    private Av1BlockSize BlockSizeAt(int row, int col)
    {
        return Load(row, col, blockSizes, Av1BlockSize.Block64x64);
    }

    private bool SkipAt(int row, int col)
    {
        return Load(row, col, skips, false);
    }

    private TransformSize TxSizeAt(int row, int col)
    {
        return Load(row, col, txSizes, TransformSize.Tx4x4);
    }

    private TransformKind TxTypeAt(int row, int col)
    {
        return Load(row, col, txTypes, TransformKind.DctDct);
    }

    /// <summary>
    /// Encode's result: the tile payloads in raster order and the FrameDecoder holding the
    /// unfiltered reconstruction, which DecodeWithHeader can filter.
    /// </summary>
    internal readonly record struct TileEncodeResult(IReadOnlyList<byte[]> Bitstream, FrameDecoder Decoder);
}
