using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Krypto;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Vorlagen;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;
using AlnoTo.Text.Satz;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Kuratierte PDF-Eigenschaften, die an einem <see cref="LayoutDocument"/>
/// gesetzt werden (gespeichert in der <see cref="PdfAusgabe"/>-Erweiterung).
/// </summary>
public static class LayoutDocumentPdf
{
    /// <summary>
    /// Extension blocks cannot hold instance fields. Every member here therefore keeps no state of
    /// its own, and each access reads or writes the PdfAusgabe object returned for the document.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <summary>Wie die Datei beim Öffnen dargestellt wird.</summary>
        public PdfPageMode PageMode
        {
            // The value is fetched anew on every read, so anything written through the same
            // PdfAusgabe object shows here without a refresh.
            get => PdfAusgabe.Von(doc).PageMode;
            // The value is handed over as is; this wrapper does no check or normalisation of its
            // own.
            set => PdfAusgabe.Von(doc).PageMode = value;
        }

        /// <summary>Einspaltig-/Doppelseiten-Anordnung.</summary>
        public PageLayout Layout
        {
            get => PdfAusgabe.Von(doc).Layout;
            set => PdfAusgabe.Von(doc).Layout = value;
        }

        /// <summary>Darstellungs-Vorgaben des Viewers.</summary>
        public ViewerPreferences ViewerPreferences
        {
            get => PdfAusgabe.Von(doc).ViewerPreferences;
            set => PdfAusgabe.Von(doc).ViewerPreferences = value;
        }

        /// <summary>Ströme komprimieren — kleinere Datei.</summary>
        public bool CompressStreams
        {
            get => PdfAusgabe.Von(doc).CompressStreams;
            set => PdfAusgabe.Von(doc).CompressStreams = value;
        }

        /// <summary>Die Schrift der Formularfelder.</summary>
        public PdfFont FormFieldFont
        {
            get => PdfAusgabe.Von(doc).FormFieldFont;
            set => PdfAusgabe.Von(doc).FormFieldFont = value;
        }

        /// <summary>
        /// Ob das Formular die Feldflaechen vom Viewer erzeugen laesst.
        /// </summary>
        public bool FormFieldsNeedAppearances
        {
            get => PdfAusgabe.Von(doc).FormFieldsNeedAppearances;
            set => PdfAusgabe.Von(doc).FormFieldsNeedAppearances = value;
        }

        /// <summary>
        /// Die Berechnungsreihenfolge der Formularfelder.
        /// </summary>
        public System.Collections.Generic.IList<string> FieldCalculationOrder
            => PdfAusgabe.Von(doc).FieldCalculationOrder;

        /// <summary>
        /// Ob der <see cref="XmpMetadata"/>-Rumpf beim Rendern ins PDF gelegt wird.
        /// </summary>
        public bool IncludeXmpMetadata
        {
            get => PdfAusgabe.Von(doc).IncludeXmpMetadata;
            set => PdfAusgabe.Von(doc).IncludeXmpMetadata = value;
        }

        /// <summary>
        /// Der XMP-Metadatenrumpf.
        /// </summary>
        public string XmpMetadata
        {
            // Body and inclusion flag are stored separately. This setter touches only XmpMetadata,
            // so setting a body leaves IncludeXmpMetadata as it was.
            get => PdfAusgabe.Von(doc).XmpMetadata;
            set => PdfAusgabe.Von(doc).XmpMetadata = value;
        }

        /// <summary>
        /// Die Ausgabe-Absichtserklärung des Katalogs.
        /// </summary>
        public OutputIntent OutputIntent
        {
            get => PdfAusgabe.Von(doc).OutputIntent;
            set => PdfAusgabe.Von(doc).OutputIntent = value;
        }

        /// <summary>
        /// Die Konformitaetsstufe für den Druckdatenaustausch. <c>null</c> lässt die
        /// PDF/X-Stufe offen.
        /// </summary>
        public PdfXVersion? PdfXConformance
        {
            // CheckPdfXConformance takes its own version argument, so a check can run against a
            // level other than the one stored here.
            get => PdfAusgabe.Von(doc).PdfXConformance;
            set => PdfAusgabe.Von(doc).PdfXConformance = value;
        }

        /// <summary>
        /// Die PDF/A-Teil-Ziffer. <c>null</c> lässt die PDF/A-Stufe offen.
        /// </summary>
        public string? PdfAPart
        {
            // Kept as a string, so any part text is accepted at this level. MakePdfA defaults its
            // part argument to "1".
            get => PdfAusgabe.Von(doc).PdfAPart;
            set => PdfAusgabe.Von(doc).PdfAPart = value;
        }

