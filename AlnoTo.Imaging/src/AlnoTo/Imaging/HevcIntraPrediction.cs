/*
 * Builds an HEVC intra prediction block from the reconstructed neighbour samples. Predict checks
 * the mode, the size and the reference lengths, then picks Planar, Dc or Angular by mode. For luma
 * blocks under 32, modes 10 and 26 then get an edge correction. Each helper returns a new
 * size*size array in row order. The only shared state is the two read-only angle tables, both
 * indexed by mode minus 2.
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// HEVC-Intra-Vorhersage (Spezifikation, 8.4.4.2). Erzeugt aus den rekonstruierten
/// Nachbar-Sampleleisten oben und links einen Intra-Vorhersageblock in einem der
/// 35 Modi: 0 Planar, 1 DC, 2-34 gerichtet.
/// </summary>
public static class HevcIntraPrediction
{
    // Winkel- und Inverswinkel-Tabelle; Index: Modus - 2 (Modi 2..34).
    private static readonly int[] Angle =
        { 32, 26, 21, 17, 13, 9, 5, 2, 0, -2, -5, -9, -13, -17, -21, -26, -32,
          -26, -21, -17, -13, -9, -5, -2, 0, 2, 5, 9, 13, 17, 21, 26, 32 };

    /// <summary>
    /// Entries are nonzero exactly where Angle is negative (modes 11 to 25), because only the
    /// negative-angle branch of Angular reads them.
    /// </summary>
    private static readonly int[] InvAngle =
    {
        0, 0, 0, 0, 0, 0, 0, 0, 0, -4096, -1638, -910, -630, -482, -390, -315, -256,
        -315, -390, -482, -630, -910, -1638, -4096, 0, 0, 0, 0, 0, 0, 0, 0, 0
    };

    /// <summary>
    /// Sagt den Vorhersageblock (size x size, zeilenweise) voraus.
    /// <paramref name="top"/> und <paramref name="left"/> muessen mindestens 2*size
    /// Eintraege enthalten.
    /// </summary>
    public static int[] Predict(int mode, int size, int[] top, int[] left,
        int corner, int cIdx = 0, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(top);
        ArgumentNullException.ThrowIfNull(left);
        if (mode is < 0 or > 34)
            throw new ArgumentException($"Ungueltiger Intra-Modus {mode}.", nameof(mode));
        // Both strips need 2*size entries: Planar reads top[size] and left[size], and positive
        // angles read up to index 2*size-1.
        if (top.Length < 2 * size || left.Length < 2 * size)
            throw new ArgumentException("Referenz-Samples zu kurz (Laenge < 2N).");
        // Log2 rounds up, so a size that is not a power of two fails the shift test; for example
        // 12 gives 4, and 1<<4 is 16, not 12. The range check then allows only 4, 8, 16 and 32.
        var log2 = Log2(size);
        if (1 << log2 != size || log2 is < 2 or > 5)
            throw new ArgumentException($"Ungueltige Blockgroesse {size}.", nameof(size));

        var predSamples = mode switch
        {
            0 => Planar(size, top, left),
            1 => Dc(size, log2, top, left, corner, cIdx),
            _ => Angular(mode, size, top, left, corner),
        };

        // Bei Luma-Bloecken kleiner 32x32 werden die erste Spalte (Modus 26,
        // vertikal) und die erste Zeile (Modus 10, horizontal) nach der
        // Vorhersage noch gefiltert: die einfache Kopie entlang der Richtung wird um
        // die halbe Stufung an der Kante korrigiert.
        if (cIdx == 0 && size < 32 && mode is 10 or 26)
        {
            // With bitDepth 8 this is 255. The clamp is needed because the half-gradient
            // correction can push a sample outside 0..maxVal.
            var maxVal = (1 << bitDepth) - 1;
            if (mode == 26)
                for (var y = 0; y < size; y++)
                    predSamples[y * size] = Math.Clamp(
                        top[0] + ((left[y] - corner) >> 1), 0, maxVal);
            else
                for (var x = 0; x < size; x++)
                    predSamples[x] = Math.Clamp(
                        left[0] + ((top[x] - corner) >> 1), 0, maxVal);
        }

        return predSamples;
    }

    private static int[] Planar(int size, int[] top, int[] left)
    {
        var log2 = Log2(size);
        var pred = new int[size * size];
        var topRight = top[size];
        var bottomLeft = left[size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var horizontal = (size - 1 - x) * left[y] + (x + 1) * topRight;
                var vertical = (size - 1 - y) * top[x] + (y + 1) * bottomLeft;
                // Horizontal and vertical weights each add up to size, so the sum is divided by
                // 2*size with rounding. Example: size 4 with all samples 100 gives (400+400+4)>>3
                // = 100.
                var predSample = (horizontal + vertical + size) >> (log2 + 1);
                pred[y * size + x] = predSample;
            }
        }
        return pred;
    }

    private static int[] Dc(int size, int log2, int[] top, int[] left, int corner, int cIdx)
    {
        // Starting at size rounds the division by 2*size. Example: size 4 with all samples 100
        // gives (4+800)>>3 = 100.
        var sum = size;
        for (var k = 0; k < size; k++) sum += top[k] + left[k];
        var dcVal = sum >> (log2 + 1);

        var pred = new int[size * size];
        Array.Fill(pred, dcVal);

        // Luma-Bloecke kleiner 32x32 ersetzen die konstante erste Zeile und
        // erste Spalte noch durch gefilterte Werte.
        if (cIdx == 0 && size < 32)
        {
            // The corner sample blends both neighbours with 2*dcVal; the other edge samples use a
            // 1:3 blend with dcVal.
            pred[0] = (left[0] + 2 * dcVal + top[0] + 2) >> 2;
            for (var x = 1; x < size; x++)
                pred[x] = (top[x] + 3 * dcVal + 2) >> 2;
            for (var y = 1; y < size; y++)
                pred[y * size] = (left[y] + 3 * dcVal + 2) >> 2;
        }
        return pred;
    }

    private static int[] Angular(int mode, int size, int[] top, int[] left, int corner)
    {
        var intraPredAngle = Angle[mode - 2];
        var invAngle = InvAngle[mode - 2];
        var pred = new int[size * size];

        // Referenz-Sampleleiste ref[-size .. 2*size]; ref[x] liegt bei refArr[x + off].
        var refArr = new int[3 * size + 1];
        // The offset lets negative reference indexes down to -size map into the array of length
        // 3*size+1.
        var off = size;
        int Rget(int x) => refArr[x + off];
        void Rset(int x, int v) => refArr[x + off] = v;

        // p[x][-1] = top[x], p[-1][y] = left[y]; Index -1 ist die Ecke.
        int PTop(int x) => x >= 0 ? top[x] : corner;
        int PLeft(int y) => y >= 0 ? left[y] : corner;

        // Modes 18 and above predict from the top row. Below 18 the same steps run on the left
        // column with x and y swapped.
        if (mode >= 18)
        {
            for (var x = 0; x <= size; x++) Rset(x, PTop(x - 1));
            if (intraPredAngle < 0)
            {
                // Only a projection reaching beyond -1 extends the reference. Size 8, mode 18
                // (angle -32): the sum is -8, so ref[-1..-8] is filled, and ref[-1] maps through
                // (256+128)>>8 = 1 to left[0]. Size 8, mode 11 (angle -2): the sum is -1, so
                // nothing is filled.
                var invAngleSum = (size * intraPredAngle) >> 5;
                for (var x = -1; invAngleSum < -1 && x >= invAngleSum; x--)
                    Rset(x, PLeft(-1 + ((x * invAngle + 128) >> 8)));
            }
            else
            {
                // Positive angles continue the reference with top[size..2*size-1].
                for (var x = size + 1; x <= 2 * size; x++) Rset(x, PTop(x - 1));
            }

            for (var y = 0; y < size; y++)
            {
                // The step splits into whole samples (iIdx) and 32nds (iFact). With angle -2 and
                // y=0, the arithmetic shift gives iIdx -1 and iFact 30, which blends ref[x] and
                // ref[x+1] at 2:30.
                var iIdx = ((y + 1) * intraPredAngle) >> 5;
                var iFact = ((y + 1) * intraPredAngle) & 31;
                for (var x = 0; x < size; x++)
                    pred[y * size + x] = iFact != 0
                        ? ((32 - iFact) * Rget(x + iIdx + 1) + iFact * Rget(x + iIdx + 2) + 16) >> 5
                        : Rget(x + iIdx + 1);
            }
        }
        else
        {
            for (var y = 0; y <= size; y++) Rset(y, PLeft(y - 1));
            if (intraPredAngle < 0)
            {
                var invAngleSum = (size * intraPredAngle) >> 5;
                for (var y = -1; invAngleSum < -1 && y >= invAngleSum; y--)
                    Rset(y, PTop(-1 + ((y * invAngle + 128) >> 8)));
            }
            else
            {
                for (var y = size + 1; y <= 2 * size; y++) Rset(y, PLeft(y - 1));
            }

            // The outer loop runs over columns, because the displacement depends on x here.
            for (var x = 0; x < size; x++)
            {
                var iIdx = ((x + 1) * intraPredAngle) >> 5;
                var iFact = ((x + 1) * intraPredAngle) & 31;
                for (var y = 0; y < size; y++)
                    pred[y * size + x] = iFact != 0
                        ? ((32 - iFact) * Rget(y + iIdx + 1) + iFact * Rget(y + iIdx + 2) + 16) >> 5
                        : Rget(y + iIdx + 1);
            }
        }
        return pred;
    }

    /// <summary>
    /// Returns the smallest lg with 2^lg &gt;= value, so any value of 1 or less gives 0.
    /// </summary>
    private static int Log2(int value)
    {
        var lg = 0;
        while ((1 << lg) < value) lg++;
        return lg;
    }
}
