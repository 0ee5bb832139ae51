/*
 * Round-trip tests for the two-dimensional symbologies: each encodes text, hands the module grid
 * to the matching reader and expects the same text back. QR, Micro QR, Data Matrix, Aztec and
 * PDF417 are covered. Other cases pin capacity limits and check that overlong input raises the
 * encoder's exception. One compares a Micro QR symbol bit by bit with a reference drawing. Others
 * render symbols into 8-bit grayscale buffers for the pixel readers and the scanner. QR grids
 * reach the reader through ToArray as [x, y], while Micro QR grids are indexed [row, column].
 */
using AlnoTo.Barcode;

namespace AlnoTo.Barcode.Tests;

public class MatrixTests
{
    /// <summary>
    /// Copies the symbol into a plain grid indexed [x, y] through IsDark, the form
    /// QrCodeReader.TryDecode takes; tests can then flip modules in the copy without touching the
    /// symbol.
    /// </summary>
    private static bool[,] ToArray(QrModuleMatrix q)
    {
        var m = new bool[q.Size, q.Size];
        for (int x = 0; x < q.Size; x++)
        {
            for (int y = 0; y < q.Size; y++) { m[x, y] = q.IsDark(x, y); }
        }
        return m;
    }

    /// <summary>
    /// Each case round-trips text at one level; the last, a long mixed text at level H, cannot fit
    /// version 1 and forces a larger symbol.
    /// </summary>
    [Theory]
    [InlineData("HELLO WORLD", QrErrorCorrectionLevel.L)]
    [InlineData("0123456789012345678901234567890123456789", QrErrorCorrectionLevel.Q)]
    [InlineData("Quarterly figures, 2026: up 4.5 % on a year ago; see https://example.org/report?id=42 for the whole table of results.", QrErrorCorrectionLevel.H)]
    public void QrReadsBack(string text, QrErrorCorrectionLevel level)
    {
        var symbol = QrCodeEncoder.Encode(text, level);
        // Side length follows the QR rule 17 + 4 × version, e.g. 21 modules at version 1 and 25 at
        // version 2.
        Assert.Equal(17 + 4 * symbol.Version, symbol.Size);
        Assert.True(QrCodeReader.TryDecode(ToArray(symbol), out var decoded));
        Assert.Equal(text, decoded);
    }

    [Fact]
    public void QrVersionOneCapacityPerLevel()
    {
        // Version 1 holds 41 digits at level L and 17 at level H (ISO/IEC 18004, table 7).
        Assert.Equal(1, QrCodeEncoder.Encode(new string('7', 41), QrErrorCorrectionLevel.L).Version);
        // One digit past the limit must move the encoder up to version 2, so each pair checks that
        // it picks the smallest version that fits.
        Assert.Equal(2, QrCodeEncoder.Encode(new string('7', 42), QrErrorCorrectionLevel.L).Version);
        Assert.Equal(1, QrCodeEncoder.Encode(new string('7', 17), QrErrorCorrectionLevel.H).Version);
        Assert.Equal(2, QrCodeEncoder.Encode(new string('7', 18), QrErrorCorrectionLevel.H).Version);
    }

    [Fact]
    public void QrSurvivesDamagedModules()
    {
        // Level H gives the reader's error correction the most room to repair the flipped modules.
        var m = ToArray(QrCodeEncoder.Encode("DAMAGE TEST 123", QrErrorCorrectionLevel.H));
        // Inverts four modules in row 12, columns 12 to 15; every QR version is at least 21
        // modules wide, so all four lie inside the symbol.
        for (int x = 12; x < 16; x++) { m[x, 12] = !m[x, 12]; }
        Assert.True(QrCodeReader.TryDecode(m, out var decoded));
        Assert.Equal("DAMAGE TEST 123", decoded);
    }

