using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// PDF-Einstellungen und Bau eines Flusstext-<see cref="FlowDocument"/>.
/// </summary>
public static class FlowDocumentPdf
{
    /// <summary>
    /// Extension blocks cannot declare instance fields, so no property here stores anything itself.
    /// Each getter and setter goes through FlowDocumentPdfZustand.Von(doc). Some map to a member of
    /// the same name, others to an underscore-prefixed one (ViewerPreferences to
    /// _PdfAnsichtsvoreinstellungen, XmpMetadata to _PdfXmpMetadaten), so a new property has to
    /// pick its matching member by hand. FieldCalculationOrder has no setter. The order can only be
    /// changed through the list it returns, and only when that list is not null.
    /// </summary>
    extension(FlowDocument doc)
    {
        /// <summary>Katalog-Dokumenteigenschaften (Blättermodus, Seitenlayout, Formularfelder, Metadaten) der erzeugten PDF.</summary>
        public PdfPageMode PageMode { get => FlowDocumentPdfZustand.Von(doc).PageMode; set => FlowDocumentPdfZustand.Von(doc).PageMode = value; }
        /// <inheritdoc cref="PageMode"/>
        public PageLayout Layout { get => FlowDocumentPdfZustand.Von(doc).Layout; set => FlowDocumentPdfZustand.Von(doc).Layout = value; }
        /// <inheritdoc cref="PageMode"/>
        public ViewerPreferences? ViewerPreferences { get => FlowDocumentPdfZustand.Von(doc)._PdfAnsichtsvoreinstellungen; set => FlowDocumentPdfZustand.Von(doc)._PdfAnsichtsvoreinstellungen = value; }
        /// <inheritdoc cref="PageMode"/>
        public bool CompressStreams { get => FlowDocumentPdfZustand.Von(doc).CompressStreams; set => FlowDocumentPdfZustand.Von(doc).CompressStreams = value; }
        /// <inheritdoc cref="PageMode"/>
        public PdfFont? FormFieldFont { get => FlowDocumentPdfZustand.Von(doc)._PdfFormularfeldFont; set => FlowDocumentPdfZustand.Von(doc)._PdfFormularfeldFont = value; }
        /// <inheritdoc cref="PageMode"/>
        public bool FormFieldsNeedAppearances { get => FlowDocumentPdfZustand.Von(doc).FormFieldsNeedAppearances; set => FlowDocumentPdfZustand.Von(doc).FormFieldsNeedAppearances = value; }
        /// <inheritdoc cref="PageMode"/>
        public IList<string>? FieldCalculationOrder => FlowDocumentPdfZustand.Von(doc).FieldCalculationOrder;
        /// <inheritdoc cref="PageMode"/>
        public bool IncludeXmpMetadata { get => FlowDocumentPdfZustand.Von(doc).IncludeXmpMetadata; set => FlowDocumentPdfZustand.Von(doc).IncludeXmpMetadata = value; }
        /// <inheritdoc cref="PageMode"/>
        public string? XmpMetadata { get => FlowDocumentPdfZustand.Von(doc)._PdfXmpMetadaten; set => FlowDocumentPdfZustand.Von(doc)._PdfXmpMetadaten = value; }
        /// <inheritdoc cref="PageMode"/>
        public OutputIntent? OutputIntent { get => FlowDocumentPdfZustand.Von(doc)._PdfAusgabeabsicht; set => FlowDocumentPdfZustand.Von(doc)._PdfAusgabeabsicht = value; }
        /// <inheritdoc cref="PageMode"/>
        public IntendedColorSpace IntendedColorSpace { get => FlowDocumentPdfZustand.Von(doc).IntendedColorSpace; set => FlowDocumentPdfZustand.Von(doc).IntendedColorSpace = value; }

        /// <inheritdoc cref="PdfDocumentBuilder.MinimumImageDpi"/>
        public double MinimumImageDpi { get => FlowDocumentPdfZustand.Von(doc).MinimumImageDpi; set => FlowDocumentPdfZustand.Von(doc).MinimumImageDpi = value; }

        /// <inheritdoc cref="PdfDocumentBuilder.MaximumImageDpi"/>
        public double MaximumImageDpi { get => FlowDocumentPdfZustand.Von(doc).MaximumImageDpi; set => FlowDocumentPdfZustand.Von(doc).MaximumImageDpi = value; }
    }

    /// <inheritdoc cref="LayoutDocumentPdf.DownsampleImages"/>
    public static FlowDocument DownsampleImages(this FlowDocument doc, double targetDpi, int quality = 80, JpegSubsampling subsampling = JpegSubsampling.Quarter)
        => FlowDocumentPdfZustand.Von(doc).DownsampleImages(targetDpi, quality, subsampling);

    /// <inheritdoc cref="LayoutDocumentPdf.Preflight"/>
    public static PreflightReport Preflight(this FlowDocument doc) => FlowDocumentPdfZustand.Von(doc).Preflight();

