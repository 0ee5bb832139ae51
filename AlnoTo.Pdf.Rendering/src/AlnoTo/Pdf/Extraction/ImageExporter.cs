/*
 * Turns PDF image XObject streams into encoded image files and into RGBA buffers for display.
 * Decode chooses a path from the stream's filter chain: DCT data is passed through as JPEG, a lone
 * JBIG2 or JPX stream is decoded to a gray or RGB PNG, and anything else is unpacked from raw
 * samples using the resolved colour space, an optional Decode array and an optional soft mask
 * before PNG encoding. It returns either an image or an issue for the caller to report.
 * TryDecodeRgba runs Decode, decodes the resulting JPEG or PNG back into RGBA pixels and then lets
 * ApplySoftMask multiply in a separate mask image. Every dictionary value is read through
 * ObjectResolver, and missing or wrongly typed values become 0, null or an empty list rather than
 * exceptions.
 */
using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using Strings;

namespace AlnoTo.Pdf.Extraction;

/// <summary>Decodes image XObject streams into encoded image bytes.</summary>
public static class ImageExporter
{
    /// <summary>
    /// Cap on the bytes PdfStreamDecoder may produce for image, palette and mask streams: 256 ×
    /// 1024 × 1024 = 268,435,456.
    /// </summary>
    private const long DecodeLimit = 256L * 1024 * 1024;
    /// <summary>
    /// Compared against width × height, and against width × height × 4 in ApplySoftMask. The
    /// products are formed as long, so large dimensions cannot wrap before the comparison.
    /// </summary>
    private const long DecodedPixelLimit = 256L * 1024 * 1024;

    /// <summary>
    /// On a normal return exactly one of Image and Issue is non-null. Decoder exceptions are not
    /// caught here and reach the caller. page and index only label the output and any issue.
    /// </summary>
    private static (ExportedImage? Image, ImageExportIssue? Issue) Decode(ObjectResolver resolver, int page, int index, PdfStream stream)
    {
        PdfDictionary dictionary = stream.Dictionary;
        // ResolveInt yields 0 for a missing or non-numeric entry, so an absent Width or Height is
        // rejected by the check below.
        int width = ResolveInt(resolver, dictionary, "Width");
        int height = ResolveInt(resolver, dictionary, "Height");
        if (width <= 0 || height <= 0)
        {
            return (null, new ImageExportIssue(page, index, "Invalid image dimensions", "Width and Height are required."));
        }
        List<string> filters = FilterNames(resolver, dictionary);
        // Only the last filter decides this path. For example, [FlateDecode DCTDecode] is partly
        // decoded by DecodeBeforeDct, while a chain whose last filter is not DCTDecode never takes
        // this branch.
        if (filters.Count > 0 && filters[^1] == "DCTDecode")
        {
            // Filters before the final DCTDecode are removed, so the bytes are the JPEG stream itself.
            byte[] jpeg = filters.Count == 1 ? stream.RawData.ToArray() : DecodeBeforeDct(resolver, stream);
            // Width and height come from the dictionary, not from the JPEG header; the bytes are
            // not parsed here.
            return (new ExportedImage(page, index, $"Image {page.ToString(StringTable.CachedString042())}.{index}{StringTable.CachedString044()}", "JPEG", width, height, jpeg), null);
        }
        // JBIG2 is handled only as the sole filter; a chain that also contains other filters
        // reaches the rejection loop further down.
        if (filters.Count == 1 && filters[0] == "JBIG2Decode")
        {
            // The pixel cap is checked before the bitmap is decoded, so the product also fits in
            // int for the checked multiplication below.
            if ((long)width * height > DecodedPixelLimit)
            {
                return (null, new ImageExportIssue(page, index, "Image too large", "Width and Height exceed the decoded pixel limit."));
            }

            ReadOnlyMemory<byte> globals = Jbig2Globals(resolver, dictionary);
            Jbig2Bitmap bitmap = Jbig2Decoder.Decode(stream.RawData, globals);
            // One Decode pair is expected for a bitonal image. For example, [1 0] has its first
            // value greater than its second, which flips black and white.
            double[]? decodeLowerWhite = DecodeArray(resolver, dictionary, 1);
            bool inverted = decodeLowerWhite is { Length: 2 } && decodeLowerWhite[0] > decodeLowerWhite[1];
            byte[] pixels = new byte[checked(width * height)];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // A nonzero bitmap bit counts as black. It is stored as gray 0, and white as
                    // 255, giving one byte per pixel.
                    bool black = bitmap.Get(x, y) != 0;
                    if (inverted)
                    {
                        black = !black;
                    }

                    pixels[(y * width) + x] = black ? (byte)0 : (byte)255;
                }
            }

