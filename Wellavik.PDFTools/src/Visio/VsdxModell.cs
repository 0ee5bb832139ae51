using AlnoTo.Layout;
using AlnoTo.Layout.Office.DrawingMl;

namespace Wellavik.PDFTools.Visio;

/// <summary>Ergebnis des Lesens einer Visio-Datei: das Dokument und die Befunde.</summary>
public sealed record VsdxReadResult(VsdxDocument Document, VsdxReadReport Report);

/// <summary>Ein gelesenes Visio-Dokument mit seinen Seiten.</summary>
public sealed record VsdxDocument(IReadOnlyList<VsdxPage> Pages);

/// <summary>Eine Seite; Masse in Zoll.</summary>
public sealed record VsdxPage(string Name, double Width, double Height, IReadOnlyList<VsdxShape> Shapes)
{
    public IReadOnlyList<VsdxGroup> Groups { get; init; } = Array.Empty<VsdxGroup>();
    public IReadOnlyList<VsdxLayer> Layers { get; init; } = Array.Empty<VsdxLayer>();
    public IReadOnlyList<VsdxComment> Comments { get; init; } = Array.Empty<VsdxComment>();
}

/// <summary>Eine Form der Seite in Bild-Einheiten (Zoll).</summary>
public sealed record VsdxShape(
    string Id,
    string Name,
    string Text,
    IReadOnlyList<VsdxGeometry> Geometries,
    double[]? Fill,
    double[]? Stroke,
    double LineWidth,
    VsdxPoint TextAnchor,
    double FontSize)
{
    public int LinePattern { get; init; } = 1;
    public double Rounding { get; init; }
    public int BeginArrow { get; init; }
    public int EndArrow { get; init; }
    public int BeginArrowSize { get; init; } = 2;
    public int EndArrowSize { get; init; } = 2;
    public bool IsOneDimensional { get; init; }
    public VsdxTextBlock? TextBody { get; init; }
    public string? GroupId { get; init; }
    public bool IsGroupSheet { get; init; }
    public GroupResizeBehavior GroupResize { get; init; }
    public IReadOnlyList<int> Layers { get; init; } = Array.Empty<int>();
    public bool Visible { get; init; } = true;
    public bool Printable { get; init; } = true;
    public VsdxImage? Image { get; init; }
    public VsdxFill? FillStyle { get; init; }
    public double LineTransparency { get; init; }
    public VsdxShadow? Shadow { get; init; }
    public DrawingMlEffects? Effects { get; init; }
    public IReadOnlyList<VsdxShapeDatum> ShapeData { get; init; } = Array.Empty<VsdxShapeDatum>();
    public IReadOnlyList<VsdxHyperlink> Hyperlinks { get; init; } = Array.Empty<VsdxHyperlink>();
    public IReadOnlyList<VsdxConnectionPoint> ConnectionPoints { get; init; } = Array.Empty<VsdxConnectionPoint>();
    public IReadOnlyList<VsdxTextField> TextFields { get; init; } = Array.Empty<VsdxTextField>();
    public string? MasterId { get; init; }
    public string? MasterName { get; init; }
    public VsdxQuickStyle? QuickStyle { get; init; }
    public string? BeginConnectedTo { get; init; }
    public string? EndConnectedTo { get; init; }
    public VsdxConnectorInfo? Connector { get; init; }
}

/// <summary>Ein Geometrie-Abschnitt einer Form.</summary>
public sealed record VsdxGeometry(IReadOnlyList<VsdxPathSegment> Segments, bool NoFill, bool NoLine)
{
    public bool IsInfiniteLine { get; init; }
}

/// <summary>Ein Pfadsegment mit seinen Punkten (bei Kurven zwei Stuetzpunkte und der Endpunkt).</summary>
public sealed record VsdxPathSegment(VsdxSegmentKind Kind, IReadOnlyList<VsdxPoint> Points);

