using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Text.Hyphenation;

/// <summary>
/// Mitgelieferte Hyphenator-Instanzen, verdrahtet an eingebettete .pat-Ressourcen.
/// Aufrufer uebergeben den Ertrag an <see cref="Hyphenator.HyphenateText"/> oder an
/// die <see cref="HyphenationResolver"/>-Hilfsklasse.</summary>
public static class BundledHyphenationPatterns
{
    /// <summary>
    /// Keyed by resource name, not by the caller's code, so "de", "de-AT" and "german" share one
    /// instance. A null result is stored too, so a missing resource is not looked up again.
    /// </summary>
    private static readonly Dictionary<string, Hyphenator> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    /// <summary>Verfuegbare eingebaute Sprachen (Resource-Codes).</summary>
    public static IReadOnlyList<string> AvailableLanguages { get; } =
        ["de", "en", "fr"];

    /// <summary>Liefert den Hyphenator fuer einen Sprach-Code (z. B. "de",
    /// "de-DE", "en-US", "english", "French") oder <c>null</c>, wenn keine
    /// Pattern-Datei dafuer vorliegt. Cachet pro Sprache.</summary>
    public static Hyphenator? ForLanguage(string? language)
    {
        var resource = MapToResource(language);
        if (resource is null) return null;

        // Build runs inside the lock, so concurrent first calls for one language parse the pattern
        // file only once.
        lock (Gate)
        {
            if (Cache.TryGetValue(resource, out var cached)) return cached;
            var built = Build(resource);
            Cache[resource] = built;
            return built;
        }
    }

    /// <summary>Mappt einen LaTeX-/Locale-Code auf den Resource-Code in
    /// <c>Patterns/</c>. Null fuer unbekannte Sprachen.</summary>
    private static string? MapToResource(string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) return null;
        // Example: " en_GB " becomes "en-gb" and maps to en-us.pat.
        var normalized = language.Trim().ToLowerInvariant().Replace('_', '-');

        // Checks run German, then English, then French; the first alias or prefix that matches
        // decides.
        if (normalized is "ngerman" or "german" or "germanb" or "austrian"
            or "naustrian" || normalized.StartsWith("de", StringComparison.Ordinal))
            return "de.pat";

        if (normalized is "english" or "american" or "usenglish" or "ukenglish"
            or "british" || normalized.StartsWith("en", StringComparison.Ordinal))
            return "en-us.pat";

        if (normalized is "french" or "francais" or "acadian" or "canadien"
            || normalized.StartsWith("fr", StringComparison.Ordinal))
            return "fr.pat";

        return null;
    }

    private const string Prefix = "AlnoTo.Text.Hyphenation.Patterns.";

    private static Hyphenator? Build(string resource)
    {
        // Only these two exception types become null; any other exception, including one from
        // FromPatternLines, reaches the caller and nothing is cached.
        try
        {
            using var stream = typeof(BundledHyphenationPatterns).Assembly
                .GetManifestResourceStream(Prefix + resource);
            if (stream is null) return null; // Pattern-Datei nicht eingebettet
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var lines = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) is not null) lines.Add(line);
            return Hyphenator.FromPatternLines(lines);
        }
        catch (IOException) { return null; }            // Stream fehlt/unlesbar
        catch (NotSupportedException) { return null; }   // Assembly ohne Manifest-Resource
    }
}
