/*
 * Encodes one RGB picture as an AV1 still image. The two public overloads hand 16-bit samples to
 * EncodeSamples, which builds Y, U and V planes (or G, B, R planes for lossless) and subsamples
 * the chroma. BuildBitstream writes a reduced still-picture sequence header and parses it back, so
 * the frame geometry comes from what a decoder would read. It codes the tiles once through
 * FrameDecoder.EncodeTiles over edge-padded planes. When filtering is allowed, it decodes those
 * same tiles under candidate headers to pick loop filter and CDEF settings. The final header, the
 * tile data and the sequence header are then wrapped as OBUs, along with a decoder configuration
 * record.
 */
namespace AlnoTo.Imaging;

using System;
using System.Collections.Generic;
using App.Vp8Codec;
using Transforms;

/// <summary>
/// AV1 still-picture encoder that writes a sequence header OBU and a single key frame OBU.
/// </summary>
public static class Av1Encoder
{
    /// <summary>
    /// 65536 - 1 needs 16 bits, so the bit count minus one (15) still fits the 4-bit field written
    /// in BuildSequencePayload.
    /// </summary>
    public const int MaxEdge = 65536;

    /// <summary>
    /// Encodes an 8-bit image as an AV1 keyframe.
    /// </summary>
    /// <param name="image">Source pixels.</param>
    /// <param name="options">Encoder settings. Null keeps the lossy default.</param>
    /// <returns>Sequence header and frame OBUs with the matching decoder configuration record.</returns>
    public static Av1EncodeResult Encode(RgbaImage image, Av1EncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        options ??= new Av1EncodeOptions();
        return EncodeSamples(image.Width, image.Height, options.BitDepth, (x, y) =>
        {
            ReadOnlySpan<byte> pixel = image.GetPixel(x, y);
            // Multiplying by 257 maps 0..255 exactly onto 0..65535 (255 * 257 = 65535), so both
            // overloads pass 16-bit samples that ToDepth later reduces.
            return (pixel[0] * 257, pixel[1] * 257, pixel[2] * 257);
        }, options);
    }

    /// <summary>
    /// Encodes a 16-bit image as an AV1 keyframe.
    /// </summary>
    /// <param name="image">Source pixels.</param>
    /// <param name="options">Encoder settings. Null keeps the lossy default.</param>
    /// <returns>Sequence header and frame OBUs with the matching decoder configuration record.</returns>
    public static Av1EncodeResult Encode(Rgba64Image image, Av1EncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Unlike the 8-bit overload, missing options here default to a 10-bit stream rather than
        // the options type's own default depth.
        options ??= new Av1EncodeOptions(bitDepth: 10);
        return EncodeSamples(image.Width, image.Height, options.BitDepth, (x, y) =>
        {
            ReadOnlySpan<ushort> pixel = image.GetPixel(x, y);
            return (pixel[0], pixel[1], pixel[2]);
        }, options);
    }

    /// <summary>
    /// readRgb is called once per pixel in raster order, and both callers return samples in the
    /// 0..65535 range.
    /// </summary>
    internal static Av1EncodeResult EncodeSamples(int width, int height, int bitDepth, Func<int, int, (int R, int G, int B)> readRgb, Av1EncodeOptions options)
    {
        ValidateDimensions(width, height);
        if (bitDepth is not 8 and not 10 and not 12)
        {
            throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth, "AV1 accepts 8, 10 or 12 bit streams.");
        }

        Av1ChromaFormat chromaFormat = options.ChromaFormat;
        int matrixCoefficients = 6;
        // A lossless monochrome picture keeps matrix 6 and only its luma plane. Every other
        // lossless picture switches to full-resolution identity coding.
        if (options.Lossless && chromaFormat != Av1ChromaFormat.Monochrome)
        {
            // Reversible color means no RGB->Y'CbCr rounding. Identity also keeps the GBR layout dav1d expects.
            chromaFormat = Av1ChromaFormat.Yuv444;
            matrixCoefficients = 0;
        }

