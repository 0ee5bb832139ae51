using System.Runtime.CompilerServices;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Dokument-only PDF-Ausgabe fuer <see cref="FlowDocument"/>. Der Fonds bleibt
/// layoutbezogen; alle internen PDF-Schalter liegen getrennt vom Fluss-Dokument.
/// </summary>
internal sealed class PdfFlussAusgabe
{
  /// <summary>Komprimiert den PDF-Inhaltsstream mit Deflate/FlateDecode.</summary>
  internal bool CompressStreams { get; set; } = true;

    /// <summary>Reihenfolge, in der berechnete Formularfelder ihren Wert fortschreiben.</summary>
    internal System.Collections.Generic.IList<string> FieldCalculationOrder { get; }
        = new System.Collections.Generic.List<string>();

    /// <summary>Niedrigste zulässige effektive Bildauflösung (in dpi) für den Preflight.</summary>
  internal double MinimumImageDpi { get; set; } = 300;

  /// <summary>Höchste zulässige effektive Bildauflösung (in dpi) für den Preflight.</summary>
  internal double MaximumImageDpi { get; set; } = 450;

  /// <summary>
  /// Keyed weakly on the document, so each FlowDocument gets exactly one settings object and this
  /// table never keeps a document alive.
  /// </summary>
  private static readonly ConditionalWeakTable<FlowDocument, PdfFlussAusgabe> Ablage = new();

  private PdfFlussAusgabe(FlowDocument dokument)
  {
    Dokument = dokument;
    // The transfer is queued when the object is created, but it reads the properties only when it
    // runs, so values set after Von still reach the layout document.
    dokument._deferredDocumentCalls.Add(UebertrageAuf);
  }

  /// <summary>
  /// Copies every PDF setting onto a freshly built layout document; it runs once per queued
  /// execution, not once per property change.
  /// </summary>
  private void UebertrageAuf(LayoutDocument document)
  {
    LayoutDocumentPdf.set_PageMode(document, PageMode);
    LayoutDocumentPdf.set_Layout(document, Layout);
    LayoutDocumentPdf.set_ViewerPreferences(document, ViewerPreferences);
    LayoutDocumentPdf.set_CompressStreams(document, CompressStreams);
    LayoutDocumentPdf.set_FormFieldFont(document, FormFieldFont);
    LayoutDocumentPdf.set_FormFieldsNeedAppearances(document, FormFieldsNeedAppearances);
    LayoutDocumentPdf.set_IncludeXmpMetadata(document, IncludeXmpMetadata);
    LayoutDocumentPdf.set_XmpMetadata(document, XmpMetadata);
    LayoutDocumentPdf.set_OutputIntent(document, OutputIntent);
    LayoutDocumentPdf.set_PdfXConformance(document, PdfXConformance);
    LayoutDocumentPdf.set_PdfAPart(document, PdfAPart);
    LayoutDocumentPdf.set_PdfAConformance(document, PdfAConformance);
    LayoutDocumentPdf.set_PdfUaPart(document, PdfUaPart);
    LayoutDocumentPdf.set_PdfXInfoKey(document, PdfXInfoKey);
        LayoutDocumentPdf.set_Trapped(document, Trapped);
        LayoutDocumentPdf.set_IntendedColorSpace(document, IntendedColorSpace);
        LayoutDocumentPdf.set_MinimumImageDpi(document, MinimumImageDpi);
        LayoutDocumentPdf.set_MaximumImageDpi(document, MaximumImageDpi);
    // Names are appended in list order to whatever the layout document already holds, and
    // duplicates are kept.
    foreach (string feldname in FieldCalculationOrder)
    {
      LayoutDocumentPdf.get_FieldCalculationOrder(document).Add(feldname);
    }
  }

    /// <summary>Dokument, dem die PDF-Einstellungen zugeordnet sind.</summary>
    internal FlowDocument Dokument { get; }

