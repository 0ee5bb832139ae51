/*
 * Holds an RGBA pixel grid and composites colours into it one pixel at a time, with optional blend
 * modes. BlendPixel is the single write path: DrawTransformedImage maps each canvas pixel back
 * into a source image and hands the sampled colour to it. BlendPixel first asks the one-argument
 * ManierMix for a per-channel formula, then falls back to the three-channel ManierMix built from
 * Lum, Sat, SetLum, SetSat and ClipColor. ToPng splits the buffer into colour and alpha planes for
 * encoding.
 */
using Strings;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// RGBA-Pixelpuffer (sRGB, 8 bit), Zeilen top-down. Direkt als PNG ausgebbar (<see cref="ToPng"/>).
/// </summary>
public sealed class RasterCanvas
{
    /// <summary>
    /// Row-major, 4 bytes per pixel, so pixel (x, y) starts at (y * Width + x) * 4; Rgba exposes
    /// this array as a span without copying it.
    /// </summary>
    private readonly byte[] _rgba;

    /// <summary>Erstellt eine Leinwand mit weißem Untergrund; bei <c>transparentBackground</c> = <c>true</c> transparent.</summary>
    public RasterCanvas(int width, int height, bool transparentBackground = false)
    {
        // Zero or negative sizes throw before any allocation.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width, StringTable.CachedString231()); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height, StringTable.CachedString232());
        Width = width; Height = height;
        // The byte count is computed in long so it cannot wrap; 40000 × 20000 × 4 = 3.2e9 exceeds
        // int.MaxValue and throws instead of allocating a wrong size.
        var count = (long)width * height * 4L;
        if (count > int.MaxValue) throw new ArgumentOutOfRangeException(StringTable.CachedString231());
        _rgba = new byte[(int)count];
        // Every byte, alpha included, is set to 255, giving opaque white; otherwise the fresh
        // array stays all zero, which is fully transparent black.
        if (!transparentBackground) for (int i = 0; i < _rgba.Length; i++) _rgba[i] = 255;
    }

