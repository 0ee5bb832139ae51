/*
 * Turns an embedded Type 1 program into a Type1Font and returns null when one of its checks fails.
 * TryParse splits the bytes into clear text and an encrypted part, either by the given lengths or
 * by searching for eexec. It converts a hex encrypted part to binary, decrypts it through
 * Type1Crypt and parses the result with Type1PrivateParser. The private part is parsed first
 * because the encoding fill-in needs its CharString names. The clear text, decoded byte for byte,
 * then supplies the font matrix and the encoding.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Parst eingebettete Type-1-Programme zu <see cref="Type1Font"/>.
/// </summary>
public static class Type1FontProgram
{
    /// <summary>
    /// Programs over 16,777,216 bytes are rejected before any scanning.
    /// </summary>
    private const int MaxProgram = 16 * 1024 * 1024;

    /// <summary>
    /// Parst ein Type-1-Programm; ohne gültiges <c>length1</c> wird der
    /// <c>eexec</c>-Marker gesucht.
    /// </summary>
    public static Type1Font? TryParse(byte[] program, int? length1, int? length2)
    {
        return TryParse(program, length1, length2, out _);
    }

    /// <summary>
    /// Wie <see cref="TryParse"/>, legt den Klartextteil (dort stehen Encoding und
    /// FontMatrix) offen, damit der Kern ihn nicht ein zweites Mal ausbauen muss.
    /// </summary>
    public static Type1Font? TryParse(byte[] program, int? length1, int? length2, out string clearText)
    {
        // Every early null return leaves clearText empty.
        clearText = string.Empty;
        if (program is not { Length: > 0 } || program.Length > MaxProgram) return null;

        int clearEnd, eexecStart, eexecLen;
        // A usable length1 ends the clear text, and the encrypted part starts right there. An
        // absent or oversized length2 extends the encrypted part to the end of the program.
        if (length1 is > 0 && length1.Value <= program.Length)
        {
            clearEnd = length1.Value;
            eexecStart = clearEnd;
            eexecLen = length2 is > 0 && length2.Value <= program.Length - clearEnd
                ? length2.Value : program.Length - clearEnd;
        }
        else
        {
            // Without length1, the first eexec marks the split: the clear text ends before the
            // keyword, and the encrypted part starts after it and any whitespace.
            var marker = IndexOf(program, "eexec");
            if (marker < 0) return null;
            clearEnd = marker;
            eexecStart = marker + 5;
            while (eexecStart < program.Length && IsWhite(program[eexecStart])) eexecStart++;
            eexecLen = program.Length - eexecStart;
        }

        if (eexecStart >= program.Length || eexecLen <= 0) return null;

        var encrypted = new byte[eexecLen];
        Array.Copy(program, eexecStart, encrypted, 0, Math.Min(eexecLen, program.Length - eexecStart));

        // Der verschlüsselte Teil liegt als Hex (PFA) oder binär (PFB) vor
        var bytes = LooksLikeHex(encrypted) ? FromHex(encrypted) : encrypted;
        // Four or fewer bytes after any hex conversion give no font.
        if (bytes.Length <= 4) return null;

        // Decrypts with the constants 55665 and 4; a private part without CharStrings counts as no
        // font.
        var priv = Type1PrivateParser.Parse(Type1Crypt.Decrypt(bytes, 55665, 4));
        if (priv.CharStrings.Count == 0) return null;

        clearText = Latin1(program, 0, Math.Min(clearEnd, program.Length));

        var matrix = ParseFontMatrix(clearText);
        var encoding = ParseEncoding(clearText, priv.CharStrings);
        return new Type1Font(matrix, encoding, priv);
    }

    /// <summary>
    /// Takes the first six numbers between the first [ and the next ] after /FontMatrix. Tokens
    /// that do not parse are skipped, so fewer than six valid numbers fall back to the default.
    /// </summary>
    private static double[] ParseFontMatrix(string clearText)
    {
        const string marker = "/FontMatrix";
        var at = clearText.IndexOf(marker, StringComparison.Ordinal);
        if (at >= 0)
        {
            var start = clearText.IndexOf('[', at);
            var end = start >= 0 ? clearText.IndexOf(']', start) : -1;
            if (start >= 0 && end > start)
            {
                var values = new List<double>(6);
                foreach (var token in clearText.Substring(start + 1, end - start - 1)
                            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        values.Add(v);
                }
                if (values.Count >= 6) return [values[0], values[1], values[2], values[3], values[4], values[5]];
            }
        }
        // The default scales 1000 glyph units to one unit, without skew or offset.
        return [0.001, 0, 0, 0.001, 0, 0];
    }

    /// <summary>
    /// Baut das Encoding aus dem Klartext: explizite
    /// <c>dup N /name put</c>-Zuordnungen; verweist der Klartext auf StandardEncoding,
    /// werden freie Positionen über den Unicode-Wert mit den CharString-Namen belegt.
    /// </summary>
    private static string[] ParseEncoding(
        string clearText, IReadOnlyDictionary<string, byte[]> charStrings)
    {
        var res = new string[256];

        var toks = Tokenize(clearText);
        // Matches the four tokens dup N /name put. Codes outside 0..255, a lone slash or any other
        // token order are skipped, and a later assignment to the same code overwrites an earlier
        // one.
        for (var i = 0; i + 3 < toks.Count; i++)
        {
            if (toks[i] != "dup") continue;
            if (!int.TryParse(toks[i + 1], out var code) || code is < 0 or > 255) continue;
            var name = toks[i + 2];
            if (name.Length <= 1 || name[0] != '/') continue;
            if (toks[i + 3] != "put") continue;
            res[code] = name[1..];
        }

        // Any mention of StandardEncoding turns on the fill-in; explicit dup entries keep priority
        // because only null positions are filled.
        if (clearText.Contains("StandardEncoding", StringComparison.Ordinal))
        {
            // Unicode → Name aus dem Namensraum des Programms, damit keine Position
            // auf einen Glyphen zeigt, den es nicht gibt
            var todo = new Dictionary<int, string>();
            // Uses only names that map to a single character; TryAdd keeps the first name seen for
            // each code point.
            foreach (var name in charStrings.Keys)
                if (GlyphNames.TryToUnicode(name, out var u) && u.Length == 1)
                    todo.TryAdd(u[0], name);
            var standard = StandardEncodings.GetMap("StandardEncoding");

            // Positions whose standard value is 0 stay empty.
            for (var code = 0; code < 256 && code < standard.Count; code++)
                if (res[code] is null && standard[code] != 0 && todo.TryGetValue(standard[code], out var name))
                    res[code] = name;
        }
        return res;
    }

    /// <summary>Klartext klein tokenisieren; <c>/</c> bleibt vorn (Namen).</summary>
    private static List<string> Tokenize(string text)
    {
        // "dup 65 /A put" and "dup 65/A put" give dup, 65, /A, put. Delimiters become single tokens, and text in
        // parentheses is split like any other text.
        var result = new List<string>();
        // A name keeps its leading slash and runs to the next whitespace or delimiter; other words
        // also stop at a slash.
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '/')
            {
                var start = i++;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && !IsDelimiterChar(text[i])) i++;
                result.Add(text[start..i]);
                continue;
            }
            if (IsDelimiterChar(c)) { result.Add(text[i].ToString()); i++; continue; }
            var s = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && !IsDelimiterChar(text[i]) && text[i] != '/') i++;
            result.Add(text[s..i]);
        }
        return result;
    }

    private static bool IsDelimiterChar(char c) =>
        c is '(' or ')' or '[' or ']' or '{' or '}' or '<' or '>';

    /// <summary>
    /// Treats NUL, tab, line feed, form feed, carriage return and space as white.
    /// </summary>
    private static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    private static int IndexOf(byte[] data, string marker)
    {
        // Returns the first match position, or -1 if there is none.
        var pattern = Encoding.ASCII.GetBytes(marker);
        for (var i = 0; i + pattern.Length <= data.Length; i++)
        {
            var ok = true;
            for (var j = 0; j < pattern.Length; j++)
                if (data[i + j] != pattern[j]) { ok = false; break; }
            if (ok) return i;
        }
        return -1;
    }

    private static bool LooksLikeHex(byte[] data)
    {
        var digits = 0;
        foreach (var b in data)
        {
            if (IsWhite(b)) continue;
            if (!IsHexDigit(b)) return false;
            // Reports hex once four hex digits appear before any other non-white byte, so a byte
            // such as 0x8F among the first four means binary. One to three digits followed by the
            // end also count as hex.
            if (++digits >= 4) return true;
        }
        return digits > 0;
    }

    private static byte[] FromHex(byte[] data)
    {
        // Non-hex bytes are skipped and an odd trailing nibble is dropped: "A1 B" gives the single
        // byte 0xA1.
        var nibbles = new List<int>(data.Length);
        foreach (var b in data)
            if (IsHexDigit(b)) nibbles.Add(HexValue(b));
        var result = new byte[nibbles.Count / 2];
        for (var i = 0; i < result.Length; i++) result[i] = (byte)((nibbles[2 * i] << 4) | nibbles[2 * i + 1]);
        return result;
    }

    private static bool IsHexDigit(byte b) => b is (>= (byte)'0' and <= (byte)'9')
        or (>= (byte)'a' and <= (byte)'f') or (>= (byte)'A' and <= (byte)'F');

    /// <summary>
    /// Only reached with bytes that passed IsHexDigit, so the last branch covers A to F.
    /// </summary>
    private static int HexValue(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - (byte)'0',
        >= (byte)'a' and <= (byte)'f' => b - (byte)'a' + 10,
        _ => b - (byte)'A' + 10,
    };

    /// <summary>Latin-1-Dekodierung des Klartextteils.</summary>
    private static string Latin1(byte[] data, int start, int length)
    {
        // Each byte becomes the char of the same value, which is the Latin-1 mapping.
        var chars = new char[length];
        for (var i = 0; i < length; i++) chars[i] = (char)data[start + i];
        return new string(chars);
    }
}
