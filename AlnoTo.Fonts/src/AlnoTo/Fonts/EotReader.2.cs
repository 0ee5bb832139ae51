using System;
using System.IO;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Read-only parser for Microsoft Embedded OpenType (<c>.eot</c>).
/// </summary>
/// <remarks>
/// This reader is provided for recognition, inspection, and faithful re-export only.
/// It does not decode MicroType Express nor does it recompress, synthesize, subset,
/// or repair Embedded OpenType data.  MicroType Express streams are rejected explicitly.
/// </remarks>
public static class EotReader
{
    private const int MaxSize = 64 * 1024 * 1024;

    /// <summary>
    /// Parses an EOT file and returns a read-only model.
    /// </summary>
    /// <param name="bytes">The complete EOT file.</param>
    /// <returns>Immutable EOT content.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="bytes" /> is null.</exception>
    /// <exception cref="InvalidDataException">The input is malformed or missing mandatory EOT header fields.</exception>
    /// <exception cref="NotSupportedException">The EOT payload is MicroType Express compressed and therefore not usable here.</exception>
    public static EotFont Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The name fields start at byte 82, so shorter input cannot hold the fixed header. The 64
        // MiB cap keeps every offset, and the later cast of FontDataSize to int, inside int range.
        if (bytes.Length is < 82 or > MaxSize)
        {
            throw new InvalidDataException("EOT-Datei zu kurz oder zu gross.");
        }

        int position;
        try
        {
            var eotSize = ReadUInt32(0);
            var fontDataSize = ReadUInt32(4);
            // EOTSize must lie between the fixed header size and the number of bytes actually
            // supplied.
            if (eotSize > bytes.Length || eotSize < 82)
            {
                throw new InvalidDataException("EOTSize unplausibel.");
            }

            var flags = ReadUInt32(12);
            // Flag bit 0x4 marks a MicroType Express payload. This check runs before the
            // magic-number check, so such files always raise NotSupportedException rather than
            // InvalidDataException.
            if ((flags & 0x00000004) != 0)
            {
                throw new NotSupportedException("MicroType-Express-komprimierte EOT wird nicht unterstuetzt.");
            }

            if (ReadUInt16(34) != 0x504C)
            {
                throw new InvalidDataException("Magische Zahl 0x504C nicht gefunden.");
            }

            var charset = (int)ReadUInt32(28);
            var italic = bytes[27] != 0;
            // The four name fields follow in a fixed order: family, style, version, full name.
            // Each advances position.
            position = 82;
            var familyName = ReadString();
            var styleName = ReadString();
            var versionName = ReadString();
            var fullName = ReadString();
            if (position + 2 > bytes.Length)
            {
                throw new InvalidDataException("RootStringSize ausserhalb der Datei.");
            }

            var rootStringSize = ReadUInt16(position);
            // The root string is skipped without being decoded. Its bounds are covered by the
            // FontData check that follows.
            position += 2 + rootStringSize;
            // An empty payload is rejected. Because FontDataSize cannot exceed bytes.Length, which
            // is capped at MaxSize, the int cast below cannot overflow.
            if (position + fontDataSize > bytes.Length || fontDataSize == 0)
            {
                throw new InvalidDataException("FontData ausserhalb der Datei.");
            }

            var data = new byte[(int)fontDataSize];
            Array.Copy(bytes, position, data, 0, fontDataSize);
            return new EotFont(data, familyName, styleName, fullName, versionName, italic, charset);
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException or DecoderFallbackException)
        {
            throw new InvalidDataException("EOT-Bytes nicht lesbar.", exception);
        }

        uint ReadUInt32(int off) => BitConverter.ToUInt32(bytes, off);
        ushort ReadUInt16(int off) => BitConverter.ToUInt16(bytes, off);
        string ReadString()
        {
            if (position + 2 > bytes.Length)
            {
                throw new InvalidDataException("Name-Feld ausserhalb der Datei.");
            }

            // The size is counted in bytes of UTF-16LE, not in characters. A size of 10 gives 5
            // characters and advances position by 2 + 10 + 2 = 14.
            var length = ReadUInt16(position);
            position += 2;
            if (position + length + 2 > bytes.Length)
            {
                throw new InvalidDataException("Name-Feld ausserhalb der Datei.");
            }

            var value = Encoding.Unicode.GetString(bytes, position, length);
            position += length;
            // Skips the two-byte padding word that follows each name; the bounds check above
            // already covered it.
            position += 2;
            return value;
        }
    }
}
