using System.Globalization;

namespace AlnoTo.Barcode;

/// <summary>EAN-13, UPC-A/E, EAN-8, EAN-5 and EAN-2 barcode encoders (GS1, no external bindings).</summary>
public static class EanUpc {
    // Left quiet zone for EAN-13, UPC-A and UPC-E: 11 modules (11X)
    public const int Ean13QuietZoneLeft = 11;
    // Total quiet zone right side for EAN-13: 7 modules (7X)
    public const int Ean13QuietZoneRight = 7;
    // EAN-8 quiet zone: 7X on each side
    public const int Ean8QuietZone = 7;

    // Left-hand odd parity (L) codes for digits 0..9
    private static readonly string[] LeftAOrCode = {
        "0001101","0011001","0010011","0111101","0100011",
        "0110001","0101111","0111011","0110111","0001011"
    };
    // Left-hand even parity (G) codes for digits 0..9
    private static readonly string[] LeftBOrCode = {
        "0100111","0110011","0011011","0100001","0011101",
        "0111001","0000101","0010001","0001001","0010111"
    };
    // Right-hand (R) codes for digits 0..9
    private static readonly string[] RightCode = {
        "1110010","1100110","1101100","1000010","1011100",
        "1001110","1010000","1000100","1001000","1110100"
    };
    // EAN-13 first digit → parity pattern: 'L'=Left-A, 'G'=Left-B
    private static readonly string[] FirstDigitParity = {
        "LLLLLL","LLGLGG","LLGGLG","LLGGGL","LGLLGG",
        "LGGLLG","LGGGLL","LGLGLG","LGLGGL","LGGLGL"
    };
    private const string GuardPattern = "101";
    private const string CenterGuardPattern = "01010";
    private const string UpcEStartGuardPattern = "101";
    private const string UpcEEndGuardPattern = "010101";
    // UPC-E parity pattern, selected by the check digit
    private static readonly string[] UpcEParity = {
        "EEEOOO","EEOEOO","EEOOEO","EEOOOE","EOEEOO",
        "EOOEEO","EOOOEE","EOEOEO","EOEOOE","EOOEOE"
    };
    // Supplementary (EAN-2/EAN-5) guard and separator patterns
    private const string SupplementStartGuardPattern = "1011";
    private const string SupplementSeparatorPattern = "01";
    // EAN-5 parity pattern, selected by the check digit
    private static readonly string[] Ean5CheckParityTable = {
        "GGLLL","GLGLL","GLLGL","GLLLG","LGGLL",
        "LLGGL","LLLGG","LGLGL","LGLLG","LLGLG"
    };
    // EAN-2 parity (based on value mod 4)
    private static readonly string[] Ean2Parity = {"LL","LG","GL","GG"};

    // ---- Public API ----

    /// <summary>
    /// Computes the GS1 check digit for the provided digit string (operates on all given digits,
    /// typically 12 for EAN-13, 7 for EAN-8, 11 for UPC-A).
    /// </summary>
    public static char CalculateCheckDigit(string digitsWithoutCheckDigit) {
        ArgumentNullException.ThrowIfNull(digitsWithoutCheckDigit);
        VerifyDigits(digitsWithoutCheckDigit);
        int sum = 0;
        for (int i = 0; i < digitsWithoutCheckDigit.Length; i++) {
            // Weights alternate from the rightmost digit, which always gets 3, so any length
            // works. For example, "123" gives 1*3 + 2*1 + 3*3 = 14, and the check digit is 6.
            int weight = (digitsWithoutCheckDigit.Length - 1 - i) % 2 == 0 ? 3 : 1;
            sum += (digitsWithoutCheckDigit[i] - '0') * weight;
        }
        // The outer modulo turns a sum that is a multiple of 10 into check digit 0 instead of 10.
        int check = (10 - (sum % 10)) % 10;
        return (char)('0' + check);
    }

    /// <summary>Encodes an EAN-13 symbol (from 12 or 13 digits).</summary>
    public static LinearBarcodeSymbol EncodeEan13(string digits) {
        ArgumentNullException.ThrowIfNull(digits);
        // Twelve digits get a check digit appended. Thirteen digits must already end in the
        // matching check digit.
        string d = NormalizeWithCheck(digits, 13, "EAN-13");
        return BuildEanUpcA(d, isUpcA: false);
    }

