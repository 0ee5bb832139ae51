/*
 * Turns a PNG into an 8-bit RGB working buffer, runs a list of tone and blur filters over it, and
 * re-encodes the result; any input it cannot read or rebuild comes back as an unchanged copy.
 * Apply drives the flow: it checks the signature, decodes the PNG, has BuildRgbWork expand the
 * pixels into RGB triplets, then sends each op to ApplyBlur or ApplyPerPixel. Both of those
 * rewrite the same array in place, so each filter sees the previous one's output and list order
 * matters.
 */
namespace AlnoTo.Layout.Pdf;

using System;
using System.Collections.Generic;

using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;

/// <summary>
/// Supported colour / tone image adjustments for <see cref="ImageFilterOp"/>.
/// </summary>
public enum ImageFilterKind
{
    /// <summary>Blends each channel toward the per-pixel luminance by <see cref="ImageFilterOp.Amount"/>.</summary>
    Grayscale = 0,

    /// <summary>Approximate box-blur via separable mean convolution; <see cref="ImageFilterOp.Amount"/> is the blur radius.</summary>
    Blur = 1,

    /// <summary>Classic sepia tone, blended over the original by <see cref="ImageFilterOp.Amount"/>.</summary>
    Sepia = 2,

    /// <summary>Channel-wise <c>255 - channel</c>, blended over the original by <see cref="ImageFilterOp.Amount"/>.</summary>
    Invert = 3,

    /// <summary>Multiply each channel by <see cref="ImageFilterOp.Amount"/>; <c>1</c> is identity, <c>&gt; 1</c> brightens, <c>&lt; 1</c> darkens.</summary>
    Brightness = 4,

    /// <summary>Push each channel away from or toward mid-grey <c>128</c> by <see cref="ImageFilterOp.Amount"/>.</summary>
    Contrast = 5,

    /// <summary>Scale chroma around the per-pixel luminance by <see cref="ImageFilterOp.Amount"/>; <c>0</c> is greyscale, <c>1</c> is identity, <c>&gt; 1</c> is over-saturated.</summary>
    Saturate = 6,
}

/// <summary>
/// One concrete filter step in a bitmap pipeline.
/// </summary>
public sealed record ImageFilterOp(ImageFilterKind Kind, double Amount);

/// <summary>
/// Pixel-level colour / tone filters for PNG bitmaps.
/// </summary>
public static class ImageColorFilter
{
    /// <summary>
    /// Caps the decode at 64,000,000 pixels (192,000,000 work bytes) so the RGB buffer size stays
    /// bounded.
    /// </summary>
    private const int MaxPixelCount = 8000 * 8000;

    /// <summary>
    /// Decodes a PNG, applies <paramref name="filters"/> in order in RGB space,
    /// and re-encodes as a 3-channel RGB PNG. Non-PNG or undecodable inputs
    /// return <paramref name="pngOrOtherBytes"/> unchanged.
    /// </summary>
    public static Byte[] Apply(ReadOnlyMemory<Byte> pngOrOtherBytes, IReadOnlyList<ImageFilterOp> filters)
    {
        // With nothing to apply, the caller still gets a fresh array rather than a view of its
        // input.
        if (filters == null || filters.Count == 0)
        {
            return pngOrOtherBytes.ToArray();
        }
        PngDecodedSamples decoded;
        try
        {
            ReadOnlySpan<Byte> span = pngOrOtherBytes.Span;
            // Requires at least eight bytes but compares only the first four signature bytes
            // before handing off to the decoder.
            if (span.Length < 8 || span[0] != 0x89 || span[1] != (Byte)'P' || span[2] != (Byte)'N' || span[3] != (Byte)'G')
            {
                return pngOrOtherBytes.ToArray();
            }
            // Only these three exception types fall back to the original bytes; any other
            // exception escapes to the caller.
            decoded = PngImage.Parse(pngOrOtherBytes).DecodeSamples();
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or ArgumentException)
        {
            return pngOrOtherBytes.ToArray();
        }
        (Byte[]? work, Int32 width, Int32 height) = BuildRgbWork(decoded);
        // A null buffer means the size or colour space was rejected, so the input passes through
        // untouched.
        if (work is null)
        {
            return pngOrOtherBytes.ToArray();
        }
        foreach (ImageFilterOp filter in filters)
        {
            // Blur needs neighbouring pixels and the dimensions, so it cannot go through the
            // per-pixel loop.
            if (filter.Kind == ImageFilterKind.Blur)
            {
                ApplyBlur(work, width, height, filter.Amount);
                continue;
            }
            ApplyPerPixel(work, filter);
        }
        try
        {
            // The buffer holds three channels per pixel, so the encoded output never carries an
            // alpha channel.
            return PngEncoder.WriteTrueColor(width, height, work, 3,
                default, null, false);
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or ArgumentException)
        {
            return pngOrOtherBytes.ToArray();
        }
    }

