namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Rectangle in page user space.
/// </summary>
/// <param name="X">
/// X coordinate.
/// </param>
/// <param name="Y">
/// Y coordinate.
/// </param>
/// <param name="Width">
/// Width.
/// </param>
/// <param name="Height">
/// Height.
/// </param>
public readonly record struct PreflightArea(double X, double Y, double Width, double Height);
