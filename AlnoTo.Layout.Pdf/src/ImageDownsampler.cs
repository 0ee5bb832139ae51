using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Downsampling eingebetteter Bilder vor dem PDF-Schreiben.
/// <para>
/// Rasterformate (JPEG, PNG, TIFF-Derivat) werden auf die Zielauflösung
/// verkleinert (<see cref="ImageResampler"/>) und neu kodiert: JPEG über den
/// JPEG-Kodierer, PNG- und TIFF-Derivate über die Skalierung ihrer
/// Abtastwerte (16-Bit-TIFF-Abtastwerte werden zuvor auf 8 Bit reduziert).
/// Andere Formate verlassen den Abtaster unverändert.
/// </para>
/// </summary>
public static class ImageDownsampler
{
    /// <summary>
    /// Wertet die Platzierungen einer Ressource aus: Hat das Bild mehr Pixel,
    /// als die Zielauflösung (<c>targetDpi</c>) für die größte Platzierung
    /// fordert, wird einmal auf diese benötigte Pixelzahl verkleinert.
    /// </summary>
    public static DownsampleOutcome Process(string resourceName, byte[] bytes, IReadOnlyList<PlacedImage> placements, double targetDpi, JpegEncoderOptions options)
    {
        // Shared result for "nothing to do": no replacement data, zero size and no reason, so the
        // caller keeps the stream unchanged.
        DownsampleOutcome empty = new(resourceName, Reason: null, NewBytes: null, 0, 0, null);

        if (placements.Count == 0)
        {
            return empty;
        }

        // The source size comes from the first placement only, so all placements are taken to
        // share one pixel raster.
        int width = placements[0].PixelWidth;
        int height = placements[0].PixelHeight;
        if (width <= 0 || height <= 0)
        {
            return empty;
        }

        // Anforderung je Achse: die größte benötigte Pixelzahl über alle Platzierungen
        int targetWidth = 0, targetHeight = 0;
        // Each axis takes the largest need over all placements, so the sharpest placement still
        // gets targetDpi. Example at 300 dpi: placements 200 pt and 100 pt wide need 834 and 417
        // pixels, so targetWidth is 834.
        foreach (PlacedImage placement in placements)
        {
            targetWidth = Math.Max(targetWidth, RequiredPixels(placement.DrawnWidthPoints, targetDpi));
            targetHeight = Math.Max(targetHeight, RequiredPixels(placement.DrawnHeightPoints, targetDpi));
        }

        // Zero here means no placement had a positive, finite drawn size on that axis.
        if (targetWidth <= 0 || targetHeight <= 0)
        {
            return empty;
        }

        // Clamping to the current size means an axis is never enlarged. If only one axis exceeds
        // its need, that axis alone shrinks and the other keeps its size.
        int newWidth = Math.Min(width, targetWidth);
        int newHeight = Math.Min(height, targetHeight);
        if (newWidth >= width && newHeight >= height)
        {
            return empty; // Zielauflösung-Obergrenze: nicht vergrößern
        }

        // Dispatch goes by signature, PNG first and then TIFF. Everything else goes to the JPEG
        // path, which checks its own signature and reports other formats as unsupported.
        return IsPng(bytes)
            ? ProcessPng(resourceName, bytes, width, height, newWidth, newHeight)
            : IsTiff(bytes)
                ? ProcessTiff(resourceName, bytes, width, height, newWidth, newHeight)
                : ProcessJpeg(resourceName, bytes, width, height, newWidth, newHeight, options);
    }

