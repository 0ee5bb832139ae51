using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode
{
/// <summary>
/// Options controlling how a QR Code symbol is encoded.
/// </summary>
public sealed class QrEncodeOptions
{
    /// <summary>Gets or sets the requested error-correction level. Defaults to <see cref="QrErrorCorrectionLevel.M"/>.</summary>
    public QrErrorCorrectionLevel ErrorCorrectionLevel { get; set; } = QrErrorCorrectionLevel.M;

    /// <summary>Gets or sets the encoding mode. <c>null</c> selects the most efficient mode automatically.</summary>
    public QrEncodingMode? Mode { get; set; }

    /// <summary>Gets or sets the symbol version (1-40). <c>null</c> selects the smallest version that fits.</summary>
    public int? Version { get; set; }

    /// <summary>Gets or sets the mask pattern (0-7). <c>null</c> evaluates all eight patterns and keeps the best.</summary>
    public int? Mask { get; set; }
}

/// <summary>
/// The exception thrown when a QR Code symbol cannot be encoded.
/// </summary>
public sealed class QrEncodingException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="QrEncodingException"/> class.</summary>
    /// <param name="message">A message describing the error.</param>
    public QrEncodingException(string message) : base(message) { }

    /// <summary>Initializes a new instance of the <see cref="QrEncodingException"/> class.</summary>
    public QrEncodingException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Initializes a new instance of the <see cref="QrEncodingException"/> class with a default message.</summary>
    public QrEncodingException() : base(StringTable.CachedString1029()) { }
}

/// <summary>
/// Decodes QR Code symbols (ISO/IEC 18004) given as a module matrix.
/// </summary>
/// <remarks>
/// <para>
/// Numeric, alphanumeric and byte segments are supported at all forty symbol versions. Byte segments are read as
/// UTF-8, or as Latin-1 when the ECI designator asks for it or the bytes are not valid UTF-8.
/// </para>
/// <para>
/// This class is thread-safe because it works only with static data. No mutable state is stored between calls.
/// </para>
/// </remarks>
public static partial class QrCodeReader
{
    /// <summary>
    /// The mode-4 alphanumeric character table from ISO/IEC 18004, indexed by alphanumeric value.
    /// </summary>
    private const string AlphanumericCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>GF(256) with the primitive polynomial x^8 + x^4 + x^3 + x^2 + 1 used by the QR codeword field.</summary>
    private static readonly GaloisField Field = new GaloisField(256, 0x11D);

    /// <summary>
    /// Attempts to decode a square module matrix of a QR Code symbol.
    /// </summary>
    /// <param name="modules">The module matrix; it is square and its side length is 17 plus four times the version.</param>
    /// <param name="text">The decoded text when decoding succeeds; otherwise <c>null</c>.</param>
    /// <returns><c>true</c> when all header and data blocks decoded successfully; otherwise <c>false</c>.</returns>
    public static bool TryDecode(bool[,] modules, out string? text)
    {
        text = null;
        if (modules == null) return false;
        int size = modules.GetLength(0);
        // A valid side is 21 to 177 in steps of four; a side of 25 gives version 2.
        if (size != modules.GetLength(1) || size < 21 || (size - 17) % 4 != 0) return false;
        int version = (size - 17) / 4;
        if (version < 1 || version > 40) return false;

        // The format information must be read first: the level selects the block layout and the
        // mask is needed to unmask every data bit.
        if (!TryReadFormat(modules, size, out QrErrorCorrectionLevel level, out int mask)) return false;

        var isFunction = MatrixBuilder.BuildFunctionPattern(version);
        // ReadCodewords reconstructs the complete interleaved stream before the Reed–Solomon blocks are separated.
        if (!DecodeData(ReadCodewords(modules, isFunction, mask, size, QrCapacityTable.GetTotalCodewords(version)), version, level, out byte[] data)) return false;
        return TryDecode(data, version, out text);
    }

