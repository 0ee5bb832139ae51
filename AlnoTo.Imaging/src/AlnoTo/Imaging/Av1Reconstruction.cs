using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>One decoded AV1 sample plane, stored at its coded resolution.</summary>
public sealed class Av1FramePlane
{
    private readonly int _width;
    private readonly int _height;
    private readonly int[] _samples;

    /// <summary>
    /// Dimensions are floored at 1, so the sample array is never empty and the clamped reads in At
    /// always hit a valid index.
    /// </summary>
    internal Av1FramePlane(int width, int height)
    {
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        _samples = new int[Width * Height];
    }

    /// <summary>Coded plane width.</summary>
    public int Width => _width;
    /// <summary>Coded plane height.</summary>
    public int Height => _height;
    /// <summary>Reconstructed native-depth samples in raster order.</summary>
    public int[] Samples => _samples;

    /// <summary>Returns a reconstructed sample, clamping the coordinates to the plane.</summary>
    public int At(int x, int y) => _samples[Math.Clamp(y, 0, Height - 1) * Width + Math.Clamp(x, 0, Width - 1)];

    /// <summary>
    /// Writes outside the plane are silently ignored.
    /// </summary>
    internal void SetSample(int x, int y, int value)
    {
        if (x >= 0 && x < Width && y >= 0 && y < Height) _samples[y * Width + x] = value;
    }
}

/// <summary>A reconstructed AV1 frame and the sequence header values needed to present it correctly.</summary>
public sealed class Av1DecodedFrame
{
    private readonly Av1FramePlane[] _planes;
    private readonly int _width;
    private readonly int _height;
    private readonly int _bitDepth;
    private readonly int _subsamplingX;
    private readonly int _subsamplingY;
    private readonly bool _monochrome;
    private readonly int _matrixCoefficients;
    private readonly bool _fullRange;

    internal Av1DecodedFrame(Av1FramePlane[] planes, int width, int height, int bitDepth, int subsamplingX, int subsamplingY, bool monochrome, int matrixCoefficients, bool fullRange)
    {
        _planes = planes; _width = width; _height = height; _bitDepth = bitDepth;
        _subsamplingX = subsamplingX; _subsamplingY = subsamplingY; _monochrome = monochrome;
        _matrixCoefficients = matrixCoefficients; _fullRange = fullRange;
    }

    /// <summary>Decoded planes. Chroma dimensions are described by subsampling flags.</summary>
    public Av1FramePlane[] Planes => _planes;
    /// <summary>Cropped visible frame width.</summary>
    public int Width => _width;
    /// <summary>Cropped visible frame height.</summary>
    public int Height => _height;
    /// <summary>Coded source sample bit depth.</summary>
    public int BitDepth => _bitDepth;
    /// <summary>Chroma horizontal subsampling (0/1).</summary>
    public int SubsamplingX => _subsamplingX;
    /// <summary>Chroma vertical subsampling (0/1).</summary>
    public int SubsamplingY => _subsamplingY;
    /// <summary>Whether the sequence has neutral chroma.</summary>
    public bool Monochrome => _monochrome;
    /// <summary>AV1 matrix coefficients code for YUV-to-RGB conversion.</summary>
    public int MatrixCoefficients => _matrixCoefficients;
    /// <summary>Limited or full video range coding.</summary>
    public bool FullRange => _fullRange;
}

/// <summary>AV1 bitstream reconstruction APIs.</summary>
public static class Av1Reconstruction
{
    /// <summary>Decodes one complete AV1 low-overhead bitstream.</summary>
    /// <param name="bitstream">A sequence header, frame OBUs, and padding.</param>
    /// <param name="reason">Set to a nonempty diagnostic when decoding rejects unsupported or malformed input.</param>
    /// <returns>The reconstructed frame, or null when the input is invalid or unsupported.</returns>
    public static Av1DecodedFrame? Decode(ReadOnlySpan<byte> bitstream, out string reason)
    {
        // Stays empty on success. Only InvalidDataException and NotSupportedException turn into a
        // null result with a reason; any other exception reaches the caller.
        reason = string.Empty;
        try { return global::Transforms.FrameDecoder.Decode(bitstream, out reason); }
        catch (InvalidDataException e) { reason = e.Message; return null; }
        catch (NotSupportedException e) { reason = e.Message; return null; }
    }

    /// <summary>Decodes and converts an AV1 visual bitstream to presentation RGBA8.</summary>
    /// <param name="bitstream">A complete AV1 low-overhead or Section 5 stream accepted by <see cref="Decode"/>.</param>
    /// <param name="reason">Set to a nonempty diagnostic when the frame cannot be reconstructed.</param>
    /// <returns>The decoded frame converted through its sequence-header matrix and range metadata; null when decoding fails.</returns>
    /// <remarks>BT.709, SMPTE 240M, and BT.2020 matrices are recognized and other matrices use BT.601; identity/RGB coding is converted directly from AV1 order G/B/R planes.</remarks>
    public static RgbaImage? DecodeToRgba(ReadOnlySpan<byte> bitstream, out string reason)
    {
        Av1DecodedFrame? frame = Decode(bitstream, out reason);
        return frame is null ? null : ToRgba(frame);
    }

