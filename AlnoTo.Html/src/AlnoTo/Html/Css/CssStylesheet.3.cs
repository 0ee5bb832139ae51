namespace AlnoTo.Html.Css;

/// <summary>
/// Stylesheet composed of parsed CSS rules, plus the keyframes,
/// starting-style rules and diagnostics captured from the source.
/// </summary>
public sealed class CssStylesheet
{
    /// <summary>
    /// Initializes a new stylesheet from already parsed rules.
    /// </summary>
    /// <param name="rules">Parsed rules in source order.</param>
    /// <param name="unsupportedSelectors">Selector text the parser couldn't fully structure.</param>
    /// <param name="unsupportedMediaQueries">At-rule preludes the parser couldn't understand and dropped.</param>
    /// <param name="keyframes">Named <c>@keyframes</c> blocks captured from the source.</param>
    /// <param name="startingRules">Parsed rules from an <c>@starting-style</c> block.</param>
    public CssStylesheet(
        IReadOnlyList<CssRule> rules,
        IReadOnlyList<string> unsupportedSelectors,
        IReadOnlyList<string>? unsupportedMediaQueries = null,
        IReadOnlyDictionary<string, CssKeyframesRule>? keyframes = null,
        IReadOnlyList<CssRule>? startingRules = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(unsupportedSelectors);
        Rules = rules;
        UnsupportedSelectors = unsupportedSelectors;
        // Optional collections default to empty instances so readers never see null. The keyframes
        // default uses the same ordinal, case-sensitive keys.
        UnsupportedMediaQueries = unsupportedMediaQueries ?? Array.Empty<string>();
        Keyframes = keyframes ?? new Dictionary<string, CssKeyframesRule>(StringComparer.Ordinal);
        StartingRules = startingRules ?? Array.Empty<CssRule>();
    }

    /// <summary>
    /// Named <c>@keyframes</c> blocks the source defined, keyed
    /// case-sensitively by name. Empty when the source contains no
    /// keyframes blocks.
    /// </summary>
    public IReadOnlyDictionary<string, CssKeyframesRule> Keyframes { get; }

    /// <summary>
    /// Rules carried inside any parsed <c>@starting-style { … }</c>
    /// block. Empty when the source has no <c>@starting-style</c> block.
    /// </summary>
    public IReadOnlyList<CssRule> StartingRules { get; }

    /// <summary>Parsed rules in source order.</summary>
    public IReadOnlyList<CssRule> Rules { get; }

    /// <summary>
    /// Selectors observed in the source that the parser couldn't structure
    /// into the recognized subset. Captured for diagnostics.
    /// </summary>
    public IReadOnlyList<string> UnsupportedSelectors { get; }

    /// <summary>
    /// At-rule preludes the parser saw but couldn't act on — for example
    /// <c>print</c> or <c>screen and (max-width: 600px)</c> under an
    /// <c>@media</c> block. Captured for diagnostics, parallel to
    /// <see cref="UnsupportedSelectors"/>.
    /// </summary>
    public IReadOnlyList<string> UnsupportedMediaQueries { get; }

    /// <summary>True when the stylesheet holds no rules.</summary>
    public bool IsEmpty => Rules.Count == 0;

    /// <summary>Computes the cascade for regular style reads.</summary>
    /// <param name="element">Element to evaluate against the stylesheet.</param>
    public CssCascade CascadeFor(ICssElement element)
    {
        return CascadeFor(element, CssPseudoElement.None);
    }

