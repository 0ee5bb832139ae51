using System.Collections.Generic;

namespace AlnoTo.Imaging;

// Schreibt Huffman-Bits in den JPEG-Entropiepuffer; jedes FF-Byte erhaelt ein Stopfbyte 00.
internal sealed class JpegBitWriter(List<byte> output)
{
    private ulong _buffer;
    private int _bitCount;

    internal void WriteBits(int value, int length)
    {
        // Leere Kategorie (Wert null): nichts zu schreiben.
        if (length <= 0)
            return;
        // The mask drops the sign bits of negative values. For example, -5 with length 3 writes
        // 011.
        uint mask = length >= 32 ? uint.MaxValue : (1u << length) - 1;
        _buffer = (_buffer << length) | ((uint)value & mask);
        _bitCount += length;
        while (_bitCount >= 8)
        {
            _bitCount -= 8;
            Emit((byte)(_buffer >> _bitCount));
        }
        // Only the fewer than 8 pending bits are kept, so 7 pending plus 32 new bits still fit in
        // 64.
        _buffer &= (1ul << _bitCount) - 1;
    }

    // Schreibt die restlichen Bits bis zur Byte-Grenze (1-Fuellung).
    internal void Flush()
    {
        // The padding goes through WriteBits, so a padded FF byte also gets its stuffed 00.
        if (_bitCount > 0)
            WriteBits(0xFF, 8 - _bitCount);
    }

    private void Emit(byte value)
    {
        output.Add(value);
        if (value == 0xFF)
            output.Add(0x00);
    }
}