    /// <summary>TIFF-Derivat: Skalieren der Abtastwerte (16-Bit → 8-Bit) und neu aufbauen.</summary>
    private static DownsampleOutcome ProcessTiff(string resourceName, byte[] bytes, int width, int height, int newWidth, int newHeight)
    {
        DownsampleOutcome empty = new(resourceName, Reason: null, NewBytes: null, 0, 0, null);
        TiffImage source;
        try
        {
            source = TiffImage.Parse(bytes);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException)
        {
            return empty with { Reason = $"Skalieren übersprungen (TIFF-Derivat der Ressource nicht lesbar: {e.Message})" };
        }

        // A derivative whose raster differs from the placed size is left alone rather than resized
        // from dimensions computed for another raster.
        if (source.Width != width || source.Height != height)
        {
            return empty with { Reason = $"Skalieren übersprungen (TIFF-Derivat {source.Width}×{source.Height} ≠ Bildmaß {width}×{height})" };
        }

        // Palettenabtastungen werden zu Farben ausgerollt (Skalieren sieht
        // einheitliche Packungen vor).
        byte[] samples;
        int components;
        TiffColorSpace colors;
        if (source.ColorSpace == TiffColorSpace.Indexed)
        {
            samples = Expand(source);
            components = 3;
            colors = TiffColorSpace.Rgb;
        }
        else
        {
            components = source.ComponentCount;
            samples = source.Samples.ToArray();
            colors = source.ColorSpace;
        }

        // Halving runs before the resize, so the resampler sees one byte per sample.
        if (source.BitsPerSample == 16)
        {
            samples = Reduce16To8(samples);
        }

        DecodedImage resized = ImageResampler.Resize(new DecodedImage(width, height, ToColorSpace(components), samples), newWidth, newHeight);
        TiffImage manipulated = TiffImage.FromSamples(newWidth, newHeight, colors, resized.Pixels.ToArray(), null);
        return new DownsampleOutcome(resourceName, Reason: null, NewBytes: null, newWidth, newHeight, manipulated);
    }

    /// <summary>PNG-Derivat: Skalieren der Abtastwerte samt Alphakanal und neu aufbauen.</summary>
    private static DownsampleOutcome ProcessPng(string resourceName, byte[] bytes, int width, int height, int newWidth, int newHeight)
    {
        DownsampleOutcome empty = new(resourceName, Reason: null, NewBytes: null, 0, 0, null);
        PngDecodedSamples source;
        try
        {
            source = PngImage.Parse(bytes).DecodeSamples();
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException)
        {
            return empty with { Reason = $"Skalieren übersprungen (PNG-Derivat der Ressource nicht lesbar: {e.Message})" };
        }

        if (source.Width != width || source.Height != height)
        {
            return empty with { Reason = $"Skalieren übersprungen (PNG-Derivat {source.Width}×{source.Height} ≠ Bildmaß {width}×{height})" };
        }

        // Paletten werden zu Farben ausgerollt (Skalieren sieht einheitliche
        // Packungen vor).
        byte[] samples;
        int components;
        PngColorSpace colors;
        if (source.ColorSpace == PngColorSpace.Indexed)
        {
            samples = Expand(source);
            components = 3;
            colors = PngColorSpace.Rgb;
        }
        else
        {
            components = source.ComponentCount;
            samples = source.Color;
            colors = source.ColorSpace;
        }

        // Color and alpha are resized in one call, so both planes come out at newWidth ×
        // newHeight.
        byte[]? resizedAlpha = null;
        DecodedImage resized;
        if (source.Alpha is not null)
        {
            ResampledImageWithAlpha withAlpha = ImageResampler.ResizeWithAlpha(new DecodedImage(width, height, ToColorSpace(components), samples), source.Alpha, newWidth, newHeight);
            resized = withAlpha.Color;
            resizedAlpha = withAlpha.Alpha;
        }
        else
            resized = ImageResampler.Resize(new DecodedImage(width, height, ToColorSpace(components), samples), newWidth, newHeight);
        PngImage? manipulated = PngImage.FromSamples(new PngDecodedSamples(newWidth, newHeight, colors, resized.Pixels.ToArray(), resizedAlpha, null));
        return new DownsampleOutcome(resourceName, Reason: null, NewBytes: null, newWidth, newHeight, manipulated);
    }

