using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout {

    /// <summary>
    /// Tab-stop configuration for one paragraph: an explicit
    /// <see cref="TabStop"/> list plus the spacing of the implicit default
    /// stops.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When a tab is reached, the line resolves the first stop whose
    /// <see cref="TabStop.Position"/> is greater than the current pen
    /// position, after sorting. When no remaining stop is ahead of the pen,
    /// the tab falls back to the next default stop. The first default
    /// stop is <c>floor(position / interval + 1) * interval</c>, so a
    /// position exactly on a stop still advances to the following
    /// default stop.
    /// </para>
    /// <para>
    /// Invalid input is sanitized when stops are resolved: stops with
    /// non-finite or negative positions are ignored, and a non-finite or
    /// non-positive default interval falls back to
    /// <see cref="DefaultIntervalPoints"/>.
    /// </para>
    /// </remarks>
    public sealed record TabStopSettings(
        IReadOnlyList<TabStop>? Stops = null,
        double DefaultInterval = TabStopSettings.DefaultIntervalPoints)
    {
        /// <summary>
        /// Default tab interval in points, used when
        /// <see cref="DefaultInterval"/> is not a finite positive number.
        /// </summary>
        public const double DefaultIntervalPoints = 36d;

        /// <summary>
        /// Gets the settings with no explicit stops and the default
        /// interval.
        /// </summary>
        public static TabStopSettings Default { get; } =
            new(DefaultInterval: DefaultIntervalPoints);

        /// <summary>
        /// Filled on the first read of SortedStops; Equals and GetHashCode leave it out, so a
        /// filled and an unfilled copy still compare equal.
        /// </summary>
        private IReadOnlyList<TabStop>? _sortedStops;

        /// <summary>
        /// Copies only Stops and DefaultInterval, never the sorted cache, so a with-expression that
        /// replaces Stops re-sorts instead of reusing the source's stale list.
        /// </summary>
        private TabStopSettings(TabStopSettings original)
        {
            Stops = original.Stops;
            DefaultInterval = original.DefaultInterval;
        }

        /// <summary>
        /// Gets the explicit stops sorted ascending by position,
        /// ignoring stops with a non-finite or negative position. The
        /// sorted array is computed once per settings value and cached;
        /// it must not be mutated by callers.
        /// </summary>
        public IReadOnlyList<TabStop> SortedStops =>
            _sortedStops ??= (Stops ?? Array.Empty<TabStop>())
                .Where(static stop =>
                    stop is not null
                    && double.IsFinite(stop.Position)
                    && stop.Position >= 0)
                .OrderBy(static stop => stop.Position)
                .ToArray();

        /// <summary>
        /// Gets <see cref="DefaultInterval"/> when it is a finite
        /// positive number, otherwise <see cref="DefaultIntervalPoints"/>.
        /// </summary>
        public double EffectiveInterval =>
            double.IsFinite(DefaultInterval) && DefaultInterval > 0d
                ? DefaultInterval
                : DefaultIntervalPoints;

        /// <summary>
        /// Resolves the tab stop a tab advancing from
        /// <paramref name="position"/> lands on: the first explicit stop
        /// after the pen position, else the first default stop after the
        /// pen position.
        /// </summary>
        /// <param name="position">
        /// The pen position before the tab, in points.
        /// </param>
        /// <returns>The resolved tab stop.</returns>
        public TabStop NextStopAfter(double position)
        {
            // Stops are ascending, so the first match is the nearest stop ahead.
            foreach (var stop in SortedStops)
            {
                // Strictly greater, so a pen sitting exactly on an explicit stop moves on to the
                // next one.
                if (stop.Position > position)
                {
                    return stop;
                }
            }

            double interval = EffectiveInterval;
            // Negative positions count as 0, so the first default stop is one interval. With
            // interval 36: position 40 gives floor(1.11) + 1 = 2, so 72; position 72 gives 3, so
            // 108.
            double slotIndex =
                Math.Floor((position < 0 ? 0 : position) / interval) + 1;
            // A new default stop is built on each call; it is never added to Stops.
            return new TabStop(slotIndex * interval, TabStopAlignment.Left, '.', null);
        }

        /// <inheritdoc/>
        public bool Equals(TabStopSettings? other) =>
            ReferenceEquals(this, other)
            || (other is not null
                && EqualityComparer<IReadOnlyList<TabStop>?>.Default.Equals(Stops, other.Stops)
                && DefaultInterval.Equals(other.DefaultInterval));

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(Stops, DefaultInterval);
    }
}
