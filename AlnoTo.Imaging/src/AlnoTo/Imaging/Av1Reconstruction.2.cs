/*
 * Holds reconstructed sample planes with their frame metadata and converts them to RGBA. Decode
 * hands the bitstream to Av1FrameReconstructor.Run and turns InvalidDataException and
 * NotSupportedException into a null frame plus message, while other exceptions propagate. ToRgba
 * and ToRgba64 share Wandle, which yields clamped integers from 0 to the target maximum per
 * channel. Those values are then narrowed to byte or ushort. Planes clamp reads at their edges and
 * ignore writes outside them.
 */
namespace AlnoTo.Imaging;

/// <summary>Eine rekonstruierte Sample-Ebene.</summary>
public sealed class Av1FramePlane
{
    /// <summary>
    /// Both sides are raised to at least 1. This keeps the clamp ranges in At non-empty and the
    /// sample array at least one element long.
    /// </summary>
    internal Av1FramePlane(int width, int height)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        Samples = new int[Width * Height];
    }

    /// <summary>Breite in Pixeln.</summary>
    public int Width { get; }

    /// <summary>Hoehe in Pixeln.</summary>
    public int Height { get; }

    /// <summary>Samples zeilengeordnet.</summary>
    public int[] Samples { get; }

    /// <summary>Sample an den Koordinaten; an den Rand geklemmt.</summary>
    public int At(int x, int y) => Samples[Math.Clamp(y, 0, Height - 1) * Width + Math.Clamp(x, 0, Width - 1)];

    internal void Set(int x, int y, int value)
    {
        // Coordinates outside the plane are dropped silently rather than throwing.
        if (x >= 0 && x < Width && y >= 0 && y < Height)
        {
            Samples[(y * Width) + x] = value;
        }
    }
}

/// <summary>Das dekodierte Anzeigeframe, gemeinsamer Hintergrund vor YUV- und RGB-Wandlung.</summary>
public sealed class Av1DecodedFrame
{
    internal Av1DecodedFrame(Av1FramePlane[] planes, int width, int height, int bitDepth,
        int subsamplingX, int subsamplingY, bool monochrome, int matrixCoefficients, bool fullRange)
    {
        // The planes array is stored by reference, so later changes by the caller show through
        // Planes.
        Planes = planes;
        Width = width;
        Height = height;
        BitDepth = bitDepth;
        SubsamplingX = subsamplingX;
        SubsamplingY = subsamplingY;
        Monochrome = monochrome;
        MatrixCoefficients = matrixCoefficients;
        FullRange = fullRange;
    }

    /// <summary>Y, U, V (bei monochrom nur Y).</summary>
    public Av1FramePlane[] Planes { get; }

    public int Width { get; }

    public int Height { get; }

    public int BitDepth { get; }

    /// <summary>Horizontale Chroma-Verschiebung in Bit (1 bei 420/422).</summary>
    public int SubsamplingX { get; }

    /// <summary>Vertikale Chroma-Verschiebung in Bit (1 bei 420).</summary>
    public int SubsamplingY { get; }

    public bool Monochrome { get; }

    /// <summary>matrix_coefficients des Sequence-Headers.</summary>
    public int MatrixCoefficients { get; }

    /// <summary>True bei full-range Farben.</summary>
    public bool FullRange { get; }
}

/// <summary>Dekodierung und YUV-zu-RGB-Wandlung.</summary>
public static class Av1Reconstruction
{
    /// <summary>Dekodiert einen AV1-Bitstream vollstaendig.</summary>
    /// <param name="bitstream">bitstream.bin (Temporal Units).</param>
    /// <param name="reason">Bei Fehler der Grund, sonst die Meldung des Dekoders.</param>
    public static Av1DecodedFrame? Decode(ReadOnlySpan<byte> bitstream, out string? reason)
    {
        // Starts out empty; Run overwrites it through its own out parameter on success.
        reason = string.Empty;
        try
        {
            return Av1FrameReconstructor.Run(bitstream, out reason);
        }
        catch (InvalidDataException ex)
        {
            reason = ex.Message;
            return null;
        }
        catch (NotSupportedException ex)
        {
            reason = ex.Message;
            return null;
        }
    }

    /// <summary>Dekodiert und wandelt in ein 8-Bit-RGBA-Bild um.</summary>
    public static RgbaImage? DecodeToRgba(ReadOnlySpan<byte> bitstream, out string? reason)
    {
        // Null when Decode failed, in which case reason holds the exception message.
        var frame = Decode(bitstream, out reason);
        return frame is null ? null : ToRgba(frame);
    }

    /// <summary>8-Bit-RGBA; Gruen: <c>G = Y - 2*(1-Kr)*Kr/Kg*V - 2*(1-Kb)*Kb/Kg*U</c>.</summary>
    public static RgbaImage ToRgba(Av1DecodedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var rgba = Wandle(frame, 255);
        var pixels = new byte[rgba.Length];
        for (var i = 0; i < rgba.Length; i++)
        {
            // Wandle has already clamped each value to 0..255, so the cast keeps it unchanged.
            pixels[i] = (byte)rgba[i];
        }

        return new RgbaImage(frame.Width, frame.Height, pixels);
    }

