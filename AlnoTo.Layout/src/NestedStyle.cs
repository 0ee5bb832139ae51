using AlnoTo.Fonts;

namespace AlnoTo.Layout;
/// <summary>
/// Diese Klasse bietet Methoden zum Verwalten einer verschachtelten Formatvorlage.
/// Ein Absatz kann mehrere verschachtelte Stile haben.
/// </summary>
public sealed record NestedStyle
{
    private readonly string characterStyle;
    private readonly NestedStyleUnit unit;
    /// <summary>
    /// The count-based rules always hold at least 1, and UpTo and Through always hold 0, so a Count
    /// of 0 marks a delimiter rule.
    /// </summary>
    private readonly int count;
    /// <summary>
    /// Count-based rules hold '\0' here because they have no delimiter. Record equality still
    /// compares it.
    /// </summary>
    private readonly char delimiter;

    /// <summary>
    /// Die Zeichenformatvorlage, die bei Matching von <see cref="Unit"/> angewendet wird 
    /// </summary>
    public string CharacterStyle => characterStyle;

    /// <summary>
    /// Gibt an, welcher Einheit verwendet wird, um den Bereich zu ermitteln, in dem die Zeichenformatvorlage angewendet wird 
    /// (siehe <seealso cref="NestedStyleUnit"/>)
    /// </summary>
    public NestedStyleUnit Unit => unit;

    /// <summary>
    /// Die Anzahl der Einheiten, die die Formatvorlage nachverfolgt.
    /// </summary>
    public int Count => count;

    /// <summary>
    /// Das Begrenzungszeichen. Ist nur relevant falls <see cref="Unit"/> 
    /// <see cref="NestedStyleUnit.UpToCharacter"/> oder <see cref="NestedStyleUnit.ThroughCharacter"/> ist.
    /// </summary>
    public char Delimiter => delimiter;
    /// <summary>
    /// Private so that instances come only from the factories. These keep count and delimiter
    /// paired: a count of at least 1 with '\0', or 0 with the caller's delimiter.
    /// </summary>
    private NestedStyle(string characterStyle, NestedStyleUnit unit, int count, char delimiter)
    {
        this.characterStyle = characterStyle;
        this.unit = unit;
        this.count = count;
        this.delimiter = delimiter;
    }
    /// <summary>
    /// Klassenmethode: Erstellt eine NestedStyle, die die angegebene Zeichenformatvorlage auf
    /// die angegebene Zeichenzahl anwendet.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">falls <paramref name="count"/> &lt; 1 ist</exception>
    public static NestedStyle Characters(string characterStyle, int count) =>
        CountRule(characterStyle, NestedStyleUnit.Characters, count);
    /// <summary>
    /// Klassenmethode: Erstellt eine NestedStyle, die die angegebene Zeichenformatvorlage auf
    /// die angegebene Wortanzahl anwendet.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">falls <paramref name="count"/> &lt; 1 ist</exception>
    public static NestedStyle Words(string characterStyle, int count) =>
        CountRule(characterStyle, NestedStyleUnit.Words, count);
    /// <summary>
    /// Klassenmethode: Erstellt eine NestedStyle, die die angegebene Zeichenformatvorlage auf
    /// die angegebene Anzahl von Saetzen anwendet.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">falls <paramref name="count"/> &lt; 1 ist</exception>
    public static NestedStyle Sentences(string characterStyle, int count) =>
        CountRule(characterStyle, NestedStyleUnit.Sentences, count);
    /// <summary>
    /// Klassenmethode: Erstellt eine NestedStyle, die die angegebene Zeichenformatvorlage auf
    /// die Zeichen vor dem angegebenen Zeichen anwendet. 
    /// (Aufzaehlungsreihenfolge siehe <seealso cref="NestedStyleUnit"/>)
    /// </summary>
    public static NestedStyle UpTo(string characterStyle, char delimiter) =>
        new(characterStyle, NestedStyleUnit.UpToCharacter, 0, delimiter);
    /// <summary>
    /// Klassenmethode: Erstellt eine NestedStyle, die die angegebene Zeichenformatvorlage auf
    /// die Zeichen bis einschlieszlich des angegebenen Zeichens anwendet.
    /// (Aufzaehlungsreihenfolge siehe <seealso cref="NestedStyleUnit"/>)
    /// </summary>
    public static NestedStyle Through(string characterStyle, char delimiter) =>
        new(characterStyle, NestedStyleUnit.ThroughCharacter, 0, delimiter);

    private static NestedStyle CountRule(string characterStyle, NestedStyleUnit unit, int count)
    {
        // A count of zero or less throws ArgumentOutOfRangeException, as the Characters, Words and
        // Sentences factories document.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        // The fixed '\0' lets two count rules with the same style, unit and count compare equal.
        return new NestedStyle(characterStyle, unit, count, '\0');
    }
}
