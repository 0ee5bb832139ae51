using System.IO;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Imaging.Farbe;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Vorlagen;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Einseitige Pdf-Dokumenterstellung.
/// </summary>
public sealed partial class PdfDocumentBuilder : ISprungziele
{
    private static Func<bool>? s_wasserzeichenPruefung;

    private PortfolioView? _portfolioView;
    private PdfEncryption? _encryption;
    private string? _taggingLanguage;
    private StructureElement? _structureRoot; // Barrierefreiheit
    private const int MaxOutlineDepth = 50;
    private const int MaxStructureDepth = 100;
    private (int PageIndex, double X, double Y)? _openActionDestination;
    private string? _openActionNamedDestination;
    private PdfLayer? _printerMarkLayer;
    private PlacedPageDownsamplePlan _placedPageDownsamplePlan;
    private bool _watermarked;

    // AcroForm-Standardschriftgroesse und Feldflags (/Ff)
    private const double DefaultAcroFormFontSize = 12;
    /// <summary>
    /// Field flag bit n (counted from 1) is 1 &lt;&lt; (n-1). ReadOnly is bit 1 (= 1), Multiline
    /// bit 13 (1 &lt;&lt; 12 = 4096), Comb bit 25. Flags combine with OR, so required multiline is
    /// 2 | 4096 = 4098.
    /// </summary>
    private const int FfReadOnly = 1;
    private const int FfRequired = 1 << 1;
    private const int FfMultiline = 1 << 12;
    private const int FfPassword = 1 << 13;
    private const int FfComb = 1 << 24;
    /// <summary>
    /// NoToggleToOff, Radio and PushButton apply to button fields. Combo, Edit, Sort and
    /// MultiSelect apply to choice fields.
    /// </summary>
    private const int FfNoToggleToOff = 1 << 14;
    private const int FfRadio = 1 << 15;
    private const int FfPushButton = 1 << 16;
    private const int FfCombo = 1 << 17;
    private const int FfComboEdit = 1 << 18;
    private const int FfSort = 1 << 19;
    private const int FfMultiSelect = 1 << 21;

    /// <summary>
    /// Barrierefreiheit: schaltet das Tagging ein. Der Baum unter
    /// <see cref="StructureRoot"/> ist erst danach verfuegbar.
    /// </summary>
    public PdfDocumentBuilder EnableTagging(string language)
    {
        // Null and empty are rejected. Whitespace passes here, but MakePdfUa rejects it.
        if (string.IsNullOrEmpty(language)) throw new ArgumentException("Sprachcode darf nicht leer sein.", nameof(language));
        _taggingLanguage = language;
        return this;
    }

    /// <summary>Wurzelelement des Tag-Baums (erst nach <see cref="EnableTagging"/> verfuegbar).</summary>
    public StructureElement StructureRoot
    {
        get
        {
            if (_taggingLanguage is null)
            {
                throw new InvalidOperationException(
                    "StructureRoot ist erst nach EnableTagging(...) verfuegbar (der Struktur-Baum gehoert zu einem getaggten Dokument).");
            }
            // The root is created on first access after tagging is enabled, and later accesses
            // return the same tree. Calling EnableTagging again changes only the language and
            // keeps the tree.
            return _structureRoot ??= new StructureElement(StructureTag.Document);
        }
    }

    // Metadaten
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Creator { get; set; }
    public string? Keywords { get; set; }
    public DateTimeOffset? Modified { get; set; }

    // Seitenanzeigeeinstellungen und Ansichtsvorgabe
    public PageLayout Layout { get; set; } = PageLayout.SinglePage;
    public PdfPageMode PageMode { get; set; } = PdfPageMode.UseNone;
    public ViewerPreferences? ViewerPreferences { get; set; }

    /// <summary>
    /// Öffnungsansicht: Seitenindex plus optional logische Punktkoordinaten.
    /// </summary>
    public PdfDocumentBuilder OpenAt(int pageIndex, double x = 0, double y = 0)
    {
        // Non-finite coordinates (NaN, infinity) become 0. The page index is stored as given and
        // is not checked against the page count here.
        var openX = double.IsFinite(x) ? x : 0;
        var openY = double.IsFinite(y) ? y : 0;
        _openActionDestination = (pageIndex, openX, openY);
        // Only one open action is kept: setting a page target drops any named target set earlier,
        // and OpenAtNamedDestination does the reverse.
        _openActionNamedDestination = null;
        return this;
    }

