using System.Globalization;
using System.Numerics;
using System.Text;
using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Decodes the data of PDF417 symbols rendered as module matrices.
/// </summary>
/// <remarks>
/// The data codewords are read from the module matrix, corrected by Reed-Solomon decoding over
/// GF(929) and their data is decoded. Error correction is tried with 2, 4, 8, ... error correction
/// codewords; the first level whose corrected symbol length descriptor fits and whose data decodes
/// yields the result.
/// </remarks>
public static class Pdf417Reader
{
    /// <summary>
    /// Number of modules of a codeword.
    /// </summary>
    private const int ModulesPerCodeword = 17;

    /// <summary>
    /// Number of available codeword values.
    /// </summary>
    private const int CodewordValueCount = 929;

    /// <summary>
    /// Characters of the mixed text compaction sub-mode.
    /// </summary>
    private const string MixedCharacters = "0123456789&\r\t,:#-.$/+%*=^";

    /// <summary>
    /// Characters of the punctuation text compaction sub-mode.
    /// </summary>
    private const string PunctuationCharacters = ";<>@[\\]_`~!\r\t,:\n-.$/\"|*()?{}'";

    /// <summary>
    /// Codeword values of each cluster, indexed by their module pattern.
    /// </summary>
    private static readonly Dictionary<int, int>[] BarScanAlphabets = BuildBarScanAlphabets();

    /// <summary>
    /// Attempts to decode the data of the PDF417 symbol rendered in <paramref name="modules"/>.
    /// </summary>
    /// <param name="modules">Module matrix indexed [x, y]; dark modules are <see langword="true"/>.</param>
    /// <param name="text">Decoded text; <see langword="null"/> when decoding failed.</param>
    /// <returns><see langword="true"/> when a symbol could be decoded; <see langword="false"/> otherwise.</returns>
    public static bool TryDecode(
        bool[,] modules,
        out string? text)
    {
        // Every failure path leaves text null.
        text = null;

        if (modules is null)
        {
            return false;
        }

        int widthInModules = modules.GetLength(0);
        int rowCount = modules.GetLength(1);

        // A regular symbol is 17 × (columns + 4) + 1 modules wide and a compact one 17 × (columns
        // + 2) + 1. Both leave a remainder of 1 after the last 17-module block. At least three
        // rows are required.
        if (rowCount < 3 || (widthInModules - 1) % ModulesPerCodeword != 0)
        {
            return false;
        }

        int stopWindow = 0;

        // The last 18 modules of row 0 are packed most significant first, for comparison with the
        // pattern that Pdf417Symbol.ToModules writes at the end of each regular row.
        for (int index = 0; index < 18 && widthInModules >= 18; index++)
        {
            stopWindow = (stopWindow << 1)
                | (modules[widthInModules - 18 + index, 0] ? 1 : 0);
        }

        // Any window other than that pattern is taken as a compact symbol.
        bool kompakt = stopWindow != 260649;
        // Example: a regular symbol of 3 columns is 120 modules wide, so (120 - 1) / 17 - 4 = 3. A
        // compact one is 86 wide, so 85 / 17 - 2 = 3.
        int symbolColumns = (widthInModules - 1) / ModulesPerCodeword - (kompakt ? 2 : 4);

        if (symbolColumns < 1)
        {
            return false;
        }

        int[] codewords = new int[rowCount * symbolColumns];

        for (int row = 0; row < rowCount; row++)
        {
            // The cluster cycles with the row as in ToModules, so each row is looked up in its own
            // cluster's table only.
            int rowCluster = row % 3;

            for (int column = 0; column < symbolColumns; column++)
            {
                // Skips the 17-module start pattern and the left row indicator. The right row
                // indicator and the end of the row are never read.
                int codewordOrigin = ModulesPerCodeword * (2 + column);
                int pattern = 0;

                for (int module = 0; module < ModulesPerCodeword; module++)
                {
                    pattern = (pattern << 1)
                        | (modules[codewordOrigin + module, row] ? 1 : 0);
                }

                // A pattern missing from the cluster leaves the value 0. The wrong codeword then
                // goes to the Reed-Solomon step like any other error.
                BarScanAlphabets[rowCluster].TryGetValue(pattern, out int codewordValue);
                codewords[row * symbolColumns + column] = codewordValue;
            }
        }

        // Row indicators are not consulted; the layout follows only from the width and the number
        // of rows.
        return TryDecodeCodewords(codewords, out text);
    }

