namespace AlnoTo.Text.PlainText;

/// <summary>
/// Ein Klammerpaar: Index der Öffnung und Index der Schließung.
/// </summary>
public readonly record struct BracketPair(int OpenIndex, int CloseIndex);