    /// <summary>
    /// Always returns the same instance for the same document, so settings made through separate
    /// Von calls add up.
    /// </summary>
    internal static PdfFlussAusgabe Von(FlowDocument dokument)
  {
    ArgumentNullException.ThrowIfNull(dokument);
    return Ablage.GetValue(dokument, static d => new PdfFlussAusgabe(d));
  }

  /// <summary>Sichtbare Startdarstellung des PDF-Viewers.</summary>
  internal PdfPageMode PageMode { get; set; }

  /// <summary>Blätterlayout beim Öffnen des PDFs.</summary>
  internal PageLayout Layout { get; set; }

  /// <summary>Anzeigeeinstellungen des PDF-Viewers.</summary>
  internal ViewerPreferences? ViewerPreferences { get; set; }

  /// <summary>Explizite Schrift für neue Formularfelder.</summary>
  internal PdfFont? FormFieldFont { get; set; }

  /// <summary>Erzeugt Viewer-Appearances für alle Formularfelder.</summary>
  internal bool FormFieldsNeedAppearances { get; set; }

  /// <summary>Fügt einen XMP-Metadatenstream ein.</summary>
  internal bool IncludeXmpMetadata { get; set; }

  /// <summary>Optionaler XMP-Metadaten-XML-Text.</summary>
  internal string? XmpMetadata { get; set; }

  /// <summary>Belegt den PDF/X-OutputIntent und das passende Profil.</summary>
  internal OutputIntent? OutputIntent { get; set; }

    /// <summary>Beabsichtigter Farbraum der Ausgabe.</summary>
    internal AlnoTo.Pdf.Pages.IntendedColorSpace IntendedColorSpace { get; set; }

  /// <summary>
  /// Verkleinert verlustfrei abgelegte Bilder, deren effektive Auflösung im Layout die
  /// Zielauflösung überschreitet, beim Rendern (JPEG-Re-Encode mit Qualität 1–100).
  /// </summary>
  internal FlowDocument DownsampleImages(double targetDpi, int quality = 80, AlnoTo.Imaging.JpegSubsampling subsampling = AlnoTo.Imaging.JpegSubsampling.Yuv420)
  {
    // NaN, infinities, zero and negative values are rejected here, at call time, because the
    // actual work is deferred to rendering.
    if (!double.IsFinite(targetDpi) || targetDpi <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(targetDpi), targetDpi,
          "Die Zielaufloesung muss endlich und groesser als 0 sein.");
    }

    // Both bounds are inclusive: 1 and 100 are accepted.
    if (quality is < 1 or > 100)
    {
      throw new ArgumentOutOfRangeException(nameof(quality), quality,
          "Die JPEG-Qualitaet muss zwischen 1 und 100 liegen.");
    }