    /// <summary>
    /// Tries to interpret a module pattern as a codeword of any cluster.
    /// </summary>
    internal static bool TryFindClusterTable(
        int pattern,
        out int cluster,
        out int codewordValue)
    {
        // Clusters are tried in the order 0, 1, 2, so a pattern present in more than one table
        // reports the lowest cluster.
        for (cluster = 0; cluster < 3; cluster++)
        {
            if (BarScanAlphabets[cluster].TryGetValue(pattern, out codewordValue))
            {
                return true;
            }
        }

        cluster = -1;
        codewordValue = -1;
        return false;
    }

    /// <summary>
    /// Decodes the data and error correction codeword values of a symbol without row indicators.
    /// </summary>
    internal static bool TryDecodeCodewords(
        int[] codewords,
        out string? text)
    {
        bool success = TryDecodeSymbol(codewords, out DecodeResult result);
        text = result.Text;
        return success;
    }

    /// <summary>
    /// Decodes the data and error correction codeword values of a symbol without row indicators,
    /// together with the details of the decoding.
    /// </summary>
    /// <remarks>
    /// Starting with 2 error correction codewords and doubling their number each time, the codewords
    /// are corrected. The first attempt whose symbol length descriptor equals the number of data
    /// codewords and whose data decodes is chosen.
    /// </remarks>
    internal static bool TryDecodeSymbol(
        int[] codewords,
        out DecodeResult result)
    {
        result = default;

        // opstellungsbreite is the total codeword count and datenlaenge the number of error
        // correction codewords tried. datenlaengeMinimum counts the attempts and becomes
        // DecodeResult.Group.
        int opstellungsbreite = codewords.Length;
        int datenlaengeMinimum = 0;
        int datenlaenge = 2;

        // Example: 20 codewords are tried with 2, 4, 8 and 16 error correction codewords. With 8
        // of them, the corrected first codeword must read 12.
        while (datenlaenge < opstellungsbreite)
        {
            // TryRsDecode changes the array in place, so each level works on a fresh copy and a
            // failed attempt cannot spoil the next one.
            int[] candidate = (int[])codewords.Clone();

            if (TryRsDecode(candidate, datenlaenge, out int errorCount))
            {
                // The first codeword is the symbol length descriptor: the number of data codewords
                // including itself.
                int operandenCodewordsAnzahl = candidate[0];

                // Data decoding starts after the descriptor and stops before the error correction
                // codewords.
                if (operandenCodewordsAnzahl == opstellungsbreite - datenlaenge
                    && operandenCodewordsAnzahl >= 1
                    && operandenCodewordsAnzahl <= opstellungsbreite
                    && TryDecodeData(
                        candidate,
                        1,
                        operandenCodewordsAnzahl,
                        out string? candidateText,
                        out int? segmentId,
                        out Pdf417Makro? makro))
                {
                    result = new DecodeResult(
                        candidateText,
                        datenlaengeMinimum,
                        segmentId,
                        makro,
                        errorCount);

                    return true;
                }
            }

            datenlaenge <<= 1;
            datenlaengeMinimum++;
        }

        return false;
    }

    /// <summary>
    /// Raises an alphabet to an exponent modulo 929.
    /// </summary>
    private static int Pow(
        int alphabet,
        int exponent)
    {
        // Both operands stay below 929, so each product is below 929² = 863041 and fits an int.
        int result = 1;
        alphabet %= CodewordValueCount;

        while (exponent > 0)
        {
            if ((exponent & 1) == 1)
            {
                result = result * alphabet % CodewordValueCount;
            }

            alphabet = alphabet * alphabet % CodewordValueCount;
            exponent >>= 1;
        }

        return result;
    }

    /// <summary>
    /// Returns the multiplicative inverse of an alphabet in GF(929).
    /// </summary>
    private static int InvPow(
        int alphabet)
    {
        // 929 is prime, so a^927 = a^(929 - 2) is the inverse of a by Fermat's little theorem.
        // Example: 3 × 310 = 930 ≡ 1, so InvPow(3) = 310. An input of 0 yields 0.
        return Pow(alphabet, 927);
    }