    private static (Byte[]? work, Int32 width, Int32 height) BuildRgbWork(PngDecodedSamples decoded)
    {
        Int32 width = decoded.Width;
        Int32 height = decoded.Height;
        // The product is widened to Int64 so that very large dimensions cannot overflow before
        // being compared with the cap.
        if ((Int64)width * height > MaxPixelCount || width <= 0 || height <= 0)
        {
            return (null, 0, 0);
        }
        Byte[] work = new Byte[width * height * 3];
        switch (decoded.ColorSpace)
        {
            case PngColorSpace.Rgb:
                // If the decoder returned fewer bytes than width * height * 3, the remaining
                // pixels stay zero, which is black.
                Array.Copy(decoded.Color, work, Math.Min(work.Length, decoded.Color.Length));
                break;

            case PngColorSpace.Gray:
                // Treats decoded.Color as one byte per pixel and copies it into all three
                // channels.
                for (Int32 pixel = 0; pixel < width * height && pixel < decoded.Color.Length; pixel++)
                {
                    Byte gray = decoded.Color[pixel];
                    work[pixel * 3 + 0] = gray;
                    work[pixel * 3 + 1] = gray;
                    work[pixel * 3 + 2] = gray;
                }
                break;

            case PngColorSpace.Indexed:
            {
                Byte[]? palette = decoded.Palette;
                if (palette is null)
                {
                    return (null, 0, 0);
                }
                for (Int32 pixel = 0; pixel < width * height && pixel < decoded.Color.Length; pixel++)
                {
                    // Each palette entry is an RGB triplet, so index 5 reads palette bytes 15 to
                    // 17. An index past the palette's end leaves that pixel black.
                    Int32 index = decoded.Color[pixel] * 3;
                    if (index + 2 < palette.Length)
                    {
                        work[pixel * 3 + 0] = palette[index + 0];
                        work[pixel * 3 + 1] = palette[index + 1];
                        work[pixel * 3 + 2] = palette[index + 2];
                    }
                }
                break;
            }

            default:
                // Any colour space other than RGB, gray or indexed is rejected rather than guessed
                // at.
                return (null, 0, 0);
        }
        return (work, width, height);
    }

    private static void ApplyPerPixel(Byte[] work, ImageFilterOp filter)
    {
        Double amount = filter.Amount;
        for (Int32 offset = 0; offset < work.Length; offset += 3)
        {
            Double red = work[offset + 0];
            Double green = work[offset + 1];
            Double blue = work[offset + 2];
            // Uses Rec. 709 luma weights. For example, pure green (0,255,0) gives about 182.4.
            Double luminance = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
            (Double red2, Double green2, Double blue2) = filter.Kind switch
            {
                ImageFilterKind.Grayscale => (Lerp(red, luminance, amount), Lerp(green, luminance, amount), Lerp(blue, luminance, amount)),
                ImageFilterKind.Invert => (Lerp(red, 255.0 - red, amount), Lerp(green, 255.0 - green, amount), Lerp(blue, 255.0 - blue, amount)),
                ImageFilterKind.Brightness => (red * amount, green * amount, blue * amount),
                ImageFilterKind.Contrast => ((red - 128.0) * amount + 128.0, (green - 128.0) * amount + 128.0, (blue - 128.0) * amount + 128.0),
                ImageFilterKind.Saturate => (Lerp(luminance, red, amount), Lerp(luminance, green, amount), Lerp(luminance, blue, amount)),
                ImageFilterKind.Sepia => Sepia(red, green, blue, amount),
                _ => (red, green, blue),
            };
            // Results are rounded and clamped, so Contrast 2 on a channel of 200 gives (200 - 128)
            // * 2 + 128 = 272, which is stored as 255.
            work[offset + 0] = Clamp(red2);
            work[offset + 1] = Clamp(green2);
            work[offset + 2] = Clamp(blue2);
        }
    }

