namespace AlnoTo.Text.PlainText;

/// <summary>
/// Ein einzelner Treffer einer Suche in einem Text.
/// </summary>
/// <param name="Index">UTF-16-Index des ersten Zeichens im Text (0-basiert).</param>
/// <param name="Length">Anzahl der gefundenen Zeichen.</param>
/// <param name="Line">Die Zeile des Treffers (1-basiert).</param>
/// <param name="Column">Die Spalte des ersten Zeichens im Treffer (1-basiert).</param>
public readonly record struct TextMatch(int Index, int Length, int Line, int Column);
