using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Kodiert Micro-QR-Codes (ISO/IEC 18004, M1 bis M4): ein Suchmuster oben links, Taktspuren in
/// Zeile 0 und Spalte 0, ein Block mit Reed-Solomon-Fehlerkorrektur und vier Masken.
/// </summary>
public static class MicroQr
{
    /// <summary>Die 45 Zeichen des Alphanumeric-Modus; ihr Index ist der Kodierungswert.</summary>
    internal const string AlphanumericCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    // Je Symbolnummer 0 bis 7: M1, M2-L, M2-M, M3-L, M3-M, M4-L, M4-M, M4-Q.
    internal static readonly int[] SymbolVersion = [1, 2, 2, 3, 3, 4, 4, 4];
    internal static readonly int[] DataBits = [20, 40, 32, 84, 68, 128, 112, 80];
    internal static readonly int[] ErrorCorrectionCodewords = [2, 5, 6, 6, 8, 8, 10, 14];

    /// <summary>Breite des Zeichenanzahlfeldes je Version (1 bis 4); 0 fuer einen Modus, den
    /// die Version nicht kennt.</summary>
    internal static readonly int[][] CharacterCountBits =
    [
        [3, 4, 5, 6], // Numeric
        [0, 3, 4, 5], // Alphanumeric
        [0, 0, 4, 5], // Byte
    ];

    /// <summary>Die vier Micro-QR-Masken sind die QR-Masken 1, 4, 6 und 7.</summary>
    internal static readonly int[] QrMask = [1, 4, 6, 7];

    /// <summary>Seitenlaenge in Modulen: 11 fuer M1, je Version zwei mehr.</summary>
    internal static int Size(int version) => 9 + 2 * version;

