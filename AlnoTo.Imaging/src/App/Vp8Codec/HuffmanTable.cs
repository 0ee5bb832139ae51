/*
 * Turns a prefix-code description read from a JpegXlBitReader into a flat lookup array, then
 * decodes symbols through it. ReadTable takes one of three paths: a default-filled table for a
 * one-symbol alphabet, ReadBasicTable for the simple mode, or a two-stage read. In the two-stage
 * read a small code-length code is read first, ReadHuffmanCodeLengths uses it to read every
 * symbol's length, and BuildHuffmanTable turns those lengths into a 256-entry root table followed
 * by second-level tables. ReadSymbol walks that layout.
 */
using System;
using System.IO;
using System.Numerics;
using AlnoTo.Imaging;

namespace App.Vp8Codec
{
    internal sealed class HuffmanTable
    {

        private E[] _lutEntries = [];

        public const int RootTableBits = 8;

        private const int MAX_CODE_LEN = 15;
        private const int CODE_LENGTH_CODES = 18;

        /// <summary>
        /// The i-th code-length code length read is stored at slot NaturalOrder[i].
        /// </summary>
        private static ReadOnlySpan<byte> NaturalOrder =>
        [
            1, 2, 3, 4, 0, 5, 17,  6, 16,  7,  8,  9, 10, 11, 12, 13, 14, 15
        ];

        /// <summary>
        /// Reads a prefix code from the JPEG XL Huffman representation.
        /// </summary>
        public static HuffmanTable ReadTable(JpegXlBitReader bitReader, int alphabetSize)
        {
            HuffmanTable huffman = new();

            if (alphabetSize <= 1)
            {
                // Special Case 1: Always emit the only symbol available.
                huffman._lutEntries = new E[1 << RootTableBits];
                return huffman;
            }

            if (alphabetSize > 1 << 15)
            {
                throw new InvalidDataException($"Large alphabets are not supported: {alphabetSize}.");
            }

            const int HUFFMAN_SIMPLE = 1;

            uint huffmanMode = bitReader.B(2);
            if (huffmanMode == HUFFMAN_SIMPLE)
            {
                // Special Case 2: Simple and complete representation.
                huffman._lutEntries = new E[1 << RootTableBits];
                ReadBasicTable(bitReader, alphabetSize, huffman._lutEntries);
                return huffman;
            }

            // spaceUsed is a budget of 32 in which a length L costs 32 >> L, so two 1-bit codes
            // (16 + 16) or four 2-bit codes fill it exactly.
            byte[] codeLenCodeLengths = new byte[CODE_LENGTH_CODES];
            int spaceUsed = 32;
            int maxUsedBitLen = 0;

            // Indexed by the value bitReader.A(4) returns; each entry's A is passed to bitReader.a
            // and its bsx is the length stored.
            E[] fiveBitEntries =
            [
                new E { A = 2, bsx = 0 },
                new E { A = 2, bsx = 4 },
                new E { A = 2, bsx = 3 },
                new E { A = 3, bsx = 2 },
                new E { A = 2, bsx = 0 },
                new E { A = 2, bsx = 4 },
                new E { A = 2, bsx = 3 },
                new E { A = 4, bsx = 1 },
                new E { A = 2, bsx = 0 },
                new E { A = 2, bsx = 4 },
                new E { A = 2, bsx = 3 },
                new E { A = 3, bsx = 2 },
                new E { A = 2, bsx = 0 },
                new E { A = 2, bsx = 4 },
                new E { A = 2, bsx = 3 },
                new E { A = 4, bsx = 5 },
            ];

            // Starting at huffmanMode leaves that many leading NaturalOrder slots at length 0;
            // reading stops early once spaceUsed drops to 0 or below.
            for (int i = (int)huffmanMode; i < CODE_LENGTH_CODES && spaceUsed > 0; i++)
            {
                E p = fiveBitEntries[(int)bitReader.A(4)];
                bitReader.a(p.A);
                byte codeLen = (byte)p.bsx;
                codeLenCodeLengths[NaturalOrder[i]] = codeLen;
                if (codeLen != 0) {
                    spaceUsed -= 32 >> codeLen;
                    maxUsedBitLen++;
                }
            }

            // maxUsedBitLen counts non-zero lengths, so this check passes with exactly one of them
            // or with the budget filled exactly; any other set throws.
            if (maxUsedBitLen != 1 && spaceUsed != 0)
            {
                throw new InvalidDataException("The Huffman code lengths do not form a valid prefix code.");
            }

            byte[] codeLengths = ReadHuffmanCodeLengths(bitReader, codeLenCodeLengths, alphabetSize);

            // BuildHuffmanTable counts these entries down to zero as it places codes, so the
            // histogram serves one build only.
            int[] histogram = new int[MAX_CODE_LEN + 1];
            foreach (byte codeLen in codeLengths)
            {
                histogram[codeLen]++;
            }

            huffman._lutEntries = new E[alphabetSize + 376];
            uint totalSize = BuildHuffmanTable(huffman._lutEntries, RootTableBits, codeLengths, histogram);

            if (totalSize == 0)
            {
                throw new InvalidDataException("The Huffman code lengths did not create any valid codes.");
            }

            Array.Resize(ref huffman._lutEntries, (int)totalSize);
            return huffman;
        }

