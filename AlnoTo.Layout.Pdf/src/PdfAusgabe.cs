using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Layout.Vorlagen;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Parametriert den PDF-Export eines <see cref="LayoutDocument"/>.
/// </summary>
/// <remarks>
/// Die Instanz je Dokument liefert <see cref="Von"/>. Jeder der Methoden-Ketten-Aufrufe
/// setzt ein Feld; beim Export (<see cref="Render()"/>) werden die Felder an den <see cref="PdfDocumentBuilder"/>
/// uebergeben, danach laufen die aufgeschobenen Builder-Aufrufe.
/// </remarks>
internal sealed class PdfAusgabe
{
    /// <summary>
    /// Ties one instance to each document without keeping the document alive; the entry goes away
    /// with the document.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutDocument, PdfAusgabe> Ablage = new ConditionalWeakTable<LayoutDocument, PdfAusgabe>();

    private (double Aufloesung, int Qualität, JpegSubsampling Abstastung)? _downsampleRequest;
    private (int Seite, double X, double Oben)? _openAt;
    private readonly List<Action<PdfDocumentBuilder>> _deferredBuilderCalls = new List<Action<PdfDocumentBuilder>>();
    private readonly List<Action<PdfDocumentBuilder>> _builderConfigurators = new List<Action<PdfDocumentBuilder>>();

    internal bool CompressStreams { get; set; } = true;

    private PdfAusgabe(LayoutDocument dokument)
    {
        Dokument = dokument;
    }

    internal LayoutDocument Dokument { get; }

    /// <summary>
    /// Liefert die zum Dokument gehoerende Instanz und legt sie beim ersten Aufruf an.
    /// </summary>
    internal static PdfAusgabe Von(LayoutDocument dokument)
    {
        ArgumentNullException.ThrowIfNull(dokument);
        // Repeated calls return the same instance, so settings from chained calls add up on it.
        return Ablage.GetValue(dokument, d => new PdfAusgabe(d));
    }

    internal PdfPageMode PageMode { get; set; }

    internal PageLayout Layout { get; set; }

    internal ViewerPreferences? ViewerPreferences { get; set; }

    // Nachschlage-Liste, die beim Rendern in das Dokument geht und die der Aufrufer vor dem Export um Eintraege
    // ergaenzen kann; die Reihenfolge ist die Berechnungsfolge.
    internal System.Collections.Generic.IList<string> FieldCalculationOrder { get; } = new System.Collections.Generic.List<string>();

    internal double MinimumImageDpi { get; set; } = 300d;

    internal double MaximumImageDpi { get; set; } = 450d;

    internal PdfFont? FormFieldFont { get; set; }

    internal bool FormFieldsNeedAppearances { get; set; }

    internal bool IncludeXmpMetadata { get; set; }

    internal string? XmpMetadata { get; set; }

    internal OutputIntent? OutputIntent { get; set; }

    internal PdfXVersion? PdfXConformance { get; set; }

    internal string? PdfAPart { get; set; }

    internal string? PdfAConformance { get; set; }

    /// <summary>
    /// Das Dokument als PDF/A ausgeben; setzt Ausgabebedingung, Teil und Konformitaetsstufe.
    /// </summary>
    internal LayoutDocument MakePdfA(OutputIntent outputIntent, string part = "1", string conformance = "B")
    {
        ArgumentNullException.ThrowIfNull(outputIntent);
        // Overwrites earlier PDF/A values and leaves the PDF/X setting alone.
        OutputIntent = outputIntent;
        PdfAPart = part;
        PdfAConformance = conformance;
        return Dokument;
    }

    internal string? PdfUaPart { get; set; }

