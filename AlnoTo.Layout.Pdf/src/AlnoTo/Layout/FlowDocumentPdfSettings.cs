using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;

namespace AlnoTo.Layout
{
    /// <summary>PDF-Einstellungen einer <see cref="FlowDocument"/>, je Dokument bei Bedarf angelegt.</summary>
    internal sealed class FlowDocumentPdfSettings
    {
        /// <summary>Einstellungen je Dokument in der Attached-Map.</summary>
        private static readonly ConditionalWeakTable<FlowDocument, FlowDocumentPdfSettings> _settings = new ConditionalWeakTable<FlowDocument, FlowDocumentPdfSettings>();

        /// <summary>Das Besitzer-Dokument.</summary>
        private readonly FlowDocument _document;

        private PdfPageMode _pageMode;

        private PageLayout _layout;

        private ViewerPreferences _viewerPreferences;

        /// <summary>Schalter fuer das Flate-Komprimieren, Standard <see langword="true"/>.</summary>
        private bool _compressStreams = true;

        private PdfFont _formFieldFont;

        private bool _formFieldsNeedAppearances;

        /// <summary>Reihenfolge der Feldberechnung.</summary>
        private readonly IList<string> _fieldCalculationOrder = new List<string>();

        private bool _includeXmpMetadata;

        private string _xmpMetadata;

        private OutputIntent _outputIntent;

        private IntendedColorSpace _intendedColorSpace;

        /// <summary>Niedrigste akzeptierte Rasteraufloesung in dpi.</summary>
        private double _minimumImageDpi = 300;

        /// <summary>Hoechste akzeptierte Rasteraufloesung in dpi.</summary>
        private double _maximumImageDpi = 450;

        private PdfXVersion? _pdfXConformance;

        private string _pdfAPart;

        private string _pdfAConformance;

        private string _pdfUaPart;

        private PdfXInfoKeyMode _pdfXInfoKey;

        private bool? _trapped;

        /// <summary>Erzeugt die Einstellungen fuer <paramref name="document"/> und meldet die Uebergabe an das Layout an.</summary>
        /// <param name="document">Das Besitzer-Dokument.</param>
        private FlowDocumentPdfSettings(FlowDocument document)
        {
            _document = document;
            // The settings are not pushed at once. ApplyTo is queued with the document and runs
            // later for a layout document, so it reads the property values current at that time,
            // not those at creation.
            document._deferredDocumentCalls.Add(ApplyTo);
        }

        /// <summary>Uebergibt die Einstellungen an das neu erzeugte <see cref="LayoutDocument"/>.</summary>
        /// <param name="layoutDocument">Das neu erzeugte Layout-Dokument.</param>
        private void ApplyTo(LayoutDocument layoutDocument)
        {
            layoutDocument.PageMode = PageMode;
            layoutDocument.Layout = Layout;
            layoutDocument.ViewerPreferences = ViewerPreferences;
            layoutDocument.CompressStreams = CompressStreams;
            layoutDocument.FormFieldFont = FormFieldFont;
            layoutDocument.FormFieldsNeedAppearances = FormFieldsNeedAppearances;
            layoutDocument.IncludeXmpMetadata = IncludeXmpMetadata;
            layoutDocument.XmpMetadata = XmpMetadata;
            layoutDocument.OutputIntent = OutputIntent;
            layoutDocument.PdfXConformance = PdfXConformance;
            layoutDocument.PdfAPart = PdfAPart;
            layoutDocument.PdfAConformance = PdfAConformance;
            layoutDocument.PdfUaPart = PdfUaPart;
            layoutDocument.PdfXInfoKey = PdfXInfoKey;
            layoutDocument.Trapped = Trapped;
            layoutDocument.IntendedColorSpace = IntendedColorSpace;
            layoutDocument.MinimumImageDpi = MinimumImageDpi;
            layoutDocument.MaximumImageDpi = MaximumImageDpi;
            // Entries are appended in stored order. Anything already in the target list stays in
            // front of them.
            foreach (string fieldName in FieldCalculationOrder)
            {
                layoutDocument.FieldCalculationOrder.Add(fieldName);
            }
        }

