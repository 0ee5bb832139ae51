using System;
using System.Collections.Generic;

namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// Options of the shape annotations (<see cref="PdfShapeAnnotator"/>): stroke colour (red when null), interior fill
/// (none when null), border width, and the markup entries every annotation carries.
/// </summary>
public sealed record ShapeOptions(
    IReadOnlyList<double>? Color = null,
    IReadOnlyList<double>? InteriorColor = null,
    double BorderWidth = 1d,
    string? Contents = null,
    string? Author = null,
    string? Subject = null,
    double? Opacity = null,
    DateTimeOffset? Created = null,
    int? ReplyToNumber = null,
    string? RichContents = null,
    string? State = null,
    string? StateModel = null);

/// <summary>
/// A measurement scale for Line, Polygon and PolyLine annotations: the ratio shown to the reader (for example
/// "1 in = 10 ft"), the unit label and how many real units one drawing unit (1/72 inch) stands for.
/// </summary>
public sealed record MeasureScale(string DisplayRatio, string Unit, double RealUnitsPerDrawingUnit);
