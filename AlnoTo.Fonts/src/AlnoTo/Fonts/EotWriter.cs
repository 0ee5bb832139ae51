namespace AlnoTo.Fonts;

using System;
using System.Buffers.Binary;
using System.Text;

/// <summary>
/// Writes <see cref="EotFont"/> instances to EOT (Embedded OpenType) file format.
/// </summary>
/// <remarks>
/// The EOT format embeds OpenType/CFF or TrueType font data behind an 82-byte header
/// followed by name records (family name, subfamily, version, full name) used by
/// versions of Internet Explorer and other legacy browsers.
/// </remarks>
public static class EotWriter
{
    private const int EOT_MAGIC = 0x504C;

    /// <summary>
    /// Writes an <see cref="EotFont"/> to a byte array in the standard EOT binary format.
    /// </summary>
    /// <param name="font"> The font to write. </param>
    /// <returns> The EOT file bytes. </returns>
    /// <exception cref="ArgumentNullException"> <paramref name="font"/> is <see langword="null"/>. </exception>
    /// <exception cref="ArgumentException"> The font data is empty. </exception>
    public static byte[] Write(EotFont font)
    {
        ArgumentNullException.ThrowIfNull(font);

        if (font.FontData is null || font.FontData.Length == 0)
        {
            throw new ArgumentException("Font data must not be null or empty.", nameof(font));
        }

        var fontData = font.FontData;
        var familyName = ToUTF16LE(font.FamilyName);
        var subfamilyName = ToUTF16LE(font.SubfamilyName);
        var versionName = ToUTF16LE(font.VersionName ?? "Version 1.00");
        var fullName = ToUTF16LE(font.FullName ?? (font.FamilyName + " " + font.SubfamilyName).Trim());

        // Each name record takes 2 length bytes, its UTF-16 bytes and 2 padding bytes, plus 2 for
        // the trailing empty root name. For example, four 10-byte names give 4 × 14 + 2 = 58.
        var nameBlockSize = 4 + familyName.Length + 2 + 2 + subfamilyName.Length + 2 + 2 + versionName.Length + 2 + 2 + fullName.Length + 2;
        var headerSize = 82 + nameBlockSize;
        var totalSize = headerSize + fontData.Length;

        var buffer = new byte[totalSize];
        var offset = 0;

        ref var bufferRef = ref buffer;
        // offsetRef aliases offset, so the direct byte writes and the helper calls advance one
        // shared write position.
        ref var offsetRef = ref offset;

        // Flags stay zero, so the data is marked uncompressed, which EotReader requires.
        WriteUInt32(ref bufferRef, ref offsetRef, (uint)totalSize);
        WriteUInt32(ref bufferRef, ref offsetRef, (uint)fontData.Length);
        WriteUInt32(ref bufferRef, ref offsetRef, 0x00020001);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);

        // Header offsets 16–25 are left zero.
        for (var i = 0; i < 10; i++)
        {
            buffer[offset++] = 0;
        }

        buffer[offset++] = 1;
        buffer[offset++] = (byte)(font.Italic ? 1 : 0);

        // Weight is forced into 1–999; for example, 0 becomes 1 and 1200 becomes 999.
        var weight = Math.Clamp(font.Weight, 1, 999);
        WriteUInt32(ref bufferRef, ref offsetRef, (uint)weight);
        WriteUInt16(ref bufferRef, ref offsetRef, 0);
        // The magic lands at offset 34, where EotReader checks it.
        WriteUInt16(ref bufferRef, ref offsetRef, EOT_MAGIC);

        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        WriteUInt32(ref bufferRef, ref offsetRef, 0);
        // These eleven zero UInt32s and one UInt16 bring the header to exactly 82 bytes, which is
        // where EotReader starts reading names.
        WriteUInt16(ref bufferRef, ref offsetRef, 0);

        WriteNameBlock(ref bufferRef, ref offsetRef, familyName);
        WriteNameBlock(ref bufferRef, ref offsetRef, subfamilyName);
        WriteNameBlock(ref bufferRef, ref offsetRef, versionName);
        WriteNameBlock(ref bufferRef, ref offsetRef, fullName);
        // This is a zero-length root name record; EotReader reads its length and skips it.
        WriteUInt16(ref bufferRef, ref offsetRef, 0);

        WriteBytes(ref bufferRef, ref offsetRef, fontData);

        return buffer;
    }

    private static byte[] ToUTF16LE(string text)
    {
        // A null name is written as a zero-length record.
        return Encoding.Unicode.GetBytes(text ?? string.Empty);
    }

    private static void WriteUInt32(ref byte[] buffer, ref int offset, uint value)
    {
        const int UInt32ByteSize = 4;

        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), value);
        offset += UInt32ByteSize;
    }

    private static void WriteUInt16(ref byte[] buffer, ref int offset, ushort value)
    {
        const int UInt16ByteSize = 2;

        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), value);
        offset += UInt16ByteSize;
    }

    private static void WriteBytes(ref byte[] buffer, ref int offset, byte[] data)
    {
        data.AsSpan().CopyTo(buffer.AsSpan(offset));
        offset += data.Length;
    }

    private static void WriteNameBlock(ref byte[] buffer, ref int offset, byte[] utf16Data)
    {
        // The length is in bytes, not characters: "Bold" is stored as 8.
        WriteUInt16(ref buffer, ref offset, (ushort)utf16Data.Length);
        WriteBytes(ref buffer, ref offset, utf16Data);
        WriteUInt16(ref buffer, ref offset, 0);
    }
}
