/*
 * A command-line driver for the AlnoTo.Barcode library. The top-level statements pick a job by the
 * first argument, and the local functions below run round trips, describe symbols, and read and
 * write binary PGM images. Exit code 0 means success. Code 1 means a caught error, a failed read
 * or no barcode found, and code 2 means a usage error or an unknown job. The listed encoder,
 * parsing and file exception types are caught in one place and printed as type name and message.
 */
using System.Text;
using AlnoTo.Barcode;

// Runs the jobs of AlnoTo.Barcode on text or a file named on the command line:
//   encode NAME TEXT [OUT.pgm]   encode TEXT in symbology NAME, print the modules, optionally write a gray image
//   roundtrip NAME TEXT          encode TEXT, then read it back from the module data with the part's own reader
//   scan IMAGE.pgm               find and decode every barcode in a gray image (binary PGM)
//   postal NAME TEXT             POSTNET, PLANET, RM4SCC or KIX bar states
//   gs1 AI=VALUE...              check the GS1 element strings and encode them as GS1-128
//   swissqr IBAN                 tell whether an IBAN is a QR-IBAN
if (args.Length < 2)
{
    // Fewer than two arguments cannot name both a job and its input, so the usage line goes to
    // standard error.
    Console.Error.WriteLine("usage: encode NAME TEXT [OUT.pgm] | roundtrip NAME TEXT | scan IMAGE.pgm | postal NAME TEXT | gs1 AI=VALUE... | swissqr IBAN");
    return 2;
}

try
{
    switch (args[0])
    {
        case "encode":
        {
            // DotCode and Han Xin have no entry in the symbology list, so they are encoded directly.
            var symbol = args[1].ToLowerInvariant() switch
            {
                "dotcode" => BarcodeSymbol.FromDataMatrix(DotCode.Encode(args[2])),
                "hanxin" => BarcodeSymbol.FromDataMatrix(HanXin.Encode(args[2])),
                _ => BarcodeSource.Create(
                    BarcodeSymbologyNames.Parse(args[1]) ?? throw new ArgumentException($"unknown symbology '{args[1]}'"),
                    args[2]).Encode(barHeightModules: 10),
            };
            Console.WriteLine($"{args[1]}: {symbol.Width} x {symbol.Height} modules, quiet zone {symbol.QuietZoneModules}");
            // The module grid is printed as # for dark and . for light only when it fits within
            // 200 by 80 modules, so large symbols print just the size line.
            if (symbol.Width <= 200 && symbol.Height <= 80)
            {
                for (int y = 0; y < symbol.Height; y++)
                {
                    var line = new StringBuilder();
                    for (int x = 0; x < symbol.Width; x++) { line.Append(symbol.IsDark(x, y) ? '#' : '.'); }
                    Console.WriteLine(line);
                }
            }
            // An optional fourth argument is the output path, and each module becomes a 4 by 4
            // pixel block.
            if (args.Length > 3)
            {
                WritePgm(args[3], symbol, scale: 4);
                Console.WriteLine($"written {args[3]}");
            }
            break;
        }
        case "roundtrip":
        {
            var (encoded, decoded) = RoundTrip(args[1].ToLowerInvariant(), args[2]);
            Console.WriteLine($"encoded: {encoded}");
            Console.WriteLine(decoded is null ? "decoded: (not read)" : $"decoded: {decoded}");
            // A failed read gives exit code 1, so a round trip can be checked by its exit code
            // alone.
            return decoded is null ? 1 : 0;
        }
        case "scan":
        {
            var (gray, width, height) = ReadPgm(args[1]);
            var results = BarcodeScanner.ScanAll(gray, width, height);
            foreach (var r in results) { Console.WriteLine($"{r.Symbology}: {r.Text}"); }
            // An image with no barcode prints a message and exits with 1.
            if (results.Count == 0) { Console.WriteLine("no barcode found"); return 1; }
            break;
        }
        case "postal":
        {
            IReadOnlyList<PostalBarState> bars = args[1].ToLowerInvariant() switch
            {
                "postnet" => PostalBarcodes.EncodePostnet(args[2]),
                "planet" => PostalBarcodes.EncodePlanet(args[2]),
                "rm4scc" => PostalBarcodes.EncodeRm4scc(args[2]),
                "kix" => PostalBarcodes.EncodeKix(args[2]),
                _ => throw new ArgumentException($"unknown postal code '{args[1]}'"),
            };
            // Each bar state is printed as one letter: F for full, A for ascender, D for descender
            // and T for any other state.
            Console.WriteLine(string.Concat(bars.Select(b => b switch
            {
                PostalBarState.Full => 'F',
                PostalBarState.Ascender => 'A',
                PostalBarState.Descender => 'D',
                _ => 'T',
            })));
            break;
        }
        case "gs1":
        {
            // Each argument is split at its first equals sign only, so 01=12=3 gives the
            // identifier 01 and the value 12=3.
            var elements = args.Skip(1).Select(a => a.Split('=', 2)).Select(p => new Gs1Element(p[0], p[1])).ToArray();
            var symbol = Gs1_128.Encode(elements);
            Console.WriteLine($"GS1-128: {symbol.Text}, {symbol.WidthInModules} modules");
            break;
        }
        case "swissqr":
            Console.WriteLine(SwissQrCode.IsQrIban(args[1]) ? "QR-IBAN" : "not a QR-IBAN");
            break;
        default:
            Console.Error.WriteLine($"unknown job '{args[0]}'");
            return 2;
    }
}
catch (Exception ex) when (ex is BarcodeEncodingException or QrEncodingException or ArgumentException or NotSupportedException or FormatException or IOException or InvalidDataException or NullReferenceException or TypeInitializationException)
{
    Console.Error.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    return 1;
}
return 0;

