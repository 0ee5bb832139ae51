/*
 * Decodes CCITT bitonal fax data into packed rows of 1-bit pixels. Both public methods turn each
 * coded row into a list of cumulative run boundaries, alternating white then black. WriteRuns then
 * packs that list MSB first into (columns + 7) / 8 bytes and hands them to a BudgetWriter built
 * from maxDecodedBytes. The one-dimensional path decodes every row on its own. The Group 4 path
 * decodes each row against the previous row's boundary list, swapping two lists between rows.
 * Decoding stops after options.Rows rows, at end of input or at a row that fails, and returns the
 * rows written up to then.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// CCITT Group 3/4 FAX-Decoder (1-bit-Bitonalbilder, ITU-T T.4/T.6).
/// </summary>
public static class CcittFaxDecoder
{
    /// <summary>
    /// Caps the loop steps per row, so a stream that never moves the position forward (for example
    /// endless zero-length runs) makes the row fail instead of looping forever.
    /// </summary>
    private const int MaxIterations = 1_048_576; // Schutz gegen endlose Codeschleifen

    /// <summary>
    /// Dekodiert Group-3-1D (T.4 MH: Huffman-Lauflaengen je Zeile, mit/ohne EOL).
    /// </summary>
    public static byte[] DecodeGroup3OneDimensional(ReadOnlySpan<byte> data, CcittFaxOptions options, long maxDecodedBytes)
    {
        var columns = options.Columns;
        // Rows are padded to whole bytes: 1728 columns give 216 bytes, and 10 columns give 2 bytes
        // with 6 unused bits.
        var lineBytes = (columns + 7) / 8;
        var reader = new BitReader(data);
        var output = new BudgetWriter(maxDecodedBytes);
        var runs = new List<int>(64);
        // Rows of 0 or less means the height is not given, and rows are read until the data or a
        // row decode ends the loop.
        var totalRows = options.Rows > 0 ? options.Rows : int.MaxValue;
        for (var row = 0; row < totalRows; row++)
        {
            if (options.EncodedByteAlign)
            {
                reader.AlignToByte();
            }

            // The exhaustion check comes after this skip, so trailing data that is only skipped
            // here ends decoding rather than starting another row.
            reader.TrySkipEndOfLine();
            if (reader.Exhausted)
            {
                break;
            }

            runs.Clear();
            // A row that fails is not written, and the loop stops there.
            if (!DecodeOneDLine(reader, runs, columns))
            {
                break;
            }

            WriteRuns(runs, columns, lineBytes, options.BlackIs1, output);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Fills runs with end positions, not lengths: with 10 columns, white 3, black 4, white 3 gives
    /// [3, 7, 10]. The colour flips after each run, even a zero-length one, which is how a row that
    /// starts black is coded.
    /// </summary>
    private static bool DecodeOneDLine(BitReader r, List<int> runs, int columns)
    {
        var pos = 0;
        var color = 0; // 0 = weiß, 1 = schwarz
        var guard = 0;
        while (pos < columns)
        {
            if (++guard > MaxIterations)
            {
                return false;
            }

            var run = r.ReadRun(color);
            if (run < 0)
            {
                // A bad code before any pixel fails the row, but a bad code after some runs keeps
                // the partial row. WriteRuns fills the rest of that row with the colour that
                // follows the last boundary.
                return pos > 0; // Abbruch nach fehlerhaftem Code
            }

            // Clamping keeps every boundary within the row even when a run overshoots.
            pos = Math.Min(pos + run, columns);
            runs.Add(pos);
            color ^= 1;
        }

        return true;
    }

    /// <summary>
    /// Dekodiert Group 4 (T.6): 2D-codierte Zeilen (V/H/P-Modi) ohne EOL-Kodierung.
    /// </summary>
    public static byte[] DecodeGroup4(ReadOnlySpan<byte> data, CcittFaxOptions options, long maxDecodedBytes)
    {
        var columns = options.Columns;
        var lineBytes = (columns + 7) / 8;
        var reader = new BitReader(data);
        var output = new BudgetWriter(maxDecodedBytes);
        // The reference is a white row whose only changes sit at the right edge, so the first row
        // sees b1 = b2 = columns.
        var reference = new List<int> { columns, columns }; // Startreferenz: virtuelle weiße Zeile
        var currentLine = new List<int>(64);
        var totalRows = options.Rows > 0 ? options.Rows : int.MaxValue;

        for (var row = 0; row < totalRows; row++)
        {
            if (options.EncodedByteAlign)
            {
                reader.AlignToByte();
            }

            // Exhaustion is tested before each row, so data that ends exactly on a row boundary
            // stops cleanly.
            if (reader.Exhausted || !DecodeTwoDLine(reader, reference, currentLine, columns))
            {
                break;
            }

            WriteRuns(currentLine, columns, lineBytes, options.BlackIs1, output);
            // Two edge sentinels let FindChanging on the next row find b1 and b2 after the last
            // real change.
            currentLine.Add(columns);
            currentLine.Add(columns);
            // The lists are swapped rather than copied, and the old reference is cleared to serve
            // as the next row's buffer.
            var swap = currentLine;
            currentLine = reference;
            reference = swap;
            currentLine.Clear();
        }

        return output.ToArray();
    }

    /// <summary>
    /// a0 = -1 stands for the imaginary white pixel before the row. Pass moves a0 to b2 and adds no
    /// boundary. Horizontal adds two boundaries and keeps the colour. Vertical adds one boundary at
    /// b1 + offset and flips the colour.
    /// </summary>
    private static bool DecodeTwoDLine(BitReader r, List<int> reference, List<int> current, int columns)
    {
        var a0 = -1;
        var color = 0; // Farbe der aktuellen Läufe: 0 weiß, 1 schwarz
        var guard = 0;

        while (a0 < columns)
        {
            if (++guard > MaxIterations)
            {
                return false;
            }

            var (b1, b2) = FindChanging(reference, a0, color, columns);
            var mode = r.ReadMode();
            switch (mode)
            {
                case CcittMode.Pass:
                    a0 = b2;
                    break;
                case CcittMode.Horizontal:
                    {
                        var run1 = r.ReadRun(color);
                        var run2 = r.ReadRun(1 - color);
                        if (run1 < 0 || run2 < 0)
                        {
                            return false;
                        }

                        // a0 = -1 counts as 0 here: with white runs of 5 and then black 3, the
                        // boundaries are 5 and 8, and a0 becomes 8.
                        var start = Math.Min((a0 < 0 ? 0 : a0) + run1, columns);
                        var end = Math.Min(start + run2, columns);
                        current.Add(start);
                        current.Add(end);
                        a0 = end;
                        break;
                    }
                case CcittMode.V0:
                case CcittMode.VR1:
                case CcittMode.VR2:
                case CcittMode.VR3:
                case CcittMode.VL1:
                case CcittMode.VL2:
                case CcittMode.VL3:
                    {
                        var offset = VerticalOffset(mode);
                        // With b1 = 10, VL2 gives 8, and the result is clamped to 0..columns.
                        var pos = Math.Clamp(b1 + offset, 0, columns);
                        current.Add(pos);
                        a0 = pos;
                        color = 1 - color;
                        break;
                    }
                // Any other mode fails the row, which ends DecodeGroup4.
                default:
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Even indexes in the boundary list are changes to black, and odd indexes are changes to
    /// white. Example: reference [3, 7, 10, 10] with a0 = -1 and white gives b1 = 3, b2 = 7; with
    /// a0 = 3 and black it gives b1 = 7, b2 = 10.
    /// </summary>
    private static (int B1, int B2) FindChanging(List<int> reference, int a0, int color, int columns)
    {
        // Kodierte Farbwechsel-Liste der Referenzzeile: b1 > a0, Farbe an b1 = gegenteilig zu color, b2 danach.
        var i = 0;
        while (i < reference.Count && reference[i] <= a0)
        {
            i++;
        }

        // i zeigt auf den ersten b1 > a0; die Index-Parität muss der aktuellen Farbe entsprechen (Paritätsregel)
        var expectedColorAtB1 = color != 0 ? 1 : 0;
        // On a parity mismatch, the next boundary is the first change of the required kind.
        if ((i & 1) != expectedColorAtB1)
        {
            i++;
        }

        // Indexes past the list end fall back to the right edge.
        var b1 = i < reference.Count ? reference[i] : columns;
        var b2 = i + 1 < reference.Count ? reference[i + 1] : columns;
        return (b1, b2);
    }

    private static int VerticalOffset(CcittMode mode) => mode switch
    {
        CcittMode.V0 => 0,
        CcittMode.VR1 => 1,
        CcittMode.VR2 => 2,
        CcittMode.VR3 => 3,
        CcittMode.VL1 => -1,
        CcittMode.VL2 => -2,
        CcittMode.VL3 => -3,
        _ => 0
    };

    /// <summary>
    /// Sets bits for black pixels when blackIs1 is true and for white pixels otherwise, leaving the
    /// other colour as 0. Example: blackIs1 with runs [3, 7, 10] over 10 columns sets pixels 3 to
    /// 6, giving 0x1E, 0x00.
    /// </summary>
    private static void WriteRuns(List<int> runs, int columns, int lineBytes, bool blackIs1, BudgetWriter output)
    {
        var row = new byte[lineBytes];
        var prev = 0;
        var color = 0; // gerade = weiß, ungerade = schwarz
        foreach (var boundary in runs)
        {
            // A repeated boundary makes end equal prev, so nothing is painted but the colour still
            // flips.
            var end = Math.Min(boundary, columns);
            if (end > prev)
            {
                if ((color == 0) != blackIs1)
                {
                    for (var x = prev; x < end; x++)
                    {
                        row[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                }

                prev = end;
            }

            color ^= 1;
            if (prev >= columns)
            {
                break;
            }
        }

        // If the boundaries stop short of the row end, the remaining pixels take the colour after
        // the last boundary.
        if (prev < columns && ((color == 0) != blackIs1))
        {
            for (var x = prev; x < columns; x++)
            {
                row[x >> 3] |= (byte)(0x80 >> (x & 7));
            }
        }

        output.Write(row);
    }
}
