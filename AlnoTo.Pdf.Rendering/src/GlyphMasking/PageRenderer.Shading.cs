using System;
using System.Collections.Generic;

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;

using Strings;

namespace GlyphMasking
{
    /// <summary>A sampled gradient: its geometry, extend flags and a color lookup table over the scalar domain.</summary>
    internal readonly record struct ShadingRamp(bool IsRadial, double[] Coords, bool ExtendStart, bool ExtendEnd, (byte, byte, byte)[] Lut);

    /// <summary>Axial (type 2) or radial (type 3) gradient fill: one shared color function over the scalar domain, plus the geometry.</summary>
    internal sealed class FunctionShading : IRgbConverter
    {
        private readonly bool isRadial;

        private readonly double[]? coords;

        private readonly double domainStart;

        private readonly double domainEnd;

        private readonly bool extendStart;

        private readonly bool extendEnd;

        private readonly PdfFunction function;

        private readonly ShadingColorKind colorKind;

        private FunctionShading(bool isRadial, double[]? coords, double domainStart, double domainEnd, bool extendStart, bool extendEnd, PdfFunction function, ShadingColorKind colorKind)
        {
            this.isRadial = isRadial;
            this.coords = coords;
            this.domainStart = domainStart;
            this.domainEnd = domainEnd;
            this.extendStart = extendStart;
            this.extendEnd = extendEnd;
            this.function = function;
            this.colorKind = colorKind;
        }

        /// <summary>Resolves a shading operand (shading dictionary or shading stream) into a color source.</summary>
        /// <param name="resolver">The resource-resolving object store.</param>
        /// <param name="shading">The resolved shading object.</param>
        /// <returns>The shading source; mesh shadings (types 4-7) are handed to the mesh shader; <see langword="null"/> for any other unsupported shading.</returns>
        public static IRgbConverter? Parse(ObjectResolver resolver, PdfObject shading)
        {
            PdfDictionary? dictionary = shading as PdfDictionary ?? (shading as PdfStream)?.Dictionary;
            if (dictionary == null)
                return null;
            int? type = ReadInt(resolver.Resolve(dictionary[StringTable.CachedString355()]));
            // Types 4 to 7 go to the mesh shader, and any other type except 2 and 3 is
            // unsupported.
            if (type is >= 4 and <= 7)
                return TriangleMeshShader.Parse(resolver, shading, dictionary, type.Value);
            if (!(type is 2 || type == 3))
                return null;
            ShadingColorKind? kind = ShadingColor.ReadKind(resolver, dictionary[StringTable.CachedString064()]);
            if (!kind.HasValue)
                return null;
            ShadingColorKind item = kind.GetValueOrDefault();
            int components = ShadingColor.Components(item);
            // Non-numeric entries are dropped rather than kept as gaps, so the length counts only
            // numbers and later values shift forward.
            double[] array = ReadNumbers(resolver, dictionary[StringTable.CachedString356()]);
            // Axial needs x0 y0 x1 y1 and radial needs x0 y0 r0 x1 y1 r1; extra numbers are
            // ignored.
            int required = ((type.GetValueOrDefault() == 2) ? 4 : 6);
            if (array.Length < required)
                return null;
            (double Start, double End) domain = ReadDomain(resolver, dictionary[StringTable.CachedString279()]);
            // Fewer than two domain numbers default to 0..1.
            var (start, end) = domain;
            (bool Start, bool End) extend = ReadExtend(resolver, dictionary[StringTable.CachedString357()]);
            var (extendFirst, extendLast) = extend;
            PdfObject pdfObject = resolver.Resolve(dictionary[StringTable.CachedString358()]);
            // The function is built for the component count of the color kind. If it cannot be
            // built, the whole shading is rejected.
            PdfFunction pdfFunction = PdfFunction.TryBuild(resolver, pdfObject, components);
            if (pdfFunction == null)
                return null;
            return new FunctionShading(type.GetValueOrDefault() == 3, array, start, end, extendFirst, extendLast, pdfFunction, item);
        }

        /// <summary>Builds a gradient source from its geometry, domain, extend flags and color function.</summary>
        /// <param name="isRadial">Whether the geometry is radial (true) or axial (false).</param>
        /// <param name="coords">The coordinate (and radius) vector.</param>
        /// <param name="domainStart">The scalar-domain start.</param>
        /// <param name="domainEnd">The scalar-domain end.</param>
        /// <param name="extendStart">Whether the gradient extends beyond its start.</param>
        /// <param name="extendEnd">Whether the gradient extends beyond its end.</param>
        /// <param name="function">The color function.</param>
        /// <param name="colorKind">The color space of the function's output.</param>
        /// <returns>A gradient-fill source.</returns>
        internal static FunctionShading Create(bool isRadial, double[] coords, double domainStart, double domainEnd, bool extendStart, bool extendEnd, PdfFunction function, ShadingColorKind colorKind)
        {
            return new FunctionShading(isRadial, coords, domainStart, domainEnd, extendStart, extendEnd, function, colorKind);
        }