    /// <summary>Baut eine Leinwand aus RGBA-Daten (4 Bytes je Pixel, sRGB) ohne Umrechnung.</summary>
    internal static RasterCanvas CreateFromPixels(int w, int h, byte[] rgbaData)
    {
        ArgumentNullException.ThrowIfNull(rgbaData, StringTable.CachedString233());
        // The transparent variant skips the white fill, since every byte is overwritten by the
        // copy below.
        var canvas = new RasterCanvas(w, h, transparentBackground: true);
        // The input must match Width × Height × 4 exactly; shorter or longer arrays are rejected,
        // not padded or truncated.
        if (rgbaData.Length != canvas._rgba.Length)
            throw new ArgumentException(
                $"{StringTable.CachedString234()}{canvas._rgba.Length}{StringTable.CachedString235()}{rgbaData.Length}{StringTable.CachedString236()}",
                StringTable.CachedString233());
        Array.Copy(rgbaData, canvas._rgba, rgbaData.Length);
        return canvas;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>RGBA-Daten (8 bit je Kanal, Zeilen von oben; 4 Bytes pro Pixel).</summary>
    public ReadOnlySpan<byte> Rgba => _rgba;

    public (byte R, byte G, byte B, byte A) GetPixel(int x, int y)
    {
        // Casting to uint makes a negative coordinate a huge value, so one comparison per axis
        // rejects both below zero and past the edge.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(StringTable.CachedString237(), StringTable.CachedString238());
        var i = (y * Width + x) * 4;
        return (_rgba[i], _rgba[i + 1], _rgba[i + 2], _rgba[i + 3]);
    }

    /// <summary>Mischt eine Farbe (sRGB, 8 bit) mit der Deckung <paramref name="alpha"/> und optionalem
    /// Mischmodus in das Pixel (<paramref name="x"/>, <paramref name="y"/>).</summary>
    internal void BlendPixel(int x, int y, byte sr, byte sg, byte sb, double alpha,
                        string? blendMode = null, bool knockout = false)
    {
        // Off-canvas pixels and alpha that is zero, negative or NaN are ignored silently, which
        // lets callers draw shapes that overhang the canvas.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height || !(alpha > 0)) return;
        if (alpha > 1) alpha = 1;
        var o = (y * Width + x) * 4;
        var dstA = _rgba[o + 3] / 255.0;
        // Standard source-over coverage: half-transparent source on opaque background gives 0.5 +
        // 1 × 0.5 = 1.
        var outA = alpha + dstA * (1 - alpha);
        if (outA <= 0) { _rgba[o] = _rgba[o + 1] = _rgba[o + 2] = _rgba[o + 3] = 0; return; }     // völlig transparent — kein Farbrest
        // A per-channel formula takes precedence; the three-channel modes are only evaluated when
        // none matches, and if neither matches, Mix uses the plain source colour.
        var B = ManierMix(blendMode);
        var (br, bg, bc) = B is not null
            ? ((double?)null, (double?)null, (double?)null)
            : ManierMix(blendMode, (_rgba[o] / 255.0, _rgba[o + 1] / 255.0, _rgba[o + 2] / 255.0),
                                      (sr / 255.0, sg / 255.0, sb / 255.0));
        // Mixes one channel: the blended colour replaces the source in proportion to the
        // backdrop's alpha, then the result is weighted by coverage and divided by outA. Black at
        // alpha 0.5 on opaque white gives (0 + 255 × 1 × 0.5) / 1 = 127.5, rounded to 128.
        byte Mix(byte bgc, byte fgc, double? pds)
        {
            // With knockout set, a source channel at 255 leaves that backdrop channel unchanged.
            if (knockout && fgc == 255) return bgc;
            var src = fgc / 255.0;
            if (pds is { } nbc) { var pds1 = System.Math.Clamp(nbc, 0, 1); src = (1 - dstA) * src + dstA * pds1; }
            else if (B is not null) { var pdsw = System.Math.Clamp(B(bgc / 255.0, src), 0, 1); src = (1 - dstA) * src + dstA * pdsw; }
            return (byte)System.Math.Clamp(System.Math.Round((src * 255 * alpha + bgc * dstA * (1 - alpha)) / outA), 0, 255);
        }
        _rgba[o]     = Mix(_rgba[o], sr, br);
        _rgba[o + 1] = Mix(_rgba[o + 1], sg, bg);
        _rgba[o + 2] = Mix(_rgba[o + 2], sb, bc);
        // Stored alpha is outA scaled back to 0..255; dstA was read beforehand, so the channel
        // mixes above still used the old alpha.
        _rgba[o + 3] = (byte)System.Math.Clamp(System.Math.Round(outA * 255), 0, 255);
    }

    /// <summary>Malt ein RGBA-Bild (sRGB, Zeilen oben) über die inverse Gerätematrix in die Leinwand;
    /// jedes Pixel wird mit Bild-Alpha × <paramref name="fillAlpha"/> und <paramref name="blendMode"/> gemischt.</summary>
    internal void DrawTransformedImage(byte[] rgba, int fw, int fh, double[] inverseDeviceMatrix, double fillAlpha,
                         string? blendMode)
    {
        // Empty images and non-positive or NaN fill alpha draw nothing.
        if (fw <= 0 || fh <= 0 || !(fillAlpha > 0)) return;
        var a = inverseDeviceMatrix[0]; var b = inverseDeviceMatrix[1]; var c = inverseDeviceMatrix[2];
        var d = inverseDeviceMatrix[3]; var e = inverseDeviceMatrix[4]; var f = inverseDeviceMatrix[5];
        var det = a * d - c * b;
        // The 2×2 part is inverted here; a singular or non-finite matrix would yield no usable
        // mapping, so nothing is drawn.
        if (double.IsFinite(det) is false || System.Math.Abs(det) < 1e-12) return;
        var iA = d / det;  var iB = -b / det;
        var iC = -c / det; var iD = a / det;
        for (int y = 0; y < Height; y++)
        {
            // Sampling at pixel centres (+0.5) keeps the mapping symmetric at the edges.
            var dy0 = y + 0.5 - f;
            for (int x = 0; x < Width; x++)
            {
                var dx0 = x + 0.5 - e;
                // (u, v) is the pixel centre in image unit-square coordinates. For matrix [100, 0,
                // 0, 50, 10, 20], pixel (59, 44) gives u = 49.5 / 100 = 0.495 and v = 24.5 / 50 =
                // 0.49.
                var u = dx0 * iA + dy0 * iC;
                var v = dx0 * iB + dy0 * iD;
                // Every canvas pixel is tested; only those inside the unit square are painted.
                if (u < 0 || u >= 1 || v < 0 || v >= 1) continue;
                // Nearest-neighbour sampling; v is flipped because image rows run top-down, so v =
                // 0 reads the bottom row. With fw = 200, fh = 100 the example above reads column
                // 99, row 51.
                var su = (int)(u * fw); var sv = (int)((1 - v) * fh);
                // At v = 0 the row index equals fh, so it is clamped to the last row; the same
                // guards u against rounding up to fw.
                if (su >= fw) su = fw - 1; if (sv >= fh) sv = fh - 1;
                var si = (sv * fw + su) * 4;
                var am = rgba[si + 3] / 255.0 * fillAlpha;      // Bild-Alpha × Füllalpha
                if (am <= 0) continue;
                BlendPixel(x, y, rgba[si], rgba[si + 1], rgba[si + 2], am, blendMode, false);
            }
        }
    }

    /// <summary>Separable Mischfunktion (Hintergrund, Quelle, je Kanal 0..1) für den Modus, oder
    /// <c>null</c>, wenn der Modus nicht separabel oder unbekannt ist.</summary>
    private static Func<double, double, double>? ManierMix(string? mode) => mode switch
    {
        _ when mode == StringTable.CachedString239() => static (b, s) => b * s,
        _ when mode == StringTable.CachedString240() => static (b, s) => b + s - b * s,
        _ when mode == StringTable.CachedString242() => static (b, s) => HardLight(s, b),
        _ when mode == StringTable.CachedString241() => static (b, s) => System.Math.Min(b, s),
        _ when mode == StringTable.CachedString243() => static (b, s) => System.Math.Max(b, s),
        _ when mode == StringTable.CachedString244() => static (b, s) => ColorDodge(b, s),
        _ when mode == StringTable.CachedString246() => static (b, s) => ColorBurn(b, s),
        _ when mode == StringTable.CachedString247() => static (b, s) => HardLight(b, s),
        _ when mode == StringTable.CachedString248() => static (b, s) => SoftLight(b, s),
        _ when mode == StringTable.CachedString245() => static (b, s) => System.Math.Abs(b - s),
        _ when mode == StringTable.CachedString249() => static (b, s) => b + s - 2 * b * s,
        _ => null
    };

    /// <summary>
    /// Below 0.5 the backdrop is multiplied by 2·cs, above it is screened with 2·cs − 1; cb = 0.5,
    /// cs = 0.75 gives 0.5 + 0.5 − 0.25 = 0.75.
    /// </summary>
    private static double HardLight(double cb, double cs)
    {
        if (cs <= 0.5) return cb * (2 * cs);
        return cb + (2 * cs - 1) - cb * (2 * cs - 1);
    }

    /// <summary>
    /// Brightens the backdrop by dividing by 1 − cs, capped at 1; cb = 0.4, cs = 0.5 gives 0.8.
    /// </summary>
    private static double ColorDodge(double cb, double cs)
    {
        if (cb <= 0) return 0;
        if (cs >= 1) return 1;
        return System.Math.Min(1, cb / (1 - cs));
    }

    /// <summary>
    /// Darkens by the inverse of the dodge; cb = 0.6, cs = 0.5 gives 1 − 0.8 = 0.2.
    /// </summary>
    private static double ColorBurn(double cb, double cs)
    {
        if (cb >= 1) return 1;
        if (cs <= 0) return 0;
        return 1 - System.Math.Min(1, (1 - cb) / cs);
    }

    /// <summary>
    /// Dark sources darken gently; light sources push toward a polynomial of cb (when cb ≤ 0.25) or
    /// toward its square root.
    /// </summary>
    private static double SoftLight(double cb, double cs)
    {
        if (cs <= 0.5) return cb - (1 - 2 * cs) * cb * (1 - cb);
        var dcb = cb <= 0.25 ? ((16 * cb - 12) * cb + 4) * cb : System.Math.Sqrt(cb);
        return cb + (2 * cs - 1) * (dcb - cb);
    }

    /// <summary>Nicht separable Mischung (Farbton, Sättigung, Farbe, Luminanz) je Kanal, oder <c>null</c>
    /// für alle Kanäle, wenn der Modus keiner davon ist.</summary>
    private static (double? R, double? G, double? B) ManierMix(string? mode, (double R, double G, double B) cb, (double R, double G, double B) cs)
    {
        (double R, double G, double B)? r = mode switch
        {
            _ when mode == StringTable.CachedString250() => SetLum(SetSat(cs, Sat(cb)), Lum(cb)),
            _ when mode == StringTable.CachedString251() => SetLum(SetSat(cb, Sat(cs)), Lum(cb)),
            _ when mode == StringTable.CachedString252() => SetLum(cs, Lum(cb)),
            _ when mode == StringTable.CachedString253() => SetLum(cb, Lum(cs)),
            _ => null
        };
        // One null for all three channels tells BlendPixel to fall back to the plain source
        // colour.
        if (r is not { } c) return (null, null, null);
        return (c.R, c.G, c.B);
    }

    /// <summary>
    /// Weighted luminance, with green weighted most and blue least.
    /// </summary>
    private static double Lum((double R, double G, double B) fe)
        => 0.3 * fe.R + 0.59 * fe.G + 0.11 * fe.B;

    /// <summary>
    /// Saturation here is the spread between the largest and smallest channel.
    /// </summary>
    private static double Sat((double R, double G, double B) fe)
        => System.Math.Max(fe.R, System.Math.Max(fe.G, fe.B)) - System.Math.Min(fe.R, System.Math.Min(fe.G, fe.B));

    /// <summary>
    /// Shifts all channels equally to reach luminance l, then ClipColor pulls any out-of-range
    /// channel back.
    /// </summary>
    private static (double R, double G, double B) SetLum((double R, double G, double B) fe, double l)
    {
        var d = l - Lum(fe);
        return ClipColor((fe.R + d, fe.G + d, fe.B + d));
    }

    /// <summary>
    /// Compresses channels toward the luminance so they fit 0..1 while keeping Lum unchanged; the
    /// non-zero checks avoid dividing by zero.
    /// </summary>
    private static (double R, double G, double B) ClipColor((double R, double G, double B) fe)
    {
        var l = Lum(fe);
        var n = System.Math.Min(fe.R, System.Math.Min(fe.G, fe.B));
        var x = System.Math.Max(fe.R, System.Math.Max(fe.G, fe.B));
        var r = fe;
        if (n < 0 && l - n != 0) { r.R = l + (r.R - l) * l / (l - n); r.G = l + (r.G - l) * l / (l - n); r.B = l + (r.B - l) * l / (l - n); }
        if (x > 1 && x - l != 0) { r.R = l + (r.R - l) * (1 - l) / (x - l); r.G = l + (r.G - l) * (1 - l) / (x - l); r.B = l + (r.B - l) * (1 - l) / (x - l); }
        return r;
    }

    /// <summary>
    /// Keeps channel order but rescales so min becomes 0 and max becomes s; (0.2, 0.6, 0.4) with s
    /// = 0.2 gives (0, 0.2, 0.1).
    /// </summary>
    private static (double R, double G, double B) SetSat((double R, double G, double B) fe, double s)
    {
        var t = new[] { fe.R, fe.G, fe.B };
        int imin = 0, imax = 0;
        for (int i = 1; i < 3; i++)
        {
            if (t[i] < t[imin]) imin = i;
            if (t[i] > t[imax]) imax = i;
        }
        if (imin == imax) return (0, 0, 0);
        int ify = 3 - imin - imax;
        if (t[imax] > t[imin]) { t[ify] = (t[ify] - t[imin]) * s / (t[imax] - t[imin]); t[imax] = s; }
        else { t[ify] = 0; t[imax] = 0; }
        t[imin] = 0;
        return (t[0], t[1], t[2]);
    }

    /// <summary>Kodiert die Leinwand als PNG (RGB mit Alphakanal).</summary>
    public byte[] ToPng()
    {
        var px = Width * Height;
        var rgb = new byte[px * 3]; var alpha = new byte[px];
        // Splits interleaved RGBA into a packed RGB plane and a separate alpha plane, the form the
        // encoder call takes.
        for (int i = 0; i < px; i++) { rgb[i * 3] = _rgba[i * 4]; rgb[i * 3 + 1] = _rgba[i * 4 + 1]; rgb[i * 3 + 2] = _rgba[i * 4 + 2]; alpha[i] = _rgba[i * 4 + 3]; }
        return Imaging.PngEncoder.WriteTrueColor(Width, Height, rgb, 3, alpha);
    }
}
