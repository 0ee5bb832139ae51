using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Kdoc;

/// <summary>The findings of a reading or a check over a layout-document archive, in the order they were recorded.</summary>
public sealed class KdocValidationReport
{
    private readonly List<KdocFinding> findings = new();
    /// <summary>
    /// Names that differ only in letter case are separate keys.
    /// </summary>
    private readonly Dictionary<string, ReadOnlyMemory<byte>> collectedFonts = new(StringComparer.Ordinal);

    /// <summary>All findings, in the order they were recorded - which is the order the archive was read.</summary>
    public IReadOnlyList<KdocFinding> Findings => findings;

    /// <summary>The font bytes collected while reading the archive, keyed by an ordinal-compared name.</summary>
    public Dictionary<string, ReadOnlyMemory<byte>> CollectedFonts => collectedFonts;

    /// <summary><c>true</c> when no finding is an error - a report may still carry warnings.</summary>
    public bool IsValid => !findings.Exists(static c => c.Severity == KdocSeverity.Error);

    /// <summary>Only the error findings, in recorded order.</summary>
    public IEnumerable<KdocFinding> Errors => findings.Where(static c => c.Severity == KdocSeverity.Error);

    /// <summary>Only the warning findings, in recorded order.</summary>
    public IEnumerable<KdocFinding> Warnings => findings.Where(static c => c.Severity == KdocSeverity.Warning);

    /// <summary>Records a finding.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="finding" /> is <c>null</c>.</exception>
    public void Add(KdocFinding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        findings.Add(finding);
    }

    /// <summary>Records an error finding.</summary>
    public void Error(string? part, string? path, string message) => Add(new KdocFinding(KdocSeverity.Error, part, path, message));

    /// <summary>Records a warning finding.</summary>
    public void Warning(string? part, string? path, string message) => Add(new KdocFinding(KdocSeverity.Warning, part, path, message));

    /// <summary>Throws a <see cref="KdocException" /> - with this report attached - when the report carries an error, naming
    /// every error; returns quietly when it is valid. <paramref name="was" /> names what the caller set out to make, in terms
    /// of that kind of archive - as <c>"It was not a valid document. "</c> does.</summary>
    /// <exception cref="KdocException" />
    public void ThrowIfInvalid(string was)
    {
        // A report that carries only warnings returns here without throwing.
        if (IsValid) return;

        // The errors are materialised once, so the count and the listed lines come from the same
        // set.
        var errors = Errors.ToArray();
        // Each error gets its own bulleted line, built from the finding's own ToString.
        var lines = string.Join(Environment.NewLine, errors.Select(static c => "\u2022 " + c));
        // The was text is prepended with no separator, so it must end with its own space, for
        // example "It was not a valid document. Found 2 error(s)…".
        throw new KdocException($"{was}Found {errors.Length} error(s) while reading the archive:{Environment.NewLine}{lines}", this);
    }

    /// <inheritdoc />
    /// <remarks>One line per finding, joined by newlines; empty for a report with none.</remarks>
    public override string ToString() => findings.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, findings.Select(static c => c.ToString()));
}
