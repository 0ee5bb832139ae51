namespace AlnoTo.Fonts;

using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

/// <summary>
/// Reads EOT (Embedded OpenType) font files and extracts the metadata
/// plus the embedded SFNT font binary data.
/// </summary>
public static class EotReader
{
    private const int MaximumEotFileSizeInBytes = 64 * 1024 * 1024;

    private const int EotMagicNumber = 0x504C;

    /// <summary>
    /// Reads an EOT font file from a byte array.
    /// </summary>
    /// <param name="bytes"> The raw bytes of the EOT file. </param>
    /// <returns> The detailed <see cref="EotFont"/> containing font metadata and raw font data. </returns>
    /// <exception cref="ArgumentNullException"> <paramref name="bytes"/> is <see langword="null"/>. </exception>
    /// <exception cref="InvalidDataException"> The EOT data is malformed. </exception>
    /// <exception cref="NotSupportedException"> The EOT data uses compressed font data. </exception>
    public static EotFont Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        // 82 bytes is the fixed header EotWriter emits; anything shorter cannot hold the fields
        // read below.
        if (bytes.Length < 82 || bytes.Length > MaximumEotFileSizeInBytes)
        {
            throw new InvalidDataException("EOT data is either too small (< 82 bytes) or exceeds the maximum supported size (64 MiB).");
        }

        try
        {
            var fileSize = ReadUInt32(bytes, 0);
            var fontDataSize = ReadUInt32(bytes, 4);

            // The declared size must cover the header and fit in the array; the later bounds
            // checks use the array length.
            if (fileSize > bytes.Length || fileSize < 82)
            {
                throw new InvalidDataException("EOT header specifies an invalid file size.");
            }

            var flags = ReadUInt32(bytes, 12);

            // Bit 0x4 marks compressed font data.
            if ((flags & 0x00000004) != 0)
            {
                throw new NotSupportedException("EOT data with compressed font data is not supported.");
            }

            var magic = ReadUInt16(bytes, 34);
            if (magic != EotMagicNumber)
            {
                throw new InvalidDataException("EOT magic number mismatch.");
            }

            var weight = (int)ReadUInt32(bytes, 28);
            // The italic flag is the byte at offset 27, and the weight is the UInt32 at offset 28.
            var italic = bytes[27] != 0;

            var offset = 82;
            var familyName = ReadNameString(bytes, ref offset);
            var subfamilyName = ReadNameString(bytes, ref offset);
            var versionName = ReadNameString(bytes, ref offset);
            var fullName = ReadNameString(bytes, ref offset);

            if (offset + 2 > bytes.Length)
            {
                throw new InvalidDataException("EOT data truncated: missing root name record.");
            }

            // The root name content is skipped unread.
            var rootNameLength = ReadUInt16(bytes, offset);
            offset += 2 + rootNameLength;

            // int + uint is evaluated as long, so a huge declared size cannot wrap past the check.
            // Empty font data is rejected, as in EotWriter.
            if (offset + fontDataSize > bytes.Length || fontDataSize == 0)
            {
                throw new InvalidDataException("EOT data truncated: font data is shorter than declared by the header.");
            }

            var fontData = new byte[fontDataSize];
            Array.Copy(bytes, offset, fontData, 0, fontDataSize);

            return new EotFont(fontData, familyName, subfamilyName, fullName, versionName, italic, weight);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException or DecoderFallbackException)
        {
            throw new InvalidDataException("Failed to parse EOT data.", ex);
        }
    }

    private static uint ReadUInt32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));

    private static ushort ReadUInt16(byte[] data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));

    private static string ReadNameString(byte[] data, ref int offset)
    {
        if (offset + 2 > data.Length)
        {
            throw new InvalidDataException("EOT name block truncated.");
        }

        var byteLength = ReadUInt16(data, offset);
        offset += 2;

        // The two padding bytes after the string must also be present.
        if (offset + byteLength + 2 > data.Length)
        {
            throw new InvalidDataException("EOT name block truncated.");
        }

        var result = Encoding.Unicode.GetString(data, offset, byteLength);
        offset += byteLength;
        offset += 2;
        return result;
    }
}
