using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Barcode;

/// <summary>
/// Encoder fuer den DataMatrix-Barcode, ECC200-Symbole 
/// </summary>
public static class DataMatrix
{
    // ECC200 (ISO/IEC 16022) nutzt das Reed-Solomon-Feld GF(2^8) mit dem Polynom
    // m(X) = X^8 + X^5 + X^3 + X^2 + 1, also P(X) = 301.
    private const int PrimitivePolynomial = 301;

    private static readonly int[] Exp = new int[256];
    private static readonly int[] Log = new int[256];

    // Datencodewoerter, Fehlerkorrekturcodewoerter und Symbolgroessen der quadratischen ECC200-Symbole
    // bis 26×26. Groessere Symbole mit mehreren Reed-Solomon-Bloecken sind nicht umgesetzt.
    private static readonly (int Data, int Ecc, int Size)[] SquareSizes =
    [
        (3, 5, 10), (5, 7, 12), (8, 10, 14), (12, 12, 16), (18, 14, 18),
        (22, 18, 20), (30, 20, 22), (36, 24, 24), (44, 28, 26),
    ];

    static DataMatrix()
    {
        // Exp/Log: die Potenzen von 2 durchlaufen alle 255 von null verschiedenen Feldelemente;
        // geschlossen wird der Zyklus mit 2^255 = 2^0 = 1.
        var value = 1;
        // Log[0] is never set and stays 0, so a zero element must be caught before any Log lookup,
        // as Multiply and ReedSolomon do.
        for (var i = 0; i < 255; i++)
        {
            Exp[i] = value;
            Log[value] = i;
            value <<= 1; // ·X
            // Shifting can set bit 8 at most; XOR with 301, which has bit 8 set, clears it and
            // keeps every entry below 256.
            if (value >= 256)
            {
                // X^8 wird mit X^5 + X^3 + X^2 + 1 reduziert: bits 0b1_0010_1101 = 0x12D
                value ^= PrimitivePolynomial;
            }
        }

        // Lets exponent 255 index the table and yield 1, the same as exponent 0.
        Exp[255] = Exp[0];
    }

    /// <summary>
    /// Liefert die Codewoerter (Daten- und danach Fehlerkorrekturcodewoerter) des kleinsten passenden ECC200-Symbols.
    /// </summary>
    public static IReadOnlyList<int> EncodeCodewords(string data) => BuildCodewords(data, out _);

    /// <summary>
    /// Erzeugt die Modulmatrix des DataMatrix-Symbols fuer den Text; <c>true</c> ist ein dunkles
    /// Modul, indiziert als [Zeile, Spalte]. Gewaehlt wird das kleinste quadratische
    /// ECC200-Symbol bis 26×26, in das die Nutzdaten passen.
    /// </summary>
    public static bool[,] Encode(string data)
    {
        var codewords = BuildCodewords(data, out var symbolSize);

        // aeusserer Ring ist das L-Suchmuster mit den Taktmustern, innen liegt die Datenregion
        var regionSize = symbolSize - 2;
        // cells covers only the inner (symbolSize-2)² region and is read shifted by one row and
        // column.
        var cells = PlaceDataRegion(codewords, regionSize);
        var matrix = new bool[symbolSize, symbolSize];
        for (var y = 0; y < symbolSize; y++)
        {
            for (var x = 0; x < symbolSize; x++)
            {
                bool dark;
                // Branch order decides the corners: left column and bottom row come first, so
                // top-left, bottom-left and bottom-right are dark.
                if (x == 0)
                {
                    dark = true; // linke Spalte: solide Finder-Kathete
                }
                else if (y == symbolSize - 1)
                {
                    dark = true; // untere Zeile: solide Finder-Kathete
                }
                else if (y == 0)
                {
                    dark = x % 2 == 0; // obere Zeile: Takt, links oben dunkel beginnend
                }
                else if (x == symbolSize - 1)
                {
                    dark = y % 2 == 1; // rechte Spalte: Takt, oben hell beginnend
                }
                else
                {
                    dark = cells[y - 1, x - 1] == 1;
                }

                matrix[y, x] = dark;
            }
        }

        return matrix;
    }

