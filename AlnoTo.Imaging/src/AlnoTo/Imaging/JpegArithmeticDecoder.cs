/*
 * Implements the adaptive binary arithmetic decoder over a byte buffer. Each DecodeBit call
 * renormalizes, pulls bytes through NextByte and updates the one-byte context state it is given;
 * the low seven bits of that state index QeTable and the top bit holds the more probable symbol.
 * NextByte removes FF 00 stuffing, and when it reaches a marker or the end of the buffer it
 * records where it stopped and then supplies zeros. Restart uses that position to find the next
 * RST marker and clears the registers, but it leaves the callers' context states as they are.
 */
using System;
using System.IO;

namespace AlnoTo.Imaging;

// JPEG-arithmetischer Binaerdekoder aus ITU-T T.81, Annexe D.
internal sealed class JpegArithmeticDecoder
{
    // Der feste Wahrscheinlichkeitswert 0.5 (0x5A1D) ist Teil der QeTable.
    internal const byte FixedProbabilityIndex = 0x71;

    // Q-e, NMPS, NLPS, SWITCH
    internal static readonly (ushort Qe, byte Nmps, byte Nlps, byte Switch)[] QeTable =
    [
        (0x5A1D, 0x01, 0x01, 1),
        (0x2586, 0x02, 0x0E, 0),
        (0x1114, 0x03, 0x10, 0),
        (0x080B, 0x04, 0x12, 0),
        (0x03D8, 0x05, 0x14, 0),
        (0x01DA, 0x06, 0x17, 0),
        (0x00E5, 0x07, 0x19, 0),
        (0x006F, 0x08, 0x1C, 0),
        (0x0036, 0x09, 0x1E, 0),
        (0x001A, 0x0A, 0x21, 0),
        (0x000D, 0x0B, 0x23, 0),
        (0x0006, 0x0C, 0x09, 0),
        (0x0003, 0x0D, 0x0A, 0),
        (0x0001, 0x0D, 0x0C, 0),

        (0x5A7F, 0x0F, 0x0F, 1),
        (0x3F25, 0x10, 0x24, 0),
        (0x2CF2, 0x11, 0x26, 0),
        (0x207C, 0x12, 0x27, 0),
        (0x17B9, 0x13, 0x28, 0),
        (0x1182, 0x14, 0x2A, 0),
        (0x0CEF, 0x15, 0x2B, 0),
        (0x09A1, 0x16, 0x2D, 0),
        (0x072F, 0x17, 0x2E, 0),
        (0x055C, 0x18, 0x30, 0),
        (0x0406, 0x19, 0x31, 0),
        (0x0303, 0x1A, 0x33, 0),
        (0x0240, 0x1B, 0x34, 0),
        (0x01B1, 0x1C, 0x36, 0),
        (0x0144, 0x1D, 0x38, 0),
        (0x00F5, 0x1E, 0x39, 0),
        (0x00B7, 0x1F, 0x3B, 0),
        (0x008A, 0x20, 0x3C, 0),
        (0x0068, 0x21, 0x3E, 0),
        (0x004E, 0x22, 0x3F, 0),
        (0x003B, 0x23, 0x20, 0),
        (0x002C, 0x09, 0x21, 0),

        (0x5AE1, 0x25, 0x25, 1),
        (0x484C, 0x26, 0x40, 0),
        (0x3A0D, 0x27, 0x41, 0),
        (0x2EF1, 0x28, 0x43, 0),
        (0x261F, 0x29, 0x44, 0),
        (0x1F33, 0x2A, 0x45, 0),
        (0x19A8, 0x2B, 0x46, 0),
        (0x1518, 0x2C, 0x48, 0),
        (0x1177, 0x2D, 0x49, 0),
        (0x0E74, 0x2E, 0x4A, 0),
        (0x0BFB, 0x2F, 0x4B, 0),
        (0x09F8, 0x30, 0x4D, 0),
        (0x0861, 0x31, 0x4E, 0),
        (0x0706, 0x32, 0x4F, 0),
        (0x05CD, 0x33, 0x30, 0),
        (0x04DE, 0x34, 0x32, 0),
        (0x040F, 0x35, 0x32, 0),
        (0x0363, 0x36, 0x33, 0),
        (0x02D4, 0x37, 0x34, 0),
        (0x025C, 0x38, 0x35, 0),
        (0x01F8, 0x39, 0x36, 0),
        (0x01A4, 0x3A, 0x37, 0),
        (0x0160, 0x3B, 0x38, 0),
        (0x0125, 0x3C, 0x39, 0),
        (0x00F6, 0x3D, 0x3A, 0),
        (0x00CB, 0x3E, 0x3B, 0),
        (0x00AB, 0x3F, 0x3D, 0),
        (0x008F, 0x20, 0x3D, 0),

        (0x5B12, 0x41, 0x41, 1),
        (0x4D04, 0x42, 0x50, 0),
        (0x412C, 0x43, 0x51, 0),
        (0x37D8, 0x44, 0x52, 0),
        (0x2FE8, 0x45, 0x53, 0),
        (0x293C, 0x46, 0x54, 0),
        (0x2379, 0x47, 0x56, 0),
        (0x1EDF, 0x48, 0x57, 0),
        (0x1AA9, 0x49, 0x57, 0),
        (0x174E, 0x4A, 0x48, 0),
        (0x1424, 0x4B, 0x48, 0),
        (0x119C, 0x4C, 0x4A, 0),
        (0x0F6B, 0x4D, 0x4A, 0),
        (0x0D51, 0x4E, 0x4B, 0),
        (0x0BB6, 0x4F, 0x4D, 0),
        (0x0A40, 0x30, 0x4D, 0),

        (0x5832, 0x51, 0x50, 1),
        (0x4D1C, 0x52, 0x58, 0),
        (0x438E, 0x53, 0x59, 0),
        (0x3BDD, 0x54, 0x5A, 0),
        (0x34EE, 0x55, 0x5B, 0),
        (0x2EAE, 0x56, 0x5C, 0),
        (0x299A, 0x57, 0x5D, 0),
        (0x2516, 0x47, 0x56, 0),

        (0x5570, 0x59, 0x58, 1),
        (0x4CA9, 0x5A, 0x5F, 0),
        (0x44D9, 0x5B, 0x60, 0),
        (0x3E22, 0x5C, 0x61, 0),
        (0x3824, 0x5D, 0x63, 0),
        (0x32B4, 0x5E, 0x63, 0),
        (0x2E17, 0x56, 0x5D, 0),

        (0x56A8, 0x60, 0x5F, 1),
        (0x4F46, 0x61, 0x65, 0),
        (0x47E5, 0x62, 0x66, 0),
        (0x41CF, 0x63, 0x67, 0),
        (0x3C3D, 0x64, 0x68, 0),
        (0x375E, 0x5D, 0x63, 0),
        (0x5231, 0x66, 0x69, 0),
        (0x4C0F, 0x67, 0x6A, 0),
        (0x4639, 0x68, 0x6B, 0),
        (0x415E, 0x63, 0x67, 0),

        (0x5627, 0x6A, 0x69, 1),
        (0x50E7, 0x6B, 0x6C, 0),
        (0x4B85, 0x67, 0x6D, 0),
        (0x5597, 0x6D, 0x6E, 0),
        (0x504F, 0x6B, 0x6F, 0),

        (0x5A10, 0x6F, 0x6E, 1),
        (0x5522, 0x6D, 0x70, 0),

        (0x59EB, 0x6F, 0x70, 1),

        (0x5A1D, 113, 113, 0)];

