using AlnoTo.Fonts;
using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Die global gemeldete Kette von Nachbearbeitungen des fertigen PDF-Bytestroms.
/// </summary>
public static class LayoutPdfNachbearbeitungen
{
    private static readonly Lock Sperre = new();

    // Copy-on-write: Leser sehen stets ein vollstaendiges Feld
    private static ILayoutPdfNachbearbeitung[] liste = [];

    /// <summary>
    /// Meldet eine Nachbearbeitung an; eine bereits gemeldete wird nicht doppelt aufgenommen.
    /// </summary>
    public static void Melde(ILayoutPdfNachbearbeitung nachbearbeitung)
    {
        ArgumentNullException.ThrowIfNull(nachbearbeitung);

        // Only writers take the lock. Readers go through Volatile.Read without it.
        using var s = Sperre.EnterScope();

        // Contains uses the default equality of the entries, and repeated registration is ignored.
        if (!liste.Contains(nachbearbeitung))
        {
            var kopie = new ILayoutPdfNachbearbeitung[liste.Length + 1];
            Array.Copy(liste, kopie, liste.Length);
            kopie[liste.Length] = nachbearbeitung;
            // The new array is filled completely before it replaces liste, so a reader never sees
            // a partly filled array.
            liste = kopie;
        }
    }

    /// <summary>Alle gemeldeten Nachbearbeitungen, in der Meldereihenfolge.</summary>
    public static IReadOnlyList<ILayoutPdfNachbearbeitung> Alle
        => Volatile.Read(ref liste);

    /// <summary>Wendet alle gemeldeten Nachbearbeitungen nacheinander an.</summary>
    public static byte[] Wende(byte[] pdf, LayoutDocument dokument)
    {
        // Alle is read once, so a registration during the loop does not affect this run.
        foreach (var nachbearbeitung in Alle)
        {
            // Each step receives the previous step's output, in registration order.
            pdf = nachbearbeitung.Bearbeite(pdf, dokument);
        }

        return pdf;
    }
}