    /// <summary>
    /// Kodiert den Text in die kleinste passende Version der Stufe; [Zeile, Spalte].
    /// <see cref="MicroQrErrorLevel.None"/> erlaubt nur M1 (Fehlererkennung), L beginnt mit M1.
    /// </summary>
    /// <exception cref="QrEncodingException">Der Text passt in keine Micro-QR-Version dieser Stufe
    /// oder enthaelt Zeichen ausserhalb von ISO-8859-1.</exception>
    public static bool[,] Encode(string text, MicroQrErrorLevel level)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0)
        {
            throw new QrEncodingException("Der Text ist leer.");
        }

        var mode = QrDataEncoder.SelectNarrowestMode(text);
        int[] candidates = level switch
        {
            MicroQrErrorLevel.None => [0],
            MicroQrErrorLevel.L => [0, 1, 3, 5],
            _ => [2, 4, 6],
        };

        foreach (var symbol in candidates)
        {
            var bits = BuildBits(text, mode, symbol);
            if (bits is not null)
            {
                return BuildMatrix(symbol, bits);
            }
        }

        throw new QrEncodingException(
            $"Der Text ({text.Length} Zeichen, Modus {mode}) passt in keine Micro-QR-Version der Stufe {level}.");
    }

    /// <summary>Die Datenbits samt Terminator und Fuellwoertern, oder null, wo sie nicht passen.</summary>
    private static List<bool>? BuildBits(string text, QrEncodingMode mode, int symbol)
    {
        var version = SymbolVersion[symbol];
        var countBits = CharacterCountBits[(int)mode][version - 1];
        if (countBits == 0 || text.Length >= 1 << countBits)
        {
            return null;
        }

        var bits = new List<bool>();
        Append(bits, (int)mode, version - 1);
        Append(bits, text.Length, countBits);
        switch (mode)
        {
            case QrEncodingMode.Numeric:
                for (var index = 0; index < text.Length; index += 3)
                {
                    var group = text.Substring(index, Math.Min(3, text.Length - index));
                    Append(bits, int.Parse(group, System.Globalization.CultureInfo.InvariantCulture), group.Length * 3 + 1);
                }
                break;
            case QrEncodingMode.Alphanumeric:
                for (var index = 0; index < text.Length; index += 2)
                {
                    if (index + 1 < text.Length)
                    {
                        Append(bits, AlphanumericCharacters.IndexOf(text[index]) * 45 + AlphanumericCharacters.IndexOf(text[index + 1]), 11);
                    }
                    else
                    {
                        Append(bits, AlphanumericCharacters.IndexOf(text[index]), 6);
                    }
                }
                break;
            default:
                foreach (var value in Encoding.Latin1.GetBytes(text))
                {
                    Append(bits, value, 8);
                }
                break;
        }

        var capacity = DataBits[symbol];
        if (bits.Count > capacity)
        {
            return null;
        }

        // Der Terminator (2 * Version + 1 Nullbits) wird am Ende der Kapazitaet gekuerzt.
        Append(bits, 0, Math.Min(2 * version + 1, capacity - bits.Count));
        while (bits.Count % 8 != 0 && bits.Count < capacity)
        {
            bits.Add(false);
        }

        // Fuellwoerter 11101100 und 00010001 im Wechsel; ein letztes Halbwort (M1, M3) bleibt null.
        var pad = 0;
        while (bits.Count < capacity)
        {
            if (capacity - bits.Count >= 8)
            {
                Append(bits, pad++ % 2 == 0 ? 0xEC : 0x11, 8);
            }
            else
            {
                bits.Add(false);
            }
        }

        return bits;
    }

    /// <summary>Die Datencodewoerter; das Halbwort von M1 und M3 steht in den oberen vier Bits.</summary>
    internal static byte[] ToCodewords(IReadOnlyList<bool> bits, int count)
    {
        var codewords = new byte[(count + 7) / 8];
        for (var index = 0; index < count; index++)
        {
            if (bits[index])
            {
                codewords[index >> 3] |= (byte)(0x80 >> (index & 7));
            }
        }

        return codewords;
    }

    private static bool[,] BuildMatrix(int symbol, List<bool> dataBits)
    {
        var version = SymbolVersion[symbol];
        var size = Size(version);
        var data = ToCodewords(dataBits, dataBits.Count);
        var errorCorrection = ReedSolomonEncoder.ComputeErrorCorrection(data, ErrorCorrectionCodewords[symbol]);
        var stream = new List<bool>(dataBits);
        foreach (var codeword in errorCorrection)
        {
            Append(stream, codeword, 8);
        }

        var isFunction = FunctionMap(size);
        var modules = new bool[size, size];
        DrawFunctionPatterns(modules, size);
        var index = 0;
        foreach (var (x, y) in DataPositions(isFunction, size))
        {
            modules[x, y] = index < stream.Count && stream[index];
            index++;
        }

        // Gewaehlt wird die Maske mit der hoechsten Bewertung der rechten Spalte und der unteren Zeile.
        bool[,]? best = null;
        var bestScore = -1;
        for (var mask = 0; mask < 4; mask++)
        {
            var candidate = (bool[,])modules.Clone();
            ApplyMask(candidate, isFunction, mask, size);
            DrawFormat(candidate, FormatWord(symbol, mask));
            var right = 0;
            var bottom = 0;
            for (var i = 1; i < size; i++)
            {
                right += candidate[size - 1, i] ? 1 : 0;
                bottom += candidate[i, size - 1] ? 1 : 0;
            }

            var score = right <= bottom ? right * 16 + bottom : bottom * 16 + right;
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        // Intern [Spalte, Zeile]; geliefert wird [Zeile, Spalte].
        var result = new bool[size, size];
        for (var x = 0; x < size; x++)
        {
            for (var y = 0; y < size; y++)
            {
                result[y, x] = best![x, y];
            }
        }

        return result;
    }

    /// <summary>Suchmuster, Trenner, Taktspuren und Formatbereich, [Spalte, Zeile].</summary>
    internal static bool[,] FunctionMap(int size)
    {
        var map = new bool[size, size];
        for (var x = 0; x < size; x++)
        {
            for (var y = 0; y < size; y++)
            {
                map[x, y] = (x <= 8 && y <= 8) || x == 0 || y == 0;
            }
        }

        return map;
    }

    private static void DrawFunctionPatterns(bool[,] modules, int size)
    {
        for (var x = 0; x < 7; x++)
        {
            for (var y = 0; y < 7; y++)
            {
                var ring = Math.Max(Math.Abs(x - 3), Math.Abs(y - 3));
                modules[x, y] = ring != 2;
            }
        }

        for (var i = 8; i < size; i++)
        {
            modules[i, 0] = i % 2 == 0;
            modules[0, i] = i % 2 == 0;
        }
    }

    /// <summary>Die Datenmodule in Lesereihenfolge: Spaltenpaare von rechts, abwechselnd
    /// aufwaerts und abwaerts, [Spalte, Zeile].</summary>
    internal static IEnumerable<(int X, int Y)> DataPositions(bool[,] isFunction, int size)
    {
        var upward = true;
        for (var right = size - 1; right >= 1; right -= 2)
        {
            for (var step = 0; step < size; step++)
            {
                var y = upward ? size - 1 - step : step;
                for (var offset = 0; offset < 2; offset++)
                {
                    var x = right - offset;
                    if (x >= 1 && !isFunction[x, y])
                    {
                        yield return (x, y);
                    }
                }
            }

            upward = !upward;
        }
    }

    internal static void ApplyMask(bool[,] modules, bool[,] isFunction, int mask, int size)
    {
        for (var x = 0; x < size; x++)
        {
            for (var y = 0; y < size; y++)
            {
                if (!isFunction[x, y] && QrMaskPatterns.Applies(QrMask[mask], x, y))
                {
                    modules[x, y] = !modules[x, y];
                }
            }
        }
    }

    /// <summary>Die 15 Formatbits: Symbolnummer (3 Bit) und Maske (2 Bit), BCH(15,5), mit 0x4445 verknuepft.</summary>
    internal static int FormatWord(int symbol, int mask)
    {
        var data = symbol << 2 | mask;
        var remainder = data << 10;
        for (var bit = 14; bit >= 10; bit--)
        {
            if ((remainder >> bit & 1) != 0)
            {
                remainder ^= 0x537 << (bit - 10);
            }
        }

        return (data << 10 | remainder) ^ 0x4445;
    }

    /// <summary>Bits 14 bis 7 in Zeile 8, Spalten 1 bis 8; Bits 6 bis 0 in Spalte 8, Zeilen 7 bis 1.</summary>
    private static void DrawFormat(bool[,] modules, int word)
    {
        for (var column = 1; column <= 8; column++)
        {
            modules[column, 8] = (word >> (15 - column) & 1) != 0;
        }

        for (var row = 1; row <= 7; row++)
        {
            modules[8, row] = (word >> (row - 1) & 1) != 0;
        }
    }

    private static void Append(List<bool> bits, int value, int count)
    {
        for (var bit = count - 1; bit >= 0; bit--)
        {
            bits.Add((value >> bit & 1) != 0);
        }
    }
}
