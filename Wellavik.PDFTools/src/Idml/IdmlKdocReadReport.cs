/*
 * Collects findings from reading IDML/KDOC content and keeps at most one finding per code. Absorb
 * turns a package read report into this report by mapping its severities and passing each finding
 * through Add, so the same duplicate rule applies there too.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellavik.PDFTools.Idml;

/// <summary>Einzelner Befund eines IDML/KDOC-Berichts.</summary>
public sealed record IdmlKdocFinding(
    IdmlKdocFindingSeverity Severity,
    string Code,
    string Message);

public sealed class IdmlKdocReport
{
    private readonly List<IdmlKdocFinding> _findings = [];

    public IReadOnlyList<IdmlKdocFinding> Findings => _findings;

    public void Add(IdmlKdocFindingSeverity severity, string code, string message)
    {
        // Code matching is ordinal, so it is case-sensitive. The first finding with a given code
        // wins, and later ones are dropped even if they carry a different severity or message.
        if (_findings.Any(f => string.Equals(f.Code, code, StringComparison.Ordinal)))
            return;
        _findings.Add(new IdmlKdocFinding(severity, code, message));
    }

    /// <summary>Übernimmt die Befunde eines Package-Leseschritts.</summary>
    internal void Absorb(IdmlReadReport report)
    {
        // Only Warning keeps its level; every other package severity becomes Info.
        foreach (var f in report.Findings)
            Add(f.Severity == IdmlFindingSeverity.Warning
                ? IdmlKdocFindingSeverity.Warning
                : IdmlKdocFindingSeverity.Info,
                f.Code, f.Message);
    }
}
