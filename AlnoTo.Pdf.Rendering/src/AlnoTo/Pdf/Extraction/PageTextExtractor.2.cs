using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Gewinnt die sichtbaren, ausgabefolge-sortierten <see cref="TextRun"/>s aus den
/// Inhaltsströmen echter Seiten. Reines Lesen: das Originaldokument wird nie verändert.
///
/// Für jede Seite werden die Schriftdekoder aus ihren Ressourcen aufgebaut und der
/// Inhaltsstrom von einem <see cref="TextContentWalker"/> durchlaufen. Jeder Show-Befehl
/// wird über den Dekoder seiner Schrift dekodiert; Form-XObjects bringen ihre eigenen
/// Schriften mit. Unmittelbar aneinander anschliessende Stücke derselben Operation werden
/// zu einem Lauf zusammengefasst.
/// </summary>
public static class PageTextExtractor
{
    /// <summary>
    /// Decoded-stream cap per stream object, handed on to PageEditing.CollectContentBytes together
    /// with the page total, so that one page cannot claim unbounded memory.
    /// </summary>
    private const long MaxDecodedBytesPerStream = 64L * 1024 * 1024; // 64 MiB je Stream
    private const long MaxPageContentBytes      = 128L * 1024 * 1024; // 128 MiB je Seite
    /// <summary>
    /// Join tolerance as a fraction of the visible font size: at size 10, pieces up to 1.5 units
    /// apart (gap or overlap) still become one run.
    /// </summary>
    private const double KerningGrenze = 0.15;

    /// <summary>
    /// Alle sichtbaren Textläufe des Dokuments in Ausgabefolge (Seite, dann Reihenfolge
    /// im jeweiligen Inhaltsstrom). Lassen sich Dokument oder einzelne Seiten nicht lesen,
    /// werden sie übersprungen (liefert bei gar keinem lesbaren Text eine leere Liste).
    /// </summary>
    public static IReadOnlyList<TextRun> Extract(ReadOnlyMemory<byte> pdf)
    {
        // Failures while loading the document or enumerating its pages yield an empty list instead
        // of an exception.
        try
        {
            var load = PdfDocument.Load(pdf);
            if (load.Status != PdfLoadStatus.Success || load.Document is not { } document)
                return [];

            var pageIds = PageEditing.EnumeratePages(document.Resolver, document.Catalog);
            var runs = new List<TextRun>();
            for (var pageIndex = 0; pageIndex < pageIds.Count; pageIndex++)
            {
                // Each page has its own guard, so runs already collected from earlier pages
                // survive a failing page.
                try
                { runs.AddRange(ExtractPageCore(document, pageIds[pageIndex], pageIndex)); }
                catch (Exception exception) when (IsRecoverable(exception))
                {
                    // Eine unlesbare Seite überspringen; der Rest des Dokuments bleibt erhalten.
                }
            }
            return runs;
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return [];
        }
    }

    /// <summary>
    /// Die sichtbaren Textläufe EINER Seite (0-basiert). Liegt der Index außerhalb der
    /// Seitenzahl oder ist die Seite unlesbar, ist das Ergebnis leer.
    /// </summary>
    public static IReadOnlyList<TextRun> ExtractPage(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        try
        {
            var pageIds = PageEditing.EnumeratePages(document.Resolver, document.Catalog);
            // An out-of-range index gives an empty result rather than an exception.
            if (pageIndex < 0 || pageIndex >= pageIds.Count) return [];
            return ExtractPageCore(document, pageIds[pageIndex], pageIndex);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return [];
        }
    }

