namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Bildet aus einzelnen <see cref="TextRun"/>-s lesbare Zeilen. Die Entscheidung
/// (gleiche Zeile, Wortabstand) steht genau einmal hier.
/// </summary>
public static class TextZeilen
{
    /// <summary>
    /// Lesbarer Text: Zeilen nach absteigendem Y, darin aufsteigendem X; zwischen
    /// zwei Läufen nur dann ein Leerzeichen, wenn der Abstand hinter der Advance-Breite des
    /// vorigen Laufs einen Wortabstand zeigt oder dessen Breite unbekannt ist.
    /// Alles andere – Schrägstriche, Bindestriche, jedes Zeichen – bleibt unangetastet.
    /// </summary>
    public static string Bilden(IEnumerable<TextRun> laeufe)
    {
        ArgumentNullException.ThrowIfNull(laeufe);
        var zeilen = new List<(double Y, double Hoehe, List<TextRun> Worte)>();
        // Runs with empty text are dropped. Order is top to bottom (larger Y first), then left to
        // right.
        foreach (var l in laeufe.Where(r => r.Text.Length > 0)
                                .OrderByDescending(r => r.Y).ThenBy(r => r.X))
        {
            // The minimum height of 2 keeps a tolerance of at least 1 unit even for zero or tiny
            // sizes.
            var hoehe = Math.Max(2d, l.VisibleFontSize);
            // Only the last line is compared. Tolerance is half the larger height, so sizes 10 and
            // 12 allow a Y difference of 6.
            if (zeilen.Count > 0 && Math.Abs(zeilen[^1].Y - l.Y) <= Math.Max(zeilen[^1].Hoehe, hoehe) * 0.5)
                zeilen[^1].Worte.Add(l);
            else
                zeilen.Add((l.Y, hoehe, [l]));
        }
        var sb = new System.Text.StringBuilder();
        foreach (var (_, _, worte) in zeilen)
        {
            TextRun? vorher = null;
            foreach (var l in worte.OrderBy(r => r.X))
            {
                if (vorher is not null)
                {
                    // At size 10, a gap of more than 1.2 units after the end inserts a space. An
                    // unknown width of zero or below always does.
                    var ende = vorher.X + vorher.AdvanceWidth * vorher.VisibleFontSize;
                    // Wortende zeigt sich im gesetzten Abstand: Bruchteil der Schriftgröße
                    // statt absoluter Punkte.
                    if (l.X - ende > 0.12 *
                            Math.Max(1, l.VisibleFontSize)
                        || vorher.AdvanceWidth <= 0)
                    {
                        // sb is not empty here, because the previous run appended non-empty text.
                        // This avoids doubled whitespace.
                        if (!char.IsWhiteSpace(sb[^1]) && !char.IsWhiteSpace(l.Text[0]))
                            sb.Append(' ');
                    }
                }
                sb.Append(l.Text);
                vorher = l;
            }
            // Every line, including the last, ends with a newline.
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
