using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using System.Text;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Extrahiert den Text einer Seite mit Position. Der Text wird aus denselben Content-Operationen und
/// denselben geerbten Ressourcen gelesen, die die Wiedergabe auswertet (<see cref="TextContentWalker.Walk"/>).
///
/// <para>Die Seitenbytes liefert <see cref="PageEditing.CollectContentBytes"/>.</para>
/// </summary>
public static class PageTextExtractor
{
    /// <summary>
    /// 64L &lt;&lt; 20 is 67,108,864, the limit on content operations collected for one page.
    /// </summary>
    private const long maxOperationsPerPage = 64L << 20;

    /// <summary>
    /// 128L &lt;&lt; 20 is 134,217,728 bytes (128 MiB), the default limit on a page's combined
    /// content bytes.
    /// </summary>
    private const long maxPageContentBytes = 128L << 20;

    // Relativer Zeichenabstand für "dasselbe Wort": kleiner Positionierungsabstand zwischen Buchstaben
    // bleibt unter dieser Schwelle.
    private const double wordAdvanceThreshold = 0.15;

    /// <summary>Extrahiert den Text aller Seiten einer Datei.</summary>
    public static IReadOnlyList<TextRun> Extract(ReadOnlyMemory<byte> pdf)
    {
        try
        {
            var loaded = PdfDocument.Load(pdf);
            // A document that fails to load yields no runs rather than an exception.
            if (loaded.Status != PdfLoadStatus.Success || loaded.Document is not { } document)
                return [];

            var resolver = document.Resolver;
            var catalog = document.Catalog;
            var pages = PageEditing.EnumeratePages(resolver, catalog);

            var runs = new List<TextRun>();
            for (int i = 0; i < pages.Count; i++)
            {
                // je Seite abgesichert: eine unlesbare Seite lässt die übrigen unberührt
                try { runs.AddRange(ExtractPage(document, pages[i], i)); }
                catch (Exception ex) when (IsRecoverable(ex)) { }
            }
            return runs;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            // Failures outside a single page, such as reading the page tree, also end in an empty
            // result.
            return [];
        }
    }

    /// <summary>Extrahiert den Text einer Seite.</summary>
    public static IReadOnlyList<TextRun> ExtractPage(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        try
        {
            IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(document.Resolver, document.Catalog);
            // An index outside the page range returns an empty list instead of throwing.
            if (pageIndex < 0 || pageIndex >= pages.Count)
                return [];

            return ExtractPage(document, pages[pageIndex], pageIndex);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return [];
        }
    }

    private static IReadOnlyList<TextRun> ExtractPage(PdfDocument document, PdfObjectId pageId, int pageIndex)
    {
        ObjectResolver resolver = document.Resolver;
        if (resolver.GetObject(pageId) is not PdfDictionary page)
            return [];

        byte[] contentBytes = CollectContentBytes(resolver, page);
        if (contentBytes.Length == 0)
            return [];

        IReadOnlyList<ContentOperation> operations = ContentStreamParser.Parse(contentBytes);
        PdfDictionary pageResources = PageEditing.EffectiveResources(resolver, page);
        Dictionary<string, IFontDecoder> decoders = PageFontDecoders.Build(resolver, pageResources);
        var source = new FormSourceAdapter(resolver, pageResources, decoders);

        IReadOnlyList<TextShowEvent> events = TextContentWalker.Walk(
            operations,
            PageFontDecoders.WidthSource(decoders),
            source);

        var runs = new List<TextRun>(events.Count);
        foreach (TextShowEvent ev in events)
        {
            // Events shown inside a form carry its path and use the decoders recorded for it in
            // Enter; page-level events with a null path use the page decoders.
            IReadOnlyDictionary<string, IFontDecoder> scopedDecoders = source.ResourceFonts(ev.XObjectPath) ?? decoders;
            var run = new TextRun(
                pageIndex,
                Decode(ev, scopedDecoders),
                ev.X,
                ev.Y,
                ev.FontSize,
                ev.FontResource,
                ev.OperationIndex,
                ev.AdvanceWidth,
                ev.XObjectPath,
                ev.EffectiveFontSize);

            // Ein Wort kann von PDF als mehrere benachbarte Show-Operationen aufgeteilt sein
            // (Kerning/Positionierung pro Buchstabe). Das Ergebnis darf aber kein "c omp osi ti on"
            // sein. Zusammenführen ist nur erlaubt, was dieselbe Grundlinie und dieselbe sichtbare
            // Schriftgröße hat, innerhalb derselben Content-Operation in derselben Vorlage geschrieben wurde
            // und auf einer lesbaren horizontalen Vorschub-Kette liegt.
            if (runs.Count > 0 && TryMerge(runs[^1], run) is { } merged)
                runs[^1] = merged;
            else
                runs.Add(run);
        }

        return runs;
    }

