namespace AlnoTo.Layout.Kdoc;

/// <summary>Ein Befund aus der Validierung eines <c>.kdoc</c>-Dokuments.</summary>
/// <param name="Severity">Wie dringend der Befund ist.</param>
/// <param name="Part">
/// Die Teildatei, in der der Befund liegt. Leer oder <see langword="null"/> bei
/// dateiuebergreifenden Befunden.
/// </param>
/// <param name="Path">Der Punktpfad, z. B. <c>document.pages[2].blocks[5].color.pdfToken</c>.</param>
/// <param name="Message">Der kommentierte Befund.</param>
public sealed record KdocFinding(KdocSeverity Severity, string? Part, string? Path, string Message)
{
    /// <summary>Formatiert den Befund gemeinsam mit seinem Kontext.</summary>
    public override string ToString()
    {
        // Null and empty count alike. Part "pages/page-001.json" with Path "blocks[5]" gives
        // "pages/page-001.json: blocks[5] — " before the message. With neither, only the message
        // remains.
        var zuordnung = (string.IsNullOrEmpty(Part), string.IsNullOrEmpty(Path)) switch
        {
            (true, true) => string.Empty,
            (true, false) => Path + ": ",
            (false, true) => Part + ": ",
            _ => Part + ": " + Path + " — ",
        };

        return zuordnung + Message;
    }
}
