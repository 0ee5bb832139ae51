/*
 * Turns a sequence of CSS transition declarations into one spec per transitioned property. The
 * shorthand fills all four lists from its comma-separated layers, while each longhand replaces
 * only its own list, so later declarations win. The property list alone sets how many specs come
 * out, and the other lists are reused cyclically to pair with it.
 */
using AlnoTo.Html;
using AlnoTo.Html.Css;

namespace Wellavik.PDFTools.Html;

internal static class CssTransitions
{
    public static IReadOnlyList<CssTransitionSpec> Collect(IEnumerable<CssDeclaration> declarations)
    {
        var properties = new List<string>();
        var durations = new List<string>();
        var delays = new List<string>();
        var easings = new List<string>();
        foreach (var declaration in declarations) {
            var value = declaration.Value.Trim();
            switch (declaration.Property) {
            case "transition":
                // The shorthand resets every list, so longhands declared before it are discarded;
                // longhands declared after it still override single lists.
                properties.Clear();
                durations.Clear();
                delays.Clear();
                easings.Clear();
                foreach (var layer in CssAnimations.SplitTopLevel(value, ',')) {
                    ParseLayer(layer, out var layerProperty, out var layerDuration, out var layerDelay, out var layerEasing);
                    properties.Add(layerProperty);
                    durations.Add(layerDuration);
                    delays.Add(layerDelay);
                    easings.Add(layerEasing);
                }
                break;
            case "transition-property": Replace(properties, value); break;
            case "transition-duration": Replace(durations, value); break;
            case "transition-delay": Replace(delays, value); break;
            case "transition-timing-function": Replace(easings, value); break;
            }
        }
        var result = new List<CssTransitionSpec>();
        // At most 64 entries are read, and blank or "none" entries produce no spec.
        for (var i = 0; i < properties.Count && i < 64; i++) {
            var property = properties[i].Trim().ToLowerInvariant();
            if (property.Length == 0 || property == "none") { continue; }
            // Durations are clamped to zero or more, and unparsable times become 0, but a negative
            // delay is kept.
            result.Add(new CssTransitionSpec(property, Math.Max(0d, CssAnimations.ParseTime(Cycle(durations, i, "0s")) ?? 0d),
                CssAnimations.ParseTime(Cycle(delays, i, "0s")) ?? 0d,
                CssEasing.TryParse(Cycle(easings, i, "ease"), out var easing) ? easing : CssEasing.Ease));
        }
        return result;
    }

    private static void Replace(List<string> list, string value) { list.Clear(); list.AddRange(CssAnimations.SplitTopLevel(value, ',')); }

    /// <summary>
    /// Shorter lists repeat, so with durations ["1s","2s"] index 2 yields "1s"; an empty list or
    /// blank entry yields the fallback.
    /// </summary>
    private static string Cycle(List<string> list, int index, string fallback) =>
        list.Count == 0 ? fallback : list[index % list.Count].Trim() is { Length: > 0 } v ? v : fallback;

    /// <summary>
    /// Splits one layer on spaces: the first time is the duration, the second the delay, and later
    /// ones are ignored; "opacity 2s 1s" gives opacity, 2s, 1s.
    /// </summary>
    private static void ParseLayer(string layer, out string property, out string duration,
        out string delay, out string easing)
    {
        property = "all"; duration = "0s"; delay = "0s"; easing = "ease";
        var hasDuration = false;
        var hasDelay = false;
        var hasEasing = false;
        var hasProperty = false;
        foreach (var token in CssAnimations.SplitTopLevel(layer, ' ')) {
            var value = token.Trim();
            if (value.Length == 0) { continue; }
            if (CssAnimations.ParseTime(value) is not null) {
                if (!hasDuration) { duration = value; hasDuration = true; }
                else if (!hasDelay) { delay = value; hasDelay = true; }
                continue;
            }
            // Only the first easing-like token becomes the easing; a later one falls through and
            // may become the property.
            if (!hasEasing && CssEasing.TryParse(value, out _)) { easing = value; hasEasing = true; continue; }
            if (!hasProperty) { property = value; hasProperty = true; }
        }
    }
}
