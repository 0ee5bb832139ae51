/*
 * Converts input bytes into DotCode data codewords. Byte helpers map a byte to its value in code
 * set A or B, and the Ctl helpers map negative control sentinels to the codeword each set assigns
 * them. Encodate builds an EncodeState, whose constructor fills backward lookahead tables over the
 * whole message, then Run walks the bytes with a mode cursor that starts in mode C. Each EncC,
 * EncB, EncA or EncBin step either consumes bytes while emitting codewords, or emits a latch
 * codeword and changes Mode without advancing. Binary-field bytes are buffered five at a time and
 * flushed as base-103 codewords, and the final Mode is handed back for padding.
 */
namespace AlnoTo.Barcode;

public static partial class DotCode
{
    /// <summary>
    /// Set A covers bytes 0–95: 32–95 become 0–63 and control bytes 0–31 become 64–95, so 'A' (65)
    /// gives 33 and NUL gives 64. Any other byte yields InvalidSym, which Precompute uses as the
    /// "not in A" test.
    /// </summary>
    private static int AByte(int b)
    {
        return b is >= 32 and <= 95
            ? b - 32
            : (b is >= 0 and <= 31 ? b + 64 : InvalidSym);
    }

    /// <summary>
    /// Set B takes 32–127 as 0–95, plus four control bytes at 97–100. Carriage return is not
    /// listed, so it only enters set B as part of a CRLF pair.
    /// </summary>
    private static int BByte(int b)
    {
        int r;

        switch (b)
        {
            case >= 32 and <= 127: // 32–126 + DEL
                r = b - 32;
                break;

            case 9: // HT
                r = 97;
                break;

            case 28: // FS (ISO 646 IRV IS4 field separator)
                r = 98;
                break;

            case 29: // GS
                r = 99;
                break;

            case 30: // RS
                r = 100;
                break;
            default:
                r = InvalidSym;
                break;
        }

        return r;
    }

    /// <summary>
    /// Gives the codeword a control sentinel has inside set A; sentinels with no meaning there give
    /// InvalidSym. CtlB and CtlC do the same for sets B and C. The same sentinel can differ per
    /// set, for example Lab is 102 in A but 106 in C.
    /// </summary>
    private static int CtlA(int sym)
    {
        int r;

        switch (sym)
        {
            case Lab:
                r = 102;
                break;
            case Lac:
                r = 106;
                break;

            case Bin:
                r = 112;
                break;

            case Sfb:
                r = 96;
                break;

            case Sb2:
                r = 97;
                break;

            case Sb3:
                r = 98;
                break;

            case Sb4:
                r = 99;
                break;

            case Sb5:
                r = 100;
                break;

            case Sb6:
                r = 101;
                break;

            case Sc2:
                r = 103;
                break;

            case Sc3:
                r = 104;
                break;

            case Sc4:
                r = 105;
                break;

            case Fn1:
                r = 107;
                break;

            case Bsa:
                r = 110;
                break;

            case Bsb:
                r = 111;
                break;
            default:
                r = InvalidSym;
                break;
        }

        return r;
    }

    private static int CtlB(int sym)
    {
        int r;

        switch (sym)
        {
            case Laa:
                r = 102;
                break;
            case Lac:
                r = 106;
                break;

            case Bin:
                r = 112;
                break;

            case Crl:
                r = 96;
                break;

            case Sfa:
                r = 101;
                break;

            case Sc2:
                r = 103;
                break;

            case Sc3:
                r = 104;
                break;

            case Sc4:
                r = 105;
                break;

            case Fn1:
                r = 107;
                break;

            case Bsa:
                r = 110;
                break;

            case Bsb:
                r = 111;
                break;

            default:
                r = InvalidSym;
                break;
        }

        return r;
    }

