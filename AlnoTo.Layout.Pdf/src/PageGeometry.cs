/*
 * Describes a page box with its rotation and resulting visible size.
 */
namespace AlnoTo.Layout.Pdf;

public readonly record struct PageGeometry(double BoxX0, double BoxY0, double BoxX1, double BoxY1, int Rotation, double VisibleWidth, double VisibleHeight);
