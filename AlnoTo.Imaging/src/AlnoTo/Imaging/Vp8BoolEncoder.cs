namespace AlnoTo.Imaging;

using System.Collections.Generic;

/// <summary>VP8 boolean arithmetic encoder (RFC 6386 §7).</summary>
internal sealed class Vp8BoolEncoder
{
    private readonly List<byte> _bytes = new(1024);
    private int _value;
    /// <summary>
    /// _range holds the interval size minus one, so 254 stands for 255; a zero bit keeps split + 1
    /// values and a one bit keeps the rest.
    /// </summary>
    private int _range = 254;
    private int _bitCount = -8;
    private int _run;

    /// <summary>Codes a single bit with probability <paramref name="prob"/>/256 of zero.</summary>
    public void PutBit(int bit, int prob)
    {
        // Example: range 254 and prob 128 give split 127, so a zero keeps 128 values and a one
        // keeps 127, with _value moved past the zero half.
        int split = _range * prob >> 8;

        if (bit != 0)
        {
            _value += split + 1;
            _range -= split + 1;
        }
        else
        {
            _range = split;
        }

        // Renormalise until range + 1 is at least 128 again, shifting _value by the same amount.
        // Example: range 40 needs shift 2, which gives range 163.
        if (_range < 127)
        {
            int shift = NormShift(_range);
            _range = ((_range + 1) << shift) - 1;
            _value <<= shift;
            _bitCount += shift;
            // Once more than eight bits are pending, the top byte and any carry in bit 8 can be
            // emitted.
            if (_bitCount > 0)
            {
                Flush();
            }
        }
    }

    /// <summary>Codes an unsigned literal, most significant bit first.</summary>
    public void PutValue(int value, int numBits)
    {
        for (int bit = 1 << (numBits - 1); bit != 0; bit >>= 1)
        {
            PutBit((value & bit) != 0 ? 1 : 0, 0x80);
        }
    }

    /// <summary>Codes a boolean literal.</summary>
    public void PutFlag(bool flag) => PutBit(flag ? 1 : 0, 0x80);

    /// <summary>Flushes the coder and returns the completed partition.</summary>
    public byte[] Finish()
    {
        // Pads with 9 - _bitCount zero bits so every significant bit of _value is pushed out
        // before the final flush.
        PutValue(0, 9 - _bitCount);
        _bitCount = 0;
        Flush();

        // No later byte is left to carry into the held-back 0xFF bytes, so they are written
        // unchanged.
        while (_run > 0)
        {
            _bytes.Add(0xff);
            _run--;
        }

        return _bytes.ToArray();
    }

    private static int NormShift(int range)
    {
        int shift = 0;
        int rangeAdjusted = range + 1;
        while (rangeAdjusted < 128)
        {
            rangeAdjusted <<= 1;
            shift++;
        }

        return shift;
    }

    private void Flush()
    {
        int shift = 8 + _bitCount;
        int outByte = _value >> shift;
        _value -= outByte << shift;
        _bitCount -= 8;

        if ((outByte & 0xff) == 0xff)
        {
            _run++; // held back until we know whether a carry reaches here
            return;
        }

        // A carry (bit 8) is added to the last byte already written; any pending
        // 0xFF bytes then become 0x00.
        if ((outByte & 0x100) != 0 && _bytes.Count > 0)
        {
            _bytes[^1]++;
        }

        if (_run > 0)
        {
            byte fill = (outByte & 0x100) != 0 ? (byte)0x00 : (byte)0xff;
            while (_run > 0)
            {
                _bytes.Add(fill);
                _run--;
            }
        }

        _bytes.Add((byte)(outByte & 0xff));
    }
}
