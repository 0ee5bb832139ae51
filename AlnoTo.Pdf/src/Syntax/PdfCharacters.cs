namespace AlnoTo.Pdf.Syntax;

/// <summary>PDF-Zeichenklassen vom Tokenizer.</summary>
public static class PdfCharacters
{
    /// <summary>PDF-Zeichenprueftechnik steht bereit.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <returns>true bei Erfolg sonst false.</returns>
    public static bool IsWhitespace(byte value) => value is 0 or 9 or 10 or 12 or 13 or 32;

    /// <summary>PDF-Zeichen-Delimiter-Technik steht bereit.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <returns>true bei Erfolg sonst false.</returns>
    public static bool IsDelimiter(byte value)
    {
        // These are the same ten bytes as the writer's delimiter set, and names escape exactly
        // these.
        return value is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';
    }

    /// <summary>PDF-Zeichen-Regulaeroperation steht bereit.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <returns>true bei Erfolg sonst false.</returns>
    public static bool IsRegular(byte value) => !IsWhitespace(value) && !IsDelimiter(value);

    /// <summary>PDF-Zeichen-Hexadezimal-Wert steht bereit.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <returns>Technischer Wert.</returns>
    public static int HexValue(byte value)
    {
        // Returns 0..15 for a hex digit in either case and -1 for anything else, for example 'B'
        // gives 11 and 'g' gives -1.
        return value switch
        {
            >= (byte)'0' and <= (byte)'9' => value - '0',
            >= (byte)'a' and <= (byte)'f' => value - 'a' + 10,
            >= (byte)'A' and <= (byte)'F' => value - 'A' + 10,
            _ => -1,
        };
    }
}
