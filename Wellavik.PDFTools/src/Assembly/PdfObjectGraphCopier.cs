using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace Wellavik.PDFTools.Assembly;

/// <summary>
/// Kopiert eine Seite samt allem, worauf sie verweist, in einen neuen Objektspeicher.
/// </summary>
internal static class PdfObjectGraphCopier
{
    // Die Eintraege, die eine Seite von ihren Eltern erbt (PDF 32000-1, Tabelle 30).
    private static readonly string[] Vererbbar = ["Resources", "MediaBox", "CropBox", "Rotate"];

    /// <summary>
    /// Kopiert die Seite <paramref name="pageId"/> nach <paramref name="target"/>, mit
    /// <paramref name="parent"/> als neuem /Parent und den geerbten Eintraegen direkt an der Seite.
    /// Die Seite wird vor ihrem Inhalt in <paramref name="memo"/> eingetragen, so dass ein
    /// Rueckverweis (etwa /P einer Anmerkung) auf die Kopie zeigt statt den Quellbaum zu kopieren.
    /// </summary>
    public static PdfReference CopyPage(PdfDocument source, PdfObjectId pageId, PdfObjectStore target,
        PdfReference parent, Dictionary<int, PdfReference> memo)
    {
        PdfReference kopie = target.Reserve();
        memo[pageId.Number] = kopie;
        PdfDictionary seite = source.Resolver.GetObject(pageId) as PdfDictionary ?? new PdfDictionary();
        PdfDictionary neu = new();
        foreach (var (schluessel, wert) in seite.Entries)
        {
            if (schluessel == "Parent")
                continue;
            neu[schluessel] = ObjectGraphCopy.CopyValue(source, wert, target, memo, 0);
        }
        foreach (string schluessel in Vererbbar)
        {
            if (!seite.ContainsKey(schluessel)
                && ObjectGraphCopy.FindInheritedValue(source, seite, schluessel) is { } geerbt)
            {
                neu[schluessel] = ObjectGraphCopy.CopyValue(source, geerbt, target, memo, 0);
            }
        }
        neu["Parent"] = parent;
        target.Set(kopie, neu);
        return kopie;
    }
}
