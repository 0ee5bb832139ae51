/*
 * Decodes a JPEG 2000 codestream, bare or inside a JP2 file, into one image of full-size sample
 * planes, decoding it tile by tile. Decode checks the header values it supports, groups tile parts
 * by tile in part order, and joins each tile's data into one entropy buffer. It then builds
 * per-component code-block and precinct state, reads every packet in progression order, runs EBCOT
 * decoding per code block, and takes the reversible or irreversible path back to samples. The
 * CodeBlock objects gather inclusion, pass counts and bytes across all packets of a tile, so every
 * packet must be read before any block is decoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Transforms;

namespace AlnoTo.Imaging;

/// <summary>
/// Baseline JPEG 2000 decoder with reversible and irreversible wavelet paths,
/// optional multiple-component transform, precincts, code blocks and J2K/JP2 input.
/// </summary>
public static class Jpeg2000ImageDecoder
{
    /// <summary>
    /// Caps the declared component bit depth so that shifts such as 1 &lt;&lt; depth and 1 &lt;&lt;
    /// (depth - 1) in the reconstruction methods stay within a 32-bit int.
    /// </summary>
    private const int MaximumLossyBitDepth = 31;

    /// <summary>Decodes a supported JPEG 2000 image.</summary>
    public static Jpeg2000Image Decode(ReadOnlySpan<byte> input)
    {
        // The codestream starts at the first 0xff 0x4f pair. A JP2 file has boxes before it, so
        // the input is sliced there; a match at 0, or no match, uses the input as given.
        int jp2CodestreamStart = IndexOfMarker(input, 0xff, 0x4f);
        ReadOnlySpan<byte> codestreamData = jp2CodestreamStart > 0 ?
            input.Slice(jp2CodestreamStart) :
            input;
        var codestream = Jpeg2000Codestream.Parse(codestreamData);
        var tilesByIndex = new Dictionary<int, List<Jpeg2000TilePart>>();
        foreach(Jpeg2000TilePart part in codestream.TileParts) {
            if(!tilesByIndex.TryGetValue(part.TileIndex, out List<Jpeg2000TilePart>? tileParts)) {
                tileParts = new List<Jpeg2000TilePart>();
                tilesByIndex[part.TileIndex] = tileParts;
            }
            tileParts.Add(part);
        }
        // Each tile's list is sorted in place so that the dictionary holds ordered lists; OrderBy
        // is stable, so parts with equal part indices keep their codestream order.
        foreach(List<Jpeg2000TilePart> tileParts in tilesByIndex.Values) {
            List<Jpeg2000TilePart> sorted = tileParts.OrderBy(part => part.PartIndex).ToList();
            tileParts.Clear();
            tileParts.AddRange(sorted);
        }
        int layers = codestream.Coding.Layers;
        if(layers < 1 || layers > ushort.MaxValue) {
            throw new InvalidDataException(Resources.Messages.Jpeg2000CodingLayerCountIsNotSupported());
        }
        if(!ProgressionIterator.IsKnown(codestream.Coding.Progression)) {
            throw new InvalidDataException(
                $"{Resources.Messages.Jpeg2000CodingProgressionOrderIsInvalid()}{codestream.Coding.Progression}{Resources.Messages.Jpeg2000CodingProgressionOrderIsInvalidSuffix()}");
        }
        if(codestream.Coding.CodeBlockStyle != 0) {
            throw new NotSupportedException(Resources.Messages.Jpeg2000ImageHasOnlyBaselineCodeBlockStyleIsSupported());
        }
        int components = codestream.Components.Count;
        // The multiple-component transform requires at least three components.
        if(codestream.Coding.UseMct && components < 3) {
            throw new InvalidDataException(Resources.Messages.Jpeg2000MultipleComponentTransformRequiresAtLeastThreeComponents());
        }
        // Every component must use 1x1 subsampling, because all planes are later sized width *
        // height and tile copies assume one sample per image pixel.
        for(int index = 0; index < components; index++) {
            if(codestream.Components[index].SubsamplingX != 1 || codestream.Components[index].SubsamplingY != 1) {
                throw new NotSupportedException(Resources.Messages.Jpeg2000CodestreamHasOnlyUnsubsampledComponentsAreSupported());
            }
        }

        for(int index = 0; index < components; index++) {
            int depth = codestream.Components[index].BitDepth;
            if(depth < 1) {
                throw new InvalidDataException(Resources.Messages.Jpeg2000SizDeclaresAnInvalidComponentBitDepth());
            }
            if(depth > MaximumLossyBitDepth) {
                throw new NotSupportedException(
                    $"{Resources.Messages.Jpeg2000ComponentBitDepthCapPrefix()}{MaximumLossyBitDepth}{Resources.Messages.Jpeg2000ComponentBitDepthCapFound()}{depth}{Resources.Messages.Jpeg2000ComponentBitDepthCapSuffix()}");
            }
        }
        int width = codestream.Width;
        int height = codestream.Height;
        int levels = codestream.Coding.DecompositionLevels;
        // The product is taken in long so that large sides cannot overflow before the
        // 64,000,000-pixel limit is checked; 8000 x 8000 passes, 8001 x 8000 is rejected.
        if(width <= 0 || height <= 0 || ((long)width * height) > 64000000L) {
            throw new InvalidDataException(Resources.Messages.Jpeg2000TheImageDimensionAreNonPositiveOrExceed64000000Pixels());
        }
        if(codestream.TileWidth <= 0 || codestream.TileHeight <= 0) {
            throw new InvalidDataException(Resources.Messages.Jpeg2000SizDeclaresAnInvalidNominalTileSize());
        }
        int codeBlockWidth = codestream.Coding.CodeBlockWidth;
        int codeBlockHeight = codestream.Coding.CodeBlockHeight;
        bool reversible = codestream.Coding.Reversible;
        // Each precinct byte holds the width exponent in its low nibble and the height exponent in
        // its high nibble, so 0x54 gives 16-wide, 32-high precincts. Without explicit exponents
        // every resolution uses 15, and only resolution 0 may carry a zero exponent.
        var precinctExponentsByResolution = new int[levels + 1];
        var precinctHeightExponentsByResolution = new int[levels + 1];
        IReadOnlyList<int> precinctExponents = codestream.Coding.PrecinctExponents;
        for(int r = 0; r <= levels; r++) {
            if(precinctExponents.Count == 0) {
                precinctExponentsByResolution[r] = 15;
                precinctHeightExponentsByResolution[r] = 15;
            } else {
                if(precinctExponents.Count <= r) {
                    throw new InvalidDataException(Resources.Messages.Jpeg2000PrecinctExponentsDoNotMatchResolutionCount());
                }
                precinctExponentsByResolution[r] = precinctExponents[r] & 0xf;
                precinctHeightExponentsByResolution[r] = (precinctExponents[r] >> 4) & 0xf;
                if(r > 0 && (precinctExponentsByResolution[r] == 0 || precinctHeightExponentsByResolution[r] == 0)) {
                    throw new InvalidDataException(Resources.Messages.Jpeg2000PrecinctExponentOfOtherResolutionLevelsCannotBeZero());
                }
            }
        }

        // This layout comes from the first tile's size clipped to the image, and is used only to
        // tell the QCD parser how many subbands need step sizes.
        IReadOnlyList<Jpeg2000Band> tileLayout = Jpeg2000Geometry.Subbands(
            Math.Min(codestream.TileWidth, width),
            Math.Min(codestream.TileHeight, height),
            levels);
        QuantizationInfo step = QuantizationParser.Parse(ReadQcdSegment(codestreamData), tileLayout.Count);
        if(step.GetSteps().Count != tileLayout.Count) {
            throw new InvalidDataException(Resources.Messages.Jpeg2000QcdDoesNotProvideAStepSizeForEverySubband());
        }

        int guardBits = step.GetGuardBits();
        // Image-wide planes that receive each decoded tile; the pixel cap above keeps width *
        // height within int range.
        int[][] coefficients = new int[components][];
        for(int component = 0; component < components; component++) {
            coefficients[component] = new int[width * height];
        }
        int tilesAcross = codestream.TilesAcross;
        int tilesDown = codestream.TilesDown;

        for(int tileY = 0; tileY < tilesDown; tileY++) {
            for(int tileX = 0; tileX < tilesAcross; tileX++) {
                // Tiles are numbered in raster order, left to right and then top to bottom, which
                // is how tile parts are looked up.
                int tileIndex = (tileY * tilesAcross) + tileX;
                if(!tilesByIndex.TryGetValue(tileIndex, out List<Jpeg2000TilePart>? tileParts) || tileParts.Count == 0) {
                    throw new InvalidDataException(
                        $"{Resources.Messages.Jpeg2000TilePartsPresentNoTilePartsPrefix()}{tileIndex}{Resources.Messages.Jpeg2000TilePartsPresentNoTilePartsSuffix()}");
                }

                // The tile origin is made relative to the image origin, and the size is clipped at
                // the right and bottom edges. With zero offsets, a 100-wide image and 64-wide
                // tiles, tile column 1 starts at 64 and is min(64, 36) = 36 wide.
                int tileX0 = codestream.TileXOffset + (tileX * codestream.TileWidth) - codestream.ImageXOffset;
                int tileY0 = codestream.TileYOffset + (tileY * codestream.TileHeight) - codestream.ImageYOffset;
                int tileWidth = Math.Min(codestream.TileWidth, width - tileX0);
                int tileHeight = Math.Min(codestream.TileHeight, height - tileY0);
                if(tileX0 < 0 || tileY0 < 0 || tileWidth <= 0 || tileHeight <= 0) {
                    throw new InvalidDataException(Resources.Messages.Jpeg2000TileGeometryDoesNotMatchSiz());
                }

                // Tile-part bodies are joined in part order so that a packet crossing a tile-part
                // boundary reads as one continuous stream.
                var entropyStream = new List<byte>();
                foreach(Jpeg2000TilePart part in tileParts) {
                    if(part.DataOffset < 0 || part.DataLength < 0 || part.DataOffset + part.DataLength > codestreamData.Length) {
                        throw new InvalidDataException(Resources.Messages.Jpeg2000TilePartLengthOutOfRange());
                    }
                    entropyStream.AddRange(codestreamData.Slice(part.DataOffset, part.DataLength).ToArray());
                }
                byte[] entropy = entropyStream.ToArray();

                IReadOnlyList<Jpeg2000Band> bands = Jpeg2000Geometry.Subbands(tileWidth, tileHeight, levels);
                // The exponent of each subband's quantization step is kept here and later added to
                // the guard bits to form that subband's MaxBitPlanes.
                int[] missingBitPlanes = new int[bands.Count];
                for(int index = 0; index < bands.Count && index < step.GetSteps().Count; index++) {
                    missingBitPlanes[index] = step.GetSteps()[index].GetExponent();
                }
                int[][] tileCoefficients = new int[components][];
                for(int component = 0; component < components; component++) {
                    tileCoefficients[component] = new int[tileWidth * tileHeight];
                }
                var precinctsAcrossByResolution = new int[levels + 1];
                var precinctsDownByResolution = new int[levels + 1];
                // Counts precincts per resolution. When exponents are given explicitly, the tile
                // origin scaled down to resolution r must also fall on that resolution's precinct
                // grid. For example, with levels 2, r 1 and a width exponent of 4, tileX0 64 gives
                // 32 & 15 = 0 and is accepted, while tileX0 40 gives 20 & 15 = 4 and is rejected.
                for(int r = 0; r <= levels; r++) {
                    (int resolutionWidth, int resolutionHeight) = Jpeg2000Precincts.ResolutionExtent(bands, r);
                    precinctsAcrossByResolution[r] = Jpeg2000Precincts.Count(resolutionWidth, precinctExponentsByResolution[r]);
                    precinctsDownByResolution[r] = Jpeg2000Precincts.Count(resolutionHeight, precinctHeightExponentsByResolution[r]);
                    if(precinctExponents.Count != 0) {
                        int resolutionExponent = levels - r;
                        int widthMask = (1 << precinctExponentsByResolution[r]) - 1;
                        int heightMask = (1 << precinctHeightExponentsByResolution[r]) - 1;
                        if(((tileX0 >> resolutionExponent) & widthMask) != 0 || ((tileY0 >> resolutionExponent) & heightMask) != 0) {
                            throw new NotSupportedException(Resources.Messages.Jpeg2000CurrentPacketDecoderSupportsOnlyZeroTileOriginAlignmentWithEveryPrecinctGrid());
                        }
                    }
                }
                BandBlocks[][] bandBlocks = CreateArithmeticSubbandBlocks(
                    bands,
                    missingBitPlanes,
                    guardBits,
                    codeBlockWidth,
                    codeBlockHeight,
                    components,
                    precinctExponentsByResolution,
                    precinctHeightExponentsByResolution,
                    precinctsAcrossByResolution,
                    precinctsDownByResolution);
                // Running byte offset in the entropy buffer; each packet call returns where the
                // next packet's header begins.
                int offset = 0;
                foreach((int layer, int resolution, int component, int precinct) in ProgressionIterator.Enumerate(
                    codestream.Coding.Progression,
                    layers,
                    levels,
                    components,
                    precinctsAcrossByResolution,
                    precinctsDownByResolution,
                    precinctExponentsByResolution,
                    precinctHeightExponentsByResolution)) {
                    offset = DecodeArithmeticPacket(
                        entropy,
                        offset,
                        layer,
                        resolution,
                        precinct,
                        bands,
                        bandBlocks[component]);
                }
                // Blocks are decoded only after every packet has been read, because a block's
                // bytes and pass count can arrive over several layers.
                ReconstructArithmeticTile(bandBlocks, tileCoefficients, tileWidth);
                Jpeg2000Image decodedTile = reversible ?
                    ReconstructReversibleTile(codestream, components, tileWidth, tileHeight, levels, tileCoefficients) :
                    ReconstructIrreversibleTile(codestream, components, tileWidth, tileHeight, levels, bands, step, tileCoefficients);
                // Copies the tile row by row into the image planes at the tile's origin, using
                // tileWidth as the source stride and width as the destination stride.
                for(int component = 0; component < components; component++) {
                    for(int y = 0; y < tileHeight; y++) {
                        Array.Copy(
                            decodedTile.Samples[component],
                            y * tileWidth,
                            coefficients[component],
                            ((tileY0 + y) * width) + tileX0,
                            tileWidth);
                    }
                }
            }
        }

        return new Jpeg2000Image(width, height, components, coefficients);
    }

    /// <summary>
    /// Runs the integer inverse wavelet on each component in place, then the inverse RCT on the
    /// first three planes when MCT is on. Unsigned components are then shifted up by half their
    /// range and clamped: at depth 8 the bias is 128 and the max 255, so -130 becomes -2 and then
    /// 0. Signed components are returned unshifted and unclamped.
    /// </summary>
    private static Jpeg2000Image ReconstructReversibleTile(
        Jpeg2000Codestream codestream,
        int components,
        int width,
        int height,
        int levels,
        int[][] tilePlanes)
    {
        for(int component = 0; component < components; component++) {
            Jpeg2000Dwt.Inverse(tilePlanes[component], width, height, levels);
        }
        if(codestream.Coding.UseMct) {
            InverseRct(tilePlanes[0], tilePlanes[1], tilePlanes[2]);
        }

        int[][] samples = new int[components][];
        for(int component = 0; component < components; component++) {
            int bias = 1 << (codestream.Components[component].BitDepth - 1);
            int max = (1 << codestream.Components[component].BitDepth) - 1;
            int[] tilePixels = tilePlanes[component];
            if(!codestream.Components[component].Signed) {
                for(int pixel = 0; pixel < tilePixels.Length; pixel++) {
                    tilePixels[pixel] = Math.Clamp(tilePixels[pixel] + bias, 0, max);
                }
            }
            samples[component] = tilePixels;
        }

        return new Jpeg2000Image(width, height, components, samples);
    }

    /// <summary>
    /// Dequantizes every subband coefficient with a step size built from bit depth, orientation,
    /// exponent and mantissa, then runs the 9/7 inverse wavelet and, with MCT, the inverse ICT.
    /// Results are rounded by Floor(v + 0.5) and clamped. An unsigned 8-bit value of 99.5 becomes
    /// 100 + 128 = 228; signed values are clamped to [-bias, bias - 1].
    /// </summary>
    private static Jpeg2000Image ReconstructIrreversibleTile(
        Jpeg2000Codestream codestream,
        int components,
        int width,
        int height,
        int levels,
        IReadOnlyList<Jpeg2000Band> bands,
        QuantizationInfo step,
        int[][] tilePlanes)
    {
        var valuesByComponent = new double[components][];
        for(int component = 0; component < components; component++) {
            var values = new double[width * height];
            valuesByComponent[component] = values;
            int depth = codestream.Components[component].BitDepth;
            for(int bandIndex = 0; bandIndex < bands.Count; bandIndex++) {
                Jpeg2000Band band = bands[bandIndex];
                // The step index follows the band index, which relies on QCD having one entry per
                // subband as checked in Decode; Dequantize is given a third argument of 0.0.
                double delta = Jpeg2000Quantization.SubbandStepSize(
                    depth,
                    band.Orientation,
                    step.GetSteps()[bandIndex].GetExponent(),
                    step.GetSteps()[bandIndex].GetMantissa());
                for(int y = 0; y < band.Height; y++) {
                    for(int x = 0; x < band.Width; x++) {
                        int position = ((band.OffsetY + y) * width) + band.OffsetX + x;
                        values[position] = Jpeg2000Quantization.Dequantize(
                            tilePlanes[component][position],
                            delta,
                            0.0);
                    }
                }
            }
        }

        for(int component = 0; component < components; component++) {
            Jpeg2000Dwt.Inverse97(valuesByComponent[component], width, height, levels);
        }
        if(codestream.Coding.UseMct) {
            InverseIrreversibleColor(valuesByComponent[0], valuesByComponent[1], valuesByComponent[2]);
        }

        var tileSamples = new int[components][];
        for(int component = 0; component < components; component++) {
            int bias = 1 << (codestream.Components[component].BitDepth - 1);
            int max = (1 << codestream.Components[component].BitDepth) - 1;
            var pixels = new int[width * height];
            double[] values = valuesByComponent[component];
            for(int index = 0; index < pixels.Length; index++) {
                int level = (int)Math.Floor(values[index] + 0.5) + (codestream.Components[component].Signed ? 0 : bias);
                pixels[index] = codestream.Components[component].Signed ? Math.Clamp(level, -bias, bias - 1) : Math.Clamp(level, 0, max);
            }
            tileSamples[component] = pixels;
        }

        return new Jpeg2000Image(width, height, components, tileSamples);
    }

    /// <summary>
    /// Inverse reversible color transform done in place. The arithmetic shift floors negative sums
    /// as well, and the three planes come out in the order V+G, G, U+G. For example, Y 20, U 10, V
    /// -10 gives G = 20 - (0 &gt;&gt; 2) = 20, and outputs 10, 20, 30.
    /// </summary>
    private static void InverseRct(int[] channel0, int[] channel1, int[] channel2)
    {
        for(int pixel = 0; pixel < channel0.Length; pixel++) {
            int y = channel0[pixel];
            int u = channel1[pixel];
            int v = channel2[pixel];
            int g = y - ((u + v) >> 2);
            channel0[pixel] = v + g;
            channel1[pixel] = g;
            channel2[pixel] = u + g;
        }
    }

    /// <summary>
    /// Inverse irreversible color transform done in place on doubles, with no rounding, so callers
    /// must round and clamp. For example, y 100, cb 0, cr 10 gives 114.02, 92.85864, 100.
    /// </summary>
    internal static void InverseIrreversibleColor(double[] channel0, double[] channel1, double[] channel2)
    {
        for(int pixel = 0; pixel < channel0.Length; pixel++) {
            double y = channel0[pixel];
            double cb = channel1[pixel];
            double cr = channel2[pixel];
            channel0[pixel] = y + 1.402 * cr;
            channel1[pixel] = y - 0.344136 * cb - 0.714136 * cr;
            channel2[pixel] = y + 1.772 * cb;
        }
    }

    /// <summary>
    /// Builds, for each component and subband, a grid of code blocks and a set of precincts whose
    /// tag trees hold inclusion and zero-bit-plane state across all packets of one tile. Block
    /// sizes may shrink to fit the resolution's precinct size, through CodeBlockSize.
    /// </summary>
    private static BandBlocks[][] CreateArithmeticSubbandBlocks(
        IReadOnlyList<Jpeg2000Band> bands,
        IReadOnlyList<int> missingBitPlanes,
        int guardBits,
        int codeBlockWidth,
        int codeBlockHeight,
        int components,
        IReadOnlyList<int> precinctExponents,
        IReadOnlyList<int> precinctHeightExponents,
        IReadOnlyList<int> precinctsAcrossByResolution,
        IReadOnlyList<int> precinctsDownByResolution)
    {
        var blocks = new BandBlocks[components][];
        for(int component = 0; component < components; component++) {
            blocks[component] = new BandBlocks[bands.Count];
            for(int index = 0; index < bands.Count; index++) {
                Jpeg2000Band band = bands[index];
                int resolution = band.Resolution;
                int blockWidth = Jpeg2000Precincts.CodeBlockSize(
                    codeBlockWidth,
                    resolution,
                    precinctExponents[resolution]);
                int blockHeight = Jpeg2000Precincts.CodeBlockSize(
                    codeBlockHeight,
                    resolution,
                    precinctHeightExponents[resolution]);
                // The block count is rounded up and edge blocks are clipped: a band 100 wide with
                // 32-wide blocks has 4 columns, the last one 4 wide.
                int blocksAcross = (band.Width + blockWidth - 1) / blockWidth;
                int blocksDown = (band.Height + blockHeight - 1) / blockHeight;
                var subband = new BandBlocks {
                    BlocksAcross = blocksAcross,
                    BlocksDown = blocksDown,
                    MaxBitPlanes = guardBits + missingBitPlanes[index] - 1,
                    CodeBlocks = new CodeBlock[blocksAcross * blocksDown]
                };
                for(int by = 0; by < blocksDown; by++) {
                    for(int bx = 0; bx < blocksAcross; bx++) {
                        int x = bx * blockWidth;
                        int y = by * blockHeight;
                        subband.CodeBlocks[(by * blocksAcross) + bx] = new CodeBlock {
                            Band = band,
                            BlockX = x,
                            BlockY = y,
                            Width = Math.Min(blockWidth, band.Width - x),
                            Height = Math.Min(blockHeight, band.Height - y)
                        };
                    }
                }

                // Each precinct stores block-grid positions and dimensions.
                int precinctWidth = Math.Max(1, Jpeg2000Precincts.BandSize(resolution, precinctExponents[resolution]) / blockWidth);
                int precinctHeight = Math.Max(1, Jpeg2000Precincts.BandSize(resolution, precinctHeightExponents[resolution]) / blockHeight);
                subband.Precincts = new Precinct[precinctsAcrossByResolution[resolution] * precinctsDownByResolution[resolution]];
                for(int precinctY = 0; precinctY < precinctsDownByResolution[resolution]; precinctY++) {
                    for(int precinctX = 0; precinctX < precinctsAcrossByResolution[resolution]; precinctX++) {
                        // A precinct past the last block column or row gets width or height 0 and
                        // so holds no blocks. Its tag trees are still built at least 1x1 so Build
                        // is never given a zero size.
                        int width = Math.Max(0, Math.Min(precinctWidth, blocksAcross - (precinctX * precinctWidth)));
                        int height = Math.Max(0, Math.Min(precinctHeight, blocksDown - (precinctY * precinctHeight)));
                        int cells = Math.Max(1, width * height);
                        subband.Precincts[(precinctY * precinctsAcrossByResolution[resolution]) + precinctX] = new Precinct {
                            PrecinctX = precinctX * precinctWidth,
                            PrecinctY = precinctY * precinctHeight,
                            Width = width,
                            Height = height,
                            InclusionTree = Jpeg2000TagTree.Build(new int[cells], Math.Max(1, width), Math.Max(1, height)),
                            ZeroBitPlaneTree = Jpeg2000TagTree.Build(new int[cells], Math.Max(1, width), Math.Max(1, height))
                        };
                    }
                }

                blocks[component][index] = subband;
            }
        }

        return blocks;
    }

    /// <summary>
    /// Reads one packet header and body starting at offset, and returns the offset of the next
    /// packet. A leading 0 bit marks an empty packet, and the returned position then skips just the
    /// header byte or bytes. Otherwise the code blocks of this resolution and precinct are visited
    /// band by band, in raster order within each precinct.
    /// </summary>
    private static int DecodeArithmeticPacket(
        byte[] entropy,
        int offset,
        int layer,
        int resolution,
        int precinctIndex,
        IReadOnlyList<Jpeg2000Band> bands,
        BandBlocks[] subbands)
    {
        var reader = new Jpeg2000PacketBitReader(entropy, offset);
        if(reader.ReadBit() == 0) {
            return reader.BytePosition;
        }

        var contributions = new List<(CodeBlock Block, int Length)>();
        for(int bandIndex = 0; bandIndex < bands.Count; bandIndex++) {
            if(bands[bandIndex].Resolution != resolution) {
                continue;
            }
            BandBlocks subband = subbands[bandIndex];
            // Bands whose precinct grid has fewer precincts than this index add nothing to the
            // packet.
            if(precinctIndex >= subband.Precincts.Length) {
                continue;
            }
            Precinct precinct = subband.Precincts[precinctIndex];
            for(int localY = 0; localY < precinct.Height; localY++) {
                for(int localX = 0; localX < precinct.Width; localX++) {
                    CodeBlock block = subband.CodeBlocks[((precinct.PrecinctY + localY) * subband.BlocksAcross) + precinct.PrecinctX + localX];
                    if(!block.Included) {
                        // Inclusion is decoded only up to threshold layer + 1, so a value above
                        // the current layer means the block first appears in a later layer and is
                        // skipped for now.
                        if(precinct.InclusionTree.DecodeValue(localX, localY, layer + 1, reader.ReadBit) > layer) {
                            continue;
                        }
                        block.Included = true;
                        // On first inclusion the zero-bit-plane tree is decoded fully (the
                        // threshold of 999 is never reached in practice) and subtracted from
                        // MaxBitPlanes.
                        block.ZeroBitPlanes = subband.MaxBitPlanes - precinct.ZeroBitPlaneTree.DecodeValue(localX, localY, 999, reader.ReadBit);
                    } else if(reader.ReadBit() == 0) {
                        continue;
                    }
                    int passes = Jpeg2000PacketHeader.DecodeNumPasses(reader);
                    // Each 1 bit permanently raises the block's length-indicator width, which
                    // starts at 3 and carries over to later packets.
                    while(reader.ReadBit() == 1) {
                        block.LengthIndicatorBits++;
                        if(block.LengthIndicatorBits > 31) {
                            throw new InvalidDataException(Resources.Messages.Jpeg2000EbcotSegmentExceedsAvailableTileData());
                        }
                    }
                    // The width of the segment length is the indicator width plus
                    // floor(log2(passes)); with width 3 and 5 passes, 3 + 2 = 5 bits are read.
                    int lengthBits = block.LengthIndicatorBits + (int)Math.Floor(Math.Log2(passes));
                    if(lengthBits > 31) {
                        throw new InvalidDataException(Resources.Messages.Jpeg2000EbcotSegmentExceedsAvailableTileData());
                    }
                    int length = reader.ReadBits(lengthBits);
                    block.PassCount += passes;
                    contributions.Add((block, length));
                }
            }
        }

        // Header bits end at a byte boundary, and BytePosition also skips a stuffing byte after a
        // final 0xff, so the body starts at the next whole byte.
        reader.AlignToByte();
        int dataOffset = reader.BytePosition;
        // Body segments follow the header in the same order the blocks were listed. Each segment
        // is appended to its block's bytes, so data from later layers follows data from earlier
        // ones.
        foreach((CodeBlock block, int length) in contributions) {
            if(length < 0 || (long)dataOffset + length > entropy.Length) {
                throw new InvalidDataException(Resources.Messages.Jpeg2000EbcotSegmentExceedsAvailableTileData());
            }
            for(int index = 0; index < length; index++) {
                block.Data.Add(entropy[dataOffset + index]);
            }
            dataOffset += length;
        }

        return dataOffset;
    }

    /// <summary>
    /// Runs EBCOT on every block that has bytes, passing the total number of passes gathered across
    /// layers. Each result is written into the tile plane at the band offset plus the block offset,
    /// with a stride of tileWidth.
    /// </summary>
    private static void ReconstructArithmeticTile(
        BandBlocks[][] blocksByComponent,
        int[][] coefficients,
        int tileWidth)
    {
        for(int component = 0; component < blocksByComponent.Length; component++) {
            foreach(BandBlocks subband in blocksByComponent[component]) {
                foreach(CodeBlock block in subband.CodeBlocks) {
                    if(!block.Included || block.Data.Count == 0) {
                        continue;
                    }
                    int[] decoded = Jpeg2000Ebcot.Decode(
                        block.Data.ToArray(),
                        block.Width,
                        block.Height,
                        Math.Max(0, block.ZeroBitPlanes),
                        block.Band.Orientation,
                        block.PassCount);
                    for(int y = 0; y < block.Height; y++) {
                        for(int x = 0; x < block.Width; x++) {
                            coefficients[component][((block.Band.OffsetY + block.BlockY + y) * tileWidth) + block.Band.OffsetX + block.BlockX + x] =
                                decoded[(y * block.Width) + x];
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the index of the first prefix/marker byte pair, or -1 when there is none or the data
    /// is shorter than two bytes.
    /// </summary>
    private static int IndexOfMarker(ReadOnlySpan<byte> data, byte prefix, byte marker)
    {
        for(int index = 0; index + 1 < data.Length; index++) {
            if(data[index] == prefix && data[index + 1] == marker) {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Scans main-header marker segments after the 0xff 0x4f pair and returns the payload of the
    /// first 0x5c segment, which is the bytes after its two length bytes. For example, ff 5c 00 05
    /// aa bb cc gives aa bb cc. Other segments are skipped by their length, which counts its own
    /// two bytes.
    /// </summary>
    private static byte[] ReadQcdSegment(ReadOnlySpan<byte> codestream)
    {
        int searchStart = 0;
        int soc = IndexOfMarker(codestream, 0xff, 0x4f);
        if(soc >= 0) {
            searchStart = soc;
        }
        // Starting two bytes past the pair skips the marker itself; with no pair, the search
        // starts at index 2.
        int position = searchStart + 2;
        while(position + 4 <= codestream.Length) {
            if(codestream[position] != 0xff) {
                position++;
                continue;
            }
            int marker = codestream[position + 1];
            // Scanning stops at the tile-part markers 0x90 and 0x93, since QCD is looked for only
            // in the main header.
            if(marker == 0x93 || marker == 0x90) {
                break;
            }
            int length = (codestream[position + 2] << 8) | codestream[position + 3];
            if(length < 2 || position + 2L + length > codestream.Length) {
                throw new InvalidDataException(Resources.Messages.Jpeg2000MainHeaderMarkerSegmentLengthIsInvalid());
            }
            if(marker == 0x5c) {
                if(length < 3 || position + 2L + length > codestream.Length) {
                    throw new InvalidDataException(Resources.Messages.Jpeg2000QcdSegmentIsTooShort());
                }
                return codestream.Slice(position + 4, length - 2).ToArray();
            }
            position += 2 + length;
        }
        throw new InvalidDataException(Resources.Messages.Jpeg2000CodestreamDoesNotContainQcd());
    }

    /// <summary>
    /// Code-block grid and precincts of one subband of one component, kept for one tile's packets.
    /// </summary>
    private sealed class BandBlocks
    {
        public int BlocksAcross;
        public int BlocksDown;
        /// <summary>
        /// Subtracted from each block's decoded zero-bit-plane value to give its ZeroBitPlanes.
        /// </summary>
        public int MaxBitPlanes;
        public CodeBlock[] CodeBlocks = Array.Empty<CodeBlock>();
        public Precinct[] Precincts = Array.Empty<Precinct>();
    }

    /// <summary>
    /// Per-block state built up across packets: where the block sits in its band, whether it has
    /// been included yet, its length-indicator width, its bit-plane count, and the bytes and passes
    /// gathered from all layers.
    /// </summary>
    private sealed class CodeBlock
    {
        public Jpeg2000Band Band = null!;
        /// <summary>
        /// Offset in samples from the band's top-left corner.
        /// </summary>
        public int BlockX;
        public int BlockY;
        public int Width;
        public int Height;
        public bool Included;
        public int LengthIndicatorBits = 3;
        public int ZeroBitPlanes;
        public readonly List<byte> Data = new();
        public int PassCount;
    }

    private sealed class Precinct
    {
        /// <summary>
        /// Offsets in units of code blocks within the subband's block grid, not in samples.
        /// </summary>
        public int PrecinctX;
        public int PrecinctY;
        /// <summary>
        /// Size in code blocks, which may be 0 for precincts past the grid edge.
        /// </summary>
        public int Width;
        public int Height;
        public Jpeg2000TagTree InclusionTree = null!;
        public Jpeg2000TagTree ZeroBitPlaneTree = null!;
    }
}
