/*
 * Chooses and codes a frame through the shared tile path, and applies the in-loop filters to the
 * reconstruction. Encode runs DecodeTile over every tile with a prediction options object set.
 * That object makes the partition, mode and coefficient steps take preferred values from
 * ChoosePartition, ChooseModes and QuantizeResidual, and each choice weighs SATD distortion
 * against scaled symbol bit costs. Restoration unit syntax is coded through the same ISymbolCoder,
 * with subexponential values relative to per-plane running references. PostFilter deblocks in
 * place, runs CDEF into a copy and writes loop restoration back into the planes; DecodeWithHeader
 * runs it under a temporary header and then puts the planes back. The trial routines share the
 * block and availability fields with real coding, and they restore what they change.
 */
using System;
using System.Collections.Generic;
using App.Vp8Codec;

namespace Transforms;

internal sealed partial class FrameDecoder
{
    /// <summary>
    /// One FrameDecoder is shared by all tiles, so the reconstructed planes and the per-4x4 grids
    /// carry across tiles. Each tile gets a fresh SymbolEncoder, and its finished bytes are
    /// collected in raster order. PostFilter is not run here, so the returned decoder's Planes hold
    /// the unfiltered reconstruction.
    /// </summary>
    internal static TileEncodeResult Encode(
        AlnoTo.Imaging.Av1SequenceHeader sequence,
        AlnoTo.Imaging.Av1FrameHeader frame,
        PredictionOptions predictionOptions)
    {
        // Setting options switches DecodePartition, DecodeIntraFrameModeInfo and CodeCoefficients
        // onto their choosing branches.
        var decoder = new FrameDecoder(sequence, frame) { options = predictionOptions };
        var tiles = new List<byte[]>(frame.TileCols * frame.TileRows);
        for (var tileRow = 0; tileRow < frame.TileRows; tileRow++)
        {
            for (var tileCol = 0; tileCol < frame.TileCols; tileCol++)
            {
                var encoder = new SymbolEncoder(frame.DisableCdfUpdate);
                // The tile index follows raster order: for example, row 1 and column 2 with 4 tile
                // columns give index 6.
                decoder.DecodeTile(encoder, new AlnoTo.Imaging.Av1TileData(tileRow * frame.TileCols + tileCol, tileRow, tileCol, 0, 0));
                tiles.Add(encoder.Finish());
            }
        }

        return new TileEncodeResult(tiles, decoder);
    }

    /// <summary>
    /// Runs the in-loop filters under a different frame header without keeping their effect. The
    /// samples are cloned first, the header is swapped, and the filtered planes are copied out. The
    /// finally block then restores both the header and the samples, even if filtering throws.
    /// Repeated calls with different filter settings therefore all start from the same unfiltered
    /// reconstruction.
    /// </summary>
    internal AlnoTo.Imaging.Av1FramePlane[] DecodeWithHeader(AlnoTo.Imaging.Av1FrameHeader header)
    {
        var saved = new int[planeCount][];
        for (var plane = 0; plane < planeCount; plane++)
        {
            saved[plane] = (int[])planes[plane].Samples.Clone();
        }

        var previousHeader = frameHeader;
        frameHeader = header;
        try
        {
            PostFilter();
            var result = new AlnoTo.Imaging.Av1FramePlane[planeCount];
            for (var plane = 0; plane < planeCount; plane++)
            {
                result[plane] = new AlnoTo.Imaging.Av1FramePlane(planes[plane].Width, planes[plane].Height);
                Array.Copy(planes[plane].Samples, result[plane].Samples, result[plane].Samples.Length);
            }

            return result;
        }
        finally
        {
            frameHeader = previousHeader;
            for (var plane = 0; plane < planeCount; plane++)
            {
                Array.Copy(saved[plane], planes[plane].Samples, saved[plane].Length);
            }
        }
    }

    /// <summary>
    /// Exposes the live plane array, not a copy; after DecodeWithHeader it holds the unfiltered
    /// samples again.
    /// </summary>
    internal AlnoTo.Imaging.Av1FramePlane[] Planes => planes;

    /// <summary>
    /// Gives the partition the choosing path wants for one node. A fresh plan is built when the
    /// recursion is at superblock size, or when no plan exists, so each superblock is planned from
    /// its top node before its children ask. Sub-8x8 sizes and nodes with a half outside the frame
    /// get fixed answers, and a node missing from the plan defaults to Split.
    /// </summary>
    private AlnoTo.Imaging.Av1PartitionType ChoosePartition(int row, int col, AlnoTo.Imaging.Av1BlockSize size, bool hasRows,
        bool hasCols)
    {
        if (size == superblockSize || partitionDecisions is null)
        {
            PlanPartitions(row, col);
        }

        if (size < AlnoTo.Imaging.Av1BlockSize.Block8x8)
        {
            return AlnoTo.Imaging.Av1PartitionType.None;
        }

        if (!hasRows || !hasCols)
        {
            return AlnoTo.Imaging.Av1PartitionType.Split;
        }

        return partitionDecisions!.TryGetValue((row, col, size), out var decision) ? decision : AlnoTo.Imaging.Av1PartitionType.Split;
    }

    /// <summary>
    /// Replaces the decision table and searches the whole superblock. The source is copied into the
    /// working planes first, so trial predictions read source samples for neighbours inside the
    /// superblock that are not yet reconstructed.
    /// </summary>
    private void PlanPartitions(int row, int col)
    {
        partitionDecisions = new Dictionary<(int row, int column, AlnoTo.Imaging.Av1BlockSize size), AlnoTo.Imaging.Av1PartitionType>();
        CopySource(row, col, superblockSize4, superblockSize4);
        EvaluatePartition(row, col, superblockSize);
    }

    /// <summary>
    /// Recursively compares keeping a block against splitting it. Keeping costs the block's best
    /// luma cost plus partition symbol 0; splitting costs symbol 3 plus the four quadrants' best
    /// costs. The cheaper option is recorded in partitionDecisions and its cost returned. Quadrants
    /// that start outside the frame cost 0. Only keep or split is weighed, and a tie keeps the
    /// block.
    /// </summary>
    private double EvaluatePartition(int row, int col, AlnoTo.Imaging.Av1BlockSize size)
    {
        if (row >= miRows || col >= miCols)
        {
            return 0d;
        }

        var half4 = AlnoTo.Imaging.Av1Partition.Width4(size) >> 1;
        var hasRows = row + half4 < miRows;
        var hasCols = col + half4 < miCols;
        var scale = options!.Scale;
        // A block can be kept only when both halves lie inside the frame, or when it is below 8x8,
        // where no partition symbol is coded. Splitting needs at least 8x8 and a size above
        // options.BlockSize, so children never go below that size through a free choice.
        var canKeep = size < AlnoTo.Imaging.Av1BlockSize.Block8x8 || (hasRows && hasCols);
        var canSplit = size >= AlnoTo.Imaging.Av1BlockSize.Block8x8 && size > options.BlockSize;
        var up = IsInsideTile(row - 1, col);
        var left = IsInsideTile(row, col - 1);
        // double.MaxValue marks an option that is not allowed, so the other option wins the
        // comparison.
        double keepCost = double.MaxValue;
        if (canKeep)
        {
            keepCost = EvaluateBlock(row, col, size);
            if (size >= AlnoTo.Imaging.Av1BlockSize.Block8x8)
            {
                keepCost += scale * SymbolCost(PartitionCdf(row, col, size, up, left), 0);
            }
        }

        var splitCost = double.MaxValue;
        // Splitting is forced when keeping is not allowed, even at the minimum size.
        if (canSplit || !canKeep)
        {
            var sub = AlnoTo.Imaging.Av1Partition.Subsize(AlnoTo.Imaging.Av1PartitionType.Split, size).GetValueOrDefault();
            // The split symbol is charged only where the full partition symbol would be coded; at
            // frame edges the binary or implied choice adds no cost.
            splitCost = hasRows && hasCols ? scale * SymbolCost(PartitionCdf(row, col, size, up, left), 3) : 0d;
            splitCost += EvaluatePartition(row, col, sub) + EvaluatePartition(row, col + half4, sub) + EvaluatePartition(row + half4, col, sub) + EvaluatePartition(row + half4, col + half4, sub);
        }

        var decision = splitCost < keepCost ? AlnoTo.Imaging.Av1PartitionType.Split : AlnoTo.Imaging.Av1PartitionType.None;
        partitionDecisions![(row, col, size)] = decision;
        return Math.Min(splitCost, keepCost);
    }

