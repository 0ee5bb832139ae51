/*
 * Drives a FlowDocument through the multi-pass build a report needs, then checks the recorded
 * pages. Three probe passes feed heading pages back into the contents list. A fourth pass collects
 * footnotes per page. The final pass draws those notes, the header and the page numbers through
 * the recording host while collecting index entries. Each BuildDocument call rebuilds from the
 * flow, so fields set on the flow before a build decide what that build prints.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Tests;

public class FlowReportTests
{
    [Fact]
    public void Report_is_paginated_with_contents_table_list_footnote_index_and_page_numbers()
    {
        var flow = new FlowDocument(PageSize.A6);
        flow.TableOfContents();
        flow.Heading("Einleitung", 1);
        for (int i = 0; i < 12; i++) flow.Paragraph($"Absatz {i} mit etwas Text, damit die Seite voll wird.");
        flow.AddIndexEntry("Register");
        flow.Footnote("Mit Fussnote", "Der Fussnotentext.");
        var tafel = new TableFrame([80, 80]);
        tafel.AddRow(TableCell.Text("Jahr"), TableCell.Text("Umsatz"));
        flow.Table(tafel);
        flow.List(["eins", "zwei"], ListMarker.Decimal);
        flow.Heading("Schluss", 1);
        flow.Header((zf, seite, anzahl) => zf.DrawText("Kopf", 20, 400, StandardFont.Helvetica, 8, null));
        flow.PageNumbers("S. {page}/{total}");

        // Settle the contents-list pages, collect the footnotes, then the final pass.
        var seiten = new Dictionary<string, int>(StringComparer.Ordinal);
        // Runs exactly three rounds, with no check that the map stopped changing. Each round
        // prints the contents list with the pages found in the round before, starting empty,
        // because the list's own length can move the headings.
        for (int n = 0; n < 3; n++)
        {
            flow._tocPages = seiten;
            var probe = flow.BuildDocument(out var probeNach, out _);
            var ueberschriften = new OutlineCollector();
            probe.Durchlaufe(new Aufzeichnung(probe.Fonts), out _, probeNach, null, headingPages: ueberschriften);
            seiten = FlowDocument.FirstOccurrencePages(ueberschriften.FlatEntries());
        }
        flow._tocPages = seiten;
        // This build uses the settled contents pages. Running it fills the footnote collector,
        // whose per-page groups the final pass needs to place the notes.
        var erster = flow.BuildDocument(out var nach1, out _);
        var fussnoten = new FootnoteCollector();
        erster.Durchlaufe(new Aufzeichnung(erster.Fonts), out _, nach1, null, footnotes: fussnoten);
        var dokument = flow.BuildDocument(out var nach2, out _);
        var ausgabe = new Aufzeichnung(dokument.Fonts);
        var index = new IndexCollector();
        // The recording host calls the composed after-page action once per page with its index and
        // the page count, so headers and "S. i/n" can use the final total.
        dokument.Durchlaufe(ausgabe, out var report, flow.ComposeFootnotePostPass(nach2, fussnoten.ByPage()), index);

        var texte = Aufzeichnung.Texte(ausgabe.Szenen);
        int anzahl = texte.Count;
        Assert.True(anzahl >= 2);
        Assert.Empty(report.Overflows);
        Assert.Equal("Inhalt", texte[0][0]);
        // FirstOccurrencePages yields zero-based indexes. The page that holds "Schluss" but not
        // the contents title must therefore equal the settled entry.
        Assert.Equal(seiten["Schluss"], texte.FindIndex(t => t.Contains("Schluss") && !t.Contains("Inhalt")));
        for (int i = 0; i < anzahl; i++)
        {
            Assert.Contains($"S. {i + 1}/{anzahl}", texte[i]);
            Assert.Contains("Kopf", texte[i]);
        }
        Assert.Contains(texte.SelectMany(t => t), t => t.Contains("Der Fussnotentext."));
        Assert.Contains("Umsatz", texte.SelectMany(t => t));
        Assert.Contains("2.", texte.SelectMany(t => t));
        // Index pages are formatted one-based, so page 0 prints as "1".
        var register = index.Build(p => (p + 1).ToString(), p => 0);
        Assert.Equal("Register", Assert.Single(register.Entries).Text);
    }
}
