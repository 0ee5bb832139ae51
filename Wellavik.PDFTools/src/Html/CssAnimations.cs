/*
 * Turns an element's animation declarations into per-layer animation specs. It maps a point in
 * time to a directed progress for one spec and evaluates a keyframes rule at that progress into
 * interpolated values, with helpers that compose add and accumulate results onto underlying
 * values. Collect pairs the comma-separated longhand lists with the animation-name list by cycling
 * them. DirectedProgress applies delay, fill, iteration count and direction to a time. Evaluate
 * picks the keyframe segment around the progress, eases it and hands both ends to Interpolate,
 * which tries structural transform interpolation, then token-wise text interpolation, and
 * otherwise switches discretely. All members are static and keep no state between calls;
 * SplitTopLevel underlies every list and token split.
 */
namespace Wellavik.PDFTools.Html;

using System.Globalization;
using AlnoTo.Html;
using AlnoTo.Html.Css;

/// <summary>
/// CSS animations: parsing of animation declarations, progress of an
/// animation over time, keyframe evaluation and value interpolation.
/// </summary>
internal static class CssAnimations
{
    /// <summary>
    /// Whether a property belongs to the animation or transition families.
    /// </summary>
    public static bool IsAnimationProperty(string property) =>
        property.StartsWith("animation", StringComparison.Ordinal) ||
        property.StartsWith("transition", StringComparison.Ordinal);

    /// <summary>
    /// Parse the animation layers declared on an element, cycling the
    /// comma-separated longhand lists against the animation-name list.
    /// </summary>
    public static IReadOnlyList<CssAnimationSpec> Collect(IEnumerable<CssDeclaration> declarations)
    {
        // One list per longhand, each holding the comma-separated entries of the last declaration
        // that set it; declaration order decides which one wins.
        var names = new List<string>(); var durations = new List<string>();
        var delays = new List<string>(); var counts = new List<string>();
        var directions = new List<string>(); var fills = new List<string>();
        var easings = new List<string>(); var states = new List<string>();
        var compositions = new List<string>();
        foreach (var declaration in declarations)
        {
            var value = declaration.Value.Trim();
            switch (declaration.Property)
            {
                // The shorthand clears and refills eight of the lists but never touches
                // compositions, because a shorthand layer yields no composition, so an earlier
                // animation-composition survives a later animation shorthand.
                case "animation":
                    names.Clear(); durations.Clear(); delays.Clear(); counts.Clear();
                    directions.Clear(); fills.Clear(); easings.Clear(); states.Clear();
                    // Every layer appends exactly one entry to each of the eight lists, defaults
                    // included, so the lists stay aligned index by index.
                    foreach (var layer in SplitTopLevel(value, ','))
                    {
                        ParseShorthandLayer(layer, out var nm, out var du, out var de,
                            out var co, out var di, out var fi, out var ea, out var st);
                        names.Add(nm); durations.Add(du); delays.Add(de);
                        counts.Add(co); directions.Add(di); fills.Add(fi);
                        easings.Add(ea); states.Add(st);
                    }
                    break;
                // A longhand replaces its whole list, so a longhand after the shorthand overrides
                // only that part of every layer.
                case "animation-name": Replace(names, value); break;
                case "animation-duration": Replace(durations, value); break;
                case "animation-delay": Replace(delays, value); break;
                case "animation-iteration-count": Replace(counts, value); break;
                case "animation-direction": Replace(directions, value); break;
                case "animation-fill-mode": Replace(fills, value); break;
                case "animation-timing-function": Replace(easings, value); break;
                case "animation-play-state": Replace(states, value); break;
                case "animation-composition": Replace(compositions, value); break;
            }
        }

        var result = new List<CssAnimationSpec>();
        // Only the name list sets the layer count, capped at 64; the other lists are cycled, so
        // names a,b,c with durations 1s,2s give 1s, 2s, 1s.
        int layerCount = Math.Min(names.Count, 64);
        for (int slot = 0; slot < layerCount; slot++)
        {
            var name = names[slot].Trim().Trim('"', '\'');
            // A skipped slot still consumes its index, so the layers after it keep pairing with
            // the same positions in the other lists.
            if (name.Length == 0 || name.Equals("none", StringComparison.OrdinalIgnoreCase)) continue;
            // A single fill keyword feeds both flags below: "both" sets forwards and backwards,
            // "forwards" only the first.
            var fill = Cycle(fills, slot, "none").ToLowerInvariant();
            // Duration is clamped to zero and falls back to zero when unparsable, while the delay
            // keeps its sign, so a negative delay starts the animation part-way through.
            result.Add(new CssAnimationSpec(
                name,
                Math.Max(0.0, ParseTime(Cycle(durations, slot, "0s")) ?? 0.0),
                ParseTime(Cycle(delays, slot, "0s")) ?? 0.0,
                ParseCount(Cycle(counts, slot, "1")),
                Cycle(directions, slot, "normal").ToLowerInvariant() switch
                {
                    "reverse" => CssAnimationDirection.Reverse,
                    "alternate" => CssAnimationDirection.Alternate,
                    "alternate-reverse" => CssAnimationDirection.AlternateReverse,
                    _ => CssAnimationDirection.Normal,
                },
                fill is "forwards" or "both",
                fill is "backwards" or "both",
                CssEasing.TryParse(Cycle(easings, slot, "ease"), out var easing) ? easing : CssEasing.Ease,
                Cycle(states, slot, "running")
                    .Equals("paused", StringComparison.OrdinalIgnoreCase),
                Cycle(compositions, slot, "replace").Trim().ToLowerInvariant() switch
                {
                    "add" => CssAnimationComposition.Add,
                    "accumulate" => CssAnimationComposition.Accumulate,
                    _ => CssAnimationComposition.Replace,
                }));
        }
        return result;
    }

