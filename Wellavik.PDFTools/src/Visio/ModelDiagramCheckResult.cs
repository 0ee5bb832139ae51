/*
 * Wraps a read-only list of findings; an empty list means success.
 */
namespace Wellavik.PDFTools.Visio;

public sealed record ModelDiagramCheckResult(IReadOnlyList<ModelDiagramFinding> Findings)
{
    /// <summary>
    /// Throws if Findings is null, since Count is read directly.
    /// </summary>
    public bool Ok => Findings.Count == 0;
}
