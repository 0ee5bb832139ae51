using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoTo.Text.Hyphenation;

/// <summary>
/// Legt Silbentrennstellen nach dem Muster-Verfahren von Liang (TeX) fest:
/// jedes Trennmuster enthaelt zwischen seinen Zeichen Ziffern (die
/// Prioritaetswerte der Trennstellen), gerade Werte verbieten, ungerade
/// Werte erlauben eine Trennung. Das Verfahren selbst ist sprachneutral;
/// die Sprache steckt allein in den Mustern. Einsatz: Zeilenumbruch,
/// Layout, PDF-Erzeugung.
/// </summary>
public sealed class Hyphenator
{
    // Zeilen mit diesen Anfaengen sind Kommentare oder Kopfangaben und
    // tragen keine Trennmuster.
    private static readonly string[] IgnoredPrefixes =
    [
        "%", "#", "LEFTHYPHENMIN", "RIGHTHYPHENMIN",
        "COMPOUNDLEFTHYPHENMIN", "COMPOUNDRIGHTHYPHENMIN"
    ];

    /// <summary>
    /// Key is the pattern's letters including '.' boundary marks; Start is the offset of the first
    /// nonzero digit, Values the digits trimmed of leading and trailing zeros. Example: "a1b" gives
    /// key "ab", Start 1, Values [1].
    /// </summary>
    private readonly Dictionary<string, (int Start, byte[] Values)> _patterns;
    private readonly int _maxLen;

    /// <summary>Untere Silbenlaengengrenze: mindestens so viele Buchstaben
    /// stehen vor einer Trennstelle (LEFTHYPHENMIN).</summary>
    public int LeftMin { get; }

    /// <summary>Obere Grenze: mindestens so viele Buchstaben stehen nach der
    /// letzten Trennstelle (RIGHTHYPHENMIN).</summary>
    public int RightMin { get; }

    private Hyphenator(Dictionary<string, (int, byte[])> patterns,
                       int leftMin, int rightMin)
    {
        _patterns = patterns;
        // Caps the substring lengths tried in Positions; with no patterns it is 0 and no break is
        // ever found.
        _maxLen = patterns.Count == 0 ? 0 : patterns.Keys.Max(k => k.Length);
        LeftMin = leftMin;
        RightMin = rightMin;
    }

    /// <summary>
    /// Hunspell-.dic-Bytes laden: die erste Zeile nennt die Kodierung
    /// (UTF-8, Latin-1 = ISO8859-1, ASCII oder UTF-16); alle weiteren
    /// Zeilen werden als Trennmuster gelesen.
    /// </summary>
    public static Hyphenator FromHunspellDic(byte[] dicBytes, int leftMin = 2, int rightMin = 2)
    {
        ArgumentNullException.ThrowIfNull(dicBytes);
        // Kodierungserkennung an der ersten Kopfzeile (ASCII-Bereich, bis zum ersten LF).
        var newline = Array.IndexOf(dicBytes, (byte)'\n');
        // The header is read as ASCII up to the first LF; without any LF the whole buffer counts
        // as header.
        var header = System.Text.Encoding.ASCII.GetString(dicBytes
            .Take(newline < 0 ? dicBytes.Length : newline).Where(b => b is > 0 and < 0x80).ToArray());
        // Trim drops a trailing CR from CRLF files before the charset name is matched.
        var encoding = ResolveEncoding(header.Trim());
        // The whole buffer is decoded, header included; Skip(1) then drops the header line.
        // Leftover CRs are removed by the Trim in FromPatternLines.
        var text = encoding.GetString(dicBytes);
        return FromPatternLines(text.Split('\n').Skip(1), leftMin, rightMin);
    }

