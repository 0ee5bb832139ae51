/*
 * Enumerates the drawing instructions a pattern is built from: fill and stroke colors, line width,
 * path building, painting, clipping, and graphics-state save, restore and transform.
 */
namespace AlnoTo.Layout;

public enum PatternOperation
{
    SetFillRgb,
    SetFillGray,
    SetFillCmyk,
    SetStrokeRgb,
    SetStrokeGray,
    SetLineWidth,
    Rectangle,
    MoveTo,
    LineTo,
    CurveTo,
    ClosePath,
    Fill,
    FillEvenOdd,
    Stroke,
    FillThenStroke,
    Save,
    Restore,
    Transform,
    Clip,
    ClipEvenOdd
}
