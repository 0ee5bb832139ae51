/*
 * Collects validation findings, each with a severity, and any fonts gathered along the way, keyed
 * by ordinal string comparison. The report is valid while no finding has Error severity, and
 * warnings never affect validity. ThrowIfInvalid turns the errors into one multi-line message and
 * throws it together with the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Kdoc;

public sealed class KdocValidationReport
{
    private readonly List<KdocFinding> _findings = new List<KdocFinding>();

    public IReadOnlyList<KdocFinding> Findings => _findings;
    public Dictionary<string, ReadOnlyMemory<byte>> CollectedFonts { get; } = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);

    public bool IsValid { get { return !_findings.Exists(delegate (KdocFinding f) { return f.Severity == KdocSeverity.Error; }); } }

    public IEnumerable<KdocFinding> Errors { get { return _findings.Where(delegate (KdocFinding f) { return f.Severity == KdocSeverity.Error; }); } }

    public IEnumerable<KdocFinding> Warnings { get { return _findings.Where(delegate (KdocFinding f) { return f.Severity == KdocSeverity.Warning; }); } }

    public void Add(KdocFinding finding)
    {
        // A null finding is rejected here, so every stored finding can be formatted later.
        ArgumentNullException.ThrowIfNull(finding, "finding");
        _findings.Add(finding);
    }

    public void Error(string part, string path, string message) { Add(new KdocFinding(KdocSeverity.Error, part, path, message)); }

    public void Warning(string part, string path, string message) { Add(new KdocFinding(KdocSeverity.Warning, part, path, message)); }

    /// <summary>
    /// Returns quietly when there are no errors. Otherwise the message starts with was and the
    /// error count, followed by one indented line per error, and the exception carries this report.
    /// </summary>
    public void ThrowIfInvalid(string was)
    {
        if (IsValid) return;
        var errors = Errors.ToArray();
        var details = string.Join(Environment.NewLine,
            errors.Select(delegate (KdocFinding e) { return "  - " + e; }));
        throw new KdocException(
            $"{was}: Die Strukturpruefung hat {errors.Length} Fehler gefunden.{Environment.NewLine}{details}",
            this);
    }

    public override string ToString()
    {
        // An empty report gives a fixed message instead of an empty string.
        if (_findings.Count == 0) return "Keine Befunde.";
        return string.Join(Environment.NewLine, _findings.Select(delegate (KdocFinding f) { return f.ToString(); }));
    }
}
