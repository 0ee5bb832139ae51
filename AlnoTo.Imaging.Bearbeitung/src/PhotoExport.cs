using System;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// The final editing stage: sizing, output sharpening and watermark.
/// 
/// <para>Output sharpening is applied here, not at open time: it depends on the output
/// medium and resolution, and a capture-sharpened file should not carry it.</para>
/// </summary>
public static class PhotoExport
{
    /// <summary>
    /// Applies sizing, output sharpening and the watermark to <paramref name="image"/>.
    /// </summary>
    public static RgbaImage Apply(RgbaImage image, PhotoExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        // A null LongEdge keeps the original size, so only a value that is present is
        // range-checked.
        if (options.LongEdge is { } le && le <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), le, "LongEdge muss positiv sein.");
        // NaN fails both range tests of the pattern, so it needs its own check. An opacity of 0 is
        // allowed and later skips the watermark entirely.
        if (options.WatermarkOpacity is < 0 or > 1 || double.IsNaN(options.WatermarkOpacity))
            throw new ArgumentOutOfRangeException(nameof(options), options.WatermarkOpacity, "Die Opazität muss zwischen 0 und 1 liegen.");
        // A null OutputPpi leaves the sharpening radius unscaled.
        if (options.OutputPpi is { } ppi && ppi <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), ppi, "OutputPpi muss positiv sein.");

        // Order matters. Sharpening runs on the final pixel grid, so its radius is measured in
        // output pixels. The watermark comes last so it is not sharpened.
        RgbaImage result = Resize(image, options.LongEdge);
        result = Sharpen(result, options.Sharpening, options.Medium, options.OutputPpi, options.HaloLimit);
        return Watermark(result, options);
    }

    /// <summary>
    /// Removes the metadata the user did not ask to embed. Camera fields follow
    /// <see cref="ExportMetadata.Camera"/>, GPS follows
    /// <see cref="ExportMetadata.Location"/>; the orientation is always kept.
    /// 
    /// <para>Title, description, creator and keywords follow
    /// <see cref="ExportMetadata.Contact"/>; the rights statement follows
    /// <see cref="ExportMetadata.Copyright"/>.</para>
    /// 
    /// <para>The XMP packet is rebuilt from the filtered values rather than patched;
    /// the remaining XMP fields are never carried over. With neither category selected,
    /// no XMP or IPTC data is written at all, and an IPTC record left empty by the
    /// filter is dropped.</para>
    /// </summary>
    public static ImageMetadata FilterMetadata(ImageMetadata metadata, ExportMetadata selection)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        bool camera = selection.HasFlag(ExportMetadata.Camera);
        bool location = selection.HasFlag(ExportMetadata.Location);

        // Orientation survives every selection, so viewers still rotate the image correctly. Every
        // other EXIF field drops to null unless its category is selected.
        ExifData? exif = metadata.Exif is { } e
            ? new ExifData(
                Make: camera ? e.Make : null,
                Model: camera ? e.Model : null,
                LensModel: camera ? e.LensModel : null,
                Orientation: e.Orientation,
                DateTime: camera ? e.DateTime : null,
                DateTimeOriginal: camera ? e.DateTimeOriginal : null,
                ExposureTime: camera ? e.ExposureTime : null,
                FNumber: camera ? e.FNumber : null,
                Iso: camera ? e.Iso : null,
                FocalLength: camera ? e.FocalLength : null,
                GpsLatitude: location ? e.GpsLatitude : null,
                GpsLongitude: location ? e.GpsLongitude : null)
            : null;

        bool contact = selection.HasFlag(ExportMetadata.Contact);
        bool rights = selection.HasFlag(ExportMetadata.Copyright);

        string? xmp = null;
        if (metadata.XmpPacket is not null && (contact || rights))
        {
            // A packet without parsed fields still produces a rebuilt packet, built from all-null
            // values.
            XmpFields source = metadata.Xmp ?? new XmpFields(null, null, null, null, null, null, null, null);
            xmp = XmpImagePacket.Build(new XmpFields(
                contact ? source.Title : null,
                contact ? source.Description : null,
                contact ? source.Creator : null,
                rights ? source.Rights : null,
                contact ? source.Keywords : null,
                null,
                null,
                null));
        }

        IptcData? iptc = null;
        if (metadata.Iptc is { } i && (contact || rights))
        {
            IptcData filtered = new(
                Title: contact ? i.Title : null,
                Description: contact ? i.Description : null,
                Creator: contact ? i.Creator : null,
                Rights: rights ? i.Rights : null,
                Keywords: contact ? i.Keywords : null);

            // Record equality compares member by member, so this catches a filter result with
            // nothing left in it. Such a record is dropped instead of being written empty.
            if (filtered != new IptcData(null, null, null, null, null))
                iptc = filtered;
        }

        return new ImageMetadata(exif, iptc, xmp);
    }

    // Scales so the long edge lands exactly on the requested size, aspect preserved.
    // Colour and alpha are carried in separate planes through the resampler.
    private static RgbaImage Resize(RgbaImage image, int? longEdge)
    {
        // With no LongEdge, or one that already matches, the input instance itself is returned,
        // not a copy.
        if (longEdge is not { } target)
            return image;

        int current = Math.Max(image.Width, image.Height);
        if (current == target)
            return image;

        // A larger target upscales. For 1000 × 333 to 500 the ratio is 0.5: width 500, and height
        // 166.5 rounds away from zero to 167.
        double ratio = (double)target / current;
        // Max(1, …) keeps a thin side from collapsing: 4000 × 1 to 1000 gives 0.25, which would
        // otherwise round to 0.
        int newWidth = Math.Max(1, (int)Math.Round(image.Width * ratio, MidpointRounding.AwayFromZero));
        int newHeight = Math.Max(1, (int)Math.Round(image.Height * ratio, MidpointRounding.AwayFromZero));

        // Split the interleaved RGBA bytes into an RGB plane and an alpha plane.
        int total = image.Width * image.Height;
        // Pixels is read as Width × Height × 4 interleaved RGBA bytes.
        byte[] colour = new byte[total * 3];
        byte[] alpha = new byte[total];
        for (int i = 0; i < total; i++)
        {
            colour[i * 3] = image.Pixels[i * 4];
            colour[i * 3 + 1] = image.Pixels[i * 4 + 1];
            colour[i * 3 + 2] = image.Pixels[i * 4 + 2];
            alpha[i] = image.Pixels[i * 4 + 3];
        }

        ResampledImageWithAlpha resized = ImageResampler.ResizeWithAlpha(
            new DecodedImage(image.Width, image.Height, JpegColorSpace.Rgb, colour),
            alpha, newWidth, newHeight);

        byte[] pixels = new byte[newWidth * newHeight * 4];
        for (int i = 0; i < newWidth * newHeight; i++)
        {
            pixels[i * 4] = resized.Color.Pixels[i * 3];
            pixels[i * 4 + 1] = resized.Color.Pixels[i * 3 + 1];
            pixels[i * 4 + 2] = resized.Color.Pixels[i * 3 + 2];
            pixels[i * 4 + 3] = resized.Alpha[i];
        }

        return new RgbaImage(newWidth, newHeight, pixels);
    }

    // The amount follows the output medium; the radius follows the output resolution
    // relative to 96 ppi, clamped so neither poster nor thumbnail extremes run away.
    private const int DefaultOutputPpi = 96;

    private static RgbaImage Sharpen(
        RgbaImage image,
        OutputSharpening sharpening,
        OutputMedium medium,
        int? outputPpi,
        double haloLimit)
    {
        if (sharpening == OutputSharpening.Off)
            return image;

        (double amount, double radius, double threshold) = s_sharpening[(int)sharpening];
        // Both tables are indexed by enum value, so their row order must follow OutputSharpening
        // and OutputMedium. For example, an amount of 80 with a scale of 1.35 becomes 108.
        amount *= s_mediumScale[(int)medium];
        // At 300 ppi, 300 / 96 = 3.125 clamps to 3.0, so a radius of 0.8 becomes 2.4. At 72 ppi
        // the factor is 0.75, giving 0.6.
        if (outputPpi is { } ppi)
            radius *= Math.Clamp(ppi / (double)DefaultOutputPpi, 0.5, 3.0);

        return Sharpening.Apply(
            image,
            amount,
            radius,
            0,
            threshold,
            haloLimit);
    }

    private static readonly double[] s_mediumScale = [1.0, 1.35, 1.8];

    private static readonly (double amount, double radius, double threshold)[] s_sharpening =
    [
        (0, 0.0, 0),
        (40, 0.6, 0),
        (80, 0.8, 0),
        (140, 1.0, 0),
    ];

    private static RgbaImage Watermark(RgbaImage image, PhotoExportOptions options)
    {
        RgbaImage? mark = options.Watermark;
        // Opacity 0 skips the copy and returns the input instance.
        if (mark is null || options.WatermarkOpacity == 0)
            return image;

        // A negative margin is treated as 0. A mark larger than the image gives negative offsets,
        // and the per-pixel bounds checks below clip it.
        int margin = Math.Max(0, options.WatermarkMargin);
        int markX = options.WatermarkCorner is WatermarkCorner.TopLeft or WatermarkCorner.BottomLeft
            ? margin
            : image.Width - mark.Width - margin;
        int markY = options.WatermarkCorner is WatermarkCorner.TopLeft or WatermarkCorner.TopRight
            ? margin
            : image.Height - mark.Height - margin;

        // This copies the pixels, so the input image is left unchanged.
        byte[] pixels = image.Pixels.ToArray();
        for (int y = 0; y < mark.Height; y++)
        {
            int targetY = markY + y;
            if (targetY < 0 || targetY >= image.Height)
                continue;

            for (int x = 0; x < mark.Width; x++)
            {
                int targetX = markX + x;
                if (targetX < 0 || targetX >= image.Width)
                    continue;

                int markOffset = (y * mark.Width + x) * 4;
                int imageOffset = (targetY * image.Width + targetX) * 4;
                // Effective alpha is the opacity times the mark's own alpha: 0.5 × 128/255 ≈ 0.25.
                double alpha = options.WatermarkOpacity
                    * (mark.Pixels[markOffset + 3] / 255.0);

                // Only RGB is blended, so the image keeps its own alpha. Each result is a convex
                // mix of two bytes, so the rounded value stays within 0..255 for the cast.
                for (int channel = 0; channel < 3; channel++)
                {
                    pixels[imageOffset + channel] = (byte)Math.Round(
                        pixels[imageOffset + channel] * (1 - alpha)
                            + mark.Pixels[markOffset + channel] * alpha,
                        MidpointRounding.AwayFromZero);
                }
            }
        }

        return new RgbaImage(image.Width, image.Height, pixels);
    }
}
