using System;
using System.IO;

namespace AlnoTo.Imaging;

// Bitweiser Leser fuer die entstopfte Entropiekodierung: ein 00 nach FF wird
// bereits vom Reader ueberblaettert.
internal sealed class JpegBitReader(ReadOnlyMemory<byte> data, int start)
{
    private readonly ReadOnlyMemory<byte> _data = data;
    private int _position = start; // aktuelle Position im Byte-Puffer
    private int _bitBuffer;
    private int _bitCount;

    internal int Position
        => _position;

    /// <summary>
    /// Bits come most significant first within each byte.
    /// </summary>
    internal int ReadBit()
    {
        if (_bitCount == 0)
            FillByte();
        _bitCount--;
        return (_bitBuffer >> _bitCount) & 1;
    }

    /// <summary>
    /// A count of 0 returns 0 without reading anything.
    /// </summary>
    internal int Receive(int count)
    {
        int value = 0;
        for (int i = 0; i < count; i++)
            value = (value << 1) | ReadBit();
        return value;
    }

    // Entspricht der nichtlinearen Kategorieabbildung im Huffman-Pfad (EXTEND).
    internal static int Extend(int value, int count)
        => count == 0 ? 0 : value >= (1 << (count - 1)) ? value : value - (1 << count) + 1;

    // Verwirft die restlichen Bits des aktuellen Bytes (Neustart-Marker).
    internal void AlignToByte() => _bitCount = 0;

    // Ueberspringt Fuellbytes FF FF und prueft den erwarteten Neustart-Marker.
    internal void ExpectRestartMarker()
    {
        // Only the byte position is checked. Bits still buffered are not dropped and would be read
        // after the marker, so AlignToByte has to come first.
        ReadOnlySpan<byte> data = _data.Span;
        while (_position + 1 < data.Length && data[_position] == 0xFF && data[_position + 1] == 0xFF)
            _position++;
        // Only RST0..RST7 (D0..D7) are accepted. Any other marker or the data end throws.
        if (_position + 1 >= data.Length || data[_position] != 0xFF
            || data[_position + 1] is < 0xD0 or > 0xD7)
            throw new InvalidDataException("Restart-Marker erwartet, aber nicht gefunden.");
        _position += 2;
    }

    private void FillByte()
    {
        ReadOnlySpan<byte> data = _data.Span;
        if (_position >= data.Length)
            throw new InvalidDataException("JPEG-Entropiedaten sind abgeschnitten.");
        // FF 00 yields a single FF data byte. An FF as the last byte counts as truncated data.
        byte b = data[_position++];
        if (b == 0xFF)
        {
            // Stopfbyte 00 ueberspringen; ein echter Marker hier ist ein Fehler.
            if (_position >= data.Length)
                throw new InvalidDataException("JPEG-Entropiedaten sind abgeschnitten.");
            if (data[_position] != 0x00)
                throw new InvalidDataException(
                    $"Unerwarteter Marker FF{data[_position]:X2} in den JPEG-Entropiedaten.");
            _position++;
        }
        // The buffer holds only the current byte, and _bitCount is its unread bits (0..8).
        _bitBuffer = b;
        _bitCount = 8;
    }
}
