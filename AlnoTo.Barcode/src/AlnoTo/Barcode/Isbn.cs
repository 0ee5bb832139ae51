namespace AlnoTo.Barcode;

/// <summary>ISBN encoder — accepts ISBN-10 or ISBN-13.</summary>
/// <remarks>
/// Emits EAN-13 with the GS1 Bookland prefix <c>978</c> (or the rare <c>979</c>) and the
/// standard EAN-13 modulo-10 check digit. ISBN-10 input is converted to ISBN-13 by prefixing
/// <c>978</c>, recomputing the EAN-13 check, and re-emitting.
/// </remarks>
public static class Isbn
{
    /// <summary>
    /// Validates the input and emits the canonical ISBN-13 in <c>978</c>-prefixed form.
    /// ISBN-10 input is converted: prefix with <c>978</c>, drop the trailing ISBN-10 check,
    /// recompute the EAN-13 check.<br/>
    /// Recognised GS1 prefixes for pass-through ISBN-13: <c>978</c> (Bookland) and <c>979</c>
    /// (secondary Bookland, used for new ranges and special editions).
    /// </summary>
    public static string ToIsbn13(string isbn)
    {
        ArgumentNullException.ThrowIfNull(isbn);
        // Strips spaces and hyphens and upper-cases, so "0-306-40615-2" becomes "0306406152" and a
        // lower-case 'x' check becomes 'X'.
        string normalised = Normalise(isbn);

        if (normalised.Length == 10)
        {
            ValidateIsbn10CheckDigit(normalised);
            // The ISBN-10 check character (modulo 11, possibly 'X') is discarded; only the first
            // nine digits carry over.
            string thirteen = "978" + normalised[..9];
            return thirteen + EanUpc.CalculateCheckDigit(thirteen);
        }

        if (normalised.Length == 13)
        {
            // Needed because Normalise keeps letters; the 10-digit path validates its characters
            // in ValidateIsbn10CheckDigit instead.
            if (!IsAllDigits(normalised))
                throw new BarcodeEncodingException("ISBN-13 must consist of exactly 13 digits.");
            if (normalised != "978" && normalised != "979" && normalised[..3] != "978" && normalised[..3] != "979")
                throw new BarcodeEncodingException("ISBN-13 must begin with 978 or 979.");

            char expected = EanUpc.CalculateCheckDigit(normalised[..12]);
            if (normalised[12] != expected)
                throw new BarcodeEncodingException(
                    $"ISBN-13 check digit should be '{expected}'.");
            return normalised;
        }

        throw new BarcodeEncodingException("ISBN must be ISBN-10 (10 digits) or ISBN-13 (13 digits).");
    }

    /// <summary>Encodes an ISBN through EAN-13 with auto-conversion of ISBN-10 inputs.</summary>
    public static LinearBarcodeSymbol Encode(string isbn) => EanUpc.EncodeEan13(ToIsbn13(isbn));

    /// <summary>
    /// Builds the human-readable caption: <c>ISBN </c> followed by the canonical ISBN-13.
    /// Hyphenated or spaced input keeps its original segmentation; for ISBN-10 input the
    /// old check digit at the end of the last segment is replaced by the ISBN-13 check digit.
    /// </summary>
    public static string FormatCaption(string isbn)
    {
        ArgumentNullException.ThrowIfNull(isbn);
        // Runs first so invalid input throws before any caption formatting.
        string canonical = ToIsbn13(isbn);

        // Preserve hyphens from the original input if any were supplied.
        if (isbn.Contains('-') || isbn.Contains(' '))
        {
            // Spaces become hyphens so mixed separators split alike; RemoveEmptyEntries drops
            // doubled or leading separators.
            string[] parts = isbn.Replace(' ', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
            string normalised = Normalise(isbn);
            // A single segment (parts.Length < 2) falls through to the unsegmented canonical
            // caption.
            if (parts.Length >= 2 && normalised.Length == 10)
            {
                // Original ISBN-10 supplied with hyphens — reuse its segmentation with the
                // EAN-13 check digit in place of the last character of the last segment.
                string body = string.Join('-', parts[..^1]);
                if (parts[^1].Length > 1)
                    body += "-" + parts[^1][..^1];
                return $"ISBN 978-{body}-{canonical[12]}";
            }
            if (parts.Length >= 2 && normalised.Length == 13)
            {
                // Original hyphenated ISBN-13 — re-emit verbatim.
                return "ISBN " + string.Join('-', parts);
            }
        }

        return "ISBN " + canonical;
    }

    private static string Normalise(string isbn)
    {
        var sb = new System.Text.StringBuilder(isbn.Length);
        foreach (char c in isbn)
        {
            if (c is ' ' or '-')
                continue;
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    private static bool IsAllDigits(string s)
    {
        foreach (char c in s)
            if (c is < '0' or > '9')
                return false;
        return true;
    }

    private static void ValidateIsbn10CheckDigit(string isbn10)
    {
        // The weighted sum (weights 10 down to 1, a trailing 'X' counting as 10) must be
        // divisible by 11.
        int sum = 0;
        // Example: 0306406152 gives 0·10 + 3·9 + 0·8 + 6·7 + 4·6 + 0·5 + 6·4 + 1·3 + 5·2 + 2·1 =
        // 132 = 12·11, so it passes.
        for (int i = 0; i < 10; i++)
        {
            char c = isbn10[i];
            int v;
            // 'X' is accepted only at index 9; in any earlier position it is rejected.
            if (c is >= '0' and <= '9')
                v = c - '0';
            else if (c == 'X' && i == 9)
                v = 10;
            else
                throw new BarcodeEncodingException("ISBN-10 contains an invalid character.");

            sum += v * (10 - i);
        }
        if (sum % 11 != 0)
            throw new BarcodeEncodingException("ISBN-10 check digit failed verification.");
    }
}
