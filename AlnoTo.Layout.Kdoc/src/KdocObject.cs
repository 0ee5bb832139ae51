using AlnoTo.Fonts;
using AlnoTo.Grafik;
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// A node of a .kdoc tree. <see cref="Kind"/> picks the primitive; unused members are
/// simply ignored.
/// </summary>
public sealed class KdocObject
{
    /// <summary>What to draw.</summary>
    public KdocObjectKind Kind { get; set; }

    /// <summary>The master (stencil) name backing this node, or <c>null</c> for none.</summary>
    public string ArtName { get; set; }

    /// <summary>The node's embedded payload object, or <c>null</c>.</summary>
    public object Nutzlast { get; set; }

    /// <summary>The node's Visio metadata, or <c>null</c>.</summary>
    public KdocVisioInfo VisioInfo { get; set; }

    /// <summary>The node's InDesign metadata, or <c>null</c>.</summary>
    public KdocIdmlObjectInfo IdmlInfo { get; set; }

    /// <summary>The node's PowerPoint metadata, or <c>null</c>.</summary>
    public KdocPptxShapeInfo PptxInfo { get; set; }

    /// <summary>Left edge.</summary>
    public double X { get; set; }

    /// <summary>Bottom edge.</summary>
    public double Y { get; set; }

    /// <summary>Width of the bounding box.</summary>
    public double Width { get; set; }

    /// <summary>Height of the bounding box.</summary>
    public double Height { get; set; }

    /// <summary>How <see cref="Width"/>/<see cref="Height"/> are turned into a drawing region.</summary>
    public SizingMode Sizing { get; set; } = SizingMode.Fixed;

    /// <summary>Rotation in degrees.</summary>
    public double Rotation { get; set; }

    /// <summary>True to flip the node's own drawing horizontally.</summary>
    public bool FlipH { get; set; }

    /// <summary>True to flip the node's own drawing vertically.</summary>
    public bool FlipV { get; set; }

    /// <summary>Opacity (0..1) of the node's whole drawing. Defaults to 1 (fully opaque).</summary>
    public double Opacity { get; set; } = 1d;

    /// <summary>The node's blend-mode name. Left unset (<c>null</c>) by default.</summary>
    public string BlendMode { get; set; }

    /// <summary>How a group node's children react when the group is resized.</summary>
    public GroupResizeBehavior GroupResize { get; set; }

    /// <summary>Layer names this node's whole drawing belongs to.</summary>
    public List<string> LayerNames { get; } = new();

    /// <summary>Drop shadow drawn behind the node's own drawing. Unset by default.</summary>
    public KdocShadow DropShadow { get; set; }

    /// <summary>Inner shadow drawn inside the node's own shape. Unset by default.</summary>
    public InnerShadowEffect InnerShadow { get; set; }

    /// <summary>Glow drawn around the node's own drawing. Unset by default.</summary>
    public GlowEffect Glow { get; set; }

    /// <summary>Bevel/emboss lighting effect. Unset by default.</summary>
    public BevelEmbossEffect Bevel { get; set; }

    /// <summary>Satin lighting effect. Unset by default.</summary>
    public SatinEffect Satin { get; set; }

    /// <summary>Feather (soft-edged crop) effect. Unset by default.</summary>
    public FeatherEffect Feather { get; set; }

    /// <summary>An external hyperlink URL the node's whole drawing is clickable as. Unset by default.</summary>
    public string LinkUrl { get; set; }

    /// <summary>An intra-document hyperlink target name. Unset by default.</summary>
    public string LinkTarget { get; set; }

    /// <summary>A named marker this node defines. Unset by default.</summary>
    public string Anchor { get; set; }

    /// <summary>A name for this node – unset (<c>null</c>) by default.</summary>
    public string Name { get; set; }

    /// <summary>The name of the node the content flows on to. Unset by default.</summary>
    public string LinkNext { get; set; }

    /// <summary>The paragraph style name. Unset by default.</summary>
    public string StyleName { get; set; }

    /// <summary>The character style name. Unset by default.</summary>
    public string CharacterStyleName { get; set; }

    /// <summary>Index markers attached to this node.</summary>
    public List<KdocIndexMarker> IndexMarkers { get; set; }

    /// <summary>Nested content of this node.</summary>
    public KdocObject Content { get; set; }

    /// <summary>Alternative text for assistive technology. Unset (<c>null</c>) by default.</summary>
    public string AltText { get; set; }

    /// <summary>Replacement text for assistive technology/copy-paste. Unset (<c>null</c>) by
    /// default.</summary>
    public string ActualText { get; set; }

