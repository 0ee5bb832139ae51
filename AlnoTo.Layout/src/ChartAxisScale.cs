/*
 * Builds a numeric scale for a chart axis from a data extent and optional per-axis overrides, then
 * turns values into 0–1 positions and produces major and minor tick lists. Compute sends log axes
 * to computeLogarithmic; linear axes get a zero-anchored range, optional 5% padding, a 1-2-5 step
 * from NiceNumber and bounds snapped to multiples of that step. The resulting record holds all
 * state, and Fraction, MajorTicks and MinorTicks only read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>Concrete numeric scale for a chart axis.</summary>
public sealed record class ChartAxisScale(double Min, double Max, double MajorUnit, double MinorUnit, double? LogBase, bool Reversed)
{
	/// <summary>Compute a scale for the given data extent. Null/non-finite axis bounds are auto-computed;
	/// padding applies to linear axes only; pad:false is honored verbatim.</summary>
	public static ChartAxisScale? Compute(
		double dataMin,
		double dataMax,
		ChartAxis? axis,
		bool pad = true,
		int maxIntervals = 10)
	{
		if (!double.IsFinite(dataMin) || !double.IsFinite(dataMax))
		{
			dataMin = 0;
			dataMax = 1;
		}

		if (dataMin > dataMax)
		{
			(dataMin, dataMax) = (dataMax, dataMin);
		}

		var reversed = axis?.Reversed ?? false;
		if (axis?.LogBase is { } logBase && double.IsFinite(logBase) && logBase > 1)
		{
			return computeLogarithmic(dataMin, dataMax, axis, logBase, reversed);
		}

		var userMin = axisNumber(axis?.Min);
		var userMax = axisNumber(axis?.Max);
		var low = dataMin >= 0 ? (dataMax <= 0 || dataMin <= dataMax * 5.0 / 6 ? 0 : dataMin) : dataMin;
		var high = dataMin >= 0 ? dataMax : dataMax <= 0 ? (dataMax >= dataMin * 5.0 / 6 || dataMax == 0 ? 0 : dataMax) : dataMax;
		var min = userMin ?? low;
		var max = userMax ?? high;

		if (max <= min)
		{
			// Equal bounds are widened so range is never zero: 5..5 becomes 5..5.5, 0..0 becomes
			// 0..1.
			max = min + (min == 0 ? 1 : Math.Abs(min) * 0.1);
		}

		var range = max - min;
		// Padding only pushes a positive max up or a negative min down, so a zero anchor stays
		// put. For 0..100, desiredMax is 105.
		var desiredMax = userMax ?? (pad && max > 0 ? max + (range * 0.05) : max);
		var desiredMin = userMin ?? (pad && min < 0 ? min - (range * 0.05) : min);
		var major = axisNumber(axis?.MajorUnit) is { } major1 && major1 > 0 ? major1 : NiceNumber(desiredMax - desiredMin, maxIntervals);
		// A user major unit that would give more than MaxTicks intervals is replaced by the
		// computed step.
		if ((desiredMax - desiredMin) / major > MaxTicks)
		{
			major = NiceNumber(desiredMax - desiredMin, maxIntervals);
		}

		// The 1e-9 nudge keeps floating error from moving a bound by a whole step. For 0..105 with
		// major 20, the scale becomes 0..120.
		var scaleMin = userMin ?? Math.Floor((desiredMin / major) + 1e-9) * major;
		var scaleMax = userMax ?? Math.Ceiling((desiredMax / major) - 1e-9) * major;
		if (scaleMax <= scaleMin)
		{
			scaleMax = scaleMin + major;
		}

		// A user minor unit is kept only if it gives at most 1000 intervals, otherwise the minor
		// unit is a fifth of the major unit.
		var minor = axisNumber(axis?.MinorUnit) is { } minor1 && minor1 > 0 && (scaleMax - scaleMin) / minor1 <= 1000 ? minor1 : major / 5;
		return new(round(scaleMin), round(scaleMax), major, minor, null, reversed);
	}

	private static ChartAxisScale computeLogarithmic(double dataMin, double dataMax, ChartAxis axis, double logBase, bool reversed)
	{
		var poor = dataMin > 0 ? dataMin : dataMax > 0 ? dataMax : 1;
		var poorRounded = dataMax > 0 ? dataMax : poor;
		// Unset bounds snap outward to whole powers of the base: data 3..250 in base 10 gives
		// 1..1000.
		var min = axisNumber(axis.Min) is { } min1 && min1 > 0 ? min1 : Math.Pow(logBase, Math.Floor(Math.Log(poor, logBase) + 1e-9));
		var max = axisNumber(axis.Max) is { } max1 && max1 > 0 ? max1 : Math.Pow(logBase, Math.Ceiling(Math.Log(poorRounded, logBase) - 1e-9));
		if (max <= min)
		{
			max = min * logBase;
		}

		// On log axes the units count powers of the base, so 1 means one tick per power.
		var major = axisNumber(axis.MajorUnit) is { } major1 && major1 > 0 ? major1 : 1;
		if ((Math.Log(max, logBase) - Math.Log(min, logBase)) / major > MaxTicks)
		{
			major = Math.Ceiling((Math.Log(max, logBase) - Math.Log(min, logBase)) / MaxTicks);
		}

		return new(min, max, major, major, logBase, reversed);
	}

	public double Fraction(double value)
	{
		// On log axes, non-positive values are treated as Min. A non-finite result falls back to 0
		// below.
		var fraction = this.LogBase is { } logBase ? (Math.Log(value > 0 ? value : this.Min, logBase) - Math.Log(this.Min, logBase)) / (Math.Log(this.Max, logBase) - Math.Log(this.Min, logBase)) : (value - this.Min) / (this.Max - this.Min);
		if (!double.IsFinite(fraction))
		{
			fraction = 0;
		}

		fraction = Math.Clamp(fraction, 0, 1);
		return this.Reversed ? 1 - fraction : fraction;
	}

	/// <summary>Major tick values from Min to Max (for log axes, powers of LogBase).</summary>
	public IReadOnlyList<double> MajorTicks() => this.majorTicks(this.MajorUnit);

	public IReadOnlyList<double> MinorTicks()
	{
		if (this.LogBase is { } logBase)
		{
			var minorTickValues = new List<double>();
			foreach (var tick in this.MajorTicks())
			{
				// Each major tick is multiplied by 2 up to the base minus one, with the multiplier
				// stopping below 20: tick 10 in base 10 gives 20..90.
				for (var index = 2; index < logBase && index < 20; index++)
				{
					var minorTick = tick * index;
					if (minorTick < this.Max && minorTickValues.Count < MaxTicks)
					{
						minorTickValues.Add(minorTick);
					}
				}
			}

			return minorTickValues;
		}

		var majorTickValues = this.MajorTicks();
		// Linear minor ticks leave out any value within a millionth of a minor unit of a major
		// tick.
		return [.. this.majorTicks(this.MinorUnit).Where(minor => !majorTickValues.Any(major => Math.Abs(minor - major) < (this.MinorUnit * 1e-6)))];
	}

	private IReadOnlyList<double> majorTicks(double unit)
	{
		var ticks = new List<double>();
		if (this.LogBase is { } logBase)
		{
			var start = Math.Log(this.Min, logBase);
			var end = Math.Log(this.Max, logBase);
			for (var value = start; value <= end + 1e-9 && ticks.Count <= MaxTicks; value += unit)
			{
				// The exponent is rounded to 9 places so accumulated steps still give exact
				// powers.
				ticks.Add(round(Math.Pow(logBase, Math.Round(value, 9))));
			}

			return ticks;
		}

		// A unit that is zero, negative or NaN gives just the two bounds.
		if (!(unit > 0))
		{
			return [this.Min, this.Max];
		}

		var count = (int)Math.Min(1000, Math.Floor(((this.Max - this.Min) / unit) + 1e-9));
		for (var index = 0; index <= count; index++)
		{
			ticks.Add(round(this.Min + (index * unit)));
		}

		return ticks;
	}

	private static double NiceNumber(double span, int intervals)
	{
		if (span <= 0 || !double.IsFinite(span))
		{
			return 1;
		}

		// The search starts one power of ten below span/intervals and tries 1, 2 and 5 times
		// rising powers. For span 105 and 10 intervals, 20 is the first step giving at most 10
		// intervals.
		var baseExp = Math.Floor(Math.Log10(span / Math.Max(1, intervals))) - 1;
		for (var magnitude = 0; magnitude < 6; magnitude++)
		{
			foreach (var multiple in (ReadOnlySpan<double>)[1.0, 2.0, 5.0])
			{
				var candidate = multiple * Math.Pow(10, baseExp + magnitude);
				if (span / candidate <= intervals + 1e-9)
				{
					return candidate;
				}
			}
		}

		return Math.Pow(10, Math.Ceiling(Math.Log10(span)));
	}

	private static double? axisNumber(double? value) => value is { } number && double.IsFinite(number) ? number : null;

	/// <summary>
	/// Clears tiny residues such as 0.30000000000000004 and snaps near-zero values to 0.
	/// </summary>
	private static double round(double value) => Math.Abs(value) < 1e-12 ? 0 : Math.Round(value, 12);

	public const int MaxTicks = 200;
}
