namespace AlnoTo.Pdf.Rendering;

/// <summary>A renderer-neutral paint list for one PDF page.</summary>
public sealed record DisplayList(
    int PageIndex,
    IReadOnlyList<DisplayOp> Operations,
    double MediaX0,
    double MediaY0,
    double MediaX1,
    double MediaY1);