    /// <summary>
    /// Reduces a sum of coefficients, that may go far beyond the codeword value range, to the GF(929).
    /// </summary>
    private static int Mod(
        long value)
    {
        // The double remainder maps negative sums into 0..928, e.g. Mod(-5) = 924.
        return (int)((value % CodewordValueCount + CodewordValueCount) % CodewordValueCount);
    }

    /// <summary>
    /// Strips leading zero coefficients, since they do not change the polynomial.
    /// </summary>
    private static int[] Trim(
        int[] coefficients)
    {
        int offset = 0;

        // At least one coefficient is kept, so the zero polynomial is always [0] and Degree and
        // IsZero stay valid.
        while (offset < coefficients.Length - 1 && coefficients[offset] == 0)
        {
            offset++;
        }

        return offset == 0 ? coefficients : coefficients[offset..];
    }

    /// <summary>
    /// Only meaningful for trimmed arrays. Coefficients are stored highest power first.
    /// </summary>
    private static int Degree(
        int[] coefficients)
    {
        return coefficients.Length - 1;
    }

    private static bool IsZero(
        int[] coefficients)
    {
        return coefficients.Length == 1 && coefficients[0] == 0;
    }

    /// <summary>
    /// Returns the coefficient of the term x^<paramref name="power"/>.
    /// </summary>
    private static int Coefficient(
        int[] coefficients,
        int power)
    {
        // Example: [2, 0, 5] is 2x² + 5, so power 0 gives 5 and power 2 gives 2.
        return coefficients[coefficients.Length - 1 - power];
    }

    /// <summary>
    /// Evaluates the polynomial for an alphabet using Horner's scheme.
    /// </summary>
    private static int Evaluate(
        int[] coefficients,
        int alphabet)
    {
        long value = 0;

        foreach (int coefficient in coefficients)
        {
            // The running value is reduced every step, so its product with any int alphabet fits a
            // long.
            value = (value * alphabet + coefficient) % CodewordValueCount;
        }

        return (int)value;
    }

    /// <summary>
    /// Adds both polynomials, where <paramref name="multiplicant"/> of the second polynomial has been
    /// applied.
    /// </summary>
    private static int[] Add(
        int[] left,
        int[] right,
        int multiplicant = 1)
    {
        int length = Math.Max(left.Length, right.Length);
        int[] result = new int[length];

        for (int power = 0; power < length; power++)
        {
            // The shorter polynomial is aligned on its lowest power by shifting its index. A
            // multiplicant of -1 turns the sum into a subtraction.
            int leftIndex = power - (length - left.Length);
            int rightIndex = power - (length - right.Length);

            long sum = (leftIndex >= 0 ? left[leftIndex] : 0)
                + (long)multiplicant * (rightIndex >= 0 ? right[rightIndex] : 0);

            result[power] = Mod(sum);
        }

        return Trim(result);
    }

    /// <summary>
    /// Multiplies both polynomials.
    /// </summary>
    private static int[] Multiply(
        int[] left,
        int[] right)
    {
        // A zero operand returns [0] instead of an array of zeros that Trim would have to shrink.
        if (IsZero(left) || IsZero(right))
        {
            return new int[1];
        }

        long[] product = new long[left.Length + right.Length - 1];

        for (int leftIndex = 0; leftIndex < left.Length; leftIndex++)
        {
            for (int rightIndex = 0; rightIndex < right.Length; rightIndex++)
            {
                // Each entry is reduced after every addition, so it stays far below the long
                // range.
                product[leftIndex + rightIndex] = (product[leftIndex + rightIndex]
                    + (long)left[leftIndex] * right[rightIndex]) % CodewordValueCount;
            }
        }

        return Trim(product.Select(value => (int)value).ToArray());
    }

    /// <summary>
    /// Scales every coefficient of a polynomial by <paramref name="multiplier"/>.
    /// </summary>
    private static int[] Multiply(
        int[] coefficients,
        int multiplier)
    {
        return Trim(coefficients.Select(coefficient => Mod((long)coefficient * multiplier)).ToArray());
    }

    /// <summary>
    /// Returns a polynomial with the <paramref name="coefficient"/> at position x^<paramref name="power"/>.
    /// </summary>
    private static int[] CreateCoefficient(
        int power,
        int coefficient)
    {
        // A zero coefficient returns [0] rather than an array with a zero leading term, which
        // Degree would misread.
        if (coefficient == 0)
        {
            return new int[1];
        }

        // Example: power 2 with coefficient 7 gives [7, 0, 0], that is 7x².
        int[] polynomial = new int[power + 1];
        polynomial[0] = coefficient;

        return polynomial;
    }

