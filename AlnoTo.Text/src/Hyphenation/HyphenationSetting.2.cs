namespace AlnoTo.Text.Hyphenation;

/// <summary>
/// Trennung-Zustand eines Elements/Settings: ein/aus und welcher Hyphenator.
/// Drei Zustaende pro Ebene: geerbt (<see cref="Enabled"/> null, <see cref="Language"/>
/// null), explizit an, explizit aus. <see cref="Language"/> wird durch den
/// <see cref="HyphenationResolver"/> gegen <see cref="BundledHyphenationPatterns"/> bzw.
/// den Ziel-Hyphenator des Konsumers geloest.
/// </summary>
public readonly record struct HyphenationSetting(bool? Enabled = null, string? Language = null)
{
    /// <summary>Alles geerbt — weder an/aus noch eine Sprache gesetzt.</summary>
    public static HyphenationSetting Inherit { get; } = default;

    /// <summary>Irgendein Wunsch gesetzt (an, aus oder Sprache)?</summary>
    public bool IsSet => Enabled.HasValue || !string.IsNullOrWhiteSpace(Language);

    /// <summary>Outer-Setting mit Inner-Setting ueberlagern: ein gesetzter
    /// <see cref="Enabled"/> des Inner gewinnt, ein gesetzter
    /// <see cref="Language"/> des Inner gewinnt. Beide geerbt ⇒ unveraendert.</summary>
    public HyphenationSetting Override(HyphenationSetting inner) => new(
        inner.Enabled ?? Enabled,
        string.IsNullOrWhiteSpace(inner.Language) ? Language : inner.Language);
}