        /// <summary>
        /// Returns the next symbol from the Huffman decoder.
        /// </summary>
        public ushort ReadSymbol(JpegXlBitReader bitReader)
        {
            int nbits;
            // An entry whose A is above RootTableBits points to a subtable: BuildHuffmanTable
            // stored bsx = subtable start - root index, so index + bsx lands on the subtable start
            // and bitReader.A(nbits) picks the slot within it.
            int index = (int)bitReader.A(RootTableBits);
            E entry = _lutEntries[index];
            if (entry.A > RootTableBits)
            {
                bitReader.a(RootTableBits);
                nbits = entry.A - RootTableBits;
                index += entry.bsx;
                index += (int)bitReader.A(nbits);
            }

            // A second-level entry's A counts only the bits past the root, because RootTableBits
            // were already passed to bitReader.a.
            bitReader.a(_lutEntries[index].A);
            return _lutEntries[index].bsx;
        }

        /// <summary>
        /// Each symbol is read with nbits, the bit width of alphabetSize - 1; for alphabetSize 10,
        /// BitScanReverse(9) = 3, so nbits is 4. Out-of-range or repeated symbols throw. Entries
        /// fill slots in the order NextKey produces (0, 2, 1, 3 for two bits), and the filled slots
        /// are then doubled up to 256.
        /// </summary>
        private static void ReadBasicTable(JpegXlBitReader bitReader, int alphabetSize, E[] lutEntries)
        {
            int nbits = alphabetSize > 1 ? BitScanReverse(alphabetSize - 1) + 1 : 0;
            int numSymbols = (int)bitReader.B(2) + 1;
            ushort[] symbols = new ushort[4];
            for (int i = 0; i < numSymbols; i++)
            {
                ushort symbol = (ushort)bitReader.B(nbits);
                if (symbol >= alphabetSize)
                {
                    throw new InvalidDataException("Invalid symbol.");
                }
                symbols[i] = symbol;
            }

            for (int i = 0; i < numSymbols - 1; i++)
            {
                for (int j = i + 1; j < numSymbols; j++)
                {
                    if (symbols[i] == symbols[j])
                    {
                        throw new InvalidDataException("Basic table does not allow duplication symbols.");
                    }
                }
            }

            if (numSymbols == 4)
            {
                // With four symbols, one extra bit selects between equal 2-bit codes and 1/2/3/3-bit codes.
                numSymbols += (int)bitReader.B(1);
            }

            int tableSize = 1;
            switch (numSymbols)
            {
                case 1:
                    lutEntries[0] = new E { A = 0, bsx = symbols[0] };
                    break;
                case 2:
                    Swap(symbols, 0, 1, symbols[0] > symbols[1]);
                    lutEntries[0] = new E { A = 1, bsx = symbols[0] };
                    lutEntries[1] = new E { A = 1, bsx = symbols[1] };
                    tableSize = 2;
                    break;
                case 3:
                    // symbols[0] keeps its read position and takes both even slots with A = 1; the
                    // other two are sorted into slots 1 and 3 with A = 2.
                    Swap(symbols, 1, 2, symbols[1] > symbols[2]);
                    lutEntries[0] = new E { A = 1, bsx = symbols[0] };
                    lutEntries[2] = new E { A = 1, bsx = symbols[0] };
                    lutEntries[1] = new E { A = 2, bsx = symbols[1] };
                    lutEntries[3] = new E { A = 2, bsx = symbols[2] };
                    tableSize = 4;
                    break;
                case 4:
                    for (int i = 0; i < 3; i++)
                    {
                        for (int j = i + 1; j < 4; j++)
                        {
                            Swap(symbols, i, j, symbols[i] > symbols[j]);
                        }
                    }

                    lutEntries[0] = new E { A = 2, bsx = symbols[0] };
                    lutEntries[2] = new E { A = 2, bsx = symbols[1] };
                    lutEntries[1] = new E { A = 2, bsx = symbols[2] };
                    lutEntries[3] = new E { A = 2, bsx = symbols[3] };
                    tableSize = 4;
                    break;
                case 5:
                    // symbols[0] takes every even slot with A = 1, symbols[1] takes slots 1 and 5
                    // with A = 2, and the sorted last two take slots 3 and 7 with A = 3.
                    Swap(symbols, 2, 3, symbols[2] > symbols[3]);
                    lutEntries[0] = new E { A = 1, bsx = symbols[0] };
                    lutEntries[1] = new E { A = 2, bsx = symbols[1] };
                    lutEntries[2] = new E { A = 1, bsx = symbols[0] };
                    lutEntries[3] = new E { A = 3, bsx = symbols[2] };
                    lutEntries[4] = new E { A = 1, bsx = symbols[0] };
                    lutEntries[5] = new E { A = 2, bsx = symbols[1] };
                    lutEntries[6] = new E { A = 1, bsx = symbols[0] };
                    lutEntries[7] = new E { A = 3, bsx = symbols[3] };
                    tableSize = 8;
                    break;
                default:
                    throw new InvalidDataException("Invalid Huffman code.");
            }

            // Expand the table for faster lookup.
            while (tableSize != 1 << RootTableBits)
            {
                // Each pass copies the filled prefix after itself, so 8 slots become 16, then 32,
                // and so on up to 256.
                Array.Copy(lutEntries, 0, lutEntries, tableSize, tableSize);
                tableSize <<= 1;
            }
        }

