namespace AlnoTo.Barcode;

/// <summary>
/// Interleaved 2 of 5 (ITF) encoder, plus the variants that ride on it
/// (ITF-14, NVE-18, Identcode, Leitcode). ANSI MH10.8.2 / ISO/IEC 16388.
/// </summary>
/// <remarks>
/// Widths are expressed in units of the narrow-bar / narrow-space. Narrow = 1, wide = 3.
/// Each symbol character is five bars interleaved with five spaces, the digit pair
/// being packed across those ten positions: even-indexed digits are encoded as
/// the bars, odd-indexed digits are encoded as the spaces.
/// </remarks>
public static class InterleavedTwoOfFive
{
    private const int Narrow = 1;
    private const int Wide = 3;

    /// <summary>
    /// Digit-to-pattern table: <c>true</c> = wide element, <c>false</c> = narrow element.
    /// </summary>
    internal static readonly bool[][] DigitEncodingPatterns = new[]
    {
        new[] { false, false, true, true, false },  // 0
        new[] { true, false, false, false, true },  // 1
        new[] { false, true, false, false, true },  // 2
        new[] { true, true, false, false, false },  // 3
        new[] { false, false, true, false, true },  // 4
        new[] { true, false, true, false, false },  // 5
        new[] { false, true, true, false, false },  // 6
        new[] { false, false, false, true, true },  // 7
        new[] { true, false, false, true, false },  // 8
        new[] { false, true, false, true, false },  // 9
    };

    /// <summary>
    /// Encodes a digit string to Interleaved 2 of 5 using MH10.8.2 framing — accepts an
    /// even quantity of digits, splits each pair into bar/space pattern across the
    /// interleaved five-five symbol pair. No check digit is added.
    /// </summary>
    public static LinearBarcodeSymbol Encode(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        // Each symbol character carries a pair of digits, so an odd count is rejected rather than
        // padded.
        if (digits.Length == 0 || digits.Length % 2 != 0)
            throw new BarcodeEncodingException("Interleaved 2 of 5 requires a non-empty even number of digits.");
        // Must run before the table lookups below, which index by digit - '0' and would go out of
        // range on any other character.
        EnsureDigits(digits);

        // Total width is 9 + 18 per pair: start 4, each pair 9 bar units and 9 space units (every
        // pattern has exactly two wide elements), stop 5. Fourteen digits give 7 pairs and 135
        // modules.
        var modules = new List<bool>();
        // MH10.8.2 start pattern: narrow-bar, narrow-space, narrow-bar, narrow-space
        Append(modules, true, Narrow);
        Append(modules, false, Narrow);
        Append(modules, true, Narrow);
        Append(modules, false, Narrow);

        for (int i = 0; i < digits.Length; i += 2)
        {
            // The first digit of a pair sets the five bar widths and the second the five space
            // widths, emitted bar then space.
            bool[] bars = DigitEncodingPatterns[digits[i] - '0'];
            bool[] spaces = DigitEncodingPatterns[digits[i + 1] - '0'];
            for (int k = 0; k < 5; k++)
            {
                Append(modules, true, bars[k] ? Wide : Narrow);
                Append(modules, false, spaces[k] ? Wide : Narrow);
            }
        }

        // MH10.8.2 stop pattern: wide-bar, narrow-space, narrow-bar
        Append(modules, true, Wide);
        Append(modules, false, Narrow);
        Append(modules, true, Narrow);

        // All false because ITF draws no extended bars; the array still has to match the module
        // count.
        var ext = new bool[modules.Count];
        // Ten-module quiet zone on each side and no caption segments; the digits appear only as
        // Text.
        return new LinearBarcodeSymbol(modules.ToArray(), ext, 10, 10, digits, digits, Array.Empty<BarcodeTextSegment>());
    }

    /// <summary>
    /// Validates that <paramref name="digits"/> is exactly 13 or 14 ASCII digits (EAN-13 / ITF-14),
    /// computes the EAN.UCC modulo-10 check digit when only 13 are supplied, and returns the 14-digit
    /// canonical form. Use this when you need the normalised text before encoding.
    /// </summary>
    /// <exception cref="BarcodeEncodingException"><paramref name="digits"/> has the wrong length, contains a non-digit, or has an explicit check digit that does not match.</exception>
    public static string NormaliseItf14(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        // Digits are checked before length, so a non-digit reports that error whatever the length.
        EnsureDigits(digits);
        if (digits.Length == 13)
        {
            return digits + EanUpc.CalculateCheckDigit(digits);
        }

        if (digits.Length == 14)
        {
            // The check is computed over the first 13 digits only and compared with the 14th.
            char expected = EanUpc.CalculateCheckDigit(digits[..13]);
            if (digits[13] != expected)
                throw new BarcodeEncodingException(
                    $"Last digit does not equal the EAN.UCC check digit ('{expected}') for the first 13.");
            return digits;
        }

        throw new BarcodeEncodingException("ITF-14 requires exactly 13 (auto-checksummed) or 14 (verified) digits.");
    }

