/*
 * Decodes and encodes an adaptive multi-symbol arithmetic code over 15-bit cumulative tables.
 * Av1SymbolDecoder pulls bits from a fixed byte payload, and SymbolEncoder builds the matching
 * byte stream. Both split the current range with the same threshold formula and adapt the table
 * through the shared static AdaptCdf after each coded symbol, so an encoder and a decoder started
 * from equal tables stay in step. Each table's last slot is an adaptation counter, not a
 * probability. Bools and literals use the same path with a fixed even-split table that is never
 * adapted, and the encoder is closed with one call to Finish, which also resolves carries.
 */
using AlnoTo.Imaging;
using Resources;
using Transforms;

namespace AlnoTo.Imaging
{
    /// <summary>
    /// Minimal AV1 symbol reader for conformance-style tile data.
    /// </summary>
    public sealed class Av1SymbolDecoder : ISymbolCoder
    {
        private const int ProbabilityShift = 6;
        private const int MinProbability = 4;
        private readonly ReadOnlyMemory<byte> _data;
        /// <summary>
        /// Counts payload bits pulled so far; it keeps advancing past the payload end, where
        /// missing bits read as zero.
        /// </summary>
        private long _position;
        /// <summary>
        /// Holds the window of not yet consumed bits in inverted form, which is compared against
        /// each symbol threshold.
        /// </summary>
        private long _value;
        /// <summary>
        /// Acts as the current range width; it starts at 32768 and renormalization puts it back
        /// between 32768 and 65535 after each symbol.
        /// </summary>
        private long _minProbability;
        /// <summary>
        /// Payload bits not yet pulled into the window; it goes negative once the window reaches
        /// past the payload end.
        /// </summary>
        private long _bitCount;
        private readonly bool _disableCdfUpdate;

        /// <summary>Initializes the decoder over a complete tile payload.</summary>
        public Av1SymbolDecoder(ReadOnlyMemory<byte> data, bool disableCdfUpdate = false)
        {
            _data = data;
            _disableCdfUpdate = disableCdfUpdate;
            // Fills a 15-bit window, or fewer bits for a payload shorter than two bytes; a
            // one-byte payload reads 8 bits, which are shifted left by 7 below.
            var initialBits = (int)Math.Min(data.Length * 8L, 15);
            var initialBuffer = ReadBits(initialBits);
            // Shifting binds tighter than XOR, so the read bits are aligned to the top of the
            // 15-bit window and XOR with 32767 stores them inverted, turning unfilled low bits
            // into ones.
            _value = (1 << 15) - 1 ^ (long)initialBuffer << (15 - initialBits);
            _minProbability = 1 << 15;
            // Example: a 2-byte payload leaves 16 - 15 = 1 bit, while a 1-byte payload gives -7.
            _bitCount = (data.Length * 8L) - 15;
        }

        /// <summary>Gets whether CDF updates are disabled.</summary>
        public bool DisableCdfUpdate => _disableCdfUpdate;

        /// <summary>Reads a symbol with CDF update.</summary>
        public int ReadSymbol(Span<ushort> cdf)
        {
            // A table needs at least two symbol entries plus the counter slot.
            if (cdf.Length < 3)
            {
                throw new ArgumentException(Messages.Av1CdfErforderlichCdfMussMindestensSignaturEnthaltenIcdf, nameof(cdf));
            }

            // Adaptation runs after decoding, so the symbol is decoded with the table as it was
            // before this call.
            return DecodeSymbol(cdf, updateCdf: !DisableCdfUpdate);
        }

        /// <summary>Reads a uniformly distributed bool without CDF update.</summary>
        public bool ReadBool()
        {
            // Symbols 0 and 1 each get half the range; a fresh stack table with counter 0 and no
            // update keeps every bool at exactly this split.
            Span<ushort> cdf = stackalloc ushort[] { 1 << 14, 1 << 15, 0 };
            return DecodeSymbol(cdf, updateCdf: false) != 0;
        }

        /// <summary>Reads literal unsigned bits.</summary>
        public uint ReadLiteral(int bits)
        {
            if (bits is < 0 or > 32)
            {
                throw new ArgumentOutOfRangeException(nameof(bits), bits, Messages.Av1SymbolDekoderErwartetZwischen0Und32Bits);
            }

            uint result = 0;
            // Bits are assembled most significant first; a count of 0 returns 0, and 32 bits fill
            // the whole uint.
            for (var index = 0; index < bits; index++)
            {
                result = (result * 2) + (ReadBool() ? 1u : 0u);
            }
            return result;
        }

