/*
 * Turns a string into an Aztec barcode bit matrix, driven by EncodeMatrix. EncodeBits writes the
 * text as a bit string of mode-latched character codes and binary-shift runs.
 * CreateStaffMightHaveBits cuts that string into stuffed codewords, and the first entry of
 * AllSpecs whose capacity fits the word count fixes the size, layer count and word size.
 * GenerateECC appends Reed-Solomon check words over GF(2^wordSize). The Draw methods then paint
 * the finder rings, orientation cells, reference grid, data layers and mode message into one
 * shared bool[,], in that order, so later steps overwrite earlier ones on shared cells. All lookup
 * tables are static readonly fields built once and indexed by the integer values of Mode.
 */
namespace AlnoTo.Barcode;

public static class Aztec
{
    // ================================================================
    // ====================
    // ビットストリーム生成
    // ====================
    // ================================================================

    public static string EncodeBits(string data)
    {
        // A null input throws ArgumentNullException and an empty one throws
        // BarcodeEncodingException, so every later stage sees at least one byte.
        ArgumentNullException.ThrowIfNull(data);

        if (data.Length == 0)
            throw new BarcodeEncodingException("Input data must not be empty");

        // Latin-1 gives exactly one byte per char, so the byte index i also walks the characters;
        // each byte is cast back to char for table lookups.
        var bytes = global::System.Text.Encoding.Latin1.GetBytes(data);
        var sb    = new global::System.Text.StringBuilder();

        // Encoding always starts latched in Upper, and a mode stays in effect until a ShiftCode
        // latch is written.
        var current = Mode.Upper;
        int i       = 0;

        while (i < bytes.Length)
        {
            char ch = (char)bytes[i];

            // 現在のモードでエンコードできる文字
            if (CharToCode[(int)current].TryGetValue(ch, out int code))
            {
                // The code width comes from the mode in force: 5 bits, or 4 in Digit. For example,
                // 'A' in Upper is code 2, written "00010", and '7' in Digit is code 9, written
                // "1001".
                Append(sb, code, ModeBitLength[(int)current]);
                i++;
                continue;
            }

            // モード切替が必要
            var next = GetMode(ch);

            // GetMode returns null for bytes that no table holds; these go out as one binary-shift
            // run, and i is replaced by the index just past the run rather than incremented.
            if (next is null)
            {
                // バイナリシフト必須
                i = AppendBinaryShift(sb, bytes, i, ref current);
                continue;
            }

            // 最短遷移でモード切替
            foreach (var m in Transitions[(current, next.Value)])
            {
                // Each step writes the latch code at the bit width of the mode being left, then
                // moves to the new mode. For "aA": 'a' from Upper writes 28 in 5 bits ("11100")
                // and then 2. 'A' from Lower follows [Digit, Upper], writing 30 in 5 bits and 14
                // in 4 bits ("1110"), then 2 in 5 bits.
                int shiftCode = ShiftCode[(int)current, (int)m];
                Append(sb, shiftCode, ModeBitLength[(int)current]);
                current = m;
            }

            // Every path ends at next, and next is always a mode whose table GetMode found holding
            // ch, so this indexer finds the key.
            Append(sb, CharToCode[(int)current][ch], ModeBitLength[(int)current]);
            i++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Picks a target mode from ranges first, then from table membership. Because Mixed holds ' '
    /// with code 1, a space returns Mixed before the final Upper check is reached; null means no
    /// table holds the byte.
    /// </summary>
    private static Mode? GetMode(char ch)
    {
        if (ch >= '0' && ch <= '9')
            return Mode.Digit;

        if (ch >= 'A' && ch <= 'Z')
            return Mode.Upper;

        if (ch >= 'a' && ch <= 'z')
            return Mode.Lower;

        if (CharToCode[(int)Mode.Punct].ContainsKey(ch))
            return Mode.Punct;

        if (CharToCode[(int)Mode.Mixed].ContainsKey(ch))
            return Mode.Mixed;

        if (ch == ' ')
            return Mode.Upper;

        return null;
    }

    /// <summary>
    /// Punct and Digit are latched back to Upper first, so B/S (31) is always written at 5 bits
    /// from Upper, Lower or Mixed. Apart from that latch, the current mode is unchanged after the
    /// run.
    /// </summary>
    private static int AppendBinaryShift(
        global::System.Text.StringBuilder sb,
        byte[] bytes,
        int index,
        ref Mode current)
    {
        // P/L, D/L からは U/L へ戻してからバイナリシフト
        if (current is Mode.Punct or Mode.Digit)
        {
            foreach (var m in Transitions[(current, Mode.Upper)])
            {
                int shiftCode = ShiftCode[(int)current, (int)m];
                Append(sb, shiftCode, ModeBitLength[(int)current]);
                current = m;
            }
        }

        // バイナリ長検出
        int end = index;

        // The run stops at the first byte some table holds. It is at least one byte long, because
        // the caller only comes here when bytes[index] has no mode.
        while (end < bytes.Length &&
               (GetMode((char)bytes[end]) is null &&
                bytes[end] != ' '))
        {
            end++;
        }

        int len = end - index;

        // B/S
        Append(sb, 31, ModeBitLength[(int)current]);

        // 長さ
        if (len <= 31)
        {
            // Lengths 1–31 fit in 5 bits. Longer runs write 5 zero bits, then len − 31 in 11 bits;
            // for example, 40 bytes give "00000" followed by 9 as "00000001001".
            Append(sb, len, 5);
        }
        else
        {
            Append(sb, 0, 5);
            Append(sb, len - 31, 11);
        }

        // データ
        for (int i = index; i < end; i++)
            Append(sb, bytes[i], 8);

        return end;
    }

    /// <summary>
    /// Writes the low `bits` bits of value, most significant first, and drops any higher bits:
    /// Append(sb, 14, 4) gives "1110" and Append(sb, 18, 4) gives "0010".
    /// </summary>
    private static void Append(
        global::System.Text.StringBuilder sb,
        int value,
        int bits)
    {
        for (int i = bits - 1; i >= 0; i--)
            sb.Append((value >> i & 1) == 1 ? '1' : '0');
    }

    // ----------------------------------------------------------------
    // 文字テーブル
    // ----------------------------------------------------------------

    private static Dictionary<char, int>[] BuildCharToCode()
    {
        // Upper
        var upper = new Dictionary<char, int>
        {
            [' '] = 1
        };

        // Code 1 is space in Upper, Lower, Mixed and Digit. Letters and digits are numbered from 2
        // upward, so 'A'=2 through 'Z'=27 and '0'=2 through '9'=11, followed by ','=12 and '.'=13
        // in Digit.
        for (char ch = 'A'; ch <= 'Z'; ch++)
            upper[ch] = 2 + (ch - 'A');

        // Lower
        var lower = new Dictionary<char, int>
        {
            [' '] = 1
        };

        for (char ch = 'a'; ch <= 'z'; ch++)
            lower[ch] = 2 + (ch - 'a');

        // Digit
        var digit = new Dictionary<char, int>
        {
            [' '] = 1
        };

        for (char ch = '0'; ch <= '9'; ch++)
            digit[ch] = 2 + (ch - '0');

        digit[','] = 12;
        digit['.'] = 13;

        // Mixed
        char[] mixedChars =
        [
            '\x01',
            '\x02',
            '\x03',
            '\x04',
            '\x05',
            '\x06',
            '\x07',
            '\x08',
            '\x09',
            '\x0A',
            '\x0B',
            '\x0C',
            '\x0D',
            '\x1B',
            '\x1C',
            '\x1D',
            '\x1E',
            '\x1F',
            '@',
            '\\',
            '^',
            '_',
            '`',
            '|',
            '~',
            '\x7F'
        ];

        var mixed = new Dictionary<char, int>
        {
            [' '] = 1
        };

        // The 26 mixed characters take codes 2–27 in array order.
        for (int i = 0; i < mixedChars.Length; i++)
            mixed[mixedChars[i]] = 2 + i;

        // Punct
        char[] punctChars =
        [
            '!',
            '"',
            '#',
            '$',
            '%',
            '&',
            '\'',
            '(',
            ')',
            '*',
            '+',
            ',',
            '-',
            '.',
            '/',
            ':',
            ';',
            '<',
            '=',
            '>',
            '?',
            '[',
            ']',
            '{',
            '}'
        ];

        var punct = new Dictionary<char, int>
        {
            ['\r'] = 1
        };

        // Punct maps '\r' to 1 and its 25 listed characters to 6–30 ('!'=6 through '}'=30),
        // leaving 2–5 unassigned here. ',' and '.' therefore appear both here and in Digit.
        for (int i = 0; i < punctChars.Length; i++)
            punct[punctChars[i]] = 6 + i;

        // The array order must match the Mode values, because every lookup indexes CharToCode with
        // (int)mode.
        return
        [
            upper,
            lower,
            mixed,
            punct,
            digit
        ];
    }

    // ----------------------------------------------------------------
    // モード切替コード
    // ----------------------------------------------------------------

    private static int[,] BuildShiftCode()
    {
        // Rows are the mode being left and columns the mode entered, both as Mode integers; -1
        // marks pairs with no direct latch. Every step of every path in Transitions lands on a set
        // entry, so EncodeBits never outputs a -1.
        var table = new int[5, 5];

        for (int i = 0; i < 5; i++)
            for (int j = 0; j < 5; j++)
                table[i, j] = -1;

        table[0, 1] = 28; // U/L -> L/L
        table[0, 2] = 29; // U/L -> M/L
        table[0, 4] = 30; // U/L -> D/L

        table[1, 2] = 29; // L/L -> M/L
        table[1, 4] = 30; // L/L -> D/L

        table[2, 1] = 28; // M/L -> L/L
        table[2, 0] = 29; // M/L -> U/L
        table[2, 3] = 30; // M/L -> P/L

        table[3, 0] = 31; // P/L -> U/L
        // 14 is written at Digit's 4-bit width, while every other latch code here is written at 5
        // bits.
        table[4, 0] = 14; // D/L -> U/L

        return table;
    }

    // ================================================================
    // ========================
    // 最適層数選択
    // ========================
    // ================================================================

    internal static IEnumerable<SymbolSpec> SpecsWithSize(int size)
    {
        // Sizes 19, 23 and 27 each occur twice in AllSpecs, once compact and once full, so this
        // can yield two specs.
        foreach (var spec in AllSpecs)
            if (spec.Size == size)
                yield return spec;
    }

    internal static int GetPrimitivePolynomial(int wordSize)
    {
        return PrimitivePolynomialFor(wordSize);
    }

    public static bool[,] EncodeMatrix(string data)
    {
        var bits = EncodeBits(data);

        // --- 最小サイズ選択 ---
        SymbolSpec? spec = null;

        foreach (var m in AllSpecs)
        {
            // The word count is recomputed for each candidate because stuffing depends on word
            // size. A spec fits when (words + 3) × 100 / 77 is below its capacity: 10 words give
            // 16.88 < 17 and pick the 15-cell compact spec, while 11 words give 18.18 and move on
            // to the 19-cell spec. A fit also implies words < Capacity, which leaves room for
            // check words.
            if ((CreateStaffMightHaveBits(bits, m.WordSize).Count + 3) * 100.0 / 77.0 < m.Capacity)
            {
                spec = m;
                break;
            }
        }

        if (spec is null)
        {
            throw new BarcodeEncodingException("Input too long");
        }

        var specVal = spec.Value;

        // --- グリッド確定 ---
        int size     = specVal.Size;
        bool compact = specVal.IsCompact;
        int layers   = specVal.Layers;
        bool[,] matrix     = new bool[size, size];

        // --- CreateStaffMightHaveBits + Galois field ---
        var wordSize  = specVal.WordSize;
        // Repeats the stuffing for the chosen word size, matching what the selection loop measured
        // for this spec.
        var words     = CreateStaffMightHaveBits(bits, wordSize);
        int n         = words.Count;
        // Sized to Capacity: the first n slots hold data words and the rest receive check words
        // from GenerateECC.
        var codewords = new int[specVal.Capacity];

        for (int i = 0; i < n; i++)
            codewords[i] = words[i];

        // The field has 2^wordSize elements, for example 64 for 6-bit words, reduced with 67.
        GenerateECC(codewords, n, specVal.Capacity - n, 1 << wordSize, PrimitivePolynomialFor(wordSize));

        // --- Bulls-Eye ---
        int center      = size / 2;
        // bullsEyeOff (5 compact, 7 full) is also the ring radius used for the orientation cells
        // and the mode message.
        int bullsEyeOff = compact ? 5 : 7;
        DrawBullsEye(matrix, center, bullsEyeOff);

        // --- Orientation Marks ---
        DrawOrientationMarks(matrix, center, bullsEyeOff);

        // --- Reference Grid ---
        DrawReferenceGrid(matrix, size, center, bullsEyeOff, compact);

        // --- Data Layers ---
        DrawDataLayers(matrix, size, center, bullsEyeOff, compact, layers, wordSize, codewords);

        // --- Mode Message ---
        DrawModeMessage(matrix, center, compact, layers, n);

        return matrix;
    }

    private static int PrimitivePolynomialFor(int wordSize)
    {
        // Maps word size to the value XORed in GenerateECC when doubling overflows. AllSpecs only
        // uses 6, 8 and 10, so 12 is reached only through GetPrimitivePolynomial, and any other
        // size throws.
        return wordSize switch
        {
            6 => 67,
            8 => 301,
            10 => 1033,
            12 => 4201,
            _ => throw new BarcodeEncodingException($"Invalid number of layers: {wordSize}")
        };
    }

    // ================================================================
    // Bit Stuffing
    // ================================================================

    private static List<int> CreateStaffMightHaveBits(string bits, int wordSize)
    {
        // Once a word has collected wordSize−1 identical bits, the opposite bit is appended, so no
        // full word is all zeros or all ones; the next input bit starts a new word. For example,
        // with wordSize 6 the input "00000" becomes "000001" = 1.
        var words   = new List<int>();
        var current = new global::System.Text.StringBuilder();

        foreach (var bit in bits)
        {
            current.Append(bit);

            var seg = current.ToString();

            // Checked only at exactly wordSize−1 bits, so only the last bit of a word is ever
            // stuffed.
            if (seg.Length == wordSize - 1 && !seg.Contains('1'))
                current.Append('1');
            else if (seg.Length == wordSize - 1 && !seg.Contains('0'))
                current.Append('0');

            if (current.Length >= wordSize)
            {
                words.Add(Convert.ToInt32(current.ToString(), 2));
                current.Clear();
            }
        }

        // The tail is padded with '1's, and if that gives all ones the final bit is forced to '0'.
        // So "11" becomes "111111" and then "111110" = 62, while "000" becomes "000111" = 7.
        if (current.Length > 0)
        {
            var last = current.ToString().PadRight(wordSize, '1');

            if (!last.Contains('0'))
                last = last[..^1] + '0';

            words.Add(Convert.ToInt32(last, 2));
        }

        return words;
    }

    // ================================================================
    // Reed-Solomon (GF)
    // ================================================================

    private static void GenerateECC(
        int[] data,
        int dataSize,
        int eccSize,
        int gfPrim,
        int primitive)
    {
        // Builds exp/log tables for the field, forms the generator polynomial, then runs a
        // shift-register division that leaves eccSize check words in
        // data[dataSize..dataSize+eccSize). data needs at least dataSize + eccSize elements.
        var gfState = new GaloisField
        {
            FieldSize = gfPrim,
            LogTable  = new int[gfPrim],
            ExpTable  = new int[gfPrim]
        };

        gfState.ExpTable[0] = 1;

        for (int i = 1; i < gfPrim; i++)
        {
            // Doubling with reduction: with gfPrim 16 and primitive 19 the sequence runs 1, 2, 4,
            // 8, 16^19=3, 6, 12, 24^19=11. It first returns to 1 at index 15, so LogTable[1] is
            // 15, which the modulo 15 in Multiply folds back to 0.
            gfState.ExpTable[i] = gfState.ExpTable[i - 1] * 2;

            if (gfState.ExpTable[i] >= gfPrim)
                gfState.ExpTable[i] ^= primitive;

            gfState.LogTable[gfState.ExpTable[i]] = i;
        }

        // generator polynomial
        var gen = new int[eccSize + 1];
        gen[0] = 1;

        // Multiplies in (x + α^i) for i = 1..eccSize, with gen[k] holding the coefficient of x^k;
        // after two steps gen = [α³, α ^ α², 1]. Running j downward keeps gen[j−1] unmodified
        // until it is used.
        for (int i = 1; i <= eccSize; i++)
        {
            gen[i] = gen[i - 1];

            for (int j = i - 1; j > 0; j--)
                gen[j] = gen[j - 1] ^ Multiply(gen[j], gfState.ExpTable[i], gfState);

            gen[0] = Multiply(gen[0], gfState.ExpTable[i], gfState);
        }

        // The check words start at zero and serve as the division register.
        for (int i = dataSize; i < dataSize + eccSize; i++)
            data[i] = 0;

        for (int i = 0; i < dataSize; i++)
        {
            // The feedback term is the next data word XOR the register's leading entry. Each entry
            // becomes b·gen XOR the following old entry, which shifts the register; ascending j
            // reads data[dataSize+j+1] before it is overwritten.
            int b = data[dataSize] ^ data[i];

            for (int j = 0; j < eccSize; j++)
            {
                data[dataSize + j] = Multiply(b, gen[eccSize - j - 1], gfState);

                if (j < eccSize - 1)
                    data[dataSize + j] ^= data[dataSize + j + 1];
            }
        }
    }

    private static int Multiply(int a, int b, in GaloisField gfState)
    {
        // Zero has no logarithm, so it returns early.
        if (a == 0 || b == 0)
            return 0;

        // Adds logarithms modulo FieldSize−1; in GF(16), 8·8 = ExpTable[(3+3)%15] = ExpTable[6] =
        // 12.
        return gfState.ExpTable[(gfState.LogTable[a] + gfState.LogTable[b]) % (gfState.FieldSize - 1)];
    }


    private static void DrawBullsEye(
        bool[,] matrix,
        int center,
        int bullsEyeOff)
    {
        // Covers offsets −off..off−1 on both axes. A cell is true when max(|i|,|j|) is even, so
        // the center is dark, ring 1 light and ring 2 dark; the +off row and column are not set
        // here.
        int maxC = bullsEyeOff;

        for (int i = -maxC; i < maxC; i++)
        {
            for (int j = -maxC; j < maxC; j++)
            {
                matrix[center + j, center + i] =
                    (Math.Max(Math.Abs(i), Math.Abs(j)) + 1) % 2 == 1;
            }
        }
    }

    // ================================================================
    // Orientation Marks
    // ================================================================

    private static void DrawOrientationMarks(
        bool[,] matrix,
        int center,
        int bullsEyeOff)
    {
        // Sets six cells to true and clears none. Three sit around the (center−off, center−off)
        // corner; the other three have second index center+off, at first indices center−off,
        // center−off+1 and center+off−1.
        matrix[center - bullsEyeOff, center - bullsEyeOff] = true;
        matrix[center - bullsEyeOff + 1, center - bullsEyeOff] = true;
        matrix[center - bullsEyeOff, center - bullsEyeOff + 1] = true;

        matrix[center - bullsEyeOff, center + bullsEyeOff] = true;
        matrix[center - bullsEyeOff + 1, center + bullsEyeOff] = true;
        matrix[center + bullsEyeOff - 1, center + bullsEyeOff] = true;
    }

    // ================================================================
    // Reference Grid
    // ================================================================

    private static void DrawReferenceGrid(
        bool[,] matrix,
        int size,
        int center,
        int bullsEyeOff,
        bool compact)
    {
        // Compact symbols get no grid.
        if (compact)
            return;

        const int dashed = 16;

        for (int i = -center; i <= center; i++)
        {
            for (int j = -center; j <= center; j++)
            {
                // Cells within bullsEyeOff of the center on both axes are skipped, so the finder
                // is left as drawn.
                if (-bullsEyeOff <= i && i <= bullsEyeOff && -bullsEyeOff <= j && j <= bullsEyeOff)
                {
                    continue;
                }

                // A cell is on a grid line when either offset is a multiple of 16, and Mod keeps
                // negative offsets working (−16 gives 0). Along a line, cells where i + j is even
                // are dark. For size 37 (center 18), the lines fall at offsets −16, 0 and 16.
                if (Mod(i, dashed) == 0 || Mod(j, dashed) == 0)
                {
                    matrix[center + j, center + i] = Mod(i + j + 1, 2) == 1;
                }
            }
        }
    }

    // ================================================================
    // Mode Message
    // ================================================================

    private static void DrawModeMessage(
        bool[,] matrix,
        int center,
        bool compact,
        int layers,
        int dataWordCount)
    {
        // 7 words (compact) or 10 (full) of 4 bits each give 28 or 40 bits, placed on the ring at
        // distance center2 from the center.
        var modeMessage = EncodeModeMessage(compact, layers, dataWordCount);

        var sb = new global::System.Text.StringBuilder();

        foreach (var word in modeMessage)
            AppendBits(sb, word, 4);

        int center2       = compact ? 5 : 7;
        int messageLength = compact ? 7 : 11;
        int message        = 0;

        foreach (var bit in sb.ToString())
        {
            // Full symbols skip slot 5 of each 11-slot side: on side 0 that slot gives j = 5 + 2 −
            // 7 = 0, the center grid line, leaving 4 × 10 slots for 40 bits. Compact symbols use 4
            // × 7 = 28 slots.
            if (!compact && message % messageLength == 5)
                message++;

            int i, j;

            // The sides are walked in turn, each starting two cells in: first index fixed at
            // −center2 with the second rising, then second at +center2 with the first rising, then
            // first at +center2 with the second falling, then second at −center2 with the first
            // falling.
            if (message >= 0 && message < messageLength)
            {
                j = message + 2 - center2;
                i = -center2;
            }
            else if (message < messageLength * 2)
            {
                j = center2;
                i = message % messageLength + 2 - center2;
            }
            else if (message < messageLength * 3)
            {
                j = center2 - message % messageLength - 2;
                i = center2;
            }
            else
            {
                j = -center2;
                i = center2 - message % messageLength - 2;
            }

            matrix[center + i, center + j] = bit == '1';
            message++;
        }
    }

    // ================================================================
    // Mode Message Encoding
    // ================================================================

    private static int[] EncodeModeMessage(
        bool compact,
        int layers,
        int dataWordCount)
    {
        int[] parts;
        int messageSizeInWords;

        if (compact)
        {
            // Packs layers−1 in 2 bits and dataWordCount−1 in 6 bits: 1 layer and 10 words give
            // "00"+"001001", which splits into [0, 9]. ToBits drops any higher bits of a value
            // that does not fit.
            var bits = ToBits(layers - 1, 2) + ToBits(dataWordCount - 1, 6);
            parts            = [Convert.ToInt32(bits[..4], 2), Convert.ToInt32(bits[4..8], 2)];
            messageSizeInWords = 7;
        }
        else
        {
            // Full symbols pack layers−1 in 5 bits and dataWordCount−1 in 11 bits, giving four
            // 4-bit words.
            var bits = ToBits(layers - 1, 5) + ToBits(dataWordCount - 1, 11);
            parts = [
                Convert.ToInt32(bits[..4], 2),
                Convert.ToInt32(bits[4..8], 2),
                Convert.ToInt32(bits[8..12],  2),
                Convert.ToInt32(bits[12..16], 2)
            ];
            messageSizeInWords = 10;
        }

        var message = new int[messageSizeInWords];

        for (int i = 0; i < parts.Length; i++)
            message[i] = parts[i];

        // Check words over GF(16) reduced with 19: 5 for compact, 6 for full.
        GenerateECC(message, parts.Length, messageSizeInWords - parts.Length, 16, 19);

        return message;
    }

    // ================================================================
    // Layer Encoding
    // ================================================================

    private static void DrawDataLayers(
        bool[,] matrix,
        int size,
        int center,
        int bullsEyeOff,
        bool compact,
        int layers,
        int wordSize,
        int[] data)
    {
        var sb = new global::System.Text.StringBuilder();

        foreach (var word in data)
            AppendBits(sb, word, wordSize);

        // Reversing the whole stream puts the last bit of the last check word first, so positions
        // fill from the end of the codeword array backward.
        var reversed = new string(sb.ToString().Reverse().ToArray());

        // Two bits go to each position: 17 six-bit words give 102 bits and 51 positions.
        var positions = GetLayerPos(
            center,
            bullsEyeOff,
            compact,
            layers,
            reversed.Length / 2);

        for (int i = 0; i < positions.Count; i++)
        {
            matrix[positions[i].P0.Row, positions[i].P0.Col] = reversed[i * 2] == '1';
            matrix[positions[i].P1.Row, positions[i].P1.Col] = reversed[i * 2 + 1] == '1';
        }
    }

    // ================================================================
    // Layer Location
    // ================================================================

    internal static List<((int Row, int Col) P0, (int Row, int Col) P1)> GetLayerPos(
        int center,
        int bullsEyeOff,
        bool compact,
        int layers,
        int wordCountInLayer)
    {
        // Walks a spiral of cell pairs side by side (cursorMove 0–3: top row, right column, bottom
        // row, left column), starting at row center−off−1, column center−off. Each pair straddles
        // two adjacent rows or columns.
        var result = new List<((int Row, int Col) P0, (int Row, int Col) P1)>(wordCountInLayer);

        int distance0   = 2;
        int cursorMove = 0;
        int layerIndex = 0;

        // 初期位置（上側中央から右へ）
        int x = center - bullsEyeOff;
        int y = center - bullsEyeOff - 1;

        for (int i = 0; i < wordCountInLayer; i++)
        {
            distance0++;

            // The side length grows by 4 per layer. For compact, off 5, layer 0: distance1 = 10 +
            // 0 + 4 = 14, and distance0 rises from 3, so a side turns on its 13th pair (distance0
            // = 15). Layer 1 gives 18, and 17 pairs per side.
            int distance1 = bullsEyeOff * 2 + layerIndex * 4 + (compact ? 4 : 3);

            // Checked before each pair, so the throw happens only when a pair would fall in layer
            // number `layers`.
            if (layerIndex >= layers)
            {
                throw new BarcodeEncodingException(
                    "Not enough space for word size. Try lower reed solomon level");
            }

            (int Row, int Col) pos0, pos1;

            // ----------------------------------------------------------------
            // TOP ROW
            // ----------------------------------------------------------------
            if (cursorMove == 0)
            {
                // Full symbols only: when row y lies on a grid line, pos0 moves one row further;
                // when y−1 does, pos1 moves to y−2. This keeps data off the reference grid.
                int dx0 = (compact || Mod(center - y, 16) != 0) ? 0 : 1;
                int dx1 = (!compact && Mod(center - y + 1, 16) == 0) ? 2 : 1;

                pos0 = (y - dx0, x);
                pos1 = (y - dx1, x);

                x++;

                // At the corner, the last x step is undone and the cursor moves one row down to
                // start the right column.
                if (distance0 > distance1)
                {
                    distance0 = 2;
                    cursorMove = 1;
                    x--;
                    y++;
                }

                // After stepping, an x or y that lands on a grid line is moved past it.
                if (!compact && Mod(center - x, 16) == 0) x++;
                if (!compact && Mod(center - y, 16) == 0) y++;
            }
            // ----------------------------------------------------------------
            // RIGHT COLUMN
            // ----------------------------------------------------------------
            else if (cursorMove == 1)
            {
                int dy0 = (compact || Mod(center - x, 16) != 0) ? 0 : 1;
                int dy1 = (!compact && Mod(center - x + 1, 16) == 0) ? 2 : 1;

                pos1 = (y, x - dy0);
                pos0 = (y, x - dy1);

                y++;

                if (distance0 > distance1)
                {
                    distance0 = 2;
                    cursorMove = 2;
                    // Turns to the bottom row: two columns back, one more if the next column is a
                    // grid line, and one row up.
                    x -= 2;
                    if (!compact && Mod(center - x - 1, 16) == 0) x--;
                    y--;
                }

                if (!compact && Mod(center - y, 16) == 0) y++;
                if (!compact && Mod(center - x, 16) == 0) x--;
            }
            // ----------------------------------------------------------------
            // BOTTOM ROW
            // ----------------------------------------------------------------
            else if (cursorMove == 2)
            {
                int dx0 = (compact || Mod(center - y, 16) != 0) ? 0 : 1;
                int dx1 = (!compact && Mod(center - y + 1, 16) == 0) ? 2 : 1;

                pos1 = (y - dx0, x);
                pos0 = (y - dx1, x);

                x--;

                if (distance0 > distance1)
                {
                    distance0 = 2;
                    cursorMove = 3;
                    // Turns to the left column: one column forward and two rows up, plus one more
                    // row if the next row is a grid line.
                    x++;
                    y -= 2;
                    if (!compact && Mod(center - y - 1, 16) == 0) y--;
                }

                if (!compact && Mod(center - x, 16) == 0) x--;
                if (!compact && Mod(center - y, 16) == 0) y--;
            }
            // ----------------------------------------------------------------
            // LEFT COLUMN
            // ----------------------------------------------------------------
            else // cursorMove == 3
            {
                int dy0 = (compact || Mod(center - x, 16) != 0) ? 0 : 1;
                int dy1 = (!compact && Mod(center - x - 1, 16) == 0) ? 2 : 1;

                pos0 = (y, x + dy1);
                pos1 = (y, x + dy0);

                y--;

                if (distance0 > distance1)
                {
                    distance0 = 2;
                    cursorMove = 0;
                    // Finishing the left column completes a layer; the next pair starts the top
                    // row again, with distance1 larger by 4.
                    layerIndex++;
                }

                if (!compact && Mod(center - y, 16) == 0) y--;
            }

            result.Add((pos0, pos1));
        }

        return result;
    }

    // ================================================================
    // Utils
    // ================================================================

    private static int Mod(int value, int mod)
    {
        // C# % keeps the dividend's sign, so negative results are shifted up: Mod(−3, 16) = 13.
        int m = value % mod;
        return m >= 0 ? m : m + mod;
    }

    private static string ToBits(
        int value,
        int bitLength)
    {
        // Uses the same most-significant-first, truncating rule as Append.
        var sb = new global::System.Text.StringBuilder();

        AppendBits(sb, value, bitLength);

        return sb.ToString();
    }

    private static void AppendBits(
        global::System.Text.StringBuilder sb,
        int value,
        int bitLength)
    {
        for (int i = bitLength - 1; i >= 0; i--)
            sb.Append((value >> i & 1) == 1 ? '1' : '0');
    }

    static SymbolSpec[] GenerateList()
    {
        // Entries are (Size, IsCompact, Layers, Capacity, WordSize), listed in the order
        // EncodeMatrix searches them. Compact sizes follow 11 + 4·layers. Word size is 6 for 1–2
        // layers, 8 for 3–8 and 10 for 9–22.
        return [
            new SymbolSpec(15,   true, 1,  17 ,    6 ),
            new SymbolSpec(19,  false, 1,  21 ,    6 ),
            new SymbolSpec(19,   true, 2,  40 ,    6 ),
            new SymbolSpec(23,  false, 2,  48 ,    6 ),
            new SymbolSpec(23,   true, 3,  51 ,    8 ),
            new SymbolSpec(27,  false, 3,  60 ,    8 ),
            new SymbolSpec(27,   true, 4,  76 ,    8 ),
            new SymbolSpec(31,  false, 4,  88 ,    8 ),
            new SymbolSpec(37,  false, 5,  120,    8 ),
            new SymbolSpec(41,  false, 6,  156,    8 ),
            new SymbolSpec(45,  false, 7,  196,    8 ),
            new SymbolSpec(49,  false, 8,  240,    8 ),
            new SymbolSpec(53,  false, 9,  230,    10),
            new SymbolSpec(57,  false, 10, 272,    10),
            new SymbolSpec(61,  false, 11, 316,    10),
            new SymbolSpec(67,  false, 12, 364,    10),
            new SymbolSpec(71,  false, 13, 416,    10),
            new SymbolSpec(75,  false, 14, 470,    10),
            new SymbolSpec(79,  false, 15, 528,    10),
            new SymbolSpec(83,  false, 16, 588,    10),
            new SymbolSpec(87,  false, 17, 652,    10),
            new SymbolSpec(91,  false, 18, 720,    10),
            new SymbolSpec(95,  false, 19, 790,    10),
            new SymbolSpec(101, false, 20, 864,    10),
            new SymbolSpec(105, false, 21, 940,    10),
            new SymbolSpec(109, false, 22, 1020,   10)
        ];
    }

    // ----------------------------------------------------------------
    // Build shortest mode transition paths
    // ----------------------------------------------------------------

    private static Dictionary<(Mode From, Mode To), Mode[]> BuildTransitions()
    {
        // Holds one path for each of the 20 ordered pairs of distinct modes, each ending at its
        // target. Every step is one ShiftCode latch, and same-mode pairs have no entry.
        var result = new Dictionary<(Mode, Mode), Mode[]>();

        result[(Mode.Upper, Mode.Lower)]  = [Mode.Lower];
        result[(Mode.Upper, Mode.Mixed)]  = [Mode.Mixed];
        result[(Mode.Upper, Mode.Digit)]  = [Mode.Digit];
        result[(Mode.Upper, Mode.Punct)]  = [Mode.Mixed, Mode.Punct];

        result[(Mode.Lower, Mode.Upper)]  = [Mode.Digit, Mode.Upper];
        result[(Mode.Lower, Mode.Mixed)]  = [Mode.Mixed];
        result[(Mode.Lower, Mode.Digit)]  = [Mode.Digit];
        result[(Mode.Lower, Mode.Punct)]  = [Mode.Mixed, Mode.Punct];

        result[(Mode.Mixed, Mode.Upper)]  = [Mode.Upper];
        result[(Mode.Mixed, Mode.Lower)]  = [Mode.Lower];
        result[(Mode.Mixed, Mode.Punct)]  = [Mode.Punct];
        result[(Mode.Mixed, Mode.Digit)]  = [Mode.Upper, Mode.Digit];

        result[(Mode.Punct, Mode.Upper)]  = [Mode.Upper];
        result[(Mode.Punct, Mode.Lower)]  = [Mode.Upper, Mode.Lower];
        result[(Mode.Punct, Mode.Mixed)]  = [Mode.Upper, Mode.Mixed];
        result[(Mode.Punct, Mode.Digit)]  = [Mode.Upper, Mode.Digit];

        result[(Mode.Digit, Mode.Upper)]  = [Mode.Upper];
        result[(Mode.Digit, Mode.Lower)]  = [Mode.Upper, Mode.Lower];
        result[(Mode.Digit, Mode.Mixed)]  = [Mode.Upper, Mode.Mixed];
        result[(Mode.Digit, Mode.Punct)]  = [Mode.Upper, Mode.Mixed, Mode.Punct];

        return result;
    }

    /// <summary>
    /// Bits per code in each mode, indexed by Mode: 4 for Digit and 5 for the others.
    /// </summary>
    private static readonly int[] ModeBitLength = [5, 5, 5, 5, 4];

    /// <summary>
    /// Static readonly fields are initialized in text order, but none of these builders reads
    /// another table, so their order does not matter.
    /// </summary>
    private static readonly Dictionary<char, int>[] CharToCode = BuildCharToCode();

    private static readonly int[,] ShiftCode = BuildShiftCode();

    private static readonly Dictionary<(Mode From, Mode To), Mode[]> Transitions = BuildTransitions();

    private static readonly SymbolSpec[] AllSpecs = GenerateList();

    /// <summary>
    /// Capacity counts codewords of WordSize bits, data and check words together.
    /// </summary>
    internal readonly record struct SymbolSpec(
        int Size,
        bool IsCompact,
        int Layers,
        int Capacity,
        int WordSize);

    /// <summary>
    /// These values index CharToCode, ShiftCode and ModeBitLength, so they must stay 0–4 in this
    /// order.
    /// </summary>
    private enum Mode
    {
        Upper = 0,
        Lower = 1,
        Mixed = 2,
        Punct = 3,
        Digit = 4
    }

    /// <summary>
    /// ExpTable[i] is 2^i in the field, LogTable is its inverse and FieldSize is the number of
    /// elements; Multiply takes the struct by `in`.
    /// </summary>
    private struct GaloisField
    {
        public int[] ExpTable;

        public int[] LogTable;

        public int FieldSize;
    }
}
