namespace AlnoTo.Html.Css;

/// <summary>
/// Minimal matcher for <c>@media</c> query strings, specialised for the single consumer this
/// library has (print output). Supports media types, the <c>and</c> chain combinator, an
/// optional leading <c>not</c>/<c>only</c>, and the three width features the print engine can
/// realistically answer: <c>(max-width: …)</c>, <c>(min-width: …)</c>, <c>(width: …)</c>.
/// </summary>
/// <remarks>
/// Queries are comma-separated and OR-combined (<c>screen, print</c> means "either one"). Every
/// other feature — <c>orientation</c>, resolution, <c>hover</c>, <c>height</c>, … — evaluates to
/// <see cref="CssMediaResult.Unsupported"/>, a third outcome that is deliberately not "matches":
/// the caller must make a documented choice instead of inheriting a silent default.
/// </remarks>
public static class CssMediaQuery
{
    /// <summary>The media type a printer reports for every print job.</summary>
    public const string Print = "print";

    /// <summary>
    /// Type names compare case-insensitively, so "PRINT" is known.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> KnownTypes
        = new(System.StringComparer.OrdinalIgnoreCase) { "all", Print, "screen", "speech" };

    /// <summary>
    /// Evaluates <paramref name="query"/> against the medium <paramref name="mediaType"/>.
    /// </summary>
    /// <param name="query">The content of one <c>@media</c> prelude.</param>
    /// <param name="mediaType">The evaluating medium, e.g. <see cref="Print"/> or <c>"screen"</c>.</param>
    /// <param name="viewportWidthPx">
    /// The effective viewport width in CSS pixels, or <see langword="null"/> when no viewport is
    /// meaningful (print). With <see langword="null"/>, width features are not decidable.
    /// </param>
    /// <exception cref="System.ArgumentNullException">Either argument is <see langword="null"/>.</exception>
    public static CssMediaResult Evaluate(string query, string mediaType, double? viewportWidthPx = null)
    {
        System.ArgumentNullException.ThrowIfNull(query);
        System.ArgumentNullException.ThrowIfNull(mediaType);

        string trimmed = query.Trim();
        // A query that is empty or only whitespace matches every medium.
        if (trimmed.Length == 0)
            return CssMediaResult.Matches;   // a bare @media is valid and matches everywhere

        bool anySupported = false;
        foreach (string part in trimmed.Split(','))
        {
            switch (EvaluateSingle(part.Trim(), mediaType, viewportWidthPx))
            {
                case CssMediaResult.Matches:
                    return CssMediaResult.Matches;              // OR-combination
                case CssMediaResult.Unsupported:
                    // The flag records that some part was undecidable. Only a part that matches
                    // outright overrides it.
                    anySupported = true;
                    break;
            }
        }

        if (!anySupported)
            return CssMediaResult.DoesNotMatch;

        // At least one part could not be decided. Never guess that it matched: a caller that
        // believes a sheet's print intent would then silently lose the author's styling.
        return CssMediaResult.Unsupported;
    }

    /// <summary>Evaluates one comma-separated part — an optional type plus an <c>and</c> chain.</summary>
    private static CssMediaResult EvaluateSingle(string query, string mediaType, double? viewportWidthPx)
    {
        if (query.Length == 0)
            return CssMediaResult.DoesNotMatch;

        var parts = SplitOnAnd(query);
        bool negated = false;
        int featureStart = 0;
        bool typeMatched;

        string first = parts[0].Trim();
        // With no media type, featureStart stays 0, so the first part is evaluated as a feature.
        if (first.StartsWith('('))
        {
            typeMatched = true;                                  // no media type at all
        }
        else
        {
            // A null separator array splits on any whitespace, and empty entries are dropped.
            string[] tokens = first.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
            int index = 0;
            if (index < tokens.Length
                && tokens[index].Equals("not", System.StringComparison.OrdinalIgnoreCase))
            {
                negated = true;
                index++;
            }
            else if (index < tokens.Length
                && tokens[index].Equals("only", System.StringComparison.OrdinalIgnoreCase))
            {
                index++;
            }

            if (index >= tokens.Length)
                return CssMediaResult.Unsupported;               // "not" or "only" without a media type

            string token = tokens[index];
            index++;
            if (index < tokens.Length)
                return CssMediaResult.Unsupported;               // more than one word before the first "and"

            // A type not in the set never applies, so under "not" the part always matches,
            // whatever features follow.
            if (!KnownTypes.Contains(token))
                return negated ? CssMediaResult.Matches : CssMediaResult.DoesNotMatch; // unknown media type

            typeMatched = token.Equals("all", System.StringComparison.OrdinalIgnoreCase)
                || token.Equals(mediaType, System.StringComparison.OrdinalIgnoreCase);
            featureStart = 1;
        }

        bool featuresHold = true;
        for (int i = featureStart; i < parts.Count; i++)
        {
            CssMediaResult feature = EvaluateFeature(parts[i].Trim(), viewportWidthPx);
            // A failed feature does not end the loop, so a later undecidable feature still makes
            // the part Unsupported. Under "not", an early exit on a failure would flip to Matches.
            if (feature == CssMediaResult.DoesNotMatch)
                featuresHold = false;
            else if (feature == CssMediaResult.Unsupported)
                return CssMediaResult.Unsupported;
        }

        // The negation covers the whole part, not just the type. For "not print and (min-width:
        // 500px)" at 400px on print, the type matches but the feature fails, so (true & false) ^
        // true gives Matches.
        return (typeMatched & featuresHold) ^ negated
            ? CssMediaResult.Matches
            : CssMediaResult.DoesNotMatch;
    }