    /// <summary>Encodes an EAN-8 symbol (from 7 or 8 digits).</summary>
    public static LinearBarcodeSymbol EncodeEan8(string digits) {
        ArgumentNullException.ThrowIfNull(digits);
        string d = NormalizeWithCheck(digits, 8, "EAN-8");
        // 67 modules are 3 start, 4x7 left, 5 center, 4x7 right and 3 stop.
        var modules = new List<bool>(67);
        var isData = new List<bool>(67);
        // AddModules sets the flag list to true and AddDigit sets it to false, so guard modules
        // are the ones marked true.
        AddModules(modules, isData, "101");           // start 3
        for (int i = 0; i < 4; i++) {
            AddDigit(modules, isData, LeftAOrCode[d[i] - '0']); // L-code
        }
        AddModules(modules, isData, "01010");         // center 5
        for (int i = 4; i < 8; i++) {
            AddDigit(modules, isData, RightCode[d[i] - '0']);   // R-code
        }
        AddModules(modules, isData, "101");           // stop 3
        var segments = new List<BarcodeTextSegment> {
            new BarcodeTextSegment(d.Substring(0, 4), 17),
            new BarcodeTextSegment(d.Substring(4), 50)
        };
        return new LinearBarcodeSymbol(modules.ToArray(), isData.ToArray(),
            Ean8QuietZone, Ean8QuietZone, d, d, segments);
    }

    /// <summary>Encodes a UPC-A symbol (from 11 or 12 digits).</summary>
    public static LinearBarcodeSymbol EncodeUpcA(string digits) {
        ArgumentNullException.ThrowIfNull(digits);
        // UPC-A is encoded through the EAN-13 structure with a leading 0.
        string upcA = NormalizeWithCheck(digits, 12, "UPC-A");
        // A leading 0 selects the all-L parity row, so the bars match the 12-digit code exactly.
        string ean13 = '0' + upcA;
        return BuildEanUpcA(ean13, isUpcA: true);
    }

    /// <summary>Encodes a UPC-E symbol (from 7 digits: number system + six digits, or 8 digits including the check digit).</summary>
    public static LinearBarcodeSymbol EncodeUpcE(string digits) {
        ArgumentNullException.ThrowIfNull(digits);
        VerifyDigits(digits);
        // Digits are validated before the length, so a non-numeric string fails on its characters
        // first.
        if (digits.Length != 7 && digits.Length != 8) {
            throw new BarcodeEncodingException(
                $"UPC-E expects 7 digits (# + LLLLLL) or 8 digits (# + LLLLLL + C); got {digits.Length}.");
        }
        // The number system must be 0 or 1.
        if (digits[0] != '0' && digits[0] != '1') {
            throw new BarcodeEncodingException(
                $"UPC-E requires a number system of 0 or 1; got '{digits[0]}'.");
        }
        string sevenDigits = digits.Substring(0, 7);
        string expanded = ExpandUpcEInternal(sevenDigits);
        // The check digit is computed over the 11-digit expansion, not over the seven UPC-E
        // digits.
        char expectedCheck = CalculateCheckDigit(expanded);
        if (digits.Length == 8 && digits[7] != expectedCheck) {
            throw new BarcodeEncodingException(
                $"Supplied UPC-E check digit '{digits[7]}' does not match calculated '{expectedCheck}' for '{expanded}'.");
        }
        string full = sevenDigits + expectedCheck;
        string parity = UpcEParity[expectedCheck - '0'];
        // 51 modules are 3 start, 6x7 digits and 6 end.
        var modules = new List<bool>(51);
        var isData = new List<bool>(51);
        AddModules(modules, isData, "101");           // UPC-E start
        for (int i = 0; i < 6; i++) {
            int digit = full[i + 1] - '0';
            bool useLcode = parity[i] == 'O';
            // For number system 1, invert parity
            if (full[0] == '1') {
                useLcode = !useLcode;
            }
            AddDigit(modules, isData, useLcode ? LeftAOrCode[digit] : LeftBOrCode[digit]);
        }
        AddModules(modules, isData, "010101");        // UPC-E end
        var segments = new List<BarcodeTextSegment> {
            new BarcodeTextSegment(full.Substring(0, 1), -4),   // number system (left marker)
            new BarcodeTextSegment(full.Substring(1, 6), 24),   // main six digits
            new BarcodeTextSegment(full.Substring(7), 55)       // check digit (right marker)
        };
        // 11X quiet zone on the left, 7X on the right
        return new LinearBarcodeSymbol(modules.ToArray(), isData.ToArray(),
            Ean13QuietZoneLeft, 7, full, full, segments);
    }