    // Kodiert wird nur im ASCII-Modus: zwei aufeinanderfolgende Ziffern als ein Codewort (130-229),
    // Zeichen 0..127 als Wert+1, Zeichen 128..255 nach dem Upper-Shift-Codewort 235; aufgefuellt
    // wird ab dem Codewort 129.
    private static IReadOnlyList<int> BuildCodewords(string data, out int symbolSize)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Die Nutzdaten sind leer.");
        }

        var words = EncodeAscii(data);

        // Die kleinste quadratische Groesse, deren Datenkapazitaet fuer die Codewoerter reicht.
        (int Data, int Ecc, int Size)? symbol = null;
        // First fit gives the smallest symbol only because SquareSizes is sorted by ascending
        // Data; 4 codewords skip (3,5,10) and land in (5,7,12), a 12×12 symbol.
        foreach (var candidate in SquareSizes)
        {
            if (candidate.Data >= words.Count)
            {
                symbol = candidate;
                break;
            }
        }

        if (symbol is null)
        {
            throw new BarcodeEncodingException(
                $"Die Daten ({words.Count} Codewoerter) passen in keine der umgesetzten quadratischen " +
                "DataMatrix-Groessen (bis 26×26). Groessere Symbole mit mehreren RS-Bloecken folgen.");
        }

        // Padding must come first: the correction codewords are computed over the full data
        // capacity, pad included.
        Pad(words, symbol.Value.Data);
        var ecc = ReedSolomon(words, symbol.Value.Ecc);

        // Datencodewoerter zuerst, danach die Fehlerkorrekturcodewoerter.
        var codewords = new List<int>(words.Count + ecc.Length);
        codewords.AddRange(words);
        codewords.AddRange(ecc);
        symbolSize = symbol.Value.Size;
        return codewords;
    }

    private static List<int> EncodeAscii(string data)
    {
        var words = new List<int>();
        var index = 0;
        while (index < data.Length)
        {
            // Pairs take precedence over single digits: "42" becomes 4·10+2+130 = 172, one
            // codeword instead of two; a lone trailing digit falls through to the single-character
            // path.
            if (index + 1 < data.Length && IsDigit(data[index]) && IsDigit(data[index + 1]))
            {
                var pair = (data[index] - '0') * 10 + (data[index + 1] - '0');
                words.Add(pair + 130);
                index += 2;
                continue;
            }

            var c = data[index];
            if (c <= 127)
            {
                // 'A' (65) becomes 66.
                words.Add(c + 1);
                index++;
            }
            else if (c <= 255)
            {
                words.Add(235); // Upper Shift
                // Costs two codewords: 'é' (233) becomes 235, then 233-128+1 = 106.
                words.Add(c - 128 + 1);
                index++;
            }
            else
            {
                throw new BarcodeEncodingException(
                    $"Das Zeichen '{c}' (U+{(int)c:X4}) liegt ausserhalb von 8-Bit-Latin1. Der " +
                    "ASCII-Modus deckt die Werte 0..255 ab; fuer beliebigen Unicode braucht es einen anderen Kodiermodus (folgt).");
            }
        }

        return words;
    }

    private static bool IsDigit(char c) => c >= '0' && c <= '9';

    private static void Pad(List<int> words, int capacity)
    {
        if (words.Count >= capacity)
        {
            return;
        }

        // The first pad is always plain 129; only the ones after it are scrambled by position.
        words.Add(129);
        while (words.Count < capacity)
        {
            // Pseudo-Zufalls-Fuellung (253-Zustands-Algorithmus); r ist die 1-basierte Position
            var r = words.Count + 1;
            // With four words present, r = 5 gives 149·5 % 253 + 1 = 240 and 129+240 = 369,
            // wrapped to 115.
            var pad = 149 * r % 253 + 1;
            var value = 129 + pad;
            // Wrapping keeps pad values within 1..254.
            if (value > 254)
            {
                value -= 254;
            }

            words.Add(value);
        }
    }

    private static int[] ReedSolomon(IReadOnlyList<int> data, int eccCount)
    {
        var gen = BuildGenerator(eccCount);
        var res = new int[eccCount];
        // Polynomial division as a shift register: res[0] is the highest-degree remainder
        // coefficient, so res is appended in that order.
        foreach (var dataWord in data)
        {
            // A zero feedback only shifts; it is skipped because Log[0] is not a valid logarithm.
            var fb = dataWord ^ res[0];
            Array.Copy(res, 1, res, 0, eccCount - 1);
            res[eccCount - 1] = 0;
            if (fb != 0)
            {
                var log = Log[fb];
                for (var i = 0; i < eccCount; i++)
                {
                    // gen holds logarithms, so adding exponents mod 255 multiplies fb by each
                    // generator coefficient.
                    res[i] ^= Exp[(log + gen[i]) % 255];
                }
            }
        }

        return res;
    }

    // Generatorpolynom als Produkt (x + 2^i) fuer i = 1..eccCount; geliefert werden die Logarithmen
    // der Koeffizienten, hoechster Grad (ohne die fuehrende 1) zuerst
    private static int[] BuildGenerator(int eccCount)
    {
        var poly = new int[eccCount + 1];
        poly[0] = 1;

        var count = 1;
        for (var i = 1; i <= eccCount; i++)
        {
            // Descending j reads poly[j-1] before it is overwritten in this round, so one array
            // suffices for multiplying by (x + 2^i).
            for (var j = count; j > 0; j--)
            {
                poly[j] = poly[j - 1] ^ Multiply(poly[j], Exp[i % 255]);
            }

            poly[0] = Multiply(poly[0], Exp[i % 255]);
            count++;
        }

        var gen = new int[eccCount];
        for (var i = 0; i < eccCount; i++)
        {
            // Reversed and turned into logarithms for ReedSolomon; the leading coefficient
            // poly[eccCount] = 1 is dropped.
            gen[i] = Log[poly[eccCount - 1 - i]];
        }

        return gen;
    }

    // Multiplikation ueber die Logarithmen; ein Faktor 0 ergibt 0
    private static int Multiply(int a, int b)
    {
        return a == 0 || b == 0 ? 0 : Exp[(Log[a] + Log[b]) % 255];
    }

    // Platzierung der Codewoerter in der Datenregion nach dem Platzierungsalgorithmus von
    // ISO/IEC 16022; erstes Bit eines Codeworts ist sein hoechstwertiges.
    private static int[,] PlaceDataRegion(IReadOnlyList<int> codewords, int size)
    {
        // -1 marks cells the traversal never reaches, so the corner check below can tell them from
        // placed light bits.
        var matrix = new int[size, size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                matrix[y, x] = -1;
            }
        }

        var bits = new int[codewords.Count * 8];
        for (var i = 0; i < codewords.Count; i++)
        {
            for (var b = 0; b < 8; b++)
            {
                // Most significant bit first: 66 = 0b01000010 yields 0,1,0,0,0,0,1,0.
                bits[i * 8 + b] = (codewords[i] >> (7 - b)) & 1;
            }
        }

        var offset = 0;
        // The traversal must report exactly codewords.Count·8 cells or bits overruns; a 12×12
        // symbol has a 10×10 region of 100 cells for 96 bits, leaving 4 cells unvisited.
        TraverseDataRegion(size, (r, c) => matrix[r, c] = bits[offset++]);

        // Bleibt die untere rechte Ecke unbelegt, erhaelt sie das feste Muster: dunkel auf der
        // Diagonale, hell daneben.
        if (matrix[size - 1, size - 1] == -1)
        {
            matrix[size - 1, size - 1] = 1;
            matrix[size - 2, size - 2] = 1;
            matrix[size - 1, size - 2] = 0;
            matrix[size - 2, size - 1] = 0;
        }

        // uebrige unbelegte Zellen bleiben hell
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                if (matrix[y, x] == -1)
                {
                    matrix[y, x] = 0;
                }
            }
        }

        return matrix;
    }

    // Zellen der Datenregion in Platzierungsreihenfolge, je acht pro Codewort
    internal static List<(int Row, int Col)> DataRegionOrder(int size)
    {
        var order = new List<(int Row, int Col)>(size * size);
        // The reader depends on this giving the same cells in the same order that Encode fills.
        TraverseDataRegion(size, (r, c) => order.Add((r, c)));
        return order;
    }

    // Anzahl Daten- und Fehlerkorrekturcodewoerter des quadratischen Symbols mit der Kantenlaenge
    // symbolSize; false, wenn diese Groesse nicht umgesetzt ist.
    internal static bool TryGetBlocksForSymbolSize(int symbolSize, out int data, out int ecc)
    {
        foreach (var sizeEntry in SquareSizes)
        {
            if (sizeEntry.Size == symbolSize)
            {
                data = sizeEntry.Data;
                ecc = sizeEntry.Ecc;
                return true;
            }
        }

        // Zero outs on failure; callers must check the return value.
        data = 0;
        ecc = 0;
        return false;
    }

    // Durchlaeuft die Datenregion in der Platzierungsreihenfolge von ISO/IEC 16022 und meldet jede
    // belegte Zelle als (Zeile, Spalte).
    private static void TraverseDataRegion(int size, Action<int, int> onCell)
    {
        var symbol = new bool[size, size];

        // px is the row and py the column. A coordinate off the region wraps to the opposite edge
        // and shifts the other one by 4 - (size+4) % 8; for size 10 that is 4 - 6 = -2, for size 8
        // it is 0.
        void PlaceBit(int px, int py)
        {
            if (px < 0)
            {
                px += size;
                py += 4 - (size + 4) % 8;
            }

            if (py < 0)
            {
                py += size;
                px += 4 - (size + 4) % 8;
            }

            // Marking cells lets PlaceStandard and the diagonal loops skip cells already taken by
            // a corner pattern.
            symbol[px, py] = true;
            onCell(px, py);
        }

        void PlaceStandard(int row, int col)
        {
            if (symbol[row, col])
            {
                return; // Zelle bereits belegt
            }

            // Eight cells in a fixed shape, first bit first, so (row, col) receives the least
            // significant bit.
            PlaceBit(row - 2, col - 2);
            PlaceBit(row - 2, col - 1);
            PlaceBit(row - 1, col - 2);
            PlaceBit(row - 1, col - 1);
            PlaceBit(row - 1, col);
            PlaceBit(row, col - 2);
            PlaceBit(row, col - 1);
            PlaceBit(row, col);
        }

        void PlaceSpecial1()
        {
            PlaceBit(size - 1, 0);
            PlaceBit(size - 1, 1);
            PlaceBit(size - 1, 2);
            PlaceBit(0, size - 2);
            PlaceBit(0, size - 1);
            PlaceBit(1, size - 1);
            PlaceBit(2, size - 1);
            PlaceBit(3, size - 1);
        }

        void PlaceSpecial2()
        {
            PlaceBit(size - 3, 0);
            PlaceBit(size - 2, 0);
            PlaceBit(size - 1, 0);
            PlaceBit(0, size - 4);
            PlaceBit(0, size - 3);
            PlaceBit(0, size - 2);
            PlaceBit(0, size - 1);
            PlaceBit(1, size - 1);
        }

        void PlaceSpecial3()
        {
            PlaceBit(size - 3, 0);
            PlaceBit(size - 2, 0);
            PlaceBit(size - 1, 0);
            PlaceBit(0, size - 2);
            PlaceBit(0, size - 1);
            PlaceBit(1, size - 1);
            PlaceBit(2, size - 1);
            PlaceBit(3, size - 1);
        }

        void PlaceSpecial4()
        {
            PlaceBit(size - 1, 0);
            PlaceBit(size - 1, size - 1);
            PlaceBit(0, size - 3);
            PlaceBit(0, size - 2);
            PlaceBit(0, size - 1);
            PlaceBit(1, size - 3);
            PlaceBit(1, size - 2);
            PlaceBit(1, size - 1);
        }

        var nRows = size;
        var nCols = size;
        var row = 4;
        var col = 0;
        do
        {
            // Each corner pattern places one whole codeword across the region edges; which one
            // fires depends on the size modulo 4 and 8.
            if (row == nRows && col == 0)
            {
                PlaceSpecial1();
            }
            else if (row == nRows - 2 && col == 0 && nCols % 4 != 0)
            {
                PlaceSpecial2();
            }
            else if (row == nRows - 2 && col == 0 && nCols % 8 == 4)
            {
                PlaceSpecial3();
            }
            else if (row == nRows + 4 && col == 2 && nCols % 8 == 0)
            {
                PlaceSpecial4();
            }

            // Diagonale nach rechts oben.
            do
            {
                if (row < nRows && col >= 0 && !symbol[row, col])
                {
                    PlaceStandard(row, col);
                }

                row -= 2;
                col += 2;
            } while (row >= 0 && col < nCols);

            // These offsets decide every placement; changing them also changes DataRegionOrder and
            // breaks reading.
            row++;
            col += 3;

            // Diagonale nach links unten.
            do
            {
                if (row >= 0 && col < nCols && !symbol[row, col])
                {
                    PlaceStandard(row, col);
                }

                row += 2;
                col -= 2;
            } while (row < nRows && col >= 0);

            row += 3;
            col++;
        } while (row < nRows || col < nCols);
    }
}
