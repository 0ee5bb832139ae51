/*
 * Immutable records describing a drawing to be written. A drawing holds pages; a page holds
 * shapes, optional layers and comments; a shape may nest child shapes and carry a text format of
 * paragraphs and runs, an embedded image, a shadow and connection targets. Lengths are in points
 * and colors are RGB components from 0 to 1. Required data is positional. Optional data sits in
 * init-only properties that a producer sets with an object initializer, so unset properties keep
 * the defaults declared here.
 */
using AlnoTo.Layout;
using AlnoTo.Layout.Office.DrawingMl;

namespace Wellavik.PDFTools.Visio;

/// <summary>Eine zu schreibende Zeichnung: die Blaetter und die Anmerkungen zur Umsetzung.</summary>
public sealed record VsdxDrawing(IReadOnlyList<VsdxDrawPage> Pages, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// This is not part of the positional data, so it stays null unless an initializer sets it;
    /// each flag in the view is itself nullable.
    /// </summary>
    public VsdxWindowView? View { get; init; }
}

/// <summary>Die Fensteransicht: Raster, Hilfslinien, Verbindungspunkte, Seitenumbrueche.</summary>
public sealed record VsdxWindowView(bool? ShowGrid, bool? ShowGuides, bool? ShowConnectionPoints, bool? ShowPageBreaks);

/// <summary>Ein Blatt; Masse in Punkt.</summary>
public sealed record VsdxDrawPage(double WidthPt, double HeightPt, IReadOnlyList<VsdxDrawShape> Shapes, string? Name = null)
{
    public IReadOnlyList<VsdxLayer>? Layers { get; init; }
    public IReadOnlyList<VsdxDrawComment>? Comments { get; init; }
}

/// <summary>Eine zu schreibende Form; Punkte in Punkt, Farben als RGB 0..1.</summary>
public sealed record VsdxDrawShape(
    VsdxShapeKind Kind,
    IReadOnlyList<VsdxDrawPoint> Points,
    double[]? Fill,
    double[]? Stroke,
    double LineWidth,
    string? Text = null,
    double FontSize = 12)
{
    /// <summary>
    /// Child shapes turn the shape list into a tree; the record is recursive, so the same fields
    /// apply at every level.
    /// </summary>
    public IReadOnlyList<VsdxDrawShape>? Children { get; init; }
    public IReadOnlyList<IReadOnlyList<VsdxDrawPoint>>? Contours { get; init; }
    public IReadOnlyList<ShapePathSegment>? Path { get; init; }
    /// <summary>
    /// Unlike the other integer style fields, the line pattern defaults to 1 instead of 0 when left
    /// unset.
    /// </summary>
    public int LinePattern { get; init; } = 1;
    public int BeginArrow { get; init; }
    public int EndArrow { get; init; }
    /// <summary>
    /// Both arrow sizes default to 2, while the arrow kinds default to 0.
    /// </summary>
    public int BeginArrowSize { get; init; } = 2;
    public int EndArrowSize { get; init; } = 2;
    public VsdxDrawTextFormat? TextFormat { get; init; }
    public VsdxDrawImage? Image { get; init; }
    public double Rotation { get; init; }
    public string? Name { get; init; }
    public GroupResizeBehavior GroupResize { get; init; }
    /// <summary>
    /// The four connection fields are independent optional strings, so a begin connection can be
    /// set without an end connection and the other way round.
    /// </summary>
    public string? BeginConnectedTo { get; init; }
    public string? EndConnectedTo { get; init; }
    public string? BeginConnectionPoint { get; init; }
    public string? EndConnectionPoint { get; init; }
    public VsdxFill? FillStyle { get; init; }
    public double LineTransparency { get; init; }
    public VsdxDrawShadow? Shadow { get; init; }
    public DrawingMlEffects? Effects { get; init; }
    public VisioShapeInfo? VisioInfo { get; init; }
    public IReadOnlyList<string>? Layers { get; init; }
}

/// <summary>Das Textformat einer Form.</summary>
public sealed record VsdxDrawTextFormat(IReadOnlyList<VsdxDrawParagraph> Paragraphs)
{
    public double MarginLeft { get; init; }
    public double MarginRight { get; init; }
    public double MarginTop { get; init; }
    public double MarginBottom { get; init; }
    public VsdxTextVerticalAlign VerticalAlign { get; init; }
    public double Rotation { get; init; }
    /// <summary>
    /// The background and the run color use a list of doubles rather than the double arrays of the
    /// shape record.
    /// </summary>
    public IReadOnlyList<double>? Background { get; init; }
}

/// <summary>Ein Absatz des Textformats.</summary>
public sealed record VsdxDrawParagraph(IReadOnlyList<VsdxDrawRun> Runs)
{
    public VsdxTextAlign Align { get; init; }
    public double IndentFirst { get; init; }
    public double IndentLeft { get; init; }
    public double IndentRight { get; init; }
    public double SpaceBefore { get; init; }
    public double SpaceAfter { get; init; }
    public double LineSpacing { get; init; }
}

/// <summary>Ein Textlauf des Textformats; Groesse in Punkt.</summary>
public sealed record VsdxDrawRun(string Text, string FontName, double FontSize, IReadOnlyList<double>? Color)
{
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
    public bool Strikethrough { get; init; }
    public bool SmallCaps { get; init; }
    public bool AllCaps { get; init; }
}

/// <summary>Ein eingebettetes Bild mit seiner Lage in der Form (Punkt).</summary>
public sealed record VsdxDrawImage(
    byte[] Data,
    string ForeignType,
    string? CompressionType,
    string Extension,
    double OffsetX,
    double OffsetY,
    double Width,
    double Height);

/// <summary>Eine Randbemerkung des Blatts (Punkt).</summary>
public sealed record VsdxDrawComment(string Text, double X, double Y)
{
    public string? Author { get; init; }
    /// <summary>
    /// The date is kept as plain text; no format is checked here.
    /// </summary>
    public string? Date { get; init; }
}

/// <summary>Ein Schlagschatten der Form (Versatz in Punkt).</summary>
public sealed record VsdxDrawShadow(double[] Color, double OffsetX, double OffsetY)
{
    public double Transparency { get; init; }
    public double Blur { get; init; }
}
