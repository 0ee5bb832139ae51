/*
 * Collects validation findings, each with a severity, a code and a message. A report counts as
 * clean only while it holds no finding of either severity.
 */
namespace AlnoTo.Layout.Office.Xlsx;

public enum XlsxKdocFindingSeverity
{
    Error,
    Warning,
}

public sealed record XlsxKdocFinding(XlsxKdocFindingSeverity Severity, String Code, String Message);

public sealed class XlsxKdocReport
{
    private readonly List<XlsxKdocFinding> _findings = [];
    public IReadOnlyList<XlsxKdocFinding> Findings => _findings;
    public Boolean IsClean => _findings.Count == 0;

    /// <summary>
    /// Codes are compared ordinally. A later finding with an existing code is dropped, even if its
    /// severity or message differs.
    /// </summary>
    public void Add(XlsxKdocFindingSeverity severity, String code, String message)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(message);
        // Duplikat-Code vermeiden.
        if (_findings.Any(f => String.Equals(f.Code, code, StringComparison.Ordinal))) return;
        _findings.Add(new(severity, code, message));
    }
}
