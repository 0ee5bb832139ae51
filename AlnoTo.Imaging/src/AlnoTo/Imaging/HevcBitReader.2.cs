using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Liest die Bits der rohen Bitfolge. Alles ist gross-endian, also zuerst das hoechstwertige Bit.
/// </summary>
/// <param name="rbsp">Rohe Bitfolge, ohne Emulationsverhuetungs-Bytes</param>
public sealed class HevcBitReader(byte[] rbsp)
{
    private readonly byte[] _data = rbsp ?? throw new ArgumentNullException(nameof(rbsp));
    private int _bitPosition;

    /// <summary>
    /// Stellung im Strom, in Bits gerechnet.
    /// </summary>
    public int BitPosition => _bitPosition;

    /// <summary>
    /// Liest eine mit bis zu 32 Bits fest gesetzte Zahl.
    /// </summary>
    public uint ReadBits(int count)
    {
        // A count of 0 returns 0 without reading.
        if (count < 0 || count > 32) { throw new InvalidDataException("HEVC-Bitleser: ungueltige Bitzahl."); }
        uint u = 0;
        for (int i = 0; i < count; i++) { u = (u << 1) | ReadBit(); }
        return u;
    }

    /// <summary>
    /// Liest ein Flag, also ein Bit.
    /// </summary>
    public bool ReadFlag() => this.ReadBit() != 0;

    /// <summary>
    /// Liest <c>ue(v)</c>, die mit Huelle wachsende Zahl der Formate.
    /// </summary>
    public uint ReadUe()
    {
        // N leading zeros, a one, then N suffix bits give 2^N - 1 + suffix, e.g. 00101 gives 3 + 1
        // = 4.
        int zeroes = 0;
        while (this.ReadBit() == 0)
        {
            zeroes++;
            // More than 31 leading zeros throws instead of reading on.
            if (zeroes > 31) { throw new InvalidDataException("HEVC-Bitleser: ue(v) ausser Reichweite."); }
        }
        if (zeroes == 0) { return 0; }
        uint suffix = this.ReadBits(zeroes);
        return (1u << zeroes) - 1 + suffix;
    }

    /// <summary>
    /// Liest <c>se(v)</c> (Vorzeichen-Huelle).
    /// </summary>
    public int ReadSe()
    {
        // Odd codes map to positive values, even codes to negative: 1 gives 1, 2 gives -1, 3 gives
        // 2.
        uint code = this.ReadUe();
        int magnitude = (int)((code + 1) / 2);
        return (code & 1) == 1 ? magnitude : -magnitude;
    }

    private uint ReadBit()
    {
        // Bits come highest first within each byte: position 10 reads byte 1 with mask 0x20.
        int byteIndex = _bitPosition >> 3;
        if (byteIndex >= _data.Length) { throw new InvalidDataException("HEVC-Bitleser: ueber das Ende hinaus gelesen."); }
        int bit = (_data[byteIndex] >> (7 - (_bitPosition & 7))) & 1;
        _bitPosition++;
        return (uint)bit;
    }
}
