using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Grundtyp aller Layout-Objekte: löst seinen Inhalt über <see cref="Layout"/> auf
/// und zeichnet sich an der ihm zugewiesenen Fläche. Kein Byte-Ausgabe-Wissen.
/// <para>
/// <see cref="LinkUrl"/>/<see cref="LinkTarget"/> — Verlinkungs-Metainformation,
/// passend zu <c>IZeichenflaeche.AddLink</c> (Web-Adresse bzw. Sprungmarken-Name).
/// </para>
/// </summary>
public abstract class LayoutObject
{
    public const double FitTolerance = 0.001;

    private const int MaxLayoutDepth = 64;

    /// <summary>
    /// There is one counter per thread, so layouts on different threads do not add to each other's
    /// depth. It starts at zero on every thread.
    /// </summary>
    [ThreadStatic]
    private static int _layoutDepth;

    /// <summary>
    /// The list is created on first access to IndexMarkers. HasIndexMarkers, CopyBaseTo and
    /// EmitLinks read the field instead, so they never allocate.
    /// </summary>
    private List<IndexMarker>? _indexMarkers;

    /// <summary><c>true</c>, wenn dieses Objekt Ziel einer Verkettung ist (<see cref="LinkTo"/>).</summary>
    public bool _isLinkTarget;

    public abstract LayoutObject Clone();

    public abstract LayoutResult Layout(Size available);

    public abstract void Draw(IZeichenflaeche canvas, double originX, double originY);

    /// <summary>Horizontale Lage des Objekts auf der Seite.</summary>
    public double X { get; set; }
    /// <summary>Vertikale Lage des Objekts auf der Seite.</summary>
    public double Y { get; set; }
    /// <summary>Größe der zugewiesenen Fläche (enthält den Inhalt).</summary>
    public Size FrameSize { get; set; }
    /// <summary>Wie der Inhalt auf Resize reagiert (s. <see cref="SizingMode"/>).</summary>
    public SizingMode Sizing { get; set; } = SizingMode.Fixed;
    /// <summary>
    /// Objektdrehung in Grad um das Objektzentrum; <c>0</c> = unverändert.
    /// </summary>
    public double Rotation { get; set; }

    /// <summary>
    /// Horizontale Spiegelung — kommt zusätzlich zur Drehung
    /// ausgewertet an dieselbe Komposition (<see cref="ApplyObjectTransform"/>).
    /// </summary>
    public bool FlipH { get; set; }

    /// <summary>
    /// Vertikale Spiegelung — wie <see cref="FlipH"/>.
    /// </summary>
    public bool FlipV { get; set; }

    /// <summary>
    /// Verlinkung — Web-Adresse.
    /// Auf <c>null</c> lassen, wenn nicht verlinkt.
    /// </summary>
    public string? LinkUrl { get; set; }

    /// <summary>
    /// Verlinkung — Name eines Sprungmarkenziels.
    /// Auf <c>null</c> lassen, wenn nicht verlinkt.
    /// </summary>
    public string? LinkTarget { get; set; }

    /// <summary>
    /// Name einer benannten <b>Sprungmarke</b>, an der dieses Objekt
    /// ausgewiesen wird. <c>null</c> = keine Ausweisung.
    /// </summary>
    public string? Anchor { get; set; }

    /// <summary>
    /// Der <b>Name</b>, unter dem die Quelle diesen Rahmen anspricht;
    /// <c>null</c> = ohne Namen.
    /// </summary>
    public string? FrameName { get; set; }

    /// <summary>
    /// Die <b>Ebenen</b>, auf denen dieses Objekt sitzt. Leer = keine Ebene.
    /// </summary>
    public IList<string> LayerNames { get; } = [];

    /// <summary>
    /// Dieses Objekt liegt auf einer ausgeblendeten Ebene.
    /// </summary>
    public bool LayerSuppressed { get; set; }

    /// <summary>
    /// Name der angewandten <b>Absatzformatvorlage</b>; <c>null</c> = keine.
    /// </summary>
    public string? StyleName { get; set; }