    /// <summary>
    /// Scores keeping one block. SetBlock moves the shared block fields to it, the transform size
    /// becomes the block's largest (4x4 when lossless), and the best luma mode cost is returned.
    /// The shared block state is left pointing at this block.
    /// </summary>
    private double EvaluateBlock(int row, int col, AlnoTo.Imaging.Av1BlockSize size)
    {
        SetBlock(row, col, size);
        txSize = frameHeader.CodedLossless ? TransformSize.Tx4x4 : maxTxSizes[(int)size];
        return BestYMode().Cost;
    }

    /// <summary>
    /// Fills the preferred fields that DecodeIntraFrameModeInfo and DecodeTxType hand to the coder
    /// for the current block. Source samples are first copied over the block, so trial predictions
    /// of its later transform blocks read source samples. Skip and transform type are not searched:
    /// they stay false and DctDct, and both angle deltas stay zero.
    /// </summary>
    private void ChooseModes()
    {
        var width4 = AlnoTo.Imaging.Av1Partition.Width4(blockSize);
        var height4 = AlnoTo.Imaging.Av1Partition.Height4(blockSize);
        CopySource(blockRow, blockCol, width4, height4);
        preferredSkip = false;
        preferredTxType = TransformKind.DctDct;
        txSize = frameHeader.CodedLossless ? TransformSize.Tx4x4 : maxTxSizes[(int)blockSize];
        var best = BestYMode();
        preferredYMode = best.Mode;
        preferredAngleDeltaY = best.AngleDelta;
        preferredUvMode = AlnoTo.Imaging.Av1IntraMode.Dc;
        preferredAngleDeltaUv = 0;
        preferredCfl = false;
        preferredCflAlphaU = 0;
        preferredCflAlphaV = 0;
        // Chroma choices come after luma because the UV mode CDF is selected by the chosen luma
        // mode.
        if (hasChroma)
        {
            ChooseUvMode();
        }
    }

    /// <summary>
    /// Tries each candidate luma mode. The cost is the SATD of its prediction over the block's luma
    /// transform blocks plus options.Scale times the mode symbol's bits. Directional modes at 8x8
    /// and above also pay for angle-delta symbol 3, which DecodeAngleDelta maps to delta 0. The
    /// first lowest cost wins, and the returned angle delta is always 0.
    /// </summary>
    private (AlnoTo.Imaging.Av1IntraMode Mode, int AngleDelta, double Cost) BestYMode()
    {
        var scale = options!.Scale;
        var modeCdf = YModeCdf();
        var best = (AlnoTo.Imaging.Av1IntraMode.Dc, 0, double.MaxValue);
        foreach (AlnoTo.Imaging.Av1IntraMode mode in candidateModes)
        {
            var cost = PredictionCost(0, 0, mode, 0, null) + (scale * SymbolCost(modeCdf, (int)mode));
            if (IsDirectional(mode) && blockSize >= AlnoTo.Imaging.Av1BlockSize.Block8x8)
            {
                cost += scale * SymbolCost(cdf.AngleDelta[(int)mode - 1], 3);
            }

            if (cost < best.Item3)
            {
                best = (mode, 0, cost);
            }
        }

        return best;
    }

    /// <summary>
    /// Picks the chroma mode the same way over planes 1 and 2, using the CDF that
    /// DecodeIntraFrameModeInfo will use for the chosen luma mode. If CfL is allowed, an alpha is
    /// fitted per chroma plane. CfL replaces the best plain mode when DC prediction plus the luma
    /// term, plus symbol 13's bits and a constant 6 before scaling, costs less.
    /// </summary>
    private void ChooseUvMode()
    {
        var scale = options!.Scale;
        var cflAllowed = CflAllowed();
        var uvCdf = cflAllowed ? cdf.UvModeCfl[(int)preferredYMode] : cdf.UvMode[(int)preferredYMode];
        var bestCost = double.MaxValue;
        foreach (var mode in candidateModes)
        {
            var cost = PredictionCost(1, 2, mode, 0, null) + (scale * SymbolCost(uvCdf, (int)mode));
            if (IsDirectional(mode) && blockSize >= AlnoTo.Imaging.Av1BlockSize.Block8x8)
            {
                cost += scale * SymbolCost(cdf.AngleDelta[(int)mode - 1], 3);
            }

            if (cost < bestCost)
            {
                bestCost = cost;
                preferredUvMode = mode;
            }
        }

        if (!cflAllowed)
        {
            return;
        }

        var alphaU = ChooseCflAlpha(1);
        var alphaV = ChooseCflAlpha(2);
        // With both alphas zero the CfL term adds nothing to DC, so CfL is not tried.
        if (alphaU == 0 && alphaV == 0)
        {
            return;
        }

        // Each chroma plane is priced alone with its own alpha, by limiting PredictionCost to a
        // single plane.
        if (PredictionCost(1, 1, AlnoTo.Imaging.Av1IntraMode.Dc, 0, alphaU) +
            PredictionCost(2, 2, AlnoTo.Imaging.Av1IntraMode.Dc, 0, alphaV) +
            (scale * (SymbolCost(uvCdf, 13) + 6d)) < bestCost)
        {
            preferredCfl = true;
            preferredUvMode = AlnoTo.Imaging.Av1IntraMode.Dc;
            preferredCflAlphaU = alphaU;
            preferredCflAlphaV = alphaV;
        }
    }

