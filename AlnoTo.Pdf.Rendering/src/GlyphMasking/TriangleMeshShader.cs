/*
 * Colours points by barycentric interpolation of per-vertex RGB over a fixed set of triangles. The
 * constructor derives one bounding box from all triangles, and ConvertToRgb rejects points outside
 * it before scanning the triangles in array order. The first triangle whose own box and
 * barycentric test accept the point supplies the colour, so the array order decides overlaps. Each
 * triangle precomputes its barycentric denominator and its box once, and interpolation rounds and
 * clamps each channel to a byte.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;
namespace GlyphMasking;

/// <summary>Färbt Punkte über ein Dreiecksnetz, indem die Eckfarben baryzentrisch interpoliert werden.</summary>
internal sealed class TriangleMeshShader : IRgbConverter
{
    /// <summary>Höchstzahl der Dreiecke einer Schattierung.</summary>
    public const int MaxTriangles = 400000;

    private const long MaximumCoefficients = 33554432L;
    private readonly MeshTriangle[] triangles;
    private readonly double minX;
    private readonly double minY;
    private readonly double maxX;
    private readonly double maxY;
    /// <summary>
    /// With no triangles the box stays at +∞ for the minima and −∞ for the maxima, so every point
    /// fails the box test and ConvertToRgb returns false.
    /// </summary>
    private TriangleMeshShader(MeshTriangle[] triangles)
    {
        this.triangles = triangles;
        minX = double.PositiveInfinity;
        minY = double.PositiveInfinity;
        maxX = double.NegativeInfinity;
        maxY = double.NegativeInfinity;
        foreach (MeshTriangle triangle in triangles)
        {
            minX = Math.Min(minX, triangle.MinX);
            minY = Math.Min(minY, triangle.MinY);
            maxX = Math.Max(maxX, triangle.MaxX);
            maxY = Math.Max(maxY, triangle.MaxY);
        }
    }
    public bool ConvertToRgb(double x, double y, out (byte R, byte G, byte B) rgb)
    {
        rgb = default;
        // A cheap rejection before the linear scan over all triangles.
        if (x < this.minX || x > this.maxX || y < this.minY || y > this.maxY)
        {
            return false;
        }

        // The first accepting triangle wins. Because of the edge tolerance, a point on an edge
        // shared by two triangles takes the colour of the earlier one.
        foreach (MeshTriangle triangle in this.triangles)
        {
            if (x < triangle.MinX || x > triangle.MaxX || y < triangle.MinY || y > triangle.MaxY)
            {
                continue;
            }

            if (triangle.TryGetBarycentric(x, y, out double alpha, out double beta, out double gamma))
            {
                rgb = Interpolate(in triangle, alpha, beta, gamma);
                return true;
            }
        }

        return false;
    }

    /// <summary>Farbe aus den Eckfarben und den baryzentrischen Gewichten, gerundet und begrenzt.</summary>
    private static (byte R, byte G, byte B) Interpolate(in MeshTriangle start, double alpha, double beta, double gamma)
    {
        var w = new BarycentricWeights { WeightA = alpha, WeightB = beta, WeightC = gamma };
        return (Blend(start.Red0, start.Red1, start.Red2, ref w),
                Blend(start.Green0, start.Green1, start.Green2, ref w),
                Blend(start.Blue0, start.Blue1, start.Blue2, ref w));
    }
    /// <summary>
    /// Weights may be slightly negative within the edge tolerance, so the sum is rounded and
    /// clamped. Weights 0.5, 0.25 and 0.25 with reds 200, 100 and 0 give 125.
    /// </summary>
    private static byte Blend(byte first, byte second, byte third, ref BarycentricWeights weights)
        => (byte)Math.Clamp(Math.Round(weights.WeightA * first + weights.WeightB * second + weights.WeightC * third),
            0, 255);
    /// <summary>
    /// Reals are truncated toward zero, so 2.9 reads as 2.
    /// </summary>
    private static int? ReadInt(PdfObject? raw) => raw switch
    {
        PdfInteger integer => (int)integer.Value,
        PdfReal real => (int)real.Value,
        _ => null,
    };
    /// <summary>
    /// Non-array input gives an empty result, and non-numeric elements are skipped.
    /// </summary>
    private static double[] ReadNumbers(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray array)
        {
            return Array.Empty<double>();
        }
        var result = new List<double>(array.Count);
        foreach (PdfObject element in array)
        {
            PdfObject value = resolver.Resolve(element);
            if (value is PdfInteger integer)
            {
                result.Add(integer.Value);
            }
            else if (value is PdfReal real)
            {
                result.Add(real.Value);
            }
        }
        return result.ToArray();
    }
    /// <summary>Ein Dreieck mit Eckpunkten, Eckfarben und Begrenzungsrechteck.</summary>
    private readonly struct MeshTriangle
    {
        private readonly double x0;
        private readonly double y0;
        private readonly double x1;
        private readonly double y1;
        private readonly double x2;
        private readonly double y2;
        /// <summary>Nenner der baryzentrischen Koordinaten; nahe 0 bei entarteten Dreiecken.</summary>
        private readonly double denominator;
        private readonly byte red0;
        private readonly byte green0;
        private readonly byte blue0;
        private readonly byte red1;
        private readonly byte green1;
        private readonly byte blue1;
        private readonly byte red2;
        private readonly byte green2;
        private readonly byte blue2;
        private readonly double minX;
        private readonly double minY;
        private readonly double maxX;
        private readonly double maxY;
        /// <summary>
        /// Copies the coordinates and colours of the three points and computes the denominator and
        /// box once, so each later lookup only evaluates two linear expressions.
        /// </summary>
        public MeshTriangle(AlnoTo.Grafik.GitterDreieck raw)
        {
            AlnoTo.Grafik.GitterPunkt a = raw.A, b = raw.B;
            AlnoTo.Grafik.GitterPunkt c = raw.C;
            AlnoTo.Grafik.GitterPunkt p0 = a, p1 = b;
            x0 = p0.X;
            y0 = p0.Y;
            x1 = p1.X;
            y1 = p1.Y;
            x2 = c.X;
            y2 = c.Y;
            red0 = p0.R;
            green0 = p0.G;
            blue0 = p0.B;
            red1 = p1.R;
            green1 = p1.G;
            blue1 = p1.B;
            red2 = c.R;
            green2 = c.G;
            blue2 = c.B;
            // Twice the signed area of the triangle; its sign follows the winding order. For
            // (0,0), (1,0), (0,1) it is (0 − 1) · 0 + (0 − 1) · (0 − 1) = 1.
            denominator = (y1 - y2) * (x0 - x2) + (x2 - x1) * (y0 - y2);
            minX = Math.Min(x0, Math.Min(x1, x2));
            minY = Math.Min(y0, Math.Min(y1, y2));
            maxX = Math.Max(x0, Math.Max(x1, x2));
            maxY = Math.Max(y0, Math.Max(y1, y2));
        }
        public byte Red0 => red0;
        public byte Green0 => green0;
        public byte Blue0 => blue0;
        public byte Red1 => red1;
        public byte Green1 => green1;
        public byte Blue1 => blue1;
        public byte Red2 => red2;
        public byte Green2 => green2;
        public byte Blue2 => blue2;
        public double MinX => minX;
        public double MinY => minY;
        public double MaxX => maxX;
        public double MaxY => maxY;
        /// <returns>Ob der Punkt im Dreieck liegt.</returns>
        public bool TryGetBarycentric(double x, double y, out double alpha, out double beta, out double gamma)
        {
            alpha = beta = gamma = 0;
            // Collinear or near-collinear points give a tiny denominator, so such triangles never
            // match any point.
            if (Math.Abs(denominator) < 1e-12)
            {
                return false;
            }

            // For the triangle (0,0), (1,0), (0,1) and the point (0.25, 0.25), alpha = (−1 · 0.25
            // + −1 · −0.75) / 1 = 0.5, beta = 0.25 and gamma = 0.25. These weights recombine to
            // the point itself.
            alpha = ((y1 - y2) * (x - x2) + (x2 - x1) * (y - y2)) / denominator;
            beta = ((y2 - y0) * (x - x2) + (x0 - x2) * (y - y2)) / denominator;
            gamma = 1.0 - alpha - beta;
            // The −1e-6 tolerance accepts points on or barely outside an edge, so rounding does
            // not leave gaps between adjacent triangles.
            return alpha >= -1e-6 && beta >= -1e-6 && gamma >= -1e-6;
        }
    }

    /// <summary>Rechnet Komponenten einer Farbart nach RGB um.</summary>
    private sealed class ColorConverter
    {
        public ShadingColorKind ColorKind;
        /// <summary>
        /// Forwards to ShadingColor.ToRgb using whatever kind is currently stored in the field.
        /// </summary>
        internal (byte R, byte G, byte B) ToRgb(IReadOnlyList<double> comps)
            => ShadingColor.ToRgb(this.ColorKind, comps);
    }

    /// <summary>
    /// Auto layout lets the runtime order the three doubles; Blend takes the struct by ref, so it
    /// is not copied for each channel.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct BarycentricWeights
    {
        /// <summary>Baryzentrische Gewichte der drei Ecken.</summary>
        public double WeightA, WeightB, WeightC;
    }
}
