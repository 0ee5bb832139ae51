using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>
/// Zustandstabelle des MQ-Kodierers (T.88 Tabelle E.1). Jeder Zustand steht doppelt: der gerade Index gilt
/// fuer MPS = 0, der ungerade fuer MPS = 1, sodass der Kontextwert Zustand und MPS zugleich traegt.
/// </summary>
internal static class MqStates
{
    /// <summary>
    /// Each row is Qe, the next row after an MPS, the next row after an LPS, and the switch flag.
    /// Indices refer to rows of this table before doubling.
    /// </summary>
    private static readonly (ushort Qe, byte Nmps, byte Nlps, byte Switch)[] Base =
    [
        (0x5601, 1, 1, 1),
        (0x3401, 2, 6, 0),
        (0x1801, 3, 9, 0),
        (0x0AC1, 4, 12, 0),
        (0x0521, 5, 29, 0),
        (0x0221, 38, 33, 0),
        (0x5601, 7, 6, 1),
        (0x5401, 8, 14, 0),
        (0x4801, 9, 14, 0),
        (0x3801, 10, 14, 0),
        (0x3001, 11, 17, 0),
        (0x2401, 12, 18, 0),
        (0x1C01, 13, 20, 0),
        (0x1601, 29, 21, 0),
        (0x5601, 15, 14, 1),
        (0x5401, 16, 14, 0),
        (0x5101, 17, 15, 0),
        (0x4801, 18, 16, 0),
        (0x3801, 19, 17, 0),
        (0x3401, 20, 18, 0),
        (0x3001, 21, 19, 0),
        (0x2801, 22, 19, 0),
        (0x2401, 23, 20, 0),
        (0x2201, 24, 21, 0),
        (0x1C01, 25, 22, 0),
        (0x1801, 26, 23, 0),
        (0x1601, 27, 24, 0),
        (0x1401, 28, 25, 0),
        (0x1201, 29, 26, 0),
        (0x1101, 30, 27, 0),
        (0x0AC1, 31, 28, 0),
        (0x09C1, 32, 29, 0),
        (0x08A1, 33, 30, 0),
        (0x0521, 34, 31, 0),
        (0x0441, 35, 32, 0),
        (0x02A1, 36, 33, 0),
        (0x0221, 37, 34, 0),
        (0x0141, 38, 35, 0),
        (0x0111, 39, 36, 0),
        (0x0085, 40, 37, 0),
        (0x0049, 41, 38, 0),
        (0x0025, 42, 39, 0),
        (0x0015, 43, 40, 0),
        (0x0009, 44, 41, 0),
        (0x0005, 45, 42, 0),
        (0x0001, 45, 43, 0),
        (0x5601, 46, 46, 0)
    ];

    /// <summary>
    /// 94 = 47 rows times two MPS values.
    /// </summary>
    internal static readonly ushort[] Qe = new ushort[94];
    internal static readonly int[] Nmps = new int[94];
    internal static readonly int[] Nlps = new int[94];

    static MqStates()
    {
        // State s with MPS m lives at 2 * s + m. After an MPS, m is kept. After an LPS it is kept
        // unless Switch is 1, in which case it flips, e.g. MPS 0 then moves to 2 * Nlps + 1.
        for (var i = 0; i < 47; i++)
        {
            var entry = Base[i];
            Qe[2 * i] = entry.Qe;
            Qe[2 * i + 1] = entry.Qe;
            Nmps[2 * i] = 2 * entry.Nmps;
            Nmps[2 * i + 1] = 2 * entry.Nmps + 1;
            Nlps[2 * i] = entry.Switch == 1 ? 2 * entry.Nlps + 1 : 2 * entry.Nlps;
            Nlps[2 * i + 1] = entry.Switch == 1 ? 2 * entry.Nlps : 2 * entry.Nlps + 1;
        }
    }
}

/// <summary>
/// MQ-Arithmetikkodierer (ITU-T T.88 Anhang E) in der Form, die JPEG 2000 nutzt: das BYTE-AUSGABE-Verfahren
/// mit dem Null-Vorleger-Byte, CODEMPS/CODELPS mit bedingtem Austausch und RENORME, FLUSH.
/// </summary>
public sealed class MqEncoder
{
    private readonly List<byte> _buf = [0]; // das unsichtbare Vorleger-Byte an Stelle 0 (JPEG 2000, E.2)
    /// <summary>
    /// Index of the last byte written. It starts on the leading zero byte.
    /// </summary>
    private int _bp;
    private uint _a = 0x8000;
    private uint _c;
    /// <summary>
    /// C has 12 free bits before the first byte goes out.
    /// </summary>
    private int _ct = 12;
    private bool _finished;

