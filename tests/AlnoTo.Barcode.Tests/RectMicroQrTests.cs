/*
 * Tests the rectangular Micro QR encoder and reader against two symbols from a reference encoder
 * and by round trip. FromHex turns a compact text drawing into a [row, column] grid that Encode's
 * output is compared with and that TryDecode accepts. Text too long for any size must make Encode
 * throw QrEncodingException.
 */
using AlnoTo.Barcode;

namespace AlnoTo.Barcode.Tests;

public class RectMicroQrTests
{
    /// <summary>
    /// Rows are separated by '|' and hex groups by spaces; each hex digit gives four bits and only
    /// the first width bits of a row become modules, so a 27-module row written with seven digits
    /// drops its 28th bit.
    /// </summary>
    private static bool[,] FromHex(string rows, int width)
    {
        var lines = rows.Split('|');
        var m = new bool[lines.Length, width];
        for (int r = 0; r < lines.Length; r++)
        {
            var bits = string.Concat(lines[r].Split(' ').Select(h => Convert.ToString(Convert.ToInt32(h, 16), 2).PadLeft(h.Length * 4, '0')));
            for (int c = 0; c < width; c++) { m[r, c] = bits[c] == '1'; }
        }
        return m;
    }

    [Fact]
    public void EncoderMatchesReferenceSymbol()
    {
        // "12345" in R11x27 at level M, as a reference encoder draws it.
        var expected = FromHex("FE AA AA E|82 EA 70 A|BA 7D 48 A|BA 2F 00 8|BA 1A FE 6|82 68 0E C|FE 97 A7 E|00 DD EA 2|DA 82 36 A|B4 21 4A 2|EA AA AB E", 27);
        // Encode takes only the text, so for five digits it must choose the R11x27 size and level
        // M by itself to match.
        Assert.Equal(expected, RectMicroQr.Encode("12345"));
    }

    [Fact]
    public void ReaderReadsReferenceSymbol()
    {
        // "HELLO 123" in R13x43 at level H from a reference encoder.
        var symbol = FromHex("FE AA AE AA AA E|82 78 EB A2 A6 A|BA 87 DE EC 41 6|BA 12 20 A7 38 4|BA F7 F6 E4 01 6|82 E4 18 F1 4C 0|FE 24 87 11 D6 A|00 03 4B AC 7D 4|E3 58 6E 13 BB E|5D 86 3A D6 6E 2|C9 54 AF E4 4A A|B8 72 EB 43 5A 2|EA AA AE AA AB E", 43);
        Assert.True(RectMicroQrReader.TryDecode(symbol, out var text));
        Assert.Equal("HELLO 123", text);
    }

    [Theory]
    [InlineData("ABC")]
    [InlineData("1234567890123456789012345678901234567890")]
    [InlineData("The quick brown fox jumps over the lazy dog")]
    public void EncodedSymbolReadsBack(string text)
    {
        // Each text is read back from the encoder's own symbol: letters only, 40 digits, and a
        // mixed-case sentence with spaces.
        Assert.True(RectMicroQrReader.TryDecode(RectMicroQr.Encode(text), out var decoded));
        Assert.Equal(text, decoded);
    }

    [Fact]
    public void TextTooLongIsRefused()
    {
        // When 400 characters do not fit, Encode must throw QrEncodingException rather than return
        // a symbol.
        Assert.Throws<QrEncodingException>(() => RectMicroQr.Encode(new string('x', 400)));
    }
}
