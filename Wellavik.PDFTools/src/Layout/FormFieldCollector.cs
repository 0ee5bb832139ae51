using AlnoTo.Layout;

namespace Wellavik.PDFTools.Layout;

/// <summary>
/// Zeichennachlauf, der alle <see cref="FormFieldFrame"/> einer Komposition einsammelt und am
/// Ende registriert.
/// </summary>
/// <remarks>
/// AcroForm-Feldnamen sind dokumentweit eindeutig: zwei Felder gleichen Namens waeren in PDF
/// DASSELBE Feld. Mehrere Widgets DESSELBEN Feldes (KDX13) sind nur innerhalb derselben
/// (nicht-Optionsgruppen-) Feldart erlaubt; eine Optionsgruppe traegt ihre Mehrfach-Widgets
/// bereits selbst (<see cref="FormFieldFrame.RadioGroup"/>). Daher: gleicher Name in einer anderen
/// Feldart ODER in einer zweiten Optionsgruppe → <see cref="InvalidOperationException"/>.
/// </remarks>
internal sealed class FormFieldCollector : IZeichenNachlauf
{
    /// <summary>
    /// Records are kept in drawing order; the first record of a name fixes the page and kind that
    /// later ones are checked against.
    /// </summary>
    private readonly System.Collections.Generic.List<Entry> _records = new();

    public void Record(FormFieldFrame frame, IZeichenflaeche canvas, int pageIndex,
        double absX, double absY)
    {
        _records.Add(new Entry(frame, canvas, pageIndex, absX, absY));
    }

    public void Apply()
    {
        // Erster Durchlauf NUR Validierung: registriert wird erst, wenn alle Namen
        // dokumentweit eindeutig sind — sonst blieben bei einem Duplikat Felder teils
        // registriert zurueck.
        var seen = new System.Collections.Generic.Dictionary<string, (int Page, FormFieldKind Kind)>(
            StringComparer.Ordinal);
        foreach (Entry record in _records)
        {
            if (seen.TryGetValue(record.Frame.Name, out (int Page, FormFieldKind Kind) first))
            {
                // A repeated name passes only when it has the same kind and is not an option
                // group. Two text fields "Name" on pages 1 and 3 become two widgets of one field;
                // two option groups "Name" throw.
                if (first.Kind != record.Frame.Kind || record.Frame.Kind == FormFieldKind.RadioGroup)
                {
                    // Pages are stored zero-based and reported one-based.
                    throw new InvalidOperationException(
                        $"Der Formularfeldname '{record.Frame.Name}' kommt mehrfach vor (zuerst auf Seite {first.Page + 1}, erneut auf Seite {record.PageIndex + 1}) mit unterschiedlicher "
                        + "Feldart oder als Optionsgruppe. AcroForm-Feldnamen sind dokumentweit eindeutig: zwei Felder gleichen Namens waeren in PDF DASSELBE Feld — mehrere Widgets DESSELBEN Feldes (KDX13) sind nur innerhalb derselben (nicht-Optionsgruppen-) Feldart erlaubt. Vergib sonst eindeutige Namen; eine Optionsgruppe traegt ihre Mehrfach-Widgets bereits selbst (FormFieldFrame.RadioGroup).");
                }
                // Sonst ist es eine zweite Sicht: KDX13, mehrere Widgets desselben Feldes.
            }
            else
            {
                seen.Add(record.Frame.Name, (record.PageIndex, record.Frame.Kind));
            }
        }
        // Reached only when every name has passed. Each field registers on the canvas it was
        // recorded with, in drawing order.
        foreach (Entry record in _records)
        {
            record.Frame.Register(record.Canvas, record.X, record.Y);
        }
    }

    private readonly record struct Entry(
        FormFieldFrame Frame, IZeichenflaeche Canvas, int PageIndex, double X, double Y);

    void IZeichenNachlauf.Anwenden() => Apply();
}
