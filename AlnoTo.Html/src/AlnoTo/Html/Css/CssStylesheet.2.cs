using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Html.Css;

/// <summary>
/// An immutable, cascade-ordered collection of CSS rules parsed from a stylesheet,
/// together with the retained raw source of selectors and at-rules that the v1
/// subset engine cannot represent. Callers that need fidelity gaps to surface
/// explicitly use <see cref="UnsupportedSelectors"/> and
/// <see cref="UnsupportedMediaQueries"/>; the cascade queries below silently
/// skip those rules, which is the headless-first policy.
/// </summary>
/// <remarks>
/// <p>
/// <b>Cascade ordering.</b> Within a single <see cref="CssRule"/> the existing
/// declaration order is preserved. Between rules, the sort is by selector
/// specificity (higher wins), then by the per-rule <see cref="CssRule.Order"/>
/// (later in document order wins). Important declarations are returned in a
/// separate bucket per CSS Cascade 4 §6.3 — callers decide whether to apply
/// the important bucket on top of the ordinary one.
/// </p>
/// <p>
/// <b>Unsupported at-rules.</b> <c>@media</c> blocks are parsed by
/// <see cref="CssStylesheetParser"/> against
/// <see cref="CssMediaEnvironment.Screen"/>; non-screen content is skipped, and
/// other unknown at-rules are retained in <see cref="UnsupportedMediaQueries"/>.
/// Honest v1 policy: no full media-query parser, no nested otherwise-handling.
/// </p>
/// </remarks>
public sealed class CssStylesheet
{
    /// <summary>The empty stylesheet (no rules, no retained raw source).</summary>
    public static CssStylesheet Empty { get; } = new CssStylesheet([], [], null, null, null);

    private readonly IReadOnlyDictionary<string, CssKeyframesRule> keyframes;
    private readonly IReadOnlyList<CssRule> startingRules;
    private readonly IReadOnlyList<CssRule> rules;
    private readonly IReadOnlyList<string> unsupportedSelectors;
    private readonly IReadOnlyList<string> unsupportedMediaQueries;

    /// <summary>Initializes a new instance of the <see cref="CssStylesheet"/> class.</summary>
    /// <param name="rules">Parsed rules in document order.</param>
    /// <param name="unsupportedSelectors">Selector strings the v1 subset rejected,
    /// retained verbatim for the consumer-side diagnostics surface.</param>
    /// <param name="unsupportedMediaQueries">At-rule envelopes the v1 subset
    /// retained verbatim rather than parsed — for example <c>@media</c> with
    /// non-screen content. Defaults to empty so callers that parse a flat
    /// <c>Rule+</c> grammar do not have to know about at-rules.</param>
    public CssStylesheet(IReadOnlyList<CssRule> rules, IReadOnlyList<string> unsupportedSelectors, IReadOnlyList<string>? unsupportedMediaQueries = null, IReadOnlyDictionary<string, CssKeyframesRule>? keyframes = null, IReadOnlyList<CssRule>? startingRules = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(unsupportedSelectors);
        // The lists are stored as given and not copied, so a caller that mutates them afterwards
        // changes what this stylesheet reports.
        this.rules = rules;
        this.unsupportedSelectors = unsupportedSelectors;
        this.unsupportedMediaQueries = unsupportedMediaQueries ?? [];
        // The default dictionary compares animation names ordinally, so lookups are
        // case-sensitive; a supplied dictionary keeps its own comparer.
        this.keyframes = keyframes ?? new Dictionary<string, CssKeyframesRule>(StringComparer.Ordinal);
        this.startingRules = startingRules ?? [];
    }

    /// <summary>Gets the @keyframes rules keyed by their parsed animation name.</summary>
    public IReadOnlyDictionary<string, CssKeyframesRule> Keyframes => keyframes;

    /// <summary>Gets the @starting-style rules in document order.</summary>
    /// <remarks>
    /// CSS Transitions 2 §6.1 — these declarations resolve entry-only property
    /// overrides the first time a styled element is rendered. They stay separate
    /// from <see cref="Rules"/> and are queried through <see cref="StartingCascadeFor"/>.
    /// </remarks>
    public IReadOnlyList<CssRule> StartingRules => startingRules;

    /// <summary>Gets the parsed rules in document order.</summary>
    public IReadOnlyList<CssRule> Rules => rules;

    /// <summary>Gets the selector strings the v1 subset rejected, in document order.</summary>
    public IReadOnlyList<string> UnsupportedSelectors => unsupportedSelectors;

    /// <summary>Gets the at-rule envelopes the v1 subset retained verbatim rather than parsed (currently <c>@media {...}</c> and unknown at-rules).</summary>
    public IReadOnlyList<string> UnsupportedMediaQueries => unsupportedMediaQueries;