            // Written as a one-component (gray) PNG.
            byte[] encoded = PngEncoder.WriteTrueColor(width, height, pixels, 1);
            return (new ExportedImage(page, index, $"Image {page.ToString(StringTable.CachedString042())}.{index}{StringTable.CachedString047()}", "PNG", width, height, encoded), null);
        }
        // JPX is handled only as the sole filter. The output dimensions come from the decoded
        // codestream, not from the dictionary.
        if (filters.Count == 1 && filters[0] == "JPXDecode")
        {
            try
            {
                Jpeg2000Image jp2 = Jpeg2000ImageDecoder.Decode(stream.RawData.Span);
                // Only 1 or 3 components are converted. Any other count leaves the try block
                // without returning and reaches the rejection loop, just like a
                // NotSupportedException.
                if (jp2.Components == 1)
                {
                    byte[] pixels = new byte[checked(jp2.Width * jp2.Height)];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        // Samples are clamped, not rescaled: 300 becomes 255 and −4 becomes 0.
                        pixels[i] = (byte)Math.Clamp(jp2.Samples[0][i], 0, 255);
                    }

                    byte[] encoded = PngEncoder.WriteTrueColor(jp2.Width, jp2.Height, pixels, 1);
                    return (new ExportedImage(page, index, $"Image {page.ToString(StringTable.CachedString042())}.{index}{StringTable.CachedString047()}", "PNG", jp2.Width, jp2.Height, encoded), null);
                }
                if (jp2.Components == 3)
                {
                    int count = checked(jp2.Width * jp2.Height);
                    byte[] pixels = new byte[count * 3];
                    for (int i = 0; i < count; i++)
                    {
                        // Interleaved as R, G, B per pixel to match a three-component PNG.
                        pixels[i * 3] = (byte)Math.Clamp(jp2.Samples[0][i], 0, 255);
                        pixels[(i * 3) + 1] = (byte)Math.Clamp(jp2.Samples[1][i], 0, 255);
                        pixels[(i * 3) + 2] = (byte)Math.Clamp(jp2.Samples[2][i], 0, 255);
                    }

                    byte[] encoded = PngEncoder.WriteTrueColor(jp2.Width, jp2.Height, pixels, 3);
                    return (new ExportedImage(page, index, $"Image {page.ToString(StringTable.CachedString042())}.{index}{StringTable.CachedString047()}", "PNG", jp2.Width, jp2.Height, encoded), null);
                }
            }
            catch (NotSupportedException)
            {
                // An unsupported JP2 stream falls through to the rejection below.
            }
        }

        // Reached by JPX streams that were not converted above, and by JBIG2 or JPX appearing in a
        // chain with other filters.
        foreach (string unsupportedFilter in new[] { "JPXDecode", "JBIG2Decode" })
        {
            if (filters.Contains(unsupportedFilter))
            {
                return (null, new ImageExportIssue(page, index, "Unsupported image stream", $"{StringTable.CachedString051()}{unsupportedFilter} decoding remains external."));
            }
        }
        int bits = ResolveInt(resolver, dictionary, "BitsPerComponent");
        // Image masks may omit BitsPerComponent, so 1 bit is assumed when the entry resolves to 0
        // and ImageMask is true.
        if (bits == 0 && dictionary.TryGetValue("ImageMask", out PdfObject? imageMaskValue) && resolver.Resolve(imageMaskValue) is PdfBoolean { Value: true })
        {
            bits = 1;
        }

        // Only depths that divide a byte are unpacked; for example, 16 bits per component is
        // reported as an issue.
        if (bits is not 1 and not 2 and not 4 and not 8)
        {
            return (null, new ImageExportIssue(page, index, StringTable.CachedString054(), $"Final non-JPEG filter with {bits} bits per component has no safe pixel representation."));
        }

        (int components, byte[]? palette, ImageExportIssue? issue) = ResolveColorSpace(resolver, dictionary, page, index);
        // ResolveColorSpace gives 1 or 3 components, or an issue. A palette comes back only for
        // indexed spaces, and then components is 1.
        if (issue is not null)
        {
            return (null, issue);
        }

        // The pixel cap is checked before the full stream decode, so oversized images never
        // allocate their sample buffers.
        if ((long)width * height > DecodedPixelLimit)
        {
            return (null, new ImageExportIssue(page, index, "Image too large", "Width and Height exceed the decoded pixel limit."));
        }

        // The whole filter chain is applied here, limited to DecodeLimit output bytes.
        byte[] raw = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, DecodeLimit);
        // An indexed image has one Decode pair that maps index values; other images have one pair
        // per colour component.
        double[]? decode = DecodeArray(resolver, dictionary, palette is null ? components : 1);
        // Convert returns null when the decoded bytes are fewer than rowBytes × height.
        byte[]? converted = Convert(raw, width, height, components, bits, palette, decode, out int outputComponents);
        if (converted is null)
        {
            return (null, new ImageExportIssue(page, index, "Insufficient image data", "Decoded sample data is shorter than the dictionary geometry requires."));
        }

        // Null when there is no soft mask or it fails the checks in AlphaBytes; it is passed to
        // the encoder as null in that case.
        byte[]? alpha = AlphaBytes(resolver, dictionary, width, height);
        byte[] png = PngEncoder.WriteTrueColor(width, height, converted, outputComponents, alpha);
        return (new ExportedImage(page, index, $"Image {page.ToString(StringTable.CachedString042())}.{index}{StringTable.CachedString047()}", "PNG", width, height, png), null);
    }

    /// <summary>Decodes a raw image XObject into a display-ready non-premultiplied RGBA buffer.</summary>
    public static (int Width, int Height, byte[] Rgba)? TryDecodeRgba(ObjectResolver resolver, PdfStream stream)
    {
        ExportedImage? image;
        // Page and index are 0 because only the image bytes are used here.
        try { image = Decode(resolver, 0, 0, stream).Image; }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or ArgumentException or OverflowException) { return null; }
        if (image is null)
        {
            return null;
        }

        (int Width, int Height, byte[] Rgba)? rgba;
        try
        {
            // The encoded bytes from Decode are decoded again to reach plain pixels: JPEG through
            // JpegDecoder, PNG through PngImage.
            rgba = image.Format == "JPEG"
                ? ToDisplayRgba(JpegDecoder.Decode(image.Bytes))
                : ToDisplayRgba(PngImage.Parse(image.Bytes).DecodeSamples());
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or ArgumentException or OverflowException)
        {
            return null;
        }
        // The DecodedImage overload returns null for JPEGs with other than 1 or 3 components, and
        // then no mask is applied.
        return rgba is null ? null : ApplySoftMask(resolver, stream.Dictionary, rgba.Value);
    }

    /// <summary>Multiplies in the alpha of a decoded image mask, resizing that
    /// (possibly smaller) mask to the colour image's pixel grid with nearest-neighbour.</summary>
    private static (int Width, int Height, byte[] Rgba) ApplySoftMask(
        ObjectResolver resolver,
        PdfDictionary dictionary,
        (int Width, int Height, byte[] Rgba) image)
    {
        // The mask key comes from StringTable. The mask is used only when it resolves to a stream
        // whose ImageMask entry is true; otherwise the image comes back unchanged.
        if (!dictionary.TryGetValue(StringTable.CachedString059(), out PdfObject? maskRef)
            || resolver.Resolve(maskRef) is not PdfStream maskStream
            || resolver.Resolve(maskStream.Dictionary["ImageMask"]) is not PdfBoolean { Value: true })
        {
            return image;
        }

        ExportedImage? maskImage;
        // The mask goes through the same Decode path. With ImageMask true it is treated as 1-bit
        // gray, so samples become 0 or 255 unless a Decode array maps them.
        try { maskImage = Decode(resolver, 0, 0, maskStream).Image; }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or ArgumentException or OverflowException) { return image; }
        if (maskImage is null || maskImage.Format != "PNG")
        {
            return image;
        }

        PngDecodedSamples decoded = PngImage.Parse(maskImage.Bytes).DecodeSamples();
        (int MaskWidth, int MaskHeight, byte[] MaskRgba) = ToDisplayRgba(decoded);
        // The output grid is the larger of each dimension. For example, an image of 100×50 with a
        // mask of 200×200 gives 200×200.
        int width = Math.Max(image.Width, MaskWidth);
        int height = Math.Max(image.Height, MaskHeight);
        // If that grid would pass the limit, the image's own size is used and the mask is sampled
        // down onto it.
        if ((long)width * height * 4 > DecodedPixelLimit)
        {
            width = image.Width;
            height = image.Height;
        }

        byte[] resized = new byte[checked(width * height * 4)];
        for (int y = 0; y < height; y++)
        {
            // Nearest-neighbour source row is y × sourceHeight / height, rounded down. For
            // example, image height 50, output height 200 and y = 199 give row 49.
            int sampleY1 = (int)((long)y * image.Height / height);
            int sampleY2 = (int)((long)y * MaskHeight / height);
            for (int x = 0; x < width; x++)
            {
                int sampleX1 = (int)((long)x * image.Width / width);
                int sampleX2 = (int)((long)x * MaskWidth / width);
                int sourceIndex = ((sampleY1 * image.Width) + sampleX1) * 4;
                int maskIndex = ((sampleY2 * MaskWidth) + sampleX2) * 4;
                int destinationIndex = ((y * width) + x) * 4;
                resized[destinationIndex] = image.Rgba[sourceIndex];
                resized[destinationIndex + 1] = image.Rgba[sourceIndex + 1];
                resized[destinationIndex + 2] = image.Rgba[sourceIndex + 2];
                // Alpha = (255 − mask gray) × image alpha / 255, taken from the mask's red
                // channel, which equals gray here. Mask 0 keeps alpha 255; mask 255 gives 0.
                resized[destinationIndex + 3] = (byte)(((255 - MaskRgba[maskIndex]) * image.Rgba[sourceIndex + 3]) / 255);
            }
        }

        return (width, height, resized);
    }

    /// <summary>
    /// Converts JPEG decoder output to RGBA. Only gray and RGB are accepted, gray is copied to all
    /// three channels, and alpha is always 255.
    /// </summary>
    private static (int Width, int Height, byte[] Rgba)? ToDisplayRgba(DecodedImage image)
    {
        if (image.ComponentCount is not 1 and not 3)
        {
            return null;
        }

        int count = checked(image.Width * image.Height);
        byte[] rgba = new byte[count * 4];
        ReadOnlySpan<byte> pixels = image.Pixels;
        for (int i = 0; i < count; i++)
        {
            byte red, green, blue;
            if (image.ComponentCount == 3)
            {
                red = pixels[i * 3];
                green = pixels[(i * 3) + 1];
                blue = pixels[(i * 3) + 2];
            }
            else
            {
                red = green = blue = pixels[i];
            }

            rgba[i * 4] = red;
            rgba[(i * 4) + 1] = green;
            rgba[(i * 4) + 2] = blue;
            rgba[(i * 4) + 3] = 255;
        }

        return (image.Width, image.Height, rgba);
    }

    /// <summary>
    /// Handles RGB and palette PNG samples; every other colour space, including indexed without a
    /// palette, is read as one gray byte per pixel.
    /// </summary>
    private static (int Width, int Height, byte[] Rgba) ToDisplayRgba(PngDecodedSamples image)
    {
        int count = checked(image.Width * image.Height);
        byte[] rgba = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            byte red, green, blue;
            switch (image.ColorSpace)
            {
                case PngColorSpace.Rgb:
                    red = image.Color[i * 3];
                    green = image.Color[(i * 3) + 1];
                    blue = image.Color[(i * 3) + 2];
                    break;
                case PngColorSpace.Indexed when image.Palette is { } palette:
                    // An index past the palette falls back to entry 0 instead of throwing. For
                    // example, a 6-byte palette and index 2 give offset 6, which is reset to 0.
                    int offset = image.Color[i] * 3;
                    if (offset < 0 || offset + 2 >= palette.Length)
                    {
                        offset = 0;
                    }

                    red = palette[offset];
                    green = palette[offset + 1];
                    blue = palette[offset + 2];
                    break;
                default:
                    red = green = blue = image.Color[i];
                    break;
            }

            rgba[i * 4] = red;
            rgba[(i * 4) + 1] = green;
            rgba[(i * 4) + 2] = blue;
            // Per-pixel alpha is used when the PNG carries it; otherwise the pixel is opaque.
            rgba[(i * 4) + 3] = image.Alpha?[i] ?? 255;
        }

        return (image.Width, image.Height, rgba);
    }

    /// <summary>
    /// Builds a temporary stream over the same raw bytes with the final filter removed, so decoding
    /// stops at the JPEG data. Filter and DecodeParms are copied only when they are arrays, and
    /// DecodeParms is trimmed to the same length as the shortened filter list.
    /// </summary>
    private static byte[] DecodeBeforeDct(ObjectResolver resolver, PdfStream stream)
    {
        PdfDictionary outer = new PdfDictionary();
        if (resolver.Resolve(stream.Dictionary["Filter"]) is PdfArray filter)
        {
            outer["Filter"] = new PdfArray(filter.Take(filter.Count - 1));
            if (resolver.Resolve(stream.Dictionary["DecodeParms"]) is PdfArray parameters)
            {
                outer["DecodeParms"] = new PdfArray(parameters.Take(filter.Count - 1));
            }
        }

        return PdfStreamDecoder.Decode(new PdfStream(outer, stream.RawData), resolver.Resolve, resolver.Options.Filters, DecodeLimit);
    }

    /// <summary>
    /// Parameters are read from DecodeParms or its abbreviation DP. When they are an array, the
    /// last element is used, matching the sole JBIG2 filter. The result is default (empty) when
    /// there is no JBIG2Globals stream, and otherwise the globals stream's raw bytes without filter
    /// decoding.
    /// </summary>
    private static ReadOnlyMemory<byte> Jbig2Globals(ObjectResolver resolver, PdfDictionary dictionary)
    {
        PdfObject? parameters = dictionary.TryGetValue("DecodeParms", out PdfObject? directParameters)
            ? directParameters
            : dictionary.TryGetValue("DP", out PdfObject? shortParameters) ? shortParameters : null;
        PdfObject? parametersObject = resolver.Resolve(parameters);
        PdfDictionary? resolved = parametersObject switch
        {
            PdfDictionary direct => direct,
            PdfArray { Count: > 0 } array => resolver.Resolve(array[^1]) as PdfDictionary,
            _ => null
        };
        if (resolved is null)
        {
            return default;
        }

        return resolver.Resolve(resolved.TryGetValue("JBIG2Globals", out PdfObject? globals) ? globals : null) is not PdfStream globalsStream
            ? default
            : globalsStream.RawData;
    }

    /// <summary>
    /// Returns the component count and optional RGB palette, or an issue. ImageMask true overrides
    /// any ColorSpace and yields one component.
    /// </summary>
    private static (int Components, byte[]? Palette, ImageExportIssue? Issue) ResolveColorSpace(ObjectResolver resolver, PdfDictionary dictionary, int page, int index)
    {
        PdfObject? value = resolver.Resolve(dictionary.TryGetValue("ColorSpace", out PdfObject? direct) ? direct : null);
        if (dictionary.TryGetValue("ImageMask", out PdfObject? maskObject) && resolver.Resolve(maskObject) is PdfBoolean { Value: true })
        {
            return (1, null, null);
        }

        switch (value)
        {
            // Full names and their inline-image abbreviations are matched; calibrated spaces are
            // treated as device spaces with no conversion.
            case PdfName name when name.Value is "DeviceRGB" or "RGB" or "CalRGB":
                return (3, null, null);
            case PdfName name when name.Value is "DeviceGray" or "G" or "CalGray":
                return (1, null, null);
            // CMYK is reported rather than converted.
            case PdfName name when name.Value is "DeviceCMYK" or "CMYK":
                return (0, null, new ImageExportIssue(page, index, "Unsupported color space", "Printing ink conversion needs an output profile and is not guessed."));
        }

        if (value is PdfArray array && array.Count > 0 && resolver.Resolve(array[0]) is PdfName { Value: { } family })
        {
            // Indexed arrays with fewer than four elements skip this block and get the generic
            // issue below.
            if (family == "Indexed" || family == StringTable.CachedString076())
            {
                if (array.Count >= 4)
                {
                    // The palette is expanded to RGB triplets, and each pixel then carries a
                    // single index component.
                    byte[]? palette = IndexedPalette(resolver, array);
                    return palette is null
                        ? (0, null, new ImageExportIssue(page, index, "Unsupported color space", StringTable.CachedString080()))
                        : (1, palette, null);
                }
            }
            else if (family == "ICCBased")
            {
                if (array.Count >= 2 && resolver.Resolve(array[1]) is PdfStream profile)
                {
                    // N of 1 or 3 is treated as gray or RGB; the profile data itself is not
                    // applied.
                    int profileComponents = ResolveInt(resolver, profile.Dictionary, "N");
                    return profileComponents switch
                    {
                        1 => (1, null, null),
                        3 => (3, null, null),
                        _ => (0, null, new ImageExportIssue(page, index, "Unsupported color space", $"{StringTable.CachedString082()}{profileComponents}{StringTable.CachedString083()}"))
                    };
                }
            }
            else if (family == "CalGray")
            {
                return (1, null, null);
            }
            else if (family == "CalRGB" || family == StringTable.CachedString078())
            {
                // Only CalRGB gives three components; the other family name matched above is
                // reported as an issue.
                return family == "CalRGB"
                    ? (3, null, null)
                    : (0, null, new ImageExportIssue(page, index, "Unsupported color space", StringTable.CachedString084()));
            }

            // Reached by every other family name, and by indexed or ICCBased arrays whose required
            // elements are missing or of the wrong type.
            return (0, null, new ImageExportIssue(page, index, "Unsupported color space", StringTable.CachedString085() + family + StringTable.CachedString086()));
        }

        // Reached when ColorSpace is missing, is an unlisted name, an empty array, or an array
        // whose first element is not a name.
        return (0, null, new ImageExportIssue(page, index, "Unsupported color space", "An ICC, separation, lab, or device-specific sample model requires explicit color conversion."));
    }

    /// <summary>
    /// The base space from array[1] must give 1 or 3 components, and the lookup comes from array[3]
    /// as a string or a decoded stream. array[2] is not read, so the entry count comes from the
    /// lookup length.
    /// </summary>
    private static byte[]? IndexedPalette(ObjectResolver resolver, PdfArray array)
    {
        int profileComponents = resolver.Resolve(array[1]) switch
        {
            PdfName { Value: "DeviceRGB" or "RGB" or "CalRGB" } => 3,
            PdfName { Value: "DeviceGray" or "G" or "CalGray" } => 1,
            PdfArray categorized when categorized.Count >= 2 && resolver.Resolve(categorized[0]) is PdfName { Value: "ICCBased" }
                && resolver.Resolve(categorized[1]) is PdfStream profile
                => ResolveInt(resolver, profile.Dictionary, "N"),
            _ => 0
        };
        if (profileComponents is not (1 or 3))
        {
            return null;
        }

        PdfObject? lookupObject = resolver.Resolve(array[3]);
        byte[]? raw = lookupObject switch
        {
            PdfString text => text.Bytes.ToArray(),
            PdfStream stream => PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, DecodeLimit),
            _ => null
        };
        if (raw is null)
        {
            return null;
        }

        // Integer division drops a partial entry; for example, a 7-byte RGB lookup yields 2
        // entries.
        int entries = raw.Length / profileComponents;
        byte[] palette = new byte[entries * 3];
        for (int i = 0; i < entries; i++)
        {
            if (profileComponents == 3)
            {
                palette[i * 3] = raw[i * 3];
                palette[(i * 3) + 1] = raw[(i * 3) + 1];
                palette[(i * 3) + 2] = raw[(i * 3) + 2];
            }
            else
            {
                palette[i * 3] = palette[(i * 3) + 1] = palette[(i * 3) + 2] = raw[i];
            }
        }

        return palette;
    }

    /// <summary>
    /// Accepted only when the array has exactly expectedPairs × 2 numeric entries; anything else
    /// returns null, which means the default mapping.
    /// </summary>
    private static double[]? DecodeArray(ObjectResolver resolver, PdfDictionary dictionary, int expectedPairs)
    {
        PdfObject? decodeValue = resolver.Resolve(dictionary.TryGetValue("Decode", out PdfObject? decode) ? decode : null);
        if (decodeValue is not PdfArray array || array.Count != expectedPairs * 2)
        {
            return null;
        }

        double[] result = new double[array.Count];
        for (int i = 0; i < array.Count; i++)
        {
            switch (resolver.Resolve(array[i]))
            {
                case PdfReal real:
                    result[i] = real.Value;
                    break;
                case PdfInteger integer:
                    result[i] = integer.Value;
                    break;
                default:
                    return null;
            }
        }

        return result;
    }

    /// <summary>
    /// Maps linearly from [0, maximum] onto [Dmin, Dmax], which default to 0 and 1. For example, a
    /// 4-bit value of 15 with Decode [1 0] gives 1 + 15/15 × (−1) = 0.
    /// </summary>
    private static double Map(int value, int maximum, double[]? decode, int component)
    {
        double minimum = decode?[component * 2] ?? 0;
        double range = (decode?[(component * 2) + 1] ?? 1) - minimum;
        // Returns the minimum when maximum is 0.
        return maximum == 0 ? minimum : minimum + ((double)value / maximum * range);
    }

    /// <summary>
    /// Unpacks samples packed from the most significant bit first, with each row padded to a whole
    /// byte. The result has one byte per output component, or RGB when a palette is given.
    /// </summary>
    private static byte[]? Convert(byte[] raw, int width, int height, int components, int bits, byte[]? palette, double[]? decode, out int outputComponents)
    {
        outputComponents = palette is null ? components : 3;
        // For example, width 10 with 1 component at 1 bit is 10 bits, which rounds up to 2 bytes
        // per row.
        long rowBytes = (((long)width * components * bits) + 7) / 8;
        if (raw.Length < rowBytes * height)
        {
            return null;
        }

        // For example, 4 bits gives a maximum of 15, which is also the mask used to extract a
        // sample.
        int maximum = (1 << bits) - 1;
        byte[] result = new byte[(long)width * height * outputComponents];
        for (int y = 0; y < height; y++)
        {
            long rowOffset = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                for (int c = 0; c < components; c++)
                {
                    long sampleIndex = ((long)x * components) + c;
                    int sample;
                    if (bits == 8)
                    {
                        sample = raw[rowOffset + sampleIndex];
                    }
                    else
                    {
                        long bitIndex = sampleIndex * bits;
                        byte packed = raw[rowOffset + (bitIndex / 8)];
                        // For example, with 2 bits a bitIndex of 0 shifts by 6 and a bitIndex of 6
                        // shifts by 0, reading the byte from its high end.
                        int shift = 8 - bits - (int)(bitIndex % 8);
                        sample = (packed >> shift) & maximum;
                    }

                    long destination = ((long)y * width + x) * outputComponents;
                    if (palette is not null)
                    {
                        // The index is optionally passed through Decode and rounded, then
                        // multiplied by 3 to give a palette offset; an out-of-range offset falls
                        // back to entry 0.
                        int entry = (decode is null ? sample : (int)Math.Round(Map(sample, maximum, decode, 0))) * 3;
                        if (entry < 0 || entry + 2 >= palette.Length)
                        {
                            entry = 0;
                        }

                        result[destination] = palette[entry];
                        result[destination + 1] = palette[entry + 1];
                        result[destination + 2] = palette[entry + 2];
                    }
                    else if (decode is not null)
                    {
                        // The mapped value is taken as 0..1 and scaled to a byte. For example,
                        // Decode [1 0] with an 8-bit sample of 0 maps to 1.0, giving 255.
                        result[destination + c] = (byte)Math.Clamp((int)Math.Round(Map(sample, maximum, decode, c) * 255), 0, 255);
                    }
                    else
                    {
                        // Sub-byte samples are stretched to 0..255. For example, a 4-bit 15 gives
                        // 255 and a 7 gives 7 × 255 / 15 = 119.
                        result[destination + c] = bits == 8 ? (byte)sample : (byte)(sample * 255 / maximum);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// An SMask supplies alpha only when it has the same width and height, 8 bits per component and
    /// no DCTDecode filter. Only the first width × height decoded bytes are used, and shorter data
    /// gives null.
    /// </summary>
    private static byte[]? AlphaBytes(ObjectResolver resolver, PdfDictionary dictionary, int width, int height)
    {
        if (!dictionary.TryGetValue("SMask", out PdfObject? value) || resolver.Resolve(value) is not PdfStream mask)
        {
            return null;
        }

        try
        {
            if (ResolveInt(resolver, mask.Dictionary, "Width") != width || ResolveInt(resolver, mask.Dictionary, "Height") != height
                || ResolveInt(resolver, mask.Dictionary, "BitsPerComponent") != 8 || FilterNames(resolver, mask.Dictionary).Contains("DCTDecode"))
            {
                return null;
            }

            byte[] samples = PdfStreamDecoder.Decode(mask, resolver.Resolve, resolver.Options.Filters, DecodeLimit);
            return samples.Length >= (long)width * height ? samples[..(width * height)] : null;
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Collects the image XObjects named in Resources/XObject, recursing into Form XObjects. Only
    /// entries given as indirect references count, and each result carries the reference's object
    /// number.
    /// </summary>
    private static List<(int Number, PdfStream Stream)> ResourceImages(ObjectResolver resolver, PdfDictionary dictionary, int depth)
    {
        List<(int Number, PdfStream Stream)> result = [];
        // Recursion stops below depth 8, so forms that refer to each other cannot recurse without
        // end.
        if (depth > 8)
        {
            return result;
        }

        PdfObject? resources = dictionary.TryGetValue("Resources", out PdfObject? resourceValue) ? resourceValue : null;
        if (resolver.Resolve(resources) is not PdfDictionary resourceDictionary
            || resolver.Resolve(resourceDictionary.TryGetValue("XObject", out PdfObject? xObjectValue) ? xObjectValue : null) is not PdfDictionary xObjects)
        {
            return result;
        }

        foreach ((string _, PdfObject? value) in xObjects.Entries)
        {
            if (value is not PdfReference reference || resolver.Resolve(value) is not PdfStream stream)
            {
                continue;
            }

            PdfName? subtype = resolver.Resolve(stream.Dictionary.TryGetValue("Subtype", out PdfObject? subtypeValue) ? subtypeValue : null) as PdfName;
            if (subtype?.Value == "Image")
            {
                result.Add((reference.Id.Number, stream));
            }
            else if (subtype?.Value == "Form")
            {
                result.AddRange(ResourceImages(resolver, stream.Dictionary, depth + 1));
            }
        }

        return result;
    }

    /// <summary>
    /// A single name gives one entry. An array contributes only its entries that resolve to names.
    /// Anything else, including a missing Filter, gives an empty list.
    /// </summary>
    private static List<string> FilterNames(ObjectResolver resolver, PdfDictionary dictionary)
    {
        List<string> result = [];
        PdfObject? value = resolver.Resolve(dictionary.TryGetValue("Filter", out PdfObject? filter) ? filter : null);
        if (value is PdfName name)
        {
            result.Add(name.Value);
            return result;
        }

        if (value is PdfArray array)
        {
            foreach (PdfObject item in array)
            {
                if (resolver.Resolve(item) is PdfName itemName)
                {
                    result.Add(itemName.Value);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Integers are cast to int and finite reals are truncated toward zero (12.9 gives 12);
    /// missing, non-finite or non-numeric values give 0.
    /// </summary>
    private static int ResolveInt(ObjectResolver resolver, PdfDictionary dictionary, string key)
    {
        return resolver.Resolve(dictionary.TryGetValue(key, out PdfObject? value) ? value : null) switch
        {
            PdfInteger integer => (int)integer.Value,
            PdfReal real when double.IsFinite(real.Value) => (int)real.Value,
            _ => 0
        };
    }
}