    /// <summary>Splits a part on the <c>and</c> keyword, case-insensitively.</summary>
    private static System.Collections.Generic.List<string> SplitOnAnd(string query)
    {
        var parts = new System.Collections.Generic.List<string>();
        int start = 0;
        while (true)
        {
            // Only " and " with spaces on both sides splits. Text like "and(" stays inside one
            // part and is judged as written.
            int index = query.IndexOf(" and ", start, System.StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                parts.Add(query[start..]);
                break;
            }
            parts.Add(query[start..index]);
            start = index + " and ".Length;
        }
        return parts;
    }

    /// <summary>Resolves a single <c>(feature: value)</c> parenthesis.</summary>
    private static CssMediaResult EvaluateFeature(string segment, double? viewportWidthPx)
    {
        if (!segment.StartsWith('(') || !segment.EndsWith(')'))
            return CssMediaResult.Unsupported;

        string inner = segment[1..^1].Trim();
        int colon = inner.IndexOf(':', System.StringComparison.Ordinal);
        if (colon < 0)
            return CssMediaResult.Unsupported;                   // boolean features: (color), (hover)

        string name = inner[..colon].Trim().ToLowerInvariant();
        if (name != "min-width" && name != "max-width" && name != "width")
            return CssMediaResult.Unsupported;

        // This check comes after the name check, so unknown features stay Unsupported even when a
        // viewport is given.
        if (viewportWidthPx is not { } viewport)
            return CssMediaResult.Unsupported;                   // there is no meaningful viewport here

        if (!TryParseWidthPx(inner[(colon + 1)..].Trim(), out double editable))
            return CssMediaResult.Unsupported;

        bool holds = name switch
        {
            "min-width" => viewport >= editable,
            "max-width" => viewport <= editable,
            _ => System.Math.Abs(viewport - editable) < 0.5,     // bare (width: …) means exactly that width
        };
        return holds ? CssMediaResult.Matches : CssMediaResult.DoesNotMatch;
    }

    /// <summary>Parses an absolute length and converts it to CSS pixels. Lengths are normalised to decimal-point un-localised number parsing.</summary>
    private static bool TryParseWidthPx(string value, out double px)
    {
        px = 0;
        int unitStart = 0;
        // Signs and dots are accepted anywhere in the prefix, and TryParse rejects malformed runs
        // such as "1.2.3". An exponent is not scanned, so "1e3px" leaves the unit "e3px" and
        // fails.
        while (unitStart < value.Length && (char.IsDigit(value[unitStart]) || value[unitStart] is '+' or '-' or '.'))
            unitStart++;

        if (unitStart == 0
            || !double.TryParse(value[..unitStart], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double magnitude)
            || !double.IsFinite(magnitude))
        {
            return false;
        }

        string unit = value[unitStart..].Trim().ToLowerInvariant();
        switch (unit)
        {
            case "px":
                px = magnitude;
                return true;
            case "pt":
                // One point is 4/3 of a CSS pixel, so 600pt becomes 800px.
                px = magnitude / 0.75;
                return true;
            default:
                return false;
        }
    }
}
