namespace AlnoTo.Imaging;

/// <summary>
///     CABAC-Encoder für H.265 (ITU‑T H.265, 9.3.4.3).
/// </summary>
public sealed partial class HevcCabacEncoder
{
    private readonly List<byte> _bytes = [];

    private uint _low;
    private int _range;
    private int _bitsLeft;
    private int _bufferedCount;
    private int _bufferedByte;
    private int _pendingBits;
    private int _pendingValue;

    /// <summary>
    ///     Legt einen Encoder mit geöffnetem Bereich an.
    /// </summary>
    public HevcCabacEncoder()
    {
        // _low holds unwritten code bits, and _bitsLeft counts free positions before the next byte
        // is moved out. A byte is taken once _bitsLeft drops below 12.
        _low = 0;
        _range = 510;
        _bitsLeft = 23;
        _bufferedCount = 0;
        // With the held byte preset to 255, a first output byte of 0xFF is held just by raising
        // the count.
        _bufferedByte = 255;
    }

    /// <summary>
    ///     Der aktuelle Bereich.
    /// </summary>
    public int CurrentRange => _range;

    /// <summary>
    ///     Schreibt das Symbol <paramref name="bin" /> anhand dieses Kontexts.
    /// </summary>
    public void EncodeDecision(ref HevcCabacContext context, int bin)
    {
        // Estimating mode adds the cost and advances the context exactly as real coding would, so
        // later estimates see the same states. Nothing is written.
        if (_nurZaehlen)
        {
            GezaehlteBits += GeschaetzteBits(context, bin);
            Fortschreiben(ref context, bin);
            return;
        }

        var qIdx = (_range >> 6) & 3;
        var rangeLps = HevcCabacDecoder.RangeTabLpsForTest[context.StateIndex, qIdx];
        _range -= rangeLps;

        if (bin != context.ValMps)
        {
            // The table gives the shift that lifts rangeLps back to at least 256. For example,
            // rangeLps 6 uses entry 0, a shift of 6 and a range of 384; rangeLps 240 uses entry
            // 30, a shift of 1 and a range of 480.
            var leerStellen = RenormTable[rangeLps >> 3];
            // The LPS takes the upper part of the interval, so the MPS width is added to low
            // before shifting.
            _low = (_low + (uint)_range) << leerStellen;
            _range = rangeLps << leerStellen;
            if (context.StateIndex == 0)
            {
                context.ValMps = 1 - context.ValMps;
            }

            context.StateIndex = HevcCabacDecoder.TransIdxLpsForTest[context.StateIndex];
            _bitsLeft -= leerStellen;
        }
        else
        {
            if (context.StateIndex < 62)
            {
                context.StateIndex++;
            }

            // After an MPS the range is at least 128, since qIdx 0 allows a range of 256 with
            // rangeLps at most 128. One doubling therefore always suffices.
            if (_range >= 256)
            {
                return;
            }

            _low <<= 1;
            _range <<= 1;
            _bitsLeft--;
        }

        PruefeUndSchreibe();
    }

    /// <summary>
    ///     Schreibt ein Symbol gleicher Wahrscheinlichkeit.
    /// </summary>
    public void EncodeBypass(int bin)
    {
        if (_nurZaehlen)
        {
            // Bypass costs exactly one bit in estimating mode.
            GezaehlteBits += 1;
            return;
        }

        _low <<= 1;
        if (bin != 0)
        {
            _low += (uint)_range;
        }

        _bitsLeft--;
        PruefeUndSchreibe();
    }

    /// <summary>
    ///     Schreibt einen Festwert der angegebenen Breite als Gleichsymbole.
    /// </summary>
    public void EncodeBypassBits(int value, int count)
    {
        // Bits go most significant first, and a count of 0 writes nothing.
        for (var i = count - 1; i >= 0; i--)
        {
            EncodeBypass((value >> i) & 1);
        }
    }

    /// <summary>
    ///     Schreibt den Endvermerk.
    /// </summary>
    public void EncodeTerminate(int bin)
    {
        if (_nurZaehlen)
        {
            // Estimating mode adds nothing for the end marker.
            return;
        }

        _range -= 2;
        if (bin != 0)
        {
            // For a 1 the range becomes 2 shifted by 7, which is 256, with seven bits moved up for
            // the final flush.
            _low += (uint)_range;
            _low <<= 7;
            _range = 2 << 7;
            _bitsLeft -= 7;
        }
        else
        {
            if (_range >= 256)
            {
                return;
            }

            _low <<= 1;
            _range <<= 1;
            _bitsLeft--;
        }

        PruefeUndSchreibe();
    }

    /// <summary>
    ///     Liefert die CABAC-Daten (mit abschliessendem Stoppbit, auf Bytes aufgefüllt).
    /// </summary>
    public byte[] Finish()
    {
        // Operator precedence makes this _low >> (32 - _bitsLeft). A nonzero result is a carry out
        // of the held bytes.
        if ((_low >> 32 - _bitsLeft) != 0)
        {
            // The carry raises the held byte by one and turns each held 0xFF into 0x00. For
            // example, a held 0x12 with two 0xFF after it is written as 0x13, 0x00, 0x00.
            SchreibeByte(_bufferedByte + 1);
            while (_bufferedCount > 1)
            {
                SchreibeByte(0);
                _bufferedCount--;
            }

            _low -= 1u << (32 - _bitsLeft);
        }
        else
        {
            if (_bufferedCount > 0)
            {
                SchreibeByte(_bufferedByte);
            }

            while (_bufferedCount > 1)
            {
                SchreibeByte(255);
                _bufferedCount--;
            }
        }

        // The remaining 24 - _bitsLeft code bits above the low byte go out, followed by the stop
        // bit and zero padding to a byte boundary.
        SchreibeBits((int)_low >>> 8, 24 - _bitsLeft);
        SchreibeBits(1, 1);
        if (_pendingBits > 0)
        {
            SchreibeBits(0, 8 - _pendingBits);
        }

        return _bytes.ToArray();
    }

