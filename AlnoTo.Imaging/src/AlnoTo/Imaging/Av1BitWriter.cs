using System;
using System.Collections.Generic;
namespace AlnoTo.Imaging;
/// <summary>
/// Schreibt einen AV1-Bitstrom, MSB zuerst. Keine Bytegrenzen: Felder beginnen mitten im Byte.
/// Gegenstueck zu <see cref="Av1BitReader"/>.
/// </summary>
internal sealed class Av1BitWriter
{
    readonly List<byte> _bytes = new();
    int _bitsImLetztenByte = 8;   // ohne Byte ist das "letzte Byte" vollstaendig

    /// <summary>Anzahl der bisher geschriebenen Bit.</summary>
    internal long BitPosition => _bytes.Count * 8L - (8 - _bitsImLetztenByte);

    internal void Write(int bits, long value)
    {
        // The value must fit in the given bit count: Write(3, 8) throws, and Write(0, 0) writes
        // nothing.
        if (bits < 0 || bits > 32 || value < 0 || (bits < 63 && value >> bits != 0))
            throw new ArgumentOutOfRangeException(nameof(value), value, $"AV1: passt nicht in {bits} Bit.");
        for (int i = bits - 1; i >= 0; i--) WriteBit(((value >> i) & 1) != 0);
    }

    internal void WriteBit(bool bit)
    {
        // A full last byte means the next bit opens a new zero byte.
        if (_bitsImLetztenByte == 8) { _bytes.Add(0); _bitsImLetztenByte = 0; }
        if (bit) _bytes[^1] |= (byte)(0x80 >> _bitsImLetztenByte);   // letztes Byte, nicht ein neues: hier zaehlt Bitposition
        _bitsImLetztenByte++;
    }

    /// <summary>su(n) aus der Spezifikation: <paramref name="value"/> als Zweierkomplement in <paramref name="bits"/> Bit.</summary>
    internal void WriteSigned(int bits, int value) => Write(bits, (uint)value & ((1L << bits) - 1));

    internal void ByteAlign() { while (_bitsImLetztenByte != 8) WriteBit(false); }

    /// <summary>
    /// trailing_bits: a single 1, then zeros up to the byte boundary. After 11 bits, bit 11 becomes
    /// 1 and four zeros follow, ending at 16.
    /// </summary>
    internal void TrailingBits() { WriteBit(true); ByteAlign(); }

    internal byte[] ToArray() => _bytes.ToArray();

    /// <summary>LEB128 vorzeichenlos: sieben Bit je Byte, das oberste Bit zeigt ein Folgebyte an (leb128() der Syntax).</summary>
    internal static void Leb128(List<byte> ziel, long value)
    {
        // The loop runs at least once, so 0 becomes the single byte 0x00; 300 becomes 0xAC 0x02.
        do
        {
            byte c = (byte)(value & 0x7F);
            value >>= 7;
            if (value != 0) c |= 0x80;
            ziel.Add(c);
        } while (value != 0);
    }

    /// <summary>Packt eine Nutzlast in eine OBU mit Groessenfeld.</summary>
    internal static byte[] Obu(Av1ObuType typ, ReadOnlySpan<byte> nutzlast)
    {
        // The header byte holds the type in bits 6 to 3 and the size flag 0x02, with the extension
        // flag clear; type 1 gives 0x0A.
        var ergebnis = new List<byte>(nutzlast.Length + 8) { (byte)(((int)typ << 3) | 0x02) };   // obu_has_size_field
        // The payload size follows the header as LEB128, and no extension header is written.
        Leb128(ergebnis, nutzlast.Length);
        foreach (var b in nutzlast) ergebnis.Add(b);
        return ergebnis.ToArray();
    }
}
