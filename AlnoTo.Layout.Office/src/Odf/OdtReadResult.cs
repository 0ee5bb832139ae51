using AlnoTo.Layout;

namespace AlnoTo.Layout.Office.Odf;

/// <summary>
/// Das Ergebnis des ODT-Lesen-Vorgangs:
/// ein FlowDocument und alle gefundenen Fußnoten.
/// </summary>
public sealed record OdtReadResult(
    FlowDocument Document,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Gibt an, ob das Dokument Fußnoten enthält.
    /// </summary>
    public bool HasFootnotes { get; init; }
}
