/*
 * Carries a watermark's text with default size, opacity, rotation and gray level.
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Layout;

public sealed record LayoutWatermark(string Text, double FontSize = 48, double Opacity = 0.3, double RotationDegrees = 45, double Gray = 0.5);
