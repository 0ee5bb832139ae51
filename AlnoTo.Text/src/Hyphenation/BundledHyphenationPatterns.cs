using System;
using System.Collections.Generic;
using System.IO;
using App.Strings;

namespace AlnoTo.Text.Hyphenation;

/// <summary>
/// Access to the hyphenation patterns that ship embedded inside this assembly. Consumers that want
/// a sensible default do not have to bring pattern files of their own.
/// </summary>
public static class BundledHyphenationPatterns
{
    /// <summary>
    /// Keys are the normalized pattern-set names. A null value records a language whose resource
    /// did not load, so that language is never retried.
    /// </summary>
    private static readonly Dictionary<string, Hyphenator> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _cacheLock = new();

    /// <summary>Language tags for which a pattern set is embedded.</summary>
    public static IReadOnlyList<string> AvailableLanguages => _availableLanguages;
    /// <summary>
    /// These same strings are the prefixes NormalizeLanguage tests, so the two lists must stay in
    /// step.
    /// </summary>
    private static readonly IReadOnlyList<string> _availableLanguages = [StringTable.CachedText245(), StringTable.CachedText252(), StringTable.CachedText258()];

    /// <summary>
    /// The embedded hyphenator for <paramref name="language"/>, or <c>null</c> when that language has
    /// no shipped pattern set. Matching ignores case; a few alternative spellings and region subtags
    /// are folded down to the embedded pattern set they belong to. Instances are cached for the life
    /// of the process, so repeated lookups do not pay the load cost again.
    /// </summary>
    public static Hyphenator? ForLanguage(string? language)
    {
        var key = NormalizeLanguage(language);
        if (key is null) { return null; }

        // Loading runs inside the lock, so each set is read once even when several threads ask for
        // it first. Lookups for other languages wait meanwhile.
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(key, out var cached)) { return cached; }
            var hyphenator = Load(key);
            _cache[key] = hyphenator;
            return hyphenator;
        }
    }

    private static string? NormalizeLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) { return null; }
        // Input is trimmed, lowercased and one substring replaced before any comparison, so every
        // alias below must be written in that folded form.
        var normalized = language.Trim().ToLowerInvariant().Replace(StringTable.CachedText207(), StringTable.CachedText206());
        // The groups are tested in this order, and exact aliases before the prefix. The first
        // match decides the key.
        if (normalized == StringTable.CachedText240() || normalized == StringTable.CachedText241() || normalized == StringTable.CachedText242() || normalized == StringTable.CachedText243() || normalized == StringTable.CachedText244()
            || normalized.StartsWith(StringTable.CachedText245(), StringComparison.Ordinal)) { return StringTable.CachedText246(); }
        if (normalized == StringTable.CachedText247() || normalized == StringTable.CachedText248() || normalized == StringTable.CachedText249() || normalized == StringTable.CachedText250() || normalized == StringTable.CachedText251()
            || normalized.StartsWith(StringTable.CachedText252(), StringComparison.Ordinal)) { return StringTable.CachedText253(); }
        if (normalized == StringTable.CachedText254() || normalized == StringTable.CachedText255() || normalized == StringTable.CachedText256() || normalized == StringTable.CachedText257()
            || normalized.StartsWith(StringTable.CachedText258(), StringComparison.Ordinal)) { return StringTable.CachedText259(); }
        return null;
    }

    private static Hyphenator? Load(string key)
    {
        try
        {
            // The resource name is a fixed prefix plus the normalized key. A missing resource
            // yields null.
            using var stream = typeof(BundledHyphenationPatterns).Assembly.GetManifestResourceStream(StringTable.CachedText260() + key);
            if (stream is null) { return null; }
            // The resource is always read as UTF-8. An encoding line in it is dropped only if it
            // matches a header prefix in FromPatternLines.
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            var lines = new List<string>(); string line;
            while ((line = reader.ReadLine()!) is not null) { lines.Add(line); }
            return Hyphenator.FromPatternLines(lines);
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException)
        {
            // An unreadable resource counts as "no pattern set", and ForLanguage caches that null.
            // Other exceptions propagate.
            return null;
        }
    }
}
