namespace CharsetSupport;

/// <summary>
/// Client-side checksum checks for the serialized Swiss QR Bill payment payload.
/// </summary>
internal static class ChecksumValidator
{
    /// <summary>
    /// Validates the standard IBAN MOD-97 checksum without accepting IBAN punctuation or lowercase letters.
    /// </summary>
    internal static bool IsValidIban(string value)
    {
        if (value.Length < 5)
        {
            return false;
        }

        int remainder = 0;
        for (int index = 0; index < value.Length; index++)
        {
            // Reading starts at index 4 and wraps around, so the first four chars are processed
            // last. For example, "AB12XYZ" is read as "XYZAB12".
            char character = value[(index + 4) % value.Length];
            if (character is >= '0' and <= '9')
            {
                remainder = ((remainder * 10) + character - '0') % 97;
            }
            else if (character is >= 'A' and <= 'Z')
            {
                // A letter expands to two digits (A = 10 through Z = 35), hence the multiplication
                // by 100. The remainder stays below 97, so the intermediate value never exceeds
                // 9735.
                remainder = ((remainder * 100) + character - 'A' + 10) % 97;
            }
            else
            {
                return false;
            }
        }

        // A valid account leaves a remainder of exactly 1.
        return remainder == 1;
    }

    // Modulo-10 recursive table.
    private static readonly int[] Table = [0, 9, 4, 6, 8, 2, 7, 1, 3, 5];

    /// <summary>
    /// Computes the modulo-10 recursive check digit for the given digits.
    /// </summary>
    internal static int ComputeCheckDigit(ReadOnlySpan<char> value)
    {
        int carry = 0;
        foreach (char digit in value)
        {
            // Precondition: only '0' to '9'. IsValidReference checks this before calling; other
            // chars can index outside the table.
            carry = Table[(carry + digit - '0') % 10];
        }

        // A final carry of 0 gives check digit 0, and a carry of 3 gives 7.
        return (10 - carry) % 10;
    }

    internal static bool IsValidReference(string value)
    {
        // A valid reference has 26 data digits and one trailing check digit.
        if (value.Length != 27)
        {
            return false;
        }

        foreach (char character in value)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        return ComputeCheckDigit(value.AsSpan(0, 26)) == (value[26] - '0');
    }
}
