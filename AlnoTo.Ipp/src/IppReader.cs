using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Ipp;

/// <summary>
/// Decodes an IPP 1.1/2.0 binary message per RFC 8010 §3.1. The reader stops at the end-of-attributes tag (0x03)
/// and reads collection member attributes generically as additional values of the preceding attribute.
///
/// The transport boundary catches <see cref="IppProtocolException"/> and replies with badRequest. All
/// failure modes (truncated message, unknown tag, oversized length, etc.) raise this exception.
/// </summary>
public static class IppReader
{
    /// <summary>Hard cap on message bytes we'll accept. Prevents DoS via runaway length fields.</summary>
    public const int MaxMessageBytes = 4 * 1024 * 1024;
    /// <summary>Hard cap on total attributes per message.</summary>
    public const int MaxAttributes = 4096;
    /// <summary>Hard cap on values per single attribute (1setOf member count).</summary>
    public const int MaxValuesPerAttribute = 1024;
    private const int HeaderSize = 8;

    /// <summary>Decodes the IPP envelope plus everything up to the end-of-attributes tag. Any trailing bytes are exposed via <see cref="IppMessage.Data"/>.</summary>
    public static IppMessage Read(ReadOnlyMemory<byte> data)
    {
        // Size is checked before any parsing. This also keeps pos + length below int overflow
        // further down: at most 4 MiB + 65535.
        if (data.Length > MaxMessageBytes)
        {
            throw new IppProtocolException($"IPP message exceeds {MaxMessageBytes} bytes.");
        }

        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < HeaderSize)
        {
            throw new IppProtocolException("IPP message is shorter than the 8-byte header.");
        }

        byte major = span[0];
        byte minor = span[1];
        ushort code = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(2, 2));
        int requestId = BinaryPrimitives.ReadInt32BigEndian(span.Slice(4, 4));
        // Direction is inferred from the code: a value that matches a defined IppOperation is
        // taken as a request, and anything else as a response.
        bool isResponse = !Enum.IsDefined((IppOperation)code);

        List<IppAttributeGroup> groups = [];
        int pos = HeaderSize;
        IppAttributeGroup? currentGroup = null;
        IppAttribute? current = null;
        // Holds every (tag, value) pair of the attribute being read, so that a continuation can
        // rebuild it with per-value tags.
        List<(IppValueTag, byte[])> values = [];
        int attributeCount = 0;

        while (true)
        {
            if (pos >= span.Length)
            {
                throw new IppProtocolException("IPP message ended without end-of-attributes tag.");
            }

            // pos moves past the tag byte before any check, so the name length is read right after
            // it.
            byte tag = span[pos++];
            // end-of-attributes-tag
            if (tag == 0x03)
            {
                break;
            }

            // delimiter tags occupy 0x00-0x0F; value tags start at 0x10
            if (tag < 0x10)
            {
                // A tag in the delimiter range that no IppDelimiterTag member names is rejected,
                // not skipped.
                if (!Enum.IsDefined((IppDelimiterTag)tag))
                {
                    throw new IppProtocolException($"Unknown IPP delimiter tag 0x{tag:X2}.");
                }

                currentGroup = new IppAttributeGroup((IppDelimiterTag)tag);
                groups.Add(currentGroup);
                // Starting a group resets the current attribute. A continuation right after a
                // delimiter therefore throws instead of joining an attribute in the previous
                // group.
                current = null;
                values.Clear();
                continue;
            }

            if (currentGroup is null)
            {
                throw new IppProtocolException("Attribute encountered before any group delimiter tag.");
            }

            // Name and value are read for every attribute entry, including continuations, whose
            // name is simply empty.
            byte[] nameBytes = ReadLengthPrefixed(span, ref pos, "name");
            byte[] valueBytes = ReadLengthPrefixed(span, ref pos, "value");

            if (nameBytes.Length == 0)
            {
                // Additional value of a 1setOf attribute — a zero-length
                // name always means "continue the previous attribute" (RFC 8010 §3.1.5).
                if (current is null)
                {
                    throw new IppProtocolException("1setOf continuation encountered without a preceding attribute.");
                }
                // Checked before adding, so an attribute ends with at most MaxValuesPerAttribute
                // values.
                if (current.Values.Count >= MaxValuesPerAttribute)
                {
                    throw new IppProtocolException($"Attribute exceeds the {MaxValuesPerAttribute}-value cap.");
                }
                values.Add(((IppValueTag)tag, valueBytes));
                // Rebuilds the attribute from all values gathered so far, replacing the earlier
                // instance. The value cap bounds the repeated copying.
                current = IppAttribute.Tagged(current.Name, values);
                currentGroup.ReplaceLast(current);
            }
            else
            {
                // Only named attributes count toward MaxAttributes; continuation values do not.
                attributeCount++;
                if (attributeCount > MaxAttributes)
                {
                    throw new IppProtocolException($"Message exceeds the {MaxAttributes}-attribute cap.");
                }
                // A new list, so the previous attribute's value list is not cleared underneath it.
                values = [(((IppValueTag)tag), valueBytes)];
                current = new IppAttribute((IppValueTag)tag, Encoding.UTF8.GetString(nameBytes), [valueBytes]);
                currentGroup.Add(current);
            }
        }

        // Everything after the end-of-attributes tag becomes Data. Slice shares the caller's
        // buffer without copying, so Data stays valid only while that memory is.
        return new IppMessage(code, requestId, isResponse, major, minor, groups, data.Slice(pos));
    }

    private static byte[] ReadLengthPrefixed(ReadOnlySpan<byte> span, ref int pos, string fieldName)
    {
        // Two bytes are needed for the big-endian uint16 length prefix.
        if (pos + 2 > span.Length)
        {
            throw new IppProtocolException($"Attribute {fieldName} length runs off the end of the message.");
        }
        int start = pos;
        ushort length = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(start, pos + 2 - start));
        pos = pos + 2;
        // Length is at most 65535 and the span is capped at 4 MiB, so this sum cannot overflow
        // int.
        if (pos + length > span.Length)
        {
            throw new IppProtocolException($"Attribute {fieldName} length {length} runs past the end of the message.");
        }
        // Copied out so that attribute values do not alias the input buffer.
        byte[] value = span.Slice(pos, length).ToArray();
        pos = pos + length;
        return value;
    }
}
