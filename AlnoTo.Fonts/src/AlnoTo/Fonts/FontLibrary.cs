namespace AlnoTo.Fonts;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>What to do when a resolved font lacks a code point.</summary>
public sealed class FallbackPolicy
{
    private readonly FallbackMode _mode;
    private readonly string? _fallbackFontName;

    private FallbackPolicy(FallbackMode mode, string? fallbackFontName)
    {
        _mode = mode;
        _fallbackFontName = fallbackFontName;
    }

    /// <summary>Throw a <see cref="LayoutException"/> naming the missing code points.</summary>
    public static FallbackPolicy Strict { get; } = new(FallbackMode.Strict, null);

    /// <summary>Fall through the fallback chain like any other, then a <see cref="LayoutException"/> naming the missing
    /// code points.</summary>
    public static FallbackPolicy SubstituteAndReport { get; } = new(FallbackMode.Substitute, null);

    /// <summary>After the fallback chain, degrade to <paramref name="fontName"/> (e.g. Helvetica — never fails, may tofu).</summary>
    public static FallbackPolicy LastResort(string fontName)
    {
        ArgumentNullException.ThrowIfNull(fontName);
        // Last resort keeps substitute mode and only adds a final name to the chain, so the
        // chain's own fonts are tried first.
        return new FallbackPolicy(FallbackMode.Substitute, fontName);
    }

    internal FallbackMode GetMode() => _mode;

    internal string? FallbackFontName => _fallbackFontName;
}

/// <summary>Name → <see cref="PhysicalFont"/> registry: the API the PDF code talks to, routing through <see cref="IFontProvider"/> on demand. Holds the 14 base names by default.</summary>
public sealed class FontLibrary
{
    private IFontProvider? _provider;
    /// <summary>
    /// Names match case-insensitively. A null value means "known but not embeddable", so Knows
    /// reports true while Resolve throws.
    /// </summary>
    private readonly Dictionary<string, PhysicalFont?> _fonts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LogicalFontDefinition> _comps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Default routing: each of the 14 base names → its standard font.</summary>
    public FontLibrary()
    {
        // The standard fonts are preset. Add under the same name replaces them.
        foreach (var std in Enum.GetValues<StandardFont>())
            _fonts[Standard14Fonts.BaseFontName(std)] = PhysicalFont.Standard(std);
    }

    public FallbackPolicy Fallback { get; set; } = FallbackPolicy.SubstituteAndReport;

    /// <summary>Install an asset provider. Unknown names are looked up in it on resolution and registered like any <c>Add</c>.</summary>
    public void UseProvider(IFontProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        _provider = provider;
    }

    /// <summary>Whether the name is registered or defined as a role, without binding.</summary>
    public bool Knows(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _fonts.ContainsKey(name) || _comps.ContainsKey(name);
    }

    /// <summary>Register embedded font bytes under a name (overrides any existing registration).</summary>
    public void Add(string name, ReadOnlyMemory<byte> fontBytes)
    {
        ArgumentNullException.ThrowIfNull(name);
        try
        {
            var font = PhysicalFont.Embedded(fontBytes, false);
            // Non-embeddable fonts are kept as null rather than omitted, so a later lookup fails
            // with the embedding message instead of "unknown".
            _fonts[name] = font.IsEmbeddable ? font : null;        // OS/2 embedding permissions (fsType)
        }
        catch (System.IO.InvalidDataException)
        {
            // Unparseable payload: registered as not usable; Resolve names both causes.
            _fonts[name] = null;
        }
    }

    /// <summary>Register a standard font under a name (overrides any existing registration, e.g. embedded Helvetica-Bold over standard).</summary>
    public void Add(string name, StandardFont font)
    {
        ArgumentNullException.ThrowIfNull(name);
        _fonts[name] = PhysicalFont.Standard(font);
    }

