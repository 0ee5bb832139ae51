/*
 * Checks one GS1 element, an application identifier and its value, against length and character
 * rules, and returns the Gs1AiDefinition it was judged by. Validate tests the identifier's form
 * and that the value is not empty, asks Describe for the rules, then checks exact or maximum
 * length, digits-only, printable ASCII and, for GTIN identifiers, the check digit through
 * EanUpc.CalculateCheckDigit. Describe tries three sources in order: the fixed-length table keyed
 * by the first two digits, the variable-length table keyed by the whole identifier, and finally a
 * default maximum of 30 characters.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Eigenschaften der Anwendungsbezeichner nach General Specifications.
/// </summary>
internal readonly record struct Gs1AiDefinition(
    bool HasFixedLength,
    int Length,
    bool NumericOnly,
    bool IsGtin);

/// <summary>
/// Längen und Zeichensatz der Anwendungsbezeichner (GS1 General Specifications,
/// Abschnitt Application Identifiers). Vordefinierte (feste) Längen tragen im Barcode
/// das Trennzeichen am Ende nicht.
/// </summary>
internal static class Gs1ApplicationIdentifiers
{
    /// <summary>Anwendungsbezeichner mit fester Gesamtlänge (AI eingeschlossen).</summary>
    private static readonly Dictionary<string, int> PredefinedTotalLength =
        new(StringComparer.Ordinal)
        {
            ["00"] = 20, ["01"] = 16, ["02"] = 16, ["03"] = 16, ["04"] = 18,
            ["11"] = 8, ["12"] = 8, ["13"] = 8, ["14"] = 8, ["15"] = 8,
            ["16"] = 8, ["17"] = 8, ["18"] = 8, ["19"] = 8, ["20"] = 4,
            ["31"] = 10, ["32"] = 10, ["33"] = 10, ["34"] = 10, ["35"] = 10, ["36"] = 10,
            ["41"] = 16,
        };

    /// <summary>Anwendungsbezeichner mit variabler Länge: bis Länge plus Trennzeichen.</summary>
    private static readonly Dictionary<string, (int Maximum, bool NumericOnly)> VariableMaximum =
        new(StringComparer.Ordinal)
        {
            ["10"] = (20, false), ["21"] = (20, false), ["22"] = (20, false),
            ["30"] = (8, true), ["37"] = (8, true),
            ["240"] = (30, false), ["241"] = (30, false), ["242"] = (6, true), ["243"] = (20, false),
            ["250"] = (30, false), ["251"] = (30, false), ["253"] = (30, false), ["254"] = (20, false),
            ["400"] = (30, false), ["401"] = (30, false), ["403"] = (30, false),
            ["420"] = (20, false), ["421"] = (12, false),
            ["8003"] = (30, false), ["8004"] = (30, false), ["8018"] = (18, true),
            ["8020"] = (25, false),
        };

    /// <summary>Länge, unter der unbekannte Bezeichner streng geprüft werden.</summary>
    private const int DefaultMaximumLength = 30;

    public static Gs1AiDefinition Validate(Gs1Element element)
    {
        // Both parts must be non-null; an empty identifier fails the two-to-four-digit test below
        // rather than throwing here.
        ArgumentNullException.ThrowIfNull(element.ApplicationIdentifier);
        ArgumentNullException.ThrowIfNull(element.Value);

        string ai = element.ApplicationIdentifier;
        string value = element.Value;

        // char.IsAsciiDigit accepts only '0' to '9', so "01" and "8003" pass while "1" and "12345"
        // do not.
        if (ai.Length is < 2 or > 4 || !ai.All(char.IsAsciiDigit))
            throw new BarcodeEncodingException(
                $"'{ai}' ist kein gueltiger Anwendungsbezeichner. Ein GS1-Anwendungsbezeichner " +
                $"besteht aus zwei bis vier Ziffern.");

        if (value.Length == 0)
            throw new BarcodeEncodingException(
                $"Der Wert zum Anwendungsbezeichner ({ai}) ist leer. Ein leeres Feld ist in " +
                $"GS1-128 nicht vorgesehen; lassen Sie den Bezeichner stattdessen weg.");

        var definition = Describe(ai);

        // Fixed lengths must match exactly: "01" allows 16 − 2 = 14 characters, and "3103" allows
        // 10 − 4 = 6.
        if (definition.HasFixedLength && value.Length != definition.Length)
            throw new BarcodeEncodingException(
                $"Der Anwendungsbezeichner ({ai}) hat eine vordefinierte Laenge von " +
                $"{definition.Length} Zeichen; angegeben sind {value.Length}. Bei vordefinierter " +
                $"Laenge entfaellt das Trennzeichen — ein zu kurzes Feld liesse den Scanner in das " +
                $"Folgefeld hineinlaufen.");

        if (!definition.HasFixedLength && value.Length > definition.Length)
            throw new BarcodeEncodingException(
                $"Der Wert zum Anwendungsbezeichner ({ai}) ist {value.Length} Zeichen lang; " +
                $"zulaessig sind hoechstens {definition.Length}.");

        // Every fixed-length identifier is marked NumericOnly, so a value that reaches the GTIN
        // step below already consists of digits.
        if (definition.NumericOnly && !value.All(char.IsAsciiDigit))
            throw new BarcodeEncodingException(
                $"Der Anwendungsbezeichner ({ai}) traegt ausschliesslich Ziffern; der Wert " +
                $"'{value}' enthaelt anderes.");

        // Alle druckbaren ASCII-Zeichen von Leerzeichen bis Tilde.
        foreach (char c in value)
            if (c is < ' ' or > '~')
                throw new BarcodeEncodingException(
                    $"Der Wert zum Anwendungsbezeichner ({ai}) enthaelt das Zeichen " +
                    $"U+{(int)c:X4}, das ausserhalb des zulaessigen GS1-Zeichensatzes " +
                    $"liegt.");

        // Only identifiers starting with 01 or 02 count as GTINs; the fourteenth digit must equal
        // the check digit computed over the first thirteen.
        if (definition.IsGtin)
        {
            char expected = EanUpc.CalculateCheckDigit(value[..^1]);
            if (expected != value[^1])
                throw new BarcodeEncodingException(
                    $"Die Pruefziffer der GTIN '{value}' zum Anwendungsbezeichner ({ai}) ist " +
                    $"falsch: angegeben '{value[^1]}', richtig waere '{expected}'.");
        }
        return definition;
    }

    private static Gs1AiDefinition Describe(string ai)
    {
        // Only the first two digits are looked up, so a longer identifier with a listed prefix,
        // such as "310" or "3103", is fixed-length and takes the prefix's total; this table is
        // checked before the variable one.
        if (PredefinedTotalLength.TryGetValue(ai[..2], out int total))
            return new Gs1AiDefinition(HasFixedLength: true, Length: total - ai.Length,
                                       NumericOnly: true,
                                       IsGtin: ai[..2] is "01" or "02");
        // Variable identifiers are matched on their full text, so "240" is found, but "2400" falls
        // through to the default.
        if (VariableMaximum.TryGetValue(ai, out var variable))
            return new Gs1AiDefinition(HasFixedLength: false, Length: variable.Maximum,
                                       NumericOnly: variable.NumericOnly, IsGtin: false);

        // Nicht tabellierte Bezeichner: strenge Prüfung unter 30 Zeichen.
        return new Gs1AiDefinition(HasFixedLength: false, Length: DefaultMaximumLength,
                                   NumericOnly: false, IsGtin: false);
    }
}