    /// <summary>
    /// Das Dokument als PDF/UA-1 ausgeben: setzt Titel und Sprache, schaltet das Tagging ein und
    /// laesst die Anzeige den Dokumenttitel zeigen.
    /// </summary>
    internal LayoutDocument MakePdfUa(string title, string language)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        // Always part 1; the part cannot be chosen here.
        PdfUaPart = "1";
        Dokument.Title = title;
        Dokument.EnableTagging(language);
        // Existing viewer preferences are kept and only the title display is switched on.
        ViewerPreferences ??= new ViewerPreferences();
        ViewerPreferences.DisplayDocTitle = true;
        return Dokument;
    }

    internal PdfXInfoKeyMode PdfXInfoKey { get; set; }

    internal bool? Trapped { get; set; }

    /// <summary>
    /// Baut das Dokument ohne gesetzte PDF/X-Konformitaet und prueft das Ergebnis gegen <paramref name="version"/>.
    /// </summary>
    internal PdfXConformanceReport CheckPdfXConformance(PdfXVersion version)
    {
        // Conformance is cleared so the build is not made to any PDF/X version. The builder is
        // then checked against the requested version, and the setting is restored in finally even
        // if rendering throws.
        PdfXVersion? gesetzt = PdfXConformance;
        PdfXConformance = null;
        try
        {
            // The bytes and post-processing are discarded; only the built builder is checked.
            RenderCore(out _, null, null, out _, out _, out PdfDocumentBuilder builder);
            return builder.CheckPdfXConformance(version);
        }
        finally
        {
            PdfXConformance = gesetzt;
        }
    }

    internal IntendedColorSpace IntendedColorSpace { get; set; }

    // ---------------- Ressourcen-Optimierung ----------------

    /// <summary>
    /// Im Dokument enthaltene JPEG-Bilder beim Export auf die Zielaufloesung herunterrechnen.
    /// </summary>
    /// <param name="targetDpi">Ziel-Aufloesung in Punkt pro Zoll. Muss endlich sein und
    /// groesser als 0; andernfalls wird eine <see cref="ArgumentOutOfRangeException"/> geworfen.</param>
    /// <param name="quality">Qualitaetswert zwischen 1 und 100 fuer das
    /// Ziel-JPEG (Voreinstellung 80).</param>
    /// <param name="subsampling">Chroma-Abtastung des Ziel-JPEGs; im
    /// Standard 4:2:0 (<see cref="JpegSubsampling.Yuv420"/>).</param>
    internal LayoutDocument DownsampleImages(double targetDpi, int quality = 80, JpegSubsampling subsampling = JpegSubsampling.Yuv420)
    {
        // NaN fails every comparison and would get past the <= 0 test, so it is checked on its
        // own.
        if (double.IsNaN(targetDpi) || double.IsInfinity(targetDpi) || targetDpi <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(targetDpi), targetDpi, "Die Zielaufloesung muss endlich und groesser als 0 sein.");
        }
        if (quality < 1 || quality > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(quality), quality, "Die JPEG-Qualitaet muss zwischen 1 und 100 liegen.");
        }
        // Stored only after validation, so a stored request is always in range. A later call
        // replaces the earlier one.
        _downsampleRequest = (targetDpi, quality, subsampling);
        return Dokument;
    }

    /// <summary>
    /// Das Dokument rendern und den <see cref="PreflightReport"/> liefern.
    /// </summary>
    internal PreflightReport Preflight()
    {
        // Preflight costs a full render, including post-processing.
        Render(out _, out _, out PreflightReport preflight);
        return preflight;
    }

    /// <summary>
    /// Das PDF beim Bauen ueber <see cref="PdfDocumentBuilder.Encrypt"/> verschluesseln; der Aufruf
    /// wird bis zum Bauen aufgeschoben.
    /// </summary>
    internal LayoutDocument Encrypt(PdfEncryption encryption)
    {
        ArgumentNullException.ThrowIfNull(encryption);
        // Each call adds another action. All of them run on every build, in call order.
        _deferredBuilderCalls.Add(builder => builder.Encrypt(encryption));
        return Dokument;
    }

    /// <summary>
    /// Hinterlegt, welche Seite beim Oeffnen angezeigt wird; wird beim Bauen an
    /// <see cref="PdfDocumentBuilder.OpenAt"/> weitergegeben.
    /// </summary>
    internal LayoutDocument OpenAt(int pageIndex, double x = 0d, double y = 0d)
    {
        // Replaces any earlier target. The page index is not checked here.
        _openAt = (pageIndex, x, y);
        return Dokument;
    }

    /// <summary>
    /// Die mit <see cref="OpenAt"/> hinterlegte Zielseite.
    /// </summary>
    /// <returns><c>null</c>, wenn nichts beim Oeffnen einzustellen ist.</returns>
    internal (int Seite, double X, double Oben)? OpenActionTarget
    {
        get { return _openAt; }
    }

    /// <summary>
    /// Die beim Oeffnen aufzuschlagende Seite entfernen.
    /// </summary>
    internal void ClearOpenAction()
    {
        // Affects only the target set with OpenAt; named-destination actions already deferred stay
        // in place.
        _openAt = null;
    }

    /// <summary>
    /// Dokument beim Oeffnen am benannten Ziel aufschlagen, als Ausdruck von
    /// <see cref="PdfDocumentBuilder.OpenAtNamedDestination"/>.
    /// Wird erst im Bau umgesetzt.
    /// </summary>
    internal LayoutDocument OpenAtNamedDestination(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Zielname darf nicht leer sein.", nameof(name));
        }
        _deferredBuilderCalls.Add(builder => builder.OpenAtNamedDestination(name));
        return Dokument;
    }

    // ---------------- Anlagen der Datei ----------------

    /// <summary>
    /// Datei in das Dokument einlegen, als Ausdruck von <see cref="PdfDocumentBuilder.AttachFile"/>.
    /// Wird erst im Bau umgesetzt.
    /// </summary>
    /// <param name="name">Dateiname mit Erweiterung, kein Pfad.</param>
    /// <param name="content">Inhalt der Datei.</param>
    /// <param name="description">Kurzbeschreibung des Zwecks der Anlage.</param>
    /// <param name="mimeType">Medientyp der Datei, etwa <c>application/pdf</c>.</param>
    /// <param name="modified">Zeitstempel der letzten Aenderung.</param>
    internal LayoutDocument AttachFile(string name, ReadOnlyMemory<byte> content, string? description = null, string? mimeType = null, DateTimeOffset? modified = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Name darf nicht leer sein.", nameof(name));
        }
        // The content is captured as a ReadOnlyMemory without copying. Changes to the underlying
        // buffer before the build show up in the attachment.
        _deferredBuilderCalls.Add(builder => builder.AttachFile(name, content, description, mimeType, modified));
        return Dokument;
    }

    /// <summary>
    /// Die Datei-Anlagen als PDF-Portfolio zeigen, als Ausdruck von <see cref="PdfDocumentBuilder.MakePortfolio"/>.
    ///       Wird aufgeschoben, damit der Aufruf auch greift, wenn <c>AttachFile</c> nach ihm abgesetzt wird.
    /// </summary>
    /// <param name="view">Anzeigeart der Anlagen im Portfolio.</param>
    internal LayoutDocument MakePortfolio(PortfolioView view = PortfolioView.Details)
    {
        // Goes into the same deferred list as AttachFile and runs in call order relative to it.
        _deferredBuilderCalls.Add(builder => builder.MakePortfolio(view));
        return Dokument;
    }

    /// <summary>
    /// Zugriff auf den <see cref="PdfDocumentBuilder"/> für Aufrufe, die kein eigenes Feld tragen.
    /// Die Aktionen laufen beim Bauen nach allen uebrigen Einstellungen; mehrfach registrierte
    /// Konfigurationsaktionen laufen in Registrierungsfolge.
    /// </summary>
    internal LayoutDocument ConfigureBuilder(Action<PdfDocumentBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        // Runs after all fields and deferred calls, in registration order.
        _builderConfigurators.Add(configure);
        return Dokument;
    }

    /// <summary>
    /// Das Dokument rendern und in Bytes umsetzen.
    /// </summary>
    /// <returns>fertige PDF-Datei als Byte-Folge.</returns>
    /// <exception cref="InvalidOperationException">falls weder Seite noch Fluss-Region hinterlegt ist.</exception>
    internal byte[] Render()
    {
        return Render(out _);
    }

    /// <summary>
    /// Das Dokument wie bei <see cref="Render()"/> rendern und den Satzbericht
    /// an <paramref name="report"/> liefern.
    /// </summary>
    internal byte[] Render(out LayoutReport report)
    {
        return Render(out report, perPageAfterContent: null);
    }

    /// <summary>
    /// Wie <see cref="Render(out LayoutReport)"/>, reicht jede Seite an <paramref name="perPageAfterContent"/> durch,
    /// und zwar nach dem Inhalt der Seite; <c>null</c> laesst die Seiten unveraendert.
    /// </summary>
    internal byte[] Render(out LayoutReport report, Action<IZeichenflaeche, int, int>? perPageAfterContent)
    {
        return RenderCore(out report, perPageAfterContent, index: null, out _, out _, out _);
    }

    /// <summary>
    /// Wie <see cref="Render(out LayoutReport)"/>, gibt aber zusaetzlich den Schriftenbericht
    /// <paramref name="fonts"/> und den <see cref="PreflightReport"/> zurueck.
    /// </summary>
    /// <exception cref="InvalidOperationException">falls weder Seite noch Fluss-Region hinterlegt ist.</exception>
    internal byte[] Render(out LayoutReport report, out FontReport fonts, out PreflightReport preflight,
                           Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
    {
        return RenderCore(out report, perPageAfterContent, index: null, out fonts, out preflight, out _);
    }

    /// <summary>
    /// Wie <see cref="Render(out LayoutReport, Action{IZeichenflaeche, int, int}?)"/>, sammelt aber zusaetzlich
    /// die Seiten der Kreuzverweis-Ziele nach ihrem Namen.
    /// </summary>
    internal byte[] RenderCollectingCrossReferences(out LayoutReport report,
                                                  out IReadOnlyDictionary<string, int> crossReferencePages,
                                                  Action<IZeichenflaeche, int, int> perPageAfterContent)
    {
        var collector = new CrossReferenceCollector();
        byte[] pdf = RenderCore(out report, perPageAfterContent, index: null, out _, out _, out _, crossReferences: collector);
        // The collector is filled during the pass and read only after it.
        crossReferencePages = collector.PagesByName;
        return pdf;
    }

    /// <summary>
    /// Wie <see cref="RenderCollectingCrossReferences"/>, sammelt aber die Seiten der Rahmen nach ihrem Namen.
    /// </summary>
    internal byte[] RenderCollectingFramePages(out LayoutReport report,
                                             out IReadOnlyDictionary<string, int> framePages,
                                             Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
    {
        var collector = new CrossReferenceCollector();
        byte[] pdf = RenderCore(out report, perPageAfterContent, index: null, out _, out _, out _, framePages: collector);
        framePages = collector.PagesByName;
        return pdf;
    }

    /// <summary>
    /// Wie <see cref="RenderCollectingCrossReferences"/> und <see cref="RenderCollectingFramePages"/> im selben
    /// Durchlauf — sammelt die Seiten der Kreuzverweis-Ziele und der Rahmen gemeinsam.
    /// </summary>
    internal byte[] RenderCollectingPageNumbers(out LayoutReport report,
                                              out IReadOnlyDictionary<string, int> framePages,
                                              out IReadOnlyDictionary<string, int> crossReferencePages,
                                              Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
    {
        var frames = new CrossReferenceCollector();
        var refs = new CrossReferenceCollector();
        byte[] pdf = RenderCore(out report, perPageAfterContent, index: null, out _, out _, out _,
                                crossReferences: refs, framePages: frames);
        framePages = frames.PagesByName;
        crossReferencePages = refs.PagesByName;
        return pdf;
    }

    /// <summary>
    /// Wie <see cref="RenderCollectingCrossReferences"/>, sammelt aber die Ueberschriften mit Text,
    /// Gliederungstiefe und Seitenindex.
    /// </summary>
    internal byte[] RenderCollectingHeadings(out LayoutReport report,
                                           out IReadOnlyList<(string Text, int Level, int Page)> headings,
                                           Action<IZeichenflaeche, int, int> perPageAfterContent)
    {
        var collector = new OutlineCollector();
        byte[] pdf = RenderCore(out report, perPageAfterContent, index: null, out _, out _, out _,
                                crossReferences: null, headingPages: collector);
        // Flattened into text, level and page index, in the order the collector returns them.
        headings = collector.FlatEntries();
        return pdf;
    }

    /// <summary>
    /// Wie <see cref="RenderCollectingHeadings"/>, sammelt aber die Fussnotenzeichen nach Seite gruppiert.
    /// </summary>
    internal byte[] RenderCollectingFootnotes(out LayoutReport report,
                                            out IReadOnlyDictionary<int, IReadOnlyList<FootnoteMark>> footnotesByPage,
                                            Action<IZeichenflaeche, int, int> perPageAfterContent)
    {
        var collector = new FootnoteCollector();
        byte[] pdf = RenderCore(out report, perPageAfterContent, index: null, out _, out _, out _,
                                crossReferences: null, headingPages: null, footnotes: collector);
        footnotesByPage = collector.ByPage();
        return pdf;
    }

    /// <summary>
    /// Das Dokument einmal rendern und den dabei gesammelten <see cref="DocumentIndex"/> liefern.
    /// </summary>
    internal DocumentIndex CollectIndex()
    {
        DocumentIndex index;
        // A full render whose bytes are discarded.
        _ = Render(out _, out index);
        return index;
    }

    /// <summary>
    /// Wie <see cref="Render(out LayoutReport)"/>, sammelt aber zusaetzlich die Registereintraege mit ihren
    /// Seitenbezeichnungen und gibt sie nach <paramref name="index"/> zurueck.
    /// </summary>
    internal byte[] Render(out LayoutReport report, out DocumentIndex index,
                         Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
    {
        var index2 = new IndexCollector();
        byte[] pdf = RenderCore(out report, perPageAfterContent, index2,
                                out _, out _, out _);
        // Entries get page labels rather than raw indexes, so they match the numbers printed on
        // the pages.
        index = index2.Build(Dokument.PageLabel, Dokument.PageLabelRangeOrdinal);
        return pdf;
    }

    /// <summary>
    /// Wie <see cref="Render(out LayoutReport, out DocumentIndex, Action{IZeichenflaeche, int, int}?)"/>, haengt aber
    /// zuvor das gesetzte Register in einer neuen Fluss-Region ans Dokument an und prueft, dass sich die
    /// Seitenzahlen des uebrigen Inhalts dadurch nicht verschoben haben.
    /// </summary>
    internal byte[] RenderWithIndex(PageSize pageSize, double x, double y, double width, double height,
                                  IndexOptions? options,
                                  out LayoutReport report, out DocumentIndex index,
                                  Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
    {
        // This is a full render, done only to collect entries and page numbers for setting the
        // index.
        DocumentIndex collected = CollectIndex();
        IReadOnlyList<LayoutObject> objekte = IndexRenderer.CreateObjects(collected, width, options);
        // An empty index adds no region, and the second pass then lays out the same content as the
        // first.
        if (objekte.Count > 0)
        {
            FlowRegion region = Dokument.AddFlow(pageSize, x, y, width, height);
            foreach (LayoutObject obj in objekte)
            {
                region.Add(obj);
            }
        }
        // Only the second pass links entries; the first pass only collects them.
        var collector = new IndexCollector
        {
            AutoLink = options?.AutoLink ?? false,
        };
        byte[] pdf = RenderCore(out report, perPageAfterContent, collector, out _, out _, out _);
        DocumentIndex result = collector.Build(Dokument.PageLabel, Dokument.PageLabelRangeOrdinal);
        // The first pass ran before the index pages existed, so its page numbers are the ones
        // printed in the index. If the second pass gives different numbers, the index pages landed
        // before other content and the printed numbers would be off. The added flow region stays
        // in the document even when this throws.
        if (!collected.SamePageNumbers(result))
        {
            throw new InvalidOperationException($"Das Einfuegen des Registers hat die Seitenzahlen des uebrigen Inhalts verschoben — die im Register "
                                              + "gedruckten Zahlen waeren falsch. (Erwartet wird, dass die Registerseiten hinter allem uebrigen Inhalt "
                                              + "liegen.)");
        }
        // Returns the first-pass index, because its numbers match the ones printed on the index
        // pages.
        index = collected;
        return pdf;
    }

    /// <summary>
    /// Wie <see cref="RenderWithIndex"/>, setzt aber je <see cref="IndexSection"/> ein eigenes Register aus den
    /// Eintraegen ihrer Kategorie und haengt die Register hintereinander ans Dokument; ein Abschnitt ohne
    /// Eintraege wird ausgelassen.
    /// </summary>
    internal byte[] RenderWithIndexes(PageSize pageSize, double x, double y, double width, double height,
                                    IReadOnlyList<IndexSection> sections,
                                    out LayoutReport report, out DocumentIndex index,
                                    Action<IZeichenflaeche, int, int>? perPageAfterContent = null)
    {
        ArgumentNullException.ThrowIfNull(sections);
        DocumentIndex collected = CollectIndex();
        // Regions are appended in section order, each filtered to its category. A section that
        // sets nothing adds no region.
        foreach (IndexSection section in sections)
        {
            IReadOnlyList<LayoutObject> objekte = IndexRenderer.CreateObjects(
                collected.FilterByCategory(section.Category), width, section.Options);
            if (objekte.Count == 0)
            {
                continue;
            }
            FlowRegion region = Dokument.AddFlow(pageSize, x, y, width, height);
            foreach (LayoutObject obj in objekte)
            {
                region.Add(obj);
            }
        }
        // One collector serves all sections, so linking is on for every section as soon as one
        // section asks for it.
        bool autoLink = sections.Any(s => s.Options?.AutoLink ?? false);
        var collector = new IndexCollector { AutoLink = autoLink };
        byte[] pdf = RenderCore(out report, perPageAfterContent, collector, out _, out _, out _);
        DocumentIndex result = collector.Build(Dokument.PageLabel, Dokument.PageLabelRangeOrdinal);
        if (!collected.SamePageNumbers(result))
        {
            throw new InvalidOperationException($"Das Einfuegen der Register hat die Seitenzahlen des uebrigen Inhalts verschoben — die gedruckten "
                                              + "Zahlen waeren falsch. (Erwartet wird, dass die Registerseiten hinter allem uebrigen Inhalt liegen.)");
        }
        index = collected;
        return pdf;
    }

    private byte[] RenderCore(out LayoutReport report, Action<IZeichenflaeche, int, int>? perPageAfterContent,
                              IndexCollector? index, out FontReport fontReport, out PreflightReport preflightReport, out PdfDocumentBuilder configuredBuilder,
                              CrossReferenceCollector? crossReferences = null, OutlineCollector? headingPages = null,
                              FootnoteCollector? footnotes = null,
                              CrossReferenceCollector? framePages = null)
    {
        // Fails before any layout or builder work when there is nothing to render.
        if (Dokument._pages.Count == 0 && Dokument._flowRegions.Count == 0 && Dokument._columnRegions.Count == 0)
        {
            throw new InvalidOperationException("Das Dokument braucht mindestens eine Seite oder Fluss-Region, um gerendert zu werden.");
        }

        // These run before the builder exists and get the same per-page callback as the output
        // pass.
        Dokument.EnsurePagePositions(perPageAfterContent);
        Dokument.EnsureRunCrossReferencePages(perPageAfterContent);
        Dokument.RegisterCarriedFonts();
        // Every render makes a new builder and replays all settings and deferred calls. Repeated
        // renders therefore do not pile up pages or calculation-order entries, but every deferred
        // action runs again on each render.
        var renderZiel = new PdfDocumentBuilder();
        configuredBuilder = renderZiel;
        ConfigureBuilderFor(renderZiel);
        // Downsampling is not configured up front. It runs only when the output calls Abschliessen
        // on the adapter.
        Action<PdfDocumentBuilder>? abschluss = _downsampleRequest is { } down
            ? b => b.DownsampleImages(down.Aufloesung, down.Qualität, down.Abstastung)
            : null;
        // Tagging is on exactly when the document has a tagging language.
        var ausgabe = new PdfDokumentAusgabe(renderZiel, Dokument._taggingLanguage is not null, abschluss);
        Dokument.Durchlaufe(ausgabe, out report, perPageAfterContent, index, crossReferences, headingPages, footnotes,
                         framePages);
        byte[] datei = renderZiel.Build(out fontReport, out preflightReport);

      // A page-counting pass returns the raw build without post-processing.
      return Dokument._countingPagesOnly ? datei : LayoutPdfNachbearbeitungen.Wende(datei, Dokument);
    }

    // Ueberfuehrt alle Einstellungen des Dokuments und dieser Instanz auf den <see cref="PdfDocumentBuilder"/>;
    // danach laufen die aufgeschobenen Aufrufe und zuletzt die Konfigurationsaktionen.
    private void ConfigureBuilderFor(PdfDocumentBuilder builder)
    {
        builder.UseFonts(Dokument.Fonts);
        builder.DefaultBleed = Dokument.DefaultBleed;
        builder.DefaultPasteboard = Dokument.DefaultPasteboard;
        builder.PrinterMarks = Dokument.PrinterMarks;
        foreach (DieLineShape linie in Dokument.DieLines)
        {
            builder.DieLines.Add(linie);
        }
        foreach ((int index, PageLabelStyle style, string? prefix, int start) in Dokument._pageLabelRanges)
        {
            builder.AddPageLabelRange(index, style, prefix, start);
        }
        if (Dokument._taggingLanguage != null)
        {
            builder.EnableTagging(Dokument._taggingLanguage);
        }
        builder.Title = Dokument.Title;
        builder.Author = Dokument.Author;
        builder.Subject = Dokument.Subject;
        builder.Creator = Dokument.Creator;
        builder.Keywords = Dokument.Keywords;
        builder.Modified = Dokument.Modified;
        builder.PageMode = PageMode;
        // Only a set target reaches the builder, so a cleared target leaves the builder's default.
        if (_openAt is { } openAt)
        {
            builder.OpenAt(openAt.Seite, openAt.X, openAt.Oben);
        }
        builder.Layout = Layout;
        builder.ViewerPreferences = ViewerPreferences;
        builder.CompressStreams = CompressStreams;
        builder.FormFieldFont = FormFieldFont;
        builder.FormFieldsNeedAppearances = FormFieldsNeedAppearances;
        // Appends in list order; because the builder is new each render, entries are not
        // duplicated.
        builder.CalculationOrder.AddRange(FieldCalculationOrder);
        builder.IncludeXmpMetadata = IncludeXmpMetadata;
        builder.XmpMetadata = XmpMetadata;
        builder.OutputIntent = OutputIntent;
        builder.PdfXConformance = PdfXConformance;
        builder.PdfAPart = PdfAPart;
        builder.PdfAConformance = PdfAConformance;
        builder.PdfUaPart = PdfUaPart;
        builder.PdfXInfoKey = PdfXInfoKey;
        builder.Trapped = Trapped;
        builder.IntendedColorSpace = IntendedColorSpace;
        builder.MinimumImageDpi = MinimumImageDpi;
        builder.MaximumImageDpi = MaximumImageDpi;
        foreach (PdfLayer ebene in Dokument._layers)
        {
            builder.RegisterLayer(ebene);
        }
        // Order matters: fields first, then deferred calls in call order, then configurators. A
        // configurator can override anything set from a field or a deferred call.
        foreach (Action<PdfDocumentBuilder> aufruf in _deferredBuilderCalls)
        {
            aufruf(builder);
        }
        foreach (Action<PdfDocumentBuilder> configure in _builderConfigurators)
        {
            configure(builder);
        }
    }
}

/// <summary>
/// Adapter von <see cref="PdfDocumentBuilder"/> auf den <see cref="IDokumentAusgabe"/>-Vertrag.
/// </summary>
internal sealed class PdfDokumentAusgabe : IDokumentAusgabe, ISprungziele
{
    private PdfDocumentBuilder _builder;
    private bool _getaggt;
    private Action<PdfDocumentBuilder>? _abschluss;
    private readonly List<PageCanvas> _seiten;

    public PdfDokumentAusgabe(
        PdfDocumentBuilder builder,
        bool getaggt,
        Action<PdfDocumentBuilder>? abschluss)
    {
        _builder = builder;
        _getaggt = getaggt;
        _abschluss = abschluss;
        _seiten = new();
    }

    /// <inheritdoc cref="IDokumentAusgabe.StandardAnschnitt"/>
    public PageBleed StandardAnschnitt
    {
        get { return _builder.DefaultBleed; }
    }

    /// <inheritdoc cref="IDokumentAusgabe.StandardMontage"/>
    public PageBleed StandardMontage
    {
        get { return _builder.DefaultPasteboard; }
    }

    /// <inheritdoc cref="IDokumentAusgabe.Strukturwurzel"/>
    public StructureElement? Strukturwurzel
    {
        get
        {
            // Without tagging this returns null even though the builder has a structure root.
            if (!_getaggt)
            {
                return null;
            }
            return _builder.StructureRoot;
        }
    }

    /// <inheritdoc cref="IDokumentAusgabe.NeueSeite"/>
    public IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen)
    {
        // A spread and a single page both count as one entry in the page list.
        PageCanvas seite = druckbogen ? _builder.AddSpread(groesse, anschnitt, montage, drehung) : _builder.AddPage(groesse, anschnitt, montage, drehung);
        _seiten.Add(seite);
        return seite;
    }

    /// <inheritdoc cref="IDokumentAusgabe.Seitenfolge"/>
    public void Seitenfolge(int[]? folge)
    {
        _builder.PageOrder = folge;
    }

    /// <inheritdoc cref="IDokumentAusgabe.NachJederSeite"/>
    public void NachJederSeite(Action<IZeichenflaeche, int, int> rueckruf, int[]? folge, bool getaggt)
    {
        // The count is taken once, so pages added by the callback are not visited. With an order
        // array, i is the output position and folge[i] the created page, so the array needs at
        // least as many entries as there are pages.
        int seiten = _seiten.Count;
        for (int i = 0; i < seiten; i++)
        {
            PageCanvas seite = _seiten[folge == null ? i : folge[i]];
            // When tagged, callback content is marked as an artifact and stays out of the
            // structure tree.
            if (getaggt) seite.BeginArtifact();
            rueckruf(seite, i, seiten);
            if (getaggt) seite.EndArtifact();
        }
    }

    /// <inheritdoc cref="IDokumentAusgabe.Lesezeichen"/>
    public void Lesezeichen(OutlineItem wurzel)
    {
        _builder.AddOutlineRoot(wurzel);
    }

    /// <inheritdoc cref="IDokumentAusgabe.Abschliessen"/>
    public void Abschliessen()
    {
        // Null means no downsampling was requested.
        _abschluss?.Invoke(_builder);
    }

    /// <inheritdoc cref="ISprungziele.BenanntesZiel"/>
    public void BenanntesZiel(string name, int seite, double x, double oben)
    {
        ((ISprungziele)_builder).BenanntesZiel(name, seite, x, oben);
    }
}
