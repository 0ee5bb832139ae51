using AlnoTo.Layout;
using AlnoTo.Layout.Office.Odf;
using Wellavik.PDFTools.PdfImport;

namespace Wellavik.PDFTools.Odf;

/// <summary>
/// As-is pdf→odg conversion (PROD-29, no FlowDocument reflow): the
/// importer's <see cref="LayoutDocument"/> goes out 1:1 as
/// <see cref="OdgWriter.Write"/> encodes it.
/// </summary>
public static class PdfToOdg
{
    public static PdfToOdgResult Convert(ReadOnlyMemory<byte> pdf)
    {
        var layout = PdfToLayoutDocument.Convert(pdf);
        var bytes = OdgWriter.Write(layout, out var skipped);
        // The writer's skipped entries are copied into a new list, and the page count comes from
        // the imported layout.
        return new(bytes, new(layout.Pages.Count, [.. skipped]));
    }
}
