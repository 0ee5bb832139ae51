/*
 * Answers whether features are allowed, how high limits go and which edition applies. Active comes
 * from an async-local scope set by BeginScope, otherwise from the build default. While inactive,
 * Allows returns true and Limit returns long.MaxValue. Tokens come from the scope or from the
 * lazily loaded license file, plus any registered token sources unless the scope excludes
 * defaults. Registered products add feature declarations and ranked editions, which stand in when
 * tokens grant nothing: the lowest edition when there are no tokens, and the highest edition for
 * limit fallbacks.
 */
using System.Collections.Concurrent;

namespace AlnoTo.Licensing;

/// <summary>
/// Statische Lizenz-Tore: prüft Produkt-/Editions-/Feature-/Limit-Namen gegen die
/// gültigen Token aus <see cref="LicenseFile"/>. Zusatzquellen, die später
/// registriert werden, lassen sich ergänzen.
/// </summary>
public static class Licenses
{
    /// <summary>
    /// Produkt-interner Standard, ob Features eines Produkts lizenzpflichtig sind.
    /// </summary>
    public static readonly bool EnforcedByDefault = true;

    /// <summary>
    /// Vorgabe für <see cref="Active"/>, solange kein Scope gesetzt ist.
    /// Bei inaktiver Lizenzprüfung antwortet <see cref="Allows"/> immer <i>erlaubt</i>.
    /// </summary>
    public static readonly bool ActiveByBuild = false;

    /// <summary>Registrierte Produkte nach Id.</summary>
    private static readonly ConcurrentDictionary<string, LicenseProduct> RegisteredProducts =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The scope flows with the logical call context, including awaited continuations, so it
    /// affects only the current flow and not other threads.
    /// </summary>
    private static readonly AsyncLocal<AmbientLicenseState?> Ambient = new();

    /// <summary>
    /// The license file is read once, on first use, and the result is cached. With Lazy's default
    /// mode, an exception from the loader is cached as well.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<LicenseToken>> FileTokens =
        new Lazy<IReadOnlyList<LicenseToken>>(LicenseFile.LoadValidTokens);

    /// <summary>Zusätzlich registrierte Token-Quellen.</summary>
    private static readonly ConcurrentQueue<Func<IReadOnlyList<LicenseToken>>> Sources = new();

    /// <summary>Ob die Lizenzprüfung im aktuellen Kontext greift.</summary>
    public static bool Active => Ambient.Value?.Active ?? ActiveByBuild;

    /// <summary>Alle registrierten Produkte.</summary>
    public static IReadOnlyCollection<LicenseProduct> Products => RegisteredProducts.Values.ToList();

    private static IReadOnlyList<LicenseToken> CurrentTokens
    {
        get
        {
            var ambient = Ambient.Value;
            var tokens = ambient?.Tokens ?? FileTokens.Value;
            // A scope with UsesDefaults false sees only its own tokens. Without a scope, the file
            // tokens are used plus the sources. With UsesDefaults true, the scope's tokens are
            // used plus the sources, and the file tokens are not included.
            if (ambient is { UsesDefaults: false } || Sources.IsEmpty)
            {
                return tokens;
            }

            // Copying the tokens keeps the cached or scoped list unmodified.
            var all = new List<LicenseToken>(tokens);
            // Sources are called on every access, in registration order, and their results are not
            // cached.
            foreach (var source in Sources)
            {
                try
                {
                    all.AddRange(source());
                }
                catch (Exception)
                {
                    // Eine fehlerhafte Quelle darf die übrigen nicht blockieren.
                }
            }
            return all;
        }
    }

    /// <summary>
    /// Register a product's own feature catalog so <see cref="Require"/> and <see cref="Limit"/>
    /// can speak his language.
    /// </summary>
    public static void Register(LicenseProduct product)
    {
        System.ArgumentNullException.ThrowIfNull(product);

        // Registering an existing Id replaces the earlier product, so the last registration wins.
        RegisteredProducts[product.Id] = product;
    }

    /// <summary>Registriert eine zusätzliche Quelle für Lizenz-Token.</summary>
    public static void RegisterTokenSource(Func<IReadOnlyList<LicenseToken>> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A registered source cannot be removed.
        Sources.Enqueue(source);
    }

    /// <summary>
    /// <see langword="true"/>, wenn die Lizenzpflicht nicht standardmäßig gilt
    /// oder ein Produktname angegeben ist.
    /// </summary>
    public static bool IsProductLicensed(string productName) => !EnforcedByDefault || !string.IsNullOrWhiteSpace(productName);