        /// <summary>Builds a gradient color table of <paramref name="count" /> evenly spaced function evaluations over the domain; fewer than 2 entries yield a 2-color table.</summary>
        /// <param name="count">The table size.</param>
        /// <returns>The sampled gradient.</returns>
        internal ShadingRamp Sample(int count)
        {
            // A count below 2 is raised to 2 so the divisor num - 1 is never zero.
            int num = Math.Max(count, 2);
            var lut = new (byte, byte, byte)[num];
            for (int j = 0; j < num; j++)
            {
                // Both domain ends are sampled exactly. For domain 0..1 and count 5, t is 0, 0.25,
                // 0.5, 0.75 and 1.
                double t = domainStart + (double)j / (double)(num - 1) * (domainEnd - domainStart);
                lut[j] = ShadingColor.ToRgb(colorKind, function.Evaluate(t));
            }
            return new ShadingRamp(isRadial, coords, extendStart, extendEnd, lut);
        }

        /// <summary>Computes the gradient color at one point.</summary>
        /// <param name="x">The X coordinate.</param>
        /// <param name="y">The Y coordinate.</param>
        /// <param name="rgb">The resulting color.</param>
        /// <returns><see langword="false"/> when the point lies outside the gradient (beyond an end that is not extended).</returns>
        public bool ConvertToRgb(double x, double y, out (byte, byte, byte) rgb)
        {
            rgb = default;
            if (!TryGetParameter(x, y, out var parameter))
                return false;

            // This maps [0,1] linearly onto the domain, so domain 10..20 and parameter 0.3 give t
            // = 13.
            double t = domainStart + parameter * (domainEnd - domainStart);
            double[] values = function.Evaluate(t);
            rgb = ShadingColor.ToRgb(colorKind, values);
            return true;
        }

        /// <summary>Finds the gradient parameter in [0,1] for a point: axial by projection onto the axis, radial as the largest root of the circle equation.</summary>
        /// <param name="x">The X coordinate.</param>
        /// <param name="y">The Y coordinate.</param>
        /// <param name="parameter">The gradient parameter in [0,1].</param>
        /// <returns><see langword="false"/> when the point is not covered by the gradient.</returns>
        private bool TryGetParameter(double x, double y, out double parameter)
        {
            parameter = 0.0;
            if (!isRadial)
                return this.TryAxialParameter(x, y, out parameter);
            return TryRadialParameter(x, y, out parameter);
        }

        private bool TryAxialParameter(double x, double y, out double parameter)
        {
            parameter = 0.0;
            // Coords must hold at least 4 numbers here and 6 in the radial case. Parse checks
            // this, but Create passes coords through unchecked.
            double x0 = coords![0];
            double y0 = coords![1];
            double x1 = coords![2];
            double y1 = coords![3];
            double dx = x1 - x0;
            double dy = y1 - y0;
            double lengthSquared = (dx * dx) + (dy * dy);
            // A zero-length axis or a NaN length leaves the point uncovered; the negated test also
            // catches NaN.
            if (!(lengthSquared > 0.0))
                return false;

            // Projection onto the axis works like this: for axis (0,0)-(10,0), point (5,3) gives
            // 50/100 = 0.5, and point (-2,0) gives -0.2, which is covered only if the start
            // extends.
            return ApplyExtend((((x - x0) * dx) + ((y - y0) * dy)) / lengthSquared, out parameter);
        }