    /// <summary>
    /// Walks the data modules in the same two-column zig-zag as MatrixBuilder.Arrange, so both must
    /// keep the same column order, direction rule and function map. Bits left after the last whole
    /// byte are remainder bits and are dropped.
    /// </summary>
    private static byte[] ReadCodewords(bool[,] modules, bool[,] isFunction, int mask, int size, int rawCapacity)
    {
        var bits = new List<bool>(rawCapacity * 8);
        for (int right = size - 1; right >= 1; right -= 2)
        {
            // Column 6 holds the vertical timing pattern, so the pair that would straddle it
            // shifts left by one; the pairs after it are 5-4, 3-2 and 1-0.
            if (right == 6) right = 5;
            int x = right;
            for (int rowStep = 0; rowStep < size; rowStep++)
            {
                for (int pair = 0; pair < 2; pair++)
                {
                    int xx = x - pair;
                    // A pair whose right column plus one has bit 1 clear runs bottom to top; in a
                    // 21-module symbol the pair (20, 19) goes upward and the next pair (18, 17)
                    // goes downward.
                    int y = (((x + 1) & 2) == 0) ? size - 1 - rowStep : rowStep;
                    if (isFunction[xx, y]) continue;

                    bool bit = modules[xx, y];
                    if (MaskPatterns.ShouldInvert(mask, xx, y)) bit = !bit;
                    bits.Add(bit);
                }
            }
        }

        var result = new byte[rawCapacity];
        // Stops at the last complete byte; if fewer bits were read, the trailing codewords stay
        // zero.
        for (int index = 0; index < rawCapacity && (index * 8) + 7 < bits.Count; index++)
        {
            int value = 0;
            for (int bit = 0; bit < 8; bit++) value = (value << 1) | (bits[(index * 8) + bit] ? 1 : 0);
            result[index] = (byte)value;
        }
        return result;
    }

    private static bool DecodeData(byte[] codewords, int version, QrErrorCorrectionLevel level, out byte[] dataCodewords)
    {
        dataCodewords = Array.Empty<byte>();
        var blockSizes = QrCapacityTable.GetDataBlockSizes(version, level);
        int eccPerBlock = QrCapacityTable.GetErrorCorrectionCodewordsPerBlock(version, level);
        int blockCount = blockSizes.Count;
        // Codewords are de-interleaved from round-robin block order before each block is corrected.
        var dataBlocks = new int[blockCount][]; var eccBlocks = new int[blockCount][]; int position = 0;
        for (int i = 0; i < blockCount; i++) { dataBlocks[i] = new int[blockSizes[i]]; eccBlocks[i] = new int[eccPerBlock]; }
        // Data codewords were written round robin across blocks, and longer blocks carry one extra
        // codeword that appears only in the last row. All error-correction codewords follow the
        // data. A stream that runs short returns false instead of throwing.
        for (int row = 0; row < blockSizes.Max(); row++)
            for (int block = 0; block < blockCount; block++)
                if (row < blockSizes[block]) { if (position >= codewords.Length) return false; dataBlocks[block][row] = codewords[position++]; }
        for (int row = 0; row < eccPerBlock; row++)
            for (int block = 0; block < blockCount; block++)
            { if (position >= codewords.Length) return false; eccBlocks[block][row] = codewords[position++]; }
        var result = new List<byte>();
        for (int block = 0; block < blockCount; block++)
        {
            var word = new int[blockSizes[block] + eccPerBlock];
            Array.Copy(dataBlocks[block], word, blockSizes[block]); Array.Copy(eccBlocks[block], 0, word, blockSizes[block], eccPerBlock);
            // Each block is corrected on its own; one block that fails to decode fails the whole
            // symbol.
            if (!ReedSolomonDecoder.Decode(word, eccPerBlock, Field, 0, out int[] corrected)) return false;
            for (int i = 0; i < blockSizes[block]; i++) result.Add((byte)corrected[i]);
        }
        dataCodewords = result.ToArray();
        return true;
    }

    private static bool TryDecode(byte[] data, int version, out string? text)
    {
        text = null;
        var reader = new BitReader(data);
        var builder = new StringBuilder();
        int eci = 0;
        // Fewer than four remaining bits ends decoding like a terminator, because the terminator
        // may be cut short when the data fills the symbol. A zero indicator also ends it, so pad
        // codewords after it are never parsed.
        while (reader.RemainingBits >= 4)
        {
            int indicator = reader.ReadBits(4);
            if (indicator == 0) break;
            // An ECI designator adds no text; it only changes how later byte segments are read.
            if (indicator == 7) { if (!TryReadEci(reader, out eci)) return false; continue; }
            QrEncodingMode? mode = indicator switch { 1 => QrEncodingMode.Numeric, 2 => QrEncodingMode.Alphanumeric, 4 => QrEncodingMode.Byte, _ => null };
            // Other mode indicators, such as Kanji or structured append, reject the symbol.
            if (mode is null) return false;
            int count = QrCapacityTable.GetCharCountIndicatorBits(mode.Value, version);
            if (reader.RemainingBits < count) return false;
            int length = reader.ReadBits(count);
            if (!TryAppendSegment(reader, mode.Value, length, builder, eci)) return false;
        }
        text = builder.ToString();
        return true;
    }

