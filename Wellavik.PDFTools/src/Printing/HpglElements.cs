/*
 * Immutable records describe line, rectangle, ellipse, polygon and text-label drawing operations,
 * and one element groups any mix of them through their shared abstract base.
 */
using System.Collections.Generic;

namespace Wellavik.PDFTools.Printing;

public abstract record HpglOp;

/// <summary>
/// Record equality compares the Color list by reference, not by its contents, so two ops with equal
/// numbers in separate lists are unequal.
/// </summary>
internal sealed record HpglLineOp(
    double X1,
    double Y1,
    double X2,
    double Y2,
    double LineWidthPt,
    IReadOnlyList<double> Color) : HpglOp;

/// <summary>
/// Fill and Stroke are independent flags, so a shape can be filled, outlined or both.
/// </summary>
internal sealed record HpglRectOp(
    double X,
    double Y,
    double Width,
    double Height,
    bool Fill,
    bool Stroke,
    double LineWidthPt,
    IReadOnlyList<double> Color) : HpglOp;

internal sealed record HpglEllipseOp(
    double X,
    double Y,
    double Width,
    double Height,
    bool Fill,
    bool Stroke,
    double LineWidthPt,
    IReadOnlyList<double> Color) : HpglOp;

internal sealed record HpglPolygonOp(
    IReadOnlyList<(double X, double Y)> Points,
    bool Fill,
    bool Stroke,
    double LineWidthPt,
    IReadOnlyList<double> Color) : HpglOp;

internal sealed record HpglLabelOp(
    string Text,
    double X,
    double Y,
    double SizePt,
    IReadOnlyList<double> Color) : HpglOp;

internal sealed record PclHpglElement(
    IReadOnlyList<HpglOp> Ops);
