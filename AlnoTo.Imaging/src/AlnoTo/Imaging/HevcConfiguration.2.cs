/*
 * Parses an hvcC configuration record: takes the length-field size and array count from the fixed
 * 23-byte header, then walks each array, copying its 16-bit-length-prefixed units into VPS, SPS or
 * PPS lists by array type. Any truncated header, length or unit throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Entnimmt die Parameter-Saetze (VPS/SPS/PPS) aus einem HEVCDecoderConfigurationRecord.
/// </summary>
/// <param name="VideoParameterSets">Video Parameter Sets</param>
/// <param name="SequenceParameterSets">Sequence Parameter Sets</param>
/// <param name="PictureParameterSets">Picture Parameter Sets</param>
/// <param name="NalLengthSize">Laenge der Laengenfelder in Bytes</param>
public sealed record HevcConfiguration(
    IReadOnlyList<byte[]> VideoParameterSets, IReadOnlyList<byte[]> SequenceParameterSets,
    IReadOnlyList<byte[]> PictureParameterSets, int NalLengthSize)
{
    public static HevcConfiguration Parse(ReadOnlySpan<byte> hvcC)
    {
        if (hvcC.Length < 23) { throw new InvalidDataException("hvcC: zu kurz."); }
        // Only the low two bits count, plus one, so 0xFF gives 4 and 0xFC gives 1.
        int lengthSize = (hvcC[21] & 0x03) + 1;
        byte arrays = hvcC[22];
        var vps = new List<byte[]>();
        var sps = new List<byte[]>();
        var pps = new List<byte[]>();
        int pos = 23;
        for (int a = 0; a < arrays; a++)
        {
            if (pos + 3 > hvcC.Length) { throw new InvalidDataException("hvcC: NAL-Array-Kopf abgeschnitten."); }
            // The low six bits of each array's first byte give the NAL unit type shared by all its
            // units.
            int type = hvcC[pos] & 0x3F;
            // Unit count, big-endian: bytes 00 02 give 2.
            int count = (hvcC[pos + 1] << 8) | hvcC[pos + 2];
            pos += 3;
            for (int u = 0; u < count; u++)
            {
                if (pos + 2 > hvcC.Length) { throw new InvalidDataException("hvcC: NAL-Laenge abgeschnitten."); }
                int length = (hvcC[pos] << 8) | hvcC[pos + 1];
                pos += 2;
                if (length < 0 || pos + length > hvcC.Length) { throw new InvalidDataException("hvcC: NAL-Einheit abgeschnitten."); }
                // ToArray copies, so the record keeps no reference to the caller's span.
                byte[] unit = hvcC.Slice(pos, length).ToArray();
                pos += length;
                // Units of any other type are still stepped over but dropped.
                switch (type)
                {
                    case 32: vps.Add(unit); break;
                    case 33: sps.Add(unit); break;
                    case 34: pps.Add(unit); break;
                }
            }
        }
        return new HevcConfiguration(vps, sps, pps, lengthSize);
    }
}
