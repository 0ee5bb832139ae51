/*
 * Turns digit strings into bar/space module patterns for EAN-13, EAN-8, UPC-A, UPC-E and the two-
 * and five-digit add-ons, each returned as a LinearBarcodeSymbol with quiet zones, text and text
 * segments. Input passes RequireDigits and a length check; EAN-13, EAN-8 and UPC-A input either
 * gets its check digit appended by Normalise or has it verified, while UPC-E derives its check
 * digit from the expanded twelve-digit form. The builders then fill two parallel lists through
 * AppendGuard and AppendField: one holds true for a bar and false for a space, the other flags
 * guard modules. Each digit takes a seven-module pattern from the L, G or R table, and on the left
 * side the choice between L and G comes from a parity string indexed by a value that is not drawn
 * as bars itself: the EAN-13 leading digit, the UPC-E check digit or the add-on checksum.
 */
using System.Globalization;

namespace AlnoTo.Barcode;

/// <summary>EAN-13, EAN-8, UPC-A, UPC-E.</summary>
public static class EanUpc
{
    /// <summary>
    /// Quiet-zone widths passed to LinearBarcodeSymbol; the EAN-13 pair is also used for UPC-A and
    /// UPC-E, and the EAN-8 value is used on both sides.
    /// </summary>
    public const int Ean13QuietZoneLeft = 11, Ean13QuietZoneRight = 7;
    public const int Ean8QuietZone = 7;

    private const string StartGuard = "101";
    private const string CentreGuard = "01010";
    private const string EndGuard = "101";
    private const string UpcEEndGuard = "010101";

    /// <summary>
    /// Indexed by digit value, seven modules per digit; L and G serve left-half digits, R serves
    /// the right half.
    /// </summary>
    private static readonly string[] PatternsL = {
        "0001101","0011001","0010011","0111101","0100011",
        "0110001","0101111","0111011","0110111","0001011",
    };
    private static readonly string[] PatternsG = {
        "0100111","0110011","0011011","0100001","0011101",
        "0111001","0000101","0010001","0001001","0010111",
    };
    private static readonly string[] PatternsR = {
        "1110010","1100110","1101100","1000010","1011100",
        "1001110","1010000","1000100","1001000","1110100",
    };
    /// <summary>
    /// Indexed by the EAN-13 leading digit; character i picks L or G for the i-th left-half digit,
    /// so entry 0 (used for UPC-A) is all L.
    /// </summary>
    private static readonly string[] Ean13Parity = {
        "LLLLLL","LLGLGG","LLGGLG","LLGGGL","LGLLGG",
        "LGGLLG","LGGGLL","LGLGLG","LGLGGL","LGGLGL",
    };
    /// <summary>
    /// Indexed by the UPC-E check digit in the same way, with L and G swapped when the system digit
    /// is 1.
    /// </summary>
    private static readonly string[] UpcEParity = {
        "GGGLLL","GGLGLL","GGLLGL","GGLLLG","GLGGLL",
        "GLLGGL","GLLLGG","GLGLGL","GLGLLG","GLLGLG",
    };

    /// <summary>Pruefziffer aus den vorangehenden Ziffern (von rechts mit abwechselnd 3/1).</summary>
    public static char CalculateCheckDigit(string digitsWithoutCheckDigit)
    {
        ArgumentNullException.ThrowIfNull(digitsWithoutCheckDigit);
        RequireDigits(digitsWithoutCheckDigit);
        // The rightmost digit gets weight 3, so any length works: for "123" the sum is 1×3 + 2×1 +
        // 3×3 = 14, giving (10 − 4) % 10 = 6.
        int sum = 0;
        for (int i = 0; i < digitsWithoutCheckDigit.Length; i++)
        {
            int fromRight = digitsWithoutCheckDigit.Length - 1 - i;
            int weight = fromRight % 2 == 0 ? 3 : 1;
            sum += (digitsWithoutCheckDigit[i] - '0') * weight;
        }
        // The outer modulo turns a sum that is already a multiple of ten into 0 rather than 10; an
        // empty input sums to 0 and yields '0'.
        int check = (10 - sum % 10) % 10;
        return (char)('0' + check);
    }

