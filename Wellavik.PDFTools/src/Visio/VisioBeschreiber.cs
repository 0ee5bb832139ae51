/*
 * Immutable records that describe drawing pages: each page holds its shapes and a list of
 * connection records, and each shape carries text lines, a shape rectangle and a text rectangle in
 * inches, plus optional styling and the IDs its two ends connect to.
 */
using System.IO.Compression;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Rechteck in Zoll, mit Umrechnung in Millimeter.
/// </summary>
public sealed record VsdxDescribedRect(
    double XIn,
    double YIn,
    double WidthIn,
    double HeightIn)
{
    /// <summary>
    /// Millimetres per inch, exactly.
    /// </summary>
    private const double MmJeZoll = 25.4;

    /// <summary>
    /// Computed on every read rather than stored, so an XIn of 2 yields 50.8.
    /// </summary>
    public double XMm => XIn * MmJeZoll;
    public double YMm => YIn * MmJeZoll;
    public double WidthMm => WidthIn * MmJeZoll;
    public double HeightMm => HeightIn * MmJeZoll;
}

public sealed record VsdxDescribedShape(
    string Id,
    string Name,
    string MasterName,
    IReadOnlyList<string> TextLines,
    VsdxDescribedRect ShapeRect,
    VsdxDescribedRect TextRect)
{
    /// <summary>
    /// Fuell- und Linienattribute der Form samt Pfeilenden.
    /// </summary>
    public string? FillColor { get; init; }
    public string? LineColor { get; init; }
    public double? LineWidthPt { get; init; }
    /// <summary>
    /// When an initializer omits these, LinePattern is 1, both arrow sizes are 2 and both arrows
    /// are 0.
    /// </summary>
    public int LinePattern { get; init; } = 1;
    public int BeginArrow { get; init; }
    public int EndArrow { get; init; }
    public int BeginArrowSize { get; init; } = 2;
    public int EndArrowSize { get; init; } = 2;

    /// <summary>
    /// Schriftattribute des Formtexts; Groesse in pt.
    /// </summary>
    public string? Font { get; init; }
    public double? FontSizePt { get; init; }
    public string? FontColor { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }

    /// <summary>
    /// Ziel-IDs der verbundenen Enden, sonst null.
    /// </summary>
    public string? BeginConnectedTo { get; init; }
    public string? EndConnectedTo { get; init; }
}

public sealed record VsdxDescribedConnect(
    string ConnectorId,
    string? ConnectorName,
    string End,
    string? TargetId,
    string? TargetName,
    string? TargetCell);

public sealed record VsdxDescribedPage(
    string Name,
    IReadOnlyList<VsdxDescribedShape> Shapes)
{
    /// <summary>
    /// Defaults to an empty array, so a page built without connects can be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<VsdxDescribedConnect> Connects { get; init; } =
        Array.Empty<VsdxDescribedConnect>();
}
