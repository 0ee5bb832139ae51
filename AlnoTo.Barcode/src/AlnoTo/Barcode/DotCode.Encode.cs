using System;
using System.Collections.Generic;
using App.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Provides static methods for encoding data using the DotCode barcode format.
/// </summary>
/// <remarks>The DotCode class enables encoding of text or binary data into a 2D matrix representation according to the DotCode barcode specification.
/// It supports control of rows, columns, and aspect ratio, and produces a boolean matrix that can be rendered as a barcode image.
/// All methods are static and thread-safe.</remarks>
public static partial class DotCode
{
    /// <summary>
    /// One entry per codeword value 0 to 112. dot_barcode reads the first nine characters of an
    /// entry as digits, one dot each.
    /// </summary>
    private static readonly string[] dot_str = new string[]
    {
        StringTable.GetText458(), StringTable.GetText459(), StringTable.GetText460(), StringTable.GetText461(), StringTable.GetText462(), StringTable.GetText463(), StringTable.GetText464(), StringTable.GetText465(), StringTable.GetText466(), StringTable.GetText467(),
        StringTable.GetText468(), StringTable.GetText469(), StringTable.GetText470(), StringTable.GetText471(), StringTable.GetText472(), StringTable.GetText473(), StringTable.GetText474(), StringTable.GetText475(), StringTable.GetText476(), StringTable.GetText477(),
        StringTable.GetText478(), StringTable.GetText479(), StringTable.GetText480(), StringTable.GetText481(), StringTable.GetText482(), StringTable.GetText483(), StringTable.GetText484(), StringTable.GetText485(), StringTable.GetText486(), StringTable.GetText487(),
        StringTable.GetText488(), StringTable.GetText489(), StringTable.GetText490(), StringTable.GetText491(), StringTable.GetText492(), StringTable.GetText493(), StringTable.GetText494(), StringTable.GetText495(), StringTable.GetText496(), StringTable.GetText497(),
        StringTable.GetText498(), StringTable.GetText499(), StringTable.GetText500(), StringTable.GetText501(), StringTable.GetText502(), StringTable.GetText503(), StringTable.GetText504(), StringTable.GetText505(), StringTable.GetText506(), StringTable.GetText507(),
        StringTable.GetText508(), StringTable.GetText509(), StringTable.GetText510(), StringTable.GetText511(), StringTable.GetText512(), StringTable.GetText513(), StringTable.GetText514(), StringTable.GetText515(), StringTable.GetText516(), StringTable.GetText517(),
        StringTable.GetText518(), StringTable.GetText519(), StringTable.GetText520(), StringTable.GetText521(), StringTable.GetText522(), StringTable.GetText523(), StringTable.GetText524(), StringTable.GetText525(), StringTable.GetText526(), StringTable.GetText527(),
        StringTable.GetText528(), StringTable.GetText529(), StringTable.GetText530(), StringTable.GetText531(), StringTable.GetText532(), StringTable.GetText533(), StringTable.GetText534(), StringTable.GetText535(), StringTable.GetText536(), StringTable.GetText537(),
        StringTable.GetText538(), StringTable.GetText539(), StringTable.GetText540(), StringTable.GetText541(), StringTable.GetText542(), StringTable.GetText543(), StringTable.GetText544(), StringTable.GetText545(), StringTable.GetText546(), StringTable.GetText547(),
        StringTable.GetText548(), StringTable.GetText549(), StringTable.GetText550(), StringTable.GetText551(), StringTable.GetText552(), StringTable.GetText553(), StringTable.GetText554(), StringTable.GetText555(), StringTable.GetText556(), StringTable.GetText557(),
        StringTable.GetText558(), StringTable.GetText559(), StringTable.GetText560(), StringTable.GetText561(), StringTable.GetText562(), StringTable.GetText563(), StringTable.GetText564(), StringTable.GetText565(), StringTable.GetText566(), StringTable.GetText567(),
        StringTable.GetText568(), StringTable.GetText569(), StringTable.GetText570()
    };