    public static LinearBarcodeSymbol EncodeEan13(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        // Twelve digits get their check digit appended, thirteen are verified; the leading digit
        // is then used only to choose the left-half parity.
        string full = Normalise(digits, 13, "EAN-13");
        return BuildThirteenDigitSymbol(full, isUpcA: false);
    }

    public static LinearBarcodeSymbol EncodeEan8(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        string full = Normalise(digits, 8, "EAN-8");

        // Capacity 67 = 3 start + 4×7 data + 5 centre + 4×7 data + 3 end modules.
        var modules = new List<bool>(67);
        var extended = new List<bool>(67);
        AppendGuard(modules, extended, StartGuard);
        for (int i = 0; i < 4; i++)
            AppendField(modules, extended, PatternsL[full[i] - '0']);
        AppendGuard(modules, extended, CentreGuard);
        for (int i = 4; i < 8; i++)
            AppendField(modules, extended, PatternsR[full[i] - '0']);
        AppendGuard(modules, extended, EndGuard);

        // 17 and 50 are the middles of the left digit block (modules 3 to 31) and the right digit
        // block (modules 36 to 64).
        var segments = new List<BarcodeTextSegment>
        {
            new(full[..4], 17), new(full[4..], 50),
        };
        return new LinearBarcodeSymbol(modules.ToArray(), extended.ToArray(),
            Ean8QuietZone, Ean8QuietZone, full, full, segments);
    }

    public static LinearBarcodeSymbol EncodeUpcA(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        // The check digit is computed on the twelve digits alone; the prefixed 0 leaves it
        // unchanged, because a leading zero adds nothing to the weighted sum.
        string full = Normalise(digits, 12, "UPC-A");
        // UPC-A ist EAN-13 mit fuehrender 0: dieselben Muster.
        return BuildThirteenDigitSymbol("0" + full, isUpcA: true);
    }

    /// <summary>
    /// UPC-E. Angegeben werden sieben (Systemziffer plus sechs Datenziffern) oder acht
    /// (zusaetzlich die Pruefziffer) Ziffern. Die Systemziffer ist 0 oder 1; fuer 0 und 1
    /// gilt die Ruecknahme-Tabelle.
    /// </summary>
    public static LinearBarcodeSymbol EncodeUpcE(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        RequireDigits(digits);
        if (digits.Length is not (7 or 8))
            throw new BarcodeEncodingException(
                $"Ein UPC-E besteht aus acht Ziffern (Systemziffer, sechs Datenziffern, " +
                $"Pruefziffer); angegeben sind {digits.Length}. Sieben Ziffern sind zulaessig — " +
                $"dann wird die Pruefziffer berechnet.");
        if (digits[0] is not ('0' or '1'))
            throw new BarcodeEncodingException(
                $"Die Systemziffer eines UPC-E muss 0 oder 1 sein, angegeben ist '{digits[0]}'. " +
                $"Nur fuer diese beiden Nummernkreise ist die Verkuerzung definiert.");

        // Ausgedehnte UPC-A, daraus ergibt sich die Pruefziffer.
        string expanded = ExpandCore(digits[..7]);
        // The check digit is computed over the eleven expanded digits, so it depends on where the
        // zeros are reinserted and not only on the seven given digits.
        char check = CalculateCheckDigit(expanded);
        if (digits.Length == 8 && digits[7] != check)
            throw new BarcodeEncodingException(
                $"Die mitgelieferte Pruefziffer '{digits[7]}' stimmt nicht; richtig waere " +
                $"'{check}'. Sie ergibt sich aus der ausgedehnten UPC-A-Nummer " +
                $"'{expanded}', nicht aus den UPC-E-Ziffern selbst.");

        string core = digits[..7] + check;             // System + 6 Daten + Pruefziffer
        // The check digit is not drawn as bars; it only selects the L/G pattern of the six data
        // digits.
        string parity = UpcEParity[check - '0'];

        // 51 modules: 3 start guard, 6×7 data and 6 end guard, with no centre guard.
        var modules = new List<bool>(51);
        var extended = new List<bool>(51);
        AppendGuard(modules, extended, StartGuard);
        for (int i = 0; i < 6; i++)
        {
            // core[0] is the system digit and core[7] the check digit; only core[1] to core[6]
            // become bars.
            int value = core[i + 1] - '0';
            bool useL = parity[i] == 'L';
            // Bei System 1 werden die Paritaeten invertiert.
            if (core[0] == '1') useL = !useL;
            AppendField(modules, extended, useL ? PatternsL[value] : PatternsG[value]);
        }
        AppendGuard(modules, extended, UpcEEndGuard);

        // 24 is the middle of the data block (modules 3 to 45); −4 and 55 lie outside the 51
        // modules, before the first one and after the last.
        var segments = new List<BarcodeTextSegment>
        {
            new(core[..1], -4),   // Systemziffer, eigener Nummernkreis
            new(core[1..7], 24),  // sechs Datenziffern
            new(core[7..], 55),   // Pruefziffer
        };
        return new LinearBarcodeSymbol(modules.ToArray(), extended.ToArray(),
            Ean13QuietZoneLeft, Ean13QuietZoneRight, core, core, segments);
    }

