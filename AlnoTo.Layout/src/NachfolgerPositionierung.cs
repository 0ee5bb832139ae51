/*
 * Declares immutable records for gradient opacity stops and gradient placement.
 */
namespace AlnoTo.Layout;

public sealed record OpacityStop(double Position, double Opacity);

public sealed record GradientPlacement(double CenterX, double CenterY, double Width, double Height, double RotationDegrees, bool Mirrored);
