namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Unveraenderliche Sicht auf einen XLSX-Roundtrip-/Komfort-Baustein (z. B. <see cref="XlsxRoundtripDocument"/>,
/// <see cref="XlsxSheetStyleGuard"/>): Konstruktion wirft bei Verwendungsfehlern, alles Fachliche steht in
/// <see cref="Findings"/> (ADR 08) — konkatenierbar zur Projektsicht derselben Arbeitsmappe
/// (ADR 08 → Sektion 14).
/// </summary>
public sealed class XlsxKdocReport
{
    /// <summary>Die gemeldeten Detailbefunde (Reihenfolge unverändert).</summary>
    public System.Collections.Generic.IReadOnlyList<XlsxKdocFinding> Findings => findings;

    /// <summary><see langword="true"/>, wenn der Aspekt ohne jeden Befund beurteilt wurde.</summary>
    public bool IsClean => findings.Count == 0;

    /// <summary>
    /// Meldet einen nicht-fatalen Detailbefund (Code wird doppelt gemeldet nur einmal).
    /// </summary>
    public void Add(XlsxKdocFindingSeverity severity, string code, string message)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(message);
        // Deduplication goes by code alone, compared ordinally and so case-sensitively. A later
        // finding with the same code but another severity or message is dropped, so the first
        // report of a code wins.
        if (findings.Any(b => string.Equals(b.Code, code, StringComparison.Ordinal)))
        {
            return;
        }

        findings.Add(new XlsxKdocFinding(severity, code, message));
    }

    /// <summary>
    /// Only Add appends, so findings keep their insertion order.
    /// </summary>
    private readonly System.Collections.Generic.List<XlsxKdocFinding> findings = new();
}
