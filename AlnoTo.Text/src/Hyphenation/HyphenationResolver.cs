namespace AlnoTo.Text.Hyphenation;

/// <summary>
/// Resolves a <see cref="HyphenationSetting"/> into a usable <see cref="Hyphenator"/>, so a consumer
/// that does its own wrapping and hyphenation can call this with nothing but a setting.
/// </summary>
public static class HyphenationResolver
{
    /// <summary>
    /// Turns one node's hyphenation setting into the hyphenator to wrap it with, where
    /// <paramref name="documentHyphenator"/> is the fallback the node's context would otherwise use.
    /// Three outcomes:
    /// <list type="bullet">
    /// <item><c>Enabled</c> <c>false</c> → <c>null</c> (hyphenation off);</item>
    /// <item>no explicit <c>Language</c> → <paramref name="documentHyphenator"/>;</item>
    /// <item>an explicit <c>Language</c> → the shipped pattern set for it, or <c>null</c> when none
    /// ships.</item>
    /// </list>
    /// </summary>
    public static Hyphenator? Resolve(HyphenationSetting setting, Hyphenator? documentHyphenator = null)
    {
        // Enabled is bool?, so only an explicit false disables hyphenation. Unset falls through.
        if (setting.Enabled == false) { return null; }
        // A whitespace-only Language counts as unset, as in HyphenationSetting.IsSet.
        return string.IsNullOrWhiteSpace(setting.Language)
            ? documentHyphenator
            : BundledHyphenationPatterns.ForLanguage(setting.Language);
    }

    /// <inheritdoc cref="Resolve(HyphenationSetting, Hyphenator?)"/>
    public static Hyphenator? Resolve(bool? enabled, string? language, Hyphenator? documentHyphenator, string? documentLanguage, bool? documentEnabled = null)
    {
        var documentSetting = new HyphenationSetting(Enabled: documentEnabled, Language: documentLanguage);
        // Node members override the document's one by one. If the document names a language and
        // the node does not, the bundled set for that language wins. documentHyphenator is used
        // only when neither names one.
        var inheritedSetting = documentSetting.Override(new HyphenationSetting(Enabled: enabled, Language: language));
        return Resolve(inheritedSetting, documentHyphenator);
    }
}
