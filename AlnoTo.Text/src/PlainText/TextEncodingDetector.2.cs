/*
 * Guesses the encoding of unlabelled bytes by running checks in a fixed order: byte-order mark,
 * empty input, BOM-less UTF-16 by the position of NUL bytes, a binary test, pure 7-bit data, valid
 * UTF-8, and finally a score over the candidates in `SingleByteCharsets.All`. The UTF-16 test
 * comes before the binary test because Latin text in UTF-16 is about half NUL bytes, and NUL
 * counts as a control character in the binary test. `Decode` maps each kind to a decoder.
 * `DecodeDetected` combines detection with decoding past the mark. `ByteOrderMark` returns the
 * same byte sequences that detection recognises.
 */
namespace AlnoTo.Text.PlainText;

/// <summary>
/// Erkennt die Kodierung einer — meist namenlosen — Textdatei anhand ihres Inhalts.
/// </summary>
public static partial class TextEncodingDetector
{
    // Buchstaben mit Diakritika, die in europaeischem Text haeufig vorkommen.
    private static bool IsCommonAccentedLetter(char c) =>
        c is (>= 'À' and <= 'ÿ') and not ('×' or '÷')                 // die Latin-1-Buchstaben mit Diakritika (ohne × ÷)
             or 'Œ' or 'œ' or 'Š' or 'š' or 'Ÿ' or 'Ž' or 'ž';         // Latin-9 und Windows-1252

    /// <summary>
    /// Bytes that a single-byte table maps into this range are treated as undefined or control
    /// characters when scoring.
    /// </summary>
    private static bool IsC1Control(char c) => c is >= '\u0080' and <= '\u009F';

    /// <summary>Erkennt die Kodierung von <paramref name="data"/>.</summary>
    public static TextEncodingDetection Detect(ReadOnlySpan<byte> data)
    {
        // A mark is conclusive, so it wins over every later heuristic and gets confidence 1.0.
        if (TryByteOrderMark(data, out var kind, out var length))
            return new TextEncodingDetection(kind, 1.0, HasByteOrderMark: true, length, LooksBinary: false);

        // Empty data has no evidence of any encoding and is reported as ASCII.
        if (data.Length == 0)
            return new TextEncodingDetection(TextEncodingKind.Ascii, 1.0, HasByteOrderMark: false, 0, LooksBinary: false);

        // Ohne Byte-Order-Mark: Muster NUL-haltiger (Text-)Daten als UTF-16.
        // (Die BOM-lose UTF-32-Form wird hier nicht erkannt.)
        if (TryUtf16WithoutMark(data, out var wide))
            return new TextEncodingDetection(wide, 0.8, false, 0, false);

        if (LooksLikeBinary(data))
            return new TextEncodingDetection(TextEncodingKind.Unknown, 0.0, false, 0, LooksBinary: true);

        // If no byte is above 0x7F, the data is identical in ASCII, UTF-8 and every single-byte
        // candidate, so ASCII is chosen with full confidence.
        var sevenBit = true;
        foreach (var b in data)
            if (b > 0x7F) { sevenBit = false; break; }

        if (sevenBit)
            return new TextEncodingDetection(TextEncodingKind.Ascii, 1.0, false, 0, false);

        // UTF-8 is tried before the single-byte candidates because its strict multi-byte rules
        // rarely match single-byte text by chance.
        if (IsValidUtf8(data))
            return new TextEncodingDetection(TextEncodingKind.Utf8, 0.9, false, 0, false);

        var (singleByteKind, confidence) = ChooseSingleByte(data);
        return new TextEncodingDetection(singleByteKind, confidence, false, 0, false);
    }

    /// <summary>Erkennt die Kodierung und dekodiert <paramref name="data"/> ohne Byte-Order-Mark.</summary>
    public static string DecodeDetected(ReadOnlySpan<byte> data, out TextEncodingDetection detection)
    {
        detection = Detect(data);
        // Slicing past the mark keeps it out of the decoded string; the length is 0 when no mark
        // was found.
        return Decode(data[detection.ByteOrderMarkLength..], detection.Kind);
    }