    /// <summary>
    /// Sums the distortion of a trial prediction over the current block's transform blocks in the
    /// given plane range, without writing samples. Each transform block is marked available once
    /// priced, so later ones see it as above-right or below-left context, as reconstruction would
    /// mark it. All marks are cleared at the end, leaving the availability grid as it was. With
    /// alpha set, the CfL term is added and each sample is clamped to 0..2^bitDepth−1.
    /// </summary>
    private double PredictionCost(int firstPlane, int lastPlane, AlnoTo.Imaging.Av1IntraMode mode, int angleDelta, int? alpha)
    {
        var cost = 0d;
        var regions = new List<(int Plane, BlockRegion Region)>();
        ForEachTransformBlock(firstPlane, lastPlane, (p, baseX, baseY, size, column, row) =>
        {
            var region = Region(p, baseX, baseY, size, column, row);
            if (!region.Available)
            {
                return;
            }

            var (left, above, aboveRight, belowLeft) = Neighbors(p, region, column, row);
            var prediction = ComputePrediction(p, region.X, region.Y, left, above, aboveRight, belowLeft, mode, angleDelta, false, size,
                region.PlaneWidth - 1, region.PlaneHeight - 1);
            if (alpha is not null)
            {
                var alphaValue = alpha.Value;
                var luma = CflLumaForBlock(region.X, region.Y, size);
                var maxValue = (1 << bitDepth) - 1;
                for (var i = 0; i < prediction.Length; i++)
                {
                    prediction[i] = Math.Clamp(prediction[i] + ScaleCfl(alphaValue, luma[i]), 0, maxValue);
                }
            }

            cost += Distortion(p, region.X, region.Y, size, prediction);
            SetAvailable(p, region, true);
            regions.Add((p, region));
        });
        foreach (var entry in regions)
        {
            SetAvailable(entry.Plane, entry.Region, false);
        }

        return cost;
    }

    /// <summary>
    /// Computes the CfL luma term for a trial. The luma read limits are set to the current block's
    /// extent clipped to the frame, rather than the last reconstructed luma transform block that
    /// ReconstructTransformBlock leaves in maxLumaX and maxLumaY. The finally block restores both
    /// fields.
    /// </summary>
    private int[] CflLumaForBlock(int x, int y, TransformSize size)
    {
        var savedX = maxLumaX;
        var savedY = maxLumaY;
        maxLumaX = Math.Min(miCols * 4, blockCol * 4 + AlnoTo.Imaging.Av1Partition.Width(blockSize));
        maxLumaY = Math.Min(miRows * 4, blockRow * 4 + AlnoTo.Imaging.Av1Partition.Height(blockSize));
        if (subsamplingX == 1 && AlnoTo.Imaging.Av1Partition.Width4(blockSize) == 1)
        {
            maxLumaX = Math.Min(miCols * 4, blockCol * 4 + 4);
        }

        if (subsamplingY == 1 && AlnoTo.Imaging.Av1Partition.Height4(blockSize) == 1)
        {
            maxLumaY = Math.Min(miRows * 4, blockRow * 4 + 4);
        }

        try
        {
            return CflLumaAverage(x, y, size);
        }
        finally
        {
            maxLumaX = savedX;
            maxLumaY = savedY;
        }
    }

    /// <summary>
    /// Fits a CfL alpha for one chroma plane by least squares. Let d be the source minus the DC
    /// prediction and L the luma term; then alpha = round(64·ΣL·d / ΣL²), clamped to ±16. The
    /// factor 64 matches ScaleCfl's division by 64, so alpha·L/64 approximates d. For example, if d
    /// is half of L everywhere, alpha is 32 before clamping and 16 after. Flat luma gives zero
    /// energy and alpha 0.
    /// </summary>
    private int ChooseCflAlpha(int plane)
    {
        var source = options!.FramePlanes[plane];
        var correlation = 0d;
        var energy = 0d;
        ForEachTransformBlock(plane, plane, (p, baseX, baseY, size, column, row) =>
        {
            var region = Region(p, baseX, baseY, size, column, row);
            if (!region.Available)
            {
                return;
            }

            var (left, above, aboveRight, belowLeft) = Neighbors(p, region, column, row);
            var prediction = ComputePrediction(p, region.X, region.Y, left, above, aboveRight, belowLeft,
                AlnoTo.Imaging.Av1IntraMode.Dc, 0, false, size, region.PlaneWidth - 1, region.PlaneHeight - 1);
            var luma = CflLumaForBlock(region.X, region.Y, size);
            var width = LogScale.Exponent(size);
            for (var i = 0; i < prediction.Length; i++)
            {
                // prediction and luma are row-major with the transform width, so i splits into
                // column i % width and row i / width.
                var difference = source.At(region.X + (i % width), region.Y + (i / width)) - prediction[i];
                correlation += (double)luma[i] * difference;
                energy += (double)luma[i] * luma[i];
            }
        });

        return energy <= 0d
            ? 0
            : (int)Math.Clamp(Math.Round(64d * correlation / energy), -16d, 16d);
    }

    /// <summary>
    /// Produces the levels the coefficient coder is asked to write for one transform block. The
    /// residual is the source minus the prediction already in the planes; it is transformed, then
    /// divided by the DC or AC step. Lossless blocks return the 4x4 lifting transform output as
    /// levels, with no quantizing.
    /// </summary>
    private int[] QuantizeResidual(int plane, int x, int y, TransformSize size, int column4, int row4)
    {
        var width = LogScale.Exponent(size);
        var height = LogScale.Mantissa(size);
        var residual = Residual(plane, x, y, width, height);
        if (frameHeader.CodedLossless)
        {
            return TransformMath.LiftingTransform4x4(residual);
        }

        // Luma uses preferredTxType only where a type symbol is coded and LogScale.Maximum(size)
        // is at most 3; chroma takes ComputeTxType's kind.
        var kind = plane == 0
            ? ((int)LogScale.Maximum(size) > 3 || !TxTypeCoded(size) ? TransformKind.DctDct : preferredTxType)
            : ComputeTxType(plane, size, column4, row4);
        var coefficients = TransformMath.ForwardTransform(residual, size, kind);
        var (dcIndex, acIndex) = QIndices(plane);
        // Steps are the dequantizer's DC and AC values divided by Av1Dequantization.Denominator
        // for this transform's width and height.
        var denominator = AlnoTo.Imaging.Av1Dequantization.Denominator(width, height);
        var dcStep = (double)AlnoTo.Imaging.Av1Dequantization.DcQuant(dcIndex, bitDepth) / denominator;
        var acStep = (double)AlnoTo.Imaging.Av1Dequantization.AcQuant(acIndex, bitDepth) / denominator;
        // 1 << 7 + bitDepth parses as 1 << (7 + bitDepth), so 8-bit gives 32767. Each level is
        // capped so that level·step stays within this limit, and also at 1048575.
        var limit = (1 << 7 + bitDepth) - 1;
        var levels = new int[coefficients.Length];
        for (var i = 0; i < coefficients.Length; i++)
        {
            var step = i == 0 ? dcStep : acStep;
            var rounding = i == 0 ? options!.Bias : options!.Weight;
            // The level is floor(|c| / step + rounding), where DC adds options.Bias and AC adds
            // options.Weight. For example, c = −37, step 10 and rounding 0.5 give floor(4.2) = 4,
            // stored as −4.
            var level = (int)Math.Floor(Math.Abs(coefficients[i]) / step + rounding);
            var maxLevel = (int)Math.Min(1048575d, Math.Floor((double)limit / step));
            level = Math.Min(level, maxLevel);
            levels[i] = coefficients[i] < 0 ? -level : level;
        }

        return levels;
    }

    /// <summary>
    /// Subtracts reconstructed from source sample by sample. Coordinates past the plane's right or
    /// bottom edge repeat the last column or row.
    /// </summary>
    private int[] Residual(int plane, int x, int y, int width, int height)
    {
        var reconstructed = planes[plane];
        var source = options!.FramePlanes[plane];
        var result = new int[width * height];
        for (var r = 0; r < height; r++)
        {
            var sampleY = Math.Min(y + r, reconstructed.Height - 1);
            for (var c = 0; c < width; c++)
            {
                var sampleX = Math.Min(x + c, reconstructed.Width - 1);
                result[(r * width) + c] = source.At(sampleX, sampleY) - reconstructed.At(sampleX, sampleY);
            }
        }

        return result;
    }