    /// <summary>Ausgedehnte UPC-A-Nummer einer UPC-E (ohne Pruefziffer-Pruefung).</summary>
    public static string ExpandUpcE(string upcE)
    {
        ArgumentNullException.ThrowIfNull(upcE);
        RequireDigits(upcE);
        if (upcE.Length is not (7 or 8))
            throw new BarcodeEncodingException(
                $"Ein UPC-E besteht aus sieben oder acht Ziffern; angegeben sind {upcE.Length}.");
        // Only the first seven digits are expanded, so an eighth digit is ignored and the returned
        // twelfth digit is recomputed every time.
        string expanded = ExpandCore(upcE[..7]);
        return expanded + CalculateCheckDigit(expanded);
    }

    /// <summary>
    /// Die Ruecknahme der Null-Unterdrueckung der sechs Datenziffern auf elf ausgedehnte
    /// Ziffern (ohne Pruefziffer).
    /// </summary>
    private static string ExpandCore(string sevenDigits)
    {
        char system = sevenDigits[0];
        string d = sevenDigits[1..];       // sechs Datenziffern, links nach rechts
        // d[5] decides where the zeros go back: "0123456" ends in 6 and becomes "0" + "12345" +
        // "0000" + "6" = "01234500006", while "0123450" becomes "01200000345"; every branch yields
        // ten digits after the system digit.
        string body = d[5] switch
        {
            '0' or '1' or '2' => $"{d[0]}{d[1]}{d[5]}0000{d[2]}{d[3]}{d[4]}",
            '3' => $"{d[0]}{d[1]}{d[2]}00000{d[3]}{d[4]}",
            '4' => $"{d[0]}{d[1]}{d[2]}{d[3]}00000{d[4]}",
            _ => $"{d[0]}{d[1]}{d[2]}{d[3]}{d[4]}0000{d[5]}",
        };
        return $"{system}{body}";
    }

