namespace AlnoTo.Barcode;

/// <summary>
/// Health Industry Bar Code (HIBC) licence-number helpers built on <see cref="Code39"/> and
/// <see cref="Code128"/>.
/// </summary>
public static class Hibc
{
    /// <summary>
    /// A character's position in this string is its value in the modulo-43 sum, so the order must
    /// not change.
    /// </summary>
    private const string Alphabet =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    /// <summary>
    /// Formats a payload with the HIBC rules: a leading <c>+</c>, the upper-cased payload, and the
    /// modulo-43 check character from the Code 39 repertoire.
    /// For example <c>SUP2586</c> becomes <c>+SUP2586G</c>.
    /// </summary>
    /// <param name="data">The licence / supplier identifier to format.</param>
    /// <returns>The HIBC-formatted payload, including leading <c>+</c> and trailing check character.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="BarcodeEncodingException"><paramref name="data"/> is empty or contains a character
    /// outside the 43-character set.</exception>
    public static string FormatLic(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
            throw new BarcodeEncodingException("HIBC data cannot be empty.");

        // Upper-casing first lets lower-case letters pass the alphabet lookup.
        string upper = data.ToUpperInvariant();
        string withPrefix = "+" + upper;

        // The leading '+' is part of the sum (value 41), so the check character covers it too.
        int value = 0;
        foreach (char c in withPrefix)
        {
            int idx = Alphabet.IndexOf(c, StringComparison.Ordinal);
            if (idx < 0)
                throw new BarcodeEncodingException($"HIBC only supports Code 39 digits; '{c}' is not in the 43-character Code 39 set.");
            value += idx;
        }

        // The sum is never negative, so value % 43 always indexes one of the 43 characters.
        char check = Alphabet[value % 43];
        return withPrefix + check;
    }

    /// <summary>
    /// Encodes a payload as Code 39 after formatting it through <see cref="FormatLic"/>.
    /// </summary>
    public static LinearBarcodeSymbol EncodeCode39(string data)
        => Code39.Encode(FormatLic(data), null);

    /// <summary>
    /// Encodes a payload as Code 128 after formatting it through <see cref="FormatLic"/>.
    /// </summary>
    public static LinearBarcodeSymbol EncodeCode128(string data)
        => Code128.Encode(FormatLic(data), null);
}