    /// <summary>
    /// PdfAPart writes _PdfALevel, while PdfAConformance writes a member of its own name. MakePdfA
    /// below takes the same two values as arguments, with defaults "1" and "B". These defaults,
    /// like quality 80 and JpegSubsampling.Quarter in DownsampleImages above, repeat the ones in
    /// LayoutDocumentPdf. Optional-parameter defaults are compiled into each call site, so changing
    /// one means editing both classes and rebuilding callers.
    /// </summary>
    extension(FlowDocument doc)
    {
        /// <inheritdoc cref="PdfDocumentBuilder.PdfXConformance"/>
        public PdfXVersion? PdfXConformance { get => FlowDocumentPdfZustand.Von(doc).PdfXConformance; set => FlowDocumentPdfZustand.Von(doc).PdfXConformance = value; }

        /// <summary>PDF/A-Teil (siehe <see cref="PdfDocumentBuilder.PdfAPart"/>).</summary>
        public string? PdfAPart { get => FlowDocumentPdfZustand.Von(doc)._PdfALevel; set => FlowDocumentPdfZustand.Von(doc)._PdfALevel = value; }
        /// <inheritdoc cref="PdfAPart"/>
        public string? PdfAConformance { get => FlowDocumentPdfZustand.Von(doc).PdfAConformance; set => FlowDocumentPdfZustand.Von(doc).PdfAConformance = value; }
    }

    /// <inheritdoc cref="LayoutDocumentPdf.MakePdfA"/>
    public static FlowDocument MakePdfA(this FlowDocument doc, OutputIntent outputIntent, string part = "1", string conformance = "B")
        => FlowDocumentPdfZustand.Von(doc).MakePdfA(outputIntent, part, conformance);

    /// <summary>
    /// The classic extension methods between these blocks take their documentation from
    /// LayoutDocumentPdf through inheritdoc, and some of those in turn from PdfDocumentBuilder.
    /// Rewording a summary there changes what is shown here, including any remark about the
    /// returned document. These methods return a FlowDocument, not a LayoutDocument.
    /// </summary>
    extension(FlowDocument doc)
    {
        /// <summary>PDF/UA-Teil (siehe <see cref="PdfDocumentBuilder.PdfUaPart"/>).</summary>
        public string? PdfUaPart { get => FlowDocumentPdfZustand.Von(doc)._PdfAccessibilityPart; set => FlowDocumentPdfZustand.Von(doc)._PdfAccessibilityPart = value; }
    }

    /// <inheritdoc cref="LayoutDocumentPdf.MakePdfUa"/>
    public static FlowDocument MakePdfUa(this FlowDocument doc, string title, string language) => FlowDocumentPdfZustand.Von(doc).MakePdfUa(title, language);

    /// <summary>
    /// Trapped is a nullable bool, so it passes three states to the state object rather than two.
    /// PdfXInfoKey takes a PdfXInfoKeyMode rather than a flag. BuildMitTextfiltern further down is
    /// internal and is the entry point GrepReplace.Build calls.
    /// </summary>
    extension(FlowDocument doc)
    {
        /// <inheritdoc cref="PdfDocumentBuilder.PdfXInfoKey"/>
        public PdfXInfoKeyMode PdfXInfoKey { get => FlowDocumentPdfZustand.Von(doc).PdfXInfoKey; set => FlowDocumentPdfZustand.Von(doc).PdfXInfoKey = value; }

        /// <summary>Trapped-Eintrag der Dokumentinformation.</summary>
        public bool? Trapped { get => FlowDocumentPdfZustand.Von(doc).Trapped; set => FlowDocumentPdfZustand.Von(doc).Trapped = value; }
    }

    /// <inheritdoc cref="PdfDocumentBuilder.CheckPdfXConformance"/>
    public static PdfXConformanceReport CheckPdfXConformance(this FlowDocument doc, PdfXVersion version)
        => FlowDocumentPdfZustand.Von(doc).CheckPdfXConformance(version);

    /// <inheritdoc cref="LayoutDocumentPdf.Encrypt"/>
    public static FlowDocument Encrypt(this FlowDocument doc, PdfEncryption encryption) => FlowDocumentPdfZustand.Von(doc).Encrypt(encryption);

    /// <inheritdoc cref="LayoutDocumentPdf.OpenAt"/>
    public static FlowDocument OpenAt(this FlowDocument doc, int pageIndex, double x = 0, double y = 0) => FlowDocumentPdfZustand.Von(doc).OpenAt(pageIndex, x, y);

    /// <inheritdoc cref="LayoutDocumentPdf.OpenAtNamedDestination"/>
    public static FlowDocument OpenAtNamedDestination(this FlowDocument doc, string name) => FlowDocumentPdfZustand.Von(doc).OpenAtNamedDestination(name);

