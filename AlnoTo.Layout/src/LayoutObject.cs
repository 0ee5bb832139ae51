namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;
using AlnoTo.Grafik;
using AlnoTo.Imaging;

/// <summary>
/// Abstract base for every layout object: a frame with a <b>layout hook</b>
/// (<see cref="Layout"/>, compute size and geometry) and a <b>draw hook</b>
/// (<see cref="Draw"/>).
/// </summary>
public abstract class LayoutObject
{
    /// <summary>
    /// Error tolerance (in points) for fit checks throughout the layout.
    /// </summary>
    public const double FitTolerance = 0.001;

    /// <summary>X position relative to the parent's content area.</summary>
    public double X
    {
        get => _x;
        set => _x = value;
    }

    /// <summary>Y position relative to the parent's content area.</summary>
    public double Y
    {
        get => _y;
        set => _y = value;
    }

    private double _x;
    private double _y;
    private Size _frameSize;

    /// <summary>The frame's outer size.</summary>
    public Size FrameSize
    {
        get => _frameSize;
        set => _frameSize = value;
    }

    private SizingMode _sizing = SizingMode.Fixed;

    /// <summary>How this object interprets its own stored size when laid out.</summary>
    public SizingMode Sizing
    {
        get => _sizing;
        set => _sizing = value;
    }

    private double _rotation;

    /// <summary>Rotation of the frame.</summary>
    public double Rotation
    {
        get => _rotation;
        set => _rotation = value;
    }

    private bool _flipH;

    /// <summary>Mirror the frame horizontally (left-right).</summary>
    public bool FlipH
    {
        get => _flipH;
        set => _flipH = value;
    }

    private bool _flipV;

    /// <summary>Mirror the frame vertically (top-bottom).</summary>
    public bool FlipV
    {
        get => _flipV;
        set => _flipV = value;
    }

    private string? _linkUrl;

    /// <summary>Makes the whole frame a clickable weblink. The region is the frame's
    /// outer bounds (<see cref="X"/>/<see cref="Y"/> with size <see cref="FrameSize"/>).</summary>
    public string? LinkUrl
    {
        get => _linkUrl;
        set => _linkUrl = value;
    }

    private string? _linkTarget;

    /// <summary>Makes the whole frame a clickable link to a named destination
    /// inside the document.</summary>
    public string? LinkTarget
    {
        get => _linkTarget;
        set => _linkTarget = value;
    }

    private string? _anchor;

    /// <summary>
    /// Names the <b>whole frame</b> as an anchor point for in-document hyperlinks
    /// (<see cref="ISprungziele.BenanntesZiel"/>). <c>null</c> (the default) exports
    /// no anchor.
    /// </summary>
    public string? Anchor
    {
        get => _anchor;
        set => _anchor = value;
    }

    private string? _frameName;

    /// <summary>Name of this frame; recorded per page in <see cref="EmitLinks"/>.</summary>
    public string? FrameName
    {
        get => _frameName;
        set => _frameName = value;
    }

    private readonly IList<string> _layerNames = new List<string>();

    /// <summary>Layers this frame belongs to.</summary>
    public IList<string> LayerNames => _layerNames;

    private bool _layerSuppressed;

    /// <summary>Whether the frame's layer is suppressed.</summary>
    public bool LayerSuppressed
    {
        get => _layerSuppressed;
        set => _layerSuppressed = value;
    }

    private string? _styleName;

    /// <summary>Paragraph style name.</summary>
    public string? StyleName
    {
        get => _styleName;
        set => _styleName = value;
    }

    private string? _characterStyleName;

    /// <summary>Character style name.</summary>
    public string? CharacterStyleName
    {
        get => _characterStyleName;
        set => _characterStyleName = value;
    }

    private List<IndexMarker>? _indexMarkers;

    /// <summary>Index markers of this frame; created on first access.</summary>
    public IList<IndexMarker> IndexMarkers => _indexMarkers ?? (_indexMarkers = new List<IndexMarker>());