    /// <summary>Expands a UPC-E string (7 digits, or 8 with a check digit) to its 12-digit UPC-A equivalent including the calculated check digit.</summary>
    public static string ExpandUpcE(string upcE) {
        ArgumentNullException.ThrowIfNull(upcE);
        VerifyDigits(upcE);
        // An eighth digit is dropped, not compared, and the check digit is always recomputed.
        if (upcE.Length != 7 && upcE.Length != 8) {
            throw new BarcodeEncodingException($"UPC-E expansion requires 7 digits; got {upcE.Length}.");
        }
        string n = ExpandUpcEInternal(upcE.Substring(0, 7));
        return n + CalculateCheckDigit(n);
    }

    /// <summary>
    /// Expects exactly seven digits that have already been validated. The last of the six main
    /// digits picks the layout, and the result is 11 digits without a check digit.
    /// </summary>
    private static string ExpandUpcEInternal(string d) {
        char ns = d[0];
        string main = d.Substring(1); // remaining 6 digits, logical A-B-C-D-E-F
        string expanded;
        char f = main[5];
        // For example, "0123450" becomes "01200000345", "0123453" becomes "01230000045", and
        // "0123455" becomes "01234500005".
        switch (f) {
            case '0':
            case '1':
            case '2':
                // A B F 0 0 0 0 C D E
                expanded = $"{ns}{main[0]}{main[1]}{main[5]}0000{main[2]}{main[3]}{main[4]}";
                break;
            case '3':
                expanded = $"{ns}{main[0]}{main[1]}{main[2]}00000{main[3]}{main[4]}";
                break;
            case '4':
                expanded = $"{ns}{main[0]}{main[1]}{main[2]}{main[3]}00000{main[4]}";
                break;
            default:
                expanded = $"{ns}{main[0]}{main[1]}{main[2]}{main[3]}{main[4]}0000{main[5]}";
                break;
        }
        return expanded;
    }

    /// <summary>
    /// d must be 13 validated digits, with the check digit last.
    /// </summary>
    private static LinearBarcodeSymbol BuildEanUpcA(string d, bool isUpcA) {
        // d = 13 digits; first digit determines left-half parity
        string parity = FirstDigitParity[d[0] - '0'];
        // 95 modules are 3 + 6x7 + 5 + 6x7 + 3.
        var modules = new List<bool>(95);
        var isData = new List<bool>(95);
        AddModules(modules, isData, "101");           // start guard
        for (int i = 0; i < 6; i++) {
            int digit = d[i + 1] - '0';
            AddDigit(modules, isData, parity[i] == 'L' ? LeftAOrCode[digit] : LeftBOrCode[digit]);
        }
        AddModules(modules, isData, "01010");         // center guard
        // The right half holds digits 7 to 12, including the check digit, all as R codes.
        for (int i = 7; i < 13; i++) {
            AddDigit(modules, isData, RightCode[d[i] - '0']);
        }
        AddModules(modules, isData, "101");           // stop guard

        // Human-readable: drop the first digit for UPC-A (it's 0 for EAN-13 payload).
        List<BarcodeTextSegment> segments;
        string hr;
        if (isUpcA) {
            // The readable text omits the leading 0, while the full 13-digit string is still
            // passed as the second value.
            hr = d.Substring(1);                      // drop the synthetic leading zero
            segments = new List<BarcodeTextSegment> {
                new BarcodeTextSegment(d.Substring(1, 1), -4),
                new BarcodeTextSegment(d.Substring(2, 5), 27.5),
                new BarcodeTextSegment(d.Substring(7, 5), 67.5),
                new BarcodeTextSegment(d.Substring(12), 99)
            };
        } else {
            hr = d;
            segments = new List<BarcodeTextSegment> {
                new BarcodeTextSegment(d.Substring(0, 1), -5),   // first digit left of the start guard
                new BarcodeTextSegment(d.Substring(1, 6), 24),   // left cluster
                new BarcodeTextSegment(d.Substring(7), 71)       // right cluster
            };
        }
        return new LinearBarcodeSymbol(modules.ToArray(), isData.ToArray(),
            Ean13QuietZoneLeft, Ean13QuietZoneRight, hr, d, segments);
    }

    private static void AddModules(List<bool> modules, List<bool> isData, string bits) {
        foreach (char c in bits) {
            modules.Add(c == '1');
            isData.Add(true);
        }
    }