        (int subsamplingX, int subsamplingY) = GetSubsampling(chromaFormat);
        int pixelCount = width * height;
        // All three planes start at full resolution; chroma is box-downsampled only after every
        // pixel is converted.
        int[] yPlane = new int[pixelCount];
        int[] uPlane = new int[pixelCount];
        int[] vPlane = new int[pixelCount];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                (int red, int green, int blue) = readRgb(x, y);
                int index = y * width + x;
                if (matrixCoefficients == 0)
                {
                    // The identity matrix stores G, B, R in the Y, U, V planes.
                    yPlane[index] = Rgba64Image.ToDepth(green, bitDepth);
                    uPlane[index] = Rgba64Image.ToDepth(blue, bitDepth);
                    vPlane[index] = Rgba64Image.ToDepth(red, bitDepth);
                }
                else if (bitDepth == 8)
                {
                    (yPlane[index], uPlane[index], vPlane[index]) = ColorMath.RgbToYCbCr(
                        Rgba64Image.ToDepth(red, 8), Rgba64Image.ToDepth(green, 8), Rgba64Image.ToDepth(blue, 8));
                }
                else
                {
                    (yPlane[index], uPlane[index], vPlane[index]) = ColorMath.RgbToScaledYCbCr(
                        red, green, blue, bitDepth);
                }
            }
        }

        // For monochrome the U and V planes are computed but dropped. For 4:4:4 BoxDownsample gets
        // a subsampling of (0, 0).
        int[][] planes = chromaFormat == Av1ChromaFormat.Monochrome
            ? new[] { yPlane }
            : new[]
            {
                yPlane,
                ColorMath.BoxDownsample(uPlane, width, height, subsamplingX, subsamplingY),
                ColorMath.BoxDownsample(vPlane, width, height, subsamplingX, subsamplingY),
            };

        return BuildBitstream(width, height, bitDepth, chromaFormat, matrixCoefficients, planes, options);
    }

    /// <summary>
    /// Each plane must already be at its subsampled size, (width + subX) &gt;&gt; subX by (height +
    /// subY) &gt;&gt; subY, in raster order, because CreateSourcePlanes indexes it that way.
    /// </summary>
    internal static Av1EncodeResult BuildBitstream(int width, int height, int bitDepth, Av1ChromaFormat chromaFormat, int matrixCoefficients, int[][] planes, Av1EncodeOptions options)
    {
        ValidateDimensions(width, height);
        // The quantizer range is checked only for lossy output, since lossless forces qIndex to 0
        // below.
        if (!options.Lossless && options.QIndex is < 1 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.QIndex, "Lossy AV1 keyframes accept nonzero quantizer indices in the range 1 through 255.");
        }

        int qIndex = options.Lossless ? 0 : options.QIndex;
        (int subsamplingX, int subsamplingY) = GetSubsampling(chromaFormat);
        bool monochrome = chromaFormat == Av1ChromaFormat.Monochrome;
        byte[] sequence = BuildSequencePayload(width, height, bitDepth, chromaFormat, matrixCoefficients, options.Lossless);
        // Frame headers and tile coding read MaxFrameWidth, EnableCdef and similar fields from
        // this parsed header, so it must be built before any frame payload.
        Av1SequenceHeader sequenceHeader = Av1SequenceHeader.Parse(sequence);

        // Start from a neutral, disabled filter state.
        EncodingParams initialParams = new EncodingParams(new int[] { 0, 0, 0, 0 }, 3, 0, 0, 0, 0);
        // The tiles are coded once under this header and later reused unchanged under the final
        // header. Only fields outside the tile data, the filter settings, differ between the two.
        Av1FrameHeader sourceHeader = Av1FrameHeader.Parse(BuildFramePayload(sequenceHeader, qIndex, initialParams), sequenceHeader);
        Av1FramePlane[] sourcePlanes = CreateSourcePlanes(sourceHeader, width, height, subsamplingX, subsamplingY, monochrome, planes);
        // Shifting by bitDepth - 8 puts the AC quantizer back on an 8-bit scale; for example, a
        // 10-bit stream shifts right by 2. An 8-bit-scale value of 100 then gives a prediction
        // Scale of 8.
        int acQuantizer = Av1Dequantization.AcQuant(qIndex, bitDepth) >> (bitDepth - 8);
        PredictionOptions predictionOptions = new PredictionOptions
        {
            FramePlanes = sourcePlanes,
            Scale = options.Lossless ? 1d : 0.08 * acQuantizer,
            Weight = options.Lossless ? 0.5 : 0.4,
            Bias = 0.5,
        };

        FrameDecoder.TileEncodeResult tileResult = FrameDecoder.EncodeTiles(sequenceHeader, sourceHeader, predictionOptions);
        EncodingParams selectedParams = initialParams;
        // The search is skipped when the parsed header reports coded lossless or when filtering is
        // turned off. The all-zero initial parameters then go into the final header.
        if (!sourceHeader.CodedLossless && options.LoopFilters)
        {
            selectedParams = SearchFilterParams(
                sequenceHeader,
                qIndex,
                tileResult.Decoder,
                sourcePlanes,
                width,
                height,
                subsamplingX,
                subsamplingY);
        }

        // The frame header is rebuilt with the chosen settings and parsed again so that
        // AppendTileData reads TileSizeBytes from the header that is actually written.
        byte[] finalFrame = BuildFramePayload(sequenceHeader, qIndex, selectedParams);
        Av1FrameHeader parsedFrame = Av1FrameHeader.Parse(finalFrame, sequenceHeader);
        List<byte> frameBytes = new List<byte>(finalFrame);
        AppendTileData(frameBytes, parsedFrame, tileResult.TileData);

        // The stream is the sequence header OBU directly followed by the frame OBU, and the
        // configuration record embeds the same sequence OBU.
        byte[] sequenceObu = Av1BitWriter.WriteObu(Av1ObuType.SequenceHeader, sequence);
        byte[] frameObu = Av1BitWriter.WriteObu(Av1ObuType.Frame, frameBytes.ToArray());
        byte[] stream = new byte[sequenceObu.Length + frameObu.Length];
        sequenceObu.CopyTo(stream, 0);
        frameObu.CopyTo(stream, sequenceObu.Length);
        return new Av1EncodeResult(stream, BuildDecoderInit(sequenceHeader, sequenceObu), width, height, bitDepth, chromaFormat, matrixCoefficients);
    }

    private static void ValidateDimensions(int width, int height)
    {
        // Both edges must lie in 1..MaxEdge, and a single exception reports the whole size.
        if (width is < 1 or > MaxEdge || height is < 1 or > MaxEdge)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"{width}x{height}", $"AV1 image dimensions must be between 1 and {MaxEdge}.");
        }
    }

    /// <summary>
    /// Monochrome and Yuv420 both fall to (1, 1). For monochrome the value is unused, since only
    /// chroma planes apply subsampling.
    /// </summary>
    private static (int X, int Y) GetSubsampling(Av1ChromaFormat chromaFormat) => chromaFormat switch
    {
        Av1ChromaFormat.Yuv422 => (1, 0),
        Av1ChromaFormat.Yuv444 => (0, 0),
        _ => (1, 1),
    };

    /// <summary>
    /// Fields are written in the order of the reduced still-picture sequence header syntax, and
    /// Av1SequenceHeader.Parse reads them back. Reordering or dropping a conditional bit shifts
    /// every field after it.
    /// </summary>
    private static byte[] BuildSequencePayload(int width, int height, int bitDepth, Av1ChromaFormat chromaFormat, int matrixCoefficients, bool lossless)
    {
        // 4:2:2 and every 12-bit stream need profile 2, and 8- or 10-bit 4:4:4 uses profile 1.
        // Everything else stays in profile 0.
        int profile = bitDepth == 12 ? 2 : chromaFormat switch
        {
            Av1ChromaFormat.Yuv422 => 2,
            Av1ChromaFormat.Yuv444 => 1,
            _ => bitDepth == 12 ? 2 : 0,
        };
        Av1BitWriter writer = new Av1BitWriter();
        writer.Write(3, (uint)profile);
        writer.Bit(true);   // still picture
        writer.Bit(true);   // reduced still-picture header

        writer.Write(5, (uint)ChooseLevel(width, height));

        // Example: width 1920 gives Bits(1919) = 11, so 10 goes in the 4-bit field and 1919
        // follows in 11 bits.
        int widthBits = Bits(width - 1);
        int heightBits = Bits(height - 1);
        writer.Write(4, (uint)(widthBits - 1));
        writer.Write(4, (uint)(heightBits - 1));
        writer.Write(widthBits, (uint)(width - 1));
        writer.Write(heightBits, (uint)(height - 1));
        writer.Bit(false);  // 64x64 superblocks
        writer.Bit(false);  // no filter intra
        writer.Bit(true);   // intra edge filter
        writer.Bit(false);  // no superres
        writer.Bit(!lossless); // CDEF only for lossy frames
        writer.Bit(false);  // no loop restoration
        writer.Bit(bitDepth > 8);

        // The bit that tells 10 from 12 bits exists only in profile 2; other profiles imply 10
        // bits once the high-depth bit is set.
        if (profile == 2 && bitDepth > 8)
        {
            writer.Bit(bitDepth == 12);
        }

        bool monochrome = chromaFormat == Av1ChromaFormat.Monochrome;
        // Profile 1 has no monochrome flag, so nothing is written there.
        if (profile != 1)
        {
            writer.Bit(monochrome);
        }
        writer.Bit(true);   // color description present
        writer.Write(8, 1); // BT.709 primaries
        writer.Write(8, 13); // sRGB transfer
        writer.Write(8, (uint)matrixCoefficients);
        if (monochrome)
        {
            writer.Bit(true); // full color range
        }
        else if (matrixCoefficients != 0)
        {
            writer.Bit(true); // full color range
            // Only 12-bit profile 2 signals subsampling explicitly; other profiles derive it from
            // the profile. A 12-bit 4:4:4 stream writes a single 0.
            if (profile == 2 && bitDepth == 12)
            {
                (int monoSubsamplingX, int monoSubsamplingY) = GetSubsampling(chromaFormat);
                writer.Bit(monoSubsamplingX == 1);
                if (monoSubsamplingX == 1)
                {
                    writer.Bit(monoSubsamplingY == 1); // explicit 4:2:0 vs 4:2:2 subsampling
                }
            }

            // The chroma sample position field is present only for 4:2:0, and 0 is also what
            // BuildDecoderInit copies out of the parsed header.
            if (chromaFormat == Av1ChromaFormat.Yuv420)
            {
                writer.Write(2, 0); // unspecified sample layout for 4:2:0
            }
        }
        if (!monochrome)
        {
            writer.Bit(false); // no separate chroma delta Q
        }
        writer.Bit(false);  // no film grain
        writer.TrailingBits();
        return writer.ToArray();
    }

    /// <summary>
    /// Writes the frame header fields that follow a reduced still-picture sequence header. Tile
    /// layout is derived from the parsed sequence header exactly as a decoder derives it, so the
    /// two agree on the tile count.
    /// </summary>
    private static byte[] BuildFramePayload(Av1SequenceHeader sequence, int qIndex, EncodingParams parameters)
    {
        Av1BitWriter writer = new Av1BitWriter();
        int planes = sequence.Monochrome ? 1 : 3;
        writer.Bit(false);  // CDF updates stay enabled
        writer.Bit(false);  // no screen content tools
        writer.Bit(false);  // render size equals frame size

        // Mode-info units are 4 pixels, with the frame rounded up to 8 pixels. Example: width 100
        // gives (107 >> 3) * 2 = 26 columns and (26 + 15) >> 4 = 2 superblock columns.
        int miColumns = 2 * ((sequence.MaxFrameWidth + 7) >> 3);
        int miRows = 2 * ((sequence.MaxFrameHeight + 7) >> 3);
        int superblockColumns = (miColumns + 15) >> 4;
        int superblockRows = (miRows + 15) >> 4;
        int minLog2TileColumns = TileLog2(64, superblockColumns);
        int maxLog2TileColumns = TileLog2(1, Math.Min(superblockColumns, 64));
        int maxLog2TileRows = TileLog2(1, Math.Min(superblockRows, 64));
        int minLog2Tiles = Math.Max(minLog2TileColumns, TileLog2(2304, superblockRows * superblockColumns));
        writer.Bit(true);   // uniform tile spacing
        // A single false increment bit keeps the minimum log2 column count; with 2 superblock
        // columns the minimum is 0 and the maximum 1, so one bit is written.
        if (minLog2TileColumns < maxLog2TileColumns)
        {
            writer.Bit(false);
        }
        int minLog2TileRows = Math.Max(minLog2Tiles - minLog2TileColumns, 0);
        if (minLog2TileRows < maxLog2TileRows)
        {
            writer.Bit(false);
        }
        // These two fields exist only when there is more than one tile. The value 3 selects
        // four-byte sizes, which AppendTileData reads back through TileSizeBytes.
        if (minLog2TileColumns + minLog2TileRows > 0)
        {
            writer.Write(minLog2TileColumns + minLog2TileRows, 0); // context update tile id
            writer.Write(2, 3); // four-byte tile sizes
        }

        writer.Write(8, (uint)qIndex);
        writer.Bit(false); // no delta-Q Y DC
        if (planes > 1)
        {
            writer.Bit(false); // no delta-Q U DC
            writer.Bit(false); // no delta-Q U AC
        }
        writer.Bit(false);  // no quantizer matrices
        writer.Bit(false);  // segmentation disabled
        // The delta-Q present flag is written only for a nonzero base quantizer.
        if (qIndex > 0)
        {
            writer.Bit(false);  // delta-Q disabled
        }

        // qIndex 0 without deltas is coded lossless, where the loop filter and CDEF syntax are
        // absent, so the parameters are ignored then.
        if (qIndex != 0)
        {
            writer.Write(6, (uint)parameters.LoopFilterLevels[0]);
            writer.Write(6, (uint)parameters.LoopFilterLevels[1]);
            if (planes > 1)
            {
                // Chroma filter levels are coded only when at least one luma level is nonzero.
                if (parameters.LoopFilterLevels[0] != 0 || parameters.LoopFilterLevels[1] != 0)
                {
                    writer.Write(6, (uint)parameters.LoopFilterLevels[2]);
                    writer.Write(6, (uint)parameters.LoopFilterLevels[3]);
                }
            }
            writer.Write(3, 0); // loop filter sharpness
            writer.Bit(false);  // no loop filter deltas

            if (sequence.EnableCdef)
            {
                // Damping is stored minus 3; the search produces 3 through 6, which fits 2 bits.
                writer.Write(2, (uint)(parameters.Damping - 3));
                writer.Write(2, 0); // single CDEF strength preset
                writer.Write(4, (uint)parameters.LumaPriStrength);
                // A secondary strength of 4 is coded as 3, since the 2-bit field has no room for
                // 4.
                writer.Write(2, (uint)(parameters.LumaSecStrength == 4 ? 3 : parameters.LumaSecStrength));
                if (planes > 1)
                {
                    writer.Write(4, (uint)parameters.ChromaPriStrength);
                    writer.Write(2, (uint)(parameters.ChromaSecStrength == 4 ? 3 : parameters.ChromaSecStrength));
                }
            }
            writer.Bit(false);  // largest transform size, no per-block selection
        }
        writer.Bit(false);  // full transform set
        writer.ByteAlignment();
        return writer.ToArray();
    }

    private static int Bits(int value)
    {
        // Returns the bit count needed to hold value, with a minimum of 1: 0 gives 1 and 1919
        // gives 11.
        int bits = 1;
        while ((value >> bits) != 0)
        {
            bits++;
        }
        return bits;
    }

    /// <summary>
    /// Every tile except the last is preceded by its length minus one in little-endian order over
    /// TileSizeBytes bytes. Example: a 300-byte tile with 4-byte sizes gets 2B 01 00 00. A single
    /// tile gets no prefix.
    /// </summary>
    private static void AppendTileData(List<byte> frame, Av1FrameHeader header, IReadOnlyList<byte[]> tiles)
    {
        if (tiles.Count > 1)
        {
            // With several tiles, one zero byte carries the tile start/end flag plus alignment
            // padding.
            frame.Add(0); // no tile start/end fields, byte aligned
        }
        for (int tile = 0; tile < tiles.Count; tile++)
        {
            if (tile < tiles.Count - 1)
            {
                int lastByte = tiles[tile].Length - 1;
                for (int i = 0; i < header.TileSizeBytes; i++)
                {
                    frame.Add((byte)(lastByte >> i * 8));
                }
            }
            frame.AddRange(tiles[tile]);
        }
    }

    private static int ChooseLevel(int width, int height)
    {
        // Returns the first row whose picture area and both edges fit. Because LevelLimits rises
        // in every column, that is the lowest fitting level. Larger pictures fall back to 31.
        foreach ((int level, long maxPictureSize, int maxWidth, int maxHeight) in LevelLimits)
        {
            if ((long)width * height <= maxPictureSize && width <= maxWidth && height <= maxHeight)
            {
                return level;
            }
        }
        return 31;
    }

    private static byte[] BuildDecoderInit(Av1SequenceHeader sequence, byte[] sequenceObu)
    {
        // Four header bytes are followed by the sequence OBU. Byte 1 holds the profile in its top
        // 3 bits and the level in its low 5 bits. Byte 2 packs the depth flags, monochrome,
        // subsampling and chroma position. Byte 3 is left 0.
        byte[] init = new byte[4 + sequenceObu.Length];
        init[0] = 0x81; // marker + version 1
        init[1] = (byte)(sequence.Profile << 5 | ChooseLevel(sequence.MaxFrameWidth, sequence.MaxFrameHeight));
        init[2] = (byte)(((sequence.BitDepth > 8 ? 1 : 0) << 6) | ((sequence.BitDepth == 12 ? 1 : 0) << 5) | ((sequence.Monochrome ? 1 : 0) << 4) | (sequence.SubsamplingX << 3) | (sequence.SubsamplingY << 2) | sequence.ChromaSamplePosition);
        init[3] = 0;
        sequenceObu.CopyTo(init, 4);
        return init;
    }

    private static Av1FramePlane[] CreateSourcePlanes(Av1FrameHeader frame, int width, int height, int subsamplingX, int subsamplingY, bool monochrome, int[][] sourcePlanes)
    {
        // Planes are padded to the coded size by repeating the last row and column. Example: width
        // 100 gives 26 mode-info columns, so 104 pixels, and columns 100..103 copy column 99. A
        // half-width chroma plane is 50 wide, padded to 52.
        int codedWidth = frame.MiCols * 4;
        int codedHeight = frame.MiRows * 4;
        Av1FramePlane[] planes = new Av1FramePlane[monochrome ? 1 : 3];
        for (int plane = 0; plane < planes.Length; plane++)
        {
            int subX = plane > 0 ? subsamplingX : 0;
            int subY = plane > 0 ? subsamplingY : 0;
            int originalPlaneWidth = (width + subX) >> subX;
            int originalPlaneHeight = (height + subY) >> subY;
            Av1FramePlane reconstructed = new Av1FramePlane(codedWidth >> subX, codedHeight >> subY);
            for (int y = 0; y < reconstructed.Height; y++)
            {
                int sourceY = Math.Min(y, originalPlaneHeight - 1);
                for (int x = 0; x < reconstructed.Width; x++)
                {
                    reconstructed.Samples[y * reconstructed.Width + x] = sourcePlanes[plane][
                        sourceY * originalPlaneWidth + Math.Min(x, originalPlaneWidth - 1)];
                }
            }
            planes[plane] = reconstructed;
        }
        return planes;
    }

    /// <summary>
    /// Greedy search. Loop filter levels are tried first, then CDEF presets on top of the best
    /// level, and each candidate is a full decode of the fixed tiles. Example: qIndex 120 gives
    /// baseLevel 20 and levels 10, 15, 20, 25 and 30.
    /// </summary>
    private static EncodingParams SearchFilterParams(Av1SequenceHeader sequence, int qIndex, FrameDecoder decoder, Av1FramePlane[] sourcePlanes, int width, int height, int subsamplingX, int subsamplingY)
    {
        int baseLevel = Math.Clamp((int)Math.Round(qIndex / 6d), 1, 63);
        EncodingParams best = new EncodingParams(new int[] { 0, 0, 0, 0 }, 3, 0, 0, 0, 0);
        // The unfiltered frame sets the baseline, so a filter is kept only if it lowers the
        // squared error.
        double bestCost = Evaluate(best);
        foreach (double factor in new double[] { 0.5, 0.75, 1d, 1.25, 1.5 })
        {
            int level = Math.Clamp((int)Math.Round(baseLevel * factor), 1, 63);
            EncodingParams candidate = best with { LoopFilterLevels = new[] { level, level, level, level } };
            double cost = Evaluate(candidate);
            if (cost < bestCost)
            {
                bestCost = cost;
                best = candidate;
            }
        }

        if (sequence.EnableCdef)
        {
            // Every CDEF candidate starts from the best loop-filter setting, not from the previous
            // CDEF winner. Damping is 3 + min(3, qIndex / 64): qIndex 100 gives 4, and qIndex 200
            // gives 6.
            EncodingParams filtered = best;
            foreach ((int primary, int secondary) in new[] { (1, 0), (2, 1), (4, 1), (6, 2), (9, 2), (12, 4) })
            {
                EncodingParams candidate = filtered with
                {
                    Damping = 3 + Math.Min(3, qIndex / 64),
                    LumaPriStrength = primary,
                    LumaSecStrength = secondary,
                    ChromaPriStrength = primary / 2,
                    ChromaSecStrength = secondary == 4 ? 2 : secondary,
                };
                double cost = Evaluate(candidate);
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = candidate;
                }
            }
        }
        return best;

        double Evaluate(EncodingParams parameters)
        {
            Av1FrameHeader header = Av1FrameHeader.Parse(BuildFramePayload(sequence, qIndex, parameters), sequence);
            return ComputeDistortion(decoder.DecodeWithHeader(header), sourcePlanes, width, height, subsamplingX, subsamplingY);
        }
    }

    /// <summary>
    /// Sums squared sample differences over the visible part of each plane only, skipping padding.
    /// Each plane is indexed with its own padded width, so planes of different coded sizes line up.
    /// </summary>
    internal static double ComputeDistortion(Av1FramePlane[] reconstructed, Av1FramePlane[] source, int width, int height, int subsamplingX, int subsamplingY)
    {
        double error = 0d;
        for (int plane = 0; plane < reconstructed.Length; plane++)
        {
            int subX = plane > 0 ? subsamplingX : 0;
            int subY = plane > 0 ? subsamplingY : 0;
            int planeWidth = (width + subX) >> subX;
            int planeHeight = (height + subY) >> subY;
            for (int y = 0; y < planeHeight; y++)
            {
                for (int x = 0; x < planeWidth; x++)
                {
                    double delta = reconstructed[plane].Samples[y * reconstructed[plane].Width + x] - source[plane].Samples[y * source[plane].Width + x];
                    error += delta * delta;
                }
            }
        }
        return error;
    }

    /// <summary>
    /// The rows rise in area and in edge limits so that ChooseLevel can stop at the first match.
    /// </summary>
    private static readonly (int Level, long MaxPictureSize, int MaxWidth, int MaxHeight)[] LevelLimits = new[]
    {
        (0, 147456L, 2048, 1152),
        (1, 278784L, 2816, 1584),
        (4, 665856L, 4352, 2448),
        (5, 1065024L, 5504, 3096),
        (8, 2359296L, 6144, 3456),
        (12, 8912896L, 8192, 4352),
        (16, 35651584L, 16384, 8704),
    };

    private static int TileLog2(int blockSize, int target)
    {
        // Returns the smallest k with blockSize << k >= target: TileLog2(64, 2) is 0 and
        // TileLog2(1, 2) is 1.
        int log2 = 0;
        while ((blockSize << log2) < target)
        {
            log2++;
        }
        return log2;
    }

    /// <summary>
    /// `with` copies the array reference, so the search gives each candidate a new LoopFilterLevels
    /// array rather than changing a shared one.
    /// </summary>
    private readonly record struct EncodingParams(int[] LoopFilterLevels, int Damping, int LumaPriStrength, int LumaSecStrength, int ChromaPriStrength, int ChromaSecStrength);
}