    /// <summary>Whether there are index markers, without creating <see cref="IndexMarkers"/>.</summary>
    public bool HasIndexMarkers => _indexMarkers is { Count: > 0 };

    /// <summary>Adds an index marker to this frame.</summary>
    /// <returns>this frame.</returns>
    public LayoutObject AddIndexEntry(
            string term,
            string? subTerm = null, string? sortKey = null, string? subSortKey = null) {
        IndexMarkers.Add(new IndexMarker(term, subTerm, sortKey, subSortKey, null, null, null));
        return this;
    }

    private string? _outlineTitle;

    /// <summary>
    /// Outline (bookmark) title of this frame; <c>null</c> (the default) records nothing.
    /// </summary>
    public string? OutlineTitle
    {
        get => _outlineTitle;
        set => _outlineTitle = value;
    }

    private int _outlineLevel = 1;

    /// <summary>Outline level, starting at 1.</summary>
    public int OutlineLevel
    {
        get => _outlineLevel;
        set => _outlineLevel = value;
    }

    private string? _crossReferenceName;

    /// <summary>Cross-reference name recorded per page in <see cref="EmitLinks"/>.</summary>
    public string? CrossReferenceName
    {
        get => _crossReferenceName;
        set => _crossReferenceName = value;
    }

    private FootnoteMark? _footnote;

    /// <summary>
    /// Which footnote this layout object hosts; <c>null</c> (the default) hosts nothing.
    /// </summary>
    public FootnoteMark? Footnote
    {
        get => _footnote;
        set => _footnote = value;
    }

    private IReadOnlyList<FootnoteMark>? _footnoteMarks;

    /// <summary>Footnotes of <i>this</i> frame, in text order.</summary>
    public IReadOnlyList<FootnoteMark>? FootnoteMarks {
        get => _footnoteMarks;
        set => _footnoteMarks = value;
    }

    private readonly TextWrapSettings _textWrap = new();
    private FloatSide _floatSide;
    private AnchoredPlacement _anchorPlacement;
    private IReadOnlyList<(double X, double Y)>? _wrapPolygon;

    /// <summary>Text wrap settings of this frame.</summary>
    public TextWrapSettings TextWrap => _textWrap;

    /// <summary>Horizontal float side for anchored frames.</summary>
    public FloatSide Float
    {
        get => _floatSide;
        set => _floatSide = value;
    }

    /// <summary>Placement of an anchored frame.</summary>
    public AnchoredPlacement AnchorPlacement
    {
        get => _anchorPlacement;
        set => _anchorPlacement = value;
    }

    /// <summary>
    /// Bounds of the content within the frame used for the wrap obstacle;
    /// by default the whole frame.
    /// </summary>
    protected virtual (double X, double Y, double Width, double Height) WrapContentBounds() =>
        (0, 0, FrameSize.Width, FrameSize.Height);

