using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Odf
{
    /// <summary>The result of a whole-document PDF → ODT conversion.</summary>
    public sealed record PdfToOdfResult(byte[] Odf, PdfToOdfReport Report);

    /// <summary>Diagnostics for a PDF → ODT conversion.</summary>
    public sealed record PdfToOdfReport(int PageCount, IReadOnlyList<string> Skipped);

    /// <summary>The result of a whole-document PDF → ODG (Draw) conversion.</summary>
    public sealed record PdfToOdgResult(byte[] Odg, PdfToOdgReport Report);

    /// <summary>
    /// Diagnostics for a PDF → ODG conversion.
    /// </summary>
    public sealed record PdfToOdgReport(int PageCount, IReadOnlyList<string> Skipped);

    /// <summary>
    /// Shared OpenDocument helpers: the XML declaration, escaping, colours,
    /// image sniffing and zip packaging.
    /// </summary>
    public static class OdfShared
    {
        /// <summary>
        /// Centimetres per PDF point (1/72 inch) — the ODF length unit.
        /// </summary>
        public const double CmPerPoint = 0.035277777777777776;

        /// <summary>Centimetres per pixel at 96 dpi.</summary>
        public const double CmPerPixel = 0.026458333333333334;

        /// <summary>
        /// The XML 1.0 declaration every OpenDocument XML part opens with.
        /// </summary>
        public static string Declaration() => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        /// <summary>Escape the characters that must not appear raw in element content.</summary>
        public static string Escape(string text)
        {
            var b = new System.Text.StringBuilder(text.Length);
            foreach (var c in text)
                switch (c)
                {
                    case '&': b.Append("&amp;"); break;
                    case '<': b.Append("&lt;"); break;
                    case '>': b.Append("&gt;"); break;
                    default:
                        // Other C0 control characters are dropped, because XML 1.0 cannot carry
                        // them even escaped. Tab, LF and CR are kept.
                        if (c >= ' ' || c == '\t' || c == '\n' || c == '\r') b.Append(c);
                        break;
                }
            return b.ToString();
        }

        /// <summary>Escape a value that lands in a double-quoted attribute.</summary>
        public static string EscapeAttr(string value) =>
            value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>A <c>#rrggbb</c> colour from device gray, RGB or CMYK components.</summary>
        public static string HexColor(IReadOnlyList<double> rgb)
        {
            double r, g, b;
            switch (rgb.Count)
            {
                // device CMYK → RGB: R = (1 − C)(1 − K) and so on.
                case >= 4: r = (1 - rgb[0]) * (1 - rgb[3]); g = (1 - rgb[1]) * (1 - rgb[3]); b = (1 - rgb[2]) * (1 - rgb[3]); break;
                case 3: r = rgb[0]; g = rgb[1]; b = rgb[2]; break;
                // A single component is gray and fills all three channels.
                default: r = g = b = rgb[0]; break;
            }
            // Components are expected in 0–1, and out-of-range values clamp. Math.Round rounds
            // halves to even, so 0.5 gives 127.5 → 128 → 80, and CMYK with only K = 0.5 gives
            // #808080.
            static int q(double c) => System.Math.Clamp((int)System.Math.Round(c * 255), 0, 255);
            return $"#{q(r):x2}{q(g):x2}{q(b):x2}";
        }

        /// <summary>A deliberately small, format-level image sniff (JPEG / TIFF), else PNG.</summary>
        public static (string MediaType, string Extension) SniffImage(ReadOnlySpan<byte> span)
        {
            if (span.Length >= 3 && span[0] == 0xFF && span[1] == 0xD8 && span[2] == 0xFF)
                return ("image/jpeg", "jpg");
            // Accepts a little-endian "II*" or big-endian "MM" byte-order mark. Anything else,
            // including a span too short to test, falls back to PNG.
            if (span.Length >= 4 && (span[0] == 0x49 && span[1] == 0x49 && span[2] == 0x2A || span[0] == 0x4D && span[1] == 0x4D))
                return ("image/tiff", "tif");
            return ("image/png", "png");
        }

        /// <summary>
        /// Assemble an OpenDocument package: the given XML entries, the image
        /// <c>media</c>, and a STORED <c>mimetype</c> as the first entry — the
        /// ODF rule that lets a mime sniffer find the type without inflating anything.
        /// </summary>
        public static byte[] BuildZip(string mimeType,
            IReadOnlyList<(string Path, string Body)> xmlEntries,
            IReadOnlyList<(string Path, byte[] Data)> media)
        {
            using var ms = new System.IO.MemoryStream();
            // leaveOpen keeps ms usable after the archive is disposed. Disposal writes the central
            // directory, so this block must close before ToArray.
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            {
                static void Entry(System.IO.Compression.ZipArchive zip, string path, byte[] data, System.IO.Compression.CompressionLevel level)
                {
                    // Disposing the entry stream finishes the entry, since Create mode allows only
                    // one open entry at a time.
                    using var s = zip.CreateEntry(path, level).Open();
                    s.Write(data);
                }

                // This entry must be written before any other one, and stored uncompressed.
                Entry(zip, "mimetype", System.Text.Encoding.ASCII.GetBytes(mimeType),
                    System.IO.Compression.CompressionLevel.NoCompression);

                foreach (var (path, body) in xmlEntries)
                    Entry(zip, path, System.Text.Encoding.UTF8.GetBytes(body), System.IO.Compression.CompressionLevel.Optimal);

                foreach (var (path, data) in media)
                    Entry(zip, path, data, System.IO.Compression.CompressionLevel.Optimal);
            }
            return ms.ToArray();
        }
    }
}