    private static System.Text.Encoding ResolveEncoding(string charsetName)
    {
        // "ISO8859-1" becomes "ISO88591" and "utf_8" becomes "UTF8"; any unlisted name throws.
        var key = charsetName.Trim().ToUpperInvariant().Replace("-", "").Replace("_", "");
        return key switch
        {
            "UTF8"                                  => new System.Text.UTF8Encoding(false),
            "8859" or "ISO88591" or "LATIN1" or "L1" => System.Text.Encoding.Latin1,
            "ASCII" or "USASCII"                    => System.Text.Encoding.ASCII,
            "UTF16" or "UTF16LE" or "UNICODE"       => System.Text.Encoding.Unicode,
            _                                       => throw new NotSupportedException(
                $"Die Kodierung '{charsetName}' der Trennmuster wird nicht unterstuetzt "
                + "(nur UTF-8/Latin-1/ASCII; der Kern zieht kein Codepage-Paket)."),
        };
    }

    /// <summary>
    /// Aus abgelegten Trennmuster-Zeilen (eine Gleichung je Zeile, Kommentare
    /// werden ignoriert) bauen. Zeilenfolge = Datei-Reihenfolge; doppelte
    /// Schreibweisen gewinnen die letzte.
    /// </summary>
    public static Hyphenator FromPatternLines(IEnumerable<string> patternLines,
                                               int leftMin = 2, int rightMin = 2)
    {
        ArgumentNullException.ThrowIfNull(patternLines);
        var dict = new Dictionary<string, (int, byte[])>();
        foreach (var raw in patternLines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || IsIgnoredLine(line)) continue;
            if (line.IndexOf('/') >= 0 && line.IndexOf('=') >= 0)
                continue; // Hunspell-Ersetzungsregeln (x/y=z) werden ausgelassen
            // TeX-Hex-Escapes ^^xx in Zeichen zurueckuebersetzen.
            line = ReplaceHexEscapes(line);
            ParsePattern(line, out var letters, out var digits);
            // Skipping empty and all-zero patterns guarantees a nonzero digit, so both trimming
            // loops below stop inside the array.
            if (letters.Length == 0 || digits.Max() == 0) continue;
            // Fuehrende/nachfolgende Null-Ziffern wegkuerzen, aber
            // Startposition erhalten.
            var start = 0;
            while (digits[start] == 0) start++;
            var end = digits.Length;
            while (digits[end - 1] == 0) end--;
            // A repeated letter sequence overwrites the earlier entry.
            dict[letters] = (start, digits[start..end]);
        }
        return new Hyphenator(dict, leftMin, rightMin);
    }

    // Trennmuster-Zeilen duerfen TeX-Hex-Escapes tragen: ^^xx steht fuer das
    // Zeichen mit dem hexadezimalen Code xx.
    private static string ReplaceHexEscapes(string s)
    {
        if (s.IndexOf("^^", StringComparison.Ordinal) < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // Needs two hex digits after "^^"; an incomplete escape is copied unchanged. i += 3
            // plus the loop increment skips all four characters.
            if (i + 3 < s.Length && s[i] == '^' && s[i + 1] == '^'
                && IsHex(s[i + 2]) && IsHex(s[i + 3]))
            {
                sb.Append((char)Convert.ToInt32(s.Substring(i + 2, 2), 16));
                i += 3;
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }

    private static bool IsHex(char c) =>
        c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');

    private static bool IsIgnoredLine(string line)
    {
        foreach (var p in IgnoredPrefixes)
            if (line.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// values gets letters.Length + 1 slots: slot k is the digit before letter k, the last slot the
    /// digit after the final letter. Of adjacent digits, the last one wins.
    /// </summary>
    private static void ParsePattern(string pattern, out string letters, out byte[] values)
    {
        var lb = new StringBuilder(pattern.Length);
        var vals = new List<byte> { 0 };
        foreach (var c in pattern)
        {
            if (c is >= '0' and <= '9') vals[vals.Count - 1] = (byte)(c - '0');
            else
            {
                lb.Append(c);
                vals.Add(0);
            }
        }
        letters = lb.ToString();
        values = [.. vals];
    }

    /// <summary>Liefert die 0-basierten Indexe im Wort, vor denen getrennt
    /// werden darf. Vor einer Trennstelle stehen mindestens <see cref="LeftMin"/>,
    /// danach mindestens <see cref="RightMin"/> Zeichen.
    /// </summary>
    public int[] Positions(string word)
    {
        if (string.IsNullOrEmpty(word)) return [];
        var lower = word.ToLowerInvariant();
        // The dots mark the word edges, so a pattern like ".ab" matches only at the start of the
        // word.
        var packed = "." + lower + ".";
        // One slot per gap in packed, plus one spare; slot k is the gap before packed[k].
        var values = new byte[packed.Length + 1];

        // The final dot cannot start a pattern that still has letters to match.
        for (var i = 0; i < packed.Length - 1; i++)
        {
            int maxLen = Math.Min(i + _maxLen, packed.Length) - i;
            for (var len = 1; len <= maxLen; len++)
            {
                var pt = packed[i..(i + len)];
                if (!_patterns.TryGetValue(pt, out var entry)) continue;
                for (var j = 0; j < entry.Values.Length; j++)
                {
                    var k = i + entry.Start + j;
                    // Werte jenseits des Feldes werden ignoriert.
                    if (k >= values.Length) break;
                    var v = entry.Values[j];
                    // Overlapping patterns merge by taking the highest value per gap.
                    if (v > values[k]) values[k] = v;
                }
            }
        }

        // Example: a 6-letter word with LeftMin 2 and RightMin 2 allows breaks before indexes 2 to
        // 4. Words shorter than LeftMin + RightMin get none.
        var maxBreak = word.Length - RightMin;
        var result = new List<int>();
        for (var k = 0; k < values.Length; k++)
        {
            // ungerade = Trennstelle (TeX-Konvention)
            if ((values[k] & 1) == 0) continue;
            // packed[k] is word[k - 1], so the gap before packed[k] is a break before word index k
            // - 1.
            var beginOfSyllable = k - 1;
            if (beginOfSyllable < LeftMin || beginOfSyllable > maxBreak) continue;
            result.Add(beginOfSyllable);
        }
        // Positions come out ascending because k only increases; Hyphenate relies on that order.
        return [.. result];
    }

    /// <summary>
    /// Fuegt an jeder Trennstelle von <paramref name="word"/> das
    /// <paramref name="softHyphen"/> ein.
    /// </summary>
    public string Hyphenate(string word, char softHyphen = '\u00AD')
    {
        if (string.IsNullOrEmpty(word)) return word ?? "";
        var hyphenPositions = Positions(word);
        if (hyphenPositions.Length == 0) return word;
        var sb = new StringBuilder(word.Length + hyphenPositions.Length);
        int nextHyphen = 0;
        for (var i = 0; i < word.Length; i++)
        {
            // One forward cursor suffices because the positions are ascending and unique.
            if (nextHyphen < hyphenPositions.Length && hyphenPositions[nextHyphen] == i)
            {
                sb.Append(softHyphen);
                nextHyphen++;
            }
            sb.Append(word[i]);
        }
        return sb.ToString();
    }

    /// <summary>Versieht jedes zusammenhaengende Wort im <paramref name="text"/>
    /// ueber <see cref="Positions"/> mit dem <paramref name="softHyphen"/>.
    /// Worte mit vorhandenem soft-hyphen bleiben unveraendert, damit erneutes
    /// Verarbeiten idempotent ist. Satz- und Leerzeichen bleiben unveraendert.
    /// Fuer Rendering-Engines und andere UI-Laufzeitumgebungen,
    /// deren Umbruch-Engine das soft-hyphen mitverarbeitet.</summary>
    public string HyphenateText(string text, char softHyphen = '\u00AD')
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new StringBuilder(text.Length + 8);
        var i = 0;
        while (i < text.Length)
        {
            // maximales Wort = Gruppe aufeinanderfolgender Buchstaben (Unicode)
            if (char.IsLetter(text[i]) || text[i] == softHyphen)
            {
                var start = i;
                var hadSoftHyphen = false;       // bereits getrennt: unveraendert durchreichen
                for (; i < text.Length && (char.IsLetter(text[i]) || text[i] == softHyphen); i++)
                    if (text[i] == softHyphen) hadSoftHyphen = true;
                var wagon = text[start..i];
                sb.Append(hadSoftHyphen ? wagon : Hyphenate(wagon, softHyphen));
            }
            else
            {
                sb.Append(text[i]);
                i++;
            }
        }
        return sb.ToString();
    }
}
