using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>One finding of a PPTX to KDOC conversion.</summary>
public sealed record PptxKdocFinding(PptxKdocFindingSeverity Severity, string Code, string Message);

/// <summary>The findings of a PPTX to KDOC conversion, in the order they were added.</summary>
public sealed class PptxKdocReport
{
    public IReadOnlyList<PptxKdocFinding> Findings => findings;

    public void Add(PptxKdocFindingSeverity severity, string code, string message)
        => findings.Add(new PptxKdocFinding(severity, code, message));

    private readonly List<PptxKdocFinding> findings = new();
}
