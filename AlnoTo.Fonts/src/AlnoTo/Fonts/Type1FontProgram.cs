/*
 * Turns a raw Type 1 font program into a Type1Font. TryParse first splits the bytes into a
 * clear-text prefix and an encrypted section. It uses the supplied Length1/Length2 values when
 * they fit, and otherwise searches for a marker string. The encrypted bytes are hex-decoded when
 * they look like ASCII hex, then decrypted and handed to Type1PrivateParser. A result with no
 * CharStrings counts as failure. The clear prefix, read one byte per char, then supplies the font
 * matrix and the code-to-glyph-name encoding, whose standard-encoding fallback draws on the parsed
 * glyph names. Rejected input yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>The Type 1 font program (<c>FontFile</c>) stream: an ASCII
/// clear-text section (<c>/Encoding</c>, <c>/FontMatrix</c>) followed by the
/// eexec-encrypted Private dictionary, in ASCII-hex or binary form. Lengths
/// come from <c>Length1</c>/<c>Length2</c> when present, else from the eexec
/// marker.
/// </summary>
public static class Type1FontProgram
{
    /// <summary>
    /// Programs larger than 16 × 1024 × 1024 = 16,777,216 bytes are refused, as are empty ones,
    /// before any buffer is sized from them.
    /// </summary>
    private const int MaxProgramBytes = 16 * 1024 * 1024;

    /// <summary>Parses without reporting the clear-text section.</summary>
    public static Type1Font? TryParse(
        byte[] program, int? length1, int? length2)
    {
        // Same result as the four-argument overload; only the clear text is thrown away.
        return TryParse(program, length1, length2, out _);
    }

    /// <summary>
    /// Parses, additionally reporting the clear-text section that precedes
    /// the encrypted Private dictionary.
    /// </summary>
    public static Type1Font? TryParse(
        byte[] program, int? length1, int? length2, out string clearText)
    {
        // Set first so the out value is empty on every early null return; it is replaced only
        // after the Private dictionary has parsed with at least one CharString.
        clearText = string.Empty;
        if (program is null || program.Length == 0 || program.Length > MaxProgramBytes)
        {
            return null;
        }

        int clear;
        int encryptedFrom;
        int encryptedLength;
        // Length1 is used only when it is positive and within the program. Length2 is used only if
        // it fits in the bytes after the clear part; otherwise the rest of the program is taken.
        // Example: with 1000 bytes, Length1 600 and Length2 500, the 500 exceeds the 400 bytes
        // left, so encryptedLength becomes 400.
        if (length1 is > 0 && length1.Value <= program.Length)
        {
            clear = length1.Value;
            encryptedFrom = clear;
            encryptedLength = length2 is > 0 && length2.Value <= program.Length - clear
                ? length2.Value
                : program.Length - clear;
        }
        else
        {
            // Without usable lengths, the clear part ends where the marker string starts, and a
            // program lacking the marker cannot be split.
            int eexec = Find(program, Resources.Messages.QW());
            if (eexec < 0)
            {
                return null;
            }

            clear = eexec;
            // The encrypted data starts five bytes past the marker's start, after which whitespace
            // bytes, including NUL, are skipped.
            encryptedFrom = eexec + 5;
            while (encryptedFrom < program.Length && IsWhitespace(program[encryptedFrom]))
            {
                encryptedFrom++;
            }

            encryptedLength = program.Length - encryptedFrom;
        }

        // Catches whitespace skipping that ran to the end, and a Length1 equal to the program
        // length, which leaves an encryptedLength of 0.
        if (encryptedFrom >= program.Length || encryptedLength <= 0)
        {
            return null;
        }

        var section = new byte[encryptedLength];
        Array.Copy(program, encryptedFrom, section, 0, Math.Min(encryptedLength, program.Length - encryptedFrom));
        // Hex-looking data is packed into binary first; any other section is used as the cipher
        // unchanged.
        byte[] cipher = IsAsciiHex(section) ? DecodeAsciiHex(section) : section;
        // 55665 is the Type 1 eexec key, and a cipher of four bytes or fewer cannot hold anything
        // beyond the four lead bytes that eexec encryption prepends.
        if (cipher.Length <= 4)
        {
            return null;
        }

        Type1Private or = Type1PrivateParser.Parse(
            Type1Crypt.Decrypt(cipher, 55665, 4));
        // A Private dictionary with no CharStrings means no glyphs were recovered, so the whole
        // program is rejected.
        if (or.CharStrings.Count == 0)
        {
            return null;
        }

        // Each byte becomes the char of the same value, so byte offsets in the clear part and
        // string indices line up.
        clearText = Latin1String(program, 0, Math.Min(clear, program.Length));
        double[] fontMatrix = ExtractFontMatrix(clearText);
        string[] encoding = ExtractEncoding(clearText, or.CharStrings);
        return new Type1Font(fontMatrix, encoding, or, null);
    }

    /// <summary><c>/FontMatrix [a b c d e f]</c> from the clear text; the
    /// standard <c>0.001</c> matrix when absent or unparsable.</summary>
    private static double[] ExtractFontMatrix(string clearText)
    {
        // Takes the first bracketed list after the key and keeps the tokens that parse as
        // invariant-culture numbers. The first six are used; fewer than six falls back to the
        // 0.001 scale matrix. Example: "[0.001 0 0 0.001 0 0]" gives those six values, while "[1 0
        // 0 1]" gives the default.
        int fm = clearText.IndexOf(Resources.Messages.Qw(), StringComparison.Ordinal);
        if (fm >= 0)
        {
            int open = clearText.IndexOf('[', fm);
            int close = open >= 0 ? clearText.IndexOf(']', open) : -1;
            if (open >= 0 && close > open)
            {
                var numbers = new List<double>(6);
                foreach (string token in clearText
                    .Substring(open + 1, close - open - 1)
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    {
                        numbers.Add(number);
                    }
                }

                if (numbers.Count >= 6)
                {
                    return
                    [
                        numbers[0], numbers[1], numbers[2], numbers[3], numbers[4],
                        numbers[5],
                    ];
                }
            }
        }

        return [0.001, 0.0, 0.0, 0.001, 0.0, 0.0];
    }

    /// <summary>
    /// code → glyph-name array from the clear text's <c>/Encoding</c>
    /// entries; when the clear text names the standard encoding, an unnamed
    /// code falls back to that encoding's Unicode resolved through
    /// <see cref="GlyphNames"/>.
    /// </summary>
    private static string[] ExtractEncoding(
        string clearText, IReadOnlyDictionary<string, byte[]> charStrings)
    {
        // Codes with no entry stay null in the returned array.
        var result = new string[256];

        List<string> tokens = Tokenize(clearText);
        // Matches runs of four tokens: the resource token QX, an integer code in 0–255, a name
        // starting with '/', and the token Qx. The name without its slash is stored for that code,
        // so a later entry for the same code overwrites an earlier one.
        for (int i = 0; i + 3 < tokens.Count; i++)
        {
            if (tokens[i] != Resources.Messages.QX()
                || !int.TryParse(tokens[i + 1], out int code)
                || code is < 0 or >= 256)
            {
                continue;
            }

            string name = tokens[i + 2];
            if (name is { Length: > 1 } && name[0] == '/' && tokens[i + 3] == Resources.Messages.Qx())
            {
                result[code] = name[1..];
            }
        }

        // Standard-encoding fallback: the code's StandardEncoding Unicode,
        // resolved through the font's glyph names (an AGL reverse lookup).
        if (clearText.Contains(Resources.Messages.Oa(), StringComparison.Ordinal))
        {
            // Maps Unicode to glyph name using the font's own glyph names, keeping only names that
            // resolve to a single UTF-16 char. TryAdd keeps the first name met for a char, so key
            // enumeration order decides between duplicates.
            var byUnicode = new Dictionary<int, string>();
            foreach (string name in charStrings.Keys)
            {
                if (GlyphNames.TryToUnicode(name, out string? text)
                    && text.Length == 1)
                {
                    byUnicode.TryAdd(text[0], name);
                }
            }

            IReadOnlyList<char> standard = StandardEncodings.GetMap(Resources.Messages.Oa());
            // Fills only codes left unset by explicit entries, skipping standard-map entries of 0,
            // so explicit /Encoding entries win.
            for (int code = 0; code < 256 && code < standard.Count; code++)
            {
                if (result[code] is null && standard[code] != 0
                    && byUnicode.TryGetValue(standard[code], out string? name))
                {
                    result[code] = name;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// PostScript tokenisation of the clear text: whitespace-separated tokens,
    /// <c>{ } [ ] ( ) &lt; &gt;</c> and <c>/name</c> atoms as single tokens.
    /// </summary>
    private static List<string> Tokenize(string text)
    {
        // A name runs from '/' to the next whitespace or delimiter, so "/A[" yields "/A" and then
        // "[". Each delimiter is its own one-char token. Text inside parentheses is not kept
        // together, so its words become separate tokens.
        var tokens = new List<string>();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            if (c == '/')
            {
                int start = i++;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && !IsDelimiter(text[i]))
                {
                    i++;
                }

                tokens.Add(text[start..i]);
            }
            else if (IsDelimiter(c))
            {
                tokens.Add(text[i].ToString());
                i++;
            }
            else
            {
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && !IsDelimiter(text[i]))
                {
                    i++;
                }

                tokens.Add(text[start..i]);
            }
        }

        return tokens;
    }

    private static bool IsDelimiter(char c) =>
        c is '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}';

    /// <summary>
    /// NUL counts as whitespace alongside the PostScript whitespace bytes, so NUL padding after the
    /// marker is skipped too.
    /// </summary>
    private static bool IsWhitespace(byte b) =>
        b is 0x20 or 0x09 or 0x0A or 0x0D or 0x0C or 0x00;

    /// <summary>First index of the ASCII <paramref name="token"/>, or <c>-1</c>.</summary>
    private static int Find(byte[] data, string token)
    {
        // Plain byte-by-byte search returning the first start index; the outer bound keeps the
        // needle inside the data.
        byte[] needle = Encoding.ASCII.GetBytes(token);
        for (int i = 0; i + needle.Length <= data.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (data[i + j] != needle[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The eexec section is taken as ASCII hex when its first four
    /// non-whitespace bytes (or all of fewer) are hex digits; otherwise it is
    /// the binary form.
    /// </summary>
    private static bool IsAsciiHex(byte[] data)
    {
        // Returns true once four hex digits are seen and false at the first byte that is neither
        // whitespace nor hex. A section holding only whitespace gives false because hex stays 0.
        int hex = 0;
        foreach (byte b in data)
        {
            if (IsWhitespace(b))
            {
                continue;
            }

            if (!IsHexDigit(b))
            {
                return false;
            }

            if (++hex >= 4)
            {
                return true;
            }
        }

        return hex > 0;
    }

    private static byte[] DecodeAsciiHex(byte[] data)
    {
        // Non-hex bytes are dropped wherever they occur, and an odd trailing nibble is ignored by
        // the integer division. Example: "a1 b" gives the nibbles a, 1 and b, which produce the
        // single byte 0xA1.
        var nibbles = new List<int>(data.Length);
        foreach (byte b in data)
        {
            if (IsHexDigit(b))
            {
                nibbles.Add(HexValue(b));
            }
        }

        var result = new byte[nibbles.Count / 2];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (byte)((nibbles[2 * i] << 4) | nibbles[(2 * i) + 1]);
        }

        return result;
    }

    private static bool IsHexDigit(byte b) =>
        b is >= (byte)'0' and <= (byte)'9'
          or >= (byte)'a' and <= (byte)'f'
          or >= (byte)'A' and <= (byte)'F';

    private static int HexValue(byte b) =>
        b is >= (byte)'0' and <= (byte)'9'
            ? b - '0'
            : b is >= (byte)'a' and <= (byte)'f'
                ? b - 'a' + 10
                : b - 'A' + 10;

    /// <summary>
    /// Widening each byte to char maps bytes 0–255 onto U+0000–U+00FF.
    /// </summary>
    private static string Latin1String(byte[] data, int from, int count)
    {
        var chars = new char[count];
        for (int i = 0; i < count; i++)
        {
            chars[i] = (char)data[from + i];
        }

        return new string(chars);
    }
}