        private bool TryRadialParameter(double x, double y, out double parameter)
        {
            parameter = 0.0;
            double x0 = coords![0];
            double y0 = coords![1];
            double startRadius = coords![2];
            double x1 = coords![3];
            double y1 = coords![4];
            double endRadius = coords![5];
            double dx = x1 - x0;
            double dy = y1 - y0;
            double radiusDelta = endRadius - startRadius;
            double px = x - x0;
            double py = y - y0;
            // This solves |p - t*d| = r0 + t*dr for t, where p is the point relative to the first
            // centre, d is the centre offset and dr is the radius change. Expanding gives a*t^2 +
            // b*t + c = 0.
            double a = (dx * dx) + (dy * dy) - (radiusDelta * radiusDelta);
            double b = -2.0 * ((px * dx) + (py * dy) + (startRadius * radiusDelta));
            double c = (px * px) + (py * py) - (startRadius * startRadius);
            // Starting at negative infinity lets the first accepted root always replace it.
            double t = double.NegativeInfinity;
            bool found = false;
            // When a is near zero the equation becomes linear, as when the centre moves exactly as
            // fast as the radius grows. If b is also near zero there is no root and the point is
            // not covered.
            if (Math.Abs(a) < 1E-12)
            {
                if (Math.Abs(b) >= 1E-12)
                    ConsiderRoot((0.0 - c) / b, startRadius, radiusDelta, ref t, ref found);
            }
            else
            {
                double discriminant = (b * b) - (4.0 * a * c);
                if (discriminant >= 0.0)
                {
                    double root = Math.Sqrt(discriminant);
                    // Both roots are offered. The larger accepted t wins, matching the rule that
                    // later circles cover earlier ones.
                    ConsiderRoot(((0.0 - b) + root) / (2.0 * a), startRadius, radiusDelta, ref t, ref found);
                    ConsiderRoot(((0.0 - b) - root) / (2.0 * a), startRadius, radiusDelta, ref t, ref found);
                }
            }
            if (!found)
                return false;

            // An accepted root from an extended end, such as t = 1.4, is pinned to 1 so the end
            // color repeats.
            parameter = Math.Clamp(t, 0.0, 1.0);
            return true;
        }

        /// <summary>Maps an unclamped parameter into [0,1], honouring the extend flags.</summary>
        /// <param name="value">The unclamped parameter.</param>
        /// <param name="parameter">The parameter in [0,1].</param>
        /// <returns><see langword="false"/> when the parameter lies beyond an end that is not extended.</returns>
        private bool ApplyExtend(double value, out double parameter)
        {
            parameter = 0.0;
            if (value < 0.0)
            {
                if (!extendStart)
                    return false;

                parameter = 0.0;
                return true;
            }

            if (value > 1.0)
            {
                if (!extendEnd)
                    return false;

                parameter = 1.0;
                return true;
            }

            parameter = value;
            return true;
        }

        private static (double Start, double End) ReadDomain(ObjectResolver resolver, PdfObject raw)
        {
            double[] array = ReadNumbers(resolver, raw);
            if (array.Length < 2)
                return (0.0, 1.0);

            return (array[0], array[1]);
        }

        private static (bool Start, bool End) ReadExtend(ObjectResolver resolver, PdfObject raw)
        {
            // Fewer than two entries means neither end extends; a non-boolean entry counts as
            // false.
            if (resolver.Resolve(raw) is PdfArray pdfArray && pdfArray.Count >= 2)
            {
                PdfBoolean? pdfBoolean = resolver.Resolve(pdfArray[0]) as PdfBoolean;
                bool item = pdfBoolean != null && pdfBoolean.Value;
                pdfBoolean = resolver.Resolve(pdfArray[1]) as PdfBoolean;
                bool item2 = pdfBoolean != null && pdfBoolean.Value;
                return (item, item2);
            }

            return (false, false);
        }

        private static double[] ReadNumbers(ObjectResolver resolver, PdfObject raw)
        {
            if (resolver.Resolve(raw) is not PdfArray pdfArray)
                return [];

            var list = new List<double>(pdfArray.Count);
            // Unresolvable or non-numeric items are skipped, so [0 /x 1] reads as [0, 1].
            foreach (PdfObject item in pdfArray)
            {
                double? num = ReadNumber(resolver.Resolve(item));
                if (num.HasValue)
                {
                    double value = num.GetValueOrDefault();
                    list.Add(value);
                }
            }

            return list.ToArray();
        }

        private static int? ReadInt(PdfObject value)
        {
            if (value is PdfInteger pdfInteger)
                return (int)pdfInteger.Value;

            if (value is PdfReal pdfReal)
                return (int)pdfReal.Value;

            return null;
        }

        private static double? ReadNumber(PdfObject value)
        {
            if (value is PdfInteger pdfInteger)
                return pdfInteger.Value;

            if (value is PdfReal pdfReal)
                return pdfReal.Value;

            return null;
        }

        private void ConsiderRoot(double t, double startRadius, double radiusDelta, ref double bestT, ref bool hasRoot)
        {
            // Roots that need a negative radius are never drawn.
            if (startRadius + t * radiusDelta < 0.0)
                return;

            // A t outside [0,1] is accepted only when that end is extended. NaN fails every
            // comparison and is rejected here.
            if ((!(t >= 0.0) || !(t <= 1.0)) && (!(t < 0.0) || !extendStart) && (!(t > 1.0) || !extendEnd))
                return;

            if (t > bestT)
            {
                bestT = t;
                hasRoot = true;
            }
        }
    }
}
