using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using App.Strings;

namespace AlnoTo.Text.Hyphenation;

/// <summary>
/// Knuth–Liang hyphenation: find the positions inside a word at which it may be split, given a
/// hyphenation dictionary in the standard TeX pattern format, parsed from its Hunspell-dic form at
/// runtime.
/// <para/>
/// The algorithm in one paragraph: a word is wrapped in boundary markers, every <b>pattern</b> that
/// occurs in that marked text votes for a split point with a small digit, and the highest vote at
/// each point wins. A leading or trailing dot in a pattern anchors it at a word boundary, digits
/// carry the votes, anything else is a letter. An odd winning vote makes a split point acceptable;
/// an even one forbids it.
/// </summary>
public sealed class Hyphenator
{
    /// <summary>Pattern letters → (offset of the first non-zero digit, the digits from there up to the last non-zero one).</summary>
    private readonly Dictionary<string, (int Offset, byte[] Digits)> _patterns;

    private readonly int _longestPattern;

    /// <summary>Minimum number of letters allowed before the first hyphenation point.</summary>
    public int LeftMin { get; }

    /// <summary>Minimum number of letters allowed after the last hyphenation point.</summary>
    public int RightMin { get; }

    private Hyphenator(Dictionary<string, (int Offset, byte[] Digits)> patterns, int leftMin, int rightMin)
    {
        this._patterns = patterns;
        // Max throws on an empty sequence, hence the guard. With 0, Positions tries no candidates
        // and every word gets no positions.
        this._longestPattern = patterns.Count > 0 ? patterns.Keys.Max(k => k.Length) : 0;
        this.LeftMin = leftMin;
        this.RightMin = rightMin;
    }

    /// <summary>
    /// Builds a hyphenator from a Hunspell <c>.dic</c>: the first line names the file's encoding (and
    /// is skipped as a pattern); every line after is one Liang‑format pattern. Lines carrying a
    /// non-standard <c>/…=…</c> replacement are skipped. <paramref name="leftMin"/> and
    /// <paramref name="rightMin"/> default to 2.
    /// </summary>
    public static Hyphenator FromHunspellDic(byte[] dicBytes, int leftMin = 2, int rightMin = 2)
    {
        ArgumentNullException.ThrowIfNull(dicBytes);
        // Only the first line is decoded as ASCII, to learn the encoding of the rest. With no
        // newline, the whole file is that line.
        var firstLineEnd = Array.IndexOf(dicBytes, (byte)'\n');
        var text = Encoding.ASCII.GetString(dicBytes, 0, firstLineEnd < 0 ? dicBytes.Length : firstLineEnd).Trim();
        var encoding = ParseEncoding(text);
        // The whole file is decoded again, first line included, which Skip(1) then drops.
        // Splitting on '\n' leaves any '\r', and the Trim in FromPatternLines removes it.
        var lines = encoding.GetString(dicBytes).Split('\n').Skip(1);
        return FromPatternLines(lines, leftMin, rightMin);
    }

