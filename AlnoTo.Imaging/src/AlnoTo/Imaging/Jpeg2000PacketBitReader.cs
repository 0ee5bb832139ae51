namespace AlnoTo.Imaging;

/// <summary>
/// Reads the bits of a packet header and undoes the bit stuffing the
/// header uses: behind a byte with the value 0xFF only seven bits follow.
/// Missing data reads as zeroes.
/// </summary>
public sealed class Jpeg2000PacketBitReader
{
    private readonly byte[] _data;
    private int _pos;
    private byte _cur;
    private int _nextBit = -1;
    private bool _lastFF;

    public Jpeg2000PacketBitReader(byte[] data, int offset = 0)
    {
        ArgumentNullException.ThrowIfNull(data);
        _data = data;
        _pos = offset;
    }

    public int ReadBit()
    {
        if (_nextBit < 0)
        {
            var full = _lastFF;
            _cur = _pos < _data.Length ? _data[_pos++] : (byte)0;
            _lastFF = _cur == 0xFF;
            _nextBit = full ? 6 : 7;
        }
        var value = (_cur >> _nextBit) & 1;
        _nextBit--;
        return value;
    }

    public int ReadBits(int count)
    {
        var result = 0;
        for (var i = 0; i < count; i++)
            result = (result << 1) | ReadBit();
        return result;
    }

    /// <summary>
    /// Next byte after the header — the packet data starts there.
    /// </summary>
    public int BytePosition => _lastFF ? _pos + 1 : _pos;

    public void AlignToByte() => _nextBit = -1;
}