    /// <summary>16-Bit-RGBA (65535); die Samples werden auf den Zielbereich skaliert.</summary>
    public static Rgba64Image ToRgba64(Av1DecodedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var rgba = Wandle(frame, 65535);
        var pixels = new ushort[rgba.Length];
        for (var i = 0; i < rgba.Length; i++)
        {
            pixels[i] = (ushort)rgba[i];
        }

        return new Rgba64Image(frame.Width, frame.Height, pixels);
    }

    private static int[] Wandle(Av1DecodedFrame frame, int zielMax)
    {
        var width = frame.Width;
        var height = frame.Height;
        var rgba = new int[width * height * 4];
        // For 10-bit input, maxWert is 1023 and mitte is 512. With a target of 255, skala is about
        // 0.2493, which maps full code values onto the output range.
        var maxWert = (1 << frame.BitDepth) - 1;
        var mitte = 1 << (frame.BitDepth - 1);
        var skala = (double)zielMax / maxWert;

        // Luma weights for matrix_coefficients 1, 7 and 9 or 10 are the BT.709, SMPTE 240 and
        // BT.2020 constants. Every other value falls back to 0.299 and 0.114.
        var (kr, kb) = frame.MatrixCoefficients switch
        {
            1 => (0.2126, 0.0722),
            7 => (0.212, 0.087),
            9 or 10 => (0.2627, 0.0593),
            _ => (0.299, 0.114),
        };
        var kg = 1 - kr - kb;

        var yEbene = frame.Planes[0];
        // Without three planes or with the monochrome flag, U and V alias Y and are never read as
        // chroma.
        var mitFarbe = !frame.Monochrome && frame.Planes.Length >= 3;
        var uEbene = mitFarbe ? frame.Planes[1] : yEbene;
        var vEbene = mitFarbe ? frame.Planes[2] : yEbene;
        // Identity matrix: the planes are read as G, B and R at full-resolution coordinates,
        // without centering, range expansion or subsampling shift.
        var einfaches = frame.MatrixCoefficients == 0 && mitFarbe;
        // The limited-range black level of 16 in 8-bit terms, scaled to the target: 16 for 255 and
        // 4112 for 65535.
        var limitKnie = 16.0 * zielMax / 255;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                double cr;
                double cg;
                double cb;
                if (einfaches)
                {
                    cb = uEbene.At(x, y) * skala;
                    cg = yEbene.At(x, y) * skala;
                    cr = vEbene.At(x, y) * skala;
                }
                else
                {
                    var yWert = yEbene.At(x, y) * skala;
                    if (!mitFarbe)
                    {
                        if (!frame.FullRange)
                        {
                            // Stretches limited-range luma to full range. In 8 bits, Y of 235
                            // becomes (235 - 16) * 255 / 219 = 255. For a 16-bit target, 235 * 257
                            // = 60395 gives (60395 - 4112) * 255 / 219 = 65535.
                            yWert = (yWert - limitKnie) * 255.0 / 219;
                        }

                        cr = cg = cb = yWert;
                    }
                    else
                    {
                        // Chroma is read at subsampled coordinates. With 4:2:0, pixel (5, 3) reads
                        // chroma sample (2, 1).
                        var cx = x >> frame.SubsamplingX;
                        var cy = y >> frame.SubsamplingY;
                        // Centering before scaling makes a neutral sample of mitte, such as 128 in
                        // 8 bits, contribute zero.
                        var u = (uEbene.At(cx, cy) - mitte) * skala;
                        var v = (vEbene.At(cx, cy) - mitte) * skala;
                        if (!frame.FullRange)
                        {
                            yWert = (yWert - limitKnie) * 255.0 / 219;
                            // Limited-range chroma spans 224 levels, so it is widened by 255/224.
                            u *= 255.0 / 224;
                            v *= 255.0 / 224;
                        }

                        // R and B each add their own difference signal. G takes both back out,
                        // weighted by kr, kb and kg, so that the weights sum to luma.
                        cr = yWert + (2 * (1 - kr) * v);
                        cg = yWert - (2 * (1 - kr) * kr / kg * v) - (2 * (1 - kb) * kb / kg * u);
                        cb = yWert + (2 * (1 - kb) * u);
                    }
                }

                var index = ((y * width) + x) * 4;
                rgba[index] = Begrenze(cr, zielMax);
                rgba[index + 1] = Begrenze(cg, zielMax);
                rgba[index + 2] = Begrenze(cb, zielMax);
                // Alpha is always opaque at the target maximum.
                rgba[index + 3] = zielMax;
            }
        }

        return rgba;
    }

    /// <summary>
    /// Rounds halves away from zero, then clamps. For example, -0.5 becomes -1 and then 0, and
    /// 255.5 becomes 256 and then 255 for an 8-bit target.
    /// </summary>
    private static int Begrenze(double value, int zielMax) => Math.Clamp(
        (int)Math.Round(value, MidpointRounding.AwayFromZero), 0, zielMax);
}
