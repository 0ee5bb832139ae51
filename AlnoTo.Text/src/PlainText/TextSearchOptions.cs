namespace AlnoTo.Text.PlainText;

/// <summary>
/// Wie nach einer Zeichenkette gesucht wird.
/// </summary>
/// <param name="IgnoreCase">Gross- und Kleinschreibung ignorieren?</param>
/// <param name="WholeWord">Nur ganze Woerter anerkennen?</param>
public readonly record struct TextSearchOptions(bool IgnoreCase, bool WholeWord)
{
    /// <summary>Die Standardsuche: auf Gross- und Kleinschreibung achten, Treffer auch innerhalb von Woertern.</summary>
    public static TextSearchOptions Default { get; } = new(IgnoreCase: false, WholeWord: false);
}
