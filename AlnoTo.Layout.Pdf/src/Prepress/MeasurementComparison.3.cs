using AlnoTo.Imaging.Color;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>Die ΔE-Abweichung eines Feldes.</summary>
public sealed record PatchDeltaE(string Label, LabColor Reference, LabColor Measured, double DeltaE2000);

/// <summary>Das Ergebnis eines Soll-Ist-Vergleichs.</summary>
public sealed record MeasurementComparisonResult(
    IReadOnlyList<PatchDeltaE> Fields,
    IReadOnlyList<string> Unmatched,
    double MaxDeltaE,
    double MeanDeltaE);
