/*
 * Round-trips the linear, EAN/UPC, pharmacode and postal encoders through their readers, and pins
 * check-digit rules and refused inputs to fixed cases. Each reader takes the encoder's module
 * sequence, one bool per module. It reports success through its return value and puts the decoded
 * text or number in an out parameter. The check-digit tests use worked inputs, so a change in
 * weighting or modulus fails at once.
 */
using AlnoTo.Barcode;

namespace AlnoTo.Barcode.Tests;

public class LinearTests
{
    [Theory]
    [InlineData("code39", "HELLO-39")]
    [InlineData("code93", "CODE 93")]
    [InlineData("codabar", "A40156B")]
    [InlineData("itf", "12345670")]
    [InlineData("msi", "1234567")]
    public void EncodedSymbolReadsBack(string symbology, string text)
    {
        string? decoded = null;
        // The default arm serves "msi", the only remaining case in the data.
        bool ok = symbology switch
        {
            "code39" => Code39Reader.TryDecode(Code39.Encode(text).Modules, out decoded),
            "code93" => Code93Reader.TryDecode(Code93.Encode(text).Modules, out decoded),
            "codabar" => CodabarReader.TryDecode(Codabar.Encode(text).Modules, out decoded),
            "itf" => ItfReader.TryDecode(InterleavedTwoOfFive.Encode(text).Modules, out decoded),
            _ => MsiReader.TryDecode(Msi.Encode(text).Modules, out decoded),
        };

        Assert.True(ok);
        // MSI carries its Mod-10 check digit in the symbol (1234567 gives 4).
        Assert.Equal(symbology == "msi" ? text + "4" : text, decoded);
    }

    [Fact]
    public void PharmacodeReadsBack()
    {
        var symbol = Pharmacode.Encode(1234);
        Assert.True(PharmacodeReader.TryDecode(symbol.Modules, out int value));
        Assert.Equal(1234, value);
    }

    [Theory]
    [InlineData("4006381333931")]
    [InlineData("9780306406157")]
    [InlineData("0012345678905")]
    public void Ean13ReadsBackFromItsRow(string ean)
    {
        // The encoder takes the first 12 digits and adds the check digit itself, so reading back
        // must reproduce all 13 given digits.
        var symbol = EanUpc.EncodeEan13(ean[..12]);
        var row = symbol.Modules.ToArray();
        Assert.True(EanRowDecoder.TryDecode(row, out var digits));
        Assert.Equal(ean, digits);
    }

    [Fact]
    public void Ean8ReadsBackFromItsRow()
    {
        // Seven digits go in and eight come out. 9638507, weighted 3,1,3,… from the right, sums to
        // 86, which gives check digit 4.
        var symbol = EanUpc.EncodeEan8("9638507");
        Assert.True(EanRowDecoder.TryDecode(symbol.Modules.ToArray(), out var digits));
        Assert.Equal("96385074", digits);
    }

    [Fact]
    public void Ean13RowWithWrongCheckDigitIsNotRead()
    {
        var modules = EanUpc.EncodeEan13("400638133393").Modules.ToArray();
        // The last right-hand digit (1, pattern space-space-bar-bar...) is swapped for the
        // pattern of digit 2 by moving one edge, so the check digit no longer fits.
        var good = EanRowDecoder.TryDecode(modules, out _);
        // The row ends with the 3-module end guard, so the last digit's 7 modules start 10 modules
        // from the end.
        int start = modules.Length - 3 - 7;
        var digit1 = new[] { true, true, false, false, true, true, false };
        var digit2 = new[] { true, true, false, true, true, false, false };
        Assert.Equal(digit1, modules[start..(start + 7)]);
        digit2.CopyTo(modules, start);
        Assert.True(good);
        Assert.False(EanRowDecoder.TryDecode(modules, out _));
    }

    /// <summary>
    /// Weights 3 and 1 alternate starting from the rightmost digit, and the check digit raises the
    /// sum to a multiple of 10.
    /// </summary>
    [Theory]
    [InlineData("400638133393", '1')]
    [InlineData("9638507", '4')]
    [InlineData("0950110153000", '3')]
    public void GtinCheckDigit(string digits, char check) => Assert.Equal(check, EanUpc.CalculateCheckDigit(digits));

