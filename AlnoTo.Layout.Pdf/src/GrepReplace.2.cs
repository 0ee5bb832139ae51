using System.Text.RegularExpressions;
using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Ersetzung mit **regulaeren Ausdruecken** (Regex): jede Zeichenkette des Layouts wird
/// durchsucht und ersetzt — nachdem das Layout genau einmal umbrochen wurde, wie bei
/// <see cref="DataMerge.Generate"/>.
/// </summary>
public static class GrepReplace
{
    // je Zeichenkette begrenzt — ein pathologischer Ausdruck kann den Lauf nicht blockieren
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Erzeugt das PDF: das Layout bricht EINMAL um, danach wird in jeder Zeichenkette
    /// <paramref name="pattern"/> durch <paramref name="replacement"/> ersetzt.
    /// </summary>
    public static byte[] Build(
        FlowDocument template, string pattern, string replacement, bool ignoreCase = false)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(replacement);

        // The pattern is compiled before rendering, so an invalid one fails before any layout
        // work. The same Regex then serves every string.
        var regex = Compile(pattern, ignoreCase);

        return FlowDocumentPdf.RenderMerged(
            template, [text => Apply(text, regex, replacement)]);
    }

    // Der Ausdruck ist Eingabe aus der API - ein ungueltiger wird als ArgumentException zu pattern gemeldet.
    // internal fuer die Pruefungen
    internal static Regex Compile(string pattern, bool ignoreCase)
    {
        // CultureInvariant keeps IgnoreCase matching independent of the current culture.
        var options = RegexOptions.CultureInvariant;

        if (ignoreCase)
        {
            options |= RegexOptions.IgnoreCase;
        }

        try
        {
            return new Regex(pattern, options, MatchTimeout);
        }
        catch (ArgumentException ex)
        {
            // The rethrow names the pattern parameter so the caller sees which argument failed,
            // and it keeps the original exception as the inner exception.
            throw new ArgumentException("Ungueltiger regulaerer Ausdruck: " + ex.Message,
                nameof(pattern), ex);
        }
    }

    internal static string Apply(string text, Regex regex, string replacement)
    {
        // Empty text never reaches the regex, so a pattern that matches the empty string does not
        // fill empty strings.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        try
        {
            // The replacement uses .NET substitution syntax: $1 and ${name} insert groups, and $$
            // gives a literal dollar sign.
            return regex.Replace(text, replacement);
        }
        catch (RegexMatchTimeoutException)
        {
            // ein pathologischer Ausdruck darf den Lauf nicht abbrechen
            return text;
        }
    }
}