static (string Encoded, string? Decoded) RoundTrip(string name, string text)
{
    // Every case except pharmacode ignores the Boolean from TryDecode and returns whatever the
    // reader left in result. The caller treats null as not read.
    string? result = null;
    switch (name)
    {
        case "code39": { var s = Code39.Encode(text); Code39Reader.TryDecode(s.Modules, out result); return (Describe(s), result); }
        case "code93": { var s = Code93.Encode(text); Code93Reader.TryDecode(s.Modules, out result); return (Describe(s), result); }
        case "codabar": { var s = Codabar.Encode(text); CodabarReader.TryDecode(s.Modules, out result); return (Describe(s), result); }
        case "itf": { var s = InterleavedTwoOfFive.Encode(text); ItfReader.TryDecode(s.Modules, out result); return (Describe(s), result); }
        case "msi": { var s = Msi.Encode(text); MsiReader.TryDecode(s.Modules, out result); return (Describe(s), result); }
        case "pharmacode":
        {
            // Pharmacode encodes a number, so the text is parsed as an int. A non-numeric text
            // throws FormatException, which the top-level catch reports.
            var s = Pharmacode.Encode(int.Parse(text));
            return (Describe(s), PharmacodeReader.TryDecode(s.Modules, out int value) ? value.ToString() : null);
        }
        // ean13 checks the row decoder on an array copy of the modules, while ean13reader checks
        // EanReader on the same kind of symbol.
        case "ean13": { var s = EanUpc.EncodeEan13(text); EanRowDecoder.TryDecode(s.Modules.ToArray(), out result); return (Describe(s), result); }
        case "ean13reader": { var s = EanUpc.EncodeEan13(text); EanReader.TryDecode(s.Modules, out result); return (Describe(s), result); }
        case "code128": { var s = Code128.Encode(text); Code128Reader.TryDecode(s.Modules, out result); return (Describe(s), result); }
        case "databar": { var s = Gs1DataBar.EncodeOmnidirectional(text); Gs1DataBarReader.TryDecodeOmnidirectional(s.Modules, out result); return (Describe(s), result); }
        case "databarlimited": { var s = Gs1DataBar.EncodeLimited(text); Gs1DataBarReader.TryDecodeLimited(s.Modules, out result); return (Describe(s), result); }
        case "databarstacked": { var m = Gs1DataBar.EncodeStacked(text); Gs1DataBarReader.TryDecodeStacked(m, out result); return (Size(m), result); }
        case "qr":
        {
            var q = QrCodeEncoder.Encode(text);
            // The QR reader takes a bool grid, so the symbol is copied module by module with x as
            // the first index.
            var m = new bool[q.Size, q.Size];
            for (int x = 0; x < q.Size; x++) { for (int y = 0; y < q.Size; y++) { m[x, y] = q.IsDark(x, y); } }
            QrCodeReader.TryDecode(m, out result);
            return ($"version {q.Version}, level {q.ErrorCorrectionLevel}, mask {q.Mask}, {q.Size} x {q.Size}", result);
        }
        case "microqr": { var m = MicroQr.Encode(text, MicroQrErrorLevel.L); MicroQrReader.TryDecode(m, out result); return (Size(m), result); }
        case "rmqr": { var m = RectMicroQr.Encode(text); RectMicroQrReader.TryDecode(m, out result); return (Size(m), result); }
        case "datamatrix": { var m = DataMatrix.Encode(text); DataMatrixReader.TryDecode(m, out result); return (Size(m), result); }
        case "aztec": { var m = Aztec.EncodeMatrix(text); AztecReader.TryDecode(m, out result); return (Size(m), result); }
        case "pdf417":
        {
            var p = Pdf417Encoder.Encode(text);
            Pdf417Reader.TryDecode(p.ToModules(), out result);
            return ($"{p.Rows} rows x {p.Columns} columns, level {p.ErrorCorrectionLevel}", result);
        }
        // An unknown name throws ArgumentException, which the top-level catch turns into exit code
        // 1.
        default: throw new ArgumentException($"no round trip for '{name}'");
    }
}