    private static LinearBarcodeSymbol BuildThirteenDigitSymbol(string number, bool isUpcA)
    {
        // The leading digit is not drawn; its parity string picks L or G for digits 1 to 6, and
        // digits 7 to 12 always use R.
        string parity = Ean13Parity[number[0] - '0'];
        // 95 modules: 3 + 6×7 + 5 + 6×7 + 3.
        var modules = new List<bool>(95);
        var extended = new List<bool>(95);

        AppendGuard(modules, extended, StartGuard);
        for (int i = 0; i < 6; i++)
        {
            int value = number[i + 1] - '0';
            AppendField(modules, extended,
                parity[i] == 'L' ? PatternsL[value] : PatternsG[value]);
        }
        AppendGuard(modules, extended, CentreGuard);
        for (int i = 7; i < 13; i++)
            AppendField(modules, extended, PatternsR[number[i] - '0']);
        AppendGuard(modules, extended, EndGuard);

        string text;
        IReadOnlyList<BarcodeTextSegment> segments;
        if (isUpcA)
        {
            // Darstellung als UPC-A: Systemziffer einzeln, dann zweimal fuenf Ziffern und die Pruefziffer.
            text = number[1..];   // zwoelf Ziffern
            // 27.5 is the middle of modules 10 to 45 (left digits two to six), and 67.5 is the
            // middle of modules 50 to 85 (right digits one to five); −4 and 99 lie outside the 95
            // modules.
            segments = new List<BarcodeTextSegment>
            {
                new(number[1..2], -4),
                new(number[2..7], 27.5),   // Mitte der ersten fuenf Ziffern
                new(number[7..12], 67.5),  // Mitte der zweiten fuenf Ziffern
                new(number[12..], 99),     // Pruefziffer
            };
        }
        else
        {
            text = number;        // dreizehn Ziffern
            // 24 and 71 are the middles of the left digit block (modules 3 to 45) and the right
            // digit block (modules 50 to 92); −5 lies before the first module.
            segments = new List<BarcodeTextSegment>
            {
                new(number[..1], -5),
                new(number[1..7], 24),  // erste sechs Ziffern
                new(number[7..], 71),   // letzte sechs Ziffern inkl. Pruefziffer
            };
        }
        // For UPC-A, text holds the twelve digits while number keeps all thirteen, including the
        // added leading zero.
        return new LinearBarcodeSymbol(modules.ToArray(), extended.ToArray(),
            Ean13QuietZoneLeft, Ean13QuietZoneRight, text, number, segments);
    }

    /// <summary>
    /// Guard modules are flagged true in extended, while AppendField flags digit modules false;
    /// both lists grow by the pattern length, so their indices stay aligned.
    /// </summary>
    private static void AppendGuard(List<bool> modules, List<bool> extended, string pattern)
    {
        foreach (char c in pattern)
        {
            modules.Add(c == '1');
            extended.Add(true);
        }
    }

    // ------------------------------------------------------------------------------
    // Add-ons: EAN-5 (Preiszusatz) und EAN-2 (Heftnummer)
    //
    // Ihre Pruefziffer wird nicht gespeichert, sondern aus der Paritaet abgeleitet.
    // ------------------------------------------------------------------------------

    private const string AddOnStartGuard = "1011";
    private const string AddOnSeparator = "01";

    // Paritaet anhand der Gewichte 3,9,3,9,3 (EAN-5) und 10*ziffer1+ziffer2 mod 4 (EAN-2).
    private static readonly string[] Ean5Parity =
    {
        "GGLLL", "GLGLL", "GLLGL", "GLLLG", "LGGLL",
        "LLGGL", "LLLGG", "LGLGL", "LGLLG", "LLGLG",
    };
    /// <summary>
    /// Indexed by the two-digit value mod 4: "34" gives 34 % 4 = 2, which selects "GL".
    /// </summary>
    private static readonly string[] Ean2Parity = { "LL", "LG", "GL", "GG" };