    public MqEncoder()
    {
    }

    /// <summary>
    /// Kopie des bisherigen Zustands ohne Abschluss.
    /// </summary>
    public MqEncoder Snapshot()
    {
        if (_finished)
            throw new InvalidOperationException("Der Encoder ist bereits abgeschlossen.");
        // Context states stay in the caller's array and are not part of the copy. The copy can be
        // finished without touching this encoder.
        var copy = new MqEncoder();
        // The constructor's leading byte is cleared first, so the copied buffer does not start
        // with two of them.
        copy._buf.Clear();
        copy._buf.AddRange(_buf);
        copy._bp = _bp;
        copy._a = _a;
        copy._c = _c;
        copy._ct = _ct;
        return copy;
    }

    /// <summary>Kodiert eine Entscheidung (0/1) im zugehoerigen Kontext. <paramref name="contexts"/> ist der
    /// Kontextspeicher des Codeblocks (je Kontext der Zustandsindex, dessen niedrigstes Bit das MPS ist).</summary>
    public void Encode(int[] contexts, int context, int decision)
    {
        if (_finished)
            throw new InvalidOperationException("Der Encoder ist bereits abgeschlossen.");
        // Every entry in contexts has to be a state index in 0..93.
        var state = contexts[context];
        var cx_mps = state & 1;
        uint qe = MqStates.Qe[state];

        if (decision == cx_mps)
        {
            _a -= qe;
            if ((_a & 0x8000) == 0)
            {
                if (_a < qe) _a = qe; else _c += qe; // MPS_EXCHANGE mit bedingtem Austausch
                contexts[context] = MqStates.Nmps[state];
                Renorme();
            }
            else
            {
                _c += qe;
            }
        }
        else
        {
            _a -= qe;
            if (_a < qe) _c += qe; else _a = qe; // LPS_EXCHANGE (Rollenvertauschung, wenn das LESS-Intervall groesser ist)
            contexts[context] = MqStates.Nlps[state];
            Renorme();
        }
    }

    /// <summary>Schliesst die Kodierung ab (FLUSH, T.88 E.2.9) und gibt die Bytes OHNE das fuehrende
    /// Vorleger-Byte zurueck. Weitere Aufrufe liefern dasselbe Ergebnis.</summary>
    public byte[] Finish()
    {
        if (!_finished)
        {
            // Sets as many low bits of C as possible while staying inside C..C+A.
            var tempc = _c + _a;
            _c |= 0xFFFF;
            if (_c >= tempc) _c -= 0x8000;
            _c <<= _ct;
            ByteOut();
            _c <<= _ct;
            ByteOut();
            // A final FF is left out because _bp stays on it, so it falls outside the copied
            // range. Otherwise _bp moves one past the last byte.
            if (_buf[_bp] != 0xFF)
                _bp++;
            _finished = true;
        }
        // Example: buffer [0, x, y] with _bp ending at 3 returns the two bytes x and y.
        var laenge = _bp - 1;
        if (laenge <= 0)
            return [];
        var ergebnis = new byte[laenge];
        _buf.CopyTo(1, ergebnis, 0, laenge);
        return ergebnis;
    }

    private void Renorme()
    {
        do
        {
            _a <<= 1;
            _c <<= 1;
            _ct--;
            if (_ct == 0) ByteOut();
        }
        while ((_a & 0x8000) == 0);
    }

    private void ByteOut()
    {
        // After an FF only seven bits are written, so the next byte stays at or below 7F.
        if (_buf[_bp] == 0xFF)
        {
            Advance((byte)(_c >> 20));
            _c &= 0xFFFFF;
            _ct = 7;
        }
        else if ((_c & 0x8000000) == 0)
        {
            Advance((byte)(_c >> 19));
            _c &= 0x7FFFF;
            _ct = 8;
        }
        else
        {
            // Bit 27 of C is a carry into the byte already written. If that byte becomes FF, the
            // carry is cleared and the next byte takes the seven-bit form.
            _buf[_bp]++;
            if (_buf[_bp] == 0xFF)
            {
                _c &= 0x7FFFFFF;
                Advance((byte)(_c >> 20));
                _c &= 0xFFFFF;
                _ct = 7;
            }
            else
            {
                Advance((byte)(_c >> 19));
                _c &= 0x7FFFF;
                _ct = 8;
            }
        }
    }