    /// <summary>Converts a reconstructed AV1 frame to packed presentation RGBA8.</summary>
    /// <remarks>Chroma is taken from the collocated subsampled position.</remarks>
    public static RgbaImage ToRgba(Av1DecodedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // ToSample already clamps values to 0..255, so the byte cast cannot wrap.
        int[] output = ToSample(frame, 255);
        byte[] bytes = new byte[output.Length];
        for (int i = 0; i < output.Length; i++) bytes[i] = (byte)output[i];
        return new RgbaImage(frame.Width, frame.Height, bytes);
    }

    /// <summary>Converts a reconstructed AV1 frame to 16-bit RGBA.</summary>
    /// <remarks>Values are scaled to 0..65535; chroma siting and matrix rules match 8-bit conversion.</remarks>
    public static Rgba64Image ToRgba64(Av1DecodedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // ToSample already clamps values to 0..65535, so the ushort cast cannot wrap.
        int[] output = ToSample(frame, 65535);
        ushort[] packed = new ushort[output.Length];
        for (int i = 0; i < output.Length; i++) packed[i] = (ushort)output[i];
        return new Rgba64Image(frame.Width, frame.Height, packed);
    }

    private static int[] ToSample(Av1DecodedFrame frame, int outputMaximum)
    {
        int width = frame.Width, height = frame.Height;
        // Four interleaved channels, R, G, B and A, per visible pixel. Coded planes may be larger
        // and are read only up to the visible size.
        int[] output = new int[width * height * 4];
        // Shift binds looser than subtraction, so half is 1 << (BitDepth - 1); 10-bit input gives
        // sourceMaximum 1023 and half 512.
        int sourceMaximum = (1 << frame.BitDepth) - 1, half = 1 << frame.BitDepth - 1;
        // Maps native samples straight to the output range: 10-bit to 8-bit scales by 255/1023 ≈
        // 0.249, and 10-bit to 16-bit by 65535/1023 ≈ 64.06.
        double sampleScale = (double)outputMaximum / sourceMaximum;
        (double kr, double kb) = frame.MatrixCoefficients switch { 1 => (0.2126, 0.0722), 7 => (0.212, 0.087), 9 or 10 => (0.2627, 0.0593), _ => (0.299, 0.114) };
        double kg = 1 - kr - kb;
        var luma = frame.Planes[0];
        // Monochrome frames, and frames with fewer than three planes, are shown as grey from luma
        // alone.
        bool hasChroma = !frame.Monochrome && frame.Planes.Length >= 3;
        var cb = hasChroma ? frame.Planes[1] : luma;
        var cr = hasChroma ? frame.Planes[2] : luma;
        // Identity coding stores G, B and R in planes 0, 1 and 2, and is read at full resolution
        // with no range adjustment.
        bool identityPlaneOrder = frame.MatrixCoefficients == 0 && hasChroma;
        // The black level of 16 scaled to the output range: 16 for 8-bit output and 4112 for
        // 16-bit output.
        double offset = 16.0 * outputMaximum / 255;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                double r, g, b;
                if (identityPlaneOrder)
                {
                    g = luma.At(x, y) * sampleScale;
                    b = cb.At(x, y) * sampleScale;
                    r = cr.At(x, y) * sampleScale;
                }
                else
                {
                    double Y = luma.At(x, y) * sampleScale;
                    if (!hasChroma) { if (!frame.FullRange) Y = (Y - offset) * 255 / 219; g = b = r = Y; }
                    else
                    {
                        // Collocated chroma: with 4:2:0 subsampling, pixel (5, 3) reads chroma
                        // sample (2, 1).
                        int chromaX = x >> frame.SubsamplingX, chromaY = y >> frame.SubsamplingY;
                        double u = (cb.At(chromaX, chromaY) - half) * sampleScale;
                        double v = (cr.At(chromaX, chromaY) - half) * sampleScale;
                        // Limited range stretches luma 16..235 to 0..255 and chroma ±112 to
                        // ±127.5, in output-range units.
                        if (!frame.FullRange) { Y = (Y - offset) * 255 / 219; u *= 255 / 224.0; v *= 255 / 224.0; }
                        // YCbCr to RGB from kr and kb; for BT.601 this is r = Y + 1.402v, b = Y +
                        // 1.772u and g = Y - 0.714v - 0.344u.
                        r = Y + 2 * (1 - kr) * v;
                        b = Y + 2 * (1 - kb) * u;
                        g = Y - 2 * (1 - kr) * kr / kg * v - 2 * (1 - kb) * kb / kg * u;
                    }
                }
                int offsetPixel = (y * width + x) * 4;
                // Alpha is always fully opaque.
                output[offsetPixel] = Clamp(r, outputMaximum); output[offsetPixel + 1] = Clamp(g, outputMaximum); output[offsetPixel + 2] = Clamp(b, outputMaximum); output[offsetPixel + 3] = outputMaximum;
            }
        return output;
    }

    /// <summary>
    /// Halves round away from zero, and negative or overshooting results are clamped rather than
    /// wrapped.
    /// </summary>
    private static int Clamp(double value, int maximum) => Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 0, maximum);
}
