/*
 * Immutable records that carry a photo gallery build: options going in, and a result holding the
 * HTML text, thumbnails as a path with their bytes, and skipped paths each paired with a reason.
 */
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Grafik;
using AlnoTo.Html;
using AlnoTo.Kompression;
using AlnoTo.Text;

namespace Wellavik.PDFTools.PhotoRendering;

public sealed record PhotoGalleryThumbnail(string Path, byte[] Bytes);

public sealed record PhotoGallerySkipped(string Path, string Reason);

public sealed record PhotoGalleryOptions(
    string Title = "Galerie",
    int? ThumbnailEdge = 400,
    string ThumbnailFolder = "vorschau",
    int Quality = 80);

public sealed record PhotoGalleryResult(
    string Html,
    IReadOnlyList<PhotoGalleryThumbnail> Thumbnails,
    IReadOnlyList<PhotoGallerySkipped> Skipped);