        /// <summary>
        /// Example with the bool table at range 32768: the first threshold is (128 * 256 &gt;&gt;
        /// 1) + 4 = 16388; a window below it moves on to symbol 1, whose threshold is 0, so symbol
        /// 1 gets range 16388, while symbol 0 gets 32768 - 16388 = 16380 and 16388 is subtracted
        /// from the window.
        /// </summary>
        private int DecodeSymbol(Span<ushort> cdf, bool updateCdf)
        {
            // The last slot is the counter, so this is the number of symbols.
            var symbolMaxValue = cdf.Length - 1;
            var previousValue = _minProbability;
            long previousProbability;
            var symbol = -1;
            // Walks the symbols in order while the window lies below the current threshold; the
            // last symbol is taken without a comparison, so the walk always ends inside the table.
            do
            {
                symbol++;
                previousProbability = previousValue;
                var probability = (1L << 15) - cdf[symbol];
                previousValue = (_minProbability >> 8) * (probability >> ProbabilityShift) >> 1;
                // Each threshold gains 4 for every symbol after the current one.
                previousValue += MinProbability * (symbolMaxValue - symbol - 1);
            }
            while (symbol < symbolMaxValue - 1 && _value < previousValue);

            // The chosen symbol's range is the gap between the previous threshold, or the full
            // range for symbol 0, and its own threshold.
            _minProbability = previousProbability - previousValue;
            _value -= previousValue;
            // Keeps the range at least 1 so FloorLog2 below returns 0 or more, giving a shift of
            // at most 15.
            if (_minProbability <= 0)
            {
                _minProbability = 1;
            }

            // Example: range 16380 has FloorLog2 13, so 2 bits are shifted in and the range
            // becomes 65520.
            var numberOfBits = 15 - FloorLog2(_minProbability);
            _minProbability <<= numberOfBits;
            // Clamped to the bits still left in the payload, so past the end fewer or no bits are
            // read.
            var requestedBits = (int)Math.Min(numberOfBits, Math.Max(0, _bitCount));
            var nextValue = ReadBits(requestedBits);
            // Shifts the window left by numberOfBits, filling with ones, then XORs the new bits
            // into the top of that gap; positions with no payload bit stay one, the inverted form
            // of a zero bit.
            _value = ((long)nextValue << (numberOfBits - requestedBits)) ^ (((_value + 1L) << numberOfBits) - 1);
            // May go negative; IsPaddingValid reads this count.
            _bitCount -= numberOfBits;
            if (updateCdf)
            {
                AdaptCdf(cdf, symbol, symbolMaxValue);
            }

            return symbol;
        }