    /// <summary>The semantic role of this object's content. Unset (<c>null</c>) by default.</summary>
    public StructureTag? StructureRole { get; set; }

    /// <summary>This item's own text-wrap (runaround) mode.</summary>
    public KdocTextWrap TextWrap { get; set; }

    /// <summary>A named placement for this item itself.</summary>
    public KdocAnchor AnchorPlacement { get; set; }

    /// <summary>The polygon this item's own content wraps text around, or <c>null</c>.</summary>
    public IReadOnlyList<double> WrapPolygon { get; set; }

    /// <summary>This item's own line-numbering flag.</summary>
    public bool LineNumbered { get; set; }

    /// <summary>This item's own footnote list, item number/footnote story pairs in document order.</summary>
    public List<(int ItemNumber, string Story)> Footnotes { get; set; }

    /// <summary>This item's own outline bookmark title, <c>null</c> being the unset default.</summary>
    public string OutlineTitle { get; set; }

    /// <summary>This item's own outline bookmark nesting level (1-based), <c>1</c> being
    /// the unset default.</summary>
    public int OutlineLevel { get; set; } = 1;

    /// <summary>This item's own cross-reference handle name, <c>null</c> being the unset default.</summary>
    public string CrossReferenceName { get; set; }

    /// <summary>Float side of this item.</summary>
    public FloatSide Float { get; set; }

    /// <summary>This item's own hyphenation flag; <c>null</c> means no explicit choice.</summary>
    public bool? HyphenationEnabled { get; set; }

    /// <summary>Language code (e.g. <c>"en"</c>, <c>"de-DE"</c>) used for hyphenation, or <c>null</c>.</summary>
    public string HyphenationLanguage { get; set; }

    /// <summary>This item's own text-container padding.</summary>
    public IReadOnlyList<double> TextPadding { get; set; }

    /// <summary>Vertical placement of a text block inside its own box; <c>null</c> when unset.</summary>
    public VerticalAlignment? TextVerticalAlignment { get; set; }

    /// <summary>Plain text content.</summary>
    public string Text { get; set; }

    /// <summary>Styled text runs.</summary>
    public List<KdocRun> Runs { get; set; }

    /// <summary>Text style; 12 pt by default.</summary>
    public TextStyle Style { get; set; } = new TextStyle(default(StandardFont), 12d, null, default(TextAlignment), 0d, 0d, null, null);

    /// <summary>Shape kind.</summary>
    public ShapeKind Shape { get; set; }

    /// <summary>Shape points.</summary>
    public IReadOnlyList<double> Points { get; set; }

    /// <summary>True when the shape is closed; default true.</summary>
    public bool ShapeClosed { get; set; } = true;

    /// <summary>Path segments of the shape.</summary>
    public IReadOnlyList<ShapePathSegment> PathSegments { get; set; }

    /// <summary>True to fill with the even-odd rule.</summary>
    public bool EvenOdd { get; set; }

    /// <summary>Fill opacity (0..1); default 1.</summary>
    public double FillOpacity { get; set; } = 1d;

    /// <summary>Stroke opacity (0..1); default 1.</summary>
    public double StrokeOpacity { get; set; } = 1d;

    /// <summary>Fill hatch.</summary>
    public ShapeHatch FillHatch { get; set; }

    /// <summary>Fill color components.</summary>
    public IReadOnlyList<double> FillColor { get; set; }

    /// <summary>Color space of <see cref="FillColor"/>.</summary>
    public KdocColorSpace FillColorSpace { get; set; }

    /// <summary>Fill tints.</summary>
    public IReadOnlyList<double> FillTints { get; set; }

    /// <summary>Stroke tints.</summary>
    public IReadOnlyList<double> StrokeTints { get; set; }

    /// <summary>Color space of <see cref="StrokeColor"/>.</summary>
    public KdocColorSpace StrokeColorSpace { get; set; }

    /// <summary>Fill gradient.</summary>
    public KdocGradient FillGradient { get; set; }

    /// <summary>True to draw the drop shadow of the outline.</summary>
    public bool DropShadowOutline { get; set; }

    /// <summary>Stroke color components.</summary>
    public IReadOnlyList<double> StrokeColor { get; set; }

    /// <summary>Stroke width; default 1.</summary>
    public double LineWidth { get; set; } = 1d;

    /// <summary>Stroke dash style.</summary>
    public TableLineDash Dash { get; set; }

    /// <summary>Stroke line cap.</summary>
    public AlnoTo.Grafik.LineCap LineCap { get; set; }

    /// <summary>Stroke line join.</summary>
    public AlnoTo.Grafik.LineJoin LineJoin { get; set; }