        /// <summary>Das Besitzer-Dokument.</summary>
        internal FlowDocument Document
        {
            get
            {
                return _document;
            }
        }

        /// <summary>Liefert die Einstellungen zu <paramref name="document"/>.</summary>
        /// <param name="document">Das Dokument, nicht <see langword="null"/>.</param>
        /// <returns>Die Einstellungen.</returns>
        internal static FlowDocumentPdfSettings For(FlowDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // The table is keyed weakly by document, so an entry lives as long as its document.
            // The back reference in _document does not keep the document alive. The static lambda
            // captures nothing.
            return _settings.GetValue(document, static owner => new FlowDocumentPdfSettings(owner));
        }

        /// <summary>PDF-Seitenmodus des Dokuments.</summary>
        internal PdfPageMode PageMode
        {
            get
            {
                return _pageMode;
            }

            set
            {
                _pageMode = value;
            }
        }

        /// <summary>PDF-Seitenlayout des Dokuments.</summary>
        internal PageLayout Layout
        {
            get
            {
                return _layout;
            }

            set
            {
                _layout = value;
            }
        }

        /// <summary>PDF-Viewer-Einstellungen.</summary>
        internal ViewerPreferences ViewerPreferences
        {
            get
            {
                return _viewerPreferences;
            }

            set
            {
                _viewerPreferences = value;
            }
        }

        /// <summary>Steuert, ob die Inhalte mit Flate komprimiert werden; Standard ist <see langword="true"/>.</summary>
        internal bool CompressStreams
        {
            get
            {
                return _compressStreams;
            }

            set
            {
                _compressStreams = value;
            }
        }

        /// <summary>Schriftart der Formularfelder.</summary>
        internal PdfFont FormFieldFont
        {
            get
            {
                return _formFieldFont;
            }

            set
            {
                _formFieldFont = value;
            }
        }

        /// <summary>Steuert <c>NeedAppearances</c> im AcroForm-Woerterbuch.</summary>
        internal bool FormFieldsNeedAppearances
        {
            get
            {
                return _formFieldsNeedAppearances;
            }

            set
            {
                _formFieldsNeedAppearances = value;
            }
        }

        /// <summary>Reihenfolge, in der die Formularfelder berechnet werden.</summary>
        internal IList<string> FieldCalculationOrder
        {
            get
            {
                // This returns the live list. Callers edit it in place, and ApplyTo copies its
                // entries when it runs.
                return _fieldCalculationOrder;
            }
        }

        /// <summary>Schreibt beim Speichern ein XMP-Paket als Katalog-<c>Metadata</c>.</summary>
        internal bool IncludeXmpMetadata
        {
            get
            {
                return _includeXmpMetadata;
            }

            set
            {
                _includeXmpMetadata = value;
            }
        }

        /// <summary>Eigener XMP-Paketkoerper; <see langword="null"/> ist der Standard.</summary>
        internal string XmpMetadata
        {
            get
            {
                return _xmpMetadata;
            }

            set
            {
                _xmpMetadata = value;
            }
        }

        /// <summary>Ausgabeabsicht des Dokuments.</summary>
        internal OutputIntent OutputIntent
        {
            get
            {
                return _outputIntent;
            }

            set
            {
                _outputIntent = value;
            }
        }

        /// <summary>Beabsichtigter Farbraum des Dokuments.</summary>
        internal IntendedColorSpace IntendedColorSpace
        {
            get
            {
                return _intendedColorSpace;
            }

            set
            {
                _intendedColorSpace = value;
            }
        }

        /// <summary>Niedrigste akzeptierte Rasteraufloesung in dpi; der Standard ist 300 dpi.</summary>
        internal double MinimumImageDpi
        {
            get
            {
                return _minimumImageDpi;
            }

            set
            {
                _minimumImageDpi = value;
            }
        }