        /// <summary>
        /// Checks the trailing bits after decoding: the first bit the decoder has not consumed must
        /// be 1 and every later payload bit 0, and a count below -14 fails outright. Example:
        /// 2-byte payload, nothing decoded, _position 15 and _bitCount 1, so bit 0 must be 1 and
        /// bits 1 to 15 must be 0.
        /// </summary>
        internal bool IsPaddingValid()
        {
            if (_bitCount < -14)
            {
                return false;
            }
            // Steps back over the window, and by less when the window reaches past the payload.
            var paddingEnd = _position - long.Min(15, _bitCount + 15);
            var bufferEnd = _position + long.Max(0, _bitCount);
            // ReadBit returns -1 outside the payload, so an out of range paddingEnd fails here.
            if (ReadBit(paddingEnd) != 1)
            {
                return false;
            }
            for (var bitPosition = paddingEnd + 1; bitPosition < bufferEnd; bitPosition++)
            {
                if (ReadBit(bitPosition) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The interface forms ignore the symbol count, the half-probability flag and the mode; the
        /// table length alone sets the symbol count.
        /// </summary>
        int ISymbolCoder.ReadSymbol(Span<ushort> cdf, int nSymbols) => ReadSymbol(cdf);

        bool ISymbolCoder.ReadBool(bool useHalfProb) => ReadBool();

        uint ISymbolCoder.ReadLiteral(int bits, uint mode) => ReadLiteral(bits);

        /// <summary>
        /// Bits are numbered from the most significant bit of byte 0; -1 marks positions outside
        /// the payload.
        /// </summary>
        private int ReadBit(long bitPosition)
        {
            var span = _data.Span;
            var byteIndex = bitPosition >> 3;
            if (bitPosition < 0 || byteIndex >= span.Length)
            {
                return -1;
            }
            return span[(int)byteIndex] >> (7 - (int)(bitPosition & 7)) & 1;
        }

        /// <summary>
        /// Moves each entry before index symbolMaxValue - 1 toward 0 when it lies below the coded
        /// symbol and toward 32768 from the coded symbol on, by the distance shifted right by rate,
        /// then raises the counter up to 32; the entry at symbolMaxValue - 1 never changes.
        /// </summary>
        internal static void AdaptCdf(Span<ushort> cdf, int symbol, int symbolMaxValue)
        {
            // For two symbols the rate is 4, then 5 once the counter passes 15 and 6 once it
            // passes 31; the symbol-count term adds at most 2.
            var rate = 3 + (cdf[symbolMaxValue] > 15 ? 1 : 0) + (cdf[symbolMaxValue] > 31 ? 1 : 0) + Math.Min(FloorLog2(symbolMaxValue), 2);
            var i = 0;
            for (var current = 0; current < symbolMaxValue - 1; current++)
            {
                if (current == symbol)
                {
                    // Example: entry 16384 with rate 4 and coded symbol 0 becomes 16384 + 1024 =
                    // 17408.
                    i = 1 << 15;
                }
                var value = cdf[current];
                cdf[current] = i < value
                    ? (ushort)(value - ((value - i) >> rate))
                    : (ushort)(value + ((i - value) >> rate));
            }
            if (cdf[symbolMaxValue] < 32)
            {
                cdf[symbolMaxValue]++;
            }
        }

        /// <summary>
        /// Index of the highest set bit, or -1 for zero or negative input; for example, 16380 gives
        /// 13.
        /// </summary>
        private static int FloorLog2(long value)
        {
            var result = 0;
            while (value > 0)
            {
                value >>= 1;
                result++;
            }
            return result - 1;
        }

        /// <summary>
        /// Reads bits most significant first from _position; bits past the payload count as 0 but
        /// still advance _position.
        /// </summary>
        private uint ReadBits(int bits)
        {
            uint result = 0;
            var span = _data.Span;
            for (var index = 0; index < bits; index++)
            {
                uint bit = 0;
                var byteIndex = _position >> 3;
                if (byteIndex < span.Length)
                {
                    bit = (uint)(span[(int)byteIndex] >> (7 - (int)(_position & 7)) & 1);
                }
                result = (result << 1) | bit;
                _position++;
            }
            return result;
        }
    }
}

namespace App.Vp8Codec
{
    /// <summary>
    /// Encodes an AV1 symbol bitstream from a cumulative distribution function.
    /// </summary>
    internal sealed class SymbolEncoder : ISymbolCoder
    {
        private const int ProbabilityShift = 6;
        private const int MinProbability = 4;
        /// <summary>
        /// Each entry is one output byte before carries; entries can exceed 255 and are folded
        /// together in Finish.
        /// </summary>
        private readonly List<ushort> _output = new(1024);
        /// <summary>
        /// Lower end of the interval, shifted left together with the range on each renormalization.
        /// </summary>
        private long _low;
        private bool _finished;
        /// <summary>
        /// Range width, starting at 32768 like the decoder's.
        /// </summary>
        private int _value = 1 << 15;
        /// <summary>
        /// Starting at -9, Normalize emits nothing until the accumulated shifts bring this count to
        /// 0 or above.
        /// </summary>
        private int _bitCount = -9;

        internal SymbolEncoder(bool disableCdfUpdate = false) => IsCdfUpdateDisabled = disableCdfUpdate;

        /// <summary>Gets whether CDF updates are disabled.</summary>
        internal bool IsCdfUpdateDisabled { get; }

        /// <summary>Writes a symbol with CDF update.</summary>
        internal void WriteSymbol(Span<ushort> cdf, int symbol)
        {
            if (cdf.Length < 3)
            {
                throw new ArgumentException(Messages.Av1CdfErforderlichCdfMussMindestensSignaturEnthaltenIcdf, nameof(cdf));
            }
            var symbolMaxValue = cdf.Length - 1;
            // Valid symbols run from 0 to symbolMaxValue - 1, since the last slot is the counter.
            if (symbol < 0 || symbol >= symbolMaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(symbol), symbol, $"{Messages.Av1SymbolMussInBereichDerKlammernLiegenIcdfOhneSignatur}{symbolMaxValue}{Messages.Av1SymbolBereichEnde}");
            }
            // Encoding before adapting matches the decoder, which decodes with the old table and
            // then adapts.
            Encode(cdf, symbol, symbolMaxValue);
            if (!IsCdfUpdateDisabled)
            {
                Av1SymbolDecoder.AdaptCdf(cdf, symbol, symbolMaxValue);
            }
        }

        /// <summary>Writes a bool without CDF update.</summary>
        internal void WriteBool(bool value)
        {
            // Uses the same fixed even table as Av1SymbolDecoder.ReadBool and never adapts it.
            Span<ushort> cdf = stackalloc ushort[] { 1 << 14, 1 << 15, 0 };
            Encode(cdf, value ? 1 : 0, 2);
        }

        /// <summary>Writes bits most significant first.</summary>
        internal void WriteLiteral(int bits, uint value)
        {
            // The value must fit in the bit count; with 32 bits any uint fits, and with 0 bits
            // only 0 does.
            if (bits is < 0 or > 32 || (bits < 32 && value >> bits != 0))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"{Messages.Av1WertMussInIvonBits}{bits}{Messages.Av1WertBitsEnde}");
            }
            // Writes the most significant bit first, matching ReadLiteral.
            for (var index = bits - 1; index >= 0; index--)
            {
                WriteBool(((value >> index) & 1) != 0);
            }
        }

