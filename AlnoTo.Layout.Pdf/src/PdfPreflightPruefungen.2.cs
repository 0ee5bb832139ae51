using System.Collections.Concurrent;

namespace AlnoTo.Layout.Pdf;

/// <summary>Die Menge der angemeldeten Prüfhandel der weitergehenden PDF-Prüfung; weitere Handel kommen über <see cref="Melde"/> hinzu.</summary>
public static class PdfPreflightPruefungen
{
    static readonly Lock Sperre = new();

    /// <summary>
    /// Replaced as a whole under the lock and never changed in place, so readers of Alle get a
    /// complete snapshot without taking the lock.
    /// </summary>
    static IPdfPreflightPruefung[] liste = [];

    /// <summary>Meldet einen weiteren Prüfhandel an; ein bereits angemeldeter Handel wird nicht ein zweites Mal aufgenommen.</summary>
    /// <param name="pruefung">Der anzumeldende Prüfhandel.</param>
    public static void Melde(IPdfPreflightPruefung pruefung)
    {
        ArgumentNullException.ThrowIfNull(pruefung);
        using var bereich = Sperre.EnterScope();
        if (!liste.Contains(pruefung))
            liste = [.. liste, pruefung];
    }

    /// <summary>Die angemeldeten Prüfhandel in der Reihenfolge ihrer Anmeldung.</summary>
    public static IReadOnlyList<IPdfPreflightPruefung> Alle => Volatile.Read(ref liste);
}