    /// <summary>
    /// Mask step per pattern: data codeword p is raised by p times this value mod 113, so pattern 0
    /// leaves the data unchanged.
    /// </summary>
    private static readonly int[] dot_stepnum = new int[] { 0, 3, 7, 17 };
    /// <summary>
    /// Indexed by pattern number. The first two characters become the first two dots.
    /// </summary>
    private static readonly string[] dot_pad = new string[] { StringTable.GetText571(), StringTable.GetText572(), StringTable.GetText573(), StringTable.GetText574() };

    private static readonly int[] pow3 = PowersOfThree();

    /// <summary>
    /// t[p] is 3^p mod 113 for p from 0 to 111. dot_getpoly reads entries 1 to ecc_cw, so ecc_cw
    /// has to stay below 112.
    /// </summary>
    private static int[] PowersOfThree()
    {
        int[] t = new int[dot_mod];
        int x = 1;
        t[0] = 1;
        for (int p = 1; p < dot_mod - 1; ++p)
        {
            x = (x * dot_gen) % dot_mod;
            t[p] = x;
        }
        return t;
    }

    /// <summary>
    /// dot_codeout's character set maps 32–95 to 0–63 and control codes 0–31 to 64–95. -1000 marks
    /// a byte the set can't hold, which SegmentEncoder tests for.
    /// </summary>
    private static int dot_e_char(int c)
    {
        if (c >= 32 && c <= 95) return c - 32;
        if (c >= 0 && c <= 31) return c + 64;
        return -1000;
    }

    /// <summary>
    /// Maps 32–127 to 0–95 and the control codes 9, 28, 29 and 30 to 97–100; anything else returns
    /// -1000.
    /// </summary>
    private static int dot_e_textchar(int c)
    {
        if (c >= 32 && c <= 127) return c - 32;
        switch (c)
        {
            case 9: return 97;
            case 28: return 98;
            case 29: return 99;
            case 30: return 100;
            default: return -1000;
        }
    }

    private static int dot_e_c40(int c)
    {
        switch (c)
        {
            case dot_EDILatch2: return 96;
            case dot_AnsiLatch: return 97;
            case dot_Shift1: return 98;
            case dot_Pad1: return 99;
            case dot_Shift2: return 100;
            case dot_Pad2: return 101;
            case dot_TextLatch: return 102;
            case dot_Pad3: return 103;
            case dot_Shift4: return 104;
            case dot_Pad4: return 105;
            case dot_X12Latch: return 106;
            case dot_Lower: return 107;
            case dot_Pad6: return 110;
            case dot_ECI: return 111;
            case dot_EDILatch: return 112;
            default: return -1000;
        }
    }

    private static int dot_e_text(int c)
    {
        switch (c)
        {
            case dot_TextPair: return 96;
            case dot_Lower: return 107;
            case dot_BinaryLatch: return 101;
            case dot_C40Latch: return 102;
            case dot_Pad3: return 103;
            case dot_Shift4: return 104;
            case dot_Pad4: return 105;
            case dot_X12Latch: return 106;
            case dot_Pad6: return 110;
            case dot_ECI: return 111;
            case dot_EDILatch: return 112;
            default: return -1000;
        }
    }

    private static int dot_e_ascii(int c)
    {
        switch (c)
        {
            case dot_Punct: return 100;
            case dot_Lower: return 107;
            case dot_ECI: return 111;
            case dot_Pad6: return 110;
            case dot_C40Latch: return 101;
            case dot_EDILatch2: return 102;
            case dot_AnsiLatch: return 103;
            case dot_Shift1: return 104;
            case dot_Pad1: return 105;
            case dot_TextLatch: return 106;
            case dot_EDILatch: return 112;
            default: return -1000;
        }
    }

    /// <summary>
    /// Negative input is a control symbol; non-negative input is a character value.
    /// </summary>
    private static int dot_codeout(int c)
    {
        if (c < 0) return dot_e_c40(c);
        else return dot_e_char(c);
    }

    private static int dot_alt_codeout(int c)
    {
        if (c < 0) return dot_e_text(c);
        else return dot_e_textchar(c);
    }