    /// <summary>
    /// The value is split on top-level commas, so commas inside functions such as cubic-bezier()
    /// stay within one entry.
    /// </summary>
    private static void Replace(List<string> list, string value)
    {
        list.Clear();
        list.AddRange(SplitTopLevel(value, ','));
    }

    /// <summary>
    /// Indexing modulo the count repeats shorter lists, and an empty entry such as the middle of
    /// "1s,,2s" falls back to the default.
    /// </summary>
    private static string Cycle(List<string>? list, int index, string fallback)
    {
        if (list is null || list.Count == 0) return fallback;
        var entry = list[index % list.Count].Trim();
        return entry.Length > 0 ? entry : fallback;
    }

    /// <summary>
    /// Tokens are classified in a fixed order: time, easing, count, direction, fill, play state,
    /// and only then name. So "slide 2s ease-in 3 alternate both" gives name slide, duration 2s,
    /// easing ease-in, count 3, direction alternate and fill both. A token matching a keyword class
    /// still open is taken as that keyword rather than as the name.
    /// </summary>
    private static void ParseShorthandLayer(
        string layer, out string name, out string duration, out string delay,
        out string count, out string direction, out string fill,
        out string easing, out string state)
    {
        name = "none"; duration = "0s"; delay = "0s"; count = "1";
        direction = "normal"; fill = "none"; easing = "ease"; state = "running";
        bool haveDuration = false, haveDelay = false, haveCount = false, haveDirection = false,
            haveFill = false, haveState = false, haveName = false, haveEasing = false;
        foreach (var rawToken in SplitTopLevel(layer, ' '))
        {
            var token = rawToken.Trim();
            if (token.Length == 0) continue;
            var lower = token.ToLowerInvariant();
            // The first time token becomes the duration and the second the delay; any further time
            // tokens are dropped.
            if (ParseTime(token) is not null)
            {
                if (!haveDuration) { duration = token; haveDuration = true; }
                else if (!haveDelay) { delay = token; haveDelay = true; }
                continue;
            }
            if (!haveEasing && CssEasing.TryParse(token, out _))
            {
                easing = token; haveEasing = true; continue;
            }
            // Any number is accepted here, including negative ones, which ParseCount later turns
            // back into 1.
            if (!haveCount && (lower == "infinite" || double.TryParse(token,
                NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            {
                count = token; haveCount = true; continue;
            }
            if (!haveDirection && (lower is "normal" or "reverse" or "alternate" or "alternate-reverse"))
            {
                direction = lower; haveDirection = true; continue;
            }
            if (!haveFill && (lower is "none" or "forwards" or "backwards" or "both"))
            {
                fill = lower; haveFill = true; continue;
            }
            if (!haveState && (lower is "running" or "paused"))
            {
                state = lower; haveState = true; continue;
            }
            // Only the first leftover token becomes the name; later leftovers are ignored.
            if (!haveName) { name = token; haveName = true; }
        }
    }

    /// <summary>
    /// Returns seconds. The "ms" suffix is tested before "s" because it also ends in s, so "250ms"
    /// gives 0.25. A bare number such as "0" has no unit and yields null.
    /// </summary>
    internal static double? ParseTime(string text)
    {
        var trimmed = text.Trim().ToLowerInvariant();
        double scale;
        string digits;
        if (trimmed.EndsWith("ms", StringComparison.Ordinal))
        {
            scale = 0.001; digits = trimmed[..^2];
        }
        else if (trimmed.EndsWith('s'))
        {
            scale = 1.0; digits = trimmed[..^1];
        }
        else return null;
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
               double.IsFinite(value)
            ? value * scale
            : null;
    }

    /// <summary>
    /// "infinite" maps to positive infinity. Zero is kept, while negative, non-finite or unparsable
    /// counts fall back to 1.
    /// </summary>
    private static double ParseCount(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Equals("infinite", StringComparison.OrdinalIgnoreCase))
            return double.PositiveInfinity;
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
               double.IsFinite(value) && value >= 0
            ? value
            : 1.0;
    }

    /// <summary>
    /// Directed progress of one animation at a given time, or null
    /// when the animation contributes nothing (not started, or
    /// finished with fill none); <paramref name="endOfInfinite"/>
    /// marks the open end of an infinite animation.
    /// </summary>
    public static double? DirectedProgress(CssAnimationSpec spec, double time, out bool endOfInfinite)
    {
        endOfInfinite = false;
        double duration = spec.Duration;
        double iterations = spec.Iterations;
        // Active duration, forced to zero when either factor is zero so that 0 times infinity
        // never produces NaN; duration 2 with 1.5 iterations gives 3.
        double total = duration == 0 || iterations == 0 ? 0 : duration * iterations;
        // A paused animation is pinned to the start of its timeline, yet the delay still applies,
        // so with a positive delay it shows only when it fills backwards.
        if (spec.Paused) time = 0;
        double iteration, fraction;
        // This case is handled first so the after-end branch never has to derive an iteration from
        // an infinite count.
        if (double.IsPositiveInfinity(time) && double.IsPositiveInfinity(total))
        {
            endOfInfinite = true; iteration = 0; fraction = 1;
        }
        else
        {
            var local = time - spec.Delay;
            if (local < 0)
            {
                // Before the delay has elapsed the animation contributes only with backwards fill,
                // and then at the start of the first iteration.
                if (!spec.FillBackwards) return null;
                iteration = 0; fraction = 0;
            }
            else if (local >= total)
            {
                // A zero duration makes the total zero, so every non-negative local time lands
                // here and the division by the duration below never sees zero.
                if (!spec.FillForwards) return null;
                // A whole count ends at the end of the last iteration, so 3 iterations give
                // iteration 2 and fraction 1. A fractional count stops part-way, so 2.5 gives
                // iteration 2 and fraction 0.5.
                if (iterations == 0) { iteration = 0; fraction = 0; }
                else if (iterations == Math.Floor(iterations)) { iteration = iterations - 1; fraction = 1; }
                else { iteration = Math.Floor(iterations); fraction = iterations - iteration; }
            }
            else
            {
                // For example, duration 2 and local time 5 give an active value of 2.5, which is
                // iteration 2 at fraction 0.5.
                var active = local / duration;
                iteration = Math.Floor(active);
                fraction = active - iteration;
            }
        }
        // Odd iterations count as reversed for the alternate directions; under alternate,
        // iteration 1 at fraction 0.25 gives 0.75.
        bool reversed = iteration % 2 == 1;
        double directed = spec.Direction switch
        {
            CssAnimationDirection.Reverse => 1 - fraction,
            CssAnimationDirection.Alternate => reversed ? 1 - fraction : fraction,
            CssAnimationDirection.AlternateReverse => reversed ? fraction : 1 - fraction,
            _ => fraction,
        };
        return directed;
    }

    /// <summary>
    /// Property names a keyframes rule animates.
    /// </summary>
    public static IEnumerable<string> PropertiesOf(CssKeyframesRule rule) => rule.Keyframes
        .SelectMany(k => k.Declarations)
        .Select(d => d.Property)
        .Where(p => !IsAnimationProperty(p) && !p.StartsWith("--", StringComparison.Ordinal))
        .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Animated values for the rule's properties at a directed
    /// progress: per property the surrounding offsets interpolate with
    /// the keyframe's or the animation's timing function, and properties
    /// with room to extend to the 0% or 100% edge fall back to their
    /// unanimated value there.
    /// </summary>
    public static Dictionary<string, CssAnimatedValue> Evaluate(
        CssKeyframesRule rule, CssAnimationSpec spec, double progress,
        Func<string, string?> baseValue, Func<string, string> resolve,
        CssLengthContext context)
    {
        // Values are grouped per property and sorted by offset. A later keyframe at the same
        // offset overwrites an earlier one for that property, because the indexer assigns rather
        // than adds.
        var byProperty = new Dictionary<string, SortedList<double, (string Raw, CssEasing? Easing)>>(StringComparer.Ordinal);
        foreach (var keyframe in rule.Keyframes)
        {
            CssEasing? easing = null;
            foreach (var declaration in keyframe.Declarations)
            {
                // The timing function is read in a separate first pass so that it applies no
                // matter where it appears among the keyframe's declarations; the last parsable one
                // wins.
                if (declaration.Property == "animation-timing-function" &&
                    CssEasing.TryParse(declaration.Value, out var parsed)) easing = parsed;
            }
            foreach (var declaration in keyframe.Declarations)
            {
                // The same filter as PropertiesOf, so both agree on which properties a rule
                // animates.
                if (IsAnimationProperty(declaration.Property) || declaration.Property.StartsWith("--", StringComparison.Ordinal)) continue;
                if (!byProperty.TryGetValue(declaration.Property, out var byOffset))
                    byProperty[declaration.Property] = byOffset = new SortedList<double, (string, CssEasing?)>();
                byOffset[keyframe.Offset] = (declaration.Value.Trim(), easing);
            }
        }
        var resolvedValues = new Dictionary<string, CssAnimatedValue>(StringComparer.Ordinal);
        foreach (var (property, byOffset) in byProperty)
        {
            // Every property here came from at least one declaration, so the point list is never
            // empty.
            var points = byOffset.Select(pair => (pair.Key, pair.Value.Raw, pair.Value.Easing)).ToList();
            var unanimated = baseValue(property);
            // Missing edges take the unanimated value with no easing of their own. With only 50%
            // opacity 0.5 and a base of "1", the points are 0:1, 0.5:0.5 and 1:1. Without a base
            // value, progress outside the keyframes holds the nearest keyframe.
            if (unanimated is not null)
            {
                if (points[0].Key > 0) points.Insert(0, (0, unanimated, null));
                if (points[^1].Key < 1) points.Add((1, unanimated, null));
            }
            string fromRaw, toRaw;
            double fraction;
            CssEasing segmentEasing;
            // A single point or a progress at or before the first offset holds the first value.
            if (progress <= points[0].Key || points.Count == 1)
            {
                fromRaw = toRaw = points[0].Raw; fraction = 0; segmentEasing = CssEasing.Linear;
            }
            else if (progress >= points[^1].Key)
            {
                fromRaw = toRaw = points[^1].Raw; fraction = 0; segmentEasing = CssEasing.Linear;
            }
            else
            {
                // The scan leaves i at the last point whose offset is at most the progress, capped
                // at Count-2 so i+1 stays valid. Offsets 0, 0.5 and 1 with progress 0.7 give i=1
                // and fraction 0.4. Offsets are distinct keys, so the denominator is never zero.
                int i = 0;
                while (i < points.Count - 2 && points[i + 1].Key <= progress) i++;
                fromRaw = points[i].Raw; toRaw = points[i + 1].Raw;
                fraction = (progress - points[i].Key) / (points[i + 1].Key - points[i].Key);
                // A segment eases with the timing function of the keyframe that starts it,
                // otherwise with the animation's own.
                segmentEasing = points[i].Easing ?? spec.Easing;
            }
            var eased = segmentEasing.Evaluate(fraction);
            // Both ends pass through resolve before interpolation; held values pass the same
            // string twice.
            resolvedValues[property] = Interpolate(
                property, resolve(fromRaw), resolve(toRaw), eased, context);
        }
        return resolvedValues;
    }

    /// <summary>
    /// Initial value of a property for carrying a single-sided
    /// keyframe; properties without a known initial value yield null.
    /// </summary>
    public static string? InitialValue(string property) => property switch
    {
        "transform" or "translate" or "rotate" or "scale" => "none",
        "opacity" => "1",
        "background-color" => "transparent",
        "margin" or "padding" or "margin-top" or "margin-right" or "margin-bottom"
            or "margin-left" or "padding-top" or "padding-right" or "padding-bottom"
            or "padding-left" => "0pt",
        _ => null,
    };

    /// <summary>
    /// Interpolated animated value: transform properties interpolate
    /// structurally, other properties token-wise (colors, numbers and
    /// matching functions); values that cannot be interpolated switch
    /// discretely at the midpoint.
    /// </summary>
    public static CssAnimatedValue Interpolate(
        string property, string from, string to, double t, CssLengthContext context)
    {
        // Transform and the translate, rotate and scale properties interpolate structurally.
        // Everything else goes token-wise, and a failed attempt falls through to the discrete
        // switch.
        switch (property)
        {
            case "transform":
                if (CssTransforms.TryParseList(from, context, out var fromList) &&
                    CssTransforms.TryParseList(to, context, out var toList))
                    return new CssAnimatedValue(null, CssTransformInterpolation.Interpolate(fromList, toList, t));
                break;
            case "translate" or "rotate" or "scale":
                if (TryParseSingle(property, from, context, out var fromSingle) &&
                    TryParseSingle(property, to, context, out var toSingle))
                    return new CssAnimatedValue(null,
                        CssTransformInterpolation.Interpolate(fromSingle, toSingle, t));
                break;
            default:
                if (TryInterpolateText(from, to, t, context, out var textual))
                    return new CssAnimatedValue(textual, null);
                break;
        }
        // Exactly 0.5 already takes the end value. For transform the chosen side is still returned
        // as a parsed list when it parses, even if the other side did not.
        var discrete = t < 0.5 ? from : to;
        return property == "transform" && CssTransforms.TryParseList(discrete, context, out var discreteList)
            ? new CssAnimatedValue(null, discreteList)
            : new CssAnimatedValue(discrete, null);
    }

    /// <summary>
    /// Resulting transform after composing an accumulate/add
    /// animation value onto the underlying one: accumulate adds
    /// argument-wise for matching functions (scale factors from one),
    /// add appends; replace keeps the current value.
    /// </summary>
    public static IReadOnlyList<CssTransformFunction> ComposeTransformList(
        IReadOnlyList<CssTransformFunction> underlying,
        IReadOnlyList<CssTransformFunction> current,
        CssAnimationComposition composition)
    {
        // Replace and an empty underlying list both return the current list unchanged.
        if (composition == CssAnimationComposition.Replace || underlying.Count == 0) return current;
        // Accumulating argument-wise needs equal lengths and a matching shape at every position.
        // Anything else, including add, is appended with the underlying functions first.
        if (composition == CssAnimationComposition.Accumulate && underlying.Count == current.Count &&
            underlying.Zip(current).All(pair => SameShape(pair.First, pair.Second)))
            return underlying.Zip(current, (u, c) => AccumulateFunctionArgs(u, c, composition)).ToList();
        // 'add' and mismatching shapes mix down to appending.
        var combined = new CssTransformFunction[underlying.Count + current.Count];
        int n = 0;
        foreach (var function in underlying) combined[n++] = function;
        foreach (var function in current) combined[n++] = function;
        return combined;
    }

    /// <summary>
    /// Single-transform-function (translate/rotate/scale) composition.
    /// </summary>
    public static CssTransformFunction? ComposeTransformSingle(
        CssTransformFunction? underlying, CssTransformFunction? current,
        CssAnimationComposition composition) =>
        composition == CssAnimationComposition.Replace || underlying is null || current is null ||
        !SameShape(underlying, current)
            ? current
            : AccumulateFunctionArgs(underlying, current, composition);

    /// <summary>
    /// Shapes match when name, argument count and presence of a matrix all agree.
    /// </summary>
    private static bool SameShape(CssTransformFunction a, CssTransformFunction b) =>
        a.Name == b.Name && a.Args.Count == b.Args.Count &&
        (a.Matrix is null) == (b.Matrix is null);

    private static CssTransformFunction AccumulateFunctionArgs(
        CssTransformFunction underlying, CssTransformFunction current, CssAnimationComposition composition)
    {
        // Matrix arguments have no meaningful per-argument sum; the
        // additive current value wins for those.
        if (underlying.Matrix is not null || current.Matrix is not null) return current;
        // Callers reach this only after SameShape, so both functions have the same argument count.
        // The with expression keeps every other member of the underlying argument. Through
        // ComposeTransformSingle this also runs for add, which is where scale factors multiply.
        var args = new List<CssTransformArg>(underlying.Args.Count);
        for (int i = 0; i < underlying.Args.Count; i++)
        {
            var a = underlying.Args[i]; var b = current.Args[i];
            // Value and Percent parts are summed separately: 10 + 5 gives 15 in the current
            // function's name. Scale factors multiply under add and accumulate from one: 2 and 3
            // give 6 or 4.
            args.Add(underlying.Name != CssTransformFunction.Scale
                ? a with { Value = a.Value + b.Value, Percent = a.Percent + b.Percent }
                : a with { Value = composition == CssAnimationComposition.Add ? a.Value * b.Value : a.Value + b.Value - 1 });
        }
        // The name comes from the current function, which SameShape has already made equal to the
        // underlying one.
        return new CssTransformFunction(current.Name, args, null);
    }

    /// <summary>
    /// Numeric addition for add/accumulate compositions of
    /// non-transform animated values with matching units.
    /// </summary>
    internal static bool TryAddNumeric(string underlying, string current, out string result)
    {
        // On failure the result stays the current value. "10px" and "5px" give "15px", unitless
        // "2" and "3" give "5", and "10px" with "5%" fails.
        result = current;
        if (!SplitNumber(underlying, out var a, out var unitA) ||
            !SplitNumber(current, out var b, out var unitB) ||
            !unitA.Equals(unitB, StringComparison.OrdinalIgnoreCase)) return false;
        result = Format(a + b) + unitA;
        return true;
    }

    private static bool TryParseSingle(
        string property, string value, CssLengthContext context, out IReadOnlyList<CssTransformFunction> list)
    {
        // Any property other than translate or rotate is parsed as scale.
        list = Array.Empty<CssTransformFunction>();
        CssTransformFunction? function;
        bool ok = property switch
        {
            "translate" => CssTransforms.TryParseTranslateProperty(value, context, out function),
            "rotate" => CssTransforms.TryParseRotateProperty(value, out function),
            _ => CssTransforms.TryParseScaleProperty(value, out function),
        };
        // A successful parse that yields no function leaves the list empty while still returning
        // true.
        if (ok && function is not null) list = [function];
        return ok;
    }

    private static bool TryInterpolateText(
        string from, string to, double t, CssLengthContext context, out string result, int depth = 0)
    {
        result = string.Empty;
        // The depth bound limits recursion through nested function arguments.
        if (depth > 16) return false;
        var a = Tokenize(from);
        var b = Tokenize(to);
        // Both sides need the same token count, and a comma is its own token. The output is joined
        // with single spaces, so "1px, 2px" comes back as "1px , 2px".
        if (a.Count != b.Count || a.Count == 0) return false;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < a.Count; i++)
        {
            if (i > 0) sb.Append(' ');
            if (!TryInterpolateToken(a[i], b[i], t, context, out var mixed, depth)) return false;
            sb.Append(mixed);
        }
        result = sb.ToString();
        return true;
    }

    private static bool TryInterpolateToken(
        string a, string b, double t, CssLengthContext context, out string result, int depth)
    {
        result = a;
        // Tokens equal apart from letter case are kept as the from token.
        if (a.Equals(b, StringComparison.OrdinalIgnoreCase)) return true;
        // Colors are tried before numbers, and the mixed color is written as rgba().
        if (TryParseColor(a, out var colorA) && TryParseColor(b, out var colorB))
        {
            result = InterpolateColor(colorA, colorB, t); return true;
        }
        if (SplitNumber(a, out var fromNumber, out var fromUnit) &&
            SplitNumber(b, out var toNumber, out var toUnit))
        {
            // With the same unit the number moves linearly: "10px" to "20px" at 0.25 gives
            // "12.5px".
            if (fromUnit.Equals(toUnit, StringComparison.OrdinalIgnoreCase))
            {
                result = Format(fromNumber + (toNumber - fromNumber) * t) + fromUnit;
                return true;
            }
            // Mismatched units other than percent are both converted to points by CssLength, so
            // the result is always written in pt. A mismatch involving percent fails and falls
            // back to the discrete switch.
            if (fromUnit != "%" && toUnit != "%" &&
                CssLength.TryParse(a, ref context, out var fromPoints) &&
                CssLength.TryParse(b, ref context, out var toPoints))
            {
                result = Format(fromPoints + (toPoints - fromPoints) * t) + "pt"; return true;
            }
            return false;
        }
        // Function token: interpolate matching arguments, e.g.
        // rgba() with both colors.
        int openA = a.IndexOf('('), openB = b.IndexOf('(');
        if (openA > 0 && openB > 0 && a.EndsWith(')') && b.EndsWith(')') &&
            a.AsSpan(0, openA).Equals(b.AsSpan(0, openB), StringComparison.OrdinalIgnoreCase))
        {
            // Arguments are split on top-level commas and each one recurses through
            // TryInterpolateText, so a nested color or number inside a function interpolates. The
            // result keeps the from token's function name.
            var argsA = SplitTopLevel(a[(openA + 1)..^1], ',');
            var argsB = SplitTopLevel(b[(openB + 1)..^1], ',');
            if (argsA.Count != argsB.Count) return false;
            var mixedArgs = new List<string>();
            for (int i = 0; i < argsA.Count; i++)
            {
                if (!TryInterpolateText(argsA[i], argsB[i], t, context, out var mixed, depth + 1)) return false;
                mixedArgs.Add(mixed);
            }
            result = a[..openA] + "(" + string.Join(", ", mixedArgs) + ")";
            return true;
        }
        return false;
    }

    private static List<string> Tokenize(string value)
    {
        var tokens = new List<string>();
        // Comma groups become a "," token followed by their space-separated pieces, so list
        // punctuation pairs up by position.
        foreach (var comma in SplitTopLevel(value, ','))
        {
            if (tokens.Count > 0) tokens.Add(",");
            tokens.AddRange(SplitTopLevel(comma, ' ').Where(s => s.Length > 0));
        }
        return tokens;
    }

    private static bool SplitNumber(string token, out double number, out string unit)
    {
        number = 0; unit = string.Empty;
        int i = 0;
        while (i < token.Length)
        {
            char c = token[i];
            // An e or E counts as an exponent only when a digit or sign follows, so "1em" stops
            // before the e with unit "em", while "1e3px" reads 1000 with unit px.
            if ((c == 'E' || c == 'e') && (i + 1 >= token.Length ||
                !(char.IsDigit(token[i + 1]) || token[i + 1] is '+' or '-'))) break;
            if (char.IsDigit(token[i]) || token[i] is '-' or '.' or '+' or 'e' or 'E') { i++; continue; }
            break;
        }
        if (i == 0 || !double.TryParse(token[..i], NumberStyles.Float,
            CultureInfo.InvariantCulture, out number) || !double.IsFinite(number)) return false;
        unit = token[i..];
        // The unit may be empty or contain only letters and %, so "-2.5deg" splits and "calc(1px)"
        // fails because no number leads it.
        return unit.All(c => char.IsLetter(c) || c == '%');
    }

    /// <summary>
    /// Up to six decimals with trailing zeros dropped, in the invariant culture: 2.0 gives "2" and
    /// 1/3 gives "0.333333".
    /// </summary>
    private static string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    private static bool TryParseColor(string token, out CssColor color) =>
        CssColorSpaces.TryParse(token, out color);

    private static string InterpolateColor(CssColor a, CssColor b, double t)
    {
        var mixed = CssColorSpaces.Interpolate(a, b, t);
        // Channels are scaled by 255 into the rgba() text, and a zero or negative alpha collapses
        // to "transparent".
        return mixed.Alpha <= 0 ? "transparent"
            : $"rgba({Format(mixed.R * 255)},{Format(mixed.G * 255)},{Format(mixed.B * 255)},{Format(mixed.Alpha)})";
    }

    /// <summary>
    /// Comma/space separated list ignoring separators inside functions
    /// and quotes.
    /// </summary>
    internal static List<string> SplitTopLevel(string value, char separator)
    {
        var parts = new List<string>();
        // Separators inside parentheses or quotes are ignored, so with commas "a(1, 2), b" gives
        // "a(1, 2)" and "b". An unmatched ')' cannot drive the depth below zero.
        int depth = 0; char quote = '\0'; int start = 0;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
            if (c is '"' or '\'') { quote = c; continue; }
            if (c == '(') { depth++; continue; }
            if (c == ')') { depth = Math.Max(0, depth - 1); continue; }
            if (depth != 0) continue;
            // In space mode any whitespace separates.
            if (separator == ' ' ? char.IsWhiteSpace(c) : c == separator)
            {
                parts.Add(value[start..i].Trim()); start = i + 1;
            }
        }
        // The final part is always added, so an empty input with commas yields one empty part.
        // Space mode drops empty parts, while comma mode keeps them for Cycle to default.
        parts.Add(value[start..].Trim());
        return separator == ' '
            ? parts.Where(p => p.Length > 0).ToList()
            : parts;
    }
}
