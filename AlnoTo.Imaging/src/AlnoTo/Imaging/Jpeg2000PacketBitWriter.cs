namespace AlnoTo.Imaging;

/// <summary>
/// Writes the bits of a packet header, most significant bit first, and
/// applies the bit stuffing the packet header demands: after a byte with
/// the value 0xFF only seven bits follow, so that the marker space is
/// never emulated.
/// </summary>
public sealed class Jpeg2000PacketBitWriter
{
    private readonly List<byte> _out = [];
    private byte _cur;
    private int _nextBit = 7;
    private bool _lastFF;

    public void WriteBit(int bit)
    {
        if ((bit & 1) != 0)
            _cur |= (byte)(1 << _nextBit);
        _nextBit--;
        if (_nextBit < 0)
        {
            _out.Add(_cur);
            _lastFF = _cur == 0xFF;
            _cur = 0;
            _nextBit = _lastFF ? 6 : 7;
        }
    }

    /// <summary>
    /// Takes the finished bytes; fills an open byte with zeros.
    /// </summary>
    /// <returns>The bytes of the packet header.</returns>
    public byte[] Finish()
    {
        var full = _lastFF ? 6 : 7;
        if (_nextBit != full || _lastFF) _out.Add(_cur);
        return _out.ToArray();
    }
}