        /// <summary>Hoechste akzeptierte Rasteraufloesung in dpi; der Standard ist 450 dpi.</summary>
        internal double MaximumImageDpi
        {
            get
            {
                return _maximumImageDpi;
            }

            set
            {
                _maximumImageDpi = value;
            }
        }

        /// <summary>Rechnet die Bilder des Ergebnisses auf <paramref name="targetDpi"/> herunter.</summary>
        /// <param name="targetDpi">Die Zielaufloesung in dpi, endlich und groesser als 0.</param>
        /// <param name="quality">Die JPEG-Qualitaet von 1 bis 100.</param>
        /// <param name="subsampling">Die JPEG-Farbunterabtastung.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        internal FlowDocument DownsampleImages(double targetDpi, int quality = 80, JpegSubsampling subsampling = JpegSubsampling.Chroma420)
        {
            // NaN and the infinities fail IsFinite, and zero and negative values fail the second
            // test. Both checks run now, so bad arguments throw at the call and not when the
            // queued call runs.
            if (!double.IsFinite(targetDpi) || targetDpi <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDpi), targetDpi, "Die Zielaufloesung muss endlich und groesser als 0 sein.");
            }

            if (quality < 1 || quality > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(quality), quality, "Die Qualitaet muss zwischen 1 und 100 liegen.");
            }

            // The arguments are captured in the queued call. Each call adds one more entry and
            // never replaces an earlier one.
            Document._deferredDocumentCalls.Add(layoutDocument => LayoutDocumentPdf.DownsampleImages(layoutDocument, targetDpi, quality, subsampling));
            return Document;
        }

        /// <summary>Rendert das Dokument und liefert den Vorpruefbericht.</summary>
        /// <returns>Der Vorpruefbericht.</returns>
        internal PreflightReport Preflight()
        {
            // The PDF bytes are dropped and LastReport is left unchanged, unlike in the Render
            // overloads.
            LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
            LayoutDocumentPdf.Render(layoutDocument, out LayoutReport report, out FontReport fonts, out PreflightReport preflight, pageDraw);
            return preflight;
        }

        /// <summary>Gewaehlte PDF/X-Fassung, <see langword="null"/> wenn keine gewaehlt ist.</summary>
        internal PdfXVersion? PdfXConformance
        {
            get
            {
                return _pdfXConformance;
            }

            set
            {
                _pdfXConformance = value;
            }
        }

        /// <summary>Teil der PDF/A-Fassung.</summary>
        internal string PdfAPart
        {
            get
            {
                return _pdfAPart;
            }

            set
            {
                _pdfAPart = value;
            }
        }

        /// <summary>Konformitaetsstufe der PDF/A-Fassung.</summary>
        internal string PdfAConformance
        {
            get
            {
                return _pdfAConformance;
            }

            set
            {
                _pdfAConformance = value;
            }
        }

        /// <summary>Setzt Ausgabeabsicht und PDF/A-Fassung des Ergebnisses.</summary>
        /// <param name="outputIntent">Die Ausgabeabsicht, nicht <see langword="null"/>.</param>
        /// <param name="part">Der PDF/A-Teil.</param>
        /// <param name="conformance">Die Konformitaetsstufe.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        internal FlowDocument ConformToPdfA(OutputIntent outputIntent, string part = "1", string conformance = "B")
        {
            // Unlike the queued options, these are plain property writes, so a later call
            // overwrites them. Part and conformance are stored as given.
            ArgumentNullException.ThrowIfNull(outputIntent);
            OutputIntent = outputIntent;
            PdfAPart = part;
            PdfAConformance = conformance;
            return Document;
        }

        /// <summary>Teil der PDF/UA-Fassung.</summary>
        internal string PdfUaPart
        {
            get
            {
                return _pdfUaPart;
            }

            set
            {
                _pdfUaPart = value;
            }
        }

        /// <summary>Macht das Ergebnis PDF/UA-konform: Titel, Tagging und Anzeige des Dokumenttitels.</summary>
        /// <param name="title">Der Dokumenttitel, nicht leer.</param>
        /// <param name="language">Die Sprache des Taggings, nicht leer.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        internal FlowDocument ConformToPdfUa(string title, string language)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(title);
            ArgumentException.ThrowIfNullOrWhiteSpace(language);
            // The part is always 1 here. A different part can only be set through PdfUaPart.
            PdfUaPart = "1";
            Document.Title = title;
            Document.EnableTagging(language);
            // An existing ViewerPreferences object is kept, so its other options survive. Only
            // DisplayDocTitle is switched on.
            if (ViewerPreferences == null)
            {
                ViewerPreferences = new ViewerPreferences();
            }

            ViewerPreferences.DisplayDocTitle = true;
            return Document;
        }

        /// <summary>Einstellung des PDF/X-Informationsschluessels.</summary>
        internal PdfXInfoKeyMode PdfXInfoKey
        {
            get
            {
                return _pdfXInfoKey;
            }

            set
            {
                _pdfXInfoKey = value;
            }
        }

        /// <summary>Trapping-Wert, <see langword="null"/> wenn keiner gesetzt ist.</summary>
        internal bool? Trapped
        {
            get
            {
                return _trapped;
            }

            set
            {
                _trapped = value;
            }
        }

        /// <summary>Prueft das gerenderte Dokument gegen die PDF/X-Fassung <paramref name="version"/>.</summary>
        /// <param name="version">Die zu pruefende Fassung.</param>
        /// <returns>Der Bericht mit den verletzten Regeln.</returns>
        internal PdfXConformanceReport CheckPdfXConformance(PdfXVersion version)
        {
            // The document is only built, not rendered. The version checked is the argument, not
            // PdfXConformance.
            LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
            return LayoutDocumentPdf.CheckPdfXConformance(layoutDocument, version);
        }

        /// <summary>Verschluesselt das Ergebnis.</summary>
        /// <param name="encryption">Die Verschluesselung, nicht <see langword="null"/>.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        internal FlowDocument Encrypt(PdfEncryption encryption)
        {
            if (encryption == null)
            {
                throw new ArgumentNullException(nameof(encryption));
            }

            Document._deferredDocumentCalls.Add(layoutDocument => LayoutDocumentPdf.Encrypt(layoutDocument, encryption));
            return Document;
        }

        /// <summary>Legt die <c>OpenAction</c> des Ergebnisses auf die 1-basierte <paramref name="pageNumber"/> fest.</summary>
        /// <param name="pageNumber">Die Seitennummer.</param>
        /// <param name="left">Die linke Kante.</param>
        /// <param name="top">Die obere Kante.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        internal FlowDocument OpenAt(int pageNumber, double left = 0, double top = 0)
        {
            Document._deferredDocumentCalls.Add(layoutDocument => LayoutDocumentPdf.OpenAt(layoutDocument, pageNumber, left, top));
            return Document;
        }

        /// <summary>Oeffnet das Ergebnis am benannten Ziel <paramref name="name"/>.</summary>
        /// <param name="name">Das benannte Ziel, nicht leer.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        /// <exception cref="ArgumentException">Wenn <paramref name="name"/> leer ist.</exception>
        internal FlowDocument OpenAtNamedDestination(String name)
        {
            // IsNullOrEmpty lets through a name made only of spaces.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Der Name darf nicht leer sein.", nameof(name));
            }

            Document._deferredDocumentCalls.Add(layoutDocument => LayoutDocumentPdf.OpenAtNamedDestination(layoutDocument, name));
            return Document;
        }

        /// <summary>Fuegt dem Ergebnis eine eingebettete Datei hinzu.</summary>
        /// <param name="name">Der Dateiname, nicht leer.</param>
        /// <param name="content">Der Rohinhalt.</param>
        /// <param name="description">Die Beschreibung.</param>
        /// <param name="mimeType">Der MIME-Typ.</param>
        /// <param name="modificationDate">Das Aenderungsdatum.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        /// <exception cref="ArgumentException">Wenn <paramref name="name"/> leer ist.</exception>
        internal FlowDocument AttachFile(String name, ReadOnlyMemory<Byte> content, String description = null, String mimeType = null, DateTimeOffset? modificationDate = null)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Der Dateiname darf nicht leer sein.", nameof(name));
            }

            // The memory is captured as a view of the caller's buffer, not copied here, so that
            // buffer is read only when the queued call runs.
            Document._deferredDocumentCalls.Add(layoutDocument => LayoutDocumentPdf.AttachFile(layoutDocument, name, content, description, mimeType, modificationDate));
            return Document;
        }

        /// <summary>Erzeugt das Ergebnis als ein Portfolio.</summary>
        /// <param name="view">Anfangsansicht, Standard <see cref="PortfolioView.Details"/>.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        internal FlowDocument MakePortfolio(PortfolioView view = PortfolioView.Details)
        {
            Document._deferredDocumentCalls.Add(layoutDocument => LayoutDocumentPdf.MakePortfolio(layoutDocument, view));
            return Document;
        }

        /// <summary>Konfiguriert den <see cref="PdfDocumentBuilder"/> des Ergebnisses.</summary>
        /// <param name="configure">Die Konfiguration, nicht <see langword="null"/>.</param>
        /// <returns>Das <see cref="FlowDocument"/>.</returns>
        internal FlowDocument ConfigureBuilder(Action<PdfDocumentBuilder> configure)
        {
            if (configure == null)
            {
                throw new ArgumentNullException(nameof(configure));
            }

            Document._deferredDocumentCalls.Add(layoutDocument => LayoutDocumentPdf.ConfigureBuilder(layoutDocument, configure));
            return Document;
        }

        /// <summary>Rendert das Dokument.</summary>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] Render()
        {
            LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
            Byte[] pdf = LayoutDocumentPdf.Render(layoutDocument, out LayoutReport report, pageDraw);
            // Every Render overload records its layout report here, so LastReport always reflects
            // the most recent of these runs.
            Document.LastReport = report;
            return pdf;
        }

        /// <summary>Rendert das Dokument und liefert den Layoutbericht.</summary>
        /// <param name="report">Der Layoutbericht.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] Render(out LayoutReport report)
        {
            LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
            Byte[] pdf = LayoutDocumentPdf.Render(layoutDocument, out report, pageDraw);
            Document.LastReport = report;
            return pdf;
        }

        /// <summary>Rendert je Textfunktion einen Satz; die Saetze sind durch Seitenumbrueche getrennt, das Dokument bleibt unveraendert.</summary>
        /// <param name="transforms">Die Textfunktionen.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] RenderVariants(IReadOnlyList<Func<String, String>> transforms)
        {
            // Only the page size, the style and the fields copied below carry over. The queued
            // calls of the source document are not copied here, and with them go ApplyTo,
            // downsampling, encryption and attachments.
            FlowDocument variants = new FlowDocument(Document._pageSize, Document._style) { DefaultBleed = Document.DefaultBleed, DefaultPasteboard = Document.DefaultPasteboard, PageRotation = Document.PageRotation };
            // These are shared references, not copies. The variants use the same font library,
            // styles and header and footer callbacks as the source.
            variants._fontLibrary = Document._fontLibrary;
            variants._styles = Document._styles;
            variants._taggingLanguage = Document._taggingLanguage;
            variants._hyphenator = Document._hyphenator;
            variants._hyphenationLanguage = Document._hyphenationLanguage;
            variants._headerDraw = Document._headerDraw;
            variants._footerDraw = Document._footerDraw;
            variants._columnCount = Document._columnCount;
            variants._columnGutter = Document._columnGutter;
            variants._columnFill = Document._columnFill;
            variants._mirrorMargins = Document._mirrorMargins;
            variants._minLinesTogether = Document._minLinesTogether;
            variants._lineNumbering = Document._lineNumbering;
            Boolean first = true;
            foreach (Func<String, String> transform in transforms)
            {
                // A page break goes only between sets, never before the first or after the last.
                // Three transforms give two breaks, and an empty list adds no blocks at all.
                if (!first)
                {
                    variants._blocks.Add(new FlowDocument.PageBreakBlock());
                }

                first = false;
                foreach (FlowDocument.Block block in Document._blocks)
                {
                    variants._blocks.Add(FlowDocument.TransformBlockText(block, transform));
                }
            }

            return FlowDocumentPdf.Build(variants);
        }

        /// <summary>Rendert das Dokument und liefert Schriftarten- und Vorpruefbericht.</summary>
        /// <param name="fonts">Der Schriftartenbericht.</param>
        /// <param name="preflight">Der Vorpruefbericht.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] Render(out FontReport fonts, out PreflightReport preflight)
        {
            LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
            Byte[] pdf = LayoutDocumentPdf.Render(layoutDocument, out LayoutReport report, out fonts, out preflight, pageDraw);
            Document.LastReport = report;
            return pdf;
        }

        /// <summary>Rendert das Dokument mit einem Stichwortverzeichnis.</summary>
        /// <param name="index">Das erzeugte Verzeichnis.</param>
        /// <param name="options">Die Verzeichnisoptionen.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] RenderWithIndex(out DocumentIndex index, IndexOptions options = null)
        {
            LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
            // The content box height is the page height minus the top and bottom margins, for
            // example 842 - 72 - 72 = 698 points.
            double contentHeight = Document._pageSize.HeightPoints - Document._style.MarginTop - Document._style.MarginBottom;
            // The content box is passed as its lower-left corner (left and bottom margin),
            // together with its width and height.
            Byte[] pdf = LayoutDocumentPdf.RenderWithIndex(layoutDocument, Document._pageSize, Document._style.MarginLeft, Document._style.MarginBottom, contentWidth, contentHeight, options, out LayoutReport report, out index, pageDraw);
            Document.LastReport = report;
            return pdf;
        }

        /// <summary>Rendert das Dokument mit mehreren Verzeichnisabschnitten.</summary>
        /// <param name="sections">Die Verzeichnisabschnitte.</param>
        /// <param name="index">Das erzeugte Verzeichnis.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] RenderWithIndexes(IReadOnlyList<IndexSection> sections, out DocumentIndex index)
        {
            if (sections == null)
            {
                throw new ArgumentNullException(nameof(sections));
            }

            LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
            double contentHeight = Document._pageSize.HeightPoints - Document._style.MarginTop - Document._style.MarginBottom;
            Byte[] pdf = LayoutDocumentPdf.RenderWithIndexes(layoutDocument, Document._pageSize, Document._style.MarginLeft, Document._style.MarginBottom, contentWidth, contentHeight, sections, out LayoutReport report, out index, pageDraw);
            Document.LastReport = report;
            return pdf;
        }

        /// <summary>Rendert das Dokument und loest die Querverweise auf.</summary>
        /// <remarks>Es wird erneut gerendert, bis sich die Seitenzahlen der Verweisziele nicht mehr aendern, hoechstens sechsmal.</remarks>
        /// <param name="resolved">Die aufgeloesten Querverweise.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] RenderWithCrossReferences(out IReadOnlyList<ResolvedCrossReference> resolved)
        {
            Dictionary<String, Int32> knownPages = new Dictionary<String, Int32>(StringComparer.Ordinal);
            try
            {
                // This follows the same scheme as ResolveTocPages. Pass 0 starts from an empty
                // map, each pass renders with the pages of the one before, and the loop stops once
                // they match or after six renders.
                for (int pass = 0; ; pass++)
                {
                    Document._crossReferencePages = knownPages;
                    LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
                    Byte[] pdf = LayoutDocumentPdf.Render(layoutDocument, out LayoutReport report, out IReadOnlyDictionary<String, Int32> renderedPages, pageDraw);
                    Document.LastReport = report;
                    if (FlowDocument.SamePages(knownPages, renderedPages) || pass >= 5)
                    {
                        // If the pass limit ends the loop, the list is built from the last
                        // render's pages, which may not be stable yet.
                        resolved = Document.BuildResolvedList(renderedPages);
                        return pdf;
                    }

                    // The pages are copied into a new ordinal dictionary, so the next pass does
                    // not read the renderer's own result object.
                    knownPages = new Dictionary<String, Int32>(renderedPages, StringComparer.Ordinal);
                }
            }
            finally
            {
                // This is reset even on an exception, so later renders never resolve references
                // against pages from this call.
                Document._crossReferencePages = null;
            }
        }

        /// <summary>Rendert das Dokument und setzt die Fussnoten in einem zweiten Lauf.</summary>
        /// <param name="report">Der Fussnotenbericht.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] RenderWithFootnotes(out FootnoteReport report)
        {
            LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
            // The first render supplies the footnote placements. When there are none, its bytes
            // are returned and no second render happens.
            Byte[] pdf = LayoutDocumentPdf.Render(layoutDocument, out LayoutReport layoutReport, out IReadOnlyDictionary<Int32, IReadOnlyList<FootnoteMark>> placements, pageDraw);
            Document.LastReport = layoutReport;
            // Marks are counted across all pages: two marks on page 1 and one on page 3 give 3.
            Int32 footnoteCount = placements.Values.Sum(marks => marks.Count);
            if (footnoteCount == 0)
            {
                report = new FootnoteReport(0);
                return pdf;
            }

            // The second pass uses a fresh build. The placements from the first render drive its
            // page drawing, and LastReport ends up holding the report of this second render.
            LayoutDocument composedDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> composedDraw, out contentWidth);
            Byte[] composedPdf = LayoutDocumentPdf.Render(composedDocument, out LayoutReport composedReport, Document.ComposeFootnotePostPass(composedDraw, placements));
            Document.LastReport = composedReport;
            report = new FootnoteReport(footnoteCount);
            return composedPdf;
        }

        /// <summary>Rendert das Dokument mit aufgeloesten Seitenzahlen des Inhaltsverzeichnisses.</summary>
        /// <param name="result">Das Inhaltsverzeichnis.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] RenderWithTableOfContents(out TableOfContentsResult result)
        {
            // Headings are collected before any render. Only their pages come from the passes.
            IReadOnlyList<(string Text, int Level)> headings = Document.CollectTocHeadings();
            Dictionary<String, Int32> tocPages = ResolveTocPages(out Byte[] pdf);
            result = FlowDocument.TableOfContentsResultFor(headings, tocPages);
            return pdf;
        }

        /// <summary>Rendert das Dokument mit Inhaltsverzeichnis und Fussnoten.</summary>
        /// <param name="result">Das Inhaltsverzeichnis.</param>
        /// <param name="report">Der Fussnotenbericht.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal Byte[] RenderWithTableOfContents(out TableOfContentsResult result, out FootnoteReport report)
        {
            IReadOnlyList<(string Text, int Level)> headings = Document.CollectTocHeadings();
            Dictionary<String, Int32> tocPages = ResolveTocPages(out Byte[] pdf);
            try
            {
                // ResolveTocPages clears _tocPages in its finally block, so the resolved pages
                // must be set again here. The footnote passes that follow build the document up to
                // twice more.
                Document._tocPages = tocPages;
                Byte[] footnotedPdf = RenderWithFootnotes(out report);
                result = FlowDocument.TableOfContentsResultFor(headings, tocPages);
                // The PDF from ResolveTocPages is replaced by the footnoted one. Only the resolved
                // page map is kept from it.
                pdf = footnotedPdf;
            }
            finally
            {
                // This is reset even if a footnote pass throws.
                Document._tocPages = null;
            }

            return pdf;
        }

        /// <summary>Rendert das Dokument und zeichnet auf jeder Seite den zuletzt begonnenen Titel der Ebene <paramref name="level"/>.</summary>
        /// <param name="level">Die Ebene der Titel.</param>
        /// <param name="draw">Zeichnet je Seite; erhaelt den Titel oder <see langword="null"/>.</param>
        /// <returns>Die PDF-Bytes.</returns>
        internal byte[] RenderWithRunningHeads(int level, Action<IZeichenflaeche, int, int, string> draw)
        {
            if (draw == null)
            {
                throw new ArgumentNullException(nameof(draw));
            }

            // This first render only finds the pages of the headings. Its PDF bytes and report are
            // dropped.
            LayoutDocument scratchDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> scratchDraw, out double contentWidth);
            LayoutDocumentPdf.Render(scratchDocument, out LayoutReport scratchReport, out IReadOnlyList<(String Text, int Level, int Page)> headings, scratchDraw);
            // Only headings of the requested level count. OrderBy is a stable sort, so several
            // headings on one page keep their render order, and the later one wins in the scan
            // below.
            List<(String Text, int Level, int Page)> runningHeads = headings.Where(heading => heading.Level == level).OrderBy(heading => heading.Page).ToList();
            Action<IZeichenflaeche, int, int> pageDraw;
            // The document is built again for the real render. Drawing uses this build's page
            // callback, not the one from the scratch build.
            LayoutDocument layoutDocument = Document.BuildDocument(out pageDraw, out contentWidth);
            Byte[] pdf = LayoutDocumentPdf.Render(layoutDocument, out LayoutReport report, (surface, pageNumber, pageCount) =>
            {
                // The page's own drawing runs first, so the running head is drawn over it. The
                // callback from the build may be null.
                pageDraw?.Invoke(surface, pageNumber, pageCount);
                string runningHead = null;
                // The scan stops at the first heading past the current page and keeps the last
                // heading at or before it. With headings on pages 2 and 5, page 1 gets null, pages
                // 2 to 4 get the first title, and page 5 onwards gets the second.
                foreach ((String Text, int Level, int Page) heading in runningHeads)
                {
                    if (heading.Page > pageNumber)
                    {
                        break;
                    }

                    runningHead = heading.Text;
                }

                draw(surface, pageNumber, pageCount, runningHead);
            });
            Document.LastReport = report;
            return pdf;
        }

        /// <summary>Rendert wiederholt, bis die Seitenzahlen der Inhaltsverzeichnis-Titel stabil sind, hoechstens sechsmal.</summary>
        /// <param name="pdf">Die PDF-Bytes des letzten Laufs.</param>
        /// <returns>Die Seite des ersten Auftretens je Titel.</returns>
        internal Dictionary<string, int> ResolveTocPages(out byte[] pdf)
        {
            // Pass 0 builds with an empty map. Each later pass builds with the pages found by the
            // pass before it. The loop stops when two passes agree or after six renders (pass 0 to
            // 5).
            Dictionary<String, Int32> tocPages = new Dictionary<String, Int32>(StringComparer.Ordinal);
            try
            {
                int pass = 0;
                while (true)
                {
                    Document._tocPages = tocPages;
                    LayoutDocument layoutDocument = Document.BuildDocument(out Action<IZeichenflaeche, int, int> pageDraw, out double contentWidth);
                    pdf = LayoutDocumentPdf.Render(layoutDocument, out LayoutReport report, out IReadOnlyList<(String Text, int Level, int Page)> headings, pageDraw);
                    Document.LastReport = report;
                    // A title that occurs more than once keeps the page of its first occurrence.
                    Dictionary<String, Int32> renderedPages = FlowDocument.FirstOccurrencePages(headings);
                    if (FlowDocument.SamePages(tocPages, renderedPages) || pass >= 5)
                    {
                        // When the last allowed pass ends the loop, its pages are returned even if
                        // they still differ from the previous pass. pdf then holds the output of
                        // that last render.
                        tocPages = renderedPages;
                        break;
                    }

                    tocPages = renderedPages;
                    pass++;
                }
            }
            finally
            {
                // This is cleared even when a render throws, so later builds never see pages left
                // over from this resolution.
                Document._tocPages = null;
            }

            return tocPages;
        }
    }
}
