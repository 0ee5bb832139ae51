/*
 * Builds module arrays for four 2 of 5 variants from the digit patterns of InterleavedTwoOfFive.
 * Industrial and IATA go through Encode, which turns every start, digit and stop element into a
 * bar separated by narrow spaces. Matrix and Datalogic go through EncodeThreeBarTwoSpace, which
 * alternates bars and spaces inside each digit and writes the start and stop runs as given. Both
 * reject bad input before building and pass an all-false bearer array to the symbol.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Industrial-, IATA-, Matrix- und Datalogic-2-of-5-Kodierung. Reine Ziffern.
/// </summary>
/// <remarks>
/// Die Ziffernmuster stammen aus Interleaved 2 of 5 (schmal=1, breit=3). Industrial und IATA
/// kodieren jedes Element als Bar mit schmalem Space dazwischen; Matrix und Datalogic wechseln
/// innerhalb einer Ziffer zwischen Bar und Space.
/// </remarks>
public static class StandardTwoOfFive
{
    /// <summary>
    /// Element widths in modules: a narrow element is one module and a wide element three.
    /// </summary>
    private const int Narrow = 1;

    private const int Wide = 3;

    private static readonly int[] IndustrialStart = [Wide, Wide, Narrow];

    private static readonly int[] IndustrialStop = [Wide, Narrow, Wide];

    private static readonly int[] IataStart = [Narrow, Narrow];

    private static readonly int[] IataStop = [Wide, Narrow];

    /// <summary>
    /// Start and stop runs as (dark, width) pairs. The Matrix and Datalogic starts end on a light
    /// run and their stops begin with one, so runs keep alternating next to digits that begin and
    /// end with a bar.
    /// </summary>
    private static readonly (bool Dark, int Width)[] MatrixStart =
        [(true, 4), (false, 1), (true, 1), (false, 1), (true, 1), (false, 1)];

    private static readonly (bool Dark, int Width)[] MatrixStop =
        [(false, 1), (true, 4), (false, 1), (true, 1), (false, 1), (true, 1)];

    private static readonly (bool Dark, int Width)[] DatalogicStart =
        [(true, 1), (false, 1), (true, 1), (false, 1)];

    private static readonly (bool Dark, int Width)[] DatalogicStop =
        [(false, 1), (true, 3), (false, 1), (true, 1)];

    /// <summary>Kodiert Ziffern als Industrial 2 of 5 (Start breit/breit/schmal, Stopp breit/schmal/breit).</summary>
    public static LinearBarcodeSymbol EncodeIndustrial(string digits) =>
        Encode(digits, IndustrialStart, IndustrialStop);

    /// <summary>Kodiert Ziffern als IATA 2 of 5 (Start/Stopp schmal/schmal + breit/schmal).</summary>
    public static LinearBarcodeSymbol EncodeIata(string digits) =>
        Encode(digits, IataStart, IataStop);

    /// <summary>Kodiert Ziffern als Matrix 2 of 5 (drei Bars und zwei Spaces je Ziffer).</summary>
    public static LinearBarcodeSymbol EncodeMatrix(string digits) =>
        EncodeThreeBarTwoSpace(digits, MatrixStart, MatrixStop);

    /// <summary>Kodiert Ziffern als Datalogic 2 of 5 (drei Bars und zwei Spaces je Ziffer).</summary>
    public static LinearBarcodeSymbol EncodeDatalogic(string digits) =>
        EncodeThreeBarTwoSpace(digits, DatalogicStart, DatalogicStop);

    private static LinearBarcodeSymbol Encode(string digits, int[] start, int[] stop)
    {
        // All digits are checked before any module is built, so an empty string or any character
        // outside '0' to '9' throws BarcodeEncodingException with no partial output.
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length == 0)
        {
            throw new BarcodeEncodingException("Standard 2 of 5 codiert mindestens eine Ziffer.");
        }

        foreach (var c in digits)
        {
            if (c is < '0' or > '9')
            {
                throw new BarcodeEncodingException("Nur Ziffern (0–9) sind zulässig.");
            }
        }

        // widths holds only bar widths: the start, five per digit (wide where the pattern is
        // true), then the stop.
        var widths = new List<int>(start);
        foreach (var c in digits)
        {
            bool[] pattern = InterleavedTwoOfFive.Patterns[c - '0'];
            for (var i = 0; i < 5; i++)
            {
                widths.Add(pattern[i] ? Wide : Narrow);
            }
        }

        widths.AddRange(stop);

        // Each bar becomes that many dark modules, with one light module after every bar but the
        // last. The Industrial start [3, 3, 1] gives three dark, one light, three dark, one light,
        // one dark and one light before the first digit.
        var modules = new List<bool>();
        for (var i = 0; i < widths.Count; i++)
        {
            Append(modules, dark: true, widths[i]);
            if (i < widths.Count - 1)
            {
                Append(modules, dark: false, Narrow);
            }
        }

        // One false entry per module.
        var bearer = new bool[modules.Count];
        return new LinearBarcodeSymbol(modules.ToArray(), bearer, 10, 10, digits, digits,
            []);
    }

    private static LinearBarcodeSymbol EncodeThreeBarTwoSpace(string digits,
        (bool Dark, int Width)[] start, (bool Dark, int Width)[] stop)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length == 0)
        {
            throw new BarcodeEncodingException("2 of 5 codiert mindestens eine Ziffer.");
        }

        foreach (var c in digits)
        {
            if (c is < '0' or > '9')
            {
                throw new BarcodeEncodingException("Nur Ziffern (0–9) sind zulässig.");
            }
        }

        var modules = new List<bool>();
        foreach (var (dark, width) in start)
        {
            Append(modules, dark, width);
        }

        for (var i = 0; i < digits.Length; i++)
        {
            // Even elements are bars and odd ones are spaces, so a digit runs bar, space, bar,
            // space, bar and spans 5 modules plus 2 for each wide element.
            bool[] pattern = InterleavedTwoOfFive.Patterns[digits[i] - '0'];
            for (var j = 0; j < 5; j++)
            {
                Append(modules, dark: j % 2 == 0, pattern[j] ? Wide : Narrow);
            }

            // One narrow space separates adjacent digits; none follows the last digit, because the
            // stop begins with its own space.
            if (i < digits.Length - 1)
            {
                Append(modules, dark: false, Narrow);
            }
        }

        foreach (var (dark, width) in stop)
        {
            Append(modules, dark, width);
        }

        var bearer = new bool[modules.Count];
        return new LinearBarcodeSymbol(modules.ToArray(), bearer, 10, 10, digits, digits,
            []);
    }

    /// <summary>
    /// Adds width modules of one color; a width of 0 adds nothing.
    /// </summary>
    private static void Append(List<bool> modules, bool dark, int width)
    {
        for (var i = 0; i < width; i++)
        {
            modules.Add(dark);
        }
    }
}
