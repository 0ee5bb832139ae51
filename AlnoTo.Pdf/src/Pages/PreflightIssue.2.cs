namespace AlnoTo.Pdf.Pages;

/// <summary>
/// One preflight observation.
/// </summary>
public readonly record struct PreflightIssue(PreflightSeverity Severity, string Code, string Message, int? PageIndex, string? ResourceName);
