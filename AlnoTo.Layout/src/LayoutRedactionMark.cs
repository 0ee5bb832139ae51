using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Layout-level request for a redaction mark.
/// </summary>
public sealed class LayoutRedactionMark
{
    /// <summary>Left edge in page points.</summary>
    public double X0 { get; set; }
    /// <summary>Top edge in page points (top-left convention).</summary>
    public double Y0 { get; set; }
    /// <summary>Right edge in page points.</summary>
    public double X1 { get; set; }
    /// <summary>Bottom edge in page points.</summary>
    public double Y1 { get; set; }
    /// <summary>Fill colour as 0..1 RGB.</summary>
    public IReadOnlyList<double> FillColor { get; set; }
}