/// <summary>Eine affine Abbildung x' = A·x + C·y + E, y' = B·x + D·y + F.</summary>
public readonly record struct VsdxMatrix(double A, double B, double C, double D, double E, double F)
{
    /// <summary>Bildet einen Punkt ab.</summary>
    public VsdxPoint Apply(double x, double y) => new(A * x + C * y + E, B * x + D * y + F);

    /// <summary>Ob die Abbildung spiegelt (negative Determinante).</summary>
    public bool IsMirrored => A * D - B * C < 0;
}

/// <summary>Das Bild eines Fremdobjekts.</summary>
public sealed record VsdxImage(
    VsdxImageKind Kind,
    byte[] Data,
    string ForeignType,
    VsdxMatrix Transform,
    double ShapeWidth,
    double ShapeHeight,
    double OffsetX,
    double OffsetY,
    double Width,
    double Height)
{
    /// <summary>Ob das Bild ueber den Rahmen der Form hinausragt, also von ihr zugeschnitten wird.</summary>
    public bool IsCropped => OffsetX < -1e-9 || OffsetY < -1e-9
        || OffsetX + Width > ShapeWidth + 1e-9 || OffsetY + Height > ShapeHeight + 1e-9;
}

/// <summary>Die Verbindungen eines Verbinders.</summary>
public sealed record VsdxConnectorInfo
{
    public string? BeginShapeId { get; init; }
    public string? BeginCell { get; init; }
    public string? EndShapeId { get; init; }
    public string? EndCell { get; init; }
    public IReadOnlyList<VsdxPoint> Waypoints { get; init; } = Array.Empty<VsdxPoint>();
}

/// <summary>Ein Formdatum (Abschnitt Property).</summary>
public sealed record VsdxShapeDatum(string Name, string Label, string Value)
{
    public string? Prompt { get; init; }
    public int Type { get; init; }
    public string? Format { get; init; }
    public string? SortKey { get; init; }
}

/// <summary>Ein Hyperlink einer Form.</summary>
public sealed record VsdxHyperlink(string Name, string Address)
{
    public string? Description { get; init; }
    public string? SubAddress { get; init; }
    public string? Frame { get; init; }
    public bool NewWindow { get; init; }
    public bool Default { get; init; }
}

/// <summary>Ein Verbindungspunkt einer Form.</summary>
public sealed record VsdxConnectionPoint(string Name, VsdxPoint Position)
{
    public double DirectionX { get; init; }
    public double DirectionY { get; init; }
    public int Type { get; init; }
    public string? Prompt { get; init; }
}

/// <summary>Die Schnellstil-Zellen einer Form.</summary>
public sealed record VsdxQuickStyle
{
    public int? FillColor { get; init; }
    public int? LineColor { get; init; }
    public int? FontColor { get; init; }
    public int? ShadowColor { get; init; }
    public int? FillMatrix { get; init; }
    public int? LineMatrix { get; init; }
    public int? EffectsMatrix { get; init; }
    public int? Type { get; init; }
    public int? Variation { get; init; }

    /// <summary>Ob keine Zelle gesetzt ist.</summary>
    internal bool IstLeer => FillColor is null && LineColor is null && FontColor is null && ShadowColor is null
        && FillMatrix is null && LineMatrix is null && EffectsMatrix is null && Type is null && Variation is null;
}

/// <summary>Ein Farbhalt eines Verlaufs.</summary>
public sealed record VsdxGradientStop(double Position, double[] Color, double Transparency);

/// <summary>Ein Farbverlauf.</summary>
public sealed record VsdxGradient(VsdxGradientKind Kind, IReadOnlyList<VsdxGradientStop> Stops)
{
    public double AngleDegrees { get; init; }
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    public bool OfficeRings { get; init; }
    public VsdxMatrix? ShapeTransform { get; init; }
    public double ShapeWidth { get; init; }
    public double ShapeHeight { get; init; }
}

/// <summary>Die Fuellung einer Form: Muster, Vorder- und Hintergrundfarbe.</summary>
public sealed record VsdxFill(int Pattern, double[] Foreground, double[] Background)
{
    public double ForegroundTransparency { get; init; }
    public double BackgroundTransparency { get; init; }
    public VsdxGradient? Gradient { get; init; }

