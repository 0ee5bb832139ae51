/*
 * Renders a FlowSectionDocument to PDF by laying it out, rendering the layout, and then stamping
 * per-section running headers and footers. Stamp builds per-page tables of section index, logical
 * page number and page total, plus each section's first physical page. It hands six zone marker
 * strings to HeaderFooterStamper as templates. The Expand callback maps each marker back to its
 * zone through ZoneNames, fetches the section's text for that page and fills in the placeholders.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Text;
using Wellavik.PDFTools.Editing;


namespace Wellavik.PDFTools.Layout;


/// <summary>Verbindet fortlaufende Abschnitte mit physischem Seitenlayout und nachgelagerter PDF-Bearbeitung.</summary>
public static class FlowSectionDocumentPdf
{
    /// <summary>
    /// Keyed by the same Marker function the templates use, so every marker string passed to the
    /// stamper resolves back to exactly one zone.
    /// </summary>
    private static readonly Dictionary<string, FlowSectionZone> ZoneNames =
        Enum.GetValues<FlowSectionZone>()
            .ToDictionary(Marker, z => z, StringComparer.Ordinal);

    /// <summary>Erstellt die PDF-Bytes des Fließsatzes einschließlich Abschnitts-Kolumnentiteln und zonenbezogener Paginierungsmarken.</summary>
    public static byte[] Build(this FlowSectionDocument doc)
    {
        var pdf = doc.ToLayout();
        var bytes = LayoutDocumentPdf.Render(pdf);
        return Stamp(doc, bytes, pdf.Sections.ToArray());
    }


    private static byte[] Stamp(
        FlowSectionDocument doc,
        byte[] pdf,
        IReadOnlyList<FlowSectionRange> ranges)
    {
        // If no section has a non-empty running text variant, the rendered bytes are returned
        // unstamped.
        if (!ranges.Any(r =>
            r.Section.RunningText is { IsEmpty: false }
            || r.Section.FirstPageRunningText is { IsEmpty: false }
            || r.Section.EvenPageRunningText is { IsEmpty: false }))
        {
            return pdf;
        }

        var abschnittJeSeite = new List<int>();
        var abschnittBeginnSeite = new List<int>();
        var nummerJeSeite = new List<int>();
        var gesamtJeSeite = new List<int>();
        var naechsteNummer = 1;
        var physischeSeite = 0;
        for (var sektion = 0; sektion < ranges.Count; sektion++)
        {
            // Recorded before the section's pages are counted, so this list is indexed by section,
            // while the other three lists are indexed by physical page.
            abschnittBeginnSeite.Add(physischeSeite);
            var range = ranges[sektion];
            var section = range.Section;
            // Without a restart, numbering continues from the previous section. For example, with
            // sections of 3 and 2 pages where the second restarts at 1, the numbers are 1,2,3,1,2.
            if (section.RestartPageNumbering)
            {
                naechsteNummer = section.StartPageNumber;
            }
            for (var lokaleSeite = 0; lokaleSeite < range.PageCount; lokaleSeite++)
            {
                abschnittJeSeite.Add(sektion);
                nummerJeSeite.Add(naechsteNummer++);
                // A restarting section uses its own page count as the total; 0 marks pages that
                // later receive the document total. In the example above, the totals become
                // 5,5,5,2,2.
                gesamtJeSeite.Add(section.RestartPageNumbering ? range.PageCount : 0);
                physischeSeite++;
            }
        }
        var physischeGesamtzahl = physischeSeite;
        for (var i = 0; i < gesamtJeSeite.Count; i++)
        {
            if (gesamtJeSeite[i] == 0)
            {
                gesamtJeSeite[i] = physischeGesamtzahl;
            }
        }
        var linksMarker = Marker(FlowSectionZone.HeaderLeft);
        var mitteMarker = Marker(FlowSectionZone.HeaderCenter);
        var rechtsMarker = Marker(FlowSectionZone.HeaderRight);
        var obenMarker = Marker(FlowSectionZone.FooterLeft);
        var untenMarker = Marker(FlowSectionZone.FooterCenter);
        var innenMarker = Marker(FlowSectionZone.FooterRight);
        var kolumnentitelGroesse = doc.RunningTextFontSize;
        var offset = doc.RunningTextMargin;
        var schrift = StandardFont.Helvetica;
        var logischerStart = 1;
        var logischerOffset = 0;
        string Expand(int pageIndex, string template)
        {
            // Pages outside the computed ranges and templates that are not known markers expand to
            // an empty string, leaving that zone blank.
            if (pageIndex < 0 || pageIndex >= abschnittJeSeite.Count || !ZoneNames.TryGetValue(template, out var zone))
            {
                return string.Empty;
            }
            var sectionIndex = abschnittJeSeite[pageIndex];
            // A null result from RunningTextFor or Zone yields empty text.
            var text = ranges[sectionIndex].Section.RunningTextFor(pageIndex, abschnittBeginnSeite[sectionIndex])?.Zone(zone) ?? string.Empty;
            // {pages} and {total} both insert the page total. Invariant culture keeps digits
            // unlocalized, and "{page}" never matches inside "{pages}" because it requires the
            // closing brace.
            return text
                .Replace("{page}", nummerJeSeite[pageIndex].ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
                .Replace("{pages}", gesamtJeSeite[pageIndex].ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
                .Replace("{total}", gesamtJeSeite[pageIndex].ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
        var options = new HeaderFooterOptions(
            linksMarker, mitteMarker, rechtsMarker, obenMarker, untenMarker, innenMarker,
            kolumnentitelGroesse, offset, schrift,
            null, logischerStart, logischerOffset, null, null, null, null,
            Expand);
        return HeaderFooterStamper.Stamp(pdf, options);
    }

    /// <summary>
    /// A marker is the zone's enum name behind a U+0001 prefix.
    /// </summary>
    private static string Marker(FlowSectionZone zone) => "\u0001abschnitt-" + zone;
}
