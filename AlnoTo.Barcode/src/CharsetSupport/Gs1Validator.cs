/*
 * Checks one GS1 element, an application identifier (AI) plus its value, against per-AI field
 * rules and returns those rules to the caller. GetAiInfo builds the rules from two lookup tables
 * keyed by opaque string-table entries: a fixed total length keyed by the AI's first two digits,
 * then a variable maximum keyed by the whole AI, then a default of 30. ValidateElement reads the
 * returned flags as follows: IsActive means exact length, Count is that length or the maximum,
 * IsLocked means digits only, and IsFinal means a trailing check digit.
 */
using System.Linq;
using App.Text;
using AlnoTo.Barcode;

namespace CharsetSupport;

/// <summary>
/// Validates GS1 application identifier elements and describes their field rules.
/// </summary>
internal static class Gs1Validator
{
    /// <summary>
    /// Maximum value length for any AI found in neither table.
    /// </summary>
    private const int MaxVariableLength = 30;

    // Two-digit AI prefixes with a fixed total length, the AI digits included.
    private static readonly Dictionary<string, int> FixedLengthAis = new(StringComparer.Ordinal)
    {
        [StringTable.GetText571()] = 20,
        [StringTable.GetText572()] = 16,
        [StringTable.GetText702()] = 16,
        [StringTable.GetText703()] = 16,
        [StringTable.GetText704()] = 18,
        [StringTable.GetText574()] = 8,
        [StringTable.GetText705()] = 8,
        [StringTable.GetText706()] = 8,
        [StringTable.GetText707()] = 8,
        [StringTable.GetText708()] = 8,
        [StringTable.GetText709()] = 8,
        [StringTable.GetText710()] = 8,
        [StringTable.GetText711()] = 8,
        [StringTable.GetText712()] = 8,
        [StringTable.GetText713()] = 4,
        [StringTable.GetText714()] = 10,
        [StringTable.GetText715()] = 10,
        [StringTable.GetText716()] = 10,
        [StringTable.GetText717()] = 10,
        [StringTable.GetText718()] = 10,
        [StringTable.GetText719()] = 10,
        [StringTable.GetText720()] = 16,
    };

    // Variable-length AIs with their maximum value length and whether they are numeric-only.
    private static readonly Dictionary<string, (int AiFieldLength, bool NumericOnly)> SpecialPrefixAis = new(StringComparer.Ordinal)
    {
        [StringTable.GetText573()] = (20, false),
        [StringTable.GetText721()] = (20, false),
        [StringTable.GetText722()] = (20, false),
        [StringTable.GetText723()] = (8,  true),
        [StringTable.GetText724()] = (8,  true),
        [StringTable.GetText725()] = (30, false),
        [StringTable.GetText726()] = (30, false),
        [StringTable.GetText727()] = (6,  true),
        [StringTable.GetText728()] = (20, false),
        [StringTable.GetText729()] = (30, false),
        [StringTable.GetText730()] = (30, false),
        [StringTable.GetText731()] = (30, false),
        [StringTable.GetText732()] = (20, false),
        [StringTable.GetText733()] = (30, false),
        [StringTable.GetText734()] = (30, false),
        [StringTable.GetText735()] = (30, false),
        [StringTable.GetText736()] = (20, false),
        [StringTable.GetText737()] = (12, false),
        [StringTable.GetText738()] = (30, false),
        [StringTable.GetText739()] = (30, false),
        [StringTable.GetText740()] = (18, true),
        [StringTable.GetText741()] = (25, false),
    };