    /// <summary>Extrahiert eine Seite über ihren Indexeintrag im geöffneten Dokument.</summary>
    private static IReadOnlyList<TextRun> ExtractPageCore(PdfDocument document, PdfObjectId pageId, int pageIndex)
    {
        var resolver = document.Resolver;
        // A page entry that does not resolve to a dictionary has no text.
        if (resolver.GetObject(pageId) is not PdfDictionary page) return [];

        var contentBytes = CollectContentBytes(resolver, page);
        if (contentBytes.Length == 0) return [];

        var operations     = ContentStreamParser.Parse(contentBytes);
        var pageResources  = PageEditing.EffectiveResources(resolver, page);
        var pageDecoders   = PageFontDecoders.Build(resolver, pageResources);
        var formSource     = new FormXObjectSource(resolver, pageResources, pageDecoders);
        // The walker measures page-level shows with the page decoders; forms supply their own
        // width source when they are entered.
        var events         = TextContentWalker.Walk(operations, PageFontDecoders.WidthSource(pageDecoders), formSource);

        var runs = new List<TextRun>(events.Count);
        foreach (var show in events)
        {
            // Vollständiger Form-Pfad ⇒ genau die Schriften, die an dieser Stelle gelten.
            var activeDecoders = formSource.DecodersFor(show.XObjectPath) ?? pageDecoders;
            var run = new TextRun(
                pageIndex,
                DecodeShow(show, activeDecoders),
                show.X,
                show.Y,
                show.FontSize,
                show.FontResource,
                show.OperationIndex,
                show.AdvanceWidth,
                show.XObjectPath,
                show.EffectiveFontSize);

            // Schliesst das Stück lückenlos an den vorigen Lauf derselben Operation,
            // derselben Schrift, desselben Form-Pfads und derselben Zeile an, wird es
            // an diesen angehängt; sonst beginnt ein neuer Lauf.
            if (runs.Count > 0 && Anschluss(runs[^1], run) is { } zusammen)
                runs[^1] = zusammen;
            else
                runs.Add(run);
        }
        return runs;
    }

    /// <summary>
    /// Gemeinsamer Lauf zweier Show-Ergebnisse einer Operation — oder <c>null</c>, wo ein
    /// Trenner ihr Band unterbricht. Schwelle wie beim Glyphen­abstand (0,15 Em).
    /// </summary>
    private static TextRun? Anschluss(TextRun vorher, TextRun danach)
    {
        // Only pieces of the same operation, font, form path, baseline and visible size may join.
        // A size of zero or below is rejected because the merged width is divided by it.
        if (vorher.OperationIndex != danach.OperationIndex ||
            vorher.FontResource != danach.FontResource ||
            vorher.XObjectPath != danach.XObjectPath ||
            Math.Abs(vorher.Y - danach.Y) > 0.01 ||
            Math.Abs(vorher.VisibleFontSize - danach.VisibleFontSize) > 0.001 ||
            vorher.VisibleFontSize <= 0)
        {
            return null;
        }

        // Beide Läufe haben dieselbe sichtbare Schriftgröße; sie rechnet die Advance-Breiten
        // in Benutzerraum-Einheiten um.
        var size = vorher.VisibleFontSize;
        // AdvanceWidth is per unit of font size. For example, X 100, width 2.5 and size 10 end at
        // 125, so a next piece at 126 joins and one at 127 does not.
        var vorherEnde = vorher.X + vorher.AdvanceWidth * size;
        if (Math.Abs(danach.X - vorherEnde) > KerningGrenze * size) return null;

        // Advance des Vorherigen über Ende des Nachfolgenden bis zu dessen eigenem Rand.
        var nachEnde = danach.X + danach.AdvanceWidth * size;
        // The merged width goes back into size units, so later comparisons still work: 100 to an
        // end of 136 at size 10 gives 3.6.
        return vorher with
        {
            Text = vorher.Text + danach.Text,
            AdvanceWidth = (nachEnde - vorher.X) / size
        };
    }

    /// <summary>Dekodiert einen einzelnen Show-Befehl über den Dekoder seiner Schrift; fällt auf Latin-1 zurück.</summary>
    private static string DecodeShow(TextShowEvent show, IReadOnlyDictionary<string, IFontDecoder> decoders)
    {
        // An unknown font resource or a failing decoder falls back to Latin-1, so every byte still
        // yields one character instead of the show being lost.
        if (decoders.TryGetValue(show.FontResource, out var decoder))
        {
            try { return decoder.Decode(show.Bytes); }
            catch (Exception exception) when (IsRecoverable(exception)) { }
        }
        return System.Text.Encoding.Latin1.GetString(show.Bytes);
    }

    /// <summary>
    /// Sammelt den vollständigen (ggf. zusammengesetzten) Inhaltsstrom einer Seite mit
    /// denselben Begrenzungen wie das Zeichnen: höchstens eine dekodierte Streamgröße je
    /// Stream-Objekt plus eine Gesamtgrenze für die Seite.
    /// </summary>
    public static byte[] CollectContentBytes(ObjectResolver resolver, PdfDictionary page)
        => CollectContentBytes(resolver, page, MaxPageContentBytes);

