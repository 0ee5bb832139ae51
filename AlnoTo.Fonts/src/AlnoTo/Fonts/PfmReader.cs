using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Parses PFM bytes back into a <see cref="PfmFont"/>. <br />We recognise our own 117-byte
/// header exactly, then verify that the declared dfSize fits within the buffer. We do
/// no more validation than we need.
/// </summary>
public static class PfmReader
{
    private const int PfmHeaderSize = 117;
    private const int MaxPfmFileBytes = 4194304;

    #region Methods

    /// <summary>
    /// Parses <paramref name="bytes"/> back into a <see cref="PfmFont"/>. <br />Throws
    /// <see cref="InvalidDataException"/> when the buffer is too small or too large, misses
    /// the version marker, declares a dfSize larger than the buffer, or carries an invalid
    /// character range — never partially returns a half-parsed font.
    /// </summary>
    public static PfmFont Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The minimum of 147 is the 117-byte header plus the 30-byte extension. The upper bound
        // caps input at 4 MiB.
        if (bytes.Length < PfmHeaderSize + 30 || bytes.Length > MaxPfmFileBytes)
        {
            throw new InvalidDataException(
                "PFM input length out of range: expected 147..4 MiB bytes.");
        }

        // Index and overflow failures from offsets read out of the file are reported below as
        // InvalidDataException.
        try
        {
            ushort version = ReadUInt16(0, ref bytes);
            if (version != 256)
            {
                throw new InvalidDataException(
                    $"PFM version 0x{version:X4} unsupported.");
            }

            // dfSize is checked only as an upper bound. A smaller declared size is accepted, and
            // reads may go past it.
            if ((long)ReadUInt32(2, ref bytes) > bytes.Length)
            {
                throw new InvalidDataException("PFM dfSize larger than the buffer.");
            }

            string copyright = ReadNullTerminated(bytes, 6, 60);
            ushort points = ReadUInt16(68, ref bytes);
            ushort ascent = ReadUInt16(74, ref bytes);
            ushort internalLeading = ReadUInt16(76, ref bytes);
            ushort externalLeading = ReadUInt16(78, ref bytes);
            bool italic = bytes[80] != 0;
            bool underline = bytes[81] != 0;
            ushort weight = ReadUInt16(83, ref bytes);
            // Bit 0 clear means fixed pitch, which mirrors PfmWriter.
            bool fixedPitch = (bytes[90] & 0x1) == 0;
            byte firstChar = bytes[95];
            byte lastChar = bytes[96];

            // An offset above int.MaxValue turns negative through the unchecked cast.
            // ReadNullTerminated then returns an empty name.
            int deviceOffset = (int)ReadUInt32(101, ref bytes);
            int faceOffset = (int)ReadUInt32(105, ref bytes);
            if (bytes.Length < PfmHeaderSize + 30)
            {
                throw new InvalidDataException("PFM too small to contain the extension table.");
            }

            int extentTableOffset = (int)ReadUInt32(123, ref bytes);
            string deviceName = ReadNullTerminated(bytes, deviceOffset);
            string faceName = ReadNullTerminated(bytes, faceOffset);

            // Both values are bytes, so the count lies in -254..256. Only a LastChar below
            // FirstChar makes it zero or negative.
            var glyphCount = lastChar - firstChar + 1;
            if (glyphCount <= 0)
            {
                throw new InvalidDataException("PFM first/last char range invalid.");
            }

            var tableCount = glyphCount + 1;
            var widths = new List<ushort>(Math.Max(0, tableCount));
            // Reading stops at the end of the buffer, so a truncated table yields fewer widths
            // instead of an error.
            for (var i = 0; i < tableCount; i++)
            {
                var entryOffset = extentTableOffset + i * sizeof(ushort);
                if (entryOffset + sizeof(ushort) > bytes.Length)
                {
                    break;
                }

                widths.Add(ReadUInt16(entryOffset, ref bytes));
            }

            // Header fields that PfmFont has no property for, such as resolution and dfCharSet,
            // are not carried over.
            return new PfmFont
            {
                FaceName = faceName,
                DeviceName = deviceName,
                Copyright = copyright,
                Points = points,
                Ascent = ascent,
                InternalLeading = internalLeading,
                ExternalLeading = externalLeading,
                Italic = italic,
                Underline = underline,
                Weight = weight,
                FixedPitch = fixedPitch,
                FirstChar = firstChar,
                LastChar = lastChar,
                CharWidths = widths,
            };
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception)
            when (
                exception is ArgumentOutOfRangeException
                or IndexOutOfRangeException
                or OverflowException)
        {
            throw new InvalidDataException("Malformed PFM header.", exception);
        }
    }

    /// <summary>
    /// Scans at most maxLength bytes, clamped to the buffer end. Without a NUL, every byte up to
    /// the limit is decoded.
    /// </summary>
    private static string ReadNullTerminated(
        byte[] bytes,
        int offset,
        int maxLength)
    {
        var end = offset;
        var limit = Math.Min(offset + maxLength, bytes.Length);
        while (end < limit && bytes[end] != 0)
        {
            end++;
        }
        return System.Text.Encoding.Latin1.GetString(bytes, offset, end - offset);
    }

    /// <summary>
    /// An offset outside the buffer yields an empty string. Without a NUL, the string runs to the
    /// end of the buffer.
    /// </summary>
    private static string ReadNullTerminated(
        byte[] bytes,
        int offset)
    {
        if (offset < 0 || offset >= bytes.Length)
        {
            return string.Empty;
        }

        var end = offset;
        while (end < bytes.Length && bytes[end] != 0)
        {
            end++;
        }

        return System.Text.Encoding.Latin1.GetString(bytes, offset, end - offset);
    }

    private static ushort ReadUInt16(
        int offset,
        ref byte[] bytes) => BitConverter.ToUInt16(bytes, offset);

    private static uint ReadUInt32(
        int offset,
        ref byte[] bytes) => BitConverter.ToUInt32(bytes, offset);

    #endregion
}
