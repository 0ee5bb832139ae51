/*
 * Turns a string into a square ECC200 Data Matrix module grid. Text becomes ASCII-mode codewords,
 * with digit pairs packed and characters 128–255 placed behind an upper shift. The smallest of
 * nine sizes whose data capacity fits is picked, the data is padded to that capacity, and
 * Reed–Solomon check codewords are appended. The codeword bits are laid into the inner region in
 * the diagonal order from PlaceModules, and Encode wraps that region in the finder and timing
 * border. ModuleCoordinates and TryGetSymbolParameters expose the same order and size table to the
 * reader.
 */
using System;
using System.Collections.Generic;
using App.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// ISO/IEC 16022 Data Matrix ECC200 symbol encoder (ASCII mode, square sizes 10×10 … 26×26).
/// </summary>
public static class DataMatrix
{
    private const int GfPrim = 0x12D;   // x^8+x^5+x^3+x^2+1

    /// <summary>
    /// ExpTable[i] is α^i and LogTable[v] is its inverse; LogTable[0] stays 0, so zero operands
    /// must be skipped, as GfMultiply and ComputeErrorCorrection do.
    /// </summary>
    private static readonly int[] ExpTable = new int[256];  // exp
    private static readonly int[] LogTable = new int[256];  // log

    /// <summary>
    /// Ordered by ascending size, so the first entry whose data capacity fits is the smallest
    /// symbol; Size includes the one-module border on each side.
    /// </summary>
    private static readonly (int DataCodewords, int ErrorCodewords, int Size)[] SymbolSizes =
    {
        (3, 5, 10),
        (5, 7, 12),
        (8, 10, 14),
        (12, 12, 16),
        (18, 14, 18),
        (22, 18, 20),
        (30, 20, 22),
        (36, 24, 24),
        (44, 28, 26),
    };

    static DataMatrix()
    {
        // Repeated doubling modulo GfPrim walks all 255 nonzero field elements: x goes 1, 2, 4, …,
        // 128, then 256 ^ 0x12D = 45.
        int x = 1;

        for (int i = 0; i < 255; i++)
        {
            ExpTable[i] = x;
            LogTable[x] = i;
            x <<= 1;
            if (x >= 256) x ^= GfPrim;
        }

        // α^255 equals α^0 = 1, so the extra slot keeps a lookup at index 255 valid.
        ExpTable[255] = ExpTable[0];
    }

    /// <summary>Codewords (einschließlich Reed-Solomon-Block) ohne Matrix-Layout.</summary>
    public static IReadOnlyList<int> EncodeCodewords(string data)
        => BuildCodewords(data, out _);

    /// <summary>Render the Data Matrix as a module matrix including finder and timing patterns (true = dark module).</summary>
    public static bool[,] Encode(string data)
    {
        IReadOnlyList<int> codewords = BuildCodewords(data, out int size);

        // The data region excludes the border, e.g. a 12×12 symbol has a 10×10 region.
        int inner = size - 2;
        int[,] inner2d = PlaceCodewords(codewords, inner);

        bool[,] b = new bool[size, size];
        for (int r = 0; r < size; r++)
        {
            for (int c = 0; c < size; c++)
            {
                bool dark;
                // Branch order settles the corners: column 0 wins over the top row, so (0,0) is
                // dark, and the bottom row wins over the right column.
                if (c == 0) dark = true;                           // left finder (solid)
                else if (r == size - 1) dark = true;               // bottom finder (solid)
                else if (r == 0) dark = (c % 2 == 0);              // top timing
                else if (c == size - 1) dark = (r % 2 == 1);       // right timing
                else dark = inner2d[r - 1, c - 1] == 1;            // data region (offset by border)
                b[r, c] = dark;
            }
        }

        return b;
    }

    private static IReadOnlyList<int> BuildCodewords(string c, out int d)
    {
        ArgumentNullException.ThrowIfNull(c, StringTable.GetString0());
        if (c.Length == 0) throw new BarcodeEncodingException(StringTable.GetString1());

        // 1) ASCII-Codeword-Stream (Ziffernpaare / Extended ASCII)
        List<int> b = EncodeAscii(c);

        // 2) kleinste Symbolgröße, die reinpasst
        (int a, int e, int f)? g = null;

        // Example: 4 codewords skip (3,5,10) and stop at (5,7,12), giving a 12×12 symbol with 7
        // check codewords.
        foreach ((int, int, int) h in SymbolSizes)
        {
            if (h.Item1 >= b.Count) { g = h; break; }
        }

        if (g is null)
        {
            // More than 44 codewords fit no size, so encoding fails with the count in the message.
            throw new BarcodeEncodingException($"{StringTable.GetText446()}{b.Count}{StringTable.GetText447()}" + StringTable.GetText448());
        }

        // 3) pad with 129 (pad) then randomized fill codewords
        Pad(b, g.Value.Item1);
        // Check codewords are computed over the padded data, so Pad must run first.
        int[] ec = ComputeErrorCorrection(b, g.Value.Item2);

        List<int> codewords = new List<int>(b.Count + ec.Length);
        codewords.AddRange(b);
        codewords.AddRange(ec);

        d = g.Value.Item3;
        return codewords;
    }