    /// <summary>
    /// Encodes the specified text into a two-dimensional boolean matrix representation for barcode generation.
    /// </summary>
    /// <remarks>Each character in the input string must be within the extended ASCII range (0-255).
    /// Characters outside this range are not supported.</remarks>
    /// <param name="text">The text to encode. Must contain only characters in the extended ASCII range (0-255). Cannot be null.</param>
    /// <returns>A two-dimensional boolean array where each element represents a module in the barcode. True indicates a dark
    /// module; false indicates a light module.</returns>
    /// <exception cref="BarcodeEncodingException">Thrown if the text contains characters outside the allowed range (0-255).</exception>
    public static bool[,] Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Each UTF-16 unit up to 255 becomes one byte of the same value.
        byte[] data = new byte[text.Length];
        for (int i = 0; i < text.Length; ++i)
        {
            char c = text[i];
            if (c > 255)
            {
                throw new BarcodeEncodingException($"Invalid barcode text data '{c}' (#{(int)c}).");
            }
            data[i] = (byte)c;
        }
        return Encode(data);
    }

    /// <summary>
    /// Encodes the specified byte array into a two-dimensional boolean matrix representing a barcode image.
    /// </summary>
    /// <remarks>This method uses a predefined aspect ratio and does not require explicit specification of
    /// row or column count. For more advanced encoding options, use an overload that accepts aspect ratio or explicit
    /// row and column dimensions.</remarks>
    /// <param name="data">The array of bytes to encode.</param>
    /// <returns>A two-dimensional boolean array where each element represents a pixel in the barcode image. The first
    /// dimension corresponds to the height and the second to the width of the barcode.</returns>
    public static bool[,] Encode(byte[] data)
    {
        return BuildMatrix(data, DefaultBarcodeAspectRatio, -1, -1, -1);
    }

    /// <summary>
    /// Encodes the specified byte array into a two-dimensional boolean matrix representing the binary data.
    /// </summary>
    /// <remarks>The encoding uses an internal error correction scheme and produces a matrix whose number of
    /// rows and columns is determined to match the specified aspect ratio as closely as possible.</remarks>
    /// <param name="data">The array of bytes to encode. Must not be null.</param>
    /// <param name="ratio">The desired width-to-height ratio of the output matrix. Must be greater than zero.</param>
    /// <returns>A two-dimensional boolean array where each element represents a matrix cell: true for a set bit (dark
    /// module) and false for an unset bit (light module).</returns>
    /// <exception cref="BarcodeEncodingException">Thrown if <paramref name="ratio"/> is less than or equal to zero.</exception>
    public static bool[,] Encode(byte[] data, double ratio)
    {
        if (ratio <= 0)
            throw new BarcodeEncodingException("Aspect ratio must be > 0.");

        return BuildMatrix(data, ratio, -1, -1, -1);
    }

    /// <summary>
    /// Encodes the specified byte array into a two-dimensional boolean matrix representing a barcode image.
    /// </summary>
    /// <remarks>The method performs error correction encoding and yields a matrix suitable for rasterization
    /// or display as a barcode. The output matrix can be used directly to render the barcode in desired formats.</remarks>
    /// <param name="data">The array of bytes to encode. Must not be null.</param>
    /// <param name="rows">The number of rows in the output barcode matrix. Must be between 5 and 200, inclusive.</param>
    /// <param name="columns">The number of columns in the output barcode matrix. Must be between 5 and 200, inclusive.</param>
    /// <returns>A two-dimensional boolean array representing the encoded barcode, where each element indicates whether a
    /// module is dark (true) or light (false).</returns>
    /// <exception cref="BarcodeEncodingException">Thrown if <paramref name="rows"/> or <paramref name="columns"/> are out of range, or if
    /// <paramref name="rows"/> + <paramref name="columns"/> is not an odd number.</exception>
    public static bool[,] Encode(byte[] data, int rows, int columns)
    {
        if (rows < 5 || rows > 200)
            throw new BarcodeEncodingException("Rows must be between 5 and 200.");
        if (columns < 5 || columns > 200)
            throw new BarcodeEncodingException("Columns must be between 5 and 200.");
        // With one side odd and one even, rows*columns is even and exactly half the cells have an
        // even x + y. Those are the cells the placement in dot_barcode fills.
        if ((rows + columns) % 2 != 1)
            throw new BarcodeEncodingException("Rows + Columns must be an odd number.");

        return BuildMatrix(data, -1, rows, columns, -1);
    }

    /// <summary>
    /// Encodes the specified byte array into a readonly list of codewords.
    /// </summary>
    /// <param name="data">The byte array to encode. Cannot be <see langword="null"/> or empty.</param>
    /// <returns>A readonly list of integers representing the encoded data.</returns>
    internal static IReadOnlyList<int> GetCodewords(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
            throw new BarcodeEncodingException("Input buffer must not be empty.");

        return EncodeData(data);
    }

    internal static bool[,] BuildMatrix(byte[] data, double ratio, int rows, int columns, int bestpattern)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
            throw new BarcodeEncodingException("Input buffer must not be empty.");

        int mode;
        List<int> data_cw = EncodeData(data, out mode);

        int ecc_cw;

        int l = data_cw.Count;
        // Target cell count: data plus l/2 + 3 check codewords, nine dots each, plus two leading
        // dots. The total is doubled because only every other cell can hold a dot. For l = 10 that
        // is 18 codewords, 164 dots and n = 328.
        int n = (((l + 3 + l / 2) * 9) + 2) * 2;

        if (ratio > 0.0)
        {
            dot_dim2(n, ratio, out rows, out columns);
            if (rows < 5 || rows > 200 || columns < 5 || columns > 200)
            {
                throw new BarcodeEncodingException("Input data does not fit a symbol of 5 to 200 rows and columns at this aspect ratio");
            }
        }
        int c = rows * columns / 2;

        // Increase data capacity
        while (((l + 1 + (l + 1) / 2 + 3) * 9) + 2 <= c)
        {
            l++;
        }

        ecc_cw = l / 2 + 3;

        int total_cw_needed = l + ecc_cw;
        int datalen = total_cw_needed * 9 + 2;
        int remainder = c - datalen;

        if (total_cw_needed * 9 > c - 2)
        {
            throw new BarcodeEncodingException("Input data too large for size of barcode");
        }

        int[] data_cw2 = new int[l];
        for (int i = 0; i < data_cw.Count && i < l; i++)
        {
            data_cw2[i] = data_cw[i];
        }

        // Fills unused data slots. The first pad is 109 when encoding ended in EDI mode (mode 3),
        // otherwise 106; all later pads are 106.
        if (data_cw.Count < l)
        {
            if (mode == 3)
                data_cw2[data_cw.Count] = 109;
            else
                data_cw2[data_cw.Count] = 106;

            for (int i = data_cw.Count + 1; i < l; i++)
            {
                data_cw2[i] = 106;
            }
        }

        return dot_barcode(data_cw2, data_cw2.Length, ecc_cw, total_cw_needed, c, remainder, rows, columns, bestpattern);
    }

    /// <summary>
    /// Picks sides near sqrt(n/ratio) and sqrt(n*ratio), growing them until the product reaches
    /// data_len where these steps allow, and always leaves their sum odd. For example, 328 and 1.5
    /// give 14.79 and 22.18, truncated to 14 and 22. The sum is even, and adding one to the first
    /// gives 330 ≥ 328, so rows = 15 and columns = 22.
    /// </summary>
    private static void dot_dim2(int data_len, double ratio, out int rows, out int columns)
    {
        double col_fl = System.Math.Sqrt((double)data_len / ratio);
        double row_fl = System.Math.Sqrt((double)data_len * ratio);
        int cols = (int)col_fl;
        int rws = (int)row_fl;

        if ((cols + rws) % 2 == 1)
        {
            if (cols * rws < data_len)
            {
                ++cols;
                ++rws;
            }
        }
        else
        {
            if (col_fl * rws < row_fl * cols)
            {
                ++rws;
                if (cols * rws < data_len)
                {
                    --rws;
                    cols += 1;
                    if (cols * rws < data_len)
                    {
                        rws += 2;
                    }
                }
            }
            else
            {
                ++cols;
                if (cols * rws < data_len)
                {
                    --cols;
                    rws++;
                    if (cols * rws < data_len)
                    {
                        cols += 2;
                    }
                }
            }
        }

        rows = cols;
        columns = rws;
    }

    /// <summary>
    /// Builds the generator for ecc_cw check codewords as the product of (x − 3^p) for p =
    /// 1..ecc_cw, mod 113. result[k] is the coefficient of x^k, with the leading 1 dropped. Adding
    /// dot_mod before subtracting keeps values non-negative.
    /// </summary>
    private static int[] dot_getpoly(int ecc_cw)
    {
        int[] poly = new int[ecc_cw + 1];
        int[] result = new int[ecc_cw];

        poly[0] = 1;

        for (int p = 1; p <= ecc_cw; ++p)
        {
            for (int i = ecc_cw; i >= 1; --i)
            {
                int i_xp = (pow3[p] * poly[i - 1]) % dot_mod;
                poly[i] = (poly[i] + dot_mod - i_xp) % dot_mod;
            }
        }

        for (int p = ecc_cw; p >= 1; --p)
        {
            result[ecc_cw - p] = poly[p];
        }

        return result;
    }

    /// <summary>
    /// Computes, with a shift register, the remainder of the codeword sequence divided by the
    /// generator: ecc_cw check codewords, reg[0] first. get_cw lets one block of the interleaved
    /// layout be read in place.
    /// </summary>
    private static int[] dot_rs(Func<int, int> get_cw, int data_cw, int[] poly, int ecc_cw)
    {
        int[] reg = new int[ecc_cw];

        for (int i = 0; i < data_cw; ++i)
        {
            // C# % keeps the sign of the dividend, so a negative difference is lifted into 0–112
            // below.
            int fb = (get_cw(i) - reg[0]) % dot_mod;

            if (fb < 0)
            {
                fb += dot_mod;
            }

            for (int p = 0; p <= ecc_cw - 2; ++p)
            {
                int i_xp = (poly[ecc_cw - 1 - p] * fb) % dot_mod;
                reg[p] = (reg[p + 1] + i_xp) % dot_mod;
            }

            reg[ecc_cw - 1] = (poly[0] * fb) % dot_mod;
        }

        return reg;
    }

    private static bool[,] dot_barcode(int[] jdata, int data_cw, int ecc_cw, int total_cw_needed, int total_cw, int remainder, int rows, int columns, int bestpattern)
    {
        int[] matrix = new int[rows * columns];

        for (int i = 0; i < rows; ++i)
        {
            for (int p = 0; p < columns; ++p)
            {
                // Cells with an even x + y get -1 (free for data); the others get 0 and never
                // carry a dot.
                matrix[p + i * columns] = ((p + i) % 2) - 1;
            }
        }
        var pcoef = dot_setsyncpattern(rows, columns);
        foreach (var (c, r) in pcoef)
        {
            // Marking the six corner cells as taken makes the placement loop skip them. They
            // receive the last six dots afterwards.
            matrix[c + r*columns] = 1;
        }

        // Here rows holds the number of interleaved error-correction blocks, one per started 112
        // codewords: 18 codewords give 1 block, 200 give 2. ToIndex reads only columns, so spec
        // still indexes the dot grid.
        DotCode.GridInfo spec = new()
        {
            columns = columns,
            rows = (total_cw_needed / 112) + 1
        };

        // bestpattern -1 tries all four masks. Any other value must be 0 to 3, since it indexes
        // dot_stepnum and dot_pad.
        int[] row_bestpattern = bestpattern != -1 ? [bestpattern] : [0, 1, 2, 3];

        int best_rating = -99999999;
        int[]? best_matrix = null;
        Dictionary<int, int[]> encodemats = [];
        foreach (int pat in row_bestpattern)
        {
            int col;

            DotCode.CodeLayout codewordarrayC = new()
            {
                codewords = new int[1 + ecc_cw + data_cw],
                grid = spec
            };
            // Codeword 0 carries the pattern number and is part of each block's error-correction
            // input.
            codewordarrayC.codewords[0] = pat;

            int coefmask_pattern = dot_stepnum[pat];

            for (int p = 0; p < data_cw; ++p)
            {
                codewordarrayC.codewords[1 + p] = (jdata[p] + (p * coefmask_pattern)) % dot_mod;
            }

            for (col = 0; col < codewordarrayC.grid.rows; ++col)
            {
                DotCode.ColumnReader codewordarray = new()
                {
                    layout = codewordarrayC,
                    column = col
                };
                // Block col takes every blocks-th codeword starting at col. total_cw_column counts
                // its data codewords, pattern codeword included, and data_cw_column counts its
                // check codewords. With one block and l = 10 these are 11 and 8.
                int total_cw_column = (data_cw + 1 - codewordarray.column + codewordarray.layout.grid.rows - 1) / codewordarray.layout.grid.rows;
                int data_cw_column = (total_cw_needed + 1 - codewordarray.column + codewordarray.layout.grid.rows - 1) / codewordarray.layout.grid.rows - total_cw_column;

                int[] poly_column = dot_getpoly(data_cw_column);
                int[] reg_column = dot_rs(codewordarray.ReadCodeword, total_cw_column, poly_column, data_cw_column);

                for (int p = 0; p < data_cw_column; ++p)
                {
                    // Check codewords go after all the data, interleaved across blocks in the same
                    // way.
                    codewordarrayC.codewords[codewordarrayC.grid.rows * (total_cw_column + p) + codewordarray.column] = reg_column[p];
                }
            }

            int[] datamat = new int[total_cw];
            string pad_code = dot_pad[pat];
            datamat[0] = pad_code[0] - '0';
            datamat[1] = pad_code[1] - '0';
            int ci = 0;

            // Starts at 1 because codeword 0 appears only through the two-dot prefix.
            for (int p = 1; p <= total_cw_needed; ++p)
            {
                string str = dot_str[codewordarrayC.codewords[p]];
                for (int j = 0; j < 9; j++)
                {
                    datamat[(p - 1) * 9 + 2 + j] = str[j] - '0';
                }
            }

            for (int j = 0; j < remainder; j++)
            {
                datamat[total_cw_needed * 9 + 2 + j] = 1;
            }

            // Cloned so every pattern starts from the same grid.
            int[] mat = (int[])matrix.Clone();

            int pos_x = 0;
            // Even heights fill column by column from the top-left. Odd heights fill row by row,
            // starting at the bottom row and moving up.
            int pos_y = rows % 2 == 0 ? 0 : rows - 1;

            // Stops six values short, since those six go into the corner cells. The free cells
            // left number c − 6, so the scan never runs past the grid.
            while (ci < datamat.Length - 6)
            {
                while (mat[spec.ToIndex(pos_x, pos_y)] != -1)
                {
                    if (rows % 2 == 0)
                    {
                        pos_y += 1;
                        if (pos_y == rows)
                        {
                            pos_y = 0;
                            pos_x += 1;
                        }
                    }
                    else
                    {
                        pos_x += 1;
                        if (pos_x == spec.columns)
                        {
                            pos_x = 0;
                            pos_y -= 1;
                        }
                    }
                }

                mat[spec.ToIndex(pos_x, pos_y)] = datamat[ci];
                ++ci;
            }

            for (col = 0; col < 6; ++col)
            {
                var synPattern = pcoef[col];
                int rsx = synPattern.Item1;
                int rsy = synPattern.Item2;
                mat[spec.ToIndex(rsx, rsy)] = datamat[datamat.Length - 6 + col];
            }

            int rating = dot_rate(mat, rows, spec.columns);
            // The strict comparison keeps the earlier pattern on a tie.
            if (rating > best_rating)
            {
                best_matrix = mat;
                best_rating = rating;
            }

            // Variant with all six corners dark, rated only in the fallback below.
            int[] encodemat = (int[])mat.Clone();
            foreach (var (sx, sy) in pcoef)
            {
                encodemat[spec.ToIndex(sx, sy)] = 1;
            }
            encodemats[pat] = encodemat;
        }

        // When even the best score is at most half the cell count, the corner-dark variants are
        // rated instead and the best of those is returned.
        if (best_rating <= (rows * spec.columns / 2))
        {
            best_rating = -99999999;

            foreach (int pat in row_bestpattern)
            {
                int[] encodemat = encodemats[pat];
                int rating = dot_rate(encodemat, rows, spec.columns);
                if (rating > best_rating)
                {
                    best_matrix = encodemat;
                    best_rating = rating;
                }
            }
        }

        // Convert 0/1 matrix to boolean array
        bool[,] boolResult = new bool[rows, spec.columns];
        for (int x = 0; x < rows; x++)
        {
            for (int y = 0; y < spec.columns; y++)
            {
                // ToIndex takes x first, so the flat index is swapped back to [row, column].
                boolResult[x, y] = best_matrix![spec.ToIndex(y, x)] == 1;
            }
        }

        return boolResult;
    }

    /// <summary>
    /// The six corner cells, in the order the last six dots are written. Each has an even x + y, so
    /// it lies on a free cell.
    /// </summary>
    private static ValueTuple<int, int>[] dot_setsyncpattern(int rows, int columns)
    {
        if (rows % 2 != 0)
        {
            return
            [
                new(columns - 2, 0),
                new(columns - 2, rows - 1),
                new(columns - 1, 1),
                new(columns - 1, rows - 2),
                new(0, 0),
                new(0, rows - 1)
            ];
        }
        else
        {
            return
            [
                new(columns - 1, rows - 2),
                new(0, rows - 2),
                new(columns - 2, rows - 1),
                new(1, rows - 1),
                new(columns - 1, 0),
                new(0, 0)
            ];
        }
    }

    /// <summary>
    /// Higher is better. The score starts from the smallest edge score and subtracts penalties for
    /// light clusters. An edge with no dark dot gives 0, and then the whole grid scores -99999.
    /// </summary>
    private static int dot_rate(int[] mat, int rows, int columns)
    {
        DotCode.MatrixState spec = new()
        {
            modules = mat,
            rows = rows,
            columns = columns
        };

        int max = 9999999;

        foreach (var (over, cx) in new ValueTuple<bool, int>[] { new(true, 0), new(true, 1), new(false, 0), new(false, 1) })
        {
            int ex_dist = 0;
            int ex_min = -1;
            int ex_max = -1;

            int lena = over ? spec.columns : spec.rows;
            int lenb = over ? spec.rows : spec.columns;

            for (int i = 0; i < lena; ++i)
            {
                int x = over ? i : (spec.columns - 1) * cx;
                int y = over ? (spec.rows - 1) * cx : i;

                if (spec.modules[dot_fill_coord(x, y, ref spec)] == 1)
                {
                    if (ex_min == -1)
                    {
                        ex_min = i; // Start of extremes
                    }
                    ex_max = i; // End of extremes
                    ex_dist += 1; // Number of extremes
                }
            }

            // Dark count plus the span from first to last dark dot, times the length of the other
            // side. For example, dark dots at 2, 5 and 9 on the top edge of a 15-row grid give (3
            // + 7) × 15 = 150.
            int spread = (ex_dist + ex_max - ex_min) * lenb;

            if (spread < max)
            {
                max = spread;
            }
        }

        // Block/Cluster
        int block = 0;

        // A run of k consecutive fully light columns costs rows^k, so with 15 rows two adjacent
        // ones subtract 225.
        if (spec.rows % 2 == 1 || spec.rows <= 12)
        {
            int test = 0;
            int val = 0;

            for (int p = 1; p <= spec.columns - 2; ++p)
            {
                if (dot_is_filler_col(p, ref spec))
                {
                    test += 1;
                    val = test == 1 ? spec.rows : val * spec.rows;
                }
                else
                {
                    test = 0;
                    block += val;
                    val = 0;
                }
            }
            block += val;
        }

        if (spec.rows % 2 == 0 || spec.columns <= 12)
        {
            int test = 0;
            int val = 0;

            for (int p = 1; p <= spec.rows - 2; ++p)
            {
                if (dot_is_filler_row(p, ref spec))
                {
                    test += 1;
                    val = test == 1 ? spec.columns : val * spec.columns;
                }
                else
                {
                    test = 0;
                    block += val;
                    val = 0;
                }
            }
            block += val;
        }

        // 2x2 Blocks
        spec.paddedColumns = spec.columns + 4;
        // Two cells of zero padding on every side let the ±2 neighbour reads below skip bounds
        // checks.
        int f1 = spec.rows + 4;
        int[] imat = new int[spec.paddedColumns * f1];

        for (int p = 0; p < spec.columns; ++p)
        {
            for (int q = 0; q < spec.rows; ++q)
            {
                imat[(2 + q) * spec.paddedColumns + (2 + p)] = spec.modules[dot_fill_coord(p, q, ref spec)] == 1 ? 1 : 0;
            }
        }

        int two = 0;

        for (int p = 2; p <= f1 - 3; ++p)
        {
            // Visits only cells with an even x + y, the ones that can hold a dot.
            for (int r = (p & 1) == 1 ? 3 : 2; r <= spec.paddedColumns - 3; r += 2)
            {
                // A cell counts when its four diagonal neighbours are light and it is either light
                // itself or has no dark dot two steps away in a straight line. The count is
                // squared in the score.
                if (imat[dot_fill_shf_coord(r - 1, p - 1, ref spec)] != 1 && imat[dot_fill_shf_coord(r + 1, p - 1, ref spec)] != 1
                    && imat[dot_fill_shf_coord(r - 1, p + 1, ref spec)] != 1 && imat[dot_fill_shf_coord(r + 1, p + 1, ref spec)] != 1)
                {
                    if (imat[dot_fill_shf_coord(r, p, ref spec)] == 0)
                    {
                        two += 1;
                    }
                    else
                    {
                        if (imat[dot_fill_shf_coord(r - 2, p, ref spec)] != 1 && imat[dot_fill_shf_coord(r, p - 2, ref spec)] != 1
                            && imat[dot_fill_shf_coord(r + 2, p, ref spec)] != 1 && imat[dot_fill_shf_coord(r, p + 2, ref spec)] != 1)
                        {
                            two += 1;
                        }
                    }
                }
            }
        }

        return max != 0 ? max - (two * two) - block : -99999;
    }

    private static IReadOnlyList<int> EncodeData(byte[] data)
    {
        int mode;
        return EncodeData(data, out mode);
    }

    private static List<int> EncodeData(byte[] data, out int mode)
    {
        SegmentEncoder encoder = new SegmentEncoder(data);
        encoder.Run();
        mode = encoder.GetMode();
        return encoder.GetOutput();
    }

    private static int dot_fill_coord(int x, int y, ref DotCode.MatrixState spec)
    {
        return y * spec.columns + x;
    }

    private static bool dot_is_filler_col(int x, ref DotCode.MatrixState spec)
    {
        for (int i = (x & 1) == 1 ? 1 : 0; i <= spec.rows - 1; i += 2)
        {
            if (spec.modules[dot_fill_coord(x, i, ref spec)] == 1) return false;
        }
        return true;
    }

    private static bool dot_is_filler_row(int y, ref DotCode.MatrixState spec)
    {
        for (int i = (y & 1) == 1 ? 1 : 0; i <= spec.columns - 1; i += 2)
        {
            if (spec.modules[dot_fill_coord(i, y, ref spec)] == 1) return false;
        }
        return true;
    }

    /// <summary>
    /// Index into the padded copy; paddedColumns must be set first.
    /// </summary>
    private static int dot_fill_shf_coord(int x, int y, ref DotCode.MatrixState spec)
    {
        return y * spec.paddedColumns + x;
    }
}
