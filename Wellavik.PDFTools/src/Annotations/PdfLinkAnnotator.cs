using System;
using System.Collections.Generic;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// Link annotations. Each appends the annotation through a PDF incremental update, like
/// <see cref="PdfShapeAnnotator"/>; an unreadable or encrypted file or a page out of range returns the original bytes.
/// </summary>
public static class PdfLinkAnnotator
{
    /// <summary>Adds a borderless Link annotation over <paramref name="rect"/> on <paramref name="pageIndex"/> that
    /// opens <paramref name="url"/> (a /URI action).</summary>
    public static byte[] AddUrlLink(ReadOnlyMemory<byte> original, int pageIndex, PdfRectangle rect, string url)
    {
        ArgumentNullException.ThrowIfNull(rect);
        ArgumentNullException.ThrowIfNull(url);
        PdfLoadResult result = PdfDocument.Load(original);
        if (result.Status != PdfLoadStatus.Success || result.Document is null || result.Document.Trailer.ContainsKey("Encrypt"))
        {
            return original.ToArray();
        }

        PdfDocument document = result.Document;
        ObjectResolver resolver = document.Resolver;
        IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, document.Catalog);
        if (pageIndex < 0 || pageIndex >= pages.Count)
        {
            return original.ToArray();
        }

        PdfObjectId pageId = pages[pageIndex];
        if (resolver.GetObject(pageId) is not PdfDictionary page)
        {
            return original.ToArray();
        }

        PdfObjectId annotId = new PdfObjectId(PageEditing.NextObjectNumber(document, resolver), 0);
        // The URI is a 7-bit ASCII string (ISO 32000-1 §12.6.4.7), written byte for byte.
        PdfDictionary annot = new PdfDictionary
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName("Link"),
            ["Rect"] = new PdfArray { new PdfReal(rect.Left), new PdfReal(rect.Bottom), new PdfReal(rect.Right), new PdfReal(rect.Top) },
            ["Border"] = new PdfArray { new PdfInteger(0), new PdfInteger(0), new PdfInteger(0) },
            ["P"] = new PdfReference(pageId.Number, pageId.Generation),
            ["A"] = new PdfDictionary
            {
                ["S"] = new PdfName("URI"),
                ["URI"] = new PdfString(System.Text.Encoding.ASCII.GetBytes(url)),
            },
        };
        PdfDictionary pageCopy = PageEditing.Copy(page);
        PageEditing.AppendAnnotation(resolver, pageCopy, new PdfReference(annotId.Number, 0));
        List<IncrementalWriter.PdfUpdate> updates = new List<IncrementalWriter.PdfUpdate>
        {
            new IncrementalWriter.PdfUpdate(annotId, annot),
            new IncrementalWriter.PdfUpdate(pageId, pageCopy)
        };
        return IncrementalWriter.AppendUpdate(original, updates, document.Trailer);
    }
}
