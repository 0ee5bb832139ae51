using AlnoTo.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;
using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Bequemlichkeit: PDF-Ausgabe-Einstellungen und Build-Methoden direkt an <see cref="FlowDocument"/>.
/// </summary>
public static class FlowDocumentPdf
{
    /// <summary>
    /// Extension properties cannot hold fields. Every member here reads or writes the object
    /// returned by PdfFlussAusgabe.Von(doc), and each getter and setter calls Von again.
    /// </summary>
    extension(FlowDocument doc)
    {
        /// <summary>Gets or sets the document's PDF page mode.</summary>
        public PdfPageMode PageMode
        {
            get => PdfFlussAusgabe.Von(doc).PageMode;
            set => PdfFlussAusgabe.Von(doc).PageMode = value;
        }

        /// <summary>Gets or sets how the viewer opens the PDF (page layout).</summary>
        public PageLayout Layout
        {
            get => PdfFlussAusgabe.Von(doc).Layout;
            set => PdfFlussAusgabe.Von(doc).Layout = value;
        }

        /// <summary>Gets or sets the viewer chrome and print defaults (PDF 12.2).</summary>
        public ViewerPreferences? ViewerPreferences
        {
            get => PdfFlussAusgabe.Von(doc).ViewerPreferences;
            set => PdfFlussAusgabe.Von(doc).ViewerPreferences = value;
        }

        /// <summary>Gets or sets whether content streams are Flate-compressed.</summary>
        public bool CompressStreams
        {
            // This switch covers content streams. BuildPatternObject in TilingPatternRegistry
            // takes its own compress flag.
            get => PdfFlussAusgabe.Von(doc).CompressStreams;
            set => PdfFlussAusgabe.Von(doc).CompressStreams = value;
        }

        /// <summary>Gets or sets the AcroForm typeface.</summary>
        public PdfFont? FormFieldFont
        {
            get => PdfFlussAusgabe.Von(doc).FormFieldFont;
            set => PdfFlussAusgabe.Von(doc).FormFieldFont = value;
        }

        /// <summary>Gets or sets whether viewers must regenerate the form field appearances.</summary>
        public bool FormFieldsNeedAppearances
        {
            // This applies together with FormFieldFont: both are AcroForm settings stored
            // alongside the other output settings.
            get => PdfFlussAusgabe.Von(doc).FormFieldsNeedAppearances;
            set => PdfFlussAusgabe.Von(doc).FormFieldsNeedAppearances = value;
        }

        /// <summary>Gets the AcroForm field calculation order.</summary>
        public IList<string> FieldCalculationOrder => PdfFlussAusgabe.Von(doc).FieldCalculationOrder;

        /// <summary>Gets or sets whether the PDF carries an XMP metadata stream.</summary>
        public bool IncludeXmpMetadata
        {
            // IncludeXmpMetadata switches the stream on or off, and XmpMetadata below supplies an
            // explicit packet. Both are stored independently here.
            get => PdfFlussAusgabe.Von(doc).IncludeXmpMetadata;
            set => PdfFlussAusgabe.Von(doc).IncludeXmpMetadata = value;
        }

        /// <summary>Gets or sets an explicit XMP packet.</summary>
        public string? XmpMetadata
        {
            get => PdfFlussAusgabe.Von(doc).XmpMetadata;
            set => PdfFlussAusgabe.Von(doc).XmpMetadata = value;
        }

        /// <summary>Gets or sets the PDF/X OutputIntent (target print condition).</summary>
        public OutputIntent? OutputIntent
        {
            get => PdfFlussAusgabe.Von(doc).OutputIntent;
            set => PdfFlussAusgabe.Von(doc).OutputIntent = value;
        }

        /// <summary>Gets or sets the device colour space intended for the artwork
        /// (PDF/X-1a needs a declaration).</summary>
        public IntendedColorSpace IntendedColorSpace
        {
            // PDF/X-1a requires a declared device colour space, so this belongs with OutputIntent
            // when PdfXConformance is set.
            get => PdfFlussAusgabe.Von(doc).IntendedColorSpace;
            set => PdfFlussAusgabe.Von(doc).IntendedColorSpace = value;
        }