    private static TextRun? TryMerge(TextRun previous, TextRun next)
    {
        // Runs from different operations, fonts or forms never merge, and the baselines may differ
        // by at most 0.01.
        if (previous.OperationIndex != next.OperationIndex
            || previous.FontResource != next.FontResource
            || previous.XObjectPath != next.XObjectPath
            || Math.Abs(previous.Y - next.Y) > 0.01d)
        {
            return null;
        }

        double fontSize = previous.VisibleFontSize;
        // A zero or negative size is rejected because it would make the tolerance zero and the
        // division below undefined.
        if (Math.Abs(previous.VisibleFontSize - next.VisibleFontSize) > 0.001d || fontSize <= 0d)
            return null;

        double previousEnd = previous.X + (previous.AdvanceWidth * fontSize);
        double expectedNextX = previousEnd;
        // Example: X 100, AdvanceWidth 0.5 and size 12 end at 106; the next run merges only if its
        // X lies within 106 ± 1.8.
        if (Math.Abs(next.X - expectedNextX) > wordAdvanceThreshold * fontSize)
            return null;

        double nextEnd = next.X + (next.AdvanceWidth * fontSize);
        TextRun merged = previous with
        {
            Text = previous.Text + next.Text,
            AdvanceWidth = (nextEnd - previous.X) / fontSize,
        };
        return merged;
    }

    private static string Decode(TextShowEvent ev, IReadOnlyDictionary<string, IFontDecoder> decoders)
    {
        if (decoders.TryGetValue(ev.FontResource, out IFontDecoder? decoder))
        {
            try { return decoder.Decode(ev.Bytes); }
            catch (Exception ex) when (IsRecoverable(ex)) { /* fällt unten auf Fallback */ }
        }

        // kein Decoder oder Dekodierfehler: die Bytes werden als Latin-1 gelesen
        return Encoding.Latin1.GetString(ev.Bytes);
    }

    /// <summary>
    /// Liefert die Content-Bytes einer Seite mit der Standardgrenze.
    /// </summary>
    public static byte[] CollectContentBytes(ObjectResolver resolver, PdfDictionary page)
        => CollectContentBytes(resolver, page, maxPageContentBytes);

    /// <summary>Liefert die Content-Bytes einer Seite mit einer vom Aufrufer gesetzten Grenze.</summary>
    public static byte[] CollectContentBytes(ObjectResolver resolver, PdfDictionary page, long maxPageContentBytes)
        => PageEditing.CollectContentBytes(resolver, page, maxPageContentBytes, maxOperationsPerPage);

    /// <summary>
    /// Every exception except out-of-memory and stack overflow counts as recoverable, so a broken
    /// page or font falls back instead of aborting the whole extraction.
    /// </summary>
    private static bool IsRecoverable(Exception ex)
        => ex is not (OutOfMemoryException or StackOverflowException);

    /// <summary>
    /// Quelle für Form-XObjects beim Textdurchlauf: der Abstieg liegt im gemeinsamen <see cref="FormXObjectDescender"/>;
    /// hier werden je Vorlage die Schrift-Decoder gehalten, ergänzt um die der übergeordneten Ebene.
    /// </summary>
    private sealed class FormSourceAdapter : IFormXObjectSource
    {
        private readonly ObjectResolver resolver;
        private readonly FormXObjectDescender vorlage;
        private readonly Dictionary<string, IFontDecoder> pageDecoders;
        private readonly Dictionary<string, Dictionary<string, IFontDecoder>> decodersByPath =
            new(StringComparer.Ordinal);

        public FormSourceAdapter(ObjectResolver resolver, PdfDictionary pageResources,
            Dictionary<string, IFontDecoder> pageDecoders)
        {
            this.resolver = resolver;
            vorlage = new FormXObjectDescender(resolver, pageResources);
            this.pageDecoders = pageDecoders;
        }

        public IReadOnlyDictionary<string, IFontDecoder>? ResourceFonts(string? path)
            => path is not null && decodersByPath.TryGetValue(path, out var decoders) ? decoders : null;

        public FormXObjectContent? Enter(string resourceName)
        {
            if (vorlage.Enter(resourceName) is not { } form)
                return null;
            // A nested form inherits the decoders of the enclosing form; a form with no recorded
            // parent inherits the page decoders.
            Dictionary<string, IFontDecoder> parent = ParentDecoders(form.ParentPath);
            Dictionary<string, IFontDecoder> decoders = DecodersForFormResources(form.Resources, parent);
            // Kept after Leave, so ResourceFonts can still resolve a run's fonts once the walk is
            // done; entering the same path again replaces the entry.
            decodersByPath[form.Path] = decoders;
            return new FormXObjectContent(form.Operations, PageFontDecoders.WidthSource(decoders), form.Matrix,
                form.Path, form.BBox);
        }

        public void Leave() => vorlage.Leave();

        private Dictionary<string, IFontDecoder> ParentDecoders(string? path)
            => path is not null && decodersByPath.TryGetValue(path, out var decoders) ? decoders : pageDecoders;

        private Dictionary<string, IFontDecoder> DecodersForFormResources(PdfDictionary formResources,
            Dictionary<string, IFontDecoder> parentDecoders)
        {
            Dictionary<string, IFontDecoder> formDecoders = PageFontDecoders.Build(resolver, formResources);
            // A copy, so overriding names here never changes the parent's map; names compare
            // ordinally and case-sensitively.
            var merged = new Dictionary<string, IFontDecoder>(parentDecoders, StringComparer.Ordinal);
            // Schriften der Vorlage überdecken gleichnamige der übergeordneten Ebene.
            foreach ((string name, IFontDecoder decoder) in formDecoders)
                merged[name] = decoder;
            return merged;
        }
    }
}
