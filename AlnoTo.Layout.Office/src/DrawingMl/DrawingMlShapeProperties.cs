/*
 * An immutable record holding the geometry, fill, stroke and effect settings of one DrawingML
 * shape, set only through init-only properties. Collections default to empty, both alphas to 1 and
 * the gradient center to (0.5, 0.5), so consumers can read unset values without null checks.
 */
using AlnoTo.Grafik;
using System.Collections.Generic;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

public sealed record class DrawingMlShapeProperties
{
    public DrawingMlPreset Preset { get; init; }

    public string? PresetName { get; init; }

    public IReadOnlyDictionary<string, double> Adjustments { get; init; } = new Dictionary<string, double>();

    public DrawingMlPath? CustomPath { get; init; }

    public XElement? CustomGeometry { get; init; }

    public string? FillHex { get; init; }

    public string? GradientStartHex { get; init; }

    public string? GradientEndHex { get; init; }

    public double? GradientAngleDeg { get; init; }

    public string? FillSchemeColor { get; init; }

    public IReadOnlyList<DrawingMlColorModifier> FillSchemeModifiers { get; init; } = [];

    public string? StrokeHex { get; init; }

    public string? StrokeSchemeColor { get; init; }

    public IReadOnlyList<DrawingMlColorModifier> StrokeSchemeModifiers { get; init; } = [];

    public double StrokeWidthPt { get; init; }

    public bool HasShadow { get; init; }

    /// <summary>
    /// Defaults to 1, so a fill with no alpha given is drawn fully opaque.
    /// </summary>
    public double FillAlpha { get; init; } = 1;

    public double StrokeAlpha { get; init; } = 1;

    /// <summary>
    /// Empty for a solid line.
    /// </summary>
    public IReadOnlyList<double> DashPattern { get; init; } = [];

    public LineCap LineCap { get; init; }

    public LineJoin LineJoin { get; init; }

    public DrawingMlCompoundLine CompoundLine { get; init; }

    public string? PatternPreset { get; init; }

    public string? PatternBackgroundHex { get; init; }

    public DrawingMl.ShapeImageFill? ImageFill { get; init; }

    public IReadOnlyList<(double Position, string Hex)> GradientStops { get; init; } = [];

    public string? GradientPath { get; init; }

    /// <summary>
    /// Defaults to (0.5, 0.5), the middle of the shape on each axis.
    /// </summary>
    public (double X, double Y) GradientCenter { get; init; } = (0.5, 0.5);

    public bool GradientRotatesWithShape { get; init; } = true;

    public bool GradientScaled { get; init; }

    public DrawingMlEffects Effects { get; init; } = DrawingMlEffects.None;

    public DrawingMlLineEnd? HeadEnd { get; init; }

    public DrawingMlLineEnd? TailEnd { get; init; }

    public IReadOnlyList<string> UnsupportedFeatures { get; init; } = [];

    /// <summary>
    /// Computed on each read from six members: any set fill hex, gradient start hex, stroke hex,
    /// image fill or pattern preset, or a shadow, makes it true. A shape with only FillSchemeColor
    /// or StrokeSchemeColor set therefore reports false.
    /// </summary>
    public bool IsVisible => FillHex is not null || GradientStartHex is not null || StrokeHex is not null || HasShadow || ImageFill is not null || PatternPreset is not null;
}