    private void Advance(byte value)
    {
        _bp++;
        // The list grows only when _bp moves past its end.
        if (_buf.Count <= _bp) _buf.Add(value);
        else _buf[_bp] = value;
    }
}

/// <summary>MQ-Arithmetikdekodierer (ITU-T T.88 E.3), Pendant zu <see cref="MqEncoder"/>. Jenseits des Endes
/// der Daten werden 0xFF-Bytes nachgeliefert; wie viele davon in Folge gelesen wurden, wird mitgezaehlt.</summary>
public sealed class MqDecoder
{
    private readonly ReadOnlyMemory<byte> _data;
    private int _bp;
    private uint _a;
    private uint _c;
    private int _ct;
    private int _leerFeeds;
    // Zahl aufeinanderfolgender erfundener Bytes, ab der die Daten als erschoepft gelten.
    private const int ErfundeneFeedsToleranz = 8;

    /// <summary>True, sobald mehr als die tolerierte Zahl erfundener Bytes in Folge nachgelesen wurde.</summary>
    public bool LiestNurNochErfundeneDaten => _leerFeeds > ErfundeneFeedsToleranz;

    public MqDecoder(ReadOnlyMemory<byte> data)
    {
        _data = data;
        // The first byte goes to bits 16..23 and one more byte is added. The shift by 7 then
        // aligns C, and the bit counter is reduced to match.
        _c = ByteAt(0) << 16;
        ByteIn();
        _c <<= 7;
        _ct -= 7;
        _a = 0x8000;
    }

    /// <summary>Dekodiert eine Entscheidung (0/1) im zugehoerigen Kontext (T.88 E.3).</summary>
    public int Decode(int[] contexts, int context)
    {
        var state = contexts[context];
        var cx_mps = state & 1;
        uint qe = MqStates.Qe[state];

        int d;
        _a -= qe;
        // The upper half of C is compared with Qe to find which subinterval holds the code value.
        if ((_c >> 16) < qe)
        {
            // When the MPS subinterval is the smaller one, the roles swap, the same way the
            // encoder swaps them.
            if (_a < qe)
            {
                _a = qe;
                d = cx_mps;
                contexts[context] = MqStates.Nmps[state];
            }
            else
            {
                _a = qe;
                d = 1 - cx_mps;
                contexts[context] = MqStates.Nlps[state];
            }
            Renormd();
        }
        else
        {
            _c -= qe << 16;
            if ((_a & 0x8000) == 0)
            {
                if (_a < qe)
                {
                    d = 1 - cx_mps;
                    contexts[context] = MqStates.Nlps[state];
                }
                else
                {
                    d = cx_mps;
                    contexts[context] = MqStates.Nmps[state];
                }
                Renormd();
            }
            else
            {
                // No renormalisation is needed while A still has bit 15 set.
                d = cx_mps;
            }
        }
        return d;
    }

    private void Renormd()
    {
        do
        {
            // A new byte is read before the shift whenever all bits of the last one are used up.
            if (_ct == 0) ByteIn();
            _a <<= 1;
            _c <<= 1;
            _ct--;
        }
        while ((_a & 0x8000) == 0);
    }

    private void ByteIn()
    {
        var b1 = ByteAt(_bp + 1);
        if (ByteAt(_bp) == 0xFF)
        {
            // An FF followed by a byte above 8F is handled as the end of the data. 1 bits are fed
            // without advancing, so each such call raises the count, including for an FF inside
            // the data.
            if (b1 > 0x8F)
            {
                _c += 0xFF00;
                _ct = 8;
                _leerFeeds++;
            }
            else
            {
                _bp++;
                // After an FF the next byte carries only seven bits, hence the shift by 9 instead
                // of 8.
                _c += b1 << 9;
                _ct = 7;
                _leerFeeds = 0;
            }
        }
        else
        {
            _bp++;
            _c += b1 << 8;
            _ct = 8;
            _leerFeeds = 0;
        }
    }

    /// <summary>Byte an Position <paramref name="i"/>; ausserhalb der Daten liefert es 0xFF.</summary>
    private uint ByteAt(int i)
    {
        var span = _data.Span;
        // Negative indices also give FF.
        return i >= 0 && i < span.Length ? span[i] : 0xFFu;
    }
}
