/*
 * Serializes an IppMessage into the RFC 8010 binary form in one pass over a MemoryStream. It
 * writes the 8-byte big-endian header, then each group's delimiter tag and attributes in order,
 * then the 0x03 end tag and any document bytes. Every value becomes its own tag, name and value
 * triple, which matches the layout IppReader parses.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace AlnoTo.Ipp;

/// <summary>
/// Encodes an <see cref="IppMessage"/> per RFC 8010 §3.1 — version, operation/status code, 32-bit
/// request id, attribute groups in message order, end-of-attributes (0x03), optional raw document
/// data.
/// </summary>
public static class IppWriter
{
    /// <summary>Encodes to a fresh byte buffer.</summary>
    public static byte[] Write(IppMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        using MemoryStream ms = new();
        ms.WriteByte((byte)message.VersionMajor);
        ms.WriteByte((byte)message.VersionMinor);
        WriteUInt16(ms, message.Code);
        WriteInt32(ms, message.RequestId);

        foreach (IppAttributeGroup group in message.Groups)
        {
            ms.WriteByte((byte)group.Tag);
            foreach (IppAttribute attribute in group.Attributes)
            {
                byte[] nameBytes = Encoding.UTF8.GetBytes(attribute.Name);
                for (int v = 0; v < attribute.Values.Count; v++)
                {
                    // TagAt gives the per-value tag for Tagged or collection attributes, and the
                    // attribute's single Tag otherwise.
                    ms.WriteByte((byte)attribute.TagAt(v));
                    // Only the first value carries the name. Later values get a zero-length name,
                    // which IppReader reads as a 1setOf continuation, so three keywords write the
                    // name once and two empty names.
                    WriteLengthPrefixed(ms, v == 0 ? nameBytes : [], "name");
                    WriteLengthPrefixed(ms, attribute.Values[v], "value");
                }
            }
        }

        // end-of-attributes-tag
        ms.WriteByte(0x03);
        // The document bytes follow the end tag without framing, and the reader returns everything
        // after 0x03 as Data.
        if (!message.Data.IsEmpty)
        {
            ms.Write(message.Data.Span);
        }
        return ms.ToArray();
    }

    private static void WriteLengthPrefixed(Stream stream, byte[] value, string fieldName)
    {
        // Wire lengths are uint16, so anything over 65535 bytes throws instead of writing a
        // wrapped length.
        if (value.Length > ushort.MaxValue)
        {
            throw new ArgumentException($"Attribute {fieldName} length {value.Length} exceeds uint16 cap.", nameof(value));
        }
        WriteUInt16(stream, (ushort)value.Length);
        stream.Write(value);
    }

    private static void WriteUInt16(Stream stream, ushort value)
    {
        Span<byte> buf = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(buf, value);
        stream.Write(buf);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buf, value);
        stream.Write(buf);
    }
}
