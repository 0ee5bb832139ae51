namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Wirft eine Ausnahme, wenn ein <c>.kdoc</c>-Dokument nicht gelesen oder nicht
/// geschrieben werden kann.
/// </summary>
public sealed class KdocException : Exception
{
    /// <summary>Erzeugt die Ausnahme mit einer Meldung.</summary>
    public KdocException(string message) : base(message) { }

    /// <summary>Erzeugt die Ausnahme mit einer Meldung und einer Ursach-Ausnahme.</summary>
    public KdocException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>
    /// Erzeugt die Ausnahme mit dem vollstaendigen Validierungsbericht — damit ein
    /// Aufrufer nicht nur weiss, ob, sondern was alles falsch ist.
    /// </summary>
    public KdocException(string message, KdocValidationReport report) : base(message)
    {
        // Only this constructor sets Report. The other two leave it null.
        Report = report;
    }

    /// <summary>Der vollstaendige Bericht, sofern der Fehler aus der Validierung kommt.</summary>
    public KdocValidationReport? Report { get; }
}
