using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AlnoTo.Layout;

/// <summary>
/// Variablenfluss – Platzhalter <c>&lt;var:Name&gt;</c> werden ersetzt. Unbekannte Namen → Leer statt
/// Fehler; Text ohne <c>&lt;var:</c> geht unveraendert (schneller Nullpfad).
/// </summary>
public static class TextVariables {
    /// <summary>
    /// Names may contain letters, digits, underscore, dot, hyphen and space. The pattern is static
    /// and compiled once for all calls.
    /// </summary>
    private static readonly Regex Pattern = new("<var:([A-Za-z0-9_.\\- ]+)>",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Ersetzt alle <c>&lt;var:Name&gt;</c>-Platzhalter; unbekannte Namen werden leer.</summary>
    public static string Substitute(string text,
        IReadOnlyDictionary<string, string> variables) {
        // Null or empty text and text without "<var:" skip the regex. The name is trimmed before
        // lookup, so "<var: Name >" finds "Name".
        return string.IsNullOrEmpty(text) || !text.Contains("<var:", StringComparison.Ordinal)
            ? text
            : Pattern.Replace(text, m => variables.TryGetValue(m.Groups[1].Value.Trim(), out var v)
                ? v : string.Empty);
    }
}
