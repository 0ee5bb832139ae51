/*
 * Holds only string constants, with no state and no methods. They cover package entry names, local
 * names of OpenDocument elements and attributes written without a namespace prefix, attribute
 * values to compare against, and the pieces of report messages. Many message texts come as prefix
 * and suffix halves that wrap a value, so a full sentence needs both halves placed around it in
 * order. XML names are case-sensitive, so the exact casing of entries such as viewBox and
 * ooxml-roundRect matters to any match against them.
 */
namespace AlnoTo.Layout.Office.Odf;

// The names OdgReader reads from an ODF drawing package: the OpenDocument element, attribute and
// value names (OpenDocument 1.2, parts 1 and 3), LibreOffice's layer names, and the texts of its
// warnings and errors.
internal static class OdfSafeProps
{
    // Package entries and document structure.
    public const string ContentXmlEntry = "content.xml";
    public const string StylesXmlEntry = "styles.xml";
    /// <summary>
    /// The only namespace URI here; every other element and attribute name is a bare local name,
    /// such as body rather than office:body.
    /// </summary>
    public const string PresentationNamespace = "urn:oasis:names:tc:opendocument:xmlns:presentation:1.0";
    public const string Body = "body";
    public const string Drawing = "drawing";
    public const string Page = "page";
    public const string MasterPage = "master-page";
    /// <summary>
    /// In OpenDocument a page carries this attribute to name its master page, and that name matches
    /// the name attribute of a master-page element.
    /// </summary>
    public const string MasterPageName = "master-page-name";
    public const string PageLayout = "page-layout";
    /// <summary>
    /// A master page names its page layout through page-layout-name, and that layout's
    /// page-layout-properties element carries page-width and page-height.
    /// </summary>
    public const string PageLayoutName = "page-layout-name";
    public const string PageLayoutProperties = "page-layout-properties";
    public const string PageWidth = "page-width";
    public const string PageHeight = "page-height";
    public const string Layer = "layer";
    /// <summary>
    /// A layer's display attribute takes always, screen or printer among its values; printer means
    /// the layer is printed but not shown on screen.
    /// </summary>
    public const string Display = "display";
    public const string DisplayAlways = "always";
    public const string DisplayScreen = "screen";
    public const string DisplayPrinter = "printer";
    public const string Protected = "protected";
    public const string True = "true";

    // Styles.
    public const string Style = "style";
    public const string DefaultStyle = "default-style";
    public const string NameAttr = "name";
    public const string Family = "family";
    public const string ParentStyleName = "parent-style-name";
    public const string StyleName = "style-name";
    /// <summary>
    /// A single slash, so a key built from two names with it, such as graphic and gr1, reads
    /// graphic/gr1.
    /// </summary>
    public const string StyleKeySeparator = "/";
    public const string GraphicFamily = "graphic";
    public const string PresentationFamily = "presentation";
    public const string ParagraphFamily = "paragraph";
    public const string TextFamily = "text";
    public const string GraphicProperties = "graphic-properties";
    public const string ParagraphProperties = "paragraph-properties";
    public const string TextProperties = "text-properties";
    public const string TableColumnProperties = "table-column-properties";

    // Shape elements.
    public const string Rect = "rect";
    public const string Ellipse = "ellipse";
    public const string Circle = "circle";
    public const string Line = "line";
    public const string Connector = "connector";
    public const string Polyline = "polyline";
    public const string Polygon = "polygon";
    public const string Path = "path";
    public const string CustomShape = "custom-shape";
    public const string Frame = "frame";
    /// <summary>
    /// The OpenDocument group element is named by the single letter g, not group.
    /// </summary>
    public const string Group = "g";
    public const string TextBox = "text-box";
    public const string Image = "image";
    public const string BinaryData = "binary-data";
    public const string EnhancedGeometry = "enhanced-geometry";

    // Geometry attributes.
    public const string X = "x";
    public const string Y = "y";
    public const string Width = "width";
    public const string Height = "height";
    public const string CenterX = "cx";
    public const string CenterY = "cy";
    public const string Radius = "r";
    public const string X1 = "x1";
    public const string Y1 = "y1";
    public const string X2 = "x2";
    public const string Y2 = "y2";
    public const string Points = "points";
    /// <summary>
    /// viewBox keeps SVG's camel case and d is SVG's path-data attribute; because XML names are
    /// case-sensitive, the capital B is significant.
    /// </summary>
    public const string ViewBox = "viewBox";
    public const string PathData = "d";
    public const string Transform = "transform";
    public const string CornerRadius = "corner-radius";
    public const string Kind = "kind";
    /// <summary>
    /// Kind values other than full, such as the standard's section, cut and arc, are the case the
    /// ArcKind message below reports as drawn as a full ellipse.
    /// </summary>
    public const string FullKind = "full";
    public const string Type = "type";
    public const string Href = "href";
    /// <summary>
    /// A substring test for it separates hrefs that carry a URI scheme from paths inside the
    /// package, such as Pictures/image.png.
    /// </summary>
    public const string ExternalLinkMarker = "://";
    public const string InchUnit = "inch";

