using System.Text.RegularExpressions;
using AlnoTo.Fonts;

namespace AlnoTo.Layout;
/// <summary>
/// Diese Klasse bietet Methoden zum Verwalten von Stilen, die bei GREP-Matching angewendet werden.
/// Eine GrepStyle ordnet eine Entsprechung mit einer Zeichenformatvorlage zu. Siehe dazu auch <see cref="NestedStyle"/>.
/// </summary>
public sealed record GrepStyle
{
    private readonly string pattern;
    private readonly string characterStyle;
    /// <summary>
    /// Record equality leaves this field out, since it follows from the pattern and Regex does
    /// not override Equals; two GrepStyles built from the same pattern and style compare equal.
    /// </summary>
    private readonly Regex regex;

    /// <summary>
    /// Der Ausdruck, dem die Zeichenformatvorlage zugeordnet wird.
    /// </summary>
    public string Pattern => pattern;

    /// <summary>
    /// Die Zeichenformatvorlage, die bei Ergebnissen der Entsprechung mit dem Ausdruck angewendet wird.
    /// </summary>
    public string CharacterStyle => characterStyle;

    /// <summary>
    /// Der fuer den Ausdruck von <see cref="For(string, string)"/> uebernommene Ausdruck.
    /// .NET-Ausdruck mit zeitueberwachtem Abgleich (eine Sekunde), damit ein unguenstiger
    /// Ausdruck den Aufrufer nicht unbegrenzt aufhaelt.
    /// </summary>
    public Regex Regex => regex;
    private GrepStyle(Regex regex, string pattern, string characterStyle)
    {
        this.regex = regex;
        this.pattern = pattern;
        this.characterStyle = characterStyle;
    }

    public bool Equals(GrepStyle? other) =>
        other is not null && pattern == other.pattern && characterStyle == other.characterStyle;

    public override int GetHashCode() => HashCode.Combine(pattern, characterStyle);
    /// <summary>
    /// Klassenmethode: Erstellt eine neue GrepStyle und ordnet sie einem GREP-Ausdruck und einer Zeichenformatvorlage zu.
    /// </summary>
    /// <param name="pattern">Der Ausdruck fuer die Entsprechung.</param>
    /// <param name="characterStyle">Die Zeichenformatvorlage, die bei Ergebnissen der Entsprechung anzuwenden ist. Bei mehreren Entsprechungen wird die Zeichenformatvorlage jeweils angewendet.</param>
    /// <returns>Die erstellte GrepStyle.</returns>
    /// <exception cref="ArgumentNullException">falls <paramref name="pattern"/> null ist</exception>
    /// <exception cref="ArgumentException">falls der GREP-Ausdruck mittels Regex nicht zergliedert werden kann.</exception>
    public static GrepStyle For(string pattern, string characterStyle)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        Regex regex;
        try
        {
            // Every match through this Regex throws RegexMatchTimeoutException after one second
            // instead of running on. CultureInvariant keeps case-insensitive matching independent
            // of the current culture when the pattern turns it on.
            regex = new Regex(pattern, RegexOptions.CultureInvariant,
                matchTimeout: TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            // Pattern syntax errors arrive as ArgumentException. They are rethrown with the
            // parameter name, and the original is kept as the inner exception.
            throw new ArgumentException("Ungueltiger GREP-Ausdruck: " + ex.Message, nameof(pattern), ex);
        }
        return new GrepStyle(regex, pattern, characterStyle);
    }
}
