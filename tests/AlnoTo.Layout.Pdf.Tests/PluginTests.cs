/*
 * Checks the two plug-in registries: a post-processing step applied to the bytes
 * LayoutDocument.Render produces, and an extra preflight check called per page by Preflight. Each
 * plug-in compares by reference with the document or page it was made for and returns or adds
 * nothing for any other. A plug-in left registered therefore does not affect documents built by
 * other tests.
 */
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf.Tests;

public class PluginTests
{
    private sealed class Nachsatz(LayoutDocument eigenes) : ILayoutPdfNachbearbeitung
    {
        public byte[] Bearbeite(byte[] pdf, LayoutDocument dokument) =>
            ReferenceEquals(dokument, eigenes) ? [.. pdf, .. "%Nachsatz\n"u8.ToArray()] : pdf;
    }

    private sealed class SeitenPruefung(PageCanvas eigene) : IPdfPreflightPruefung
    {
        public void Pruefe(int seitenIndex, PageCanvas seite, ICollection<PreflightIssue> befunde)
        {
            if (ReferenceEquals(seite, eigene))
                befunde.Add(new PreflightIssue(PreflightSeverity.Info, "HAUSREGEL", "Seite " + (seitenIndex + 1), seitenIndex, null));
        }
    }

    [Fact]
    public void Registered_post_processing_runs_on_the_rendered_layout_pdf()
    {
        var doc = new LayoutDocument();
        doc.AddPage(PageSize.A5);
        LayoutPdfNachbearbeitungen.Melde(new Nachsatz(doc));

        byte[] pdf = doc.Render();

        // The marker at the very end shows that the step ran on the fully written bytes.
        Assert.EndsWith("%Nachsatz\n", System.Text.Encoding.ASCII.GetString(pdf));
    }

    [Fact]
    public void Registered_preflight_check_runs_over_each_page()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4);
        PageCanvas second = builder.AddPage(PageSize.A4);
        PdfPreflightPruefungen.Melde(new SeitenPruefung(second));

        PreflightReport report = builder.Preflight();

        PreflightIssue issue = Assert.Single(report.Issues, i => i.Code == "HAUSREGEL");
        // PageIndex is zero-based, so the check fires only for the second page, and the label it
        // builds reads "Seite 2".
        Assert.Equal(1, issue.PageIndex);
    }
}
