namespace AlnoTo.Layout;

using System;
using System.Text;

public static class PlaceholderSubstitution
{
    /// <summary>
    /// Resolves <c>{{KEY}}</c> tokens. Text outside tokens is kept verbatim; a token without a closing
    /// <c>}}</c> keeps its opening marker and is resolved no further. The key is trimmed before resolution.
    /// </summary>
    public static string Substitute(string text, Func<string, string> resolve)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(resolve);
        // The +2 offsets below assume the opening and closing markers are each two characters
        // long.
        if (text.IndexOf(LayoutStringTable.jK(), StringComparison.Ordinal) < 0)
        {
            return text;
        }
        StringBuilder result = new StringBuilder(text.Length);
        int position = 0;
        while (position < text.Length)
        {
            int open = text.IndexOf(LayoutStringTable.jK(), position, StringComparison.Ordinal);
            if (open < 0)
            {
                result.Append(text, position, text.Length - position);
                break;
            }
            // The key ends at the first closing marker after the opening one. An empty key "{{}}"
            // resolves "".
            int close = text.IndexOf(LayoutStringTable.jk(), open + 2, StringComparison.Ordinal);
            if (close < 0)
            {
                result.Append(text, position, text.Length - position);
                break;
            }
            result.Append(text, position, open - position);
            string key = text.Substring(open + 2, close - (open + 2)).Trim();
            // The resolved text is appended as is and never rescanned, so markers inside values
            // are not expanded again.
            result.Append(resolve(key));
            position = close + 2;
        }
        return result.ToString();
    }
}