    /// <summary>
    /// Weights 1 to 7 run from the left, and the result is the remainder mod 11. For 1234567 the
    /// sum is 1+4+9+16+25+36+49 = 140, and 140 mod 11 = 8.
    /// </summary>
    [Theory]
    [InlineData("1234567", 8)]
    [InlineData("0000000", 0)]
    public void PznCheckDigit(string digits, int check) => Assert.Equal(check, Pzn.CheckDigit(digits));

    // 2B gives K = 43 and 4Z gives C = 43, the first shift value, shown as 'a'.
    [Theory]
    [InlineData("2B", 'F', 'a')]
    [InlineData("4Z", 'a', 'V')]
    public void Code93CheckCharacters(string data, char c, char k)
        => Assert.Equal((c, k), Code93.CalculateCheckCharacters(data));

    [Fact]
    public void MsiMod10CheckDigit() => Assert.Equal('4', Msi.CalculateMod10CheckDigit("1234567"));

    [Fact]
    public void MsiLongNumberReadsBack()
    {
        // The 20 doubled digits make a number beyond the range of a long.
        const string text = "1234567890123456789012345678901234567890";
        // The reader returns the text plus its check digit, which is 2 here.
        Assert.True(MsiReader.TryDecode(Msi.Encode(text).Modules, out var decoded));
        Assert.Equal(text + "2", decoded);
    }

    // The old check digit X shares its group with 148410; only the X is replaced.
    [Fact]
    public void IsbnCaptionKeepsTheLastGroupOfAnIsbn10()
        => Assert.Equal("ISBN 978-3-16-148410-0", Isbn.FormatCaption("3-16-148410X"));

    [Fact]
    public void PznWithCheckDigitTenIsRefused()
    {
        // Weights 1 to 7 from the left: 2 in the fifth place gives 10, which has no check digit.
        Assert.Equal(10, Pzn.CheckDigit("0000200"));
        Assert.Throws<BarcodeEncodingException>(() => Pzn.Encode("0000200"));
    }

    /// <summary>
    /// Code 39 refuses lowercase letters, ITF accepts digits only, and MSI refuses the dash.
    /// </summary>
    [Theory]
    [InlineData("code39", "lower")]
    [InlineData("itf", "12A4")]
    [InlineData("msi", "12-3")]
    public void DataTheSymbologyCannotHoldIsRefused(string symbology, string text)
    {
        Assert.Throws<BarcodeEncodingException>(() => symbology switch
        {
            "code39" => Code39.Encode(text),
            "itf" => InterleavedTwoOfFive.Encode(text),
            _ => Msi.Encode(text),
        });
    }

    [Theory]
    [InlineData("postnet", "12345", "FTTTFFTTFTFTTFFTTFTTFTFTFTTFTFTF")]
    [InlineData("rm4scc", "SN34RD1A", "AFTFTFDTADTAFDTFAFTADTFADTDAFDADAADDAF")]
    public void PostalBarStates(string code, string data, string expected)
    {
        var bars = code == "postnet" ? PostalBarcodes.EncodePostnet(data) : PostalBarcodes.EncodeRm4scc(data);
        // Every state other than full, ascender and descender prints as T.
        var text = string.Concat(bars.Select(b => b switch
        {
            PostalBarState.Full => 'F',
            PostalBarState.Ascender => 'A',
            PostalBarState.Descender => 'D',
            _ => 'T',
        }));
        // PostNet gives 32 bars for five digits, and RM4SCC gives 38 bars for eight characters.
        Assert.Equal(expected, text);
    }

    [Fact]
    public void BarcodeSourceEncodesAPostalSymbologyAsPostalBars()
    {
        var symbol = BarcodeSource.Create(BarcodeSymbology.Postnet, "12345").Encode();
        // The symbol that BarcodeSource builds for PostNet must measure 63 wide by 9 high.
        Assert.Equal((63, 9), (symbol.Width, symbol.Height));
    }
}