    private static int CtlC(int sym)
    {
        int r;

        switch (sym)
        {
            case Laa:
                r = 101;
                break;

            case Lab:
                r = 106;
                break;

            case Sfb:
                r = 102;
                break;

            case Sb2:
                r = 103;
                break;

            case Sb3:
                r = 104;
                break;

            case Sb4:
                r = 105;
                break;

            case Bin:
                r = 112;
                break;

            case Bsa:
                r = 110;
                break;

            case Bsb:
                r = 111;
                break;

            case Fn1:
                r = 107;
                break;

            case Aim:
                r = 100;
                break;

            default:
                r = InvalidSym;
                break;
        }

        return r;
    }

    /// <summary>
    /// Negative values are control sentinels and non-negative values are bytes, so one call covers
    /// both kinds of symbol; Bval does the same for set B.
    /// </summary>
    private static int Aval(int sym)
    {
        return sym < 0 ? CtlA(sym) : AByte(sym);
    }

    private static int Bval(int sym)
    {
        return sym < 0 ? CtlB(sym) : BByte(sym);
    }

    // ------------------------------------------------------------------
    // data codeword generation
    // ------------------------------------------------------------------
    private static IReadOnlyList<int> Encodate(byte[] data)
    {
        // Callers that need only the codewords drop the final mode.
        return Encodate(data, out _);
    }

    /// <summary>
    /// Erzeugt die Codewoerter und liefert zusaetzlich den Modus, in dem der
    /// Encoder am Datenende steht — <see cref="Build"/> braucht ihn fuer das
    /// erste Fuellzeichen (im Bin-Modus 109, sonst 106).
    /// </summary>
    private static List<int> Encodate(byte[] data, out int finalMode)
    {
        var state = new EncodeState(data);
        // Run must come after the constructor's precomputation, and Mode is read only afterwards
        // so that it reflects the mode in force at the end of data.
        state.Run();
        finalMode = state.Mode;
        return state.Cws;
    }

    /// <summary>
    /// Holds the message, the per-position lookahead tables and the growing codeword list for one
    /// encoding pass. The tables are filled once in the constructor and only read afterwards. _i is
    /// the single read cursor that every Enc method advances.
    /// </summary>
    private sealed class EncodeState
    {
        private readonly byte[] _msg;

        private readonly int _len;

        private readonly int[] _nDigits; // consecutive digits at i

        private readonly bool[] _seventeenTen; // 17xx10

        private readonly bool[] _datumA; // mode A valid at i

        private readonly bool[] _datumB; // mode B valid at i

        private readonly bool[] _datumC; // mode C valid at i

        private readonly bool[] _binary; // 128–255 at i

        /// <summary>
        /// Number of digit pairs that can be taken in a row starting at each position.
        /// </summary>
        private readonly int[] _aheadC;

        /// <summary>
        /// Pairs worth starting at each position; 0 where starting one byte later yields as many
        /// pairs.
        /// </summary>
        private readonly int[] _tryC;

        /// <summary>
        /// Length of the run of set A bytes from each position, cut off where a digit-pair run is
        /// worth starting.
        /// </summary>
        private readonly int[] _aheadA;

        /// <summary>
        /// Like _aheadA for set B, with a CRLF pair counted as one unit.
        /// </summary>
        private readonly int[] _aheadB;

        /// <summary>
        /// Binary-field bytes waiting for conversion; it never holds more than five.
        /// </summary>
        private readonly List<int> _bvals = new(5);

        private int _i;

        private int _segStart;

        public List<int> Cws { get; } = [];

        public int Mode { get; private set; } = ModeC;

        public EncodeState(byte[] msg)
        {
            _msg = msg;
            _len = msg.Length;
            // One extra zeroed slot lets reads at i + 1 and i + 2 on the last positions see a
            // neutral value. _binary gets more slots so that EncBin can look up to three bytes
            // past _i.
            _nDigits = new int[_len + 1];
            _seventeenTen = new bool[_len + 1];
            _datumA = new bool[_len + 1];
            _datumB = new bool[_len + 1];
            _datumC = new bool[_len + 1];
            _binary = new bool[_len + 8];
            _aheadC = new int[_len + 1];
            _tryC = new int[_len + 1];
            _aheadA = new int[_len + 1];
            _aheadB = new int[_len + 1];
            Precompute();
        }

