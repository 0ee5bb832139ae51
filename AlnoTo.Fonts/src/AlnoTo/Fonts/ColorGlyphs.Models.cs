/*
 * Immutable value records hold color-glyph paint data: an affine transform that maps points and
 * reports a mean scale, gradient stops, a fill record, and a layer that ties a glyph id to a fill,
 * a transform and a blend mode. Solid colors and all three gradient kinds share the one fill
 * shape. Its internal factory methods set the Kind tag and zero every field that kind does not
 * use, so X0 through Y2, R0 and R1 must be read according to Kind. A layer blends with SrcOver
 * unless another mode is given.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Fonts
{
    /// <summary>
    /// Affine transform used by the COLRv1 paint-tree data surface.
    /// </summary>
    public readonly record struct ColorV1Affine(
        double XX,
        double YX,
        double XY,
        double YY,
        double Dx,
        double Dy)
    {
        /// <summary>
        /// Identity transform (no scaling, rotation, skew, or translation).
        /// </summary>
        public static ColorV1Affine Identity => new(1.0, 0.0, 0.0, 1.0, 0.0, 0.0);

        /// <summary>Transforms a point in design-space units.</summary>
        public (double X, double Y) Apply(double x, double y) =>
            (XX * x + XY * y + Dx, YX * x + YY * y + Dy);

        /// <summary>
        /// Mean scale factor: square root of the absolute determinant of the linear part.
        /// </summary>
        public double MeanScale() =>
            Math.Sqrt(Math.Abs(XX * YY - XY * YX));
    }

    /// <summary>
    /// Gradient color stop. Offset is 0..1; RGBA channels are 0..1.
    /// </summary>
    public readonly record struct ColorV1Stop(
        double Offset,
        double R,
        double G,
        double B,
        double Alpha);

    /// <summary>
    /// Color fill for a single COLRv1 paint node.
    /// </summary>
    public readonly record struct ColorV1Fill(
        ColorV1FillKind Kind,
        double R,
        double G,
        double B,
        double Alpha,
        double X0,
        double Y0,
        double X1,
        double Y1,
        double X2,
        double Y2,
        double R0,
        double R1,
        IReadOnlyList<ColorV1Stop> Stops,
        ColorV1Extend Extend)
    {
        /// <summary>
        /// One shared empty list is reused by every solid fill, so their Stops is never null.
        /// </summary>
        private static readonly IReadOnlyList<ColorV1Stop> EmptyStops = Array.Empty<ColorV1Stop>();

        /// <summary>
        /// Keeps the given RGBA values, zeroes all geometry, attaches no stops and sets Extend to
        /// Pad.
        /// </summary>
        internal static ColorV1Fill Solid(
            double r,
            double g,
            double b,
            double a) =>
            new(
                ColorV1FillKind.Solid,
                r, g, b, a,
                0, 0, 0, 0, 0, 0, 0, 0,
                EmptyStops,
                ColorV1Extend.Pad);

        /// <summary>
        /// Color channels become opaque black (0, 0, 0, 1). The three points go to X0/Y0, X1/Y1 and
        /// X2/Y2, and the radii are zero. Stops and extend are stored exactly as passed, with no
        /// check.
        /// </summary>
        internal static ColorV1Fill LinearGradient(
            double x0,
            double y0,
            double x1,
            double y1,
            double x2,
            double y2,
            IReadOnlyList<ColorV1Stop> stops,
            ColorV1Extend extend) =>
            new(
                ColorV1FillKind.LinearGradient,
                0, 0, 0, 1,
                x0, y0, x1, y1, x2, y2, 0, 0,
                stops,
                extend);

        /// <summary>
        /// Parameter order differs from field order. For example, (x0, y0, r0) fill X0, Y0 and R0,
        /// while (x1, y1, r1) fill X1, Y1 and R1. X2 and Y2 stay zero.
        /// </summary>
        internal static ColorV1Fill RadialGradient(
            double x0,
            double y0,
            double r0,
            double x1,
            double y1,
            double r1,
            IReadOnlyList<ColorV1Stop> stops,
            ColorV1Extend extend) =>
            new(
                ColorV1FillKind.RadialGradient,
                0, 0, 0, 1,
                x0, y0, x1, y1, 0, 0, r0, r1,
                stops,
                extend);

        /// <summary>
        /// The center goes to X0 and Y0, but startAngle is stored in X1 and endAngle in Y1. For
        /// this kind those two fields hold angles, unconverted, rather than coordinates.
        /// </summary>
        internal static ColorV1Fill SweepGradient(
            double x0,
            double y0,
            double startAngle,
            double endAngle,
            IReadOnlyList<ColorV1Stop> stops,
            ColorV1Extend extend) =>
            new(
                ColorV1FillKind.SweepGradient,
                0, 0, 0, 1,
                x0, y0, startAngle, endAngle, 0, 0, 0, 0,
                stops,
                extend);
    }

    /// <summary>
    /// A single paint operation: fill a glyph outline with a color/gradient, optionally
    /// under an affine transform.
    /// </summary>
    public readonly record struct ColorV1Layer(
        int GlyphId,
        ColorV1Fill Fill,
        ColorV1Affine Transform,
        ColorV1CompositeMode BlendMode = ColorV1CompositeMode.SrcOver);
}
