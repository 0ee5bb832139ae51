namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Wird geworfen, wenn ein KDOC-Dokument nicht gelesen, geprueft oder geschrieben werden kann.
/// </summary>
public sealed class KdocException : Exception {
    private readonly KdocValidationReport? report;

    public KdocException(string message)
        : base(message) {
    }

    public KdocException(string message, Exception innerException)
        : base(message, innerException) {
    }

    /// <summary>
    /// Only this constructor sets Report. Exceptions built with the other two have a null Report.
    /// </summary>
    public KdocException(string message, KdocValidationReport report)
        : base(message) {
        this.report = report;
    }

    /// <summary>Vollstaendiger Bericht, sofern die Ausnahme aus einer Szenenpruefung entstand.</summary>
    public KdocValidationReport? Report => this.report;
}
