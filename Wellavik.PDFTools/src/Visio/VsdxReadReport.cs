namespace Wellavik.PDFTools.Visio;

/// <summary>Ein Befund beim Lesen einer Visio-Datei.</summary>
public sealed record VsdxReadFinding(VsdxFindingSeverity Severity, string Code, string Message);

/// <summary>Die Befunde beim Lesen einer Visio-Datei, in der Reihenfolge ihres Eintrags.</summary>
public sealed class VsdxReadReport
{
    private readonly List<VsdxReadFinding> _befunde = new();

    public IReadOnlyList<VsdxReadFinding> Findings => _befunde;

    public void Add(VsdxFindingSeverity severity, string code, string message)
        => _befunde.Add(new VsdxReadFinding(severity, code, message));

    /// <summary>Ob schon ein Befund mit diesem Code eingetragen ist.</summary>
    public bool Has(string code) => _befunde.Any(b => b.Code == code);
}
