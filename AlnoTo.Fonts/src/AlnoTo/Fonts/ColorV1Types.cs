/*
 * Describes paint for color-font layers. A fill packs solid color, gradient geometry and stops
 * into one flat value, and its Kind says which fields matter. The internal factories zero the
 * fields a kind does not use, and set the color of gradients to opaque black (0, 0, 0, 1). A layer
 * pairs a glyph id, a fill, a transform and a blend mode, and the spec differs only in its
 * optional transform.
 */
using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary>One color stop in a gradient.</summary>
public readonly record struct ColorV1Stop(
    double Offset, double R, double G, double B, double A);

/// <summary>Paint fill for color-font layers.</summary>
public readonly record struct ColorV1Fill(
    ColorV1FillKind Kind,
    double R, double G, double B, double A,     // solid
    double X0, double Y0, double X1, double Y1, double X2, double Y2,  // linear/sweep
    double R0, double R1,                       // radial
    IReadOnlyList<ColorV1Stop> Stops,           // gradients
    ColorV1Extend Extend)
{
    /// <summary>
    /// One shared empty list, so solid fills carry a non-null Stops.
    /// </summary>
    private static readonly IReadOnlyList<ColorV1Stop> NoStops = System.Array.Empty<ColorV1Stop>();

    /// <summary>
    /// Gradient fields are zero and Extend is Pad, which a solid fill does not read.
    /// </summary>
    internal static ColorV1Fill Solid(double r, double g, double b, double a)
        => new(ColorV1FillKind.Solid, r, g, b, a, 0, 0, 0, 0, 0, 0, 0, 0, NoStops, ColorV1Extend.Pad);

    /// <summary>
    /// Three points fill X0..Y2; both radii stay zero.
    /// </summary>
    internal static ColorV1Fill Linear(double x0, double y0, double x1, double y1, double x2, double y2,
        IReadOnlyList<ColorV1Stop> stops, ColorV1Extend extend)
        => new(ColorV1FillKind.LinearGradient, 0, 0, 0, 1, x0, y0, x1, y1, x2, y2, 0, 0, stops, extend);

    /// <summary>
    /// Centers go into X0..Y1 and radii into R0/R1; X2 and Y2 stay zero.
    /// </summary>
    internal static ColorV1Fill Radial(double x0, double y0, double r0, double x1, double y1, double r1,
        IReadOnlyList<ColorV1Stop> stops, ColorV1Extend extend)
        => new(ColorV1FillKind.RadialGradient, 0, 0, 0, 1, x0, y0, x1, y1, 0, 0, r0, r1, stops, extend);

    /// <summary>
    /// Start and end angles in degrees reuse X1 and Y1, so readers must check Kind: Sweep(10, 20,
    /// 0, 90, …) gives X0=10, Y0=20, X1=0, Y1=90.
    /// </summary>
    internal static ColorV1Fill Sweep(double cx, double cy, double startDeg, double endDeg,
        IReadOnlyList<ColorV1Stop> stops, ColorV1Extend extend)
        => new(ColorV1FillKind.SweepGradient, 0, 0, 0, 1, cx, cy, startDeg, endDeg, 0, 0, 0, 0, stops, extend);
}

/// <summary>A single composited color-font layer.</summary>
public readonly record struct ColorV1Layer(
    int GlyphId,
    ColorV1Fill Fill,
    ColorV1Affine Transform,
    ColorV1CompositeMode BlendMode = ColorV1CompositeMode.SrcOver);

/// <summary>Public spec for building a composite color image.</summary>
public readonly record struct ColorV1LayerSpec(
    int GlyphId,
    ColorV1Fill Fill,
    ColorV1Affine? Transform = null,
    ColorV1CompositeMode BlendMode = ColorV1CompositeMode.SrcOver);
