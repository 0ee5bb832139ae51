/*
 * Appends new named-property mappings to the streams of a named-property map held as binary
 * properties in a list. Entries go into stream 0x0003, GUIDs into 0x0002 and names into 0x0004.
 * Each mapping is also added to a hash bucket stream 0x1000 + n, whose count comes from property
 * 0x0001. Existing stream contents are read first, and every changed stream is written back at the
 * end in place of the old property.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PstStorage
{
    internal static class PropertyStreamWriter
    {
        public static void WriteNamedProperties(List<AlnoTo.Office.Mail.MapiProperty> properties,
                                                IEnumerable<(Int32, AlnoTo.Office.Mail.NamedPropertyName)> neu)
        {
            var guids = new List<Byte>(ReadStream(properties, 0x0002));
            var entries = new List<Byte>(ReadStream(properties, 0x0003));
            var strings = new List<Byte>(ReadStream(properties, 0x0004));

            // The bucket count is the first four little-endian bytes of a blob or a plain Int32,
            // otherwise 0xFB (251); a count of 0 makes the bucket modulo throw.
            var bucketCount = properties.FirstOrDefault(static p => p.PropertyId == 0x0001)?.Value is var value and not null
                    ? (value switch
                       {
                           BinaryBlob blob => BinaryPrimitives.ReadInt32LittleEndian(blob.a()),
                           Int32 recordCount => recordCount,
                           _ => 0xFB
                       })
                    : 0xFB;

            var buckets = new Dictionary<Int32, List<Byte>>();

            foreach (var (index, name) in neu)
            {
                // GUID indexes 1 and 2 are fixed for the two well-known sets; other sets are
                // numbered from 3 by their slot in the GUID stream.
                var guidIndex = name.PropertySet == AlnoTo.Office.Mail.NamedPropertyName.PsMapi
                        ? 1
                        : (name.PropertySet == AlnoTo.Office.Mail.NamedPropertyName.PsPublicStrings
                           ? 2
                           : (3 + FindOrAddGuid(guids, name.PropertySet)));

                var kind = name.Id != null ? (UInt32)0 : 1;
                // Packs index, GUID index and kind: index 5, GUID index 3 and a string name give
                // 0x50000 | 6 | 1 = 0x50007.
                var key = (UInt32)((index << 16) | (guidIndex << 1)) | kind;
                UInt32 hash;

                if (name.Id is UInt32 id)
                {
                    WriteEntry(entries, id, key);
                    hash = id;
                }
                else
                {
                    // Each name starts on a 4-byte offset, which the entry stores; the string
                    // stream then holds a 4-byte length and the UTF-16 bytes.
                    while ((strings.Count % 4) != 0)
                        strings.Add(0);

                    var nameBytes = Encoding.Unicode.GetBytes(name.Name ?? Localization.StringTable.GetString59());
                    WriteEntry(entries, (UInt32)strings.Count, key);
                    strings.AddRange(BitConverter.GetBytes(nameBytes.Length));
                    strings.AddRange(nameBytes);
                    hash = NamedPropertyTable.ComputeCrc(nameBytes);
                }

                // E.g. numeric id 300 with GUID index 1: 300 ^ 2 = 302, and 302 % 251 = 51, so the
                // entry goes to stream 0x1033.
                var bucket = (Int32)((hash ^ (UInt32)((guidIndex << 1) | (Int32)kind)) % (UInt32)bucketCount);
                // Each bucket is loaded from its existing stream only once and then appended to in
                // memory.
                if (!buckets.TryGetValue(bucket, out var stream))
                    buckets[bucket] = stream = [.. ReadStream(properties, (UInt16)(0x1000 + bucket))];

                WriteEntry(stream, hash, key);
            }

            WriteStream(properties, 0x0002, guids);
            WriteStream(properties, 0x0003, entries);
            WriteStream(properties, 0x0004, strings);

            foreach (var (bucket, stream) in buckets)
                WriteStream(properties, (UInt16)(0x1000 + bucket), stream);
        }

        /// <summary>
        /// Returns the zero-based 16-byte slot holding propertySet, appending it when absent; a
        /// trailing partial slot is never matched.
        /// </summary>
        private static Int32 FindOrAddGuid(List<Byte> guids,
                                           Guid propertySet)
        {
            var bytes = propertySet.ToByteArray();
            for (var offset = 0; offset + 16 <= guids.Count; offset += 16)
            {
                if (guids.Skip(offset).Take(16).SequenceEqual(bytes))
                    return offset / 16;
            }

            guids.AddRange(bytes);
            return (guids.Count / 16) - 1;
        }

        /// <summary>
        /// A missing property or any other value type reads as an empty stream.
        /// </summary>
        private static Byte[] ReadStream(List<AlnoTo.Office.Mail.MapiProperty> properties,
                                         UInt16 id)
            => properties.FirstOrDefault(p => p.PropertyId == id)?.Value switch
            {
                BinaryBlob blob => blob.a(),
                Byte[] bytes => bytes,
                _ => [],
            };

        /// <summary>
        /// Replaces every property with this id by one binary (0x0102) property.
        /// </summary>
        private static void WriteStream(List<AlnoTo.Office.Mail.MapiProperty> properties,
                                        UInt16 id,
                                        List<Byte> data)
        {
            properties.RemoveAll(p => p.PropertyId == id);
            properties.Add(new AlnoTo.Office.Mail.MapiProperty(id,
                                                                      0x0102,
                                                                      data.ToArray(),
                                                                      default));
        }
        /// <summary>
        /// Writes two 32-bit values in BitConverter's host byte order.
        /// </summary>
        private static void WriteEntry(List<Byte> target,
                                       UInt32 first,
                                       UInt32 second)
        {
            target.AddRange(BitConverter.GetBytes(first));
            target.AddRange(BitConverter.GetBytes(second));
        }
    }
}