    /// <summary>
    /// Wrap obstacle in page coordinates, or <c>null</c> when <see cref="TextWrap"/>
    /// is not active or the bounds are not valid. Outer bounds: <see cref="WrapContentBounds"/>
    /// plus the inset margins of <see cref="TextWrap"/>.
    /// </summary>
    public WrapObstacle? ToWrapObstacle(double originX, double originY) {
        if (!TextWrap.IsActive) {
            return null;
        }

        (double ContentX, double ContentY, double Width, double Height) content = WrapContentBounds();
        // Y grows upward here: bottom is the frame's Y and top is bottom plus height. Example:
        // originX 10, X 20, content (0, 0, 100, 50) gives outer left 30 and right 130. An inset of
        // 5 on every side widens this to 25..135.
        double outerLeft = originX + X + content.ContentX;
        double outerBottom = originY + Y + content.ContentY;
        double outerRight = outerLeft + content.Width;
        double outerTop = outerBottom + content.Height;

        double left = outerLeft - TextWrap.InsetLeft;
        double bottom = outerBottom - TextWrap.InsetBottom;
        double right = outerRight + TextWrap.InsetRight;
        double top = outerTop + TextWrap.InsetTop;

        // Non-finite values or an empty box give no obstacle, rather than one that wraps text
        // around nothing. Negative insets larger than the box also end up here.
        if (double.IsNaN(left) || double.IsNaN(bottom) || double.IsNaN(right) || double.IsNaN(top) ||
            double.IsInfinity(left) || double.IsInfinity(bottom) || double.IsInfinity(right) || double.IsInfinity(top) ||
            right <= left || top <= bottom) {

            return null;
        }

        ContourProfile? profile = null;
        if (TextWrap.Mode == TextWrapMode.Contour) {
            // The contour is built from the box without the insets. The obstacle itself uses the
            // inset box.
            profile = BuildContourProfile(outerLeft, outerBottom, outerRight, outerTop, TextWrap);
            // This flag is written on every call, and reset in the other modes, so a stale
            // fallback from an earlier contour pass never remains.
            TextWrap.ContourFellBackToBoundingBox = profile is null;
        } else {
            TextWrap.ContourFellBackToBoundingBox = false;
        }

        // JumpBelow is passed as a flag; the side and the optional contour are passed as they are.
        return new WrapObstacle(left, bottom, right, top, TextWrap.Side,
                                 TextWrap.Mode == TextWrapMode.JumpBelow, profile);
    }

    /// <summary>
    /// Contour profile in page coordinates for <see cref="TextWrapMode.Contour"/>,
    /// built from <see cref="WrapPolygon"/>. No polygon → <c>null</c>.
    /// </summary>
    protected virtual ContourProfile? BuildContourProfile(double boxLeft, double boxBottom,
                                                          double boxRight, double boxTop,
                                                          TextWrapSettings wrap) {
        IReadOnlyList<(double X, double Y)>? poly = WrapPolygon;
        // Without a polygon the contour mode still yields a rectangular obstacle, and
        // ContourFellBackToBoundingBox records that.
        return poly is null
            ? null
            : ContourProfile.FromPolygon(poly, boxLeft, boxBottom, boxRight, boxTop, wrap);
    }

    /// <summary>Contour polygon for text wrap.</summary>
    public IReadOnlyList<(double X, double Y)>? WrapPolygon
    {
        get => _wrapPolygon;
        set => _wrapPolygon = value;
    }

    private double _opacity = 1.0;
    private string? _blendMode;
    private GroupResizeBehavior _groupResize;
    private TableShadow? _dropShadow;
    private InnerShadowEffect? _innerShadow;
    private GlowEffect? _glow;
    private BevelEmbossEffect? _bevel;
    private SatinEffect? _satin;
    private FeatherEffect? _feather;

    /// <summary>Opacity of the frame; 1 is opaque.</summary>
    public double Opacity
    {
        get => _opacity;
        set => _opacity = value;
    }

    /// <summary>Blend mode name.</summary>
    public string? BlendMode
    {
        get => _blendMode;
        set => _blendMode = value;
    }

    /// <summary>Resize behavior when the frame is part of a group.</summary>
    public GroupResizeBehavior GroupResize
    {
        get => _groupResize;
        set => _groupResize = value;
    }

    /// <summary>Drop shadow of the frame.</summary>
    public TableShadow? DropShadow
    {
        get => _dropShadow;
        set => _dropShadow = value;
    }

    /// <summary>Rotates and optionally mirrors the canvas around this object's pivot.</summary>
    protected void ApplyObjectTransform(IZeichenflaeche canvas, double rotation, double centerX, double centerY) {
        // Rotation is applied before mirroring, both around the same pivot. Swapping the two calls
        // changes the result whenever both are set.
        if (rotation != 0) {
            canvas.RotateAround(rotation, centerX, centerY);
        }

        if (FlipH || FlipV) {
            canvas.MirrorAround(FlipH, FlipV, centerX, centerY);
        }
    }

