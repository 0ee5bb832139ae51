/*
 * Shrinks an embedded image to the pixel count its largest placement needs at a target resolution.
 * Process works out that count from the drawn sizes and gives up early when nothing would shrink.
 * It then picks the format from the leading signature bytes, checking TIFF, then PNG, then JPEG.
 * JPEG is decoded, resampled and re-encoded into NewBytes, while PNG and TIFF are turned into raw
 * samples, resampled and rebuilt as NewImage. Every path that leaves the image alone returns an
 * outcome with zero size and no data, adding a Reason when there is something to report.
 */
using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>Das Ergebnis des Herunterrechnens eines Bildes: neue JPEG-Bytes (<see cref="NewBytes"/>) oder ein neu aufgebautes Bild (<see cref="NewImage"/>) samt neuer Pixelmasse; ohne beides bleibt das Bild unverändert, und <see cref="Reason"/> nennt gegebenenfalls den Grund.</summary>
public readonly record struct DownsampleOutcome(string ResourceName, string? Reason, byte[]? NewBytes, int NewWidth, int NewHeight, IRasterImage? NewImage = null);

/// <summary>Rechnet einen JPEG-, PNG- oder TIFF-Bilddatenstrom auf die Pixelzahl herunter, die seine Platzierungen bei der Zielauflösung brauchen. Andere Formate und Bilder, die nichts zu gewinnen haben, bleiben unverändert.</summary>
public static class ImageDownsampler
{
    /// <summary>Rechnet den Bilddatenstrom <paramref name="bytes"/> der Ressource <paramref name="resourceName"/> auf die Auflösung <paramref name="targetDpi"/> seiner grössten Platzierung in <paramref name="placements"/> herunter; JPEG wird mit <paramref name="options"/> neu kodiert.</summary>
    public static DownsampleOutcome Process(string resourceName, byte[] bytes, IReadOnlyList<PlacedImage> placements, double targetDpi, JpegEncoderOptions options)
    {
        // Shared "leave unchanged" result; the early exits return it as is, and later exits copy
        // it with a Reason filled in.
        var nichts = new DownsampleOutcome(resourceName, null, null, 0, 0);
        if (placements.Count == 0)
            return nichts;

        // The current pixel size comes from the first placement only, so all placements are taken
        // to describe the same source pixels.
        int currentWidth = placements[0].PixelWidth, currentHeight = placements[0].PixelHeight;
        if (currentWidth <= 0 || currentHeight <= 0)
            return nichts;

        var neededWidth = 0;
        var neededHeight = 0;
        // The largest drawn width and the largest drawn height are tracked separately, so one
        // placement can set the width and another the height.
        foreach (var placement in placements)
        {
            neededWidth = Math.Max(neededWidth, RequiredPixels(placement.DrawnWidthPoints, targetDpi));
            neededHeight = Math.Max(neededHeight, RequiredPixels(placement.DrawnHeightPoints, targetDpi));
        }
        // Zero here means every placement had a non-positive or non-finite drawn size.
        if (neededWidth <= 0 || neededHeight <= 0)
            return nichts;

        // Min keeps any dimension from growing; a dimension that needs more pixels than the image
        // has stays at its current size.
        var targetWidth = Math.Min(currentWidth, neededWidth);
        var targetHeight = Math.Min(currentHeight, neededHeight);
        // Only returns when neither dimension shrinks, so an image smaller in just one direction
        // is still resampled. For example, 1200x800 pixels drawn 144x300 points at 150 dpi needs
        // 300x625, giving a target of 300x625.
        if (targetWidth >= currentWidth && targetHeight >= currentHeight)
            return nichts;

        // TIFF and PNG are checked before JPEG, and each handles its own decoding and reasons.
        if (IsTiff(bytes)) return ProcessTiff(resourceName, bytes, currentWidth, currentHeight, targetWidth, targetHeight);
        if (IsPng(bytes)) return ProcessPng(resourceName, bytes, currentWidth, currentHeight, targetWidth, targetHeight);
        if (!IsJpeg(bytes))
            return nichts with { Reason = ExplainWhyNotDownsampled() };

        DecodedImage decoded;
        try
        {
            decoded = JpegDecoder.Decode(bytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            // Only decoder format errors are caught here; any other exception passes to the
            // caller.
            return nichts with { Reason = "Das JPEG liess sich nicht dekodieren (" + ex.Message + ") — es bleibt unveraendert in voller Aufloesung eingebettet." };
        }

        // A decoded size that differs from the placement means the resize ratio would be wrong, so
        // the image is kept as it is.
        if (decoded.Width != currentWidth || decoded.Height != currentHeight)
        {
            return nichts with { Reason = DescribeSizeMismatch(bytes, decoded, currentWidth, currentHeight) };
        }

        var resized = ImageResampler.Resize(decoded, targetWidth, targetHeight);
        var jpeg = JpegEncoder.Encode(resized, options);
        // JPEG is the only format whose result comes back as encoded bytes rather than as a
        // rebuilt image.
        return new DownsampleOutcome(resourceName, null, jpeg, targetWidth, targetHeight);
    }

    static DownsampleOutcome ProcessTiff(string resourceName, byte[] bytes, int currentWidth, int currentHeight, int targetWidth, int targetHeight)
    {
        var nichts = new DownsampleOutcome(resourceName, null, null, 0, 0);

        TiffImage tiff;
        // Parse errors of the same two kinds are turned into a Reason, matching the JPEG path.
        try { tiff = TiffImage.Parse(bytes); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return nichts with { Reason = "Das TIFF liess sich nicht dekodieren (" + ex.Message + ") — es bleibt unveraendert in voller Aufloesung eingebettet." };
        }

        if (tiff.Width != currentWidth || tiff.Height != currentHeight)
            return nichts with { Reason = $"Die eingebetteten Bildbytes sind bereits heruntergerechnet ({tiff.Width}x{tiff.Height}); die Platzierung nennt noch {currentWidth}x{currentHeight} Pixel. Das Bild bleibt unveraendert eingebettet." };

        // The resampler works on 1 .. 4 channel samples; palette entries expand to red/green/blue.
        TiffColorSpace outputSpace;
        int channels;
        byte[] rawSamples;
        if (tiff.ColorSpace == TiffColorSpace.Palette)
        {
            // Palette images are resampled as RGB, because averaging palette indices would mix
            // unrelated colours.
            rawSamples = ExpandPalette(tiff);
            channels = 3;
            outputSpace = TiffColorSpace.Rgb;
        }
        else
        {
            rawSamples = tiff.Samples.ToArray();
            channels = tiff.ComponentCount;
            outputSpace = tiff.ColorSpace;
        }
        // 16 bit comes down to 8 bit by keeping the high byte.
        if (tiff.BitsPerSample == 16)
            rawSamples = HighBytes(rawSamples);

        // The JPEG colour space here only tells the resampler how many channels there are;
        // outputSpace keeps the real TIFF colour space for rebuilding.
        var decoded = new DecodedImage(currentWidth, currentHeight, ChannelCarrier(channels), rawSamples);
        var resized = ImageResampler.Resize(decoded, targetWidth, targetHeight);
        // Rebuilt from 8-bit samples, so a 16-bit source comes back at 8 bits per sample.
        var rebuilt = TiffImage.FromSamples(targetWidth, targetHeight, outputSpace, resized.Pixels.ToArray());
        return new DownsampleOutcome(resourceName, null, null, targetWidth, targetHeight, rebuilt);
    }

    static DownsampleOutcome ProcessPng(string resourceName, byte[] bytes, int currentWidth, int currentHeight, int targetWidth, int targetHeight)
    {
        var nichts = new DownsampleOutcome(resourceName, null, null, 0, 0);

        PngDecodedSamples raw;
        try { raw = PngImage.Parse(bytes).DecodeSamples(); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return nichts with { Reason = "Das PNG liess sich nicht dekodieren (" + ex.Message + ") — es bleibt unveraendert in voller Aufloesung eingebettet." };
        }

        if (raw.Width != currentWidth || raw.Height != currentHeight)
            return nichts with { Reason = $"Die eingebetteten Bildbytes sind bereits heruntergerechnet ({raw.Width}x{raw.Height}); die Platzierung nennt noch {currentWidth}x{currentHeight} Pixel. Das Bild bleibt unveraendert eingebettet." };

        // The resampler works on 1 .. 4 channel samples; a palette expands to red/green/blue.
        PngColorSpace outputSpace;
        int channels;
        byte[] rawSamples;
        // Same palette-to-RGB expansion as the TIFF path, using the PNG decoder's index and
        // palette arrays.
        if (raw.ColorSpace == PngColorSpace.Palette)
        {
            rawSamples = ExpandPngPalette(raw);
            channels = 3;
            outputSpace = PngColorSpace.Rgb;
        }
        else
        {
            rawSamples = raw.Color;
            channels = raw.ComponentCount;
            outputSpace = raw.ColorSpace;
        }

        var decoded = new DecodedImage(currentWidth, currentHeight, ChannelCarrier(channels), rawSamples);
        byte[]? alpha = null;
        DecodedImage resized;
        // With an alpha channel, colour and alpha are resampled together so the mask keeps the
        // target size; without one, alpha stays null in the rebuilt PNG.
        if (raw.Alpha is not null)
        {
            var pair = ImageResampler.ResizeWithAlpha(decoded, raw.Alpha, targetWidth, targetHeight);
            resized = pair.Color;
            alpha = pair.Alpha;
        }
        else
        {
            resized = ImageResampler.Resize(decoded, targetWidth, targetHeight);
        }

        var rebuilt = PngImage.FromSamples(new PngDecodedSamples(targetWidth, targetHeight, outputSpace, resized.Pixels.ToArray(), alpha));
        return new DownsampleOutcome(resourceName, null, null, targetWidth, targetHeight, rebuilt);
    }

    /// <summary>
    /// Keeps the first byte of each two-byte sample, so 4 bytes become 2. An odd trailing byte is
    /// dropped by the integer division.
    /// </summary>
    static byte[] HighBytes(byte[] samples)
    {
        var result = new byte[samples.Length / 2];
        for (int i = 0; i < result.Length; i++) result[i] = samples[i * 2];
        return result;
    }

    /// <summary>
    /// Each index byte becomes three palette bytes; a missing palette counts as empty, so every
    /// pixel then comes out black.
    /// </summary>
    static byte[] ExpandPngPalette(PngDecodedSamples samples)
    {
        var indices = samples.Color;
        var palette = samples.Palette ?? [];
        // A trailing partial triple in the palette is not counted as an entry.
        var entries = palette.Length / 3;
        var output = new byte[indices.Length * 3];
        for (int index = 0; index < indices.Length; index++)
        {
            var entry = indices[index];
            var target = index * 3;
            // Indices at or past the entry count are skipped, so a short palette cannot cause an
            // out-of-range read.
            if (entry < entries)
            {
                output[target] = palette[entry * 3];
                output[target + 1] = palette[entry * 3 + 1];
                output[target + 2] = palette[entry * 3 + 2];
            }
            // Entries the palette does not define stay black.
        }
        return output;
    }

    /// <summary>
    /// Works like ExpandPngPalette, but reads the TIFF sample and palette memory through spans.
    /// </summary>
    static byte[] ExpandPalette(TiffImage tiff)
    {
        var indices = tiff.Samples.Span;
        var palette = tiff.Palette.Span;
        var entries = palette.Length / 3;
        var output = new byte[indices.Length * 3];
        for (int index = 0; index < indices.Length; index++)
        {
            var entry = indices[index];
            var target = index * 3;
            if (entry < entries)
            {
                output[target] = palette[entry * 3];
                output[target + 1] = palette[entry * 3 + 1];
                output[target + 2] = palette[entry * 3 + 2];
            }
            // Entries the palette does not define stay black.
        }
        return output;
    }

    /// <summary>
    /// Any channel count other than 3 or 4 is tagged as Grayscale.
    /// </summary>
    static JpegColorSpace ChannelCarrier(int channels) => channels switch
    {
        3 => JpegColorSpace.YCbCr,
        4 => JpegColorSpace.Cmyk,
        _ => JpegColorSpace.Grayscale,
    };

    /// <summary>
    /// Called only after the decoder's size differs from the placement's, and picks which of two
    /// explanations to give.
    /// </summary>
    static string DescribeSizeMismatch(byte[] bytes, DecodedImage decoded, int placedWidth, int placedHeight)
    {
        // Tell a real size disagreement between the JPEG header and the decoder apart
        // from the bytes having already been the downsampled image.
        var headerAgrees = false;
        try
        {
            // If the header cannot be parsed, headerAgrees stays false and the first message is
            // chosen.
            var image = JpegImage.Parse(bytes);
            headerAgrees = image.Width == decoded.Width && image.Height == decoded.Height;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) { }

        if (!headerAgrees)
            return $"Die Bildmasse aus dem JPEG-Kopf ({placedWidth}x{placedHeight}) und aus der Dekodierung ({decoded.Width}x{decoded.Height}) widersprechen sich — das Bild bleibt unveraendert eingebettet.";

        return $"Die eingebetteten Bildbytes sind bereits heruntergerechnet ({decoded.Width}x{decoded.Height}); die Platzierung nennt noch die urspruenglichen {placedWidth}x{placedHeight} Pixel. Das Bild bleibt unveraendert eingebettet — das ist folgenlos und tritt auf, wenn dieselben Originalbytes nach einem Downsampling erneut gezeichnet werden.";
    }

    /// <summary>
    /// Converts points to pixels at 72 points per inch, rounding up. For example, 144 points at 150
    /// dpi is 144 / 72 * 150 = 300 pixels, and 0.1 points at 72 dpi rounds up to 1.
    /// </summary>
    static int RequiredPixels(double drawnPoints, double targetDpi)
    {
        // Zero means this size makes no demand; Process only gives up if this happens for all
        // placements.
        if (drawnPoints <= 0 || double.IsFinite(drawnPoints) is false)
            return 0;

        var pixels = Math.Ceiling(drawnPoints / 72.0 * targetDpi);
        // The cap keeps the cast to int below from overflowing on huge drawn sizes or resolutions.
        if (pixels >= 64_000_000)
            return 64_000_000;

        // Max keeps any positive drawn size at one pixel or more.
        return Math.Max(1, (int)pixels);
    }

    static string ExplainWhyNotDownsampled() =>
        "Das Bildformat hat keinen Dekodierpfad zum Herunterrechnen — das Bild bleibt in voller Aufloesung eingebettet. JPEG, PNG und TIFF werden heruntergerechnet.";

    /// <summary>
    /// Matches the full eight-byte PNG file signature.
    /// </summary>
    static bool IsPng(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
        && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;

    /// <summary>
    /// Only the JPEG start-of-image marker is checked, so the decoder still has to reject damaged
    /// data.
    /// </summary>
    static bool IsJpeg(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    /// <summary>
    /// Accepts both byte orders of the TIFF header, "II" little-endian and "MM" big-endian, each
    /// with the magic number 42.
    /// </summary>
    static bool IsTiff(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && (bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0x2A && bytes[3] == 0x00
            || bytes[0] == 0x4D && bytes[1] == 0x4D && bytes[2] == 0x00 && bytes[3] == 0x2A);
}
