using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Represents a PDF417 symbol as codeword sequence together with its structure parameters.
/// </summary>
public sealed class Pdf417Symbol
{
    /// <summary>
    /// Number of empty modules surrounding the symbol (zone width).
    /// </summary>
    public const int QuietZoneModules = 2;

    private readonly int[] codewords;
    private readonly bool kompakt;
    private readonly int rows;
    private readonly int columns;
    private readonly int errorCorrectionLevel;

    internal Pdf417Symbol(
        int rows,
        int columns,
        int errorCorrectionLevel,
        int[] codewords,
        bool kompakt = false)
    {
        this.kompakt = kompakt;
        this.rows = rows;
        this.columns = columns;
        this.errorCorrectionLevel = errorCorrectionLevel;
        // The array is stored as given. ToModules reads rows × columns entries from it in
        // row-major order.
        this.codewords = codewords;
    }

    /// <summary>
    /// Compact symbol without right row indicator and with a one-module stop (<see langword="true"/>)
    /// or regular format (<see langword="false"/>).
    /// </summary>
    public bool Kompakt
    {
        get
        {
            return kompakt;
        }
    }

    /// <summary>
    /// Number of symbol rows.
    /// </summary>
    public int Rows
    {
        get
        {
            return rows;
        }
    }

    /// <summary>
    /// Number of symbol columns (data columns; each codeword spans 17 modules).
    /// </summary>
    public int Columns
    {
        get
        {
            return columns;
        }
    }

    /// <summary>
    /// Error correction level.
    /// </summary>
    public int ErrorCorrectionLevel
    {
        get
        {
            return errorCorrectionLevel;
        }
    }

    /// <summary>
    /// Data and error correction codewords in reading order, without row indicators.
    /// </summary>
    public IReadOnlyList<int> Codewords
    {
        get
        {
            return codewords;
        }
    }

    /// <summary>
    /// Number of symbol modules in horizontal direction (without quiet zone).
    /// </summary>
    public int WidthInModules
    {
        get
        {
            int columnModuleIndicator = 4;

            // Start pattern, both row indicators and the 18-module stop take 17 × 4 + 1 modules.
            // Compact drops the right indicator and ends in one module, giving 17 × 2 + 1.
            // Example: 5 columns are 154 modules wide, or 120 when compact.
            return 17 * (Columns + (Kompakt ? 2 : columnModuleIndicator)) + 1;
        }
    }

    /// <summary>
    /// Number of symbol modules in vertical direction (without quiet zone).
    /// </summary>
    public int HeightInModules
    {
        get
        {
            return Rows;
        }
    }

    /// <summary>
    /// Number of the left row indicator codeword of a row.
    /// </summary>
    public int LeftRowIndicator(
        int row)
    {
        this.ThrowIfRowOutOfRange(row);

        // Example with 9 rows, 4 columns and level 2: rows 0, 1 and 2 give 2, 8 and 3, and row 3
        // gives 30 + 2 = 32.
        int rowCluster = row / 3;

        int rowIndication = 3 * rowCluster;

        int rowIndication1;

        switch (row % 3)
        {
            case 0:
                rowIndication1 = (Rows - 1) / 3;
                break;

            case 1:
                rowIndication1 = ErrorCorrectionLevel * 3 + (Rows - 1) % 3;
                break;

            default:
                rowIndication1 = Columns - 1;
                break;
        }

        return rowIndication * 10 + rowIndication1;
    }

    /// <summary>
    /// Number of the right row indicator codeword of a row.
    /// </summary>
    public int RightRowIndicator(
        int row)
    {
        this.ThrowIfRowOutOfRange(row);

        int rowCluster = row / 3;

        int rowIndication = 3 * rowCluster;

        int rowIndication2;

        // The same three values rotate by one step. In the example above, rows 0, 1 and 2 give 3,
        // 2 and 8.
        switch (row % 3)
        {
            case 0:
                rowIndication2 = Columns - 1;
                break;

            case 1:
                rowIndication2 = (Rows - 1) / 3;
                break;

            default:
                rowIndication2 = ErrorCorrectionLevel * 3 + (Rows - 1) % 3;
                break;
        }

        return rowIndication * 10 + rowIndication2;
    }

    /// <summary>
    /// Renders the symbol including both row indicators as module matrix (dark module = <see langword="true"/>).
    /// </summary>
    public bool[,] ToModules()
    {
        bool[,] image = new bool[this.WidthInModules, this.Rows];

        for (int row = 0; row < this.Rows; row++)
        {
            int cluster = row % 3;
            int pos = 0;

            // Every row starts with the 17-module start pattern; the reader skips it by position,
            // not by value.
            pos = WriteBits(image, pos, row, 130728, 17);
            pos = WriteCodeword(image, pos, row, cluster, this.LeftRowIndicator(row));

            for (int col = 0; col < this.Columns; col++)
            {
                pos = WriteCodeword(image, pos, row, cluster, this.codewords[row * this.Columns + col]);
            }

            if (this.Kompakt)
            {
                // A compact row ends in a single dark module, the + 1 in WidthInModules.
                image[pos, row] = true;
            }
            else
            {
                pos = WriteCodeword(image, pos, row, cluster, this.RightRowIndicator(row));
                WriteBits(image, pos, row, 260649, 18);
            }
        }

        return image;
    }

    private static int WriteCodeword(bool[,] image, int pos, int row, int cluster, int codewordValue)
    {
        return WriteBits(image, pos, row, ModularArithmetic.GetBarScanRepresentation(cluster, codewordValue), 17);
    }

    private static int WriteBits(bool[,] image, int pos, int row, int value, int bits)
    {
        for (int i = 0; i < bits; i++)
        {
            // Writes the most significant bit first, from left to right.
            image[pos + i, row] = ((value >> (bits - 1 - i)) & 1) == 1;
        }

        return pos + bits;
    }

    private void ThrowIfRowOutOfRange(int row)
    {
        if (row < 0 || row >= this.Rows)
        {
            throw new ArgumentOutOfRangeException(
                StringTable.CachedString899(),
                row,
                $"{StringTable.GetString68()}{this.Rows - 1}{StringTable.GetString66()}");
        }
    }
}
