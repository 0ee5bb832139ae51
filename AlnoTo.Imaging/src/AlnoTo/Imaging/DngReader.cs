/*
 * Turns a DNG byte buffer into either raw sensor samples or a developed RGBA image. ReadRaw parses
 * the TIFF header and root directory, picks the largest full-resolution raw directory among the
 * root and its SubIFDs, and unpacks its strips or tiles into one ushort per pixel. It also
 * collects the CFA layout, black and white levels, and the neutral and color-matrix tags. Develop
 * then normalizes the samples to 0..1, applies white-balance gains per CFA site, demosaics, maps
 * camera RGB to sRGB through the inverted matrix, and gamma-encodes each pixel to bytes. Decode
 * runs ReadRaw followed by Develop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlnoTo.Imaging;

/// <summary>
/// Decodes Adobe DNG raw files into 8-bit images with a small raw developer.
/// </summary>
/// <remarks>
/// The supported path is uncompressed CFA or Lossless JPEG frames from the largest raw IFD.
/// Demosaicing, white balance, and color correction stay in this module; the result
/// holds ordinary RGBA pixels.
/// </remarks>
public static class DngReader {
    /// <summary>
    /// Largest raw frame, in pixels, that this reader accepts.
    /// </summary>
    private const int MaxPixels = 200_000_000;

    #region TIFF/DNG constants

    private const int NewSubFileTypeTag = 254,
        ImageWidthTag = 256,
        ImageLengthTag = 257,
        BitsPerSampleTag = 258,
        CompressionTag = 259,
        PhotometricInterpretationTag = 262,
        StripOffsetsTag = 273,
        RowsPerStripTag = 278,
        SamplesPerPixelTag = 277,
        StripByteCountsTag = 279,
        TileWidthTag = 322,
        TileLengthTag = 323,
        TileOffsetsTag = 324,
        TileByteCountsTag = 325,
        SubIfdsTag = 330,
        CfaPatternTag = 33422,
        DngVersionTag = 50706,
        UniqueCameraModelTag = 50708,
        BlackLevelTag = 50714,
        WhiteLevelTag = 50717,
        ColorMatrix1Tag = 50721,
        AsShotNeutralTag = 50728,
        PhotometricCfa = 32803, // Color-filter array photometric interpretation
        PhotometricLinearRaw = 34892; // Linear raw photometric interpretation

    #endregion TIFF/DNG constants

    #region Signature detection

    /// <summary>Lightweight DNG detector.</summary>
    public static bool IsDng(ReadOnlySpan<byte> data) {
        // Only InvalidDataException is turned into false; any other exception from header or
        // directory parsing reaches the caller.
        try {
            if (!TiffDirectory.TryReadHeader( data, out var littleEndian, out var offset ))
                return false;
            var tags = TiffDirectory.Read( data, offset, littleEndian );
            return tags.ContainsKey( DngVersionTag ); // TIFF-structured and carries the DNG signature.
        }
        catch (InvalidDataException) {
            return false;
        }
    }

    #endregion Signature detection

    #region Raw decode

    #region Raw structure reading

    /// <summary>
    /// Decodes the raw samples without any color development.
    /// </summary>
    /// <exception cref="InvalidDataException">The file is not a readable bounded DNG.</exception>
    public static DngRawImage ReadRaw(ReadOnlySpan<byte> data) {
        if (!TiffDirectory.TryReadHeader( data, out var littleEndian, out var offset ))
            throw new InvalidDataException( Resources.Messages.Er() );
        // The DNG version tag is looked up in the root directory only, not in any SubIFD.
        var root = TiffDirectory.Read( data, offset, littleEndian );
        if (!root.ContainsKey( DngVersionTag ))
            throw new InvalidDataException( Resources.Messages.ES() );
        // The raw frame is the largest full-resolution CFA or linear raw directory,
        // so scalar raw tags must come from this frame.
        var raw = FindRawDirectory( data, root, littleEndian ) ?? throw new InvalidDataException( Resources.Messages.Es() );
        int width = (int)TiffDirectory.Scalar( data, raw, ImageWidthTag, littleEndian ),
            height = (int)TiffDirectory.Scalar( data, raw, ImageLengthTag, littleEndian );
        // The product is taken in long so that two large int dimensions cannot overflow and slip
        // past the MaxPixels limit; 20000 by 20000 gives 400,000,000 and is rejected.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
            throw new InvalidDataException( Resources.Messages.ET() + width + Resources.Messages.u() + height + Resources.Messages.V() );
        int bits = (int)TiffDirectory.Scalar( data, raw, BitsPerSampleTag, littleEndian, 16 );
        if ((int)TiffDirectory.Scalar( data, raw, SamplesPerPixelTag, littleEndian, 1 ) != 1)
            throw new NotSupportedException( Resources.Messages.Et() );

        // Samples are unpacked before the CFA and level tags are read, so unsupported bit depths
        // and compressions fail before any other tag is parsed.
        var samples = ReadSamples( data, raw, littleEndian, width, height, bits );
        var pattern = ReadCfaPattern( data, raw );
        var (black, white) = ReadLevels( data, raw, littleEndian, bits );
        // The neutral, color matrix and camera model come from the root directory, while the
        // levels and CFA pattern come from the chosen raw directory.
        return new DngRawImage( width, height, samples, pattern, black, white, ReadRationalTag( data, root, AsShotNeutralTag, littleEndian, 3 ), ReadRationalTag( data, root, ColorMatrix1Tag, littleEndian, 9 ), ReadAsciiTag( data, root, UniqueCameraModelTag ) );
    }

    /// <summary>Decodes, demosaics, white-balances, color-corrects, and gamma-encodes a raw frame.</summary>
    public static RgbaImage Decode(ReadOnlySpan<byte> data) => Develop( ReadRaw( data ) );

    #endregion Raw structure reading

    #region Raw development

    /// <summary>Applies a deliberately simple developer pipeline to a decoded DNG frame.</summary>
    public static RgbaImage Develop(DngRawImage raw) {
        ArgumentNullException.ThrowIfNull( raw );
        // Clamping the range to at least 1 prevents division by zero. With black 512 and white
        // 16383, a sample of 8192 becomes 7680 / 15871, about 0.484.
        double range = Math.Max( 1, raw.WhiteLevel - raw.BlackLevel );
        var unit = new double[raw.Width * raw.Height];
        for (int i = 0; i < unit.Length; i++)
            unit[i] = Math.Clamp( (raw.Samples[i] - raw.BlackLevel) / range, 0, 1 );

        var gain = WhiteBalanceGains( raw.AsShotNeutral );
        for (int y = 0; y < raw.Height; y++)
            for (int x = 0; x < raw.Width; x++) {
                // The CFA pattern is a 2x2 tile indexed by row and column parity. Pixel x=3, y=2
                // uses index 0*2+1 = 1, which is green in the RGGB fallback.
                int p = raw.Pattern[(y & 1) * 2 + (x & 1)];
                // Each site is scaled by its channel gain and capped at 1, so highlights clip
                // before demosaicing.
                unit[y * raw.Width + x] = Math.Min( 1, unit[y * raw.Width + x] * gain[p] );
            }

        var linear = BayerDemosaic.Bilinear( unit, raw.Width, raw.Height, raw.Pattern );
        // ColorMatrix is the XYZ-to-camera matrix embedded by the camera or DNG converter.
        double[] cameraToRgb = CameraToRgb( raw.ColorMatrix );
        // The output has four bytes per pixel, with alpha always fully opaque.
        var rgba = new byte[raw.Width * raw.Height * 4];
        for (int i = 0; i < raw.Width * raw.Height; i++) {
            double red = linear[i * 3], green = linear[i * 3 + 1], blue = linear[i * 3 + 2];
            for (int c = 0; c < 3; c++) {
                // Each output channel is one row of the 3x3 matrix dotted with the demosaiced
                // camera triple.
                double d = cameraToRgb[c * 3] * red + cameraToRgb[c * 3 + 1] * green + cameraToRgb[c * 3 + 2] * blue;
                rgba[i * 4 + c] = (byte)Math.Clamp( Math.Round( SrgbEncode( d ) * 255 ), 0, 255 );
            }
            rgba[i * 4 + 3] = 255;
        }
        return new RgbaImage( raw.Width, raw.Height, rgba );
    }

    #endregion Raw development

    #endregion Raw decode

    #region Helpers

    #region White balance

    /// <summary>
    /// Maps the camera's neutral white-balance sample onto green.
    /// </summary>
    private static double[] WhiteBalanceGains(double[] neutral) {
        // A missing, wrong-length or non-positive neutral gives unit gains, which leaves the image
        // without white balance.
        if (neutral == null || neutral.Length != 3 || neutral[0] <= 0 || neutral[1] <= 0 || neutral[2] <= 0)
            return new double[] { 1, 1, 1 };
        // Green is the reference channel. A neutral of [0.5, 1, 0.8] gives gains [2, 1, 1.25], so
        // a neutral grey lands on equal channels.
        return [neutral[1] / neutral[0], 1, neutral[1] / neutral[2]];
    }

    #endregion White balance

    #region Camera color matrix

    /// <summary>
    /// Builds a camera-to-sRGB matrix from the XYZ-to-camera matrix. Whenever the matrix is missing
    /// or cannot be normalized or inverted, it returns the identity and camera values pass through
    /// as sRGB.
    /// </summary>
    private static double[] CameraToRgb(double[] colorMatrix) {
        var identity = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        if (colorMatrix == null || colorMatrix.Length != 9)
            return identity;
        // sRGB-to-XYZ. Multiplied by the XYZ-to-camera matrix and inverted, it turns
        // camera values into sRGB.
        var xyzFromSrgb = new double[] {
            0.4124564, 0.3575761, 0.1804375,
            0.2126729, 0.7151522, 0.0721750,
            0.0193339, 0.1191920, 0.9503041,
        };
        // Despite the name, each entry here is the color matrix times sRGB-to-XYZ, which gives the
        // camera response to sRGB primaries.
        var cameraFromXyz = new double[9];
        for (int row = 0; row < 3; row++) {
            double rowSum = 0;
            for (int column = 0; column < 3; column++) {
                double sum = 0;
                for (int k = 0; k < 3; k++)
                    sum += colorMatrix[row * 3 + k] * xyzFromSrgb[k * 3 + column];
                cameraFromXyz[row * 3 + column] = sum;
                rowSum += sum;
            }
            // A zero row sum cannot be normalized, so the identity is used rather than dividing by
            // it.
            if (Math.Abs( rowSum ) < 1e-9)
                return identity;
            for (int column = 0; column < 3; column++)
                cameraFromXyz[row * 3 + column] /= rowSum; // Neutral camera white remains neutral.
        }
        return Invert3x3( cameraFromXyz ) ?? identity;
    }

    /// <summary>
    /// Inverts a row-major 3x3 matrix using the adjugate divided by the determinant. It returns
    /// null when the determinant is near zero.
    /// </summary>
    private static double[] Invert3x3(double[] m) {
        var value = new double[9];
        // a, b and c are the cofactors of the first row. They supply the determinant and also the
        // first column of the inverse.
        double a = m[4] * m[8] - m[5] * m[7], b = m[5] * m[6] - m[3] * m[8], c = m[3] * m[7] - m[4] * m[6],
            det = m[0] * a + m[1] * b + m[2] * c;
        if (Math.Abs( det ) < 1e-9)
            return null;
        value[0] = a / det;
        value[1] = (m[2] * m[7] - m[1] * m[8]) / det;
        value[2] = (m[1] * m[5] - m[2] * m[4]) / det;
        value[3] = b / det;
        value[4] = (m[0] * m[8] - m[2] * m[6]) / det;
        value[5] = (m[2] * m[3] - m[0] * m[5]) / det;
        value[6] = c / det;
        value[7] = (m[1] * m[6] - m[0] * m[7]) / det;
        value[8] = (m[0] * m[4] - m[1] * m[3]) / det;
        return value;
    }

    /// <summary>sRGB transfer function in 0..1 space.</summary>
    private static double SrgbEncode(double m) {
        // Values are clamped first, so out-of-gamut results from the matrix cannot yield NaN from
        // Pow. A linear 0.18 encodes to about 0.461, which becomes byte 118.
        m = Math.Clamp( m, 0, 1 );
        return m <= 0.0031308 ? m * 12.92 : 1.055 * Math.Pow( m, 1.0 / 2.4 ) - 0.055;
    }
    #endregion Camera color matrix

    #region SubIFD

    #region Raw directory selection

    /// <summary>
    /// Candidates are the root directory plus every SubIFD that parses. SubIFDs that throw
    /// InvalidDataException are silently skipped.
    /// </summary>
    private static Dictionary<int, TiffTagEntry> FindRawDirectory(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> root, bool littleEndian) {
        var directories = new List<Dictionary<int, TiffTagEntry>> { root };
        if (root.TryGetValue( SubIfdsTag, out var sub ))
            foreach (long o in TiffDirectory.ReadValues( data, sub, littleEndian ))
                try {
                    directories.Add( TiffDirectory.Read( data, o, littleEndian ) );
                }
                catch (InvalidDataException) {
                }

        Dictionary<int, TiffTagEntry> best = null;
        long area = 0;
        foreach (var tags in directories) {
            long photometric = TiffDirectory.Scalar( data, tags, PhotometricInterpretationTag, littleEndian, -1 );
            if (photometric != PhotometricCfa && photometric != PhotometricLinearRaw)
                continue;
            // Bit 0 of NewSubFileType marks a reduced-resolution image, so previews are excluded
            // even when they are raw.
            long subfile = TiffDirectory.Scalar( data, tags, NewSubFileTypeTag, littleEndian ) & 1;
            long candidateArea = TiffDirectory.Scalar( data, tags, ImageWidthTag, littleEndian ) * TiffDirectory.Scalar( data, tags, ImageLengthTag, littleEndian );
            // A strict greater-than keeps the earlier directory on ties, and the root is listed
            // first.
            if (subfile == 0 && candidateArea > area) {
                best = tags;
                area = candidateArea;
            }
        }
        return best;
    }

    #endregion Raw directory selection

    #endregion SubIFD

    #region Raw sample unpacking

    #region Strip and tile reading

    #region Compression-specific sample reading

    /// <summary>
    /// m is the raw directory, n the byte order, o and p the frame width and height, and q the bits
    /// per sample. Strips are treated as full-width tiles, so one placement loop serves both
    /// layouts.
    /// </summary>
    private static ushort[] ReadSamples(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> m, bool n, int o, int p, int q) {
        const int losslessJpeg = 7;
        if (q != 8 && q != 10 && q != 12 && q != 14 && q != 16)
            throw new NotSupportedException( Resources.Messages.Eu() + q + Resources.Messages.EV() );
        long compression = TiffDirectory.Scalar( data, m, CompressionTag, n, 1 );
        var samples = new ushort[o * p];
        int tileWidth = (int)TiffDirectory.Scalar( data, m, TileWidthTag, n ), tileHeight = (int)TiffDirectory.Scalar( data, m, TileLengthTag, n );
        // Tiling needs positive tile dimensions and tile offsets. Otherwise the strip tags are
        // used.
        bool tiled = tileWidth > 0 && tileHeight > 0 && m.ContainsKey( TileOffsetsTag );
        long[] offsets = ReadOffsets( data, m, tiled ? TileOffsetsTag : StripOffsetsTag, n ), counts = ReadOffsets( data, m, tiled ? TileByteCountsTag : StripByteCountsTag, n );
        // Surplus byte counts are tolerated, but missing counts are rejected because each offset
        // needs a length.
        if (offsets.Length == 0 || counts.Length < offsets.Length)
            throw new InvalidDataException( Resources.Messages.Ev() );
        if (!tiled) {
            tileWidth = o;
            // When RowsPerStrip is absent or non-positive, the whole frame is treated as a single
            // strip.
            tileHeight = (int)TiffDirectory.Scalar( data, m, RowsPerStripTag, n, p );
            if (tileHeight <= 0)
                tileHeight = p;
        }
        // Tiles are numbered row by row. For width 6000 and tile width 256 there are 24 columns,
        // so block 25 starts at left 256 and top 256.
        long columns = tiled ? ((long)o + tileWidth - 1) / tileWidth : 1;
        for (int block = 0; block < offsets.Length; block++) {
            long offset = offsets[block], count = counts[block];
            // Comparing offset against data.Length minus count checks the bounds without computing
            // offset plus count, which could overflow.
            if (offset < 0 || count < 0 || offset > data.Length - count)
                throw new InvalidDataException( Resources.Messages.EW() );
            var slice = data.Slice( (int)offset, (int)count );
            // In strip mode block k starts at row k times the strip height; with 16-row strips,
            // block 3 starts at row 48.
            long blockLeft = tiled ? block % columns * tileWidth : 0, blockTop = tiled ? block / columns * tileHeight : (long)block * tileHeight;
            // Blocks that start past the frame edge write nothing.
            int left = (int)Math.Min( blockLeft, o ), top = (int)Math.Min( blockTop, p );
            if (compression == 1)
                UnpackUncompressed( slice, samples, o, p, left, top, tileWidth, tileHeight, q, n );
            else if (compression == losslessJpeg)
                DecodeLosslessJpeg( slice, samples, o, p, left, top, tileWidth, tileHeight );
            else
                throw new NotSupportedException( Resources.Messages.Ew() + compression + Resources.Messages.EX() );
        }
        return samples;
    }

    private static long[] ReadOffsets(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> m, int n, bool o) {
        if (!m.TryGetValue( n, out var entry ))
            return [];
        return TiffDirectory.ReadValues( data, entry, o );
    }

    #endregion Compression-specific sample reading

    #region Sample unpacking

    private static void UnpackUncompressed(ReadOnlySpan<byte> m, ushort[] samples, int n, int o, int p, int q, int r, int s, int t, bool highByteFirst) {
        // Rows are padded to whole bytes. A 6001-sample row at 14 bits takes 84014 bits, which
        // rounds up to 10502 bytes.
        long rowBytes = ((long)r * t + 7) / 8;
        for (int y = 0; y < s; y++) {
            int yy = q + y;
            if (yy >= o)
                break;
            // y stays below the tile height and rowBytes is long, so the row start is computed in
            // long.
            long rowStart = y * rowBytes;
            if (rowStart >= m.Length)
                break;
            for (int x = 0; x < r; x++) {
                int xx = p + x;
                if (xx >= n)
                    break;
                int value;
                // Here 16- and 8-bit samples are read byte by byte, and all other depths go
                // through ReadBits. Running short of data in the byte paths ends the whole block,
                // while ReadBits reads missing bits as zero.
                if (t == 16) {
                    long position = rowStart + x * 2L;
                    if (position + 2 > m.Length)
                        return;
                    int offset = (int)position;
                    // highByteFirst chooses which of the two bytes supplies the upper eight bits.
                    value = highByteFirst ? m[offset] << 8 | m[offset + 1] : m[offset] | m[offset + 1] << 8;
                }
                else if (t == 8) {
                    long offset = rowStart + x;
                    if (offset >= m.Length)
                        return;
                    value = m[(int)offset];
                }
                else {
                    // Bit position is row start times 8 plus x times depth. For 12-bit samples,
                    // x=3 starts at bit 36, which is byte 4 at shift 3.
                    value = ReadBits( m, rowStart * 8L + (long)x * t, t );
                }
                samples[yy * n + xx] = (ushort)value;
            }
        }
    }

    /// <summary>
    /// Reads o bits most-significant-first, starting at bit offset n of m. Bits past the end of the
    /// span contribute zeros.
    /// </summary>
    private static int ReadBits(ReadOnlySpan<byte> m, long n, int o) {
        int value = 0;
        for (int i = 0; i < o; i++) {
            long bit = n + i;
            int b = (int)(bit >> 3), shift = 7 - (int)(bit & 7);
            bool one = b < m.Length && (m[b] >> shift & 1) == 1;
            value = (value << 1) | (one ? 1 : 0);
        }
        return value;
    }

    private static void DecodeLosslessJpeg(ReadOnlySpan<byte> m, ushort[] samples, int n, int o, int p, int q, int r, int s) {
        var decoded = LosslessJpegDecoder.Decode( m );
        // Components are interleaved along each decoded row, so a 128-wide two-component frame
        // yields 256 samples per row. These are placed as 256 consecutive CFA columns.
        int decodedSamples = decoded.Width * decoded.Components;
        for (int y = 0; y < decoded.Height && y < s; y++) {
            int yy = q + y;
            if (yy >= o)
                break;
            // Copying stops at the tile width, the decoded row length or the frame edge, whichever
            // comes first.
            for (int x = 0; x < decodedSamples && x < r; x++) {
                int xx = p + x;
                if (xx >= n)
                    break;
                samples[yy * n + xx] = decoded.Samples[y * decodedSamples + x];
            }
        }
    }
    #endregion Sample unpacking

    #endregion Strip and tile reading

    #endregion Raw sample unpacking

    private static int[] ReadCfaPattern(ReadOnlySpan<byte> data, Dictionary<int, TiffTagEntry> m) {
        var bytes = TiffDirectory.ReadBytes( data, m, CfaPatternTag );
        // RGGB is the fallback when the tag is missing.
        if (bytes.Length < 4)
            return new[] { 0, 1, 1, 2 };
        // Entries are channel indices 0, 1 and 2, which Develop uses to pick a gain. They are also
        // handed to the demosaicer.
        int[] value = new int[4];
        for (int i = 0; i < 4; i++)
            value[i] = bytes[i] > 2 ? 1 : bytes[i]; // Colors other than red, green and blue count as green.
        return value;
    }

    /// <summary>
    /// Reads the levels from the raw directory. The white level defaults to the largest value the
    /// bit depth can hold, so 14 bits gives 16383.
    /// </summary>
    private static (double Black, double White) ReadLevels(ReadOnlySpan<byte> m, Dictionary<int, TiffTagEntry> raw, bool n, int o) {
        var black = 0.0;
        if (raw.TryGetValue( BlackLevelTag, out var entry )) {
            // Only the first black level is used, and it is applied to every CFA position.
            var values = TiffDirectory.ReadRationals( m, entry, n );
            if (values.Length > 0)
                black = values[0];
        }
        double white = TiffDirectory.Scalar( m, raw, WhiteLevelTag, n, (1L << o) - 1 );
        // Pushing the white level above the black level keeps the range in Develop positive.
        return (black, white <= black ? black + 1 : white);
    }

    private static double[] ReadRationalTag(ReadOnlySpan<byte> m, Dictionary<int, TiffTagEntry> tags, int n, bool o, int p) {
        if (!tags.TryGetValue( n, out var entry ))
            return null;
        var value = TiffDirectory.ReadRationals( m, entry, o );
        // Only the exact expected count is accepted, three for the neutral and nine for the
        // matrix. Any other count returns null, which Develop's helpers treat as an absent tag.
        return value.Length == p ? value : null;
    }

    #endregion Helpers

    #region Tag strings

    private static string ReadAsciiTag(ReadOnlySpan<byte> m, Dictionary<int, TiffTagEntry> tags, int n) {
        var bytes = TiffDirectory.ReadBytes( m, tags, n );
        if (bytes.Length == 0)
            return null;
        // The string ends at the first NUL byte if there is one; otherwise all bytes are decoded.
        int z = Array.IndexOf( bytes, (byte)0 );
        string value = Encoding.ASCII.GetString( bytes, 0, z >= 0 ? z : bytes.Length ).Trim();
        // A value that is empty after trimming is reported as null, the same as a missing tag.
        return value.Length > 0 ? value : null;
    }

    #endregion Tag strings
}