        /// <summary>Below this effective resolution, images are flagged low-resolution.</summary>
        public double MinimumImageDpi
        {
            // This block does not require MinimumImageDpi to be at most MaximumImageDpi. Both
            // values are stored as given.
            get => PdfFlussAusgabe.Von(doc).MinimumImageDpi;
            set => PdfFlussAusgabe.Von(doc).MinimumImageDpi = value;
        }

        /// <summary>Above this effective resolution, images are flagged oversized.</summary>
        public double MaximumImageDpi
        {
            get => PdfFlussAusgabe.Von(doc).MaximumImageDpi;
            set => PdfFlussAusgabe.Von(doc).MaximumImageDpi = value;
        }
    }

    /// <summary>
    /// Re-compresses embedded bitmaps so none exceeds <paramref name="targetDpi"/> at its
    /// natural print scale. Vector content and text are untouched.
    /// </summary>
    /// <param name="doc">The flow document to edit in place.</param>
    /// <param name="targetDpi">Effective-resolution ceiling in dots per inch.</param>
    /// <param name="quality">JPEG quality (1..100).</param>
    /// <param name="subsampling">Chroma subsampling; <see cref="Imaging.JpegSubsampling.Yuv420"/> halves
    /// the colour resolution — far smaller files, at a small cost on coloured text and lines.</param>
    /// <returns><paramref name="doc"/>, for chaining before
    /// <see cref="FlowDocumentPdf.Build(FlowDocument)"/>.</returns>
    public static FlowDocument DownsampleImages(
        this FlowDocument doc, double targetDpi, int quality = 80,
        Imaging.JpegSubsampling subsampling = Imaging.JpegSubsampling.Yuv420)
        => PdfFlussAusgabe.Von(doc).DownsampleImages(targetDpi, quality, subsampling);

    /// <summary>
    /// Decodes the built PDF and validates it without rendering.
    /// </summary>
    /// <param name="doc">The flow document.</param>
    public static PreflightReport Preflight(this FlowDocument doc)
        => PdfFlussAusgabe.Von(doc).Preflight();

    /// <summary>
    /// The conformance strings pass through unchanged. This block does not check them against 1, 2,
    /// 3 or A, B, U.
    /// </summary>
    extension(FlowDocument doc)
    {
        /// <summary>Gets or sets the declared PDF/X conformance level.</summary>
        public PdfXVersion? PdfXConformance
        {
            get => PdfFlussAusgabe.Von(doc).PdfXConformance;
            set => PdfFlussAusgabe.Von(doc).PdfXConformance = value;
        }

        /// <summary>Gets or sets the PDF/A conformance part (1, 2 or 3; null = none).</summary>
        public string? PdfAPart
        {
            // The part is a string such as "1", matching the default of MakePdfA.
            get => PdfFlussAusgabe.Von(doc).PdfAPart;
            set => PdfFlussAusgabe.Von(doc).PdfAPart = value;
        }

        /// <summary>Gets or sets the PDF/A conformance level (A, B or U).</summary>
        public string? PdfAConformance
        {
            get => PdfFlussAusgabe.Von(doc).PdfAConformance;
            set => PdfFlussAusgabe.Von(doc).PdfAConformance = value;
        }

        /// <summary>Gets or sets the PDF/UA universal-accessibility part (null = none).
        /// <see cref="FlowDocumentPdf.MakePdfUa"/> manages the conformance declaration.</summary>
        public string? PdfUaPart
        {
            // MakePdfUa manages the conformance declaration, so setting this directly does not
            // supply the title and language that MakePdfUa takes.
            get => PdfFlussAusgabe.Von(doc).PdfUaPart;
            set => PdfFlussAusgabe.Von(doc).PdfUaPart = value;
        }
    }