    /// <summary>
    /// Name der angewandten <b>Zeichenformatvorlage</b>; <c>null</c> = keine.
    /// </summary>
    public string? CharacterStyleName { get; set; }

    /// <summary>
    /// Index-Einträge dieses Objekts; die Liste wird bei Bedarf angelegt.
    /// </summary>
    public IList<IndexMarker> IndexMarkers => _indexMarkers ?? (_indexMarkers = []);

    /// <summary>
    /// <c>true</c>, wenn <see cref="IndexMarkers"/> mindestens einen Eintrag enthält.
    /// </summary>
    public bool HasIndexMarkers => (_indexMarkers?.Count ?? 0) > 0;

    /// <summary>
    /// Fügt einen Index-Eintrag hinzu und gibt <c>this</c> zurück (Methodenkette).
    /// </summary>
    public LayoutObject AddIndexEntry(string term, string? subTerm = null,
        string? sortKey = null, string? subSortKey = null)
    {
        IndexMarkers.Add(new IndexMarker(term, subTerm, sortKey, subSortKey));
        return this;
    }

    /// <summary>
    /// Titel im Inhaltsverzeichnis/Lesezeichen; <c>null</c>/leer = keine Überschrift.
    /// Ebene in <see cref="OutlineLevel"/>.
    /// </summary>
    public string? OutlineTitle { get; set; }

    /// <summary>Gliederungsebene zu <see cref="OutlineTitle"/>.</summary>
    public int OutlineLevel { get; set; } = 1;

    /// <summary>
    /// Frei setzbarer Name, unter dem Querverweise auf dieses Objekt zeigen;
    /// <c>null</c> = ohne.
    /// </summary>
    public string? CrossReferenceName { get; set; }

    /// <summary>
    /// Fußnoten-Markierung dieses Objekts; <c>null</c> = keine.
    /// </summary>
    public FootnoteMark? Footnote { get; set; }

    /// <summary>
    /// Weitere Fußnoten-Markierungen auf demselben Rahmen; <c>null</c>/leer = keine.
    /// </summary>
    public IReadOnlyList<FootnoteMark>? FootnoteMarks { get; set; }

    /// <summary>
    /// Seite, an die das Objekt umflossen wird.
    /// </summary>
    public FloatSide Float { get; set; }

    /// <summary>
    /// Verankerte Platzierung dieses Objekts im Absatzstrom.
    /// </summary>
    public AnchoredPlacement? AnchorPlacement { get; set; }

    /// <summary>Einstellungen für den Textumfluss um dieses Objekt.</summary>
    public TextWrapSettings TextWrap { get; } = new TextWrapSettings();

    /// <summary>Deckkraft (1 = voll deckend).</summary>
    public double Opacity { get; set; } = 1.0;

    public OverflowMarker Overflow { get; } = new OverflowMarker();

    /// <summary>
    /// Umflussrelevante Inhaltsgrenzen relativ zum Objekt (Versatz x, Versatz y, Breite, Höhe).
    /// </summary>
    protected virtual (double, double, double, double) WrapContentBounds()
    {
        return (0.0, 0.0, FrameSize.Width, FrameSize.Height);
    }