    /// <summary>Pruefziffer des EAN-5: QUERSUMME mit den Gewichten 3,9,3,9,3, dann mod 10.</summary>
    public static int Ean5CheckDigit(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length != 5) throw new BarcodeEncodingException(
            "Ein EAN-5-Add-on hat genau fuenf Ziffern.");
        RequireDigits(digits);
        int sum = 0;
        for (int i = 0; i < 5; i++)
            sum += (digits[i] - '0') * (i % 2 == 0 ? 3 : 9);
        return sum % 10;
    }

    public static LinearBarcodeSymbol EncodeEan5(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length != 5) throw new BarcodeEncodingException(
            "Ein EAN-5-Add-on hat genau fuenf Ziffern.");
        RequireDigits(digits);
        // The checksum only picks the parity pattern; it is never appended to the digits or
        // encoded as a character of its own.
        return BuildAddOn(digits, Ean5Parity[Ean5CheckDigit(digits)]);
    }

    public static LinearBarcodeSymbol EncodeEan2(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length != 2) throw new BarcodeEncodingException(
            "Ein EAN-2-Add-on hat genau zwei Ziffern.");
        RequireDigits(digits);
        int value = (digits[0] - '0') * 10 + (digits[1] - '0');
        return BuildAddOn(digits, Ean2Parity[value % 4]);
    }

    private static LinearBarcodeSymbol BuildAddOn(string digits, string parity)
    {
        // The lists grow freely: EAN-5 totals 4 + 5×7 + 4×2 = 47 modules, and EAN-2 totals 4 + 2×7
        // + 2 = 20.
        var modules = new List<bool>();
        var extended = new List<bool>();
        // The add-on start guard goes through AppendField, so its modules are flagged false in
        // extended like the digits.
        AppendField(modules, extended, AddOnStartGuard);
        for (int i = 0; i < digits.Length; i++)
        {
            // The separator goes only between adjacent digits, so EAN-5 gets four and EAN-2 gets
            // one.
            if (i > 0) AppendField(modules, extended, AddOnSeparator);
            int value = digits[i] - '0';
            AppendField(modules, extended,
                parity[i] == 'L' ? PatternsL[value] : PatternsG[value]);
        }
        // Quiet zones are 7 modules left and 5 right; no text segments are supplied, and the
        // digits serve as both strings.
        return new LinearBarcodeSymbol(modules.ToArray(), extended.ToArray(),
            7, 5, digits, digits, Array.Empty<BarcodeTextSegment>());
    }

    private static void AppendField(List<bool> modules, List<bool> extended, string pattern)
    {
        foreach (char c in pattern)
        {
            modules.Add(c == '1');
            extended.Add(false);
        }
    }

    private static string Normalise(string digits, int fullLength, string name)
    {
        // Runs before the length checks, so a non-digit is reported even when the length is also
        // wrong.
        RequireDigits(digits);
        if (digits.Length == fullLength - 1)
        {
            // Ohne Pruefziffer: sie wird errechnet, ausgegeben wird das Vollformat.
            return digits + CalculateCheckDigit(digits);
        }
        if (digits.Length != fullLength)
            throw new BarcodeEncodingException(
                $"Ein {name} besteht aus {fullLength} Ziffern; angegeben sind {digits.Length}. " +
                $"Mit {fullLength - 1} Ziffern wird die Pruefziffer berechnet, mit {fullLength} " +
                $"geprueft.");

        // The check digit is recomputed from all digits but the last and compared as a character.
        char expected = CalculateCheckDigit(digits[..^1]);
        if (expected != digits[^1])
            throw new BarcodeEncodingException(
                $"Die mitgelieferte Pruefziffer '{digits[^1]}' stimmt nicht; richtig waere " +
                $"'{expected}'. Die Daten werden nicht codiert — ein Etikett mit falscher " +
                $"Pruefziffer wird an der Kasse abgewiesen.");
        return digits;
    }

    private static void RequireDigits(string value)
    {
        // The comparison is on char codes, so only ASCII '0' to '9' pass and other Unicode digits
        // are rejected.
        foreach (char c in value)
            if (c is < '0' or > '9')
                throw new BarcodeEncodingException(
                    $"'{c}' ist keine Ziffer. Die Handelscodes EAN und UPC tragen " +
                    $"ausschliesslich Ziffern; fuer Buchstaben braucht es Code 128 oder Code 39.");
        _ = CultureInfo.InvariantCulture;
    }
}
