/*
 * Holds an RGBA8 pixel buffer, composites colours and images into it, and encodes it as PNG. Every
 * write into the buffer goes through Blend: source-over with the source alpha, optionally with a
 * PDF blend mode or overprint. CompositeImage maps each canvas pixel back into a source image
 * through the inverse of the placement matrix and passes the sampled colour to Blend. Separable
 * modes come from BlendFunction; Hue, Saturation, Color and Luminosity come from NonSeparableBlend
 * and its Lum, Sat, SetLum, SetSat and ClipColor helpers. ToPng splits the buffer into an RGB
 * plane and an alpha plane.
 */
using System.Runtime.InteropServices;
using AlnoTo.Imaging;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Renderbild vor der PNG-Kodierung: RGBA8 mit straight alpha, vier Byte je Pixel, zeilenweise ab oben links;
/// von Aufrufern nur lesend betrachtbar.
/// </summary>
public sealed class RasterCanvas
{
    /// <summary>
    /// Length is always Width × Height × 4, row-major from the top-left.
    /// </summary>
    private readonly byte[] _rgba;

    public RasterCanvas(int width, int height, bool transparentBackground = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;
        // Computed in long so the product cannot overflow; 30,000 × 30,000 × 4 = 3.6e9 exceeds
        // int.MaxValue and throws.
        var length = (long)width * height * 4;
        if (length > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(width));
        _rgba = new byte[(int)length];
        // Opaque white (all 255) by default; a transparent canvas stays all zeros, which is
        // transparent black.
        if (!transparentBackground)
        {
            for (var i = 0; i < _rgba.Length; i++) _rgba[i] = 255;
        }
    }

    internal static RasterCanvas FromRgba(int width, int height, byte[] rgba)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        var canvas = new RasterCanvas(width, height, transparentBackground: true);
        // The input must match exactly; the bytes are then copied, so later changes to the
        // caller's array do not reach the canvas.
        if (rgba.Length != canvas._rgba.Length) throw new ArgumentException($"Erwartet {canvas._rgba.Length} RGBA-Bytes, erhalten {rgba.Length}.", nameof(rgba));
        Array.Copy(rgba, canvas._rgba, rgba.Length);
        return canvas;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// A read-only view over the live buffer, so later Blend calls write into the same memory.
    /// </summary>
    public ReadOnlySpan<byte> Rgba => _rgba;

    public (byte R, byte G, byte B, byte A) GetPixel(int x, int y)
    {
        // The uint cast also rejects negative coordinates in one comparison.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(x), "Die Pixelkoordinate liegt ausserhalb des Bildes.");
        var offset = (y * Width + x) * 4;
        return (_rgba[offset], _rgba[offset + 1], _rgba[offset + 2], _rgba[offset + 3]);
    }

    /// <summary>Source-over-Mischung einer Quellfarbe mit Deckung <paramref name="alpha"/>; optional mit Mischmodus und Overprint.</summary>
    internal void Blend(int x, int y, byte r, byte g, byte b, double alpha, string? blendMode = null, bool overprint = false)
    {
        // Out-of-bounds pixels and alpha that is zero, negative or NaN are ignored; alpha above 1
        // is clamped to 1.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height || !(alpha > 0)) return;
        if (alpha > 1) alpha = 1;

        var o = (y * Width + x) * 4;
        var dstA = _rgba[o + 3] / 255.0;
        // Porter-Duff source-over coverage: αo = αs + αb(1 − αs), so 0.5 over opaque gives 1 and
        // 0.5 over transparent gives 0.5.
        var outA = alpha + dstA * (1 - alpha);
        if (outA <= 0)
        {
            _rgba[o] = _rgba[o + 1] = _rgba[o + 2] = 0;
            _rgba[o + 3] = 0;
            return;
        }

        var blend = BlendFunction(blendMode);

        // For each channel: overprint with a full source value of 255 keeps the destination, and a
        // blend result B is weighted as (1 − αb)·Cs + αb·B before source-over.
        byte Mix(byte src, byte dst, double? nonSeparable)
        {
            if (overprint && src == 255) return dst;
            var s = src / 255.0;
            if (nonSeparable is { } value)
            {
                s = (1 - dstA) * s + dstA * Math.Clamp(value, 0, 1);
            }
            else if (blend is not null)
            {
                var mixed = Math.Clamp(blend(dst / 255.0, s), 0.0, 1.0);
                s = (1 - dstA) * s + dstA * mixed;
            }
            // Straight alpha is divided back out by αo; black at alpha 0.5 over opaque white gives
            // (0 + 255·0.5) / 1 = 127.5, which rounds to 128.
            return (byte)Math.Clamp(Math.Round((s * 255 * alpha + dst * dstA * (1 - alpha)) / outA), 0, 255);
        }

        (double? FlatR, double? FlatG, double? FlatB) nonSeparable = blend is null
            ? NonSeparableBlend(blendMode, _rgba[o] / 255.0, _rgba[o + 1] / 255.0, _rgba[o + 2] / 255.0, r / 255.0, g / 255.0, b / 255.0)
            : default;
        _rgba[o] = Mix(r, _rgba[o], nonSeparable.FlatR);
        _rgba[o + 1] = Mix(g, _rgba[o + 1], nonSeparable.FlatG);
        _rgba[o + 2] = Mix(b, _rgba[o + 2], nonSeparable.FlatB);
        // Alpha is written last because Mix still relies on dstA, which was captured from the old
        // alpha.
        _rgba[o + 3] = (byte)Math.Clamp(Math.Round(outA * 255), 0, 255);
    }

