/*
 * Turns an 8-bit or 16-bit-sample RGBA image into AVIF bytes. Color goes through Av1Encoder. Alpha
 * is copied into a grey image and encoded as a separate monochrome AV1 item only when some pixel
 * is not fully opaque. HeifWriter then packs either the single item or the color and alpha pair,
 * with AlsItem mapping each encode result to HEIF item fields.
 */
using Resources;

namespace AlnoTo.Imaging;

/// <summary>Encodes <see cref="RgbaImage"/> as AV1-in-AVIF through the managed Intra backend.</summary>
public static class AvifEncoder
{
    /// <summary>Encodes an RGBA image as AVIF.</summary>
    public static byte[] Encode(RgbaImage image, Av1EncodeOptions? options = null, int alphaQIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (alphaQIndex is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(alphaQIndex), alphaQIndex, Messages.AlphaQualitaetsindexUngueltig);
        }
        // Options are passed on as given, including null.
        var main = AlsItem(Av1Encoder.Encode(image, options));
        var alpha = ExtractAlpha(image);
        // A fully opaque image gets no alpha item.
        if (alpha is null)
        {
            return HeifWriter.WriteCollection([main]);
        }
        // alphaQIndex 0 requests lossless alpha, and the quantizer passed is at least 1 either
        // way.
        var alphaResult = Av1Encoder.Encode(alpha, new Av1EncodeOptions(Math.Max(1, alphaQIndex), Av1ChromaFormat.Monochrome, lossless: alphaQIndex == 0));
        return HeifWriter.WriteWithAlpha(main, AlsItem(alphaResult));
    }

    /// <summary>Encodes an 8/10/12-bit RGBA image as AVIF.</summary>
    public static byte[] Encode(Rgba64Image image, Av1EncodeOptions? options = null, int alphaQIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (alphaQIndex is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(alphaQIndex), alphaQIndex, Messages.AlphaQualitaetsindexUngueltig);
        }
        // Without options, 16-bit input is encoded at 10 bits, 4:2:0, quantizer 96.
        options ??= new Av1EncodeOptions(96, Av1ChromaFormat.Yuv420, bitDepth: 10);
        var main = AlsItem(Av1Encoder.Encode(image, options));
        var samples = image.Samples;
        var alpha = new ushort[samples.Length];
        var hasAlpha = false;
        // Copies each alpha sample into R, G and B with opaque alpha, while noting whether any
        // sample is below the maximum.
        for (var index = 0; index < samples.Length; index += 4)
        {
            var value = samples[index + 3];
            hasAlpha |= value != ushort.MaxValue;
            alpha[index] = value;
            alpha[index + 1] = value;
            alpha[index + 2] = value;
            alpha[index + 3] = ushort.MaxValue;
        }
        if (!hasAlpha)
        {
            return HeifWriter.WriteCollection([main]);
        }
        // The alpha item uses the same bit depth as the color item.
        var alphaResult = Av1Encoder.Encode(new Rgba64Image(image.Width, image.Height, alpha), new Av1EncodeOptions(Math.Max(1, alphaQIndex), Av1ChromaFormat.Monochrome, lossless: alphaQIndex == 0, bitDepth: options.BitDepth));
        return HeifWriter.WriteWithAlpha(main, AlsItem(alphaResult));
    }

    /// <summary>Converts an AV1 encode result into an HEIF item.</summary>
    public static HeifWriteItem AlsItem(Av1EncodeResult ergebnis)
    {
        ArgumentNullException.ThrowIfNull(ergebnis);
        // Monochrome results become one-channel items and all others three-channel items.
        return new HeifWriteItem(ergebnis.Configuration, ergebnis.Bitstream, ergebnis.Width, ergebnis.Height)
        {
            Codec = HeifCodec.Av1,
            BitDepth = ergebnis.BitDepth,
            Channels = ergebnis.ChromaFormat == Av1ChromaFormat.Monochrome ? 1 : 3,
            MatrixCoefficients = ergebnis.MatrixCoefficients,
        };
    }

    /// <summary>
    /// Returns null for a fully opaque image so the caller skips the alpha item.
    /// </summary>
    private static RgbaImage? ExtractAlpha(RgbaImage image)
    {
        var rgba = image.ToRgbaBytes();
        var hasAlpha = false;
        var alpha = new byte[rgba.Length];
        for (var index = 0; index < rgba.Length; index += 4)
        {
            var value = rgba[index + 3];
            hasAlpha |= value != byte.MaxValue;
            alpha[index] = value;
            alpha[index + 1] = value;
            alpha[index + 2] = value;
            alpha[index + 3] = byte.MaxValue;
        }
        return hasAlpha ? new RgbaImage(image.Width, image.Height, alpha) : null;
    }
}