    /// <summary>
    /// Selects the PDF/A mode: embeds the OutputIntent (colour condition) and the XMP
    /// identification pdfaid:part, conformance. `Preflight` reports spec adherence.
    /// </summary>
    /// <param name="doc">The flow document.</param>
    /// <param name="outputIntent">The print condition OutputIntent.</param>
    /// <param name="part">PDF/A part (1, 2 or 3).</param>
    /// <param name="conformance">PDF/A level (A, B or U).</param>
    public static FlowDocument MakePdfA(
        this FlowDocument doc, OutputIntent outputIntent,
        string part = "1", string conformance = "B")
        => PdfFlussAusgabe.Von(doc).MakePdfA(outputIntent, part, conformance);

    /// <summary>
    /// Makes the output an accessible PDF (PDF/UA) with the given document title and
    /// natural language.
    /// </summary>
    /// <param name="doc">The flow document.</param>
    /// <param name="title">The document title.</param>
    /// <param name="language">The document language.</param>
    public static FlowDocument MakePdfUa(
        this FlowDocument doc, string title, string language)
        => PdfFlussAusgabe.Von(doc).MakePdfUa(title, language);

    /// <summary>
    /// These settings shape the /Info entries that go with a PDF/X claim.
    /// </summary>
    extension(FlowDocument doc)
    {
        /// <summary>Gets or sets how /Info expresses the PDF/X conformance claim (XMP-only for PDF/X-4).</summary>
        public PdfXInfoKeyMode PdfXInfoKey
        {
            // For PDF/X-4, the claim is expressed in XMP only, not through /Info.
            get => PdfFlussAusgabe.Von(doc).PdfXInfoKey;
            set => PdfFlussAusgabe.Von(doc).PdfXInfoKey = value;
        }

        /// <summary>Gets or sets the trapped state (true / false / null = unknown).</summary>
        public bool? Trapped
        {
            // This is three-valued: true, false, or null for unknown.
            get => PdfFlussAusgabe.Von(doc).Trapped;
            set => PdfFlussAusgabe.Von(doc).Trapped = value;
        }
    }

    /// <summary>
    /// Prueft das fertige Dokument auf die statisch messbaren Merkmale des gewaehlten PDF/X-Standards.
    /// </summary>
    /// <param name="doc">The flow document.</param>
    /// <param name="version">The conformance level to check against.</param>
    public static PdfXConformanceReport CheckPdfXConformance(
        this FlowDocument doc, PdfXVersion version)
        => PdfFlussAusgabe.Von(doc).CheckPdfXConformance(version);

    /// <summary>
    /// Encrypts the output (PDF 1.7 ch. 7.6). The viewer prompts for the user or
    /// owner password.
    /// </summary>
    /// <param name="doc">The flow document.</param>
    public static FlowDocument Encrypt(
        this FlowDocument doc, PdfEncryption encryption)
        => PdfFlussAusgabe.Von(doc).Encrypt(encryption);

    /// <summary>
    /// Opens the viewer on a page (`/OpenAction` = explicit destination, PDF 12.3.2) with the
    /// given point anchored at the view's top left.
    /// </summary>
    /// <param name="doc">The flow document.</param>
    /// <param name="pageIndex">Zero-based page to open on.</param>
    /// <param name="x">Horizontal anchor in point space (page left edge).</param>
    /// <param name="y">Vertical anchor from the page's TOP edge (the natural convention of this
    /// engine's layout frame).</param>
    public static FlowDocument OpenAt(this FlowDocument doc, int pageIndex, double x = 0D,
        double y = 0D)
        => PdfFlussAusgabe.Von(doc).OpenAt(pageIndex, x, y);

    /// <summary>
    /// This returns a FlowDocument so it can be chained like OpenAt.
    /// </summary>
    extension(FlowDocument doc)
    {
        /// <summary>Opens the viewer on a named destination.</summary>
        public FlowDocument OpenAtNamedDestination(string name)
            => PdfFlussAusgabe.Von(doc).OpenAtNamedDestination(name);
    }

