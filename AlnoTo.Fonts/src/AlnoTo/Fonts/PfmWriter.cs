using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// Serialises a <see cref="PfmFont"/> metric set into the PFM (Printer Font Metrics) layout:
/// a 117-byte <c>PFMHEADER</c> and a 30-byte <c>PFMEXTENSION</c>, followed by the
/// device-name, face-name and per-character extent table (multi-byte little-endian fields
/// throughout). Face and device names are NUL-terminated ISO-8859-1 (Latin-1) strings.
/// </summary>
public static class PfmWriter
{
    private const int PfmHeaderSize = 117;
    private const int PfmExtensionSize = 30;

    #region Methods

    /// <summary>
    /// Serialises <paramref name="font"/> into PFM bytes. The extent table holds one entry
    /// for each character of <c>[FirstChar, LastChar]</c> plus one trailing entry; missing
    /// entries are zero-filled and surplus ones are dropped.
    /// </summary>
    public static byte[] Write(PfmFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (font.LastChar < font.FirstChar)
        {
            throw new ArgumentException("LastChar must be >= FirstChar.", nameof(font));
        }

        // There is one entry per character plus one trailing entry. For example, 32..255 gives 224
        // + 1 = 225 entries.
        int expectedCount = font.LastChar - font.FirstChar + 1 + 1;
        // A list of the right length is written as is. Any other length is copied into a new
        // zero-padded or truncated array.
        IReadOnlyList<ushort> table =
            font.CharWidths.Count == expectedCount
                ? font.CharWidths
                : Pad(font.CharWidths, expectedCount);

        // The NUL is appended before encoding, so the terminator is included in the length that
        // places the next string.
        byte[] deviceBytes = System.Text.Encoding.Latin1.GetBytes(font.DeviceName + '\0');
        byte[] faceBytes = System.Text.Encoding.Latin1.GetBytes(font.FaceName + '\0');

        // The device name starts right after header and extension, at byte 147. The face name and
        // then the extent table follow it back to back. For example, "Wellavik\0" is 8 bytes, so
        // the face name starts at 155.
        int deviceOffset = PfmHeaderSize + PfmExtensionSize;
        int faceOffset = deviceOffset + deviceBytes.Length;
        int extentTableOffset = faceOffset + faceBytes.Length;
        // With 225 entries, the table adds 450 bytes to the end of the file.
        int totalSize = extentTableOffset + table.Count * sizeof(ushort);

        byte[] buffer = new byte[totalSize];
        WriteUInt16(0, 256, ref buffer); // dfVersion
        WriteInt32(2, totalSize, ref buffer);           // dfSize

        // Copyright notice, at most 59 bytes plus a NUL terminator.
        string copyright =
            font.Copyright.Length > 59
                ? font.Copyright[..59]
                : font.Copyright;
        System.Text.Encoding.Latin1.GetBytes(copyright).CopyTo(buffer, 6);

        WriteUInt16(66, 0, ref buffer);                // dfType
        WriteUInt16(68, (int)font.Points, ref buffer); // dfPoints
        WriteUInt16(70, 300, ref buffer); // dfVertRes
        WriteUInt16(72, 300, ref buffer); // dfHorizRes
        WriteUInt16(74, font.Ascent, ref buffer);      // dfAscent
        WriteUInt16(76, font.InternalLeading, ref buffer);
        WriteUInt16(78, font.ExternalLeading, ref buffer);
        buffer[80] = (byte)(font.Italic ? 1 : 0);     // dfItalic
        buffer[81] = (byte)(font.Underline ? 1 : 0);  // dfUnderline
        buffer[82] = 0;                                // dfStrikeOut
        WriteUInt16(83, font.Weight, ref buffer);      // dfWeight
        buffer[85] = 0;                                // dfCharSet (Windows ANSI)
        WriteUInt16(86, 0, ref buffer);   // dfPixWidth
        // The int sum passes through the ushort cast in WriteUInt16, so only its low 16 bits are
        // stored.
        WriteUInt16(88, font.Ascent + font.InternalLeading, ref buffer); // dfPixHeight
        // Fixed pitch leaves bit 0 clear. PfmReader maps a clear bit 0 back to FixedPitch.
        buffer[90] = (byte)(font.FixedPitch ? 0 : 1);  // dfPitchAndFamily (bit 0 set for proportional spacing)

        // The mean and the largest entry, each including the trailing one, are written as the
        // average and maximum width.
        int maxWidth = table.Count > 0 ? table.Max() : 0;
        WriteUInt16(91, table.Count > 0 ? (int)Math.Round(table.Average(w => (int)w)) : 0, ref buffer); // dfAvgWidth
        WriteUInt16(93, maxWidth, ref buffer);         // dfMaxWidth (max advance width)

        buffer[95] = font.FirstChar;                   // dfFirstChar
        buffer[96] = font.LastChar;                    // dfLastChar
        buffer[97] = 0;                                // dfDefaultChar
        // The space character is stored relative to the first character, so the range 32..255
        // stores 0; a range that starts above the space stores 0 as well.
        buffer[98] = (byte)Math.Max(0, ' ' - font.FirstChar); // dfBreakChar

        WriteUInt16(99, 0, ref buffer);                 // dfWidthBytes

        // dfDevice, dfFace, dfBitsPointer, dfBitsOffset.
        WriteInt32(101, deviceOffset, ref buffer);
        WriteInt32(105, faceOffset, ref buffer);
        WriteInt32(109, 0, ref buffer); // dfBitsPointer
        WriteInt32(113, 0, ref buffer); // dfBitsOffset

        // PFMEXTENSION
        WriteUInt16(117, PfmExtensionSize, ref buffer);                   // dfSizeFields
        WriteInt32(119, 0, ref buffer);                                   // dfExtMetricsOffset
        WriteInt32(123, extentTableOffset, ref buffer);                   // dfExtentTable
        WriteInt32(127, 0, ref buffer);                                   // dfOriginTable
        WriteInt32(131, 0, ref buffer);                                   // dfPairKernTable
        WriteInt32(135, 0, ref buffer);                                   // dfTrackKernTable
        // This points at the same device-name string as dfDevice.
        WriteInt32(139, deviceOffset, ref buffer); // dfDriverInfo
        WriteInt32(143, 0, ref buffer);                                   // dfReserved

        deviceBytes.CopyTo(buffer, deviceOffset);
        faceBytes.CopyTo(buffer, faceOffset);

        // The extent table is the last block, with two bytes per entry in table order.
        int cursor = extentTableOffset;
        foreach (ushort width in table)
        {
            WriteUInt16(cursor, width, ref buffer);
            cursor += sizeof(ushort);
        }

        return buffer;
    }

