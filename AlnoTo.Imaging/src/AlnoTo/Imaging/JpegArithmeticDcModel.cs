namespace AlnoTo.Imaging;

/// <summary>
/// Dekodiert DC-Differenzen des arithmetisch kodierten JPEG (ITU-T T.81, F.1.4.4.1).
/// Die Statistik umfasst 64 Bins; der Kontext ergibt sich aus dem Konditionierungswert
/// und den Parametern L und U. Die Bits liefert
/// <see cref="JpegArithmeticDecoder.DecodeBit"/>.
/// </summary>
internal sealed class JpegArithmeticDcModel
{
    // Statistikbins, Beginn der Kategoriekette und Versatz der Betragsbits
    // relativ zum Kategoriekontext.
    private const int StatBins = 64;
    /// <summary>
    /// Chain bins start above the highest conditioning bin (16 + 3 = 19). Magnitude bins lie 14
    /// above the chain, at most 34 + 14 = 48 &lt; 64.
    /// </summary>
    private const int CategoryChainStart = 20;
    private const int MagnitudeOffset = 14;

    /// <summary>
    /// Bin states persist across DecodeDiff calls until Reset.
    /// </summary>
    private readonly byte[] _stats = new byte[StatBins];

    /// <summary>Untere Konditionierungsschranke L (T.81 F.1.4.4.1.2).</summary>
    internal int L { get; set; }

    /// <summary>Obere Konditionierungsschranke U (T.81 F.1.4.4.1.2).</summary>
    internal int U { get; set; } = 1;

    /// <summary>Setzt die Statistik zurück (z. B. nach einem Restart-Marker).</summary>
    internal void Reset() => Array.Clear(_stats);

    /// <summary>
    /// Dekodiert eine DC-Differenz und setzt den Konditionierungswert für die nächste Differenz.
    /// </summary>
    internal int DecodeDiff(JpegArithmeticDecoder decoder, ref int conditioning)
    {
        int context = conditioning;
        if (decoder.DecodeBit(_stats, context) == 0)
        {
            // A zero difference always resets the conditioning to 0.
            conditioning = 0;
            return 0;
        }

        int sign = decoder.DecodeBit(_stats, context + 1);
        // Bins conditioning + 2 and conditioning + 3 separate positive from negative differences.
        context += 2 + sign;

        int magnitudeCategory = decoder.DecodeBit(_stats, context);
        if (magnitudeCategory != 0)
        {
            context = CategoryChainStart;
            // Each 1 doubles the category. The throw caps it at 0x4000, which keeps `context` at
            // most 34.
            while (decoder.DecodeBit(_stats, context) != 0)
            {
                magnitudeCategory <<= 1;
                if (magnitudeCategory == 0x8000)
                    throw new InvalidDataException("Arithmetische DC-Betragskategorie ist zu gross.");
                context++;
            }
        }

        // The thresholds are (1 << L) >> 1 and (1 << U) >> 1. The result is one of 0, 4, 8, 12 or
        // 16. Example: L = 0, U = 1 and category 2 with sign 1 give 16.
        conditioning = magnitudeCategory < (1 << L >> 1) ? 0 :
                       magnitudeCategory > (1 << U >> 1) ? 12 + (sign * 4) : 4 + (sign * 4);

        int magnitude = magnitudeCategory;
        context += MagnitudeOffset;
        // All magnitude bits below the top one use the same bin, because `context` is not advanced
        // here.
        while ((magnitudeCategory >>= 1) != 0)
        {
            if (decoder.DecodeBit(_stats, context) != 0)
                magnitude |= magnitudeCategory;
        }

        // The coded value is |diff| − 1. Example: category 4 with bits 1, 0 gives 6 and then 7, or
        // −7 for sign 1.
        magnitude++;
        return sign == 0 ? magnitude : -magnitude;
    }
}
