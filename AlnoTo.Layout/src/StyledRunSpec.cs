namespace AlnoTo.Layout;

/// <summary>
/// Ein Textlauf vor der Auflösung: der Text, ein optionales Zeichenformat und eine
/// optionale lokale Abweichung.
/// </summary>
public sealed record StyledRunSpec(string Text, string? CharacterStyle = null, StyleOverride? Override = null)
{
    /// <summary>
    /// Redeclaring the positional property lets construction reject a null text.
    /// </summary>
    public string Text { get; init; } = Text ?? throw new ArgumentNullException(nameof(Text));
}
