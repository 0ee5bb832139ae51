namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Auffaelligkeiten des Zusammenbaus des Zahlteils — etwa ein ueberlaufender Block,
/// ein zu grosses Leerfeld oder eine gekuerzte Angabe.
/// </summary>
public sealed class SwissQrBillLayoutReport
{
    private readonly List<SwissQrBillFinding> _findings = [];

    /// <summary>
    /// Alle Auffaelligkeiten in der Reihenfolge, in der sie entstanden sind.
    /// </summary>
    public IReadOnlyList<SwissQrBillFinding> Findings => _findings;

    /// <summary>
    /// Ob keine einzige Auffaelligkeit gemeldet wurde.
    /// </summary>
    public bool IsClean => _findings.Count == 0;

    /// <summary>Ob mindestens eine Warnung vorliegt, nicht nur Hinweise.</summary>
    public bool HasWarnings
        => _findings.Exists(f => f.Severity == SwissQrBillFindingSeverity.Warning);

    /// <summary>
    /// Only code in this assembly can add findings; they keep the order of these calls.
    /// </summary>
    internal void Add(string code, SwissQrBillFindingSeverity severity, string message, string location)
        => _findings.Add(new SwissQrBillFinding(code, severity, message, location));
}
