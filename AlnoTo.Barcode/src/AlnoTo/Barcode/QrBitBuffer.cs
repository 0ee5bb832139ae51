namespace AlnoTo.Barcode;

/// <summary>
/// A builder for the bit stream that gets chopped into data codewords: the
/// mode indicator, the character count and the data itself, all of them
/// written in bit order rather than on byte borders.
/// </summary>
internal sealed class QrBitBuffer
{
    private readonly List<byte> _bytes = [];

    internal int BitLength { get; private set; }

    /// <summary>
    /// Appends the lowest <paramref name="bitCount"/> bits of
    /// <paramref name="value"/>, most significant first. A value too wide
    /// for its field fails here rather than being silently truncated.
    /// </summary>
    internal void Append(int value, int bitCount)
    {
        // Up to 31 bits are allowed, since the value is an int.
        if (bitCount is < 0 or > 31)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bitCount),
                bitCount,
                "Es lassen sich 0 bis 31 Bits anhaengen.");
        }

        // The unsigned shift makes a negative value fail this check for any width below 31. For
        // example, Append(8, 3) throws, while Append(5, 3) writes 1, 0, 1.
        if (bitCount < 31 && value >>> bitCount != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                value,
                $"Der Wert passt nicht in {bitCount} Bit — das wuerde Daten still abschneiden.");
        }

        for (var index = bitCount - 1; index >= 0; index--)
        {
            AppendBit(((value >>> index) & 1) != 0);
        }
    }

    internal void AppendBit(bool set)
    {
        // A fresh zero byte is started at every eighth bit. Bits fill each byte from its high end,
        // so 1, 0, 1 gives 0xA0.
        if (BitLength % 8 == 0)
        {
            _bytes.Add(0);
        }

        if (set)
        {
            _bytes[^1] |= (byte)(1 << (7 - (BitLength % 8)));
        }

        BitLength++;
    }

    /// <summary>
    /// BitLength need not be a multiple of eight. Any unused low bits of the last byte stay zero.
    /// </summary>
    internal byte[] ToCodewords() => [.. _bytes];
}
