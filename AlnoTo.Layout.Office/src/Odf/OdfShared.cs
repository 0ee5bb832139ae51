/*
 * Prepares content for OpenDocument packages by escaping text for XML, turning colour components
 * into hex, scaling points and pixels to centimetres and guessing image types, then packs
 * caller-supplied XML parts and media into a zip byte array. Nothing is shared between calls; only
 * BuildZip fixes an order: mimetype first, then XML parts, then media.
 */
using System.IO.Compression;
using System.Text;

namespace AlnoTo.Layout.Office.Odf;

public static class OdfShared
{
    /// <summary>
    /// There are 72 points and 2.54 cm per inch, so 72 pt gives 2.54 cm.
    /// </summary>
    public const double CmPerPoint = 2.54 / 72.0;
    /// <summary>
    /// Assumes 96 pixels per inch.
    /// </summary>
    public const double CmPerPixel = 2.54 / 96.0;

    public static string Declaration() => """<?xml version="1.0" encoding="UTF-8" standalone="no"?>""";

    public static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
            switch (ch)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                default:
                    // Other control characters are dropped because XML 1.0 forbids them.
                    if (ch >= 0x20 || ch == '\t' || ch == '\n' || ch == '\r') sb.Append(ch);
                    break;
            }

        return sb.ToString();
    }

    public static string EscapeAttr(string value) =>
        value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");

    public static string HexColor(IReadOnlyList<double> rgb)
    {
        static int Byte(double v) => Math.Clamp((int)Math.Round(v * 255d), 0, 255);
        double r, g, b;
        if (rgb.Count >= 4)
        {
            // Four or more components are read as CMYK, each channel being (1 - ink) * (1 -
            // black), so [0, 1, 1, 0] gives #ff0000.
            r = (1d - rgb[0]) * (1d - rgb[3]);
            g = (1d - rgb[1]) * (1d - rgb[3]);
            b = (1d - rgb[2]) * (1d - rgb[3]);
        }
        else if (rgb.Count == 3)
        {
            (r, g, b) = (rgb[0], rgb[1], rgb[2]);
        }
        else
        {
            // One or two components give a grey taken from the first.
            r = g = b = rgb[0];
        }

        return $"#{Byte(r):x2}{Byte(g):x2}{Byte(b):x2}";
    }

    public static (string Extension, string MimeType) SniffImage(ReadOnlySpan<byte> span)
    {
        if (span.Length >= 3 && span[0] == 0xFF && span[1] == 0xD8 && span[2] == 0xFF) return ("jpg", "image/jpeg");
        if ((span.Length >= 4 && span[0] == 0x49 && span[1] == 0x49 && span[2] == 0x2A) ||
            (span.Length >= 4 && span[0] == 0x4D && span[1] == 0x4D)) return ("tif", "image/tiff");
        // Any other input, empty included, is reported as PNG.
        return ("png", "image/png");
    }

    public static byte[] BuildZip(string mimeType, IReadOnlyList<(string Path, string Xml)> xmlEntries,
        IReadOnlyList<(string Path, byte[] Bytes)> media)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable, and this block must close before ToArray so the
        // archive is finished.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // The specification requires an uncompressed leading mimetype entry.
            WriteBinary(archive, "mimetype", Encoding.ASCII.GetBytes(mimeType), CompressionLevel.NoCompression);
            foreach (var (path, xml) in xmlEntries) WriteBinary(archive, path, Encoding.UTF8.GetBytes(xml), CompressionLevel.Optimal);
            foreach (var (path, bytes) in media) WriteBinary(archive, path, bytes, CompressionLevel.Optimal);
        }

        return ms.ToArray();
    }

    private static void WriteBinary(ZipArchive archive, string path, byte[] bytes, CompressionLevel level)
    {
        // Disposing closes the entry, which Create mode requires before the next entry is created.
        using var entryStream = archive.CreateEntry(path, level).Open();
        entryStream.Write(bytes);
    }
}
