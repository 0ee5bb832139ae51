/*
 * Converts raw bytes into a chosen target encoding in three stages: detect the source encoding
 * (unless the caller fixes it), decode to a string, then encode the string again. `Convert` drives
 * this. It uses `TextEncodingDetector` for detection and decoding, and `LineEndings` to record the
 * source line-ending style and optionally rewrite it. `Encode` does the output side. Single-byte
 * targets go through `SingleByteCharsets`, ASCII through a plain range check, and every other kind
 * through the .NET Unicode encodings, with a byte-order mark prepended on request.
 * `TryParseEncoding` turns user-typed names into an encoding kind.
 */
namespace AlnoTo.Text.PlainText;

/// <summary>
/// Wandelt die Kodierung einer Textdatei um.
/// </summary>
public static class TextEncodingConverter
{
    /// <summary>
    /// Liest <paramref name="data"/> (Kodierung und Zeilenenden vorausgesetzt aus <paramref name="options"/>) und liefert das Ergebnis.
    /// </summary>
    public static TextConversionResult Convert(ReadOnlySpan<byte> data, TextConversionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Unknown is the value detection reports for unrecognised data, so it is refused as a
        // target before any work is done.
        if (options.Target == TextEncodingKind.Unknown)
            throw new ArgumentException("Unknown ist keine Zielkodierung — sie steht fuer „nicht erkannt“.", nameof(options));

        // The copy is carried in every result, including both early exits, so callers always get
        // the original bytes back.
        var input = data.ToArray();
        // Empty input is reported as not converted but unchanged, with its own detection and a
        // message.
        if (data.Length == 0)
            return new TextConversionResult(false, input, TextEncodingDetector.Detect(data), default, [], 0,
                true, "Die Datei ist leer — es gibt nichts zu wandeln.");

        var detection = TextEncodingDetector.Detect(data);
        // A source override bypasses the binary check, so a caller can force decoding of data that
        // the detector rejected.
        if (detection.LooksBinary && options.SourceOverride is null)
            return new TextConversionResult(false, input, detection, default, [], 0,
                true, "Der Inhalt sieht nach Binaerdaten aus — es wurde nichts gewandelt.");

        var sourceKind = options.SourceOverride ?? detection.Kind;
        // A byte-order mark is skipped only when it was detected; with an override nothing is
        // skipped, so any mark in the data is decoded as part of the text.
        var bomLength = options.SourceOverride is null ? detection.ByteOrderMarkLength : 0;

        var text = TextEncodingDetector.Decode(data[bomLength..], sourceKind);
        // The line-ending style is read before normalising, so the result reports the style of the
        // source rather than of the output.
        var original = LineEndings.Detect(text);
        if (options.LineEndings is { } style)
            text = LineEndings.Normalize(text, style);

        var bytes = Encode(text, options, out var unrepresentable, out var replaced);
        // The comparison covers the whole output, including any added byte-order mark, against the
        // whole input. For example, UTF-8 with a mark converted to UTF-8 with a mark and no
        // line-ending change gives identical bytes, so it counts as unchanged.
        var unchanged = bytes.AsSpan().SequenceEqual(input);

        string? warning = null;
        // The count includes every occurrence, while the list holds each character once. For "ßßé"
        // converted to ASCII, `replaced` is 3 and the list is "ß é".
        if (unrepresentable.Count > 0)
            warning = $"{replaced} Zeichen sind in {options.Target} nicht darstellbar und wurden durch " +
                      $"„{options.Replacement}“ ersetzt: " + string.Join(" ", unrepresentable);

        return new TextConversionResult(true, bytes, detection, original, unrepresentable, replaced, unchanged, warning);
    }

    /// <summary>Kodiert <paramref name="text"/> in die Zielkodierung.</summary>
    public static byte[] Encode(string text, TextConversionOptions options,
        out IReadOnlyList<char> unrepresentable, out int replacedCount)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A null text is encoded like an empty one.
        text ??= string.Empty;
        var missing = new List<char>();
        replacedCount = 0;
        byte[] bytes;

