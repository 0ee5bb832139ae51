using System.Threading;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Register der zusätzlich gemeldeten PDF-Preflight-Prüfungen: Erweiterungen
/// nehmen Prüfungen über <see cref="Melde(IPdfPreflightPruefung)"/> auf,
/// <see cref="Alle"/> liefert den aktuellen Stand.
/// </summary>
public static class PdfPreflightPruefungen
{
    /// <summary>
    /// Nimmt eine Prüfung auf; eine bereits aufgenommene Prüfung wird nicht
    /// ein zweites Mal geführt.
    /// </summary>
    public static void Melde(IPdfPreflightPruefung pruefung)
    {
        ArgumentNullException.ThrowIfNull(pruefung);

        // Copy-on-write: Die Laufzeitmenge ist ein Lese-Schnappschuss,
        // Aufnahmen werden in der Reihenfolge der Aufnahme angehängt.
        using (Gate.EnterScope())
        {
            // Duplicates are judged by Equals, so registering the same check again keeps its first
            // position.
            if (!_pruefungen.Contains(pruefung))
            {
                // A new array is published instead of changing the old one. A list returned by
                // Alle therefore never changes afterwards, and readers need no lock.
                _pruefungen = [.. _pruefungen, pruefung];
            }
        }
    }

    /// <summary>Die aufgenommenen Prüfungen des aktuellen Preflight.</summary>
    public static IReadOnlyList<IPdfPreflightPruefung> Alle => Volatile.Read(ref _pruefungen);

    private static readonly Lock Gate = new();
    private static IPdfPreflightPruefung[] _pruefungen = [];
}
