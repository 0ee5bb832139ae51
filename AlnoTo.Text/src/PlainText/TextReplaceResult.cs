namespace AlnoTo.Text.PlainText;

/// <summary>
/// Ergebnis von <see cref="TextSearch.ReplaceAll"/>: der neue Text und die Anzahl der Ersetzungen.
/// </summary>
/// <param name="Text">Text</param>
/// <param name="Count">Anzahl</param>
public readonly record struct TextReplaceResult(string Text, int Count);