        private int Msg(int idx)
        {
            return idx >= _len ? -1 : _msg[idx];
        }

        private void Precompute()
        {
            // Runs backwards so that each entry can build on the entries already computed for i +
            // 1 and i + 2.
            for (var i = _len - 1; i >= 0; i--)
            {
                var b = _msg[i];
                if (b is >= (byte)'0' and <= (byte)'9')
                {
                    _nDigits[i] = _nDigits[i + 1] + 1;
                }

                if (AByte(b) != InvalidSym)
                {
                    _datumA[i] = true;
                }

                if (BByte(b) != InvalidSym)
                {
                    _datumB[i] = true;
                }

                // A lone '\r' is not valid in set B, so a CRLF pair is marked B-valid here and
                // later emitted as a single Crl codeword.
                var crlf = b == '\r' && i < _len - 1 && _msg[i + 1] == '\n';
                if (crlf)
                {
                    _datumB[i] = true;
                }

                if (_nDigits[i] >= 2)
                {
                    _datumC[i] = true;
                }

                if (b >= 0x80)
                {
                    _binary[i] = true;
                }

                if (_nDigits[i] >= 10)
                {
                    // A run of at least 10 digits guarantees that index i + 9 is inside the
                    // message.
                    _seventeenTen[i] = _msg[i] == '1' && _msg[i + 1] == '7' && _msg[i + 8] == '1' && _msg[i + 9] == '0';
                }

                // For "12345", _nDigits is 5,4,3,2,1, which gives _aheadC of 2,2,1,1,0.
                _aheadC[i] = _nDigits[i] <= 1 ? 0 : _aheadC[i + 2] + 1;
                // In the same example, position 0 gets _tryC 0 and position 1 gets 2, so the odd
                // leading digit is left for set A or B. For "1234", position 0 gets 2.
                if (_nDigits[i] > 0 && _aheadC[i] > _aheadC[i + 1])
                {
                    _tryC[i] = _aheadC[i];
                }

                if (_datumA[i] && _tryC[i] < 2)
                {
                    _aheadA[i] = _aheadA[i + 1] + 1;
                }

                if (_datumB[i] && _tryC[i] < 2)
                {
                    // A CRLF pair skips both bytes, so the run continues from i + 2.
                    _aheadB[i] = _aheadB[crlf ? i + 2 : i + 1] + 1;
                }
            }
        }

        /// <summary>
        /// Turns the 1 to 5 buffered bytes into n + 1 base-103 codewords, then empties the buffer
        /// so that the next field starts fresh.
        /// </summary>
        private void FinaliseBin()
        {
            if (_bvals.Count > 0)
            {
                foreach (var v in Base259To103(_bvals))
                {
                    Cws.Add(v);
                }

                _bvals.Clear();
            }
        }

        /// <summary>
        /// Flushes as soon as five bytes are waiting, since Base259To103 packs at most five.
        /// </summary>
        private void AddToBin(int b)
        {
            _bvals.Add(b);
            if (_bvals.Count == 5)
            {
                FinaliseBin();
            }
        }

        public void Run()
        {
            _segStart = 0;
            _i = 0;

            // Only the byte cursor ends the loop: steps that merely switch Mode leave _i
            // unchanged, and the next pass handles the byte in the new mode.
            while (_i < _len)
            {
                switch (Mode)
                {
                    case ModeC:
                        EncC();
                        break;
                    case ModeB:
                        EncB();
                        break;
                    case ModeA:
                        EncA();
                        break;
                    default:
                        EncBin();
                        break;
                }
            }

            // Flushes any bytes still buffered when the data ends inside a binary field.
            FinaliseBin(); // in case data ends in binary field
        }

