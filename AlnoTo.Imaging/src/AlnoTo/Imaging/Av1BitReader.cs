using System;
using System.IO;
namespace AlnoTo.Imaging;
/// <summary>
/// Bitweises Lesen des AV1-Bitstroms. Die Syntax kennt weder Bytegrenzen noch Woerter: Felder
/// beginnen mitten im Byte und laufen ueber Grenzen hinweg. MSB zuerst.
///
/// Lesen oder Ueberspringen ueber das Ende der Daten hinaus wirft.
/// </summary>
public ref struct Av1BitReader
{
    readonly ReadOnlySpan<byte> _data;
    long _position;

    public Av1BitReader(ReadOnlySpan<byte> data) { _data = data; }

    public readonly long BitPosition => _position;
    public readonly bool HasMore => _position < _data.Length * 8L;

    /// <summary>Liest <paramref name="count"/> Bit als vorzeichenlose Zahl (f(n) der Spezifikation).</summary>
    public uint Read(int count)
    {
        // Up to 32 bits fit in the uint result; a count of 0 reads nothing and returns 0.
        if (count < 0 || count > 32) throw new InvalidDataException($"AV1: {count} Bits sind keine gueltige Leseanforderung.");
        if (_position + count > _data.Length * 8L) throw new InvalidDataException("AV1: Lesen ueber das Ende des Bitstroms hinaus.");
        uint v = 0;
        for (int i = 0; i < count; i++)
        {
            // The byte is chosen by position >> 3 and the bit from the top: position 10 is byte 1,
            // shifted right by 5.
            int bit = (_data[(int)(_position >> 3)] >> (7 - (int)(_position & 7))) & 1;
            v = (v << 1) | (uint)bit;
            _position++;
        }
        return v;
    }

    public bool ReadFlag() => Read(1) != 0;

    /// <summary>Liest <paramref name="count"/> Bit als Zweierkomplementzahl (su(n)).</summary>
    public int ReadSigned(int count)
    {
        int value = (int)Read(count);
        // With count 4, bits 1110 are 14 and sign bit 8 is set, so the result is 14 - 16 = -2.
        int signBit = 1 << (count - 1);
        return (value & signBit) != 0 ? value - (1 << count) : value;
    }

    /// <summary>Exp-Golomb mit fuehrenden Nullen (uvlc). Ab 32 fuehrenden Nullen <see cref="uint.MaxValue"/>.</summary>
    public uint ReadUvlc()
    {
        int leadingZeros = 0;
        while (!ReadFlag())
        {
            leadingZeros++;
            // After 32 zeros it returns at once without reading any further bits.
            if (leadingZeros >= 32) return uint.MaxValue;
        }
        // Bits 00101: two zeros, the 1 ends the run, then 01 is read, giving 1 + 4 - 1 = 4.
        return leadingZeros == 0 ? 0u : Read(leadingZeros) + (1u << leadingZeros) - 1u;
    }

    /// <summary>le(n) der Syntax: <paramref name="bytes"/> Byte, das niedrigstwertige zuerst.</summary>
    public uint ReadLittleEndian(int bytes)
    {
        uint v = 0;
        // Bytes 34 12 give 0x1234.
        for (int i = 0; i < bytes; i++) v |= Read(8) << (i * 8);
        return v;
    }

    /// <summary>ns(n): vorzeichenlose Zahl aus <paramref name="n"/> Moeglichkeiten.</summary>
    public uint ReadNonSymmetric(uint n)
    {
        // With zero or one choice, nothing is read.
        if (n <= 1) return 0;
        int width = 0;
        for (uint r = n; r != 0; r >>= 1) width++;
        // width is the bit length of n. For n = 5: width 3 and m = 3. Two-bit values 0 to 2 are
        // returned as they are; 3 reads one more bit and yields 3 or 4.
        uint m = (1u << width) - n;
        uint v = Read(width - 1);
        return v < m ? v : (v << 1) - m + Read(1);
    }

    public void Skip(int count)
    {
        if (count < 0 || _position + count > _data.Length * 8L)
            throw new InvalidDataException("AV1: Ueberspringen ueber das Ende des Bitstroms hinaus.");
        _position += count;
    }
}
