/*
 * Reads the multiple-master blend arrays from the plain text of a Type 1 font and turns them into
 * variation axes or a two-entry weight vector. A small tokenizer (ParseNamedArray, ParseArray)
 * finds a named PostScript array and returns nested lists of doubles, name strings and sublists.
 * Three parsers pick the axis tags, the master design positions and the per-axis
 * user-to-normalized maps out of those lists. Axes reads a range and a default from each map.
 * Instantiate maps a requested user value to a normalized coordinate, clamps it between the two
 * masters and turns it into linear weights. Every call parses the text again.
 */
using System.Globalization;

namespace AlnoTo.Fonts;

/// <summary>
/// Multiple-Master-Type-1: erkennt einen MM-Font am /BlendDesignPositions-Eintrag, liefert seine Variationsachsen
/// (<c>IReadOnlyList&lt;VariationAxis&gt;</c>) und instanziert ihn entlang einer Achse.<br />
/// <b>Instantiierungs-Grenze v1:</b> nur eine Achse und zwei Meisterentwuerfe je Achse werden instanziert.
/// </summary>
internal static class Type1MultipleMaster
{
    /// <summary>Hat der ungechiffrierte Klartext einen /BlendDesignPositions-Eintrag?</summary>
    public static bool IsMultipleMaster(string clearText) =>
        !string.IsNullOrEmpty(clearText) && clearText.Contains("/BlendDesignPositions", StringComparison.Ordinal);

    /// <summary>
    /// Variationsachsen aus dem Blend. BlendAxisTypes benennt die Achsen, BlendDesignMap das lineare
    /// Normalisierungsgesetz (user → normalisiert) je Achse.
    /// Achsenbereich = erster und letzter user-Wert der Design-Map; Default = user-Wert zum normalisierten 0,
    /// sonst die Bereichsmitte. Achsen ohne Design-Map werden uebergangen.
    /// </summary>
    public static IReadOnlyList<VariationAxis> Axes(string clearText)
    {
        List<VariationAxis> axes = [];
        List<string> axisTags = ParseAxisTags(clearText);
        // Maps are matched to tags by index. A tag with no map at that index gets an empty map and
        // is skipped.
        List<List<(double User, double Norm)>> designMaps = ParseDesignMap(clearText);
        for (int i = 0; i < axisTags.Count; i++)
        {
            List<(double User, double Norm)> map = i < designMaps.Count ? designMaps[i] : [];
            if (map.Count == 0)
            {
                continue;
            }
            // The range comes from the first and last map entries as written, so the map is
            // expected in ascending user order.
            double minimum = map[0].User;
            double maximum = map[map.Count - 1].User;
            // Example: map [(200, 0), (900, 1)] gives a default of 200. For [(200, 0.2), (900, 1)]
            // no segment contains 0, so the result is null and the default becomes the midpoint
            // 550.
            double? defaultAtMaster0 = NormalizedToUser(map, 0.0);
            double defaultValue = defaultAtMaster0 ?? (minimum + maximum) / 2.0;
            axes.Add(new VariationAxis(axisTags[i], minimum, defaultValue, maximum));
        }
        return axes;
    }

