namespace AlnoTo.Layout.Pdf
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using AlnoTo.Pdf.Filters;
    using AlnoTo.Pdf.Objects;

    /// <summary>
    /// A registered soft mask that is written as a Soft Mask Form XObject
    /// (PDF 1.7 Section 11.6.5) - see <see cref="SoftMaskRegistry"/>.
    /// </summary>
    /// <param name="ResourceName">The resource name, e.g. "SM1".</param>
    /// <param name="Mask">The mask, see <see cref="MusterPdf"/>.</param>
    public sealed record SoftMaskEntry(string ResourceName, SoftMask Mask);

    /// <summary>
    /// Registry for soft masks. Masks with identical content share one Form XObject resource.
    /// </summary>
    public sealed class SoftMaskRegistry
    {
        /// <summary>
        /// The SMask name for the no-mask sentinel (PDF 1.7 Section 11.6.5.1) - lets a caller clear
        /// the inherited graphics-state soft mask.
        /// </summary>
        public const string None = "None";
        /// <summary>
        /// Keys are generated text, so ordinal comparison suffices.
        /// </summary>
        private readonly Dictionary<string, SoftMaskEntry> _entries = new(StringComparer.Ordinal);

        /// <summary>Returns the registered soft masks.</summary>
        public IReadOnlyList<SoftMaskEntry> Entries => [.. this._entries.Values];

        /// <summary>Registers the specified soft mask.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="mask"/> is <see langword="null"/>.</exception>
        public SoftMaskEntry Register(SoftMask mask)
        {
            ArgumentNullException.ThrowIfNull(mask);
            string key = Key(mask);

            if (this._entries.TryGetValue(key, out SoftMaskEntry? existing))
            {
                return existing;
            }

            // Names follow the entry count, giving SM1, SM2 and so on. Nothing is removed, so they
            // stay unique.
            SoftMaskEntry created = new(
                ResourceName: $"SM{this._entries.Count + 1}",
                Mask: mask);
            this._entries[key] = created;
            return created;
        }

        /// <summary>Builds the complete Form XObject stream for one registry entry (PDF 1.7
        /// Section 11.6.5.2).</summary>
        public static PdfStream BuildFormXObject(SoftMaskEntry entry, bool compress)
        {
            ArgumentNullException.ThrowIfNull(entry);
            SoftMask mask = entry.Mask;

            PdfDictionary dict = new()
            {
                ["Type"] = new PdfName("XObject"),
                ["Subtype"] = new PdfName("Form"),
                ["FormType"] = new PdfInteger(1),
                ["BBox"] = new PdfArray([new PdfReal(0d), new PdfReal(0d), new PdfReal(mask.Width), new PdfReal(mask.Height)]),
                ["Group"] = new PdfDictionary
                {
                    ["Type"] = new PdfName("Group"),
                    ["S"] = new PdfName("Transparency"),
                    ["CS"] = new PdfName("DeviceGray")
                },
                ["Resources"] = new PdfDictionary()
            };

            return compress ? FlateEncoder.CompressStream(dict, MusterPdf.PdfContent(mask)) : new PdfStream(dict, MusterPdf.PdfContent(mask));
        }

        private static string Key(SoftMask m)
        {
            // This is FNV-1a over the mask's PDF content: 2166136261 is the 32-bit offset basis
            // and 16777619 the prime, and the uint multiplication wraps modulo 2^32.
            uint hash = 2166136261u;

            foreach (byte b in MusterPdf.PdfContent(m))
            {
                hash = (hash ^ b) * 16777619u;
            }

            // Masks are matched by type, size, content length and content hash rather than by
            // instance, so separately built masks with the same content share one entry.
            return string.Create(CultureInfo.InvariantCulture, $"{(int)m.Type}#{m.Width:R}#{m.Height:R}#{MusterPdf.PdfContent(m).Length}#{hash}");
        }
    }
}