    // Diagnose: summierte Schätzstellen der Symbole. Bypass ist genau ein Bit je Symbol,
    // kontextadaptive Symbole kosten den Informationsgehalt auf dem alten Zustand.

    private readonly bool _nurZaehlen;

    /// <summary>
    /// Chains to the public constructor so range and counters start as in real coding.
    /// </summary>
    private HevcCabacEncoder(bool nurZaehlen) : this() => _nurZaehlen = nurZaehlen;

    internal double GezaehlteBits { get; private set; }

    /// <summary>
    /// An encoder whose encode calls write no bytes; only GezaehlteBits carries a result.
    /// </summary>
    internal static HevcCabacEncoder NurZaehlen() => new(true);

    /// <summary>
    /// Same state step as EncodeDecision, so estimating and real coding keep the contexts in step.
    /// </summary>
    private static void Fortschreiben(ref HevcCabacContext context, int bin)
    {
        if (bin == context.ValMps)
        {
            if (context.StateIndex < 62)
            {
                context.StateIndex++;
            }
        }
        else
        {
            if (context.StateIndex == 0)
            {
                context.ValMps = 1 - context.ValMps;
            }

            context.StateIndex = HevcCabacDecoder.TransIdxLpsForTest[context.StateIndex];
        }
    }

    /// <summary>
    /// Worked values: z 0 gives probability 0.5 and 1 bit in both columns. z 63 gives 0.01875,
    /// about 0.027 bits in column 0 and 5.74 bits in column 1.
    /// </summary>
    private static double[,] BaueBitsJeZustand()
    {
        // Je Verteilungszahl der Informationsgehalt (in Bit) des wahrscheinlicheren und
        // des unwahrscheinlicheren Wertes. Die Wahrscheinlichkeit des unwahrscheinlicheren
        // Wertes fällt in 64 geometrischen Stufen von 0.5 bis 0.5 · 0.0375.
        var beta = Math.Pow(0.0375, 1.0 / 63.0);
        var bits = new double[64, 2];
        for (var z = 0; z < 64; z++)
        {
            var mps = 0.5 * Math.Pow(beta, z);
            bits[z, 0] = -Math.Log2(1 - mps);
            bits[z, 1] = -Math.Log2(mps);
        }

        return bits;
    }

    private void PruefeUndSchreibe()
    {
        if (_bitsLeft < 12)
        {
            SchreibeAus();
        }
    }

    private void SchreibeAus()
    {
        // The value taken is the next byte plus the carry bit above it, so it ranges from 0 to
        // 0x1FF.
        var leitendeBits = (int)(_low >>> (24 - _bitsLeft));
        _bitsLeft += 8;
        // Clears the taken bits so that low keeps only the bits still to be written.
        _low &= uint.MaxValue >> _bitsLeft;

        // An 0xFF is held back instead of written, because a later carry would turn it into 0x00
        // and raise the byte before it.
        if (leitendeBits == 0xFF)
        {
            _bufferedCount++;
            return;
        }

        if (_bufferedCount > 0)
        {
            // The carry is 0 or 1. With a carry the held 0xFF run is written as 0x00, otherwise as
            // 0xFF.
            var trag = leitendeBits >> 8;
            SchreibeByte(_bufferedByte + trag);
            // The new byte becomes the held one, and the loop leaves _bufferedCount at 1.
            _bufferedByte = leitendeBits & 0xFF;
            var wurf = (0xFF + trag) & 0xFF;
            while (_bufferedCount > 1)
            {
                SchreibeByte(wurf);
                _bufferedCount--;
            }
        }
        else
        {
            // The first byte is held instead of written, because a later carry can still change
            // it.
            _bufferedCount = 1;
            _bufferedByte = leitendeBits;
        }
    }

    /// <summary>
    /// Only the low eight bits are kept, so a carry giving 0x100 writes 0x00.
    /// </summary>
    private void SchreibeByte(int wert) => SchreibeBits(wert & 0xFF, 8);

    /// <summary>
    /// Bits go in most significant first. Each completed byte is appended, while a partial one
    /// waits in _pendingValue.
    /// </summary>
    private void SchreibeBits(int wert, int anzahl)
    {
        for (var i = anzahl - 1; i >= 0; i--)
        {
            _pendingValue = (_pendingValue << 1) | ((wert >> i) & 1);
            _pendingBits++;
            if (_pendingBits == 8)
            {
                _bytes.Add((byte)_pendingValue);
                _pendingBits = 0;
                _pendingValue = 0;
            }
        }
    }

    private static readonly int[] RenormTable =
    [
        6, 5, 4, 4, 3, 3, 3, 3, 2, 2, 2, 2, 2, 2, 2, 2,
        1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1
    ];

    // Geschätzte Bits je Verteilungszahl; Spalte 0 für den wahrscheinlicheren,
    // Spalte 1 für den unwahrscheinlicheren Wert.
    private static readonly double[,] BitsJeZustand = BaueBitsJeZustand();

    /// <summary>
    /// Geschaetzte Bits fuer <paramref name="bin"/> im Zustand des Kontexts: Spalte 0 fuer den
    /// wahrscheinlicheren Wert, Spalte 1 fuer den anderen. Der Kontext bleibt unveraendert.
    /// </summary>
    internal static double GeschaetzteBits(HevcCabacContext context, int bin)
        => BitsJeZustand[context.StateIndex, bin == context.ValMps ? 0 : 1];

}