    /// <summary>Je-Abtastwert 16-Bit → 8 Bit durch Nehmen des ersten der beiden Bytes je Wert.</summary>
    private static byte[] Reduce16To8(byte[] sixteenBitPacked)
    {
        // Integer division drops an odd trailing byte.
        byte[] eightBit = new byte[sixteenBitPacked.Length / 2];
        for (int i = 0; i < eightBit.Length; i++)
        {
            eightBit[i] = sixteenBitPacked[i * 2]; // MSB
        }

        return eightBit;
    }

    /// <summary>Palettenabtastung → 24-Bit-Rohdaten (R,G,B je Bildpunkt) aus den PNG-Abtastwerten.</summary>
    private static byte[] Expand(PngDecodedSamples image)
    {
        byte[] indices = image.Color;
        // A missing palette gives zero entries, so every pixel stays black.
        byte[] palette = image.Palette ?? [];
        int entries = palette.Length / 3;
        // The output holds three bytes per index. Indices outside the palette keep the zero bytes
        // of the new array.
        byte[] rgb = new byte[indices.Length * 3];
        for (int i = 0; i < indices.Length; i++)
        {
            int index = indices[i];
            if (index >= entries)
            {
                continue; // außerhalb der Palette bewusst schwarz (tolerant)
            }

            rgb[i * 3] = palette[index * 3];
            rgb[i * 3 + 1] = palette[index * 3 + 1];
            rgb[i * 3 + 2] = palette[index * 3 + 2];
        }

        return rgb;
    }

    /// <summary>Palettenabtastung → 24-Bit-Rohdaten (R,G,B je Bildpunkt): der TIFF-Decoder liefert die Palette zur Abtastung.</summary>
    private static byte[] Expand(TiffImage image)
    {
        ReadOnlySpan<byte> indices = image.Samples.Span;
        ReadOnlySpan<byte> palette = image.Palette.Span;
        int entries = palette.Length / 3;
        byte[] rgb = new byte[indices.Length * 3];
        for (int i = 0; i < indices.Length; i++)
        {
            int index = indices[i];
            if (index >= entries)
            {
                // Out-of-range indices stay black, as in the PNG variant.
                continue;
            }

            rgb[i * 3] = palette[index * 3];
            rgb[i * 3 + 1] = palette[index * 3 + 1];
            rgb[i * 3 + 2] = palette[index * 3 + 2];
        }

        return rgb;
    }

    /// <summary>JPEG: dekodieren → verkleinern → neu kodieren.</summary>
    private static DownsampleOutcome ProcessJpeg(string resourceName, byte[] bytes, int width, int height, int newWidth, int newHeight, JpegEncoderOptions options)
    {
        DownsampleOutcome empty = new(resourceName, Reason: null, NewBytes: null, 0, 0, null);

        // Reaching here means the bytes are neither PNG nor TIFF. Without a JPEG start marker they
        // are not decoded at all.
        if (!IsJpeg(bytes))
        {
            return empty with { Reason = UnsupportedReason() };
        }

        DecodedImage decoded;
        try
        {
            decoded = JpegDecoder.Decode(bytes);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException)
        {
            return empty with { Reason = $"Skalieren übersprungen (JPEG-Ressource nicht rasterbar: {e.Message})" };
        }

        // This is the same guard as for PNG and TIFF: a mismatch leaves the stream unchanged, and
        // the reason is worked out from the frame header.
        if (decoded.Width != width || decoded.Height != height)
        {
            return empty with { Reason = DerivativeMismatchReason(bytes, decoded, width, height) };
        }

        DecodedImage resized = ImageResampler.Resize(decoded, newWidth, newHeight);
        byte[] manipulated = JpegEncoder.Encode(resized, options);
        return new DownsampleOutcome(resourceName, Reason: null, NewBytes: manipulated, newWidth, newHeight, null);
    }