    /// <summary>
    /// Umfluss-Hindernis dieses Objekts in Seitenkoordinaten, oder <c>null</c>,
    /// wenn kein Umfluss aktiv ist oder die Geometrie ungültig wäre.
    /// </summary>
    public WrapObstacle? ToWrapObstacle(double originX, double originY)
    {
        if (!TextWrap.IsActive)
        {
            return null;
        }
        (double offsetX, double offsetY, double width, double height) = WrapContentBounds();
        // Y grows upward here, so top is bottom plus height. Example: originX 10, X 20, offset 0,
        // width 100 and InsetLeft 5 give boxLeft 30, boxRight 130 and left 25.
        double boxLeft = originX + X + offsetX;
        double boxBottom = originY + Y + offsetY;
        double boxRight = boxLeft + width;
        double boxTop = boxBottom + height;
        double left = boxLeft - TextWrap.InsetLeft;
        double bottom = boxBottom - TextWrap.InsetBottom;
        double right = boxRight + TextWrap.InsetRight;
        double top = boxTop + TextWrap.InsetTop;
        // Non-finite values, or insets that collapse the box, give no obstacle rather than an
        // empty or inverted one.
        if (!double.IsFinite(left) || !double.IsFinite(bottom) || !double.IsFinite(right) || !double.IsFinite(top)
            || right <= left || top <= bottom)
        {
            return null;
        }
        ContourProfile? contour = null;
        if (TextWrap.Mode == TextWrapMode.Contour)
        {
            // The contour is built from the box before the insets are added. The insets reach it
            // through the settings.
            contour = BuildContourProfile(boxLeft, boxBottom, boxRight, boxTop, TextWrap);
            // This writes to the settings on every call, so the flag reflects the latest
            // conversion. A null contour leaves the obstacle as the inset box.
            TextWrap.ContourFellBackToBoundingBox = contour == null;
        }
        else
        {
            TextWrap.ContourFellBackToBoundingBox = false;
        }
        return new WrapObstacle(left, bottom, right, top, TextWrap.Side, TextWrap.Mode == TextWrapMode.JumpBelow, contour);
    }

    protected virtual ContourProfile? BuildContourProfile(double boxLeft, double boxBottom, double boxRight, double boxTop, TextWrapSettings wrap)
    {
        IReadOnlyList<(double, double)>? polygon = WrapPolygon;
        // Without a polygon there is no contour, and the obstacle falls back to the box.
        if (polygon == null)
        {
            return null;
        }
        return ContourProfile.FromPolygon(polygon, boxLeft, boxBottom, boxRight, boxTop, wrap);
    }

    /// <summary>Umfluss-Kontur als Polygon; <c>null</c> = keine.</summary>
    public IReadOnlyList<(double, double)>? WrapPolygon { get; set; }

    public string? BlendMode { get; set; }

    public GroupResizeBehavior GroupResize { get; set; }

    public TableShadow? DropShadow { get; set; }

    /// <summary>
    /// Wendet Drehung und Spiegelung um das angegebene Zentrum an.
    /// </summary>
    protected void ApplyObjectTransform(IZeichenflaeche canvas, double rotation, double centerX, double centerY)
    {
        // Rotation is applied before mirroring. Swapping the two changes the result when exactly
        // one axis is flipped and the angle is not a multiple of 180.
        if (rotation != 0.0)
        {
            canvas.RotateAround(rotation, centerX, centerY);
        }
        if (FlipH || FlipV)
        {
            canvas.MirrorAround(FlipH, FlipV, centerX, centerY);
        }
    }

    protected void DrawDropShadow(IZeichenflaeche canvas, double absX, double absY, double width, double height)
    {
        TableShadow? shadow = DropShadow;
        if (shadow == null || !double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0.0 || height <= 0.0)
        {
            return;
        }
        TableFrame.DrawShadowRect(canvas, shadow, absX, absY, width, height, null);
    }

    public InnerShadowEffect? InnerShadow { get; set; }

    public GlowEffect? Glow { get; set; }

    public BevelEmbossEffect? Bevel { get; set; }

    public SatinEffect? Satin { get; set; }

    public FeatherEffect? Feather { get; set; }

    /// <summary>Zeichnet einen äußeren Schein hinter dem Objekt.</summary>
    protected void DrawGlowBehind(IZeichenflaeche canvas, double absX, double absY, double width, double height)
    {
        GlowEffect? glow = Glow;
        // Inner glow is skipped here and drawn by DrawFrontEffects. The outer glow is drawn as a
        // shadow with zero offset, using the glow's color, opacity and radius.
        if (glow == null || glow.Inner || !double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0.0 || height <= 0.0)
        {
            return;
        }
        TableFrame.DrawShadowRect(canvas, new TableShadow(0.0, 0.0, glow.Color, glow.Opacity, glow.Radius), absX, absY, width, height, null);
    }