        // Single-byte targets get one output byte per UTF-16 char, so each half of a surrogate
        // pair is looked up on its own.
        if (SingleByteCharsets.IsSingleByte(options.Target))
        {
            var result = new byte[text.Length];
            for (var i = 0; i < text.Length; i++)
            {
                if (SingleByteCharsets.TryEncode(options.Target, text[i], out var encoded))
                {
                    result[i] = encoded;
                    continue;
                }
                replacedCount++;
                if (!missing.Contains(text[i]))
                    missing.Add(text[i]);
                // The replacement character goes through the same table; if the target cannot
                // represent it either, '?' is written instead.
                result[i] = SingleByteCharsets.TryEncode(options.Target, options.Replacement, out var replacement)
                    ? replacement
                    : (byte)'?';
            }
            bytes = result;
        }
        else if (options.Target == TextEncodingKind.Ascii)
        {
            var result = new byte[text.Length];
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] <= 127)
                {
                    result[i] = (byte)text[i];
                    continue;
                }
                replacedCount++;
                if (!missing.Contains(text[i]))
                    missing.Add(text[i]);
                // A replacement above 127 would not fit in ASCII, so '?' is used.
                result[i] = options.Replacement <= 127 ? (byte)options.Replacement : (byte)'?';
            }
            bytes = result;
        }
        else
        {
            // For Unicode targets no characters are collected as unrepresentable, so the list
            // stays empty and the count stays 0.
            bytes = UnicodeEncoding(options.Target).GetBytes(text);
        }

        unrepresentable = missing;
        // `ByteOrderMark` returns an empty array for single-byte and ASCII kinds, so the flag only
        // has an effect for UTF-8/16/32.
        var bom = options.ByteOrderMark ? TextEncodingDetector.ByteOrderMark(options.Target) : [];
        if (bom.Length == 0)
            return bytes;

        var withBom = new byte[bom.Length + bytes.Length];
        bom.CopyTo(withBom, 0);
        bytes.CopyTo(withBom, bom.Length);
        return withBom;
    }

    /// <summary>Steht die Kodierung mit <paramref name="name"/> fuer eine der Kodierungen unserer Anwendung?</summary>
    /// <remarks>
    /// Erkannt werden die Kurzformen, die unsere Anwendung selbst anbietet.
    /// <see cref="TextEncodingKind.Unknown"/> ist keine Kodierung, die man waehlen koennte — deshalb liefert
    /// das Ergebnis <see langword="false"/>, falls dort „unknown“ steht.
    /// </remarks>
    public static bool TryParseEncoding(string? name, out TextEncodingKind kind)
    {
        // Names are trimmed, lower-cased and stripped of '-' and '_', so "UTF-8", "utf_8" and "
        // Utf8 " all match "utf8". Null and "unknown" fall to the default branch. A bare "utf16"
        // or "utf32" means little-endian.
        switch (name?.Trim().ToLowerInvariant().Replace("-", string.Empty).Replace("_", string.Empty))
        {
            case "utf8":
                kind = TextEncodingKind.Utf8;
                return true;
            case "utf16" or "utf16le":
                kind = TextEncodingKind.Utf16Le;
                return true;
            case "utf16be":
                kind = TextEncodingKind.Utf16Be;
                return true;
            case "utf32" or "utf32le":
                kind = TextEncodingKind.Utf32Le;
                return true;
            case "utf32be":
                kind = TextEncodingKind.Utf32Be;
                return true;
            case "ascii":
                kind = TextEncodingKind.Ascii;
                return true;
            case "ansi" or "windows1252" or "cp1252":
                kind = TextEncodingKind.Windows1252;
                return true;
            case "latin1" or "iso88591":
                kind = TextEncodingKind.Iso8859_1;
                return true;
            case "latin9" or "iso885915":
                kind = TextEncodingKind.Iso8859_15;
                return true;
            case "cp850" or "dos":
                kind = TextEncodingKind.Cp850;
                return true;
            case "macroman" or "mac":
                kind = TextEncodingKind.MacRoman;
                return true;
            default:
                kind = TextEncodingKind.Unknown;
                return false;
        }
    }

    /// <summary>
    /// Any kind not listed, including Utf8, yields UTF-8. Byte-order marks are added only by
    /// `Encode`, not by these encoder objects.
    /// </summary>
    private static System.Text.Encoding UnicodeEncoding(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf16Le => new System.Text.UnicodeEncoding(bigEndian: false, byteOrderMark: false),
        TextEncodingKind.Utf16Be => new System.Text.UnicodeEncoding(bigEndian: true, byteOrderMark: false),
        TextEncodingKind.Utf32Le => new System.Text.UTF32Encoding(bigEndian: false, byteOrderMark: false),
        TextEncodingKind.Utf32Be => new System.Text.UTF32Encoding(bigEndian: true, byteOrderMark: false),
        _ => new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
    };
}
