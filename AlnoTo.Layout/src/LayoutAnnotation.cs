using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Layout-level request for a PDF annotation, positioned in page points.
/// </summary>
public sealed class LayoutAnnotation
{
    /// <summary>Annotation kind. See <see cref="LayoutAnnotationKind"/>.</summary>
    public LayoutAnnotationKind Kind { get; set; }

    /// <summary>Bounding box in page points.</summary>
    public double X0 { get; set; }
    /// <summary>Bounding box in page points.</summary>
    public double Y0 { get; set; }
    /// <summary>Bounding box in page points.</summary>
    public double X1 { get; set; }
    /// <summary>Bounding box in page points.</summary>
    public double Y1 { get; set; }

    /// <summary>Textual content for sticky-note popups or hyperlink tooltips.</summary>
    public string? Contents { get; set; }

    /// <summary>PDF text string author.</summary>
    public string? Author { get; set; }
    /// <summary>Color in 0..1 RGB.</summary>
    public IReadOnlyList<double>? Color { get; set; }
    /// <summary>Optional stable annotation identifier.</summary>
    public string? Id { get; set; }
    /// <summary>Optional identifier for this reply's parent annotation.</summary>
    public string? ReplyToId { get; set; }
    /// <summary>Quad points for markup annotations as (x0, y0, x1, y1, x2, y2, x3, y3) tuples.</summary>
    public IReadOnlyList<double>? QuadPoints { get; set; }
    /// <summary>Vertices for polygon / polyline annotations.</summary>
    public IReadOnlyList<double>? Vertices { get; set; }
    /// <summary>Rich-text content.</summary>
    public string? RichContent { get; set; }
    /// <summary>Reply state, e.g. "Accepted".</summary>
    public string? State { get; set; }
    /// <summary>Reply state model, e.g. "Review".</summary>
    public string? StateModel { get; set; }
}
