/*
 * Decodes a TIFF byte image into one interleaved sample buffer, or wraps samples a caller already
 * has. Parse checks the byte-order mark, reads the directory through TiffDirectory, and validates
 * the tags in a fixed order before any pixel data is read. Each plane is then decoded strip by
 * strip or tile by tile. ReadSegment bounds-checks a segment and passes it to Decompress, any
 * horizontal predictor is undone, and CopyRow scatters the rows into the shared output buffer at
 * each pixel's interleaved position. Sub-byte samples are widened to one byte, 16-bit samples are
 * stored high byte first, WhiteIsZero gray is inverted, and the ColorMap becomes RGB triples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// A decoded TIFF raster. The samples are <b>interleaved</b> into one byte array
/// (<c>Width</c> x <c>Height</c> x <see cref="ComponentCount"/> samples of one byte, or two
/// big-endian bytes when <see cref="BitsPerSample"/> is 16).
/// </summary>
public sealed class TiffBild
{
    /// <summary>
    /// Parse checks width times height against this limit before it allocates the sample buffer. An
    /// 8000 x 8000 image (64,000,000 pixels) passes, while 8000 x 8001 is rejected. FromSamples
    /// does not apply this limit.
    /// </summary>
    public const int MaxPixels = 64_000_000;

    /// <summary>
    /// These are tag numbers from the TIFF specification, used as keys into the dictionary returned
    /// by TiffDirectory.Read.
    /// </summary>
    private const int ImageWidthTag = 256;
    private const int ImageLengthTag = 257;
    private const int BitsPerSampleTag = 258;
    private const int CompressionTag = 259;
    private const int PhotometricTag = 262;
    private const int FillOrderTag = 266;
    private const int StripOffsetsTag = 273;
    private const int T4OptionsTag = 292;
    private const int SamplesPerPixelTag = 277;
    private const int RowsPerStripTag = 278;
    private const int StripByteCountsTag = 279;
    private const int PlanarConfigurationTag = 284;
    private const int PredictorTag = 317;
    private const int ColorMapTag = 320;
    private const int TileWidthTag = 322;
    private const int TileLengthTag = 323;
    private const int TileOffsetsTag = 324;
    private const int TileByteCountsTag = 325;
    private const int ExtraSamplesTag = 338;
    private const int JpegTablesTag = 347;

    /// <summary>
    /// This table is built once and maps each byte to its bit-mirrored value, for example 0x01 to
    /// 0x80 and 0x06 to 0x60. It is used for fax data stored with FillOrder 2.
    /// </summary>
    private static readonly byte[] BitReversal = CreateBitReversalTable();

    /// <summary>
    /// Holds the interleaved output; a 16-bit sample occupies two bytes, high byte first.
    /// </summary>
    private readonly byte[] samples;
    /// <summary>
    /// Holds RGB triples and is set only for indexed images; when it is null, Palette returns an
    /// empty block.
    /// </summary>
    private readonly byte[]? palette;

    /// <summary>
    /// The arrays are kept by reference, so a caller that changes its array afterwards will see the
    /// change through Samples.
    /// </summary>
    private TiffBild(int width, int height, TiffColorSpace colorSpace, int bitsPerSample, byte[] samples, byte[]? palette)
    {
        Width = width;
        Height = height;
        ColorSpace = colorSpace;
        BitsPerSample = bitsPerSample;
        this.samples = samples;
        this.palette = palette;
    }

    /// <summary>Expose the value.</summary>
    public int Width
    {
        get;
    }
    /// <summary>Expose the value.</summary>
    public int Height
    {
        get;
    }
    /// <summary>Expose the value.</summary>
    public TiffColorSpace ColorSpace
    {
        get;
    }
    /// <summary>Expose the value.</summary>
    public int BitsPerSample
    {
        get;
    }
    /// <summary>Expose the value.</summary>
    public int ComponentCount => ColorSpace switch
    {
        TiffColorSpace.Rgb => 3,
        TiffColorSpace.Cmyk => 4,
        _ => 1,
    };
    /// <summary>Expose the value.</summary>
    public ReadOnlyMemory<byte> Samples => samples;
    /// <summary>Expose the value.</summary>
    public ReadOnlyMemory<byte> Palette => palette ?? ReadOnlyMemory<byte>.Empty;

    /// <summary>Create an image from tightly packed, interleaved pixel samples.</summary>
    public static TiffBild FromSamples(int width, int height, TiffColorSpace colorSpace, byte[] samples, byte[]? palette)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(samples);
        int componentCount = colorSpace switch { TiffColorSpace.Rgb => 3, TiffColorSpace.Cmyk => 4, _ => 1 };
        // The expected length counts one byte per sample, because FromSamples always records 8
        // bits. For example, a 4 x 2 RGB image needs 4 * 2 * 3 = 24 bytes. The long arithmetic
        // keeps large dimensions from overflowing int.
        long expected = (long)width * height * componentCount;
        if (samples.Length != expected)
            throw new ArgumentException($"{Resources.Messages.El()}{expected}{Resources.Messages.EM()}{samples.Length}{Resources.Messages.V()}", nameof(samples));
        if (colorSpace == TiffColorSpace.Indexed && (palette is null || palette.Length == 0 || palette.Length % 3 != 0))
            throw new ArgumentException("An indexed image needs an RGB palette (a multiple of three bytes).", nameof(palette));
        // A palette passed together with a non-indexed color space is dropped.
        return new(width, height, colorSpace, 8, samples, colorSpace == TiffColorSpace.Indexed ? palette : null);
    }

    /// <summary>Parse the supported baseline TIFF fixture subset.</summary>
    public static TiffBild Parse(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        // Eight bytes is the smallest classic header: two byte-order bytes, two magic bytes and a
        // four-byte directory offset.
        if (span.Length < 8)
            throw new InvalidDataException("Data is too short to be a TIFF file.");

        // The mark is checked here so that data not starting with II or MM is reported as not a
        // TIFF before header parsing begins. TryReadHeader then supplies the byte order used for
        // the rest of the parse.
        bool bigEndian;
        if (span[0] == 'I' && span[1] == 'I')
        {
            bigEndian = false;
        }
        else if (span[0] == 'M' && span[1] == 'M')
        {
            bigEndian = true;
        }
        else
        {
            throw new InvalidDataException("Data is not a TIFF file.");
        }

        if (!TiffDirectory.TryReadHeader(span, out bigEndian, out long directoryOffset, out bool bigTiff))
            throw new InvalidDataException("Invalid TIFF header.");

        // The directory at the offset taken from the header is read into a tag dictionary keyed by
        // tag number.
        Dictionary<int, TiffTagEntry> tags = TiffDirectory.Read(span, directoryOffset, bigEndian, bigTiff);
        return Parse(span, tags, bigEndian);
    }

    /// <summary>
    /// These wrappers keep the decode methods short. At each Scalar call site, the fallback
    /// argument is the value treated as the default for that tag.
    /// </summary>
    private static long[] Values(ReadOnlySpan<byte> span, TiffTagEntry entry, bool bigEndian)
        => TiffDirectory.ReadValues(span, entry, bigEndian);

    private static long Scalar(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int tag, bool bigEndian, long fallback)
        => TiffDirectory.Scalar(span, tags, tag, bigEndian, fallback);

    private static byte[] Bytes(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int tag)
        => TiffDirectory.ReadBytes(span, tags, tag);

    /// <summary>
    /// Validation runs in this order: dimensions, compression and layout, bit depth, photometric
    /// interpretation and sample count, predictor, and fax options. Only after every check passes
    /// is the buffer allocated and filled plane by plane.
    /// </summary>
    private static TiffBild Parse(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian)
    {
        long width = Scalar(span, tags, ImageWidthTag, bigEndian, 0);
        long height = Scalar(span, tags, ImageLengthTag, bigEndian, 0);
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("TIFF image dimensions are missing or invalid.");
        if (width * height > MaxPixels)
            throw new InvalidDataException($"TIFF image is {width} x {height} pixels, exceeding the {MaxPixels} pixel limit.");

        // The value -1 is not a valid photometric code, so a missing tag falls to the default arm
        // of the switch below and is rejected. Compression defaults to 1 (none) and planar
        // configuration defaults to 1 (chunky).
        long photometric = Scalar(span, tags, PhotometricTag, bigEndian, -1);
        long compression = Scalar(span, tags, CompressionTag, bigEndian, 1);
        long planarConfiguration = Scalar(span, tags, PlanarConfigurationTag, bigEndian, 1);
        // Code 6 is the old-style JPEG scheme and is refused; code 7 is the JPEG scheme handled
        // below.
        if (compression == 6)
            throw new NotSupportedException(Resources.Messages.od());

        bool jpeg = compression == 7;
        // JPEGTables are read only for JPEG data; other compressions pass an empty array.
        byte[] jpegTables = jpeg ? Bytes(span, tags, JpegTablesTag) : [];
        if (planarConfiguration is not (1 or 2))
            throw new NotSupportedException($"{Resources.Messages.oE()}{planarConfiguration}{Resources.Messages.oe()}");
        // Any ExtraSamples entry, such as an alpha channel, is refused, so the sample count always
        // matches the color space.
        if (tags.TryGetValue(ExtraSamplesTag, out TiffTagEntry extraSamples) && extraSamples.Count > 0)
            throw new NotSupportedException(Resources.Messages.oF());

        // When BitsPerSample is absent, the image is treated as a single 1-bit sample, which is
        // the TIFF default.
        long[] bits = tags.TryGetValue(BitsPerSampleTag, out TiffTagEntry bitsTag)
            ? Values(span, bitsTag, bigEndian)
            : [1];
        // An empty value array also falls back to 1 bit.
        long bitDepth = bits.Length != 0 ? bits[0] : 1;
        // A mixed list is rejected. For example, 8,8,8 passes, but 8,8,16 throws.
        foreach (long candidate in bits)
        {
            if (candidate != bitDepth)
                throw new NotSupportedException("TIFF BitsPerSample must be identical for every component.");
        }

        if (bitDepth is not (1 or 2 or 4 or 8 or 16))
            throw new NotSupportedException($"{Resources.Messages.oG()}{bitDepth}{Resources.Messages.og()}" + Resources.Messages.oH());

        // SamplesPerPixel defaults to the number of BitsPerSample values, so 8,8,8 without the tag
        // gives three samples.
        int sampleCount = (int)Scalar(span, tags, SamplesPerPixelTag, bigEndian, bits.Length);
        if (sampleCount <= 0)
            throw new InvalidDataException("TIFF SamplesPerPixel is missing or invalid.");
        // JPEG-compressed YCbCr data goes down the RGB path, and the decoded JPEG pixels are taken
        // as RGB samples.
        long normalizedPhotometric = jpeg && photometric == 6 ? 2 : photometric;
        // Photometric codes 0 (WhiteIsZero) and 1 (BlackIsZero) both map to gray; code 0 is
        // inverted after decoding.
        var (colorSpace, expectedSamples) = normalizedPhotometric switch
        {
            0 or 1 => (TiffColorSpace.Gray, 1),
            2 => (TiffColorSpace.Rgb, 3),
            3 => (TiffColorSpace.Indexed, 1),
            5 => (TiffColorSpace.Cmyk, 4),
            4 => throw new NotSupportedException("TIFF TransparencyMask images are not supported by this fixture subset."),
            6 => throw new NotSupportedException("TIFF YCbCr images are not supported by this fixture subset."),
            8 or 9 or 10 => throw new NotSupportedException(Resources.Messages.oJ()),
            _ => throw new NotSupportedException($"TIFF photometric interpretation {photometric} is not supported by this fixture decoder."),
        };
        // JPEG is limited to 8-bit gray or RGB, matching the single-byte pixel array that
        // DecodeJpeg returns.
        if (jpeg)
        {
            if (bitDepth != 8)
                throw new NotSupportedException($"{Resources.Messages.oK()}{bitDepth}{Resources.Messages.V()}");
            if (colorSpace is not (TiffColorSpace.Gray or TiffColorSpace.Rgb))
                throw new NotSupportedException(Resources.Messages.ok());
        }

        // The sample count must equal what the color space needs; for example, RGB with
        // SamplesPerPixel 4 is rejected.
        if (sampleCount != expectedSamples)
            throw new NotSupportedException($"{Resources.Messages.oj()}{photometric}{Resources.Messages.nl()}{sampleCount}{Resources.Messages.oL()}{Resources.Messages.ol()}{expectedSamples}{Resources.Messages.aI()}");

        // Depths of 1, 2 and 4 bits are accepted only for gray and indexed images.
        if (bitDepth < 8 && colorSpace is not (TiffColorSpace.Gray or TiffColorSpace.Indexed))
            throw new NotSupportedException($"{Resources.Messages.oG()}{bitDepth}{Resources.Messages.oM()}");

        // Predictor 2 with a depth other than 8 is caught first so that it gets its own message.
        // After that, only 1 (none) and 2 (horizontal differencing) pass.
        long predictor = Scalar(span, tags, PredictorTag, bigEndian, 1);
        if (predictor == 2 && bitDepth != 8)
            throw new NotSupportedException(Resources.Messages.om());
        if (predictor is not (1 or 2))
            throw new NotSupportedException($"TIFF predictor {predictor} is not supported by this fixture subset (or is ambiguous).");
        if (jpeg && predictor != 1)
            throw new NotSupportedException(Resources.Messages.oO());

        // Depths below 8 are widened to one byte per sample, so outputBits is only ever 8 or 16.
        int outputBits = bitDepth == 16 ? 16 : 8;
        int bytesPerSample = bitDepth == 16 ? 2 : 1;
        // With planar configuration 2, each component is its own plane holding one sample per
        // pixel; for example, RGB gives 3 planes of 1. Chunky data is a single plane holding every
        // sample.
        int planeCount = planarConfiguration == 2 ? sampleCount : 1;
        int samplesPerPlane = planarConfiguration == 2 ? 1 : sampleCount;
        // Returns null unless compression is 3 or 4. Fax data must be 1-bit gray.
        FaxLayout? faxLayout = ReadFaxLayout(span, tags, bigEndian, compression);
        if (faxLayout.HasValue && (bitDepth != 1 || colorSpace != TiffColorSpace.Gray))
            throw new NotSupportedException("The CCITT fixture path supports only one-bit monochrome TIFFs.");

        // The buffer is sized for the whole image; for example, 10 x 10 RGB at 16 bits needs 10 *
        // 10 * 3 * 2 = 600 bytes. Every plane writes its own component slot into this shared
        // buffer.
        byte[] sampleBuffer = new byte[width * height * sampleCount * bytesPerSample];
        for (int plane = 0; plane < planeCount; plane++)
        {
            DecodePlane(span, tags, bigEndian, compression, (int)width, (int)height, samplesPerPlane, (int)bitDepth,
                bytesPerSample, plane, planeCount, sampleCount, (int)predictor, colorSpace == TiffColorSpace.Gray,
                jpegTables, faxLayout, sampleBuffer);
        }

        // Inversion runs after widening, so a 1-bit WhiteIsZero sample of 0 first becomes 0 and
        // then 255.
        if (photometric == 0)
            Invert(sampleBuffer, outputBits);

        byte[]? palette = null;
        if (colorSpace == TiffColorSpace.Indexed)
            palette = ReadPalette(span, tags, bigEndian, (int)bitDepth);
        return new TiffBild((int)width, (int)height, colorSpace, outputBits, sampleBuffer, palette);
    }

    /// <summary>
    /// Flips each sample about its maximum value.
    /// </summary>
    private static void Invert(byte[] samples, int bitsPerSample)
    {
        if (bitsPerSample == 16)
        {
            // 16-bit samples are read as high-byte-first pairs, matching what CopyRow writes; for
            // example, 0x0001 becomes 0xFFFE. The index + 1 bound stops the loop before a trailing
            // odd byte.
            for (int index = 0; index + 1 < samples.Length; index += 2)
            {
                int value = 65535 - (samples[index] << 8 | samples[index + 1]);
                samples[index] = (byte)(value >> 8);
                samples[index + 1] = (byte)value;
            }
            return;
        }

        for (int index = 0; index < samples.Length; index++)
            samples[index] = (byte)(255 - samples[index]);
    }

    /// <summary>
    /// Converts the compression code and the T4Options and FillOrder tags into the per-image fax
    /// settings used for every strip.
    /// </summary>
    private static FaxLayout? ReadFaxLayout(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian, long compression)
    {
        if (compression is not (2 or 3 or 4))
            return null;
        // Code 2 (modified Huffman without EOL codes) is refused even though it counts as a fax
        // code.
        if (compression == 2)
            throw new NotSupportedException(Resources.Messages.oP());

        int encodingMode;
        bool endOfLine;
        bool byteAligned;
        if (compression == 4)
        {
            // An encoding mode of -1 marks Group 4; Decompress uses a negative EncodingType to
            // choose the Group 4 decoder.
            encodingMode = -1;
            endOfLine = false;
            byteAligned = false;
        }
        else
        {
            // Only one-dimensional coding is decoded, so bit 0 set is rejected. Bit 2 sets
            // EndOfLine and byte alignment.
            long options = Scalar(span, tags, T4OptionsTag, bigEndian, 0);
            if ((options & 1) != 0)
                throw new NotSupportedException(Resources.Messages.op());
            encodingMode = 0;
            endOfLine = (options & 4) != 0;
            byteAligned = (options & 4) != 0;
        }

        // FillOrder 2 stores the first pixel in the least significant bit, so each byte is
        // mirrored through BitReversal before decoding.
        bool reverseBits = Scalar(span, tags, FillOrderTag, bigEndian, 1) == 2;
        return new FaxLayout(encodingMode, byteAligned, endOfLine, reverseBits);
    }

    /// <summary>
    /// Fills one plane's component slots in the target. A TileWidth tag selects the tile path;
    /// otherwise strips are used.
    /// </summary>
    private static void DecodePlane(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian, long compression,
        int width, int height, int samplesPerPlane, int bitsPerSample, int bytesPerSample, int plane, int planeCount,
        int samplesPerPixel, int predictor, bool gray, byte[] jpegTables, FaxLayout? faxLayout, byte[] target)
    {
        if (tags.ContainsKey(TileWidthTag))
        {
            // The tile path passes no fax options, so CCITT data in tiles is refused up front.
            if (faxLayout.HasValue)
                throw new NotSupportedException(Resources.Messages.oQ());
            DecodeTiles(span, tags, bigEndian, compression, width, height, samplesPerPlane, bitsPerSample, bytesPerSample,
                plane, planeCount, samplesPerPixel, predictor, gray, jpegTables, target);
            return;
        }

        if (!tags.TryGetValue(StripOffsetsTag, out TiffTagEntry stripOffsets))
            throw new InvalidDataException(Resources.Messages.oq());
        long[] offsets = Values(span, stripOffsets, bigEndian);
        if (!tags.TryGetValue(StripByteCountsTag, out TiffTagEntry stripCounts))
            throw new InvalidDataException(Resources.Messages.oR());
        long[] counts = Values(span, stripCounts, bigEndian);
        // Offsets and byte counts must pair up one to one, and there must be at least one strip.
        if (offsets.Length != counts.Length || offsets.Length == 0)
            throw new InvalidDataException("TIFF strip offset and strip byte count counts do not match.");

        // RowsPerStrip defaults to the full height, and a non-positive value is treated the same
        // way. A very large value, such as 4294967295, also gives one strip, because the division
        // below yields 1 and the Math.Min below clamps the rows to the height.
        long rowsPerStrip = Scalar(span, tags, RowsPerStripTag, bigEndian, height);
        if (rowsPerStrip <= 0)
            rowsPerStrip = height;

        // This is a ceiling division; for example, a height of 100 with 16 rows per strip gives 7
        // strips.
        long stripsPerPlane = (height + rowsPerStrip - 1) / rowsPerStrip;
        // With planar data, all of plane 0's strips come first, then plane 1's, and so on; for
        // example, 3 planes of 7 strips require 21 offsets.
        long requiredStrips = stripsPerPlane * planeCount;
        if (offsets.Length != requiredStrips)
            throw new InvalidDataException($"{Resources.Messages.oS()}{offsets.Length}{Resources.Messages.os()}{requiredStrips}{Resources.Messages.V()}");

        // Each row is padded to a whole byte; for example, 10 pixels of 1-bit data take (10 + 7) /
        // 8 = 2 bytes.
        long rowBytes = ((long)width * samplesPerPlane * bitsPerSample + 7) / 8;
        for (int strip = 0; strip < stripsPerPlane; strip++)
        {
            int stripIndex = (int)(plane * stripsPerPlane + strip);
            // Only the last strip can be short; with 100 rows and 16 per strip, strip 6 holds 100
            // - 96 = 4 rows.
            int stripRows = (int)Math.Min(rowsPerStrip, height - strip * rowsPerStrip);
            // Fax options are built per strip because the decoder is given that strip's own row
            // count.
            CcittFaxOptions? faxOptions = faxLayout is FaxLayout layout
                ? new CcittFaxOptions(layout.EncodingMode, width, stripRows, layout.ByteAligned, layout.EndOfLine)
                : null;
            bool reverseBits = faxLayout.HasValue && faxLayout.GetValueOrDefault().ReverseBits;
            // The expected length is one strip's packed size, so each strip is decompressed on its
            // own.
            byte[] decoded = ReadSegment(span, offsets[stripIndex], counts[stripIndex], compression, rowBytes * stripRows, jpegTables, faxOptions, reverseBits);
            // The predictor is undone on the whole decoded strip, row by row across the image
            // width, before samples are unpacked.
            if (predictor == 2)
                decoded = Predictor.Apply(decoded, 2, samplesPerPlane, bitsPerSample, width);

            for (int row = 0; row < stripRows; row++)
            {
                // A strip row always spans the full image width, starting at column 0.
                CopyRow(decoded, row * rowBytes, width, (int)(strip * rowsPerStrip + row), 0, width, width, samplesPerPlane,
                    bitsPerSample, bytesPerSample, plane, planeCount, samplesPerPixel, gray, target, bigEndian);
            }
        }
    }

    /// <summary>
    /// Decodes every tile of one plane. Each tile is decoded to its full padded size, and only the
    /// part inside the image is copied.
    /// </summary>
    private static void DecodeTiles(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian, long compression,
        int width, int height, int samplesPerPlane, int bitsPerSample, int bytesPerSample, int plane, int planeCount,
        int samplesPerPixel, int predictor, bool gray, byte[] jpegTables, byte[] target)
    {
        long tw = Scalar(span, tags, TileWidthTag, bigEndian, 0);
        long th = Scalar(span, tags, TileLengthTag, bigEndian, 0);
        if (tw <= 0 || th <= 0)
            throw new InvalidDataException("TIFF tile dimensions are missing or invalid.");

        // If tile offset or count tags are missing, the strip tags are used instead.
        if (!tags.TryGetValue(TileOffsetsTag, out TiffTagEntry tileOffsets) && !tags.TryGetValue(StripOffsetsTag, out tileOffsets))
            throw new InvalidDataException("TIFF tile offsets are missing.");
        if (!tags.TryGetValue(TileByteCountsTag, out TiffTagEntry tileCounts) && !tags.TryGetValue(StripByteCountsTag, out tileCounts))
            throw new InvalidDataException("TIFF tile byte counts are missing.");

        long[] offsets = Values(span, tileOffsets, bigEndian);
        long[] counts = Values(span, tileCounts, bigEndian);
        if (offsets.Length != counts.Length || offsets.Length == 0)
            throw new InvalidDataException("TIFF tile offset and tile byte count counts do not match.");

        // These are ceiling divisions; for example, a width of 100 with 64-pixel tiles gives 2
        // tiles across.
        long tilesAcross = (width + tw - 1) / tw;
        long tilesDown = (height + th - 1) / th;
        long tilesPerPlane = tilesAcross * tilesDown;
        if (offsets.Length != tilesPerPlane * planeCount)
            throw new InvalidDataException($"{Resources.Messages.oS()}{offsets.Length}{Resources.Messages.oV()}{tilesPerPlane * planeCount}{Resources.Messages.V()}");

        // The row stride is based on the full tile width, even for edge tiles, because every tile
        // is stored at full size.
        long rowBytes = (tw * samplesPerPlane * bitsPerSample + 7) / 8;
        long tileBytes = rowBytes * th;
        // This caps the allocation for a single decoded tile, independent of MaxPixels.
        if (tileBytes > 256_000_000)
            throw new InvalidDataException("A TIFF tile exceeds the fixture memory limit.");

        for (int y = 0; y < tilesDown; y++)
        {
            for (int x = 0; x < tilesAcross; x++)
            {
                // Tiles are ordered row by row within a plane, and planes follow one another.
                int tileIndex = (int)(plane * tilesPerPlane + y * tilesAcross + x);
                // The tile path passes no fax options and never reverses bits.
                byte[] decoded = ReadSegment(span, offsets[tileIndex], counts[tileIndex], compression, tileBytes, jpegTables, null, false);

                if (predictor == 2)
                    decoded = Predictor.Apply(decoded, 2, samplesPerPlane, bitsPerSample, (int)tw);

                // Edge tiles are clipped to the image; for x = 1 with 64-pixel tiles and a width
                // of 100, only 100 - 64 = 36 pixels are copied.
                int tileWidth = (int)Math.Min(tw, width - x * tw);
                for (int row = 0; row < th; row++)
                {
                    int imageRow = (int)(y * th + row);
                    // Padding rows below the image are skipped.
                    if (imageRow >= height)
                        break;

                    CopyRow(
                        decoded,
                        row * rowBytes,
                        width,
                        imageRow,
                        (int)(x * tw),
                        tileWidth,
                        (int)tw,
                        samplesPerPlane,
                        bitsPerSample,
                        bytesPerSample,
                        plane,
                        planeCount,
                        samplesPerPixel,
                        gray,
                        target,
                        bigEndian);
                }
            }
        }
    }

    /// <summary>
    /// Bounds-checks a segment and decompresses it. Writing the test as length &gt; span.Length -
    /// offset, rather than offset + length, avoids overflow. Decoded output longer than expected is
    /// accepted, because CopyRow reads only what it needs.
    /// </summary>
    private static byte[] ReadSegment(ReadOnlySpan<byte> span, long offset, long length, long compression, long expectedLength,
        byte[] jpegTables, CcittFaxOptions? faxOptions, bool reverseBits)
    {
        if (offset < 0 || length < 0 || offset > span.Length || length > span.Length - offset)
            throw new InvalidDataException(Resources.Messages.oW());

        // Both casts fit in int, because the checks above keep offset and length within
        // span.Length.
        byte[] decoded = Decompress(span.Slice((int)offset, (int)length), compression, expectedLength, jpegTables, faxOptions, reverseBits);
        if (decoded.Length < expectedLength)
            throw new InvalidDataException($"{Resources.Messages.ow()}{decoded.Length}{Resources.Messages.oX()}{expectedLength}{Resources.Messages.ox()}");
        return decoded;
    }

    /// <summary>
    /// Copies pixelCount pixels of one row from a decoded segment into the target. Each sample is
    /// written at its interleaved position for the given row, column and component, and unpacked or
    /// byte-swapped as required.
    /// </summary>
    private static void CopyRow(
        byte[] source,
        long sourceOffset,
        int imageWidth,
        int row,
        int column,
        int pixelCount,
        int tileWidth,
        int samplesPerPlane,
        int bitsPerSample,
        int bytesPerSample,
        int plane,
        int planeCount,
        int samplesPerPixel,
        bool gray,
        byte[] target,
        bool bigEndian)
    {
        for (int pixel = 0; pixel < pixelCount; pixel++)
        {
            for (int sample = 0; sample < samplesPerPlane; sample++)
            {
                int sampleIndex = pixel * samplesPerPlane + sample;
                // In chunky data the sample index is the component; in planar data the plane
                // number is.
                int component = planeCount == 1 ? sample : plane;
                // For example, with row 1, width 10, column 0, pixel 2, 3 samples and component 1
                // at 1 byte per sample, the index is ((1*10 + 0 + 2) * 3 + 1) * 1 = 37.
                long targetIndex = (((long)row * imageWidth + column + pixel) * samplesPerPixel + component) * bytesPerSample;

                if (bitsPerSample == 8)
                {
                    target[targetIndex] = source[sourceOffset + sampleIndex];
                }
                else if (bitsPerSample == 16)
                {
                    // The target always holds the high byte first, so little-endian source pairs
                    // are swapped.
                    if (bigEndian)
                    {
                        target[targetIndex] = source[sourceOffset + sampleIndex * 2];
                        target[targetIndex + 1] = source[sourceOffset + sampleIndex * 2 + 1];
                    }
                    else
                    {
                        target[targetIndex] = source[sourceOffset + sampleIndex * 2 + 1];
                        target[targetIndex + 1] = source[sourceOffset + sampleIndex * 2];
                    }
                }
                else
                {
                    // Packed samples are read most significant bits first. For example, at 4 bits,
                    // sampleIndex 3 lies in byte 1 with a shift of 8 - 4 - 1*4 = 0, which is the
                    // low nibble.
                    int samplesPerByte = 8 / bitsPerSample;
                    byte packed = source[sourceOffset + sampleIndex / samplesPerByte];
                    int shift = 8 - bitsPerSample - (sampleIndex % samplesPerByte) * bitsPerSample;
                    int value = (packed >> shift) & ((1 << bitsPerSample) - 1);
                    // Gray values are stretched to 0..255; for example, a 2-bit value of 2 gives 2
                    // * 255 / 3 = 170. Indexed values keep the raw index so they still address the
                    // palette.
                    target[targetIndex] = gray ? (byte)(value * 255 / ((1 << bitsPerSample) - 1)) : (byte)value;
                }
            }
        }
    }

    /// <summary>
    /// Turns one JPEG strip or tile into pixels. When JPEGTables is a complete SOI..EOI stream and
    /// the strip starts with SOI, the tables without their EOI are joined to the strip without its
    /// SOI. For example, 10 table bytes and a 100-byte strip give 8 + 98 = 106 bytes.
    /// </summary>
    private static byte[] DecodeJpeg(ReadOnlySpan<byte> strip, byte[] tables)
    {
        bool hasTables = tables.Length >= 4 && tables[0] == 0xFF && tables[1] == 0xD8 && tables[^2] == 0xFF && tables[^1] == 0xD9;
        bool stripHasStart = strip.Length >= 2 && strip[0] == 0xFF && strip[1] == 0xD8;
        byte[] stream;
        if (hasTables && stripHasStart)
        {
            stream = new byte[tables.Length - 2 + (strip.Length - 2)];
            tables.AsSpan(0, tables.Length - 2).CopyTo(stream);
            strip[2..].CopyTo(stream.AsSpan(tables.Length - 2));
        }
        else
        {
            stream = strip.ToArray();
        }

        DecodedImage image;
        try
        {
            image = JpegDecoder.Decode(stream);
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or InvalidDataException or NotSupportedException))
        {
            throw new InvalidDataException(Resources.Messages.oY(), exception);
        }

        return image.Pixels.ToArray();
    }

    /// <summary>
    /// Dispatches on the TIFF compression code. Every branch returns a fresh array that ReadSegment
    /// then checks against the expected length.
    /// </summary>
    private static byte[] Decompress(ReadOnlySpan<byte> data, long compression, long expectedLength, byte[] jpegTables,
        CcittFaxOptions? faxOptions, bool reverseBits)
    {
        switch (compression)
        {
            case 1:
                return data.ToArray();
            case 3:
            case 4:
                {
                    if (faxOptions is not CcittFaxOptions options)
                        throw new NotSupportedException($"{Resources.Messages.oZ()}{compression}{Resources.Messages.oz()}");

                    ReadOnlySpan<byte> source = reverseBits ? ReverseBits(data) : data;
                    // The mode chosen by ReadFaxLayout (0 for code 3, -1 for code 4) is the first
                    // argument to CcittFaxOptions. A non-negative EncodingType takes the Group 3
                    // one-dimensional decoder; otherwise the Group 4 decoder is used.
                    return options.EncodingType >= 0
                        ? CcittFaxDecoder.DecodeGroup3OneDimensional(source, options, expectedLength)
                        : CcittFaxDecoder.DecodeGroup4(source, options, expectedLength);
                }
            case 5:
                // LZW data that fails to decode is reported as NotSupportedException rather than
                // InvalidDataException.
                try
                {
                    return LzwDecoder.Decode(data, expectedLength, true);
                }
                catch (InvalidDataException exception)
                {
                    throw new NotSupportedException(Resources.Messages.oy(), exception);
                }
            case 7:
                return DecodeJpeg(data, jpegTables);
            // Codes 8 and 32946 are both Deflate with a zlib wrapper.
            case 8:
            case 32946:
                return Inflate(data, expectedLength);
            case 32773:
                return UnpackBits(data, expectedLength);
            default:
                throw new NotSupportedException($"{Resources.Messages.PA()}{compression}{Resources.Messages.Cc()}");
        }
    }

    /// <summary>
    /// Bit i of each value becomes bit 7 - i of the table entry.
    /// </summary>
    private static byte[] CreateBitReversalTable()
    {
        byte[] table = new byte[256];
        for (int value = 0; value < 256; value++)
        {
            int reversed = 0;
            for (int bit = 0; bit < 8; bit++)
                reversed = (reversed << 1) | ((value >> bit) & 1);
            table[value] = (byte)reversed;
        }
        return table;
    }

    private static byte[] ReverseBits(ReadOnlySpan<byte> data)
    {
        byte[] reversed = new byte[data.Length];
        for (int index = 0; index < data.Length; index++)
            reversed[index] = BitReversal[data[index]];
        return reversed;
    }

    /// <summary>
    /// Reads from the zlib stream until the output is full or the stream ends. Anything beyond
    /// expectedLength is left unread, and a short stream throws below.
    /// </summary>
    private static byte[] Inflate(ReadOnlySpan<byte> data, long expectedLength)
    {
        byte[] output = new byte[expectedLength];
        int written = 0;
        try
        {
            using ZLibStream stream = new(new MemoryStream(data.ToArray()), CompressionMode.Decompress);
            int read;
            while (written < output.Length && (read = stream.Read(output, written, output.Length - written)) > 0)
                written += read;
        }
        catch (InvalidDataException exception)
        {
            throw new InvalidDataException(Resources.Messages.Pa(), exception);
        }

        if (written < output.Length)
            throw new InvalidDataException(Resources.Messages.PB());
        return output;
    }

    /// <summary>
    /// This is PackBits. A header from 0 to 127 copies the next header + 1 bytes literally. A
    /// header from -1 to -127 repeats the next byte 1 - header times, so -3 gives 4 copies. A
    /// header of -128 is skipped.
    /// </summary>
    private static byte[] UnpackBits(ReadOnlySpan<byte> data, long expectedLength)
    {
        byte[] output = new byte[expectedLength];
        int written = 0;
        int position = 0;
        while (position < data.Length && written < output.Length)
        {
            sbyte header = (sbyte)data[position++];
            if (header >= 0)
            {
                int count = header + 1;
                // A literal run cut off by the end of the data is shortened, and every run is
                // capped at the remaining output space.
                if (position + count > data.Length)
                    count = data.Length - position;
                count = Math.Min(count, output.Length - written);
                data.Slice(position, count).CopyTo(output.AsSpan(written));
                written += count;
                position += count;
            }
            else if (header != -128)
            {
                // A repeat header at the very end of the data, with no value byte after it, ends
                // decoding.
                if (position >= data.Length)
                    break;
                byte value = data[position++];
                int count = Math.Min(1 - header, output.Length - written);
                output.AsSpan(written, count).Fill(value);
                written += count;
            }
        }

        // Output shorter than expectedLength is rejected rather than left zero-filled.
        if (written < output.Length)
            throw new InvalidDataException(Resources.Messages.Pb());
        return output;
    }

    /// <summary>
    /// Converts the ColorMap into interleaved RGB triples. The tag holds 3 * 2^bits 16-bit values,
    /// with all reds first, then all greens, then all blues. For example, 8 bits needs 256 entries
    /// and 768 values.
    /// </summary>
    private static byte[] ReadPalette(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian, int bitsPerSample)
    {
        if (!tags.TryGetValue(ColorMapTag, out TiffTagEntry colorMap))
            throw new InvalidDataException(Resources.Messages.PC());

        int entries = 1 << bitsPerSample;
        long[] values = Values(span, colorMap, bigEndian);
        if (values.Length != entries * 3)
            throw new InvalidDataException($"{Resources.Messages.Pc()}{values.Length}{Resources.Messages.PD()}{entries * 3}{Resources.Messages.V()}");

        byte[] palette = new byte[entries * 3];
        for (int index = 0; index < entries; index++)
        {
            palette[index * 3] = ToByte(values[index]);
            palette[index * 3 + 1] = ToByte(values[entries + index]);
            palette[index * 3 + 2] = ToByte(values[2 * entries + index]);
        }
        return palette;
    }

    /// <summary>
    /// Keeps the high byte of a 16-bit color value; for example, 0xFFFF gives 255 and 0x8000 gives
    /// 128. Values outside 0..65535 are clamped first.
    /// </summary>
    private static byte ToByte(long value) => (byte)(Math.Clamp(value, 0L, 65535L) >> 8);

    /// <summary>
    /// Holds the per-image fax settings from ReadFaxLayout; DecodePlane adds the width and row
    /// count to make the per-strip CcittFaxOptions.
    /// </summary>
    private readonly record struct FaxLayout(int EncodingMode, bool ByteAligned, bool EndOfLine, bool ReverseBits);
}
