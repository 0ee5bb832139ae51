/*
 * Collects conversion findings keyed by code, so repeated codes collapse into one finding with a
 * count. Build emits them in the order each code first appeared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Svg
{
    /// <summary>
    /// Sammelt Konvertierungsbefunde zu einem <see cref="SvgConversionReport"/> —
    /// gleiche Codes werden zusammengefasst und in Auftretensreihenfolge
    /// geliefert.
    /// </summary>
    public sealed class SvgFindingCollector
    {
        private readonly Dictionary<string, (SvgFindingSeverity Severity, string Message, int Count, int Order)> _entries = new(StringComparer.Ordinal);

        public void Add(SvgFindingSeverity severity, string code, string message)
        {
            if (_entries.TryGetValue(code, out var entry))
            {
                // A repeated code only raises the count. The severity and message from the first
                // Add are kept, and the later arguments are ignored.
                _entries[code] = (entry.Severity, entry.Message, entry.Count + 1, entry.Order);
            }
            else
            {
                // Entries are never removed, so the current count is a unique, increasing
                // first-seen index. For example, codes A, B, A get Order 0, 1 and a count of 2 for
                // A.
                _entries[code] = (severity, message, 1, _entries.Count);
            }
        }

        public SvgConversionReport Build()
            => new SvgConversionReport(
                _entries.OrderBy(static entry => entry.Value.Order)
                    .Select(static entry => new SvgFinding(entry.Value.Severity, entry.Key, entry.Value.Message, entry.Value.Count))
                    .ToList());
    }
}
