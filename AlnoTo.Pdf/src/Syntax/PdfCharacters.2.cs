namespace AlnoTo.Pdf.Syntax;

/// <summary>
/// Zeichenklassen nach PDF 32000-1:2008, Abschnitt 7.2.
/// </summary>
public static class PdfCharacters
{
    /// <summary>
    /// Gibt an, ob ein Byte ein Leerzeichen ist.
    /// </summary>
    public static bool IsWhitespace(byte value)
    {
        // These are the six whitespace bytes: NUL, tab, line feed, form feed, carriage return and
        // space.
        return value is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20;
    }

    /// <summary>
    /// Gibt an, ob ein Byte ein Begrenzungszeichen ist.
    /// </summary>
    public static bool IsDelimiter(byte value)
    {
        return value is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
            or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';
    }

    /// <summary>
    /// A run of regular bytes forms a single token.
    /// </summary>
    public static bool IsRegular(byte value)
    {
        return !IsWhitespace(value) && !IsDelimiter(value);
    }

    /// <summary>
    /// Liefert den Zahlenwert eines hexadezimalen Ziffernbyte oder -1.
    /// </summary>
    public static int HexValue(byte value)
    {
        // -1 lets callers detect a non-hex byte. For example, 'c' gives 12 and 'G' gives -1.
        return value switch
        {
            >= (byte)'0' and <= (byte)'9' => value - '0',
            >= (byte)'A' and <= (byte)'F' => value - 'A' + 10,
            >= (byte)'a' and <= (byte)'f' => value - 'a' + 10,
            _ => -1
        };
    }
}
