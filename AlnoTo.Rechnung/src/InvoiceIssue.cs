namespace AlnoTo.Rechnung;

/// <summary>
/// One problem found while validating an invoice. <see cref="Code"/> is a machine identifier
/// so callers can switch on it; <see cref="Message"/> is the human wording.
/// </summary>
public sealed record InvoiceIssue(
  string Code,
  InvoiceIssueSeverity Severity,
  string Message,
  string? Location = null);

/// <summary>
/// The result of validating an invoice: the accumulated <see cref="Issues"/> and
/// whether the invoice is still usable.
/// </summary>
public sealed class InvoiceReport
{
 /// <summary>
 /// Only AddIssue appends; Issues exposes this same list, not a copy.
 /// </summary>
 private readonly List<InvoiceIssue> mutableIssues = new();

 public IReadOnlyList<InvoiceIssue> Issues => mutableIssues;

 /// <summary>True while no <see cref="InvoiceIssueSeverity.Error"/> was recorded.</summary>
 public bool IsUsable => !Issues.Any(issue => issue.Severity == InvoiceIssueSeverity.Error);

 /// <summary>
 /// Internal, so code outside this assembly can only read issues.
 /// </summary>
 internal void AddIssue(string code, InvoiceIssueSeverity severity, string message, string? location = null)
 {
  mutableIssues.Add(new InvoiceIssue(code, severity, message, location));
 }
}