    /// <summary>Draws the <see cref="DropShadow"/> behind a flat rectangle.</summary>
    protected void DrawDropShadow(IZeichenflaeche canvas,
                                  double absX, double absY, double width, double height) {
        TableShadow? shadow = DropShadow;
        // Nothing to draw without a shadow or with invalid geometry.
        if (shadow is null || !double.IsFinite(absX) || !double.IsFinite(absY)
            || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) {
            return;
        }

        TableFrame.DrawShadowRect(canvas, shadow, absX, absY, width, height, null);
    }

    /// <summary>Inner shadow, drawn by <see cref="DrawFrontEffects"/>.</summary>
    public InnerShadowEffect? InnerShadow
    {
        get => _innerShadow;
        set => _innerShadow = value;
    }

    /// <summary>Glow or inner glow, depending on <see cref="GlowEffect.Inner"/>.</summary>
    public GlowEffect? Glow
    {
        get => _glow;
        set => _glow = value;
    }

    /// <summary>Bevel and emboss, drawn as two inner effects offset by
    /// <c>Depth·(cos, sin)</c> of the light angle.</summary>
    public BevelEmbossEffect? Bevel
    {
        get => _bevel;
        set => _bevel = value;
    }

    /// <summary>Satin effect.</summary>
    public SatinEffect? Satin
    {
        get => _satin;
        set => _satin = value;
    }

    /// <summary>Feathered edges, applied by <see cref="DrawFeathered"/>.</summary>
    public FeatherEffect? Feather
    {
        get => _feather;
        set => _feather = value;
    }

    /// <summary>Draws an outer <see cref="Glow"/> behind the frame, as a shadow
    /// without offset.</summary>
    protected void DrawGlowBehind(IZeichenflaeche canvas,
                                  double absX, double absY, double width, double height) {
        GlowEffect? glow = Glow;
        if (glow is null || glow.Inner || !double.IsFinite(absX) || !double.IsFinite(absY) ||
            !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) {
            return;
        }

        // An outer glow is a shadow with zero offset: the glow radius takes the place of the blur.
        TableFrame.DrawShadowRect(canvas, new TableShadow(0, 0, glow.Color, glow.Opacity, glow.Radius),
                                  absX, absY, width, height, null);
    }

    /// <summary>Draws the inner effects in order: inner shadow, inner glow, bevel, satin.</summary>
    protected void DrawFrontEffects(IZeichenflaeche canvas,
                                    double absX, double absY, double width, double height) {
        // One geometry check guards all inner effects. A frame with invalid bounds draws none of
        // them.
        if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(width) ||
            !double.IsFinite(height) || width <= 0 || height <= 0) {
            return;
        }