    // Enhanced-geometry types.
    public const string CustomRectangle = "rectangle";
    public const string CustomRoundRectangle = "round-rectangle";
    public const string CustomRect = "ooxml-rect";
    /// <summary>
    /// The ooxml- names keep OOXML's preset spelling, so roundRect has a capital R that a
    /// lower-cased comparison would miss.
    /// </summary>
    public const string CustomRoundRect = "ooxml-roundRect";
    public const string NonPrimitive = "non-primitive";

    // Fill and stroke.
    public const string Fill = "fill";
    public const string FillColor = "fill-color";
    public const string FillRule = "fill-rule";
    public const string EvenOdd = "evenodd";
    public const string None = "none";
    public const string Solid = "solid";
    public const string Gradient = "gradient";
    public const string Hatch = "hatch";
    public const string Bitmap = "bitmap";
    public const string Stroke = "stroke";
    public const string StrokeColor = "stroke-color";
    public const string StrokeWidth = "stroke-width";
    public const string StrokeOpacity = "stroke-opacity";
    public const string Dash = "dash";
    public const string Opacity = "opacity";
    public const string ImageOpacity = "image-opacity";
    public const string Shadow = "shadow";
    public const string Visible = "visible";
    public const string ShadowOffsetX = "shadow-offset-x";
    public const string ShadowOffsetY = "shadow-offset-y";

    // Text.
    public const string Paragraph = "p";
    public const string Heading = "h";
    public const string Span = "span";
    public const string Space = "s";
    /// <summary>
    /// The text:s element stands for a run of spaces and its c attribute gives their count; by the
    /// standard, an absent c means one space.
    /// </summary>
    public const string SpaceCount = "c";
    public const string Tab = "tab";
    /// <summary>
    /// TabText and LineBreak are characters, not element names; they pair with Tab and
    /// LineBreakElement.
    /// </summary>
    public const string TabText = "\t";
    public const string LineBreakElement = "line-break";
    public const string LineBreak = "\n";
    public const string TextAlign = "text-align";
    public const string AlignCenter = "center";
    public const string AlignEnd = "end";
    public const string AlignRight = "right";
    public const string AlignJustify = "justify";
    public const string Color = "color";
    public const string FontSize = "font-size";
    public const string FontWeight = "font-weight";
    public const string FontStyle = "font-style";
    public const string FontName = "font-name";
    public const string FontFamily = "font-family";
    public const string WeightBold = "bold";
    /// <summary>
    /// bold and the numeric weights 600 to 900 are the heavy values here; normal and 100 to 500
    /// have no constant.
    /// </summary>
    public const string Weight600 = "600";
    public const string Weight700 = "700";
    public const string Weight800 = "800";
    public const string Weight900 = "900";
    public const string Italic = "italic";
    public const string Oblique = "oblique";
    /// <summary>
    /// All five font hints are lower case, so a name such as Courier New matches courier only after
    /// lowering or under a case-insensitive test; sans-serif contains both serif and sans, so the
    /// order of substring tests decides its class.
    /// </summary>
    public const string Courier = "courier";
    public const string Monospace = "mono";
    public const string Times = "times";
    public const string Serif = "serif";
    public const string Sans = "sans";

    // Tables.
    public const string Table = "table";
    public const string TableColumn = "table-column";
    public const string TableRow = "table-row";
    public const string CoveredTableCell = "covered-table-cell";
    public const string ColumnsRepeated = "number-columns-repeated";
    public const string ColumnWidth = "column-width";

    // Image names.
    public const string SourcePathPrefix = "odg-image-";
    public const string ExtensionSeparator = ".";
    public const string SvgExtension = ".svg";