        private void EncC()
        {
            // _segStart is 0, so an FNC1 codeword comes first only when the data itself starts
            // with at least two digits.
            if (_i == _segStart && _nDigits[_i] >= 2)
            {
                Cws.Add(CtlC(Fn1));
            }

            // For "1712311010" this emits Aim, 12, 31 and 10, taking ten bytes into four
            // codewords. The leading "17" and the "10" at offsets 8–9 are implied by Aim.
            if (_seventeenTen[_i])
            {
                Cws.Add(CtlC(Aim));
                Cws.Add(((_msg[_i + 2] - '0') * 10) + (_msg[_i + 3] - '0'));
                Cws.Add(((_msg[_i + 4] - '0') * 10) + (_msg[_i + 5] - '0'));
                Cws.Add(((_msg[_i + 6] - '0') * 10) + (_msg[_i + 7] - '0'));
                _i += 10;
            }
            else if (_datumC[_i])
            {
                Cws.Add(((_msg[_i] - '0') * 10) + (_msg[_i + 1] - '0'));
                _i += 2;
            }
            else if (_binary[_i])
            {
                // When a digit follows, a single high byte is shifted rather than latching binary.
                // Bytes 128–159 minus 128 go through set A (for example 130 gives 2, then 66), and
                // 160–255 go through set B.
                if (_nDigits[_i + 1] > 0)
                {
                    if (_msg[_i] < 160)
                    {
                        Cws.Add(CtlC(Bsa));
                        Cws.Add(AByte(_msg[_i] - 128));
                    }
                    else
                    {
                        Cws.Add(CtlC(Bsb));
                        Cws.Add(BByte(_msg[_i] - 128));
                    }

                    _i++;
                }
                else
                {
                    Cws.Add(CtlC(Bin));
                    Mode = ModeBin;
                }
            }
            else
            {
                // Latches into whichever of A and B has the longer run ahead; a tie falls to B or
                // a B shift.
                var na = _aheadA[_i];
                var nb = _aheadB[_i];
                if (na > nb)
                {
                    Cws.Add(CtlC(Laa));
                    Mode = ModeA;
                }
                else
                {
                    // These four control bytes are valid in both A and B, so at data start they
                    // cause a latch to A rather than B.
                    if (
                        _i == _segStart &&
                        _msg[_i] is (byte)'\t' or (byte)'\u001C' or (byte)'\u001D' or (byte)'\u001E'
                    )
                    {
                        Cws.Add(CtlC(Laa));
                        Mode = ModeA;
                    }
                    else
                    {
                        if (nb > 4)
                        {
                            Cws.Add(CtlC(Lab));
                            Mode = ModeB;
                        }
                        else
                        {
                            // A run of up to four B units is shifted; nb = 3 selects Sb3 and then
                            // three B codewords. Each '\r' here belongs to a CRLF pair, because
                            // _aheadB only counts '\r' in that form.
                            Cws.Add(CtlC(new[] { Sfb, Sb2, Sb3, Sb4 }[nb - 1]));
                            for (var k = 0; k < nb; k++)
                            {
                                if (_msg[_i] == '\r')
                                {
                                    Cws.Add(CtlB(Crl));
                                    _i += 2;
                                }
                                else
                                {
                                    Cws.Add(BByte(_msg[_i]));
                                    _i++;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void EncB()
        {
            // Digit pairs beat set B only when at least two pairs are worth starting here. More
            // than four pairs latch to C, while 2–4 are shifted; n = 3 picks Sc3 and takes six
            // digits.
            var n = _tryC[_i];
            if (n >= 2)
            {
                if (n > 4)
                {
                    Cws.Add(CtlB(Lac));
                    Mode = ModeC;
                }
                else
                {
                    Cws.Add(CtlB(new[] { Sfc, Sc2, Sc3, Sc4 }[n - 1]));
                    for (var k = 0; k < n; k++)
                    {
                        Cws.Add(((_msg[_i] - '0') * 10) + (_msg[_i + 1] - '0'));
                        _i += 2;
                    }
                }
            }
            else if (_datumB[_i])
            {
                if (_msg[_i] == '\r' && _i < _len - 1 && _msg[_i + 1] == '\n')
                {
                    Cws.Add(CtlB(Crl));
                    _i += 2;
                }
                else
                {
                    Cws.Add(BByte(_msg[_i]));
                    _i++;
                }
            }
            else if (_binary[_i])
            {
                // Shifts one high byte if the byte after it stays in set B, otherwise latches to
                // binary.
                if (_datumB[_i + 1])
                {
                    if (_msg[_i] < 160)
                    {
                        Cws.Add(CtlB(Bsa));
                        Cws.Add(AByte(_msg[_i] - 128));
                    }
                    else
                    {
                        Cws.Add(CtlB(Bsb));
                        Cws.Add(BByte(_msg[_i] - 128));
                    }

                    _i++;
                }
                else
                {
                    Cws.Add(CtlB(Bin));
                    Mode = ModeBin;
                }
            }
            else
            {
                // A single set A byte is shifted with Sfa, while a longer A run latches.
                if (_aheadA[_i] == 1)
                {
                    Cws.Add(CtlB(Sfa));
                    Cws.Add(AByte(_msg[_i]));
                    _i++;
                }
                else
                {
                    Cws.Add(CtlB(Laa));
                    Mode = ModeA;
                }
            }
        }

        private void EncA()
        {
            // Same digit-pair rule as EncB, with the control codewords taken from set A through
            // Aval.
            var n = _tryC[_i];
            if (n >= 2)
            {
                if (n > 4)
                {
                    Cws.Add(Aval(Lac));
                    Mode = ModeC;
                }
                else
                {
                    Cws.Add(Aval(new[] { Sfc, Sc2, Sc3, Sc4 }[n - 1]));
                    for (var k = 0; k < n; k++)
                    {
                        Cws.Add(((_msg[_i] - '0') * 10) + (_msg[_i + 1] - '0'));
                        _i += 2;
                    }
                }
            }
            else if (_datumA[_i])
            {
                Cws.Add(AByte(_msg[_i]));
                _i++;
            }
            else if (_binary[_i])
            {
                if (_datumA[_i + 1])
                {
                    if (_msg[_i] < 160)
                    {
                        Cws.Add(Aval(Bsa));
                        Cws.Add(AByte(_msg[_i] - 128));
                    }
                    else
                    {
                        Cws.Add(Aval(Bsb));
                        Cws.Add(BByte(_msg[_i] - 128));
                    }

                    _i++;
                }
                else
                {
                    Cws.Add(Aval(Bin));
                    Mode = ModeBin;
                }
            }
            else
            {
                // In set A a B run is shifted for up to six units (Sfb to Sb6), and longer runs
                // latch to B.
                var n5 = _aheadB[_i];
                if (n5 > 6)
                {
                    Cws.Add(Aval(Lab));
                    Mode = ModeB;
                }
                else
                {
                    Cws.Add(Aval(new[] { Sfb, Sb2, Sb3, Sb4, Sb5, Sb6 }[n5 - 1]));
                    for (var k = 0; k < n5; k++)
                    {
                        if (_msg[_i] == '\r')
                        {
                            Cws.Add(CtlB(Crl));
                            _i += 2;
                        }
                        else
                        {
                            Cws.Add(BByte(_msg[_i]));
                            _i++;
                        }
                    }
                }
            }
        }

        private void EncBin()
        {
            // Binary mode tolerates more digits before leaving: more than seven pairs latch with
            // Tmc, and 2–7 pairs are shifted. n = 2 selects index 0, Sc2. The buffer is flushed
            // first so that its codewords come before the shift.
            var n = _tryC[_i];
            if (n >= 2)
            {
                FinaliseBin();
                if (n > 7)
                {
                    Cws.Add(BinVal(Tmc));
                    Mode = ModeC;
                }
                else
                {
                    Cws.Add(BinVal(new[] { Sc2, Sc3, Sc4, Sc5, Sc6, Sc7 }[n - 2]));
                    for (var k = 0; k < n; k++)
                    {
                        Cws.Add(((_msg[_i] - '0') * 10) + (_msg[_i + 1] - '0'));
                        _i += 2;
                    }
                }
            }
            else if (_binary[_i] || _binary[_i + 1] || _binary[_i + 2] || _binary[_i + 3])
            {
                // A byte joins the binary field, even if it is ASCII, while it or any of the next
                // three bytes is high. This avoids leaving binary mode for a short gap.
                AddToBin(_msg[_i]); // 8 bit bytes added to binary field
                _i++;
                if (_i == _len)
                {
                    FinaliseBin(); // end of data
                }
            }
            else
            {
                FinaliseBin();
                // Leaving binary picks A only if its run ahead is strictly longer than B's.
                if (_aheadA[_i] > _aheadB[_i])
                {
                    Cws.Add(BinVal(Tma));
                    Mode = ModeA;
                }
                else
                {
                    Cws.Add(BinVal(Tmb));
                    Mode = ModeB;
                }
            }
        }

        /// <summary>
        /// Codeword values of the controls allowed inside a binary field.
        /// </summary>
        private static int BinVal(int sym)
        {
            int r;

            switch (sym)
            {
                case Sc2:
                    r = 103;
                    break;

                case Sc3:
                    r = 104;
                    break;

                case Sc4:
                    r = 105;
                    break;

                case Sc5:
                    r = 106;
                    break;

                case Sc6:
                    r = 107;
                    break;

                case Sc7:
                    r = 108;
                    break;

                case Tma:
                    r = 109;
                    break;

                case Tmb:
                    r = 110;
                    break;

                case Tmc:
                    r = 111;
                    break;

                case Tms:
                    r = 112;
                    break;

                default:
                    r = InvalidSym;
                    break;
            }

            return r;
        }

        /// <summary>
        /// Treats up to five byte values as one base-259 number and rewrites it as six base-103
        /// digits. Six digits always suffice, because 259^5 = 1165463885299 is below 103^6 =
        /// 1194052296529.
        /// </summary>
        private static int[] Base259To103(List<int> input)
        {
            var nbytes = input.Count;
            var group = new int[5];
            for (var i = 0; i < nbytes; i++)
            {
                // Right-aligns the input with leading zeros, so [200] becomes [0,0,0,0,200].
                group[5 - nbytes + i] = input[i];
            }

            // The high part is group[0..1] and the low part is group[2..4], with 67081 = 259^2.
            // Each part is converted to base 103 on its own, to keep every intermediate value
            // small.
            var val = (group[0] * 259) + group[1];
            var bw = new int[3];
            bw[0] = val % 103;
            val /= 103;
            bw[1] = val % 103;
            val /= 103;
            bw[2] = val;

            val = (group[2] * 67081) + (group[3] * 259) + group[4];
            var fw = new int[4];
            for (var i = 0; i < 3; i++)
            {
                fw[i] = val % 103;
                val /= 103;
            }

            fw[3] = val;

            var output = new int[6];
            int sum;
            // Adds high × 259^3 to the low part with carries. 259^3 = 17373979 has the base-103
            // digits 15, 92, 68, 42, which are the multipliers here.
            sum = fw[0] + (bw[0] * 42);
            output[5] = sum % 103;
            sum = (sum / 103) + fw[1] + (bw[0] * 68) + (bw[1] * 42);
            output[4] = sum % 103;
            sum = (sum / 103) + fw[2] + (bw[0] * 92) + (bw[1] * 68) + (bw[2] * 42);
            output[3] = sum % 103;
            sum = (sum / 103) + fw[3] + (bw[0] * 15) + (bw[1] * 92) + (bw[2] * 68);
            output[2] = sum % 103;
            sum = (sum / 103) + (bw[1] * 15) + (bw[2] * 92);
            output[1] = sum % 103;
            sum = (sum / 103) + (bw[2] * 15);
            output[0] = sum % 103;

            // + 1 for special case
            var r = new int[nbytes + 1];
            // Keeps the last nbytes + 1 digits. One byte of 200 returns [1, 97], since 200 = 1 ×
            // 103 + 97.
            Array.Copy(output, 5 - nbytes, r, 0, nbytes + 1);
            return r;
        }
    }
}
