namespace Wellavik.PDFTools.ImageConversion;

/// <summary>
/// Image formats known to the image converter.
/// </summary>
/// <remarks>
/// The numeric values are fixed; later formats are appended after the existing ones.
/// </remarks>
public enum ImageFormat
{
    /// <summary>
    /// Values are positional: never reorder or insert members, only append, so stored numbers keep
    /// their meaning.
    /// </summary>
    Png,
    Jpeg,
    Tiff,
    Gif,
    WebP,
    Jpeg2000,
    Jpeg2000Container,
    Bmp,
    Tga,
    Pnm,
    Ico,
    Psd,
    Icns,
    Avif,
    Heic,
}