    /// <summary>Encodes an ITF-14 symbol via <see cref="NormaliseItf14"/> + <see cref="Encode"/>.</summary>
    public static LinearBarcodeSymbol EncodeItf14(string digits) => Encode(NormaliseItf14(digits));

    /// <summary>
    /// Encodes a 14-digit payload with the EAN.UCC check digit: 13 digits get the check digit
    /// appended, 14 digits have it verified.
    /// </summary>
    public static LinearBarcodeSymbol EncodeEan14(string digits)
        => Encode(EnsureCheckDigit(digits, validLengths: 14));

    /// <summary>
    /// Encodes an 18-digit NVE with the EAN.UCC check digit: 17 digits get the check digit
    /// appended, 18 digits have it verified.
    /// </summary>
    public static LinearBarcodeSymbol EncodeNve18(string digits)
        => Encode(EnsureCheckDigit(digits, validLengths: 18));

    /// <summary>
    /// Deutsche Post Leitcode — 14 digits with the Deutsche Post check digit.
    /// </summary>
    public static LinearBarcodeSymbol EncodeLeitcode(string digits)
        => Encode(AppendDeutschePostCheckDigit(digits, 14));

    /// <summary>
    /// Deutsche Post Identcode — 12 digits with the Deutsche Post check digit.
    /// </summary>
    public static LinearBarcodeSymbol EncodeIdentcode(string digits)
        => Encode(AppendDeutschePostCheckDigit(digits, 12));

    /// <summary>Deutsche Post check-digit computation (weights 4 and 9, modulo 10).</summary>
    public static char DeutschePostCheckDigit(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        // Any length is accepted; an empty string sums to 0 and yields '0'.
        EnsureDigits(digits);
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            // Weight 4 at even positions counted from the left (the first digit included), 9 at
            // odd ones.
            int position = i % 2 == 0 ? 4 : 9;
            sum += (digits[i] - '0') * position;
        }
        // Example: "12" gives 1·4 + 2·9 = 22, so the check is (10 - 2) % 10 = 8. The outer % 10
        // turns a sum ending in 0 into '0' instead of 10.
        return (char)('0' + ((10 - (sum % 10)) % 10));
    }

    private static string AppendDeutschePostCheckDigit(string value, int length)
    {
        ArgumentNullException.ThrowIfNull(value);
        EnsureDigits(value);
        // Leitcode (13 + 1) and Identcode (11 + 1) both end on an even count, which Encode
        // requires.
        if (value.Length == length - 1)
            return value + DeutschePostCheckDigit(value);
        if (value.Length == length)
        {
            // Only the last character is dropped; the check is recomputed from the body and the
            // input is returned unchanged.
            string body = value[..^1];
            char expected = DeutschePostCheckDigit(body);
            if (value[^1] != expected)
                throw new BarcodeEncodingException(
                    $"Last digit ('{value[^1]}') does not equal the check digit ('{expected}').");
            return value;
        }
        throw new BarcodeEncodingException($"Expected {length - 1} or {length} digits for this Interleaved 2 of 5 encoder.");
    }

    /// <summary>
    /// Same length rule as AppendDeutschePostCheckDigit, but with the EAN.UCC check digit.
    /// </summary>
    private static string EnsureCheckDigit(string value, int validLengths)
    {
        ArgumentNullException.ThrowIfNull(value);
        EnsureDigits(value);
        if (value.Length == validLengths - 1)
            return value + EanUpc.CalculateCheckDigit(value);
        if (value.Length == validLengths)
        {
            char expected = EanUpc.CalculateCheckDigit(value[..^1]);
            if (value[^1] != expected)
                throw new BarcodeEncodingException(
                    $"Last digit ('{value[^1]}') does not equal the check digit ('{expected}').");
            return value;
        }
        throw new BarcodeEncodingException(
            $"Expected {validLengths - 1} or {validLengths} digits for this Interleaved 2 of 5 encoder.");
    }

    private static void Append(List<bool> modules, bool color, int width)
    {
        for (int i = 0; i < width; i++)
            modules.Add(color);
    }

    private static void EnsureDigits(string input)
    {
        foreach (char c in input)
            if (c is < '0' or > '9')
                throw new BarcodeEncodingException("Interleaved 2 of 5 supports only digits 0-9.");
    }
}
