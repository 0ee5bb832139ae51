/*
 * Builds a linear or logarithmic axis scale from a data range and optional axis settings, then
 * answers position and tick queries from the stored bounds. Compute normalizes the range, picks a
 * zero-anchored or data-anchored base, pads it, chooses a major unit and snaps the bounds outward
 * to multiples of it; a usable log base instead routes to ComputeLog, which snaps to whole powers.
 * Fraction, MajorTicks and MinorTicks read only the record's fields. Clean and the 1e-9 tolerances
 * keep floating-point noise out of bounds and tick values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Computes clean, deterministic axis ticks instead of relying on a backend's
/// platform-dependent numeric labels. <see cref="LogBase"/> is present only
/// for a true logarithmic axis.
/// </summary>
public sealed record ChartAxisScale(
    double Min, double Max, double MajorUnit, double MinorUnit,
    double? LogBase, bool Reversed)
{
    /// <summary>Defensive cap for pathological data ranges.</summary>
    public const int MaxTicks = 200;

    /// <summary>Computes deterministic ticks over the actual data range.</summary>
    public static ChartAxisScale Compute(
        double dataMin, double dataMax, ChartAxis? axis, bool pad = true, int maxIntervals = 10)
    {
        // Non-finite input falls back to the range 0 to 1.
        if (!double.IsFinite(dataMin) || !double.IsFinite(dataMax)) { dataMin = 0; dataMax = 1; }
        if (dataMin > dataMax) (dataMin, dataMax) = (dataMax, dataMin);
        var reversed = axis?.Reversed ?? false;
        if (axis?.LogBase is { } logBase && double.IsFinite(logBase) && logBase > 1)
            return ComputeLog(dataMin, dataMax, axis, logBase, reversed);
        double? explicitMin = Finite(axis?.Min);
        double? explicitMax = Finite(axis?.Max);

        double min, max;
        // Ranges of one sign anchor at zero unless the data sits tightly away from it: data
        // 90..100 keeps 90 because 90 exceeds 100*5/6, while 10..100 starts at 0; the negative
        // branch mirrors this.
        if (dataMin >= 0) { min = dataMax > 0 && dataMin > dataMax * 5 / 6 ? dataMin : 0; max = dataMax; }
        else if (dataMax <= 0) { max = dataMax < dataMin * 5 / 6 && dataMax != 0 ? dataMax : 0; min = dataMin; }
        else { min = dataMin; max = dataMax; }
        min = explicitMin ?? min;
        max = explicitMax ?? max;
        // Widens an empty or inverted range: min 0 gives 0..1, and min 50 gives 50..55.
        if (max <= min) max = min + (min == 0 ? 1 : Math.Abs(min) * 0.1);

        double span = max - min;
        // Adds 5% padding only on a side away from zero and only when that bound is not explicit,
        // so 0..100 gives a view top of 105.
        double view = explicitMax is { } explicitView ? explicitView
            : pad && max > 0 ? max + span * 0.05 : max;
        double viewMin = explicitMin is { } explicitViewMin ? explicitViewMin
            : pad && min < 0 ? min - span * 0.05 : min;
        double unit = Finite(axis?.MajorUnit) is > 0 and var useful
            ? useful : NiceUnit(view - viewMin, maxIntervals);
        // An explicit major unit is dropped if it would exceed MaxTicks intervals.
        if ((view - viewMin) / unit > MaxTicks) unit = NiceUnit(view - viewMin, maxIntervals);
        // Snaps outward to unit multiples; the tolerance stops a value already on a multiple from
        // moving a whole step, and view 105 with unit 20 gives 120.
        double pad0 = explicitMin ?? Math.Floor(viewMin / unit + 1e-9) * unit;
        double pad1 = explicitMax ?? Math.Ceiling(view / unit - 1e-9) * unit;
        if (pad1 <= pad0) pad1 = pad0 + unit;
        // An explicit minor unit is kept only if it yields at most 1000 intervals, otherwise
        // minors are a fifth of the major unit.
        double minor = Finite(axis?.MinorUnit) is > 0 and var usefulMinor
            && (pad1 - pad0) / usefulMinor <= 1000 ? usefulMinor : unit / 5;

        return new ChartAxisScale(Clean(pad0), Clean(pad1), unit, minor, null, reversed);
    }

    private static ChartAxisScale ComputeLog(
        double dataMin, double dataMax, ChartAxis axis, double logBase, bool reversed)
    {
        // Logarithms need positive values, so non-positive data falls back to the other end or to
        // 1.
        double floor = dataMin > 0 ? dataMin : dataMax > 0 ? dataMax : 1;
        double ceiling = dataMax > 0 ? dataMax : floor;
        // Base 10 with data 3..450 and no explicit bounds gives 1..1000.
        double min = Finite(axis.Min) is > 0 and var explicitMin
            ? explicitMin : Math.Pow(logBase, Math.Floor(Math.Log(floor, logBase) + 1e-9));
        double max = Finite(axis.Max) is > 0 and var explicitMax
            ? explicitMax : Math.Pow(logBase, Math.Ceiling(Math.Log(ceiling, logBase) - 1e-9));
        if (max <= min) max = min * logBase;
        // The major unit counts exponent steps; minor unit equals it because MinorTicks takes a
        // separate log path.
        double unit = Finite(axis.MajorUnit) is > 0 and var decades ? decades : 1;
        if ((Math.Log(max, logBase) - Math.Log(min, logBase)) / unit > MaxTicks)
            unit = Math.Ceiling((Math.Log(max, logBase) - Math.Log(min, logBase)) / MaxTicks);
        return new ChartAxisScale(min, max, unit, unit, logBase, reversed);
    }

    /// <summary>Maps a value to the normalized logical-plot coordinate.</summary>
    public double Fraction(double value)
    {
        // On log axes non-positive values map as Min; a zero span yields a non-finite result that
        // becomes 0.
        double fraction = LogBase is { } logBase
            ? (Math.Log(value > 0 ? value : Min, logBase) - Math.Log(Min, logBase))
              / (Math.Log(Max, logBase) - Math.Log(Min, logBase))
            : (value - Min) / (Max - Min);
        if (!double.IsFinite(fraction)) fraction = 0;
        fraction = Math.Clamp(fraction, 0, 1);
        return Reversed ? 1 - fraction : fraction;
    }

    /// <summary>Major tick values, including both endpoints.</summary>
    public IReadOnlyList<double> MajorTicks() => Ticks(MajorUnit);

    /// <summary>Minor tick values, excluding majors.</summary>
    public IReadOnlyList<double> MinorTicks()
    {
        if (LogBase is { } logBase)
        {
            var ticks = new List<double>();
            // Log minors are the multiples 2 up to base minus one, capped at 19, of each major,
            // kept below Max.
            foreach (var decade in MajorTicks())
                for (int i = 2; i < logBase && i < 20; i++)
                {
                    var value = decade * i;
                    if (value < Max && ticks.Count < MaxTicks) ticks.Add(value);
                }
            return ticks;
        }
        var majors = MajorTicks();
        // Removes minors lying within a relative tolerance of any major.
        return Ticks(MinorUnit).Where(v => !majors.Any(m => Math.Abs(m - v) < MinorUnit * 1e-6)).ToList();
    }

    private IReadOnlyList<double> Ticks(double unit)
    {
        var result = new List<double>();
        if (LogBase is { } logBase)
        {
            double first = Math.Log(Min, logBase), last = Math.Log(Max, logBase);
            // Steps the exponent; rounding it to 9 digits stops accumulated drift from turning
            // 1000 into a near miss.
            for (double e = first; e <= last + 1e-9 && result.Count <= MaxTicks; e += unit)
                result.Add(Clean(Math.Pow(logBase, Math.Round(e, 9))));
            return result;
        }
        if (unit <= 0) return new[] { Min, Max };
        // The tolerance includes Max when the span is an exact unit multiple; the count is capped
        // at 1000.
        int count = (int)Math.Min(1000, Math.Floor((Max - Min) / unit + 1e-9));
        for (int i = 0; i <= count; i++) result.Add(Clean(Min + i * unit));
        return result;
    }

    private static double NiceUnit(double span, int maxIntervals)
    {
        if (span <= 0 || !double.IsFinite(span)) return 1;
        // Starts one decade below span/maxIntervals and tries 1, 2, 5 at rising powers of ten:
        // span 105 with 10 intervals rejects 1 to 10 (10 gives 10.5 intervals) and returns 20.
        double coarse = Math.Floor(Math.Log10(span / Math.Max(1, maxIntervals))) - 1;
        for (int d = 0; d < 6; d++)
            foreach (var step in (ReadOnlySpan<double>)[1, 2, 5])
            {
                var unit = step * Math.Pow(10, coarse + d);
                if (span / unit <= maxIntervals + 1e-9) return unit;
            }
        // Reached only if none of the 18 candidates fits.
        return Math.Pow(10, Math.Ceiling(Math.Log10(span)));
    }

    private static double? Finite(double? value) => value is { } v && double.IsFinite(v) ? v : null;
    /// <summary>
    /// Zeroes tiny magnitudes and rounds to 12 decimals so ticks compare and print stably.
    /// </summary>
    private static double Clean(double value) => Math.Abs(value) < 1e-12 ? 0 : Math.Round(value, 12);
}
