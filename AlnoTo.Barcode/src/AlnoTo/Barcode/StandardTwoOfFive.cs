/*
 * Builds bar and space module patterns for four two-of-five digit symbologies. EncodeIndustrial
 * and EncodeIata go through EncodeWithGuards, where each digit element is a bar and narrow spaces
 * separate the bars. EncodeMatrix and EncodeDatalogic go through EncodeWithTuples, where digit
 * elements alternate between bar and space and the start and stop runs say which is which. Both
 * use the five-element digit patterns from InterleavedTwoOfFive, expand widths with AddRun into
 * one bool per module (true for a bar), and return a LinearBarcodeSymbol carrying the digits as
 * given.
 */
using App.Text;

namespace AlnoTo.Barcode;

public static class StandardTwoOfFive
{
    /// <summary>
    /// Element widths in modules.
    /// </summary>
    private const int NarrowElement = 1;
    private const int WideElement = 3;

    public static LinearBarcodeSymbol EncodeIndustrial(string digits)
    {
        return EncodeWithGuards(digits, IndustrialStart, IndustrialStop);
    }

    public static LinearBarcodeSymbol EncodeIata(string digits)
    {
        return EncodeWithGuards(digits, IataStart, IataStop);
    }

    public static LinearBarcodeSymbol EncodeMatrix(string digits)
    {
        return EncodeWithTuples(digits, MatrixStart, MatrixStop);
    }

    public static LinearBarcodeSymbol EncodeDatalogic(string digits)
    {
        return EncodeWithTuples(digits, DatalogicStart, DatalogicStop);
    }

    private static LinearBarcodeSymbol EncodeWithGuards(string digits, int[] start, int[] stop)
    {
        ArgumentNullException.ThrowIfNull(digits, StringTable.GetText645());
        if (digits.Length == 0)
            throw new BarcodeEncodingException(StringTable.CachedString1042());
        // All characters are checked before anything is built, and only ASCII '0'-'9' pass.
        foreach (var ch in digits)
        {
            if (ch is < '0' or > '9')
                throw new BarcodeEncodingException(StringTable.CachedString785());
        }

        var modules = new List<int>(start);
        foreach (var ch in digits)
        {
            // ch - 48 maps '0'..'9' to indexes 0..9; a true element is 3 modules wide and a false
            // one 1 module.
            var pattern = InterleavedTwoOfFive.DigitEncodingPatterns[ch - 48];
            for (var index = 0; index < 5; ++index)
                modules.Add(pattern[index] ? WideElement : NarrowElement);
        }
        modules.AddRange(stop);

        // Each width becomes a bar, with a narrow space between consecutive bars but none after
        // the last, so the symbol starts and ends with a bar. One Industrial digit gives 3 + 5 + 3
        // = 11 bars and 10 spaces.
        var encoded = new List<bool>();
        for (var index = 0; index < modules.Count; ++index)
        {
            AddRun(encoded, true, modules[index]);
            if (index < modules.Count - 1)
                AddRun(encoded, false, NarrowElement);
        }

        // All false, one entry per module.
        var highlights = new bool[encoded.Count];
        return new LinearBarcodeSymbol(encoded.ToArray(), highlights, 10, 10, digits, digits, []);
    }

    private static LinearBarcodeSymbol EncodeWithTuples(string digits, (bool IsBar, int Len)[] start, (bool IsBar, int Len)[] stop)
    {
        ArgumentNullException.ThrowIfNull(digits, StringTable.GetText645());
        if (digits.Length == 0)
            throw new BarcodeEncodingException(StringTable.CachedString1043());
        foreach (var ch in digits)
        {
            if (ch is < '0' or > '9')
                throw new BarcodeEncodingException(StringTable.CachedString785());
        }

        var encoded = new List<bool>();
        foreach (var (isBar, len) in start)
            AddRun(encoded, isBar, len);

        for (var index = 0; index < digits.Length; ++index)
        {
            var pattern = InterleavedTwoOfFive.DigitEncodingPatterns[digits[index] - 48];
            // Even elements are bars, so a digit is bar, space, bar, space, bar.
            for (var p = 0; p < 5; ++p)
                AddRun(encoded, p % 2 == 0, pattern[p] ? WideElement : NarrowElement);
            // A narrow space follows every digit but the last; both stop tables begin with their
            // own space.
            if (index < digits.Length - 1)
                AddRun(encoded, false, NarrowElement);
        }

        foreach (var (isBar, len) in stop)
            AddRun(encoded, isBar, len);

        var highlights = new bool[encoded.Count];
        return new LinearBarcodeSymbol(encoded.ToArray(), highlights, 10, 10, digits, digits, []);
    }

    /// <summary>
    /// Appends length copies of value; a length of zero or less adds nothing.
    /// </summary>
    private static void AddRun(List<bool> modules, bool value, int length)
    {
        for (var index = 0; index < length; ++index)
            modules.Add(value);
    }

    /// <summary>
    /// Bar widths only; EncodeWithGuards inserts the spaces between them.
    /// </summary>
    private static readonly int[] IndustrialStart = [WideElement, WideElement, NarrowElement];
    private static readonly int[] IndustrialStop = [WideElement, NarrowElement, WideElement];
    private static readonly int[] IataStart = [NarrowElement, NarrowElement];
    private static readonly int[] IataStop = [WideElement, NarrowElement];
    private static readonly (bool IsBar, int Len)[] MatrixStart =
    [
        (true, 4), (false, 1), (true, 1), (false, 1), (true, 1), (false, 1),
    ];
    private static readonly (bool IsBar, int Len)[] MatrixStop =
    [
        (false, 1), (true, 4), (false, 1), (true, 1), (false, 1), (true, 1),
    ];
    private static readonly (bool IsBar, int Len)[] DatalogicStart =
    [
        (true, 1), (false, 1), (true, 1), (false, 1),
    ];
    private static readonly (bool IsBar, int Len)[] DatalogicStop =
    [
        (false, 1), (true, 3), (false, 1), (true, 1),
    ];
}
