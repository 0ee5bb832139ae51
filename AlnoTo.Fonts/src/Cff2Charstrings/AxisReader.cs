/*
 * Pulls multiple-master data out of a Type 1 clear text with a small bracket parser and uses it to
 * choose master weights. ParsePrivateValue finds a key and turns the bracketed array after it into
 * nested lists of doubles and name strings. Three helpers shape that into axis names, per-master
 * blend values and per-axis design maps. ReadVariationAxes reports each axis's design range.
 * ApplyVariation maps a requested design position through the first design map to a normalized
 * value and turns that into a two-master weight vector. It accepts only one axis with two masters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Cff2Charstrings;

/// <summary>
/// Reads the multiple-master variation data of a Type 1 clear text (axis
/// names, blend values and design maps) and places a font at a design
/// position.
/// </summary>
internal static class AxisReader
{
    /// <summary>Whether the text carries variation data.</summary>
    public static bool HasVariationData(string s) => !string.IsNullOrEmpty(s)
        && s.Contains(Resources.Messages.QY(), StringComparison.Ordinal);

    /// <summary>
    /// The variation axes: each named axis spans its design map's range; the
    /// default is the design position of normalized 0, else the midpoint.
    /// </summary>
    public static IReadOnlyList<AlnoTo.Fonts.VariationAxis> ReadVariationAxes(string s)
    {
        var result = new List<AlnoTo.Fonts.VariationAxis>();
        List<string> names = ReadRawBlendPositionNames(s);
        List<List<(double, double)>> maps = ReadRawBlendDesignMaps(s);
        // Names and design maps pair up by index, and a name without a nonempty map is skipped, so
        // there can be fewer axes than names. min and max are the first and last design values as
        // listed, not sorted.
        for (int index = 0; index < names.Count; index++)
        {
            List<(double, double)> map = index < maps.Count ? maps[index] : [];
            if (map.Count == 0)
            {
                continue;
            }

            double min = map[0].Item1;
            double max = map[^1].Item1;
            // The default inverts the map at normalized 0. Example: map [[100 0] [900 1]] gives
            // min 100, max 900 and default 100. When no segment covers 0, the midpoint is used.
            double @default = DesignAt(map, 0) ?? (min + max) / 2;
            result.Add(new AlnoTo.Fonts.VariationAxis(names[index], min, @default, max));
        }

        return result;
    }

    /// <summary>
    /// Places a single-axis Type 1 font at the design position given in
    /// <paramref name="weights"/> (else the design map's first position): the
    /// position maps through the design map to a normalized value, which sets
    /// the weights of the two masters.
    /// </summary>
    public static AlnoTo.Fonts.Type1Font ApplyVariation(
        AlnoTo.Fonts.Type1Font font, string target, IReadOnlyDictionary<string, double> weights)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(weights);

        List<string> positionNames = ReadRawBlendPositionNames(target);

        // Requires exactly one axis name, and below that exactly two blend entries of one value
        // each; anything else throws NotSupportedException.
        if (positionNames.Count != 1)
        {
            throw new NotSupportedException(
                Resources.Messages.QZ());
        }

        List<List<double>> blendRanges = ReadRawBlendValues(target);

        if (blendRanges.Count != 2 || blendRanges[0].Count != 1 || blendRanges[1].Count != 1)
        {
            throw new NotSupportedException(
                Resources.Messages.Qz());
        }

        List<List<(double, double)>> designMaps = ReadRawBlendDesignMaps(target);
        List<(double, double)> designMap = designMaps.Count > 0 ? designMaps[0] : [];
        // Interpolation needs at least two map points, so fewer throws InvalidDataException.
        if (designMap.Count < 2)
        {
            throw new InvalidDataException(
                Resources.Messages.qA());
        }

        // A weight stored under the axis name gives the design position; otherwise the first
        // design-map point is used.
        double designPosition = weights.TryGetValue(positionNames[0], out double assigned)
            ? assigned
            : designMap[0].Item1;
        double normalized = DesignMapValue(designMap, designPosition);
        double lowValue = blendRanges[0][0];
        double highValue = blendRanges[1][0];
        double high, low;
        // Equal blend values give the first master full weight. Otherwise the normalized value is
        // clamped between the two masters' values and scaled, so low is 0 at the first master's
        // value and 1 at the second's, and high = 1 − low comes first in the vector. Example:
        // blend values 0 and 1 with normalized 0.25 give [0.75, 0.25].
        if (highValue == lowValue)
        {
            high = 1;
            low = 0;
        }
        else
        {
            low = (double.Clamp(normalized, System.Math.Min(lowValue, highValue), System.Math.Max(lowValue, highValue)) - lowValue)
                / (highValue - lowValue);
            high = 1 - low;
        }

        return font.WithWeightVector([high, low]);
    }

    private static List<string> ReadRawBlendPositionNames(string s)
    {
        var result = new List<string>();
        // Keeps only entries that are names starting with '/', minus the slash; numbers and nested
        // arrays are ignored.
        foreach (object value in ParsePrivateValue(s, Resources.Messages.qa()))
        {
            if (value is string name && name.Length > 1 && name[0] == '/')
            {
                result.Add(name[1..]);
            }
        }

        return result;
    }

    private static List<List<double>> ReadRawBlendValues(string s)
    {
        var result = new List<List<double>>();
        // Each nested array becomes one list of its numbers, with non-numeric items dropped;
        // top-level items that are not arrays are skipped.
        foreach (object value in ParsePrivateValue(s, Resources.Messages.QY()))
        {
            if (value is List<object> list)
            {
                var doubles = new List<double>(list.Count);
                foreach (object item in list)
                {
                    if (item is double number)
                    {
                        doubles.Add(number);
                    }
                }

                result.Add(doubles);
            }
        }

        return result;
    }

    private static List<List<(double, double)>> ReadRawBlendDesignMaps(string s)
    {
        var result = new List<List<(double, double)>>();
        foreach (object value in ParsePrivateValue(s, Resources.Messages.qB()))
        {
            // Every top-level item yields a list, empty when the item is not an array, so map
            // indices stay aligned with axis indices. A pair needs two leading numbers, and extra
            // items are ignored.
            var entries = new List<(double, double)>();
            if (value is List<object> sets)
            {
                foreach (object set in sets)
                {
                    if (set is List<object> pair
                        && pair.Count >= 2
                        && pair[0] is double design
                        && pair[1] is double normalized)
                    {
                        entries.Add((design, normalized));
                    }
                }
            }

            result.Add(entries);
        }

        return result;
    }

    /// <summary>
    /// Piecewise-linear lookup that expects design values to ascend; outside the first and last
    /// points, the end values are held. Example: map [[100 0] [400 0.5] [900 1]] with s 250 gives t
    /// = 150/300 = 0.5, so the result is 0.25. A zero-width segment returns its right value.
    /// </summary>
    private static double DesignMapValue(List<(double, double)> map, double s)
    {
        if (map.Count == 0)
        {
            return 0;
        }

        if (s <= map[0].Item1)
        {
            return map[0].Item2;
        }

        if (s >= map[^1].Item1)
        {
            return map[^1].Item2;
        }

        for (int i = 1; i < map.Count; i++)
        {
            if (s <= map[i].Item1)
            {
                double span = map[i].Item1 - map[i - 1].Item1;
                if (span == 0)
                {
                    return map[i].Item2;
                }

                double t = (s - map[i - 1].Item1) / span;
                return map[i - 1].Item2 + (t * (map[i].Item2 - map[i - 1].Item2));
            }
        }

        return map[^1].Item2;
    }

    /// <summary>
    /// Inverse lookup: finds the first segment whose normalized values bracket s, in either order,
    /// and interpolates the design value. A flat segment returns its left design value, and null
    /// means no segment matched.
    /// </summary>
    private static double? DesignAt(List<(double, double)> map, double s)
    {
        if (map.Count == 0)
        {
            return null;
        }

        for (int i = 1; i < map.Count; i++)
        {
            (double lowDesign, double lowValue) = map[i - 1];
            (double highDesign, double highValue) = map[i];
            if (s >= System.Math.Min(lowValue, highValue)
                && s <= System.Math.Max(lowValue, highValue))
            {
                double span = highValue - lowValue;
                if (span == 0)
                {
                    return lowDesign;
                }

                double t = (s - lowValue) / span;
                return lowDesign + (t * (highDesign - lowDesign));
            }
        }

        return null;
    }

    /// <summary>The array following the first occurrence of
    /// <paramref name="key"/>: nested arrays as <c>List&lt;object&gt;</c>,
    /// numbers as <c>double</c>, names as <c>string</c>. Empty when
    /// absent.</summary>
    private static List<object> ParsePrivateValue(string text, string key)
    {
        // Only the first occurrence of the key counts, and the array is taken from the first '['
        // after it, however far away.
        int keyIndex = text.IndexOf(key, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return [];
        }

        int openBracket = text.IndexOf('[', keyIndex);
        if (openBracket < 0)
        {
            return [];
        }

        int position = openBracket;
        return ParseArray(text, ref position);
    }

    private static List<object> ParseArray(string text, ref int position)
    {
        var result = new List<object>();
        // position must sit on '['. On return it is just past the matching ']', or at the end of
        // the text when the array is unclosed, which lets a recursive call hand back to the outer
        // loop.
        if (position >= text.Length || text[position] != '[')
        {
            return result;
        }

        position++;
        while (position < text.Length)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }

            if (position >= text.Length)
            {
                break;
            }

            if (text[position] == ']')
            {
                position++;
                break;
            }

            if (text[position] == '[')
            {
                result.Add(ParseArray(text, ref position));
                continue;
            }

            // A token ends at whitespace or a bracket. Names keep their slash, numbers parse with
            // the invariant culture, and any other token is dropped.
            int start = position;
            while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] != ']' && text[position] != '[')
            {
                position++;
            }

            string token = text[start..position];
            if (token.Length == 0)
            {
                position++;
            }
            else if (token[0] == '/')
            {
                result.Add(token);
            }
            else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                result.Add(number);
            }
        }

        return result;
    }
}
