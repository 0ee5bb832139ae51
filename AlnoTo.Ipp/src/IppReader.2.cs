/*
 * Parses an IPP message in one forward pass over a span with a running offset, starting with the
 * 8-byte header and then looping one tag byte at a time until the end-of-attributes tag. A tag
 * below 0x10 opens a new group; any other tag is followed by a length-prefixed name and value read
 * through ReadLengthPrefixed. A nonempty name starts a new attribute in the current group, while
 * an empty name adds another value to the last attribute, which is rebuilt and swapped in through
 * ReplaceLast. Size, attribute count and value count are capped, and each malformed case throws
 * IppProtocolException.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoTo.Ipp;

/// <summary>
/// Liest eine IPP-Nachricht aus ihrer Binaerform: Kopf, Attributgruppen mit Folgewerten und
/// den Rest hinter dem end-of-attributes-tag.
/// </summary>
public static class IppReader
{
    /// <summary>Obergrenze der gelesenen Nachricht.</summary>
    public const int MaxMessageBytes = 4 * 1024 * 1024;

    /// <summary>Obergrenze der benannten Attribute in einer Nachricht.</summary>
    public const int MaxAttributes = 4096;

    /// <summary>Obergrenze der Werte eines einzelnen Attributs.</summary>
    public const int MaxValuesPerAttribute = 1024;

    private const int HeaderLength = 8;

    /// <summary>Liest den IPP-Nachrichtenkopf, die Attributgruppen und den Nachrichtenrest.</summary>
    public static IppMessage Read(ReadOnlyMemory<byte> data)
    {
        if (data.Length > MaxMessageBytes)
        {
            throw new IppProtocolException($"Die IPP-Nachricht ist groesser als {MaxMessageBytes} Byte.");
        }

        var span = data.Span;
        if (span.Length < HeaderLength)
        {
            throw new IppProtocolException("Die IPP-Nachricht ist kuerzer als der 8 Byte lange Kopf.");
        }

        var major = span[0];
        var minor = span[1];
        var code = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(2, 2));
        var requestId = BinaryPrimitives.ReadInt32BigEndian(span.Slice(4, 4));
        // For example, 0x0000 (Ok) is not an operation, so the message is read as a response.
        var isResponse = !Enum.IsDefined((IppOperation)code);

        var groups = new List<IppAttributeGroup>();
        var offset = HeaderLength;
        IppAttributeGroup? currentGroup = null;
        IppAttribute? currentAttribute = null;
        var valuesOfCurrent = new List<(IppValueTag Tag, byte[] Bytes)>();
        var attributeCount = 0;
        while (true)
        {
            if (offset >= span.Length)
            {
                throw new IppProtocolException("Der Attributteil endet ohne end-of-attributes-tag.");
            }

            var tag = span[offset++];
            if (tag == (byte)IppDelimiterTag.EndOfAttributes)
            {
                break;
            }

            // Bytes 0x00 to 0x0F are delimiters, since 0x03 was handled above; unnamed ones such
            // as 0x00 or 0x06 throw.
            if (tag < 0x10)
            {
                if (!Enum.IsDefined((IppDelimiterTag)tag))
                {
                    throw new IppProtocolException($"Unbekannte Trenner-Kennung 0x{tag:X2}.");
                }

                currentGroup = new IppAttributeGroup((IppDelimiterTag)tag);
                groups.Add(currentGroup);
                // Clearing the current attribute makes an empty-named value directly after a
                // delimiter throw below, instead of joining an attribute of the previous group.
                currentAttribute = null;
                valuesOfCurrent.Clear();
                continue;
            }

            if (currentGroup == null)
            {
                throw new IppProtocolException("Ein Attribut steht vor der ersten Trenner-Kennung.");
            }

            var name = ReadLengthPrefixed(span, ref offset, "Name");
            var value = ReadLengthPrefixed(span, ref offset, "Wert");
            if (name.Length == 0)
            {
                if (currentAttribute == null)
                {
                    throw new IppProtocolException("Ein Folgewert steht ohne vorangehendes Attribut.");
                }

                // With the limit of 1024, an attribute that already holds 1024 values rejects the
                // next one.
                if (currentAttribute.Values.Count >= MaxValuesPerAttribute)
                {
                    throw new IppProtocolException($"Mehr als {MaxValuesPerAttribute} Werte an einem Attribut.");
                }

                valuesOfCurrent.Add(((IppValueTag)tag, value));
                // Tagged copies the list, so the rebuilt attribute keeps one tag per value and
                // takes the first value's tag as its own.
                currentAttribute = IppAttribute.Tagged(currentAttribute.Name, valuesOfCurrent);
                currentGroup.ReplaceLast(currentAttribute);
            }
            else
            {
                if (++attributeCount > MaxAttributes)
                {
                    throw new IppProtocolException($"Mehr als {MaxAttributes} Attribute in der Nachricht.");
                }

                // Neue Werteliste fuer das neue Attribut, beginnend mit dessen erstem Wert.
                const int initialCapacity = 1;
                // A fresh one-element list holding the first value, to which later empty-named
                // values are appended.
                var single = new List<(IppValueTag Tag, byte[] Bytes)>(initialCapacity);
                CollectionsMarshal.SetCount(single, initialCapacity);
                CollectionsMarshal.AsSpan(single)[0] = ((IppValueTag)tag, value);
                valuesOfCurrent = single;
                currentAttribute = new IppAttribute((IppValueTag)tag, Encoding.UTF8.GetString(name), [value]);
                currentGroup.Add(currentAttribute);
            }
        }

        // offset already points past the 0x03 byte, so Data is everything after it, possibly
        // empty, sliced from the input without copying.
        return new IppMessage(code, requestId, isResponse, major, minor, groups, data.Slice(offset));
    }

    private static byte[] ReadLengthPrefixed(ReadOnlySpan<byte> span, ref int offset, string what)
    {
        if (offset + 2 > span.Length)
        {
            throw new IppProtocolException($"Die {what}slaenge liegt hinter dem Ende der Nachricht.");
        }

        // Two bytes, big-endian; a length of 0 yields an empty array, which the caller uses to
        // recognise additional values.
        var length = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, offset + 2 - offset));
        offset += 2;
        if (offset + length > span.Length)
        {
            throw new IppProtocolException($"Ein {what} von {length} Byte liegt hinter dem Ende der Nachricht.");
        }

        var bytes = span.Slice(offset, length).ToArray();
        offset += length;
        return bytes;
    }
}
