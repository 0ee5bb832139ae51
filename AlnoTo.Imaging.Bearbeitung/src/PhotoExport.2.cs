/*
 * Prepares a photo for export in two independent parts. Apply checks the options, then resizes,
 * sharpens and stamps in a fixed order, handing each step's result to the next. Resize and Stamp
 * return the input image itself when they have nothing to do. FilterMetadata builds a reduced copy
 * of the metadata from the chosen flags. The two static tables are read by indexing them with the
 * integer values of the OutputSharpening and OutputMedium enums, so those values must stay within
 * the table lengths.
 */
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Bereitet Metadaten und Bildpixel eines Fotos für den Export auf:
/// Auswahl der Metadaten, Grössenänderung, Ausgabeschärfung und Wasserzeichen.
/// </summary>
public static class PhotoExport
{
    /// <summary>Bildschirmdichte, auf die die Grösse in Pixeln normiert wird.</summary>
    private const int ScreenPpi = 96;

    /// <summary>Faktor pro Betrachtungsabstand für die Ausgabeschärfung.</summary>
    private static readonly double[] MediumFactors = [1.0, 1.35, 1.8];

    /// <summary>Pro Stärkestufe eine Stärke, ein Radius in Bildschirmpixeln und ein Schwellwert.</summary>
    private static readonly (double Amount, double SizePx, double Threshold)[] SharpeningSteps =
    [(0, 0, 0), (40, 0.6, 0), (80, 0.8, 0), (140, 1.0, 0)];

    /// <summary>
    /// Grössenänderung, danach Ausgabeschärfung, zuletzt das Wasserzeichen: Die Schärfung soll die
    /// neu entstandenen Kanten bearbeiten, und ein Wasserzeichen darf nicht selbst geschärft werden.
    /// </summary>
    public static RgbaImage Apply(RgbaImage image, PhotoExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);

