using System.Globalization;
using App.Strings;

namespace AlnoTo.Licensing;

/// <summary>
/// Parses the raw structured fields of the licensing source artifacts (<c>editions</c> value lists and
/// <c>limits</c> <c>key=integer</c> tables) into the structured <see cref="LicenseToken"/> fields, applying the
/// <see cref="FeatureIds"/> validation gates. Parsing produces the FIELDS; it never mutates a file and never
/// signs anything.
/// </summary>
public static class LicenseSpecs
{
    /// <summary>
    /// Parses the raw <c>editions</c> and <c>limits</c> source strings. Invalid IDs, wildcard IDs, malformed or
    /// non-integer limit values and duplicate limit names are collected into <see cref="LicenseSpecResult.Errors"/>.
    /// Editions are <c>cat:name</c> licence-scoped IDs (no trailing <c>*</c>); limits are
    /// <c>cat:name=&lt;integer≥0&gt;</c>. Empty/whitespace input yields <c>null</c> editions / <c>null</c> limits
    /// WITH no error — an empty specs value is valid and means "unset".
    /// </summary>
    public static LicenseSpecResult Parse(string? editions, string? limits)
    {
        var errors = new List<string>();

        // --- Editions: delimited list of cat:name IDs.
        HashSet<string>? editionSet = null;
        foreach (var raw in Split(editions))
        {
            // Created on the first entry only, so empty input leaves editions null, while input
            // holding only bad entries yields an empty set.
            editionSet ??= new HashSet<string>(StringComparer.Ordinal);
            // A ':' is required and a trailing '*' is rejected, so bare names and wildcard IDs
            // become errors even when FeatureIds accepts them.
            if (FeatureIds.IsValid(raw) && raw.Contains(':') && !raw.EndsWith('*'))
            {
                // A repeated edition is absorbed by the set with no error, unlike a repeated limit
                // name.
                _ = editionSet.Add(raw);
            }
            else
            {
                errors.Add(StringTable.GetString112() + raw + StringTable.GetString113());
            }
        }

        // --- Limits: delimited list of cat:name=<integer≥0> pairs.
        Dictionary<string, long>? limitTable = null;
        foreach (var entry in Split(limits))
        {
            limitTable ??= new Dictionary<string, long>(StringComparer.Ordinal);

            // The last '=' splits name from value. eq > 0 rejects both a missing '=' and an empty
            // name.
            var eq = entry.LastIndexOf('=');
            var name = eq > 0 ? entry.Substring(0, eq).Trim() : entry;

            // NumberStyles.None accepts digits only, hence the Trim: "-1", "+5" and "1,000" fail,
            // as do values above long.MaxValue. TryAdd keeps the first of two equal names and
            // reports the second, so "a:b=5;a:b=7" stores 5.
            if (eq > 0 && FeatureIds.IsValid(name) && name.Contains(':') && long.TryParse(entry.Substring(eq + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && limitTable.TryAdd(name, value))
            {
                continue;
            }

            errors.Add(StringTable.GetString114() + entry + StringTable.GetString115());
        }

        return new LicenseSpecResult(editionSet, limitTable, errors);
    }

    /// <summary>
    /// One human-readable summary of a token's OWN structured editions and limits. Entries are rendered in
    /// deterministic ordinal order: editions first, then limits. A licence holding neither yields an empty
    /// string — nothing to confirm.
    /// </summary>
    public static string Describe(LicenseToken token)
    {
        ArgumentNullException.ThrowIfNull(token);

        var parts = new List<string>();
        if (token.Editions is { Count: > 0 } editions)
        {
            // Ordinal sorting keeps the text independent of the set's enumeration order.
            parts.Add(StringTable.GetString116() + string.Join(StringTable.GetString117(), editions.Order(StringComparer.Ordinal)));
        }

        if (token.Limits is { Count: > 0 } limits)
        {
            parts.Add(StringTable.GetString118() + string.Join(StringTable.GetString117(), limits.OrderBy(static p => p.Key, StringComparer.Ordinal).Select(static p => p.Key + StringTable.GetString42() + p.Value.ToString(CultureInfo.InvariantCulture))));
        }

        return string.Join(StringTable.GetString119(), parts);
    }

    // Split on commas, semicolons and either line ending. Each entry is trimmed and empty or
    // whitespace-only entries collapse to nothing (null/empty/whitespace input yields no entries at all).
    private static string[] Split(string? raw) => string.IsNullOrWhiteSpace(raw)
        ? []
        : raw.Split(Delims.Lic, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static class Delims
    {
        public static readonly char[] Lic = [',', '\n', '\r', ';'];
    }
}
