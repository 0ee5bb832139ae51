using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Evaluates trendline / moving-average definitions over data series with the standard least-squares fits.
/// Fits run on the transformed axes (log-x for logarithmic, log-y for exponential, both for power), and
/// points whose coordinates are not finite after the transform are skipped.
/// </summary>
public static class ChartTrend {
    /// <summary>
    /// Least-squares coefficients for <paramref name="trend" /> over the points, constant term first;
    /// exponential, logarithmic and power trends return [intercept, slope] in the fitted space. Returns
    /// <c>null</c> when there are no more usable points than the fitted order, or when the fit is singular.
    /// </summary>
    public static double[] Fit(ChartTrendline trend, IReadOnlyList<double> xs, IReadOnlyList<double> ys) {
        ArgumentNullException.ThrowIfNull(trend);
        ArgumentNullException.ThrowIfNull(xs);
        ArgumentNullException.ThrowIfNull(ys);
        // Only the pairs present in both lists are used; extra entries in the longer list are
        // ignored.
        var count = Math.Min(xs.Count, ys.Count);
        List<double> X = [];
        List<double> Y = [];
        for (var i = 0; i < count; i++) {
            var x = xs[i];
            var y = ys[i];
            // Points whose logarithm is undefined are dropped before the fit. For example, y ≤ 0
            // is dropped for Exponential, and x ≤ 0 or y ≤ 0 for Power.
            switch (trend.Kind) {
                case ChartTrendlineKind.Exponential:
                    if (y <= 0) {
                        continue;
                    }

                    y = Math.Log(y);
                    break;
                case ChartTrendlineKind.Logarithmic:
                    if (x <= 0) {
                        continue;
                    }

                    x = Math.Log(x);
                    break;
                case ChartTrendlineKind.Power:
                    if (x <= 0 || y <= 0) {
                        continue;
                    }

                    x = Math.Log(x);
                    y = Math.Log(y);
                    break;
            }

            // This also drops NaN or infinite input for the kinds that are not transformed.
            if (double.IsFinite(x) && double.IsFinite(y)) {
                X.Add(x);
                Y.Add(y);
            }
        }

        // Polynomial order is clamped to 2..6; every other kind fits a straight line on its
        // transformed axes.
        var order = trend.Kind == ChartTrendlineKind.Polynomial ? Math.Clamp(trend.Order, 2, 6) : 1;
        // The fit needs more usable points than the order, so a quadratic needs at least 3 points.
        return X.Count <= order ? null : Fit(X, Y, order);
    }
    /// <summary>
    /// Evaluates the trend at <paramref name="steps" /> + 1 evenly spaced x positions across the range of the
    /// points, returning the <c>(x, y)</c> samples with a finite y. <c>MovingAverage</c> trends return the
    /// windowed average of the samples in their given order instead.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> Evaluate(ChartTrendline trend, IReadOnlyList<double> xs,
        IReadOnlyList<double> ys, int steps) {
        ArgumentNullException.ThrowIfNull(trend);
        List<(double X, double Y)> path = [];
        var count = Math.Min(xs.Count, ys.Count);
        if (trend.Kind == ChartTrendlineKind.MovingAverage) {
            // The window is clamped to 2..255. With fewer points than the window, no sample is
            // produced.
            var window = Math.Clamp(trend.Period, 2, 255);
            for (var i = window - 1; i < count; i++) {
                double sum = 0;
                for (var j = i - window + 1; j <= i; j++) {
                    sum += ys[j];
                }

                // Each average is placed at the x of the last point in its window.
                path.Add((xs[i], sum / window));
            }

            return path;
        }

        var coefficients = Fit(trend, xs, ys);
        if (coefficients == null || count == 0) {
            return path;
        }

        // The range covers every point, including ones Fit skipped. Samples where Apply returns
        // NaN, such as x ≤ 0 for Logarithmic, are dropped below.
        var xMin = xs.Take(count).Min();
        var xMax = xs.Take(count).Max();
        steps = Math.Clamp(steps, 1, 1000);
        for (var step = 0; step <= steps; step++) {
            // For example, xMin 0, xMax 10 and steps 4 give x = 0, 2.5, 5, 7.5 and 10.
            var x = xMin + ((xMax - xMin) * step / steps);
            var y = Apply(trend.Kind, coefficients, x);
            if (double.IsFinite(y)) {
                path.Add((x, y));
            }
        }

        return path;
    }
    /// <summary>Applies fitted coefficients (as returned by <see cref="Fit" />) at <paramref name="x" />.</summary>
    public static double Apply(ChartTrendlineKind kind, IReadOnlyList<double> c, double x) {
        ArgumentNullException.ThrowIfNull(c);
        switch (kind) {
            case ChartTrendlineKind.Exponential:
                // For Exponential, c[0] and c[1] are the intercept and slope of ln y, so y =
                // e^c[0] · e^(c[1]·x).
                return Math.Exp(c[0] + c[1] * x);
            case ChartTrendlineKind.Logarithmic:
                return x <= 0 ? double.NaN : c[0] + (c[1] * Math.Log(x));
            case ChartTrendlineKind.Power:
                return x <= 0 ? double.NaN : Math.Exp(c[0]) * Math.Pow(x, c[1]);
        }

        // Horner's method, highest power first.
        double y = 0;
        // Linear, Polynomial and any other kind use the polynomial form. Coefficients run constant
        // term first, so [a, b] gives a + b·x.
        for (var i = c.Count - 1; i >= 0; i--) {
            y = (y * x) + c[i];
        }

        return y;
    }
    private static double[] Fit(List<double> xs, List<double> ys, int order) {
        var n = order + 1;
        var normal = new double[n, n + 1];
        for (var p = 0; p < xs.Count; p++) {
            // Powers x^0 .. x^(2 * order).
            var powers = new double[(2 * order) + 1];
            // The normal equations have entry (r, c) = Σx^(r+c) and right side Σx^r·y. For order 1
            // this gives [[n, Σx], [Σx, Σx²]].
            powers[0] = 1;
            for (var k = 1; k < powers.Length; k++) {
                powers[k] = powers[k - 1] * xs[p];
            }

            for (var r = 0; r < n; r++) {
                for (var c = 0; c < n; c++) {
                    normal[r, c] += powers[r + c];
                }

                normal[r, n] += powers[r] * ys[p];
            }
        }

        var tolerance = new double[n];
        for (var r = 0; r < n; r++) {
            tolerance[r] = Math.Abs(normal[r, r]) * n * xs.Count * (Math.BitIncrement(1.0) - 1.0);
        }

        // Gauss-Jordan elimination with partial pivoting.
        for (var col = 0; col < n; col++) {
            var pivot = col;
            for (var row = col + 1; row < n; row++) {
                if (Math.Abs(normal[row, col]) > Math.Abs(normal[pivot, col])) {
                    pivot = row;
                }
            }

            // A pivot this small means the system is singular, for example when all x are equal,
            // so no fit is returned.
            if (Math.Abs(normal[pivot, col]) < Math.Max(1e-300, tolerance[col])) {
                return null;
            }

            for (var c = 0; c <= n; c++) {
                (normal[pivot, c], normal[col, c]) = (normal[col, c], normal[pivot, c]);
            }

            // Rows both above and below the pivot are cleared, which leaves a diagonal matrix.
            // Each coefficient is then a single division.
            for (var row = 0; row < n; row++) {
                if (row == col) {
                    continue;
                }

                var factor = normal[row, col] / normal[col, col];
                for (var c = col; c <= n; c++) {
                    normal[row, c] -= factor * normal[col, c];
                }
            }
        }

        var coefficients = new double[n];
        for (var row = 0; row < n; row++) {
            coefficients[row] = normal[row, n] / normal[row, row];
            // High powers of large x values can overflow; a non-finite coefficient means no fit is
            // returned.
            if (!double.IsFinite(coefficients[row])) {
                return null;
            }
        }

        return coefficients;
    }
}