    private static bool TryReadEci(BitReader reader, out int eci)
    {
        eci = 0;
        if (reader.RemainingBits < 8) return false;
        int first = reader.ReadBits(8);
        // A byte starting with 0 carries a 7-bit value, 10 starts a two-byte 14-bit value, and 110
        // starts a three-byte 21-bit value; any other prefix is rejected.
        if ((first & 0x80) == 0) { eci = first & 0x7F; return true; }
        if ((first & 0xC0) == 0x80)
        { if (reader.RemainingBits < 8) return false; eci = ((first & 0x3F) << 8) | reader.ReadBits(8); return true; }
        if ((first & 0xE0) == 0xC0)
        { if (reader.RemainingBits < 16) return false; eci = ((first & 0x1F) << 16) | reader.ReadBits(16); return true; }
        return false;
    }

    private static bool TryAppendSegment(BitReader reader, QrEncodingMode mode, int count, StringBuilder builder, int eci)
    {
        switch (mode)
        {
            case QrEncodingMode.Numeric:
                // Three digits share 10 bits, and D3 keeps leading zeros, so the value 7 yields
                // "007". A trailing pair uses 7 bits and a single digit uses 4.
                while (count >= 3) { if (reader.RemainingBits < 10) return false; builder.Append(reader.ReadBits(10).ToString("D3", CultureInfo.InvariantCulture)); count -= 3; }
                if (count == 2) { if (reader.RemainingBits < 7) return false; builder.Append(reader.ReadBits(7).ToString("D2", CultureInfo.InvariantCulture)); }
                else if (count == 1) { if (reader.RemainingBits < 4) return false; builder.Append(reader.ReadBits(4).ToString(CultureInfo.InvariantCulture)); }
                return true;
            case QrEncodingMode.Alphanumeric:
                // Two characters share 11 bits as first * 45 + second; 462 gives indexes 10 and
                // 12, "AC". A lone last character uses 6 bits.
                while (count >= 2) { if (reader.RemainingBits < 11) return false; int value = reader.ReadBits(11); if (value >= 45 * 45) return false; builder.Append(AlphanumericCharacters[value / 45]); builder.Append(AlphanumericCharacters[value % 45]); count -= 2; }
                if (count == 1) { if (reader.RemainingBits < 6) return false; int single = reader.ReadBits(6); if (single >= 45) return false; builder.Append(AlphanumericCharacters[single]); }
                return true;
            default:
                var bytes = new byte[count];
                for (int i = 0; i < count; i++) { if (reader.RemainingBits < 8) return false; bytes[i] = (byte)reader.ReadBits(8); }
                builder.Append(DecodeBytes(bytes, eci));
                return true;
        }
    }

    private static string DecodeBytes(byte[] bytes, int eci)
    {
        // ECI 3 selects Latin-1; every other designator, including none, tries strict UTF-8 first.
        if (eci == 3) return Encoding.Latin1.GetString(bytes);
        // The throwing decoder raises on invalid UTF-8 instead of producing replacement
        // characters, which sends such bytes to the Latin-1 fallback.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    private sealed class BitReader
    {
        private byte[] bytes;
        private int bitOffset;
        public BitReader(byte[] bytes) => this.bytes = bytes;

        public int RemainingBits => this.bytes.Length * 8 - this.bitOffset;

        /// <summary>
        /// Reads most significant bit first across byte boundaries without checking the end, so
        /// callers test RemainingBits before each read.
        /// </summary>
        public int ReadBits(int count)
        {
            int result = 0;
            for (int i = 0; i < count; i++)
            {
                int index = this.bitOffset >> 3;
                int shift = 7 - (this.bitOffset & 7);
                result = (result << 1) | ((this.bytes[index] >> shift) & 1);
                this.bitOffset++;
            }
            return result;
        }
    }
}
}
namespace CharsetSupport
{
internal static class SegmentEncoder
{
    private const string AlphaNumericCharset = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";
    /// <summary>
    /// The two pad codewords alternate after the terminator, starting with this one.
    /// </summary>
    private const byte FirstPadCodeword = 0xEC;
    private const byte SecondPadCodeword = 0x11;