    /// <summary>Builds a hyphenator from already‑decoded Liang pattern lines (blank lines and header lines ignored).</summary>
    public static Hyphenator FromPatternLines(IEnumerable<string> patternLines, int leftMin = 2, int rightMin = 2)
    {
        ArgumentNullException.ThrowIfNull(patternLines);
        var patterns = new Dictionary<string, (int Offset, byte[] Digits)>();
        foreach (var raw in patternLines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || IsHeaderLine(line)) { continue; }
            // A line holding both '/' and '=' is taken as a replacement pattern and dropped whole.
            if (line.IndexOf('/') >= 0 && line.IndexOf('=') >= 0) { continue; }
            // Unescape runs before SplitPattern so that the hex digits of an escape are not read
            // as votes.
            line = Unescape(line);
            SplitPattern(line, out var letters, out var digits);
            // digits always has at least one entry, so Max is defined. Dropping all-zero patterns
            // here also guarantees the two trim loops below stop.
            if (letters.Length == 0 || digits.Max() == 0) { continue; }
            var first = 0; var last = digits.Length;
            // For example, ".ab1c" gives letters ".abc" and digits [0,0,0,1,0]; trimming leaves
            // offset 3 and digits [1].
            while (digits[first] == 0) { first++; }
            while (digits[last - 1] == 0) { last--; }
            // A duplicate letter sequence keeps the later line's votes.
            patterns[letters] = (first, digits[first..last]);
        }
        return new Hyphenator(patterns, leftMin, rightMin);
    }

    /// <summary>
    /// The hyphenation positions of <paramref name="word"/> as character offsets — a hyphen may
    /// legally stand before character <c>i</c> of the original word. Positions closer than
    /// <see cref="LeftMin"/> to the start or <see cref="RightMin"/> to the end are withheld.
    /// </summary>
    public int[] Positions(string word)
    {
        if (string.IsNullOrEmpty(word)) { return []; }
        // Matching ignores case only if the patterns are lowercase. Offsets still fit the original
        // word because invariant lowercasing keeps the length.
        var letters = word.ToLowerInvariant();
        var marked = StringTable.CachedText267() + letters + StringTable.CachedText267();
        // There is one slot per gap before each marked character, plus one past the end.
        var votes = new byte[marked.Length + 1];
        for (var i = 0; i < marked.Length - 1; i++)
        {
            // Every length from the longest down is tried, because all matching patterns vote, not
            // just the longest.
            for (var end = Math.Min(i + this._longestPattern, marked.Length); end > i; end--)
            {
                if (this._patterns.TryGetValue(marked[i..end], out var pattern))
                {
                    for (var d = 0; d < pattern.Digits.Length; d++)
                    {
                        var slot = i + pattern.Offset + d;
                        // Slots past the end are ignored, and the highest vote per slot wins.
                        if (slot < votes.Length && pattern.Digits[d] > votes[slot]) { votes[slot] = pattern.Digits[d]; }
                    }
                }
            }
        }
        // votes[i] sits just before word letter i-1; an odd winning vote allows the split.
        var last = word.Length - this.RightMin;
        var found = new List<int>();
        for (var i = 0; i < votes.Length; i++)
        {
            // For example, an 8-letter word with LeftMin 2 and RightMin 2 allows positions 2 to 6.
            // A word shorter than LeftMin + RightMin gets none. Positions come out ascending.
            if ((votes[i] & 1) == 1 && i - 1 >= this.LeftMin && i - 1 <= last) { found.Add(i - 1); }
        }
        return found.ToArray();
    }

    /// <summary>
    /// <paramref name="word"/> with <paramref name="softHyphen"/> spliced at every hyphenation
    /// position: invisible when the word is not broken, a real visual hyphen when it is.
    /// </summary>
    public string Hyphenate(string word, char softHyphen = '\u00AD')
    {
        if (string.IsNullOrEmpty(word)) { return word ?? StringTable.CachedText268(); }
        var positions = this.Positions(word);
        if (positions.Length == 0) { return word; }
        var builder = new StringBuilder(word.Length + positions.Length);
        var next = 0;
        for (var i = 0; i < word.Length; i++)
        {
            // Positions is ascending, so one cursor walks it. The hyphen goes before character i.
            if (next < positions.Length && positions[next] == i) { builder.Append(softHyphen); next++; }
            builder.Append(word[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// <see cref="Hyphenate"/> across running text: hyphenates each word and leaves punctuation,
    /// spacing and any word that already contains a soft hyphen untouched.
    /// </summary>
    public string HyphenateText(string text, char softHyphen = '\u00AD')
    {
        if (string.IsNullOrEmpty(text)) { return text ?? StringTable.CachedText268(); }
        var builder = new StringBuilder(text.Length + 8);
        var at = 0;
        while (at < text.Length)
        {
            // A word is a run of letters and soft hyphens. Anything else, including digits and
            // apostrophes, ends the run and is copied as is. Surrogate halves are not letters, so
            // characters outside the BMP also split words.
            if (char.IsLetter(text[at]) || text[at] == softHyphen)
            {
                var start = at; var broken = false;
                while (at < text.Length && (char.IsLetter(text[at]) || text[at] == softHyphen))
                {
                    if (text[at] == softHyphen) { broken = true; }
                    at++;
                }
                var word = text[start..at];
                // A run that already holds a soft hyphen is kept as is, so existing breaks are not
                // added to.
                builder.Append(broken ? word : this.Hyphenate(word, softHyphen));
            }
            else
            {
                builder.Append(text[at]);
                at++;
            }
        }
        return builder.ToString();
    }

    private static readonly string[] _headerPrefixes = { StringTable.CachedText282(), StringTable.CachedText283(), StringTable.CachedText284(), StringTable.CachedText285(), StringTable.CachedText286(), StringTable.CachedText287() };

    /// <summary>
    /// The test is an ordinal prefix match, so a pattern line starting with one of these prefixes
    /// is dropped too.
    /// </summary>
    private static bool IsHeaderLine(string line) => _headerPrefixes.Any(p => line.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Splits a Liang pattern line into its letters and the digits aligned to them: the digit at index
    /// <c>k</c> is the vote before letter <c>k</c>, and the final digit the vote after the last letter.
    /// Positions without a digit vote zero.
    /// </summary>
    private static void SplitPattern(string pattern, out string letters, out byte[] digits)
    {
        var letterBuilder = new StringBuilder(pattern.Length);
        // The leading 0 is the slot before the first letter, and each letter adds the slot after
        // it, so digits has letters.Length + 1 entries.
        var digitList = new List<byte> { 0 };
        foreach (var c in pattern)
        {
            // A digit overwrites the current slot, so among adjacent digits the last one counts.
            if (c is >= '0' and <= '9') { digitList[^1] = (byte)(c - '0'); }
            else { letterBuilder.Append(c); digitList.Add(0); }
        }
        letters = letterBuilder.ToString();
        digits = digitList.ToArray();
    }

    /// <summary>
    /// <c>^^XX</c> → the character with hex code <c>XX</c> (either case of hex digit).
    /// </summary>
    private static string Unescape(string pattern)
    {
        if (pattern.IndexOf(StringTable.CachedText269(), StringComparison.Ordinal) < 0) { return pattern; }
        var builder = new StringBuilder(pattern.Length);
        var at = 0;
        while (at < pattern.Length)
        {
            // All four characters must be present. A short or non-hex sequence is copied
            // literally.
            if (at + 3 < pattern.Length && pattern[at] == '^' && pattern[at + 1] == '^' && IsHexDigit(pattern[at + 2]) && IsHexDigit(pattern[at + 3]))
            {
                // Two hex digits give 0x00–0xFF, so only U+0000–U+00FF can be produced this way.
                builder.Append((char)int.Parse(pattern.AsSpan(at + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                at += 4;
            }
            else
            {
                builder.Append(pattern[at]);
                at++;
            }
        }
        return builder.ToString();
    }

    private static bool IsHexDigit(char c) => c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');

    /// <summary>
    /// The <see cref="Encoding"/> a Hunspell encoding line names — a handful of labels are handled;
    /// anything else is a file we can't decode faithfully and is refused rather than guessed at.
    /// </summary>
    private static Encoding ParseEncoding(string encoding)
    {
        // The label is trimmed, uppercased and two substrings removed, so the cases below compare
        // against that folded form. An unsupported label throws NotSupportedException naming the
        // label as given.
        return encoding.Trim().ToUpperInvariant().Replace(StringTable.CachedText206(), StringTable.CachedText268()).Replace(StringTable.CachedText207(), StringTable.CachedText268()) switch
        {
            var name when name == StringTable.CachedText270() => new UTF8Encoding(false),
            var name when name == StringTable.CachedText271() || name == StringTable.CachedText272() || name == StringTable.CachedText273() || name == StringTable.CachedText274() => Encoding.Latin1,
            var name when name == StringTable.CachedText275() || name == StringTable.CachedText277() => Encoding.ASCII,
            var name when name == StringTable.CachedText276() || name == StringTable.CachedText278() || name == StringTable.CachedText279() => Encoding.Unicode,
            _ => throw new NotSupportedException(StringTable.CachedText280() + encoding + StringTable.CachedText281()),
        };
    }
}
