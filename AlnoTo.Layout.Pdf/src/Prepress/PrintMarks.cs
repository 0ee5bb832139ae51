/*
 * Plain geometry values for marks, as line segments and circles.
 */
namespace AlnoTo.Layout.Pdf.Prepress;

public readonly record struct MarkLine(double X1, double Y1, double X2, double Y2);

public readonly record struct MarkCircle(double CenterX, double CenterY, double Radius);
