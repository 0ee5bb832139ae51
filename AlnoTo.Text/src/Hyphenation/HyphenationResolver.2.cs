using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Text.Hyphenation;

/// <summary>
/// Loest ein <see cref="HyphenationSetting"/> gegen den optionalen, vom
/// Aufrufer geladenen Ziel-Hyphenator (z. B. aus einer Hunspell-.dic des
/// Ziel-Dokuments) und die eingebauten Sprachmuster auf.
/// <para>Kernklasse ohne Datei-IO — der Aufrufer uebergibt den bereits
/// gebauten <see cref="Hyphenator"/>.</para>
/// </summary>
public static class HyphenationResolver
{
    /// <summary>Aufloesen mit explizitem Hyphenator-Zugriff (z. B. aus dem
    /// Ziel-Dokument des Konsumers).</summary>
    public static Hyphenator? Resolve(HyphenationSetting setting,
                                       Hyphenator? documentHyphenator = null)
    {
        // false = explizit aus
        if (setting.Enabled is false) return null;

        // Sprache explizit gesetzt → eingebautes Sprachmuster
        if (!string.IsNullOrWhiteSpace(setting.Language))
            return BundledHyphenationPatterns.ForLanguage(setting.Language);

        // keine Sprachangabe im Inner → Document-Hyphenator (oder null, wenn
        // kein Document-Hyphenator uebergeben)
        return documentHyphenator;
    }

    /// <summary>Bequemlichkeits-Overload fuer den Aufruf mit den Einzelwerten —
    /// baut beide Settings nach der Outer-Target-Regel. <c>null</c> bleibt im
    /// Inner "kein eigener Wunsch". Mit <c>documentEnabled</c>/<c>documentLanguage</c>
    /// laesst sich das Document an denselben Strang haengen.</summary>
    public static Hyphenator? Resolve(bool? enabled, string? language,
                                       Hyphenator? documentHyphenator,
                                       string? documentLanguage,
                                       bool? documentEnabled = null)
    {
        // Document values form the outer layer and any inner value that is set wins. Example:
        // documentEnabled false with enabled null gives null.
        var outer = new HyphenationSetting(documentEnabled, documentLanguage);
        var inner = new HyphenationSetting(enabled, language);
        var setting = outer.Override(inner);
        // Once a language is set, inner or document, documentHyphenator is never used; a language
        // with no bundled patterns yields null.
        return Resolve(setting, documentHyphenator);
    }
}