    /// <summary>Custom dash lengths.</summary>
    public IReadOnlyList<double> DashLengths { get; set; }

    /// <summary>Line end at the start.</summary>
    public LineEnd? StartLineEnd { get; set; }

    /// <summary>Line end at the end.</summary>
    public LineEnd? EndLineEnd { get; set; }

    /// <summary>Contours of the shape.</summary>
    public List<IReadOnlyList<double>> Contours { get; set; }

    /// <summary>Stroke bands.</summary>
    public IReadOnlyList<double> StrokeBands { get; set; }

    /// <summary>Fill tiling pattern.</summary>
    public KdocTilingPattern FillPattern { get; set; }

    /// <summary>Clip shape.</summary>
    public ClipShape ShapeClipPath { get; set; }

    /// <summary>Fill mesh shading.</summary>
    public KdocMeshShading FillMeshShading { get; set; }

    /// <summary>Fill image.</summary>
    public KdocImageFill FillImage { get; set; }

    /// <summary>True to overprint the fill.</summary>
    public bool FillOverprint { get; set; }

    /// <summary>True to overprint the stroke.</summary>
    public bool StrokeOverprint { get; set; }

    /// <summary>Connector source node name.</summary>
    public string SourceName { get; set; }

    /// <summary>Connector target node name.</summary>
    public string TargetName { get; set; }

    /// <summary>Connector glue point at the source.</summary>
    public GluePoint SourceGlue { get; set; }

    /// <summary>Connector glue point at the target.</summary>
    public GluePoint TargetGlue { get; set; }

    /// <summary>Connector routing.</summary>
    public ConnectorRouting Routing { get; set; }

    /// <summary>Connector gap.</summary>
    public double Gap { get; set; }

    /// <summary>True to draw an arrow at the target; default true.</summary>
    public bool ArrowAtTarget { get; set; } = true;

    /// <summary>True to draw an arrow at the source.</summary>
    public bool ArrowAtSource { get; set; }

    /// <summary>Arrow size; default 8.</summary>
    public double ArrowSize { get; set; } = 8d;

    /// <summary>Image source.</summary>
    public string Source { get; set; }

    /// <summary>How the image fits its box.</summary>
    public ImageFit Fit { get; set; } = ImageFit.Contain;

    /// <summary>Image alignment in its box.</summary>
    public ImageAnchor Alignment { get; set; } = ImageAnchor.Center;

    /// <summary>Crop scale.</summary>
    public double CropScale { get; set; }

    /// <summary>Crop offset X.</summary>
    public double CropOffsetX { get; set; }

    /// <summary>Crop offset Y.</summary>
    public double CropOffsetY { get; set; }

    /// <summary>Format string.</summary>
    public string Format { get; set; }

    /// <summary>Table content.</summary>
    public KdocTable Table { get; set; }

    /// <summary>List content.</summary>
    public KdocList List { get; set; }

    /// <summary>Child items.</summary>
    public List<KdocObject> Items { get; set; }

    /// <summary>Box settings.</summary>
    public KdocBox Box { get; set; }

    /// <summary>Flex settings.</summary>
    public KdocFlex Flex { get; set; }

    /// <summary>Grid settings.</summary>
    public KdocGrid Grid { get; set; }

    /// <summary>Drop cap settings.</summary>
    public KdocDropCap DropCap { get; set; }

    /// <summary>Column settings.</summary>
    public KdocColumns Columns { get; set; }

    /// <summary>Direction flag; <c>null</c> when unset.</summary>
    public bool? Clockwise { get; set; }

    /// <summary>Chart content.</summary>
    public KdocChart Chart { get; set; }

    /// <summary>Text path settings.</summary>
    public KdocTextPath TextPath { get; set; }

    /// <summary>Template name.</summary>
    public string TemplateName { get; set; }

    /// <summary>Template arguments.</summary>
    public IReadOnlyDictionary<string, string> Arguments { get; set; }

    /// <summary>Visibility; <c>null</c> when unset.</summary>
    public bool? Visible { get; set; }

    /// <summary>Single layer name.</summary>
    public string LayerName { get; set; }

    /// <summary>True to keep the node together.</summary>
    public bool KeepTogether { get; set; }

    /// <summary>True to keep the node with the next one.</summary>
    public bool KeepWithNext { get; set; }

    /// <summary>True to break before the node.</summary>
    public bool BreakBefore { get; set; }

    /// <summary>True to break after the node.</summary>
    public bool BreakAfter { get; set; }

    /// <summary>Minimum number of lines kept together.</summary>
    public int MinLinesTogether { get; set; }

    /// <summary>Line spacing.</summary>
    public LineSpacing LineSpacing { get; set; }
}
