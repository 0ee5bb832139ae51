/*
 * Checks the GS1 DataBar encoders against reference module patterns, and also by reading their
 * output back with Gs1DataBarReader. Bits and HexBits turn both sides into strings of '0' and '1',
 * so a mismatch shows up as a string difference. The Omnidirectional, Limited and Stacked reads
 * return 14 digits: the given 13 plus the appended check digit. Inputs that must be refused have
 * to throw BarcodeEncodingException.
 */
using AlnoTo.Barcode;

namespace AlnoTo.Barcode.Tests;

public class DataBarTests
{
    private static string Bits(IEnumerable<bool> modules) => string.Concat(modules.Select(b => b ? '1' : '0'));

    /// <summary>
    /// Each hex group gives 4 bits per hex digit, left-padded with zeros. For example, "41" is 65,
    /// binary 1000001, which pads to 01000001. Twelve groups therefore give the 96 bits of the
    /// omnidirectional reference.
    /// </summary>
    private static string HexBits(string hex) =>
        string.Concat(hex.Split(' ').Select(h => Convert.ToString(Convert.ToInt32(h, 16), 2).PadLeft(h.Length * 4, '0')));

    [Fact]
    public void OmnidirectionalMatchesReferenceSymbol()
    {
        // GTIN 09501101530003 as a reference encoder draws it: 96 modules from the leading space.
        var symbol = Gs1DataBar.EncodeOmnidirectional("0950110153000");
        Assert.Equal(HexBits("41 41 47 F9 7B 5C 8D B1 7E 0C ED CD"), Bits(symbol.Modules));
        Assert.Equal("09501101530003", symbol.Text);
    }

    [Fact]
    public void LimitedMatchesReferenceSymbol()
    {
        var symbol = Gs1DataBar.EncodeLimited("09501101530003");
        // The ten reference bytes give 80 bits, and only the first 79 of them are the symbol.
        Assert.Equal(HexBits("58 67 B5 12 AE 94 8B 64 E7 40")[..79], Bits(symbol.Modules));
    }

    [Theory]
    [InlineData("0950110153000")]
    [InlineData("4495211134021")]
    [InlineData("9999999999999")]
    [InlineData("0000000000000")]
    public void OmnidirectionalReadsBack(string gtin13)
    {
        Assert.True(Gs1DataBarReader.TryDecodeOmnidirectional(Gs1DataBar.EncodeOmnidirectional(gtin13).Modules, out var gtin));
        // All zeros and all nines are the extreme 13-digit inputs, and the reader must return each
        // one with its check digit appended.
        Assert.Equal(gtin13 + EanUpc.CalculateCheckDigit(gtin13), gtin);
    }

    /// <summary>
    /// A leading 1 is accepted here, while a leading 2 is refused in the test below.
    /// </summary>
    [Theory]
    [InlineData("0950110153000")]
    [InlineData("1999999999999")]
    public void LimitedReadsBack(string gtin13)
    {
        Assert.True(Gs1DataBarReader.TryDecodeLimited(Gs1DataBar.EncodeLimited(gtin13).Modules, out var gtin));
        Assert.Equal(gtin13 + EanUpc.CalculateCheckDigit(gtin13), gtin);
    }

    [Fact]
    public void StackedReadsBack()
    {
        var matrix = Gs1DataBar.EncodeStacked("0950110153000");
        // The matrix is rows by columns, here 13 rows of 50 modules each.
        Assert.Equal((13, 50), (matrix.GetLength(0), matrix.GetLength(1)));
        Assert.True(Gs1DataBarReader.TryDecodeStacked(matrix, out var gtin));
        Assert.Equal("09501101530003", gtin);
    }

    /// <summary>
    /// The refused inputs are a leading 2, a 14-digit GTIN whose check digit should be 3 rather
    /// than 4, and 12 digits, which is one too few.
    /// </summary>
    [Theory]
    [InlineData("2950110153000")]
    [InlineData("09501101530004")]
    [InlineData("095011015300")]
    public void GtinDataBarLimitedCannotHoldIsRefused(string gtin)
    {
        Assert.Throws<BarcodeEncodingException>(() => Gs1DataBar.EncodeLimited(gtin));
    }

    [Theory]
    [InlineData("(91)12", "48 21 6F F0 B2 10 57 CB 8B C0 2B E1 74")]
    [InlineData("(99)abcdefghijklmnopqrstuvwxyz", "56 7E 6F F0 B0 29 16 FC EB C0 24 17 77 13 38 FC 2D 71 F7 08 2A F0 3B EE 5D B1 FA 3C 0A 0E C9 0D E8 BF 0E 4E 27 3D 9E 8C 02 DC E1 4E 83 AF 81 98 12 C8 47 A7 E0 A0 CD 90")]
    public void ExpandedMatchesReferenceSymbol(string data, string hex)
    {
        var symbol = Gs1DataBarExpanded.Encode(data);
        var bits = HexBits(hex);
        Assert.Equal(bits[..symbol.WidthInModules], Bits(symbol.Modules));
        // The reference is written in whole bytes, so every bit past the symbol width must be zero
        // padding.
        Assert.True(bits[symbol.WidthInModules..].All(b => b == '0'));
    }

    [Theory]
    [InlineData("(99)123456789012345678901234567890(10)ABCDEFGHIJKLMNOPQRST")]
    [InlineData("(21)ABC\u00e9")]
    [InlineData("91)12")]
    public void ExpandedRefusesWhatItCannotHold(string data)
    {
        // The refused cases are over-long data, a character outside ASCII, and an AI that lacks
        // its opening parenthesis.
        Assert.Throws<BarcodeEncodingException>(() => Gs1DataBarExpanded.Encode(System.Text.RegularExpressions.Regex.Unescape(data)));
    }
}
