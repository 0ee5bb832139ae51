namespace AlnoTo.Text.Hyphenation;

/// <summary>
/// A three-way hyphenation setting, renderer-agnostic so every consumer that honours it can share one
/// type: <c>Enabled</c> off → no hyphenation; a <c>Language</c> → the language's shipped pattern set;
/// no language → the document's own hyphenator, if any; not set at all → inherited from a surrounding
/// setting.
/// </summary>
public readonly record struct HyphenationSetting(bool? Enabled = null, string? Language = null)
{
    /// <summary>The value meaning "inherit from the surrounding setting" — equal to <c>default</c>.</summary>
    public static HyphenationSetting Inherit => default;

    /// <summary>True when either <see cref="Enabled"/> or <see cref="Language"/> is explicitly set.</summary>
    public bool IsSet => Enabled is not null || !string.IsNullOrWhiteSpace(Language);

    /// <summary>
    /// Returns this setting with any explicitly-set member of <paramref name="inner"/> overriding the
    /// corresponding member here — independently, so <c>enabled: true</c> alone (<c>Language</c> unset)
    /// leaves the surrounding language in place, while a language alone still overrides it.
    /// </summary>
    public HyphenationSetting Override(HyphenationSetting inner)
    {
        // A whitespace-only inner language counts as unset. For example, outer (false, "x")
        // overridden by inner (true, null) gives (true, "x"), and Override(Inherit) keeps the
        // outer values.
        return new HyphenationSetting(
            Enabled: inner.Enabled ?? Enabled,
            Language: string.IsNullOrWhiteSpace(inner.Language) ? Language : inner.Language);
    }
}
