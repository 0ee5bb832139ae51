/*
 * Records every drawing call made through the IZeichenflaeche contract as a named scene command
 * and draws nothing. Alongside the commands it collects placed words and link rectangles into a
 * Seitenszene, which is built over the same three lists. Text blocks and run blocks are laid out
 * through TextSatz with the optional font library. Each laid-out word is then stored twice: once
 * as a word entry and once as a "ZeichneWort" command, with any shadow copy stored ahead of the
 * word it belongs to. Marked-content calls hand out increasing integers, images registered for
 * projective use get sequential "Bild" names, and measurement calls go straight to font metrics
 * without recording anything.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>Eine Zeichenflaeche, die weder ein Dokument noch eine Datei anlegt, sondern jeden Befehl
/// des Vertrags als Szenenbefehl aufzeichnet und Woerter sowie Verweise in einer
/// <see cref="Seitenszene"/> sammelt.</summary>
/// <remarks>Der Satz setzt auf dieser Flaeche mit derselben Schriftbibliothek wie gegen ein Dokument.
/// Bilder werden nicht gezeichnet: ihre Masse werden geprueft, und sie werden unter einem fortlaufenden
/// Namen als Ressource notiert.</remarks>
public sealed class AufzeichnendeZeichenflaeche : IZeichenflaeche
{
    /// <summary>
    /// Ordered command log, where the order of entries is the order of calls. The constructor
    /// passes this same list instance to the Seitenszene.
    /// </summary>
    private readonly List<SzenenBefehl> _befehle = new();
    /// <summary>
    /// Link rectangles. AddLink fills it for URI actions and named destinations, and DrawRunBlock
    /// fills it for runs with a link URL or target. Internal targets are stored with a leading "#"
    /// so they can be told apart from URLs.
    /// </summary>
    private readonly List<SzenenVerweis> _verweise = new();
    /// <summary>
    /// Word entries with position and style. Every DrawText overload, Wort and NotiereWort add to
    /// it.
    /// </summary>
    private readonly List<SzenenWort> _woerter = new();
    /// <summary>
    /// May be null. It is passed to TextSatz for layout and width measurement and is exposed as
    /// FontLibraryForProjection.
    /// </summary>
    private readonly FontLibrary? _schriften;
    /// <summary>
    /// Counter for image resource names. It is incremented before use, so the first registered
    /// image is named "Bild1".
    /// </summary>
    private int _bildNummer;
    /// <summary>
    /// Next id handed out by BeginMarkedContent. It starts at 0, and EndMarkedContent does not
    /// change it, so ids keep rising across the whole recording (0, 1, 2, ...).
    /// </summary>
    private int _naechsteMarke;
    /// <summary>
    /// Holds whatever SourceKey the caller sets. No other member of this class reads it.
    /// </summary>
    private (int SourceIndex, int LineIndex)? _quellenSchluessel;

    /// <summary>Richtet eine leere Szene ein; ohne Angabe auf ein DIN-A4-Blatt.</summary>
    /// <param name="schriften">Schriftbibliothek fuer gebettete Schnitte: der Satz auf dieser Flaeche setzt
    /// dieselben Wortmasse wie gegen ein Dokument (vgl. <see cref="IZeichenflaeche.FontLibraryForProjection"/>).</param>
    public AufzeichnendeZeichenflaeche(PageSize? groesse = null, FontLibrary? schriften = null)
    {
        // Without an explicit size the page falls back to A4.
        Size = groesse ?? PageSize.A4;
        _schriften = schriften;
        // The scene is created once, over the lists that later calls keep appending to.
        Szene = new Seitenszene(Size, _befehle, _verweise, _woerter, schriften);
    }

    /// <summary>Notiert einen Befehl mit seinen Argumenten als Szenenbefehl.</summary>
    public void Auf(string befehl, params object[] argumente) => _befehle.Add(new SzenenBefehl(befehl, argumente));

    /// <summary>Notiert ein Wortmaterial des Satzes.</summary>
    public void NotiereWort(SzenenWort wort) => _woerter.Add(wort);

    public PageSize Size { get; }
    /// <summary>
    /// Placements and SourceGlyphs are always empty here. Named objects and source objects are kept
    /// only as commands (NoteNamed, RecordSourceObject).
    /// </summary>
    IReadOnlyList<PlacedObject> IZeichenflaeche.Placements => Array.Empty<PlacedObject>();
    IReadOnlyList<SourceGlyph> IZeichenflaeche.SourceGlyphs => Array.Empty<SourceGlyph>();

    /// <summary>Die aufgezeichnete Szene.</summary>
    public Seitenszene Szene { get; }

    /// <summary>
    /// Uses the same "Sprungziel" command name and argument order (name, x, top) as the anchor
    /// marks recorded by DrawRunBlock.
    /// </summary>
    public void NotiereSprungziel(string name, double x, double oben) => Auf("Sprungziel", name, x, oben);

    /// <inheritdoc />
    FontLibrary? IZeichenflaeche.FontLibraryForProjection => _schriften;

    (int SourceIndex, int LineIndex)? IZeichenflaeche.SourceKey
    {
        get => _quellenSchluessel;
        set => _quellenSchluessel = value;
    }

    /// <summary>
    /// Only two kinds of action add a link entry: a URI action, stored with its URL unchanged, and
    /// a GoTo action with a non-empty destination, stored as "#" plus the name. Any other action,
    /// or a GoTo with a null or empty destination, yields no link entry.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.AddLink(double x, double y, double width, double height, LinkAction action)
    {
        if (action is UriLinkAction uriLinkAction)
        {
            _verweise.Add(new SzenenVerweis(x, y, width, height, uriLinkAction.Url));
        }
        else if (action is GoToLinkAction goToLinkAction && goToLinkAction.DestinationName is { Length: > 0 })
        {
            _verweise.Add(new SzenenVerweis(x, y, width, height, "#" + goToLinkAction.DestinationName));
        }

        // The command is recorded whether or not a link entry was added above.
        Auf("AddLink", x, y, width, height, action);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.BeginArtifact()
    {
        Auf("BeginArtifact");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.BeginLayer(PdfLayer layer)
    {
        Auf("BeginLayer", layer);
        return this;
    }

    /// <summary>
    /// Both BeginMarkedContent overloads record the same command name and differ only in argument
    /// count. Each returns the current counter and then increments it.
    /// </summary>
    int IZeichenflaeche.BeginMarkedContent(StructureTag tag)
    {
        Auf("BeginMarkedContent", tag);
        return _naechsteMarke++;
    }

    int IZeichenflaeche.BeginMarkedContent(StructureTag tag, string actualText)
    {
        Auf("BeginMarkedContent", tag, actualText);
        return _naechsteMarke++;
    }

    IZeichenflaeche IZeichenflaeche.BeginNamedObject(string name)
    {
        Auf("BeginNamedObject", name);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.ClearSoftMask()
    {
        Auf("ClearSoftMask");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.ClipPath()
    {
        Auf("ClipPath");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.ClipPathEvenOdd()
    {
        Auf("ClipPathEvenOdd");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.ClipRectangle(double x, double y, double width, double height)
    {
        Auf("ClipRectangle", x, y, width, height);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.ClosePath()
    {
        Auf("ClosePath");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.ConcatMatrix(double a, double b, double c, double d, double e, double f)
    {
        Auf("ConcatMatrix", a, b, c, d, e, f);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        Auf("CurveTo", x1, y1, x2, y2, x3, y3);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawEllipse(double x, double y, double width, double height, bool fill, bool stroke)
    {
        Auf("DrawEllipse", x, y, width, height, fill, stroke);
        return this;
    }

    /// <summary>
    /// Images drawn directly are recorded with their raw bytes only. They are not measured or
    /// named; only the projective registration methods go through Bildressource.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, ImagePlacement placement)
    {
        Auf("DrawImage", imageBytes, placement);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, double x, double y, double width,
                                              double height)
    {
        // Shares the command name "DrawImage" with the placement overload; the argument count
        // distinguishes the two.
        Auf("DrawImage", imageBytes, x, y, width, height);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawImageInFrame(ReadOnlyMemory<byte> imageBytes, double x, double y, double width,
                                                     double height, ImageFit fit, ImageAnchor anchor)
    {
        Auf("DrawImageInFrame", imageBytes, x, y, width, height, fit, anchor);
        return this;
    }

    /// <summary>
    /// The nested drawing is bracketed by EbeneBeginn and EbeneEnde, so every command the callback
    /// issues on this same surface lands between them. A null callback throws before anything is
    /// recorded.
    /// </summary>
    void IZeichenflaeche.DrawLayered(bool behind, long order, Action<IZeichenflaeche> draw)
    {
        ArgumentNullException.ThrowIfNull(draw);
        Auf("EbeneBeginn", behind, order);
        draw(this);
        Auf("EbeneEnde");
    }

    IZeichenflaeche IZeichenflaeche.DrawLine(double x1, double y1, double x2, double y2)
    {
        Auf("DrawLine", x1, y1, x2, y2);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawRectangle(double x, double y, double width, double height, bool fill,
                                                  bool stroke)
    {
        Auf("DrawRectangle", x, y, width, height, fill, stroke);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawRegisteredImage(string resourceName, double a, double b, double c, double d,
                                                        double e, double f)
    {
        Auf("DrawRegisteredImage", resourceName, a, b, c, d, e, f);
        return this;
    }

    /// <summary>
    /// Works in three passes over the laid-out pieces: highlights, then text and inline boxes, then
    /// links and anchors. As a result every highlight command precedes all text of the block in the
    /// log. With a null style it lays out in the default standard font at size 12.
    /// </summary>
    RunLayoutResult IZeichenflaeche.DrawRunBlock(IReadOnlyList<StyledRun> runs, double x, double y, double width,
                                                 double height,
                                                 TextStyle? style, TextLineBandProvider? bands)
    {
        var resultat = TextSatz.SetzeLaeufe(runs, x, y, width, height,
                                            style ?? new TextStyle(default(StandardFont), 12), _schriften, bands);

        foreach (var stueck in resultat.Pieces)
        {
            // A highlight is recorded only when the piece's source run has a colour list with at
            // least one entry.
            var farbe = TextSatz.LaufVon(runs, stueck)?.HighlightColor;
            if (farbe is { Count: > 0 })
            {
                // The highlight rectangle spans from the piece's x to x plus its measured width,
                // placed relative to the baseline and font size by TextSatz.
                var (l, o, u, breite) = TextSatz.LaufHervorhebung(stueck.X, stueck.X + Breite(stueck), stueck.Baseline,
                                                                  stueck.Style.FontSize);
                Auf("Hervorhebung", l, o, u, breite, farbe);
            }
        }

        foreach (var stueck in resultat.Pieces)
        {
            if (stueck.Inline is { } box)
            {
                // An inline box draws itself onto this surface at the piece origin, so its
                // commands go into the same log. Text pieces instead go through the shadow path.
                box.Draw(this, stueck.X, stueck.Baseline);
            }
            else
            {
                ZeichneMitSchatten(stueck.Text, stueck.X, stueck.Baseline, stueck.Style);
            }
        }

        foreach (var stueck in resultat.Pieces)
        {
            // Skips pieces with no source run, and pieces whose font size is not positive; the
            // negated comparison also rejects NaN.
            if (TextSatz.LaufVon(runs, stueck) is not { } lauf || !(stueck.Style.FontSize > 0))
            {
                continue;
            }

            var x1 = stueck.X + Breite(stueck);
            // Zero, negative or NaN widths produce no link or anchor, because an empty rectangle
            // cannot be clicked.
            if (!(x1 > stueck.X))
            {
                continue;
            }

            var (vx, vo, vb, vh) =
                TextSatz.LaufVerweisflaeche(stueck.X, x1, stueck.Baseline, stueck.Style.FontSize);
            // A run carrying both a URL and a target gets two link entries over the same
            // rectangle.
            if (lauf.LinkUrl is { Length: > 0 } url)
            {
                _verweise.Add(new SzenenVerweis(vx, vo, vb, vh, url));
            }

            if (lauf.LinkTarget is { Length: > 0 } ziel)
            {
                _verweise.Add(new SzenenVerweis(vx, vo, vb, vh, "#" + ziel));
            }

            // Die Anker-Marke eines Laufs wird als Sprungziel an seiner Oberkante notiert.
            if (lauf.Anchor is { Length: > 0 } marke)
            {
                // Worked example: with baseline 700 and font size 10, the mark is recorded at y =
                // 700 + 8 = 708.
                Auf("Sprungziel", marke, stueck.X, stueck.Baseline + stueck.Style.FontSize * 0.8);
            }
        }

        return resultat;
    }

    /// <inheritdoc />
    IZeichenflaeche IZeichenflaeche.DrawSvg(ReadOnlyMemory<byte> svgBytes, double x, double y, double width,
                                            double height)
    {
        // Nothing is rendered. The command carries the bytes, the frame and a trailing null
        // argument.
        Auf("DrawSvg", svgBytes, x, y, width, height, null);
        return this;
    }

    /// <inheritdoc />
    IZeichenflaeche IZeichenflaeche.DrawSvgInFrame(ReadOnlyMemory<byte> svgBytes, double x, double y, double width,
                                                   double height)
    {
        Auf("DrawSvgInFrame", svgBytes, x, y, width, height, null);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, StandardFont font, double size,
                                             IReadOnlyList<double> color)
    {
        // Each DrawText overload builds the word style from the size-12 default and overrides only
        // the property its font argument maps to, plus size and colour.
        _woerter.Add(new SzenenWort(text, x, y, new TextStyle(default(StandardFont), 12) { Font = font, FontSize = size, Color = color }));
        Auf("DrawText", text, x, y, font, size, color);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, ResolvedFont font, double size,
                                             IReadOnlyList<double> color)
    {
        // A ResolvedFont is recorded in the command, but the word entry's style does not carry it:
        // only size and colour are set there.
        _woerter.Add(new SzenenWort(text, x, y, new TextStyle(default(StandardFont), 12) { FontSize = size, Color = color }));
        Auf("DrawText", text, x, y, font, size, color);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, PhysicalFont font, double size,
                                             IReadOnlyList<double> color)
    {
        _woerter.Add(new SzenenWort(text, x, y, new TextStyle(default(StandardFont), 12) { EmbeddedFont = font, FontSize = size, Color = color }));
        Auf("DrawText", text, x, y, font, size, color);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, string fontName, double size,
                                             IReadOnlyList<double> color)
    {
        _woerter.Add(new SzenenWort(text, x, y, new TextStyle(default(StandardFont), 12) { FontName = fontName, FontSize = size, Color = color }));
        Auf("DrawText", text, x, y, fontName, size, color);
        return this;
    }

    TextLayoutResult IZeichenflaeche.DrawTextBlock(string text, double x, double y, double width, double height,
                                                   TextStyle? style, TextLineBandProvider? bands)
    {
        // Unlike DrawRunBlock, all shadows of the block are recorded before any word, so every
        // shadow precedes every word. The style used is the one SetzeBlock returns, not the
        // argument as passed.
        var block = TextSatz.SetzeBlock(text, x, y, width, height, style ?? new TextStyle(default(StandardFont), 12), _schriften, bands);
        if (block.Stil.HasTextShadow)
        {
            foreach (var wort in block.Ergebnis.Words)
            {
                Schatten(wort.Text, wort.X, wort.Baseline, block.Stil);
            }
        }

        foreach (var wort in block.Ergebnis.Words)
        {
            Wort(wort.Text, wort.X, wort.Baseline, block.Stil);
        }

        return block.Ergebnis;
    }

    IZeichenflaeche IZeichenflaeche.EndArtifact()
    {
        Auf("EndArtifact");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.EndLayer()
    {
        Auf("EndLayer");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.EndMarkedContent()
    {
        Auf("EndMarkedContent");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.EndNamedObject()
    {
        Auf("EndNamedObject");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.FillPath()
    {
        Auf("FillPath");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.FillPathEvenOdd()
    {
        Auf("FillPathEvenOdd");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.FillThenStrokePath()
    {
        Auf("FillThenStrokePath");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.FillThenStrokePathEvenOdd()
    {
        Auf("FillThenStrokePathEvenOdd");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.FillWithShading(Verlauf shading)
    {
        Auf("FillWithShading", shading);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetFillShading(Verlauf shading)
    {
        Auf("SetFillShading", shading);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.LineTo(double x, double y)
    {
        Auf("LineTo", x, y);
        return this;
    }

    void IZeichenflaeche.MarkUnderlayStart() => Auf("MarkUnderlayStart");

    /// <summary>
    /// Measures with the standard-14 metrics and records nothing.
    /// </summary>
    double IZeichenflaeche.MeasureText(string text, StandardFont font, double size) =>
        Standard14Fonts.Measure(font, text, size);

    /// <inheritdoc />
    double IZeichenflaeche.MeasureText(string text, ResolvedFont font, double size)
    {
        // A null font throws instead of measuring.
        ArgumentNullException.ThrowIfNull(font);
        return font.Measure(text, size);
    }

    IZeichenflaeche IZeichenflaeche.MirrorAround(bool flipHorizontal, bool flipVertical, double centerX,
                                                 double centerY)
    {
        Auf("MirrorAround", flipHorizontal, flipVertical, centerX, centerY);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.MoveTo(double x, double y)
    {
        Auf("MoveTo", x, y);
        return this;
    }

    void IZeichenflaeche.NoteNamed(string name, PlacedObjectKind kind, double px, double py, double pw, double ph) =>
        Auf("NoteNamed", name, kind, px, py, pw, ph);

    void IZeichenflaeche.RecordSourceObject((int SourceIndex, int LineIndex) key, double x, double baseline, double width,
                                            double size) => Auf("RecordSourceObject", key, x, baseline, width, size);

    (string, double, double, double, double) IZeichenflaeche.RegisterImageForProjectivePlacement(
        ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor, double frameWidth, double frameHeight)
    {
        // Registering first means an empty or undecodable image throws here, and a valid one is
        // recorded as a resource even when a zero rectangle is returned below.
        var (name, breite, hoehe) = Bildressource(imageBytes);
        // Non-positive image dimensions, or a frame that is non-finite or non-positive, return the
        // name with an all-zero rectangle. This avoids dividing by a zero height and fitting into
        // an empty frame.
        if (breite <= 0 || hoehe <= 0 || !double.IsFinite(frameWidth) || !double.IsFinite(frameHeight) ||
            frameWidth <= 0 || frameHeight <= 0)
        {
            return (name, 0, 0, 0, 0);
        }

        // Fits into a frame anchored at the origin, using the image's aspect ratio; a 200 by 100
        // pixel image gives a ratio of 2.0. The integer cast to double prevents integer division.
        var (px, py, pb, ph) = ImageGeometry.Compute(
            ImagePlacement.Frame(0, 0, frameWidth, frameHeight).WithFit(fit).WithAnchor(anchor), (double)breite / hoehe);
        return (name, px, py, pb, ph);
    }

    (string, int, int) IZeichenflaeche.RegisterImageForProjectiveTiling(ReadOnlyMemory<byte> imageBytes)
        => Bildressource(imageBytes);

    /// <summary>
    /// Save and Restore are recorded as plain commands; their nesting is not checked here.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.Restore()
    {
        Auf("Restore");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.Rotate(double degrees)
    {
        Auf("Rotate", degrees);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.RotateAround(double degrees, double centerX, double centerY)
    {
        Auf("RotateAround", degrees, centerX, centerY);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.Save()
    {
        Auf("Save");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.Scale(double sx, double sy)
    {
        Auf("Scale", sx, sy);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetBlendMode(string pdfBlendModeName)
    {
        Auf("SetBlendMode", pdfBlendModeName);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetDashPattern(IReadOnlyList<double> pattern, double phase)
    {
        Auf("SetDashPattern", pattern, phase);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetFillColor(IReadOnlyList<double> color)
    {
        Auf("SetFillColor", color);
        return this;
    }

    /// <summary>
    /// Both SetFillColor overloads record the same command name and differ only in their arguments.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.SetFillColor(Farbraum space, double[] tints)
    {
        Auf("SetFillColor", space, tints);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetStrokeColor(Farbraum space, double[] tints)
    {
        Auf("SetStrokeColor", space, tints);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetFillPattern(TilingPattern pattern)
    {
        Auf("SetFillPattern", pattern);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetLineCap(LineCap cap)
    {
        Auf("SetLineCap", cap);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetLineJoin(LineJoin join)
    {
        Auf("SetLineJoin", join);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetLineWidth(double width)
    {
        Auf("SetLineWidth", width);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetOpacity(double alpha)
    {
        Auf("SetOpacity", alpha);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetOverprint(bool fill, bool stroke, int mode)
    {
        Auf("SetOverprint", fill, stroke, mode);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetSoftMask(SoftMask mask)
    {
        Auf("SetSoftMask", mask);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetStrokeColor(IReadOnlyList<double> color)
    {
        Auf("SetStrokeColor", color);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.SetTextRenderMode(TextRenderMode mode)
    {
        Auf("SetTextRenderMode", mode);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.StrokePath()
    {
        Auf("StrokePath");
        return this;
    }

    IZeichenflaeche IZeichenflaeche.Translate(double dx, double dy)
    {
        Auf("Translate", dx, dy);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.UseSpreadSide(SpreadSide side)
    {
        Auf("UseSpreadSide", side);
        return this;
    }

    IZeichenflaeche IZeichenflaeche.DrawImageDeviceMatrix(ReadOnlyMemory<byte> imageBytes, double a, double b, double c,
                                                          double d, double e, double f)
    {
        Auf("DrawImageDeviceMatrix", imageBytes, a, b, c, d, e, f);
        return this;
    }

    /// <summary>Prueft die Bildressource ueber den Rasteradapter und notiert sie unter einem fortlaufenden Namen.</summary>
    private (string Name, int Breite, int Hoehe) Bildressource(ReadOnlyMemory<byte> bild)
    {
        // Empty image data is rejected with an ArgumentException before any decoding is
        // attempted.
        if (bild.IsEmpty)
        {
            throw new ArgumentException("Bilddaten sind leer.", nameof(bild));
        }

        (int Breite, int Hoehe) masse;
        try
        {
            // Reads only the pixel dimensions through the imaging adapter; the image is not kept
            // decoded.
            masse = AlnoTo.Imaging.Rasterbild.Masse(bild);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
            // Only InvalidDataException and NotSupportedException are turned into an
            // ArgumentException, with the original kept as the inner exception. Other exceptions
            // pass through unchanged.
            throw new ArgumentException("Ungueltiges oder nicht unterstuetztes Bild (JPEG/PNG/TIFF).", nameof(bild), exception);
        }

        // The counter advances only after measuring succeeds, so a failed image uses up no number.
        // Names run "Bild1", "Bild2" and so on, formatted with the invariant culture.
        var name = "Bild" + (++_bildNummer).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The raw bytes are stored with the name so the resource can be matched to later
        // DrawRegisteredImage calls by name.
        Auf("BildRessource", name, bild);
        return (name, masse.Breite, masse.Hoehe);
    }

    /// <summary>Breite eines Stuecks mit derselben Messung wie der Satz (<see cref="TextSatz.Breite"/>).</summary>
    private double Breite(PositionedRun stueck) => TextSatz.Breite(stueck.Style, stueck.Text, _schriften);

    /// <summary>
    /// When the style has a text shadow, the shadow is recorded immediately before its word, so in
    /// run blocks shadows and words alternate piece by piece.
    /// </summary>
    private void ZeichneMitSchatten(string text, double x, double grundlinie, TextStyle stil)
    {
        if (stil.HasTextShadow)
        {
            Schatten(text, x, grundlinie, stil);
        }

        Wort(text, x, grundlinie, stil);
    }

    /// <summary>
    /// The shadow adds the X offset and subtracts the Y offset, and only the colour is swapped for
    /// the shadow colour. Example: offset (2, 3) on a word at (100, 500) puts the shadow at (102,
    /// 497).
    /// </summary>
    private void Schatten(string text, double x, double grundlinie, TextStyle stil) =>
        Wort(text, x + stil.TextShadowOffsetX, grundlinie - stil.TextShadowOffsetY,
             stil with { Color = stil.TextShadowColor });

    /// <summary>Notiert ein Wortmerkmal und den Zeichenbefehl, der es im Stapel vertritt.</summary>
    private void Wort(string text, double x, double grundlinie, TextStyle stil)
    {
        // Each word is stored both as a word entry and as a command, so the scene holds text both
        // as searchable words and in drawing order.
        _woerter.Add(new SzenenWort(text, x, grundlinie, stil));
        Auf("ZeichneWort", text, x, grundlinie, stil);
    }
}
