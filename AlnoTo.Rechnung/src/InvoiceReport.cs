namespace AlnoTo.Rechnung;

public enum InvoiceIssueSeverity
{
    /// <summary>Makes the invoice unusable.</summary>
    Error,
    /// <summary>Usable, but worth checking.</summary>
    Warning,
}

/// <param name="Code">Issue code, suitable for tests and filtering.</param>
/// <param name="Location">Position name, field name or total, when applicable.</param>
public sealed record InvoiceIssue(
    string Code,
    InvoiceIssueSeverity Severity,
    string Message,
    string? Location = null);

/// <summary>A list of issues found on an invoice.</summary>
public sealed class InvoiceReport
{
    /// <summary>
    /// Entries are added only through Add. Issues exposes this same list as a read-only view.
    /// </summary>
    private readonly List<InvoiceIssue> _issues = [];

    public IReadOnlyList<InvoiceIssue> Issues => _issues;

    /// <summary>True when there is no <see cref="InvoiceIssueSeverity.Error"/>.</summary>
    public bool IsUsable => !_issues.Any(i => i.Severity == InvoiceIssueSeverity.Error);

    internal void Add(string code, InvoiceIssueSeverity severity, string message, string? location = null) =>
        _issues.Add(new InvoiceIssue(code, severity, message, location));
}
