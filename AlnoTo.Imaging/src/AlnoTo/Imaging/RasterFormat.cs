namespace AlnoTo.Imaging;

/// <summary>
/// Values follow declaration order with Jpeg as 0. Adding members at the end keeps the existing
/// numbers.
/// </summary>
public enum Rasterformat
{
    /// <summary>Joint Photographic Experts Group (JFIF/EXIF).</summary>
    Jpeg,

    /// <summary>Portable Network Graphics.</summary>
    Png,

    /// <summary>Tagged Image File Format (TIFF 6.0).</summary>
    Tiff,

    /// <summary>Adobe Digital Negative (a TIFF with DNG tags + raw data).</summary>
    Dng,

    /// <summary>Graphics Interchange Format (GIF87a/GIF89a).</summary>
    Gif,

    /// <summary>WebP.</summary>
    WebP,

    Ani,

    /// <summary>HEIF/HEIC (a still-image container around HEVC or AV1).</summary>
    Heif,

    /// <summary>JPEG XL.</summary>
    JpegXl,

    /// <summary>JPEG 2000 (both the raw codestream and the JP2/JPX container).</summary>
    Jpeg2000,

    /// <summary>Windows icon (.ico).</summary>
    Ico,

    /// <summary>Photoshop document.</summary>
    Psd,

    /// <summary>Portable Any-map (PBM/PGM/PPM).</summary>
    Pnm,

    /// <summary>Windows bitmap.</summary>
    Bmp,

    /// <summary>Apple icon image.</summary>
    Icns,

    /// <summary>Truevision TGA.</summary>
    Tga,
}