    /// <inheritdoc cref="LayoutDocumentPdf.AttachFile"/>
    public static FlowDocument AttachFile(this FlowDocument doc, string name, ReadOnlyMemory<byte> content, string? description = null,
        string? mimeType = null, DateTimeOffset? modified = null) => FlowDocumentPdfZustand.Von(doc).AttachFile(name, content, description, mimeType, modified);

    /// <inheritdoc cref="LayoutDocumentPdf.MakePortfolio"/>
    public static FlowDocument MakePortfolio(this FlowDocument doc, PortfolioView view = PortfolioView.Details) => FlowDocumentPdfZustand.Von(doc).MakePortfolio(view);

    /// <inheritdoc cref="LayoutDocumentPdf.ConfigureBuilder"/>
    public static FlowDocument ConfigureBuilder(this FlowDocument doc, Action<PdfDocumentBuilder> configure) => FlowDocumentPdfZustand.Von(doc).ConfigureBuilder(configure);

    /// <summary>Bricht das Dokument um und rendert es als PDF.</summary>
    public static byte[] Build(this FlowDocument doc) => FlowDocumentPdfZustand.Von(doc).Build();

    /// <summary><see cref="Build(FlowDocument)"/> mit Layout-Bericht.</summary>
    public static byte[] Build(this FlowDocument doc, out LayoutReport report) => FlowDocumentPdfZustand.Von(doc).Build(out report);

    /// <summary><see cref="Build(FlowDocument)"/> mit Fonteinbettungs- und Preflight-Bericht.</summary>
    public static byte[] Build(this FlowDocument doc, out FontReport fonts, out PreflightReport preflight) => FlowDocumentPdfZustand.Von(doc).Build(out fonts, out preflight);

    /// <summary><see cref="PdfDocumentBuilder.BuildWithIndex(out DocumentIndex, IndexOptions?)"/> auf den Layout-Seiten.</summary>
    public static byte[] BuildWithIndex(this FlowDocument doc, out DocumentIndex index, IndexOptions? options = null) => FlowDocumentPdfZustand.Von(doc).BuildWithIndex(out index, options);

    /// <summary><see cref="PdfDocumentBuilder.BuildWithIndexes(IReadOnlyList{IndexSection}, out DocumentIndex)"/> auf den Layout-Seiten.</summary>
    public static byte[] BuildWithIndexes(this FlowDocument doc, IReadOnlyList<IndexSection> sections, out DocumentIndex fullIndex)
        => FlowDocumentPdfZustand.Von(doc).BuildWithIndexes(sections, out fullIndex);

    /// <summary>Wie <see cref="Build(FlowDocument)"/>, aber löst die Querverweis-Marken (nach dem Umbruch) und gibt die aufgelösten Querverweise zurück.</summary>
    public static byte[] BuildResolvingCrossReferences(this FlowDocument doc, out IReadOnlyList<ResolvedCrossReference> resolved)
        => FlowDocumentPdfZustand.Von(doc).BuildResolvingCrossReferences(out resolved);

    /// <summary>Wie <see cref="Build(FlowDocument)"/>, setzt aber die Fußnoten und meldet, auf welcher Seite jede Fußnote erscheint.</summary>
    public static byte[] BuildWithFootnotes(this FlowDocument doc, out FootnoteReport report) => FlowDocumentPdfZustand.Von(doc).BuildWithFootnotes(out report);

    /// <summary>Wie <see cref="Build(FlowDocument)"/>, liefert aber das Inhaltsverzeichnis mit den Seitenzahlen nach dem Umbruch.</summary>
    public static byte[] BuildWithTableOfContents(this FlowDocument doc, out TableOfContentsResult toc)
        => FlowDocumentPdfZustand.Von(doc).BuildWithTableOfContents(out toc);

    /// <summary>Wie <see cref="BuildWithTableOfContents(FlowDocument, out TableOfContentsResult)"/>, setzt aber auch die Fußnoten.</summary>
    public static byte[] BuildWithTableOfContentsAndFootnotes(this FlowDocument doc, out TableOfContentsResult toc, out FootnoteReport footnotes)
        => FlowDocumentPdfZustand.Von(doc).BuildWithTableOfContentsAndFootnotes(out toc, out footnotes);

    /// <summary>Wie <see cref="Build(FlowDocument)"/>, zeichnet aber je Seite mit <paramref name="draw"/> einen Kolumnentitel aus den Überschriften der Ebene <paramref name="headingLevel"/>.</summary>
    public static byte[] BuildWithRunningHeader(this FlowDocument doc, int headingLevel, Action<IZeichenflaeche, int, int, string> draw)
        => FlowDocumentPdfZustand.Von(doc).BuildWithRunningHeader(headingLevel, draw);

    /// <summary>Wie <see cref="Build(FlowDocument)"/>, schreibt aber die Texte mit den Filtern <paramref name="filters"/> um.</summary>
    internal static byte[] BuildMitTextfiltern(this FlowDocument doc, IReadOnlyList<Func<string, string>> filters) => FlowDocumentPdfZustand.Von(doc).BuildMitLauftextpfropfFunktionen(filters);
}
