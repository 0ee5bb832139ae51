using AlnoTo.Barcode;

namespace CharsetSupport;

/// <summary>
///     Object encapsulating functionality to identify valid characters.
/// </summary>
internal static class TextValidator
{
    /// <summary>
    /// This set includes the space, both the grave and acute accent marks, and the non-ASCII '£',
    /// '÷', '´' and '°'.
    /// </summary>
    private const string RareCharacters = " .,;:'+-/()?*[]{}|`´~\"!#%&<>÷=@_$£\\^°";
    /// <summary>
    /// Characters are tested one UTF-16 char at a time. Precomposed letters pass, but a base letter
    /// followed by a combining accent is rejected because the combining mark is not listed.
    /// </summary>
    private const string LanguageSpecificCharacters = "àáâäçèéêëìíîïñòóôöùúûüýßÀÁÂÄÇÈÉÊËÌÍÎÏÑÒÓÔÖÙÚÛÜÝ";

    /// <summary>
    ///     Verifies whether all characters in the string are in the valid character set.
    /// </summary>
    internal static bool IsValidText(string s)
    {
        // An empty string has no characters to reject, so it is valid.
        foreach (char c in s)
        {
            if (!IsAllowedCharacter(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    ///     Verifies whether the character is in the valid character set.
    /// </summary>
    internal static bool IsAllowedCharacter(char c) =>
        c is
            (>= 'A' and <= 'Z')
            or (>= 'a' and <= 'z')
            or (>= '0' and <= '9')
            || LanguageSpecificCharacters.Contains(c)
            || RareCharacters.Contains(c);

    /// <summary>
    /// Validates that all characters are permitted for the Swiss QR bill payload.
    /// </summary>
    internal static void RequireValidText(string value, string name)
    {
        // Stops at the first disallowed char and reports its UTF-16 offset. Each half of a
        // surrogate pair is rejected on its own.
        for (int index = 0; index < value.Length; index++)
        {
            if (!IsAllowedCharacter(value[index]))
            {
                throw new SwissQrBillException(FormattableString.Invariant(
                    $"The {name} contains a Unicode character that is not permitted by the Swiss QR bill character table. Offset: {index}. Character: '{value[index]}'. Unicode: U+{(int)value[index]:X4}."));
            }
        }
    }
}
