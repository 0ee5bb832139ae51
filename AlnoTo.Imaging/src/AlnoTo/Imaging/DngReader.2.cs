namespace AlnoTo.Imaging;

/// TIFF/DNG reading, without a TIFF library: only DNG is taken from it, and only the camera
/// raw as it is stored there. What comes out is not a preview but the exposure that was
/// recorded. The colours are taken through the camera's own colour matrix into sRGB.
public static class DngReader
{
    /// Pixels accepted at most: the plane is held as doubles and written as a picture, and
    /// a file that claims to be larger is refused.
    private const int MaxPixels = 200_000_000;

    private const int TagNewSubFileType = 0x00FE;
    private const int TagImageWidth = 0x0100;
    private const int TagImageLength = 0x0101;
    private const int TagBitsPerSample = 0x0102;
    private const int TagCompression = 0x0103;
    private const int TagPhotometric = 0x0106;
    private const int TagStripOffsets = 0x0111;
    private const int TagRowsPerStrip = 0x0116;
    private const int TagSamplesPerPixel = 0x0115;
    private const int TagStripByteCounts = 0x0117;
    private const int TagTileWidth = 0x0142;
    private const int TagTileLength = 0x0143;
    private const int TagTileOffsets = 0x0144;
    private const int TagTileByteCounts = 0x0145;
    private const int TagSubIfds = 0x014A;
    private const int TagCfaPattern = 0x828E;
    private const int TagDngVersion = 0xC612;
    private const int TagUniqueCameraModel = 0xC614;
    private const int TagBlackLevel = 0xC61A;
    private const int TagWhiteLevel = 0xC61D;
    private const int TagColorMatrix1 = 0xC621;
    private const int TagAsShotNeutral = 0xC628;

    /// Photometric interpretations that hold raw sensor data: colour filter array and linear raw.
    private const int PhotometricCfa = 32803;
    private const int PhotometricLinearRaw = 34892;