    /// <summary>Ob ein Feature im aktuellen Kontext erlaubt ist.</summary>
    public static bool Allows(string feature)
    {
        ArgumentNullException.ThrowIfNull(feature);
        // While inactive, even unknown features are allowed.
        if (!Active)
        {
            return true;
        }

        // An id whose product part is not registered leaves product null, so only explicit token
        // features can grant it.
        var id = FeatureIds.Normalize(feature);
        var product = Product(FeatureIds.ProductOf(id));
        var declared = product?.Features.FirstOrDefault(f => f.Id == id);
        // A feature declared with Requirement Never is allowed without any token.
        if (declared is not null && declared.Requirement == LicenseRequirement.Never)
        {
            return true;
        }

        var tokens = CurrentTokens;
        // With no tokens, the product's lowest-ranked edition decides. With no registered product
        // or no editions, the feature is denied.
        if (tokens.Count == 0)
        {
            if (product is not null && LowestEdition(product) is { } edition)
            {
                return EditionCovers(edition, id);
            }
            return false;
        }

        foreach (var token in tokens)
        {
            // A token that blocks the feature is skipped, but a later token can still grant it.
            if (token.BlockedFeatures is { } blocked && blocked.Any(b => FeatureIds.Covers(b, id)))
            {
                continue;
            }
            if (!token.Features.Any(f => FeatureIds.Covers(f, id)))
            {
                if (product is null)
                {
                    continue;
                }
                // Edition ids in the token that the product does not declare are ignored.
                if (!EditionsOf(token, product).Any(e => EditionCovers(e, id)))
                {
                    continue;
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>Wirft <see cref="LicenseRequiredException"/>, wenn das Feature nicht erlaubt ist.</summary>
    public static void Require(string feature)
    {
        if (!Allows(feature))
        {
            // The exception carries the normalized id. Allows has already rejected null, so
            // Normalize never receives null here.
            throw new LicenseRequiredException(FeatureIds.Normalize(feature));
        }
    }

    /// <summary>Höchster lizenzierter Wert eines Limits, sonst <see cref="long.MaxValue"/>.</summary>
    public static long Limit(string limit)
    {
        ArgumentNullException.ThrowIfNull(limit);
        if (!Active)
        {
            return long.MaxValue;
        }

        var id = FeatureIds.Normalize(limit);
        long? best = null;
        foreach (var token in CurrentTokens)
        {
            if (token.Limits is { } limits && limits.TryGetValue(id, out var value))
            {
                // On the first match, best is still null and GetValueOrDefault gives 0, so
                // Math.Max keeps at least 0. With tokens granting 5 and 20, the result is 20.
                best = Math.Max(best.GetValueOrDefault(), value);
            }
        }
        if (best.HasValue)
        {
            return best.Value;
        }

        // If no token lists the limit, the fallback is the limit of HighestEdition, which uses the
        // tokens' editions or the lowest edition.
        var product = Product(FeatureIds.ProductOf(id));
        if (product is not null && HighestEdition(product) is { } edition
            && edition.Limits.TryGetValue(id, out var fallback))
        {
            return fallback;
        }
        return long.MaxValue;
    }

    /// <summary>Die wirksame Edition eines registrierten Produkts.</summary>
    public static LicenseEdition Edition(string product)
    {
        ArgumentNullException.ThrowIfNull(product);

        // The first throw covers an unregistered product and the second a product without
        // editions. Each uses its own message.
        return HighestEdition(Product(product)
                ?? throw new InvalidOperationException(LicenseText.StringTable.GetString87() + product + LicenseText.StringTable.GetString88()))
            ?? throw new InvalidOperationException(LicenseText.StringTable.GetString87() + product + LicenseText.StringTable.GetString89());
    }

    /// <summary>Momentaufnahme des Lizenzzustands.</summary>
    public static LicensingState Describe()
    {
        var editions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var product in RegisteredProducts.Values)
        {
            // A product appears only if it has at least one edition.
            if (HighestEdition(product) is { } edition)
            {
                editions[product.Id] = edition.Id;
            }
        }

        var active = Active;
        // While inactive, no tokens are reported and token sources are not invoked.
        IReadOnlyList<LicenseToken> tokens = active ? CurrentTokens : Array.Empty<LicenseToken>();
        return new LicensingState(active, tokens, editions);
    }

    /// <summary>
    /// Scopes opened here ignore registered token sources.
    /// </summary>
    internal static IDisposable BeginScope(bool active, params LicenseToken[] tokens)
        => BeginScopeWithDefaults(active, false, tokens);

    internal static IDisposable BeginScopeWithDefaults(bool active, bool usesDefaults, params LicenseToken[] tokens)
    {
        // Dispose restores the value captured here, so nested scopes must be disposed in reverse
        // order of creation.
        var previous = Ambient.Value;
        Ambient.Value = new AmbientLicenseState(active, tokens, usesDefaults);
        return new ActionDisposable(() => Ambient.Value = previous);
    }

    private static LicenseProduct? Product(string name)
        => RegisteredProducts.TryGetValue(name, out var product) ? product : null;

    private static bool EditionCovers(LicenseEdition edition, string feature)
        => edition.Features.Any(f => FeatureIds.Covers(f, feature));

    /// <summary>
    /// MinBy returns null when the product has no editions.
    /// </summary>
    private static LicenseEdition? LowestEdition(LicenseProduct product)
        => product.Editions.MinBy(e => e.Rank);

    private static IEnumerable<LicenseEdition> EditionsOf(LicenseToken token, LicenseProduct product)
    {
        var ids = token.Editions;
        // Null or empty edition lists grant nothing by edition.
        if (ids is null || ids.Count <= 0)
        {
            return Array.Empty<LicenseEdition>();
        }
        return product.Editions.Where(e => ids.Contains(e.Id));
    }

    private static LicenseEdition? HighestEdition(LicenseProduct product)
    {
        if (!Active)
        {
            // While inactive, the product's top-ranked edition applies.
            return product.Editions.MaxBy(e => e.Rank);
        }
        // While active, the highest rank among editions named by any token wins, falling back to
        // the lowest edition. The result is null only when the product has no editions.
        return CurrentTokens.SelectMany(t => EditionsOf(t, product)).MaxBy(e => e.Rank)
            ?? LowestEdition(product);
    }

    private sealed record AmbientLicenseState(bool Active, IReadOnlyList<LicenseToken> Tokens, bool UsesDefaults);

    private sealed class ActionDisposable : IDisposable
    {
        private Action action;

        public ActionDisposable(Action action)
        {
            this.action = action;
        }

        /// <summary>
        /// Each call runs the action again, so a second Dispose restores the captured state once
        /// more.
        /// </summary>
        public void Dispose() => action();
    }
}
