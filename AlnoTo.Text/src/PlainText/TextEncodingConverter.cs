/*
 * Converts a byte buffer from a detected or given source encoding into a target encoding,
 * reporting what was found and what was lost. Convert detects the source, strips any detected byte
 * order mark, decodes to a string, optionally normalizes line endings, then hands the text to
 * Encode. Encode writes single-byte, ASCII or Unicode output, collecting characters it had to
 * replace, and prepends a byte order mark when asked. TryParseEncoding maps user-typed names to an
 * encoding kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoTo.Text.PlainText;

/// <summary>Converts raw bytes in a source encoding into raw bytes in a target encoding.</summary>
public static class TextEncodingConverter
{
    /// <summary>Converts <paramref name="data"/> into the target encoding described by <paramref name="options"/>.</summary>
    public static TextConversionResult Convert(ReadOnlySpan<byte> data, TextConversionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Target == TextEncodingKind.Unknown)
        {
            throw new ArgumentException("The target encoding must not be Unknown.", nameof(options));
        }

        // Copied up front so the empty and binary early returns can hand back the original bytes
        // as Data.
        var source = data.ToArray();
        // Empty input is not an error: it yields Ok false, Unchanged true and a default
        // line-ending report.
        if (data.Length == 0)
        {
            return new TextConversionResult(false, source, TextEncodingDetector.Detect(data),
                default, Array.Empty<char>(), 0, true, "There is no data to convert.");
        }
        var detection = TextEncodingDetector.Detect(data);
        // Binary-looking data is refused only when no source encoding was forced; an override
        // bypasses this check.
        if (detection.LooksBinary && options.SourceOverride is null)
        {
            return new TextConversionResult(false, source, detection, default, Array.Empty<char>(), 0, true,
                "The data looks binary, not text. Specify the source encoding explicitly to convert it anyway.");
        }

        // The byte order mark identifies the encoding; it is not text.
        var sourceKind = options.SourceOverride ?? detection.Kind;
        // The mark length is skipped only for detected encodings; with an override every byte is
        // decoded, including any mark. For example, a 3-byte mark is detected, so decoding starts
        // at index 3.
        var preamble = options.SourceOverride is null ? detection.ByteOrderMarkLength : 0;

        var text = TextEncodingDetector.Decode(data.Slice(preamble), sourceKind);
        // Detected before normalization so the report describes the source, not the output.
        var lineEndings = LineEndings.Detect(text);
        if (options.LineEndings is { } lineEndingStyle)
        {
            text = LineEndings.Normalize(text, lineEndingStyle);
        }

        var output = Encode(text, options, out var unrepresentable, out var replaced);
        // Compares the raw input, mark included, with the output; a marked UTF-8 input converted
        // to UTF-8 without a mark counts as changed.
        var unchanged = data.SequenceEqual(output);

        string? note = null;
        if (unrepresentable.Count > 0)
        {
            // replaced counts every occurrence while the list holds each character once: "ää" to
            // ASCII gives 2 and ä.
            note = $"{replaced} character(s) could not be represented in {options.Target} and were replaced with '{options.Replacement}': "
                   + string.Join(", ", unrepresentable);
        }
        return new TextConversionResult(true, output, detection, lineEndings, unrepresentable, replaced, unchanged, note);
    }

    /// <summary>Encodes <paramref name="text"/> into the target encoding; returns the bytes and the unrepresentable characters.</summary>
    public static byte[] Encode(string text, TextConversionOptions options, out IReadOnlyList<char> unrepresentable, out int replacedCount)
    {
        ArgumentNullException.ThrowIfNull(options);
        text ??= string.Empty;

        var missing = new List<char>();
        replacedCount = 0;
        byte[] body;

        if (SingleByteCharsets.IsSingleByte(options.Target))
        {
            // Each char maps to exactly one byte here, so the output length equals the char count.
            var buffer = new byte[text.Length];
            for (var i = 0; i < text.Length; i++)
            {
                if (SingleByteCharsets.TryEncode(options.Target, text[i], out var b))
                {
                    buffer[i] = b;
                    continue;
                }
                replacedCount++;
                // Keeps the list distinct in first-seen order; Contains is a linear scan.
                if (missing.Contains(text[i]) == false)
                {
                    missing.Add(text[i]);
                }
                // The replacement may itself be unencodable in the target charset, in which case
                // '?' is written instead.
                buffer[i] = SingleByteCharsets.TryEncode(options.Target, options.Replacement, out var r) ? r : (byte)'?';
            }
            body = buffer;
        }
        else if (options.Target == TextEncodingKind.Ascii)
        {
            var buffer = new byte[text.Length];
            for (var i = 0; i < text.Length; i++)
            {
                // ASCII covers code units 0 through 0x7F only.
                if (text[i] <= 0x7F)
                {
                    buffer[i] = (byte)text[i];
                    continue;
                }
                replacedCount++;
                if (missing.Contains(text[i]) == false)
                {
                    missing.Add(text[i]);
                }
                // Same fallback as the single-byte branch: a non-ASCII replacement becomes '?'.
                buffer[i] = options.Replacement <= 0x7F ? (byte)options.Replacement : (byte)'?';
            }
            body = buffer;
        }
        else
        {
            // Unicode targets add nothing to the missing list, so replacedCount stays 0 for them.
            body = GetUnicodeEncoding(options.Target).GetBytes(text);
        }

        unrepresentable = missing;
        // The mark is added here rather than by the Encoding objects, which are all built without
        // one.
        var preamble = options.ByteOrderMark ? TextEncodingDetector.ByteOrderMark(options.Target) : Array.Empty<byte>();
        if (preamble.Length == 0)
        {
            // Without a preamble the body is returned as is, avoiding a copy.
            return body;
        }
        var result = new byte[preamble.Length + body.Length];
        preamble.CopyTo(result, 0);
        body.CopyTo(result, preamble.Length);
        return result;
    }

    /// <summary>Interprets an encoding name like <c>utf-8</c>, <c>windows-1252</c>, <c>cp850</c>.</summary>
    public static bool TryParseEncoding(string? name, out TextEncodingKind kind)
    {
        // Case, surrounding spaces, underscores and hyphens are ignored, so " UTF_16-BE " becomes
        // "utf16be". A null name stays null and reaches the default arm.
        var normalized = name?.Trim().ToLowerInvariant().Replace("_", string.Empty).Replace("-", string.Empty);
        switch (normalized)
        {
            case "utf8": kind = TextEncodingKind.Utf8; return true;
            // Plain "utf16" and "utf32" resolve to little-endian.
            case "utf16" or "utf16le": kind = TextEncodingKind.Utf16Le; return true;
            case "utf16be": kind = TextEncodingKind.Utf16Be; return true;
            case "utf32" or "utf32le": kind = TextEncodingKind.Utf32Le; return true;
            case "utf32be": kind = TextEncodingKind.Utf32Be; return true;
            case "ascii": kind = TextEncodingKind.Ascii; return true;
            case "windows1252" or "ansi" or "cp1252": kind = TextEncodingKind.Windows1252; return true;
            case "iso88591" or "latin1": kind = TextEncodingKind.Iso8859_1; return true;
            case "iso885915" or "latin9": kind = TextEncodingKind.Iso8859_15; return true;
            case "cp850" or "dos": kind = TextEncodingKind.Cp850; return true;
            case "macroman" or "mac": kind = TextEncodingKind.MacRoman; return true;
            default: kind = TextEncodingKind.Unknown; return false;
        }
    }

    /// <summary>
    /// The default arm serves Utf8 and any other kind that reaches this method.
    /// </summary>
    private static Encoding GetUnicodeEncoding(TextEncodingKind kind)
    {
        return kind switch
        {
            TextEncodingKind.Utf16Le => new UnicodeEncoding(bigEndian: false, byteOrderMark: false),
            TextEncodingKind.Utf16Be => new UnicodeEncoding(bigEndian: true, byteOrderMark: false),
            TextEncodingKind.Utf32Le => new UTF32Encoding(bigEndian: false, byteOrderMark: false),
            TextEncodingKind.Utf32Be => new UTF32Encoding(bigEndian: true, byteOrderMark: false),
            _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        };
    }
}
