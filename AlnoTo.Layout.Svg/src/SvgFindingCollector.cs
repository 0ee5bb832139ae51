/*
 * Merges findings that share a code, counting repeats, and builds a report in first-seen order.
 * Add keeps the first severity and message for each code; Build sorts by the stored Order.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace AlnoTo.Layout.Svg;

/// <summary>Collects deterministic SVG conversion findings into a final report.</summary>
public sealed class SvgFindingCollector
{
    private readonly Dictionary<string, (SvgFindingSeverity Severity, string Message, int Count, int Order)> findings
        = new(StringComparer.Ordinal);

    /// <summary>Adds or increments a finding by stable code.</summary>
    public void Add(SvgFindingSeverity severity, string code, string message)
    {
        if (findings.TryGetValue(code, out (SvgFindingSeverity Severity, string Message, int Count, int Order) existing))
        {
            // Later severity and message are ignored. The tuple is a value copy, so it must be
            // written back.
            findings[code] = existing with { Count = existing.Count + 1 };
            return;
        }

        // The count before insertion gives the Order. The third distinct code gets 2, and codes
        // are never removed, so Order values stay unique.
        findings[code] = (severity, message, 1, findings.Count);
    }

    /// <summary>Builds the immutable conversion report.</summary>
    public SvgConversionReport Build()
        => new(
            findings.OrderBy(entry => entry.Value.Order)
                .Select(entry => new SvgFinding(entry.Value.Severity, entry.Key, entry.Value.Message, entry.Value.Count))
                .ToList());
}
