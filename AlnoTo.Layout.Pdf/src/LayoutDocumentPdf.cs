using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// PDF-Einstellungen und Ausgabe eines <see cref="LayoutDocument"/>; die Eigenschaften entsprechen denen des
/// <see cref="PdfDocumentBuilder"/>.
/// </summary>
public static class LayoutDocumentPdf
{
    /// <summary>
    /// These properties only forward: each reads or writes a member of
    /// LayoutDocumentPdfZustand.Von(doc), since extension blocks cannot hold fields. The backing
    /// members are named differently from those behind the matching FlowDocument properties
    /// (ViewerPreferences is _PdfViewerEinstellung here and _PdfAnsichtsvoreinstellungen there).
    /// The two state types are separate, so a setting added here has to be added to FlowDocumentPdf
    /// on its own. FlowDocumentPdf also inherits several summaries from the static methods of this
    /// class, so their wording must suit both document types.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <summary>Katalog-Dokumenteigenschaften der erzeugten PDF (siehe <see cref="PdfDocumentBuilder.PageMode"/>).</summary>
        public PdfPageMode PageMode { get => LayoutDocumentPdfZustand.Von(doc).PageMode; set => LayoutDocumentPdfZustand.Von(doc).PageMode = value; }
        /// <inheritdoc cref="PageMode"/>
        public PageLayout Layout { get => LayoutDocumentPdfZustand.Von(doc).Layout; set => LayoutDocumentPdfZustand.Von(doc).Layout = value; }
        /// <inheritdoc cref="PageMode"/>
        public ViewerPreferences? ViewerPreferences { get => LayoutDocumentPdfZustand.Von(doc)._PdfViewerEinstellung; set => LayoutDocumentPdfZustand.Von(doc)._PdfViewerEinstellung = value; }
        /// <inheritdoc cref="PageMode"/>
        public bool CompressStreams { get => LayoutDocumentPdfZustand.Von(doc).CompressStreams; set => LayoutDocumentPdfZustand.Von(doc).CompressStreams = value; }
        /// <inheritdoc cref="PageMode"/>
        public PdfFont? FormFieldFont { get => LayoutDocumentPdfZustand.Von(doc)._PdfFormularfeldSchriftart; set => LayoutDocumentPdfZustand.Von(doc)._PdfFormularfeldSchriftart = value; }
        /// <inheritdoc cref="PageMode"/>
        public bool FormFieldsNeedAppearances { get => LayoutDocumentPdfZustand.Von(doc).FormFieldsNeedAppearances; set => LayoutDocumentPdfZustand.Von(doc).FormFieldsNeedAppearances = value; }
        /// <inheritdoc cref="PageMode"/>
        public IList<string>? FieldCalculationOrder => LayoutDocumentPdfZustand.Von(doc).FieldCalculationOrder;
        /// <inheritdoc cref="PageMode"/>
        public bool IncludeXmpMetadata { get => LayoutDocumentPdfZustand.Von(doc).IncludeXmpMetadata; set => LayoutDocumentPdfZustand.Von(doc).IncludeXmpMetadata = value; }
        /// <inheritdoc cref="PageMode"/>
        public string? XmpMetadata { get => LayoutDocumentPdfZustand.Von(doc)._PdfXmpMetadata; set => LayoutDocumentPdfZustand.Von(doc)._PdfXmpMetadata = value; }
        /// <inheritdoc cref="PageMode"/>
        public OutputIntent? OutputIntent { get => LayoutDocumentPdfZustand.Von(doc)._PdfAnwendungsabsicht; set => LayoutDocumentPdfZustand.Von(doc)._PdfAnwendungsabsicht = value; }

        /// <inheritdoc cref="PdfDocumentBuilder.PdfXConformance"/>
        public PdfXVersion? PdfXConformance { get => LayoutDocumentPdfZustand.Von(doc)._PdfXKoformität; set => LayoutDocumentPdfZustand.Von(doc)._PdfXKoformität = value; }