    /// <summary>Dekodiert <paramref name="data"/> in der Kodierung <paramref name="kind"/>.</summary>
    public static string Decode(ReadOnlySpan<byte> data, TextEncodingKind kind)
    {
        if (data.Length == 0) return string.Empty;

        return kind switch
        {
            TextEncodingKind.Utf8 => System.Text.Encoding.UTF8.GetString(data),
            TextEncodingKind.Utf16Le => System.Text.Encoding.Unicode.GetString(data),
            TextEncodingKind.Utf16Be => System.Text.Encoding.BigEndianUnicode.GetString(data),
            TextEncodingKind.Utf32Le => new System.Text.UTF32Encoding(bigEndian: false, byteOrderMark: false).GetString(data.ToArray()),
            TextEncodingKind.Utf32Be => new System.Text.UTF32Encoding(bigEndian: true, byteOrderMark: false).GetString(data.ToArray()),
            TextEncodingKind.Ascii => System.Text.Encoding.ASCII.GetString(data),
            // „Unbekannt“: als Windows-1252 deuten.
            TextEncodingKind.Unknown => SingleByteCharsets.DecodeAll(TextEncodingKind.Windows1252, data),
            _ => SingleByteCharsets.DecodeAll(kind, data),
        };
    }

    /// <summary>Die Byte-Order-Mark der Kodierung <paramref name="kind"/> (leer, wo es keine gibt).</summary>
    public static byte[] ByteOrderMark(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf8 => [0xEF, 0xBB, 0xBF],
        TextEncodingKind.Utf16Le => [0xFF, 0xFE],
        TextEncodingKind.Utf16Be => [0xFE, 0xFF],
        TextEncodingKind.Utf32Le => [0xFF, 0xFE, 0x00, 0x00],
        TextEncodingKind.Utf32Be => [0x00, 0x00, 0xFE, 0xFF],
        _ => [],
    };