    /// <summary>Gets a value indicating whether the stylesheet contains no rules.</summary>
    public bool IsEmpty => this.Rules.Count == 0;

    /// <summary>Returns the ordinary and important declaration buckets contributed to an element.</summary>
    /// <param name="element">The element being matched.</param>
    /// <returns>A cascade in document/specificity order for ordinary declarations and !important declarations.</returns>
    public CssCascade CascadeFor(ICssElement element) => this.CascadeFor(element, CssPseudoElement.None);

    /// <summary>Returns the ordinary and important declaration buckets contributed to a concrete pseudo-element.</summary>
    public CssCascade CascadeFor(ICssElement element, CssPseudoElement pseudo)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Returning early skips the per-rule matching loop; each call returns a fresh empty
        // cascade.
        if (this.Rules.Count == 0)
        {
            return new CssCascade([], []);
        }

        // Deterministic ordering: specificity first, then document order for ties.
        List<CssRule>? matching = null;
        foreach (CssRule rule in this.Rules)
        {
            // The pseudo-element must match exactly, so rules for a pseudo-element never enter the
            // element's own cascade, and the reverse also holds.
            if (rule.Selector.PseudoElement == pseudo && rule.Selector.Matches(element))
            {
                (matching ??= new List<CssRule>()).Add(rule);
            }
        }

        // A null list means no rule matched, because the list is only allocated on the first
        // match.
        if (matching is null)
        {
            return new CssCascade([], []);
        }

        // Ascending sort puts the winning rule last, so applying the buckets front to back lets
        // later entries override earlier ones. List.Sort is unstable, so the Order tie-break is
        // what keeps the result deterministic. For example, a lower-specificity rule at Order 5
        // comes before a higher-specificity rule at Order 1, and two equal-specificity rules at
        // Orders 2 and 7 come out 2 then 7.
        matching.Sort(static (left, right) =>
        {
            int compare = left.Selector.Specificity.CompareTo(right.Selector.Specificity);
            return compare != 0 ? compare : left.Order.CompareTo(right.Order);
        });

        List<CssDeclaration> ordinary = [];
        List<CssDeclaration> important = [];

        // Rules are visited in sorted order and each rule keeps its declaration order, so both
        // buckets inherit the same cascade order.
        foreach (CssRule rule in matching)
        {
            foreach (CssDeclaration declaration in rule.Declarations)
            {
                (declaration.IsImportant ? important : ordinary).Add(declaration);
            }
        }

        return new CssCascade(ordinary, important);
    }

    /// <summary>Returns the <c>@starting-style</c> declaration buckets contributed to an element.</summary>
    /// <remarks>
    /// <para>
    /// Mirrors <see cref="CssCascade"/> shape (ordinary + important buckets in
    /// document/specificity order) but reads from the separately-stored
    /// <see cref="StartingRules"/> collection. Empty bucket pair when no
    /// <c>@starting-style</c> rule matches the element.
    /// </para>
    /// <para>
    /// CSS Transitions 2 §6.1: the renderer applies these declarations on the
    /// very first cascade pass for an element so entry-only property overrides
    /// resolve before transitions begin animating them.
    /// </para>
    /// </remarks>
    public CssCascade StartingCascadeFor(ICssElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // StartingRules is checked on its own, so an empty Rules list does not short-circuit the
        // starting cascade.
        if (this.StartingRules.Count == 0)
        {
            return new CssCascade([], []);
        }

        List<CssRule>? matching = null;
        foreach (CssRule rule in this.StartingRules)
        {
            // Only rules without a pseudo-element can contribute entry styles; pseudo-element
            // rules stored here are never returned.
            if (rule.Selector.PseudoElement == CssPseudoElement.None && rule.Selector.Matches(element))
            {
                (matching ??= new List<CssRule>()).Add(rule);
            }
        }

        if (matching is null)
        {
            return new CssCascade([], []);
        }

        // This uses the same ascending specificity-then-Order comparison as CascadeFor, so both
        // cascades order their buckets alike; the Order tie-break is needed because the sort is
        // unstable.
        matching.Sort(static (left, right) =>
        {
            int compare = left.Selector.Specificity.CompareTo(right.Selector.Specificity);
            return compare != 0 ? compare : left.Order.CompareTo(right.Order);
        });

        List<CssDeclaration> ordinary = [];
        List<CssDeclaration> important = [];

        foreach (CssRule rule in matching)
        {
            foreach (CssDeclaration declaration in rule.Declarations)
            {
                (declaration.IsImportant ? important : ordinary).Add(declaration);
            }
        }

        return new CssCascade(ordinary, important);
    }
}