        /// <summary>PDF/A-Teil (siehe <see cref="PdfDocumentBuilder.PdfAPart"/>).</summary>
        public string? PdfAPart { get => LayoutDocumentPdfZustand.Von(doc)._PdfALevel; set => LayoutDocumentPdfZustand.Von(doc)._PdfALevel = value; }
        /// <inheritdoc cref="PdfAPart"/>
        public string? PdfAConformance { get => LayoutDocumentPdfZustand.Von(doc)._PdfAKonformität; set => LayoutDocumentPdfZustand.Von(doc)._PdfAKonformität = value; }
    }

    /// <summary>Setzt die Ausgabeabsicht sowie den PDF/A-Teil (<paramref name="part"/>) und die Konformitätsstufe (<paramref name="conformance"/>) für die PDF/A-Ausgabe. Gibt dasselbe Dokument zurück.</summary>
    public static LayoutDocument MakePdfA(this LayoutDocument doc, OutputIntent outputIntent, string part = "1", string conformance = "B") => LayoutDocumentPdfZustand.Von(doc).MakePdfA(outputIntent, part, conformance);

    /// <summary>
    /// PdfUaPart writes _PdfUaTeil. MakePdfUa below takes a title and a language but no part
    /// argument, so the part is set through this property.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <summary>PDF/UA-Teil (siehe <see cref="PdfDocumentBuilder.PdfUaPart"/>).</summary>
        public string? PdfUaPart { get => LayoutDocumentPdfZustand.Von(doc)._PdfUaTeil; set => LayoutDocumentPdfZustand.Von(doc)._PdfUaTeil = value; }
    }

    /// <summary>Bereitet das Dokument mit Titel und Sprache für die PDF/UA-Ausgabe vor. Gibt dasselbe Dokument zurück.</summary>
    public static LayoutDocument MakePdfUa(this LayoutDocument doc, string title, string language) => LayoutDocumentPdfZustand.Von(doc).MakePdfUa(title, language);

    /// <summary>
    /// PdfXInfoKey and Trapped map to _PdfXInfoKey and _PdfGetrappt. Trapped is nullable, so three
    /// states reach the state object, not two.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <inheritdoc cref="PdfDocumentBuilder.PdfXInfoKey"/>
        public PdfXInfoKeyMode PdfXInfoKey { get => LayoutDocumentPdfZustand.Von(doc)._PdfXInfoKey; set => LayoutDocumentPdfZustand.Von(doc)._PdfXInfoKey = value; }

        /// <summary>Trapped-Eintrag der Dokumentinformation.</summary>
        public bool? Trapped { get => LayoutDocumentPdfZustand.Von(doc)._PdfGetrappt; set => LayoutDocumentPdfZustand.Von(doc)._PdfGetrappt = value; }
    }

    /// <inheritdoc cref="PdfDocumentBuilder.CheckPdfXConformance"/>
    public static PdfXConformanceReport CheckPdfXConformance(this LayoutDocument doc, PdfXVersion version) => LayoutDocumentPdfZustand.Von(doc).CheckPdfXConformance(version);

    /// <summary>
    /// IntendedColorSpace sits in this block, while FlowDocumentPdf keeps it in its first block;
    /// both forward to a member of the same name. The defaults of DownsampleImages (quality 80,
    /// JpegSubsampling.Quarter), MakePdfA ("1", "B"), OpenAt (0, 0) and MakePortfolio (Details) are
    /// repeated in FlowDocumentPdf. Defaults are compiled into each call site, so a change needs
    /// both classes edited and callers rebuilt.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <summary>Vorgesehener Farbraum des Dokuments.</summary>
        public IntendedColorSpace IntendedColorSpace { get => LayoutDocumentPdfZustand.Von(doc).IntendedColorSpace; set => LayoutDocumentPdfZustand.Von(doc).IntendedColorSpace = value; }

        /// <inheritdoc cref="PdfDocumentBuilder.MinimumImageDpi"/>
        public double MinimumImageDpi { get => LayoutDocumentPdfZustand.Von(doc).MinimumImageDpi; set => LayoutDocumentPdfZustand.Von(doc).MinimumImageDpi = value; }

        /// <inheritdoc cref="PdfDocumentBuilder.MaximumImageDpi"/>
        public double MaximumImageDpi { get => LayoutDocumentPdfZustand.Von(doc).MaximumImageDpi; set => LayoutDocumentPdfZustand.Von(doc).MaximumImageDpi = value; }
    }

    /// <summary>Rechnet die Bilder auf höchstens <paramref name="targetDpi"/> herunter (JPEG mit <paramref name="quality"/> und <paramref name="subsampling"/>). Gibt dasselbe Dokument zurück.</summary>
    public static LayoutDocument DownsampleImages(this LayoutDocument doc, double targetDpi, int quality = 80,
        JpegSubsampling subsampling = JpegSubsampling.Quarter) => LayoutDocumentPdfZustand.Von(doc).DownsampleImages(targetDpi, quality, subsampling);

    /// <inheritdoc cref="PdfDocumentBuilder.Preflight"/>
    public static PreflightReport Preflight(this LayoutDocument doc) => LayoutDocumentPdfZustand.Von(doc).Preflight();

    /// <inheritdoc cref="PdfDocumentBuilder.Encrypt"/>
    public static LayoutDocument Encrypt(this LayoutDocument doc, PdfEncryption encryption) => LayoutDocumentPdfZustand.Von(doc).Encrypt(encryption);

    /// <inheritdoc cref="PdfDocumentBuilder.OpenAt"/>
    public static LayoutDocument OpenAt(this LayoutDocument doc, int pageIndex, double x = 0, double y = 0) => LayoutDocumentPdfZustand.Von(doc).OpenAt(pageIndex, x, y);

    /// <summary>
    /// This property is read-only: the target is set through OpenAt and removed through
    /// ClearOpenAction. ClearOpenAction returns void, unlike the other setters here, so it cannot
    /// sit inside a fluent chain. The tuple names PageIndex, X and Y match the OpenAt parameters.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <inheritdoc cref="PdfDocumentBuilder.OpenActionTarget"/>
        public (int PageIndex, double X, double Y)? OpenActionTarget => LayoutDocumentPdfZustand.Von(doc).OpenActionTarget;
    }

    /// <inheritdoc cref="PdfDocumentBuilder.ClearOpenAction"/>
    public static void ClearOpenAction(this LayoutDocument doc) => LayoutDocumentPdfZustand.Von(doc).ClearOpenAction();

    /// <inheritdoc cref="PdfDocumentBuilder.OpenAtNamedDestination"/>
    public static LayoutDocument OpenAtNamedDestination(this LayoutDocument doc, string name) => LayoutDocumentPdfZustand.Von(doc).OpenAtNamedDestination(name);

    /// <inheritdoc cref="PdfDocumentBuilder.AttachFile(string, ReadOnlyMemory{byte}, string?, string?, DateTimeOffset?)"/>
    public static LayoutDocument AttachFile(this LayoutDocument doc, string name, ReadOnlyMemory<byte> content, string? description = null,
        string? mimeType = null, DateTimeOffset? modified = null) => LayoutDocumentPdfZustand.Von(doc).AttachFile(name, content, description, mimeType, modified);

    /// <inheritdoc cref="PdfDocumentBuilder.MakePortfolio"/>
    public static LayoutDocument MakePortfolio(this LayoutDocument doc, PortfolioView view = PortfolioView.Details) => LayoutDocumentPdfZustand.Von(doc).MakePortfolio(view);

    /// <inheritdoc cref="PdfDocumentBuilder.ConfigureBuilder"/>
    public static LayoutDocument ConfigureBuilder(this LayoutDocument doc, Action<PdfDocumentBuilder> configure) => LayoutDocumentPdfZustand.Von(doc).ConfigureBuilder(configure);

    /// <summary>Bricht das Dokument um und rendert es als PDF.</summary>
    public static byte[] Render(this LayoutDocument doc) => LayoutDocumentPdfZustand.Von(doc).Render();

    /// <summary>Wie <see cref="Render(LayoutDocument)"/>, liefert aber den Layout-Bericht.</summary>
    public static byte[] Render(this LayoutDocument doc, out LayoutReport report) => LayoutDocumentPdfZustand.Von(doc).Render(out report);

    /// <summary>Wie <see cref="Render(LayoutDocument, out LayoutReport)"/>, zeichnet aber je Seite nach dem Seiteninhalt mit <paramref name="perPageAfterContent"/>.</summary>
    public static byte[] Render(this LayoutDocument doc, out LayoutReport report, Action<IZeichenflaeche, int, int> perPageAfterContent) => LayoutDocumentPdfZustand.Von(doc).Render(out report, perPageAfterContent);

    /// <summary>Wie <see cref="Render(LayoutDocument, out LayoutReport)"/>, liefert zusätzlich den Fonteinbettungs- und den Preflight-Bericht.</summary>
    public static byte[] Render(this LayoutDocument doc, out LayoutReport report, out FontReport fonts, out PreflightReport preflight, Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => LayoutDocumentPdfZustand.Von(doc).Render(out report, out fonts, out preflight, perPageAfterContent);

    /// <summary>Wie <see cref="Render(LayoutDocument, out LayoutReport)"/>, liefert zusätzlich das Sachregister.</summary>
    public static byte[] Render(this LayoutDocument doc, out LayoutReport report, out DocumentIndex index, Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => LayoutDocumentPdfZustand.Von(doc).Render(out report, out index, perPageAfterContent);

    /// <summary>Sammelt das Sachregister des Dokuments.</summary>
    public static DocumentIndex CollectIndex(this LayoutDocument doc) => LayoutDocumentPdfZustand.Von(doc).CollectIndex();

    /// <summary>Rendert das Dokument samt Sachregister (Satzbereich <paramref name="x"/>, <paramref name="y"/>, <paramref name="width"/>, <paramref name="height"/> auf <paramref name="pageSize"/>).</summary>
    public static byte[] RenderWithIndex(this LayoutDocument doc, PageSize pageSize, double x, double y, double width, double height, IndexOptions options,
        out LayoutReport report, out DocumentIndex index, Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => LayoutDocumentPdfZustand.Von(doc).RenderWithIndex(pageSize, x, y, width, height, options, out report, out index, perPageAfterContent);

    /// <summary>Wie <see cref="RenderWithIndex(LayoutDocument, PageSize, double, double, double, double, IndexOptions, out LayoutReport, out DocumentIndex, Action{IZeichenflaeche,int,int})"/>, aber mit mehreren Registern in der Reihenfolge von <paramref name="sections"/>.</summary>
    public static byte[] RenderWithIndexes(this LayoutDocument doc, PageSize pageSize, double x, double y, double width, double height,
        IReadOnlyList<IndexSection> sections, out LayoutReport report, out DocumentIndex index, Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => LayoutDocumentPdfZustand.Von(doc).RenderWithIndexes(pageSize, x, y, width, height, sections, out report, out index, perPageAfterContent);

    /// <summary>
    /// This method is internal. Its perPageAfterContent has no default and is not nullable, so
    /// callers must pass a drawing callback, whereas RenderMitRahmenSeiten below makes it optional.
    /// Both hand back a string-to-int dictionary through pages.
    /// </summary>
    internal static byte[] RenderMitQuerverweisSeiten(this LayoutDocument doc, out LayoutReport report, out IReadOnlyDictionary<string, int> pages, Action<IZeichenflaeche, int, int> perPageAfterContent)
        => LayoutDocumentPdfZustand.Von(doc).RenderMitQuerverweisSeiten(out report, out pages, perPageAfterContent);
    /// <summary>
    /// This has the same shape as RenderMitQuerverweisSeiten, but the callback defaults to null. It
    /// forwards to the member of the same name on the state object.
    /// </summary>
    internal static byte[] RenderMitRahmenSeiten(this LayoutDocument doc, out LayoutReport report, out IReadOnlyDictionary<string, int> pages, Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => LayoutDocumentPdfZustand.Von(doc).RenderMitRahmenSeiten(out report, out pages, perPageAfterContent);

    /// <summary>Wie <see cref="Render(LayoutDocument, out LayoutReport, Action{IZeichenflaeche, int, int})"/>, liefert aber die Seitenzahlen der Rahmen (<paramref name="framePages"/>) und der Querverweisziele (<paramref name="crossReferencePages"/>).</summary>
    public static byte[] RenderCollectingPageNumbers(this LayoutDocument doc, out LayoutReport report,
        out IReadOnlyDictionary<string, int> framePages, out IReadOnlyDictionary<string, int> crossReferencePages,
        Action<IZeichenflaeche, int, int>? perPageAfterContent = null) => LayoutDocumentPdfZustand.Von(doc).RenderCollectingPageNumbers(out report, out framePages, out crossReferencePages, perPageAfterContent);

    /// <summary>Wie <see cref="Render(LayoutDocument, out LayoutReport, Action{IZeichenflaeche, int, int})"/>, liefert aber die Überschriften samt Seite.</summary>
    internal static byte[] RenderMitUeberschriften(this LayoutDocument doc, out LayoutReport report, out IReadOnlyList<(string Text, int Page, int TextCount)> headings,
        Action<IZeichenflaeche, int, int> perPageAfterContent) => LayoutDocumentPdfZustand.Von(doc).RenderMitUeberschriften(out report, out headings, perPageAfterContent);

    /// <summary>Wie <see cref="Render(LayoutDocument, out LayoutReport, Action{IZeichenflaeche, int, int})"/>, liefert aber je Seite die dort gesetzten Fußnotenmarken.</summary>
    internal static byte[] RenderMitFussnoten(this LayoutDocument doc, out LayoutReport report, out IReadOnlyDictionary<int, IReadOnlyList<FootnoteMark>> footnotes,
        Action<IZeichenflaeche, int, int> perPageAfterContent) => LayoutDocumentPdfZustand.Von(doc).RenderMitFussnoten(out report, out footnotes, perPageAfterContent);
}