    [Fact]
    public void QrTooLongIsRefused()
    {
        // 3000 bytes are more than any QR version holds even at level L, so no version fits and
        // Encode must throw QrEncodingException.
        Assert.Throws<QrEncodingException>(() => QrCodeEncoder.Encode(new string('x', 3000), QrErrorCorrectionLevel.H));
    }

    [Fact]
    public void QrStructuredAppendSplitsIntoSymbols()
    {
        // The 26 letters must be spread over exactly three symbols, each small enough for version
        // 1.
        var symbols = QrCodeEncoder.EncodeStructuredAppend("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 3);
        Assert.Equal(3, symbols.Count);
        Assert.All(symbols, s => Assert.Equal(1, s.Version));
    }

    /// <summary>
    /// Expected sizes follow the Micro QR rule 9 + 2 × version, so 11, 13, 15 and 17 are M1 to M4;
    /// 35 digits is the most M4 holds at level L.
    /// </summary>
    [Theory]
    [InlineData("12345", MicroQrErrorLevel.L, 11)]
    [InlineData("HELLO", MicroQrErrorLevel.M, 13)]
    [InlineData("Micro qr!", MicroQrErrorLevel.L, 15)]
    [InlineData("12345678901234567890123456789012345", MicroQrErrorLevel.L, 17)]
    public void MicroQrReadsBack(string text, MicroQrErrorLevel level, int size)
    {
        var m = MicroQr.Encode(text, level);
        // Only the first dimension is checked, as Micro QR symbols are square.
        Assert.Equal(size, m.GetLength(0));
        Assert.True(MicroQrReader.TryDecode(m, out var decoded));
        Assert.Equal(text, decoded);
    }

    [Fact]
    public void MicroQrM1MatchesReferenceSymbol()
    {
        // "12345" in M1 with mask 2, as a reference encoder draws it, one hex row per line.
        string[] rows = ["FE A", "82 C", "BA 8", "BA 0", "BA E", "82 6", "FE 8", "00 6", "CE 6", "51 8", "F0 6"];
        var m = MicroQr.Encode("12345", MicroQrErrorLevel.L);
        for (int r = 0; r < 11; r++)
        {
            // Each hex digit expands to four bits, so a row of two digits plus one digit gives 12
            // bits, of which only the first 11 are modules; the grid is compared as [row, column].
            var bits = string.Concat(rows[r].Split(' ').Select(h => Convert.ToString(Convert.ToInt32(h, 16), 2).PadLeft(h.Length * 4, '0')));
            for (int c = 0; c < 11; c++) { Assert.Equal(bits[c] == '1', m[r, c]); }
        }
    }

    [Fact]
    public void MicroQrTooLongIsRefused()
    {
        // 33 digits exceed the 30 that M4, the largest Micro QR size, holds at level M, so
        // encoding must fail.
        Assert.Throws<QrEncodingException>(() => MicroQr.Encode("123456789012345678901234567890123", MicroQrErrorLevel.M));
    }

    [Fact]
    public void DataMatrixReadsBack()
    {
        var m = DataMatrix.Encode("Data Matrix 2026");
        Assert.True(DataMatrixReader.TryDecode(m, out var decoded));
        Assert.Equal("Data Matrix 2026", decoded);
    }

    [Fact]
    public void AztecReadsBack()
    {
        var m = Aztec.EncodeMatrix("Aztec Code 42");
        Assert.True(AztecReader.TryDecode(m, out var decoded));
        Assert.Equal("Aztec Code 42", decoded);
    }

    /// <summary>
    /// These texts mix lowercase letters with punctuation such as @, |, ~ and a backslash, so the
    /// encoder must move between Aztec character modes and the reader must follow each change.
    /// </summary>
    [Theory]
    [InlineData("user@host")]
    [InlineData("a|b~c\\d")]
    public void AztecReadsBackMixedCharacters(string text)
    {
        var m = Aztec.EncodeMatrix(text);
        Assert.True(AztecReader.TryDecode(m, out var decoded));
        Assert.Equal(text, decoded);
    }

    [Theory]
    [InlineData("PDF417 test 1234567890")]
    [InlineData("a much longer PDF417 text that spreads over several rows and so uses all three clusters")]
    public void Pdf417ReadsBack(string text)
    {
        var symbol = Pdf417Encoder.Encode(text);
        // ToModules yields a grid indexed [column, row], one module row per PDF417 row.
        Assert.True(Pdf417Reader.TryDecode(symbol.ToModules(), out var decoded));
        Assert.Equal(text, decoded);
    }

    [Fact]
    public void Pdf417GridOverCodewordLimitIsRefused()
    {
        // 90 rows of 30 columns hold 2700 codewords; a PDF417 holds at most 928, and the length
        // codeword cannot count more.
        Assert.Throws<BarcodeEncodingException>(() =>
            Pdf417Encoder.Encode("HELLO WORLD", new Pdf417Options { Rows = 90, Columns = 30 }));
    }

    [Fact]
    public void Pdf417ReadsBackFromPixels()
    {
        var symbol = Pdf417Encoder.Encode("PIXEL PDF 417");
        var modules = symbol.ToModules();
        // Each module becomes a block 3 pixels wide and 9 tall inside a 20-pixel margin; module x
        // of row r covers pixels 20 + 3x to 22 + 3x across and 20 + 9r to 28 + 9r down.
        const int scale = 3, rowHeight = 9, margin = 20;
        int width = modules.GetLength(0) * scale + 2 * margin;
        int height = symbol.Rows * rowHeight + 2 * margin;
        // Starts fully white (255); only dark modules are painted black below, at index pixel y ×
        // width + pixel x.
        var gray = Enumerable.Repeat((byte)255, width * height).ToArray();
        for (int row = 0; row < symbol.Rows; row++)
        {
            for (int x = 0; x < modules.GetLength(0); x++)
            {
                if (!modules[x, row]) { continue; }
                for (int dy = 0; dy < rowHeight; dy++)
                {
                    for (int dx = 0; dx < scale; dx++) { gray[(margin + row * rowHeight + dy) * width + margin + x * scale + dx] = 0; }
                }
            }
        }

        Assert.True(Pdf417ImageReader.TryRead(gray, width, height, out var text));
        Assert.Equal("PIXEL PDF 417", text);
    }

    [Fact]
    public void ScannerFindsQrInImage()
    {
        var symbol = BarcodeSource.Create(BarcodeSymbology.Qr, "SCAN ME 2026").Encode();
        const int scale = 4;
        int q = symbol.QuietZoneModules;
        // The image includes the quiet zone of q light modules on each side; every pixel maps back
        // to module (x / scale − q, y / scale − q).
        int width = (symbol.Width + 2 * q) * scale, height = (symbol.Height + 2 * q) * scale;
        var gray = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int mx = x / scale - q, my = y / scale - q;
                // Pixels that map outside the symbol, the quiet zone included, stay light.
                bool dark = mx >= 0 && my >= 0 && mx < symbol.Width && my < symbol.Height && symbol.IsDark(mx, my);
                gray[y * width + x] = dark ? (byte)0 : (byte)255;
            }
        }

        var results = BarcodeScanner.ScanAll(gray, width, height);
        // Contains only requires one result carrying the text, whatever else the scan returns.
        Assert.Contains(results, r => r.Text == "SCAN ME 2026");
    }

    [Fact]
    public void SymbologyNamesMapToEncoders()
    {
        // The name is parsed in lowercase; five digits as Micro QR give 11 × 11, the M1 size also
        // seen in MicroQrReadsBack.
        Assert.Equal(BarcodeSymbology.MicroQr, BarcodeSymbologyNames.Parse("microqr"));
        var symbol = BarcodeSource.Create(BarcodeSymbology.MicroQr, "12345").Encode();
        Assert.Equal((11, 11), (symbol.Width, symbol.Height));
    }
}