    /// <summary>
    /// Instanziert einen MM-Font entlang EINER Achse (Blend.Vector = [1 − d, d]). <b>v1-Grenze:</b> genau eine Achse,
    /// genau zwei Meisterentwuerfe; andere Formen werfen <see cref="NotSupportedException" />.
    /// </summary>
    public static Type1Font Instantiate(Type1Font font, string clearText, IReadOnlyDictionary<string, double> userCoords)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(clearText);
        ArgumentNullException.ThrowIfNull(userCoords);
        List<string> axisTags = ParseAxisTags(clearText);
        if (axisTags.Count != 1)
        {
            throw new NotSupportedException("Type1MultipleMaster: nur eine Achse wird instanziert (v1-Grenze, siehe Klassendoku).");
        }
        // Only list tokens count as masters. Each master must hold exactly one number because
        // there is only one axis.
        List<List<double>> designPositions = ParseDesignPositions(clearText);
        if (designPositions.Count != 2 || designPositions[0].Count != 1 || designPositions[1].Count != 1)
        {
            throw new NotSupportedException("Type1MultipleMaster: nur genau zwei Meisterentwuerfe je Achse werden instanziert (v1-Grenze).");
        }
        List<List<(double User, double Norm)>> designMaps = ParseDesignMap(clearText);
        List<(double User, double Norm)> map = designMaps.Count > 0 ? designMaps[0] : [];
        if (map.Count < 2)
        {
            throw new InvalidDataException("Type1MultipleMaster: /BlendDesignMap fehlt oder unvollstaendig.");
        }
        string axisTag = axisTags[0];
        // An axis missing from userCoords falls back to the first user value of the map.
        double user = userCoords.TryGetValue(axisTag, out double requested) ? requested : map[0].User;
        // Normalisierte Werte ausserhalb der Meisterentwuerfe werden am Rand geklemmt.
        double normalizedRaw = UserToNormalized(map, user);
        // The clamp range is taken from the two design positions in either order, so masters
        // listed as 1 then 0 also work.
        double remapLow = Math.Min(designPositions[0][0], designPositions[1][0]);
        double remapHigh = Math.Max(designPositions[0][0], designPositions[1][0]);
        double normalized = Math.Clamp(normalizedRaw, remapLow, remapHigh);
        double posA = designPositions[0][0];
        double posB = designPositions[1][0];
        double pByD; // = d, Blend.Vector[1]
        // Equal design positions would divide by zero, so all weight then goes to the first
        // master.
        if (posB == posA)
        {
            pByD = 0.0;
        }
        else
        {
            // Example: positions 0 and 1, map [(100, 0), (900, 1)] and user 500 give normalized
            // 0.5, d = 0.5 and weights [0.5, 0.5]. User 1000 is held at 1 by the map, giving [0,
            // 1].
            pByD = (normalized - posA) / (posB - posA);
        }
        double weightByMaster0 = 1.0 - pByD; // = 1 − d, Blend.Vector[0]
        return font.WithWeightVector(new double[] { weightByMaster0, pByD });
    }

    // --- Blend-Parser ---

    private static List<string> ParseAxisTags(string clearText)
    {
        List<string> tags = [];
        // Only name tokens with at least one character after the slash become tags. The slash is
        // dropped, so /Weight yields Weight.
        foreach (object? token in ParseNamedArray(clearText, "/BlendAxisTypes"))
        {
            if (token is string name && name.Length > 1 && name[0] == '/')
            {
                tags.Add(name[1..]);
            }
        }
        return tags;
    }

    private static List<List<double>> ParseDesignPositions(string clearText)
    {
        List<List<double>> positions = [];
        foreach (object? token in ParseNamedArray(clearText, "/BlendDesignPositions"))
        {
            // Tokens that are not sublists are skipped and do not count as masters. Non-numeric
            // entries inside a master are dropped, which can change its length.
            if (token is not List<object> master)
            {
                continue;
            }
            List<double> values = new(master.Count);
            foreach (object? value in master)
            {
                if (value is double d)
                {
                    values.Add(d);
                }
            }
            positions.Add(values);
        }
        return positions;
    }

    private static List<List<(double User, double Norm)>> ParseDesignMap(string clearText)
    {
        List<List<(double User, double Norm)>> maps = [];
        foreach (object? token in ParseNamedArray(clearText, "/BlendDesignMap"))
        {
            List<(double User, double Norm)> map = [];
            // An empty map is added even for malformed tokens, so that map indexes keep lining up
            // with axis tags.
            if (token is List<object> axis)
            {
                foreach (object? pair in axis)
                {
                    // A pair needs at least two numbers. Entries after the first two are ignored,
                    // and pairs that do not match are dropped.
                    if (pair is List<object> entry && entry.Count >= 2 && entry[0] is double user && entry[1] is double norm)
                    {
                        map.Add((user, norm));
                    }
                }
            }
            maps.Add(map);
        }
        return maps;
    }

    /// <summary>user → normalisiert entlang der Design-Map (ausserhalb des Bereichs → Randwert).</summary>
    private static double UserToNormalized(List<(double User, double Norm)> map, double user)
    {
        if (map.Count == 0)
        {
            return 0.0;
        }
        // A value at or beyond either end returns that end's normalized value, which clamps the
        // input to the map's range.
        if (user <= map[0].User)
        {
            return map[0].Norm;
        }
        if (user >= map[map.Count - 1].User)
        {
            return map[map.Count - 1].Norm;
        }
        // Example: map [(100, 0), (500, 0.6), (900, 1)] and user 300 stop at i = 1 with t = 0.5,
        // giving 0.3.
        for (int i = 1; i < map.Count; i++)
        {
            if (user <= map[i].User)
            {
                double userSpan = map[i].User - map[i - 1].User;
                // Two entries with the same user value form a step, and the later entry's
                // normalized value is used.
                if (userSpan == 0.0)
                {
                    return map[i].Norm;
                }
                double t = (user - map[i - 1].User) / userSpan;
                return map[i - 1].Norm + t * (map[i].Norm - map[i - 1].Norm);
            }
        }
        return map[map.Count - 1].Norm;
    }

    /// <summary>normalisiert → user entlang der Design-Map (umgekehrte Interpolation, erster Treffer gewinnt).</summary>
    private static double? NormalizedToUser(List<(double User, double Norm)> map, double normalized)
    {
        if (map.Count == 0)
        {
            return null;
        }
        for (int i = 1; i < map.Count; i++)
        {
            (double User, double Norm) a = map[i - 1];
            (double User, double Norm) b = map[i];
            // Min and Max let a segment match whether its normalized values rise or fall. When
            // segments overlap, the first matching one wins.
            if (normalized >= Math.Min(a.Norm, b.Norm) && normalized <= Math.Max(a.Norm, b.Norm))
            {
                double normSpan = b.Norm - a.Norm;
                if (normSpan == 0.0)
                {
                    // A flat segment covers many user values, so its left end is returned.
                    return a.User;
                }
                double t = (normalized - a.Norm) / normSpan;
                return a.User + t * (b.User - a.User);
            }
        }
        // Null means the value lies outside every segment, or the map has only one entry. This
        // lets the caller choose its own default.
        return null;
    }

    /// <summary>Tokenisiert ein benanntes PostScript-Array (`Key [ ... ]`, verschachtelt → List&lt;object&gt;).
    /// Tokentypen: double | string (Name mit führendem "/") | List&lt;object&gt;.</summary>
    private static List<object> ParseNamedArray(string clearText, string key)
    {
        // Only the first occurrence of the key is used, and the array is the first '[' after it,
        // even if other text lies between them.
        int keyIndex = clearText.IndexOf(key, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return [];
        }
        int arrayStart = clearText.IndexOf('[', keyIndex);
        if (arrayStart < 0)
        {
            return [];
        }
        int position = arrayStart;
        return ParseArray(clearText, ref position);
    }

    private static List<object> ParseArray(string text, ref int pos)
    {
        List<object> array = [];
        // pos must point at '['. A nested call returns with pos just past the matching ']', or at
        // the end of the text if the bracket is never closed.
        if (pos >= text.Length || text[pos] != '[')
        {
            return array;
        }
        pos++;
        while (pos < text.Length)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
            if (pos >= text.Length)
            {
                break;
            }
            if (text[pos] == ']')
            {
                pos++;
                break;
            }
            if (text[pos] == '[')
            {
                array.Add(ParseArray(text, ref pos));
            }
            else
            {
                int start = pos;
                // A plain token runs until whitespace or a bracket, so '[1 2]' and '[ 1 2 ]'
                // tokenize the same.
                while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != ']' && text[pos] != '[')
                {
                    pos++;
                }
                string token = text[start..pos];
                if (token.Length == 0)
                {
                    pos++; // Schutz gegen Null-Fortschritt.
                }
                else if (token[0] == '/')
                {
                    array.Add(token); // Name mit /
                }
                else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                {
                    array.Add(number);
                }
            }
        }
        return array;
    }
}
