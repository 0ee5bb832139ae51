using System;
using System.Text;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Pages;

/// <summary>
/// Decodes PDF string bytes as text: UTF-16BE when prefixed with the BOM
/// (FE FF), otherwise one character per byte (Latin-1).
/// </summary>
public static class PdfText
{
    /// <summary>Decodes PDF string bytes.</summary>
    public static string DecodeString(ReadOnlyMemory<byte> bytes)
    {
        ReadOnlySpan<byte> span = bytes.Span;
        // The two BOM bytes are dropped before decoding.
        if (span.Length >= 2 && span[0] == 0xFE && span[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(span[2..]);
        }

        var builder = new StringBuilder(span.Length);
        foreach (byte b in span)
        {
            // Each byte maps to the code point of the same value, U+0000 to U+00FF.
            builder.Append((char)b);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Encodes text for writing into a PDF string: Latin-1 when every
    /// character fits, otherwise UTF-16BE with a BOM.
    /// </summary>
    public static byte[] EncodeString(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        bool latin1 = true;
        foreach (char character in text)
        {
            // Anything above 0xFF, surrogates included, cannot be Latin-1, so the whole string
            // goes to UTF-16BE.
            if (character > 0xFF)
            {
                latin1 = false;
                break;
            }
        }

        if (latin1)
        {
            return Encoding.Latin1.GetBytes(text);
        }

        byte[] utf16 = Encoding.BigEndianUnicode.GetBytes(text);
        // Two extra bytes hold the FE FF BOM that DecodeString looks for.
        var result = new byte[utf16.Length + 2];
        result[0] = 0xFE;
        result[1] = 0xFF;
        utf16.CopyTo(result.AsSpan(2));
        return result;
    }
}
