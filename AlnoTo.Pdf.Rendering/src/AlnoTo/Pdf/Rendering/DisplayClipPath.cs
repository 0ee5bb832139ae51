using System.Collections.Generic;

namespace AlnoTo.Pdf.Rendering;

/// <summary>A clip path: the union of subpaths, filled using the specified rule to define the clipped
/// region.</summary>
/// <param name="Subpaths">The constituent subpaths.</param>
/// <param name="EvenOdd"><c>true</c> to fill using the even-odd rule; otherwise non-zero.</param>
public sealed record DisplayClipPath(
    IReadOnlyList<DisplaySubpath> Subpaths,
    bool EvenOdd);