    /// <summary>
    /// Truncates or zero-pads <paramref name="source"/> to exactly <paramref name="targetCount"/>
    /// entries in a new array.
    /// </summary>
    private static IReadOnlyList<ushort> Pad(
        IReadOnlyList<ushort> source,
        int targetCount)
    {
        ushort[] padded = new ushort[targetCount];
        for (
            int i = 0;
            i < targetCount;
            i++)
        {
            // Entries beyond the source are zero. Source entries beyond targetCount are dropped.
            padded[i] = i < source.Count ? source[i] : (ushort)0;
        }
        return padded;
    }

    /// <summary>
    /// Writes a 16-bit little-endian PFM integer field at <paramref name="offset"/>.
    /// </summary>
    private static void WriteUInt16(
        int offset,
        int value,
        ref byte[] buffer)
    {
        // The cast keeps the low 16 bits, so for example 70000 is written as 4464.
        BitConverter.GetBytes((ushort)value).CopyTo(buffer, offset);
    }

    /// <summary>
    /// Writes a 32-bit little-endian PFM integer field at <paramref name="offset"/>.
    /// </summary>
    private static void WriteInt32(
        int offset,
        long value,
        ref byte[] buffer)
    {
        // The cast keeps the low 32 bits of the long value.
        BitConverter.GetBytes((uint)value).CopyTo(buffer, offset);
    }

    #endregion
}