    /// <summary>Determines whether every character of <paramref name="text"/> can be encoded in <paramref name="mode"/>.</summary>
    internal static bool IsValidFor(string text, AlnoTo.Barcode.QrEncodingMode mode)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Byte mode accepts any character up to 255 because WriteData writes Latin-1, one byte per
        // such character, so text.Length equals the byte count written as the length.
        return mode switch
        {
            AlnoTo.Barcode.QrEncodingMode.Numeric => text.All(char.IsAsciiDigit),
            AlnoTo.Barcode.QrEncodingMode.Alphanumeric => text.All(c => AlphaNumericCharset.Contains(c, StringComparison.Ordinal)),
            AlnoTo.Barcode.QrEncodingMode.Byte => text.All(c => c <= 255),
            _ => false,
        };
    }

    /// <summary>Selects the most efficient mode that can represent <paramref name="text"/>.</summary>
    /// <exception cref="AlnoTo.Barcode.QrEncodingException">Thrown when no mode can represent the text.</exception>
    internal static AlnoTo.Barcode.QrEncodingMode DetectMode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Modes are tried from densest to least dense. An empty string passes every check and is
        // encoded as numeric.
        if (IsValidFor(text, AlnoTo.Barcode.QrEncodingMode.Numeric))
            return AlnoTo.Barcode.QrEncodingMode.Numeric;
        if (IsValidFor(text, AlnoTo.Barcode.QrEncodingMode.Alphanumeric))
            return AlnoTo.Barcode.QrEncodingMode.Alphanumeric;
        if (IsValidFor(text, AlnoTo.Barcode.QrEncodingMode.Byte))
            return AlnoTo.Barcode.QrEncodingMode.Byte;

