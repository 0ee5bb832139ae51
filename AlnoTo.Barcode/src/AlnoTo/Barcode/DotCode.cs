namespace AlnoTo.Barcode;

/// <summary>
/// DotCode (ISO/IEC 24728). A two-dimensional symbology built from a mosaic of
/// dots. The module grid is returned as two-state squares (true = dot,
/// false = space).
///
/// The symbol size follows from the length of the input data, either for a
/// requested length:height ratio or for a fixed number of rows and columns.
///
/// Encoder only.
/// </summary>
public static partial class DotCode
{
    private const int Prime = 113;

    private const int InvalidSym = -1000;

    // ---- control code sentinels (outside the 0..255 byte range) ----
    private const int Laa = -1;
    private const int Lab = -2;
    private const int Lac = -3;
    private const int Bin = -4;

    private const int Sfa = -5;
    private const int Sfb = -6;
    private const int Sb2 = -7;
    private const int Sb3 = -8;
    private const int Sb4 = -9;
    private const int Sb5 = -10;
    private const int Sb6 = -11;

    private const int Sfc = -12;
    private const int Sc2 = -13;
    private const int Sc3 = -14;
    private const int Sc4 = -15;
    private const int Sc5 = -16;
    private const int Sc6 = -17;
    private const int Sc7 = -18;

    private const int Bsa = -19;
    private const int Bsb = -20;

    private const int Tma = -21;
    private const int Tmb = -22;
    private const int Tmc = -23;
    private const int Tms = -24;

    private const int Fn1 = -25;
    private const int Fn3 = -27;

    private const int Crl = -28; // "\r\n", B mode only

    private const int Aim = -29;

    // encoder modes
    private const int ModeA = 0;

    private const int ModeB = 1;
    private const int ModeC = 2;
    private const int ModeBin = 3;

    /// <summary>
    /// Encodiert Text (jedes Zeichen muss in 0–255 passen) in ein DotCode-Symbol.
    /// </summary>
    /// <exception cref="BarcodeEncodingException">
    /// Ein Zeichen liegt ausserhalb von 0–255 oder die Daten passen nicht in das
    /// Symbol (Maximallaenge ueberschritten).
    /// </exception>
    public static bool[,] Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Char codes 0..255 become bytes of the same value.
            if (c > 255)
            {
                throw new BarcodeEncodingException(
                    $"Das Zeichen '{c}' (U+{(int)c:X4}) liegt ausserhalb von 0–255; nutze die Byte-Ueberladung fuer Binaerdaten.");
            }