    /// <summary>
    /// Computes the element's cascade — the normal declarations from every
    /// matching rule (ordered by specificity, later source order winning
    /// ties) plus the <c>!important</c> overrides. Empty when no rule
    /// matched.
    /// </summary>
    /// <param name="element">Element to evaluate against the stylesheet.</param>
    /// <param name="pseudo">Pseudo-element scope to match; <see cref="CssPseudoElement.None"/> for the element itself.</param>
    public CssCascade CascadeFor(ICssElement element, CssPseudoElement pseudo)
    {
        ArgumentNullException.ThrowIfNull(element);
        // With no rules both lists are empty, which CssCascade.IsEmpty reports as no match.
        if (Rules.Count == 0)
        {
            return new CssCascade(Array.Empty<CssDeclaration>(), Array.Empty<CssDeclaration>());
        }

        // The list is created lazily, so an element that no rule matches allocates nothing; the
        // empty result uses shared empty arrays.
        List<CssRule>? matches = null;
        foreach (var rule in Rules)
        {
            // Rules are kept only when their rightmost pseudo-element equals the requested scope.
            // A rule ending in a pseudo-element therefore never feeds the element's own cascade,
            // and a plain rule never feeds a pseudo-element's cascade.
            if (rule.Selector.PseudoElement != pseudo) continue;
            if (!rule.Selector.Matches(element)) continue;
            (matches ??= new List<CssRule>()).Add(rule);
        }

        if (matches is null)
        {
            return new CssCascade(Array.Empty<CssDeclaration>(), Array.Empty<CssDeclaration>());
        }

        // Sort ascending by (specificity, source order). The cascade
        // applies in this order so later writes overwrite earlier — giving
        // the desired "highest specificity wins, ties go to source order"
        // semantics.
        matches.Sort(static (left, right) =>
        {
            // List.Sort is not stable, so Order is the tiebreaker that keeps equal-specificity
            // rules in source order. Example: a rule at Order 4 with (0,1,0) sorts before a rule
            // at Order 1 with (0,1,1), because specificity decides before order.
            var spec = left.Selector.Specificity.CompareTo(right.Selector.Specificity);
            return spec != 0 ? spec : left.Order.CompareTo(right.Order);
        });

        var normal = new List<CssDeclaration>();
        var important = new List<CssDeclaration>();
        // Declarations keep their in-rule order and are not merged by property, so a property set
        // by several rules appears several times. Applying either list front to back leaves the
        // winning value last.
        foreach (var rule in matches)
        {
            foreach (var declaration in rule.Declarations)
            {
                (declaration.IsImportant ? important : normal).Add(declaration);
            }
        }

        return new CssCascade(normal, important);
    }

    /// <summary>
    /// Computes the starting-style cascade for an element — the
    /// declarations from rules nested inside an <c>@starting-style</c>
    /// block that match this element with non-pseudo selectors. Empty when
    /// no starting-style rule matches.
    /// </summary>
    /// <param name="element">Element to evaluate against the stylesheet's starting-style block.</param>
    public CssCascade StartingCascadeFor(ICssElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Starting rules are independent of Rules, so a stylesheet with no ordinary rules can
        // still yield a starting cascade.
        if (StartingRules.Count == 0)
        {
            return new CssCascade(Array.Empty<CssDeclaration>(), Array.Empty<CssDeclaration>());
        }

        List<CssRule>? matches = null;
        foreach (var rule in StartingRules)
        {
            // Starting-style rules that end in a pseudo-element never apply here; only the element
            // itself is matched.
            if (rule.Selector.PseudoElement != CssPseudoElement.None) continue;
            if (!rule.Selector.Matches(element)) continue;
            (matches ??= new List<CssRule>()).Add(rule);
        }

        if (matches is null)
        {
            return new CssCascade(Array.Empty<CssDeclaration>(), Array.Empty<CssDeclaration>());
        }

        // Same ascending sort as the regular path — specificity wins,
        // source order breaks ties.
        matches.Sort(static (left, right) =>
        {
            var spec = left.Selector.Specificity.CompareTo(right.Selector.Specificity);
            return spec != 0 ? spec : left.Order.CompareTo(right.Order);
        });

        var normal = new List<CssDeclaration>();
        var important = new List<CssDeclaration>();
        foreach (var rule in matches)
        {
            foreach (var declaration in rule.Declarations)
            {
                (declaration.IsImportant ? important : normal).Add(declaration);
            }
        }

        return new CssCascade(normal, important);
    }

    /// <summary>Shared singleton empty stylesheet for callers who need a non-null sentinel.</summary>
    public static CssStylesheet Empty { get; } =
        new CssStylesheet(Array.Empty<CssRule>(), Array.Empty<string>());
}
