/*
 * Lists the four CSS animation-direction keyword values as an enum.
 */
namespace Wellavik.PDFTools.Html;

internal enum CssAnimationDirection
{
    Normal,
    Reverse,
    Alternate,
    AlternateReverse,
}
