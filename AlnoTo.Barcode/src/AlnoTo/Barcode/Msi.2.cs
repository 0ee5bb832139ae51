using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Der <b>MSI-Barcode</b>: eine Linearfamilie ausschliesslich fuer Ziffern — Puls-
/// Zeiten-Codierung mit vier Balken je Ziffer.
/// </summary>
/// <remarks>
/// MSI rahmt die Ziffernfolge mit dem Start <c>110</c> und dem Stopp <c>1001</c>.
/// <para>
/// Jede Ziffer wird in 4 Bits geschrieben (BCD), jedes Bit in drei Modulen: <c>110</c> fuer
/// eine Eins, <c>100</c> fuer eine Null. Eine Ziffer ist damit zwoelf Module breit.
/// </para>
/// </remarks>
public static class Msi
{
    /// <summary>Die Ruhezone in Modulen.</summary>
    public const int QuietZoneModules = 12;

    //  Vier Bits je Ziffer: eine Eins ist 110, eine Null ist 100.
    private const string Start = "110";
    private const string Stop = "1001";

    /// <summary>
    /// Berechnet die MOD-10-Pruefziffer, die <b>rechts an die Nutzdaten anzuhaengen</b> ist:
    /// Die Ziffern an ungeraden Stellen von rechts werden zu einer Zahl zusammengesetzt und
    /// verdoppelt; deren Quersumme wird zu den uebrigen Ziffern addiert. Die Pruefziffer
    /// ergaenzt die Summe auf den naechsten Zehner.
    /// </summary>
    public static char CalculateMod10CheckDigit(string digits)
    {
        // Empty input passes both checks and yields '0', because the doubled part counts as zero
        // and the sum stays zero.
        ArgumentNullException.ThrowIfNull(digits);
        EnsureDigits(digits);

        var doubled = new StringBuilder();
        var untouchedSum = 0;

        for (var index = 0; index < digits.Length; index++)
        {
            // Positions are counted from the right, so the rightmost digit is always in the
            // doubled group, whatever the length.
            if ((digits.Length - index) % 2 == 1)
            {
                doubled.Append(digits[index]);
            }
            else
            {
                untouchedSum += digits[index] - '0';
            }
        }

        // Example for "1234567": the doubled group is "1357", giving 2714 with a digit sum of 14;
        // the rest gives 2+4+6 = 12; the total is 26, so the check digit is 4.
        var doubledNumber = (doubled.Length == 0 ? BigInteger.Zero : BigInteger.Parse(doubled.ToString(), CultureInfo.InvariantCulture)) * 2;
        var digitSum = 0;
        var doubledDigits = doubledNumber.ToString(CultureInfo.InvariantCulture);
        foreach (var character in doubledDigits)
        {
            digitSum += character - '0';
        }

        var total = digitSum + untouchedSum;
        // The outer modulo turns a total that is already a multiple of ten into 0, not 10.
        var checkDigit = (10 - total % 10) % 10;
        return (char)('0' + checkDigit);
    }

    /// <summary>Codiert eine Ziffernfolge in einen <see cref="LinearBarcodeSymbol"/>.</summary>
    public static LinearBarcodeSymbol Encode(string data, MsiOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new MsiOptions();
        EnsureDigits(data);

        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Die Nutzdaten sind leer. Ein MSI ohne Ziffern traegt keine Information.");
        }

        //  Die Pruefziffern werden an die Nutzdaten angehaengt und mitcodiert.
        var suffixed = data + CheckDigitSuffix(data, options.CheckDigit);

        var bits = new StringBuilder();
        bits.Append(Start);
        foreach (var character in suffixed)
        {
            var digit = character - '0';
            for (var bit = 3; bit >= 0; bit--)
            {
                // The one-bit pattern is the same string as Start, so changing Start would also
                // change every encoded one bit.
                bits.Append(((digit >> bit) & 1) == 1 ? Start : "100");
            }
        }

        bits.Append(Stop);

        // The width is always 3 + 12 per digit + 4; for example, "12" with no check digit gives 31
        // modules.
        var modules = new bool[bits.Length];
        for (var index = 0; index < bits.Length; index++)
        {
            modules[index] = bits[index] == '1';
        }