    /// <summary>Ob das Muster eine Schraffur ist (Visio-Muster 2 bis 24).</summary>
    public bool IsHatch => Pattern is >= 2 and <= 24;
}

/// <summary>Ein Schlagschatten.</summary>
public sealed record VsdxShadow(double[] Color, double OffsetX, double OffsetY)
{
    public double Transparency { get; init; }
    public double Blur { get; init; }
}

/// <summary>Eine Ebene der Seite.</summary>
public sealed record VsdxLayer(int Index, string Name, bool Visible, bool Printable)
{
    public bool Locked { get; init; }
    public IReadOnlyList<double>? Color { get; init; }
    public double ColorTransparency { get; init; }
    public bool Active { get; init; }
    public bool Snap { get; init; } = true;
    public bool Glue { get; init; } = true;
}

/// <summary>Eine Gruppe der Seite.</summary>
public sealed record VsdxGroup(string Id, string Name, string? ParentId)
{
    public GroupResizeBehavior GroupResize { get; init; }
    public int ResizeMode { get; init; }
}

/// <summary>Eine Randbemerkung der Seite.</summary>
public sealed record VsdxComment(string Text, VsdxPoint Position)
{
    public string? Author { get; init; }
    public string? Date { get; init; }
}

/// <summary>Ein Textlauf; die Groesse in Zoll.</summary>
public sealed record VsdxTextRun(string Text, string FontName, double FontSize, IReadOnlyList<double> Color)
{
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
    public bool SmallCaps { get; init; }
    public bool Strikethrough { get; init; }
    public bool AllCaps { get; init; }
}

/// <summary>Ein Absatz.</summary>
public sealed record VsdxTextParagraph(IReadOnlyList<VsdxTextRun> Runs)
{
    public VsdxTextAlign Align { get; init; }
    public double IndentFirst { get; init; }
    public double IndentLeft { get; init; }
    public double IndentRight { get; init; }
    public double SpaceBefore { get; init; }
    public double SpaceAfter { get; init; }
    public double LineSpacing { get; init; }
    public string? Bullet { get; init; }
}

/// <summary>Der Textkoerper einer Form.</summary>
public sealed record VsdxTextBlock(
    IReadOnlyList<VsdxTextParagraph> Paragraphs,
    VsdxPoint Center,
    double Width,
    double Height,
    double Angle)
{
    public double MarginLeft { get; init; }
    public double MarginRight { get; init; }
    public double MarginTop { get; init; }
    public double MarginBottom { get; init; }
    public VsdxTextVerticalAlign VerticalAlign { get; init; }
    public double[]? Background { get; init; }
}

/// <summary>Ein Textfeld: der Lauf, den es fuellt, und sein Wert.</summary>
public sealed record VsdxTextField(int Paragraph, int Run, string Value)
{
    public int Type { get; init; }
    public int Category { get; init; }
    public string? Format { get; init; }
    public string? Formula { get; init; }
}

/// <summary>Ein Befund der Pruefung.</summary>
public sealed record VsdxInspectionFinding(string PageName, string ShapeId, string ShapeName, VsdxFindingSeverity Severity, string Code, string Message);

/// <summary>Ergebnis der Pruefung einer VSDX-Datei.</summary>
public sealed record VsdxInspectionResult(IReadOnlyList<VsdxInspectionFinding> Findings);

/// <summary>Die Optionen der Umsetzung: wo die Schriften zum Einbetten liegen.</summary>
public sealed record VsdxConversionOptions
{
    public IReadOnlyList<string>? FontDirectories { get; init; }
}

/// <summary>Ergebnis der Umsetzung nach PDF.</summary>
public sealed record VsdxToPdfResult(byte[] Pdf, VsdxReadReport Report);

/// <summary>Ergebnis der Umsetzung in ein Layout-Dokument.</summary>
public sealed record VsdxToKdocResult(AlnoTo.Layout.Kdoc.KdocDocument Document, VsdxReadReport Report);
