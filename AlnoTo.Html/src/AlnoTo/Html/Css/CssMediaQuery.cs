/*
 * Decides whether a media query list applies to a given media type and optional viewport width,
 * giving Matches, DoesNotMatch or Unsupported. Evaluate splits the list at commas and passes each
 * alternative to EvaluateAlternative. That method reads an optional not or only and one media
 * type, then the conditions that SplitAnd separates at ' and '. Each condition goes to
 * EvaluateFeature, which handles only width, min-width and max-width. It compares them in CSS
 * pixels after TryParsePrintLength converts px or pt.
 */
using System.Globalization;

namespace AlnoTo.Html.Css;

/// <summary>Evaluates a subset of CSS media queries.</summary>
public static class CssMediaQuery
{
    /// <summary>CSS print media type.</summary>
    public const string Print = "print";

    /// <summary>
    /// Type names outside this set make an alternative fail to match rather than count as
    /// unsupported; lookups ignore case.
    /// </summary>
    static readonly HashSet<string> KnownMediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "all",
        "print",
        "screen",
        "speech"
    };

    /// <summary>Evaluates a comma-separated media query list.</summary>
    public static CssMediaResult Evaluate(string query, string mediaType, double? viewportWidthPx = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(mediaType);
        var value = query.Trim();
        // An empty or all-whitespace query matches any media type.
        if (value.Length == 0)
            return CssMediaResult.Matches;
        var uncertain = false;
        // Alternatives are ORed, and the first match returns at once. Unsupported wins over
        // DoesNotMatch only when nothing matched, so screen, (color) with print gives Unsupported.
        foreach (var alternative in value.Split(','))
        {
            var result = EvaluateAlternative(alternative.Trim(), mediaType, viewportWidthPx);
            if (result == CssMediaResult.Matches)
                return CssMediaResult.Matches;
            if (result == CssMediaResult.Unsupported)
                uncertain = true;
        }
        return uncertain ? CssMediaResult.Unsupported : CssMediaResult.DoesNotMatch;
    }

    static CssMediaResult EvaluateAlternative(string value, string mediaType, double? viewportWidthPx)
    {
        if (value.Length == 0)
            return CssMediaResult.DoesNotMatch;
        var conditions = SplitAnd(value);
        var notMode = false;
        var start = 0;
        string type;
        // A query that opens with a condition, such as (min-width: 600px), has no type and acts as
        // if it named the requested media type, so start stays 0 and every part is treated as a
        // condition.
        if (conditions[0].Trim().StartsWith('('))
            type = mediaType;
        else
        {
            // Splitting with null separators breaks the first part at any whitespace.
            var tokens = conditions[0].Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var index = 0;
            if (index < tokens.Length && tokens[index].Equals("not", StringComparison.OrdinalIgnoreCase))
            {
                notMode = true;
                index++;
            }
            else if (index < tokens.Length && tokens[index].Equals("only", StringComparison.OrdinalIgnoreCase))
                index++;
            if (index >= tokens.Length)
                return CssMediaResult.Unsupported;
            var candidate = tokens[index++];
            // Anything after the type in the first part, as in print screen, makes the whole
            // alternative Unsupported.
            if (index < tokens.Length)
                return CssMediaResult.Unsupported;
            // An unknown type never matches, so not inverts it: not tv gives Matches.
            if (!KnownMediaTypes.Contains(candidate))
                return notMode ? CssMediaResult.Matches : CssMediaResult.DoesNotMatch;
            type = candidate;
            start = 1;
        }
        var typeMatches = type.Equals("all", StringComparison.OrdinalIgnoreCase)
            || type.Equals(mediaType, StringComparison.OrdinalIgnoreCase);
        var conditionsMatch = true;
        for (var index = start; index < conditions.Count; index++)
        {
            var result = EvaluateFeature(conditions[index].Trim(), viewportWidthPx);
            // A failing condition does not stop the loop, because a later Unsupported condition
            // still makes the whole alternative Unsupported, even under not.
            if (result == CssMediaResult.DoesNotMatch)
                conditionsMatch = false;
            else if (result == CssMediaResult.Unsupported)
                return CssMediaResult.Unsupported;
        }
        var baseMatch = typeMatches && conditionsMatch;
        // not inverts the combined result. not print with print media gives true ^ true = false,
        // so DoesNotMatch, while with screen it gives Matches.
        return (baseMatch ^ notMode) ? CssMediaResult.Matches : CssMediaResult.DoesNotMatch;
    }

    /// <summary>
    /// Splits on the literal ' and ' with one space on each side, ignoring case; 'print and (width:
    /// 600px)' gives 'print' and '(width: 600px)'. Text with no separator comes back as a single
    /// part.
    /// </summary>
    static List<string> SplitAnd(string value)
    {
        var parts = new List<string>();
        var comparison = StringComparison.OrdinalIgnoreCase;
        var start = 0;
        while (true)
        {
            var index = value.IndexOf(" and ", start, comparison);
            if (index < 0)
            {
                parts.Add(value[start..]);
                break;
            }
            parts.Add(value[start..index]);
            start = index + 5;
        }
        return parts;
    }

    static CssMediaResult EvaluateFeature(string value, double? viewportWidthPx)
    {
        if (!value.StartsWith('(') || !value.EndsWith(')'))
            return CssMediaResult.Unsupported;
        var feature = value[1..^1].Trim();
        var separator = feature.IndexOf(':', StringComparison.Ordinal);
        if (separator < 0)
            return CssMediaResult.Unsupported;
        var name = feature[..separator].Trim().ToLowerInvariant();
        if (name is not ("width" or "max-width" or "min-width"))
            return CssMediaResult.Unsupported;
        // Without a viewport width no width feature can be decided, so it is Unsupported rather
        // than a mismatch.
        if (viewportWidthPx is not { } viewportWidth)
            return CssMediaResult.Unsupported;
        if (!TryParsePrintLength(feature[(separator + 1)..].Trim(), out var limit))
            return CssMediaResult.Unsupported;
        // Exact width allows under half a pixel either side, so width: 600px matches a viewport
        // strictly between 599.5 and 600.5.
        var matches = name switch
        {
            "min-width" => viewportWidth >= limit,
            "max-width" => viewportWidth <= limit,
            _ => Math.Abs(viewportWidth - limit) < 0.5
        };
        return matches ? CssMediaResult.Matches : CssMediaResult.DoesNotMatch;
    }

    /// <summary>
    /// Despite the out parameter's name, the result is in CSS pixels to match viewportWidthPx. px
    /// passes through and pt is divided by PixelsToPoints, so 450pt gives 600. Any other unit, such
    /// as em, fails.
    /// </summary>
    static bool TryParsePrintLength(string value, out double points)
    {
        points = 0;
        var valueStart = 0;
        // The scan takes any run of digits, signs and dots, leaving double.TryParse to reject
        // shapes such as 1-2.
        while (valueStart < value.Length && (char.IsDigit(value[valueStart])
            || value[valueStart] is '+' or '-' or '.')) valueStart++;
        if (valueStart == 0
            || !double.TryParse(
                value[..valueStart],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var number)
            || !double.IsFinite(number))
            return false;
        var unit = value[valueStart..].Trim().ToLowerInvariant();
        switch (unit)
        {
            case "px":
                points = number;
                return true;
            case "pt":
                points = number / CssLength.PixelsToPoints;
                return true;
            default:
                return false;
        }
    }
}
