namespace AlnoTo.Imaging;

/// <summary>
/// Schreibt RBSP-Daten bitweise (MSB first) und packt sie in HEVC-NAL-Einheiten:
/// Emulationsschutz (nach zwei Null-Bytes wird vor einem Byte 0..3 ein 0x03
/// eingefuegt) und der zweibytige NAL-Einheitenkopf
/// (NAL-Einheitstyp 6 Bit + <c>nuh_layer_id</c>=0 + <c>nuh_temporal_id_plus1</c>=1).
/// </summary>
public sealed class HevcRbspWriter
{
    private readonly List<byte> _bytes = [];
    /// <summary>
    /// Fewer than 8 bits remain here between calls.
    /// </summary>
    private int _pending;
    private int _pendingBits;

    /// <summary>Bisher geschriebene Bit-Anzahl (inkl. der Bits des noch nicht vollen Bytes).</summary>
    public int BitPosition => _bytes.Count * 8 + _pendingBits;

    /// <summary>Schreibt <paramref name="count"/> Bits MSB-first.</summary>
    public void WriteBits(long value, int count)
    {
        // count may be 0..64.
        for (var i = count - 1; i >= 0; i--)
        {
            _pending = (_pending << 1) | (int)((value >> i) & 1);
            _pendingBits++;
            if (_pendingBits == 8)
            {
                _bytes.Add((byte)_pending);
                _pending = 0;
                _pendingBits = 0;
            }
        }
    }

    /// <summary>Ein einzelnes Flag-Bit (1 = true).</summary>
    public void WriteFlag(bool value) => WriteBits(value ? 1 : 0, 1);

    /// <summary>Exp-Golomb-Codierung ohne Vorzeichen (ue(v), value >= 0).</summary>
    public void WriteUe(int value)
    {
        // Value 3 gives code 4 (100) with 2 zero prefix bits: 00100. Value 0 gives the single bit
        // 1.
        var code = (uint)(value + 1);
        var bits = 0;
        while ((code >> bits) > 1) bits++; // Position des hoechstwertigen Bits
        WriteBits(0, bits);
        WriteBits(code, bits + 1);
    }

    /// <summary>Exp-Golomb-Codierung mit Vorzeichen (se(v)).</summary>
    public void WriteSe(int value) =>
        WriteUe(value <= 0 ? 2 * -value : 2 * value - 1);

    /// <summary>
    /// rbsp_trailing_bits(): ein 1-Bit, dann Null-Fueller bis zur Bytegrenze.
    /// </summary>
    public void WriteTrailingBits()
    {
        // The stop bit is written even when already aligned, adding a full 0x80 byte.
        WriteBits(1, 1);
        while (_pendingBits != 0) WriteBits(0, 1);
    }

    /// <summary>byte_alignment() – identisch zu <see cref="WriteTrailingBits"/>.</summary>
    public void WriteByteAlignment() => WriteTrailingBits();

    /// <summary>Die geschriebenen Bytes; die RBSP muss auf einer Bytegrenze enden.</summary>
    public byte[] ToRbsp()
    {
        if (_pendingBits != 0)
            throw new InvalidOperationException("RBSP endet nicht auf einer Bytegrenze.");
        return [.. _bytes];
    }

    /// <summary>
    /// Eine HEVC-NAL-Einheit mit dem 2-Byte-Kopf: 6 Bit NAL-Einheitstyp,
    /// layer_id 0, temporal_id_plus1 1, gefolgt von der RBSP mit Emulationsschutz.
    /// </summary>
    public byte[] ToNalUnit(int nalUnitType) =>
        PackNalUnit(nalUnitType, ToRbsp());

    public static byte[] PackNalUnit(int nalUnitType, ReadOnlySpan<byte> rbsp)
    {
        var unit = new List<byte>(rbsp.Length + 8)
        {
            (byte)(nalUnitType << 1),
            0x01,
        };
        var zeroRun = 0;
        foreach (var b in rbsp)
        {
            // For example, 00 00 01 becomes 00 00 03 01.
            if (zeroRun >= 2 && b <= 0x03)
            {
                unit.Add(0x03);
                // The current byte then counts toward the next run, so 00 00 00 00 gives 00 00 03
                // 00 00.
                zeroRun = 0;
            }
            unit.Add(b);
            zeroRun = b == 0 ? zeroRun + 1 : 0;
        }
        return [.. unit];
    }
}