        throw new AlnoTo.Barcode.QrEncodingException(StringTable.CachedString1017());
    }

    /// <summary>
    /// Returns the exact number of bits needed to encode <paramref name="text"/> in <paramref name="mode"/> at the given
    /// version. The length prefix width follows the symbol version.
    /// </summary>
    internal static int CalculateBitLength(string text, AlnoTo.Barcode.QrEncodingMode mode, int version, bool includeStructuredAppend = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Structured append adds a 4-bit indicator, two 4-bit fields and an 8-bit parity: 20 bits.
        int headerBits = includeStructuredAppend ? 12 + 8 : 0;
        // Eight digits take two 10-bit groups plus 7 bits, 27 bits; five alphanumeric characters
        // take 2 * 11 + 6 = 28 bits.
        int dataBits = mode switch
        {
            AlnoTo.Barcode.QrEncodingMode.Numeric => (text.Length / 3) * 10 + ((text.Length % 3) switch { 1 => 4, 2 => 7, _ => 0 }),
            AlnoTo.Barcode.QrEncodingMode.Alphanumeric => (text.Length / 2) * 11 + (text.Length % 2) * 6,
            AlnoTo.Barcode.QrEncodingMode.Byte => text.Length * 8,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, StringTable.CachedString1006()),
        };

        // Counts the 4-bit mode indicator and the length field but not the terminator or padding,
        // which may be cut short to fit.
        return headerBits + 4 + QrCapacityTable.GetCharCountIndicatorBits(mode, version) + dataBits;
    }

    /// <summary>
    /// Encodes <paramref name="text"/> as a complete data bit stream (mode indicator, length, data, terminator and pad
    /// bytes) for the given symbol version and error-correction level.
    /// </summary>
    internal static byte[] EncodeSegment(string text, AlnoTo.Barcode.QrEncodingMode mode, int version, AlnoTo.Barcode.QrErrorCorrectionLevel level, StructuredAppendInfo? structuredAppend = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!IsValidFor(text, mode))
        {
            throw new AlnoTo.Barcode.QrEncodingException($"{StringTable.CachedString1019()}{mode}{StringTable.CachedString1001()}");
        }

        int capacity = QrCapacityTable.GetRawDataCapacity(version, level);
        int bitCapacity = capacity * 8;
        int needed = CalculateBitLength(text, mode, version, structuredAppend.HasValue);
        if (needed > bitCapacity)
        {
            throw new AlnoTo.Barcode.QrEncodingException($"{StringTable.CachedString1020()}{version}{StringTable.CachedString1013()}{level}{StringTable.GetString16()}{StringTable.CachedString1021()}{needed}{StringTable.CachedString1022()}{bitCapacity}{StringTable.CachedString1023()}");
        }

        var bits = new BitBuffer();
        if (structuredAppend is { } info)
        {
            // Written before the segment's own mode indicator; the symbol count is stored minus
            // one, so 4 bits allow up to 16 symbols.
            bits.WriteBits(3, 4);
            bits.WriteBits(info.SymbolIndex, 4);
            bits.WriteBits(info.SymbolCount - 1, 4);
            bits.WriteBits((int)info.Parity, 8);
        }

        bits.WriteBits(QrCapacityTable.GetModeIndicator(mode), 4);
        bits.WriteBits(text.Length, QrCapacityTable.GetCharCountIndicatorBits(mode, version));

        WriteData(bits, text, mode);

        // The terminator is up to four zero bits and shrinks, even to none, when less room is
        // left.
        int terminatorBits = Math.Min(4, bitCapacity - bits.BitCount);
        bits.WriteBits(0, terminatorBits);

        // Pads with zero bits to a byte boundary; bitCapacity is a whole number of bytes and the
        // stream already fit, so this never exceeds the capacity.
        int bitPad = (8 - bits.BitCount % 8) % 8;
        bits.WriteBits(0, bitPad);

        var data = bits.ToBytes();
        if (data.Length == capacity)
        {
            return data;
        }

        var padded = new byte[capacity];
        data.CopyTo(padded, 0);
        // Fills the rest with the two pad codewords in turn: three missing bytes become EC 11 EC.
        for (int i = data.Length; i < capacity; i++)
        {
            padded[i] = (i - data.Length) % 2 == 0 ? FirstPadCodeword : SecondPadCodeword;
        }

        return padded;
    }

    /// <summary>
    /// Splits a complete data bit stream into data blocks, appends the error-correction codewords and interleaves them, as
    /// required by QR Code, ISO/IEC 18004, Annex A.
    /// </summary>
    internal static byte[] InterleaveWithErrorCorrection(byte[] data, int version, AlnoTo.Barcode.QrErrorCorrectionLevel level)
    {
        ArgumentNullException.ThrowIfNull(data);

        int capacity = QrCapacityTable.GetRawDataCapacity(version, level);
        // Error correction needs exactly the data capacity, so the stream must already be padded,
        // as EncodeSegment does.
        if (data.Length != capacity)
        {
            throw new System.ArgumentException($"{StringTable.CachedString1025()}{version}{StringTable.CachedString1013()}{level}{StringTable.CachedString1026()}{capacity}{StringTable.CachedString1027()}{StringTable.CachedString1028()}{data.Length}{StringTable.GetString4()}", nameof(data));
        }

        IReadOnlyList<int> blockSizes = QrCapacityTable.GetDataBlockSizes(version, level);
        int eccPerBlock = QrCapacityTable.GetErrorCorrectionCodewordsPerBlock(version, level);

        var dataBlocks = new byte[blockSizes.Count][];
        var eccBlocks = new byte[blockSizes.Count][];
        int offset = 0;
        for (int i = 0; i < blockSizes.Count; i++)
        {
            dataBlocks[i] = data[offset..(offset + blockSizes[i])];
            eccBlocks[i] = ReedSolomonEncoder.ComputeRemainder(dataBlocks[i], eccPerBlock);
            offset += blockSizes[i];
        }

        var result = new List<byte>(QrCapacityTable.GetTotalCodewords(version));
        int maxData = blockSizes.Max();
        // Emits codeword i of every block in turn, skipping blocks already exhausted; with sizes
        // 15, 15, 16, 16 the last row holds only the two longer blocks. Error-correction codewords
        // follow in the same order, and DecodeData reverses it.
        for (int i = 0; i < maxData; i++)
        {
            foreach (byte[] block in dataBlocks)
            {
                if (i < block.Length)
                    result.Add(block[i]);
            }
        }

        for (int i = 0; i < eccPerBlock; i++)
        {
            foreach (byte[] block in eccBlocks)
            {
                result.Add(block[i]);
            }
        }

        return result.ToArray();
    }

    private static void WriteData(BitBuffer bits, string text, AlnoTo.Barcode.QrEncodingMode mode)
    {
        switch (mode)
        {
            case AlnoTo.Barcode.QrEncodingMode.Numeric:
                int index = 0;
                while (index + 3 <= text.Length)
                {
                    // NumberStyles.None admits digits only; "01234567" becomes 12, 345 and 67 in
                    // 10, 10 and 7 bits.
                    bits.WriteBits(int.Parse(text.AsSpan(index, 3), NumberStyles.None, CultureInfo.InvariantCulture), 10);
                    index += 3;
                }
                int remainder = text.Length - index;
                if (remainder > 0)
                {
                    bits.WriteBits(int.Parse(text.AsSpan(index, remainder), NumberStyles.None, CultureInfo.InvariantCulture), remainder == 2 ? 7 : 4);
                }
                break;

            case AlnoTo.Barcode.QrEncodingMode.Alphanumeric:
                index = 0;
                while (index + 2 <= text.Length)
                {
                    // IsValidFor has already ensured every character is in the table.
                    int value = AlphanumericIndex(text[index]) * 45 + AlphanumericIndex(text[index + 1]);
                    bits.WriteBits(value, 11);
                    index += 2;
                }
                if (index < text.Length)
                {
                    bits.WriteBits(AlphanumericIndex(text[index]), 6);
                }
                break;

            case AlnoTo.Barcode.QrEncodingMode.Byte:
                foreach (byte value in System.Text.Encoding.Latin1.GetBytes(text))
                {
                    bits.WriteBits(value, 8);
                }
                break;

            default:
                throw new System.ArgumentOutOfRangeException(nameof(mode), mode, StringTable.CachedString1006());
        }
    }

    private static int AlphanumericIndex(char value) => AlphaNumericCharset.IndexOf(value, StringComparison.Ordinal);
}
}
namespace AlnoTo.Barcode
{
/// <summary>
/// The generated QR Code symbol as a square grid of modules, where <c>true</c> means a dark (reading as black) module.
/// </summary>
public sealed class QrModuleMatrix
{
    private readonly bool[,] modules;

