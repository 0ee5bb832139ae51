/*
 * The result of Compose, giving each patch with its millimetre position and size, plus the overall
 * extent.
 */
namespace AlnoTo.Layout.Pdf.Prepress;

public sealed record PlacedPatch(double XMm, double YMm, double WidthMm, double HeightMm, MeasurementPatch Patch);

public sealed record MeasurementStripLayout(
    IReadOnlyList<PlacedPatch> Patches,
    double WidthMm,
    double HeightMm);
