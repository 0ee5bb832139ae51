/*
 * Rebuilds a tagged PDF as a FlowDocument by walking its structure tree from the root. Lauf maps
 * each element's standard role to a heading, paragraph, list or tab-separated table row. It
 * collects an element's text by looking up its marked-content IDs in per-page text maps extracted
 * beforehand. Grouping roles are descended, while figures and artifacts are dropped. The result
 * counts only if at least one block was written; the catalog's /Lang then switches on tagging.
 */
using AlnoTo.Pdf;
using System.Text;
using AlnoTo.Layout;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>
/// Getaggtes PDF → Fließtext: der Strukturbaum (/StructTreeRoot) gibt Reihenfolge und Rolle (Überschrift,
/// Absatz, Liste, Tabelle), der Text jeder markierten Inhaltsfolge kommt aus <see cref="TaggedContentExtractor"/>.
/// </summary>
public static class TaggedPdfImport
{
    /// <summary>
    /// Depth limit shared by the descent in Kinder and in Sammeln. It also ends recursion on a tree
    /// whose elements refer back to each other.
    /// </summary>
    private const int MaxTiefe = 100;

    /// <summary>Inline-Rollen: ihr Text gehört zum umgebenden Block.</summary>
    private static readonly HashSet<string> Inline = new(StringComparer.Ordinal)
    {
        "Span", "Link", "Quote", "Note", "Reference", "BibEntry", "Code", "Annot", "Ruby", "Warichu", "Lbl", "Em", "Strong", "Sub",
    };

    /// <summary>Baut den Fließtext aus dem Strukturbaum; <c>false</c>, wenn das PDF keinen Baum mit Text trägt.</summary>
    public static bool TryBuildFlowDocument(ReadOnlyMemory<byte> pdf, out FlowDocument document, out int pages)
    {
        // Both out values are set before any early return. On false the caller still gets an empty
        // A4 document and, once pages are enumerated, the page count.
        document = new FlowDocument(PageSize.A4);
        pages = 0;
        PdfLoadResult result = PdfDocument.Load(pdf);
        if (!((result.Status == PdfLoadStatus.Success || result.Status == PdfLoadStatus.Repaired) && result.Document is { } source))
            return false;
        IReadOnlyList<PdfObjectId> seiten = PageEditing.EnumeratePages(source.Resolver, source.Catalog);
        pages = seiten.Count;
        if (source.Resolver.Resolve(source.Catalog["StructTreeRoot"]!) is not PdfDictionary wurzel) return false;

        Lauf lauf = new(source, seiten, TaggedContentExtractor.ExtractPerPage(source), document);
        lauf.Kinder(wurzel, null, 0);
        // Every write to the document increments Bloecke, so zero means nothing was added and the
        // document is still empty.
        if (lauf.Bloecke == 0) return false;
        if (source.Resolver.Resolve(source.Catalog["Lang"]!) is PdfString lang && PdfText.DecodeString(lang.Bytes) is { Length: > 0 } sprache)
            document.EnableTagging(sprache);
        return true;
    }

