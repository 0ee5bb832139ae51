/*
 * Records everything drawn on one PDF page. Drawing calls write operators into a
 * ContentStreamBuilder. When output depends on document-wide decisions, such as font resource
 * names or subset glyph ids, the builder is flushed into a RawSegment and a placeholder segment is
 * queued, so ToContentBytes can resolve them later through callbacks and splice in the sorted
 * underlay and overlay layers. Alongside the stream the canvas collects per-page resource names
 * (fonts, color spaces, ExtGStates, shadings, patterns, layers, images, placed pages) and side
 * records such as placements, preflight areas, links, form fields, marked-content ids and source
 * glyph positions, which the document builder reads after drawing. Public coordinates pass through
 * a CoordinateSystem into points, while the *InPoints and device-matrix methods take points
 * directly. Marked-content, artifact, layer and language spans share one open-depth counter, which
 * must be back at zero before the stream is produced.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Pdf.Prepress;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Pages;
using AlnoTo.Text.Satz;
using System.Globalization;
using System.Text;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Zeichenflaeche einer Seite: Text, Bilder, Pfade, Farben und Transformationen.
/// </summary>
public sealed class PageCanvas : IFormelFlaeche, IPdfZeichenflaeche, IZeichenflaeche
{
    /// <summary>
    /// Distance of each Bezier control point from its arc end, as a fraction of the radius, for
    /// approximating a quarter ellipse with one cubic curve. DrawEllipse multiplies both radii by
    /// it to get the control offsets.
    /// </summary>
    private const double EllipseKappa = 0.5522847498;

    /// <summary>Tag der benannten Objektbereiche im Inhaltsstrom.</summary>
    public const string NamedObjectTag = "WellavikObj";

    /// <summary>
    /// Static, so it is shared by every canvas in the process. It is set at most once through
    /// MeldeSvgZeichner and read by the IZeichenflaeche DrawSvg members.
    /// </summary>
    private static IPdfSvgZeichner? s_svgZeichner;

    /// <summary>
    /// Not readonly: FlushBuilder swaps in a fresh builder after turning the old one's bytes into a
    /// RawSegment. Any reference taken earlier (see Inhalt) then writes into a builder that no
    /// longer feeds the page.
    /// </summary>
    private ContentStreamBuilder _builder = new();
    /// <summary>
    /// Per-page resource names for Standard 14 fonts, assigned as F1, F2 ... in first-use order by
    /// ResolveFontResource; UsedFonts inverts this map to name-to-font.
    /// </summary>
    private readonly Dictionary<StandardFont, string> _fontResourceNames = [];
    /// <summary>
    /// Type 3 font names T3f1, T3f2 ... assigned per page in DrawType3Text, keyed by the font
    /// object.
    /// </summary>
    private readonly Dictionary<Type3Font, string> _type3FontNames = [];
    private readonly Dictionary<SymbolicFont, string> _symbolicFontResourceNames = [];
    /// <summary>
    /// Document-wide registries arrive through the constructor, and each paired HashSet keeps only
    /// the resource names this page used, so the page's resource dictionary can be built from them.
    /// </summary>
    private readonly ImageRegistry _imageRegistry;
    private readonly HashSet<string> _usedImageNames = [];
    private readonly FontRegistry _fontRegistry;
    private readonly FontLibraryRef _fontLibraryRef;
    private readonly PlacedPageRegistry _placedPageRegistry;
    private readonly HashSet<string> _usedPlacedPageNames = [];
    private readonly ReferenceXObjectRegistry _referenceXObjectRegistry;
    private readonly HashSet<string> _usedReferenceNames = [];
    private readonly List<ReferenceXObject> _referenceXObjects = [];
    private readonly TilingPatternRegistry _tilingPatternRegistry;
    private readonly HashSet<string> _usedTilingPatternNames = [];
    private readonly SoftMaskRegistry _softMaskRegistry;
    private readonly List<PlacedPage> _placedPages = [];
    /// <summary>
    /// Lazily created extension objects keyed by their type. This dictionary lives per page, while
    /// _dokumentErweiterungen is the dictionary handed in by the constructor and is shared by every
    /// canvas that received the same instance.
    /// </summary>
    private readonly Dictionary<Type, object> _erweiterungen = [];
    private readonly Dictionary<Type, object> _dokumentErweiterungen;
    private readonly HashSet<string> _usedErweiterungsXObjects = [];
    private readonly List<PlacedImage> _placedImages = [];
    private readonly List<PlacedObject> _placements = [];
    /// <summary>
    /// Preflight records in points: visible image rectangles (intersected with their frame where
    /// one exists) and filled rectangles trimmed to _clipArea.
    /// </summary>
    private readonly List<PreflightArea> _visibleImageAreas = [];
    private readonly List<PreflightArea> _filledAreas = [];
    /// <summary>
    /// Intersection of all rectangles clipped with ClipRectangle, or null while none is active.
    /// Save and Restore push and pop it with _clipAreaStack so it follows the q/Q nesting.
    /// </summary>
    private PreflightArea? _clipArea;
    private readonly Stack<PreflightArea?> _clipAreaStack = new();
    /// <summary>
    /// ExtGState combinations already registered on this page, keyed by the settings value so that
    /// equal combinations reuse one GS name.
    /// </summary>
    private readonly Dictionary<ExtGStateSettings, string> _extGStateResourceNames = [];
    /// <summary>
    /// Accumulated graphics-state settings. Each setter changes one field and re-registers the
    /// whole combination, so opacity, blend mode, soft mask, overprint and black point compensation
    /// stay combined in a single gs call.
    /// </summary>
    private ExtGStateSettings _extGState = ExtGStateSettings.None;
    private readonly Stack<ExtGStateSettings> _extGStateStack = new();
    /// <summary>
    /// Color space names CS1, CS2 ... keyed by the space's ResourceKey; the reverse map below backs
    /// UsedColorSpaces and AllUsedColorSpaces.
    /// </summary>
    private readonly Dictionary<string, string> _colorSpaceResourceNames = [];
    private readonly Dictionary<string, PdfColorSpace> _colorSpacesByResourceName = [];
    private readonly List<GeoReference> _geoReferences = [];
    private readonly List<ScreenAnnotation> _screenAnnotations = [];
    /// <summary>
    /// Shadings painted with sh (names Sh1 ...) and shadings used as pattern colors (names P1 ...)
    /// are numbered in separate maps, so one shading can end up under both kinds of name.
    /// </summary>
    private readonly Dictionary<string, string> _shadingResourceNames = [];
    private readonly Dictionary<string, PdfShading> _shadingsByResourceName = [];
    private readonly Dictionary<string, string> _patternResourceNames = [];
    private readonly Dictionary<string, PdfShading> _patternsByResourceName = [];
    /// <summary>
    /// Converts caller units and origin into PDF points. It is built once in the constructor from
    /// the page size and the pasteboard-plus-bleed offsets; later unit and origin calls mutate it
    /// in place.
    /// </summary>
    private readonly CoordinateSystem _coords;
    private readonly HashSet<string> _usedDieLineColorants = new(StringComparer.Ordinal);
    private readonly List<FontResolutionRecord> _fontResolutions = [];
    /// <summary>
    /// Reference equality, so two distinct handle objects count separately even if they compare
    /// equal by value.
    /// </summary>
    private readonly HashSet<PdfFont> _usedPdfFonts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Ordered content-stream pieces: RawSegment bytes from flushed builders plus placeholder
    /// segments that ToContentBytes resolves once document-wide font names and subset glyph ids
    /// exist.
    /// </summary>
    private readonly List<ContentSegment> _segments = [];
    private readonly List<(AlnoTo.Pdf.Pages.PdfRectangle Rect, LinkAction Action)> _links = [];
    private readonly List<PendingFormField> _formFields = [];
    private PageTransition? _transition;
    private double? _displayDuration;
    private IRasterImage? _thumbnail;
    private readonly bool _isSpread;
    private readonly PageBleed _bleed;
    private readonly PageBleed _pasteboard;
    /// <summary>
    /// Guards ValidateDocumentPrinterMarks and ApplyDocumentPrinterMarks, so the document marks are
    /// drawn at most once per page.
    /// </summary>
    private bool _documentMarksApplied;
    private bool _dieLinesApplied;
    /// <summary>
    /// Device color spaces gathered from every flushed builder plus those reported through
    /// UebernimmGeraetefarben. It is needed because FlushBuilder discards the builder that tracked
    /// them.
    /// </summary>
    private DeviceColorSpaces _carriedDeviceColors;
    /// <summary>
    /// Set by nearly every drawing, marking and state call and exposed as HasContent; a few calls
    /// such as ClipPath leave it untouched.
    /// </summary>
    private bool _hasDrawn;
    /// <summary>
    /// Next marked-content id on this page; it starts at 0 and is incremented by both
    /// BeginMarkedContent overloads.
    /// </summary>
    private int _nextMcid;
    /// <summary>
    /// Count of open BDC/BMC spans of every kind (marked content, artifact, named object, layer,
    /// language). Each End method decrements it, DrawLayered checks it stays balanced, and
    /// ToContentBytes requires it to be zero.
    /// </summary>
    private int _openMarkDepth;
    private readonly List<(int Mcid, StructureTag Tag)> _markedContent = [];
    /// <summary>
    /// Optional-content property names OC1, OC2 ... per page, keyed by layer reference.
    /// </summary>
    private readonly Dictionary<PdfLayer, string> _layerPropertyNames = new(ReferenceEqualityComparer.Instance);
    // Hintergrund-/Vordergrundebenen: Schluessel (Reihenfolge, Einfuegeindex, Segmente).
    private readonly List<(long Order, int Sequence, List<ContentSegment> Segments)> _underlay = [];
    private readonly List<(long Order, int Sequence, List<ContentSegment> Segments)> _overlay = [];
    /// <summary>
    /// Index into _segments at which the sorted underlay layers are spliced in. MarkUnderlayStart
    /// sets it; it defaults to 0, so underlays otherwise precede all main content.
    /// </summary>
    private int _underlayMark;
    /// <summary>
    /// Running insertion counter that breaks ties between layers with equal order.
    /// </summary>
    private int _layerSequence;
    /// <summary>
    /// Named destinations from run anchors: the anchor name, the left x and the top y, all in
    /// points.
    /// </summary>
    private readonly List<(string Name, double X, double Top)> _runDestinations = [];
    private readonly List<SourceGlyph> _sourceGlyphs = [];

    /// <summary>Erzeugt eine Zeichenflaeche; typischerweise durch <see cref="PdfDocumentBuilder"/> angelegt.</summary>
    /// <param name="size">Seitengroesse.</param>
    /// <param name="index">Seitenindex (0-basiert).</param>
    /// <param name="imageRegistry">Dokumentweite Bildressourcenregistrierung.</param>
    public PageCanvas(PageSize size, int index, ImageRegistry imageRegistry, FontRegistry fontRegistry,
        FontLibraryRef fontLibraryRef, PlacedPageRegistry placedPageRegistry,
        Dictionary<Type, object> dokumentErweiterungen, ReferenceXObjectRegistry referenceXObjectRegistry,
        TilingPatternRegistry tilingPatternRegistry, SoftMaskRegistry softMaskRegistry,
        bool isSpread = false, PageBleed bleed = default, PageBleed pasteboard = default)
    {
        // The coordinate system receives the left and bottom sums of pasteboard and bleed, the
        // same offsets ApplyDocumentDieLines uses as its trim origin. Example: a pasteboard left
        // of 20 pt and a bleed left of 8.5 pt give an x offset of 28.5 pt.
        Size = size;
        Index = index;
        _imageRegistry = imageRegistry;
        _placedPageRegistry = placedPageRegistry;
        _dokumentErweiterungen = dokumentErweiterungen;
        _referenceXObjectRegistry = referenceXObjectRegistry;
        _tilingPatternRegistry = tilingPatternRegistry;
        _softMaskRegistry = softMaskRegistry;
        _fontRegistry = fontRegistry;
        _fontLibraryRef = fontLibraryRef;
        _isSpread = isSpread;
        _bleed = bleed;
        _pasteboard = pasteboard;
        _coords = new CoordinateSystem(size, pasteboard.Left + bleed.Left, pasteboard.Bottom + bleed.Bottom);
    }

    /// <summary>Seitengroesse.</summary>
    public PageSize Size { get; }

    /// <summary>Seitenindex (0-basiert).</summary>
    public int Index { get; }

    /// <summary>Eingebettete Bilder der Seite in Zeichenreihenfolge.</summary>
    public IReadOnlyList<PlacedImage> PlacedImages => _placedImages;

    /// <summary>True wenn die Seite mindestens einen Grafikzustand mit konstanter Deckkraft unter 1 nutzt.</summary>
    public bool UsesConstantAlpha => _extGStateResourceNames.Keys.Any(state => state.Alpha is < 1d);

    /// <summary>Das zuletzt auf der Seite angebrachte Bild — null wenn noch keines.</summary>
    public PlacedImage? LastPlacedImage => _placedImages.Count == 0 ? null : _placedImages[^1];

    /// <summary>Die auf der Seite angebrachten Layoutobjekte in Zeichenreihenfolge.</summary>
    public IReadOnlyList<PlacedObject> Placements => _placements;

    /// <summary>Das letzte angebrachte Layoutobjekt.</summary>
    public PlacedObject? LastPlacement => _placements.Count == 0 ? null : _placements[^1];

    /// <summary>Zeichnet die Geometrie eines angebrachten Layoutobjekts auf.</summary>
    public void Note(PlacedObjectKind kind, double px, double py, double pw, double ph)
    {
        // Non-finite input is dropped silently and no placement is recorded. Negative sizes are
        // normalized to a lower-left corner with positive extents: px 10 with pw -4 gives left 6
        // and width 4. The current unit is stored with each record.
        if (!IsFinite(px) || !IsFinite(py) || !IsFinite(pw) || !IsFinite(ph))
        {
            return;
        }

        double left = pw < 0 ? px + pw : px;
        double bottom = ph < 0 ? py + ph : py;
        _placements.Add(new PlacedObject(null, kind, left, bottom, Math.Abs(pw), Math.Abs(ph), Index, _coords.Unit));
    }

    /// <summary>Wie <see cref="Note"/>, aber mit Objektnamen.</summary>
    public void NoteNamed(string name, PlacedObjectKind kind, double px, double py, double pw, double ph)
    {
        // The count is compared before and after because Note may drop the record for non-finite
        // input; only a newly added entry gets renamed. A null or empty name leaves the record
        // unnamed.
        int countBefore = _placements.Count;
        Note(kind, px, py, pw, ph);
        if (name is { Length: > 0 } && _placements.Count > countBefore)
        {
            // Records are immutable, so the last entry is replaced by a copy carrying the name.
            _placements[^1] = _placements[^1] with { Name = name };
        }
    }

    /// <summary>Eingebettete PDF-Seiten der Seite in Zeichenreihenfolge.</summary>
    public IReadOnlyList<PlacedPage> PlacedPages => _placedPages;
    /// <summary>Die zuletzt auf der Seite angebrachte eingebettete PDF-Seite — <c>null</c> wenn noch keine.</summary>
    public PlacedPage? LastPlacedPage => _placedPages.Count == 0 ? null : _placedPages[^1];
    /// <summary>Genutzte Form-XObject-Ressourcennamen von eingebetteten PDF-Seiten der Seite.</summary>
    public IReadOnlyCollection<string> UsedPlacedPageNames => _usedPlacedPageNames;

    /// <summary>Seitenbezogene Erweiterung des Typs <typeparamref name="T"/>; wird beim ersten Zugriff angelegt.</summary>
    public T Erweiterung<T>()
        where T : class, new()
    {
        // Creates one instance per type on the first request and returns that same instance
        // afterwards. The cast cannot fail because the key is the stored instance's own type.
        if (!_erweiterungen.TryGetValue(typeof(T), out object? existing))
        {
            existing = new T();
            _erweiterungen.Add(typeof(T), existing);
        }

        return (T)existing;
    }

    /// <summary>Der aktuelle Inhaltsstrom-Builder.</summary>
    public ContentStreamBuilder Inhalt => _builder;

    /// <summary>Das Koordinatensystem der Seite.</summary>
    public CoordinateSystem Koordinaten => _coords;

    /// <summary>Markiert die Seite als gezeichnet.</summary>
    public void MarkiereGezeichnet()
    {
        _hasDrawn = true;
    }

    /// <summary>Dokumentweite Erweiterung des Typs <typeparamref name="T"/>; wird beim ersten Zugriff angelegt.</summary>
    public T DokumentErweiterung<T>()
        where T : class, new()
    {
        // Same lazy pattern as Erweiterung, but on the dictionary handed to the constructor, so
        // every canvas holding that dictionary gets the same instance.
        if (!_dokumentErweiterungen.TryGetValue(typeof(T), out object? existing))
        {
            existing = new T();
            _dokumentErweiterungen.Add(typeof(T), existing);
        }

        return (T)existing;
    }

    /// <summary>Meldet einen von einer Erweiterung genutzten XObject-Ressourcennamen an.</summary>
    public void BenutzeXObject(string ressourcenname)
    {
        // Names are only collected here; duplicates collapse in the set that backs
        // UsedErweiterungsXObjects.
        _usedErweiterungsXObjects.Add(ressourcenname);
    }

    /// <summary>Die von Erweiterungen genutzten XObject-Ressourcennamen.</summary>
    public IReadOnlyCollection<string> UsedErweiterungsXObjects => _usedErweiterungsXObjects;

    /// <summary>Uebernimmt die von fremd erzeugtem Inhalt genutzten Geraetefarbraeume.</summary>
    public void UebernimmGeraetefarben(DeviceColorSpaces farbraeume)
    {
        // Flag union: device colors reported for content produced elsewhere are added to those
        // tracked by the builders, and the result shows up in UsedDeviceColorSpaces.
        _carriedDeviceColors |= farbraeume;
    }

    /// <summary>Zeichnet eine einzelne Glyphe an einer Position in Punkten.</summary>
    public void SetzeGlyphe(PdfFont font, double size, int glyphId, double x, double y)
        => EmitGlyphAt(font, size, glyphId, x, y);

    /// <summary>Bettet ein Schriftprogramm ein und meldet es fuer diese Seite an.</summary>
    public PdfFont BetteSchriftEin(ReadOnlyMemory<byte> schriftprogramm, bool vollstaendig = false)
    {
        // Registers the font with the document-wide registry and keeps the handle in
        // _usedPdfFonts, so this page's resources list it.
        PdfFont font = _fontRegistry.Embed(schriftprogramm, vollstaendig);
        _usedPdfFonts.Add(font);
        return font;
    }

    /// <summary>Legt die aktive Schrift fest: <paramref name="font"/> mit <paramref name="size"/>.</summary>
    public void SetzeSchrift(PdfFont font, double size)
    {
        // Pending builder bytes are flushed first so the font placeholder keeps its place in the
        // operator order. No BT or ET is written here; any text object framing has to come from
        // operators the caller writes around it.
        FlushBuilder();
        _segments.Add(new FontSegment(font, size));
    }

    /// <summary>Zeigt die Glyphenfolge <paramref name="glyphIds"/> der aktiven Schrift.</summary>
    public void ZeigeGlyphen(PdfFont font, IReadOnlyList<int> glyphIds)
    {
        // The glyph ids stay raw program ids in a GlyphIdSegment and are mapped to subset ids only
        // by the resolveRawGlyphIds callback of ToContentBytes.
        FlushBuilder();
        _segments.Add(new GlyphIdSegment(font, glyphIds));
    }

    /// <summary>Die auf der Seite angebrachten referenzierten externen Seiten in Zeichenreihenfolge.</summary>
    public IReadOnlyList<ReferenceXObject> ReferenceXObjects => _referenceXObjects;
    /// <summary>Genutzte Ressourcennamen der extern referenzierten Seiten dieser Seite.</summary>
    public IReadOnlyCollection<string> UsedReferenceNames => _usedReferenceNames;

    /// <summary>Sichtbare Bildflaechen der Seite (in Punkten).</summary>
    public IReadOnlyList<PreflightArea> VisibleImageAreas => _visibleImageAreas;

    /// <summary>Gefuellte Flaechen der Seite (in Punkten).</summary>
    public IReadOnlyList<PreflightArea> FilledAreas => _filledAreas;

    /// <summary>Aktualisiert die Pixelgroesse aller Anbringungen des Bildes <paramref name="resourceName"/>.</summary>
    public void UpdatePlacedImagePixelSize(string resourceName, int pixelWidth, int pixelHeight)
    {
        // Updates every placement of that resource on this page, matched with ordinal comparison.
        // Records are immutable, so each match is replaced by a copy.
        for (int i = 0; i < _placedImages.Count; i++)
        {
            if (string.Equals(_placedImages[i].ResourceName, resourceName, StringComparison.Ordinal))
            {
                _placedImages[i] = _placedImages[i] with { PixelWidth = pixelWidth, PixelHeight = pixelHeight };
            }
        }
    }

    /// <summary>Aktuelle Laengeneinheit.</summary>
    public LengthUnit Unit => _coords.Unit;

    /// <summary>Aktuelle Richtung der Y-Achse.</summary>
    public YAxisDirection YAxis => _coords.YAxis;

    /// <summary>Setzt die Laengeneinheit.</summary>
    public PageCanvas UseUnit(LengthUnit unit)
    {
        // The unit only affects how later calls convert values; operators already written keep
        // their point values.
        _coords.UseUnit(unit);
        return this;
    }

    /// <summary>Setzt den Koordinatenursprung.</summary>
    public PageCanvas SetOrigin(double x, double y)
    {
        // Only conversions made through _coords after this call see the new origin.
        _coords.SetOrigin(x, y);
        return this;
    }

    /// <summary>Setzt die Richtung der Y-Achse.</summary>
    public PageCanvas UseYAxis(YAxisDirection direction)
    {
        _coords.UseYAxis(direction);
        return this;
    }

    /// <summary>Setzt das Koordinatensystem zurueck.</summary>
    public PageCanvas ResetCoordinates()
    {
        _coords.Reset();
        return this;
    }

    /// <summary>Legt den Ursprung auf die linke oder rechte Haelfte einer Doppelseite.</summary>
    public PageCanvas UseSpreadSide(SpreadSide side)
    {
        // Rejects any value outside the two named members, for example an integer cast to
        // SpreadSide.
        if (side is not (SpreadSide.Left or SpreadSide.Right))
        {
            throw new ArgumentOutOfRangeException(nameof(side), side, "Unbekannte Doppelseiten-Haelfte.");
        }

        // Only a spread has a right half; on a single page only Left is accepted.
        if (side == SpreadSide.Right && !_isSpread)
        {
            throw new InvalidOperationException("Die rechte Haelfte gibt es nur auf einer Doppelseite (PdfDocumentBuilder.AddSpread); diese Seite ist eine Einzelseite.");
        }

        // The origin becomes the trim origin, shifted by one page width for the right half. With a
        // page width of 595 pt the right half starts 595 pt further right; Left puts it back on
        // the trim origin.
        _coords.SetOriginXPoints(_coords.TrimOriginXPoints + (side == SpreadSide.Right ? Size.WidthPoints : 0d));
        return this;
    }

    /// <summary>Rechnet Punkte in die aktuelle Einheit um.</summary>
    public double ToUnit(double points) => _coords.ToUnit(points);

    /// <summary>Genutzte Standard-14-Schriften nach Ressourcenname.</summary>
    public IReadOnlyDictionary<string, StandardFont> UsedFonts =>
        _fontResourceNames.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>Genutzte Symbolschriften nach Ressourcenname.</summary>
    public IReadOnlyDictionary<string, SymbolicFont> UsedSymbolicFonts =>
        _symbolicFontResourceNames.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>Genutzte Bildressourcennamen.</summary>
    public IReadOnlyCollection<string> UsedImageNames => _usedImageNames;

    /// <summary>Genutzte Farbraeume nach Ressourcenname.</summary>
    public IReadOnlyDictionary<string, PdfColorSpace> UsedColorSpaces => _colorSpacesByResourceName;

    /// <summary>Setzt den Seitenuebergang.</summary>
    public PageCanvas SetTransition(PageTransition transition)
    {
        ArgumentNullException.ThrowIfNull(transition);
        _transition = transition;
        return this;
    }

    /// <summary>Setzt die Anzeigedauer der Seite in Sekunden.</summary>
    public PageCanvas SetDisplayDuration(double seconds)
    {
        // NaN, infinities and negative values are rejected, while zero is accepted.
        if (!double.IsFinite(seconds) || seconds < 0d)
        {
            throw new ArgumentException("Die Anzeigedauer muss endlich und nicht-negativ sein.", nameof(seconds));
        }

        _displayDuration = seconds;
        return this;
    }

    /// <summary>Seitenuebergang oder <c>null</c>.</summary>
    public PageTransition? Transition => _transition;

    /// <summary>Anzeigedauer in Sekunden oder <c>null</c>.</summary>
    public double? DisplayDuration => _displayDuration;

    /// <summary>Setzt das Vorschaubild der Seite (PNG/JPEG).</summary>
    public PageCanvas SetThumbnail(byte[] imageBytes)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        try
        {
            // Parsing validates the bytes immediately; the parsed image object is stored, not the
            // byte array.
            _thumbnail = RasterImage.Parse(imageBytes);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // Only these three parse failures become an ArgumentException, with the original
            // exception kept as the inner one; any other exception passes through unchanged.
            throw new ArgumentException("Die Bytes sind kein dekodierbares Rasterbild (PNG/JPEG).", nameof(imageBytes), exception);
        }

        return this;
    }

    /// <summary>Vorschaubild der Seite oder <c>null</c>.</summary>
    public IRasterImage? Thumbnail => _thumbnail;

    /// <summary>Registriert eine Georeferenz mit vier geografischen Eckpunkten (Breite, Laenge).</summary>
    public PageCanvas AddGeoReference(double llx, double lly, double urx, double ury, IReadOnlyList<(double Latitude, double Longitude)> geoPoints, int epsg = 4326)
    {
        // The rectangle values are stored as given, without conversion through the coordinate
        // system; only the geographic points are checked and then copied into an array.
        ArgumentNullException.ThrowIfNull(geoPoints);
        if (geoPoints.Count != 4)
        {
            throw new ArgumentException("Es werden genau vier geografische Eckpunkte erwartet.", nameof(geoPoints));
        }

        foreach ((double latitude, double longitude) in geoPoints)
        {
            // Every point must be finite, with latitude in [-90, 90] and longitude in [-180, 180];
            // both bounds are inclusive.
            if (!double.IsFinite(latitude) || !double.IsFinite(longitude)
                || latitude is < -90d or > 90d || longitude is < -180d or > 180d)
            {
                throw new ArgumentException("Breite muss in [-90,90], Laenge in [-180,180] liegen.", nameof(geoPoints));
            }
        }

        _geoReferences.Add(new GeoReference(llx, lly, urx, ury, geoPoints.ToArray(), epsg));
        return this;
    }

    /// <summary>Registrierte Georeferenzen.</summary>
    public IReadOnlyList<GeoReference> GeoReferences => _geoReferences;

    /// <summary>Registriert eine Bildschirmanmerkung mit eingebetteten Mediendaten.</summary>
    public PageCanvas AddScreenAnnotation(double llx, double lly, double urx, double ury, byte[] mediaBytes, string mimeType, string? title = null)
    {
        // The rectangle values are stored unconverted. Only the media bytes and the MIME type are
        // checked, and empty bytes are rejected separately from null bytes.
        ArgumentNullException.ThrowIfNull(mediaBytes);
        ArgumentException.ThrowIfNullOrEmpty(mimeType);
        if (mediaBytes.Length == 0)
        {
            throw new ArgumentException("Die Mediendaten duerfen nicht leer sein.", nameof(mediaBytes));
        }

        _screenAnnotations.Add(new ScreenAnnotation(llx, lly, urx, ury, mediaBytes, mimeType, title));
        return this;
    }

    /// <summary>Registrierte Bildschirmanmerkungen.</summary>
    public IReadOnlyList<ScreenAnnotation> ScreenAnnotations => _screenAnnotations;

    /// <summary>Genutzte Type-3-Schriften nach Ressourcenname.</summary>
    public IReadOnlyDictionary<string, Type3Font> UsedType3Fonts =>
        _type3FontNames.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>Zeichnet Codes einer Type-3-Schrift an einer Position in Punkten.</summary>
    public PageCanvas DrawType3Text(double x, double y, double fontSize, Type3Font font, byte[] codes)
    {
        // Position and size are written as points, without going through the coordinate system,
        // and no q/Q surrounds the text object.
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(codes);
        // Formats with at most four decimals in invariant culture: 12.34567 becomes 12.3457 and
        // 3.0 becomes 3.
        string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        // Per-page names in first-use order: the first Type 3 font becomes T3f1, the next T3f2.
        if (!_type3FontNames.TryGetValue(font, out string? name))
        {
            name = $"T3f{_type3FontNames.Count + 1}";
            _type3FontNames[font] = name;
        }

        // The builder is flushed so the raw text object lands after everything drawn so far.
        FlushBuilder();
        List<byte> bytes = [];
        void Text(string s) => bytes.AddRange(Encoding.ASCII.GetBytes(s));
        // Example for name T3f1 at size 12 and position (72, 700): the segment starts with BT
        // /T3f1 12 Tf 72 700 Td ( and ends with ) Tj ET.
        Text($"BT /{name} {Num(fontSize)} Tf {Num(x)} {Num(y)} Td (");
        // The codes are raw byte values. Parentheses and backslashes get escaped so they cannot
        // end the literal string early.
        AppendEscapedLiteral(bytes, codes);
        Text(") Tj ET\n");
        _segments.Add(new RawSegment([.. bytes]));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Genutzte Schattierungs-Ressourcennamen.</summary>
    public IReadOnlyDictionary<string, PdfShading> UsedShadings => _shadingsByResourceName;
    /// <summary>Genutzte Schattierungsmuster-Ressourcennamen.</summary>
    public IReadOnlyDictionary<string, PdfShading> UsedShadingPatterns => _patternsByResourceName;
    /// <summary>Alle genutzten Farbraeume (auch in Schattierungen).</summary>
    public IEnumerable<PdfColorSpace> AllUsedColorSpaces =>
        _colorSpacesByResourceName.Values.Concat(_shadingsByResourceName.Values.Select(s => s.ColorSpace))
            .Concat(_patternsByResourceName.Values.Select(s => s.ColorSpace));

    /// <summary>Genutzte Geraetefarbraeume.</summary>
    public DeviceColorSpaces UsedDeviceColorSpaces => _builder.UsedDeviceColorSpaces | _carriedDeviceColors;

    /// <summary>Genutzte Farbmittelnamen von Stanzlinien.</summary>
    public IReadOnlyCollection<string> UsedDieLineColorants => _usedDieLineColorants;

    /// <summary>Genutzte ExtGState-Ressourcennamen.</summary>
    public IReadOnlyDictionary<string, ExtGStateSettings> UsedExtGStates =>
        _extGStateResourceNames.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>Von dieser Seite genutzte <see cref="PdfFont"/>-Handles.</summary>
    public IReadOnlyCollection<PdfFont> UsedPdfFonts => _usedPdfFonts;

    /// <summary>Schriftaufloesungen der Seite.</summary>
    public IReadOnlyList<FontResolutionRecord> FontResolutions => _fontResolutions;

    /// <summary>True wenn Inhalt gezeichnet wurde.</summary>
    public bool HasContent => _hasDrawn;

    /// <summary>Links der Seite.</summary>
    public IReadOnlyList<(PdfRectangle Rect, LinkAction Action)> Links => _links;

    /// <summary>Registriert einen Link auf einem Rechteckbereich der Seite.</summary>
    public PageCanvas AddLink(double x, double y, double width, double height, LinkAction action)
    {
        // The action is checked before the geometry, so a bad action throws even when the
        // rectangle would have been skipped.
        switch (action)
        {
            case null:
                throw new ArgumentException("Link-Aktion darf nicht null sein.", nameof(action));
            case UriLinkAction uri when string.IsNullOrEmpty(uri.Url):
                throw new ArgumentException("URL darf nicht leer sein.", nameof(action));
            case GoToLinkAction goTo when string.IsNullOrEmpty(goTo.DestinationName):
                throw new ArgumentException("Zielname darf nicht leer sein.", nameof(action));
        }

        // Non-finite geometry is ignored without error, and the caller gets the canvas back
        // exactly as if the link had been added.
        if (!(IsFinite(x) && IsFinite(y) && IsFinite(width) && IsFinite(height)))
        {
            return this;
        }

        // The rectangle is converted to points and normalized, so a negative width or height still
        // yields proper lower-left and upper-right corners.
        _links.Add((ToPdfRect(x, y, width, height), action));
        return this;
    }

    /// <summary>Angemeldete AcroForm-Felder der Seite (werden vom <see cref="PdfDocumentBuilder"/> ausgewertet).</summary>
    public IReadOnlyList<PendingFormField> FormFields => _formFields;

    /// <summary>Registriert ein Textfeld auf einem Rechteckbereich der Seite.</summary>
    public PageCanvas AddTextField(string name, double x, double y, double width, double height, TextFieldOptions? options = null)
    {
        // Names must be non-empty and must not contain a dot. The same two checks open every
        // form-field method below.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Feldname darf nicht leer sein.", nameof(name));
        }

        if (name.Contains('.'))
        {
            throw new ArgumentException("Feldname darf keinen Punkt enthalten (Punkt trennt Feld-Hierarchie-Ebenen).", nameof(name));
        }

        // Fields with non-finite geometry are dropped silently, but only after the name checks
        // have passed.
        if (!(IsFinite(x) && IsFinite(y) && IsFinite(width) && IsFinite(height)))
        {
            return this;
        }

        PdfRectangle rect = ToPdfRect(x, y, width, height);
        // Missing options become a default options object, so the pending field always carries
        // one.
        _formFields.Add(new PendingTextField(name, rect, options ?? new TextFieldOptions()));
        return this;
    }

    /// <summary>Registriert ein Ankreuzfeld (CheckBox) auf einem Rechteckbereich der Seite.</summary>
    public PageCanvas AddCheckBox(string name, double x, double y, double width, double height, CheckBoxOptions? options = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Feldname darf nicht leer sein.", nameof(name));
        }

        if (name.Contains('.'))
        {
            throw new ArgumentException("Feldname darf keinen Punkt enthalten (Punkt trennt Feld-Hierarchie-Ebenen).", nameof(name));
        }

        if (!(IsFinite(x) && IsFinite(y) && IsFinite(width) && IsFinite(height)))
        {
            return this;
        }

        PdfRectangle rect = ToPdfRect(x, y, width, height);
        // Registered like a text field, with default CheckBoxOptions when none are given.
        _formFields.Add(new PendingCheckBoxField(name, rect, options ?? new CheckBoxOptions()));
        return this;
    }

    /// <summary>Registriert einen Druckknopf (Pushbutton) auf einem Rechteckbereich der Seite.</summary>
    public PageCanvas AddPushButton(string name, double x, double y, double width, double height, PushButtonOptions? options = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Feldname darf nicht leer sein.", nameof(name));
        }

        if (name.Contains('.'))
        {
            throw new ArgumentException("Feldname darf keinen Punkt enthalten (Punkt trennt Feld-Hierarchie-Ebenen).", nameof(name));
        }

        if (!(IsFinite(x) && IsFinite(y) && IsFinite(width) && IsFinite(height)))
        {
            return this;
        }

        PdfRectangle rect = ToPdfRect(x, y, width, height);
        // Same flow as the other fields, with default PushButtonOptions.
        _formFields.Add(new PendingPushButtonField(name, rect, options ?? new PushButtonOptions()));
        return this;
    }

    /// <summary>Registriert eine Radio-Button-Gruppe mit ihren Optionen.</summary>
    public PageCanvas AddRadioGroup(string name, IReadOnlyList<RadioOption> options, RadioGroupOptions? groupOptions = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Feldname darf nicht leer sein.", nameof(name));
        }

        if (name.Contains('.'))
        {
            throw new ArgumentException("Feldname darf keinen Punkt enthalten (Punkt trennt Feld-Hierarchie-Ebenen).", nameof(name));
        }

        // Null options throw, and an empty list is rejected because a group needs at least one
        // button.
        ArgumentNullException.ThrowIfNull(options);
        if (options.Count == 0)
        {
            throw new ArgumentException("Eine Radio-Gruppe braucht mindestens eine Option.", nameof(options));
        }

        // Export values must be unique under ordinal comparison, so "A" and "a" count as different
        // values.
        HashSet<string> seenValues = new(StringComparer.Ordinal);
        foreach (RadioOption option in options)
        {
            if (!seenValues.Add(option.ExportValue))
            {
                throw new ArgumentException($"Export-Wert '{option.ExportValue}' ist in der Gruppe mehrfach vertreten.", nameof(options));
            }
        }

        // If any option has non-finite geometry the whole group is skipped, not just that option,
        // and no error is raised.
        if (options.Any(o => !IsFinite(o.X) || !IsFinite(o.Y) || !IsFinite(o.Width) || !IsFinite(o.Height)))
        {
            return this;
        }

        List<RadioOption> normalized = new(options.Count);
        // Infinite starting values let the first option set every bound.
        double left = double.PositiveInfinity, bottom = double.PositiveInfinity, right = double.NegativeInfinity, top = double.NegativeInfinity;
        // Each option rectangle is converted to normalized points and written back onto the
        // option, while the bounds grow to the union. Example: options at (0,0,10,10) and
        // (20,0,10,10) in points give a group rectangle from (0,0) to (30,10).
        foreach (RadioOption option in options)
        {
            PdfRectangle r = ToPdfRect(option.X, option.Y, option.Width, option.Height);
            normalized.Add(option with { X = r.Left, Y = r.Bottom, Width = r.Right - r.Left, Height = r.Top - r.Bottom });
            left = Math.Min(left, r.Left);
            bottom = Math.Min(bottom, r.Bottom);
            right = Math.Max(right, r.Right);
            top = Math.Max(top, r.Top);
        }

        PdfRectangle groupRect = new(left, bottom, right, top);
        _formFields.Add(new PendingRadioGroupField(name, groupRect, normalized, groupOptions ?? new RadioGroupOptions()));
        return this;
    }

    /// <summary>Registriert eine Aufklapp-Auswahl (Combo-Box) auf einem Rechteckbereich der Seite.</summary>
    public PageCanvas AddComboBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ComboBoxOptions? o = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Feldname darf nicht leer sein.", nameof(name));
        }

        if (name.Contains('.'))
        {
            throw new ArgumentException("Feldname darf keinen Punkt enthalten (Punkt trennt Feld-Hierarchie-Ebenen).", nameof(name));
        }

        // The options list is required but may be empty; only the name and the geometry are
        // validated further.
        ArgumentNullException.ThrowIfNull(options);
        if (!(IsFinite(x) && IsFinite(y) && IsFinite(width) && IsFinite(height)))
        {
            return this;
        }

        PdfRectangle rect = ToPdfRect(x, y, width, height);
        _formFields.Add(new PendingComboBoxField(name, rect, options, o ?? new ComboBoxOptions()));
        return this;
    }

    /// <summary>Registriert eine Listenauswahl (List-Box) auf einem Rechteckbereich der Seite.</summary>
    public PageCanvas AddListBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ListBoxOptions? o = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Feldname darf nicht leer sein.", nameof(name));
        }

        if (name.Contains('.'))
        {
            throw new ArgumentException("Feldname darf keinen Punkt enthalten (Punkt trennt Feld-Hierarchie-Ebenen).", nameof(name));
        }

        // Same validation as AddComboBox: name checks, non-null options and finite geometry.
        ArgumentNullException.ThrowIfNull(options);
        if (!(IsFinite(x) && IsFinite(y) && IsFinite(width) && IsFinite(height)))
        {
            return this;
        }

        PdfRectangle rect = ToPdfRect(x, y, width, height);
        _formFields.Add(new PendingListBoxField(name, rect, options, o ?? new ListBoxOptions()));
        return this;
    }

    /// <summary>Alle auf der Seite markierten Inhaltsbereiche in ihrer Reihenfolge.</summary>
    public IReadOnlyList<(int Mcid, StructureTag Tag)> MarkedContent => _markedContent;

    /// <summary>Oeffnet einen markierten Inhaltsbereich (<c>BDC</c>) mit eindeutigem Seiten-MCID. Schliessen durch <see cref="EndMarkedContent"/>.</summary>
    public int BeginMarkedContent(StructureTag tag)
    {
        // The id is taken and recorded before any bytes are written, so ids run 0, 1, 2 ... per
        // page in call order and MarkedContent lists them in that order.
        int mcid = _nextMcid++;
        _markedContent.Add((mcid, tag));
        FlushBuilder();
        // Example: tag P with id 3 writes /P <</MCID 3>> BDC; the tag's string form is written
        // into the stream as it is.
        _segments.Add(new RawSegment(Encoding.ASCII.GetBytes($"/{tag} <</MCID {mcid}>> BDC\n")));
        _openMarkDepth++;
        _hasDrawn = true;
        return mcid;
    }

    /// <summary>Oeffnet einen markierten Inhaltsbereich mit <c>ActualText</c>.</summary>
    public int BeginMarkedContent(StructureTag tag, string actualText)
    {
        // The ActualText is converted with PdfText.EncodeString and then escaped into a literal
        // string inside the property dictionary.
        ArgumentNullException.ThrowIfNull(actualText);
        int mcid = _nextMcid++;
        _markedContent.Add((mcid, tag));
        FlushBuilder();
        List<byte> bytes = [];
        bytes.AddRange(Encoding.ASCII.GetBytes($"/{tag} <</MCID {mcid} /ActualText ("));
        AppendEscapedLiteral(bytes, PdfText.EncodeString(actualText));
        bytes.AddRange(Encoding.ASCII.GetBytes(")>> BDC\n"));
        _segments.Add(new RawSegment([.. bytes]));
        _openMarkDepth++;
        _hasDrawn = true;
        return mcid;
    }

    /// <summary>Oeffnet einen benannten Objektbereich (<c>/WellavikObj &lt;&lt;/Name (...)&gt;&gt; BDC</c>). Schliessen durch <see cref="EndNamedObject"/>.</summary>
    public PageCanvas BeginNamedObject(string name)
    {
        // Rejects null and empty names. The name is encoded and escaped like ActualText, no MCID
        // is assigned, and the span counts in the shared depth.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Ein Objektname darf nicht leer sein.", nameof(name));
        }

        FlushBuilder();
        List<byte> bytes = [];
        bytes.AddRange(Encoding.ASCII.GetBytes("/WellavikObj <</Name ("));
        AppendEscapedLiteral(bytes, PdfText.EncodeString(name));
        bytes.AddRange(Encoding.ASCII.GetBytes(")>> BDC\n"));
        _segments.Add(new RawSegment([.. bytes]));
        _openMarkDepth++;
        _hasDrawn = true;
        return this;
    }

    /// <summary>Schliesst den zuletzt geoeffneten benannten Objektbereich.</summary>
    public PageCanvas EndNamedObject() => EndMarkedContent();

    /// <summary>
    /// Prefixes a backslash (92) to each left or right parenthesis (40, 41) and to each backslash,
    /// the bytes that delimit or escape a PDF literal string; all other bytes are copied as they
    /// are. Example: a(b becomes a\(b.
    /// </summary>
    private static void AppendEscapedLiteral(List<byte> target, ReadOnlySpan<byte> value)
    {
        foreach (byte b in value)
        {
            if (b is 40 or 41 or 92)
            {
                target.Add(92);
            }

            target.Add(b);
        }
    }

    /// <summary>Schliesst den jeweils letzten geoeffneten markierten Inhaltsbereich (<c>EMC</c>).</summary>
    public PageCanvas EndMarkedContent()
    {
        // Throws on an unmatched close. The counter does not record span kinds, so this also
        // closes an artifact, layer or language span if that one was opened last.
        if (_openMarkDepth == 0)
        {
            throw new InvalidOperationException("EndMarkedContent ohne offenes BeginMarkedContent/BeginArtifact.");
        }

        FlushBuilder();
        _segments.Add(new RawSegment(Encoding.ASCII.GetBytes("EMC\n")));
        _openMarkDepth--;
        _hasDrawn = true;
        return this;
    }

    /// <summary>Oeffnet einen Artefaktbereich (<c>/Artifact BMC</c>). Schliessen durch <see cref="EndArtifact"/>.</summary>
    public PageCanvas BeginArtifact()
    {
        // Artifact spans get no MCID and are not added to MarkedContent.
        FlushBuilder();
        _segments.Add(new RawSegment(Encoding.ASCII.GetBytes("/Artifact BMC\n")));
        _openMarkDepth++;
        _hasDrawn = true;
        return this;
    }

    /// <summary>Schliesst den jeweils letzten geoeffneten Artefaktbereich (<c>EMC</c>).</summary>
    public PageCanvas EndArtifact()
    {
        // Same depth check and EMC as EndMarkedContent; only the error message differs.
        if (_openMarkDepth == 0)
        {
            throw new InvalidOperationException("EndArtifact ohne offenes BeginMarkedContent/BeginArtifact.");
        }

        FlushBuilder();
        _segments.Add(new RawSegment(Encoding.ASCII.GetBytes("EMC\n")));
        _openMarkDepth--;
        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet die gewaehlten Druckermarken als Artefakt auf dieser Seite.</summary>
    public PageCanvas DrawPrinterMarks(PrinterMarks marks)
    {
        // Uses the spot color spaces registered on this page at the moment of the call, so spot
        // colors set after this call are not part of the marks.
        ArgumentNullException.ThrowIfNull(marks);
        DrawPrinterMarksCore(marks, CurrentSpotColorSpaces(), null);
        return this;
    }

    /// <summary>
    /// Spaces with at least one spot colorant name, in the dictionary's enumeration order.
    /// </summary>
    private List<PdfColorSpace> CurrentSpotColorSpaces() =>
        _colorSpacesByResourceName.Values.Where(s => s.SpotColorantNames.Any()).ToList();

    /// <summary>Prueft die dokumentweiten Druckermarken anhand der Seitengeometrie, ohne sie zu zeichnen.</summary>
    public void ValidateDocumentPrinterMarks(PrinterMarks marks, IReadOnlyList<PdfColorSpace> spotColorSpaces)
    {
        // Skipped once the marks are applied. Otherwise the geometry is computed and discarded, so
        // any exception from PrinterMarkGeometry.Compute surfaces before anything is drawn.
        if (_documentMarksApplied)
        {
            return;
        }

        // A spread counts as two page widths, e.g. 2 × 595 = 1190 pt.
        double totalWidth = _isSpread ? Size.WidthPoints * 2 : Size.WidthPoints;
        PrinterMarkGeometry.Compute(marks, totalWidth, Size.HeightPoints, _bleed, _pasteboard, Index,
            spotColorSpaces, MeasureMarkText, WinAnsiEncoding.IsRepresentable);
    }

    /// <summary>Zeichnet die dokumentweiten Druckermarken einmalig auf dieser Seite.</summary>
    public void ApplyDocumentPrinterMarks(PrinterMarks marks, IReadOnlyList<PdfColorSpace> spotColorSpaces, PdfLayer? layer)
    {
        // Drawn once per page; a second call returns without drawing, even when it passes
        // different marks.
        if (_documentMarksApplied)
        {
            return;
        }

        DrawPrinterMarksCore(marks, spotColorSpaces, layer);
        _documentMarksApplied = true;
    }

    /// <summary>
    /// Mark labels are measured with Helvetica metrics, the same font used to draw the page
    /// information.
    /// </summary>
    private static double MeasureMarkText(string text, double size) => Standard14Fonts.Measure(StandardFont.Helvetica, text, size);

    private void DrawPrinterMarksCore(PrinterMarks marks, IReadOnlyList<PdfColorSpace> spotColorSpaces, PdfLayer? layer)
    {
        // An empty mark set draws nothing, not even the artifact span.
        if (marks.IsEmpty)
        {
            return;
        }

        double totalWidth = _isSpread ? Size.WidthPoints * 2 : Size.WidthPoints;
        PrinterMarkDrawing drawing = PrinterMarkGeometry.Compute(marks, totalWidth, Size.HeightPoints,
            _bleed, _pasteboard, Index, spotColorSpaces, MeasureMarkText, WinAnsiEncoding.IsRepresentable);

        // Resource names are registered before drawing starts. The registration color space is
        // checked against a single tint of 1, so it must have exactly one component or
        // ResolveColorSpaceResource throws.
        string registrationSpace = ResolveColorSpaceResource(DruckvorstufePdf.RegistrationColor, [1d]);
        // One entry per patch, aligned by index with drawing.Patches; null marks a patch without a
        // color space, which is later filled as CMYK.
        List<string?> patchSpaceResources = drawing.Patches.Select(p => p.Space is { } space
            ? ResolveColorSpaceResource(space, [.. p.Components]) : null).ToList();
        // Helvetica is registered only when page information text exists.
        string? markFontResource = drawing.PageInformation is { } ? ResolveFontResource(StandardFont.Helvetica) : null;

        // The artifact span encloses the optional layer span, and both close in reverse order at
        // the end.
        BeginArtifact();
        if (layer is not null)
        {
            BeginLayer(layer);
        }

        // One q/Q pair wraps all marks, so the registration stroke color and the line width do not
        // leak into later drawing.
        _builder.SaveState()
            .SetStrokeColorSpace(registrationSpace).SetStrokeColorComponents([1])
            .SetLineWidth(drawing.LineWidthPoints);
        foreach (MarkLine line in drawing.Lines)
        {
            _builder.MoveTo(line.X1, line.Y1).LineTo(line.X2, line.Y2).Stroke();
        }

        // Same control-point factor as EllipseKappa with more digits. Each circle is built from
        // four quarter arcs that start at the rightmost point and run counterclockwise.
        const double circleKappa = 0.5522847498307936;
        foreach (MarkCircle circle in drawing.Circles)
        {
            // Kreis aus vier Bezierkurven.
            double r = circle.Radius, k = r * circleKappa, cx = circle.CenterX, cy = circle.CenterY;
            _builder.MoveTo(cx + r, cy)
                .CurveTo(cx + r, cy + k, cx + k, cy + r, cx, cy + r)
                .CurveTo(cx - k, cy + r, cx - r, cy + k, cx - r, cy)
                .CurveTo(cx - r, cy - k, cx - k, cy - r, cx, cy - r)
                .CurveTo(cx + k, cy - r, cx + r, cy - k, cx + r, cy)
                .ClosePath().Stroke();
        }

        for (int i = 0; i < drawing.Patches.Count; i++)
        {
            MarkPatch patch = drawing.Patches[i];
            string? space = patchSpaceResources[i];
            if (space is not null)
            {
                _builder.SetFillColorSpace(space).SetFillColorComponents(patch.Components);
            }
            else
            {
                // Without a color space the patch must carry at least four components, read in
                // order as C, M, Y and K.
                _builder.SetFillCmyk(patch.Components[0], patch.Components[1], patch.Components[2], patch.Components[3]);
            }

            // Each patch is a square of side patch.Size, anchored at its lower-left corner.
            _builder.Rectangle(patch.X, patch.Y, patch.Size, patch.Size).Fill();
        }

        if (drawing.PageInformation is { } pageInformation && markFontResource is not null)
        {
            // Page information text is filled in the registration color and encoded as WinAnsi
            // bytes.
            _builder.BeginText()
                .SetFont(markFontResource, pageInformation.FontSize)
                .SetFillColorSpace(registrationSpace).SetFillColorComponents([1])
                .MoveText(pageInformation.X, pageInformation.BaselineY)
                .ShowBytes(WinAnsiEncoding.Encode(pageInformation.Text))
                .EndText();
        }

        _builder.RestoreState();

        if (layer is not null)
        {
            EndLayer();
        }

        EndArtifact();
    }

    /// <summary>Zeichnet einen Messstreifen als Artefakt; Ursprung in Millimetern.</summary>
    public PageCanvas DrawMeasurementStrip(MeasurementStrip strip, double originXmm, double originYmm,
        ILicenseAcknowledgmentStore? licenseStore = null)
    {
        // Factor from millimetres to points (72 / 25.4). Strip geometry comes back in millimetres
        // and is multiplied by it, bypassing the canvas's coordinate system.
        const double Mm = 2.834645669291339;
        ArgumentNullException.ThrowIfNull(strip);
        // The license check runs before any layout or drawing, so a refusal leaves the page
        // untouched.
        LicenseGate.Ensure(strip, licenseStore);
        MeasurementStripLayout stripLayout = strip.Compose(originXmm, originYmm);
        // The label font is registered only when labels are shown.
        string? labelFont = strip.ShowLabels ? ResolveFontResource(StandardFont.Helvetica) : null;
        BeginArtifact();
        _builder.SaveState();
        foreach (PlacedPatch placed in stripLayout.Patches)
        {
            MeasurementPatch colorPatch = placed.Patch;
            // Each patch is filled with its own CMYK values, all inside one q/Q pair.
            _builder.SetFillCmyk(colorPatch.Cyan, colorPatch.Magenta, colorPatch.Yellow, colorPatch.Black)
                .Rectangle(placed.XMm * Mm, placed.YMm * Mm, placed.WidthMm * Mm, placed.HeightMm * Mm).Fill();
        }

        if (labelFont is not null)
        {
            double labelSize = strip.LabelFontSizePoints;
            // Labels are solid black (K = 1) for every patch.
            _builder.SetFillCmyk(0d, 0d, 0d, 1d);
            foreach (PlacedPatch placed in stripLayout.Patches)
            {
                MeasurementPatch colorPatch = placed.Patch;
                double tx = placed.XMm * Mm;
                // Example: a patch at 10 mm (28.35 pt) with 6 pt labels puts the name baseline at
                // 22.35 pt and the Lab line at 16.35 pt.
                double baseline = placed.YMm * Mm - labelSize; // unter dem Farbfeld
                if (colorPatch.Label is { } name)
                {
                    _builder.BeginText().SetFont(labelFont, labelSize).MoveText(tx, baseline)
                        .ShowBytes(EncodeLabelLenient(name)).EndText();
                }

                if (colorPatch.ReferenceLab is { } lab)
                {
                    // Rounded to whole numbers in invariant culture: L 52.4, a -3.2 and b 10.6
                    // give L52 a-3 b11.
                    string reference = FormattableString.Invariant($"L{lab.L:0} a{lab.A:0} b{lab.B:0}");
                    _builder.BeginText().SetFont(labelFont, labelSize).MoveText(tx, baseline - labelSize)
                        .ShowBytes(EncodeLabelLenient(reference)).EndText();
                }
            }
        }

        _builder.RestoreState();
        EndArtifact();
        return this;
    }

    /// <summary>
    /// Maps each char to its WinAnsi code and substitutes '?' for anything that cannot be encoded,
    /// so labels never throw; the output has exactly one byte per UTF-16 char.
    /// </summary>
    private static byte[] EncodeLabelLenient(string text)
    {
        byte[] result = new byte[text.Length];
        byte code = 0;
        for (int i = 0; i < text.Length; i++)
        {
            result[i] = WinAnsiEncoding.TryEncode(text[i], out code) ? code : (byte)'?';
        }

        return result;
    }

    /// <summary>Genutzte optionale Inhaltsebenen nach Ressourcenname.</summary>
    public IReadOnlyDictionary<string, PdfLayer> UsedLayers =>
        _layerPropertyNames.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>Oeffnet einen Bereich auf einer optionalen Inhaltsebene (<c>/OC /Name BDC</c>). Schliessen durch <see cref="EndLayer"/>.</summary>
    public PageCanvas BeginLayer(PdfLayer layer)
    {
        // Layers are keyed by reference, so two separate layer objects get separate property names
        // even if they look alike.
        ArgumentNullException.ThrowIfNull(layer);
        if (!_layerPropertyNames.TryGetValue(layer, out string? name))
        {
            name = $"OC{_layerPropertyNames.Count + 1}";
            _layerPropertyNames[layer] = name;
        }

        FlushBuilder();
        // The first layer on a page writes /OC /OC1 BDC; UsedLayers exposes the name-to-layer
        // mapping.
        _segments.Add(new RawSegment(Encoding.ASCII.GetBytes($"/OC /{name} BDC\n")));
        _openMarkDepth++;
        _hasDrawn = true;
        return this;
    }

    /// <summary>Schliesst den letzten geoeffneten Ebenenbereich (<c>EMC</c>).</summary>
    public PageCanvas EndLayer()
    {
        // Same shared depth check as the other End methods, followed by one EMC.
        if (_openMarkDepth == 0)
        {
            throw new InvalidOperationException("EndLayer ohne offenes BeginLayer/BeginMarkedContent/BeginArtifact.");
        }

        FlushBuilder();
        _segments.Add(new RawSegment(Encoding.ASCII.GetBytes("EMC\n")));
        _openMarkDepth--;
        _hasDrawn = true;
        return this;
    }

    /// <summary>
    /// Converts a user-unit rectangle to points and normalizes it into lower-left and upper-right
    /// corners.
    /// </summary>
    private PdfRectangle ToPdfRect(double x, double y, double width, double height)
    {
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        return NormalizeRect(px, py, pw, ph);
    }

    /// <summary>
    /// Turns an origin plus signed sizes into corners. Example: x 10, width -4, y 5, height 3 give
    /// (6, 5) to (10, 8).
    /// </summary>
    private static PdfRectangle NormalizeRect(double x, double y, double width, double height)
    {
        double ex = x + width;
        double ey = y + height;
        double llx = Math.Min(x, ex);
        double urx = Math.Max(x, ex);
        double lly = Math.Min(y, ey);
        double ury = Math.Max(y, ey);
        return new PdfRectangle(llx, lly, urx, ury);
    }

    /// <summary>Zeichnet Text in einer Standard-14-Schrift; (<paramref name="x"/>, <paramref name="y"/>) ist der Grundlinienanfang.</summary>
    /// <exception cref="ArgumentException">Wenn <paramref name="text"/> Zeichen enthaelt, die nicht in WinAnsi darstellbar sind.</exception>
    public PageCanvas DrawText(string text, double x, double y, StandardFont font = StandardFont.Helvetica, double size = 12, IReadOnlyList<double>? color = null)
        => DrawTextInPoints(text, _coords.ToPointX(x), _coords.ToPointY(y), font, size, color);

    /// <summary>Zeichnet Text in einer Standard-14-Schrift an einer Grundlinie in Punkten.</summary>
    public PageCanvas DrawTextInPoints(string text, double x, double y, StandardFont font, double size, IReadOnlyList<double>? color)
    {
        // Text outside WinAnsi is rejected before anything is written, so a failure leaves no
        // partial operators.
        ArgumentNullException.ThrowIfNull(text);
        if (!WinAnsiEncoding.IsRepresentable(text))
        {
            throw new ArgumentException("Text enthaelt nicht in WinAnsi darstellbare Zeichen.", nameof(text));
        }

        string resourceName = ResolveFontResource(font);

        // Each call is a self-contained q BT ... ET Q block, so the font and fill color end with
        // the text.
        _builder.SaveState()
            .BeginText()
            .SetFont(resourceName, size);
        // The default fill is a single gray component of 0.
        AppearanceColors.ApplyTextFill(_builder, color ?? [0]);
        _builder.MoveText(x, y)
            .ShowBytes(WinAnsiEncoding.Encode(text))
            .EndText()
            .RestoreState();
        // The placement box starts at the baseline, with the font size as its height and a width
        // from Standard 14 metrics.
        Note(PlacedObjectKind.Text, x, y, MeasureText(text, font, size), size);

        _hasDrawn = true;
        return this;
    }

    /// <summary>Liefert die Breite von <paramref name="text"/> in Punkten fuer <paramref name="font"/> und <paramref name="size"/>.</summary>
    public double MeasureText(string text, StandardFont font = StandardFont.Helvetica, double size = 12) =>
        Standard14Fonts.Measure(font, text, size);

    /// <summary>Zeichnet <paramref name="text"/> in Kapitaelchen; Kleinbuchstaben werden als verkleinerte Grossbuchstaben gesetzt.</summary>
    /// <param name="capScale">Skalierung der Kleinbuchstaben relativ zu <paramref name="size"/>, im Bereich (0,1].</param>
    /// <param name="widthCompensation">Horizontale Streckung der verkleinerten Buchstaben (mindestens 1).</param>
    public PageCanvas DrawSmallCapsText(string text, double x, double y, StandardFont font = StandardFont.Helvetica, double size = 12, double capScale = 0.75, double widthCompensation = 1.08, IReadOnlyList<double>? color = null)
        => DrawSmallCapsTextInPoints(text, _coords.ToPointX(x), _coords.ToPointY(y), font, size, capScale, widthCompensation, color);

    private PageCanvas DrawSmallCapsTextInPoints(string text, double x, double y, StandardFont font, double size, double capScale, double widthCompensation, IReadOnlyList<double>? color)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only the upper-cased text is checked, because that is what gets drawn.
        if (!WinAnsiEncoding.IsRepresentable(text.ToUpperInvariant()))
        {
            throw new ArgumentException("Text enthaelt (grossgeschrieben) nicht in WinAnsi darstellbare Zeichen.", nameof(text));
        }

        // Non-finite positions and empty text draw nothing and record no placement.
        if (!IsFinite(x) || !IsFinite(y) || text.Length == 0)
        {
            return this;
        }

        // Out-of-range settings fall back instead of throwing: capScale outside (0, 1] becomes
        // 0.75, and a widthCompensation below 1 or non-finite becomes 1.
        double scale = double.IsFinite(capScale) && capScale > 0 && capScale <= 1 ? capScale : 0.75;
        double compensation = double.IsFinite(widthCompensation) && widthCompensation >= 1 ? widthCompensation : 1d;
        string resourceName = ResolveFontResource(font);
        double penX = x;
        foreach (Rune rune in text.EnumerateRunes())
        {
            string original = rune.ToString();
            string display = original.ToUpperInvariant();
            // A rune counts as lowercase when upper-casing changes it, so digits and punctuation
            // stay at full size.
            bool lowercase = !string.Equals(display, original, StringComparison.Ordinal);
            double fontSize = lowercase ? size * scale : size;
            double horizontalScaling = lowercase ? 100d * compensation : 100d;
            // The advance is measured on the drawn upper-case glyph at its own size and then
            // stretched by the same scaling. Example: size 12 with scale 0.75 gives 9 pt and Tz
            // 108, so a glyph measuring 6 pt at 9 pt advances 6.48 pt.
            double advance = Standard14Fonts.Measure(font, display, fontSize) * (horizontalScaling / 100d);
            // Each rune gets its own q BT ... ET Q block, so font size and horizontal scaling
            // reset between runes.
            _builder.SaveState()
                .BeginText()
                .SetFont(resourceName, fontSize);
            if (horizontalScaling != 100d)
            {
                _builder.SetHorizontalScaling(horizontalScaling);
            }

            AppearanceColors.ApplyTextFill(_builder, color ?? [0]);
            _builder.MoveText(penX, y)
                .ShowBytes(WinAnsiEncoding.Encode(display))
                .EndText()
                .RestoreState();
            penX += advance;
        }

        // The width is the summed pen advance and the height is the full size.
        Note(PlacedObjectKind.Text, x, y, penX - x, size);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet Text in einer Symbolschrift.</summary>
    public PageCanvas DrawText(string text, double x, double y, SymbolicFont font, double size = 12, IReadOnlyList<double>? color = null)
        => DrawSymbolicTextInPoints(text, _coords.ToPointX(x), _coords.ToPointY(y), font, size, color);

    private PageCanvas DrawSymbolicTextInPoints(string text, double x, double y, SymbolicFont font, double size, IReadOnlyList<double>? color)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Each char is cast to a byte, which keeps only its low eight bits, so the string is used
        // as a sequence of single-byte font codes without any encoding check.
        byte[] bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            bytes[i] = (byte)text[i];
        }

        // Symbolic fonts use the fixed name from SymbolicFonts.ResourceName, not the F numbering.
        string resourceName = ResolveSymbolicFontResource(font);

        _builder.SaveState()
            .BeginText()
            .SetFont(resourceName, size);
        AppearanceColors.ApplyTextFill(_builder, color ?? [0]);
        _builder.MoveText(x, y)
            .ShowBytes(bytes)
            .EndText()
            .RestoreState();
        Note(PlacedObjectKind.Text, x, y, MeasureText(text, font, size), size);

        _hasDrawn = true;
        return this;
    }

    /// <summary>Liefert die Breite von <paramref name="text"/> in Punkten fuer <paramref name="font"/> und <paramref name="size"/>.</summary>
    public double MeasureText(string text, SymbolicFont font, double size = 12) =>
        SymbolicFonts.Measure(font, text, size);

    /// <summary>Zeichnet Text in einer physischen Schrift (eingebettet).</summary>
    public PageCanvas DrawText(string text, double x, double y, PhysicalFont font, double size = 12, IReadOnlyList<double>? color = null)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Maps the physical font to a registry handle and then draws through the PdfFont path.
        return DrawText(text, x, y, _fontRegistry.HandleForStyle(font), size, color);
    }

    /// <summary>Zeichnet Text in einer <see cref="PdfFont"/>; eingebettete Schriften werden per Glyph-ID gezeigt.</summary>
    public PageCanvas DrawText(string text, double x, double y, PdfFont font, double size = 12, IReadOnlyList<double>? color = null)
        => DrawTextInPoints(text, _coords.ToPointX(x), _coords.ToPointY(y), font, size, color);

    /// <summary>Zeichnet Text in einer <see cref="PdfFont"/> an einer Grundlinie in Punkten.</summary>
    public PageCanvas DrawTextInPoints(string text, double x, double y, PdfFont font, double size, IReadOnlyList<double>? color)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        // Only non-embedded fonts are limited to WinAnsi; embedded fonts show glyphs by id.
        if (!font.IsEmbedded && !WinAnsiEncoding.IsRepresentable(text))
        {
            throw new ArgumentException("Text enthaelt nicht in WinAnsi darstellbare Zeichen.", nameof(text));
        }

        // The handle is remembered so that the page's resources list it.
        _usedPdfFonts.Add(font);
        // BT goes out before the flush so the font placeholder sits inside the text object; the
        // fill color and Td then go into the fresh builder that follows the placeholder.
        _builder.SaveState().BeginText();
        FlushBuilder();
        _segments.Add(new FontSegment(font, size));
        AppearanceColors.ApplyTextFill(_builder, color ?? [0d]);
        _builder.MoveText(x, y);
        if (font.IsEmbedded)
        {
            // Codepoint and ligature usage are recorded on the handle, and the text itself is kept
            // in a GlyphSegment so its glyph ids are resolved only at output time.
            font.RecordCodepointUsage(text);
            font.RecordLigatureUsage(text);
            FlushBuilder();
            _segments.Add(new GlyphSegment(font, text));
        }
        else
        {
            // Non-embedded fonts show WinAnsi bytes directly in the current builder.
            _builder.ShowBytes(WinAnsiEncoding.Encode(text));
        }

        _builder.EndText().RestoreState();
        // The placement width comes from font.Measure on the whole text.
        Note(PlacedObjectKind.Text, x, y, MeasureText(text, font, size), size);

        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet Text mit Schrift-Shaping (z.B. arabisch/hebraeisch) in einer eingebetteten Schrift.</summary>
    public PageCanvas DrawShapedText(string text, double x, double y, PdfFont font, double size = 12, IReadOnlyList<double>? color = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        return DrawShapedTextInPoints(text, _coords.ToPointX(x), _coords.ToPointY(y), font, size, color);
    }

    private PageCanvas DrawShapedTextInPoints(string text, double originX, double originY, PdfFont font, double size, IReadOnlyList<double>? color, int baseDirection = -1)
    {
        // The font is checked before the position, so a non-embedded font throws even when the
        // coordinates are non-finite.
        if (!font.IsEmbedded)
        {
            throw new ArgumentException("Schrift-Shaping erfordert eine eingebettete Schrift (die Standard-14 tragen keine arabischen/hebraeischen Glyphen).", nameof(font));
        }

        if (!IsFinite(originX) || !IsFinite(originY))
        {
            return this;
        }

        // Shaping works on Unicode scalar values, so a surrogate pair arrives as one codepoint.
        List<int> codepoints = [];
        foreach (Rune rune in text.EnumerateRunes())
        {
            codepoints.Add(rune.Value);
        }

        if (codepoints.Count == 0)
        {
            return this;
        }

        // Returns glyphs in visual order with advances and offsets in font units; an empty result
        // draws nothing.
        ShapedGlyph[] glyphs = TextShaper.ShapeVisual(codepoints, font.Program, baseDirection);
        if (glyphs.Length == 0)
        {
            return this;
        }

        _usedPdfFonts.Add(font);
        // Font units to points: at size 10 with 1000 units per em the scale is 0.01, so an advance
        // of 500 moves the pen 5 pt.
        double scale = size / font.Program.UnitsPerEm;
        _builder.SaveState();
        AppearanceColors.ApplyTextFill(_builder, color ?? [0d]);
        double advance = 0d;
        // Each glyph becomes its own text object at an absolute position, so the shaper's offsets
        // and the running advance are applied exactly as returned.
        foreach (ShapedGlyph glyph in glyphs)
        {
            EmitGlyphAt(font, size, glyph.Glyph, originX + advance + glyph.XOffset * scale, originY + glyph.YOffset * scale);
            advance += glyph.XAdvance * scale;
        }

        _builder.RestoreState();
        // The shaped glyph ids are recorded on the font directly, since they come from the shaper
        // rather than from a codepoint lookup.
        font.RecordGlyphUsage(glyphs.Select(g => g.Glyph));
        // The placement width is the total shaped advance.
        Note(PlacedObjectKind.Text, originX, originY, advance, size);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt rechts-nach-links-Text zeilenweise rechtsbuendig in die Breite <paramref name="width"/>.</summary>
    public PageCanvas DrawRightToLeftText(string text, double x, double y, double width, PdfFont font, double size = 12, IReadOnlyList<double>? color = null, double lineHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        if (!font.IsEmbedded)
        {
            throw new ArgumentException("Rechts-nach-links-Satz erfordert eine eingebettete Schrift (die Standard-14 tragen keine arabischen/hebraeischen Glyphen).", nameof(font));
        }

        // A non-positive or NaN width and non-finite positions draw nothing.
        if (!(width > 0) || !IsFinite(x) || !IsFinite(y))
        {
            return this;
        }

        // The default leading is 1.2 × size, for example 14.4 pt at 12 pt.
        double leading = lineHeight > 0 ? lineHeight : size * 1.2;
        // Lines are broken greedily at spaces using shaped widths.
        List<string> lines = BreakShapedLines(text, font, size, width);
        double right = x + width;
        for (int i = 0; i < lines.Count; i++)
        {
            double lineWidth = MeasureShapedWidthPoints(lines[i], font, size);
            // Right alignment: each line ends at x + width.
            double lineX = right - lineWidth;
            // The first baseline sits one size below y, and each further line one leading lower.
            // With y 100, size 10 and leading 12 the baselines are 90 and 78.
            double lineY = y - size - i * leading;
            // Direction 1 is passed so every line is shaped right to left.
            DrawShapedTextInPoints(lines[i], _coords.ToPointX(lineX), _coords.ToPointY(lineY), font, size, color, 1);
        }

        return this;
    }

    /// <summary>Setzt einen bidirektionalen Absatz; die Grundrichtung ergibt sich aus dem Text.</summary>
    public PageCanvas DrawBidiParagraph(string text, double x, double y, double width, PdfFont font, double size = 12, IReadOnlyList<double>? color = null, double lineHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        if (!font.IsEmbedded)
        {
            throw new ArgumentException("Bidi-Absatzsatz erfordert eine eingebettete Schrift (die Standard-14 tragen keine arabischen/hebraeischen Glyphen).", nameof(font));
        }

        if (!(width > 0) || !IsFinite(x) || !IsFinite(y))
        {
            return this;
        }

        List<int> codepoints = [];
        foreach (Rune rune in text.EnumerateRunes())
        {
            codepoints.Add(rune.Value);
        }

        // The base direction comes from the paragraph text. Only the value 1 right-aligns the
        // lines; any other value left-aligns them at x. The resolved value is passed on to shaping
        // either way.
        int baseDirection = TextShaper.ResolveParagraphBaseDirection(codepoints);
        bool rightToLeft = baseDirection == 1;
        double leading = lineHeight > 0 ? lineHeight : size * 1.2;
        List<string> lines = BreakShapedLines(text, font, size, width);
        double right = x + width;
        for (int i = 0; i < lines.Count; i++)
        {
            double lineWidth = MeasureShapedWidthPoints(lines[i], font, size);
            double lineX = rightToLeft ? right - lineWidth : x;
            double lineY = y - size - i * leading;
            DrawShapedTextInPoints(lines[i], _coords.ToPointX(lineX), _coords.ToPointY(lineY), font, size, color, baseDirection);
        }

        return this;
    }

    /// <summary>
    /// Greedy breaking: a word joins the current line unless the joined line would exceed width.
    /// The first word of a line is never measured, so an over-wide word stays alone on its line.
    /// Runs of spaces collapse to one, and text with no words yields one line holding the original
    /// text.
    /// </summary>
    private static List<string> BreakShapedLines(string text, PdfFont font, double size, double width)
    {
        List<string> lines = [];
        List<string> current = [];
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = current.Count == 0 ? word : string.Join(' ', current) + " " + word;
            if (current.Count > 0 && MeasureShapedWidthPoints(candidate, font, size) > width)
            {
                lines.Add(string.Join(' ', current));
                current.Clear();
            }

            current.Add(word);
        }

        if (current.Count > 0)
        {
            lines.Add(string.Join(' ', current));
        }

        if (lines.Count == 0)
        {
            lines.Add(text);
        }

        return lines;
    }

    /// <summary>
    /// Sums the shaped advances using ShapeVisual's default direction; empty text is 0 wide.
    /// </summary>
    private static double MeasureShapedWidthPoints(string text, PdfFont font, double size)
    {
        List<int> codepoints = [];
        foreach (Rune rune in text.EnumerateRunes())
        {
            codepoints.Add(rune.Value);
        }

        if (codepoints.Count == 0)
        {
            return 0d;
        }

        ShapedGlyph[] glyphs = TextShaper.ShapeVisual(codepoints, font.Program);
        double scale = size / font.Program.UnitsPerEm;
        double width = 0d;
        foreach (ShapedGlyph glyph in glyphs)
        {
            width += glyph.XAdvance * scale;
        }

        return width;
    }

    /// <summary>
    /// Writes one text object: BT in the current builder, a font placeholder, Td, a raw glyph-id
    /// placeholder, then ET. The two flushes keep each placeholder between the right operators. No
    /// q/Q or color is set, so callers wrap it themselves.
    /// </summary>
    private void EmitGlyphAt(PdfFont font, double size, int gid, double x, double y)
    {
        _builder.BeginText();
        FlushBuilder();
        _segments.Add(new FontSegment(font, size));
        _builder.MoveText(x, y);
        FlushBuilder();
        _segments.Add(new GlyphIdSegment(font, [gid]));
        _builder.EndText();
    }

    /// <summary>Setzt Text vertikal (Spalten von rechts nach links) in einer eingebetteten Schrift.</summary>
    public PageCanvas DrawVerticalText(string text, double x, double y, PdfFont font, double size = 12, IReadOnlyList<double>? color = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        return DrawVerticalTextInPoints(text, _coords.ToPointX(x), _coords.ToPointY(y), font, size, color);
    }

    private PageCanvas DrawVerticalTextInPoints(string text, double originX, double originY, PdfFont font, double size, IReadOnlyList<double>? color)
    {
        // Checked before the position, so a non-embedded font always throws.
        if (!font.IsEmbedded)
        {
            throw new ArgumentException("Vertikaler Satz erfordert eine eingebettete Schrift (die Standard-14 tragen keine CJK-Glyphen).", nameof(font));
        }

        if (!IsFinite(originX) || !IsFinite(originY) || text.Length == 0)
        {
            return this;
        }

        TrueTypeFont program = font.Program;
        double scale = size / program.UnitsPerEm;
        // Glyphs without a positive vertical advance fall back to the larger of one em and ascent
        // minus descent.
        int fallbackAdvance = Math.Max(program.UnitsPerEm, program.Ascent - program.Descent);
        // One em in points, which equals the font size; each new column steps left by this amount.
        double columnWidth = program.UnitsPerEm * scale;
        _usedPdfFonts.Add(font);
        _builder.SaveState();
        AppearanceColors.ApplyTextFill(_builder, color ?? [0d]);
        int column = 0;
        double penY = originY;
        List<int> used = [];
        foreach (Rune rune in text.EnumerateRunes())
        {
            // A newline starts the next column to the left and resets the pen to the top; carriage
            // returns are skipped.
            if (rune.Value == '\n')
            {
                column++;
                penY = originY;
            }
            else if (rune.Value != '\r')
            {
                int gid = program.GidForCodepoint(rune.Value);
                int advance = program.VerticalAdvance(gid);
                if (advance <= 0)
                {
                    advance = fallbackAdvance;
                }

                // Example: at size 12 with 1000 units per em, column 1 sits 12 pt left of originX,
                // and a vertical advance of 1000 lowers the pen by 12 pt.
                double columnX = originX - column * columnWidth;
                EmitGlyphAt(font, size, gid, columnX, penY);
                used.Add(gid);
                penY -= advance * scale;
            }
        }

        _builder.RestoreState();
        font.RecordGlyphUsage(used);
        // The height is negative because the pen moves down; Note turns it into a positive height
        // below originY.
        Note(PlacedObjectKind.Text, originX, originY, columnWidth, penY - originY);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Bettet eine Schrift zum Zeichnen ein (Subset).</summary>
    public PdfFont EmbedFontForDrawing(ReadOnlyMemory<byte> fontBytes) => _fontRegistry.Embed(fontBytes, false);

    /// <summary>Zeichnet Text in einer Farbschrift (COLR v0/v1).</summary>
    public PageCanvas DrawColorText(string text, double x, double y, ReadOnlyMemory<byte> colorFontBytes, double size = 12, int paletteIndex = 0, IReadOnlyDictionary<string, double>? instance = null)
    {
        // The bytes are parsed here for color tables and metrics, and they are also embedded
        // through the registry with the second argument true.
        ArgumentNullException.ThrowIfNull(text);
        double startX = _coords.ToPointX(x);
        double yp = _coords.ToPointY(y);
        TrueTypeFont parsed = TrueTypeFont.Parse(colorFontBytes);
        PdfFont font = _fontRegistry.Embed(colorFontBytes, true);
        _usedPdfFonts.Add(font);
        // A zero units-per-em falls back to 1000 so advances stay finite.
        double perEm = parsed.UnitsPerEm == 0 ? 1000 : parsed.UnitsPerEm;
        List<int> used = [];
        double penX = startX;
        bool colorV1 = ColorFontV1.IsColorV1(parsed);
        // Variation coordinates are normalized only when an instance is given and the font has
        // variation axes; otherwise null is passed to the layer lookup.
        double[]? coords = instance is not null && VariableFont.Axes(parsed).Count > 0 ? VariableFont.NormalizeCoords(parsed, instance) : null;
        foreach (Rune rune in text.EnumerateRunes())
        {
            int gid = parsed.GidForCodepoint(rune.Value);
            // COLR v1 layers take precedence. A glyph without v1 layers falls through to the v0
            // lookup below.
            if (colorV1)
            {
                IReadOnlyList<ColorV1Layer> v1Layers = ColorFontV1.Layers(parsed, gid, paletteIndex, coords);
                if (v1Layers.Count > 0)
                {
                    foreach (ColorV1Layer layer in v1Layers)
                    {
                        DrawColorV1Layer(font, layer, penX, yp, size, perEm, used);
                    }

                    // Advance in points: 1229 units at 2048 per em and size 12 give 7.2 pt.
                    penX += parsed.AdvanceWidth(gid) / perEm * size;
                    // The continue skips the v0 path, so the advance is not added twice.
                    continue;
                }
            }

            IReadOnlyList<ColorLayer> layers = ColorFont.Layers(parsed, gid, paletteIndex);
            if (layers.Count == 0)
            {
                // A glyph without color layers is drawn once in gray 0 at full opacity.
                DrawLayerGlyph(gid, [0d], 1d);
            }
            else
            {
                foreach (ColorLayer layer in layers)
                {
                    DrawLayerGlyph(layer.GlyphId, [layer.R, layer.G, layer.B], layer.A);
                }
            }

            penX += parsed.AdvanceWidth(gid) / perEm * size;
        }

        // All layer glyph ids collected from both paths are recorded on the embedded font.
        font.RecordGlyphUsage(used);
        _hasDrawn = true;
        return this;

        // Local function that captures penX, yp, font, size and used from the enclosing loop. Each
        // layer is its own q BT ... ET Q block, so alpha and color end with it.
        void DrawLayerGlyph(int glyphId, IReadOnlyList<double>? fill, double alpha)
        {
            _builder.SaveState();
            // Alpha below 0.999999 selects an ExtGState with the clamped alpha; full alpha writes
            // none.
            if (alpha < 0.999999)
            {
                _builder.SetExtGState(ResolveExtGStateResource(ExtGStateSettings.None with { Alpha = Math.Clamp(alpha, 0d, 1d) }));
            }

            _builder.BeginText();
            FlushBuilder();
            _segments.Add(new FontSegment(font, size));
            AppearanceColors.ApplyTextFill(_builder, fill ?? [0d]);
            _builder.MoveText(penX, yp);
            FlushBuilder();
            _segments.Add(new GlyphIdSegment(font, [glyphId]));
            _builder.EndText().RestoreState();
            used.Add(glyphId);
        }
    }

    /// <summary>Zeichnet Text in einer Bitmap-Farbschrift (Glyphen als Bilder).</summary>
    public PageCanvas DrawBitmapColorText(string text, double x, double y, ReadOnlyMemory<byte> bitmapFontBytes, double size = 12)
    {
        // No font is embedded here: each glyph bitmap is drawn as an image XObject, and glyphs
        // without a usable bitmap only advance the pen.
        ArgumentNullException.ThrowIfNull(text);
        double startX = _coords.ToPointX(x);
        double yp = _coords.ToPointY(y);
        TrueTypeFont parsed = TrueTypeFont.Parse(bitmapFontBytes);
        double perEm = parsed.UnitsPerEm == 0 ? 1000 : parsed.UnitsPerEm;
        double penX = startX;
        foreach (Rune rune in text.EnumerateRunes())
        {
            int gid = parsed.GidForCodepoint(rune.Value);
            if (ColorBitmapFont.TryGetGlyphBitmap(parsed, gid, size) is { } bitmap && bitmap.Ppem > 0d)
            {
                // Pixels to points via the bitmap's ppem: 136 px at ppem 109 and size 12 give
                // about 14.97 pt.
                double scale = size / bitmap.Ppem;
                double width = bitmap.PixelWidth * scale;
                double height = bitmap.PixelHeight * scale;
                double left = penX + bitmap.OffsetX * scale;
                double bottom = yp + bitmap.OffsetY * scale;
                // The matrix [width 0 0 height left bottom] stretches the unit image over the
                // glyph box, offset by the bitmap's bearing.
                DrawImageDeviceMatrix(bitmap.ImageBytes, width, 0d, 0d, height, left, bottom);
            }

            penX += parsed.AdvanceWidth(gid) / perEm * size;
        }

        // No placement is recorded for bitmap text.
        _hasDrawn = true;
        return this;
    }

    /// <summary>
    /// Combines the layer's affine transform with size/perEm and the pen position, turns the glyph
    /// outline into a clip through render mode Clip, and then paints the fill inside that clip, all
    /// within one q/Q.
    /// </summary>
    private void DrawColorV1Layer(PdfFont font, ColorV1Layer layer, double penX, double yp, double size, double perEm, List<int> used)
    {
        double scale = size / perEm;
        ColorV1Affine transform = layer.Transform;
        _builder.SaveState()
            .Transform(scale * transform.XX, scale * transform.YX, scale * transform.XY, scale * transform.YY,
                penX + scale * transform.Dx, yp + scale * transform.Dy)
            .SetTextRenderMode(TextRenderMode.Clip)
            .BeginText();
        FlushBuilder();
        // A font size of perEm under a matrix already scaled by size/perEm makes the glyph appear
        // at the requested size, while the fill coordinates stay in font units.
        _segments.Add(new FontSegment(font, perEm));
        _segments.Add(new GlyphIdSegment(font, [layer.GlyphId]));
        used.Add(layer.GlyphId);
        _builder.EndText();
        // Composite modes without a PDF name leave the blend mode as it is.
        string? blendMode = PdfBlendMode(layer.BlendMode);
        if (blendMode is not null)
        {
            _builder.SetExtGState(ResolveExtGStateResource(ExtGStateSettings.None with { BlendMode = blendMode }));
        }

        ColorV1Fill fill = layer.Fill;
        // Sweep gradients need at least two stops and are drawn as wedges; with fewer stops the
        // flat-color branch below applies.
        if (fill.Kind == ColorV1FillKind.SweepGradient && fill.Stops.Count >= 2)
        {
            DrawColorV1Sweep(fill, perEm);
            _builder.RestoreState();
            return;
        }

        // Solid fills and gradients with fewer than two stops use a flat color: the fill's own
        // color, else the first stop's color, else opaque black.
        if (fill.Kind == ColorV1FillKind.Solid || fill.Stops.Count < 2)
        {
            bool solid = fill.Kind == ColorV1FillKind.Solid;
            double r = solid ? fill.R : fill.Stops.Count > 0 ? fill.Stops[0].R : 0d;
            double g = solid ? fill.G : fill.Stops.Count > 0 ? fill.Stops[0].G : 0d;
            double b = solid ? fill.B : fill.Stops.Count > 0 ? fill.Stops[0].B : 0d;
            double a = solid ? fill.A : fill.Stops.Count > 0 ? fill.Stops[0].A : 1d;
            if (a < 0.999999)
            {
                _builder.SetExtGState(ResolveExtGStateResource(ExtGStateSettings.None with { Alpha = Math.Clamp(a, 0d, 1d) }));
            }

            // The rectangle covers -2 em to +3 em in both directions around the glyph origin; only
            // the part inside the glyph clip is visible.
            _builder.SetFillRgb(r, g, b).Rectangle(-2d * perEm, -2d * perEm, 5d * perEm, 5d * perEm).Fill();
        }
        else
        {
            // The stop alpha is dropped, since the stops passed to the shading carry only R, G and
            // B.
            List<ColorStop> stops = fill.Stops.Select(st => new ColorStop(st.Offset, [st.R, st.G, st.B])).ToList();
            // Linear fills become an axial shading from (X0,Y0) to (X1,Y1), and other kinds a
            // radial shading between two circles; both pass true for the two trailing flags.
            PdfShading shading = fill.Kind == ColorV1FillKind.LinearGradient
                ? PdfShading.Axial(fill.X0, fill.Y0, fill.X1, fill.Y1, PdfColorSpace.DeviceRgb, stops, true, true)
                : PdfShading.Radial(fill.X0, fill.Y0, fill.R0, fill.X1, fill.Y1, fill.R1, PdfColorSpace.DeviceRgb, stops, true, true);
            // An identity matrix, so the shading is painted in the current glyph-unit space.
            FillWithShadingDeviceMatrix(shading, 1d, 0d, 0d, 1d, 0d, 0d);
        }

        _builder.RestoreState();
    }

    private void DrawColorV1Sweep(ColorV1Fill fill, double perEm)
    {
        // 120 wedges of 3 degrees each cover the whole circle from angle 0, whatever the start and
        // end angles are.
        const int segments = 120;
        double cx = fill.X0;
        double cy = fill.Y0;
        // The fill's X1 and Y1 fields are read as the start and end angles in degrees.
        double start = fill.X1 * Math.PI / 180d;
        double end = fill.Y1 * Math.PI / 180d;
        // Equal angles would divide by zero below, so the span becomes a full turn.
        if (Math.Abs(end - start) < 1e-09)
        {
            end = start + 2 * Math.PI;
        }

        // A radius of 6 em reaches well past the glyph origin; the glyph clip trims the wedges.
        double radius = 6d * perEm;
        for (int i = 0; i < segments; i++)
        {
            double a0 = i * 2 * Math.PI / segments;
            double a1 = (i + 1) * 2 * Math.PI / segments;
            // Each wedge takes the color at its mid angle as a fraction of the start-to-end span.
            // With start 0, end 360 degrees and a wedge centred at 90 degrees, t is 0.25.
            double t = SweepFraction(((a0 + a1) / 2d - start) / (end - start), fill.Extend);
            (double r, double g, double b) = SampleColorLine(fill.Stops, t);
            _builder.SetFillRgb(r, g, b)
                .MoveTo(cx, cy)
                .LineTo(cx + radius * Math.Cos(a0), cy + radius * Math.Sin(a0))
                .LineTo(cx + radius * Math.Cos(a1), cy + radius * Math.Sin(a1))
                .ClosePath().Fill();
        }
    }

    /// <summary>
    /// Maps the composite modes listed here to PDF blend mode names; every other mode returns null,
    /// so no blend ExtGState is set.
    /// </summary>
    private static string? PdfBlendMode(ColorV1CompositeMode mode) => mode switch
    {
        ColorV1CompositeMode.Screen => "Screen",
        ColorV1CompositeMode.Overlay => "Overlay",
        ColorV1CompositeMode.Darken => "Darken",
        ColorV1CompositeMode.Lighten => "Lighten",
        ColorV1CompositeMode.ColorDodge => "ColorDodge",
        ColorV1CompositeMode.ColorBurn => "ColorBurn",
        ColorV1CompositeMode.HardLight => "HardLight",
        ColorV1CompositeMode.SoftLight => "SoftLight",
        ColorV1CompositeMode.Difference => "Difference",
        ColorV1CompositeMode.Exclusion => "Exclusion",
        ColorV1CompositeMode.Multiply => "Multiply",
        ColorV1CompositeMode.Hue => "Hue",
        ColorV1CompositeMode.Saturation => "Saturation",
        ColorV1CompositeMode.Color => "Color",
        ColorV1CompositeMode.Luminosity => "Luminosity",
        _ => null,
    };

    /// <summary>
    /// Repeat wraps t into [0, 1): 1.25 gives 0.25. Reflect mirrors every other period: 1.25 gives
    /// 0.75 and -0.5 gives 0.5. Any other mode clamps: 1.25 gives 1.
    /// </summary>
    private static double SweepFraction(double t, ColorV1Extend extend)
    {
        switch (extend)
        {
            case ColorV1Extend.Repeat:
                return t - Math.Floor(t);
            case ColorV1Extend.Reflect:
                double m = Math.Abs(t) % 2d;
                return m > 1d ? 2d - m : m;
            default:
                return Math.Clamp(t, 0d, 1d);
        }
    }

    /// <summary>
    /// Linear interpolation between the stops around t, with the stops taken in offset order.
    /// Values before the first or after the last stop take that stop's color, and no stops give
    /// black. Example: black at 0 and white at 1 with t 0.25 give 0.25 in each channel.
    /// </summary>
    private static (double R, double G, double B) SampleColorLine(IReadOnlyList<ColorV1Stop> stops, double t)
    {
        if (stops.Count == 0)
        {
            return (0d, 0d, 0d);
        }

        if (t <= stops[0].Offset)
        {
            return (stops[0].R, stops[0].G, stops[0].B);
        }

        ColorV1Stop last = stops[^1];
        if (t >= last.Offset)
        {
            return (last.R, last.G, last.B);
        }

        for (int i = 1; i < stops.Count; i++)
        {
            if (t <= stops[i].Offset)
            {
                ColorV1Stop from = stops[i - 1];
                ColorV1Stop to = stops[i];
                double span = to.Offset - from.Offset;
                // Coincident offsets (span at most 1e-9) take the lower stop's color instead of
                // dividing by zero.
                double f = span > 1e-09 ? (t - from.Offset) / span : 0d;
                return (from.R + (to.R - from.R) * f, from.G + (to.G - from.G) * f, from.B + (to.B - from.B) * f);
            }
        }

        return (last.R, last.G, last.B);
    }

    /// <summary>Liefert die Breite von <paramref name="text"/> in Punkten fuer <paramref name="font"/> und <paramref name="size"/>.</summary>
    public double MeasureText(string text, PdfFont font, double size = 12)
    {
        ArgumentNullException.ThrowIfNull(font);
        return font.Measure(text, size);
    }

    /// <summary>Zeichnet Text mit einer aufgeloesten Schrift samt Ersatzschriften.</summary>
    public PageCanvas DrawText(string text, double x, double y, ResolvedFont font, double size = 12,
        IReadOnlyList<double>? color = null)
        => DrawTextInPoints(text, _coords.ToPointX(x), _coords.ToPointY(y), font, size, color);

    /// <summary>Zeichnet Text mit einer aufgeloesten Schrift an einer Grundlinie in Punkten.</summary>
    public PageCanvas DrawTextInPoints(string text, double x, double y, ResolvedFont font, double size, IReadOnlyList<double>? color)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        // The resolved font splits the text into runs, each with a font that covers it. The
        // resolution and the fallback mode are kept for FontResolutions.
        FontResolution resolution = font.Resolve(text);
        _fontResolutions.Add(new FontResolutionRecord(resolution, font.Mode));
        _builder.SaveState().BeginText();
        AppearanceColors.ApplyTextFill(_builder, color ?? [0d]);
        _builder.MoveText(x, y);
        // Every run gets its own font placeholder inside the single text object, so each run
        // continues from where the previous one stopped.
        foreach (FontRun run in resolution.Runs)
        {
            PdfFont handle = _fontRegistry.HandleFor(run.Font);
            _usedPdfFonts.Add(handle);
            FlushBuilder();
            _segments.Add(new FontSegment(handle, size));
            // Fonts that require glyph display go through a GlyphSegment; the others encode the
            // run as WinAnsi bytes directly.
            if (run.Font.RequiresGlyphShow)
            {
                handle.RecordCodepointUsage(run.Text);
                handle.RecordLigatureUsage(run.Text);
                FlushBuilder();
                _segments.Add(new GlyphSegment(handle, run.Text));
            }
            else
            {
                _builder.ShowBytes(run.Font.EncodeWinAnsi(run.Text));
            }
        }

        _builder.EndText().RestoreState();
        // The placement width uses the resolved font's measure on the whole text.
        Note(PlacedObjectKind.Text, x, y, MeasureText(text, font, size), size);

        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet Text ueber einen Schriftnamen aus der zugewiesenen Schriftbibliothek.</summary>
    public PageCanvas DrawText(string text, double x, double y, string fontName, double size = 12, IReadOnlyList<double>? color = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(fontName);
        // Throws when no library is assigned; resolving the name is left to the library.
        FontLibrary library = _fontLibraryRef.Library ?? throw new InvalidOperationException(
            "Kein FontLibrary zugewiesen (siehe PdfDocumentBuilder.UseFonts).");
        ResolvedFont resolved = library.Resolve(fontName);
        return DrawText(text, x, y, resolved, size, color);
    }

    /// <summary>Zeichnet unsichtbaren Text (Textdarstellungsmodus 3) in einer Standard-14-Schrift.</summary>
    public PageCanvas DrawInvisibleText(string text, double x, double y, StandardFont font = StandardFont.Helvetica, double size = 12)
    {
        ArgumentNullException.ThrowIfNull(text);
        return DrawInvisible(() => DrawText(text, x, y, font, size));
    }

    /// <summary>Zeichnet unsichtbaren Text (Textdarstellungsmodus 3) in einer <see cref="PdfFont"/>.</summary>
    public PageCanvas DrawInvisibleText(string text, double x, double y, PdfFont font, double size = 12)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        return DrawInvisible(() => DrawText(text, x, y, font, size));
    }

    /// <summary>Zeichnet unsichtbaren Text (Textdarstellungsmodus 3) mit einer aufgeloesten Schrift.</summary>
    public PageCanvas DrawInvisibleText(string text, double x, double y, ResolvedFont font, double size = 12)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        return DrawInvisible(() => DrawText(text, x, y, font, size));
    }

    /// <summary>Zeichnet unsichtbaren Text (Textdarstellungsmodus 3) ueber einen Schriftnamen.</summary>
    public PageCanvas DrawInvisibleText(string text, double x, double y, string fontName, double size = 12)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(fontName);
        return DrawInvisible(() => DrawText(text, x, y, fontName, size));
    }

    private PageCanvas DrawInvisible(Action draw)
    {
        // Save comes before render mode 3 and Restore after it, so the invisible mode applies only
        // to the text drawn by the callback.
        Save();
        SetTextRenderMode(TextRenderMode.Invisible);
        draw();
        return Restore();
    }

    /// <summary>Liefert die Breite von <paramref name="text"/> in Punkten fuer die aufgeloeste Schrift und <paramref name="size"/>.</summary>
    public double MeasureText(string text, ResolvedFont font, double size = 12)
    {
        ArgumentNullException.ThrowIfNull(font);
        return font.Measure(text, size);
    }

    /// <summary>Setzt einen Textblock in den angegebenen Bereich.</summary>
    public TextLayoutResult DrawTextBlock(string text, double x, double y, double width, double height, TextStyle? style = null,
        TextLineBandProvider? bands = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Defaults to Helvetica. The rectangle is converted to points before layout, and the style
        // returned by TextSatz.SetzeBlock replaces the one passed in for all drawing below.
        style ??= new TextStyle(StandardFont.Helvetica);
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        GesetzterBlock gesetzt = TextSatz.SetzeBlock(text, px, py, pw, ph, style, _fontLibraryRef.Library, bands);
        TextLayoutResult result = gesetzt.Ergebnis;
        style = gesetzt.Stil;
        // Source glyphs are recorded before drawing, and only while SourceKey is set.
        RecordSourceWords(result.Words, style);

        // The text state (rise, spacing, scaling, render mode) is written once inside a q/Q that
        // spans every word, shadow words included.
        bool tracking = style.HasTextState;
        if (tracking)
        {
            _builder.SaveState();
            ApplyTextState(style);
        }

        // Shadow words are drawn first so the main text paints over them; each is shifted right by
        // the X offset and down by the Y offset from its baseline.
        if (style.HasTextShadow)
        {
            var negativPapier = style with { Color = style.TextShadowColor };
            foreach (PositionedWord ps in result.Words)
            {
                DrawWordForStyle(ps.Text, ps.X + style.TextShadowOffsetX, ps.Baseline - style.TextShadowOffsetY, negativPapier);
            }
        }

        foreach (PositionedWord word in result.Words)
        {
            DrawWordForStyle(word.Text, word.X, word.Baseline, style);
        }

        if (tracking)
        {
            _builder.RestoreState();
        }

        // Decorations are drawn after the text state is restored, one bar per baseline from the
        // leftmost word start to the rightmost word end.
        if (style.HasTextDecoration)
        {
            Func<string, double> measure = StyleFontResolver.MeasureFor(style, _fontLibraryRef.Library);
            // Grouping by the exact baseline value treats each line as one group, so words on
            // different baselines get separate bars.
            foreach (IGrouping<double, PositionedWord> group in result.Words.GroupBy(w => w.Baseline))
            {
                double left = double.MaxValue;
                double right = double.MinValue;
                foreach (PositionedWord w in group)
                {
                    left = Math.Min(left, w.X);
                    right = Math.Max(right, w.X + measure(w.Text));
                }

                DrawTextDecoration(left, right, group.Key, style.FontSize, style.Color, style);
            }
        }

        return result;
    }

    /// <summary>Setzt einen Block aus unterschiedlich formatierten Laeufen in den angegebenen Bereich.</summary>
    public RunLayoutResult DrawRunBlock(IReadOnlyList<StyledRun> runs, double x, double y, double width, double height,
        TextStyle? style = null, TextLineBandProvider? bands = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Defaults to Helvetica; the rectangle is converted to points before the runs are laid
        // out.
        style ??= new TextStyle(StandardFont.Helvetica);
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        RunLayoutResult result = TextSatz.SetzeLaeufe(runs, px, py, pw, ph, style, _fontLibraryRef.Library, bands);
        RecordSourcePieces(result.Pieces);

        // Hervorhebungen, Sprachbereiche, Links und Anker nur, wenn ein Lauf sie traegt.
        bool highlights = RunFeaturesPresent(runs);
        if (highlights)
        {
            // Highlights are painted before any text, so they lie underneath it.
            DrawRunHighlights(runs, result.Pieces);
        }

        foreach (PositionedRun piece in result.Pieces)
        {
            // Inline objects draw themselves at the piece position and get no language span,
            // shadow or decoration.
            if (piece.Inline is { } inline)
            {
                inline.Draw(this, piece.X, piece.Baseline);
                continue;
            }

            // Each piece with a language is wrapped in its own /Span with /Lang, closed by
            // EndMarkedContent right after the piece.
            string? language = highlights ? LanguageOf(runs, piece) : null;
            if (language is not null)
            {
                BeginLanguageSpan(language);
            }

            // Unlike DrawTextBlock, the text state is set and restored per piece, because each
            // piece carries its own style.
            bool tracking = piece.Style.HasTextState;
            if (tracking)
            {
                _builder.SaveState();
                ApplyTextState(piece.Style);
            }

            if (piece.Style.HasTextShadow)
            {
                var negativPapier = piece.Style with { Color = piece.Style.TextShadowColor };
                DrawWordForStyle(piece.Text, piece.X + piece.Style.TextShadowOffsetX, piece.Baseline - piece.Style.TextShadowOffsetY, negativPapier);
            }

            DrawWordForStyle(piece.Text, piece.X, piece.Baseline, piece.Style);
            if (tracking)
            {
                _builder.RestoreState();
            }

            if (language is not null)
            {
                EndMarkedContent();
            }
        }

        if (highlights)
        {
            // Links and anchors are added after drawing, with rectangles built from the measured
            // piece widths.
            EmitRunLinksAndDestinations(runs, result.Pieces);
        }

        // Decorations come last, per piece rather than per line, so consecutive styled pieces each
        // get their own bar.
        Func<TextStyle, string, double> runMeasure = StyleFontResolver.RunMeasureFor(_fontLibraryRef.Library);
        foreach (PositionedRun piece in result.Pieces)
        {
            if (piece.Inline is null && piece.Style.HasTextDecoration)
            {
                double right = piece.X + runMeasure(piece.Style, piece.Text);
                DrawTextDecoration(piece.X, right, piece.Baseline, piece.Style.FontSize, piece.Style.Color, piece.Style);
            }
        }

        return result;
    }

    private void DrawTextDecoration(double left, double right, double baseline, double fontSize, IReadOnlyList<double>? color, TextStyle style)
    {
        // Empty or reversed spans and invalid font sizes draw nothing.
        if (!(right > left) || !double.IsFinite(fontSize) || fontSize <= 0)
        {
            return;
        }

        // The bar thickness is 6 % of the font size but at least 0.4 pt; at 10 pt it is 0.6 pt.
        double thickness = Math.Max(0.4, fontSize * 0.06);
        _builder.SaveState();
        AppearanceColors.ApplyFill(_builder, color ?? [0d]);
        if (style.Underline)
        {
            // The underline centre sits 0.12 em below the baseline: at 10 pt and baseline 100 the
            // bar spans 98.5 to 99.1.
            double underlineCenter = baseline - (fontSize * 0.12);
            _builder.Rectangle(left, underlineCenter - (thickness / 2), right - left, thickness).Fill();
        }

        if (style.LineThrough)
        {
            // The strike-through centre sits 0.28 em above the baseline: at 10 pt and baseline 100
            // the bar spans 102.5 to 103.1.
            double strikeCenter = baseline + (fontSize * 0.28);
            _builder.Rectangle(left, strikeCenter - (thickness / 2), right - left, thickness).Fill();
        }

        _builder.RestoreState();
        _hasDrawn = true;
    }

    /// <summary>
    /// Writes only values that differ from the defaults (rise 0, Fill mode, spacing 0, scaling
    /// 100), and skips non-finite values.
    /// </summary>
    private void ApplyTextState(TextStyle style)
    {
        if (double.IsFinite(style.Rise) && style.Rise != 0d)
        {
            _builder.SetTextRise(style.Rise);
        }

        if (style.RenderMode != TextRenderMode.Fill)
        {
            _builder.SetTextRenderMode(style.RenderMode);
        }

        if (double.IsFinite(style.WordSpacing) && style.WordSpacing != 0d)
        {
            _builder.SetWordSpacing(style.WordSpacing);
        }

        if (double.IsFinite(style.CharacterSpacing) && style.CharacterSpacing != 0d)
        {
            _builder.SetCharSpacing(style.CharacterSpacing);
        }

        if (double.IsFinite(style.HorizontalScaling) && style.HorizontalScaling != 100d)
        {
            _builder.SetHorizontalScaling(style.HorizontalScaling);
        }

        _hasDrawn = true;
    }

    private void DrawWordForStyle(string text, double x, double baseline, TextStyle style)
    {
        // Stroking render modes need a stroke color, taken from the text color; the fill color is
        // set later by the text call itself.
        if (RequiresStrokeColor(style.RenderMode))
        {
            AppearanceColors.ApplyStroke(_builder, style.Color ?? [0d]);
        }

        // Font choice order: a named catalog font first, then an embedded font, else the style's
        // Standard 14 font.
        if (style.FontName is { } fontName)
        {
            DrawTextInPoints(text, x, baseline, StyleFontResolver.ResolveCatalogFont(fontName, _fontLibraryRef.Library), style.FontSize, style.Color);
        }
        else if (style.EmbeddedFont is { } embedded)
        {
            PdfFont embeddedHandle = _fontRegistry.HandleForStyle(embedded);
            ApplyOpenTypeFeatures(embeddedHandle, style);
            DrawTextInPoints(text, x, baseline, embeddedHandle, style.FontSize, style.Color);
        }
        else
        {
            // Standard 14 text passes through WinAnsiEncoding.Substitute before drawing, whereas
            // the public DrawText throws on text it cannot represent.
            DrawTextInPoints(WinAnsiEncoding.Substitute(text), x, baseline, style.Font, style.FontSize, style.Color);
        }
    }

    private static bool RequiresStrokeColor(TextRenderMode mode) =>
        mode is TextRenderMode.Stroke or TextRenderMode.FillStroke
            or TextRenderMode.StrokeClip or TextRenderMode.FillStrokeClip;

    /// <summary>
    /// Features are assigned only to embedded handles and only when the style defines some; the
    /// assignment is made on the handle object itself.
    /// </summary>
    private static void ApplyOpenTypeFeatures(PdfFont handle, TextStyle style)
    {
        if (style.OpenTypeFeatures is { } features && handle.IsEmbedded)
        {
            handle.OpenTypeFeatures = features;
        }
    }

    /// <summary>Zeichnet ein Bild (JPEG/PNG/TIFF) in den Bereich <paramref name="width"/> x <paramref name="height"/>.</summary>
    public PageCanvas DrawImage(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height)
    {
        // Registering parses and validates the bytes and returns the pixel size.
        var (resourceName, widthPx, heightPx) = RegisterImage(imageBytes);
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        // Image XObjects occupy the unit square, so the matrix [pw 0 0 ph px py] stretches the
        // image over the target box; negative sizes mirror it.
        _builder.SaveState()
            .Transform(pw, 0, 0, ph, px, py)
            .DrawXObject(resourceName)
            .RestoreState();
        _placedImages.Add(new PlacedImage(resourceName, widthPx, heightPx, pw, ph, Index));
        // The placement records the signed box, and Note normalizes it.
        Note(PlacedObjectKind.Image, px, py, pw, ph);
        // The whole drawn box counts as visible here, since no frame clip applies.
        _visibleImageAreas.Add(Normalize(px, py, pw, ph));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet ein Bild mit der Affinmatrix <c>[a b c d e f]</c> in Geraetekoordinaten.</summary>
    public PageCanvas DrawImageDeviceMatrix(ReadOnlyMemory<byte> imageBytes, double a, double b, double c, double d, double e, double f)
    {
        // This path records no placement, PlacedImage or preflight area.
        string resourceName = RegisterImage(imageBytes).ResourceName;
        _builder.SaveState().Transform(a, b, c, d, e, f).DrawXObject(resourceName).RestoreState();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet ein Bild (JPEG/PNG/TIFF) in einen Rahmen mit Zuschnitt, Anpassung und Verankerung.</summary>
    /// <exception cref="ArgumentNullException">Bei fehlender Angabe.</exception>
    /// <exception cref="ArgumentException">Wenn Bilddaten leer sind oder kein gueltiges Bild.</exception>
    public PageCanvas DrawImage(ReadOnlyMemory<byte> imageBytes, ImagePlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // The image is registered before the validity check, so it stays in the page resources
        // even when nothing is drawn.
        var (resourceName, widthPx, heightPx) = RegisterImage(imageBytes);
        (double frameX, double frameY, double frameW, double frameH) = _coords.ToRect(placement.FrameX, placement.FrameY, placement.FrameWidth, placement.FrameHeight);
        // The frame is converted to points. Offsets are lengths, so they are scaled to points but
        // not shifted by the origin.
        placement = placement with { FrameX = frameX, FrameY = frameY, FrameWidth = frameW, FrameHeight = frameH, OffsetX = _coords.ToLength(placement.OffsetX), OffsetY = _coords.ToLength(placement.OffsetY) };
        // Zero-size images, non-positive or non-finite frames, and non-finite crop scale or
        // offsets draw nothing.
        if (widthPx <= 0 || heightPx <= 0 || placement.FrameWidth <= 0 || placement.FrameHeight <= 0
            || !IsFinite(placement.FrameX) || !IsFinite(placement.FrameY) || !IsFinite(placement.FrameWidth) || !IsFinite(placement.FrameHeight)
            || !IsFinite(placement.CropScale) || !IsFinite(placement.OffsetX) || !IsFinite(placement.OffsetY))
        {
            return this;
        }

        // Despite the name, this is the image's pixel aspect ratio: 400 × 300 px gives 1.333.
        double frameAspect = (double)widthPx / heightPx;
        (double imageX, double imageY, double imageW, double imageH) = ImageGeometry.Compute(placement, frameAspect);

        // The frame clips the image, which may extend past the frame after fitting or cropping.
        _builder.SaveState()
            .Rectangle(placement.FrameX, placement.FrameY, placement.FrameWidth, placement.FrameHeight)
            .Clip()
            .Transform(imageW, 0, 0, imageH, imageX, imageY)
            .DrawXObject(resourceName)
            .RestoreState();
        // The placement records the fitted image box, which can be larger than the visible part.
        _placedImages.Add(new PlacedImage(resourceName, widthPx, heightPx, imageW, imageH, Index));
        Note(PlacedObjectKind.Image, imageX, imageY, imageW, imageH);
        // Sichtbar ist nur der Teil des Bildes innerhalb des Rahmens.
        _visibleImageAreas.Add(Intersect(Normalize(imageX, imageY, imageW, imageH), Normalize(placement.FrameX, placement.FrameY, placement.FrameWidth, placement.FrameHeight)));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet ein Bild in einen Rahmen mit Anpassung und Verankerung; siehe <see cref="DrawImage(ReadOnlyMemory{byte}, ImagePlacement)"/>.</summary>
    public PageCanvas DrawImageInFrame(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height, ImageFit fit = ImageFit.Stretch, ImageAnchor anchor = ImageAnchor.Center)
        => DrawImage(imageBytes, ImagePlacement.Frame(x, y, width, height).WithFit(fit).WithAnchor(anchor));

    /// <summary>Zeichnet Seite <paramref name="pageIndex"/> (0-basiert) eines PDF in den Zielrahmen.</summary>
    public PageCanvas DrawPdfPage(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box = PdfPageBox.Trim)
    {
        // The page is registered before the coordinates are checked, so even a skipped draw adds
        // it to the resources.
        PlacedPageEntry entry = RegisterPdfPage(pdfBytes, pageIndex, box);
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        DrawPlacedPage(entry, px, py, pw, ph);
        return this;
    }

    /// <summary>Zeichnet Seite <paramref name="pageIndex"/> (0-basiert) eines PDF proportional eingepasst und zentriert in den Zielrahmen.</summary>
    public PageCanvas DrawPdfPageInFrame(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box = PdfPageBox.Trim)
    {
        PlacedPageEntry entry = RegisterPdfPage(pdfBytes, pageIndex, box);
        (double frameX, double frameY, double frameW, double frameH) = _coords.ToRect(x, y, width, height);
        if (!IsFinite(frameW) || !IsFinite(frameH) || frameW <= 0 || frameH <= 0)
        {
            return this;
        }

        // Uniform fit: a 200 × 100 pt frame and a 100 × 100 pt visible page give scale 1, and the
        // 100 × 100 box is centred 50 pt in from the frame's left edge.
        double scale = Math.Min(frameW / entry.Geometry.VisibleWidth, frameH / entry.Geometry.VisibleHeight);
        double drawnW = entry.Geometry.VisibleWidth * scale;
        double drawnH = entry.Geometry.VisibleHeight * scale;
        double px = frameX + (frameW - drawnW) / 2;
        double py = frameY + (frameH - drawnH) / 2;
        DrawPlacedPage(entry, px, py, drawnW, drawnH);
        return this;
    }

    /// <summary>Zeichnet eine Seite eines extern referenzierten PDF-Dokuments (Reference XObject).</summary>
    public PageCanvas DrawReferenceXObject(string fileName, int targetPage, double x, double y, double width, double height)
    {
        // The file name must contain non-blank text, and the target page is 1-based, unlike
        // pageIndex in DrawPdfPage.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("Der Dateiname der externen Referenz ist leer.", nameof(fileName));
        }

        if (targetPage < 1)
        {
            throw new ArgumentException("Die Zielseite ist 1-basiert und muss mindestens 1 sein.", nameof(targetPage));
        }

        (double px, double py, double placedWidth, double placedHeight) = _coords.ToRect(x, y, width, height);
        if (!IsFinite(px) || !IsFinite(py) || !IsFinite(placedWidth) || !IsFinite(placedHeight)
            || placedWidth <= 0 || placedHeight <= 0)
        {
            return this;
        }

        // The registry receives the placed size, and the content stream only translates to the
        // lower-left corner.
        ReferenceXObjectEntry entry = _referenceXObjectRegistry.Register(fileName, targetPage, placedWidth, placedHeight);
        _usedReferenceNames.Add(entry.ResourceName);

        _builder.SaveState()
            .Transform(1, 0, 0, 1, px, py)
            .DrawXObject(entry.ResourceName)
            .RestoreState();
        Note(PlacedObjectKind.ForeignPage, px, py, placedWidth, placedHeight);
        // Recorded with point geometry and the 1-based target page.
        _referenceXObjects.Add(new ReferenceXObject(entry.ResourceName, fileName, targetPage, px, py, placedWidth, placedHeight, Index));
        _hasDrawn = true;
        return this;
    }

    private PlacedPageEntry RegisterPdfPage(ReadOnlyMemory<byte> pdfBytes, int pageIndex, PdfPageBox box)
    {
        // Empty data throws ArgumentNullException rather than ArgumentException.
        if (pdfBytes.IsEmpty)
        {
            throw new ArgumentNullException(nameof(pdfBytes), "PDF-Daten sind leer.");
        }

        // ToArray copies the bytes into a new array for the registry.
        PlacedPageEntry entry = _placedPageRegistry.Register(pdfBytes.ToArray(), pageIndex, box);
        _usedPlacedPageNames.Add(entry.ResourceName);
        return entry;
    }

    /// <summary>
    /// Scales the visible box of the placed page onto the target: a 595 pt wide page drawn 297.5 pt
    /// wide gets sx 0.5.
    /// </summary>
    private void DrawPlacedPage(PlacedPageEntry entry, double px, double py, double pw, double ph)
    {
        if (!IsFinite(px) || !IsFinite(py) || !IsFinite(pw) || !IsFinite(ph) || pw <= 0 || ph <= 0)
        {
            return;
        }

        double sx = pw / entry.Geometry.VisibleWidth;
        double sy = ph / entry.Geometry.VisibleHeight;
        _builder.SaveState()
            .Transform(sx, 0, 0, sy, px, py)
            .DrawXObject(entry.ResourceName)
            .RestoreState();
        Note(PlacedObjectKind.ForeignPage, px, py, pw, ph);
        _placedPages.Add(new PlacedPage(entry.ResourceName, entry.PageIndex, entry.Box,
            entry.Geometry.VisibleWidth, entry.Geometry.VisibleHeight, pw, ph, Index));
        _hasDrawn = true;
    }

    /// <summary>
    /// Parsing first validates the format and yields the pixel size; only then are the bytes
    /// registered and the name remembered for this page.
    /// </summary>
    private (string ResourceName, int WidthPx, int HeightPx) RegisterImage(ReadOnlyMemory<byte> imageBytes)
    {
        if (imageBytes.IsEmpty)
        {
            throw new ArgumentNullException(nameof(imageBytes), "Bilddaten sind leer.");
        }

        IRasterImage image;
        try
        {
            image = RasterImage.Parse(imageBytes);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
            throw new ArgumentException("Ungueltiges oder nicht unterstuetztes Bild (JPEG/PNG/TIFF).", nameof(imageBytes), exception);
        }

        string resourceName = _imageRegistry.Register(imageBytes.ToArray());
        _usedImageNames.Add(resourceName);
        return (resourceName, image.Width, image.Height);
    }

    /// <summary>
    /// Non-finite input yields the default (empty) area; otherwise negative extents are flipped to
    /// a lower-left origin, as in Note.
    /// </summary>
    private static PreflightArea Normalize(double x, double y, double width, double height)
    {
        if (!IsFinite(x)
            || !IsFinite(y)
            || !IsFinite(width)
            || !IsFinite(height))
        {
            return default;
        }

        double left = width < 0 ? x + width : x;
        double bottom = height < 0 ? y + height : y;
        return new PreflightArea(left, bottom, Math.Abs(width), Math.Abs(height));
    }

    /// <summary>
    /// Returns the overlap of two areas, or the default area when they only touch or do not meet.
    /// Example: (0,0,10,10) and (5,5,10,10) give (5,5,5,5).
    /// </summary>
    private static PreflightArea Intersect(PreflightArea first, PreflightArea second)
    {
        double left = Math.Max(first.X, second.X);
        double bottom = Math.Max(first.Y, second.Y);
        double right = Math.Min(first.X + first.Width, second.X + second.Width);
        double top = Math.Min(first.Y + first.Height, second.Y + second.Height);
        return right <= left || top <= bottom
            ? default
            : new PreflightArea(left, bottom, right - left, top - bottom);
    }

    /// <summary>Setzt die Fuellfarbe aus 1 (Grau), 3 (RGB) oder 4 (CMYK) Komponenten.</summary>
    public PageCanvas SetFillColor(IReadOnlyList<double> color)
    {
        ArgumentNullException.ThrowIfNull(color);
        // The component count selects gray, RGB or CMYK inside AppearanceColors.
        AppearanceColors.ApplyFill(_builder, color);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt die Linienfarbe aus 1 (Grau), 3 (RGB) oder 4 (CMYK) Komponenten.</summary>
    public PageCanvas SetStrokeColor(IReadOnlyList<double> color)
    {
        ArgumentNullException.ThrowIfNull(color);
        AppearanceColors.ApplyStroke(_builder, color);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt die Fuellfarbe im Farbraum <paramref name="space"/> mit den Tonwerten <paramref name="tints"/>.</summary>
    public PageCanvas SetFillColor(PdfColorSpace space, params double[] tints)
    {
        // The tint count must match the space's component count, and each tint passes through the
        // space's PrepareComponent before it is written.
        string resourceName = ResolveColorSpaceResource(space, tints);
        _builder.SetFillColorSpace(resourceName).SetFillColorComponents(PrepareComponents(space, tints));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt die Linienfarbe im Farbraum <paramref name="space"/> mit den Tonwerten <paramref name="tints"/>.</summary>
    public PageCanvas SetStrokeColor(PdfColorSpace space, params double[] tints)
    {
        string resourceName = ResolveColorSpaceResource(space, tints);
        _builder.SetStrokeColorSpace(resourceName).SetStrokeColorComponents(PrepareComponents(space, tints));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt die Liniendicke in der aktuellen Einheit.</summary>
    public PageCanvas SetLineWidth(double width)
    {
        // The width is converted from the current unit to points.
        _builder.SetLineWidth(_coords.ToLength(width));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt das Strichmuster in der aktuellen Einheit.</summary>
    public PageCanvas SetDashPattern(IReadOnlyList<double> pattern, double phase)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // Each dash and gap length, and the phase, are converted to points.
        double[] patternPoints = new double[pattern.Count];
        for (int i = 0; i < pattern.Count; i++)
        {
            patternPoints[i] = _coords.ToLength(pattern[i]);
        }

        _builder.SetDashPattern(patternPoints, _coords.ToLength(phase));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt den Linienende-Stil.</summary>
    public PageCanvas SetLineCap(LineCap cap)
    {
        _builder.SetLineCap(cap);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt den Linienverbindungsstil.</summary>
    public PageCanvas SetLineJoin(LineJoin join)
    {
        _builder.SetLineJoin(join);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt die Gehrungsgrenze.</summary>
    public PageCanvas SetMiterLimit(double limit)
    {
        // Passed on unchanged, since the miter limit is a ratio, not a length.
        _builder.SetMiterLimit(limit);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt den Wortabstand in der aktuellen Einheit.</summary>
    public PageCanvas SetWordSpacing(double spacing)
    {
        _builder.SetWordSpacing(_coords.ToLength(spacing));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt den Zeichenabstand in der aktuellen Einheit.</summary>
    public PageCanvas SetCharacterSpacing(double spacing)
    {
        _builder.SetCharSpacing(_coords.ToLength(spacing));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt die horizontale Skalierung in Prozent.</summary>
    public PageCanvas SetHorizontalScaling(double percent)
    {
        // A percentage with no unit conversion; 100 is normal width.
        _builder.SetHorizontalScaling(percent);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt die Grundlinienverschiebung in der aktuellen Einheit.</summary>
    public PageCanvas SetTextRise(double rise)
    {
        _builder.SetTextRise(_coords.ToLength(rise));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt den Textdarstellungsmodus.</summary>
    public PageCanvas SetTextRenderMode(TextRenderMode mode)
    {
        _builder.SetTextRenderMode(mode);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet eine Strecke.</summary>
    public PageCanvas DrawLine(double x1, double y1, double x2, double y2)
    {
        double ux1 = _coords.ToPointX(x1);
        double uy1 = _coords.ToPointY(y1);
        double ux2 = _coords.ToPointX(x2);
        double uy2 = _coords.ToPointY(y2);
        _builder.MoveTo(ux1, uy1).LineTo(ux2, uy2).Stroke();
        // Recorded as a box from the first point with signed extents, which Note normalizes.
        Note(PlacedObjectKind.Line, ux1, uy1, ux2 - ux1, uy2 - uy1);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Beschneidet den Zeichenbereich auf ein Rechteck.</summary>
    public PageCanvas ClipRectangle(double x, double y, double width, double height)
    {
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        // Besides writing the clip, the normalized rectangle is intersected with any tracked clip
        // area; that tracked area later trims filled rectangles for preflight.
        _builder.Rectangle(px, py, pw, ph).Clip();
        PreflightArea area = Normalize(px, py, pw, ph);
        _clipArea = _clipArea is { } current ? Intersect(current, area) : area;
        _hasDrawn = true;
        return this;
    }

    /// <summary>Fuellt den aktuellen Ausschnitt mit einer Schattierung.</summary>
    public PageCanvas FillWithShading(PdfShading shading)
    {
        ArgumentNullException.ThrowIfNull(shading);
        // Paints the shading over the current clip region with sh.
        string name = ResolveShadingResource(shading, _shadingResourceNames, _shadingsByResourceName, "Sh");
        _builder.PaintShading(name);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Fuellt den aktuellen Ausschnitt mit einer Schattierung unter der Matrix <c>[a b c d e f]</c>.</summary>
    public PageCanvas FillWithShadingDeviceMatrix(PdfShading shading, double a, double b, double c, double d, double e, double f)
    {
        ArgumentNullException.ThrowIfNull(shading);
        string name = ResolveShadingResource(shading, _shadingResourceNames, _shadingsByResourceName, "Sh");
        // The matrix applies only to the shading, inside its own q/Q.
        _builder.SaveState().Transform(a, b, c, d, e, f).PaintShading(name).RestoreState();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt eine Schattierung als Fuellmuster.</summary>
    public PageCanvas SetFillShading(PdfShading shading)
    {
        ArgumentNullException.ThrowIfNull(shading);
        // Fill and stroke pattern use share one name counter and one map.
        string name = ResolveShadingResource(shading, _patternResourceNames, _patternsByResourceName, "P");
        _builder.SetFillPattern(name);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt eine Schattierung als Linienmuster.</summary>
    public PageCanvas SetStrokeShading(PdfShading shading)
    {
        ArgumentNullException.ThrowIfNull(shading);
        string name = ResolveShadingResource(shading, _patternResourceNames, _patternsByResourceName, "P");
        _builder.SetStrokePattern(name);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt ein Kachelmuster als Fuellung.</summary>
    public PageCanvas SetFillPattern(TilingPattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // Tiling patterns are registered document-wide; only their name is remembered for this
        // page.
        TilingPatternEntry entry = _tilingPatternRegistry.Register(pattern);
        _usedTilingPatternNames.Add(entry.ResourceName);
        _builder.SetFillPattern(entry.ResourceName);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt ein Kachelmuster als Linienfarbe.</summary>
    public PageCanvas SetStrokePattern(TilingPattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        TilingPatternEntry entry = _tilingPatternRegistry.Register(pattern);
        _usedTilingPatternNames.Add(entry.ResourceName);
        _builder.SetStrokePattern(entry.ResourceName);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt eine Schattierung als Fuellmuster.</summary>
    public PageCanvas SetFillPattern(PdfShading shading) => SetFillShading(shading);

    /// <summary>Setzt eine Schattierung als Linienmuster.</summary>
    public PageCanvas SetStrokePattern(PdfShading shading) => SetStrokeShading(shading);

    /// <summary>Genutzte Kachelmuster-Ressourcennamen.</summary>
    public IReadOnlyCollection<string> UsedTilingPatternNames => _usedTilingPatternNames;

    private string ResolveShadingResource(PdfShading shading, Dictionary<string, string> names, Dictionary<string, PdfShading> byName, string prefix)
    {
        // The shading's geometry is mapped from user units to points before keying, so one shading
        // drawn under different origins or units gets distinct names. Names are the prefix plus a
        // running count, e.g. Sh1, Sh2 or P1.
        PdfShading mapped = shading.MapCoordinates((x, y) => (_coords.ToPointX(x), _coords.ToPointY(y)), _coords.ToLength);
        if (names.TryGetValue(mapped.ResourceKey, out string? existing))
        {
            return existing;
        }

        string name = $"{prefix}{names.Count + 1}";
        names[mapped.ResourceKey] = name;
        byName[name] = mapped;
        return name;
    }

    /// <summary>Zeichnet ein Rechteck, wahlweise gefuellt und/oder umrandet.</summary>
    public PageCanvas DrawRectangle(double x, double y, double width, double height, bool fill = false, bool stroke = true)
    {
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        // Paint chooses fill, stroke, both or neither; with neither, no painting operator follows
        // the rectangle.
        _builder.Rectangle(px, py, pw, ph);
        Paint(fill, stroke);
        Note(PlacedObjectKind.Rectangle, px, py, pw, ph);
        // Only filled rectangles become preflight areas. They are trimmed to the tracked clip area
        // and dropped when nothing remains.
        if (fill)
        {
            PreflightArea area = Normalize(px, py, pw, ph);
            if (_clipArea is { } clipArea)
            {
                area = Intersect(area, clipArea);
            }

            if (area.Width > 0 && area.Height > 0)
            {
                _filledAreas.Add(area);
            }
        }

        _hasDrawn = true;
        return this;
    }

    /// <summary>Zeichnet eine Ellipse aus vier Bezierkurven, wahlweise gefuellt und/oder umrandet.</summary>
    public PageCanvas DrawEllipse(double x, double y, double width, double height, bool fill = false, bool stroke = true)
    {
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        // The box's centre and half-sizes define four quarter curves that start at the rightmost
        // point, with control points at EllipseKappa times each radius. Example: a 100 × 50 box
        // gives rx 50, ry 25 and control offsets of about 27.6 and 13.8.
        double rx = pw / 2;
        double ry = ph / 2;
        double cx = px + rx;
        double cy = py + ry;
        double ox = rx * EllipseKappa;
        double oy = ry * EllipseKappa;
        _builder.MoveTo(cx + rx, cy)
            .CurveTo(cx + rx, cy + oy, cx + ox, cy + ry, cx, cy + ry)
            .CurveTo(cx - ox, cy + ry, cx - rx, cy + oy, cx - rx, cy)
            .CurveTo(cx - rx, cy - oy, cx - ox, cy - ry, cx, cy - ry)
            .CurveTo(cx + ox, cy - ry, cx + rx, cy - oy, cx + rx, cy)
            .ClosePath();
        Paint(fill, stroke);
        Note(PlacedObjectKind.Ellipse, px, py, pw, ph);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Beginnt einen neuen Teilpfad.</summary>
    public PageCanvas MoveTo(double x, double y)
    {
        // The path methods convert each point through the coordinate system; painting is left to
        // FillPath, StrokePath or the clip methods.
        _builder.MoveTo(_coords.ToPointX(x), _coords.ToPointY(y));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Haengt ein Rechteck als Teilpfad an.</summary>
    public PageCanvas AppendRectangle(double x, double y, double width, double height)
    {
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        _builder.Rectangle(px, py, pw, ph);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Haengt eine Strecke an den Teilpfad an.</summary>
    public PageCanvas LineTo(double x, double y)
    {
        _builder.LineTo(_coords.ToPointX(x), _coords.ToPointY(y));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Haengt eine kubische Bezierkurve an den Teilpfad an.</summary>
    public PageCanvas CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        _builder.CurveTo(_coords.ToPointX(x1), _coords.ToPointY(y1), _coords.ToPointX(x2), _coords.ToPointY(y2),
            _coords.ToPointX(x3), _coords.ToPointY(y3));
        _hasDrawn = true;
        return this;
    }

    /// <summary>Schliesst den Teilpfad.</summary>
    public PageCanvas ClosePath()
    {
        _builder.ClosePath();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Fuellt den Pfad (Nonzero-Regel).</summary>
    public PageCanvas FillPath()
    {
        _builder.Fill();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Fuellt den Pfad (Even-Odd-Regel).</summary>
    public PageCanvas FillPathEvenOdd()
    {
        _builder.FillEvenOdd();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Zieht den Pfad nach.</summary>
    public PageCanvas StrokePath()
    {
        _builder.Stroke();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Fuellt (Nonzero-Regel) und zieht den Pfad nach.</summary>
    public PageCanvas FillThenStrokePath()
    {
        _builder.FillThenStroke();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Fuellt (Even-Odd-Regel) und zieht den Pfad nach.</summary>
    public PageCanvas FillThenStrokePathEvenOdd()
    {
        _builder.FillThenStrokeEvenOdd();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Beschneidet auf den aktuellen Pfad (Nonzero-Regel).</summary>
    public PageCanvas ClipPath()
    {
        // Unlike ClipRectangle, this clip is not tracked for preflight areas and does not set the
        // drawn flag.
        _builder.Clip();
        return this;
    }

    /// <summary>Beschneidet auf den aktuellen Pfad (Even-Odd-Regel).</summary>
    public PageCanvas ClipPathEvenOdd()
    {
        _builder.ClipEvenOdd();
        return this;
    }

    /// <summary>Zeichnet eine gerade Stanzlinie.</summary>
    public PageCanvas DrawDieLine(DieLine dieLine, double x1, double y1, double x2, double y2)
    {
        ArgumentNullException.ThrowIfNull(dieLine);
        // A straight die line is an open two-point path.
        return DrawDieLinePath(dieLine, [(x1, y1), (x2, y2)], close: false);
    }

    /// <summary>Zeichnet ein Rechteck als Stanzlinie.</summary>
    public PageCanvas DrawDieLineRectangle(DieLine dieLine, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(dieLine);
        (double px, double py, double pw, double ph) = _coords.ToRect(x, y, width, height);
        // The die-line state is saved before drawing and restored after it, so color, overprint,
        // dash, width and cap do not leak.
        BeginDieLineState(dieLine);
        _builder.Rectangle(px, py, pw, ph).Stroke();
        EndDieLineState();
        return this;
    }

    /// <summary>Zeichnet einen Polygonzug als Stanzlinie.</summary>
    /// <exception cref="ArgumentException">Bei weniger als zwei Punkten.</exception>
    public PageCanvas DrawDieLinePath(DieLine dieLine, IReadOnlyList<(double X, double Y)> points, bool close = false)
    {
        ArgumentNullException.ThrowIfNull(dieLine);
        ArgumentNullException.ThrowIfNull(points);
        // At least two points are required; each is converted to points before drawing.
        if (points.Count < 2)
        {
            throw new ArgumentException("Ein Werkzeugpfad braucht mindestens zwei Punkte.", nameof(points));
        }

        var absolutePoints = new (double X, double Y)[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            absolutePoints[i] = (_coords.ToPointX(points[i].X), _coords.ToPointY(points[i].Y));
        }

        DrawDieLinePathCore(dieLine, absolutePoints, close);
        return this;
    }

    /// <summary>
    /// Expects points already in PDF points and draws one polyline, optionally closed, with a
    /// single stroke.
    /// </summary>
    private void DrawDieLinePathCore(DieLine dieLine, IReadOnlyList<(double X, double Y)> absolutePoints, bool close)
    {
        BeginDieLineState(dieLine);
        _builder.MoveTo(absolutePoints[0].X, absolutePoints[0].Y);
        for (int i = 1; i < absolutePoints.Count; i++)
        {
            _builder.LineTo(absolutePoints[i].X, absolutePoints[i].Y);
        }

        if (close)
        {
            _builder.ClosePath();
        }

        _builder.Stroke();
        EndDieLineState();
    }

    /// <summary>Zeichnet die dokumentweiten Stanzlinien auf dieser Seite, vom Schnitt-Ursprung aus
    /// gemessen; eine Linie mit Ebenennamen liegt in ihrer Ebene.</summary>
    internal void ApplyDocumentDieLines(IReadOnlyList<DieLineShape> dieLines, IReadOnlyDictionary<string, PdfLayer> layers)
    {
        // Document die lines are measured from the trim corner in points, bypassing the page's
        // current unit and origin.
        double originX = _pasteboard.Left + _bleed.Left;
        double originY = _pasteboard.Bottom + _bleed.Bottom;
        foreach (DieLineShape shape in dieLines)
        {
            // A layer is used only when the line names one that exists in the map; an unknown or
            // empty name draws without a layer.
            PdfLayer? layer = !string.IsNullOrEmpty(shape.DieLine.LayerName)
                && layers.TryGetValue(shape.DieLine.LayerName, out PdfLayer? found) ? found : null;
            if (layer is not null)
            {
                BeginLayer(layer);
            }

            // Shapes go through one at a time so each can sit in its own layer span.
            DrawDieLineGroup([shape], originX, originY);
            if (layer is not null)
            {
                EndLayer();
            }
        }
    }

    private void DrawDieLineGroup(IEnumerable<DieLineShape> shapes, double originX, double originY)
    {
        foreach (DieLineShape shape in shapes)
        {
            // Rectangle shapes store their corner in Points[0] and their size in Points[1], both
            // relative to the trim origin.
            if (shape.IsRectangle)
            {
                var origin = shape.Points[0];
                var size = shape.Points[1];
                BeginDieLineState(shape.DieLine);
                _builder.Rectangle(originX + origin.X, originY + origin.Y, size.X, size.Y).Stroke();
                EndDieLineState();
                continue;
            }

            var absolutePoints = new (double X, double Y)[shape.Points.Count];
            for (int i = 0; i < shape.Points.Count; i++)
            {
                absolutePoints[i] = (originX + shape.Points[i].X, originY + shape.Points[i].Y);
            }

            DrawDieLinePathCore(shape.DieLine, absolutePoints, shape.Close);
        }
    }

    /// <summary>
    /// Uses Save rather than the builder directly, so the ExtGState and clip trackers are pushed
    /// along with q.
    /// </summary>
    private void BeginDieLineState(DieLine dieLine)
    {
        // Stanzfarbe, Ueberdruck und Strichart werden zustandsgekapselt, damit folgende Zeichenfunktionen nicht beeinflusst werden.
        Save();
        // A tint of 1 means full strength; ResolveColorSpaceResource throws unless the space has
        // exactly one component.
        SetStrokeColor(dieLine.ColorSpace, 1);
        _usedDieLineColorants.Add(dieLine.ColorantName);
        if (dieLine.Overprint)
        {
            // Only stroke overprint is enabled, with the default mode 1.
            SetOverprint(fill: false, stroke: true);
        }

        // Dash lengths and width are already in points and skip unit conversion; the cap is butt
        // so dashes end exactly at their lengths.
        SetDashPatternPoints(dieLine.DashPatternPoints);
        _builder.SetLineWidth(dieLine.LineWidthPoints);
        SetLineCap(LineCap.Butt);
    }

    private void EndDieLineState()
    {
        Restore();
    }

    private void SetDashPatternPoints(double[] patternInPoints)
    {
        _builder.SetDashPattern(patternInPoints, phase: 0);
        _hasDrawn = true;
    }

    /// <summary>Sichert den aktuellen Zeichenzustand.</summary>
    public PageCanvas Save()
    {
        // Pushes the accumulated ExtGState settings and the tracked clip area together with q, so
        // Restore can bring both back.
        _builder.SaveState();
        _extGStateStack.Push(_extGState);
        _clipAreaStack.Push(_clipArea);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Stellt den zuletzt gesicherten Zeichenzustand wieder her.</summary>
    public PageCanvas Restore()
    {
        // Pops both trackers when they have entries; an unmatched Restore still writes Q but
        // leaves the trackers unchanged.
        _builder.RestoreState();
        if (_extGStateStack.Count > 0)
        {
            _extGState = _extGStateStack.Pop();
        }

        if (_clipAreaStack.Count > 0)
        {
            _clipArea = _clipAreaStack.Pop();
        }

        _hasDrawn = true;
        return this;
    }

    /// <summary>Verschiebt den Ursprung (<c>cm</c>).</summary>
    public PageCanvas Translate(double dx, double dy)
    {
        // The values go into cm unchanged, without unit conversion through the coordinate system;
        // Scale and Rotate behave the same way.
        _builder.Transform(1, 0, 0, 1, dx, dy);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Skaliert das Koordinatensystem.</summary>
    public PageCanvas Scale(double sx, double sy)
    {
        _builder.Transform(sx, 0, 0, sy, 0, 0);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Dreht das Koordinatensystem um den Ursprung (Grad, gegen den Uhrzeigersinn).</summary>
    public PageCanvas Rotate(double degrees)
    {
        // Degrees become radians, and [cos sin -sin cos 0 0] rotates counterclockwise about the
        // current origin.
        double angle = degrees * Math.PI / 180;
        double cosA = Math.Cos(angle);
        double sinA = Math.Sin(angle);
        _builder.Transform(cosA, sinA, -sinA, cosA, 0, 0);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Dreht das Koordinatensystem um den Drehpunkt (<paramref name="centerX"/>, <paramref name="centerY"/>).</summary>
    public PageCanvas RotateAround(double degrees, double centerX, double centerY)
    {
        if (!IsFinite(degrees) || !IsFinite(centerX) || !IsFinite(centerY))
        {
            return this;
        }

        // Example: 90 degrees around (10, 0) give e = 10 and f = -10, and the matrix maps (10, 0)
        // back onto itself.
        double angle = degrees * Math.PI / 180;
        double cosA = Math.Cos(angle);
        double sinA = Math.Sin(angle);

        // e = cx - cx*a + cy*c ;  f = cy - cx*b - cy*d.
        double e = centerX - centerX * cosA + centerY * sinA;
        double f = centerY - centerX * sinA - centerY * cosA;

        _builder.Transform(cosA, sinA, -sinA, cosA, e, f);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Spiegelt horizontal und/oder vertikal um den Punkt (<paramref name="centerX"/>, <paramref name="centerY"/>).</summary>
    public PageCanvas MirrorAround(bool flipHorizontal, bool flipVertical, double centerX, double centerY)
    {
        // No flip at all, or a non-finite centre, writes nothing.
        if (!flipHorizontal && !flipVertical)
        {
            return this;
        }

        if (!IsFinite(centerX) || !IsFinite(centerY))
        {
            return this;
        }

        // Flipping x about cx maps x to 2cx - x: with cx 50, x 10 becomes 90. The y flip works the
        // same way with cy.
        double panex = flipHorizontal ? -1d : 1d;
        double exCenter = flipHorizontal ? 2 * centerX : 0d;
        double pany = flipVertical ? -1d : 1d;
        double eyCenter = flipVertical ? 2 * centerY : 0d;
        _builder.Transform(panex, 0d, 0d, pany, exCenter, eyCenter);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Haengt die Affinmatrix <c>[a b c d e f]</c> an die aktuelle Transformation an.</summary>
    public PageCanvas ConcatMatrix(double a, double b, double c, double d, double e, double f)
    {
        // Any non-finite entry skips the whole matrix silently.
        if (!IsFinite(a) || !IsFinite(b) || !IsFinite(c) || !IsFinite(d) || !IsFinite(e) || !IsFinite(f))
        {
            return this;
        }

        _builder.Transform(a, b, c, d, e, f);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Setzt die konstante Deckkraft (0..1).</summary>
    public PageCanvas SetOpacity(double alpha)
    {
        // NaN or infinities mean fully opaque; other values are clamped to [0, 1].
        double clamped = IsFinite(alpha) ? Math.Clamp(alpha, 0d, 1d) : 1d;
        _extGState = _extGState with { Alpha = clamped };
        return ApplyExtGState();
    }

    /// <summary>Setzt den PDF-Fuellmodus (z.B. <c>"Multiply"</c>, <c>"Screen"</c>); <c>"Normal"</c> oder leer setzt ihn zurueck.</summary>
    public PageCanvas SetBlendMode(string pdfBlendModeName)
    {
        // An empty string or Normal clears the blend mode field; any other string is kept
        // unchecked as the PDF blend mode name.
        string? mode = string.IsNullOrEmpty(pdfBlendModeName) || pdfBlendModeName == "Normal" ? null : pdfBlendModeName;
        _extGState = _extGState with { BlendMode = mode };
        return ApplyExtGState();
    }

    /// <summary>Setzt eine weiche Maske (SMask).</summary>
    public PageCanvas SetSoftMask(SoftMask mask)
    {
        ArgumentNullException.ThrowIfNull(mask);
        // The mask is registered document-wide, and the ExtGState refers to it by its resource
        // name.
        SoftMaskEntry entry = _softMaskRegistry.Register(mask);
        _extGState = _extGState with { SoftMask = entry.ResourceName };
        return ApplyExtGState();
    }

    /// <summary>Hebt die weiche Maske auf.</summary>
    public PageCanvas ClearSoftMask()
    {
        // The literal name None is stored as the soft-mask entry, which differs from a null field.
        _extGState = _extGState with { SoftMask = "None" };
        return ApplyExtGState();
    }

    /// <summary>Setzt Ueberdrucken fuer Fuellung und Linie sowie den Ueberdruckmodus (<c>/OPM</c> 0 oder 1).</summary>
    public PageCanvas SetOverprint(bool fill, bool stroke, int mode = 1)
    {
        // Only 0 and 1 are accepted as /OPM values.
        if (mode is not (0 or 1))
        {
            throw new ArgumentException($"Der Overprint-Modus (/OPM) ist 0 oder 1, angegeben wurde {mode}.", nameof(mode));
        }

        _extGState = _extGState with { FillOverprint = fill, StrokeOverprint = stroke, OverprintMode = mode };
        return ApplyExtGState();
    }

    /// <summary>Setzt die Tiefenkompensierung.</summary>
    public PageCanvas SetBlackPointCompensation(BlackPointCompensation mode)
    {
        // On and Off map to ON and OFF; any other value becomes Default.
        string value = mode switch
        {
            BlackPointCompensation.On => "ON",
            BlackPointCompensation.Off => "OFF",
            _ => "Default",
        };
        _extGState = _extGState with { BlackPointComp = value };
        return ApplyExtGState();
    }

    /// <summary>
    /// Registers the full current combination and selects it with gs, so each setter writes one gs
    /// operator. Example on a fresh page: SetOpacity(0.5) then SetBlendMode("Multiply") give GS1
    /// with alpha 0.5 and GS2 with alpha 0.5 plus Multiply.
    /// </summary>
    private PageCanvas ApplyExtGState()
    {
        string name = ResolveExtGStateResource(_extGState);
        _builder.SetExtGState(name);
        _hasDrawn = true;
        return this;
    }

    /// <summary>Markiert die Stelle, hinter der Hintergrundebenen eingefuegt werden.</summary>
    public void MarkUnderlayStart()
    {
        // Flushes first so the mark falls between complete segments; underlay layers are later
        // inserted at this index.
        FlushBuilder();
        _underlayMark = _segments.Count;
    }

    /// <summary>
    /// Zeichnet <paramref name="draw"/> als sortierbare Hintergrund-/Vordergrundebene (<paramref name="behind"/> = unter dem Inhalt);
    /// die Ebenen werden nach <paramref name="order"/> sortiert, bei Gleichstand in Einfuegereihenfolge.
    /// </summary>
    public void DrawLayered(bool behind, long order, Action<PageCanvas> draw)
    {
        ArgumentNullException.ThrowIfNull(draw);
        FlushBuilder();
        // The depth is remembered so the callback cannot leave a span open inside the moved
        // content.
        int markDepth = _openMarkDepth;
        int before = _segments.Count;
        // The layer content is wrapped in q/Q so its state changes stay inside it after the
        // segments move.
        _segments.Add(new RawSegment("q\n"u8.ToArray()));
        draw(this);
        FlushBuilder();
        _segments.Add(new RawSegment("Q\n"u8.ToArray()));
        // An unbalanced callback throws after its segments were added but before they are moved,
        // so they stay in the main sequence.
        if (_openMarkDepth != markDepth)
        {
            throw new InvalidOperationException("Ein verschobener Ebeneninhalt darf keinen markierten Inhaltsbereich offen lassen.");
        }

        // The layer's segments are cut out of the main list and stored with their order and a
        // running sequence number, so the main content continues as if nothing was drawn here.
        List<ContentSegment> layerSegments = _segments.GetRange(before, _segments.Count - before);
        _segments.RemoveRange(before, layerSegments.Count);
        (behind ? _underlay : _overlay).Add((order, _layerSequence++, layerSegments));
    }

    /// <summary>
    /// Without layers the main list is returned as it is. Otherwise the output is: main content up
    /// to the underlay mark, the underlays sorted by order then insertion, the rest of the main
    /// content, then the overlays sorted the same way. Example: underlays with order 5 (added
    /// first) and order 1 emit the order 1 layer first.
    /// </summary>
    private IEnumerable<ContentSegment> OrderedSegments()
    {
        if (_underlay.Count == 0 && _overlay.Count == 0)
        {
            return _segments;
        }

        // Clamping keeps the mark valid if the main list is shorter now than when the mark was
        // set.
        int mark = Math.Clamp(_underlayMark, 0, _segments.Count);
        static IEnumerable<ContentSegment> layer(List<(long Order, int Sequence, List<ContentSegment> Segments)> entries)
            => entries.OrderBy(e => e.Order).ThenBy(e => e.Sequence).SelectMany(e => e.Segments);
        return _segments.Take(mark).Concat(layer(_underlay)).Concat(_segments.Skip(mark)).Concat(layer(_overlay));
    }

    private void FlushBuilder()
    {
        // Device colors are folded into _carriedDeviceColors before the builder is replaced, since
        // the new builder starts empty.
        _carriedDeviceColors |= _builder.UsedDeviceColorSpaces;
        byte[] bytes = _builder.ToBytes();
        // An empty builder adds no segment.
        if (bytes.Length > 0)
        {
            _segments.Add(new RawSegment(bytes));
        }

        _builder = new ContentStreamBuilder();
    }

    /// <summary>Liefert die Inhaltsstrom-Bytes; Text in <see cref="PdfFont"/>-Schriften erfordert die Ueberladung mit Aufloesern.</summary>
    public byte[] ToContentBytes()
        => ToContentBytes(_ => throw new InvalidOperationException("PdfFont-Texte erfordern PdfDocumentBuilder.Build (Ressourcenname erst dokumentweit dort vergeben)."),
            (_, _) => throw new InvalidOperationException("Eingebettete PdfFont-Texte erfordern PdfDocumentBuilder.Build (GID-Aufloesung nach dem Subsetting)."));

    /// <summary>
    /// Liefert die Inhaltsstrom-Bytes; <paramref name="resolveFontName"/> vergibt Schrift-Ressourcennamen,
    /// <paramref name="resolveGlyphIds"/> und <paramref name="resolveRawGlyphIds"/> bilden Text bzw. Glyph-IDs auf Subset-GIDs ab.
    /// </summary>
    public byte[] ToContentBytes(Func<PdfFont, string> resolveFontName,
        Func<PdfFont, string, IReadOnlyList<int>> resolveGlyphIds,
        Func<PdfFont, IReadOnlyList<int>, IReadOnlyList<int>>? resolveRawGlyphIds = null)
    {
        ArgumentNullException.ThrowIfNull(resolveFontName);
        ArgumentNullException.ThrowIfNull(resolveGlyphIds);
        // All spans must be closed; an open BDC or BMC throws before anything is written.
        if (_openMarkDepth != 0)
        {
            throw new InvalidOperationException("Nicht geschlossenes BeginMarkedContent/BeginArtifact (BDC ohne passendes EMC).");
        }

        // Without a raw resolver, any GlyphIdSegment throws when it is reached; content without
        // such segments is unaffected.
        resolveRawGlyphIds ??= (_, _) => throw new InvalidOperationException(
            "Rohe Glyph-IDs (Formelsatz) erfordern PdfDocumentBuilder.Build — die Abbildung Original-GID auf Subset-GID entsteht erst beim Einbetten.");
        // Pending builder bytes become the last main segment, so they are part of the output;
        // repeated calls see the same segments.
        FlushBuilder();
        using MemoryStream stream = new();
        foreach (ContentSegment segment in OrderedSegments())
        {
            switch (segment)
            {
                case RawSegment raw:
                    stream.Write(raw.Bytes);
                    break;
                // Font placeholders become a Tf operator with the document-wide resource name.
                case FontSegment font:
                    string resourceName = resolveFontName(font.Font);
                    stream.Write(new ContentStreamBuilder()
                        .SetFont(resourceName, font.Size)
                        .ToBytes());
                    break;
                case GlyphSegment glyphs:
                    // The callback turns the text into subset glyph ids; when kerning applies, a
                    // kerned glyph show replaces the plain one.
                    IReadOnlyList<int> glyphIds = resolveGlyphIds(glyphs.Font, glyphs.Text);
                    double[]? adjustments = KerningAdjustments(glyphs.Font, glyphs.Text, glyphIds.Count);
                    stream.Write(adjustments is null
                        ? new ContentStreamBuilder().ShowGlyphs(glyphIds).ToBytes()
                        : new ContentStreamBuilder().ShowGlyphsKerned(glyphIds, adjustments).ToBytes());
                    break;
                case GlyphIdSegment raw:
                    // Raw program glyph ids are mapped to subset ids before they are shown.
                    stream.Write(new ContentStreamBuilder().ShowGlyphs(resolveRawGlyphIds(raw.Font, raw.GlyphIds)).ToBytes());
                    break;
            }
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Returns null when the font is not embedded, has no kerning or has no kerned pair in the
    /// text. Otherwise it returns one slot per glyph, with each value stored on the glyph that
    /// precedes the kerned pair.
    /// </summary>
    private static double[]? KerningAdjustments(PdfFont font, string text, int glyphCount)
    {
        if (!font.IsEmbedded)
        {
            return null;
        }

        TrueTypeFont parsed = font.Program;
        if (!parsed.HasKerning)
        {
            return null;
        }

        // Units per em default to 1000 when the program reports none.
        int scale = parsed.UnitsPerEm <= 0 ? 1000 : parsed.UnitsPerEm;
        double[] adjustments = new double[glyphCount];
        int previousGid = -1;
        int glyphIndex = 0;
        bool any = false;
        // Walks the same ligated glyph sequence the text produces and stops at the resolved glyph
        // count, so both sequences stay aligned.
        foreach (int gid in font.LigatedGlyphIds(text))
        {
            if (glyphIndex >= glyphCount)
            {
                break;
            }

            // The first glyph has no predecessor, so no adjustment is computed for the pair before
            // it.
            if (previousGid >= 0 && glyphIndex >= 1)
            {
                int kern = parsed.Kerning(previousGid, gid);
                if (kern != 0)
                {
                    // Converted to thousandths of an em with the sign flipped, since a positive TJ
                    // number moves the next glyph left. A kern of -100 at 2048 units per em gives
                    // about 48.83.
                    adjustments[glyphIndex - 1] = -(double)kern / scale * 1000d;
                    any = true;
                }
            }

            previousGid = gid;
            glyphIndex++;
        }

        return any ? adjustments : null;
    }

    /// <summary>
    /// Equivalent to double.IsFinite; used by the coordinate guards throughout the class.
    /// </summary>
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Maps the two flags to fill-then-stroke, fill or stroke; with both false nothing is written
    /// and the path stays pending in the builder.
    /// </summary>
    private void Paint(bool fill, bool stroke)
    {
        if (fill && stroke)
        {
            _builder.FillThenStroke();
        }
        else if (fill)
        {
            _builder.Fill();
        }
        else if (stroke)
        {
            _builder.Stroke();
        }
    }

    /// <summary>
    /// Per-page names in first-use order: the first Standard 14 font becomes F1 and the next F2.
    /// </summary>
    private string ResolveFontResource(StandardFont font)
    {
        if (_fontResourceNames.TryGetValue(font, out string? name))
        {
            return name;
        }

        name = $"F{_fontResourceNames.Count + 1}";
        _fontResourceNames[font] = name;
        return name;
    }

    private string ResolveSymbolicFontResource(SymbolicFont font)
    {
        if (_symbolicFontResourceNames.TryGetValue(font, out string? name))
        {
            return name;
        }

        name = SymbolicFonts.ResourceName(font);
        _symbolicFontResourceNames[font] = name;
        return name;
    }

    /// <summary>
    /// Returns a new array in which each tint has passed through the space's PrepareComponent.
    /// </summary>
    private static double[] PrepareComponents(PdfColorSpace space, double[] values)
    {
        double[] result = new double[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            result[i] = space.PrepareComponent(values[i]);
        }

        return result;
    }

    /// <summary>
    /// The tint count must equal the component count even when the space is already registered.
    /// Spaces with the same ResourceKey share one CS name.
    /// </summary>
    private string ResolveColorSpaceResource(PdfColorSpace space, double[] tints)
    {
        ArgumentNullException.ThrowIfNull(space);
        ArgumentNullException.ThrowIfNull(tints);
        if (tints.Length != space.ComponentCount)
        {
            throw new ArgumentException($"Der Farbraum hat {space.ComponentCount} Farbmittel, es wurden aber {tints.Length} Tint-Werte uebergeben.", nameof(tints));
        }

        if (_colorSpaceResourceNames.TryGetValue(space.ResourceKey, out string? name))
        {
            return name;
        }

        name = $"CS{_colorSpaceResourceNames.Count + 1}";
        _colorSpaceResourceNames[space.ResourceKey] = name;
        _colorSpacesByResourceName[name] = space;
        return name;
    }

    /// <summary>
    /// Settings compare by value, so re-applying an earlier combination reuses its GS name instead
    /// of adding a new one.
    /// </summary>
    private string ResolveExtGStateResource(ExtGStateSettings settings)
    {
        if (_extGStateResourceNames.TryGetValue(settings, out string? name))
        {
            return name;
        }

        name = $"GS{_extGStateResourceNames.Count + 1}";
        _extGStateResourceNames[settings] = name;
        return name;
    }

    /// <summary>
    /// Formula drawing is delegated to PageCanvasFormel, which receives this canvas.
    /// </summary>
    void IFormelFlaeche.ZeichneFormel(MathFormula formel, double x, double y)
        => PageCanvasFormel.DrawFormula(this, formel, x, y);

    void IFormelFlaeche.ZeichneFormelInPunkten(MathFormula formel, double xPunkte, double grundliniePunkte)
        => PageCanvasFormel.DrawFormulaInPoints(this, formel, xPunkte, grundliniePunkte);

    /// <summary>Sprungziele aus Laeufen (Name, X, Oberkante) in Punkten.</summary>
    public IReadOnlyList<(string Name, double X, double Top)> RunDestinations => _runDestinations;

    /// <summary>
    /// Returns true as soon as one non-null run reports draw features; null entries fail the
    /// property pattern and are skipped.
    /// </summary>
    private static bool RunFeaturesPresent(IReadOnlyList<StyledRun> runs)
    {
        for (int i = 0; i < runs.Count; i++)
        {
            if (runs[i] is { HasDrawFeatures: true })
            {
                return true;
            }
        }

        return false;
    }

    private static StyledRun? RunOf(IReadOnlyList<StyledRun> runs, PositionedRun piece)
        => TextSatz.LaufVon(runs, piece);

    /// <summary>
    /// Finds the run behind a piece and returns its language, treating an empty string as no
    /// language.
    /// </summary>
    private static string? LanguageOf(IReadOnlyList<StyledRun> runs, PositionedRun piece)
    {
        string? language = RunOf(runs, piece)?.Language;
        return language is { Length: > 0 } ? language : null;
    }

    /// <summary>
    /// Each piece whose run has a non-empty highlight color gets one filled box, measured with the
    /// piece's own style.
    /// </summary>
    private void DrawRunHighlights(IReadOnlyList<StyledRun> runs, IReadOnlyList<PositionedRun> pieces)
    {
        Func<TextStyle, string, double> measure = StyleFontResolver.RunMeasureFor(_fontLibraryRef.Library);
        foreach (PositionedRun piece in pieces)
        {
            IReadOnlyList<double>? fill = RunOf(runs, piece)?.HighlightColor;
            if (fill is { Count: > 0 })
            {
                DrawRunHighlight(piece.X, piece.X + measure(piece.Style, piece.Text), piece.Baseline, piece.Style.FontSize, fill);
            }
        }
    }

    private void EmitRunLinksAndDestinations(IReadOnlyList<StyledRun> runs, IReadOnlyList<PositionedRun> pieces)
    {
        Func<TextStyle, string, double> measure = StyleFontResolver.RunMeasureFor(_fontLibraryRef.Library);
        foreach (PositionedRun piece in pieces)
        {
            StyledRun? run = RunOf(runs, piece);
            // Pieces whose run has no URL, link target or anchor are skipped.
            if (run is null
                || (run.LinkUrl is not { Length: > 0 } && run.LinkTarget is not { Length: > 0 } && run.Anchor is not { Length: > 0 }))
            {
                continue;
            }

            EmitRunLinkAndDestination(run, piece.X, piece.X + measure(piece.Style, piece.Text), piece.Baseline, piece.Style.FontSize);
        }
    }

    /// <summary>
    /// The box geometry comes from TextSatz.LaufHervorhebung; the fill color stays inside a q/Q.
    /// </summary>
    private void DrawRunHighlight(double left, double right, double baseline, double fontSize, IReadOnlyList<double> color)
    {
        if (!(right > left) || !double.IsFinite(baseline) || !double.IsFinite(fontSize) || fontSize <= 0)
        {
            return;
        }

        (double hx, double hy, double hw, double hh) = TextSatz.LaufHervorhebung(left, right, baseline, fontSize);
        _builder.SaveState();
        AppearanceColors.ApplyFill(_builder, color);
        _builder.Rectangle(hx, hy, hw, hh).Fill();
        _builder.RestoreState();
        _hasDrawn = true;
    }

    /// <summary>
    /// Writes /Span &lt;&lt;/Lang (...)&gt;&gt; BDC with the language escaped like ActualText. The
    /// span counts in the shared depth and is closed by EndMarkedContent; no MCID is assigned.
    /// </summary>
    private void BeginLanguageSpan(string language)
    {
        FlushBuilder();
        var bytes = new List<byte>();
        bytes.AddRange(Encoding.ASCII.GetBytes("/Span <</Lang ("));
        AppendEscapedLiteral(bytes, PdfText.EncodeString(language));
        bytes.AddRange(Encoding.ASCII.GetBytes(")>> BDC\n"));
        _segments.Add(new RawSegment([.. bytes]));
        _openMarkDepth++;
        _hasDrawn = true;
    }

    private void EmitRunLinkAndDestination(StyledRun run, double left, double right, double baseline, double fontSize)
    {
        // Non-finite values, a non-positive font size or an empty span add nothing.
        if (!double.IsFinite(left) || !double.IsFinite(right) || !double.IsFinite(baseline) || !double.IsFinite(fontSize) || fontSize <= 0 || !(right > left))
        {
            return;
        }

        (double llx, double lly, double urx, double ury) = TextSatz.LaufVerweisflaeche(left, right, baseline, fontSize);

        // The destination top sits 0.8 em above the baseline: baseline 100 with size 10 gives 108.
        double destY = baseline + fontSize * 0.8;
        // A run with both a URL and a target adds two links over the same rectangle.
        if (run.LinkUrl is { Length: > 0 } url)
        {
            _links.Add((NormalizeRect(llx, lly, urx, ury), new UriLinkAction(url)));
        }

        if (run.LinkTarget is { Length: > 0 } linkTarget)
        {
            _links.Add((NormalizeRect(llx, lly, urx, ury), new GoToLinkAction(linkTarget)));
        }

        // The first anchor with a given name wins; later pieces with the same anchor add nothing.
        if (run.Anchor is { Length: > 0 } anchor
            && !_runDestinations.Any(d => string.Equals(d.Name, anchor, StringComparison.Ordinal)))
        {
            _runDestinations.Add((anchor, left, destY));
        }
    }

    /// <summary>
    /// Registriert ein Bild fuer eine projektive Anbringung und liefert Ressourcenname und eingepasste Bildgeometrie
    /// im Rahmen <paramref name="frameWidth"/> x <paramref name="frameHeight"/>.
    /// </summary>
    public (string ResourceName, double ImageX, double ImageY, double ImageWidth, double ImageHeight) RegisterImageForProjectivePlacement(
        ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor, double frameWidth, double frameHeight)
    {
        // The image is registered even when the geometry is invalid; in that case zeros are
        // returned for the image box.
        var (resourceName, widthPx, heightPx) = RegisterImage(imageBytes);
        if (widthPx <= 0 || heightPx <= 0 || !double.IsFinite(frameWidth) || !double.IsFinite(frameHeight) || frameWidth <= 0 || frameHeight <= 0)
        {
            return (resourceName, 0d, 0d, 0d, 0d);
        }

        // This is the pixel aspect ratio, as in DrawImage. Fitting happens in a frame anchored at
        // (0, 0), so the result is relative to the frame.
        double frameAspect = (double)widthPx / heightPx;
        (double imageX, double imageY, double imageW, double imageH) = ImageGeometry.Compute(
            ImagePlacement.Frame(0, 0, frameWidth, frameHeight).WithFit(fit).WithAnchor(anchor), frameAspect);
        return (resourceName, imageX, imageY, imageW, imageH);
    }

    /// <summary>Registriert ein Bild fuer eine projektive Kachelung und liefert Ressourcenname und Pixelgroesse.</summary>
    public (string ResourceName, int WidthPx, int HeightPx) RegisterImageForProjectiveTiling(ReadOnlyMemory<byte> imageBytes)
        => RegisterImage(imageBytes);

    /// <summary>Zeichnet ein bereits registriertes Bild mit der Affinmatrix <c>[a b c d e f]</c>.</summary>
    public PageCanvas DrawRegisteredImage(string resourceName, double a, double b, double c, double d, double e, double f)
    {
        // Uses the resource name as given; this method does not add it to the page's used-image
        // set.
        _builder.SaveState().Transform(a, b, c, d, e, f).DrawXObject(resourceName).RestoreState();
        _hasDrawn = true;
        return this;
    }

    /// <summary>Die zugewiesene Schriftbibliothek oder <c>null</c>.</summary>
    public FontLibrary? FontLibraryForProjection => _fontLibraryRef.Library;

    /// <summary>Quellschluessel (Seite, Lauf) fuer die Aufzeichnung der gesetzten Zeichen; <c>null</c> = keine Aufzeichnung.</summary>
    public (int Page, int Run)? SourceKey { get; set; }

    /// <summary>Aufgezeichnete Zeichenpositionen.</summary>
    public IReadOnlyList<SourceGlyph> SourceGlyphs => _sourceGlyphs;

    private void RecordSourceWords(IReadOnlyList<PositionedWord> words, TextStyle style)
    {
        // Recording is off while SourceKey is null, and empty word lists add nothing.
        if (SourceKey is not { } key || words.Count == 0)
        {
            return;
        }

        Func<string, double> measure = StyleFontResolver.MeasureFor(style, _fontLibraryRef.Library);
        foreach (PositionedWord word in words)
        {
            RecordText(key, word.Text, word.X, word.Baseline, style.FontSize, measure);
        }
    }

    private void RecordSourcePieces(IReadOnlyList<PositionedRun> pieces)
    {
        if (SourceKey is not { } key || pieces.Count == 0)
        {
            return;
        }

        Func<TextStyle, string, double> runMeasure = StyleFontResolver.RunMeasureFor(_fontLibraryRef.Library);
        foreach (PositionedRun piece in pieces)
        {
            // Inline objects are recorded as one object replacement character carrying the
            // inline's width.
            if (piece.Inline is { } inline)
            {
                _sourceGlyphs.Add(new SourceGlyph(key.Page, key.Run, '￼', piece.X, piece.Baseline, inline.Width, piece.Style.FontSize));
                continue;
            }

            TextStyle style = piece.Style;
            RecordText(key, piece.Text, piece.X, piece.Baseline, style.FontSize, text => runMeasure(style, text));
        }
    }

    /// <summary>Zeichnet ein eingebettetes Objekt als einzelnes Ersatzzeichen auf.</summary>
    public void RecordSourceObject((int Page, int Run) key, double x, double baseline, double width, double size)
    {
        // Non-finite input is ignored.
        if (double.IsFinite(x) && double.IsFinite(baseline) && double.IsFinite(width) && double.IsFinite(size))
        {
            _sourceGlyphs.Add(new SourceGlyph(key.Page, key.Run, '￼', x, baseline, width, size));
        }
    }

    /// <summary>
    /// Each char's box comes from measuring growing prefixes and taking the difference, so any pair
    /// adjustment the measure applies goes into that char's width. Example: widths 6.67 for "A" and
    /// 13.0 for "AV" give V a width of 6.33 at x + 6.67. Chars are UTF-16 units, and a skipped
    /// non-finite entry still advances the running width.
    /// </summary>
    private void RecordText((int Page, int Run) key, string text, double x, double baseline, double fontSize, Func<string, double> measure)
    {
        double previousWidth = 0d;
        for (int i = 0; i < text.Length; i++)
        {
            double width = measure(text[..(i + 1)]);
            if (double.IsFinite(x + previousWidth) && double.IsFinite(width - previousWidth) && double.IsFinite(baseline))
            {
                _sourceGlyphs.Add(new SourceGlyph(key.Page, key.Run, text[i], x + previousWidth, baseline, width - previousWidth, fontSize));
            }

            previousWidth = width;
        }
    }

    /// <summary>Meldet den SVG-Zeichner an; nur die erste Anmeldung gilt.</summary>
    public static void MeldeSvgZeichner(IPdfSvgZeichner zeichner)
    {
        // The compare-exchange stores the drawer only while the slot is still null, so repeated or
        // concurrent calls keep the first one.
        ArgumentNullException.ThrowIfNull(zeichner);
        Interlocked.CompareExchange(ref s_svgZeichner, zeichner, null);
    }

    /// <summary>Der angemeldete SVG-Zeichner oder <c>null</c>.</summary>
    public static IPdfSvgZeichner? SvgZeichnerAngemeldet => Volatile.Read(ref s_svgZeichner);

    /// <summary>
    /// Throws NotSupportedException when no drawer has been registered.
    /// </summary>
    private static IPdfSvgZeichner SvgZeichnerOderFehler() =>
        Volatile.Read(ref s_svgZeichner) ?? throw new NotSupportedException("SVG zeichnen braucht einen angemeldeten Zeichner (PDFTools).");

    /// <summary>
    /// The explicit interface members below forward to the public methods and return this canvas
    /// typed as the interface.
    /// </summary>
    IReadOnlyList<SourceGlyph> IZeichenflaeche.SourceGlyphs => SourceGlyphs;

    IZeichenflaeche IPdfZeichenflaeche.AddCheckBox(string name, double x, double y, double width, double height, CheckBoxOptions? options)
        => AddCheckBox(name, x, y, width, height, options);

    IZeichenflaeche IPdfZeichenflaeche.AddComboBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ComboBoxOptions? o)
        => AddComboBox(name, x, y, width, height, options, o);

    IZeichenflaeche IZeichenflaeche.AddLink(double x, double y, double width, double height, LinkAction action)
        => AddLink(x, y, width, height, action);

    IZeichenflaeche IPdfZeichenflaeche.AddListBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ListBoxOptions? o)
        => AddListBox(name, x, y, width, height, options, o);

    IZeichenflaeche IPdfZeichenflaeche.AddPushButton(string name, double x, double y, double width, double height, PushButtonOptions? options)
        => AddPushButton(name, x, y, width, height, options);

    IZeichenflaeche IPdfZeichenflaeche.AddRadioGroup(string name, IReadOnlyList<RadioOption> options, RadioGroupOptions? groupOptions)
        => AddRadioGroup(name, options, groupOptions);

    IZeichenflaeche IPdfZeichenflaeche.AddTextField(string name, double x, double y, double width, double height, TextFieldOptions? options)
        => AddTextField(name, x, y, width, height, options);

    IZeichenflaeche IZeichenflaeche.BeginArtifact() => BeginArtifact();

    IZeichenflaeche IZeichenflaeche.BeginLayer(PdfLayer layer) => BeginLayer(layer);

    int IZeichenflaeche.BeginMarkedContent(StructureTag tag) => BeginMarkedContent(tag);

    int IZeichenflaeche.BeginMarkedContent(StructureTag tag, string actualText) => BeginMarkedContent(tag, actualText);

    IZeichenflaeche IZeichenflaeche.BeginNamedObject(string name) => BeginNamedObject(name);

    IZeichenflaeche IZeichenflaeche.ClearSoftMask() => ClearSoftMask();

    IZeichenflaeche IZeichenflaeche.ClipPath() => ClipPath();

    IZeichenflaeche IZeichenflaeche.ClipPathEvenOdd() => ClipPathEvenOdd();

    IZeichenflaeche IZeichenflaeche.ClipRectangle(double x, double y, double width, double height) => ClipRectangle(x, y, width, height);

    IZeichenflaeche IZeichenflaeche.ClosePath() => ClosePath();

    IZeichenflaeche IZeichenflaeche.ConcatMatrix(double a, double b, double c, double d, double e, double f) => ConcatMatrix(a, b, c, d, e, f);

    IZeichenflaeche IZeichenflaeche.CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) => CurveTo(x1, y1, x2, y2, x3, y3);

    IZeichenflaeche IZeichenflaeche.DrawEllipse(double x, double y, double width, double height, bool fill, bool stroke)
        => DrawEllipse(x, y, width, height, fill, stroke);

    IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, ImagePlacement placement) => DrawImage(imageBytes, placement);

    IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height)
        => DrawImage(imageBytes, x, y, width, height);

    IZeichenflaeche IZeichenflaeche.DrawImageInFrame(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height, ImageFit fit, ImageAnchor anchor)
        => DrawImageInFrame(imageBytes, x, y, width, height, fit, anchor);

    /// <summary>
    /// The interface callback is adapted to a PageCanvas callback, and the canvas passes itself.
    /// </summary>
    void IZeichenflaeche.DrawLayered(bool behind, long order, Action<IZeichenflaeche> draw)
        => DrawLayered(behind, order, seite => draw(seite));

    IZeichenflaeche IZeichenflaeche.DrawLine(double x1, double y1, double x2, double y2) => DrawLine(x1, y1, x2, y2);

    IZeichenflaeche IPdfZeichenflaeche.DrawPdfPage(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box)
        => DrawPdfPage(pdfBytes, pageIndex, x, y, width, height, box);

    IZeichenflaeche IPdfZeichenflaeche.DrawPdfPageInFrame(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box)
        => DrawPdfPageInFrame(pdfBytes, pageIndex, x, y, width, height, box);

    IZeichenflaeche IZeichenflaeche.DrawRectangle(double x, double y, double width, double height, bool fill, bool stroke)
        => DrawRectangle(x, y, width, height, fill, stroke);

    IZeichenflaeche IPdfZeichenflaeche.DrawReferenceXObject(string fileName, int targetPage, double x, double y, double width, double height)
        => DrawReferenceXObject(fileName, targetPage, x, y, width, height);

    IZeichenflaeche IZeichenflaeche.DrawRegisteredImage(string resourceName, double a, double b, double c, double d, double e, double f)
        => DrawRegisteredImage(resourceName, a, b, c, d, e, f);

    RunLayoutResult IZeichenflaeche.DrawRunBlock(IReadOnlyList<StyledRun> runs, double x, double y, double width, double height, TextStyle? style, TextLineBandProvider? bands)
        => DrawRunBlock(runs, x, y, width, height, style, bands);

    IZeichenflaeche IZeichenflaeche.DrawSvg(ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height)
    {
        // The final argument is false here and true in DrawSvgInFrame; the coordinates reach the
        // drawer in caller units.
        SvgZeichnerOderFehler().Zeichne(this, svgBytes, x, y, width, height, false);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawSvgInFrame(ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height)
    {
        SvgZeichnerOderFehler().Zeichne(this, svgBytes, x, y, width, height, true);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, StandardFont font, double size, IReadOnlyList<double>? color)
        => DrawText(text, x, y, font, size, color);

    IZeichenflaeche IPdfZeichenflaeche.DrawText(string text, double x, double y, SymbolicFont font, double size, IReadOnlyList<double>? color)
        => DrawText(text, x, y, font, size, color);

    IZeichenflaeche IPdfZeichenflaeche.DrawText(string text, double x, double y, PdfFont font, double size, IReadOnlyList<double>? color)
        => DrawText(text, x, y, font, size, color);

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, PhysicalFont font, double size, IReadOnlyList<double>? color)
        => DrawText(text, x, y, font, size, color);

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, ResolvedFont font, double size, IReadOnlyList<double>? color)
        => DrawText(text, x, y, font, size, color);

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, string fontName, double size, IReadOnlyList<double>? color)
        => DrawText(text, x, y, fontName, size, color);

    TextLayoutResult IZeichenflaeche.DrawTextBlock(string text, double x, double y, double width, double height, TextStyle? style, TextLineBandProvider? bands)
        => DrawTextBlock(text, x, y, width, height, style, bands);

    PdfFont IPdfZeichenflaeche.EmbedFontForDrawing(ReadOnlyMemory<byte> fontBytes) => EmbedFontForDrawing(fontBytes);

    IZeichenflaeche IZeichenflaeche.EndArtifact() => EndArtifact();

    IZeichenflaeche IZeichenflaeche.EndLayer() => EndLayer();

    IZeichenflaeche IZeichenflaeche.EndMarkedContent() => EndMarkedContent();

    IZeichenflaeche IZeichenflaeche.EndNamedObject() => EndNamedObject();

    IZeichenflaeche IZeichenflaeche.FillPath() => FillPath();

    IZeichenflaeche IZeichenflaeche.FillPathEvenOdd() => FillPathEvenOdd();

    IZeichenflaeche IZeichenflaeche.FillThenStrokePath() => FillThenStrokePath();

    IZeichenflaeche IZeichenflaeche.FillThenStrokePathEvenOdd() => FillThenStrokePathEvenOdd();

    IZeichenflaeche IPdfZeichenflaeche.FillWithShading(PdfShading shading) => FillWithShading(shading);

    /// <summary>
    /// Interface gradients are converted with PdfShading.Aus before the shading is resolved.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.FillWithShading(Verlauf shading) => FillWithShading(PdfShading.Aus(shading));

    IZeichenflaeche IZeichenflaeche.LineTo(double x, double y) => LineTo(x, y);

    void IZeichenflaeche.MarkUnderlayStart() => MarkUnderlayStart();

    double IZeichenflaeche.MeasureText(string text, StandardFont font, double size) => MeasureText(text, font, size);

    double IPdfZeichenflaeche.MeasureText(string text, SymbolicFont font, double size) => MeasureText(text, font, size);

    double IPdfZeichenflaeche.MeasureText(string text, PdfFont font, double size) => MeasureText(text, font, size);

    double IZeichenflaeche.MeasureText(string text, ResolvedFont font, double size) => MeasureText(text, font, size);

    IZeichenflaeche IZeichenflaeche.MirrorAround(bool flipHorizontal, bool flipVertical, double centerX, double centerY)
        => MirrorAround(flipHorizontal, flipVertical, centerX, centerY);

    IZeichenflaeche IZeichenflaeche.MoveTo(double x, double y) => MoveTo(x, y);

    IZeichenflaeche IZeichenflaeche.AppendRectangle(double x, double y, double width, double height) => AppendRectangle(x, y, width, height);

    void IZeichenflaeche.NoteNamed(string name, PlacedObjectKind kind, double px, double py, double pw, double ph)
        => NoteNamed(name, kind, px, py, pw, ph);

    /// <summary>
    /// The interface names the tuple fields differently, but the values pass through in the same
    /// order.
    /// </summary>
    void IZeichenflaeche.RecordSourceObject((int SourceIndex, int LineIndex) key, double x, double baseline, double width, double size)
        => RecordSourceObject(key, x, baseline, width, size);

    (string, double, double, double, double) IZeichenflaeche.RegisterImageForProjectivePlacement(
        ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor, double frameWidth, double frameHeight)
        => RegisterImageForProjectivePlacement(imageBytes, fit, anchor, frameWidth, frameHeight);

    (string, int, int) IZeichenflaeche.RegisterImageForProjectiveTiling(ReadOnlyMemory<byte> imageBytes)
        => RegisterImageForProjectiveTiling(imageBytes);

    IZeichenflaeche IZeichenflaeche.Restore() => Restore();

    IZeichenflaeche IZeichenflaeche.Rotate(double degrees) => Rotate(degrees);

    IZeichenflaeche IZeichenflaeche.RotateAround(double degrees, double centerX, double centerY) => RotateAround(degrees, centerX, centerY);

    IZeichenflaeche IZeichenflaeche.Save() => Save();

    IZeichenflaeche IZeichenflaeche.Scale(double sx, double sy) => Scale(sx, sy);

    IZeichenflaeche IZeichenflaeche.SetBlendMode(string pdfBlendModeName) => SetBlendMode(pdfBlendModeName);

    IZeichenflaeche IZeichenflaeche.SetDashPattern(IReadOnlyList<double> pattern, double phase) => SetDashPattern(pattern, phase);

    IZeichenflaeche IZeichenflaeche.SetFillColor(IReadOnlyList<double> color) => SetFillColor(color);

    IZeichenflaeche IPdfZeichenflaeche.SetFillColor(PdfColorSpace space, double[] tints) => SetFillColor(space, tints);

    /// <summary>
    /// Interface color spaces are converted with PdfColorSpace.Aus; the tint count is validated
    /// afterwards in ResolveColorSpaceResource.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.SetFillColor(Farbraum space, double[] tints) => SetFillColor(PdfColorSpace.Aus(space), tints);

    IZeichenflaeche IZeichenflaeche.SetFillPattern(TilingPattern pattern) => SetFillPattern(pattern);

    IZeichenflaeche IPdfZeichenflaeche.SetFillPattern(PdfShading shading) => SetFillPattern(shading);

    IZeichenflaeche IPdfZeichenflaeche.SetFillShading(PdfShading shading) => SetFillShading(shading);

    IZeichenflaeche IZeichenflaeche.SetFillShading(Verlauf shading) => SetFillShading(PdfShading.Aus(shading));

    IZeichenflaeche IZeichenflaeche.SetLineCap(LineCap cap) => SetLineCap(cap);

    IZeichenflaeche IZeichenflaeche.SetLineJoin(LineJoin join) => SetLineJoin(join);

    IZeichenflaeche IZeichenflaeche.SetLineWidth(double width) => SetLineWidth(width);

    IZeichenflaeche IZeichenflaeche.SetOpacity(double alpha) => SetOpacity(alpha);

    IZeichenflaeche IZeichenflaeche.SetOverprint(bool fill, bool stroke, int mode) => SetOverprint(fill, stroke, mode);

    IZeichenflaeche IZeichenflaeche.SetSoftMask(SoftMask mask) => SetSoftMask(mask);

    IZeichenflaeche IZeichenflaeche.SetStrokeColor(IReadOnlyList<double> color) => SetStrokeColor(color);

    IZeichenflaeche IPdfZeichenflaeche.SetStrokeColor(PdfColorSpace space, double[] tints) => SetStrokeColor(space, tints);

    IZeichenflaeche IZeichenflaeche.SetStrokeColor(Farbraum space, double[] tints) => SetStrokeColor(PdfColorSpace.Aus(space), tints);

    IZeichenflaeche IZeichenflaeche.SetTextRenderMode(TextRenderMode mode) => SetTextRenderMode(mode);

    IZeichenflaeche IZeichenflaeche.StrokePath() => StrokePath();

    IZeichenflaeche IZeichenflaeche.Translate(double dx, double dy) => Translate(dx, dy);

    IZeichenflaeche IZeichenflaeche.UseSpreadSide(SpreadSide side) => UseSpreadSide(side);

    FontLibrary? IZeichenflaeche.FontLibraryForProjection => FontLibraryForProjection;

    IReadOnlyList<PlacedObject> IZeichenflaeche.Placements => Placements;

    PageSize IZeichenflaeche.Size => Size;

    (int SourceIndex, int LineIndex)? IZeichenflaeche.SourceKey
    {
        get => SourceKey;
        set => SourceKey = value;
    }

    IZeichenflaeche IZeichenflaeche.DrawImageDeviceMatrix(ReadOnlyMemory<byte> imageBytes, double a, double b, double c, double d, double e, double f)
        => DrawImageDeviceMatrix(imageBytes, a, b, c, d, e, f);

    IZeichenflaeche IPdfZeichenflaeche.FillWithShadingDeviceMatrix(PdfShading shading, double a, double b, double c, double d, double e, double f)
        => FillWithShadingDeviceMatrix(shading, a, b, c, d, e, f);

    /// <summary>Ergebnis einer Schriftaufloesung samt Ersatzmodus.</summary>
    public readonly record struct FontResolutionRecord(FontResolution Resolution, FallbackMode Mode);

    /// <summary>
    /// Base type for the content pieces. ToContentBytes switches on the concrete kind and writes
    /// nothing for any kind it does not list.
    /// </summary>
    private abstract class ContentSegment
    {
    }

    /// <summary>
    /// Finished operator bytes, written to the output as they are.
    /// </summary>
    private sealed class RawSegment(byte[] bytes) : ContentSegment
    {
        public byte[] Bytes { get; } = bytes;
    }

    /// <summary>
    /// Tf placeholder; its resource name is chosen through the document-wide callback in
    /// ToContentBytes.
    /// </summary>
    private sealed class FontSegment(PdfFont font, double size) : ContentSegment
    {
        public PdfFont Font { get; } = font;

        public double Size { get; } = size;
    }

    /// <summary>
    /// Glyph ids of the original font program, mapped to subset ids by resolveRawGlyphIds.
    /// </summary>
    private sealed class GlyphIdSegment(PdfFont font, IReadOnlyList<int> glyphIds) : ContentSegment
    {
        public PdfFont Font { get; } = font;

        public IReadOnlyList<int> GlyphIds { get; } = glyphIds;
    }

    /// <summary>
    /// Text whose glyph ids and kerning are derived only at output time.
    /// </summary>
    private sealed class GlyphSegment(PdfFont font, string text) : ContentSegment
    {
        public PdfFont Font { get; } = font;

        public string Text { get; } = text;
    }
}
