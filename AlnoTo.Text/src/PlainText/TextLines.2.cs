namespace AlnoTo.Text.PlainText;

/// <summary>
/// Gibt die Zeilen eines Textes an — auch leere, und unabhaengig davon, mit welchem Zeilenende-Zeichen sie enden.
/// </summary>
public static class TextLines
{
    /// <summary>Alle Zeilen von <paramref name="text"/> in der Reihenfolge ihres Auftretens.</summary>
    /// <remarks>
    /// Ein CR LF zaehlt als ein Zeilenende. Steht ein Zeilenende am Textanfang, so beginnt die
    /// erste Zeile leer.
    /// Nach dem letzten Zeilenende folgt stets noch eine Zeile: »a« liefert eine Zeile, »a\n« zwei
    /// (die zweite leer), die leere Zeichenkette keine.
    /// </remarks>
    public static IReadOnlyList<string> Split(string? text)
    {
        // Null and empty give no lines at all, not one empty line.
        if (string.IsNullOrEmpty(text))
            return [];

        var lines = new List<string>();
        var line = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is not ('\n' or '\r')) continue;
            lines.Add(text[line..i]);
            // Only CR followed by LF is merged. A lone CR ends a line, and LF CR ends two.
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            line = i + 1;
        }
        // The text after the last line end is always added, so "a\n" gives "a" and "".
        lines.Add(text[line..]);
        return lines;
    }

    /// <summary>Der Index des ersten Zeichens der <paramref name="line">n</paramref>. Zeile (1-basiert).</summary>
    /// <remarks>Ist <paramref name="line"/> kleiner als 2, so ist das Ergebnis 0 (der Anfang des Textes). Uebersteigt es die Zeilenzahl, so liefert die Methode das Ende des Textes.</remarks>
    public static int StartOfLine(string? text, int line)
    {
        if (string.IsNullOrEmpty(text) || line <= 1) return 0;
        var current = 1;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is not ('\n' or '\r')) continue;
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            current++;
            if (current == line) return i + 1;
        }
        return text.Length;
    }

    /// <summary>
    /// Zeile (1-basiert) und Spalte (1-basiert) zum Zeichenindex <paramref name="index"/>.
    /// </summary>
    /// <remarks>
    /// Ein CR LF zaehlt als ein Zeilenende; die Spalte rechnet in Zeichen.
    /// Ist <paramref name="index"/> 0 oder negativ, so ist das Ergebnis (1, 1); reicht er hinter
    /// das Ende des Textes, so gilt das Ende des Textes.
    /// </remarks>
    public static (int Line, int Column) LocationOf(string? text, int index)
    {
        if (string.IsNullOrEmpty(text) || index <= 0) return (1, 1);

        var stop = Math.Min(index, text.Length);
        var line = 1;
        var lineStart = 0;
        for (var i = 0; i < stop; i++)
        {
            var c = text[i];
            if (c is not ('\n' or '\r')) continue;
            // The look-ahead stops at stop, not at the text end. For "a\r\nb", index 2 (the LF)
            // gives (2, 1), and index 4 gives (2, 2).
            if (c == '\r' && i + 1 < stop && text[i + 1] == '\n') i++;
            line++;
            lineStart = i + 1;
        }
        // stop may equal text.Length, so the column can be one past the last character.
        return (line, stop - lineStart + 1);
    }
}
