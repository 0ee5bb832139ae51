using System.Globalization;
using System.Text;

namespace AlnoTo.Html;

/// <summary>
/// Decodes character references ("&amp;amp;", "&amp;#233;", "&amp;#xE9;") in text and attribute
/// values, following the HTML tokenizer's character reference state. Names come from
/// <see cref="HtmlEntityTable.Entities"/>; a '&amp;' that starts no reference stays as it is.
/// </summary>
internal static class HtmlEntities
{
    public static string Decode(string text, bool isAttributeValue)
    {
        int amp = text.IndexOf('&');
        if (amp < 0)
        {
            return text;
        }

        var result = new StringBuilder(text.Length);
        result.Append(text, 0, amp);
        int i = amp;
        while (i < text.Length)
        {
            if (text[i] != '&')
            {
                result.Append(text[i]);
                i++;
                continue;
            }

            int consumed = text.Length > i + 1 && text[i + 1] == '#'
                ? DecodeNumeric(text, i, result)
                : DecodeNamed(text, i, isAttributeValue, result);
            if (consumed == 0)
            {
                result.Append('&');
                i++;
            }
            else
            {
                i += consumed;
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// The longest name in the table that the text starts with wins, so "&amp;notin;" gives "∉"
    /// and "&amp;notit" gives "¬it". In an attribute value a match without ';' that is followed
    /// by '=' or a letter or digit stays as written ("?a=1&amp;copy=2").
    /// </summary>
    private static int DecodeNamed(string text, int amp, bool isAttributeValue, StringBuilder result)
    {
        int start = amp + 1;
        int end = start;
        while (end < text.Length && end - start < HtmlEntityTable.MaxNameLength && char.IsAsciiLetterOrDigit(text[end]))
        {
            end++;
        }

        if (end < text.Length && end - start < HtmlEntityTable.MaxNameLength && text[end] == ';')
        {
            end++;
        }

        for (int length = end - start; length >= 2; length--)
        {
            if (!HtmlEntityTable.Entities.TryGetValue(text.Substring(start, length), out string? value))
            {
                continue;
            }

            int next = start + length;
            if (isAttributeValue && text[next - 1] != ';' && next < text.Length
                && (text[next] == '=' || char.IsAsciiLetterOrDigit(text[next])))
            {
                return 0;
            }

            result.Append(value);
            return length + 1;
        }

        return 0;
    }

    /// <summary>
    /// "&amp;#" with decimal digits or "&amp;#x" with hex digits; the ';' may be missing. Zero,
    /// surrogates and values past U+10FFFF give U+FFFD; 0x80–0x9F are read as windows-1252.
    /// </summary>
    private static int DecodeNumeric(string text, int amp, StringBuilder result)
    {
        int index = amp + 2;
        bool hex = index < text.Length && text[index] is 'x' or 'X';
        if (hex)
        {
            index++;
        }

        int digitsStart = index;
        long value = 0;
        while (index < text.Length && (hex ? char.IsAsciiHexDigit(text[index]) : char.IsAsciiDigit(text[index])))
        {
            if (value <= 0x10FFFF)
            {
                value = value * (hex ? 16 : 10) + int.Parse(text.AsSpan(index, 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            index++;
        }

        if (index == digitsStart)
        {
            return 0;
        }

        if (index < text.Length && text[index] == ';')
        {
            index++;
        }

        if (value == 0 || value > 0x10FFFF || value is >= 0xD800 and <= 0xDFFF)
        {
            result.Append('\uFFFD');
        }
        else if (value is >= 0x80 and <= 0x9F)
        {
            result.Append(Windows1252.GetString([(byte)value]));
        }
        else
        {
            result.Append(char.ConvertFromUtf32((int)value));
        }

        return index - amp;
    }

    private static readonly Encoding Windows1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
}
