/*
 * Reads standalone graphics files into a LayoutDocument. SVG and EMF/WMF bytes become a single
 * page exactly the size of the drawing, holding one fixed-size frame at the origin. ODG goes
 * through OdgReader, which builds an SvgFrame for each embedded image. Results with no pages and
 * the listed parse exceptions both come back as null.
 */
using AlnoTo.Layout;
using AlnoTo.Layout.Office.Odf;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Metafile;
using System.Security.Cryptography;

namespace Wellavik.PDFTools.DocumentImport;

/// <summary>
/// Liest reine Grafikeingaben als Layoutdokument: SVG und EMF/WMF als
/// seitenfüllenden Rahmen, ODG über den ODG-Leser.
/// </summary>
public static class VectorLayoutImport
{
    /// <summary>Ob diese Endung ein unterstützter Grafiktyp ist.</summary>
    public static bool Handles(string extension) => extension is ".svg" or ".emf" or ".wmf" or ".odg";

    /// <summary>Liest einen unterstützten Grafiktyp; bei unbekannter Endung, leerem Ergebnis oder Lesefehler <see langword="null"/>.</summary>
    public static LayoutDocument? Read(byte[] bytes, string extension)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        try
        {
            // The extension must match exactly, including the dot and lower case; ".SVG" reaches
            // the default arm and yields null.
            var document = extension switch
            {
                ".svg" => FromSvg(bytes),
                ".emf" or ".wmf" => FromMetafile(bytes),
                ".odg" => OdgReader.Read(bytes, b => new SvgFrame(b)).Document,
                _ => null
            };
            // A null document, or one with no pages, becomes null.
            return document is { Pages: { Count: > 0 } } ? document : null;
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static LayoutDocument FromSvg(byte[] bytes)
    {
        // The resource name uses the first 8 bytes of the SHA-256 digest as 16 lower-case hex
        // characters, so identical input always gets the same name.
        var frame = new SvgFrame(bytes) { Sizing = SizingMode.Fixed, SourcePath = "resources/grafik-" + Convert.ToHexString(SHA256.HashData(bytes), 0, 8).ToLowerInvariant() + ".svg" };
        // A missing, zero or non-finite source size falls back to A4 portrait in points.
        var width = frame.SourceWidth > 0 && double.IsFinite(frame.SourceWidth) ? frame.SourceWidth : 595.28;
        var height = frame.SourceHeight > 0 && double.IsFinite(frame.SourceHeight) ? frame.SourceHeight : 841.89;
        frame.X = 0;
        frame.Y = 0;
        frame.FrameSize = new Size(width, height);
        var document = new LayoutDocument();
        var page = document.AddPage(PageSize.Custom(width, height, LengthUnit.Points));
        page.Add(frame);
        return document;
    }

    private static LayoutDocument FromMetafile(byte[] bytes)
    {
        var frame = new MetafileFrame(bytes) { Sizing = SizingMode.Fixed };
        // The name's extension follows the detected format, not the extension the caller passed
        // in.
        frame.SourcePath = "resources/zeichnung-" + Convert.ToHexString(SHA256.HashData(bytes), 0, 8).ToLowerInvariant() + (frame.IsEmf ? ".emf" : ".wmf");
        var width = frame.SourceWidth;
        var height = frame.SourceHeight;
        frame.X = 0;
        frame.Y = 0;
        // The frame fills the whole page, so the page equals the metafile's own size.
        frame.FrameSize = new Size(width, height);
        var document = new LayoutDocument();
        var page = document.AddPage(PageSize.Custom(width, height, LengthUnit.Points));
        page.Add(frame);
        return document;
    }
}