    /// <summary>
    /// Copies source samples for an area given in 4x4 luma units into every working plane. Each
    /// plane converts to its own pixels with its subsampling and clips at its right and bottom
    /// edges. For example, col 16, width4 16 and ssx 1 cover chroma columns 32 to 63. Source rows
    /// are addressed with source.Width and target rows with target.Width.
    /// </summary>
    private void CopySource(int row, int col, int width4, int height4)
    {
        for (var plane = 0; plane < planeCount; plane++)
        {
            var ssx = plane > 0 ? subsamplingX : 0;
            var ssy = plane > 0 ? subsamplingY : 0;
            var target = planes[plane];
            var source = options!.FramePlanes[plane];
            var startX = col * 4 >> ssx;
            var endX = (col + width4) * 4 >> ssx;
            var startY = row * 4 >> ssy;
            var endY = (row + height4) * 4 >> ssy;
            var limitX = Math.Min(target.Width, endX);
            var limitY = Math.Min(target.Height, endY);
            for (var y = startY; y < limitY; y++)
            {
                Array.Copy(source.Samples, (y * source.Width) + startX, target.Samples, (y * target.Width) + startX, limitX - startX);
            }
        }
    }

    /// <summary>
    /// Returns half the summed 4x4 SATD between the source and a prediction over the visible part
    /// of a transform block. The block is clipped to the plane, and partial 4x4 groups at the edge
    /// repeat the last visible row or column, so no sample outside the plane is read.
    /// </summary>
    private double Distortion(int plane, int x, int y, TransformSize size, int[] prediction)
    {
        var width = LogScale.Exponent(size);
        var height = LogScale.Mantissa(size);
        var source = options!.FramePlanes[plane];
        var reconstructed = planes[plane];
        var visibleWidth = Math.Min(width, reconstructed.Width - x);
        var visibleHeight = Math.Min(height, reconstructed.Height - y);
        Span<int> block = stackalloc int[16];
        var total = 0L;
        for (var by = 0; by < visibleHeight; by += 4)
        {
            for (var bx = 0; bx < visibleWidth; bx += 4)
            {
                for (var r = 0; r < 4; r++)
                {
                    for (var c = 0; c < 4; c++)
                    {
                        var sampleRow = Math.Min(by + r, visibleHeight - 1);
                        var sampleCol = Math.Min(bx + c, visibleWidth - 1);
                        block[(r * 4) + c] = source.At(x + sampleCol, y + sampleRow) - prediction[(sampleRow * width) + sampleCol];
                    }
                }

                total += Satd4x4(block);
            }
        }

        return total / 2d;
    }

    /// <summary>
    /// Applies a 4-point Hadamard butterfly to each row and then to each column, and sums the
    /// absolute outputs. A block of all 1s gives rows of (4,0,0,0), then a single 16 after the
    /// columns, so it returns 16; Distortion halves this to 8.
    /// </summary>
    private static long Satd4x4(Span<int> block)
    {
        Span<int> rows = stackalloc int[16];
        for (var r = 0; r < 4; r++)
        {
            var sum03 = block[r * 4] + block[(r * 4) + 3];
            var sum12 = block[(r * 4) + 1] + block[(r * 4) + 2];
            var diff12 = block[(r * 4) + 1] - block[(r * 4) + 2];
            var diff03 = block[r * 4] - block[(r * 4) + 3];
            rows[r * 4] = sum03 + sum12;
            rows[(r * 4) + 1] = diff03 + diff12;
            rows[(r * 4) + 2] = sum03 - sum12;
            rows[(r * 4) + 3] = diff03 - diff12;
        }

        var total = 0L;
        for (var c = 0; c < 4; c++)
        {
            var sum03 = rows[c] + rows[12 + c];
            var sum12 = rows[4 + c] + rows[8 + c];
            var diff12 = rows[4 + c] - rows[8 + c];
            var diff03 = rows[c] - rows[12 + c];
            total += Math.Abs(sum03 + sum12) + Math.Abs(diff03 + diff12) + Math.Abs(sum03 - sum12) +
                     Math.Abs(diff03 - diff12);
        }

        return total;
    }

    /// <summary>
    /// Estimates a symbol's bits as −log2 of its probability. The CDF is read as increasing
    /// cumulative counts out of 32768, so entry symbol minus entry symbol−1 is the symbol's mass. A
    /// mass of 16384 costs 1 bit. Max(1, …) keeps a zero-mass symbol finite at 15 bits.
    /// </summary>
    private static double SymbolCost(ushort[] symbolCdf, int symbol)
    {
        var previous = symbol == 0 ? 0 : symbolCdf[symbol - 1];
        return -Math.Log2(Math.Max(1, symbolCdf[symbol] - previous) / 32768d);
    }

    /// <summary>
    /// Records the transform size used at a plane's 4x4 position for deblocking, read back by
    /// PlaneTxSizeAt. Positions or planes outside the grid are ignored. Chroma planes also use the
    /// luma stride miCols.
    /// </summary>
    private void StorePlaneTxSize(int plane, int row, int col, TransformSize size)
    {
        if (plane < 0 || plane >= planeCount)
        {
            return;
        }

        if (row < 0 || row >= miRows || col < 0 || col >= miCols)
        {
            return;
        }

        planeTxSizes[plane][(row * miCols) + col] = size;
    }

    /// <summary>
    /// Reads back a stored size with row and column clamped into the grid, so deblocking at the
    /// frame edge sees the nearest stored entry; an invalid plane gives Tx4x4.
    /// </summary>
    private TransformSize PlaneTxSizeAt(int plane, int row, int col)
    {
        if (plane < 0 || plane >= planeCount)
        {
            return TransformSize.Tx4x4;
        }

        var clampedRow = Math.Clamp(row, 0, miRows - 1);
        var clampedCol = Math.Clamp(col, 0, miCols - 1);
        return planeTxSizes[plane][(clampedRow * miCols) + clampedCol];
    }

    /// <summary>
    /// Allocates per-plane loop restoration state sized by the frame header: a unit grid from
    /// LoopRestorationSize, or a single unit when the size is absent or zero. Each unit keeps its
    /// type, six Wiener coefficients (three per pass), a self-guided set and two projection values.
    /// Each plane also keeps the running references that DecodeRestorationUnit codes against. The
    /// method reads frameHeader and planeCount, which the constructor sets first.
    /// </summary>
    private void InitRestoration()
    {
        restorationTypes = new AlnoTo.Imaging.Av1RestorationType[planeCount][];
        wienerCoefficients = new int[planeCount][][];
        sgrSets = new int[planeCount][];
        sgrXqd = new int[planeCount][][];
        restorationUnitCols = new int[planeCount];
        restorationUnitRows = new int[planeCount];
        wienerReference = new int[planeCount][][];
        sgrReference = new int[planeCount][];
        for (var plane = 0; plane < planeCount; plane++)
        {
            var ssx = plane > 0 ? subsamplingX : 0;
            var ssy = plane > 0 ? subsamplingY : 0;
            var unitSize = plane < frameHeader.LoopRestorationSize.Count ? frameHeader.LoopRestorationSize[plane] : 0;
            var rows = 1;
            var cols = 1;
            if (unitSize > 0)
            {
                // Unit counts round the plane size to the nearest whole unit; RoundPow2 first
                // rounds the subsampled size up on halves.
                rows = UnitCount(unitSize, RoundPow2(frameHeader.FrameHeight, ssy));
                cols = UnitCount(unitSize, RoundPow2(frameHeader.UpscaledWidth, ssx));
            }

            restorationUnitRows[plane] = rows;
            restorationUnitCols[plane] = cols;
            var units = rows * cols;
            restorationTypes[plane] = new AlnoTo.Imaging.Av1RestorationType[units];
            sgrSets[plane] = new int[units];
            wienerCoefficients[plane] = new int[units][];
            sgrXqd[plane] = new int[units][];
            for (var unit = 0; unit < units; unit++)
            {
                wienerCoefficients[plane][unit] = new int[6];
                sgrXqd[plane][unit] = new int[2];
            }

            wienerReference[plane] = new int[][] { new int[3], new int[3] };
            sgrReference[plane] = new int[2];
        }
    }