        // The effects are drawn in this order, so each later one lies on top of the earlier ones.
        if (InnerShadow is { } innerShadow) {
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height,
                                        innerShadow.OffsetX, innerShadow.OffsetY,
                                        innerShadow.Blur, innerShadow.Opacity, innerShadow.Color);
        }

        // Inner glow has no offset.
        if (Glow is { Inner: true } innerGlow) {
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height,
                                        0, 0, innerGlow.Radius, innerGlow.Opacity, innerGlow.Color);
        }

        if (Bevel is { } bevel) {
            // The light angle is in degrees. Example: angle 45 and depth 4 give an offset of about
            // (2.83, 2.83). The highlight is drawn at +offset and the shadow at −offset.
            double radians = bevel.Angle * Math.PI / 180.0;
            double offX = bevel.Depth * Math.Cos(radians);
            double offY = bevel.Depth * Math.Sin(radians);
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height,
                                        offX, offY, bevel.Blur, bevel.Opacity, bevel.HighlightColor);
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height,
                                        -offX, -offY, bevel.Blur, bevel.Opacity, bevel.ShadowColor);
        }

        if (Satin is { } satin) {
            TableFrame.DrawInnerEffect(canvas, absX, absY, width, height,
                                        satin.OffsetX, satin.OffsetY, satin.Blur, satin.Opacity, satin.Color);
        }
    }

    /// <summary>Draws <paramref name="drawContent"/> under a soft mask that fades its edges
    /// when <see cref="Feather"/> is set; otherwise draws it directly.</summary>
    protected void DrawFeathered(IZeichenflaeche canvas,
                                 double absX, double absY, double width, double height,
                                 Action<double, double> drawContent) {
        ArgumentNullException.ThrowIfNull(drawContent);
        FeatherEffect? feather = Feather;
        // The negated comparison also catches a NaN radius. Every rejected case still draws the
        // content, only unmasked.
        if (feather is null || !(feather.Radius > 0) || !double.IsFinite(absX) || !double.IsFinite(absY) ||
            !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) {
            drawContent(absX, absY);
            return;
        }

        // The mask is built in local coordinates (0..width, 0..height). The canvas is therefore
        // moved to the frame first, and the content is drawn at 0,0 instead of absX/absY.
        canvas.Save();
        canvas.Translate(absX, absY);
        canvas.SetSoftMask(BlurMask(feather, width, height));
        drawContent(0, 0);
        // The mask is cleared before Restore so it never leaks into later drawing on the same
        // canvas.
        canvas.ClearSoftMask();
        canvas.Restore();
    }

    /// <summary>Luminosity mask of nested rectangles, each step inset further and
    /// lighter, up to half the smaller side.</summary>
    private static SoftMask BlurMask(FeatherEffect feather, double width, double height) {
        // The fade width is capped at half the smaller side, so the insets never cross the middle.
        // Example: width 100, height 40, radius 30 gives feathering 20. With 4 steps the insets
        // are 0, 5, 10, 15, 20 and the grays 0, 0.25, 0.5, 0.75, 1.
        double feathering = Math.Min(feather.Radius, Math.Min(width, height) / 2.0);
        int steps = feather.Steps;
        return SoftMask.Luminosity(width, height, cell => {
            for (int n = 0; n <= steps; n++) {
                double inset = feathering * n / steps;
                double gray = (double)n / steps;
                double w = width - 2.0 * inset;
                double h = height - 2.0 * inset;
                // The innermost rectangle can collapse. In the example above, inset 20 leaves a
                // height of 40 − 40 = 0, so that step is skipped.
                if (w <= 0 || h <= 0) {
                    continue;
                }

                // Later rectangles are smaller and lighter and are painted over the earlier ones.
                // The edge therefore stays darkest, which is the most transparent part of a
                // luminosity mask, and the centre is the most opaque.
                cell.SetFillGray(gray).Rectangle(inset, inset, w, h).Fill();
            }
        });
    }

    private readonly OverflowMarker _overflow = new();

    /// <summary>Overflow state of this frame.</summary>
    public OverflowMarker Overflow => _overflow;

    private LayoutObject? _linkNext;

    /// <summary>Next frame in the thread, set by <see cref="LinkTo"/>.</summary>
    public LayoutObject? LinkNext
    {
        get => _linkNext;
        private set => _linkNext = value;
    }

    /// <summary>Whether another frame links to this one.</summary>
    public bool _isLinkTarget;

    private bool _keepTogether;
    private bool _keepWithNext;
    private double? _abstandDanach;
    private bool _pageFloatTop;
    private bool _pageFloatBottom;

    /// <summary>Keep the frame together on one page.</summary>
    public bool KeepTogether
    {
        get => _keepTogether;
        set => _keepTogether = value;
    }

    /// <summary>Keep the frame on the same page as the next one.</summary>
    public bool KeepWithNext
    {
        get => _keepWithNext;
        set => _keepWithNext = value;
    }

    /// <summary>Space after the frame, or <c>null</c> for the default.</summary>
    public double? AbstandDanach
    {
        get => _abstandDanach;
        set => _abstandDanach = value;
    }

    /// <summary>Float the frame to the top of the page.</summary>
    public bool PageFloatTop
    {
        get => _pageFloatTop;
        set => _pageFloatTop = value;
    }

    /// <summary>Float the frame to the bottom of the page.</summary>
    public bool PageFloatBottom
    {
        get => _pageFloatBottom;
        set => _pageFloatBottom = value;
    }

    /// <summary>Links <paramref name="next"/> as the following frame of this one.</summary>
    /// <returns><paramref name="next"/>.</returns>
    public LayoutObject LinkTo(LayoutObject next) {
        ArgumentNullException.ThrowIfNull(next);
        if (ReferenceEquals(next, this)) {
            throw new ArgumentException("A frame cannot be linked to itself.", nameof(next));
        }

        if (LinkNext is not null) {
            throw new ArgumentException("This frame already has a following frame.", nameof(next));
        }

        // A frame has at most one predecessor and at most one successor, so threads stay simple
        // chains.
        if (next._isLinkTarget) {
            throw new ArgumentException("The frame is already linked from another frame.", nameof(next));
        }

        // This walks the thread forward from next. If this frame is reachable, linking would close
        // a loop. LinkTo never allows a cycle, so the walk always ends at the last frame of the
        // thread.
        for (LayoutObject? current = next.LinkNext; current is not null; current = current.LinkNext) {
            if (ReferenceEquals(current, this)) {
                throw new ArgumentException("The link would create a cycle.", nameof(next));
            }
        }

        LinkNext = next;
        // LinkNext and _isLinkTarget are always set together. Unlink clears them together to keep
        // both sides consistent.
        next._isLinkTarget = true;
        return next;
    }

    /// <summary>Removes the link to the following frame.</summary>
    /// <returns><c>true</c> if there was a link.</returns>
    public bool Unlink() {
        if (LinkNext is null) {
            return false;
        }

        // The flag on the old successor must be cleared before the reference is dropped, so that
        // frame can be linked again elsewhere.
        LinkNext._isLinkTarget = false;
        LinkNext = null;
        return true;
    }

    private StructureTag? _structureRole;
    private VisioShapeInfo? _visioInfo;
    private IdmlObjectInfo? _idmlInfo;
    private PptxShapeInfo? _pptxInfo;
    private string? _structureAltText;
    private string? _structureActualText;

    /// <summary>Structure role for tagged output.</summary>
    public StructureTag? StructureRole
    {
        get => _structureRole;
        set => _structureRole = value;
    }

    /// <summary>Source data from a Visio shape.</summary>
    public VisioShapeInfo? VisioInfo
    {
        get => _visioInfo;
        set => _visioInfo = value;
    }

    /// <summary>Source data from an IDML object.</summary>
    public IdmlObjectInfo? IdmlInfo
    {
        get => _idmlInfo;
        set => _idmlInfo = value;
    }

    /// <summary>Source data from a PPTX shape.</summary>
    public PptxShapeInfo? PptxInfo
    {
        get => _pptxInfo;
        set => _pptxInfo = value;
    }

    /// <summary>Alternative text for tagged output.</summary>
    public string? StructureAltText
    {
        get => _structureAltText;
        set => _structureAltText = value;
    }

    /// <summary>Actual text for tagged output.</summary>
    public string? StructureActualText
    {
        get => _structureActualText;
        set => _structureActualText = value;
    }

    /// <summary>Draws the object inside a marked-content sequence and registers it on
    /// <paramref name="element"/>.</summary>
    public virtual void DrawTagged(IZeichenflaeche canvas, double originX, double originY,
                                   StructureElement element, int pageIndex) {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(element);
        // The marked-content id is valid only for this page's content stream, so it is registered
        // together with pageIndex.
        int markedContentId = canvas.BeginMarkedContent(element.Tag);
        Draw(canvas, originX, originY);
        canvas.EndMarkedContent();
        element.AddMarkedContent(pageIndex, markedContentId);
    }

    /// <summary>Returns a copy with bindings resolved; by default a plain clone.</summary>
    public virtual LayoutObject ResolveBindings(Func<string, string> substitute) {
        // The base implementation ignores substitute. Only overrides resolve bindings.
        return Clone();
    }

    /// <summary>Copies the base settings of this object onto <paramref name="clone"/>.</summary>
    protected void CopyBaseTo(LayoutObject clone) {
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
        // Layers are appended, not replaced, so any layers the clone already holds are kept.
        foreach (string layer in LayerNames) {
            clone.LayerNames.Add(layer);
        }

        IdmlObjectInfo? idml = IdmlInfo;
        if (idml is not null) {
            // IdmlInfo gets a new instance with its own condition list. Changes to the clone's
            // conditions therefore do not reach the source.
            IdmlObjectInfo idmlCopy = new IdmlObjectInfo {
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
        // TextWrap is a read-only instance per object, so its settings are copied one by one
        // instead of sharing the instance.
        clone.TextWrap.Mode = TextWrap.Mode;
        clone.TextWrap.Side = TextWrap.Side;
        clone.TextWrap.InsetTop = TextWrap.InsetTop;
        clone.TextWrap.InsetRight = TextWrap.InsetRight;
        clone.TextWrap.InsetBottom = TextWrap.InsetBottom;
        clone.TextWrap.InsetLeft = TextWrap.InsetLeft;

        // The private field is read so an empty source never allocates its list. The clone's list
        // is created only when there are markers to copy.
        List<IndexMarker>? markers = _indexMarkers;
        if (markers is not null && markers.Count > 0) {
            foreach (IndexMarker marker in markers) {
                // The thread link is not copied, so a clone always starts outside any thread.
                clone.IndexMarkers.Add(marker);
            }
        }
    }

    /// <summary>Creates a deep copy of this object.</summary>
    public abstract LayoutObject Clone();

    /// <summary>
    /// Protected default constructor.
    /// </summary>
    protected LayoutObject() {
    }

    /// <summary>Upper limit for nesting depth in recursive layout passes.</summary>
    protected const int LayoutRecursionLimit = 64;

    /// <summary>
    /// Each thread has its own counter, so layout passes running on different threads never add to
    /// each other's depth. The counter starts at 0 on every thread.
    /// </summary>
    [ThreadStatic]
    private static int _layoutRecursionDepth;

    /// <summary>Enters one level of layout recursion; dispose the result to leave it.</summary>
    /// <exception cref="InvalidOperationException">The nesting exceeds <see cref="LayoutRecursionLimit"/>.</exception>
    protected static IDisposable EnterLayoutRecursion() {
        // The depth is raised before the check and lowered again when the check fails. The caller
        // then gets no scope to dispose, so the counter stays balanced. With the limit of 64, the
        // 65th nested entry throws.
        _layoutRecursionDepth++;
        if (_layoutRecursionDepth > LayoutRecursionLimit) {
            _layoutRecursionDepth--;
            throw new InvalidOperationException(
                $"Layout nesting exceeds {LayoutRecursionLimit} levels; the object tree may contain a cycle.");
        }

        return new RecursionScope();
    }

    /// <summary>
    /// Each scope returned by EnterLayoutRecursion must be disposed exactly once, in nested order,
    /// or the depth drifts for the rest of that thread's layout.
    /// </summary>
    private readonly struct RecursionScope : IDisposable
    {
        public void Dispose() {
            _layoutRecursionDepth--;
        }
    }

    /// <summary>
    /// Layout operation: measures the object within <paramref name="available"/>.
    /// </summary>
    /// <param name="available">Space available to the object.</param>
    /// <returns>Measurement result of this pass.</returns>
    public abstract LayoutResult Layout(Size available);

    /// <summary>
    /// Painting operation: draws the content on <paramref name="canvas"/> at
    /// (<paramref name="originX"/>, <paramref name="originY"/>).
    /// </summary>
    public abstract void Draw(IZeichenflaeche canvas, double originX, double originY);

    /// <summary>Child objects; by default none.</summary>
    public virtual IEnumerable<LayoutObject> Children => System.Array.Empty<LayoutObject>();

    /// <summary>Records index, outline, heading, cross-reference, frame name and footnote
    /// entries on the given collectors, then adds the frame's links and its anchor.</summary>
    public virtual void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex,
                                  double originX, double originY, DrawCollectors? collectors = null) {
        IndexCollector? indexCollector = collectors?.Index;
        if (indexCollector is not null) {
            List<IndexMarker>? markers = _indexMarkers;
            if (markers is not null && markers.Count > 0) {
                foreach (IndexMarker marker in markers) {
                    // Every marker is recorded for its page, including repeats of the same term on
                    // the same frame.
                    indexCollector.Record(marker, pageIndex);
                    // The first place of a term gets a named destination at the frame's upper edge.
                    if (indexCollector.AutoLink && indexCollector.TryClaimAnchor(marker.Term)) {
                        // The upper edge is Y plus height because Y grows upward. A non-finite
                        // position skips only the destination; the marker stays recorded.
                        double autoX = originX + X;
                        double autoY = originY + Y + FrameSize.Height;
                        if (double.IsFinite(autoX) && double.IsFinite(autoY)) {
                            ziele.BenanntesZiel(IndexAnchorNaming.For(marker.Term), pageIndex, autoX, autoY);
                        }
                    }
                }
            }

        }

        OutlineCollector? outlineCollector = collectors?.Outline;
        if (outlineCollector is not null) {
            string? outline = OutlineTitle;
            if (outline is { Length: > 0 }) {
                double ox = originX + X;
                double oy = originY + Y + FrameSize.Height;
                // Unlike index anchors, an outline entry is always recorded; a non-finite
                // coordinate is replaced by 0.
                outlineCollector.Record(outline, OutlineLevel, pageIndex,
                                        double.IsFinite(ox) ? ox : 0,
                                        double.IsFinite(oy) ? oy : 0);
            }
        }

        HeadingPageCollector? headingPages = collectors?.HeadingPages;
        if (headingPages is not null) {
            string? outline = OutlineTitle;
            if (outline is { Length: > 0 }) {
                // Heading pages need only the page, so the position is always 0,0.
                headingPages.Record(outline, OutlineLevel, pageIndex, 0, 0);
            }
        }

        CrossReferenceCollector? crossReferences = collectors?.CrossReferences;
        if (crossReferences is not null) {
            string? showing = CrossReferenceName;
            if (showing is { Length: > 0 }) {
                crossReferences.Record(showing, pageIndex);
            }
        }

        FrameNameCollector? frameNames = collectors?.FramePages;
        if (frameNames is not null) {
            string? named = FrameName;
            if (named is { Length: > 0 }) {
                frameNames.Record(named, pageIndex);
            }
        }

        FootnoteCollector? footnoteCollector = collectors?.Footnotes;
        if (footnoteCollector is not null) {
            FootnoteMark? mark = Footnote;
            if (mark is not null) {
                // The single Footnote and the list in FootnoteMarks are both recorded, in that
                // order. A mark present in both is recorded twice.
                footnoteCollector.Record(pageIndex, mark.Value);
            }

            IReadOnlyList<FootnoteMark>? plural = FootnoteMarks;
            if (plural is not null) {
                foreach (FootnoteMark additional in plural) {
                    footnoteCollector.Record(pageIndex, additional);
                }
            }
        }

        // All collectors above run whether or not the frame has a link or an anchor. This return
        // only ends the link part.
        if (LinkUrl is null && LinkTarget is null && Anchor is null) {
            return;
        }

        double linkX = originX + X;
        double linkY = originY + Y;
        // The link region is the whole frame. If any part of it is not finite, no link and no
        // anchor is emitted.
        if (!double.IsFinite(linkX) || !double.IsFinite(linkY) ||
            !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height)) {
            return;
        }

        // A frame with both LinkUrl and LinkTarget gets two overlapping link regions.
        if (LinkUrl is not null) {
            canvas.AddLink(linkX, linkY, FrameSize.Width, FrameSize.Height,
                           new UriLinkAction(LinkUrl));
        }

        if (LinkTarget is not null) {
            canvas.AddLink(linkX, linkY, FrameSize.Width, FrameSize.Height,
                           new GoToLinkAction(LinkTarget));
        }

        if (Anchor is not null) {
            // The anchor points at the frame's upper edge, the same place the index and outline
            // entries use.
            ziele.BenanntesZiel(Anchor, pageIndex, linkX, linkY + FrameSize.Height);
        }
    }
}
