using System.Diagnostics.CodeAnalysis;
using AlnoTo.Formeln;
using DataOverlay;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die geteilte Knoten-Bindung der Vorlagen: ein Datenpfad (<see cref="DatenPfad"/>, <c>Kopf/Kunde/Name</c>) mit
/// optionalem Format und optionaler Vorgabe, etwa <c>Kopf/Nr|00000|/</c>. Die Vorgabe greift, wenn der Wert
/// fehlt oder leer ist.
/// </summary>
public sealed record Bindung(
    DatenPfad Pfad,
    string? Format = null,
    string? Vorgabe = null,
    Formatangaben? Kultur = null)
{
    /// <summary>Liest den Inhalt zwischen den geschweiften Klammern: <c>Pfad|Format|Vorgabe</c>.</summary>
    public static Bindung Lies(string text)
    {
        if (!TryLies(text, out Bindung? bindung, out string? fehler))
        {
            throw new FormatException(fehler);
        }

        return bindung;
    }

    /// <summary>Liest den Inhalt zwischen den geschweiften Klammern: <c>Pfad|Format|Vorgabe</c>.</summary>
    public static bool TryLies(string? text, [NotNullWhen(true)] out Bindung? bindung, [NotNullWhen(false)] out string? fehler)
    {
        bindung = null;
        // The split is not aware of quotes, and a limit of 3 keeps any further '|' in the default.
        // Null text is read as an empty path, and DatenPfad decides whether that is an error.
        string[] teile = (text ?? string.Empty).Split('|', 3);
        if (!DatenPfad.TryLies(teile[0], out DatenPfad? pfad, out fehler))
        {
            return false;
        }

        string? format = teile.Length > 1 && teile[1].Trim().Length > 0 ? teile[1].Trim() : null;
        // The default is not trimmed, so its spaces are printed as written.
        string? vorgabe = teile.Length > 2 ? teile[2] : null;
        bindung = new Bindung(pfad!, format, vorgabe);
        return true;
    }

    /// <summary>Der Datenwert unter dem Pfad.</summary>
    public DatenWert Wert(IDatenKnoten knoten) => Pfad.Wert(knoten);

    /// <summary>
    /// Der Datenwert als Text mit dem Bindungsformat und der Vorgabe für leere Stellen.
    /// </summary>
    public string Text(IDatenKnoten knoten, Formatangaben? kultur = null)
    {
        // The binding's own culture takes precedence over the one passed in.
        return FormatValue(Wert(knoten), Format, Vorgabe, this.Kultur ?? kultur ?? Formatangaben.Invariant);
    }

    /// <summary>Formatiert einen Datenwert mit einem optionalen Format und einer optionalen Vorgabe im Text.</summary>
    internal static string FormatValue(DatenWert wert, string? format, string? vorgabe, Formatangaben kultur)
    {
        // Empty values ignore the format, and the default is returned verbatim.
        if (wert.IstLeer)
        {
            return vorgabe ?? string.Empty;
        }

        if (format is null)
        {
            return wert.AlsText(null, kultur);
        }

        // Ein Format meint das, was der Inhalt ist: eine Zahlenmaske steht am Betrag, auch wenn der Wert
        // nur als Text vorliegt.
        if (wert.Art == DatenArt.Text)
        {
            // A number is tried first, then a date, then a full timestamp. Text that fits none of
            // them stays text.
            if (FormatStringValidator.IsValidNumberFormat(format) && wert.TryAlsZahl(out decimal zahl))
            {
                wert = DatenWert.AusZahl(zahl);
            }
            else if (FormatStringValidator.IsValidDateFormat(format) && wert.TryAlsDatum(out DateOnly datum))
            {
                wert = DatenWert.AusDatum(datum);
            }
            else if (FormatStringValidator.IsValidDateFormat(format) && DateTimeOffset.TryParse(wert.Text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset zeitpunkt))
            {
                wert = DatenWert.AusZeitpunkt(zeitpunkt);
            }
        }

        // The format only applies to numbers and dates. Any other kind is printed unformatted.
        return wert.Art switch
        {
            DatenArt.Zahl or DatenArt.Datum => wert.AlsText(format, kultur),
            _ => wert.AlsText(null, kultur),
        };
    }
}