            bytes[i] = (byte)c;
        }

        return Encode(bytes);
    }

    /// <summary>
    /// Encodiert Binaerdaten (0–255) in ein DotCode-Symbol. Ohne Groessenvorgabe
    /// wird ein Laenge:Hoehe-Verhaeltnis von 1,5 angestrebt.
    /// </summary>
    /// <exception cref="BarcodeEncodingException">
    /// Die Daten passen nicht in das Symbol (Maximallaenge ueberschritten).
    /// </exception>
    public static bool[,] Encode(byte[] data)
    {
        return Build(data, ratio: 1.5, rows: -1, columns: -1, forcedMask: -1);
    }

    /// <summary>
    /// Encodiert Binaerdaten mit einem gewuenschten Laenge:Hoehe-Verhaeltnis
    /// (Breite / Hoehe).
    /// </summary>
    /// <exception cref="BarcodeEncodingException">
    /// <paramref name="ratio"/> ist nicht positiv oder die Daten passen nicht in
    /// das Symbol (Maximallaenge ueberschritten).
    /// </exception>
    public static bool[,] Encode(byte[] data, double ratio)
    {
        if (ratio <= 0)
        {
            throw new BarcodeEncodingException("Das Verhaeltnis muss groesser als 0 sein.");
        }

        return Build(data, ratio, rows: -1, columns: -1, forcedMask: -1);
    }

    /// <summary>
    /// Encodiert Binaerdaten in eine fest vorgegebene Anzahl von Zeilen und
    /// Spalten. Zeilen + Spalten muss ungerade sein, und die
    /// Daten (plus Fuellzeichen) muessen in das Symbol passen.
    /// </summary>
    /// <exception cref="BarcodeEncodingException">
    /// Zeilen oder Spalten ausserhalb von 5–200, die Summe ist gerade oder die
    /// Daten passen nicht in das Symbol.
    /// </exception>
    public static bool[,] Encode(byte[] data, int rows, int columns)
    {
        if (rows < 5 || rows > 200)
        {
            throw new BarcodeEncodingException("Die Zeilenzahl muss 5 bis 200 betragen.");
        }

        if (columns < 5 || columns > 200)
        {
            throw new BarcodeEncodingException("Die Spaltenzahl muss 5 bis 200 betragen.");
        }

        // With an odd sum exactly one side is even, so rows * columns is even and the x + y even
        // positions number exactly rows * columns / 2, the dot count the layout fills.
        if ((rows + columns) % 2 != 1)
        {
            throw new BarcodeEncodingException("Die Summe aus Zeilen und Spalten muss ungerade sein.");
        }

        return Build(data, ratio: -1, rows, columns, forcedMask: -1);
    }

    /// <summary>Erzeugt auf Datenebene die Codewoerter (0–112) der codierten Daten, ohne Padding oder RS.</summary>
    internal static IReadOnlyList<int> EncodeDataCodewords(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Die Nutzdaten sind leer.");
        }

        return Encodate(data);
    }

    // ------------------------------------------------------------------
    // build
    // ------------------------------------------------------------------
    internal static bool[,] Build(byte[] data, double ratio, int rows, int columns, int forcedMask)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Die Nutzdaten sind leer.");
        }

        var cws = Encodate(data, out var finalMode);
        var ndata = cws.Count;

        // minimum symbol area for the requested length
        var ndataplus = ndata + 3 + (ndata / 2);
        // ndataplus is the data plus its ndata / 2 + 3 check codewords; each codeword takes 9
        // dots, plus 2 mask dots, doubled because only every other grid position holds a dot.
        // Example: 10 data codewords give ndataplus 18 and minarea (18 * 9 + 2) * 2 = 328.
        var minarea = ((ndataplus * 9) + 2) * 2;

        if (ratio > 0)
        {
            // Ratio mode overwrites rows and columns; the fixed-size overload passes ratio -1 and
            // keeps its own.
            SizeByRatio(minarea, ratio, out rows, out columns);
            if (rows < 5 || rows > 200 || columns < 5 || columns > 200)
            {
                throw new BarcodeEncodingException("Die Daten passen nicht in ein DotCode-Symbol mit 5 bis 200 Zeilen und Spalten fuer dieses Verhaeltnis.");
            }
        }

        // ndots = number of dot positions (half of the grid)
        var ndots = rows * columns / 2;

        // Add padding codewords as long as the symbol still has room for them.
        while (((ndata + 1 + ((ndata + 1) / 2) + 3) * 9) + 2 <= ndots)
        {
            // One more pad codeword is taken only if it and its extra check codewords still fit.
            // Example: ndots 165 with 10 data codewords; 11 would need (11 + 5 + 3) * 9 + 2 = 173
            // dots, so ndata stays 10.
            ndata++;
        }

        var nc = (ndata / 2) + 3;
        var nw = ndata + nc;
        // Dots left after the 2 mask bits and nw codewords, later filled with 1s. Example: ndata
        // 10 gives nc 8, nw 18, 164 dots, so ndots 165 leaves 1.
        var rembits = ndots - ((nw * 9) + 2);
        // In ratio mode the chosen area already holds the data and padding only grows while it
        // fits, so this is reached only for fixed sizes too small for the data.
        if (nw * 9 > ndots - 2)
        {
            throw new BarcodeEncodingException("Die Daten passen nicht in das DotCode-Symbol (Maximallaenge ueberschritten).");
        }

        var padcws = new int[ndata];
        for (var k = 0; k < cws.Count && k < ndata; k++)
        {
            padcws[k] = cws[k];
        }

        if (cws.Count < ndata)
        {
            // In binary mode 109 is the code of Tma, so the first pad leaves the binary field;
            // every later pad is 106.
            padcws[cws.Count] = finalMode == ModeBin ? 109 : 106;
            for (var k = cws.Count + 1; k < ndata; k++)
            {
                padcws[k] = 106;
            }
        }

        return LayOut(padcws, ndata, nc, nw, ndots, rembits, rows, columns, forcedMask);
    }

    /// <summary>
    /// Picks rows x and columns y with y / x near ratio, x * y at least minarea and x + y odd.
    /// Since (x + 1) * (y + 1) is at least x1 * y1 = minarea, every branch meets the area. Example:
    /// minarea 328, ratio 1.5 gives x1 ≈ 14.79, y1 ≈ 22.18; 14 x 22 has an even sum, 15 x 22 = 330
    /// fits, so 15 rows and 22 columns.
    /// </summary>
    private static void SizeByRatio(int minarea, double ratio, out int rows, out int columns)
    {
        var x1 = Math.Sqrt(minarea / ratio);
        var y1 = Math.Sqrt(minarea * ratio);
        var x = (int)x1;
        var y = (int)y1;

        if ((x + y) % 2 == 1) // allow odd numbers in final symbol, round up
        {
            if (x * y < minarea)
            {
                x++;
                y++;
            }
        }
        else if (x1 * y < y1 * x) // round towards 1:ratio, reduce overall area as required minimum is much smaller
        {
            // x1 * y < y1 * x means y / x < ratio: the truncated shape is too narrow, so a column
            // is tried first.
            y++;
            if (x * y < minarea)
            {
                y--;
                x++;
                if (x * y < minarea)
                {
                    // Adding two keeps x + y odd.
                    y += 2;
                }
            }
        }
        else
        {
            x++;
            if (x * y < minarea)
            {
                x--;
                y++;
                if (x * y < minarea)
                {
                    x += 2;
                }
            }
        }

        rows = x;
        columns = y;
    }

    // ------------------------------------------------------------------
    // Reed-Solomon over GF(113)
    // ------------------------------------------------------------------
    private static readonly int[] Rsalog = BuildRsalog();

    /// <summary>
    /// Antilog table lg[i] = 3^i mod 113 for i 0..111, e.g. lg[5] = 243 mod 113 = 17; index 112
    /// stays 0.
    /// </summary>
    private static int[] BuildRsalog()
    {
        var lg = new int[Prime];
        var tmp = 1;
        lg[0] = 1;
        for (var i = 1; i < 112; i++)
        {
            tmp *= 3;
            tmp %= Prime;
            lg[i] = tmp;
        }

        return lg;
    }

    /// <summary>
    /// Multiplies out (x - 3^1)(x - 3^2)...(x - 3^nc) mod 113 in prod, highest power first, and
    /// returns the nc lower coefficients lowest power first without the leading 1. Example: nc 1
    /// gives prod [1, 110] and result [110].
    /// </summary>
    private static int[] GenCoeffs(int nc)
    {
        var prod = new int[nc + 1];
        prod[0] = 1;
        for (var j = 1; j <= nc; j++)
        {
            for (var k = nc; k >= 1; k--)
            {
                var tmp = (Rsalog[j] * prod[k - 1]) % Prime;
                var diff = prod[k] - tmp;
                diff %= Prime;
                prod[k] = ((diff % Prime) + Prime) % Prime; // C# remainder can be negative
            }
        }

        var res = new int[nc];
        for (var j = nc; j >= 1; --j)
        {
            res[nc - j] = prod[j];
        }

        return res;
    }

    /// <summary>
    /// Divides the block by the generator in a shift register and returns the nc remainder values;
    /// getData(i) supplies the i-th value of the block, and nc must be at least 1.
    /// </summary>
    private static int[] Rsecprime(Func<int, int> getData, int nd, int[] coeffs, int nc)
    {
        var res = new int[nc];
        for (var i = 0; i < nd; ++i)
        {
            // The subtraction can be negative, so Prime is added before the final remainder.
            var d = ((getData(i) - res[0]) % Prime + Prime) % Prime;
            for (var j = 0; j <= nc - 2; ++j)
            {
                res[j] = (res[j + 1] + (coeffs[nc - 1 - j] * d) % Prime) % Prime;
            }

            res[nc - 1] = (coeffs[0] * d) % Prime;
        }

        return res;
    }

    // ------------------------------------------------------------------
    // lays out the matrix for each mask and keeps the best
    // ------------------------------------------------------------------
    // one 9-bit code per base-113 value
    private static readonly string[] Encs =
    {
        "101010101", "010101011", "010101101", "010110101", "011010101",
        "101010110", "101011010", "101101010", "110101010", "010101110",
        "010110110", "010111010", "011010110", "011011010", "011101010",
        "100101011", "100101101", "100110101", "101001011", "101001101",
        "101010011", "101011001", "101100101", "101101001", "110010101",
        "110100101", "110101001", "001010111", "001011011", "001011101",
        "001101011", "001101101", "001110101", "010010111", "010011011",
        "010011101", "010100111", "010110011", "010111001", "011001011",
        "011001101", "011010011", "011011001", "011100101", "011101001",
        "100101110", "100110110", "100111010", "101001110", "101011100",
        "101100110", "101101100", "101110010", "101110100", "110010110",
        "110011010", "110100110", "110101100", "110110010", "110110100",
        "111001010", "111010010", "111010100", "001011110", "001101110",
        "001110110", "001111010", "010011110", "010111100", "011001110",
        "011011100", "011100110", "011101100", "011110010", "011110100",
        "100010111", "100011011", "100011101", "100100111", "100110011",
        "100111001", "101000111", "101100011", "101110001", "110001011",
        "110001101", "110010011", "110011001", "110100011", "110110001",
        "111000101", "111001001", "111010001", "000101111", "000110111",
        "000111011", "000111101", "001001111", "001100111", "001110011",
        "001111001", "010001111", "011000111", "011100011", "011110001",
        "100011110", "100111100", "101111000", "110001110", "110011100",
        "110111000", "111000110", "111001100",
    };

    // value added per data codeword for each mask
    private static readonly int[] MaskVals = { 0, 3, 7, 17 };

    private static readonly string[] MaskBits = { "00", "01", "10", "11" };

    /// <summary>
    /// Lays out the grid for every mask, or only the forced one (0..3), scores each and returns the
    /// best as a rows by columns array.
    /// </summary>
    private static bool[,] LayOut(int[] cws, int nd, int nc, int nw, int ndots, int rembits, int rows, int columns, int forcedMask)
    {
        var dots = columns;
        // Splits the nw + 1 values into step interleaved Reed-Solomon blocks; nw < 112 * step, so
        // no block exceeds 112 values. Example: nw 150 gives step 2 and blocks of 76 and 75.
        var step = (nw / 112) + 1;

        var start = new int[rows * dots];
        for (var y = 0; y < rows; y++)
        {
            for (var x = 0; x < dots; x++)
            {
                // Positions with x + y odd get 0 and never hold a dot.
                start[(y * dots) + x] = ((x + y) % 2) - 1; // free positions (-1) where x + y is even
            }
        }

        // Edges are marked used so the placement cursor skips them; they get the last six bits
        // afterwards.
        var edges = SixEdges(rows, dots);
        foreach (var (ex, ey) in edges)
        {
            start[(ey * dots) + ex] = 1;
        }

        var lay = new LayState { columns = dots, step = step };

        // mask = -1 (auto) → try all four and keep the best score; otherwise the forced mask
        var masks = forcedMask == -1 ? new[] { 0, 1, 2, 3 } : new[] { forcedMask };

        var bestEval = -99999999;
        int[]? best = null;
        var alts = new int[4][];

        foreach (var maskIndex in masks)
        {
            var maskVal = MaskVals[maskIndex];
            // Index 0 holds the mask indicator, 1..nd the data, the rest the check codewords.
            var rscws = new int[1 + nd + nc];

            // mask indication symbol first
            rscws[0] = maskIndex;

            for (var i = 0; i < nd; i++)
            {
                // The first data codeword (i 0) is never changed. Example: mask 1 (value 3), i 5,
                // codeword 100 gives 115 mod 113 = 2.
                rscws[1 + i] = (cws[i] + (i * maskVal)) % Prime;
            }

            // compute RS code for each interleaved step
            for (var sw1 = 0; sw1 < step; sw1++)
            {
                var localStart = sw1;
                // Block sw1 takes indices sw1, sw1 + step, ...; its first ag entries are data,
                // with the mask indicator in block 0 and so protected too, and the next nx receive
                // check values. Example: nd 75, nw 115, step 2 gives 38 data and 20 check entries
                // per block.
                var ag = (nd + 1 - localStart + step - 1) / step; // ceiling division
                var nx = ((nw + 1 - localStart + step - 1) / step) - ag;
                var coeffs = GenCoeffs(nx);
                var res = Rsecprime(m => rscws[(step * m) + localStart], ag, coeffs, nx);
                for (var j = 0; j < nx; j++)
                {
                    rscws[(step * (ag + j)) + localStart] = res[j];
                }
            }

            // alt holds exactly ndots bits: 2 mask bits, 9 per codeword 1..nw, then rembits.
            var alt = new int[ndots];
            var mb = MaskBits[maskIndex];
            // The mask indicator goes in as two raw bits, not as a 9-bit pattern.
            alt[0] = mb[0] - '0';
            alt[1] = mb[1] - '0';
            for (var i = 1; i <= nw; i++)
            {
                var code = Encs[rscws[i]];
                for (var j = 0; j < 9; j++)
                {
                    alt[((i - 1) * 9) + 2 + j] = code[j] - '0';
                }
            }

            for (var i = 0; i < rembits; i++)
            {
                alt[(nw * 9) + 2 + i] = 1; // filler bits are 1
            }

            // Even row counts fill column by column downward from the top left; odd ones fill row
            // by row, left to right, from the bottom row upward.
            var v = (int[])start.Clone();
            int cursorX, cursorY;
            if (rows % 2 == 0)
            {
                cursorX = 0;
                cursorY = 0;
            }
            else
            {
                cursorX = 0;
                cursorY = rows - 1;
            }

            // Free positions number ndots minus the six edges, so exactly alt.Length - 6 bits are
            // placed here.
            for (var p = 0; p < alt.Length - 6; p++)
            {
                while (v[lay.CellIndex(cursorX, cursorY)] != -1)
                {
                    if (rows % 2 == 0)
                    {
                        cursorY++;
                        if (cursorY == rows)
                        {
                            cursorY = 0;
                            cursorX++;
                        }
                    }
                    else
                    {
                        cursorX++;
                        if (cursorX == lay.columns)
                        {
                            cursorX = 0;
                            cursorY--;
                        }
                    }
                }

                v[lay.CellIndex(cursorX, cursorY)] = alt[p];
            }

            // The last six bits go to the edges in SixEdges order.
            for (var i = 0; i < 6; i++)
            {
                var (ex, ey) = edges[i];
                v[lay.CellIndex(ex, ey)] = alt[alt.Length - 6 + i];
            }

            // Higher scores are better.
            var penalty = EvalSymbol(v, rows, lay.columns);
            if (penalty > bestEval)
            {
                best = v;
                bestEval = penalty;
            }

            // Copy with all six edges set to dots, kept for the fallback below.
            var realv = (int[])v.Clone();
            foreach (var (ex, ey) in edges)
            {
                realv[lay.CellIndex(ex, ey)] = 1;
            }

            alts[maskIndex] = realv;
        }

        // When even the best score is no more than half the grid area, the masks are rescored with
        // all edges set and the winner is returned in that form.
        if (bestEval <= rows * dots / 2)
        {
            bestEval = -99999999;
            foreach (var maskIndex in masks)
            {
                var alt = alts[maskIndex];
                var iev = EvalSymbol(alt, rows, dots);
                if (iev > bestEval)
                {
                    best = alt;
                    bestEval = iev;
                }
            }
        }

        var ret = new bool[rows, dots];
        for (var y = 0; y < rows; y++)
        {
            for (var x = 0; x < dots; x++)
            {
                ret[y, x] = best![lay.CellIndex(x, y)] == 1;
            }
        }

        return ret;
    }

    /// <summary>
    /// All six positions have x + y even; their order decides which of the last six bits each gets.
    /// </summary>
    private static (int x, int y)[] SixEdges(int rows, int columns)
    {
        if (rows % 2 != 0) // odd no. rows
        {
            return new[]
            {
                (columns - 2, 0), (columns - 2, rows - 1), (columns - 1, 1), (columns - 1, rows - 2),
                (0, 0), (0, rows - 1),
            };
        }
        else // even no. rows
        {
            return new[]
            {
                (columns - 1, rows - 2), (0, rows - 2), (columns - 2, rows - 1), (1, rows - 1),
                (columns - 1, 0), (0, 0),
            };
        }
    }

    // addressing helper for the symbol matrix
    private sealed class LayState
    {
        public int columns;

        public int step;

        /// <summary>
        /// Row-major index into the flat grid.
        /// </summary>
        internal int CellIndex(int x, int y)
        {
            return (y * columns) + x;
        }
    }
}