    /// <summary>Separable mean blur (radius from <paramref name="amount"/>) on RGB <paramref name="work"/>.</summary>
    private static void ApplyBlur(Byte[] work, Int32 width, Int32 height, Double amount)
    {
        Int32 radius = (Int32)Math.Round(amount);
        // An amount below 0.5 rounds to a radius of 0 and is a no-op, as is a single-pixel image.
        if (radius <= 0 || (width <= 1 && height <= 1))
        {
            return;
        }
        // A radius larger than the image would only widen windows that are already clipped at the
        // edges.
        radius = Math.Min(radius, Math.Max(width, height));
        // Repeating the box blur three times in both directions approximates a Gaussian falloff.
        for (Int32 pass = 0; pass < 3; pass++)
        {
            BlurHorizontal(work, width, height, radius);
            BlurVertical(work, width, height, radius);
        }
    }

    private static void BlurHorizontal(Byte[] work, Int32 width, Int32 height, Int32 radius)
    {
        // Each row is copied out first so every average reads pre-pass values rather than values
        // already blurred earlier in the same row.
        Int32[] row = new Int32[width];
        for (Int32 c = 0; c < 3; c++)
        {
            for (Int32 y = 0; y < height; y++)
            {
                Int32 baseIndex = y * width * 3;
                for (Int32 x = 0; x < width; x++)
                {
                    row[x] = work[baseIndex + x * 3 + c];
                }
                for (Int32 x = 0; x < width; x++)
                {
                    // At the edges the window is clipped instead of padded. With radius 2, x = 0
                    // averages only columns 0 to 2, so count is 3.
                    Int32 lo = Math.Max(0, x - radius);
                    Int32 hi = Math.Min(width - 1, x + radius);
                    Int32 sum = 0;
                    Int32 count = 0;
                    for (Int32 i = lo; i <= hi; i++)
                    {
                        sum += row[i];
                        count++;
                    }
                    // Integer division truncates, so repeated passes can drift values slightly
                    // downward.
                    work[baseIndex + x * 3 + c] = (Byte)(sum / count);
                }
            }
        }
    }

    private static void BlurVertical(Byte[] work, Int32 width, Int32 height, Int32 radius)
    {
        // This mirrors BlurHorizontal, buffering each column so that updates do not feed back into
        // later averages.
        Int32[] column = new Int32[height];
        for (Int32 c = 0; c < 3; c++)
        {
            for (Int32 x = 0; x < width; x++)
            {
                for (Int32 y = 0; y < height; y++)
                {
                    column[y] = work[y * width * 3 + x * 3 + c];
                }
                for (Int32 y = 0; y < height; y++)
                {
                    Int32 lo = Math.Max(0, y - radius);
                    Int32 hi = Math.Min(height - 1, y + radius);
                    Int32 sum = 0;
                    Int32 count = 0;
                    for (Int32 i = lo; i <= hi; i++)
                    {
                        sum += column[i];
                        count++;
                    }
                    work[y * width * 3 + x * 3 + c] = (Byte)(sum / count);
                }
            }
        }
    }

    private static (Double Red, Double Green, Double Blue) Sepia(Double red, Double green, Double blue, Double amount)
    {
        // Standard sepia matrix. A bright input exceeds 255 here, for example white gives a red of
        // about 344.5, and Clamp later limits it.
        Double sepiaRed = 0.393 * red + 0.769 * green + 0.189 * blue;
        Double sepiaGreen = 0.349 * red + 0.686 * green + 0.168 * blue;
        Double sepiaBlue = 0.272 * red + 0.534 * green + 0.131 * blue;
        return (Lerp(red, sepiaRed, amount), Lerp(green, sepiaGreen, amount), Lerp(blue, sepiaBlue, amount));
    }

    /// <summary>
    /// A t of 0 gives from and 1 gives to. Values outside 0 to 1 extrapolate, which is how Saturate
    /// above 1 oversaturates: with luminance 100, red 200 and t = 1.5, the result is 250.
    /// </summary>
    private static Double Lerp(Double from, Double to, Double t) => from + (to - from) * t;

    /// <summary>
    /// Math.Round rounds halves to even by default, so 2.5 becomes 2 before clamping to the byte
    /// range.
    /// </summary>
    private static Byte Clamp(Double value) => (Byte)Math.Clamp((Int32)Math.Round(value), 0, 255);
}