        private static void Swap(ushort[] arr, int i, int j, bool condition)
        {
            if (condition)
            {
                (arr[j], arr[i]) = (arr[i], arr[j]);
            }
        }

        /// <summary>
        /// Decoded values 0 to 15 are literal lengths, 16 repeats the last non-zero length and 17
        /// repeats zero. The lengths ReadTable passes in come from fiveBitEntries and are at most
        /// 5, so the 32-entry table with 5 root bits needs no subtables. space starts at 32768 and
        /// a length L costs 32768 &gt;&gt; L; decoding must finish with space at exactly 0.
        /// </summary>
        private static byte[] ReadHuffmanCodeLengths(JpegXlBitReader bitReader, byte[] codeLengthCodeLengths, int numSymbols)
        {
            byte[] codeLengths = new byte[numSymbols];
            int symbol = 0, repeat = 0;
            const int repeatNonZero = 16;
            // Because prevCodeLen starts at 8, a code 16 that comes before any non-zero literal
            // repeats length 8.
            byte prevCodeLen = 8;
            byte repeatCodeLen = 0;
            int space = 32768;
            int[] histogram = new int[16];
            foreach (byte codeLeflen in codeLengthCodeLengths)
            {
                histogram[codeLeflen]++;
            }

            E[] tables = new E[32];
            if (BuildHuffmanTable(tables, 5, codeLengthCodeLengths, histogram) == 0)
            {
                throw new InvalidDataException("Invalid Huffman alphabet.");
            }

            while (symbol < numSymbols && space > 0)
            {
                E p = tables[(int)bitReader.A(5)];
                bitReader.a(p.A);
                byte codeLen = (byte)p.bsx;
                if (codeLen < repeatNonZero)
                {
                    repeat = 0;
                    codeLengths[symbol++] = codeLen;
                    if (codeLen != 0)
                    {
                        prevCodeLen = codeLen;
                        space -= 32768 >> codeLen;
                    }
                }
                else
                {
                    // Code 16 passes 2 to bitReader.B and code 17 passes 3; switching between the
                    // two kinds of repeat starts a fresh run.
                    int extraBits = codeLen - 14;
                    byte newLen = (codeLen == repeatNonZero) ? prevCodeLen : (byte)0;
                    if (repeatCodeLen != newLen)
                    {
                        repeat = 0;
                        repeatCodeLen = newLen;
                    }

                    // Back-to-back repeat codes of one kind extend the run: repeat = ((repeat - 2)
                    // << extraBits) + value + 3, and only the growth repeatDelta is written. With
                    // code 16, a value of 1 gives 4 lengths; a following value of 0 gives (2 << 2)
                    // + 3 = 11, which adds 7 more.
                    int oldRepeat = repeat;
                    if (repeat > 0)
                    {
                        repeat -= 2;
                        repeat <<= extraBits;
                    }
                    repeat += (int)bitReader.B(extraBits) + 3;
                    int repeatDelta = repeat - oldRepeat;
                    if (symbol + repeatDelta > numSymbols)
                    {
                        throw new InvalidDataException("More code lengths than symbols.");
                    }

                    for (int i = 0; i < repeatDelta; i++)
                    {
                        codeLengths[symbol + i] = repeatCodeLen;
                    }

                    symbol += repeatDelta;
                    if (repeatCodeLen != 0)
                    {
                        // The shift binds after the subtraction, so this removes repeatDelta <<
                        // (15 - len), which is repeatDelta times 32768 >> len.
                        space -= repeatDelta << MAX_CODE_LEN - repeatCodeLen;
                    }
                }
            }

            if (space != 0)
            {
                throw new InvalidDataException("Codes count less than total count.");
            }

            return codeLengths;
        }

