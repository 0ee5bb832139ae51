using System.Collections.Generic;

namespace AlnoTo.Layout.Kdoc;

// Records of page overlays, embedded fonts and the PPTX theme as the parts store them.

/// <summary>One guideline of a page.</summary>
public sealed record KdocGuide(GuideOrientation Orientation, double Position, string? Name, bool Liquid);

/// <summary>A font carried in the package: its name and the resource entry holding its data.</summary>
public sealed record KdocEmbeddedFont(string Name, string Source);

/// <summary>The theme colours of a presentation.</summary>
public sealed record KdocPptxThemeColors(
    string Dark1, string Light1, string Dark2, string Light2,
    string Accent1, string Accent2, string Accent3, string Accent4, string Accent5, string Accent6);

/// <summary>The theme of a presentation: its colours and the major and minor latin fonts.</summary>
public sealed record KdocPptxTheme(KdocPptxThemeColors Colors, string MajorLatin, string MinorLatin);

/// <summary>An annotation of a page.</summary>
public sealed class KdocAnnotation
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

/// <summary>A redaction mark of a page.</summary>
public sealed class KdocRedactionMark
{
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public IReadOnlyList<double>? FillColor { get; set; }
}

/// <summary>A signature field of a page.</summary>
public sealed class KdocSignatureField
{
    public string FieldName { get; set; } = string.Empty;
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public string? ContactInfo { get; set; }
}