    private readonly ReadOnlyMemory<byte> _data;
    private readonly byte[] _fixedBin = [FixedProbabilityIndex];
    private int _bp;
    private int _markerPosition = -1;
    private bool _markerHit;
    /// <summary>
    /// _c holds code bits, _a the interval width, and _ct the number of bits left before another
    /// byte must be shifted into _c.
    /// </summary>
    private uint _c, _a;
    private int _ct;

    internal JpegArithmeticDecoder(ReadOnlyMemory<byte> data, int start)
    {
        if (start >= data.Length)
            throw new InvalidDataException("Arithmetisch kodierte JPEG-Entropiedaten fehlen.");
        _data = data;
        _bp = start;
        _c = 0;
        _a = 0;
        // With _a at 0 and _ct at -16, the first DecodeBit loads two bytes: after the first one
        // _ct is -8, and after the second it reaches 0, so _a becomes 0x8000 and is then doubled
        // to 0x10000.
        _ct = -16;
    }

    internal int DecodeFixedBit() => DecodeBit(_fixedBin, 0);

    internal void Restart()
    {
        ReadOnlySpan<byte> data = _data.Span;

        int markerStart;
        // Prefer the marker position that NextByte recorded; if no marker was hit, scan from the
        // current read position.
        if (_markerHit && _markerPosition >= 0)
            markerStart = _markerPosition;
        else
        {
            markerStart = _bp;
            if (markerStart < 0)
                markerStart = 0;
        }

        // Bytes other than FF D0..FF D7 are passed over, so the marker is still found behind
        // leftover entropy bytes; reaching the end without one throws.
        for (int i = markerStart; i + 1 < data.Length; i++)
        {
            if (data[i] == 0xFF)
            {
                byte m = data[i + 1];
                if (m is >= 0xD0 and <= 0xD7)
                {
                    // Step past the marker and reset the registers as the constructor does, so the
                    // next DecodeBit loads two fresh bytes.
                    _bp = i + 2;
                    _markerHit = false;
                    _markerPosition = -1;
                    _c = 0;
                    _a = 0;
                    _ct = -16;
                    return;
                }
                continue;
            }
        }

        throw new InvalidDataException("Arithmetischer JPEG-Scan: der erwartete Neustart-Marker fehlt.");
    }

