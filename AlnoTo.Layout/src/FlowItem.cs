/*
 * Value records for flow layout: a text piece tied to its run, and a box holding geometry, page
 * and canvas.
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Layout;

public readonly record struct FlowTextPiece(FlowContentRun Run, string Text, int MarkIndex);

public readonly record struct FlowBox(
    double X,
    double Y,
    Size FrameSize,
    SizingMode Sizing,
    double Rotation,
    double Opacity,
    int PageIndex,
    IZeichenflaeche Canvas,
    LayoutObject? Owner = null);