    // Each call queues one more downsampling step; calling twice downsamples twice.
    Dokument._deferredDocumentCalls.Add(
      document => LayoutDocumentPdf.DownsampleImages(document, targetDpi, quality, subsampling));
    return Dokument;
  }

  /// <summary>Überprüft bekannte PDF/X-Risiken vor dem Flatten oder Schreiben.</summary>
    internal PreflightReport Preflight()
  {
    // Renders the whole document only for the report: the bytes are discarded and LastReport is
    // left unchanged.
    LayoutDocument document = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out _);
    LayoutDocumentPdf.Render(document, out _, out _, out PreflightReport report, finalPostPass);
    return report;
  }

  /// <summary>PDF/X-Konformität, gegen die die Ausgabe geprüft wird.</summary>
    internal PdfXVersion? PdfXConformance { get; set; }

  /// <summary>PDF/A-Teil, gegen den die Ausgabe geprüft wird.</summary>
  internal string? PdfAPart { get; set; }

    /// <summary>PDF/A-Konformitätsstufe.</summary>
    internal string? PdfAConformance { get; set; }

  /// <summary>
  /// Stellt das Dokument als PDF/A bereit: setzt den OutputIntent, den PDF/A-Teil und
  /// die Konformitätsstufe.
  /// </summary>
  internal FlowDocument MakePdfA(OutputIntent outputIntent, string part = "1", string conformance = "B")
  {
    ArgumentNullException.ThrowIfNull(outputIntent);
    // Replaces any earlier output intent. Part and conformance are taken as given, without
    // checking.
    OutputIntent = outputIntent;
    PdfAPart = part;
    PdfAConformance = conformance;
    return Dokument;
  }

  /// <summary>PDF/UA-Teil, gegen den die Ausgabe geprüft wird.</summary>
    internal string? PdfUaPart { get; set; }

    /// <summary>
    /// Stellt das Dokument als PDF/UA-1 bereit: Dokumenttitel, Tagging in der angegebenen
    /// Sprache und die Anzeigeeinstellung DisplayDocTitle.
    /// </summary>
    internal FlowDocument MakePdfUa(string title, string language)
  {
    // Null, empty and whitespace-only values are rejected.
    ArgumentException.ThrowIfNullOrWhiteSpace(title);
    ArgumentException.ThrowIfNullOrWhiteSpace(language);
    PdfUaPart = "1";
    Dokument.Title = title;
    Dokument.EnableTagging(language);
    // Existing viewer preferences are kept; only DisplayDocTitle is forced on.
    ViewerPreferences ??= new ViewerPreferences();
    ViewerPreferences.DisplayDocTitle = true;
    return Dokument;
  }

    /// <summary>Modus des PDF/X-Infoschlüssels.</summary>
  internal PdfXInfoKeyMode PdfXInfoKey { get; set; }

    /// <summary>Der im Informationswörterbuch gesetzte Schlüssel <c>/Trapped</c>.</summary>
    internal bool? Trapped { get; set; }

    /// <summary>Prüft die erzeugte Ausgabe gegen den PDF/X-Teil.</summary>
    internal PdfXConformanceReport CheckPdfXConformance(PdfXVersion version)
  {
    // Builds its own layout document and ignores the post pass; LastReport is left unchanged.
    return LayoutDocumentPdf.CheckPdfXConformance(
        Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> _, out _),
        version);
  }

  /// <summary>Verschlüsselt das PDF mit den angegebenen Einstellungen.</summary>
  internal FlowDocument Encrypt(AlnoTo.Pdf.Security.PdfEncryption encryption)
  {
    ArgumentNullException.ThrowIfNull(encryption);
    // The encryption object is captured by reference and only used when the build runs the queued
    // call.
    Dokument._deferredDocumentCalls.Add(document => LayoutDocumentPdf.Encrypt(document, encryption));
    return Dokument;
  }

  /// <summary>Stellt beim Öffnen des Dokuments die angegebene Seite und Position sichtbar an.</summary>
  internal FlowDocument OpenAt(int pageIndex, double x = 0, double y = 0)
  {
    // Page index and coordinates are not checked here; they are passed on unchanged at build time.
    Dokument._deferredDocumentCalls.Add(document => LayoutDocumentPdf.OpenAt(document, pageIndex, x, y));
    return Dokument;
  }

  /// <summary>
  /// Stellt beim Öffnen das benannte Ziel <paramref name="name"/> sichtbar an.
  /// </summary>
  internal FlowDocument OpenAtNamedDestination(string name)
  {
    // Only null and empty names are rejected; a whitespace-only name passes.
    if (string.IsNullOrEmpty(name))
    {
      throw new ArgumentException("Zielname darf nicht leer sein.", nameof(name));
    }

    Dokument._deferredDocumentCalls.Add(document => LayoutDocumentPdf.OpenAtNamedDestination(document, name));
    return Dokument;
  }

  /// <summary>
  /// Legt eine Datei als Dokumentanhang ab — im PDF einen eingebetteten Datei-Stream
  /// mit optionaler Beschreibung, MIME-Typ und Änderungsdatum.
  /// </summary>
  internal FlowDocument AttachFile(
      string name,
      System.ReadOnlyMemory<byte> content,
      string? description = null,
      string? mimeType = null,
      System.DateTimeOffset? modified = null)
  {
    if (string.IsNullOrEmpty(name))
    {
      throw new ArgumentException("Name darf nicht leer sein.", nameof(name));
    }

    // The memory view is captured, not a copy of the bytes, so the underlying buffer is read when
    // the queued call runs and must stay unchanged until the build.
    Dokument._deferredDocumentCalls.Add(document =>
        LayoutDocumentPdf.AttachFile(document, name, content, description, mimeType, modified));
    return Dokument;
  }

  /// <summary>
  /// Aktiviert den PDF-Portfolio-Modus: beim Oeffnen erscheinen die angehängten Dateien
  /// in einer Sammelansicht.
  /// </summary>
  internal FlowDocument MakePortfolio(PortfolioView view = PortfolioView.Details)
  {
    Dokument._deferredDocumentCalls.Add(document => LayoutDocumentPdf.MakePortfolio(document, view));
    return Dokument;
  }

  /// <summary>
  /// Setzt zusätzliche PDF-Einstellungen direkt auf dem PDF-Builder.
  /// </summary>
  internal FlowDocument ConfigureBuilder(System.Action<PdfDocumentBuilder> configure)
  {
    ArgumentNullException.ThrowIfNull(configure);
    // Runs against the builder on every build that executes the queued calls, not just once.
    Dokument._deferredDocumentCalls.Add(document => LayoutDocumentPdf.ConfigureBuilder(document, configure));
    return Dokument;
  }

  /// <summary>
  /// Rendert das Dokument vor (Seiten-Overflow + Nachlauf-Durchgang) und schreibt die PDF-Bytes.
  /// </summary>
  internal byte[] Build()
  {
    LayoutDocument document = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out _);
    // Every Build overload stores the report on the document, so LastReport reflects the most
    // recent render.
    byte[] bytes = LayoutDocumentPdf.Render(document, out LayoutReport report, finalPostPass);
    Dokument.LastReport = report;
    return bytes;
  }

  /// <summary>
  /// Rendert das Dokument vor (Seiten-Overflow + Nachlauf-Durchgang), schreibt die PDF-Bytes
  /// UND reicht den Layout-Bericht zurueck.
  /// </summary>
  internal byte[] Build(out LayoutReport report)
  {
    LayoutDocument document = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out _);
    byte[] bytes = LayoutDocumentPdf.Render(document, out report, finalPostPass);
    Dokument.LastReport = report;
    return bytes;
  }

  /// <summary>
  /// Sammelt die Einzeldrucke mehrerer Seriendruck-Datensaetze direkt in <b>einem</b> PDF
  /// statt einer Datei je Datensatz: derselbe Blocksatz, je Datensatz durch seine
  /// Textumleitung geleitet, in Folge und je mit Seitenumbruch dazwischen.
  /// </summary>
  internal byte[] RenderMerged(
      System.Collections.Generic.IReadOnlyList<System.Func<string, string>> recordTransforms)
  {
    // Only page size, style, the properties set here and the fields assigned below carry over.
    // Anything else on Dokument, including its queued PDF calls, is not copied into the merged
    // document.
    FlowDocument merge = new FlowDocument(Dokument._pageSize, Dokument._style)
    {
      DefaultBleed = Dokument.DefaultBleed,
      DefaultPasteboard = Dokument.DefaultPasteboard,
      PageRotation = Dokument.PageRotation,
    };
    // Dieselbe geteilte Schriftenbibliothek fuer alle Datensaetze.
    merge._fontLibrary = Dokument._fontLibrary;
    merge._styles = Dokument._styles;
    merge._taggingLanguage = Dokument._taggingLanguage;
    merge._hyphenator = Dokument._hyphenator;
    merge._hyphenationLanguage = Dokument._hyphenationLanguage;
    merge._headerDraw = Dokument._headerDraw;
    merge._footerDraw = Dokument._footerDraw;
    merge._columnCount = Dokument._columnCount;
    merge._columnGutter = Dokument._columnGutter;
    merge._columnFill = Dokument._columnFill;
    merge._mirrorMargins = Dokument._mirrorMargins;
    merge._minLinesTogether = Dokument._minLinesTogether;
    merge._lineNumbering = Dokument._lineNumbering;

    // Page breaks go only between records, never before the first or after the last. An empty list
    // yields a document with no blocks.
    bool erster = true;
    foreach (System.Func<string, string> transform in recordTransforms)
    {
      if (!erster)
      {
        merge._blocks.Add(new FlowDocument.PageBreakBlock());
      }

      erster = false;
      foreach (FlowDocument.Block abschnitt in Dokument._blocks)
      {
        // Every record starts again from the same source blocks; only the transformed copy goes
        // into the merge.
        merge._blocks.Add(FlowDocument.TransformBlockText(abschnitt, transform));
      }
    }

    // The merged document is rendered in its own right; this document's LastReport is not touched.
    return FlowDocumentPdf.Build(merge);
  }

  /// <summary>
  /// Rendert wie <see cref="Build(out LayoutReport)"/> und reicht zusaetzlich die tatsaechlich
  /// verbrauchten Schriften und den PDF-Preflight-Bericht zurueck.
  /// </summary>
  internal byte[] Build(
      out AlnoTo.Fonts.FontReport fonts,
      out PreflightReport preflight)
  {
    LayoutDocument document = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out _);
    // A single render supplies the bytes, the layout report, the fonts and the preflight report
    // together.
    byte[] bytes = LayoutDocumentPdf.Render(document, out LayoutReport report, out fonts, out preflight, finalPostPass);
    Dokument.LastReport = report;
    return bytes;
  }

  /// <summary>
  /// Rendert das Dokument und ordnet die im Text annotierten Indexeintraege den Seiten zu,
  /// auf denen sie tatsaechlich fliessen.
  /// </summary>
  internal byte[] BuildWithIndex(out DocumentIndex index, IndexOptions? options = null)
  {
    LayoutDocument document = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out double leading);

    // Usable text height, e.g. 842 − 72 − 72 = 698 points for a 842-point page with 72-point top
    // and bottom margins.
    double contentHeight = Dokument._pageSize.HeightPoints
                           - Dokument._style.MarginTop
                           - Dokument._style.MarginBottom;
    byte[] bytes = LayoutDocumentPdf.RenderWithIndex(
        document, Dokument._pageSize, Dokument._style.MarginLeft, Dokument._style.MarginBottom,
        leading, contentHeight, options, out LayoutReport report, out index,
        finalPostPass);
    Dokument.LastReport = report;
    return bytes;
  }

  /// <summary>
  /// Rendert das Dokument und teilt die annotierten Indexeintraege auf die
  /// <paramref name="sections"/> auf. <paramref name="fullIndex"/> enthält alle aufgelösten Einträge.
  /// </summary>
  internal byte[] BuildWithIndexes(
      System.Collections.Generic.IReadOnlyList<IndexSection> sections,
      out DocumentIndex fullIndex)
  {
    // fullIndex receives every resolved entry, independent of how the sections split them.
    ArgumentNullException.ThrowIfNull(sections);
    LayoutDocument document = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out double leading);

    double contentHeight = Dokument._pageSize.HeightPoints
                           - Dokument._style.MarginTop
                           - Dokument._style.MarginBottom;
    byte[] bytes = LayoutDocumentPdf.RenderWithIndexes(
        document, Dokument._pageSize, Dokument._style.MarginLeft, Dokument._style.MarginBottom,
        leading, contentHeight, sections, out LayoutReport report, out fullIndex,
        finalPostPass);
    Dokument.LastReport = report;
    return bytes;
  }

  /// <summary>
  /// Rendert das Dokument, sammelt die Seiten der Querverweis-Ziele und rendert erneut,
  /// bis die Seiten konvergieren (hoechstens einige Durchlaeufe).
  /// </summary>
  internal byte[] BuildResolvingCrossReferences(
      out System.Collections.Generic.IReadOnlyList<ResolvedCrossReference> resolved)
  {
    // Starts empty, so the first pass renders with no target pages known yet.
    var pages = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
    byte[] bytes;
    try
    {
      // The loop stops on the first pass whose output matches its input, or at pass index 5: at
      // most 6 renders.
      const int MaxPasses = 5;
      System.Collections.Generic.IReadOnlyDictionary<string, int> documentPages;
      for (int pass = 0; ; pass++)
      {
        // Target pages from the previous pass are fed into the build. Printing them can shift the
        // layout, which is why the loop repeats.
        Dokument._crossReferencePages = pages;
        LayoutDocument doc = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out _);
        bytes = LayoutDocumentPdf.RenderCollectingCrossReferences(doc, out LayoutReport report, out documentPages, finalPostPass);
        Dokument.LastReport = report;
        // Compares the pages this render used with the pages it produced.
        if (FlowDocument.SamePages(pages, documentPages) || pass >= MaxPasses)
        {
          break;
        }

        // Copied with the ordinal comparer, so the next pass does not share the render's own
        // dictionary.
        pages = new System.Collections.Generic.Dictionary<string, int>(documentPages, System.StringComparer.Ordinal);
      }

      // Built from the last render's pages. If the pass limit was reached, these can differ from
      // the pages that render printed.
      resolved = Dokument.BuildResolvedList(documentPages);
    }
    finally
    {
      // Cleared even on failure, so later plain builds do not print stale cross-reference pages.
      Dokument._crossReferencePages = null;
    }

    return bytes;
  }

  /// <summary>
  /// Fussnoten setzen: der erste Durchlauf sammelt die annotierten Fussnoten je Seite,
  /// der zweite rendert sie in den Seitenfuss.
  /// </summary>
  internal byte[] BuildWithFootnotes(out FootnoteReport report)
  {
    // First pass only collects which footnotes land on which page.
    byte[] bytes = LayoutDocumentPdf.RenderCollectingFootnotes(
        Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out _),
        out LayoutReport layoutReport,
        out System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlyList<FootnoteMark>> collected,
        finalPostPass);
    Dokument.LastReport = layoutReport;
    int count = collected.Values.Sum(v => v.Count);
    // With no footnotes the first render is final, and the second pass is skipped.
    if (count == 0)
    {
      report = new FootnoteReport(0);
      return bytes;
    }

    // Second pass on a fresh layout document. The footnote drawing is chained onto its own post
    // pass, using the pages collected in the first pass.
    byte[] final = LayoutDocumentPdf.Render(
        Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> secondPostPass, out _),
        out LayoutReport rereport,
        Dokument.ComposeFootnotePostPass(secondPostPass, collected));
    Dokument.LastReport = rereport;
    report = new FootnoteReport(count);
    return final;
  }

  /// <summary>
  /// Inhaltsverzeichnis ueber die annotierten Ueberschriften errichten: je Ueberschrift
  /// die erste Seite, auf der sie druckt.
  /// </summary>
  internal byte[] BuildWithTableOfContents(out TableOfContentsResult toc)
  {
    System.Collections.Generic.IReadOnlyList<(string Text, int Level)> entries = Dokument.CollectTocHeadings();

    // Keyed by heading text, so headings with identical text share one page entry.
    System.Collections.Generic.Dictionary<string, int> pagesByText = ResolveTableOfContentsPages(out byte[] bytes);

    toc = FlowDocument.TableOfContentsResultFor(entries, pagesByText);
    return bytes;
  }

  /// <summary>
  /// Inhaltsverzeichnis UND Fussnoten kombiniert: nach der Seitenaufloesung des
  /// Inhaltsverzeichnisses werden die Fussnoten gesetzt.
  /// </summary>
  internal byte[] BuildWithTableOfContentsAndFootnotes(
      out TableOfContentsResult toc,
      out FootnoteReport footnotes)
  {
    System.Collections.Generic.IReadOnlyList<(string Text, int Level)> entries = Dokument.CollectTocHeadings();

    // The resolution bytes are discarded. Its finally has already cleared _tocPages, so they are
    // set again below.
    System.Collections.Generic.Dictionary<string, int> pagesByText = ResolveTableOfContentsPages(out _);

    try
    {
      // Dritter (Stempel-)Durchlauf: das Inhaltsverzeichnis ist geschrieben (die
      // Seitenzahlen sitzen), die Fussnoten folgen oben drauf.
      Dokument._tocPages = pagesByText;
      // Both footnote renders run while _tocPages is set, so the printed contents keep their
      // resolved numbers.
      byte[] bytes = BuildWithFootnotes(out footnotes);
      toc = FlowDocument.TableOfContentsResultFor(entries, pagesByText);
      return bytes;
    }
    finally
    {
      Dokument._tocPages = null;
    }
  }

  /// <summary>
  /// Lebender Kolumnentitel: ein erster Durchlauf sammelt die Ueberschriften der Stufe
  /// <paramref name="headingLevel"/>; der zweite Durchlauf reicht je Seite die zuletzt
  /// vorgekommene Ueberschrift (oder <c>null</c>) an <paramref name="draw"/>.
  /// </summary>
  internal byte[] BuildWithRunningHeader(
      int headingLevel,
      System.Action<IZeichenflaeche, int, int, string?> draw)
  {
    ArgumentNullException.ThrowIfNull(draw);

    // A throwaway render, used only to learn on which page each heading lands.
    LayoutDocument sample = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> firstFooter, out _);
    LayoutDocumentPdf.RenderCollectingHeadings(
        sample, out _, out System.Collections.Generic.IReadOnlyList<(string Text, int Level, int Page)> headings, firstFooter);
    // OrderBy is stable, so headings on the same page keep render order and the last of them wins
    // for that page.
    var sorted = headings.Where(h => h.Level == headingLevel).OrderBy(h => h.Page).ToList();

    byte[] bytes = LayoutDocumentPdf.Render(
        Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out _),
        out LayoutReport report,
        (canvas, pageIndex, pageCount) =>
        {
          // The document's own post pass draws first, so draw paints on top of it.
          finalPostPass?.Invoke(canvas, pageIndex, pageCount);

          string? current = null;
          // Picks the last matching heading whose page is not after the current page; pages before
          // the first such heading get null.
          foreach ((string Text, int Level, int Page) heading in sorted)
          {
            if (heading.Page > pageIndex)
            {
              break;
            }

            current = heading.Text;
          }

          draw(canvas, pageIndex, pageCount, current);
        });
    Dokument.LastReport = report;
    return bytes;
  }

  /// <summary>
  /// Seitenzahl-Aufloesung der Inhaltsverzeichniszeilen: rendert erneut, bis die Seiten
  /// der Ueberschriften konvergieren (hoechstens einige Durchlaeufe).
  /// </summary>
  internal System.Collections.Generic.Dictionary<string, int> ResolveTableOfContentsPages(out byte[] bytes)
  {
    // Starts empty, so the first pass renders the contents without page numbers.
    var pages = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
    try
    {
      const int MaxPasses = 5;
      // Same limit as for cross-references: at most 6 renders.
      for (int pass = 0; ; pass++)
      {
        Dokument._tocPages = pages;
        LayoutDocument doc = Dokument.BuildDocument(out System.Action<IZeichenflaeche, int, int> finalPostPass, out _);
        bytes = LayoutDocumentPdf.RenderCollectingHeadings(doc, out LayoutReport report, out System.Collections.Generic.IReadOnlyList<(string Text, int Level, int Page)> appeared, finalPostPass);
        Dokument.LastReport = report;
        System.Collections.Generic.Dictionary<string, int> resolved = FlowDocument.FirstOccurrencePages(appeared);
        // When the limit is hit, the last render's pages are returned whether or not they matched
        // that render's input.
        if (FlowDocument.SamePages(pages, resolved) || pass >= MaxPasses)
        {
          pages = resolved;
          break;
        }

        pages = resolved;
      }
    }
    finally
    {
      // Always cleared, even on failure; callers that need the pages afterwards must set them
      // again.
      Dokument._tocPages = null;
    }

    return pages;
  }
}