        /// <summary>
        /// Die PDF/A-Konformitaetsstufe (A oder B).
        /// </summary>
        public string? PdfAConformance
        {
            // The type lets any text through, not only A or B. MakePdfA defaults its conformance
            // argument to "B".
            get => PdfAusgabe.Von(doc).PdfAConformance;
            set => PdfAusgabe.Von(doc).PdfAConformance = value;
        }
    }

    /// <summary>
    /// Setzt die typische PDF/A-Ausgabe: den übergebenen <see cref="OutputIntent"/>,
    /// die Stufe <see cref="PdfAPart"/> und <see cref="PdfAConformance"/>.
    /// </summary>
    public static LayoutDocument MakePdfA(
        this LayoutDocument doc, OutputIntent outputIntent, string part = "1", string conformance = "B")
        => PdfAusgabe.Von(doc).MakePdfA(outputIntent, part, conformance);

    /// <summary>
    /// Blocks with the same receiver behave as if declared in one. This one only places PdfUaPart
    /// next to MakePdfUa.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <summary>
        /// Die PDF/UA-Teil-Ziffer.
        /// </summary>
        public string? PdfUaPart
        {
            // MakePdfUa takes only title and language, so a caller of that method cannot pick the
            // part through it.
            get => PdfAusgabe.Von(doc).PdfUaPart;
            set => PdfAusgabe.Von(doc).PdfUaPart = value;
        }
    }

    /// <summary>
    /// Setzt die typische PDF/UA-Ausgabe mit Titel und Sprache.
    /// </summary>
    public static LayoutDocument MakePdfUa(this LayoutDocument doc, string title, string language)
        => PdfAusgabe.Von(doc).MakePdfUa(title, language);

    /// <summary>
    /// Same receiver as the blocks above. It keeps the PDF/X info settings next to
    /// CheckPdfXConformance.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <summary>
        /// Wie die Info-Einträge zur <see cref="PdfXConformance"/>-Stufe geschrieben werden.
        /// </summary>
        public PdfXInfoKeyMode PdfXInfoKey
        {
            // This property only chooses how the info entries are written. The level itself comes
            // from PdfXConformance.
            get => PdfAusgabe.Von(doc).PdfXInfoKey;
            set => PdfAusgabe.Von(doc).PdfXInfoKey = value;
        }

        /// <summary>
        /// Der Info-Eintrag Trapped.
        /// </summary>
        public bool? Trapped
        {
            // Three states: null is distinct from false and is passed to PdfAusgabe unchanged.
            get => PdfAusgabe.Von(doc).Trapped;
            set => PdfAusgabe.Von(doc).Trapped = value;
        }
    }

    /// <summary>
    /// Prüft den derzeitigen Aufbau auf Konformität mit <paramref name="version"/>.
    /// </summary>
    public static PdfXConformanceReport CheckPdfXConformance(this LayoutDocument doc, PdfXVersion version)
        => PdfAusgabe.Von(doc).CheckPdfXConformance(version);

    /// <summary>
    /// Grouped with DownsampleImages. The limits set here are stored apart from the targetDpi
    /// passed to that method.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <summary>
        /// Der beabsichtigte Farbraum der Ausgabe.
        /// </summary>
        public AlnoTo.Pdf.Pages.IntendedColorSpace IntendedColorSpace
        {
            get => PdfAusgabe.Von(doc).IntendedColorSpace;
            set => PdfAusgabe.Von(doc).IntendedColorSpace = value;
        }

        /// <summary>
        /// Unterer Dpi-Grenzwert für Bilder.
        /// </summary>
        public double MinimumImageDpi
        {
            // Minimum and maximum are not compared here, so a minimum above the maximum is stored
            // without complaint at this level.
            get => PdfAusgabe.Von(doc).MinimumImageDpi;
            set => PdfAusgabe.Von(doc).MinimumImageDpi = value;
        }

        /// <summary>
        /// Oberer Dpi-Grenzwert für Bilder.
        /// </summary>
        public double MaximumImageDpi
        {
            // This limit is independent of DownsampleImages; setting it here does not by itself
            // call that method.
            get => PdfAusgabe.Von(doc).MaximumImageDpi;
            set => PdfAusgabe.Von(doc).MaximumImageDpi = value;
        }
    }

    /// <summary>
    /// Skaliert die Bilder auf <paramref name="targetDpi"/> herunter.
    /// </summary>
    public static LayoutDocument DownsampleImages(
        this LayoutDocument doc, double targetDpi, int quality = 80,
        AlnoTo.Imaging.JpegSubsampling subsampling = AlnoTo.Imaging.JpegSubsampling.Yuv420)
        => PdfAusgabe.Von(doc).DownsampleImages(targetDpi, quality, subsampling);

    /// <summary>
    /// Führt das Preflight des Dokuments aus.
    /// </summary>
    public static PreflightReport Preflight(this LayoutDocument doc)
        => PdfAusgabe.Von(doc).Preflight();

    /// <summary>
    /// Verschlüsselt die Ausgabe.
    /// </summary>
    public static LayoutDocument Encrypt(this LayoutDocument doc, PdfEncryption encryption)
        => PdfAusgabe.Von(doc).Encrypt(encryption);

    /// <summary>
    /// Legt fest, an welcher Seite und Stelle die Datei geöffnet wird.
    /// </summary>
    public static LayoutDocument OpenAt(
        this LayoutDocument doc, int pageIndex, double x = 0, double y = 0)
        => PdfAusgabe.Von(doc).OpenAt(pageIndex, x, y);

    /// <summary>
    /// Read-only: set through OpenAt and removed through ClearOpenAction. OpenAt defaults x and y
    /// to 0, so a call with only page index 3 yields (3, 0, 0). The tuple holds no name, so it
    /// cannot describe a target given through OpenAtNamedDestination.
    /// </summary>
    extension(LayoutDocument doc)
    {
        /// <summary>
        /// Die Stelle, an der die Datei geöffnet wird.
        /// </summary>
        public (int PageIndex, double X, double Y)? OpenActionTarget
            => PdfAusgabe.Von(doc).OpenActionTarget;
    }

    /// <summary>
    /// Entfernt die Öffnen-Aktion.
    /// </summary>
    public static void ClearOpenAction(this LayoutDocument doc)
        => PdfAusgabe.Von(doc).ClearOpenAction();

    /// <summary>
    /// Öffnet an einem benannten Ziel.
    /// </summary>
    public static LayoutDocument OpenAtNamedDestination(this LayoutDocument doc, string name)
        => PdfAusgabe.Von(doc).OpenAtNamedDestination(name);

    /// <summary>
    /// Hängt eine eingebettete Datei an.
    /// </summary>
    public static LayoutDocument AttachFile(
        this LayoutDocument doc, string name, System.ReadOnlyMemory<byte> content,
        string? description = null, string? mimeType = null, System.DateTimeOffset? modified = null)
        => PdfAusgabe.Von(doc).AttachFile(name, content, description, mimeType, modified);

    /// <summary>
    /// Macht das Dokument zu einem Portfolio mit der gegebenen Ansicht.
    /// </summary>
    public static LayoutDocument MakePortfolio(this LayoutDocument doc, PortfolioView view = PortfolioView.Details)
        => PdfAusgabe.Von(doc).MakePortfolio(view);

    /// <summary>
    /// Konfiguriert den zugrunde liegenden <see cref="PdfDocumentBuilder"/>.
    /// </summary>
    public static LayoutDocument ConfigureBuilder(
        this LayoutDocument doc, System.Action<PdfDocumentBuilder> configure)
        => PdfAusgabe.Von(doc).ConfigureBuilder(configure);

    /// <summary>
    /// Rendert unmittelbar ins PDF.
    /// </summary>
    public static byte[] Render(this LayoutDocument doc)
        => PdfAusgabe.Von(doc).Render();

    /// <summary>
    /// Rendert ins PDF und liefert den Layout-Bericht.
    /// </summary>
    public static byte[] Render(this LayoutDocument doc, out LayoutReport report)
        => PdfAusgabe.Von(doc).Render(out report);

    /// <summary>
    /// Rendert ins PDF und ruft nach dem Inhalt jeder Seite
    /// <paramref name="perPageAfterContent"/> auf.
    /// </summary>
    public static byte[] Render(
        this LayoutDocument doc, out LayoutReport report,
        System.Action<IZeichenflaeche, int, int> perPageAfterContent)
        => PdfAusgabe.Von(doc).Render(out report, perPageAfterContent);

    /// <summary>
    /// Rendert ins PDF und liefert zugleich Schriftbericht und Preflight.
    /// </summary>
    public static byte[] Render(
        this LayoutDocument doc, out LayoutReport report, out AlnoTo.Fonts.FontReport fonts,
        out PreflightReport preflight,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => PdfAusgabe.Von(doc).Render(out report, out fonts, out preflight, perPageAfterContent);

    /// <summary>
    /// Rendert ins PDF und liefert den Index.
    /// </summary>
    public static byte[] Render(
        this LayoutDocument doc, out LayoutReport report,
        out AlnoTo.Layout.DocumentIndex index,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => PdfAusgabe.Von(doc).Render(out report, out index, perPageAfterContent);

    /// <summary>
    /// Erfasst den Index des Dokuments.
    /// </summary>
    public static DocumentIndex CollectIndex(this LayoutDocument doc)
        => PdfAusgabe.Von(doc).CollectIndex();

    /// <summary>
    /// Rendert ins PDF mit einem Index im angegebenen Bereich und liefert
    /// <paramref name="index"/>.
    /// </summary>
    public static byte[] RenderWithIndex(
        this LayoutDocument doc, PageSize pageSize, double x, double y, double width, double height,
        IndexOptions options, out LayoutReport report, out DocumentIndex index,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => PdfAusgabe.Von(doc).RenderWithIndex(
            pageSize, x, y, width, height, options, out report, out index, perPageAfterContent);

    /// <summary>
    /// Rendert ins PDF mit mehreren Indexabschnitten <paramref name="sections"/>;
    /// der zusammengesetzte Index lebt in <paramref name="index"/>.
    /// </summary>
    public static byte[] RenderWithIndexes(
        this LayoutDocument doc, PageSize pageSize, double x, double y, double width, double height,
        System.Collections.Generic.IReadOnlyList<IndexSection> sections, out LayoutReport report,
        out DocumentIndex index,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => PdfAusgabe.Von(doc).RenderWithIndexes(
            pageSize, x, y, width, height, sections, out report, out index, perPageAfterContent);

    /// <summary>
    /// Rendert ins PDF und sammelt die Seiten der Querverweise.
    /// </summary>
    internal static byte[] RenderCollectingCrossReferences(
        this LayoutDocument doc, out LayoutReport report,
        out System.Collections.Generic.IReadOnlyDictionary<string, int> crossReferencePages,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent)
        => PdfAusgabe.Von(doc).RenderCollectingCrossReferences(
            out report, out crossReferencePages, perPageAfterContent);

    /// <summary>
    /// Rendert ins PDF und sammelt die Seiten der Rahmen.
    /// </summary>
    internal static byte[] RenderCollectingFramePages(
        this LayoutDocument doc, out LayoutReport report,
        out System.Collections.Generic.IReadOnlyDictionary<string, int> framePages,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => PdfAusgabe.Von(doc).RenderCollectingFramePages(
            out report, out framePages, perPageAfterContent);

    /// <summary>
    /// Rendert ins PDF und sammelt die Seiten der Rahmen und der Querverweise.
    /// </summary>
    public static byte[] RenderCollectingPageNumbers(
        this LayoutDocument doc, out LayoutReport report,
        out System.Collections.Generic.IReadOnlyDictionary<string, int> framePages,
        out System.Collections.Generic.IReadOnlyDictionary<string, int> crossReferencePages,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
        => PdfAusgabe.Von(doc).RenderCollectingPageNumbers(
            out report, out framePages, out crossReferencePages, perPageAfterContent);

    /// <summary>
    /// Rendert das PDF und liefert die Überschriften in Folge, mit Stufe und Seite.
    /// </summary>
    internal static byte[] RenderCollectingHeadings(
        this LayoutDocument doc, out LayoutReport report,
        out System.Collections.Generic.IReadOnlyList<(string Name, int Level, int Page)> headings,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent)
        => PdfAusgabe.Von(doc).RenderCollectingHeadings(
            out report, out headings, perPageAfterContent);

    /// <summary>
    /// Rendert das PDF und liefert die Fußnoten je Seite.
    /// </summary>
    internal static byte[] RenderCollectingFootnotes(
        this LayoutDocument doc, out LayoutReport report,
        out System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlyList<FootnoteMark>> footnotesByPage,
        System.Action<IZeichenflaeche, int, int>? perPageAfterContent)
        => PdfAusgabe.Von(doc).RenderCollectingFootnotes(
            out report, out footnotesByPage, perPageAfterContent);
}