    /// <summary>
    /// Begrenzte Fassung von <see cref="CollectContentBytes(ObjectResolver, PdfDictionary)"/>.
    /// </summary>
    public static byte[] CollectContentBytes(ObjectResolver resolver, PdfDictionary page, long maxPageContentBytes)
        => PageEditing.CollectContentBytes(resolver, page, maxPageContentBytes, MaxDecodedBytesPerStream);

    /// <summary>
    /// Out-of-memory is never swallowed; every other exception counts as unreadable input.
    /// </summary>
    private static bool IsRecoverable(Exception exception)
        => exception is not (OutOfMemoryException or StackOverflowException);

    /// <summary>
    /// Beschafft Form-XObjects beim Abstieg: Auflösung über den Resolver, die Ressourcen-
    /// Kette wächst mit dem Abstieg. Dadurch liest der Durchlauf die Schrift einer Form aus
    /// ihrer eigenen Ressourcengruppe. Form-eigene Schriften werden unter dem Pfad der Form
    /// gehalten; der Rest wird über den vom Walker durchgereichten Pfad aufgelöst.
    /// </summary>
    private sealed class FormXObjectSource(
        ObjectResolver resolver,
        PdfDictionary pageResources,
        Dictionary<string, IFontDecoder> pageDecoders) : IFormXObjectSource
    {
        private readonly ObjectResolver _resolver = resolver;
        /// <summary>
        /// The descender holds the growing resource chain, so every Enter that returns content must
        /// be paired with one Leave.
        /// </summary>
        private readonly FormXObjectDescender _descender = new(resolver, pageResources);

        /// <summary>
        /// Keys are complete form paths compared exactly.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, IFontDecoder>> _byPath
            = new(StringComparer.Ordinal);

        /// <summary>
        /// Dekoder-Karte für einen vollständigen Form-Pfad. <c>null</c> für keinen oder einen
        /// unbekannten Pfad; dann gelten die Schriften der Seite.
        /// </summary>
        public IReadOnlyDictionary<string, IFontDecoder>? DecodersFor(string? path)
            => path is not null && _byPath.TryGetValue(path, out var decoders) ? decoders : null;

        public FormXObjectContent? Enter(string resourceName)
        {
            if (_descender.Enter(resourceName) is not { } step) return null;

            // Die geerbten Dekoder stammen aus der Karte der umgebenden Ebene:
            // Schriften, die die Form nicht selbst nennt, entstehen nicht doppelt.
            var decoders = BuildScopedDecoders(step.Resources, DecodersOf(step.ParentPath));
            // Stored under the full path, so DecodersFor finds it for events carrying this path.
            // Entering the same path again replaces the earlier map.
            _byPath[step.Path] = decoders;
            return new FormXObjectContent(
                step.Operations, PageFontDecoders.WidthSource(decoders),
                step.Matrix, step.Path, step.BBox);
        }

        public void Leave() => _descender.Leave();

        /// <summary>
        /// A null or unknown parent path means the form sits directly on the page.
        /// </summary>
        private Dictionary<string, IFontDecoder> DecodersOf(string? path)
            => path is not null && _byPath.TryGetValue(path, out var decoders)
                ? decoders : pageDecoders;

        /// <summary>
        /// Schriften einer Ressourcengruppe, ergänzt um die Schriften der umgebenden Ebenen,
        /// die sie nicht selbst nennt. Dadurch endet die Seitenschrift nicht beim Eintritt einer
        /// Form.
        /// </summary>
        private Dictionary<string, IFontDecoder> BuildScopedDecoders(
            PdfDictionary? formResources, Dictionary<string, IFontDecoder> inherited)
        {
            var own = PageFontDecoders.Build(_resolver, formResources);
            // A copy, so the parent's map stays unchanged; names the form defines itself override
            // inherited ones.
            var scoped = new Dictionary<string, IFontDecoder>(inherited, StringComparer.Ordinal);
            foreach (var (name, decoder) in own) scoped[name] = decoder;
            return scoped;
        }
    }
}
