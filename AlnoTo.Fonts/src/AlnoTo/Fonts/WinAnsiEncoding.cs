/*
 * Maps text to single-byte WinAnsiEncoding codes. TryEncode is the per-character rule shared by
 * IsRepresentable, Encode and Substitute. ASCII and 0xA0–0xFF keep their own values as bytes, and
 * every other character goes through the Special table. Encode throws on the first character it
 * cannot map. Substitute instead rewrites such characters into mappable text, so its result can
 * always be passed to Encode.
 */
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// WinAnsiEncoding (PDF 32000-1, Anhang D): jedes Zeichen ausserhalb der Tabelle ist ein Fehler
/// oder wird ausdruecklich ersetzt.
/// </summary>
public static class WinAnsiEncoding
{
    /// <summary>Alle Differenzen gegenueber Latin-1 im Bereich 0x80-0x9F. Alle anderen Code
    /// Points passen 1:1.</summary>
    private static readonly Dictionary<char, byte> Special = new()
    {
        ['€'] = 0x80, ['‚'] = 0x82, ['ƒ'] = 0x83, ['„'] = 0x84, ['…'] = 0x85,
        ['†'] = 0x86, ['‡'] = 0x87, ['ˆ'] = 0x88, ['‰'] = 0x89, ['Š'] = 0x8A,
        ['‹'] = 0x8B, ['Œ'] = 0x8C, ['Ž'] = 0x8E, ['‘'] = 0x91, ['’'] = 0x92,
        ['“'] = 0x93, ['”'] = 0x94, ['•'] = 0x95, ['–'] = 0x96, ['—'] = 0x97,
        ['˜'] = 0x98, ['™'] = 0x99, ['š'] = 0x9A, ['›'] = 0x9B, ['œ'] = 0x9C,
        ['ž'] = 0x9E, ['Ÿ'] = 0x9F,
    };

    public static bool TryEncode(char c, out byte value)
    {
        // Code points 0x80–0x9F are accepted only through Special, so C1 control characters are
        // rejected. Surrogate halves fall outside every range and fail as well.
        if (c <= 0x7F || (c is >= '\u00A0' and <= '\u00FF'))
        {
            value = (byte)c;
            return true;
        }

        return Special.TryGetValue(c, out value);
    }

    public static bool IsRepresentable(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The check runs over UTF-16 code units, so any character outside the BMP makes the text
        // unrepresentable.
        foreach (char c in text)
        {
            if (!TryEncode(c, out _))
                return false;
        }

        return true;
    }

    /// <summary>Kodiert <paramref name="text"/> nach WinAnsiEncoding — wirft mit dem ersten
    /// nicht darstellbaren Code Point.</summary>
    public static byte[] Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The output has exactly one byte per char, because every accepted char maps to a single
        // byte.
        var bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
            if (!TryEncode(text[i], out bytes[i]))
                throw new ArgumentException(
                    $"Zeichen U+{(int)text[i]:X4} ist in WinAnsi nicht darstellbar.", nameof(text));

        return bytes;
    }

    /// <summary>Ersetzt nicht-WinAnsi-Zeichen durch darstellbare Standardaequivalente
    /// (Pfeile, Bullets, Striche, Vergleichszeichen, Primes, Leerzeichen); Unbekanntes wird
    /// zu "?".</summary>
    public static string Substitute(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Representable input is returned as the same string instance.
        if (IsRepresentable(text))
            return text;

        // Every replacement is ASCII or the bullet, which Special maps, so each output char
        // encodes. Zero-width characters and the BOM are dropped, while some replacements, such as
        // "<->", are longer than the character they replace.
        var sb = new StringBuilder(text.Length + 8);
        // Enumerating runes keeps surrogate pairs together, so a supplementary character yields
        // one replacement. Ill-formed surrogates arrive as U+FFFD and become "?".
        foreach (Rune r in text.EnumerateRunes())
        {
            // Code Points ausserhalb der BMP (2 .NET-char) sind nie WinAnsi-darstellbar.
            if (r.IsBmp && TryEncode((char)r.Value, out _))
                sb.Append((char)r.Value);
            else
                sb.Append(r.Value switch
                {
                    0x2192 or 0x2794 or 0x279C or 0x27F6 => "->",
                    0x2190 or 0x27F5 => "<-",
                    0x2194 => "<->",
                    0x21D2 or 0x27F9 => "=>",
                    0x21D0 => "<=",
                    0x2191 => "^",
                    0x2193 => "v",
                    0x2264 => "<=",
                    0x2265 => ">=",
                    0x2260 => "!=",
                    0x223C or 0x2243 or 0x2248 => "~",
                    0x2212 => "-",
                    0x2010 or 0x2011 or 0x2012 or 0x2015 => "-",
                    0x2611 or 0x2713 or 0x2714 => "v",
                    0x2612 or 0x2717 or 0x2718 or 0x2715 or 0x2716 => "x",
                    0x25CB or 0x25D0 or 0x25D1 or 0x25D4 or 0x25D5 or 0x25E6 or 0x25EF => "o",
                    0x2219 or 0x25CF => "•",
                    0x2605 or 0x2606 => "*",
                    0x23F8 => "||",
                    0x2032 => "'",
                    0x2033 => "\"",
                    0xA0 or 0x2002 or 0x2003 or 0x2009 or 0x200A or 0x202F => " ",
                    0x200B or 0x200C or 0x200D or 0xFEFF => string.Empty,
                    _ => "?",
                });
        }

        return sb.ToString();
    }
}