        return new LinearBarcodeSymbol(
            modules,
            new bool[modules.Length],
            QuietZoneModules,
            QuietZoneModules,
            suffixed,
            suffixed,
            [new BarcodeTextSegment(suffixed, modules.Length / 2d)]);
    }

    /// <summary>
    /// Berechnet die MOD-11-Pruefziffer; sie wird <b>vor</b> der MOD-10-Ziffer berechnet,
    /// die dann die MOD-11-Ziffer schuetzt.
    /// </summary>
    public static string CalculateMod11CheckDigit(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        EnsureDigits(digits);

        // Die Wichtungen 2..7 gehen von rechts nach links und setzen sich danach zyklisch fort.
        var sum = 0;
        // Example for "1234567": from the right, 7·2 + 6·3 + 5·4 + 4·5 + 3·6 + 2·7 + 1·2 = 106,
        // and 11 − 106 % 11 = 4.
        for (var index = 0; index < digits.Length; index++)
        {
            var weight = 2 + index % 6;
            sum += (digits[digits.Length - 1 - index] - '0') * weight;
        }

        var remainder = 11 - sum % 11;
        // A remainder of 10 returns two characters, so the suffix can be up to three digits long.
        // A remainder of 11 means the sum divides by 11 and maps to "0".
        return remainder switch
        {
            10 => "10",
            11 => "0",
            _ => ((char)('0' + remainder)).ToString(),
        };
    }

    private static string CheckDigitSuffix(string data, MsiCheckDigit mode)
    {
        switch (mode)
        {
            case MsiCheckDigit.None:
                return string.Empty;

            case MsiCheckDigit.Mod10:
                return CalculateMod10CheckDigit(data).ToString();

            case MsiCheckDigit.Mod11:
                return CalculateMod11CheckDigit(data);

            case MsiCheckDigit.Mod1010:
                {
                    var first = CalculateMod10CheckDigit(data).ToString();
                    return $"{first}{CalculateMod10CheckDigit(data + first)}";
                }

            case MsiCheckDigit.Mod1110:
                {
                    var first = CalculateMod11CheckDigit(data);
                    // The MOD-10 digit is computed over the data plus the MOD-11 result, which may
                    // be the two characters "10".
                    return $"{first}{CalculateMod10CheckDigit(data + first)}";
                }

            default:
                throw new BarcodeEncodingException($"Unbekannter MSI-Pruefziffernmodus '{mode}'.");
        }
    }

    private static void EnsureDigits(string data)
    {
        foreach (var character in data)
        {
            if (character is < '0' or > '9')
            {
                throw new BarcodeEncodingException(
                    $"Das Zeichen '{character}' ist keine Ziffer. MSI codiert ausschliesslich die Ziffern 0–9.");
            }
        }
    }
}

/// <summary>Dekodierung eines <b>einzelnen</b> MSI-Kandidaten vom Raster.</summary>
public static class MsiReader
{
    /// <summary>
    /// Liest eine einzelne MSI-Ziffernfolge von einem Modulraster.
    /// </summary>
    /// <remarks>
    /// Rahmen und Vier-Bit-Schema werden geprueft — 19 Module sind das kleinste gueltige
    /// Symbol, die Ruhezonen abgezogen. Eine Pruefziffer wird nicht geprueft;
    /// <paramref name="digits"/> enthaelt alle gelesenen Ziffern samt einer etwaigen Pruefziffer.
    /// </remarks>
    public static bool TryDecode(IReadOnlyList<bool> modules, out string? digits)
    {
        digits = null;
        if (modules is null || modules.Count < 19)
        {
            return false;
        }

        // The module list is passed as state to a static lambda so that the callback captures
        // nothing.
        var raster = string.Create(modules.Count, modules, static (span, m) =>
        {
            for (var index = 0; index < span.Length; index++)
            {
                span[index] = m[index] ? '1' : '0';
            }
        });

        if (!raster.StartsWith("110", StringComparison.Ordinal) || !raster.EndsWith("1001", StringComparison.Ordinal))
        {
            return false;
        }
        // This strips the 3 start modules and the 4 stop modules; at the minimum of 19 modules,
        // exactly one 12-module digit remains.
        var inner = raster.Substring(3, raster.Length - 4 - 3);
        if (inner.Length % 12 != 0)
        {
            return false;
        }

        var builder = new StringBuilder();
        for (var offset = 0; offset < inner.Length; offset += 12)
        {
            var digit = 0;
            for (var bit = 0; bit < 4; bit++)
            {
                var pair = inner.Substring(offset + bit * 3, 3);
                if (pair == "110")
                {
                    // Bits are read most significant first, matching the bit order the encoder
                    // writes.
                    digit = digit << 1 | 1;
                }
                else if (pair == "100")
                {
                    digit <<= 1;
                }
                else
                {
                    return false;
                }
            }

            // Four bits can hold 10 to 15, which are not digits and make the candidate invalid.
            if (digit > 9)
            {
                return false;
            }

            builder.Append((char)('0' + digit));
        }

        digits = builder.ToString();
        return true;
    }
}
