/*
 * Collects document-wide settings (metadata, opening view, conformance targets, encryption,
 * tagging) and registers pages, spreads, fonts, named destinations, outlines, layers and
 * page-label ranges. Most registering methods return the builder so calls can be chained.
 * Arguments are checked when each method is called, not when the document is written. Some calls
 * depend on order: StructureRoot needs EnableTagging first, a named destination needs its page to
 * exist, page-label ranges must be added with rising start pages, and DownsampleImages only covers
 * the images and placed pages present when it runs.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik.Vektor;
using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Writer;
using AlnoTo.Text.Satz;

namespace AlnoTo.Layout.Pdf;

public sealed partial class PdfDocumentBuilder : ISprungziele
{
    private const int LowerLimit = 50;
    private const int UpperLimit = 100;
    private const double DefaultFontSize = 12d;

    /// <summary>
    /// Each flag is a single bit that callers can OR together, e.g. FieldFlagComb is 1 &lt;&lt; 24
    /// and FieldFlagRadio is 1 &lt;&lt; 15.
    /// </summary>
    private const int FieldFlagReadOnly = 1;
    private const int FieldFlagRequired = 2;
    private const int FieldFlagMultiline = 4096;
    private const int FieldFlagPassword = 8192;
    private const int FieldFlagComb = 16777216;
    private const int FieldFlagNoToggleToOff = 16384;
    private const int FieldFlagRadio = 32768;
    private const int FieldFlagPushbutton = 65536;
    private const int FieldFlagCombo = 131072;
    private const int FieldFlagEdit = 262144;
    private const int FieldFlagSort = 524288;
    private const int FieldFlagMultiSelect = 2097152;

    private static Func<bool>? _condition;

    private PortfolioView? _portfolioView;
    private PdfEncryption? _encryption;
    /// <summary>
    /// A null value means tagging is off; StructureRoot refuses access until EnableTagging sets it.
    /// </summary>
    private string? _language;
    private StructureElement? _structureRoot;
    private string _title;
    private string _author;
    private string _subject;
    private string _creator;
    private string _keywords;
    private DateTimeOffset? _modified;
    private PageLayout _layout;
    private PdfPageMode _pageMode;
    private ViewerPreferences _viewerPreferences;
    /// <summary>
    /// _openAt and _openAtName are kept mutually exclusive: OpenAt clears the name and
    /// OpenAtNamedDestination clears the position.
    /// </summary>
    private (int PageIndex, double X, double Y)? _openAt;
    private string? _openAtName;
    private bool _includeXmpMetadata;
    private string _xmpMetadata;
    private PdfFont _formFieldFont;
    private bool _formFieldsNeedAppearances;
    private PrinterMarks _printerMarks;
    private PdfLayer? _printerMarksLayer;
    private PlacedPageDownsamplePlan? _downsamplePlan;
    private IntendedColorSpace _intendedColorSpace;
    private OutputIntent _outputIntent;
    private string _pdfAPart;
    private string _pdfAConformance;
    private string _pdfUaPart;
    private PdfXVersion? _pdfXConformance;
    private PdfXInfoKeyMode _pdfXInfoKey;
    private bool? _trapped;
    private PdfVtVersion? _pdfVtConformance;
    private bool _optionFlag;

    /// <summary>
    /// Null or empty throws; any other string is stored without a format check, and a later call
    /// overwrites it.
    /// </summary>
    public PdfDocumentBuilder EnableTagging(string language)
    {
        if (string.IsNullOrEmpty(language))
        {
            throw new ArgumentException("Die Dokumentsprache darf nicht leer sein.", nameof(language));
        }

        _language = language;
        return this;
    }

    public StructureElement StructureRoot
    {
        get
        {
            if (_language == null)
            {
                throw new InvalidOperationException(
                    "Der Strukturbaum benötigt EnableTagging - er wird sonst gar nicht geschrieben.");
            }

            // Created on first access with the Dokument tag; later reads return the same element.
            return _structureRoot ??= new StructureElement(StructureTag.Dokument);
        }
    }

    public string Title
    {
        get => _title;
        set => _title = value;
    }

    public string Author
    {
        get => _author;
        set => _author = value;
    }

    public string Subject
    {
        get => _subject;
        set => _subject = value;
    }

    public string Creator
    {
        get => _creator;
        set => _creator = value;
    }

    public string Keywords
    {
        get => _keywords;
        set => _keywords = value;
    }

    public DateTimeOffset? Modified
    {
        get => _modified;
        set => _modified = value;
    }

    public PageLayout Layout
    {
        get => _layout;
        set => _layout = value;
    }

    public PdfPageMode PageMode
    {
        get => _pageMode;
        set => _pageMode = value;
    }

    public ViewerPreferences ViewerPreferences
    {
        get => _viewerPreferences;
        set => _viewerPreferences = value;
    }

    /// <summary>
    /// The page index is not checked here, unlike AddNamedDestination. NaN or infinite coordinates
    /// become 0, so OpenAt(2, double.NaN, 700) stores (2, 0, 700).
    /// </summary>
    public PdfDocumentBuilder OpenAt(int pageIndex, double x = 0, double y = 0)
    {
        double fuerx = double.IsFinite(x) ? x : 0;
        double fuery = double.IsFinite(y) ? y : 0;
        _openAt = (pageIndex, fuerx, fuery);
        // Dropping the named target leaves only one opening target in effect: the one set last.
        _openAtName = null;
        return this;
    }

    /// <summary>
    /// Null or empty throws. Clearing the position makes this name the only opening target.
    /// </summary>
    public PdfDocumentBuilder OpenAtNamedDestination(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Der Name darf nicht leer sein.", nameof(name));
        }

        _openAtName = name;
        _openAt = null;
        return this;
    }

    public bool CompressStreams
    {
        get => xx;
        set => xx = value;
    }

    public bool IncludeXmpMetadata
    {
        get => _includeXmpMetadata;
        set => _includeXmpMetadata = value;
    }

    public string XmpMetadata
    {
        get => _xmpMetadata;
        set => _xmpMetadata = value;
    }

    /// <summary>
    /// AddPage and AddSpread each add one entry, so a spread counts as one page here.
    /// </summary>
    public int PageCount => wn.Count;

    // Die Seiten in der Reihenfolge aus PageOrder; eine Ordnung, die keine Permutation ist, laesst die Quell-Reihenfolge stehen.
    private IReadOnlyList<PdfReference> OrdneSeiten(List<PdfReference> alleSeiten)
    {
        // Null, or a list whose length differs from the page count, keeps the source order.
        IReadOnlyList<int>? ordnung = PageOrder;
        if (ordnung == null || ordnung.Count != alleSeiten.Count)
        {
            return alleSeiten;
        }

        // Each index must lie in range and appear once. With three pages, [2, 0, 1] yields pages
        // 3, 1, 2. [0, 0, 1] hits a repeated 0 and returns the source order.
        bool[] schonDa = new bool[alleSeiten.Count];
        foreach (int i in ordnung)
        {
            if (i < 0 || i >= schonDa.Length || schonDa[i])
            {
                return alleSeiten;
            }

            schonDa[i] = true;
        }

        return [.. ordnung.Select(i => alleSeiten[i])];
    }

    /// <summary>
    /// Zero-based source page indexes in output order; null keeps the order in which pages were
    /// added.
    /// </summary>
    public IReadOnlyList<int>? PageOrder { get; set; }

    /// <summary>
    /// Null throws; a later call replaces the earlier encryption.
    /// </summary>
    public PdfDocumentBuilder Encrypt(PdfEncryption encryption)
    {
        ArgumentNullException.ThrowIfNull(encryption);
        _encryption = encryption;
        return this;
    }

    public PdfFont StandardFont(StandardFont font) => ww.Standard(font);

    /// <summary>
    /// Passes the same value as the two-argument overload with subset set to true.
    /// </summary>
    public PdfFont EmbedFont(ReadOnlyMemory<byte> fontBytes) => ww.Embed(Cff2ZuStaticOtf(fontBytes), false);

    /// <summary>
    /// The flag is inverted before it is passed on, so subset: true hands on false.
    /// </summary>
    public PdfFont EmbedFont(ReadOnlyMemory<byte> fontBytes, bool subset) => ww.Embed(Cff2ZuStaticOtf(fontBytes), !subset);

    // Eine OpenType-Schrift mit CFF2-Charstrings wird an den Standardlagen zu einer statischen OpenType-Schrift. Eine nicht lesbare oder eine andere Schrift bleibt unveraendert.
    private static ReadOnlyMemory<byte> Cff2ZuStaticOtf(ReadOnlyMemory<byte> bytes)
    {
        TrueTypeFont schrift;
        try
        {
            schrift = TrueTypeFont.Parse(bytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return bytes;
        }

        if (!schrift.HasCff2Outlines)
        {
            return bytes;
        }

        return Cff2Instancer.InstantiateToStaticOtf(schrift, yb);
    }

    /// <summary>
    /// A null instance throws even when the font turns out not to be variable. A CFF2 font is
    /// instantiated through Cff2Instancer. A non-variable font is embedded as given and the
    /// instance is ignored. A variable TrueType font is instantiated through VariableFont. All
    /// three branches pass false as the second Embed argument.
    /// </summary>
    public PdfFont EmbedFont(ReadOnlyMemory<byte> fontBytes, IReadOnlyDictionary<string, double> instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        TrueTypeFont? schrift = null;
        try
        {
            // A parse failure is not fatal here: schrift stays null and the variable-font check
            // runs on the raw bytes.
            schrift = TrueTypeFont.Parse(fontBytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            // keine lesbare Schrift: unten mit den Rohdaten weiter
        }

        if (schrift != null && schrift.HasCff2Outlines)
        {
            return ww.Embed(Cff2Instancer.InstantiateToStaticOtf(schrift, instance), false);
        }

        // Eine variable TrueType-Schrift wird an den vorgegebenen Achsenwerten festgestellt und so eingebettet.
        if (!VariableFont.IsVariable(fontBytes))
        {
            return ww.Embed(fontBytes, false);
        }

        return ww.Embed(VariableFont.Instantiate(fontBytes, instance), false);
    }

    public PdfFont FormFieldFont
    {
        get => _formFieldFont;
        set => _formFieldFont = value;
    }

    public bool FormFieldsNeedAppearances
    {
        get => _formFieldsNeedAppearances;
        set => _formFieldsNeedAppearances = value;
    }

    public List<string> CalculationOrder => ye;

    /// <summary>
    /// No form font set falls back to Helvetica. A standard font maps to its standard value. An
    /// embedded font passes its program bytes together with its EmbedFullFont flag.
    /// </summary>
    private PhysicalFont FormFieldPhysicalFont
    {
        get
        {
            PdfFont schrift = FormFieldFont;
            if (schrift == null)
            {
                return PhysicalFont.Standard(AlnoTo.Fonts.StandardFont.Helvetica);
            }

            if (!schrift.IsEmbedded)
            {
                return PhysicalFont.Standard(schrift.StandardFontValue);
            }

            return PhysicalFont.Embedded(schrift.Program.Bytes, schrift.EmbedFullFont);
        }
    }

    public PdfFont FontHandleFor(PhysicalFont physical) => ww.HandleFor(physical);

    /// <summary>
    /// Null throws; the library is assigned on every call, so the last one wins.
    /// </summary>
    public PdfDocumentBuilder UseFonts(FontLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        wx.Library = library;
        return this;
    }

    public PageBleed DefaultBleed
    {
        get => yf;
        set => yf = value;
    }

    public PageBleed DefaultPasteboard
    {
        get => yg;
        set => yg = value;
    }

    public PrinterMarks PrinterMarks
    {
        get => _printerMarks;
        set => _printerMarks = value;
    }

    public IList<DieLineShape> DieLines => yj;

    public double MinimumImageDpi
    {
        get => yl;
        set => yl = value;
    }

    public double MaximumImageDpi
    {
        get => ym;
        set => ym = value;
    }

    /// <summary>
    /// Validates before touching any state. A targetDpi of 0, a negative value, NaN or infinity
    /// throws, as does a quality of 0 or 101. Findings, replaced images and pixel sizes reflect
    /// only the pages and images present at call time.
    /// </summary>
    public PdfDocumentBuilder DownsampleImages(double targetDpi, int quality = 80, JpegSubsampling subsampling = JpegSubsampling.Chroma420)
    {
        if (!double.IsFinite(targetDpi) || targetDpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetDpi), targetDpi, "Die Zielaufloesung muss eine positive endliche Zahl sein.");
        }

        if (quality < 1 || quality > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(quality), quality, "Die JPEG-Qualitaet muss zwischen 1 und 100 liegen.");
        }

        JpegEncoderOptions optionen = new JpegEncoderOptions { Quality = quality, Subsampling = subsampling };
        // Cleared first so a repeated call does not keep entries from the previous run.
        yn.Clear();
        // The plan covers the placed pages of every page added so far; pages added afterwards are
        // not part of it.
        _downsamplePlan = PlacedPageImageDownsampler.Plan(wq, [.. wn.SelectMany(seite => seite.Item3.PlacedPages)], targetDpi, optionen);
        yn.AddRange(_downsamplePlan.Findings);

        foreach (var (name, bytes, _) in wp.Images)
        {
            // Gathers every placement of this image name across all pages, so the resolution check
            // sees every size at which the image is drawn.
            List<PlacedImage> platzierungen = wn
                .SelectMany(seite => seite.Item3.PlacedImages)
                .Where(bild => bild.Name == name)
                .ToList();
            DownsampleOutcome ergebnis = ImageDownsampler.Process(name, bytes, platzierungen, targetDpi, optionen);
            // A reason means this image is left unchanged; the name and reason are recorded and no
            // pixel sizes are updated.
            if (ergebnis.Reason is string grund)
            {
                yn.Add((name, grund));
                continue;
            }

            // A new raster image takes precedence over new bytes. If neither is set, the image and
            // its placements stay as they were.
            if (ergebnis.NewImage is IRasterImage neuesBild)
            {
                wp.ReplaceWithImage(name, neuesBild);
            }
            else if (ergebnis.NewBytes is byte[] neueBytes)
            {
                wp.Replace(name, neueBytes);
            }
            else
            {
                continue;
            }

            // Every page is updated, not only those that place the image, so that all placements
            // carry the new pixel dimensions.
            foreach (var seite in wn)
            {
                seite.Item3.UpdatePlacedImagePixelSize(name, ergebnis.NewWidth, ergebnis.NewHeight);
            }
        }

        return this;
    }

    public IntendedColorSpace IntendedColorSpace
    {
        get => _intendedColorSpace;
        set => _intendedColorSpace = value;
    }

    public OutputIntent OutputIntent
    {
        get => _outputIntent;
        set => _outputIntent = value;
    }

    public string PdfAPart
    {
        get => _pdfAPart;
        set => _pdfAPart = value;
    }

    public string PdfAConformance
    {
        get => _pdfAConformance;
        set => _pdfAConformance = value;
    }

    /// <summary>
    /// Null intent throws. Part and conformance default to "1" and "B" and are stored without
    /// validation.
    /// </summary>
    public PdfDocumentBuilder MakePdfA(OutputIntent outputIntent, string part = "1", string conformance = "B")
    {
        ArgumentNullException.ThrowIfNull(outputIntent);
        OutputIntent = outputIntent;
        PdfAPart = part;
        PdfAConformance = conformance;
        return this;
    }

    public string PdfUaPart
    {
        get => _pdfUaPart;
        set => _pdfUaPart = value;
    }

    /// <summary>
    /// Both strings are checked before anything is assigned, so a blank argument leaves the builder
    /// unchanged. Existing ViewerPreferences are kept, and only DisplayDocTitle is switched on.
    /// </summary>
    public PdfDocumentBuilder MakePdfUa(string title, string language)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        PdfUaPart = "1";
        Title = title;
        EnableTagging(language);
        ViewerPreferences ??= new ViewerPreferences();
        ViewerPreferences.DisplayDocTitle = true;
        return this;
    }

    public PdfXVersion? PdfXConformance
    {
        get => _pdfXConformance;
        set => _pdfXConformance = value;
    }

    public PdfXInfoKeyMode PdfXInfoKey
    {
        get => _pdfXInfoKey;
        set => _pdfXInfoKey = value;
    }

    public bool? Trapped
    {
        get => _trapped;
        set => _trapped = value;
    }

    public PdfVtVersion? PdfVtConformance
    {
        get => _pdfVtConformance;
        set => _pdfVtConformance = value;
    }

    /// <summary>
    /// The version argument is passed on directly; the PdfXConformance property is not read here.
    /// Per-page counts are summed across all pages. ICC components are passed only when some page
    /// uses device color. Device color spaces from all pages are OR-combined, e.g. one page with
    /// one flag and another page with a second flag yield both flags.
    /// </summary>
    public PdfXConformanceReport CheckPdfXConformance(PdfXVersion version)
    {
        return PdfXConformanceReport.From(new PdfXConformanceInput(
            version,
            _encryption != null,
            OutputIntent,
            UnembeddedFontNames(),
            Title,
            XmpMetadata != null,
            wn.Sum(seite => seite.Item3.TransparencyCount),
            xc.Count,
            ImageColorSpaces(),
            wn.Sum(seite => seite.Item3.AnnotationCount),
            _openAtName != null,
            wn.Sum(seite => seite.Item3.ActionCount),
            wn.Any(PageUsesDeviceColor) ? OutputIntent?.IccComponents : null,
            wn.Aggregate(DeviceColorSpaces.None, (alle, seite) => alle | seite.Item3.DeviceColorSpaces),
            wn.Any(PageLacksTrimBox),
            xa.Count,
            wn.Sum(seite => seite.Item3.FormFieldCount)));
    }

    /// <summary>
    /// DefaultBleed and DefaultPasteboard are read at call time, so changing them later does not
    /// affect pages already added.
    /// </summary>
    public PageCanvas AddPage(PageSize size, int rotation = 0) => AddPage(size, DefaultBleed, DefaultPasteboard, rotation);

    /// <summary>
    /// Null throws, but an empty title is accepted.
    /// </summary>
    public ArticleThread AddArticleThread(string title)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArticleThread faden = new ArticleThread(title);
        wo.Add(faden);
        return faden;
    }

    /// <summary>
    /// The index is the count before adding, so the first page gets 0. The rotation is normalized
    /// before storing. The false argument and entry mark a single page, whereas AddSpread passes
    /// true.
    /// </summary>
    public PageCanvas AddPage(PageSize size, PageBleed bleed, PageBleed pasteboard = default, int rotation = 0)
    {
        int drehung = NormalizeRotation(rotation);
        int index = wn.Count;
        PageCanvas seite = new PageCanvas(size, index, wp, ww, wx, wq, wr, ws, wu, wv, false, bleed, pasteboard);
        wn.Add((size, false, seite, drehung, bleed, pasteboard));
        return seite;
    }

    public PageCanvas AddSpread(PageSize size, int rotation = 0) => AddSpread(size, DefaultBleed, DefaultPasteboard, rotation);

    public PageCanvas AddSpread(PageSize size, PageBleed bleed, PageBleed pasteboard = default, int rotation = 0)
    {
        int drehung = NormalizeRotation(rotation);
        int index = wn.Count;
        PageCanvas seite = new PageCanvas(size, index, wp, ww, wx, wq, wr, ws, wu, wv, true, bleed, pasteboard);
        wn.Add((size, true, seite, drehung, bleed, pasteboard));
        return seite;
    }

    /// <summary>
    /// Forwards to AddNamedDestination, so the same checks and exceptions apply.
    /// </summary>
    void ISprungziele.BenanntesZiel(string name, int pageIndex, double x, double y)
    {
        AddNamedDestination(name, pageIndex, x, y);
    }

    /// <summary>
    /// Throws on an empty name, on a name already registered, and on a page that does not exist
    /// yet. With three pages, index 3 throws, so pages must be added before destinations that point
    /// to them.
    /// </summary>
    public PdfDocumentBuilder AddNamedDestination(string name, int pageIndex, double x, double y)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Der Name darf nicht leer sein.", nameof(name));
        }

        if (wy.ContainsKey(name))
        {
            throw new ArgumentException("Das Sprungziel \"" + name + "\" ist bereits vorhanden.", nameof(name));
        }

        if (pageIndex < 0 || pageIndex >= wn.Count)
        {
            throw new ArgumentException($"Die Seite {pageIndex} gibt es im Dokument nicht.", nameof(pageIndex));
        }

        // Non-finite coordinates become 0, as in OpenAt.
        double fuerx = double.IsFinite(x) ? x : 0;
        double fuery = double.IsFinite(y) ? y : 0;
        wy[name] = (pageIndex, fuerx, fuery);
        return this;
    }

    /// <summary>
    /// Only the title is checked; the page index is stored without a range check, unlike
    /// AddNamedDestination.
    /// </summary>
    public OutlineItem AddOutline(string title, int pageIndex, double x = 0, double y = 0)
    {
        if (string.IsNullOrEmpty(title))
        {
            throw new ArgumentException("Der Titel darf nicht leer sein.", nameof(title));
        }

        double fuerx = double.IsFinite(x) ? x : 0;
        double fuery = double.IsFinite(y) ? y : 0;
        OutlineItem eintrag = new OutlineItem(title, pageIndex, fuerx, fuery);
        wz.Add(eintrag);
        return eintrag;
    }

    /// <summary>
    /// No null check and no title check; the item is added as given.
    /// </summary>
    public void AddOutlineRoot(OutlineItem item)
    {
        wz.Add(item);
    }

    /// <summary>
    /// Empty names throw; duplicate names are not rejected.
    /// </summary>
    public PdfLayer AddLayer(string name, bool visible = true, bool printable = true)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Der Ebenenname darf nicht leer sein.", nameof(name));
        }

        PdfLayer ebene = new PdfLayer(name, visible, printable);
        xa.Add(ebene);
        return ebene;
    }

    /// <summary>
    /// Null throws; the same layer object can be registered more than once.
    /// </summary>
    public void RegisterLayer(PdfLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        xa.Add(layer);
    }

    /// <summary>
    /// Start pages must rise strictly. After ranges at 0 and 5, a range at 5 or 3 throws and one at
    /// 6 is accepted. The start page is not checked against the page count, and a null prefix is
    /// accepted.
    /// </summary>
    public PdfDocumentBuilder AddPageLabelRange(int startPageIndex, PageLabelStyle style, string prefix = null, int startNumber = 1)
    {
        if (startPageIndex < 0)
        {
            throw new ArgumentException("Der Startindex darf nicht negativ sein.", nameof(startPageIndex));
        }

        if (startNumber < 1)
        {
            throw new ArgumentException("Die Startnummer muss mindestens 1 sein.", nameof(startNumber));
        }

        if (xb.Count > 0)
        {
            if (startPageIndex <= xb[^1].Item1)
            {
                throw new ArgumentException(
                    $"Der Bereich ab Seite {startPageIndex} muss nach dem letzten Bereich beginnen, der ab Seite {xb[^1].Item1} gilt.",
                    nameof(startPageIndex));
            }
        }

        xb.Add((startPageIndex, style, prefix, startNumber));
        return this;
    }
}