    /// <summary>Zeichnet die Effekte vor dem Inhalt: Innenschatten, innerer Schein, Relief, Glanz.</summary>
    protected void DrawFrontEffects(IZeichenflaeche canvas, double absX, double absY, double width, double height)
    {
        // Effects are painted in this order, each over the previous: inner shadow, inner glow,
        // bevel highlight, bevel shadow, satin. Non-finite or empty areas get none of them.
        if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0.0 || height <= 0.0)
        {
            return;
        }
        InnerShadowEffect? innerShadow = InnerShadow;
        if (innerShadow != null)
        {
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height, innerShadow.OffsetX, innerShadow.OffsetY, innerShadow.Blur, innerShadow.Opacity, innerShadow.Color);
        }
        GlowEffect? glow = Glow;
        if (glow != null && glow.Inner)
        {
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height, 0.0, 0.0, glow.Radius, glow.Opacity, glow.Color);
        }
        BevelEmbossEffect? bevel = Bevel;
        if (bevel != null)
        {
            // Angle is in degrees. Example: depth 2 at 45 degrees gives dx and dy of about 1.41.
            // The highlight is offset by (dx, dy) and the shadow by the opposite.
            double angle = bevel.Angle * Math.PI / 180.0;
            double dx = bevel.Depth * Math.Cos(angle);
            double dy = bevel.Depth * Math.Sin(angle);
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height, dx, dy, bevel.Blur, bevel.Opacity, bevel.HighlightColor);
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height, -dx, -dy, bevel.Blur, bevel.Opacity, bevel.ShadowColor);
        }
        SatinEffect? satin = Satin;
        if (satin != null)
        {
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height, satin.OffsetX, satin.OffsetY, satin.Blur, satin.Opacity, satin.Color);
        }
    }

    /// <summary>
    /// Zeichnet den Inhalt mit weicher Kante, falls <see cref="Feather"/> gesetzt ist;
    /// sonst unverändert an (<paramref name="absX"/>, <paramref name="absY"/>).
    /// </summary>
    protected void DrawFeathered(IZeichenflaeche canvas, double absX, double absY, double width, double height, Action<double, double> drawContent)
    {
        ArgumentNullException.ThrowIfNull(drawContent);
        FeatherEffect? feather = Feather;
        // The negated test also sends a NaN radius to the plain path. Without a usable feather the
        // content is drawn once at the absolute position.
        if (feather == null || !(feather.Radius > 0.0) || !double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0.0 || height <= 0.0)
        {
            drawContent(absX, absY);
            return;
        }
        // Content is drawn at 0,0 because the canvas is translated. Save and Restore bound both
        // the translation and the mask, and the mask is cleared before the state is restored.
        canvas.Save();
        canvas.Translate(absX, absY);
        canvas.SetSoftMask(BuildFeatherMask(feather, width, height));
        drawContent(0.0, 0.0);
        canvas.ClearSoftMask();
        canvas.Restore();
    }

    private static SoftMask BuildFeatherMask(FeatherEffect feather, double width, double height)
    {
        // The fade may not pass the middle. Example: a 100 by 40 area with radius 30 uses 20.
        double radius = Math.Min(feather.Radius, Math.Min(width, height) / 2.0);
        int steps = feather.Steps;
        return SoftMask.Luminosity(width, height, (PatternCell cell) =>
        {
            // This paints steps + 1 nested rectangles, each over the last, from black at the edge
            // to white at the full inset. In a luminosity mask that fades the edge from
            // transparent to opaque. Example: steps 4 and radius 20 give insets 0, 5, 10, 15, 20
            // and grays 0, 0.25, 0.5, 0.75, 1.
            for (int step = 0; step <= steps; step++)
            {
                double inset = radius * step / steps;
                double gray = (double)step / steps;
                double innerWidth = width - 2.0 * inset;
                double innerHeight = height - 2.0 * inset;
                // A rectangle without area is skipped, which happens once the inset reaches half
                // the shorter side.
                if (!(innerWidth <= 0.0) && !(innerHeight <= 0.0))
                {
                    cell.SetFillGray(gray).Rectangle(inset, inset, innerWidth, innerHeight).Fill();
                }
            }
        });
    }

    /// <summary>Nächster Rahmen der Textverkettung; <c>null</c> = keiner.</summary>
    public LayoutObject? LinkNext { get; private set; }

    public bool KeepTogether { get; set; }

    public bool KeepWithNext { get; set; }

    public double? AbstandDanach { get; set; }

    public bool PageFloatTop { get; set; }

    public bool PageFloatBottom { get; set; }

    /// <summary>
    /// Verkettet dieses Objekt mit <paramref name="next"/> und gibt <paramref name="next"/> zurück.
    /// </summary>
    public LayoutObject LinkTo(LayoutObject next)
    {
        // Each frame has at most one next frame and is the target of at most one chain. The checks
        // below keep that true.
        ArgumentNullException.ThrowIfNull(next);
        if (next == this)
        {
            throw new ArgumentException("Ein Objekt kann nicht mit sich selbst verkettet werden.", nameof(next));
        }
        if (LinkNext != null)
        {
            throw new ArgumentException("Frame ist bereits verkettet.", nameof(next));
        }
        if (next._isLinkTarget)
        {
            throw new ArgumentException("Ziel-Frame ist bereits Ziel einer Verkettung.", nameof(next));
        }
        // The walk goes forward from next, and meeting this would close a loop. It ends because
        // these checks keep existing chains free of loops.
        for (LayoutObject? current = next.LinkNext; current != null; current = current.LinkNext)
        {
            if (current == this)
            {
                throw new ArgumentException("Diese Verkettung wuerde einen Zyklus in der Frame-Kette schliessen.", nameof(next));
            }
        }
        LinkNext = next;
        next._isLinkTarget = true;
        // Returning next allows a.LinkTo(b).LinkTo(c).
        return next;
    }

    /// <summary>Löst die Verkettung zum nächsten Rahmen; <c>false</c>, wenn keine bestand.</summary>
    public bool Unlink()
    {
        if (LinkNext == null)
        {
            return false;
        }
        // Clearing the flag lets the former next frame be linked from another frame again.
        LinkNext._isLinkTarget = false;
        LinkNext = null;
        return true;
    }

    public StructureTag? StructureRole { get; set; }

    public VisioShapeInfo? VisioInfo { get; set; }

    public IdmlObjectInfo? IdmlInfo { get; set; }

    public PptxShapeInfo? PptxInfo { get; set; }

    public string? StructureAltText { get; set; }

    public string? StructureActualText { get; set; }

    /// <summary>
    /// Zeichnet das Objekt als markierten Inhalt des Strukturelements.
    /// </summary>
    public virtual void DrawTagged(IZeichenflaeche canvas, double originX, double originY, StructureElement element, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(element);
        // The id is taken before drawing and registered with the element only after the marked
        // section is closed.
        int markedContentId = canvas.BeginMarkedContent(element.Tag);
        Draw(canvas, originX, originY);
        canvas.EndMarkedContent();
        element.AddMarkedContent(pageIndex, markedContentId);
    }

    /// <summary>
    /// Kopie mit aufgelösten Platzhaltern; standardmäßig eine reine Kopie.
    /// </summary>
    public virtual LayoutObject ResolveBindings(Func<string, string> substitute)
    {
        // The default ignores substitute and returns a plain clone.
        return Clone();
    }

    /// <summary>
    /// Überträgt die gemeinsamen Eigenschaften auf eine Kopie.
    /// </summary>
    protected void CopyBaseTo(LayoutObject clone)
    {
        // Copies the base state onto a freshly made clone. Chain links are not copied, so a clone
        // starts unlinked. Properties not assigned here keep the clone's defaults.
        clone.X = X;
        clone.Y = Y;
        clone.FrameSize = FrameSize;
        clone.Sizing = Sizing;
        clone.Rotation = Rotation;
        clone.FlipH = FlipH;
        clone.FlipV = FlipV;
        clone.Opacity = Opacity;
        clone.BlendMode = BlendMode;
        clone.GroupResize = GroupResize;
        clone.KeepTogether = KeepTogether;
        clone.KeepWithNext = KeepWithNext;
        clone.AbstandDanach = AbstandDanach;
        clone.PageFloatTop = PageFloatTop;
        clone.PageFloatBottom = PageFloatBottom;
        clone.DropShadow = DropShadow;
        clone.InnerShadow = InnerShadow;
        clone.Glow = Glow;
        clone.Bevel = Bevel;
        clone.Satin = Satin;
        clone.Feather = Feather;
        clone.LinkUrl = LinkUrl;
        clone.LinkTarget = LinkTarget;
        clone.Anchor = Anchor;
        clone.FrameName = FrameName;
        // LayerNames has no setter, so names are appended to the clone's list. Calling this twice
        // on one clone repeats them.
        foreach (string layerName in LayerNames)
        {
            clone.LayerNames.Add(layerName);
        }
        IdmlObjectInfo? idml = IdmlInfo;
        if (idml != null)
        {
            // IdmlInfo gets a new object with its own condition list, so editing the clone's
            // conditions leaves the original alone.
            var idmlCopy = new IdmlObjectInfo
            {
                Self = idml.Self,
                StoryId = idml.StoryId,
                PreviousTextFrame = idml.PreviousTextFrame,
                NextTextFrame = idml.NextTextFrame,
                ParagraphStyle = idml.ParagraphStyle,
                TextColumnCount = idml.TextColumnCount,
            };
            idmlCopy.AppliedConditions.AddRange(idml.AppliedConditions);
            clone.IdmlInfo = idmlCopy;
        }
        clone.PptxInfo = PptxInfo;
        clone.StyleName = StyleName;
        clone.CharacterStyleName = CharacterStyleName;
        clone.OutlineTitle = OutlineTitle;
        clone.OutlineLevel = OutlineLevel;
        clone.CrossReferenceName = CrossReferenceName;
        clone.StructureRole = StructureRole;
        clone.StructureAltText = StructureAltText;
        clone.StructureActualText = StructureActualText;
        clone.Float = Float;
        clone.AnchorPlacement = AnchorPlacement;
        clone.WrapPolygon = WrapPolygon;
        // TextWrap has no setter and is copied field by field.
        clone.TextWrap.Mode = TextWrap.Mode;
        clone.TextWrap.Side = TextWrap.Side;
        clone.TextWrap.InsetTop = TextWrap.InsetTop;
        clone.TextWrap.InsetRight = TextWrap.InsetRight;
        clone.TextWrap.InsetBottom = TextWrap.InsetBottom;
        clone.TextWrap.InsetLeft = TextWrap.InsetLeft;
        if (_indexMarkers is { Count: > 0 })
        {
            foreach (IndexMarker marker in _indexMarkers)
            {
                clone.IndexMarkers.Add(marker);
            }
        }
    }

    /// <summary>
    /// Betritt eine Layout-Verschachtelungsebene; der zurückgegebene Scope verlässt sie wieder.
    /// Wirft bei zu tiefer Verschachtelung (vermutlich ein Zyklus).
    /// </summary>
    protected static IDisposable EnterLayoutRecursion()
    {
        // The counter is incremented first and restored on failure, so it stays balanced. Example:
        // 64 nested scopes are allowed, and the 65th throws. Each returned scope must be disposed
        // exactly once.
        _layoutDepth++;
        if (_layoutDepth > MaxLayoutDepth)
        {
            _layoutDepth--;
            throw new InvalidOperationException(
                $"Layout-Verschachtelungstiefe > {MaxLayoutDepth} — vermutlich enthaelt ein Objekt "
                + "(transitiv, ggf. ueber mehrere verschachtelbare Typen wie ObjectGroup/TableFrame gemischt) sich selbst (Zyklus) statt eines endlichen Objektbaums.");
        }
        // The scope carries no state. Its Dispose only decrements the per-thread counter.
        return default(LayoutDepthScope);
    }

    /// <summary>Unmittelbar enthaltene Objekte; standardmäßig keine.</summary>
    public virtual IEnumerable<LayoutObject> Children => Array.Empty<LayoutObject>();

    /// <summary>
    /// Meldet Index-, Gliederungs-, Querverweis-, Rahmen- und Fußnoten-Daten an die Sammler
    /// und setzt Verlinkungen und benannte Sprungziele dieses Objekts.
    /// </summary>
    public virtual void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex, double originX, double originY, DrawCollectors? collectors = null)
    {
        IndexCollector? index = collectors?.Index;
        if (index != null && _indexMarkers is { Count: > 0 } markers)
        {
            foreach (IndexMarker marker in markers)
            {
                index.Record(marker, pageIndex);
                // Only the first marker to claim a term gets a named destination, placed at the
                // object's top edge.
                if (index.AutoLink && index.TryClaimAnchor(marker.Term))
                {
                    double anchorX = originX + X;
                    double anchorY = originY + Y + FrameSize.Height;
                    if (double.IsFinite(anchorX) && double.IsFinite(anchorY))
                    {
                        ziele.BenanntesZiel(IndexAnchorNaming.For(marker.Term), pageIndex, anchorX, anchorY);
                    }
                }
            }
        }
        OutlineCollector? outline = collectors?.Outline;
        if (outline != null && OutlineTitle is { Length: > 0 } outlineTitle)
        {
            double outlineX = originX + X;
            double outlineY = originY + Y + FrameSize.Height;
            // Non-finite coordinates are recorded as 0 instead of dropping the heading.
            outline.Record(outlineTitle, OutlineLevel, pageIndex,
                double.IsFinite(outlineX) ? outlineX : 0.0,
                double.IsFinite(outlineY) ? outlineY : 0.0);
        }
        OutlineCollector? headingPages = collectors?.HeadingPages;
        if (headingPages != null && OutlineTitle is { Length: > 0 } headingTitle)
        {
            // This collector keeps only the page, so the position is always 0,0.
            headingPages.Record(headingTitle, OutlineLevel, pageIndex, 0.0, 0.0);
        }
        CrossReferenceCollector? crossReferences = collectors?.CrossReferences;
        if (crossReferences != null && CrossReferenceName is { Length: > 0 } crossReferenceName)
        {
            crossReferences.Record(crossReferenceName, pageIndex);
        }
        CrossReferenceCollector? framePages = collectors?.FramePages;
        if (framePages != null && FrameName is { Length: > 0 } frameName)
        {
            framePages.Record(frameName, pageIndex);
        }
        FootnoteCollector? footnotes = collectors?.Footnotes;
        if (footnotes != null)
        {
            if (Footnote is FootnoteMark footnote)
            {
                footnotes.Record(pageIndex, footnote);
            }
            if (FootnoteMarks != null)
            {
                foreach (FootnoteMark mark in FootnoteMarks)
                {
                    footnotes.Record(pageIndex, mark);
                }
            }
        }
        // The collectors above run first, so objects without links or anchors still report their
        // index, outline, reference and footnote data.
        if (LinkUrl == null && LinkTarget == null && Anchor == null)
        {
            return;
        }
        double x = originX + X;
        double y = originY + Y;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height))
        {
            return;
        }
        // A URL and a named target may both be set, and each adds its own link over the same
        // rectangle.
        if (LinkUrl != null)
        {
            canvas.AddLink(x, y, FrameSize.Width, FrameSize.Height, new UriLinkAction(LinkUrl));
        }
        if (LinkTarget != null)
        {
            canvas.AddLink(x, y, FrameSize.Width, FrameSize.Height, new GoToLinkAction(LinkTarget));
        }
        if (Anchor != null)
        {
            // The anchor points at the top edge, y plus height, as the index anchors do.
            ziele.BenanntesZiel(Anchor, pageIndex, x, y + FrameSize.Height);
        }
    }

    private readonly struct LayoutDepthScope : IDisposable
    {
        public void Dispose()
        {
            _layoutDepth--;
        }
    }
}
