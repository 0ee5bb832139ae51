namespace AlnoTo.Pdf.Pages
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Contains structured PDF pre-flight compliance information.
    /// </summary>
    /// <param name="Severity">The severity information.</param>
    /// <param name="Code">The code information.</param>
    /// <param name="Message">The message information.</param>
    /// <param name="PageIndex">The page index value.</param>
    /// <param name="ResourceName">The resource name.</param>
    public readonly record struct PreflightIssue(PreflightSeverity Severity, string Code, string Message, int? PageIndex, string? ResourceName);
}