    /// <summary>
    /// Corrects up to floor(<paramref name="errorCorrection"/> / 2) erroneous codeword values in place
    /// using Reed-Solomon syndrome decoding with the extended Euclidean algorithm.
    /// </summary>
    /// <remarks>
    /// The syndromes arise by evaluating the codeword polynomial at the powers of the primitive
    /// root 3. The error magnitudes follow from the error value polynomial and the formal derivative
    /// of the error locator.
    /// </remarks>
    /// <param name="codewords">Codeword values whose erroneous entries will be adjusted.</param>
    /// <param name="errorCorrection">Number of error correction codewords at the end of the array.</param>
    /// <param name="errorCount">Number of corrected erroneous codewords.</param>
    /// <returns>True when the codeword values are correct afterwards; otherwise false.</returns>
    private static bool TryRsDecode(
        int[] codewords,
        int errorCorrection,
        out int errorCount)
    {
        errorCount = 0;

        int[] syndromes = new int[errorCorrection];
        bool hasError = false;

        // Syndrome i is the codeword polynomial, codewords[0] holding the highest power, evaluated
        // at 3^i. Storing it at errorCorrection - i puts it at power i - 1 of the syndrome
        // polynomial.
        for (int i = errorCorrection; i > 0; i--)
        {
            int evalResult = Evaluate(codewords, Pow(3, i));
            syndromes[errorCorrection - i] = evalResult;

            hasError |= evalResult != 0;
        }

        // All syndromes are zero: nothing to correct, and errorCount stays 0.
        if (!hasError)
        {
            return true;
        }

        // The Euclidean algorithm starts with x^errorCorrection as dividend and the syndrome
        // polynomial as divisor.
        int[] knownErrors = CreateCoefficient(errorCorrection, 1);
        int[] syndromePoly = Trim(syndromes);

        // The key equation is solved for the error locator and a value polynomial of the order
        // determined by the error correction level.
        int[] errorLocator = new int[1];
        // errorLocator and errorValue start as 0 and 1, the seeds of the cofactor sequence that
        // ends up as the locator.
        int[] errorValue = [1];
        int[] n = [];
        int[] c = [];
        int[] en = [];

        // The loop stops once the remainder degree falls below errorCorrection / 2. Despite the
        // names, errorValue then holds the locator and syndromePoly the evaluator.
        while (Degree(syndromePoly) >= errorCorrection / 2)
        {
            n = knownErrors;
            c = errorLocator;
            knownErrors = syndromePoly;
            errorLocator = errorValue;

            // A zero divisor means the syndromes cannot be explained by at most errorCorrection /
            // 2 errors.
            if (IsZero(knownErrors))
            {
                return false;
            }

            syndromePoly = n;
            en = new int[1];

            // The inverse of the divisor's leading coefficient builds each quotient term.
            int multiplicator3 = InvPow(Coefficient(knownErrors, Degree(knownErrors)));

            // Long division: en collects the quotient, and syndromePoly ends as the remainder.
            while (Degree(syndromePoly) >= Degree(knownErrors) && !IsZero(syndromePoly))
            {
                int knowErrDiff = Degree(syndromePoly) - Degree(knownErrors);
                int dst1 = (int)((long)Coefficient(syndromePoly, Degree(syndromePoly)) * multiplicator3 % CodewordValueCount);

                en = Add(en, CreateCoefficient(knowErrDiff, dst1));

                syndromePoly = Add(syndromePoly, Multiply(knownErrors, CreateCoefficient(knowErrDiff, dst1)), -1);
            }

            // 928 ≡ -1 mod 929, so this computes c - en × errorLocator, the next cofactor.
            errorValue = Multiply(Add(Multiply(en, errorLocator), c, -1), 928);
        }

        int errorValueConstant = Coefficient(errorValue, 0);

        // The locator is scaled to a constant term of 1, which is impossible when that term is 0.
        if (errorValueConstant == 0)
        {
            return false;
        }

        int multiplicator = InvPow(errorValueConstant);

        // Scaling both polynomials by the same factor keeps the ratio that yields the magnitudes.
        int[] errorLocatorDash = Multiply(errorValue, multiplicator);
        int[] errorValueDash = Multiply(syndromePoly, multiplicator);

        int degreeErrLocDash = Degree(errorLocatorDash);

        // A locator of higher degree would need more errors than the level can correct.
        if (degreeErrLocDash > errorCorrection / 2)
        {
            return false;
        }

        // Find the error locator values whose inverses are the roots of the error locator.
        List<int> errorLocValues = [];

        // Exhaustive search over all 928 nonzero field elements. It stops once as many roots as
        // the degree have been found.
        for (int i = 1; i < CodewordValueCount && errorLocValues.Count < degreeErrLocDash; i++)
        {
            if (Evaluate(errorLocatorDash, i) == 0)
            {
                errorLocValues.Add(InvPow(i));
            }
        }

        // Fewer roots than the degree means the locator does not split, so the errors are
        // uncorrectable.
        if (errorLocValues.Count != degreeErrLocDash)
        {
            return false;
        }

        // Formal derivative of the error locator polynomial.
        int[] errorLocatorDevA = new int[Math.Max(1, degreeErrLocDash)];

        // The term i × σ_i x^(i-1) lands at index degree - i, which is power i - 1 in an array of
        // length degree. Degree 0 leaves [0].
        for (int i = 1; i <= degreeErrLocDash; i++)
        {
            errorLocatorDevA[degreeErrLocDash - i] =
                Mod((long)i * Coefficient(errorLocatorDash, i));
        }

        int[] errorLocatorDev = Trim(errorLocatorDevA);

        // Calculate error locations and error magnitudes.
        Dictionary<int, int> posList = new Dictionary<int, int>(CodewordValueCount);

        int codewordValueCount = 0;
        int ecc = 1;

        // Discrete logarithm table 3^p → p for p from 0 to 927. The primitive root 3 reaches every
        // nonzero element exactly once.
        while (codewordValueCount < CodewordValueCount - 1)
        {
            posList.TryAdd(ecc, codewordValueCount);

            codewordValueCount++;
            ecc = ecc * 3 % CodewordValueCount;
        }

        foreach (int errorLocValue in errorLocValues)
        {
            int errLocVal = InvPow(errorLocValue);
            // errLocVal is the root found above, and errEva is the evaluator at that root,
            // negated.
            int errEva = Mod(-Evaluate(errorValueDash, errLocVal));
            int evaDrErrDevInv = Evaluate(errorLocatorDev, errLocVal);

            // A zero derivative would divide by zero. A value without a logarithm has no position.
            if (evaDrErrDevInv == 0 || !posList.TryGetValue(errorLocValue, out int position))
            {
                return false;
            }

            // Correct the codeword value at the position determined by the error locator value.
            int codewordIndex = codewords.Length - 1 - position;

            // A position at or beyond the array length lies outside the codewords.
            if (codewordIndex < 0)
            {
                return false;
            }

            // The magnitude is -Ω(root) / σ'(root), and it is subtracted from the received value.
            int adjustment = (int)((long)errEva * InvPow(evaDrErrDevInv) % CodewordValueCount);

            codewords[codewordIndex] = Mod((long)codewords[codewordIndex] - adjustment);

            errorCount++;
        }

        // The corrected codewords must yield zero syndromes.
        for (int i = 1; i <= errorCorrection; i++)
        {
            // This check rejects a miscorrection after more errors than the level can correct.
            if (Evaluate(codewords, Pow(3, i)) != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Result of decoding a symbol.
    /// </summary>
    /// <param name="Text">Decoded text; <see langword="null"/> when decoding failed.</param>
    /// <param name="Group">Index of the tried error correction level: 0 for 2 error correction codewords, 1 for 4 and so on.</param>
    /// <param name="SegmentId">Value stated after codeword 927 or 926; <see langword="null"/> when absent.</param>
    /// <param name="Macro">Macro control block; <see langword="null"/> when absent.</param>
    /// <param name="CorrectedErrors">Number of corrected erroneous codewords.</param>
    internal readonly record struct DecodeResult(
        string? Text,
        int Group,
        int? SegmentId,
        Pdf417Makro? Macro,
        int CorrectedErrors);

    /// <summary>
    /// Decodes the data codewords between <paramref name="startIndex"/> and <paramref name="endIndex"/>
    /// into text.
    /// </summary>
    /// <remarks>
    /// 900 latches to text compaction, 901 and 924 to byte compaction, 902 to numeric compaction and
    /// 913 shifts a single byte. 927 and 926 state a segment identifier, 925 is skipped together with
    /// its value, 928 starts the macro control block and 922 and 923 end the data. Any other command
    /// codeword fails.
    /// </remarks>
    private static bool TryDecodeData(
        int[] codewords,
        int startIndex,
        int endIndex,
        out string? text,
        out int? segmentId,
        out Pdf417Makro? makro)
    {
        text = null;
        segmentId = null;
        makro = null;

        StringBuilder stringBuilder = new StringBuilder();

        int index = startIndex;

        // Text compaction is the initial mode
        int currentSubMode = 0;

        // The text sub-mode survives byte and numeric segments; only 900 resets it to Upper.
        TextMode group = TextMode.Upper;

        // Commands may move index past endIndex; the loop simply ends then.
        while (index < endIndex)
        {
            int codewordValue = codewords[index];

            if (codewordValue >= 900)
            {
                switch (codewordValue)
                {
                    case 900:
                        // Sub-modes: 0 is text, 1 is byte, 6 is byte in six-byte groups and 2 is
                        // numeric. Any value other than 0, 1 and 6 decodes numerically.
                        currentSubMode = 0;
                        group = TextMode.Upper;

                        index += 1;
                        break;

                    // Byte compaction
                    case 901:
                        currentSubMode = 1;

                        index += 1;
                        break;

                    // Byte compaction in groups of six bytes
                    case 924:
                        currentSubMode = 6;

                        index += 1;
                        break;

                    // Numeric compaction
                    case 902:
                        currentSubMode = 2;

                        index += 1;
                        break;

                    // Byte shift
                    case 913:
                        // The shifted value is appended only when it exists and is below 256. Both
                        // codewords are skipped regardless, and the sub-mode stays unchanged.
                        if (index + 1 < endIndex && codewords[index + 1] < 256)
                        {
                            stringBuilder.Append((char)codewords[index + 1]);
                        }

                        index += 2;
                        break;

                    // Segment identifier stated by one codeword
                    case 927:
                        // Only the first segment identifier is kept. A command without its value
                        // leaves null.
                        if (!segmentId.HasValue)
                        {
                            segmentId = index + 1 >= endIndex ? null : codewords[index + 1];
                        }

                        index += 2;

                        break;

                    // Segment identifier stated by two codewords
                    case 926:
                        if (!segmentId.HasValue)
                        {
                            // Example: codewords 0 and 5 give (0 + 1) × 900 + 5 = 905.
                            segmentId = index + 2 >= endIndex
                                ? null
                                : (codewords[index + 1] + 1) * 900 + codewords[index + 2];
                        }

                        index += 3;

                        break;

                    // Skipped together with its value
                    case 925:
                        index += 2;
                        break;

                    // Macro control block; it ends the data
                    case 928:
                        // The macro block consumes everything up to endIndex. Its text values are
                        // decoded starting in Upper, whatever the current sub-mode.
                        makro = Pdf417SegmentEncoder.DecodeMacro(
                            codewords,
                            index,
                            endIndex,
                            values =>
                            {
                                StringBuilder macroBuilder = new StringBuilder();
                                TextCompaction(values, macroBuilder, TextMode.Upper);
                                return macroBuilder.ToString();
                            });

                        index = endIndex;

                        break;

                    // End of the data
                    case 922:
                    case 923:
                        index = endIndex;
                        break;

                    // Any other command codeword is not supported
                    default:
                        return false;
                }
            }
            else
            {
                int startCodewordIndex = index;

                // A data segment runs until the next command codeword or the end.
                while (index < endIndex && codewords[index] < 900)
                {
                    index++;
                }

                int[] candidateData = codewords[startCodewordIndex..index];

                switch (currentSubMode)
                {
                    // Text compaction
                    case 0:
                        group = TextCompaction(candidateData, stringBuilder, group);
                        break;

                    // Byte compaction
                    case 1:
                    case 6:
                        ByteCompaction(
                            candidateData,
                            stringBuilder,
                            currentSubMode == 6,
                            index < endIndex && codewords[index] < 900);

                        break;

                    // Numeric compaction
                    default:
                        if (!NumericCompaction(candidateData, stringBuilder))
                        {
                            return false;
                        }

                        break;
                }
            }
        }

        // Byte segments append characters 0..255, which are reinterpreted as UTF-8 here where
        // possible.
        text = FixMixedEncoding(stringBuilder.ToString());

        return true;
    }

    /// <summary>
    /// Reinterprets text whose characters all lie at or below 255, some of them above 127, as UTF-8
    /// bytes; text that holds no such character, holds a character above 255 or whose bytes are no
    /// valid UTF-8 is returned unchanged.
    /// </summary>
    private static string FixMixedEncoding(
        string text)
    {
        if (!text.Any(character => character > 127) || text.Any(character => character > 255))
        {
            return text;
        }

        // Latin-1 maps each character 0..255 to the byte of the same value. Example: "Ã©" gives
        // the bytes C3 A9 and becomes "é". Latin-1 text that also forms valid UTF-8 is converted
        // too.
        byte[] bytes = Encoding.Latin1.GetBytes(text);

        try
        {
            // throwOnInvalidBytes makes invalid sequences throw instead of becoming replacement
            // characters, so the text is then returned as read.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return text;
        }
    }

    /// <summary>
    /// Text compaction with the upper, lower, mixed and punctuation sub-modes and their shifts.
    /// </summary>
    /// <remarks>
    /// One codeword value holds two sub-mode values, the first one being the codeword value divided
    /// by 30. The sub-mode in effect after the last value is returned.
    /// </remarks>
    private static TextMode TextCompaction(
        int[] compactedCodewords,
        StringBuilder stringBuilder,
        TextMode group)
    {
        TextMode resultAlphabet = group;

        foreach (int codewordValue in compactedCodewords)
        {
            foreach (int digit in new[] { codewordValue / 30, codewordValue % 30 })
            {
                switch (group)
                {
                    // Upper and lower sub-modes
                    case TextMode.Upper:
                    case TextMode.Lower:
                        if (digit < 26)
                        {
                            stringBuilder.Append((char)((group == TextMode.Upper ? 'A' : 'a') + digit));
                        }
                        else if (digit == 26)
                        {
                            stringBuilder.Append('\x20');
                        }
                        else if (digit == 27 && group == TextMode.Upper)
                        {
                            // In Upper, 27 latches to Lower. In Lower, the same digit shifts a
                            // single character to Upper.
                            group = TextMode.Lower;
                        }
                        else if (digit == 27)
                        {
                            // resultAlphabet records the sub-mode to return to once the shifted
                            // character has been read.
                            resultAlphabet = group;
                            group = TextMode.UpperShift;
                        }
                        else if (digit == 28)
                        {
                            group = TextMode.Mixed;
                        }
                        else
                        {
                            resultAlphabet = group;
                            group = TextMode.PunctuationShift;
                        }
                        break;

                    // Mixed sub-mode
                    case TextMode.Mixed:
                        if (digit < 25)
                        {
                            stringBuilder.Append(StringTable.CachedString897()[digit]);
                        }
                        else if (digit == 25)
                        {
                            group = TextMode.Punctuation;
                        }
                        else if (digit == 26)
                        {
                            stringBuilder.Append('\x20');
                        }
                        else if (digit == 27)
                        {
                            group = TextMode.Lower;
                        }
                        else if (digit == 28)
                        {
                            group = TextMode.Upper;
                        }
                        else
                        {
                            resultAlphabet = group;
                            group = TextMode.PunctuationShift;
                        }
                        break;

                    // Punctuation sub-mode
                    case TextMode.Punctuation:
                        if (digit < 29)
                        {
                            stringBuilder.Append(StringTable.CachedString898()[digit]);
                        }
                        else
                        {
                            // 29 latches to Upper, not to the sub-mode that preceded Punctuation.
                            group = TextMode.Upper;
                        }
                        break;

                    // Upper shift
                    case TextMode.UpperShift:
                        // The shift ends after one value. After an upper shift, digits 27 to 29
                        // output nothing.
                        group = resultAlphabet;

                        if (digit < 26)
                        {
                            stringBuilder.Append((char)('A' + digit));
                        }
                        else if (digit == 26)
                        {
                            stringBuilder.Append('\x20');
                        }
                        break;

                    // Punctuation shift
                    default:
                        group = resultAlphabet;

                        if (digit < 29)
                        {
                            stringBuilder.Append(StringTable.CachedString898()[digit]);
                        }
                        else
                        {
                            // In a punctuation shift, 29 latches to Upper instead of returning to
                            // the shifted-from sub-mode.
                            group = TextMode.Upper;
                        }
                        break;
                }
            }
        }

        // A shift still pending at the end of the segment, such as padding, is dropped and the
        // next text segment resumes in the sub-mode that was shifted from.
        return group is TextMode.UpperShift or TextMode.PunctuationShift ? resultAlphabet : group;
    }

    /// <summary>
    /// Byte compaction: groups of five codewords yield six bytes, any other codeword yields one byte.
    /// </summary>
    /// <remarks>
    /// With <paramref name="use6"/> every complete group of five codewords is packed. Otherwise a last
    /// group of exactly five codewords is packed only when <paramref name="moreCodewords"/> is set.
    /// </remarks>
    private static void ByteCompaction(
        int[] compactedCodewords,
        StringBuilder stringBuilder,
        bool use6,
        bool moreCodewords)
    {
        int index = 0;

        while (index < compactedCodewords.Length)
        {
            int remaining = compactedCodewords.Length - index;

            // Example: 10 codewords in mode 901 give one packed group, since 10 > 5, followed by
            // five single bytes. With 924 both groups are packed.
            if (remaining >= 5 && (use6 || remaining > 5 || moreCodewords))
            {
                long num = 0;

                for (int i7 = 0; i7 < 5; i7++)
                {
                    // Five base-900 digits form a number that is emitted as six bytes, most
                    // significant first.
                    num = (num * 900) + compactedCodewords[index + i7];
                }

                for (int i8 = 5; i8 >= 0; i8--)
                {
                    stringBuilder.Append((char)(byte)(num >> (8 * i8)));
                }

                index += 5;
            }
            else
            {
                // Each remaining codeword yields one character from its low byte.
                stringBuilder.Append((char)(byte)compactedCodewords[index]);
                index++;
            }
        }
    }

    /// <summary>
    /// Numeric compaction of groups of up to 15 codeword values; the decimal representation of each
    /// group starts with a leading 1 that is dropped.
    /// </summary>
    private static bool NumericCompaction(
        int[] compactedCodewords,
        StringBuilder stringBuilder)
    {
        // 15 base-900 digits exceed the range of a long, hence BigInteger.
        for (int i = 0; i < compactedCodewords.Length; i += 15)
        {
            int length = Math.Min(15, compactedCodewords.Length - i);

            BigInteger number = 0;

            for (int j = 0; j < length; j++)
            {
                number = number * 900 + compactedCodewords[i + j];
            }

            string digits = number.ToString(CultureInfo.InvariantCulture);

            // A group whose decimal form lacks the leading 1 fails the whole data.
            if (digits.Length < 1 || digits[0] != '1')
            {
                return false;
            }

            // Example: [11, 100] gives 11 × 900 + 100 = 10000 and appends "0000". The leading 1
            // keeps leading zeros intact.
            stringBuilder.Append(digits.AsSpan(1));
        }

        return true;
    }

    /// <summary>
    /// Builds the lookup from module pattern to codeword value for each of the three clusters.
    /// </summary>
    private static Dictionary<int, int>[] BuildBarScanAlphabets()
    {
        Dictionary<int, int>[] alphabets = new Dictionary<int, int>[3];

        for (int cluster = 0; cluster < 3; cluster++)
        {
            alphabets[cluster] = new Dictionary<int, int>(CodewordValueCount);

            for (int codewordValue = 0; codewordValue < CodewordValueCount; codewordValue++)
            {
                // If two values of one cluster shared a pattern, the higher value would win.
                alphabets[cluster][ModularArithmetic.GetBarScanRepresentation(cluster, codewordValue)] = codewordValue;
            }
        }

        return alphabets;
    }

    /// <summary>
    /// Sub-modes of text compaction.
    /// </summary>
    private enum TextMode
    {
        /// <summary>
        /// TextCompaction's default branch handles PunctuationShift, so any new member would be
        /// decoded as a punctuation shift.
        /// </summary>
        Upper = 0,
        Lower = 1,
        Mixed = 2,
        Punctuation = 3,
        UpperShift = 4,
        PunctuationShift = 5
    }
}