    /// <summary>Zeichnet ein RGBA-Quellbild, das <paramref name="matrix"/> (<c>[a b c d e f]</c>) aus dem Einheitsquadrat abbildet, per inverser Abbildung und Nearest-Neighbour-Abtastung in das Bild.</summary>
    internal void CompositeImage(byte[] sourceRgba, int sourceWidth, int sourceHeight, double[] matrix, double opacity, string? blendMode)
    {
        // An opacity that is zero, negative or NaN draws nothing.
        if (sourceWidth <= 0 || sourceHeight <= 0 || !(opacity > 0)) return;

        var a = matrix[0];
        var b = matrix[1];
        var c = matrix[2];
        var d = matrix[3];
        var e = matrix[4];
        var f = matrix[5];
        var determinant = a * d - c * b;
        // A singular or non-finite matrix has no inverse, so nothing is drawn.
        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12) return;

        // Inverse des linearen Anteils.
        var ia = d / determinant;
        var ib = -b / determinant;
        var ic = -c / determinant;
        var id = a / determinant;

        for (var sy = 0; sy < Height; sy++)
        {
            // Each canvas pixel is sampled at its centre, minus the translation; the inverse
            // linear part then yields unit-square coordinates (u, v).
            var pdfY = sy + 0.5 - f;
            for (var sx = 0; sx < Width; sx++)
            {
                var pdfX = sx + 0.5 - e;
                var u = pdfX * ia + pdfY * ic;
                var v = pdfX * ib + pdfY * id;
                if (u < 0 || u >= 1 || v < 0 || v >= 1) continue;

                var px = (int)(u * sourceWidth);
                // (1 − v) flips the source rows: with v = 0.75 and a height of 8, row (int)(0.25 ×
                // 8) = 2 is read.
                var py = (int)((1 - v) * sourceHeight);
                // Clamps indices that rounding pushes to the edge back into the source image.
                if ((uint)px >= (uint)sourceWidth) px = sourceWidth - 1;
                if ((uint)py >= (uint)sourceHeight) py = sourceHeight - 1;
                var offset = (py * sourceWidth + px) * 4;
                // Source alpha is scaled by opacity; fully transparent samples are skipped, and
                // overprint is never requested here.
                var alpha = sourceRgba[offset + 3] / 255.0 * opacity;
                if (alpha <= 0) continue;
                Blend(sx, sy, sourceRgba[offset], sourceRgba[offset + 1], sourceRgba[offset + 2], alpha, blendMode);
            }
        }
    }

    /// <summary>Separierbare Mischfunktion B(Cb, Cs) je Kanal; null fuer Normal und nicht separierbare Modi.</summary>
    private static Func<double, double, double>? BlendFunction(string? mode)
        => mode switch
        {
            "Multiply" => (cb, cs) => cb * cs,
            "Screen" => (cb, cs) => cb + cs - cb * cs,
            "Overlay" => (cb, cs) => HardLight(cs, cb),
            "Darken" => (cb, cs) => Math.Min(cb, cs),
            "Lighten" => (cb, cs) => Math.Max(cb, cs),
            "ColorDodge" => (cb, cs) => ColorDodge(cb, cs),
            "ColorBurn" => (cb, cs) => ColorBurn(cb, cs),
            "HardLight" => (cb, cs) => HardLight(cb, cs),
            "SoftLight" => (cb, cs) => SoftLight(cb, cs),
            "Difference" => (cb, cs) => Math.Abs(cb - cs),
            "Exclusion" => (cb, cs) => cb + cs - 2 * cb * cs,
            _ => null
        };

    /// <summary>
    /// Overlay reuses this function with its arguments swapped.
    /// </summary>
    private static double HardLight(double cb, double cs) => cs <= 0.5 ? cb * (2 * cs) : cb + (2 * cs - 1) - cb * (2 * cs - 1);

    private static double ColorDodge(double cb, double cs)
    {
        // A black backdrop stays 0 even when cs is 1; otherwise cb 0.5 with cs 0.5 gives min(1,
        // 0.5 / 0.5) = 1.
        if (cb <= 0) return 0;
        if (cs >= 1) return 1;
        return Math.Min(1, cb / (1 - cs));
    }

    private static double ColorBurn(double cb, double cs)
    {
        // A white backdrop stays 1 regardless of the source; a source of 0 turns any other
        // backdrop black.
        if (cb >= 1) return 1;
        if (cs <= 0) return 0;
        return 1 - Math.Min(1, (1 - cb) / cs);
    }

    private static double SoftLight(double cb, double cs)
    {
        // Darkens for cs ≤ 0.5 and lightens above it, using a cubic curve for cb ≤ 0.25 and the
        // square root otherwise.
        if (cs <= 0.5) return cb - (1 - 2 * cs) * cb * (1 - cb);
        var d = cb <= 0.25 ? ((16 * cb - 12) * cb + 4) * cb : Math.Sqrt(cb);
        return cb + (2 * cs - 1) * (d - cb);
    }

    /// <summary>
    /// Nicht separierbare Mischmodi (Hue, Saturation, Color, Luminosity); fuer alle anderen Modi ist jeder Kanal null.
    /// </summary>
    private static (double? R, double? G, double? B) NonSeparableBlend(
        string? mode, double cbR, double cbG, double cbB, double csR, double csG, double csB)
    {
        (double R, double G, double B)? result = mode switch
        {
            "Hue" => SetLum(SetSat((csR, csG, csB), Sat(cbR, cbG, cbB)), Lum(cbR, cbG, cbB)),
            "Saturation" => SetLum(SetSat((cbR, cbG, cbB), Sat(csR, csG, csB)), Lum(cbR, cbG, cbB)),
            "Color" => SetLum((csR, csG, csB), Lum(cbR, cbG, cbB)),
            "Luminosity" => SetLum((cbR, cbG, cbB), Lum(csR, csG, csB)),
            _ => null
        };
        // Collapses a null result into three nulls, which Mix reads as "no non-separable value".
        return result is { } c ? (c.R, c.G, c.B) : (null, null, null);
    }

    /// <summary>
    /// The weights sum to 1, so white has luminance 1 and black 0.
    /// </summary>
    private static double Lum(double r, double g, double b) => 0.30 * r + 0.59 * g + 0.11 * b;

    private static double Sat(double r, double g, double b)
        => Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));

    /// <summary>SetLum (§11.3.5.2): shifts c to luminance l.</summary>
    private static (double R, double G, double B) SetLum((double R, double G, double B) c, double l)
    {
        // Adds the same offset to every channel, then clips back into range.
        var d = l - Lum(c.R, c.G, c.B);
        return ClipColor((c.R + d, c.G + d, c.B + d));
    }

    /// <summary>
    /// ClipColor (§11.3.5.2): clips out-of-gamut values into [0, 1] while keeping the luminance.
    /// </summary>
    private static (double R, double G, double B) ClipColor((double R, double G, double B) c)
    {
        var l = Lum(c.R, c.G, c.B);
        var low = Math.Min(c.R, Math.Min(c.G, c.B));
        var high = Math.Max(c.R, Math.Max(c.G, c.B));
        var (r, g, b) = c;
        // Each branch pulls the channels toward l while keeping it; the non-zero checks prevent
        // division by zero.
        if (low < 0 && l - low != 0)
        {
            r = l + (r - l) * l / (l - low);
            g = l + (g - l) * l / (l - low);
            b = l + (b - l) * l / (l - low);
        }
        if (high > 1 && high - l != 0)
        {
            r = l + (r - l) * (1 - l) / (high - l);
            g = l + (g - l) * (1 - l) / (high - l);
            b = l + (b - l) * (1 - l) / (high - l);
        }
        return (r, g, b);
    }

    /// <summary>SetSat (§11.3.5.2): set saturation to s, redistributing the mid channel proportionally.</summary>
    private static (double R, double G, double B) SetSat((double R, double G, double B) c, double s)
    {
        Span<double> v = stackalloc double[3] { c.R, c.G, c.B };
        int lo = 0, hi = 0;
        for (var i = 1; i < 3; i++)
        {
            if (v[i] < v[lo]) lo = i;
            if (v[i] > v[hi]) hi = i;
        }
        // lo and hi can only stay equal when no channel differs from the first one, so all three
        // are equal.
        if (lo == hi) return (0, 0, 0);                 // R/G/B gleich ⇒ Saturation null
        var mid = 3 - lo - hi;
        if (v[hi] > v[lo])
        {
            // The middle channel is rescaled and the range set to s: (0.2, 0.5, 0.8) with s = 0.3
            // gives (0, 0.15, 0.3).
            v[mid] = (v[mid] - v[lo]) * s / (v[hi] - v[lo]);
            v[hi] = s;
        }
        else
        {
            v[mid] = 0;
            v[hi] = 0;
        }
        v[lo] = 0;
        return (v[0], v[1], v[2]);
    }

    /// <summary>Deterministische PNG-Kodierung als RGB8 mit Alpha.</summary>
    public byte[] ToPng()
    {
        // Splits the interleaved buffer into an RGB plane and a separate alpha plane without
        // premultiplying, so the colour bytes pass through as stored.
        var pixels = Width * Height;
        var rgb = new byte[pixels * 3];
        var alpha = new byte[pixels];
        for (var i = 0; i < pixels; i++)
        {
            rgb[i * 3] = _rgba[i * 4];
            rgb[i * 3 + 1] = _rgba[i * 4 + 1];
            rgb[i * 3 + 2] = _rgba[i * 4 + 2];
            alpha[i] = _rgba[i * 4 + 3];
        }

        return PngEncoder.WriteTrueColor(Width, Height, rgb, 3, alpha);
    }
}
