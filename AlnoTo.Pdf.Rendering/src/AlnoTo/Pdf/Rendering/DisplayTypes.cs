/*
 * Declares two immutable value records for rendering: optional graphics-state settings, and a
 * form's content operations with its glyph widths, matrix, path and bounds.
 */
using System.Collections.Generic;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Rendering;

internal readonly record struct DisplayExtGState(double? FillAlpha, double? StrokeAlpha, string? BlendMode, double? LineWidth, int? LineCap, int? LineJoin, IReadOnlyList<double> DashArray, double DashPhase, bool? OverprintStroke, bool? OverprintFill, int? OverprintMode);

/// <summary>
/// BBox may be null, and as an array its elements stay writable even though the record itself is
/// readonly.
/// </summary>
internal readonly record struct DisplayRenderForm(IReadOnlyList<ContentOperation> Operations, IGlyphWidthSource Widths, TextMatrix Matrix, string Path, double[]? BBox);
