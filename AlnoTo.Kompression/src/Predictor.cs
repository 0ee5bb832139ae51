/*
 * Undoes the predictor that PDF /DecodeParms can apply to decoded stream data and returns the raw
 * samples. Apply works out the row width in bytes. It then hands the data to ApplyTiff, which adds
 * each sample to the sample one pixel to its left, or to ApplyPng, which removes one filter byte
 * per row and rebuilds each byte from its left, upper and upper-left neighbours. ReadSample and
 * WriteSample address samples smaller than a byte with the most significant bit first.
 */
namespace AlnoTo.Kompression;

/// <summary>Macht TIFF-Prädiktor 2 und die PNG-Prädiktoren 10 bis 15 (PDF /DecodeParms) rückgängig.</summary>
public static class Predictor
{
    /// <summary>Rekonstruiert die Abtastwerte hinter einem Prädiktor.</summary>
    /// <param name="data">Prädizierte Zeilen.</param>
    /// <param name="predictor">1 = keiner, 2 = TIFF, 10..15 = PNG (Filtertyp je Zeile).</param>
    /// <param name="colors">Komponenten je Pixel.</param>
    /// <param name="bitsPerComponent">Bits je Komponente.</param>
    /// <param name="columns">Pixel je Zeile.</param>
    /// <returns>Rekonstruierte Bytes.</returns>
    /// <exception cref="InvalidDataException">Bei unbekanntem Prädiktor oder PNG-Filtertyp.</exception>
    public static byte[] Apply(byte[] data, int predictor, int colors, int bitsPerComponent, int columns)
    {
        // Predictor 1 or lower returns the input array itself, not a copy.
        if (predictor <= 1)
            return data;
        int bitsPerPixel = colors * bitsPerComponent;
        // Rounds the bit count up to whole bytes: 3 colors of 4 bits over 5 columns give 60 bits,
        // which makes 8 bytes.
        int rowBytes = (bitsPerPixel * columns + 7) / 8;
        if (rowBytes <= 0)
            return data;
        if (predictor == 2)
            return ApplyTiff(data, colors, bitsPerComponent, columns, rowBytes);
        // Any value from 10 upward takes the PNG path, because each row's own filter byte picks
        // the filter. A pixel counts as at least one byte, so at depths below 8 bits the left
        // neighbour is the previous byte. Predictors 3 to 9 fall through and throw.
        if (predictor >= 10)
            return ApplyPng(data, Math.Max(1, (bitsPerPixel + 7) / 8), rowBytes);
        throw new InvalidDataException($"Unbekannter Praediktor {predictor}.");
    }

    private static byte[] ApplyTiff(byte[] data, int colors, int bitsPerComponent, int columns, int rowBytes)
    {
        byte[] output = (byte[])data.Clone();
        // Only whole rows are reconstructed, and a trailing partial row stays as it is.
        for (int row = 0; row + rowBytes <= output.Length; row += rowBytes)
        {
            if (bitsPerComponent == 8)
            {
                // Starting at row + colors leaves the first pixel unchanged, and byte addition
                // wraps modulo 256.
                for (int i = row + colors; i < row + rowBytes; i++)
                    output[i] = (byte)(output[i] + output[i - colors]);
            }
            else if (bitsPerComponent == 16)
            {
                // PDF-Abtastwerte mit 16 Bit stehen in Big-Endian-Reihenfolge.
                for (int i = row + 2 * colors; i + 1 < row + rowBytes; i += 2)
                {
                    // The sum can exceed 65535, and the two byte casts keep only its low 16 bits.
                    int value = ((output[i] << 8) | output[i + 1]) + ((output[i - 2 * colors] << 8) | output[i - 2 * colors + 1]);
                    output[i] = (byte)(value >> 8);
                    output[i + 1] = (byte)value;
                }
            }
            else
            {
                int mask = (1 << bitsPerComponent) - 1;
                int samples = colors * columns;
                for (int s = colors; s < samples; s++)
                {
                    // The mask wraps the sum into the component range: with 4 bits, 9 + 10 = 19
                    // becomes 3.
                    int value = (ReadSample(output, row, s, bitsPerComponent) + ReadSample(output, row, s - colors, bitsPerComponent)) & mask;
                    WriteSample(output, row, s, bitsPerComponent, value);
                }
            }
        }
        return output;
    }

    private static int ReadSample(byte[] data, int row, int index, int bits)
    {
        int value = 0;
        for (int b = 0; b < bits; b++)
        {
            int bit = index * bits + b;
            // Bit 0 of a row is the high bit of the row's first byte.
            value = (value << 1) | ((data[row + bit / 8] >> (7 - bit % 8)) & 1);
        }
        return value;
    }

    private static void WriteSample(byte[] data, int row, int index, int bits, int value)
    {
        for (int b = 0; b < bits; b++)
        {
            int bit = index * bits + b;
            int shift = 7 - bit % 8;
            int set = (value >> (bits - 1 - b)) & 1;
            data[row + bit / 8] = (byte)((data[row + bit / 8] & ~(1 << shift)) | (set << shift));
        }
    }

    private static byte[] ApplyPng(byte[] data, int bytesPerPixel, int rowBytes)
    {
        // Each row is stored as one filter byte followed by rowBytes of data, and any leftover
        // bytes short of a full row are dropped.
        int rows = data.Length / (rowBytes + 1);
        byte[] output = new byte[rows * rowBytes];
        for (int row = 0; row < rows; row++)
        {
            int source = row * (rowBytes + 1);
            int filter = data[source++];
            int target = row * rowBytes;
            for (int i = 0; i < rowBytes; i++)
            {
                int left = i >= bytesPerPixel ? output[target + i - bytesPerPixel] : 0;
                // Neighbours are read from output, which already holds the reconstructed bytes. In
                // the first row or the first pixel, a neighbour that does not exist counts as
                // zero.
                int up = row > 0 ? output[target + i - rowBytes] : 0;
                int upLeft = row > 0 && i >= bytesPerPixel ? output[target + i - rowBytes - bytesPerPixel] : 0;
                int value = data[source + i];
                // The average filter divides the sum before wrapping it: left 200 and up 101 give
                // 150.
                output[target + i] = filter switch
                {
                    0 => (byte)value,
                    1 => (byte)(value + left),
                    2 => (byte)(value + up),
                    3 => (byte)(value + (left + up) / 2),
                    4 => (byte)(value + Paeth(left, up, upLeft)),
                    _ => throw new InvalidDataException($"Unbekannter PNG-Filtertyp {filter}."),
                };
            }
        }
        return output;
    }

    private static int Paeth(int a, int b, int c)
    {
        // Ties go to a, then to b. For a = 10, b = 20 and c = 15, p is 15, so pa = 5, pb = 5 and
        // pc = 0, and c is chosen.
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc) return a;
        return pb <= pc ? b : c;
    }
}