    /// Whether the bytes are a DNG, without reading the samples: the file is a TIFF and its
    /// first directory carries the DNG version tag. A TIFF that is not a DNG is not one.
    public static bool IsDng(ReadOnlySpan<byte> data)
    {
        try
        {
            if (!TiffDirectory.TryReadHeader(data, out var bigEndian, out var firstDirectory))
            {
                return false;
            }
            // A malformed directory counts as not a DNG instead of throwing.
            return TiffDirectory.Read(data, firstDirectory, bigEndian).ContainsKey(TagDngVersion);
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// The raw exposure as it was taken: the grid of sensor values with its grid position,
    /// the white balance the camera stored and the matrix into its own colours. Un-developed
    /// picture data; Develop gives the standard render.
    public static DngRawImage ReadRaw(ReadOnlySpan<byte> data)
    {
        if (!TiffDirectory.TryReadHeader(data, out var bigEndian, out var firstDirectory))
        {
            throw new InvalidDataException("DNG: kein TIFF-Kopf.");
        }

        var root = TiffDirectory.Read(data, firstDirectory, bigEndian);
        if (!root.ContainsKey(TagDngVersion))
        {
            throw new InvalidDataException("DNG: die Kennung DNGVersion fehlt.");
        }

        var raw = FindRawDirectory(data, root, bigEndian)
            ?? throw new InvalidDataException("DNG: kein Rohbild-Verzeichnis gefunden.");

        var width = (int)TiffDirectory.Scalar(data, raw, TagImageWidth, bigEndian, 0);
        var height = (int)TiffDirectory.Scalar(data, raw, TagImageLength, bigEndian, 0);
        // The product is taken in long so that large claimed sizes cannot overflow past the limit
        // check.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
        {
            throw new InvalidDataException($"DNG: unbrauchbare Rohbildmasse {width}x{height}.");
        }
        var bits = (int)TiffDirectory.Scalar(data, raw, TagBitsPerSample, bigEndian, 16);
        // Only one value per sensor cell is read; three-channel LinearRaw is refused.
        if ((int)TiffDirectory.Scalar(data, raw, TagSamplesPerPixel, bigEndian, 1) != 1)
        {
            throw new NotSupportedException("DNG: nur Rohdaten mit einem Wert je Sensorzelle werden gelesen (kein LinearRaw mit drei Kanaelen).");
        }

        var samples = ReadSamples(data, raw, bigEndian, width, height, bits);
        var pattern = ReadPattern(data, raw);
        var (black, white) = ReadLevels(data, raw, bigEndian, bits);

        return new DngRawImage(
            width, height, samples, pattern, black, white,
            ReadRationalTag(data, root, TagAsShotNeutral, bigEndian, 3),
            ReadRationalTag(data, root, TagColorMatrix1, bigEndian, 9),
            ReadAscii(data, root, TagUniqueCameraModel));
    }

    /// The standard development of a raw exposure: neutral, without the DNG opcodes, in sRGB
    /// with its transfer curve.
    public static RgbaImage Decode(ReadOnlySpan<byte> data) =>
        Develop(ReadRaw(data));

    /// <summary>
    /// Develops in order: black and white levels to 0..1, white balance per CFA cell, bilinear
    /// demosaic, camera to sRGB matrix, then the sRGB curve to 8 bits with opaque alpha.
    /// </summary>
    public static RgbaImage Develop(DngRawImage raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // Span is at least 1, so the division never goes by zero. Black 512 and white 16383 give a
        // span of 15871.
        var span = Math.Max(1.0, raw.WhiteLevel - raw.BlackLevel);
        var normalised = new double[raw.Width * raw.Height];
        for (var i = 0; i < normalised.Length; i++)
        {
            normalised[i] = Math.Clamp((raw.Samples[i] - raw.BlackLevel) / span, 0.0, 1.0);
        }

        // White balance: each channel is scaled by the gain the recorded neutral asks for;
        // levels beyond 1.0 are clipped.
        var gain = WhiteBalanceGain(raw.AsShotNeutral);
        for (var y = 0; y < raw.Height; y++)
        {
            for (var x = 0; x < raw.Width; x++)
            {
                // The CFA pattern repeats every 2×2 cells, so only the parity of x and y matters:
                // x=3, y=2 gives index 0*2+1 = 1, the top-right entry.
                var channel = raw.Pattern[((y & 1) * 2) + (x & 1)];
                normalised[(y * raw.Width) + x] = Math.Min(1.0, normalised[(y * raw.Width) + x] * gain[channel]);
            }
        }

        // White balance has to be applied before demosaicking, because the gain depends on the
        // cell's own CFA channel, which is lost once every pixel has three values.
        var demosaicked = BayerDemosaic.Bilinear(normalised, raw.Width, raw.Height, raw.Pattern);
        var toSrgb = CameraToSrgb(raw.ColorMatrix);

        // For images from ReadRaw this is at most 200,000,000 * 4 = 800,000,000 bytes, which fits
        // in an int.
        var pixels = new byte[raw.Width * raw.Height * 4];
        for (var i = 0; i < raw.Width * raw.Height; i++)
        {
            var r = demosaicked[i * 3];
            var g = demosaicked[(i * 3) + 1];
            var b = demosaicked[(i * 3) + 2];
            for (var c = 0; c < 3; c++)
            {
                var value = toSrgb[c * 3] * r + toSrgb[(c * 3) + 1] * g + toSrgb[(c * 3) + 2] * b;
                // SrgbCurve already clamps to 0..1, so the rounded value lies in 0..255 before the
                // byte cast.
                pixels[(i * 4) + c] = (byte)Math.Clamp(Math.Round(SrgbCurve(value) * 255.0), 0.0, 255.0);
            }
            pixels[(i * 4) + 3] = 255;
        }

        return new RgbaImage(raw.Width, raw.Height, pixels);
    }

    /// The gain for each CFA channel that the camera's as-shot neutral asks for: the level of
    /// its channel relative to green (greens themselves at neutral).
    private static double[] WhiteBalanceGain(double[]? neutral)
    {
        if (neutral is not { Length: 3 } || neutral[0] <= 0 || neutral[1] <= 0 || neutral[2] <= 0)
        {
            return [1.0, 1.0, 1.0];
        }
        // Gains are relative to green. With a neutral of 0.5, 1.0, 0.8 the gains are 2.0, 1.0 and
        // 1.25.
        return [neutral[1] / neutral[0], 1.0, neutral[1] / neutral[2]];
    }

    /// The camera's colour matrix taken to sRGB. ColorMatrix1 maps XYZ to camera colours;
    /// without one the colours are passed through unchanged.
    private static double[] CameraToSrgb(double[]? colorMatrix)
    {
        // Used whenever the matrix is missing, has the wrong size or cannot be inverted.
        var identity = new[] { 1.0, 0, 0, 0, 1.0, 0, 0, 0, 1.0 };
        if (colorMatrix is not { Length: 9 })
        {
            return identity;
        }

        // Linear sRGB (D65) to XYZ.
        double[] srgbToXyz =
        [
            0.4124564, 0.3575761, 0.1804375,
            0.2126729, 0.7151522, 0.0721750,
            0.0193339, 0.1191920, 0.9503041
        ];

        // Camera from sRGB is M·(XYZ from sRGB), each row scaled so that white stays white;
        // its inverse takes camera colours to sRGB.
        var camera = new double[9];
        for (var row = 0; row < 3; row++)
        {
            var sum = 0.0;
            for (var col = 0; col < 3; col++)
            {
                var value = 0.0;
                for (var k = 0; k < 3; k++)
                {
                    value += colorMatrix[(row * 3) + k] * srgbToXyz[(k * 3) + col];
                }
                camera[(row * 3) + col] = value;
                sum += value;
            }
            // A row summing to about zero cannot be scaled, so the colours are passed through
            // unchanged.
            if (Math.Abs(sum) < 1e-9)
            {
                return identity;
            }
            for (var col = 0; col < 3; col++)
            {
                // After this each row sums to 1, so camera (1,1,1) comes from sRGB (1,1,1), and
                // the inverse keeps white at white.
                camera[(row * 3) + col] /= sum;
            }
        }

        var inverse = Invert3x3(camera);
        return inverse ?? identity;
    }

    private static double[]? Invert3x3(double[] m)
    {
        var a = (m[4] * m[8]) - (m[5] * m[7]);
        var b = (m[5] * m[6]) - (m[3] * m[8]);
        var c = (m[3] * m[7]) - (m[4] * m[6]);
        // Expansion along the first row; a, b and c are that row's cofactors and also form the
        // first column of the inverse.
        var det = (m[0] * a) + (m[1] * b) + (m[2] * c);
        if (Math.Abs(det) < 1e-9)
        {
            return null;
        }

        return
        [
            a / det, ((m[2] * m[7]) - (m[1] * m[8])) / det, ((m[1] * m[5]) - (m[2] * m[4])) / det,
            b / det, ((m[0] * m[8]) - (m[2] * m[6])) / det, ((m[2] * m[3]) - (m[0] * m[5])) / det,
            c / det, ((m[1] * m[6]) - (m[0] * m[7])) / det, ((m[0] * m[4]) - (m[1] * m[3])) / det
        ];
    }

    /// The sRGB transfer function: linear to stored.
    private static double SrgbCurve(double value)
    {
        value = Math.Clamp(value, 0.0, 1.0);
        // Below 0.0031308 the curve is linear. A linear 0.18 comes out near 0.461, which is 118
        // after scaling to 255.
        return value <= 0.0031308 ? 12.92 * value : (1.055 * Math.Pow(value, 1.0 / 2.4)) - 0.055;
    }

    /// The directory that holds the camera's picture data as it was recorded: a directory
    /// flagged as reduced resolution is a preview and is never the raw exposure. Of the rest
    /// the one with most pixels is taken; the root directory is a candidate as well as its
    /// sub-directories.
    private static Dictionary<int, TiffTagEntry>? FindRawDirectory(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> root, bool bigEndian)
    {
        var candidates = new List<Dictionary<int, TiffTagEntry>> { root };
        if (root.TryGetValue(TagSubIfds, out var sub))
        {
            foreach (var offset in TiffDirectory.ReadValues(data, sub, bigEndian))
            {
                try
                {
                    // A sub-directory that cannot be read is skipped rather than failing the whole
                    // file.
                    candidates.Add(TiffDirectory.Read(data, offset, bigEndian));
                }
                catch (InvalidDataException)
                {
                    // A bad sub-directory is not the raw exposure either; others are taken.
                }
            }
        }

        Dictionary<int, TiffTagEntry>? best = null;
        var bestPixels = 0L;
        foreach (var candidate in candidates)
        {
            // Default -1 matches neither raw code, so a directory without Photometric is never
            // chosen.
            var photometric = TiffDirectory.Scalar(data, candidate, TagPhotometric, bigEndian, -1);
            if (photometric != PhotometricCfa && photometric != PhotometricLinearRaw)
            {
                continue;
            }
            // Bit 0 of NewSubFileType marks a reduced-resolution image.
            var reduced = TiffDirectory.Scalar(data, candidate, TagNewSubFileType, bigEndian, 0) & 1;
            var pixels = TiffDirectory.Scalar(data, candidate, TagImageWidth, bigEndian, 0)
                * TiffDirectory.Scalar(data, candidate, TagImageLength, bigEndian, 0);
            // Strict comparison keeps the first of equally large candidates, and the root is
            // listed first.
            if (reduced == 0 && pixels > bestPixels)
            {
                best = candidate;
                bestPixels = pixels;
            }
        }
        return best;
    }

    private static ushort[] ReadSamples(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> raw,
        bool bigEndian, int width, int height, int bits)
    {
        if (bits != 8 && bits != 10 && bits != 12 && bits != 14 && bits != 16)
        {
            throw new NotSupportedException($"DNG: {bits} Bit je Sensorwert werden nicht gelesen.");
        }
        var compression = TiffDirectory.Scalar(data, raw, TagCompression, bigEndian, 1);
        var samples = new ushort[width * height];

        var tileWidth = (int)TiffDirectory.Scalar(data, raw, TagTileWidth, bigEndian, 0);
        var tileHeight = (int)TiffDirectory.Scalar(data, raw, TagTileLength, bigEndian, 0);
        // Tiles are used only when both tile sizes are positive and tile offsets exist; otherwise
        // the strip tags are read.
        var tiled = tileWidth > 0 && tileHeight > 0 && raw.ContainsKey(TagTileOffsets);

        var offsets = ReadOffsets(data, raw, tiled ? TagTileOffsets : TagStripOffsets, bigEndian);
        var counts = ReadOffsets(data, raw, tiled ? TagTileByteCounts : TagStripByteCounts, bigEndian);
        // Fewer byte counts than offsets is an error; extra counts are ignored.
        if (offsets.Length == 0 || counts.Length < offsets.Length)
        {
            throw new InvalidDataException("DNG: die Rohdaten sind nicht auffindbar.");
        }

        if (!tiled)
        {
            tileWidth = width;
            // A missing RowsPerStrip means one strip of the whole height; zero or negative is
            // treated the same way.
            tileHeight = (int)TiffDirectory.Scalar(data, raw, TagRowsPerStrip, bigEndian, height);
            if (tileHeight <= 0)
            {
                tileHeight = height;
            }
        }
        // Tiles per row, rounded up: a width of 4000 with 256-wide tiles gives 16.
        var perRow = tiled ? (width + tileWidth - 1) / tileWidth : 1;

        for (var i = 0; i < offsets.Length; i++)
        {
            var offset = offsets[i];
            var count = counts[i];
            // Written as a subtraction so that offset + count is never formed.
            if (offset < 0 || count < 0 || offset > data.Length - count)
            {
                throw new InvalidDataException("DNG: ein Datenblock liegt ausserhalb der Datei.");
            }
            var block = data.Slice((int)offset, (int)count);
            var originX = tiled ? (i % perRow) * tileWidth : 0;
            // Tiles are numbered row by row. With 16 per row, tile 17 starts at x 256, one tile
            // height down.
            var originY = tiled ? (i / perRow) * tileHeight : i * tileHeight;

            if (compression == 1)
            {
                CopyPacked(block, samples, width, height, originX, originY, tileWidth, tileHeight, bits, bigEndian);
            }
            else if (compression == 7)
            {
                // Lossless JPEG goes through LosslessJpegDecoder.
                CopyLosslessJpeg(block, samples, width, height, originX, originY, tileWidth, tileHeight);
            }
            else
            {
                throw new NotSupportedException($"DNG: die Kompression {compression} wird nicht gelesen (nur unkomprimiert und verlustfreies JPEG).");
            }
        }
        return samples;
    }

    private static long[] ReadOffsets(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> raw, int tag, bool bigEndian)
    {
        return raw.TryGetValue(tag, out var entry)
            ? TiffDirectory.ReadValues(data, entry, bigEndian)
            : Array.Empty<long>();
    }

    /// 8- and 16-bit rows are read directly; other depths bit by bit, most significant first.
    private static void CopyPacked(ReadOnlySpan<byte> block, ushort[] samples, int width, int height,
        int originX, int originY, int tileWidth, int tileHeight, int bits, bool bigEndian)
    {
        // Each row starts on a whole byte. 255 samples of 14 bits are 3570 bits, which is 447
        // bytes.
        var rowBytes = (int)(((long)tileWidth * bits + 7) / 8);
        for (var y = 0; y < tileHeight; y++)
        {
            var targetY = originY + y;
            // Edge tiles may reach past the picture; that padding is not copied.
            if (targetY >= height)
            {
                break;
            }
            var rowOffset = y * rowBytes;
            if (rowOffset >= block.Length)
            {
                break;
            }
            for (var x = 0; x < tileWidth; x++)
            {
                var targetX = originX + x;
                if (targetX >= width)
                {
                    break;
                }
                int value;
                if (bits == 16)
                {
                    var byteIndex = rowOffset + (x * 2);
                    if (byteIndex + 2 > block.Length)
                    {
                        // A short block ends the copy; samples not reached stay 0.
                        return;
                    }
                    value = bigEndian
                        ? (block[byteIndex] << 8) | block[byteIndex + 1]
                        : block[byteIndex] | (block[byteIndex + 1] << 8);
                }
                else if (bits == 8)
                {
                    var byteIndex = rowOffset + x;
                    if (byteIndex >= block.Length)
                    {
                        return;
                    }
                    value = block[byteIndex];
                }
                else
                {
                    // Bits past the end of the block are read as 0.
                    value = ReadBitsBigEndian(block, (long)rowOffset * 8 + (long)x * bits, bits);
                }
                // The depth is at most 16 bits, so the value fits a ushort.
                samples[(targetY * width) + targetX] = (ushort)value;
            }
        }
    }

    private static int ReadBitsBigEndian(ReadOnlySpan<byte> block, long bitOffset, int count)
    {
        var value = 0;
        for (var i = 0; i < count; i++)
        {
            var absolute = bitOffset + i;
            var byteIndex = (int)(absolute >> 3);
            var bit = 7 - (int)(absolute & 7);
            // A bit index past the block reads as unset.
            var set = byteIndex < block.Length && ((block[byteIndex] >> bit) & 1) == 1;
            value = (value << 1) | (set ? 1 : 0);
        }
        return value;
    }

    private static void CopyLosslessJpeg(ReadOnlySpan<byte> block, ushort[] samples, int width, int height,
        int originX, int originY, int tileWidth, int tileHeight)
    {
        var tile = LosslessJpegDecoder.Decode(block);
        // The decoded components of a row lie next to each other and are spread over consecutive
        // sensor columns. Two components of width 128 fill 256 columns.
        var rowLength = tile.Width * tile.Components;
        for (var y = 0; y < tile.Height && y < tileHeight; y++)
        {
            var targetY = originY + y;
            if (targetY >= height)
            {
                break;
            }
            for (var x = 0; x < rowLength && x < tileWidth; x++)
            {
                var targetX = originX + x;
                if (targetX >= width)
                {
                    break;
                }
                samples[(targetY * width) + targetX] = tile.Samples[(y * rowLength) + x];
            }
        }
    }

    private static int[] ReadPattern(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> raw)
    {
        var bytes = TiffDirectory.ReadBytes(data, raw, TagCfaPattern);
        if (bytes.Length < 4)
        {
            // Without a usable CFA pattern the layout 0,1 over 1,2 is assumed.
            return [0, 1, 1, 2];
        }
        var pattern = new int[4];
        for (var i = 0; i < 4; i++)
        {
            // Values above 2 become 1, so every entry stays a valid index into the three gains.
            pattern[i] = bytes[i] <= 2 ? bytes[i] : 1;
        }
        return pattern;
    }

    private static (double Black, double White) ReadLevels(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> raw, bool bigEndian, int bits)
    {
        var black = 0.0;
        if (raw.TryGetValue(TagBlackLevel, out var entry))
        {
            // Only the first value is taken, as the level of all channels.
            var values = TiffDirectory.ReadRationals(data, entry, bigEndian);
            if (values.Length > 0)
            {
                black = values[0];
            }
        }
        // The largest value the depth can hold, e.g. 4095 for 12 bits.
        var fullScale = (1L << bits) - 1;
        var white = TiffDirectory.Scalar(data, raw, TagWhiteLevel, bigEndian, fullScale);
        // A white level not above black is raised to black + 1, keeping the span positive.
        return (black, white > black ? white : black + 1.0);
    }

    private static double[]? ReadRationalTag(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> tags, int tag, bool bigEndian, int expected)
    {
        if (!tags.TryGetValue(tag, out var entry))
        {
            return null;
        }
        var values = TiffDirectory.ReadRationals(data, entry, bigEndian);
        // A count other than the expected one gives null; Develop then falls back to unity gains
        // or the identity matrix.
        return values.Length == expected ? values : null;
    }

    private static string? ReadAscii(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> tags, int tag)
    {
        var bytes = TiffDirectory.ReadBytes(data, tags, tag);
        if (bytes.Length == 0)
        {
            return null;
        }
        // The text ends at the first NUL. Text that is empty after trimming gives null.
        var end = Array.IndexOf(bytes, (byte)0);
        var text = System.Text.Encoding.ASCII.GetString(bytes, 0, end >= 0 ? end : bytes.Length).Trim();
        return text.Length > 0 ? text : null;
    }
}