        /// <summary>Finishes and flushes the arithmetic stream.</summary>
        internal byte[] Finish()
        {
            // Runs once; any later Finish or write call throws.
            EnsureOpen();
            _finished = true;
            var low = _low;
            var bitCount = _bitCount;
            var offset = 10 + bitCount;
            // Rounds low up to a multiple of 0x4000 and sets bit 0x4000; for example, 0x12345
            // becomes 0x14000.
            var middle = (low + 0x3fff & ~0x3fffL) | 0x4000;
            // Flushes one entry per pass while offset stays positive, and none when offset is 0 or
            // less.
            if (offset > 0)
            {
                var mask = (1L << (bitCount + 16)) - 1;
                do
                {
                    _output.Add((ushort)(middle >> (bitCount + 16)));
                    middle &= mask;
                    offset -= 8;
                    bitCount -= 8;
                    mask >>= 8;
                } while (offset > 0);
            }

            var result = new byte[_output.Count];
            var carry = 0;
            // Propagates carries from the last entry back to the first; for example, entries 0x12
            // and 0x1FF become bytes 0x13 and 0xFF.
            for (var index = _output.Count - 1; index >= 0; index--)
            {
                carry += _output[index];
                result[index] = (byte)carry;
                carry >>= 8;
            }
            return result;
        }

        /// <summary>
        /// The interface forms treat the second argument as the value to write and return it, as
        /// the decoder would return a read value; the symbol count is not passed on.
        /// </summary>
        int ISymbolCoder.ReadSymbol(Span<ushort> cdf, int nSymbols)
        {
            WriteSymbol(cdf, nSymbols);
            return nSymbols;
        }

        bool ISymbolCoder.ReadBool(bool useHalfProb)
        {
            WriteBool(useHalfProb);
            return useHalfProb;
        }

        uint ISymbolCoder.ReadLiteral(int bits, uint mode)
        {
            WriteLiteral(bits, mode);
            return mode;
        }

        /// <summary>
        /// Example with the bool table at range 32768: symbol 0 keeps low and leaves range 32768 -
        /// 16388 = 16380, while symbol 1 raises low by 16380 and takes range 16388, the same splits
        /// DecodeSymbol makes.
        /// </summary>
        private void Encode(ReadOnlySpan<ushort> cdf, int symbol, int symbolMaxValue)
        {
            EnsureOpen();
            var low = _low;
            var range = _value;
            var curr = Threshold(range, cdf[symbol], symbol, symbolMaxValue);
            if (symbol > 0)
            {
                var prev = Threshold(range, cdf[symbol - 1], symbol - 1, symbolMaxValue);
                low += range - prev;
                range = prev - curr;
            }
            else
            {
                range -= curr;
            }
            Normalize(low, range);
        }

        /// <summary>
        /// Same formula as the decoder's threshold loop, so both sides split the range identically.
        /// </summary>
        private static int Threshold(long range, int cdf, int symbol, int symbolMaxValue)
        {
            var notCdf = (1 << 15) - cdf;
            return (int)((((range >> 8) * (notCdf >> ProbabilityShift)) >> 1) + (MinProbability * (symbolMaxValue - symbol - 1)));
        }

        /// <summary>
        /// Scales the range back into 32768 to 65535 and shifts low with it; once pending bits
        /// reach a byte, one or two entries of low above bitCount + 16 are appended, and these may
        /// exceed 255.
        /// </summary>
        private void Normalize(long low, int range)
        {
            // For example, range 16380 gives a shift of 2.
            var shift = 15 - FloorLog2(range);
            var bitCount = _bitCount;
            var totalBits = bitCount + shift;
            if (totalBits >= 0)
            {
                bitCount += 16;
                var mask = (1L << bitCount) - 1;
                if (totalBits >= 8)
                {
                    _output.Add((ushort)(low >> bitCount));
                    low &= mask;
                    bitCount -= 8;
                    mask >>= 8;
                }
                _output.Add((ushort)(low >> bitCount));
                // Pending count left after the emitted entries are removed.
                totalBits = bitCount + shift - 24;
                low &= mask;
            }
            _low = low << shift;
            _value = range << shift;
            _bitCount = totalBits;
        }

        private void EnsureOpen()
        {
            if (_finished)
            {
                throw new InvalidOperationException(Messages.Av1NachAvailableAvifDatenKeineWeiterenSymboleHinzufuegen);
            }
        }

        private static int FloorLog2(int value)
        {
            var result = -1;
            while (value > 0)
            {
                value >>= 1;
                result++;
            }
            return result;
        }
    }
}
