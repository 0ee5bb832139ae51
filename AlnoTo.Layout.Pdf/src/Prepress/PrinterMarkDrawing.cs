namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Represents an immutable printer-mark drawing model in PDF page-point coordinates.
/// </summary>
/// <param name="Lines">Stroked line segments in first-added order.</param>
/// <param name="Circles">Stroked circle geometries in first-added order.</param>
/// <param name="LineWidthPoints">Registration line and circle width in PDF page points.</param>
/// <param name="Patches">Color-bar patches in first-added order.</param>
/// <param name="PageInformation">Page-information text when enabled; otherwise <see langword="null"/>.</param>
public sealed record PrinterMarkDrawing(
    IReadOnlyList<MarkLine> Lines,
    IReadOnlyList<MarkCircle> Circles,
    double LineWidthPoints,
    IReadOnlyList<MarkPatch> Patches,
    MarkText? PageInformation);