    // ---- Supplementary barcodes (EAN-5 / EAN-2) ----

    /// <summary>Computes the EAN-5 check digit (5 numeric characters, no check character itself in the payload).</summary>
    public static int Ean5CheckDigit(string digits) {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length != 5) {
            throw new BarcodeEncodingException($"EAN-5 expects 5 digits; got {digits.Length}.");
        }
        VerifyDigits(digits);
        int sum = 0;
        for (int i = 0; i < 5; i++) {
            // Weights run 3, 9, 3, 9, 3 from the leftmost digit. For example, "52495" gives 141,
            // so the check digit is 1.
            sum += (digits[i] - '0') * (i % 2 == 0 ? 3 : 9);
        }
        // The result is always 0 to 9, so it can index Ean5CheckParityTable.
        return sum % 10;
    }

    /// <summary>Encodes a 5-digit supplementary EAN-5 barcode.</summary>
    public static LinearBarcodeSymbol EncodeEan5(string digits) {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length != 5) {
            throw new BarcodeEncodingException($"EAN-5 expects 5 digits; got {digits.Length}.");
        }
        VerifyDigits(digits);
        // The check digit is not encoded as a character. It only selects the parity of the five
        // digits.
        int check = Ean5CheckDigit(digits);
        return SupplementaryEnvelope(digits, Ean5CheckParityTable[check]);
    }

    /// <summary>Encodes a 2-digit supplementary EAN-2 barcode.</summary>
    public static LinearBarcodeSymbol EncodeEan2(string digits) {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length != 2) {
            throw new BarcodeEncodingException($"EAN-2 expects 2 digits; got {digits.Length}.");
        }
        VerifyDigits(digits);
        int value = ((digits[0] - '0') * 10) + (digits[1] - '0');
        // For example, "34" gives 34 % 4 = 2, which selects "GL".
        return SupplementaryEnvelope(digits, Ean2Parity[value % 4]);
    }

    private static LinearBarcodeSymbol SupplementaryEnvelope(string digits, string parity) {
        var modules = new List<bool>();
        var isData = new List<bool>();
        // The guard is added with AddDigit, so every flag in a supplement is false. No text
        // segments are produced.
        AddDigit(modules, isData, "1011"); // start guard (4X)
        for (int i = 0; i < digits.Length; i++) {
            if (i > 0) {
                // A separator goes only between characters. That makes EAN-5 4 + 5x7 + 4x2 = 47
                // modules wide and EAN-2 4 + 2x7 + 2 = 20.
                AddDigit(modules, isData, "01"); // inter-character delineator (2X)
            }
            int digit = digits[i] - '0';
            AddDigit(modules, isData, parity[i] == 'L' ? LeftAOrCode[digit] : LeftBOrCode[digit]);
        }
        return new LinearBarcodeSymbol(modules.ToArray(), isData.ToArray(), 7, 5, digits, digits,
            Array.Empty<BarcodeTextSegment>());
    }

    private static void AddDigit(List<bool> modules, List<bool> isData, string bits) {
        foreach (char c in bits) {
            modules.Add(c == '1');
            isData.Add(false);
        }
    }

    private static string NormalizeWithCheck(string digits, int expectedLength, string symbologyName) {
        VerifyDigits(digits);
        string result;
        // Only expectedLength - 1 or expectedLength digits are accepted. Any other length,
        // including an empty string, throws.
        if (digits.Length == expectedLength - 1) {
            result = digits + CalculateCheckDigit(digits);
        } else if (digits.Length == expectedLength) {
            // The check digit is recomputed over all but the last digit and compared with the
            // supplied one.
            char calculated = CalculateCheckDigit(digits[..^1]);
            if (calculated != digits[^1]) {
                throw new BarcodeEncodingException(
                    $"Supplied check digit '{digits[^1]}' does not match calculated '{calculated}' for {symbologyName} payload '{digits[..^1]}'.");
            }
            result = digits;
        } else {
            throw new BarcodeEncodingException(
                $"{symbologyName} expects {expectedLength - 1} digits (payload only) or {expectedLength - 1} + check digit; got {digits.Length}.");
        }
        return result;
    }

    private static void VerifyDigits(string digits) {
        foreach (char c in digits) {
            if (c < '0' || c > '9') {
                throw new BarcodeEncodingException($"Non-numeric character '{c}' in digit string.");
            }
        }
        _ = CultureInfo.InvariantCulture;
    }
}