    /// <summary>
    /// Resets every plane's Wiener and self-guided references to the midpoint tables. DecodeTile
    /// calls it at each tile start, so every tile codes its values from the same starting point.
    /// </summary>
    private void ResetRestorationReferences()
    {
        for (var plane = 0; plane < planeCount; plane++)
        {
            for (var pass = 0; pass < 2; pass++)
            {
                sgrReference[plane][pass] = sgrprojXqdMid[pass];
                for (var tap = 0; tap < 3; tap++)
                {
                    wienerReference[plane][pass][tap] = wienerTapsMid[tap];
                }
            }
        }
    }

    /// <summary>
    /// Rounds frameSize / unitSize to the nearest integer, with a minimum of 1. With unit size 64,
    /// 100 samples give 2 units ((100 + 32) / 64), and 20 samples give 1.
    /// </summary>
    private static int UnitCount(int unitSize, int frameSize)
    {
        return Math.Max((frameSize + (unitSize >> 1)) / unitSize, 1);
    }

    /// <summary>
    /// Divides by 2^shift, rounding halves up. + binds tighter than &gt;&gt;, so this is (value +
    /// 2^(shift−1)) &gt;&gt; shift; for example, 101 with shift 1 gives 51. Shift 0 returns value
    /// unchanged.
    /// </summary>
    private static int RoundPow2(int value, int shift)
    {
        return shift > 0 ? value + (1 << shift - 1) >> shift : value;
    }

    /// <summary>
    /// Codes the restoration units that belong to one superblock, in unit raster order per plane. A
    /// unit belongs to the superblock whose span, in plane samples, contains its first sample; both
    /// ends of the span are rounded up to unit indices. For example, with unit size 64 on luma, a
    /// superblock at row 16 with height4 16 spans samples 64 to 127, which gives unit row 1 only.
    /// Nothing is coded when intra block copy is allowed, or for a plane whose frame type is None
    /// or whose unit size is not positive.
    /// </summary>
    private void DecodeRestorationUnits(int row, int col, AlnoTo.Imaging.Av1BlockSize size)
    {
        if (frameHeader.AllowIntraBlockCopy)
        {
            return;
        }

        var width4 = AlnoTo.Imaging.Av1Partition.Width4(size);
        var height4 = AlnoTo.Imaging.Av1Partition.Height4(size);
        for (var plane = 0; plane < planeCount; plane++)
        {
            if (frameHeader.FrameRestorationType[plane] == AlnoTo.Imaging.Av1RestorationType.None)
            {
                continue;
            }

            var ssx = plane > 0 ? subsamplingX : 0;
            var ssy = plane > 0 ? subsamplingY : 0;
            var unitSize = frameHeader.LoopRestorationSize[plane];
            if (unitSize <= 0)
            {
                continue;
            }

            var unitRows = restorationUnitRows[plane];
            var unitCols = restorationUnitCols[plane];
            var rowStart = (row * (4 >> ssy) + unitSize - 1) / unitSize;
            var rowEnd = Math.Min(unitRows, ((row + height4) * (4 >> ssy) + unitSize - 1) / unitSize);
            var step = 4 >> ssx;
            var colStart = (col * step + unitSize - 1) / unitSize;
            var colEnd = Math.Min(unitCols, ((col + width4) * step + unitSize - 1) / unitSize);
            for (var unitRow = rowStart; unitRow < rowEnd; unitRow++)
            {
                for (var unitCol = colStart; unitCol < colEnd; unitCol++)
                {
                    DecodeRestorationUnit(plane, unitRow, unitCol);
                }
            }
        }
    }

    /// <summary>
    /// Codes one unit's restoration type and parameters. For the Wiener and SgrProj frame types, a
    /// binary symbol chooses between that type and None; for other frame types the symbol value is
    /// cast to Av1RestorationType directly. Every parameter becomes the plane's reference for the
    /// next unit, so units must be visited in the order DecodeRestorationUnits uses.
    /// </summary>
    private void DecodeRestorationUnit(int plane, int unitRow, int unitCol)
    {
        var frameType = frameHeader.FrameRestorationType[plane];
        AlnoTo.Imaging.Av1RestorationType type;
        if (frameType == AlnoTo.Imaging.Av1RestorationType.Wiener)
        {
            type = coder.WriteSymbol(cdf.RestorationWiener, 0) == 0
                ? AlnoTo.Imaging.Av1RestorationType.None
                : AlnoTo.Imaging.Av1RestorationType.Wiener;
        }
        else if (frameType == AlnoTo.Imaging.Av1RestorationType.SgrProj)
        {
            type = coder.WriteSymbol(cdf.RestorationSgrProj, 0) != 0
                ? AlnoTo.Imaging.Av1RestorationType.SgrProj
                : AlnoTo.Imaging.Av1RestorationType.None;
        }
        else
        {
            type = (AlnoTo.Imaging.Av1RestorationType)coder.WriteSymbol(cdf.RestorationSwitchable, 0);
        }

        var unit = (unitRow * restorationUnitCols[plane]) + unitCol;
        if (unit < 0 || unit >= restorationTypes[plane].Length)
        {
            return;
        }

        restorationTypes[plane][unit] = type;
        if (type == AlnoTo.Imaging.Av1RestorationType.Wiener)
        {
            for (var pass = 0; pass < 2; pass++)
            {
                int firstTap;
                // Chroma Wiener filters have the first tap of each pass fixed at 0, and that tap
                // is not coded.
                if (plane > 0)
                {
                    firstTap = 1;
                    wienerCoefficients[plane][unit][(pass * 3) + 0] = 0;
                }
                else
                {
                    firstTap = 0;
                }

                for (var tap = firstTap; tap < 3; tap++)
                {
                    // Each tap is coded relative to the previous unit's value for the same plane,
                    // pass and tap. The upper bound is passed as max + 1 because
                    // DecodeSignedSubexp treats it as exclusive.
                    var value = DecodeSignedSubexp(wienerTapsMin[tap], wienerTapsMax[tap] + 1, wienerTapsK[tap], wienerReference[plane][pass][tap]);
                    wienerCoefficients[plane][unit][(pass * 3) + tap] = value;
                    wienerReference[plane][pass][tap] = value;
                }
            }

            return;
        }

        if (type == AlnoTo.Imaging.Av1RestorationType.SgrProj)
        {
            // The 4-bit set selects parameters through Av1LoopRestoration.Satzparameter; when its
            // first item is zero for a pass, that pass has no coded value.
            var set = (int)coder.WriteLiteral(4, 0u);
            sgrSets[plane][unit] = set;
            for (var pass = 0; pass < 2; pass++)
            {
                var radius = AlnoTo.Imaging.Av1LoopRestoration.Satzparameter(set, pass).Item1;
                var min = sgrprojXqdMin[pass];
                var max = sgrprojXqdMax[pass];
                int value;
                if (radius != 0)
                {
                    value = DecodeSignedSubexp(min, max + 1, 4, sgrReference[plane][pass]);
                }
                else
                {
                    value = 0;
                    if (pass == 1)
                    {
                        // A second pass with zero first item is derived, not coded: it is 128
                        // minus the first pass's value, which was already updated for this unit,
                        // clamped to the pass range.
                        value = Math.Clamp(128 - sgrReference[plane][0], min, max);
                    }
                }

                sgrXqd[plane][unit][pass] = value;
                sgrReference[plane][pass] = value;
            }
        }
    }

