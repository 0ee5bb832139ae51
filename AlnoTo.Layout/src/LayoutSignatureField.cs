namespace AlnoTo.Layout;

/// <summary>
/// Layout-level request for an AcroForm signature field.
/// </summary>
public sealed class LayoutSignatureField
{
    /// <summary>AcroForm field qualified name.</summary>
    public string FieldName { get; set; } = string.Empty;

    /// <summary>Widget bounding box: top-left X (page points).</summary>
    public double X0 { get; set; }
    /// <summary>Widget bounding box: top-left Y (page points).</summary>
    public double Y0 { get; set; }
    /// <summary>Widget bounding box: bottom-right X (page points).</summary>
    public double X1 { get; set; }
    /// <summary>Widget bounding box: bottom-right Y (page points).</summary>
    public double Y1 { get; set; }

    /// <summary>Optional signing reason.</summary>
    public string? Reason { get; set; }
    /// <summary>Optional signing location.</summary>
    public string? Location { get; set; }
    /// <summary>Optional signer contact information.</summary>
    public string? ContactInfo { get; set; }
}
