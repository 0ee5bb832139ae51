/*
 * Serializes an IppMessage into a MemoryStream in wire order: the version bytes, then the 16-bit
 * code and 32-bit request id in big-endian, then each group's delimiter byte followed by a tag,
 * name and value for every attribute value, and finally the end-of-attributes byte and the raw
 * data. This layout matches what IppReader.Read parses back.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Ipp;

/// <summary>
/// Schreibt eine IPP-Nachricht in ihre Binaerform: Kopf, Attributgruppen mit Folgewerten und
/// die anhaengenden Daten.
/// </summary>
public static class IppWriter
{
    /// <summary>Serialisiert eine IPP-Nachricht samt Kopf, Attributgruppen und anhängenden Daten.</summary>
    public static byte[] Write(IppMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        using var stream = new MemoryStream();
        stream.WriteByte((byte)message.VersionMajor);
        stream.WriteByte((byte)message.VersionMinor);
        WriteUInt16(stream, message.Code);
        WriteInt32(stream, message.RequestId);
        foreach (var group in message.Groups)
        {
            // A group without attributes still writes its delimiter byte.
            stream.WriteByte((byte)group.Tag);
            foreach (var attribute in group.Attributes)
            {
                var name = Encoding.UTF8.GetBytes(attribute.Name);
                for (var i = 0; i < attribute.Values.Count; i++)
                {
                    // Der erste Wert traegt den Namen, jeder weitere den leeren Namen; die Kennung gilt je Wert.
                    stream.WriteByte((byte)attribute.TagAt(i));
                    // The zero-length name is what IppReader uses to append a value to the
                    // preceding attribute.
                    WriteLengthPrefixed(stream, i == 0 ? name : [], "Name");
                    WriteLengthPrefixed(stream, attribute.Values[i], "Wert");
                }
            }
        }

        stream.WriteByte((byte)IppDelimiterTag.EndOfAttributes);
        if (!message.Data.IsEmpty)
        {
            stream.Write(message.Data.Span);
        }

        return stream.ToArray();
    }

    private static void WriteLengthPrefixed(Stream target, byte[] bytes, string what)
    {
        // The prefix is 16 bits, so the limit is 65535 bytes; an oversized name or value throws
        // after earlier bytes have already gone into the discarded stream.
        if (bytes.Length > ushort.MaxValue)
        {
            throw new ArgumentException($"Ein {what} von {bytes.Length} Byte passt nicht in die 2-Byte-Laenge.", nameof(bytes));
        }

        WriteUInt16(target, (ushort)bytes.Length);
        target.Write(bytes);
    }

    private static void WriteUInt16(Stream target, ushort value)
    {
        Span<byte> raw = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(raw, value);
        target.Write(raw);
    }

    private static void WriteInt32(Stream target, int value)
    {
        Span<byte> raw = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(raw, value);
        target.Write(raw);
    }
}