    internal QrModuleMatrix(bool[,] modules, int version, QrErrorCorrectionLevel errorCorrectionLevel, QrEncodingMode mode, int mask)
    {
        this.modules = modules;
        this.Version = version;
        this.ErrorCorrectionLevel = errorCorrectionLevel;
        this.Mode = mode;
        this.Mask = mask;
    }

    /// <summary>Gets the side length of the square symbol in modules.</summary>
    public int Size => this.modules.GetLength(0);

    /// <summary>Gets the symbol version, from 1 to 40.</summary>
    public int Version { get; }

    /// <summary>Gets the error-correction level the symbol was encoded with.</summary>
    public QrErrorCorrectionLevel ErrorCorrectionLevel { get; }

    /// <summary>Gets the encoding mode the data was encoded with.</summary>
    public QrEncodingMode Mode { get; }

    /// <summary>Gets the mask pattern (0-7) applied to the data region.</summary>
    public int Mask { get; }

    public bool this[int x, int y] => this.IsDark(x, y);
    public bool IsDark(int x, int y)
    {
        if (x < 0 || x >= this.Size)
        {
            throw new ArgumentOutOfRangeException(nameof(x), x, $"{StringTable.GetString65()}{this.Size - 1}{StringTable.GetString66()}");
        }

        if (y < 0 || y >= this.Size)
        {
            throw new ArgumentOutOfRangeException(nameof(y), y, $"{StringTable.GetString68()}{this.Size - 1}{StringTable.GetString66()}");
        }

        return this.modules[x, y];
    }

    /// <summary>Returns the number of dark modules in the symbol.</summary>
    public int CountDarkModules()
    {
        int count = 0;
        for (int x = 0; x < this.Size; x++)
        {
            for (int y = 0; y < this.Size; y++)
            {
                if (this.modules[x, y])
                {
                    count++;
                }
            }
        }

        return count;
    }
}
}
