using System.Collections.Generic;

namespace AlnoTo.Barcode;

/// <summary>
/// Das fertige PDF417-Symbol: Zeilen- und Spaltenzahl, das Fehlerkorrektur-Niveau
/// und das Codewort-Array einschliesslich der Reed-Solomon-Paritaet. Jede Zeile
/// besteht aus Startmuster, linkem Zeilenindikator, den Datenspalten, dem rechten
/// Zeilenindikator und dem Stoppmuster; kompakt entfallen die beiden letzten
/// zugunsten eines einzelnen Abschlussmoduls.
/// </summary>
public sealed class Pdf417Symbol
{
    /// <summary>Die Breite der Ruhezone in Modulen.</summary>
    public const int QuietZoneModules = 2;

    /// <summary>
    /// Read as row * Columns + col, so it must hold at least Rows * Columns entries; the array is
    /// stored, not copied.
    /// </summary>
    private readonly int[] _codewords;

    internal Pdf417Symbol(int rows, int columns, int errorCorrectionLevel, int[] codewords, bool kompakt = false)
    {
        Kompakt = kompakt;
        Rows = rows;
        Columns = columns;
        ErrorCorrectionLevel = errorCorrectionLevel;
        _codewords = codewords;
    }

    /// <summary>
    /// Kompaktes Symbol: ohne rechten Zeilenindikator und Stoppmuster, mit einem
    /// einzelnen Abschlussmodul.
    /// </summary>
    public bool Kompakt { get; }

    /// <summary>Zeilenzahl.</summary>
    public int Rows { get; }

    /// <summary>Spaltenzahl der Datencodewoerter je Zeile.</summary>
    public int Columns { get; }

    /// <summary>Fehlerkorrektur-Niveau.</summary>
    public int ErrorCorrectionLevel { get; }

    /// <summary>
    /// Die Codewörter, zeilenweise von oben nach unten und links nach rechts,
    /// die Reed-Solomon-Prüfstellen eingeschlossen — der komplette Datenstrom
    /// vor der Matrix-Schreibung.
    /// </summary>
    public IReadOnlyList<int> Codewords => _codewords;

    /// <summary>
    /// Die Symbolbreite in Modulen: Startmuster, linker Zeilenindikator, alle
    /// Spalten-Patterns, rechter Zeilenindikator und Stoppmuster (kompakt nur ein
    /// Abschlussmodul) - die <see cref="ToModules"/>-Matrix hat genau diese Breite.
    /// </summary>
    public int WidthInModules => 17 * (Columns + (Kompakt ? 2 : 4)) + 1;

    /// <summary>Die Matrixhoehe in Modulen: eine Codewortzeile pro Reihe.</summary>
    public int HeightInModules => Rows;

    /// <summary>
    /// Der linke Zeilenindikator: 30 je Dreiergruppe von Zeilen plus, je nach Cluster,
    /// Zeilenangabe, Fehlerstufe oder Spaltenzahl.
    /// </summary>
    public int LeftRowIndicator(int row)
    {
        EnsureValidRow(row);
        // Every third row adds 30. Example: 10 rows, 5 columns, level 2: rows 0, 1, 2 give 3, 6, 4
        // and row 3 gives 33.
        int basis = 30 * (row / 3);
        int wert = (row % 3) switch
        {
            0 => (Rows - 1) / 3,
            1 => ErrorCorrectionLevel * 3 + (Rows - 1) % 3,
            _ => Columns - 1,
        };
        return basis + wert;
    }

    /// <summary>
    /// Der rechte Zeilenindikator: dieselben Angaben wie links, um einen Cluster versetzt.
    /// </summary>
    public int RightRowIndicator(int row)
    {
        EnsureValidRow(row);
        // Same example on the right: rows 0, 1, 2 give 4, 3, 6.
        int basis = 30 * (row / 3);
        int wert = (row % 3) switch
        {
            0 => Columns - 1,
            1 => (Rows - 1) / 3,
            _ => ErrorCorrectionLevel * 3 + (Rows - 1) % 3,
        };
        return basis + wert;
    }

    /// <summary>
    /// Die Modulmatrix, indiziert als [x, Zeile]; <c>true</c> ist ein dunkles Modul.
    /// </summary>
    public bool[,] ToModules()
    {
        // Dimension 0 is x and dimension 1 the row; each row is one module tall.
        var modules = new bool[WidthInModules, Rows];
        for (int row = 0; row < Rows; row++)
        {
            // The cluster is the row number modulo 3; the reader uses the same rule to look up
            // patterns.
            int cluster = row % 3;
            int x = 0;
            x = WritePattern(modules, x, row, 0x1FEA8, 17); // Startmuster
            x = WriteCodeword(modules, x, row, cluster, LeftRowIndicator(row));
            for (int col = 0; col < Columns; col++)
                x = WriteCodeword(modules, x, row, cluster, _codewords[row * Columns + col]);

            if (Kompakt)
            {
                // The compact terminator is a single dark module at the last x position, so no
                // stop pattern is found there.
                modules[x, row] = true;
            }
            else
            {
                x = WriteCodeword(modules, x, row, cluster, RightRowIndicator(row));
                // 18 modules, one more than a codeword, which gives the trailing + 1 in
                // WidthInModules.
                WritePattern(modules, x, row, 0x3FA29, 18); // Stoppmuster
            }
        }
        return modules;
    }

    private static int WriteCodeword(bool[,] modules, int x, int row, int cluster, int codeword)
        => WritePattern(modules, x, row, Pdf417PatternTable.GetPattern(cluster, codeword), 17);

    private static int WritePattern(bool[,] modules, int x, int row, int pattern, int width)
    {
        // Bit width - 1 lands at x, so patterns are written most significant bit first.
        for (int i = 0; i < width; i++)
            modules[x + i, row] = (pattern >> (width - 1 - i) & 1) == 1;
        return x + width;
    }

    private void EnsureValidRow(int row)
    {
        if (row < 0 || row >= Rows)
            throw new ArgumentOutOfRangeException(nameof(row), row, $"Die Zeile muss zwischen 0 und {Rows - 1} liegen.");
    }
}
