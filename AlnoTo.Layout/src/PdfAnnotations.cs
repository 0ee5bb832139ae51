/*
 * Plain data holders for page annotations, redaction marks and signature fields. Each places
 * itself by a rectangle given as two corners, X0,Y0 and X1,Y1. They only hold values and do no
 * validation, layout or drawing of their own.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed class LayoutAnnotation
{
    public LayoutAnnotationKind Kind { get; set; }
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public string? Contents { get; set; }
    public string? Author { get; set; }
    public IReadOnlyList<double>? Color { get; set; }
    public string? Id { get; set; }
    public string? ReplyToId { get; set; }
    public IReadOnlyList<double>? QuadPoints { get; set; }
    public IReadOnlyList<double>? Vertices { get; set; }
    public string? RichContent { get; set; }
    public string? State { get; set; }
    public string? StateModel { get; set; }
}

public sealed class LayoutRedactionMark
{
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public IReadOnlyList<double>? FillColor { get; set; }
}

public sealed class LayoutSignatureField
{
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string FieldName { get; set; } = string.Empty;
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public string? ContactInfo { get; set; }
}