        // A null LongEdge means no resizing; only a present value of zero or less is rejected.
        if (options.LongEdge is { } longEdge and <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), longEdge, "Die lange Kante muss positiv sein.");
        }

        // The explicit NaN test is needed because the range pattern is false for NaN, which would
        // otherwise pass and spread through the blend weights.
        if (options.WatermarkOpacity is < 0 or > 1 || double.IsNaN(options.WatermarkOpacity))
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.WatermarkOpacity,
                "Die Deckkraft muss zwischen 0 und 1 liegen.");
        }

        // A null OutputPpi leaves the sharpening radius at its table value.
        if (options.OutputPpi is { } ppi and <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), ppi, "Die Zielaufloesung in ppi muss positiv sein.");
        }

        var resized = Resize(image, options.LongEdge);
        var sharpened = SharpenForOutput(resized, options.Sharpening, options.Medium, options.OutputPpi, options.HaloLimit);
        return Stamp(sharpened, options);
    }

    /// <summary>
    /// Filtert Metadaten nach dem gewählten Zweck: Kamera, Objektiv, Aufnahmezeiten und Belichtung hängen an
    /// <see cref="ExportMetadata.Camera"/>, die GPS-Koordinaten an <see cref="ExportMetadata.Location"/>,
    /// Titel, Beschreibung, Urheber und Stichwörter an <see cref="ExportMetadata.Contact"/> und die
    /// Rechtsangabe (<see cref="XmpFields.Rights"/>) an <see cref="ExportMetadata.Copyright"/>.
    /// </summary>
    public static ImageMetadata FilterMetadata(ImageMetadata metadata, ExportMetadata selection)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        var camera = selection.HasFlag(ExportMetadata.Camera);
        var location = selection.HasFlag(ExportMetadata.Location);
        // Orientation is copied whatever the selection; every other EXIF field depends on the
        // Camera or Location flag and is otherwise nulled.
        ExifData? exif = metadata.Exif is null
            ? null
            : new ExifData(camera ? metadata.Exif.Make : null, camera ? metadata.Exif.Model : null,
                camera ? metadata.Exif.LensModel : null,
                metadata.Exif.Orientation,
                camera ? metadata.Exif.DateTime : null, camera ? metadata.Exif.DateTimeOriginal : null,
                camera ? metadata.Exif.ExposureTime : null, camera ? metadata.Exif.FNumber : null,
                camera ? metadata.Exif.Iso : null, camera ? metadata.Exif.FocalLength : null,
                location ? metadata.Exif.GpsLatitude : null, location ? metadata.Exif.GpsLongitude : null);

        var contact = selection.HasFlag(ExportMetadata.Contact);
        var copyright = selection.HasFlag(ExportMetadata.Copyright);

        string? xmpPacket = null;
        // The output packet is always built afresh, never copied, and only if the source had a
        // packet; missing parsed fields fall back to an empty XmpFields.
        if (metadata.XmpPacket is not null && (contact || copyright))
        {
            var xmp = metadata.Xmp ?? new XmpFields();
            xmpPacket = XmpImagePacket.Build(new XmpFields(
                contact ? xmp.Title : null, contact ? xmp.Description : null, contact ? xmp.Creator : null,
                copyright ? xmp.Rights : null, contact ? xmp.Keywords : null));
        }

        IptcData? iptc = null;
        if (metadata.Iptc is { } source && (contact || copyright))
        {
            var kept = new IptcData(
                contact ? source.Title : null, contact ? source.Description : null,
                contact ? source.Creator : null, copyright ? source.Rights : null,
                contact ? source.Keywords : null);
            // An IPTC block whose kept fields are all null is dropped, so the result carries null
            // rather than an empty block.
            if (kept != new IptcData(null, null, null, null, null))
            {
                iptc = kept;
            }
        }

        return new ImageMetadata(exif, iptc, xmpPacket);
    }

    /// <summary>
    /// Skaliert auf die lange Kante, den Alphakanal genauso wie die Farbe.
    /// </summary>
    private static RgbaImage Resize(RgbaImage image, int? longEdge)
    {
        // Without a target the image is returned as it is.
        if (longEdge is not { } target)
        {
            return image;
        }

        var current = Math.Max(image.Width, image.Height);
        // An image already at the target long edge is returned without resampling.
        if (current == target)
        {
            return image;
        }

        // Example: 6000×4000 to 1500 gives scale 0.25 and 1500×1000. Math.Max keeps a thin side
        // from reaching zero: 3000×2 to 500 gives height 0.33, rounded to 0, raised to 1.
        var scale = (double)target / current;
        var width = Math.Max(1, (int)Math.Round(image.Width * scale, MidpointRounding.AwayFromZero));
        var height = Math.Max(1, (int)Math.Round(image.Height * scale, MidpointRounding.AwayFromZero));

        // The resampler takes a three-channel colour image plus a separate alpha plane, so the
        // interleaved RGBA bytes are split first.
        var colors = new byte[image.Width * image.Height * 3];
        var alpha = new byte[image.Width * image.Height];
        for (var i = 0; i < image.Width * image.Height; i++)
        {
            colors[i * 3] = image.Pixels[i * 4];
            colors[i * 3 + 1] = image.Pixels[i * 4 + 1];
            colors[i * 3 + 2] = image.Pixels[i * 4 + 2];
            alpha[i] = image.Pixels[i * 4 + 3];
        }

        var resampled = ImageResampler.ResizeWithAlpha(
            new DecodedImage(image.Width, image.Height, JpegColorSpace.Rgb, colors), alpha, width, height);
        // Re-interleaves the resampled colour and alpha planes into RGBA at the new size.
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            pixels[i * 4] = resampled.Color.Pixels[i * 3];
            pixels[i * 4 + 1] = resampled.Color.Pixels[i * 3 + 1];
            pixels[i * 4 + 2] = resampled.Color.Pixels[i * 3 + 2];
            pixels[i * 4 + 3] = resampled.Alpha[i];
        }

        return new RgbaImage(width, height, pixels);
    }

    /// <summary>
    /// Schärft passend zum Betrachtungsabstand und zur Zielaufloesung: Die Stärke folgt dem
    /// Betrachtungsabstand, der Radius in Bildschirmpixeln der Zielaufloesung.
    /// </summary>
    private static RgbaImage SharpenForOutput(
        RgbaImage image, OutputSharpening level, OutputMedium medium, int? outputPpi, double haloLimit)
    {
        if (level == OutputSharpening.Off)
        {
            return image;
        }

        // Example: level index 2 with medium index 1 gives amount 80 × 1.35 = 108 and radius 0.8.
        var (amount, sizePx, threshold) = SharpeningSteps[(int)level];
        amount *= MediumFactors[(int)medium];
        if (outputPpi is { } ppi)
        {
            // The radius scales with the ratio of target ppi to 96, held between 0.5 and 3.0. For
            // example, 300 ppi gives 3.125, clamped to 3.0, so 0.8 becomes 2.4; 72 ppi gives 0.75,
            // so 0.8 becomes 0.6.
            sizePx *= Math.Clamp(ppi / (double)ScreenPpi, 0.5, 3.0);
        }

        return Sharpening.Apply(image, amount, sizePx, 0, threshold, haloLimit);
    }

    private static RgbaImage Stamp(RgbaImage image, PhotoExportOptions options)
    {
        // With opacity 0 the blend could not change any pixel, so the image is returned unchanged.
        var mark = options.Watermark;
        if (mark is null || options.WatermarkOpacity == 0)
        {
            return image;
        }

        // A negative margin is treated as 0.
        var margin = Math.Max(0, options.WatermarkMargin);
        // Right or bottom corners measure from the far edge. Example: image width 1500, mark width
        // 200, margin 20 gives left 1280. A mark larger than the image gives a negative offset,
        // which the bounds checks below handle by skipping the pixels that fall outside.
        var left = options.WatermarkCorner is WatermarkCorner.TopLeft or WatermarkCorner.BottomLeft
            ? margin
            : image.Width - mark.Width - margin;
        var top = options.WatermarkCorner is WatermarkCorner.TopLeft or WatermarkCorner.TopRight
            ? margin
            : image.Height - mark.Height - margin;

        // The pixels are copied, so the input image stays unchanged.
        var pixels = image.Pixels.ToArray();
        for (var y = 0; y < mark.Height; y++)
        {
            var destY = top + y;
            if (destY < 0 || destY >= image.Height)
            {
                continue;
            }

            for (var x = 0; x < mark.Width; x++)
            {
                var destX = left + x;
                if (destX < 0 || destX >= image.Width)
                {
                    continue;
                }

                var from = (y * mark.Width + x) * 4;
                var to = (destY * image.Width + destX) * 4;
                // The weight combines the overall opacity with the mark's own alpha. Example:
                // opacity 0.5 and alpha 255 give 0.5, so a channel of 200 under a mark value of 0
                // becomes 100.
                var weight = options.WatermarkOpacity * (mark.Pixels[from + 3] / 255.0);
                // Only the three colour channels are blended; the destination alpha is kept as it
                // was.
                for (var channel = 0; channel < 3; channel++)
                {
                    pixels[to + channel] = (byte)Math.Round(
                        pixels[to + channel] * (1 - weight) + mark.Pixels[from + channel] * weight,
                        MidpointRounding.AwayFromZero);
                }
            }
        }

        return new RgbaImage(image.Width, image.Height, pixels);
    }
}
