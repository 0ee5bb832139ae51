/*
 * Reads ligature rules from a font's GSUB table and merges runs of glyph IDs with them. Build
 * follows the GSUB header through the FeatureList and the selected lookups into format-1 ligature
 * subtables, filling one dictionary keyed by each rule's first glyph; after construction that
 * dictionary is only read. Apply starts with one run per input glyph and repeats MergeOnce, each
 * call folding at most one matching span into a single run that keeps the source index and count
 * of the glyphs it covers.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Von der eingebetteten Font selbst abgeleitetes Ersetzen-Tableau (GSUB-Ligaturen — F.4/F.34
/// Teil 1): <c>Build</c> sucht die Features-Tags direkt in der FeatureList der GSUB-Tabelle
/// (unabhängig von Scripts/LangSys-Records) und liest die Ligatur-Subtabellen
/// (Lookup Type 4, direkt oder über Lookup Type 7). <see cref="Apply"/> merget eine
/// Glyphen-Lauffolge regelbasiert zu Ligaturglyphen (längste Übereinstimmung je Stelle).
/// </summary>
public sealed class GlyphSubstitution
{
    /// <summary>Lauffolge aus <paramref name="Length"/> Glyphen-Quellen ab
    /// Index <paramref name="FirstIndex"/>; <see cref="Glyph"/> ist die Gesamtglyphe.</summary>
    public readonly record struct Run(int Glyph, int FirstIndex, int Length);

    /// <summary>
    /// Key is a ligature's first component glyph; each entry holds the remaining components in
    /// order and the ligature glyph, sorted by Build so longer tails are tried first.
    /// </summary>
    private readonly Dictionary<int, List<(int[] Tail, int Result)>> _ligatures;
    private GlyphSubstitution(Dictionary<int, List<(int[] Tail, int Result)>> ligatures)
    {
        _ligatures = ligatures;
    }

    public bool HasAny => _ligatures.Count > 0;

    /// <summary>
    /// Wendet die Ligaturregeln auf eine Glyphenfolge an; jede Glyphe beginnt als eigene
    /// Lauffolge der Länge 1.
    /// </summary>
    public IReadOnlyList<Run> Apply(IReadOnlyList<int> gids)
    {
        // Runs stay adjacent and in input order, so one run's FirstIndex plus Length equals the
        // next run's FirstIndex; an empty input yields an empty list.
        List<Run> runs = new List<Run>(gids.Count);
        for (int i = 0; i < gids.Count; i++)
        {
            runs.Add(new Run(gids[i], i, 1));
        }

        // Wiederholen bis zum Fixpunkt (Ligaturkette a+b+c → (a+b) → ((a+b)+c)).
        for (int pass = 0; pass < gids.Count + 1; pass++)
        {
            // Each pass merges at most once, and a merge with a non-empty tail removes at least
            // one run, so the n+1 limit covers every such merge plus a final pass that finds
            // nothing. Example: a,b,c with a+b→X and X+c→Y gives [X(0,2), c(2,1)], then [Y(0,3)],
            // then stops.
            if (!MergeOnce(runs))
            {
                break;
            }
        }
        return runs;
    }

    /// <summary>
    /// Applies the first matching rule at the leftmost glyph that has one and returns true, so
    /// Apply rescans from the start; returns false when nothing matches anywhere.
    /// </summary>
    private bool MergeOnce(List<Run> runs)
    {
        for (int i = 0; i < runs.Count; i++)
        {
            if (!_ligatures.TryGetValue(runs[i].Glyph, out List<(int[] Tail, int Result)>? rules))
            {
                continue;
            }

            foreach ((int[] rest, int result) in rules)
            {
                // The tail needs rest.Length runs after position i. A one-component rule has an
                // empty tail, always passes, and swaps the glyph without shrinking the list.
                if (i + rest.Length >= runs.Count)
                {
                    continue;
                }

                bool ok = true;
                for (int k = 0; k < rest.Length; k++)
                {
                    if (runs[i + 1 + k].Glyph != rest[k])
                    {
                        ok = false;
                        break;
                    }
                }
                if (!ok)
                {
                    continue;
                }

                // Length sums the covered runs' lengths, not their count: merging X(0,2) with
                // c(2,1) yields length 3.
                int first = runs[i].FirstIndex;
                int length = 0;
                for (int k = 0; k <= rest.Length; k++)
                {
                    length += runs[i + k].Length;
                }
                runs.RemoveRange(i, rest.Length + 1);
                runs.Insert(i, new Run(result, first, length));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Baut das Ersetzen-Tableau über der Font. <paramref name="featureTags"/> ist die
    /// Menge der zu aktivierenden Features (Standard: <c>liga</c>, dazu
    /// <c>rlig</c>/<c>dlig</c> möglich).
    /// </summary>
    public static GlyphSubstitution? Build(TrueTypeFont font, params string[] featureTags)
    {
        // Null or empty tags fall back to liga alone; tags match feature records case-sensitively.
        HashSet<string> wanted = featureTags is { Length: > 0 }
            ? new HashSet<string>(featureTags)
            : ["liga"];

        Dictionary<int, List<(int[] Tail, int Result)>> ligatures = new Dictionary<int, List<(int[] Tail, int Result)>>();
        ReadOnlySpan<byte> d = font.Bytes.Span;
        // Out-of-range reads throw ArgumentException subclasses or IndexOutOfRangeException and
        // are swallowed below, so malformed data keeps whatever rules were read before the
        // failure.
        try
        {
            if (font.TryGetTable("GSUB", out int gsub, out _) && gsub >= 0)
            {
                ReadGsub(d, gsub, ligatures, wanted);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
        }

        // Je Glyphen-id die längsten Regeln zuerst.
        foreach (List<(int[] Tail, int Result)> group in ligatures.Values)
        {
            group.Sort((a, b) => b.Tail.Length.CompareTo(a.Tail.Length));
        }

        GlyphSubstitution table = new GlyphSubstitution(ligatures);
        // No GSUB, no wanted feature or no parsable rule all give null instead of an empty table.
        return table.HasAny ? table : null;
    }

    private static void ReadGsub(ReadOnlySpan<byte> d, int gsub,
                                 Dictionary<int, List<(int[] Tail, int Result)>> ligatures,
                                 HashSet<string> featureTags)
    {
        // Header offsets are relative to the GSUB start; the version and ScriptList offset before
        // them are not read.
        int featureList = gsub + U16(d, gsub + 6);
        int lookupList = gsub + U16(d, gsub + 8);

        // Lookup-Indexe der gewünschten Features (alle Feature-Records mit passendem Tag).
        HashSet<int> lookupIndexes = [];
        ushort featureCount = U16(d, featureList);
        for (int i = 0; i < featureCount; i++)
        {
            // Feature records are a 4-byte tag plus a 2-byte offset from the FeatureList; a tag
            // repeated across records contributes all their lookups, and the set drops duplicate
            // indexes.
            int rec = featureList + 2 + i * 6;
            string tag = System.Text.Encoding.ASCII.GetString(d.Slice(rec, 4));
            if (!featureTags.Contains(tag))
            {
                continue;
            }
            int feature = featureList + U16(d, rec + 4);
            ushort lookupCount = U16(d, feature + 2);
            for (int j = 0; j < lookupCount; j++)
            {
                lookupIndexes.Add(U16(d, feature + 4 + j * 2));
            }
        }

        ushort lookupTotal = U16(d, lookupList);
        foreach (int li in lookupIndexes)
        {
            if (li >= lookupTotal)
            {
                continue;
            }

            // The lookup flag at lookup + 2 is not read; subtable offsets from lookup + 6 are
            // relative to the lookup table.
            int lookup = lookupList + U16(d, lookupList + 2 + li * 2);
            ushort lookupType = U16(d, lookup);
            ushort subCount = U16(d, lookup + 4);
            for (int s = 0; s < subCount; s++)
            {
                int sub = lookup + U16(d, lookup + 6 + s * 2);
                if (lookupType == 7)
                {
                    // Extension Substitution: Verweis hinter dem Header (2+2 Bytes).
                    ushort extType = U16(d, sub + 2);
                    // The 32-bit offset is relative to the extension subtable; wrapped types other
                    // than 4 are ignored.
                    int real = sub + (int)U32(d, sub + 4);
                    if (extType == 4)
                    {
                        ReadLigatureSubst(d, real, ligatures);
                    }
                }
                else if (lookupType == 4)
                {
                    ReadLigatureSubst(d, sub, ligatures);
                }
            }
        }
    }

    private static void ReadLigatureSubst(ReadOnlySpan<byte> d, int sub, Dictionary<int, List<(int[] Tail, int Result)>> ligatures)
    {
        if (U16(d, sub) != 1)
        {
            return; // nur Format 1
        }
        int coverage = sub + U16(d, sub + 2);
        ushort setCount = U16(d, sub + 4);
        List<int> coverageList = ReadCoverageList(d, coverage);
        // Coverage index si pairs with ligature set si; stopping at the shorter count avoids
        // reading a set without a first glyph.
        for (int si = 0; si < setCount && si < coverageList.Count; si++)
        {
            int first = coverageList[si];
            int set = sub + U16(d, sub + 6 + si * 2);
            ushort ligCount = U16(d, set);
            for (int li = 0; li < ligCount; li++)
            {
                int lig = set + U16(d, set + 2 + li * 2);
                ushort result = U16(d, lig);
                ushort compCount = U16(d, lig + 2);
                if (compCount < 1)
                {
                    continue; // compCount zählt die erste Glyphe mit; 0 ist ungültig
                }

                // A component count of 1 gives an empty tail, a single-glyph swap.
                int[] rest = new int[compCount - 1];
                for (int k = 0; k < rest.Length; k++)
                {
                    rest[k] = U16(d, lig + 4 + k * 2);
                }

                if (!ligatures.TryGetValue(first, out List<(int[] Tail, int Result)>? lst))
                {
                    ligatures[first] = lst = [];
                }
                lst.Add((rest, result));
            }
        }
    }

    // Coverage-Tabelle (Format 1 und 2) als Glyphenliste in Coverage-Reihenfolge.
    private static List<int> ReadCoverageList(ReadOnlySpan<byte> d, int at)
    {
        List<int> list = [];
        ushort format = U16(d, at);
        if (format == 1)
        {
            ushort count = U16(d, at + 2);
            for (int i = 0; i < count; i++)
            {
                list.Add(U16(d, at + 4 + i * 2));
            }
        }
        else if (format == 2)
        {
            ushort rangeCount = U16(d, at + 2);
            for (int i = 0; i < rangeCount; i++)
            {
                // Range records are start, end and an unread start coverage index; ranges expand
                // in stored order, and end below start adds nothing.
                int rec = at + 4 + i * 6;
                ushort start = U16(d, rec);
                ushort end = U16(d, rec + 2);
                for (int g = start; g <= end; g++)
                {
                    list.Add(g);
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Reads past the span end throw ArgumentOutOfRangeException, which Build catches.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
}
