using System.Text.RegularExpressions;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Suchen &amp; Ersetzen mit regulärem Ausdruck über die Texte einer Vorlage. <c>$1</c>-/<c>${name}</c>-Rückverweise;
/// <see cref="RegexOptions.CultureInvariant"/> fest gesetzt, Zeitlimit je Abgleich.
/// </summary>
public static class GrepReplace
{
    /// <summary>
    /// The limit applies to each matching operation, not to the whole build, so a template with
    /// many sections can take far longer in total.
    /// </summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Baut die Vorlage mit auf <paramref name="pattern"/>/<paramref name="replacement"/> umgeschriebenen
    /// Abschnittstexten. <paramref name="replacement"/> folgt der <see cref="Regex.Replace(string, string)"/>-Syntax;
    /// ein ungültiges <paramref name="pattern"/> wirft <see cref="ArgumentException"/>.
    /// </summary>
    public static byte[] Build(FlowDocument template, string pattern, string replacement, bool ignoreCase = false)
    {
        ArgumentNullException.ThrowIfNull(template);
        // This is checked here because new Regex would throw ArgumentNullException, which derives
        // from ArgumentException and would be rewrapped below as an invalid pattern.
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(replacement);
        var regex = ErstelleRegex(pattern, ignoreCase);
        return template.BuildMitTextfiltern([new Func<string, string>(text => Ersetze(text, regex, replacement))]);
    }

    /// <summary>Baut <paramref name="pattern"/> als <see cref="Regex"/> mit <see cref="RegexOptions.CultureInvariant"/>
    /// und Zeitlimit; ein ungültiges Muster wird als <see cref="ArgumentException"/> mit der Ursache gemeldet.</summary>
    internal static Regex ErstelleRegex(string pattern, bool ignoreCase)
    {
        var options = RegexOptions.CultureInvariant;
        if (ignoreCase)
        {
            options |= RegexOptions.IgnoreCase;
        }
        try
        {
            return new Regex(pattern, options, Zeitlimit);
        }
        catch (ArgumentException ex)
        {
            throw new ArgumentException("Ungültiges Muster für Suchen und Ersetzen mit regulärem Ausdruck: " + ex.Message, nameof(pattern), ex);
        }
    }

    /// <summary>Ersetzt in einem Abschnittstext. Läuft der Abgleich in das Zeitlimit, bleibt der Text unverändert
    /// (Schutz vor ReDoS).</summary>
    internal static string Ersetze(string text, Regex regex, string replacement)
    {
        // This also skips empty text, so patterns that match the empty string, such as "^", add
        // nothing to empty sections.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        try
        {
            return regex.Replace(text, replacement);
        }
        catch (RegexMatchTimeoutException)
        {
            // Replace returns only after finishing, so a timed-out section is left wholly
            // untouched. Other sections are still replaced, and no error is raised.
            return text;
        }
    }
}