    /// <summary>
    /// Shifts the interval [low, high) and the reference to start at zero, codes the unsigned
    /// value, and shifts back. For Wiener tap 0 (−5 to 10, reference 3) this codes range 16 with
    /// reference 8.
    /// </summary>
    private int DecodeSignedSubexp(int low, int high, int k, int reference)
    {
        return DecodeUnsignedSubexp(high - low, k, reference - low) + low;
    }

    /// <summary>
    /// Recentres the coded value around the reference, so small codes mean values near it. When the
    /// reference lies in the upper half (2·reference &gt; range), it is mirrored so the recentring
    /// works from the top end.
    /// </summary>
    private int DecodeUnsignedSubexp(int range, int k, int reference)
    {
        var value = DecodeSubexp(range, k);
        return reference << 1 > range ? range - 1 - InverseRecenter(range - 1 - reference, value) : InverseRecenter(reference, value);
    }

    /// <summary>
    /// Codes a value below numSyms in growing buckets: the first holds 2^k values, and bucket i
    /// &gt; 0 holds 2^(k+i−1). Before each bucket, if the rest of the range fits in three buckets'
    /// worth, it is coded uniformly. Otherwise a flag says whether the value lies further on; if it
    /// does not, a bits-wide literal gives the offset. For example, with k 1 and numSyms 16,
    /// buckets of 2 and 2 are offered, then at mk 4 the remaining 12 values are coded uniformly.
    /// </summary>
    private int DecodeSubexp(int numSyms, int k)
    {
        var i = 0;
        var mk = 0;
        while (i < 32)
        {
            var bits = i > 0 ? k + i - 1 : k;
            var step = 1 << bits;
            if (numSyms <= mk + (3 * step))
            {
                return DecodeUniform(numSyms - mk) + mk;
            }

            if (coder.WriteBool(false))
            {
                i++;
                mk += step;
            }
            else
            {
                return (int)coder.WriteLiteral(bits, 0u) + mk;
            }
        }

        return mk;
    }

    /// <summary>
    /// Maps a code v to a value around reference. Codes above 2·reference map to themselves, even
    /// codes to reference + v/2, and odd codes to reference − (v+1)/2. With reference 5: 0→5, 1→4,
    /// 2→6, 3→3, 11→11.
    /// </summary>
    private static int InverseRecenter(int reference, int value)
    {
        if (value > 2 * reference)
        {
            return value;
        }

        return (value & 1) == 0 ? reference + (value >> 1) : reference - ((value + 1) >> 1);
    }

    /// <summary>
    /// Codes a value below count with a truncated binary code. With bits = floor(log2 count) + 1
    /// and threshold = 2^bits − count, a (bits−1)-bit value below threshold stands alone; otherwise
    /// one more bit extends it. For count 5, bits is 3 and threshold is 3: values 0 to 2 use two
    /// bits, and 3 becomes 3 or 4 with the extra bit. Counts of 0 or 1 code nothing.
    /// </summary>
    private int DecodeUniform(int count)
    {
        if (count <= 1)
        {
            return 0;
        }

        var bits = FloorLog2(count) + 1;
        var threshold = (1 << bits) - count;
        var value = (int)coder.WriteLiteral(bits - 1, 0u);
        return value < threshold ? value : (value << 1) - threshold + (coder.WriteBool(false) ? 1 : 0);
    }

    /// <summary>
    /// floor(log2 value) for positive values: for example, 5 gives 2; 0 and 1 give 0.
    /// </summary>
    private static int FloorLog2(int value)
    {
        var result = 0;
        while (value > 1)
        {
            value >>= 1;
            result++;
        }

        return result;
    }

    /// <summary>
    /// Runs the in-loop filters in order. Deblocking edits the planes in place, and ApplyCdef
    /// writes into a copy of the deblocked planes. LoopRestoration reads that copy along with the
    /// deblocked planes, then writes the result back into planes. Lossless frames and frames that
    /// allow intra block copy are left unfiltered.
    /// </summary>
    private void PostFilter()
    {
        if (frameHeader.CodedLossless || frameHeader.AllowIntraBlockCopy)
        {
            return;
        }

        Deblock();
        var filtered = ApplyCdef();
        LoopRestoration(filtered);
    }

