/*
 * Replaces placeholders of the form {{{name}}}, where name contains only word characters, with
 * values from a dictionary. A missing key becomes an empty string, and text with no "{{{" is
 * returned unchanged.
 */
using System.Text.RegularExpressions;

namespace AlnoTo.Layout;

public static class TextVariables
{
    private static readonly Regex Pattern = new(@"\{\{\{(\w+)\}\}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Substitute(string text, IReadOnlyDictionary<string, string> variables) => string.IsNullOrEmpty(text) || !text.Contains("{{{", StringComparison.Ordinal) ? text : Pattern.Replace(text, match => variables.TryGetValue(match.Groups[1].Value.Trim(), out string? value) ? value : string.Empty);
}
