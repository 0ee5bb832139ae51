using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Extraction;

namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Heuristik fuer eine verdaechtige Leseordnung: Von Lauf zu Lauf (in der Folge des Inhaltsstroms) zaehlen nur
/// Zeilenwechsel, also Spruenge um mehr als eine halbe Schriftgroesse; laeuft mehr als die Haelfte davon nach oben
/// statt nach unten, bei mindestens vier Zeilenwechseln, gilt die Seite als verdaechtig.
/// </summary>
public static class ReadingOrderCheck
{
    public static bool IsSuspect(IReadOnlyList<TextRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        int hinauf = 0, wechsel = 0;
        TextRun? vorher = null;
        foreach (TextRun run in runs)
        {
            if (string.IsNullOrWhiteSpace(run.Text))
            {
                continue;
            }
            if (vorher is not null)
            {
                double sprung = run.Y - vorher.Y;
                if (Math.Abs(sprung) > Math.Max(1, vorher.VisibleFontSize / 2))
                {
                    wechsel++;
                    // PDF-Koordinaten wachsen nach oben: ein positiver Sprung geht eine Zeile hinauf.
                    if (sprung > 0)
                    {
                        hinauf++;
                    }
                }
            }
            vorher = run;
        }
        return wechsel >= 4 && hinauf * 2 > wechsel;
    }
}