    /// <summary>
    /// UTF-32 LE must be tested before UTF-16 LE, because its mark FF FE 00 00 begins with the
    /// UTF-16 LE mark FF FE. With the order swapped, such files would be taken as UTF-16 LE.
    /// </summary>
    private static bool TryByteOrderMark(ReadOnlySpan<byte> d, out TextEncodingKind kind, out int length)
    {
        if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xFE && d[2] == 0x00 && d[3] == 0x00)
            { kind = TextEncodingKind.Utf32Le; length = 4; return true; }
        if (d.Length >= 4 && d[0] == 0x00 && d[1] == 0x00 && d[2] == 0xFE && d[3] == 0xFF)
            { kind = TextEncodingKind.Utf32Be; length = 4; return true; }
        if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF)
            { kind = TextEncodingKind.Utf8; length = 3; return true; }
        if (d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE)
            { kind = TextEncodingKind.Utf16Le; length = 2; return true; }
        if (d.Length >= 2 && d[0] == 0xFE && d[1] == 0xFF)
            { kind = TextEncodingKind.Utf16Be; length = 2; return true; }

        kind = TextEncodingKind.Unknown;
        length = 0;
        return false;
    }

    // In mindestens 90 % der Byte-Paare muss an der einen Position ein NUL-Byte stehen,
    // an der anderen Position hoechstens in 10 % der Paare.
    // Die Schluesse auf UTF-16 sind statistisch.
    private static bool TryUtf16WithoutMark(ReadOnlySpan<byte> d, out TextEncodingKind kind)
    {
        kind = TextEncodingKind.Unknown;
        // An odd length cannot be whole UTF-16 code units, and fewer than two pairs are too few
        // for the percentage test.
        if (d.Length < 4 || d.Length % 2 != 0) return false;

        var evenZeros = 0;
        var oddZeros = 0;
        for (var i = 0; i < d.Length; i++)
        {
            if (d[i] != 0) continue;
            if (i % 2 == 0) evenZeros++; else oddZeros++;
        }

        var pairs = d.Length / 2;
        // The limits are checked with integer multiplication instead of division. For example,
        // "Hi" as 48 00 69 00 gives 2 pairs, `oddZeros` 2 and `evenZeros` 0: 20 ≥ 18 and 0 ≤ 2, so
        // the result is little-endian.
        if (oddZeros * 10 >= pairs * 9 && evenZeros * 10 <= pairs) { kind = TextEncodingKind.Utf16Le; return true; }
        if (evenZeros * 10 >= pairs * 9 && oddZeros * 10 <= pairs) { kind = TextEncodingKind.Utf16Be; return true; }
        return false;
    }

    private static bool LooksLikeBinary(ReadOnlySpan<byte> d)
    {
        var controls = 0;
        foreach (var b in d)
        {
            var tolerated = b is 0x09 or 0x0A or 0x0C or 0x0D or 0x1B;
            if (!tolerated && (b < 0x20 || b == 0x7F)) controls++;
        }
        // Tab, LF, FF, CR and ESC are tolerated; all other bytes below 0x20, plus 0x7F, count as
        // controls. More than one control in five bytes means binary. With 100 bytes, 21 NULs give
        // 105 > 100 (binary), while 20 give 100, which is still text.
        return controls * 5 > d.Length;
    }

    /// <summary>
    /// Rejects lead bytes C0, C1 and F5–FF, continuation bytes outside 80–BF, sequences cut off at
    /// the end, overlong forms (below `minimum`), values above 0x10FFFF, and surrogates. For
    /// example, C3 A9 gives (0x03 &lt;&lt; 6) | 0x29 = 0xE9 ≥ 0x80, which is valid, while E0 80 80
    /// gives 0 &lt; 0x800, which is rejected.
    /// </summary>
    private static bool IsValidUtf8(ReadOnlySpan<byte> d)
    {
        var i = 0;
        while (i < d.Length)
        {
            var b = d[i];
            if (b < 0x80) { i++; continue; }

            int sequence, value, minimum;
            if (b >= 0xC2 && b <= 0xDF) { sequence = 2; value = b & 0x1F; minimum = 0x80; }
            else if (b >= 0xE0 && b <= 0xEF) { sequence = 3; value = b & 0x0F; minimum = 0x800; }
            else if (b >= 0xF0 && b <= 0xF4) { sequence = 4; value = b & 0x07; minimum = 0x10000; }
            else return false; // ungueltiges fuehrendes Byte

            if (i + sequence > d.Length) return false;
            for (var n = 1; n < sequence; n++)
            {
                var cont = d[i + n];
                if (cont < 0x80 || cont > 0xBF) return false;
                value = (value << 6) | (cont & 0x3F);
            }
            if (value < minimum || value > 0x10FFFF || value is >= 0xD800 and <= 0xDFFF) return false;

            i += sequence;
        }
        return true;
    }

    private static (TextEncodingKind Kind, double Confidence) ChooseSingleByte(ReadOnlySpan<byte> d)
    {
        var best = TextEncodingKind.Windows1252;
        var bestScore = int.MinValue;
        var high = 0;
        foreach (var b in d) if (b > 0x7F) high++;

        foreach (var kind in SingleByteCharsets.All)
        {
            var score = ScoreSingleByte(d, kind);
            // On a tie the earlier kind in `SingleByteCharsets.All` is kept, because an equal
            // score is skipped.
            if (score <= bestScore) continue;
            bestScore = score;
            best = kind;
        }

        // Je mehr Zeichen jenseits von ASCII stehen, desto wahrscheinlicher ist die Wahl.
        var evidence = high == 0 ? 0 : Math.Clamp(bestScore / (3.0 * high), 0, 1);
        // Confidence runs from 0.4 to 0.75. For example, four high bytes that each decode to an
        // accented letter inside a word score 12, so the evidence is 12 / (3 × 4) = 1 and the
        // confidence is 0.75; a score of zero or below gives 0.4.
        return (best, 0.4 + 0.35 * evidence);
    }

    private static int ScoreSingleByte(ReadOnlySpan<byte> d, TextEncodingKind kind)
    {
        var table = SingleByteCharsets.Table(kind);
        var score = 0;
        for (var i = 0; i < d.Length; i++)
        {
            if (d[i] <= 0x7F) continue;
            var c = table[d[i]];
            // The neighbours are decoded through the same table, and a missing neighbour at either
            // end counts as a space, that is, not a letter.
            var prev = i > 0 ? table[d[i - 1]] : ' ';
            var next = i + 1 < d.Length ? table[d[i + 1]] : ' ';
            var inWord = char.IsLetter(prev) || char.IsLetter(next);

            // Each high byte scores −10 as a C1 character, +3 as a common accented letter next to
            // a letter or +2 when alone, +1 as any other letter, −1 as a non-letter between two
            // letters, and 0 otherwise.
            if (IsC1Control(c)) score -= 10;                      // undefiniert oder Steuerzeichen
            else if (IsCommonAccentedLetter(c)) score += inWord ? 3 : 2;
            else if (char.IsLetter(c)) score += 1;
            else if (char.IsLetter(prev) && char.IsLetter(next)) score -= 1; // Nicht-Buchstabe mitten im Wort
        }
        return score;
    }
}