        /// <summary>
        /// Returns the number of entries used, or 0 for more than 32768 lengths. Codes up to
        /// rootBits fill the root. Each group of longer codes that shares the low rootBits bits of
        /// key gets a subtable appended after the previous one, with a pointer entry in the root.
        /// codeLengthsCount is decremented in place.
        /// </summary>
        private static uint BuildHuffmanTable(E[] rootTable, int rootBits, byte[] codeLengths, int[] codeLengthsCount)
        {
            if (codeLengths.Length > 1 << 15)
            {
                return 0;
            }

            int[] offset = new int[MAX_CODE_LEN + 1];
            int maxCodeLength = 1, totalSize = 0;
            for (int len = 1; len <= MAX_CODE_LEN; len++)
            {
                offset[len] = totalSize;
                if (codeLengthsCount[len] != 0)
                {
                    totalSize += codeLengthsCount[len];
                    maxCodeLength = len;
                }
            }

            ushort[] sorted = new ushort[codeLengths.Length];
            // This is a counting sort: offset[len] starts at the number of shorter codes and ends
            // at the end of its run, so offset[MAX_CODE_LEN] becomes the count of non-zero
            // lengths. offset[0] stays 0 and later marks the start of the current table.
            for (int symbol = 0; symbol < codeLengths.Length; symbol++)
            {
                if (codeLengths[symbol] != 0)
                {
                    sorted[offset[codeLengths[symbol]]++] = (ushort)symbol;
                }
            }

            int tableBits = rootBits;
            int tableSize = 1 << tableBits;
            int totalTableSize = tableSize;
            if (offset[MAX_CODE_LEN] == 1)
            {
                E entry = new E { A = 0, bsx = sorted[0] };
                for (int i = 0; i < tableSize; i++)
                {
                    rootTable[i] = entry;
                }
                return (uint)tableSize;
            }

            // If every code is shorter than rootBits, only 1 << maxCodeLength slots are filled and
            // are then copied up to the full root size.
            if (tableBits > maxCodeLength)
            {
                tableBits = maxCodeLength;
                tableSize = 1 << tableBits;
            }

            int key = 0;
            int symbolIndex = 0;
            int len2 = 1;
            int step = 2;

            for (; len2 <= tableBits; len2++, step <<= 1)
            {
                for (; codeLengthsCount[len2] > 0; codeLengthsCount[len2]--)
                {
                    E entry = new E { A = (byte)len2, bsx = sorted[symbolIndex++] };
                    Replicate(rootTable, offset[0] + key, step, tableSize, entry);
                    key = NextKey(key, len2);
                }
            }

            for (; tableSize != totalTableSize; tableSize <<= 1)
            {
                Array.Copy(rootTable, offset[0], rootTable, offset[0] + tableSize, tableSize);
            }

            // mask keeps the low rootBits bits of key, which is the root slot a group of long
            // codes shares; low starts at -1 so the first long code always opens a subtable.
            int mask = tableSize - 1;
            int low = -1;
            len2 = rootBits + 1;
            step = 2;
            for (; len2 <= maxCodeLength; len2++, step <<= 1)
            {
                for (; codeLengthsCount[len2] > 0; codeLengthsCount[len2]--)
                {
                    if ((key & mask) != low)
                    {
                        offset[0] += tableSize;
                        tableBits = NextTableBitSize(codeLengthsCount, len2, rootBits);
                        tableSize = 1 << tableBits;
                        totalTableSize += tableSize;
                        low = key & mask;
                        // Stores A = subtable bits + rootBits and bsx = subtable start - low, the
                        // two values ReadSymbol uses to reach this subtable.
                        rootTable[low] = new E { A = (byte)(tableBits + rootBits), bsx = (ushort)(offset[0] - low) };
                    }

                    E entry = new E { A = (byte)(len2 - rootBits), bsx = sorted[symbolIndex++] };
                    Replicate(rootTable, offset[0] + (key >> rootBits), step, tableSize, entry);
                    key = NextKey(key, len2);
                }
            }

            return (uint)totalTableSize;
        }

