/*
 * Reads back a grid made by DataMatrix.Encode. It looks up the symbol size and reads module bits
 * in the order DataMatrix.ModuleCoordinates gives for the inner region. It then corrects them with
 * a Reed–Solomon decoder and turns the data codewords into text. A failure at any step returns
 * false with null text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Dekodiert Data-Matrix-ECC200-Symbole, die mit <see cref="DataMatrix"/> erzeugt wurden
/// (ASCII-Mode mit Ziffernpaaren und Upper Shift).
/// </summary>
public static class DataMatrixReader
{
    /// <summary>Liest eine Symbol-Matrix (ohne Quiet Zone) als Data-Matrix-ASCII-Text zurück.</summary>
    public static bool TryDecode(bool[,] symbol, out string? text)
    {
        text = null;
        if (symbol is null) return false;

        int n = symbol.GetLength(0);
        // Only square grids of a table size pass; 10×10 is the smallest.
        if (n != symbol.GetLength(1) || n < 10) return false;

        // Symbolparameter zur Kantenlänge ermitteln
        if (!DataMatrix.TryGetSymbolParameters(n, out int count, out int errorCount)) return false;

        // Modulreihenfolge wie in DataMatrix.Encode nachbilden
        var storedInterleaved = DataMatrix.ModuleCoordinates(n - 2);
        int stored = count + errorCount;
        if (storedInterleaved.Count < stored * 8) return false;

        var placed = new int[stored];   // gelesene Codewords
        // Bits are shifted in MSB first, eight per codeword, offset by one for the border,
        // reversing the expansion in PlaceCodewords.
        for (int i = 0; i < stored * 8; i++)
        {
            (int r, int col) = storedInterleaved[i];
            int bit = symbol[1 + r, 1 + col] ? 1 : 0;
            placed[i / 8] = (placed[i / 8] << 1) | bit;
        }

        // Correction covers data and check codewords together; only the first count cleaned
        // codewords are read as text.
        if (!ReedSolomonDecoder.Decode((IReadOnlyList<int>)placed, errorCount, Field, 1, out int[] cleaned)) return false;      // nicht korrigierbar

        return DecodeAscii(cleaned, count, out text);
    }

    private static bool DecodeAscii(int[] c, int d, out string? text)
    {
        text = null;
        var sb = new StringBuilder();
        bool extended = false;

        for (int i = 0; i < d; i++)
        {
            int cw = c[i];
            // 129 is the first pad codeword, so text ends there and the scrambled pads after it
            // are never read.
            if (cw == 129) break;

            if (cw is >= 1 and <= 128)
            {
                int ch = cw - 1;
                // After a 235 shift, only the next codeword is raised by 128, then the flag
                // clears.
                if (extended) { ch += 128; extended = false; }
                sb.Append((char)ch);
            }
            else if (cw is >= 130 and <= 229)
            {
                // Codewords 130–229 give a digit-pair value of 0–99, written with the format from
                // the string table.
                sb.Append((cw - 130).ToString(StringTable.GetString189(), CultureInfo.InvariantCulture));
            }
            else if (cw == 235)
            {
                extended = true;
            }
            else return false;
        }

        text = sb.ToString();
        return true;
    }

    /// <summary>
    /// 301 equals 0x12D, the same polynomial as DataMatrix.GfPrim.
    /// </summary>
    private static readonly GaloisField Field = new GaloisField(256, 301);
}