    private static List<int> EncodeAscii(string c)
    {
        List<int> b = new List<int>();
        int i = 0;

        while (i < c.Length)
        {
            // A digit pair becomes one codeword, 130 plus its value: "12A" yields 142, then 'A'
            // (65) + 1 = 66. A lone trailing digit falls through to the single-character case.
            if (i + 1 < c.Length && IsDigit(c[i]) && IsDigit(c[i + 1]))
            {
                // two digits
                int pair = ((c[i] - '0') * 10) + (c[i + 1] - '0');
                b.Add(pair + 130);
                i += 2;
                continue;
            }

            char ch = c[i];

            if (ch <= 127)
            {
                b.Add(ch + 1);
                i++;
                continue;
            }

            // Characters 128–255 take two codewords, the shift 235 and the value minus 127, so 233
            // gives 235, 106; anything above 255 throws.
            if (ch <= 255)
            {
                b.Add(235);          // FNC4 / upper shift
                b.Add((ch - 128) + 1);
                i++;
                continue;
            }

            throw new BarcodeEncodingException($"{StringTable.GetString122()}{ch}{StringTable.GetString165()}{((int)ch).ToString(StringTable.GetString166())}{StringTable.GetText449()}" + StringTable.GetText450());
        }

        return b;
    }

    private static bool IsDigit(char c) => c >= '0' && c <= '9';

    private static void Pad(List<int> c, int d)
    {
        // Full data needs no padding; the first pad is plain 129 and later ones are scrambled by
        // their 1-based position.
        if (c.Count >= d) return;

        c.Add(129); // first pad byte is literal

        while (c.Count < d)
        {
            int e = c.Count + 1;
            // Example: position 3 gives (149·3 mod 253)+1 = 195, then 129+195 = 324, wrapped to
            // 70.
            int b = ((149 * e) % 253) + 1;
            int f = 129 + b;
            if (f > 254) f -= 254;
            c.Add(f);
        }
    }

    // ---- GF(256) / Reed-Solomon ----

    private static int[] ComputeErrorCorrection(IReadOnlyList<int> c, int d)
    {
        // Polynomial division as a shift register: b holds the running remainder, and each
        // codeword's feedback f0 is multiplied into every generator coefficient. The final b is
        // the d check codewords, highest order first.
        int[] gen = BuildGenerator(d);
        int[] b = new int[d];

        foreach (int cw in c)
        {
            int f0 = cw ^ b[0];
            System.Array.Copy(b, 1, b, 0, d - 1);
            b[d - 1] = 0;

            if (f0 != 0)
            {
                int n = LogTable[f0];
                for (int j = 0; j < d; j++)
                {
                    // gen holds logarithms, so multiplying by f0 is adding exponents mod 255.
                    b[j] ^= ExpTable[(n + gen[j]) % 255];
                }
            }
        }

        return b;
    }

    private static int[] BuildGenerator(int c)
    {
        // b[j] is the coefficient of x^j; each pass multiplies the product by (x + α^i) for i =
        // 1…c, and m is the current degree.
        int[] b = new int[c + 1];
        b[0] = 1;
        int m = 1;

        for (int i = 1; i <= c; i++)
        {
            for (int j = m; j > 0; j--)
            {
                b[j] = b[j - 1] ^ GfMultiply(b[j], ExpTable[i % 255]);
            }
            b[0] = GfMultiply(b[0], ExpTable[i % 255]);
            m++;
        }

        // d[j] stores the log of the coefficient for x^(c-1-j)
        int[] d = new int[c];
        // The leading coefficient b[c] is 1 and is left out; reversing puts the highest remaining
        // power first to match the remainder order in ComputeErrorCorrection.
        for (int j = 0; j < c; j++) d[j] = LogTable[b[c - 1 - j]];

        return d;
    }

    private static int GfMultiply(int c, int d)
    {
        if (c == 0 || d == 0) return 0;
        return ExpTable[(LogTable[c] + LogTable[d]) % 255];
    }

    // ---- module placement ----

