namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;
using System.Text;

public static class ConditionalText
{
    private const string OpenMarker = "[[cond:";
    private const string CloseMarkerEnd = "]]";
    private const string CloseMarker = "[[/cond]]";

    /// <summary>
    /// Resolves <c>[[cond:NAME]]...[[/cond]]</c> blocks. Text outside blocks and text inside visible
    /// blocks is kept verbatim; the content of hidden blocks (markers included) is removed.
    /// Marker names missing from <paramref name="visibility"/> count as hidden. An unclosed block drops its opening
    /// marker and keeps the rest of the string.
    /// </summary>
    public static string Apply(string text, IReadOnlyDictionary<string, bool> visibility)
    {
        // With no marker, the input comes back unchanged, null and empty included, and visibility
        // is not read.
        if (string.IsNullOrEmpty(text) || text.IndexOf(OpenMarker, StringComparison.Ordinal) < 0)
        {
            return text;
        }
        StringBuilder result = new StringBuilder(text.Length);
        int position = 0;
        while (position < text.Length)
        {
            int openIndex = text.IndexOf(OpenMarker, position, StringComparison.Ordinal);
            if (openIndex < 0)
            {
                result.Append(text, position, text.Length - position);
                break;
            }
            // An opening marker with no "]]" after it is kept literally along with the rest of the
            // string.
            int nameEnd = text.IndexOf(CloseMarkerEnd, openIndex + OpenMarker.Length, StringComparison.Ordinal);
            if (nameEnd < 0)
            {
                result.Append(text, position, text.Length - position);
                break;
            }
            result.Append(text, position, openIndex - position);
            // The name is trimmed, so "[[cond: a ]]" looks up "a".
            string name = text.Substring(openIndex + OpenMarker.Length, nameEnd - (openIndex + OpenMarker.Length)).Trim();
            int contentStart = nameEnd + CloseMarkerEnd.Length;
            // The first close marker ends the block, so blocks do not nest. In
            // "[[cond:a]]x[[cond:b]]y[[/cond]]z[[/cond]]" block a ends after y, and "z[[/cond]]"
            // stays as literal text.
            int closeIndex = text.IndexOf(CloseMarker, contentStart, StringComparison.Ordinal);
            if (closeIndex < 0)
            {
                result.Append(text, contentStart, text.Length - contentStart);
                break;
            }
            // Lookup uses the dictionary's own comparer.
            bool visible = visibility.TryGetValue(name, out bool isVisible) && isVisible;
            if (visible)
            {
                result.Append(text, contentStart, closeIndex - contentStart);
            }
            position = closeIndex + CloseMarker.Length;
        }
        return result.ToString();
    }
}