    /// <summary>
    /// Embeds a data file into the PDF (`/EmbeddedFiles` name tree, PDF 7.11.4), e.g. the XML
    /// of an electronic invoice (ZUGFeRD / Factur-X).
    /// </summary>
    /// <param name="doc">The flow document.</param>
    /// <param name="name">File name of the attachment, unique within the document.</param>
    public static FlowDocument AttachFile(
        this FlowDocument doc, string name, ReadOnlyMemory<byte> content,
        string? description = null, string? mimeType = null, DateTimeOffset? modified = null)
        => PdfFlussAusgabe.Von(doc).AttachFile(name, content, description, mimeType, modified);

    /// <summary>Turns the output into a PDF portfolio showing the attachments.</summary>
    public static FlowDocument MakePortfolio(
        this FlowDocument doc, PortfolioView view = PortfolioView.Details)
        => PdfFlussAusgabe.Von(doc).MakePortfolio(view);

    /// <summary>Registers a callback that adjusts the PDF document builder before output.</summary>
    public static FlowDocument ConfigureBuilder(
        this FlowDocument doc, Action<PdfDocumentBuilder> configure)
        => PdfFlussAusgabe.Von(doc).ConfigureBuilder(configure);

    /// <summary>Lays out the document and returns the PDF bytes.</summary>
    public static byte[] Build(this FlowDocument doc)
        => PdfFlussAusgabe.Von(doc).Build();

    /// <summary>Builds the PDF and reports the layout result.</summary>
    public static byte[] Build(this FlowDocument doc, out LayoutReport report)
        => PdfFlussAusgabe.Von(doc).Build(out report);

    /// <summary>Builds the PDF and reports the fonts used and the preflight result.</summary>
    public static byte[] Build(
        this FlowDocument doc, out FontReport fonts, out PreflightReport preflight)
        => PdfFlussAusgabe.Von(doc).Build(out fonts, out preflight);

    /// <summary>Builds the PDF together with a keyword index.</summary>
    public static byte[] BuildWithIndex(
        this FlowDocument doc, out DocumentIndex index, IndexOptions? options = null)
        => PdfFlussAusgabe.Von(doc).BuildWithIndex(out index, options);

    /// <summary>Builds the PDF with several index sections.</summary>
    public static byte[] BuildWithIndexes(
        this FlowDocument doc, IReadOnlyList<IndexSection> sections, out DocumentIndex fullIndex)
        => PdfFlussAusgabe.Von(doc).BuildWithIndexes(sections, out fullIndex);

    /// <summary>Builds the PDF and resolves the cross references.</summary>
    public static byte[] BuildResolvingCrossReferences(
        this FlowDocument doc, out IReadOnlyList<ResolvedCrossReference> resolved)
        => PdfFlussAusgabe.Von(doc).BuildResolvingCrossReferences(out resolved);

    /// <summary>Builds the PDF with footnotes.</summary>
    public static byte[] BuildWithFootnotes(this FlowDocument doc, out FootnoteReport report)
        => PdfFlussAusgabe.Von(doc).BuildWithFootnotes(out report);

    /// <summary>Builds the PDF with a table of contents.</summary>
    public static byte[] BuildWithTableOfContents(
        this FlowDocument doc, out TableOfContentsResult toc)
        => PdfFlussAusgabe.Von(doc).BuildWithTableOfContents(out toc);

    /// <summary>Builds the PDF with a table of contents and footnotes.</summary>
    public static byte[] BuildWithTableOfContentsAndFootnotes(
        this FlowDocument doc, out TableOfContentsResult toc, out FootnoteReport footnotes)
        => PdfFlussAusgabe.Von(doc).BuildWithTableOfContentsAndFootnotes(out toc, out footnotes);

    /// <summary>Builds the PDF and draws a running header from the headings of the given level.</summary>
    public static byte[] BuildWithRunningHeader(
        this FlowDocument doc, int headingLevel, Action<IZeichenflaeche, int, int, string> draw)
        => PdfFlussAusgabe.Von(doc).BuildWithRunningHeader(headingLevel, draw);

    // Layout einmal umbrechen, danach je Transformation eine Blattfolge
    internal static byte[] RenderMerged(
        this FlowDocument doc, IReadOnlyList<Func<string, string>> recordTransforms)
        => PdfFlussAusgabe.Von(doc).RenderMerged(recordTransforms);
}
