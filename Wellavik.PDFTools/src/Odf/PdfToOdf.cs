using AlnoTo.Layout;
using AlnoTo.Layout.Office.Odf;
using Wellavik.PDFTools.PdfImport;

namespace Wellavik.PDFTools.Odf;

/// <summary>
/// PDF to ODF text document (PROD-29): <c>PdfToLayoutDocument</c> turns the PDF
/// into a layout document, then a lossy but structured
/// <see cref="FlowDocument"/> is built for <see cref="OdfWriter.Write"/>.
///
/// Text frames promote to heading levels 1–3 when their size clearly exceeds
/// the document's body size. Everything else becomes paragraphs, tables or
/// images in reading order: Y descending (PDF space: higher first), X ascending.
/// Other objects are not represented and are reported as skipped; undecodable
/// images are skipped and reported.
/// </summary>
public static class PdfToOdf
{
    /// <summary>
    /// Minimum size ratio (relative to the document's most common
    /// font size) for a text frame to count as a heading — below this, larger
    /// text is treated as an ordinary paragraph.
    /// </summary>
    private const double HeadingSizeFactor = 1.35;

    public static PdfToOdfResult Convert(ReadOnlyMemory<byte> pdf)
    {
        var layout = PdfToLayoutDocument.Convert(pdf);
        var skipped = new List<string>();
        var flow = BuildFlow(layout, skipped);
        var bytes = OdfWriter.Write(flow, out var odfSkipped);
        skipped.AddRange(odfSkipped);
        return new(bytes, new(layout.Pages.Count, skipped));
    }

    private static FlowDocument BuildFlow(LayoutDocument layout, List<string> skipped)
    {
        var flow = new FlowDocument(
            layout.Pages.Count > 0 ? layout.Pages[0].Size : PageSize.A4);
        var bodySize = EstimateBodySize(layout);

        foreach (var page in layout.Pages)
        {
            // PDF space: higher Y is nearer the top of the page — sort top-down,
            // then left-to-right for boxes that start at the same height.
            foreach (var obj in page.Objects
                .OrderByDescending(o => o.Y + o.FrameSize.Height)
                .ThenBy(o => o.X))
            {
                // Sorting keys on the top edge (Y plus height), so a tall frame that starts lower
                // can come before a short frame that sits higher.
                Emit(flow, obj, bodySize, skipped);
            }
        }

        return flow;
    }

    private static void Emit(FlowDocument flow, LayoutObject obj, double bodySize, List<string> skipped)
    {
        switch (obj)
        {
            case TextFrame text when !string.IsNullOrWhiteSpace(text.Text):
                EmitText(flow, text, bodySize);
                break;
            // Empty or whitespace-only text frames are dropped without being reported as skipped.
            case TextFrame:
                break;
            case TableFrame table:
                flow.Table(table);
                break;
            case ImageFrame image when !image.ImageBytes.IsEmpty:
                EmitImage(flow, image, skipped);
                break;
            // Image frames with empty bytes also land here and are reported under their type name.
            default:
                skipped.Add(obj.GetType().Name);
                break;
        }
    }

    private static void EmitText(FlowDocument flow, TextFrame text, double bodySize)
    {
        // A frame without a positive size takes the body size, which is below the heading
        // threshold, so it becomes a paragraph.
        var size = text.Style.FontSize > 0 ? text.Style.FontSize : bodySize;

        // Multi-line frames never become headings, whatever their size.
        if (!text.Text.Contains('\n') && size >= bodySize * HeadingSizeFactor)
        {
            var factor = size / bodySize;
            // With a body size of 10: 18 and up gives level 1, 15 up to 18 gives level 2, and 13.5
            // up to 15 gives level 3. Anything below 13.5 stays a paragraph.
            var level = factor >= 1.8 ? 1 : factor >= 1.5 ? 2 : 3;
            flow.Heading(text.Text, level);
            return;
        }

        flow.Paragraph(text.Text, new TextStyle(FontSize: size));
    }

    private static void EmitImage(FlowDocument flow, ImageFrame image, List<string> skipped)
    {
        try
        {
            // Only argument, invalid-data and not-supported exceptions are absorbed here. Any
            // other failure still ends the conversion.
            flow.Image(image.ImageBytes, image.FrameSize.Width, image.FrameSize.Height, image.Fit);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or NotSupportedException)
        {
            // A frame whose encoded bytes cannot be decoded — degrade
            // per object rather than losing the whole conversion.
            skipped.Add("Image(undecodable)");
        }
    }

    /// <summary>Most common font size across all text frames — the
    /// document's body size, used to decide heading promotion.</summary>
    private static double EstimateBodySize(LayoutDocument layout)
    {
        var sizes = new Dictionary<double, int>();
        foreach (var page in layout.Pages)
        {
            foreach (var obj in page.Objects)
            {
                if (obj is TextFrame { Text: { Length: > 0 } } text && text.Style.FontSize > 0)
                {
                    // Rounding to one decimal merges near-equal sizes, so 11.98 and 12.02 both
                    // count as 12.0.
                    var size = Math.Round(text.Style.FontSize, 1);
                    sizes[size] = sizes.TryGetValue(size, out var count) ? count + 1 : 1;
                }
            }
        }

        // Ties go to the smaller size. With no sized text, the body size defaults to 12.
        return sizes.Count == 0
            ? 12
            : sizes.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
    }
}