        /// <summary>
        /// Writes entry at index + end - step and then every step slots down to index; when end
        /// equals step, only index is written.
        /// </summary>
        private static void Replicate(E[] table, int index, int step, int end, E entry)
        {
            do
            {
                end -= step;
                table[index + end] = entry;
            }
            while (end > 0);
        }

        /// <summary>
        /// Steps key in bit-reversed order for length len by clearing the set bits from bit len - 1
        /// downward and setting the first clear bit; for len 2 this gives 0, 2, 1, 3.
        /// </summary>
        private static int NextKey(int key, int len)
        {
            int step = 1 << len - 1;
            while ((key & step) != 0)
            {
                step >>= 1;
            }
            return (key & step - 1) + step;
        }

        /// <summary>
        /// Starts with 2^(len - rootBits) slots; each length uses count[len] of them and the
        /// remainder doubles per extra bit, until one length fills what is left or len reaches 15.
        /// Example with rootBits 8, one 9-bit code and two 10-bit codes: 2 slots, 1 left, doubled
        /// to 2 and filled, so the result is 2 bits.
        /// </summary>
        private static int NextTableBitSize(int[] count, int len, int rootBits)
        {
            int left = 1 << len - rootBits;
            while (len < MAX_CODE_LEN)
            {
                if (left <= count[len])
                {
                    break;
                }
                left -= count[len];
                len++;
                left <<= 1;
            }
            return len - rootBits;
        }

        /// <summary>
        /// Index of the highest set bit, so 9 gives 3; the only caller passes a positive value.
        /// </summary>
        private static int BitScanReverse(int v) => 31 - BitOperations.LeadingZeroCount((uint)v);
    }
}