    /// <summary>
    /// Begründung bei abweichender Rastergröße: Stimmt das im JPEG-Rahmen
    /// angegebene Maß nicht mit der vom Decoder gelieferten Abtastung überein,
    /// wird diese Abweichung gemeldet; sonst weicht das Bild vom erwarteten
    /// Bildmaß ab. Der Stream wird in beiden Fällen <b>nicht</b> verändert.
    /// </summary>
    private static string DerivativeMismatchReason(byte[] bytes, DecodedImage decoded, int width, int height)
    {
        bool headerMatchesDecoded = false;
        try
        {
            JpegImage header = JpegImage.Parse(bytes);
            headerMatchesDecoded = header.Width == decoded.Width && header.Height == decoded.Height;
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException)
        {
            // Metadaten nicht lesbar: wie eine Abweichung zwischen Rahmen und Decoder behandelt
        }

        if (!headerMatchesDecoded)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Skalieren übersprungen (DCT-Gitter {width}×{height} ≠ vom Decoder gelieferter Abtastung {decoded.Width}×{decoded.Height} – Wurzel-Ursache: progressiver JPEG-Rahmen, der know-your-codec-Bestand kann noch nicht progressiv zeichnen; der DCT-domänengeführte Bidirezionale-Abtaster wird die progressive Abtastung und das Block-411-Skalieren vorsehen, ADR-0004)");
        }

        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Skalieren übersprungen (DCT-Gitter {decoded.Width}×{decoded.Height} ≠ vom Decoder gelieferter Abtastung {width}×{height} – unerwartet bei sequentiellem JPEG: die bestmögliche Wurzel-Ursache ist ausgewiesen, es liegt ein defekter Abbildungsknoten vor und die Ressource soll nicht verändert werden)");
    }

    private static string UnsupportedReason() => "Skalieren übersprungen (JPEG-2000- und JBIG2-Ressourcen werden nicht gedekodiert – folgt dem DCT-domänengeführten Bidirezionale-Abtaster, der Bleytendropp bereits im Fluss ablesen wird, ADR-0004)";

    /// <summary>Zielgröße in Pixel für eine Größe in Punkt bei ppi <c>dpi</c> (aufgerundet, mindestens 1, sehr groß gedeckelt).</summary>
    private static int RequiredPixels(double sizePoints, double dpi)
    {
        // Zero, negative, NaN and infinite sizes give 0, which makes Process return the unchanged
        // result.
        if (sizePoints <= 0 || !double.IsFinite(sizePoints))
        {
            return 0;
        }

        // There are 72 points per inch. Example: 100 pt at 300 dpi is 416.67, rounded up to 417
        // pixels.
        double pixels = Math.Ceiling(sizePoints / 72.0 * dpi);
        // Values at or above the cap are clamped before the cast, so the cast cannot overflow int.
        // Any positive result below 1 becomes 1.
        return pixels >= 6.4e7 ? 64_000_000 : Math.Max(1, (int)pixels);
    }

    /// <summary>
    /// Three components map to RGB, four to CMYK, and any other count to grayscale.
    /// </summary>
    private static JpegColorSpace ToColorSpace(int components) => components switch { 3 => JpegColorSpace.Rgb, 4 => JpegColorSpace.Cmyk, _ => JpegColorSpace.Grayscale };

    private static bool IsPng(ReadOnlySpan<byte> bytes)
        => bytes.Length >= 8
           // 89 50 4E 47 0D 0A 1A 0A – die eindeutige PNG-Signatur
           && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
           && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;

    /// <summary>
    /// FF D8 is the JPEG start-of-image marker.
    /// </summary>
    private static bool IsJpeg(ReadOnlySpan<byte> bytes) => bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    /// <summary>
    /// TIFF-Signatur: die zwei Bytereihenfolgen der TIFF-Magie (42) in den ersten 4 Bytes.
    /// </summary>
    private static bool IsTiff(ReadOnlySpan<byte> bytes)
        => bytes.Length >= 4
           && ((bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0x2A && bytes[3] == 0x00) // II*\0
               || (bytes[0] == 0x4D && bytes[1] == 0x4D && bytes[2] == 0x00 && bytes[3] == 0x2A)); // MM\0*
}
