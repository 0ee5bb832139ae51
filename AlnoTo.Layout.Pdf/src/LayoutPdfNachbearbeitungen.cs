using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Gemeinsame Liste der PDF-Nachbearbeitungen; <see cref="Wende"/> wendet sie der Reihe nach auf die erzeugte PDF an.
/// </summary>
public static class LayoutPdfNachbearbeitungen
{
    private static readonly Lock Sperre = new();
    /// <summary>
    /// The array is never changed in place. Registration swaps in a new array, so readers get a
    /// consistent snapshot without taking the lock.
    /// </summary>
    private static ILayoutPdfNachbearbeitung[] _nachbearbeitungen = System.Array.Empty<ILayoutPdfNachbearbeitung>();

    /// <summary>Meldet eine Nachbearbeitung an; eine schon gemeldete wird nicht doppelt aufgenommen.</summary>
    public static void Melde(ILayoutPdfNachbearbeitung nachbearbeitung)
    {
        ArgumentNullException.ThrowIfNull(nachbearbeitung);
        lock (Sperre)
        {
            // Contains uses default equality, so an entry equal to one already registered is
            // dropped.
            if (!_nachbearbeitungen.Contains(nachbearbeitung))
            {
                _nachbearbeitungen = [.. _nachbearbeitungen, nachbearbeitung];
            }
        }
    }

    /// <summary>Alle gemeldeten Nachbearbeitungen in Meldereihenfolge.</summary>
    public static IReadOnlyList<ILayoutPdfNachbearbeitung> Alle => Volatile.Read(in _nachbearbeitungen);

    /// <summary>Wendet alle gemeldeten Nachbearbeitungen der Reihe nach an; ohne Nachbearbeitung kommt <paramref name="pdf"/> unverändert zurück.</summary>
    public static byte[] Wende(byte[] pdf, LayoutDocument dokument)
    {
        foreach (var nachbearbeitung in Alle)
        {
            // Each step gets the previous step's output. An exception stops the chain and
            // propagates, and later steps do not run.
            pdf = nachbearbeitung.Bearbeite(pdf, dokument);
        }
        return pdf;
    }
}
