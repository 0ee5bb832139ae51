using System.Text;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Ein gezeigter Textlauf mit Position auf einer Seite.
/// </summary>
/// <param name="EffectiveFontSize">Die sichtbare Schriftgröße; 0, wenn sie nicht bestimmt ist.</param>
public sealed record TextRun(
    int PageIndex,
    string Text,
    double X,
    double Y,
    double FontSize,
    string FontResource,
    int OperationIndex,
    double AdvanceWidth,
    string? XObjectPath = null,
    double EffectiveFontSize = 0d)
{
    /// <summary>Die Schriftgröße, die im gezeigten Lageort sichtbar ist. Ist keine nachvollziehbare Zuordnung möglich (0), wird die angegebene Schriftgröße verwendet.</summary>
    public double VisibleFontSize => EffectiveFontSize > 0d ? EffectiveFontSize : FontSize;
}

/// <summary>Bildet Textzeilen aus Textläufen gleicher sichtbarer Grundlinie.</summary>
public static class TextZeilen
{
    /// <summary>Bildet die Zeilen: je Grundlinie eine Zeile, geordnet von oben nach unten und von links nach
    /// rechts. Zwischen zwei Läufen wird ein Leerzeichen ergänzt, wenn die Lücke größer als ein Bruchteil der
    /// Schriftgröße ist oder der vorige Lauf keinen Vorschub hat.</summary>
    public static string Bilden(IEnumerable<TextRun> laeufe)
    {
        ArgumentNullException.ThrowIfNull(laeufe);

        var zeilen = new List<(double Y, double Groesse, List<TextRun> Laeufe)>();
        // Dropping empty runs keeps text[^1] and lauf.Text[0] below valid; descending Y orders
        // lines top to bottom.
        foreach (TextRun lauf in laeufe.Where(l => l.Text.Length > 0).OrderByDescending(l => l.Y).ThenBy(l => l.X))
        {
            // The floor of 2 keeps a run without a usable size from getting a near-zero tolerance.
            double groesse = Math.Max(2d, lauf.VisibleFontSize);
            // A line keeps the Y and size of its first run; a run joins it within half the larger
            // size, e.g. sizes 10 and 12 allow a distance of 6.
            if (zeilen.Count > 0 && Math.Abs(zeilen[^1].Y - lauf.Y) <= Math.Max(zeilen[^1].Groesse, groesse) * 0.5d)
                zeilen[^1].Laeufe.Add(lauf);
            else
                zeilen.Add((lauf.Y, groesse, [lauf]));
        }

        var text = new StringBuilder();
        foreach ((_, _, List<TextRun> zeile) in zeilen)
        {
            TextRun? zuvor = null;
            foreach (TextRun lauf in zeile.OrderBy(l => l.X))
            {
                if (zuvor is not null)
                {
                    double zuvorRechts = zuvor.X + (zuvor.AdvanceWidth * zuvor.VisibleFontSize);
                    // Example: at size 10, a gap above 1.2 adds a space; after a run with no
                    // advance a space is always added unless whitespace is already there.
                    if ((lauf.X - zuvorRechts > wordSeparatorGap * Math.Max(1d, lauf.VisibleFontSize) || zuvor.AdvanceWidth <= 0d)
                        && !char.IsWhiteSpace(text[^1]) && !char.IsWhiteSpace(lauf.Text[0]))
                    {
                        // Der Wortzwischenraum wird aus der Lücke zwischen dem rechten Rand des vorigen und dem
                        // linken Rand des nächsten Laufs hergeleitet.
                        text.Append(' ');
                    }
                }
                text.Append(lauf.Text);
                zuvor = lauf;
            }
            // Every line, including the last, ends with a line feed; no runs give an empty string.
            text.Append('\n');
        }
        return text.ToString();
    }

    // relativer Wortabstand, bezogen auf die Schriftgröße
    private const double wordSeparatorGap = 0.12d;
}
