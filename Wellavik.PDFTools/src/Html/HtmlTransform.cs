/*
 * Enums for CSS animation-composition modes and transform-function argument kinds.
 */
namespace Wellavik.PDFTools.Html;

internal enum CssAnimationComposition
{
    Replace,
    Add,
    Accumulate,
}

internal enum CssTransformArgKind
{
    Number,
    Angle,
    Length,
}