    // Warning and error texts.
    public const string InvalidPackage = "Not a valid ODF package: ";
    public const string NoContentXml = "The package has no content.xml.";
    public const string NoDrawingBody = "content.xml has no office:drawing body.";
    public const string NoRenderablePages = "The drawing has no page that can be shown.";
    /// <summary>
    /// Starts with a space so it can follow an entry name directly, as in content.xml is too large.
    /// </summary>
    public const string EntryTooLargeSuffix = " is too large.";
    /// <summary>
    /// Pairs with both PageContentSuffix and ShapeLimitSuffix: Prefix, then 50, then
    /// PageContentSuffix reads Only the first 50 pages are read.
    /// </summary>
    public const string Prefix = "Only the first ";
    public const string PageContentSuffix = " pages are read.";
    public const string ShapeLimitSuffix = " shapes of a part are read.";
    public const string GroupDepthPrefix = "Groups nested deeper than ";
    public const string GroupDepthSuffix = " levels are not read.";
    /// <summary>
    /// A shape name and then a reason go after these halves, as in Shape s1 skipped: followed by
    /// the reason text.
    /// </summary>
    public const string SkipShapePrefix = "Shape ";
    public const string SkipShapeSuffix = " skipped: ";
    public const string UnsupportedShapePrefix = "Shape type ";
    public const string UnsupportedShapeSuffix = " is not supported.";
    public const string UnsupportedFramePrefix = "Frame content ";
    public const string UnsupportedFrameSuffix = " is not supported.";
    public const string EmptyFrame = "(empty)";
    public const string NoGeometryPrefix = "Shape ";
    public const string NoGeometrySuffix = " has no usable geometry.";
    /// <summary>
    /// Has no prefix of its own and starts with a space, so it needs a leading text such as Shape
    /// plus a name.
    /// </summary>
    public const string TooFewPointsSuffix = " has too few points.";
    public const string LineIncompletePrefix = "Line ";
    public const string LineIncompleteSuffix = " lacks an end point.";
    public const string ArcKindPrefix = "Ellipse kind ";
    public const string ArcKindSuffix = " is drawn as a full ellipse.";
    /// <summary>
    /// The custom shape message is built in order from this prefix, the shape's name,
    /// CustomShapeMiddle, EllipseWord or RectangleWord, CustomShapeTail and CustomShapeSuffix,
    /// giving for example Custom shape s2 is drawn as a rectangle from its frame; its own outline
    /// is lost.
    /// </summary>
    public const string CustomShapePrefix = "Custom shape ";
    public const string CustomShapeMiddle = " is drawn as ";
    public const string EllipseWord = "an ellipse";
    public const string RectangleWord = "a rectangle";
    public const string CustomShapeTail = " from its frame";
    public const string CustomShapeSuffix = "; its own outline is lost.";
    public const string CustomNoGeometry = "A custom shape has no usable geometry.";
    public const string FrameNoGeometry = "A frame has no usable geometry.";
    public const string PathNoGeometry = "A path has no usable geometry.";
    public const string PathEmpty = "A path has no drawable segments.";
    public const string PointLimitReached = "Too many points; the rest are dropped.";
    public const string ConnectorPathIgnored = "A connector's routed path is ignored; it is drawn straight.";
    public const string CornerRadiusNotRendered = "Rounded corners are drawn square.";
    public const string SkewNotRendered = "Skew is not drawn.";
    public const string ShapeTextApproximated = "Text in a shape is placed approximately.";
    public const string DashApproximated = "Dashed lines are drawn solid.";
    /// <summary>
    /// The fill value goes between the halves, so a gradient fill reads Fill gradient is drawn as a
    /// plain colour.
    /// </summary>
    public const string FillApproximationPrefix = "Fill ";
    public const string FillApproximationSuffix = " is drawn as a plain colour.";
    public const string CoveredCellApproximated = "Merged table cells are drawn as separate cells.";
    public const string EmptyTable = "A table has no rows.";
    public const string ImageMissing = "An image is missing from the package.";
    public const string SvgNotRendered = "An SVG image could not be drawn.";
}

// LibreOffice's layer names for the layers that are not bound to a document layer, and the texts
// of OdgReader's warnings about what it does not draw.
internal static class OdfAppanMarkers
{
    /// <summary>
    /// LibreOffice's own layer names, lower case and without spaces, as they appear in a layer's
    /// name attribute.
    /// </summary>
    public const string BackgroundLayer = "background";
    public const string BackgroundObjectsLayer = "backgroundobjects";
    public const string ControlsLayer = "controls";
    public const string MeasurementsLayer = "measurelines";
    public const string ShadowNotRendered = "Shadows are not drawn.";
    public const string ShadowOffsetNotRendered = "Shadow offsets are not drawn.";
    public const string GroupTransformNotRendered = "A group's transform is not drawn.";
}

internal static class OdfInternalAttributes
{
    public const string CacheLayer = "cache";
}

/// <summary>
/// SvgRootMarker is raw markup text, unlike the element names above, and it matches only the
/// lower-case spelling.
/// </summary>
internal static class OdfFormat
{
    // The start of an SVG document's root element.
    public const string SvgRootMarker = "<svg";
}
