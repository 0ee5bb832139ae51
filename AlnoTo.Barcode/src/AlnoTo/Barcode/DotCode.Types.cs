/*
 * Declares the constants and helper types that the DotCode encoder shares. Codeword arithmetic
 * works modulo 113 with generator 3. Negative sentinels name control codewords, and the dot_e_*
 * and dot_edicoded tables map them to numbers. SegmentEncoder turns the input bytes into data
 * codewords: its constructor precomputes per-position runs and flags in one backward pass, then
 * Run dispatches on datamode to four mode methods, each of which appends codewords and either
 * advances processed or switches mode. BuildMatrix uses the codewords and the final mode.
 * GridInfo, CodeLayout and ColumnReader let the interleaved Reed-Solomon step in dot_barcode read
 * every nth codeword, and MatrixState carries the module array to the rating helpers.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode;

public static partial class DotCode
{
    /// <summary>
    /// Used when no size is given and passed to dot_dim2, which returns about sqrt(n/ratio) rows
    /// and sqrt(n*ratio) columns; for example n = 600 starts at 20 rows and 30 columns before the
    /// parity adjustment.
    /// </summary>
    private const double DefaultBarcodeAspectRatio = 1.5;

    /// <summary>
    /// 113 is prime, so every codeword value lies in 0..112 and Reed-Solomon works in a prime
    /// field; pow3 stores successive powers of dot_gen modulo this, which dot_getpoly uses as
    /// generator roots.
    /// </summary>
    private const int dot_mod = 113;
    private const int dot_gen = 3;

    /// <summary>
    /// These are negative so they never clash with byte values 0..255; dot_codeout and
    /// dot_alt_codeout send negative inputs to the control tables and others to the character
    /// tables, and a sentinel missing from a table yields -1000.
    /// </summary>
    private const int dot_C40Latch = -1;
    private const int dot_TextLatch = -2;
    private const int dot_X12Latch = -3;
    private const int dot_EDILatch = -4;
    private const int dot_BinaryLatch = -5;
    private const int dot_EDILatch2 = -6;
    private const int dot_AnsiLatch = -7;
    private const int dot_Shift1 = -8;
    private const int dot_Pad1 = -9;
    private const int dot_Shift2 = -10;
    private const int dot_Pad2 = -11;
    private const int dot_Shift3 = -12;
    private const int dot_Pad3 = -13;
    private const int dot_Shift4 = -14;
    private const int dot_Pad4 = -15;
    private const int dot_Shift5 = -16;
    private const int dot_Pad5 = -17;
    private const int dot_Shift6 = -18;
    private const int dot_Pad6 = -19;
    private const int dot_ECI = -20;
    private const int dot_Pad = -21;
    private const int dot_FNC4 = -22;
    private const int dot_Pad7 = -23;
    private const int dot_Upper = -24;
    private const int dot_Lower = -25;
    private const int dot_Digit = -27;
    private const int dot_TextPair = -28;
    private const int dot_Punct = -29;
    private const int dot_PunctCR = 0;
    private const int dot_String = 1;
    private const int dot_PunctCRLF = 2;
    private const int dot_AlphaPair = 3;

    /// <summary>
    /// In dot_barcode, rows holds the interleave block count total_cw_needed / 112 + 1 rather than
    /// the symbol height, while columns is the symbol width that ToIndex uses; for example 150
    /// codewords give 2 blocks.
    /// </summary>
    private sealed class GridInfo
    {
        public int columns;
        public int rows;

        internal int ToIndex(int x, int y)
        {
            // Row-major index in which x is the column and y is the row.
            return y * columns + x;
        }
    }

    /// <summary>
    /// codewords[0] holds the mask pattern number, so block 0's Reed-Solomon input includes it
    /// through ReadCodeword(0); data follows, and check codewords are written back with the same
    /// stride.
    /// </summary>
    private sealed class CodeLayout()
    {
        public int[] codewords;
        public GridInfo grid;

    }

    private sealed class ColumnReader()
    {
        public CodeLayout layout;
        public int column;
        internal int ReadCodeword(int i)
        {
            // Reads the i-th codeword of interleave block column with stride grid.rows; for
            // example, with 2 blocks, block 1 reads indices 1, 3, 5 and so on.
            return layout.codewords[layout.grid.rows * i + column];
        }
    }

    /// <summary>
    /// Passed by ref to the rating helpers; paddedColumns is set only just before the 2x2 scan, and
    /// only dot_fill_shf_coord reads it, to index the image padded with a two-module border.
    /// </summary>
    private struct MatrixState
    {
        public int[] modules;
        public int rows;
        public int columns;
        public int paddedColumns;
    }

    /// <summary>
    /// Used once per input: the constructor fills every lookahead array, then Run consumes the
    /// bytes, and GetOutput and GetMode return the result.
    /// </summary>
    private sealed class SegmentEncoder
    {
        private readonly byte[] source_data;
        private readonly int source_len;
        /// <summary>
        /// cwcache[n] counts the consecutive ASCII digits starting at n; the extra last slot stays
        /// 0 so the backward recurrence needs no bounds test, and "12A" gives 2, 1, 0.
        /// </summary>
        private readonly int[] cwcache;
        /// <summary>
        /// Marks bytes of 128 or more; the eight spare slots let EncodeEdi look at processed+1 to
        /// processed+3 past the end and read false.
        /// </summary>
        private readonly bool[] estsfnc1;
        /// <summary>
        /// estwo means at least two digits start here; estupper and estlower mean the byte has a
        /// C40 or a Text code; estmix marks ten digits that begin with "17" and have "10" at offset
        /// 8.
        /// </summary>
        private readonly bool[] estwo;
        private readonly bool[] estupper;
        private readonly bool[] estlower;
        private readonly bool[] estmix;
        /// <summary>
        /// sumupper counts digit pairs, and sumx12 keeps that count only where it beats the next
        /// position; for "1234", sumupper is 2, 1, 1, 0 and sumx12 is 2, 0, 1, 0. sumlower and
        /// sumtext are lengths of C40-encodable and Text-encodable runs.
        /// </summary>
        private readonly int[] sumupper;
        private readonly int[] sumlower;
        private readonly int[] sumx12;
        private readonly int[] sumtext;

        /// <summary>
        /// in_ptr is reset to 0 and never advanced, so processed == in_ptr holds only at the first
        /// byte; processed is the index of the next byte not yet consumed.
        /// </summary>
        private int in_ptr = 0;
        private int processed = 0;

        /// <summary>
        /// Collects up to five EDI bytes; addword converts the group when it reaches five, and
        /// FlushX12 handles a shorter last group.
        /// </summary>
        private readonly List<int> x12buff = new List<int>(5);
        private readonly List<int> codewords = new List<int>();
        /// <summary>
        /// 2 is ASCII, 1 Text, 0 C40 and any other value EDI; BuildMatrix pads with 109 when the
        /// final value is 3 and with 106 otherwise.
        /// </summary>
        private int datamode = 2;

        public SegmentEncoder(byte[] data)
        {
            source_data = data;
            source_len = data.Length;
            cwcache = new int[source_len + 1];
            estsfnc1 = new bool[source_len + 8];
            estwo = new bool[source_len + 1];
            estupper = new bool[source_len + 1];
            estlower = new bool[source_len + 1];
            estmix = new bool[source_len + 1];
            sumupper = new int[source_len + 1];
            sumlower = new int[source_len + 1];
            sumx12 = new int[source_len + 1];
            sumtext = new int[source_len + 1];
            BuildArrays();
        }

        /// <summary>
        /// Returns the live list that every mode method appends to, not a copy.
        /// </summary>
        public List<int> GetOutput() => codewords;

        public int GetMode() => datamode;

        private int peek_int(int n)
        {
            // Reading past the end yields -1 instead of throwing.
            if (n >= source_len)
                return -1;

            return source_data[n];
        }

        /// <summary>
        /// Runs from the end so that every recurrence reads n+1 and n+2 entries that are already
        /// filled.
        /// </summary>
        private void BuildArrays()
        {
            for (int n = source_len - 1; n >= 0; --n)
            {
                byte b = source_data[n];

                if (b >= '0' && b <= '9')
                    cwcache[n] = cwcache[n + 1] + 1;

                // dot_codeout accepts bytes 0..95; dot_alt_codeout accepts 32..127 plus 9, 28, 29
                // and 30.
                if (dot_codeout((int)b) != -1000)
                    estupper[n] = true;

                if (dot_alt_codeout((int)b) != -1000)
                    estlower[n] = true;

                // The bound test must come before source_data[n + 1], or the last byte would index
                // past the array.
                bool iscrlf = (b == '\r') && n < source_len - 1 && source_data[n + 1] == '\n';
                if (iscrlf)
                    estlower[n] = true;

                if (cwcache[n] >= 2)
                    estwo[n] = true;

                if (b >= 128)
                    estsfnc1[n] = true;

                // Ten digits from n guarantee that n+9 is in range before those bytes are read.
                if (cwcache[n] >= 10)
                {
                    estmix[n] =
                        source_data[n] == '1' && source_data[n + 1] == '7' &&
                        source_data[n + 8] == '1' && source_data[n + 9] == '0';
                }

                // Testing cwcache first keeps sumupper[n + 2] from being read past the array at
                // the last position.
                sumupper[n] = (cwcache[n] <= 1) ? 0 : sumupper[n + 2] + 1;
                if (cwcache[n] > 0 && sumupper[n] > sumupper[n + 1])
                    sumx12[n] = sumupper[n];

                if (estupper[n] && sumx12[n] < 2)
                {
                    sumlower[n] = sumlower[n + 1] + 1;
                }

                if (estlower[n] && sumx12[n] < 2)
                {
                    bool isCrlfPair = iscrlf;
                    // A CR LF pair advances two bytes but adds one to the run, matching the single
                    // TextPair code that the mode methods write for it.
                    sumtext[n] = sumtext[isCrlfPair ? n + 2 : n + 1] + 1;
                }
            }
        }

        private void addword(int c)
        {
            this.x12buff.Add(c);
            if (this.x12buff.Count == 5)
            {
                this.FlushX12();
            }
        }

        private void FlushX12()
        {
            if (x12buff.Count > 0)
            {
                // n buffered bytes become n + 1 codewords.
                int[] values = dot_cvt_x12(x12buff);
                foreach (var v in values)
                    this.GetOutput().Add(v);
                x12buff.Clear();
            }
        }

        public void Run()
        {
            // Each pass either consumes bytes or only writes a latch and changes datamode, leaving
            // processed as it is, so the next pass resumes in the new mode; the final flush writes
            // any partial EDI group.
            in_ptr = 0;
            processed = 0;
            while (processed < source_len)
            {
                switch (datamode)
                {
                    case 2:
                        EncodeASCII();
                        break;
                    case 1:
                        EncodeText();
                        break;
                    case 0:
                        EncodeC40();
                        break;
                    default:
                        EncodeEdi();
                        break;
                }
            }
            this.FlushX12();
        }

        private void EncodeASCII()
        {
            // Writes the dot_Lower code (107) only when the data begins with two or more digits.
            if (processed == in_ptr && cwcache[processed] >= 2)
            {
                this.GetOutput().Add(dot_e_ascii(dot_Lower));
            }

            // Consumes ten bytes but writes only the Punct code (100) and digits 2 to 7 as three
            // pairs, so "1712345610" gives 100, 12, 34, 56; the fixed "17" and "10" are not
            // stored.
            if (estmix[processed])
            {
                this.GetOutput().Add(dot_e_ascii(dot_Punct));
                this.GetOutput().Add((source_data[processed + 2] - '0') * 10 + (source_data[processed + 3] - '0'));
                this.GetOutput().Add((source_data[processed + 4] - '0') * 10 + (source_data[processed + 5] - '0'));
                this.GetOutput().Add((source_data[processed + 6] - '0') * 10 + (source_data[processed + 7] - '0'));
                processed += 10;
            }
            else if (estwo[processed])
            {
                // Two digits pack into one codeword, so "42" gives 42.
                this.GetOutput().Add((source_data[processed] - '0') * 10 + (source_data[processed + 1] - '0'));
                processed += 2;
            }
            else if (estsfnc1[processed])
            {
                // A high byte followed by a digit is shifted inline; otherwise the byte is not
                // consumed, and the EDI latch makes the next pass handle it.
                if (cwcache[processed + 1] > 0)
                {
                    // Bytes 128..159 drop to 0..31, which dot_e_char maps to 64..95, so 0x81 gives
                    // 65; higher bytes drop to 32 or more and use the Text table.
                    if (source_data[processed] < 160)
                    {
                        this.GetOutput().Add(dot_e_ascii(dot_Pad6));
                        this.GetOutput().Add(dot_e_char(source_data[processed] - 128));
                    }
                    else
                    {
                        this.GetOutput().Add(dot_e_ascii(dot_ECI));
                        this.GetOutput().Add(dot_alt_codeout(source_data[processed] - 128));
                    }
                    processed += 1;
                }
                else
                {
                    this.GetOutput().Add(dot_e_ascii(dot_EDILatch));
                    datamode = 3;
                }
            }
            else
            {
                int upCount = sumlower[processed];
                int lowCount = sumtext[processed];

                // Latches to C40 when the C40-encodable run is longer than the Text-encodable one.
                if (upCount > lowCount)
                {
                    this.GetOutput().Add(dot_e_ascii(dot_C40Latch));
                    datamode = 0;
                    return;
                }

                if (processed == in_ptr)
                {
                    byte s = source_data[processed];
                    if
                    (
                        s == 9 ||
                        s == 28 ||
                        s == 29 ||
                        s == 30
                    )
                    {
                        this.GetOutput().Add(dot_e_ascii(dot_C40Latch));
                        datamode = 0;
                        return;
                    }
                }

                // Runs of more than four latch to Text; shorter runs pick a shift code by length,
                // 1 to 4 giving 102 to 105, then write each character.
                if (lowCount > 4)
                {
                    this.GetOutput().Add(dot_e_ascii(dot_TextLatch));
                    datamode = 1;
                    return;
                }

                int[] shiftIds = { dot_EDILatch2, dot_AnsiLatch, dot_Shift1, dot_Pad1 };
                this.GetOutput().Add(dot_e_ascii(shiftIds[lowCount - 1]));

                for (int i = 0; i < lowCount; i++)
                {
                    // A CR here is written as one TextPair code and skips two bytes, which is how
                    // sumtext counted a CR LF.
                    if (source_data[processed] == '\r')
                    {
                        this.GetOutput().Add(dot_alt_codeout(dot_TextPair));
                        processed += 2;
                    }
                    else
                    {
                        this.GetOutput().Add(dot_alt_codeout(source_data[processed]));
                        processed++;
                    }
                }
            }
        }

        private void EncodeText()
        {
            // Two to four digit pairs are written behind codes 103 to 105; more than four latch
            // back to ASCII (datamode 2).
            int upCount = sumx12[processed];

            if (upCount >= 2)
            {
                if (upCount > 4)
                {
                    this.GetOutput().Add(dot_alt_codeout(dot_X12Latch));
                    datamode = 2;
                    return;
                }

                int[] shiftIds = { dot_Shift3, dot_Pad3, dot_Shift4, dot_Pad4 };
                this.GetOutput().Add(dot_alt_codeout(shiftIds[upCount - 1]));

                for (int i = 0; i < upCount; i++)
                {
                    this.GetOutput().Add((source_data[processed] - '0') * 10 + (source_data[processed + 1] - '0'));
                    processed += 2;
                }
            }
            else if (estlower[processed])
            {
                // Only a real CR LF becomes TextPair (96); a lone CR takes the single-character
                // path.
                if (source_data[processed] == '\r'
                    && processed < source_len - 1
                    && source_data[processed + 1] == '\n')
                {
                    this.GetOutput().Add(dot_alt_codeout(dot_TextPair));
                    processed += 2;
                }
                else
                {
                    this.GetOutput().Add(dot_alt_codeout(source_data[processed]));
                    processed += 1;
                }
            }
            else if (estsfnc1[processed])
            {
                // Same as the ASCII case, except the next byte must have a Text code instead of
                // being a digit.
                if (estlower[processed + 1])
                {
                    if (source_data[processed] < 160)
                    {
                        this.GetOutput().Add(dot_alt_codeout(dot_Pad6));
                        this.GetOutput().Add(dot_e_char(source_data[processed] - 128));
                    }
                    else
                    {
                        this.GetOutput().Add(dot_alt_codeout(dot_ECI));
                        this.GetOutput().Add(dot_alt_codeout(source_data[processed] - 128));
                    }
                    processed += 1;
                }
                else
                {
                    this.GetOutput().Add(dot_alt_codeout(dot_EDILatch));
                    datamode = 3;
                }
            }
            else if (sumlower[processed] == 1)
            {
                // A single byte that has a C40 code but no Text code is written after code 101
                // without leaving Text mode.
                this.GetOutput().Add(dot_alt_codeout(dot_BinaryLatch));
                this.GetOutput().Add(dot_e_char(source_data[processed]));
                processed += 1;
            }
            else
            {
                // Only latches; the byte is consumed in C40 mode on the next pass.
                this.GetOutput().Add(dot_alt_codeout(dot_C40Latch));
                datamode = 0;
            }
        }

        private void EncodeC40()
        {
            int triplickCount = sumx12[processed];
            if (triplickCount >= 2)
            {
                if (triplickCount > 4)
                {
                    this.GetOutput().Add(dot_codeout(dot_X12Latch));
                    datamode = 2;
                    return;
                }

                // Codes 103 to 105 for two to four pairs, the same values as in Text mode but
                // taken from the C40 table.
                int[] latchIds = { dot_Shift3, dot_Pad3, dot_Shift4, dot_Pad4 };
                this.GetOutput().Add(dot_codeout(latchIds[triplickCount - 1]));

                for (int i = 0; i < triplickCount; i++)
                {
                    this.GetOutput().Add((source_data[processed] - '0') * 10 + (source_data[processed + 1] - '0'));
                    processed += 2;
                }
            }
            else if (estupper[processed])
            {
                this.GetOutput().Add(dot_codeout(source_data[processed]));
                processed += 1;
            }
            else if (estsfnc1[processed])
            {
                if (estupper[processed + 1])
                {
                    if (source_data[processed] < 160)
                    {
                        this.GetOutput().Add(dot_codeout(dot_Pad6));
                        this.GetOutput().Add(dot_e_char(source_data[processed] - 128));
                    }
                    else
                    {
                        this.GetOutput().Add(dot_codeout(dot_ECI));
                        this.GetOutput().Add(dot_alt_codeout(source_data[processed] - 128));
                    }
                    processed += 1;
                }
                else
                {
                    this.GetOutput().Add(dot_codeout(dot_EDILatch));
                    datamode = 3;
                }
            }
            else
            {
                // Text runs longer than six latch to Text; shorter ones use codes 96 to 101 by
                // length, and their characters are written with the Text table.
                int triplickCount0 = sumtext[processed];
                if (triplickCount0 > 6)
                {
                    this.GetOutput().Add(dot_codeout(dot_TextLatch));
                    datamode = 1;
                    return;
                }

                int[] bytePadIds = { dot_EDILatch2, dot_AnsiLatch, dot_Shift1, dot_Pad1, dot_Shift2, dot_Pad2 };
                this.GetOutput().Add(dot_codeout(bytePadIds[triplickCount0 - 1]));
                for (int i = 0; i < triplickCount0; i++)
                {
                    if (source_data[processed] == '\r')
                    {
                        this.GetOutput().Add(dot_alt_codeout(dot_TextPair));
                        processed += 2;
                    }
                    else
                    {
                        this.GetOutput().Add(dot_alt_codeout(source_data[processed]));
                        processed += 1;
                    }
                }
            }
        }

        private void EncodeEdi()
        {
            int ediLen = sumx12[processed];
            if (ediLen >= 2)
            {
                // Pending group bytes are flushed first so that they keep their order before the
                // digit codes.
                this.FlushX12();
                if (ediLen > 7)
                {
                    // More than seven pairs write code 111 and return to ASCII; two to seven use
                    // codes 103 to 108.
                    this.GetOutput().Add(dot_edicoded(dot_Pad7));
                    datamode = 2;
                    return;
                }

                int[] latchIds = { dot_Pad3, dot_Shift4, dot_Pad4, dot_Shift5, dot_Pad5, dot_Shift6 };
                this.GetOutput().Add(dot_edicoded(latchIds[ediLen - 2]));

                for (int i = 0; i < ediLen; i++)
                {
                    this.GetOutput().Add((source_data[processed] - '0') * 10 + (source_data[processed + 1] - '0'));
                    processed += 2;
                }
            }
            else if
            (
                estsfnc1[processed] ||
                estsfnc1[processed + 1] ||
                estsfnc1[processed + 2] ||
                estsfnc1[processed + 3]
            )
            {
                // A byte joins a five-byte group whenever any of the next four bytes is 128 or
                // more.
                addword(source_data[processed]);
                processed += 1;

                // The last byte closes its partial group immediately.
                if (processed == source_len)
                {
                    this.FlushX12();
                }
            }
            else
            {
                this.FlushX12();
                // As in ASCII mode, it leaves for C40 (code 109) when the C40 run is longer, and
                // for Text (code 110) otherwise.
                int totalLen = sumlower[processed], bintempLen = sumtext[processed];
                if (totalLen > bintempLen)
                {
                    this.GetOutput().Add(dot_edicoded(dot_Pad));
                    datamode = 0;
                    return;
                }

                this.GetOutput().Add(dot_edicoded(dot_FNC4));
                datamode = 1;
            }
        }

        private static int dot_edicoded(int c)
        {
            switch (c)
            {
                case dot_Pad3:
                    return 103;
                case dot_Shift4:
                    return 104;
                case dot_Pad4:
                    return 105;
                case dot_Shift5:
                    return 106;
                case dot_Pad5:
                    return 107;
                case dot_Shift6:
                    return 108;
                case dot_Pad:
                    return 109;
                case dot_FNC4:
                    return 110;
                case dot_Pad7:
                    return 111;
                case dot_Upper:
                    return 112;
                default:
                    return -1000;
            }
        }

        // static functions
        private static int[] dot_cvt_x12(List<int> buffer)
        {
            // The n values are right-aligned into five slots, with zeros in front, and read as a
            // base-259 number.
            int n = buffer.Count;
            int[] valuesA = new int[5];

            for (int i = 0; i < n; ++i)
            {
                valuesA[5 - n + i] = buffer[i];
            }

            // The first two values split into base-103 digits idxA, idxB and idxC; 67081 is 259
            // squared, so valC holds the last three values.
            int valB = valuesA[0] * 259 + valuesA[1];
            int idxA = valB % 103;
            valB /= 103;
            int idxB = valB % 103;
            valB /= 103;
            int idxC = valB;

            int valC = (valuesA[2] * 67081) + (valuesA[3] * 259) + valuesA[4];
            var temp = new int[4];
            for (int i = 0; i < 3; ++i)
            {
                temp[i] = valC % 103;
                valC /= 103;
            }
            temp[3] = valC;

            int[] ret = new int[6];
            // 259 cubed in base 103 is 15, 92, 68, 42, so these carry steps compute valB * 259^3 +
            // valC as six base-103 digits, the most significant in ret[0].
            int sum = temp[0] + (idxA * 42);
            ret[5] = sum % 103;
            sum = (sum / 103) + temp[1] + (idxA * 68) + (idxB * 42);
            ret[4] = sum % 103;
            sum = (sum / 103) + temp[2] + (idxA * 92) + (idxB * 68) + (idxC * 42);
            ret[3] = sum % 103;
            sum = (sum / 103) + temp[3] + (idxA * 15) + (idxB * 92) + (idxC * 68);
            ret[2] = sum % 103;
            sum = (sum / 103) + (idxB * 15) + (idxC * 92);
            ret[1] = sum % 103;
            sum = (sum / 103) + (idxC * 15);
            ret[0] = sum % 103;

            int[] outputC = new int[n + 1];
            // Keeps the last n + 1 digits; for example one byte 65 gives valC = 65 and the output
            // 0, 65.
            Array.Copy(ret, 5 - n, outputC, 0, n + 1);

            return outputC;
        }
    }
}