    private static int[,] PlaceCodewords(IReadOnlyList<int> c, int d)
    {
        // -1 marks modules the placement never reached, so the corner and remainder steps can find
        // them.
        int[,] e = new int[d, d];
        for (int r = 0; r < d; r++)
        {
            for (int x = 0; x < d; x++) e[r, x] = -1;
        }

        // expand codewords to bit stream (MSB first)
        int[] bits = new int[c.Count * 8];
        for (int i = 0; i < c.Count; i++)
        {
            for (int k = 0; k < 8; k++) bits[i * 8 + k] = (c[i] >> (7 - k)) & 1;
        }

        int bitIndex = 0;

        // Each visited position takes the next bit, so the visit sequence from PlaceModules
        // defines the layout.
        PlaceModules(d, (r, x) => e[r, x] = bits[bitIndex++]);

        // unfilled bottom-right corner: fixed pattern
        if (e[d - 1, d - 1] == -1)
        {
            // Diagonal pattern: the two diagonal modules are dark and the other two are light.
            e[d - 1, d - 1] = 1;
            e[d - 2, d - 2] = 1;
            e[d - 1, d - 2] = 0;
            e[d - 2, d - 1] = 0;
        }

        // final remainder: fill with 0
        for (int r = 0; r < d; r++)
        {
            for (int x = 0; x < d; x++) { if (e[r, x] == -1) e[r, x] = 0; }
        }

        return e;
    }

    internal static List<(int Row, int Col)> ModuleCoordinates(int size)
    {
        List<(int Row, int Col)> list = new List<(int, int)>(size * size);
        // Same visit sequence PlaceCodewords uses, so entry i is the position of bit i of the
        // codeword stream.
        PlaceModules(size, (r, x) => list.Add((r, x)));
        return list;
    }

    internal static bool TryGetSymbolParameters(int size, out int dataCodewords, out int errorCodewords)
    {
        foreach (var options in SymbolSizes)
        {
            if (options.Size == size) { dataCodewords = options.DataCodewords; errorCodewords = options.ErrorCodewords; return true; }
        }

        // Sizes outside the table report false with zero counts.
        dataCodewords = 0;
        errorCodewords = 0;
        return false;
    }

    private static void PlaceModules(int c, Action<int, int> d)
    {
        bool[,] used = new bool[c, c];
        // Placement starts at row 4, column 0 and sweeps diagonals; used stops a module from being
        // placed twice.
        int row = 4, col = 0;

        void Place(int r, int x)
        {
            // Coordinates above or left of the region wrap to the opposite edge with a
            // size-dependent shift: for c = 10, (c+4)%8 is 6, so a wrapped row moves the column by
            // -2.
            if (r < 0) { r += c; x += 4 - (((c + 4) % 8)); }
            if (x < 0) { x += c; r += 4 - (((c + 4) % 8)); }
            used[r, x] = true;
            d(r, x);
        }

        void Utah(int r, int x)
        {
            // Places one codeword's eight bits in an L shape, the first bit two rows up and two
            // columns left of (r, x) and the last bit at (r, x).
            if (used[r, x]) return;
            Place(r - 2, x - 2);
            Place(r - 2, x - 1);
            Place(r - 1, x - 2);
            Place(r - 1, x - 1);
            Place(r - 1, x);
            Place(r, x - 2);
            Place(r, x - 1);
            Place(r, x);
        }

        void Corner1()
        {
            Place(c - 1, 0);
            Place(c - 1, 1);
            Place(c - 1, 2);
            Place(0, c - 2);
            Place(0, c - 1);
            Place(1, c - 1);
            Place(2, c - 1);
            Place(3, c - 1);
        }

        void Corner2()
        {
            Place(c - 3, 0);
            Place(c - 2, 0);
            Place(c - 1, 0);
            Place(0, c - 4);
            Place(0, c - 3);
            Place(0, c - 2);
            Place(0, c - 1);
            Place(1, c - 1);
        }

        void Corner3()
        {
            Place(c - 3, 0);
            Place(c - 2, 0);
            Place(c - 1, 0);
            Place(0, c - 2);
            Place(0, c - 1);
            Place(1, c - 1);
            Place(2, c - 1);
            Place(3, c - 1);
        }

        void Corner4()
        {
            Place(c - 1, 0);
            Place(c - 1, c - 1);
            Place(0, c - 3);
            Place(0, c - 2);
            Place(0, c - 1);
            Place(1, c - 3);
            Place(1, c - 2);
            Place(1, c - 1);
        }

        while (row < c || col < c)
        {
            // Each corner routine places one codeword split across the edges, chosen by the region
            // size modulo 4 or 8, before the diagonal sweep continues.
            if (row == c && col == 0) Corner1();
            else if (row == c - 2 && col == 0 && (c % 4) != 0) Corner2();
            else if (row == c - 2 && col == 0 && (c % 8) == 4) Corner3();
            else if (row == c + 4 && col == 2 && (c % 8) == 0) Corner4();

            while (true)
            {
                // Upward-right sweep, two rows up and two columns right per step, until it leaves
                // the region.
                if (row < c && col >= 0 && !used[row, col]) Utah(row, col);
                row -= 2; col += 2;
                if (row < 0 || col >= c) break;
            }

            // Shift to the start of the next downward-left sweep.
            row += 1; col += 3;

            while (true)
            {
                if (row >= 0 && col < c && !used[row, col]) Utah(row, col);
                row += 2; col -= 2;
                if (row >= c || col < 0) break;
            }

            // Step to the next upward sweep; the outer loop ends once both row and column run past
            // the region.
            row += 3; col += 1;
        }
    }
}