// Describe shows the module width of a linear symbol together with its given text and its encoded
// characters.
static string Describe(LinearBarcodeSymbol s) => $"{s.WidthInModules} modules, text '{s.Text}', encoded '{s.EncodedCharacters}'";

static string Size(bool[,] m) => $"{m.GetLength(0)} x {m.GetLength(1)} modules";

static void WritePgm(string path, BarcodeSymbol symbol, int scale)
{
    // The margin is the quiet zone plus two more modules on each side. For example, a 95 by 10
    // symbol with quiet zone 10 at scale 4 gives q = 12 and an image of 476 by 136 pixels.
    int q = symbol.QuietZoneModules + 2;
    int w = (symbol.Width + 2 * q) * scale;
    int h = (symbol.Height + 2 * q) * scale;
    var pixels = new byte[w * h];
    for (int y = 0; y < h; y++)
    {
        for (int x = 0; x < w; x++)
        {
            // Each pixel maps back to a module by integer division. Pixels in the margin fall
            // outside the symbol and stay white (255), while dark modules become 0.
            int mx = x / scale - q, my = y / scale - q;
            bool dark = mx >= 0 && my >= 0 && mx < symbol.Width && my < symbol.Height && symbol.IsDark(mx, my);
            pixels[y * w + x] = dark ? (byte)0 : (byte)255;
        }
    }
    using var f = File.Create(path);
    // The header holds the binary PGM magic P5, then the width and height, then the maximum gray
    // 255. One byte per pixel follows, row by row.
    f.Write(Encoding.ASCII.GetBytes($"P5\n{w} {h}\n255\n"));
    f.Write(pixels);
}

static (byte[] Gray, int Width, int Height) ReadPgm(string path)
{
    byte[] data = File.ReadAllBytes(path);
    int pos = 0;
    // Token skips whitespace and # comments up to the line end, then returns the next run of
    // non-whitespace bytes as ASCII.
    string Token()
    {
        while (pos < data.Length && (char.IsWhiteSpace((char)data[pos]) || data[pos] == '#'))
        {
            if (data[pos] == '#') { while (pos < data.Length && data[pos] != '\n') { pos++; } }
            else { pos++; }
        }
        int start = pos;
        while (pos < data.Length && !char.IsWhiteSpace((char)data[pos])) { pos++; }
        return Encoding.ASCII.GetString(data, start, pos - start);
    }
    if (Token() != "P5") { throw new InvalidDataException("only binary PGM (P5) images are read"); }
    int width = int.Parse(Token()), height = int.Parse(Token()), max = int.Parse(Token());
    // A single whitespace byte separates the maximum value from the pixel data, so it is skipped
    // directly. Calling Token here would also swallow pixel bytes that happen to look like
    // whitespace or #.
    pos++;
    // A maximum above 255 means two bytes per sample, which this reader does not handle.
    if (max > 255) { throw new InvalidDataException("only 8-bit PGM images are read"); }
    // Exactly width times height bytes are copied. A file shorter than that throws
    // ArgumentOutOfRangeException, which the catch filter accepts as an ArgumentException.
    return (data.AsSpan(pos, width * height).ToArray(), width, height);
}