    /// <summary>
    /// Öffnet direkt ein benanntes Sprungziel.
    /// </summary>
    /// <returns>Derselbe Builder für die weitere Dokumentkonfiguration.</returns>
    public PdfDocumentBuilder OpenAtNamedDestination(string name)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Name darf nicht leer sein.", nameof(name));
        _openActionNamedDestination = name;
        _openActionDestination = null;
        return this;
    }

    // XMP-Metadaten
    public bool IncludeXmpMetadata { get; set; }
    public string? XmpMetadata { get; set; }

    // Anzahl bereits aufgebauter Seiten.
    public int PageCount => _pages.Count;

    /// <summary>
    /// PageOrder is applied only if it is a permutation of 0..n-1 with exactly n entries. Otherwise
    /// the pages stay in call order. For example, with 3 pages, [2,0,1] gives p2,p0,p1, while
    /// [0,0,1], [0,1] or [0,1,3] leave p0,p1,p2 unchanged.
    /// </summary>
    private IReadOnlyList<PdfReference> OrderedPageRefs(List<PdfReference> pageRefs)
    {
        var order = PageOrder;
        if (order is null || order.Count != pageRefs.Count)
        {
            return pageRefs;
        }
        var hasSeen = new bool[pageRefs.Count];
        foreach (var index in order)
        {
            // The bounds check runs before hasSeen is indexed, so an out-of-range entry falls back
            // instead of throwing.
            if (index < 0 || index >= hasSeen.Length || hasSeen[index])
            {
                return pageRefs; // ungueltige/doppelte Ordnung -> Aufrufreihenfolge
            }
            hasSeen[index] = true;
        }
        var ordered = new List<PdfReference>();
        ordered.AddRange(order.Select(i => pageRefs[i]));
        return ordered;
    }

    /// <summary>Optionale Anzeigereihenfolge der Seiten</summary>
    public IReadOnlyList<int>? PageOrder { get; set; }

    // Verschluesselungsverknuepfung
    public PdfDocumentBuilder Encrypt(PdfEncryption encryption)
    {
        ArgumentNullException.ThrowIfNull(encryption);
        _encryption = encryption;
        return this;
    }

    // --- Schriften -------------------------------------------------------------------

    /// <summary>Liefert eine der Standardschriften.</summary>
    public PdfFont StandardFont(AlnoTo.Fonts.StandardFont font) => _fontRegistry.Standard(font);

    /// <summary>Bettet ein Schriftprogramm als Teilmenge ein.</summary>
    public PdfFont EmbedFont(ReadOnlyMemory<byte> fontBytes) =>
        _fontRegistry.Embed(MaterializeCff2(fontBytes), false);

    /// <summary>Bettet ein Schriftprogramm ein; ohne <paramref name="subset"/> vollstaendig.</summary>
    public PdfFont EmbedFont(ReadOnlyMemory<byte> fontBytes, bool subset) =>
        _fontRegistry.Embed(MaterializeCff2(fontBytes), !subset);

    /// <summary>CFF2 ist kein eingebettbares PDF-Schriftprogramm und wird zu CFF normalisiert.</summary>
    private static ReadOnlyMemory<byte> MaterializeCff2(ReadOnlyMemory<byte> fontBytes)
    {
        // Only InvalidDataException and NotSupportedException are swallowed, and the original
        // bytes are passed on unchanged. Any other exception propagates.
        TrueTypeFont parsed;
        try { parsed = TrueTypeFont.Parse(fontBytes); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return fontBytes; // unparsebar -> Registry meldet es wie bisher
        }
        return parsed.HasCff2Outlines
            ? Cff2Instancer.InstantiateToStaticOtf(parsed, EmptyAxisCoords) // leeres Mapping -> jeweils einen Default
            : fontBytes;                                   // normales Schriftprogramm unveraendert
    }

    /// <summary>
    /// Bettet eine Instanz einer variablen Schrift mit den angegebenen Achsenkoordinaten ein;
    /// nicht variable Schriften werden unveraendert eingebettet.
    /// </summary>
    public PdfFont EmbedFont(ReadOnlyMemory<byte> fontBytes, IReadOnlyDictionary<string, double> instance)
    {
        // A null instance throws even when the font is not variable.
        ArgumentNullException.ThrowIfNull(instance);
        TrueTypeFont? parsed = null;
        try { parsed = TrueTypeFont.Parse(fontBytes); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            // unparsebar -> Registry meldet es wie bisher
        }
        // CFF2 is checked before VariableFont.IsVariable because CFF2 outlines go through
        // Cff2Instancer. If parsing fails, parsed stays null and the raw bytes fall through to the
        // generic variable-font path.
        if (parsed is not null && parsed.HasCff2Outlines)
        {
            return _fontRegistry.Embed(Cff2Instancer.InstantiateToStaticOtf(parsed, instance), false);
        }
        if (!VariableFont.IsVariable(fontBytes))
        {
            // Nicht variable Schrift: unveraendert einbetten.
            return _fontRegistry.Embed(fontBytes, false);
        }
        // An instantiated font is always embedded as a subset (false).
        return _fontRegistry.Embed(VariableFont.Instantiate(fontBytes, instance), false);
    }

    // --- Formularfelder --------------------------------------------------------------

    // Formularschrift
    public PdfFont? FormFieldFont { get; set; }

    public bool FormFieldsNeedAppearances { get; set; }

    // Ohne Formularschrift: Standardschrift.
    private PhysicalFont FormFieldPhysicalFont =>
        FormFieldFont is not { } font
            ? PhysicalFont.Standard(AlnoTo.Fonts.StandardFont.Helvetica)
            : font.IsEmbedded
                ? PhysicalFont.Embedded(font.Program.Bytes, font.EmbedFullFont)
                : PhysicalFont.Standard(font.StandardFontValue);

    /// <summary>Liefert das Schrift-Handle zu einer physischen Schrift.</summary>
    public PdfFont FontHandleFor(PhysicalFont physical) => _fontRegistry.HandleFor(physical);

    /// <summary>Setzt die Schriftbibliothek fuer die Seiten.</summary>
    public PdfDocumentBuilder UseFonts(FontLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        _fontLibraryRef.Library = library;
        return this;
    }

    /// <summary>
    /// Druckermarken; <c>null</c> ⇒ ohne Marken.
    /// </summary>
    public PrinterMarks? PrinterMarks { get; set; }

    // --- Rasterbildverkleinerung -----------------------------------------------------

    /// <summary>
    /// Bildverkleinerung aller Seitenbilder auf das Pixelbudget ihrer Platzierungen.
    /// Nicht verkleinerte Bilder werden mit Grund vermerkt.
    /// </summary>
    public PdfDocumentBuilder DownsampleImages(
        double targetDpi, int quality = 80, JpegSubsampling subsampling = JpegSubsampling.Yuv420)
    {
        // NaN, infinity, zero and negative values are rejected. Quality must be in 1..100
        // inclusive.
        if (!double.IsFinite(targetDpi) || targetDpi <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(targetDpi), targetDpi, "Die Zielaufloesung muss endlich und groesser als 0 sein.");
        }
        if (quality is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quality), quality, "Die JPEG-Qualitaet muss zwischen 1 und 100 liegen.");
        }
        var jpegOptions = new JpegEncoderOptions { Quality = quality, Subsampling = subsampling };

        // Findings are cleared first, so after a repeated call they describe only the latest run.
        // The placed-page plan is replaced, not merged.
        _notDownsampled.Clear();
        _placedPageDownsamplePlan = PlacedPageImageDownsampler.Plan(
            _placedPageRegistry,
            [.. _pages.SelectMany(p => p.Item3.PlacedPages)],
            targetDpi,
            jpegOptions);
        _notDownsampled.AddRange(_placedPageDownsamplePlan.Findings);

        foreach (var (resourceName, bytes, _) in _imageRegistry.Images)
        {
            // One resource can be placed on several pages, so all its placements across all pages
            // are collected and passed together. Names are compared ordinally.
            var placements = _pages
                .SelectMany(p => p.Item3.PlacedImages)
                .Where(i => string.Equals(i.ResourceName, resourceName, StringComparison.Ordinal))
                .ToList();
            var outcome = ImageDownsampler.Process(resourceName, bytes, placements, targetDpi, jpegOptions);
            // A reason means the image stays unchanged and is recorded. An outcome with neither a
            // new image nor new bytes is skipped without being recorded.
            if (outcome.Reason is { } reason)
            {
                _notDownsampled.Add((resourceName, reason));
                continue;
            }
            if (outcome.NewImage is { } newImage)
            {
                _imageRegistry.ReplaceWithImage(resourceName, newImage);
            }
            else if (outcome.NewBytes is { } newBytes)
            {
                _imageRegistry.Replace(resourceName, newBytes);
            }
            else
            {
                continue;
            }
            // The pixel size is updated on every page, and only after the resource was actually
            // replaced, so placements match the new image.
            foreach (var page in _pages)
            {
                page.Item3.UpdatePlacedImagePixelSize(resourceName, outcome.NewWidth, outcome.NewHeight);
            }
        }
        return this;
    }

    /// <summary>Beabsichtigter Farbraum des Dokuments.</summary>
    public IntendedColorSpace IntendedColorSpace { get; set; }

    /// <summary>
    /// Optionale Ausgabebedingung (OutputIntent).
    /// </summary>
    public OutputIntent? OutputIntent { get; set; }

    // PDF/A-Kennung, von einem erfolgreichen MakePdfA gesetzt.
    public string? PdfAPart { get; set; }
    public string? PdfAConformance { get; set; }

    /// <summary>
    /// Markiert das Dokument als PDF/A (Standard: PDF/A-1b) und speichert die Ausgabebedingung.
    /// </summary>
    public PdfDocumentBuilder MakePdfA(OutputIntent outputIntent, string part = "1", string conformance = "B")
    {
        // Only the output intent is checked. Part and conformance are stored as given; the
        // defaults "1" and "B" give PDF/A-1b.
        ArgumentNullException.ThrowIfNull(outputIntent);
        OutputIntent = outputIntent;
        PdfAPart = part;
        PdfAConformance = conformance;
        return this;
    }

    // PDF/UA-Kennung, von einem erfolgreichen MakePdfUa gesetzt.
    public string? PdfUaPart { get; set; }

    /// <summary>
    /// Markiert das Dokument als PDF/UA-1 (barrierefrei). Zugleich wird das
    /// Markieren (<see cref="EnableTagging"/>) eingeschaltet, der Dokumenttitel
    /// (zur UA-Forderung), die Dokumentsprache und <see cref="ViewerPreferences"/>
    /// mit <c>DisplayDocTitle</c> gesetzt.
    /// </summary>
    public PdfDocumentBuilder MakePdfUa(string title, string language)
    {
        // Both checks run before any state change, so a rejected call leaves the builder
        // untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        PdfUaPart = "1";
        Title = title;
        EnableTagging(language);
        // Existing viewer preferences are kept, and only DisplayDocTitle is switched on.
        ViewerPreferences ??= new ViewerPreferences();
        ViewerPreferences.DisplayDocTitle = true;
        return this;
    }

    /// <summary>Angestrebte PDF/X-Version; <c>null</c> = kein PDF/X.</summary>
    public PdfXVersion? PdfXConformance { get; set; }

    /// <summary>Umgang mit dem PDF/X-Info-Schluessel.</summary>
    public PdfXInfoKeyMode PdfXInfoKey { get; set; }

    /// <summary>Trapping-Aussage des Dokuments; <c>null</c> = nicht angegeben.</summary>
    public bool? Trapped { get; set; }

    /// <summary>
    /// Angestrebte PDF/VT-Version; <c>null</c> = kein PDF/VT.
    /// </summary>
    public PdfVtVersion? PdfVtConformance { get; set; }

    /// <summary>
    /// Prueft den Builder-Zustand gegen die PDF/X-Anforderungen der angegebenen Version.
    /// </summary>
    public PdfXConformanceReport CheckPdfXConformance(PdfXVersion version)
    {
        // Transparency is computed once and used twice. The output intent's ICC component count is
        // passed only when transparency is used; otherwise it is null.
        var usesTransparency = _pages.Any(p => PageUsesTransparency(p.Item3));
        return PdfXConformanceReport.From(new PdfXConformanceInput(
            version,
            _encryption is not null,
            OutputIntent,
            CollectNotEmbeddedFontNames(),
            Title,
            XmpMetadata is not null,
            _pages.Sum(p => p.Item3.PlacedPages.Count),
            _attachments.Count,
            CollectImageColorSpaces(),
            _pages.Sum(p => p.Item3.Links.Count),
            _openActionNamedDestination is not null,
            _pages.Sum(p => p.Item3.FormFields.Count),
            usesTransparency ? OutputIntent?.IccComponents : null,
            _pages.Aggregate(DeviceColorSpaces.None, (used, p) => used | p.Item3.UsedDeviceColorSpaces),
            usesTransparency,
            _layers.Count,
            _pages.Sum(p => p.Item3.ReferenceXObjects.Count)));
    }

    /// <summary>Fuegt eine Seite mit der Standard-Schnittreserve und -Montagezone hinzu.</summary>
    public PageCanvas AddPage(PageSize size, int rotation = 0) =>
        AddPage(size, DefaultBleed, DefaultPasteboard, rotation);

    /// <summary>Registriert einen Artikelfaden.</summary>
    public ArticleThread AddArticleThread(string title)
    {
        ArgumentNullException.ThrowIfNull(title);
        var thread = new ArticleThread(title);
        _articleThreads.Add(thread);
        return thread;
    }

    /// <summary>Fuegt eine Seite hinzu.</summary>
    /// <param name="bleed">Schnittreserve der Seite.</param>
    /// <param name="pasteboard">Optionale Montage-/Arbeitszone ausserhalb der Schnittreserve.</param>
    public PageCanvas AddPage(PageSize size, PageBleed bleed, PageBleed pasteboard = default, int rotation = 0)
    {
        // The canvas gets _pages.Count as its index before the Add, so the index equals its
        // position in _pages.
        var normalizedRotation = NormalizeRotation(rotation);
        var canvas = new PageCanvas(
            size, _pages.Count, _imageRegistry, _fontRegistry, _fontLibraryRef, _placedPageRegistry,
            _dokumentErweiterungen, _referenceXObjectRegistry, _tilingPatternRegistry, _softMaskRegistry,
            false, bleed, pasteboard);
        // The tuple order is size, spread flag, canvas, rotation, bleed, pasteboard. Item3 is read
        // as the canvas elsewhere.
        _pages.Add((size, false, canvas, normalizedRotation, bleed, pasteboard));
        return canvas;
    }

    /// <summary>Fuegt eine Doppelseite mit der Standard-Schnittreserve und -Montagezone hinzu.</summary>
    public PageCanvas AddSpread(PageSize size, int rotation = 0) =>
        AddSpread(size, DefaultBleed, DefaultPasteboard, rotation);

    /// <summary>Fuegt eine Doppelseite hinzu.</summary>
    public PageCanvas AddSpread(PageSize size, PageBleed bleed, PageBleed pasteboard = default, int rotation = 0)
    {
        var normalizedRotation = NormalizeRotation(rotation);
        var canvas = new PageCanvas(
            size, _pages.Count, _imageRegistry, _fontRegistry, _fontLibraryRef, _placedPageRegistry,
            _dokumentErweiterungen, _referenceXObjectRegistry, _tilingPatternRegistry, _softMaskRegistry,
            true, bleed, pasteboard);
        _pages.Add((size, true, canvas, normalizedRotation, bleed, pasteboard));
        return canvas;
    }

    /// <summary>
    /// This forwards to AddNamedDestination, so the same validation applies.
    /// </summary>
    void ISprungziele.BenanntesZiel(string name, int seite, double x, double oben) =>
        AddNamedDestination(name, seite, x, oben);

    /// <summary>
    /// Registriert ein benanntes Sprungziel auf einer bestehenden Seite;
    /// nicht endliche Koordinaten werden zu 0.
    /// </summary>
    public PdfDocumentBuilder AddNamedDestination(string name, int pageIndex, double x, double y)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Name darf nicht leer sein.", nameof(name));
        // Duplicate names throw rather than overwrite. The page must already exist, so
        // destinations are registered after the matching AddPage.
        if (_namedDestinations.ContainsKey(name))
            throw new ArgumentException($"Sprungziel '{name}' ist bereits registriert.", nameof(name));
        if (pageIndex < 0 || pageIndex >= _pages.Count)
            throw new ArgumentException($"Seitenindex {pageIndex} liegt ausserhalb des Dokuments.", nameof(pageIndex));
        var safeX = double.IsFinite(x) ? x : 0;
        var safeY = double.IsFinite(y) ? y : 0;
        _namedDestinations[name] = (pageIndex, safeX, safeY);
        return this;
    }

    /// <summary>
    /// Registriert einen Gliederungseintrag auf oberster Ebene und gibt ihn fuer
    /// Untereintraege zurück.
    /// </summary>
    public OutlineItem AddOutline(string title, int pageIndex, double x = 0, double y = 0)
    {
        // The page index is stored as given and not checked against the page count; non-finite
        // coordinates become 0.
        if (string.IsNullOrEmpty(title))
            throw new ArgumentException("Titel darf nicht leer sein.", nameof(title));
        var safeX = double.IsFinite(x) ? x : 0;
        var safeY = double.IsFinite(y) ? y : 0;
        var item = new OutlineItem(title, pageIndex, safeX, safeY);
        _outlines.Add(item);
        return item;
    }

    /// <summary>Registriert einen fertigen Gliederungseintrag auf oberster Ebene.</summary>
    public void AddOutlineRoot(OutlineItem item)
    {
        _outlines.Add(item);
    }

    /// <summary>
    /// Registriert eine optionale Inhaltsebene. <c>visible</c> /
    /// <c>printable</c> sind der anfängliche Sichtbarkeits- und Druckzustand.
    /// </summary>
    public PdfLayer AddLayer(string name, bool visible = true, bool printable = true)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Ebenenname darf nicht leer sein.", nameof(name));
        var layer = new PdfLayer(name, visible, printable);
        _layers.Add(layer);
        return layer;
    }

    /// <summary>
    /// Registriert eine ausserhalb erzeugte Ebene.
    /// </summary>
    public void RegisterLayer(PdfLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        _layers.Add(layer);
    }

    /// <summary>
    /// Registriert einen Seitenbeschriftungsbereich ab dem angegebenen Seitenindex;
    /// Bereiche müssen aufsteigend registriert werden.
    /// </summary>
    public PdfDocumentBuilder AddPageLabelRange(
        int startPageIndex,
        PageLabelStyle style,
        string? prefix = null,
        int startNumber = 1)
    {
        if (startPageIndex < 0)
            throw new ArgumentException("Der Start-Seitenindex darf nicht negativ sein.", nameof(startPageIndex));
        if (startNumber < 1)
            throw new ArgumentException("Der Startwert muss mindestens 1 sein.", nameof(startNumber));
        // Start indices must be strictly ascending, which also excludes duplicates. After ranges
        // at 0 and 4, a range at 3 or 4 is rejected and one at 5 is accepted.
        if (_pageLabelRanges.Count > 0 && startPageIndex <= _pageLabelRanges[^1].Item1)
            throw new ArgumentException(
                $"Der Start-Seitenindex {startPageIndex} muss groesser sein als der des zuletzt " +
                $"registrierten Bereichs ({_pageLabelRanges[^1].Item1}) — Bereiche muessen " +
                "aufsteigend und eindeutig registriert werden.",
                nameof(startPageIndex));
        _pageLabelRanges.Add((startPageIndex, style, prefix, startNumber));
        return this;
    }

    /// <summary>
    /// Registriert einen Dokumentanhang (<c>/EmbeddedFiles</c>).
    /// <paramref name="name"/> ist der Schlüssel im Namensbaum;
    /// <paramref name="content"/> sind die rohen Anhangsbytes, <paramref name="description"/>
    /// die Beschreibung, <paramref name="mimeType"/> der optionale Medientyp und
    /// <paramref name="modified"/> der optionale Änderungszeitpunkt.
    /// </summary>
    /// <exception cref="ArgumentException">Name leer oder bereits registriert.</exception>
    public PdfDocumentBuilder AttachFile(
        string name, ReadOnlyMemory<byte> content,
        string? description = null, string? mimeType = null, DateTimeOffset? modified = null)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Name darf nicht leer sein.", nameof(name));
        // Names are unique across plain and associated attachments, compared ordinally. A null
        // relationship marks a plain attachment without /AFRelationship.
        if (_attachments.Any(a => a.Item1 == name))
            throw new ArgumentException($"Anhang '{name}' ist bereits registriert.", nameof(name));
        _attachments.Add((name, content, description, mimeType, modified, null));
        return this;
    }

    /// <summary>
    /// Registriert einen Dokumentanhang mit Beziehung (<c>/AFRelationship</c>) und
    /// ordnet ihn dem Dokument zu (<c>/AF</c> am Katalog).
    /// </summary>
    public PdfDocumentBuilder AttachAssociatedFile(
        string name, ReadOnlyMemory<byte> content,
        AssociatedFileRelationship relationship,
        string? mimeType = null, string? description = null, DateTimeOffset? modified = null)
    {
        AddAssociatedFile(name, content, relationship, mimeType, description, modified);
        // The name is added only after AddAssociatedFile succeeded, so a rejected attachment
        // leaves no entry in the /AF list.
        _documentAssociatedFiles.Add(name);
        return this;
    }

    /// <summary>
    /// Registriert einen Dokumentanhang mit Beziehung und ordnet ihn der Seite
    /// <paramref name="pageIndex"/> zu.
    /// </summary>
    public PdfDocumentBuilder AttachAssociatedFileToPage(
        int pageIndex,
        string name, ReadOnlyMemory<byte> content,
        AssociatedFileRelationship relationship,
        string? mimeType = null, string? description = null, DateTimeOffset? modified = null)
    {
        // Only negative indices are rejected here. The upper bound is not checked against the page
        // count.
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        AddAssociatedFile(name, content, relationship, mimeType, description, modified);
        _pageAssociatedFiles.Add((pageIndex, name));
        return this;
    }

    private void AddAssociatedFile(
        string name, ReadOnlyMemory<byte> content,
        AssociatedFileRelationship relationship,
        string? mimeType, string? description, DateTimeOffset? modified)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Name darf nicht leer sein.", nameof(name));
        if (_attachments.Any(a => a.Item1 == name))
            throw new ArgumentException($"Anhang '{name}' ist bereits registriert.", nameof(name));
        var relText = relationship switch
        {
            AssociatedFileRelationship.Source => "Source",
            AssociatedFileRelationship.Data => "Data",
            AssociatedFileRelationship.Alternative => "Alternative",
            AssociatedFileRelationship.Supplement => "Supplement",
            AssociatedFileRelationship.EncryptedPayload => "EncryptedPayload",
            AssociatedFileRelationship.FormData => "FormData",
            AssociatedFileRelationship.Schema => "Schema",
            _ => "Unspecified",
        };
        _attachments.Add((name, content, description, mimeType, modified, relText));
    }

    /// <summary>
    /// Registriert einen Dokumentteil über die physischen Seiten
    /// <paramref name="startPageIndex"/>..<paramref name="endPageIndex"/> (einschliesslich)
    /// mit optionalen Metadaten.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Der Startindex ist negativ oder der Endindex kleiner als der Startindex.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Der Bereich überlappt einen bereits registrierten Teil.
    /// </exception>
    public PdfDocumentBuilder AddDocumentPart(
        int startPageIndex, int endPageIndex, IReadOnlyDictionary<string, string>? metadata = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startPageIndex);
        if (endPageIndex < startPageIndex)
            throw new ArgumentOutOfRangeException(nameof(endPageIndex),
                $"Der Endindex {endPageIndex} darf nicht kleiner sein als der " +
                $"Startindex {startPageIndex}.");
        // Ranges are inclusive, so a..b and c..d overlap when a <= d and c <= b. For example, 0..3
        // and 3..5 share page 3 and are rejected, while 0..3 and 4..5 are accepted.
        foreach (var (start, end, _) in _documentParts)
        {
            if (startPageIndex <= end && start <= endPageIndex)
                throw new ArgumentException(
                    $"Der Dokumentteil-Bereich {startPageIndex}..{endPageIndex} ueberlappt einen " +
                    $"bereits registrierten Teil ({start}..{end}).",
                    nameof(startPageIndex));
        }
        // The metadata is copied into a new list at registration, so later changes to the
        // dictionary do not reach the part. Null becomes an empty list.
        IReadOnlyList<(string Key, string Value)> pairs = metadata is null
            ? System.Array.Empty<(string Key, string Value)>()
            : metadata.Select(kv => (kv.Key, kv.Value)).ToList();
        _documentParts.Add((startPageIndex, endPageIndex, pairs));
        return this;
    }

    /// <summary>
    /// Typisierte Variante von <see cref="AddDocumentPart(int, int, IReadOnlyDictionary{string,string})"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="metadata"/> ist <c>null</c>.
    /// </exception>
    public PdfDocumentBuilder AddDocumentPart(
        int startPageIndex, int endPageIndex, PdfVtPartMetadata metadata)
    {
        // The null check comes first because ToDictionary would otherwise fail on a null instance.
        ArgumentNullException.ThrowIfNull(metadata);
        return AddDocumentPart(startPageIndex, endPageIndex, metadata.ToDictionary());
    }
}
