using System;

namespace AlnoTo.Layout.Kdoc;

/// <summary>One vector die / cut line emitted on its own Optional Content layer.</summary>
public sealed class KdocDieLine
{
    /// <summary>The kind of die line.</summary>
    public DieLineKind Kind { get; set; }

    /// <summary>The spot ink name used for the die line.</summary>
    public string ColorantName { get; set; } = string.Empty;

    /// <summary>On-screen dash pattern alternating on/off lengths in points.</summary>
    public System.Collections.Generic.IReadOnlyList<double>? DashPattern { get; set; }

    /// <summary>Unit for stroke width and points (default points).</summary>
    public LengthUnit Unit { get; set; } = LengthUnit.Points;

    /// <summary>The cut line's display width (default 0.25).</summary>
    public double LineWidth { get; set; } = 0.25;

    /// <summary>Paint the <see cref="PreviewCmyk"/> fill/stroke with overprint so they don't knock out underlying print (default true).</summary>
    public bool Overprint { get; set; } = true;

    /// <summary>
    /// On-screen component values as CMYK fractions 0..1.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<double>? PreviewCmyk { get; set; }

    /// <summary>Optional Optional Content layer (PDF) / named DOM group (SVG) name.</summary>
    public string? LayerName { get; set; }

    /// <summary>Polyline vertices (page points) when <see cref="IsRectangle"/> is false; the outline closes back to the first vertex when <see cref="Close"/> is true.</summary>
    public System.Collections.Generic.IReadOnlyList<double> Points { get; set; } = System.Array.Empty<double>();

    /// <summary>Whether the object path forms a closed loop.</summary>
    public bool Close { get; set; }

    /// <summary>Draw this die line as a rectangle instead of the <see cref="Points"/> polyline.</summary>
    public bool IsRectangle { get; set; }
}
