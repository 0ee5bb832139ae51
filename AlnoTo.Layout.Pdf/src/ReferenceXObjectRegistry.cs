namespace AlnoTo.Layout.Pdf
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using AlnoTo.Pdf.Filters;
    using AlnoTo.Pdf.Objects;
    using AlnoTo.Pdf.Pages;

    /// <summary>
    /// Registry for Reference XObjects (PDF 1.7 Section 8.10.4). Each distinct combination of
    /// target file, target page and size is registered once and shares one resource.
    /// </summary>
    public sealed class ReferenceXObjectRegistry
    {
        private readonly Dictionary<string, ReferenceXObjectEntry> _entries = new(StringComparer.Ordinal);

        /// <summary>Returns the registered reference XObjects.</summary>
        public IReadOnlyList<ReferenceXObjectEntry> Entries => [.. this._entries.Values];

        /// <summary>Registers a page reference and returns the registry entry.</summary>
        public ReferenceXObjectEntry Register(string fileName, int targetPage, double width, double height)
        {
            // The key uses invariant culture and the round-trip format, so equal sizes always give
            // the same text and sizes that differ only in late digits stay apart, e.g.
            // "a.pdf#2#100#50.5".
            string key = string.Create(CultureInfo.InvariantCulture, $"{fileName}#{targetPage}#{width:R}#{height:R}");

            if (this._entries.TryGetValue(key, out ReferenceXObjectEntry? existing))
            {
                return existing;
            }

            // Names count up from the current number of entries. Entries are never removed here,
            // so each name stays unique.
            ReferenceXObjectEntry created = new(
                ResourceName: $"Ref{this._entries.Count + 1}",
                FileName: fileName,
                TargetPage: targetPage,
                Width: width,
                Height: height);
            this._entries[key] = created;
            return created;
        }

        /// <summary>Builds the complete Form XObject stream for one registry entry: a gray,
        /// crossed-out placeholder box and the /Ref dictionary pointing at the target page.</summary>
        public static PdfStream BuildFormXObject(ReferenceXObjectEntry entry, bool compress)
        {
            ArgumentNullException.ThrowIfNull(entry);

            double width = entry.Width;
            double height = entry.Height;

            // The frame is inset by half the 1-unit line width so its stroke stays inside the
            // BBox: width 100 gives "0.5 0.5 99 ...". The two diagonals then cross the box out.
            string body = string.Create(
                CultureInfo.InvariantCulture,
                $"q\n0.6 0.6 0.6 RG\n1 w\n0.5 0.5 {width - 1:0.###} {height - 1:0.###} re S\n" +
                $"0 0 m {width:0.###} {height:0.###} l S\n{width:0.###} 0 m 0 {height:0.###} l S\nQ\n");

            byte[] content = Encoding.Latin1.GetBytes(body);

            PdfDictionary dict = new()
            {
                ["Type"] = new PdfName("XObject"),
                ["Subtype"] = new PdfName("Form"),
                ["FormType"] = new PdfInteger(1),
                ["BBox"] = new PdfArray { new PdfReal(0d), new PdfReal(0d), new PdfReal(width), new PdfReal(height) },
                ["Resources"] = new PdfDictionary(),
                ["Ref"] = new PdfDictionary
                {
                    ["F"] = new PdfDictionary
                    {
                        ["Type"] = new PdfName("Filespec"),
                        ["F"] = new PdfString(PdfText.EncodeString(entry.FileName)),
                        ["UF"] = new PdfString(PdfText.EncodeString(entry.FileName))
                    },
                    ["Page"] = new PdfInteger(entry.TargetPage - 1)
                }
            };

            return compress ? FlateEncoder.CompressStream(dict, content) : new PdfStream(dict, content);
        }
    }
}
