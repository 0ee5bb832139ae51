/*
 * Turns a line of text into an RGBA watermark image. Render validates the options, measures the
 * text on a scratch page, and draws it on a one-page PDF sized to the text plus padding. It
 * rasterises that page onto a transparent canvas at the requested DPI, then recolours every pixel
 * to the configured colour while keeping the rendered alpha.
 */
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Rendering;

namespace Wellavik.PDFTools.PhotoRendering;

public sealed record PhotoTextWatermarkOptions(
    string Text,
    StandardFont Font = StandardFont.Helvetica,
    double SizePt = 24,
    double Dpi = 150,
    byte Red = 255,
    byte Green = 255,
    byte Blue = 255);

public static class PhotoTextWatermark
{
    private const double PaddingPt = 4;

    public static RgbaImage Render(PhotoTextWatermarkOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.Text)) throw new ArgumentException("Ein Text-Wasserzeichen braucht einen Text.", nameof(options));
        if (options.SizePt <= 0 || !double.IsFinite(options.SizePt)) throw new ArgumentOutOfRangeException(nameof(options), options.SizePt, "Die Schriftgroesse muss positiv sein.");
        if (options.Dpi <= 0 || !double.IsFinite(options.Dpi)) throw new ArgumentOutOfRangeException(nameof(options), options.Dpi, "Die Aufloesung muss positiv sein.");

        // The page width is the measured text width plus padding on both sides.
        var width = Messe(options) + 2 * PaddingPt;
        // The height is 1.4 times the font size plus padding, so the default 24 pt gives 24 * 1.4
        // + 8 = 41.6.
        var height = options.SizePt * 1.4 + 2 * PaddingPt;
        var document = new PdfDocumentBuilder();
        var page = document.AddPage(new PageSize(width, height), 0);
        // The baseline sits a quarter of the font size above the bottom padding, 10 for 24 pt
        // text. The white fill does not reach the output because Einfaerben keeps only alpha.
        page.DrawText(options.Text, PaddingPt, PaddingPt + options.SizePt * 0.25, options.Font, options.SizePt, [1, 1, 1]);

        return Einfaerben(PdfRenderer.RenderPageToCanvas(document.Build(), 0, options.Dpi, transparentBackground: true), options);
    }

    private static double Messe(PhotoTextWatermarkOptions options)
    {
        // A separate scratch page is needed because the real page's size depends on this measured
        // width.
        var page = new PdfDocumentBuilder().AddPage(new PageSize(1000, 1000), 0);
        return page.ToUnit(page.MeasureText(options.Text, options.Font, options.SizePt));
    }

    private static RgbaImage Einfaerben(RasterCanvas canvas, PhotoTextWatermarkOptions options)
    {
        var rgba = canvas.Rgba;
        var pixels = new byte[canvas.Width * canvas.Height * 4];
        // Only the alpha channel of the render survives, so antialiased edges keep their partial
        // coverage while all colour comes from the options.
        for (var i = 0; i < canvas.Width * canvas.Height; i++)
        {
            pixels[i * 4] = options.Red;
            pixels[i * 4 + 1] = options.Green;
            pixels[i * 4 + 2] = options.Blue;
            pixels[i * 4 + 3] = rgba[i * 4 + 3];
        }
        return new RgbaImage(canvas.Width, canvas.Height, pixels);
    }
}