    /// <summary>
    /// Callers must pass an AI of at least two characters, because the prefix is read with
    /// Substring(0, 2); ValidateElement checks this before calling.
    /// </summary>
    private static ScanFlags GetAiInfo(string ai)
    {
        string prefix = ai.Substring(0, 2);
        if (FixedLengthAis.TryGetValue(prefix, out int totalLength))
        {
            // The table length counts the AI digits, so the value gets the remainder: a total of
            // 16 with a 2-digit AI leaves 14 characters, while a total of 10 with a 4-digit AI
            // sharing that prefix leaves 6.
            int fieldLength = totalLength - ai.Length;
            // Only two fixed-length prefixes get a check digit; every other fixed entry returns
            // false here.
            bool needsCheckDigit = prefix == StringTable.GetText572() || prefix == StringTable.GetText702();
            return new ScanFlags(true, fieldLength, true, needsCheckDigit);
        }
        // This lookup uses the full AI, unlike the two-digit prefix used above, so a fixed-prefix
        // match always takes precedence.
        if (SpecialPrefixAis.TryGetValue(ai, out (int AiFieldLength, bool NumericOnly) special))
            return new ScanFlags(false, special.AiFieldLength, special.NumericOnly, false);
        return new ScanFlags(false, MaxVariableLength, false, false);
    }

    public static ScanFlags ValidateElement(Gs1Element element)
    {
        ArgumentNullException.ThrowIfNull(element.ApplicationIdentifier, StringTable.GetText679());
        ArgumentNullException.ThrowIfNull(element.Value, StringTable.GetText680());

        string ai = element.ApplicationIdentifier;
        string value = element.Value;

        // Rejects AIs that are not 2 to 4 ASCII digits. This must run before GetAiInfo, which
        // would throw on a shorter string.
        if (ai.Length is < 2 or > 4 || !ai.All(char.IsAsciiDigit))
            throw new BarcodeEncodingException(StringTable.GetString315() + ai + StringTable.GetText681());

        // Empty values are rejected up front, so the check-digit step below always has a last
        // character to split off.
        if (value.Length == 0)
            throw new BarcodeEncodingException(StringTable.GetText682() + ai + StringTable.GetText683());

        ScanFlags info = GetAiInfo(ai);
        // Fixed-length AIs need an exact match, while the next check only caps variable ones at
        // Count.
        if (info.IsActive && value.Length != info.Count)
            throw new BarcodeEncodingException($"{StringTable.GetText684()}{ai}{StringTable.GetText685()}{info.Count}{StringTable.GetText686()}{value.Length}{StringTable.GetText687()}" + StringTable.GetText688());
        if (!info.IsActive && value.Length > info.Count)
            throw new BarcodeEncodingException($"{StringTable.GetText682()}{ai}{StringTable.GetText689()}{value.Length}{StringTable.GetText690()}{StringTable.GetText691()}{info.Count}{StringTable.GetString4()}");

        if (info.IsLocked && !value.All(char.IsAsciiDigit))
            throw new BarcodeEncodingException($"{StringTable.GetText684()}{ai}{StringTable.GetText692()}{StringTable.GetString315()}{value}{StringTable.GetText693()}");

        foreach (char character in value)
        {
            // Allows only printable ASCII, codes 32 through 126, so control characters and
            // anything outside ASCII are refused.
            if (character is < (char)32 or > (char)126)
                throw new BarcodeEncodingException($"{StringTable.GetText682()}{ai}{StringTable.GetText694()}{StringTable.GetText695()}{((int)character).ToString(StringTable.GetString166())}{StringTable.GetText696()}" + StringTable.GetText697());
        }

        if (info.IsFinal)
        {
            // Every character except the last is the payload. The last character must equal the
            // digit that EanUpc.CalculateCheckDigit computes from the payload.
            string payload = value.Substring(0, value.Length - 1);
            char expected = EanUpc.CalculateCheckDigit(payload);
            if (expected != value[^1])
                throw new BarcodeEncodingException($"{StringTable.GetText698()}{value}{StringTable.GetText699()}{ai}{StringTable.GetText689()}{StringTable.GetText700()}{value[^1]}{StringTable.GetText701()}{expected}{StringTable.GetString46()}");
        }

        // The caller receives the same rules that were applied here.
        return info;
    }
}