    internal int DecodeBit(byte[] stats, int index)
    {
        // Renormalize by doubling _a until it is at least 0x8000, shifting in a byte each time _ct
        // runs out.
        while (_a < 0x8000)
        {
            if (--_ct < 0)
            {
                uint next = NextByte();
                _c = (_c << 8) | next;
                _ct += 8;
                if (_ct < 0 && ++_ct == 0)
                    _a = 0x8000;
            }
            _a <<= 1;
        }

        int state = stats[index];
        (ushort qe, byte nmps, byte nlps, byte switchMps) = QeTable[state & 0b_0111_1111];
        uint qeValue = qe;
        // _a now holds the lower part of the interval. A _c value at or above it, once shifted by
        // _ct, falls in the upper part of size qe, which usually means LPS; when that upper part
        // is the larger one (_a < qe), the roles swap and MPS is returned while the state steps to
        // Nmps.
        uint a = _a - qe;
        _a = a;
        a <<= _ct;

        int bit;
        if (_c >= a)
        {
            _c -= a;
            if (_a < qeValue)
            {
                _a = qeValue;
                stats[index] = (byte)((state & 0x80) | nmps);
                bit = state >> 7;
            }
            else
            {
                _a = qeValue;
                // On an LPS the state moves to Nlps, and the stored MPS bit flips only if the
                // entry's Switch flag is set; the returned bit is the opposite of the old MPS.
                stats[index] = (byte)((state & 0x80) ^ SwitchBit((qe, nmps, nlps, switchMps)) | nlps);
                state ^= 0x80;
                bit = state >> 7;
            }
        }
        else if (_a < 0x8000)
        {
            if (_a < qeValue)
            {
                stats[index] = (byte)((state & 0x80) ^ SwitchBit((qe, nmps, nlps, switchMps)) | nlps);
                state ^= 0x80;
                bit = state >> 7;
            }
            else
            {
                stats[index] = (byte)((state & 0x80) | nmps);
                bit = state >> 7;
            }
        }
        else
        {
            bit = state >> 7;
        }

        return bit;
    }

    /// <summary>
    /// Maps the entry's Switch flag onto the top state bit so it can be XORed into the stored MPS
    /// value.
    /// </summary>
    private static int SwitchBit((ushort qe, byte nmps, byte nlps, byte switchMps) entry)
        => entry.switchMps == 0 ? 0 : 0b_1000_0000;

    // Liest das naechste Datenbyte: FF 00 ergibt FF, ein Marker beendet die
    // Entropiedaten, danach folgen nur noch Nullbytes.
    private uint NextByte()
    {
        // Once a marker or the end of the buffer has been reached, every call returns 0 without
        // reading.
        if (_markerHit)
            return 0;

        ReadOnlySpan<byte> data = _data.Span;
        if (_bp >= data.Length)
        {
            _markerHit = true;
            // The end of the buffer counts as a marker at data.Length, so a Restart that starts
            // there finds nothing and throws.
            _markerPosition = data.Length;
            return 0;
        }

        byte b = data[_bp++];
        if (b != 0xFF)
            return b;

        // Extra FF fill bytes are skipped; for FF FF D0 this leaves _bp on D0 and records the last
        // FF as the marker start.
        while (_bp < data.Length && data[_bp] == 0xFF)
            _bp++;

        if (_bp < data.Length && data[_bp] == 0)
        {
            _bp++;
            return 0xFF;
        }

        _markerHit = true;
        _markerPosition = _bp - 1;
        return 0;
    }
}