    /// <summary>
    /// Filters all vertical edges of a plane (pass 0) before its horizontal edges (pass 1). Luma
    /// visits every 4x4 luma position; chroma visits every other one on a subsampled axis. Nothing
    /// runs when both luma levels are zero, and a chroma plane is skipped when its own level,
    /// LoopFilterLevel[1 + plane], is zero.
    /// </summary>
    private void Deblock()
    {
        if (frameHeader.LoopFilterLevel[0] == 0 && frameHeader.LoopFilterLevel[1] == 0)
        {
            return;
        }

        for (var plane = 0; plane < planeCount; plane++)
        {
            if (plane != 0 && frameHeader.LoopFilterLevel[1 + plane] == 0)
            {
                continue;
            }

            for (var pass = 0; pass < 2; pass++)
            {
                var rowStep = plane == 0 ? 1 : 1 << subsamplingY;
                var colStep = plane == 0 ? 1 : 1 << subsamplingX;
                for (var row = 0; row < miRows; row += rowStep)
                {
                    for (var col = 0; col < miCols; col += colStep)
                    {
                        DeblockEdge(plane, pass, row, col);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Filters the left edge (pass 0) or top edge (pass 1) of one 4x4 position in plane samples,
    /// four samples along its length. The edge length class is the smaller transform dimension
    /// across the edge, and it selects the filter size with the plane.
    /// </summary>
    private void DeblockEdge(int plane, int pass, int row, int col)
    {
        var ssx = plane > 0 ? subsamplingX : 0;
        var ssy = plane > 0 ? subsamplingY : 0;
        var dx = pass == 0 ? 1 : 0;
        var dy = pass == 1 ? 1 : 0;
        var x = col * 4;
        var y = row * 4;
        // Setting the low bit makes row and col the odd mi of a subsampled pair; x and y already
        // hold the even position's luma pixel origin.
        row |= ssy;
        col |= ssx;
        if (x >= frameHeader.FrameWidth || y >= frameHeader.FrameHeight)
        {
            return;
        }

        // The frame's left and top borders are not filtered as edges.
        if (pass == 0 && x == 0)
        {
            return;
        }

        if (pass == 1 && y == 0)
        {
            return;
        }

        var planeX = x >> ssx;
        var planeY = y >> ssy;
        // The block across the edge is one plane 4x4 unit back: two mi with subsampling, one
        // without.
        var previousRow = row - (dy << ssy);
        var previousCol = col - (dx << ssx);
        var size = PlaneTxSizeAt(plane, row >> ssy, col >> ssx);
        var previousSize = PlaneTxSizeAt(plane, previousRow >> ssy, previousCol >> ssx);
        // Positions inside a transform block are skipped: the plane coordinate must be a multiple
        // of the current transform's width (pass 0) or height (pass 1). For example, an 8-wide
        // transform at planeX 12 is skipped.
        if (pass == 0 ? planeX % Math.Max(1, LogScale.Exponent(size)) != 0 : planeY % Math.Max(1, LogScale.Mantissa(size)) != 0)
        {
            return;
        }

        var edgeSize = pass == 0 ? Math.Min(LogScale.Exponent(previousSize), LogScale.Exponent(size)) : Math.Min(LogScale.Mantissa(previousSize), LogScale.Mantissa(size));
        var filterSize = AlnoTo.Imaging.Av1Deblocking.Filtergroesse(edgeSize, edgeSize, plane);
        var level = FilterLevel(row, col, plane, pass);
        if (level == 0)
        {
            level = FilterLevel(previousRow, previousCol, plane, pass);
        }

        if (level <= 0)
        {
            return;
        }

        var strength = AlnoTo.Imaging.Av1Deblocking.Staerke(level, frameHeader.LoopFilterSharpness);
        var target = planes[plane];
        // Pass 0 walks down four rows of a vertical edge; pass 1 walks along four columns of a
        // horizontal edge.
        for (var i = 0; i < 4; i++)
        {
            AlnoTo.Imaging.Av1Deblocking.FiltereKante(target.Samples, target.Width, target.Height,
                planeX + (dy * i), planeY + (dx * i), dx, dy,
                filterSize, plane, strength, bitDepth);
        }
    }

    /// <summary>
    /// Picks LoopFilterLevel by pass for luma (0 for vertical edges, 1 for horizontal) and by plane
    /// + 1 for chroma. With deltas enabled, it adds LoopFilterRefDeltas[0], doubled when the level
    /// is 32 or more, and clamps to 0..63. For example, level 40 with delta −3 gives 34.
    /// </summary>
    private int FilterLevel(int row, int col, int plane, int pass)
    {
        var index = plane == 0 ? pass : plane + 1;
        var level = Math.Clamp(frameHeader.LoopFilterLevel[index], 0, 63);
        if (frameHeader.LoopFilterDeltaEnabled)
        {
            var shift = level >> 5;
            level += frameHeader.LoopFilterRefDeltas[0] << shift;
            level = Math.Clamp(level, 0, 63);
        }

        return level;
    }

    /// <summary>
    /// Returns the CDEF output as new arrays and leaves planes untouched, so every block reads
    /// deblocked input. When CDEF is disabled, the unchanged copy is returned. Blocks are visited
    /// in 8x8 steps, and each uses the index stored for its 64x64-aligned area.
    /// </summary>
    private int[][] ApplyCdef()
    {
        var filtered = new int[planeCount][];
        for (var plane = 0; plane < planeCount; plane++)
        {
            filtered[plane] = (int[])planes[plane].Samples.Clone();
        }

        if (!sequenceHeader.EnableCdef)
        {
            return filtered;
        }

        var step = AlnoTo.Imaging.Av1Partition.Width4(AlnoTo.Imaging.Av1BlockSize.Block8x8);
        // Clearing the low bits of row and col aligns them to the 64x64 area origin, where
        // DecodeCdefIndex stored the index.
        var mask = ~(AlnoTo.Imaging.Av1Partition.Width4(AlnoTo.Imaging.Av1BlockSize.Block64x64) - 1);
        for (var row = 0; row < miRows; row += step)
        {
            for (var col = 0; col < miCols; col += step)
            {
                var baseRow = row & mask;
                var baseCol = col & mask;
                var index = CdefIndexAt(baseRow, baseCol);
                CdefBlock(filtered, row, col, index);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Filters one 8x8 luma block and its chroma. An index of −1 means none was coded for the area,
    /// and a block whose four mi are all skipped is left as is. Strengths come from the header
    /// lists at this index, or 0 when a list is shorter, and are scaled by 2^(bitDepth−8).
    /// Direction and variance come from Av1Cdef.Richtungssuche on the deblocked luma.
    /// </summary>
    private void CdefBlock(int[][] filtered, int row, int col, int index)
    {
        if (index < 0)
        {
            return;
        }

        if (SkipAt(row, col) && SkipAt(row + 1, col) && SkipAt(row, col + 1) &&
            SkipAt(row + 1, col + 1))
        {
            return;
        }

        var shift = bitDepth - 8;
        var luma = planes[0];
        var direction = AlnoTo.Imaging.Av1Cdef.Richtungssuche(luma.Samples, luma.Width, luma.Height, col * 4, row * 4, bitDepth);
        var yPrimary = index < frameHeader.CdefYPrimaryStrength.Count ? frameHeader.CdefYPrimaryStrength[index] : 0;
        var ySecondary = index < frameHeader.CdefYSecondaryStrength.Count ? frameHeader.CdefYSecondaryStrength[index] : 0;
        var primary = yPrimary << shift;
        var secondary = ySecondary << shift;
        // A zero luma primary strength uses direction 0; chroma does the same with its own primary
        // strength.
        var lumaDirection = primary == 0 ? 0 : direction.Richtung;
        primary = AlnoTo.Imaging.Av1Cdef.PrimaerstaerkeNachVarianz(primary, direction.Varianz);
        var damping = frameHeader.CdefDamping + shift;
        CdefFilterPlane(filtered, 0, row, col, primary, secondary, damping, lumaDirection);
        if (planeCount == 1)
        {
            return;
        }

        var uvPrimary = index < frameHeader.CdefUvPrimaryStrength.Count ? frameHeader.CdefUvPrimaryStrength[index] : 0;
        var uvSecondary = index < frameHeader.CdefUvSecondaryStrength.Count ? frameHeader.CdefUvSecondaryStrength[index] : 0;
        var chromaPrimary = uvPrimary << shift;
        var chromaSecondary = uvSecondary << shift;
        var chromaDirection = chromaPrimary == 0 ? 0 : AlnoTo.Imaging.Av1Cdef.ChromaRichtung(subsamplingX, subsamplingY, direction.Richtung);
        // Chroma damping is one less than luma damping.
        var chromaDamping = frameHeader.CdefDamping + shift - 1;
        CdefFilterPlane(filtered, 1, row, col, chromaPrimary, chromaSecondary, chromaDamping, chromaDirection);
        CdefFilterPlane(filtered, 2, row, col, chromaPrimary, chromaSecondary, chromaDamping, chromaDirection);
    }

    /// <summary>
    /// Maps the 8x8 luma block to plane pixels (4x4 for 4:2:0 chroma), then filters from planes
    /// into filtered. The enclosing tile's bounds are passed in the same plane pixel units.
    /// </summary>
    private void CdefFilterPlane(int[][] filtered, int plane, int row, int col, int primary, int secondary, int damping, int direction)
    {
        var ssx = plane > 0 ? subsamplingX : 0;
        var ssy = plane > 0 ? subsamplingY : 0;
        var target = planes[plane];
        var x = col * 4 >> ssx;
        var y = row * 4 >> ssy;
        var width = 8 >> ssx;
        var height = 8 >> ssy;
        (int RowStart, int RowEnd, int ColumnStart, int ColumnEnd) bounds = TileBounds(row, col);
        AlnoTo.Imaging.Av1Cdef.FiltereBlock(target.Samples, filtered[plane], target.Width, target.Height,
            x, y, width, height, primary, secondary,
            damping, direction, bitDepth, (bounds.ColumnStart * 4) >> ssx, (bounds.RowStart * 4) >> ssy, (bounds.ColumnEnd * 4) >> ssx, (bounds.RowEnd * 4) >> ssy);
    }

    /// <summary>
    /// Finds the tile interval containing row and col by scanning MiRowStarts and MiColStarts; a
    /// position in no interval gets the whole frame on that axis.
    /// </summary>
    private (int RowStart, int RowEnd, int ColumnStart, int ColumnEnd) TileBounds(int row, int col)
    {
        var rowStarts = frameHeader.MiRowStarts;
        var colStarts = frameHeader.MiColStarts;
        var rowStart = 0;
        var rowEnd = miRows;
        for (var i = 0; i + 1 < rowStarts.Count; i++)
        {
            if (row < rowStarts[i] || row >= rowStarts[i + 1])
            {
                continue;
            }

            rowStart = rowStarts[i];
            rowEnd = rowStarts[i + 1];
            break;
        }

        var colStart = 0;
        var colEnd = miCols;
        for (var i = 0; i + 1 < colStarts.Count; i++)
        {
            if (col < colStarts[i] || col >= colStarts[i + 1])
            {
                continue;
            }

            colStart = colStarts[i];
            colEnd = colStarts[i + 1];
            break;
        }

        return (rowStart, rowEnd, colStart, colEnd);
    }

    /// <summary>
    /// Applies restoration from the CDEF output into a further copy, in 4x4 luma steps over the
    /// upscaled frame, then copies that copy into planes. When no plane uses restoration, the CDEF
    /// output is copied straight into planes, which is how CDEF results reach the planes in that
    /// case.
    /// </summary>
    private void LoopRestoration(int[][] filtered)
    {
        var anyRestoration = false;
        for (var plane = 0; plane < planeCount; plane++)
        {
            if (frameHeader.FrameRestorationType[plane] != AlnoTo.Imaging.Av1RestorationType.None)
            {
                anyRestoration = true;
            }
        }

        if (!anyRestoration)
        {
            for (var plane = 0; plane < planeCount; plane++)
            {
                Array.Copy(filtered[plane], planes[plane].Samples, filtered[plane].Length);
            }

            return;
        }

        var restored = new int[planeCount][];
        for (var plane = 0; plane < planeCount; plane++)
        {
            restored[plane] = (int[])filtered[plane].Clone();
        }

        for (var y = 0; y < frameHeader.FrameHeight; y += 4)
        {
            for (var x = 0; x < frameHeader.UpscaledWidth; x += 4)
            {
                for (var plane = 0; plane < planeCount; plane++)
                {
                    if (frameHeader.FrameRestorationType[plane] == AlnoTo.Imaging.Av1RestorationType.None)
                    {
                        continue;
                    }

                    RestoreUnit(filtered, restored, plane, y >> 2, x >> 2);
                }
            }
        }

        for (var plane = 0; plane < planeCount; plane++)
        {
            Array.Copy(restored[plane], planes[plane].Samples, restored[plane].Length);
        }
    }

    /// <summary>
    /// Restores one 4x4 luma position, or 2x2 for 4:2:0 chroma, with its unit's filter. Stripes are
    /// 64 luma rows offset 8 rows up: row4 14 (y 56) gives stripe 1, which starts at luma row 56.
    /// The unit row uses the same 8-row offset and is clamped to the last unit, so rows past the
    /// last unit use that unit.
    /// </summary>
    private void RestoreUnit(int[][] source, int[][] target, int plane, int row4, int col4)
    {
        var stripe = (row4 * 4 + 8) / 64;
        var ssx = plane > 0 ? subsamplingX : 0;
        var ssy = plane > 0 ? subsamplingY : 0;
        // This parses as (−8 + stripe·64) >> ssy, so stripe 0 starts above the frame.
        var stripeStart = -8 + (stripe * 64) >> ssy;
        var stripeEnd = stripeStart + (64 >> ssy) - 1;
        var unitSize = frameHeader.LoopRestorationSize[plane];
        if (unitSize <= 0)
        {
            return;
        }

        var unitRows = restorationUnitRows[plane];
        var unitCols = restorationUnitCols[plane];
        var unitRow = Math.Min(unitRows - 1, (row4 * 4 + 8 >> ssy) / unitSize);
        var unitCol = Math.Min(unitCols - 1, (col4 * 4 >> ssx) / unitSize);
        var maxX = RoundPow2(frameHeader.UpscaledWidth, ssx) - 1;
        var maxY = RoundPow2(frameHeader.FrameHeight, ssy) - 1;
        var x = col4 * 4 >> ssx;
        var y = row4 * 4 >> ssy;
        // The area is clipped to the plane's last sample, and an area starting past it is skipped.
        var width = Math.Min(4 >> ssx, maxX - x + 1);
        var height = Math.Min(4 >> ssy, maxY - y + 1);
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var index = (unitRow * unitCols) + unitCol;
        if (index < 0 || index >= restorationTypes[plane].Length)
        {
            return;
        }

        var type = restorationTypes[plane][index];
        if (type == AlnoTo.Imaging.Av1RestorationType.None)
        {
            return;
        }

        var reconstructed = planes[plane];
        var stripeInfo = new AlnoTo.Imaging.Av1Streifen(stripeStart, stripeEnd, maxX, maxY);
        if (type == AlnoTo.Imaging.Av1RestorationType.Wiener)
        {
            // The first three coefficients form the vertical filter and the last three the
            // horizontal filter.
            var coefficients = wienerCoefficients[plane][index];
            var vertical = AlnoTo.Imaging.Av1LoopRestoration.WienerKoeffizienten(coefficients.AsSpan(0, 3));
            var horizontal = AlnoTo.Imaging.Av1LoopRestoration.WienerKoeffizienten(coefficients.AsSpan(3, 3));
            // Both the CDEF output (source) and the deblocked samples still held in planes are
            // passed in.
            AlnoTo.Imaging.Av1LoopRestoration.WienerImStreifen(source[plane], reconstructed.Samples,
                reconstructed.Width, reconstructed.Height, target[plane], x,
                y, width, height, vertical, horizontal,
                bitDepth, stripeInfo);
            return;
        }

        if (type == AlnoTo.Imaging.Av1RestorationType.SgrProj)
        {
            AlnoTo.Imaging.Av1LoopRestoration.SelbstgefuehrterFilterImStreifen(source[plane], reconstructed.Samples,
                reconstructed.Width, reconstructed.Height, target[plane], x,
                y, width, height, sgrSets[plane][index],
                sgrXqd[plane][index][0], sgrXqd[plane][index][1], bitDepth, stripeInfo);
        }
    }
}
