using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Decoder für DataMatrix-Symbole, die mit <see cref="DataMatrix"/> erzeugt wurden: liest die
/// Codewoerter aus der Datenregion, korrigiert sie per Reed-Solomon und dekodiert den ASCII-Modus
/// (Einzelzeichen, Ziffernpaare und Upper Shift).
/// </summary>
public static class DataMatrixReader
{
    // Reed-Solomon-Feld der ECC200-Symbole: GF(2^8) mit P(X) = X^8+X^5+X^3+X^2+1 = 0x12D (301)

    private static readonly RsField Field = new(256, 301);

    /// <summary>
    /// Versucht, den Text aus der Modulmatrix des Symbols (indiziert als [Zeile, Spalte], wie von
    /// <see cref="DataMatrix.Encode"/> erzeugt) zu lesen; <c>false</c> und <c>null</c> bei Misserfolg.
    /// </summary>
    public static bool TryDecode(bool[,]? symbol, out string? text)
    {
        text = null;
        if (symbol is null)
        {
            return false;
        }

        var n = symbol.GetLength(0);
        // Non-square grids and anything below the 10×10 minimum are rejected before the size
        // lookup.
        if (n != symbol.GetLength(1) || n < 10)
        {
            return false;
        }

        if (!DataMatrix.TryGetBlocksForSymbolSize(n, out var dataCount, out var eccCount))
        {
            return false;
        }

        // The one-module border is stripped; order coordinates are relative to the inner region,
        // hence the +1 below.
        var inner = n - 2;
        var order = DataMatrix.DataRegionOrder(inner);
        var total = dataCount + eccCount;
        // Extra cells, such as the fixed corner pattern, lie beyond total·8 and are never read.
        if (order.Count < total * 8)
        {
            return false;
        }

        var words = new int[total];
        for (var b = 0; b < total * 8; b++)
        {
            var (r, c) = order[b];
            int bit = symbol[1 + r, 1 + c] ? 1 : 0;
            words[b / 8] = (words[b / 8] << 1) | bit; // erstes gelesenes Bit wird das hoechstwertige
        }

        // The 1 must agree with the encoder's generator, whose roots start at 2^1.
        if (!ReedSolomonDecoder.TryDecode(words, eccCount, Field, 1, out var corrected))
        {
            return false;
        }

        return DecodeAscii(corrected, dataCount, out text);
    }

    // ASCII-Modus: Codewort 1..128 = Zeichen+1, 129 = Fuellzeichen (Ende), 130..229 = Ziffernpaar,
    // 235 = Upper Shift (nächstes Zeichen +128)
    private static bool DecodeAscii(int[] codewords, int dataCount, out string? text)
    {
        text = null;
        var sb = new StringBuilder();
        var upper = false;
        // Only data codewords are read; correction codewords after dataCount are ignored.
        for (var i = 0; i < dataCount; i++)
        {
            var word = codewords[i];
            // The first 129 ends the text; scrambled pads after it are never interpreted.
            if (word == 129)
            {
                break; // Pad
            }

            if (word is >= 1 and <= 128)
            {
                var ch = word - 1;
                if (upper)
                {
                    ch += 128;
                    upper = false;
                }

                sb.Append((char)ch);
            }
            else if (word is >= 130 and <= 229)
            {
                // D2 keeps the leading zero: 130 gives "00", 139 gives "09".
                sb.Append((word - 130).ToString("D2", System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (word == 235)
            {
                upper = true;
            }
            else
            {
                // Codeword 0, 230..234 and 236..255 fail the whole decode.
                return false; // anderer Kodiermodus wird nicht unterstuetzt
            }
        }

        text = sb.ToString();
        return true;
    }
}