    private sealed class Lauf(PdfDocument source, IReadOnlyList<PdfObjectId> seiten,
        Dictionary<int, Dictionary<int, string>> texte, FlowDocument document)
    {
        public int Bloecke { get; private set; }

        /// <summary>
        /// /K may be an array or a single kid, and an element's /Pg overrides the page inherited
        /// from its parent. Kids that are not structure elements with /S, such as bare MCIDs, are
        /// ignored here; their text is picked up only through Text.
        /// </summary>
        public void Kinder(PdfDictionary element, PdfObject? seite, int tiefe)
        {
            if (tiefe > MaxTiefe) return;
            seite = element["Pg"] ?? seite;
            PdfObject? k = source.Resolver.Resolve(element["K"]!);
            IEnumerable<PdfObject> kinder = k is PdfArray array ? array : element["K"] is { } einzel ? [einzel] : [];
            foreach (PdfObject kind in kinder)
                if (source.Resolver.Resolve(kind) is PdfDictionary d && Rolle(d) is { } rolle)
                    Element(d, rolle, seite, tiefe + 1);
        }

        private void Element(PdfDictionary element, string rolle, PdfObject? seite, int tiefe)
        {
            switch (rolle)
            {
                case "H" or "H1" or "H2" or "H3" or "H4" or "H5" or "H6":
                    // The level comes from the digit of H1 to H6, e.g. "H3" gives '3' - '0' = 3. A
                    // plain "H" gives level 1.
                    Block(Text(element, seite, tiefe), t => document.Heading(t, rolle.Length == 2 ? rolle[1] - '0' : 1));
                    break;
                case "P" or "Caption" or "BlockQuote" or "TOCI" or "Index":
                    Block(Text(element, seite, tiefe), t => document.Paragraph(t));
                    break;
                case "L":
                    List<string> punkte = [];
                    // Only LI children count. Each item's whole subtree, including a nested list,
                    // is flattened into one string, and empty items are dropped.
                    foreach (PdfDictionary li in Unterelemente(element).Where(e => Rolle(e) == "LI"))
                        if (Text(li, element["Pg"] ?? seite, tiefe) is { Length: > 0 } t) punkte.Add(t);
                    if (punkte.Count > 0) { document.List(punkte); Bloecke++; }
                    break;
                case "TR":
                    // A table row becomes one paragraph with its cells separated by tabs.
                    string zeile = string.Join('\t', Unterelemente(element).Select(z => Text(z, element["Pg"] ?? seite, tiefe)));
                    Block(zeile.Trim('\t'), t => document.Paragraph(t));
                    break;
                case "Artifact" or "Figure" or "Formula" or "Form":
                    break;
                default:
                    // An inline role met at block level becomes its own paragraph. Any other role,
                    // such as Document, Sect or Table, is walked as a container.
                    if (Inline.Contains(rolle)) Block(Text(element, seite, tiefe), t => document.Paragraph(t));
                    else Kinder(element, seite, tiefe);
                    break;
            }
        }

        private void Block(string text, Action<string> schreiben)
        {
            text = text.Trim();
            if (text.Length == 0) return;
            schreiben(text);
            Bloecke++;
        }

        private IEnumerable<PdfDictionary> Unterelemente(PdfDictionary element)
        {
            PdfObject? k = source.Resolver.Resolve(element["K"]!);
            IEnumerable<PdfObject> kinder = k is PdfArray array ? array : element["K"] is { } einzel ? [einzel] : [];
            foreach (PdfObject kind in kinder)
                if (source.Resolver.Resolve(kind) is PdfDictionary d && Rolle(d) is not null) yield return d;
        }

        /// <summary>Der Text eines Elements: seine markierten Inhaltsfolgen und die seiner Unterelemente in Baumreihenfolge.</summary>
        private string Text(PdfDictionary element, PdfObject? seite, int tiefe)
        {
            StringBuilder text = new();
            Sammeln(element, element["Pg"] ?? seite, text, tiefe);
            return text.ToString();
        }

        private void Sammeln(PdfDictionary element, PdfObject? seite, StringBuilder text, int tiefe)
        {
            if (tiefe > MaxTiefe) return;
            PdfObject? k = source.Resolver.Resolve(element["K"]!);
            IEnumerable<PdfObject> kinder = k is PdfArray array ? array : element["K"] is { } einzel ? [einzel] : [];
            foreach (PdfObject kind in kinder)
            {
                // Three kinds of kid add text: an integer MCID on the current page, an MCR
                // dictionary with its own optional /Pg, and a nested structure element other than
                // Artifact, gathered recursively.
                PdfObject? wert = source.Resolver.Resolve(kind);
                if (wert is PdfInteger mcid) Anhaengen(seite, mcid.Value, text);
                else if (wert is PdfDictionary d && d["Type"] is PdfName { Value: "MCR" } && d["MCID"] is PdfInteger m)
                    Anhaengen(d["Pg"] ?? seite, m.Value, text);
                else if (wert is PdfDictionary e && Rolle(e) is { } r && r != "Artifact")
                {
                    // Block-level kids are separated by a space, but inline kids join directly.
                    // Span "Hel" followed by Span "lo" gives "Hello", while two P kids give "Hel
                    // lo".
                    if (text.Length > 0 && !Inline.Contains(r) && text[^1] != ' ') text.Append(' ');
                    Sammeln(e, e["Pg"] ?? seite, text, tiefe + 1);
                }
            }
        }

        private void Anhaengen(PdfObject? seite, long mcid, StringBuilder text)
        {
            // The page must be an indirect reference. It is matched to a page index by object
            // number alone, through a linear scan. Unknown pages or MCIDs add nothing.
            if (seite is not PdfReference verweis) return;
            int index = -1;
            for (int i = 0; i < seiten.Count; i++)
                if (seiten[i].Number == verweis.Id.Number) { index = i; break; }
            if (index >= 0 && texte.TryGetValue(index, out var jeMcid) && jeMcid.TryGetValue((int)mcid, out string? stueck))
                text.Append(stueck);
        }

        /// <summary>Die Standardrolle eines Strukturelements (über die RoleMap); null, wenn es keines ist.</summary>
        private string? Rolle(PdfDictionary element)
        {
            if (element["S"] is not PdfName s) return null;
            string rolle = s.Value;
            if (source.Resolver.Resolve(source.Catalog["StructTreeRoot"]!) is PdfDictionary wurzel
                && source.Resolver.Resolve(wurzel["RoleMap"]!) is PdfDictionary rollen)
            {
                // Follows RoleMap chains for up to 10 steps and stops early when a name maps to
                // itself. A cycle ends after 10 steps on whatever name was reached.
                for (int i = 0; i < 10 && rollen[rolle] is PdfName ziel && ziel.Value != rolle; i++) rolle = ziel.Value;
            }
            return rolle;
        }
    }
}
