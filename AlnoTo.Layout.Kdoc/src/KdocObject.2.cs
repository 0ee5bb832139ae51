/*
 * One mutable class describes an object of any Kind. It gathers box geometry, effects, links, text
 * style, image crop and fit, fills and strokes, connector ends and arrows, shape geometry, nested
 * layout blocks such as boxes, tables and charts, and pagination flags. Objects nest through Items
 * and Content. By default an object is fully opaque and auto-sized, has a line width of 1, sets
 * only ArrowAtTarget, and uses a style built from Helvetica and 12.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Kdoc;

public sealed class KdocObject
{
  public KdocObjectKind Kind { get; set; }

  public string? ArtName { get; set; }

  /// <summary>
  /// An untyped object slot, so callers must cast it back to whatever type they stored.
  /// </summary>
  public object? Nutzlast { get; set; }

  public SizingMode Sizing { get; set; } = SizingMode.Auto;
  /// <summary>0 = transparent … 1 = opaque (default).</summary>
  public double Opacity { get; set; } = 1;
  /// <summary>
  /// LayerNames is a get-only list that starts empty, while LayerName below holds a single name.
  /// </summary>
  public List<string> LayerNames { get; } = new();
  public KdocVisioInfo? VisioInfo { get; set; }
  public KdocIdmlObjectInfo? IdmlInfo { get; set; }
  public KdocPptxShapeInfo? PptxInfo { get; set; }

  // ---- Box geometry ----
  public double X { get; set; }
  public double Y { get; set; }
  public double Width { get; set; }
  public double Height { get; set; }
  /// <summary>
  /// Nullable, so visibility can stay unset as well as be true or false.
  /// </summary>
  public bool? Visible { get; set; }
  public string? LayerName { get; set; }
  /// <summary>Clockwise rotation in degrees.</summary>
  public double Rotation { get; set; }
  /// <summary>Horizontal mirror.</summary>
  public bool FlipH { get; set; }
  /// <summary>Vertical mirror.</summary>
  public bool FlipV { get; set; }
  public string? BlendMode { get; set; }
  public GroupResizeBehavior GroupResize { get; set; }
  /// <summary>
  /// DropShadow is declared nullable, while the effect properties after it carry no nullable
  /// marker.
  /// </summary>
  public KdocShadow? DropShadow { get; set; }
  public InnerShadowEffect InnerShadow { get; set; }
  public GlowEffect Glow { get; set; }
  public BevelEmbossEffect Bevel { get; set; }
  public SatinEffect Satin { get; set; }
  public FeatherEffect Feather { get; set; }
  public string? LinkUrl { get; set; }
  public string? LinkTarget { get; set; }
  public string? LinkNext { get; set; }
  public string? Anchor { get; set; }
  public string? Name { get; set; }
  /// <summary>
  /// The initializer runs for each new object, so every object starts with its own TextStyle
  /// instance.
  /// </summary>
  public TextStyle Style { get; set; } = new(StandardFont.Helvetica, 12);
  public string? StyleName { get; set; }
  public string? CharacterStyleName { get; set; }
  public List<KdocIndexMarker>? IndexMarkers { get; set; }
  public StructureTag? StructureRole { get; set; }
  public string? AltText { get; set; }
  public string? ActualText { get; set; }
  public KdocTextWrap TextWrap { get; set; }
  public KdocAnchor AnchorPlacement { get; set; }
  public IReadOnlyList<double>? WrapPolygon { get; set; }
  public bool LineNumbered { get; set; }
  public string? Source { get; set; }
  /// <summary>
  /// CropScale starts at 0, not 1, unlike the tile scales of KdocImageFill.
  /// </summary>
  public double CropScale { get; set; }
  public double CropOffsetX { get; set; }
  public double CropOffsetY { get; set; }
  public ImageFit Fit { get; set; } = ImageFit.Cover;
  /// <summary>ImageAnchor, default MiddleCenter.</summary>
  public ImageAnchor Alignment { get; set; } = ImageAnchor.MiddleCenter;
  public string? Format { get; set; }
  public ShapeHatch FillHatch { get; set; }
  /// <summary>
  /// Fill and stroke each carry a color, an optional color space and optional tints. The fill can
  /// also take a gradient, hatch, pattern, mesh shading or image.
  /// </summary>
  public IReadOnlyList<double>? FillColor { get; set; }
  public KdocColorSpace? FillColorSpace { get; set; }
  public IReadOnlyList<double>? FillTints { get; set; }
  public IReadOnlyList<double>? StrokeTints { get; set; }
  public KdocColorSpace? StrokeColorSpace { get; set; }
  public KdocGradient? FillGradient { get; set; }

  public bool DropShadowOutline { get; set; }

  public ClipShape? ShapeClipPath { get; set; }

  public IReadOnlyList<double>? StrokeColor { get; set; }
  public IReadOnlyList<double>? StrokeBands { get; set; }
  public KdocTilingPattern? FillPattern { get; set; }
  public KdocMeshShading? FillMeshShading { get; set; }
  public KdocImageFill? FillImage { get; set; }
  public bool FillOverprint { get; set; }
  public bool StrokeOverprint { get; set; }
  /// <summary>
  /// SourceName and TargetName, with optional glue points, name the two ends of a connector. By
  /// default only ArrowAtTarget is set, and ArrowSize starts at 8.
  /// </summary>
  public string? SourceName { get; set; }
  public string? TargetName { get; set; }

  public GluePoint? SourceGlue { get; set; }
  public GluePoint? TargetGlue { get; set; }
  public ConnectorRouting Routing { get; set; }
  public double Gap { get; set; }
  public bool ArrowAtSource { get; set; }
  public bool ArrowAtTarget { get; set; } = true;
  public double ArrowSize { get; set; } = 8;
  public LineEnd? StartLineEnd { get; set; }
  public LineEnd? EndLineEnd { get; set; }

  public string? Text { get; set; }
  public IReadOnlyList<double>? TextPadding { get; set; }
  public VerticalAlignment? TextVerticalAlignment { get; set; }

  // ---- Shape geometry ----
  public ShapeKind Shape { get; set; }

  /// <summary>
  /// ShapeClosed starts true, and Clockwise is nullable so the direction can stay unset.
  /// </summary>
  public IReadOnlyList<double>? Points { get; set; }
  public IReadOnlyList<ShapePathSegment>? PathSegments { get; set; }
  public bool EvenOdd { get; set; }
  public bool ShapeClosed { get; set; } = true;
  public bool? Clockwise { get; set; }

  public List<KdocRun>? Runs { get; set; }

  public KdocBox? Box { get; set; }
  public KdocFlex? Flex { get; set; }
  public KdocGrid? Grid { get; set; }
  public KdocDropCap? DropCap { get; set; }
  public KdocColumns? Columns { get; set; }

  public KdocTable? Table { get; set; }
  public KdocList? List { get; set; }
  /// <summary>
  /// Each child is itself a KdocObject, so nesting can go to any depth.
  /// </summary>
  public List<KdocObject>? Items { get; set; }
  public KdocChart? Chart { get; set; }
  public KdocTextPath? TextPath { get; set; }
  public string? TemplateName { get; set; }
  /// <summary>
  /// Maps string names to string values for the named template.
  /// </summary>
  public IReadOnlyDictionary<string, string>? Arguments { get; set; }
  /// <summary>
  /// A single nested object, kept separate from the Items list.
  /// </summary>
  public KdocObject? Content { get; set; }

  public List<IReadOnlyList<double>>? Contours { get; set; }

  /// <summary>Annotated nesting level, 1..9.</summary>
  public int OutlineLevel { get; set; } = 1;

  /// <summary>
  /// Each entry pairs an int with a string, and the list stays null until it is assigned.
  /// </summary>
  public List<System.ValueTuple<int, string>>? Footnotes { get; set; }

  public string? OutlineTitle { get; set; }

  public string? CrossReferenceName { get; set; }

  public FloatSide Float { get; set; }

  /// <summary>Per-block hyphenation override (null inherits
  /// Document.Hyphenation).</summary>
  public bool? HyphenationEnabled { get; set; }

  /// <summary>Per-block hyphenation language override (null
  /// inherits Document.HyphenationLanguage).</summary>
  public string? HyphenationLanguage { get; set; }

  /// <summary>
  /// The pagination flags all start false, and MinLinesTogether starts at 0.
  /// </summary>
  public bool KeepTogether { get; set; }
  public bool KeepWithNext { get; set; }
  public bool BreakBefore { get; set; }
  public bool BreakAfter { get; set; }
  public int MinLinesTogether { get; set; }
  public LineSpacing LineSpacing { get; set; }

  // ---- Stroke ----
  public TableLineDash? Dash { get; set; }
  public LineCap LineCap { get; set; }
  public LineJoin LineJoin { get; set; }
  public IReadOnlyList<double>? DashLengths { get; set; }

  /// <summary>
  /// Fill and stroke opacity start at 1 and are kept separate from the object-wide Opacity.
  /// </summary>
  public double FillOpacity { get; set; } = 1;
  public double StrokeOpacity { get; set; } = 1;
  public double LineWidth { get; set; } = 1;
}