    /// <summary>Drop a registration and/or a role of that name.</summary>
    public bool Remove(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var font = _fonts.Remove(name);
        var composite = _comps.Remove(name);
        // The non-short-circuit | makes both dictionaries lose the name.
        return font | composite;
    }

    /// <summary>Register a composite role: the <paramref name="primary"/> plus a fallback chain of registered names and an optional <paramref name="fallback"/>
    /// policy overriding the library's — so "Body" etc. become names fed through the same resolution path.</summary>
    public void Define(string logicalName, string primary, IReadOnlyList<string>? fallbacks = null, FallbackPolicy? fallback = null)
    {
        ArgumentNullException.ThrowIfNull(logicalName);
        ArgumentNullException.ThrowIfNull(primary);
        // The primary and fallbacks are not checked here. Resolve checks the primary and skips
        // unusable fallbacks.
        _comps[logicalName] = new(primary, fallbacks ?? Array.Empty<string>(), fallback);
    }

    /// <summary>Registered/defined names:</summary>
    public IReadOnlyCollection<string> Names => _fonts.Keys.Concat(_comps.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Resolve a name to its current <see cref="PhysicalFont"/> (<see cref="ArgumentException"/> if unregistered and unreachable through the provider; for a composite: the primary plus its fallback chain
    /// under the composite's own policy, else the library's). Provider fonts are bound and memoized on first resolution.</summary>
    public ResolvedFont Resolve(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The provider is asked only for a name not yet registered or defined. Once added, even as
        // null, it is never asked again for that name.
        LoadFromProvider(name);
        if (_comps.TryGetValue(name, out var comp))
        {
            // A registered but non-embeddable primary passes this check and is then skipped in the
            // chain.
            LoadFromProvider(comp.PrimaryName);
            if (!_fonts.ContainsKey(comp.PrimaryName)) throw new ArgumentException(
                $"Font '{comp.PrimaryName}', the primary of role '{name}', is unknown. AddFont it first, or use one of: {string.Join(", ", Names)}", nameof(name));
            var policy = comp.FallbackOverride ?? Fallback;
            var chain = new List<string> { comp.PrimaryName };
            chain.AddRange(comp.FallbackNames);
            // The policy's last-resort font always comes after the role's own fallbacks.
            if (policy.FallbackFontName is not null) chain.Add(policy.FallbackFontName);
            var resolved = new List<PhysicalFont>();
            // Unknown or non-embeddable chain names are skipped without error.
            foreach (var n in chain)
            {
                LoadFromProvider(n);
                if (_fonts.TryGetValue(n, out var f) && f is not null)
                    resolved.Add(f);
            }
            if (resolved.Count == 0) throw new ArgumentException(
                $"Font '{name}' is registered as not usable: its data is not a readable font, or its embedding rights (OS/2 fsType) forbid embedding.", nameof(name));
            // The first usable font in chain order becomes the primary, and the rest become its
            // fallbacks.
            return new(resolved[0], resolved.Skip(1).ToArray(), policy.GetMode());
        }
        if (_fonts.TryGetValue(name, out var font))
        {
            // A plain name resolves with no fallbacks, under the library's policy mode.
            if (font is not null) return new(font, null, Fallback.GetMode());
            throw new ArgumentException($"Font '{name}' is registered as not usable: its data is not a readable font, or its embedding rights (OS/2 fsType) forbid embedding.", nameof(name));
        }
        throw new ArgumentException($"Font '{name}' is unknown. AddFont it first, or use one of: {string.Join(", ", Names)}", nameof(name));
    }

    private void LoadFromProvider(string name)
    {
        if (_provider is not null && !_fonts.ContainsKey(name) && !_comps.ContainsKey(name)
            && _provider.TryGetFont(name, out var providerBytes))
            Add(name, providerBytes);
    }

    private sealed record LogicalFontDefinition(string PrimaryName, IReadOnlyList<string> FallbackNames, FallbackPolicy? FallbackOverride);
}
