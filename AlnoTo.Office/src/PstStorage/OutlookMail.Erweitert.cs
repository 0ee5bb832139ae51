/*
 * Encodes a MAPI message, with its recipients, attachments and nested embedded messages, into
 * property blocks whose bytes are stored through a shared BlockHashTree and referenced by hash.
 * Encode drives the work. BuildProperties normalizes the message's properties, builds a recipient
 * row table and one block per attachment (recursing into embedded messages), and registers each
 * sub-block with a PropertyRecorder. Encode then serializes the top-level block and back-patches
 * the message's own total size into it. Recipient row ids come from the NextTag counter, which
 * keeps counting across Encode calls on the same instance.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlnoTo.Office.Mail;
using AlnoTo.Office.Mail.Pst;

namespace PstStorage
{
    internal sealed class MapiMessageEncoder
    {
        private readonly BlockHashTree blockTree;
        private readonly NamedPropertyTable namedProperties;
        /// <summary>
        /// Written into the 0x0E08 property before serialization so its little-endian bytes can be
        /// found and overwritten once the final size is known; see PatchMessageSize.
        /// </summary>
        private const Int32 MessageSizePlaceholder = 0x7E0E08A5;

        /// <summary>
        /// Next recipient row id; it starts at 1 and only CreateRecipientRow or the public setter
        /// changes it.
        /// </summary>
        private UInt32 nextTag = 1;
        public UInt32 NextTag
        {
            get { return nextTag; }

            set { nextTag = value; }
        }

        public MapiMessageEncoder(BlockHashTree blockTree,
                                  NamedPropertyTable namedProperties)
        {
            this.blockTree = blockTree;
            this.namedProperties = namedProperties;
        }

        /// <summary>
        /// Returns the hash of the top-level property block, the recorded size of the entries it
        /// references, and the final property list carrying the patched 0x0E08 value.
        /// </summary>
        public (UInt64, UInt64, List<MapiProperty>) Encode(IMapiMessage message)
        {
            var startSize = this.blockTree.DataSize();
            var storage = new PropertyRecorder(this.blockTree);
            var properties = this.BuildProperties(message, storage);
            // Any 0x0E08 value from BuildProperties is replaced by the placeholder so the
            // serialized block contains a findable marker.
            properties.RemoveAll(static p => p.PropertyId == 0x0E08);
            properties.Add(CreateProperty(0x0E08, 3, MessageSizePlaceholder));
            var blocks = TableWriter.BuildPropertyBlock(properties, storage);
            // Size is what the tree gained during this call plus the block bytes: if the tree grew
            // from 1000 to 1300 and the blocks total 200 bytes, size is 500. It is capped at
            // Int32.MaxValue because the property is a 32-bit integer.
            var size = this.blockTree.DataSize() - startSize + blocks.Sum(static b => (long)b.Length);
            PatchMessageSize(blocks, (Int32)Math.Min(size, Int32.MaxValue));
            // The returned list must carry the same value that was patched into the bytes, not the
            // placeholder.
            properties.RemoveAll(static p => p.PropertyId == 0x0E08);
            properties.Add(CreateProperty(0x0E08, 3, (Int32)Math.Min(size, Int32.MaxValue)));

            return (this.blockTree.ComputeHashOfBuffers(blocks),
                    storage.ComputeSize(),
                    properties);
        }

        /// <summary>
        /// Overwrites the placeholder in the first block containing the marker; buffers are changed
        /// in place, which is why Encode hashes the blocks only after this call.
        /// </summary>
        private static void PatchMessageSize(List<Byte[]> blocks, Int32 size)
        {
            // The marker is id 0x0E08 and type 3 as little-endian 16-bit values, followed by
            // MessageSizePlaceholder in little-endian order.
            var marker = new Byte[] { 0x08, 0x0E, 0x03, 0x00, 0xA5, 0x08, 0x0E, 0x7E }.AsSpan();
            foreach (var buffer in blocks)
            {
                var index = buffer.AsSpan().IndexOf(marker);
                if (index >= 0)
                {
                    // Skipping the 4-byte id/type prefix puts the write exactly over the
                    // placeholder value.
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(index+4), size);
                    return;
                }
            }
            // No block contained the marker, so the size cannot be patched.
            throw new InvalidOperationException(Localization.StringTable.GetString562());
        }

        /// <summary>
        /// Builds the property list for one message and stores its recipient and attachment tables
        /// through storage; embedded messages recurse here, each with its own recorder.
        /// </summary>
        private List<MapiProperty> BuildProperties(IMapiMessage message,
                                                   PropertyRecorder storage)
        {
            var properties = this.NormalizeProperties(message.Properties);
            // A message without 0x001A gets a localized default string of type 31.
            if (!properties.Any(static p => p.PropertyId == 0x001A))
                properties.Add(CreateProperty(26, 31, Localization.StringTable.GetString563()));

            // Existing 0x0E07 flags are kept and bit 0x10 is set when attachments exist; the old
            // entry is removed so only one remains.
            var flags = PstWert.Zahl(properties, 0x0E07);
            if (message.Attachments.Count > 0)
                flags |= 0x00000010;
            properties.RemoveAll(static p => p.PropertyId == 0x0E07);
            properties.Add(CreateProperty(0x0E07, 3, flags));

            if (message.Recipients.Count > 0)
            {
                var recipients = message.Recipients.Select(CreateRecipientRow).ToList();
                // Columns are the fixed RecipientColumns followed by every tag found in any row,
                // so extra recipient properties also get columns.
                var tags = RecipientColumns.Concat(recipients.SelectMany(static r => r.Item2.Keys));
                var recipientStorage = new PropertyRecorder(this.blockTree);
                // The recipient table uses its own recorder, and its hash and recorded size are
                // attached to the message under raw id 1682.
                storage.AddRaw(1682u, this.blockTree.ComputeHashOfBuffers(TableWriter.BuildRowTable(tags, recipients, recipientStorage, null)), recipientStorage.ComputeSize());
            }

            if (message.Attachments.Count > 0)
            {
                var attachmentRefs = new List<(UInt32, IReadOnlyDictionary<UInt32, Object>)>();

                foreach (var attachment in message.Attachments)
                {
                    var attachmentStorage = new PropertyRecorder(this.blockTree);
                    var attachmentProperties = this.NormalizeProperties(attachment.Properties.Where(static p => !(p.PropertyType == 0x0D)));
                    // Starts from the byte length of inline 0x3701 data, or 0 when that property
                    // is absent or not a byte array.
                    var size = (attachmentProperties.FirstOrDefault(static p => p.PropertyId == 0x3701)?.Value as Byte[])?.Length ?? 0;

                    // An embedded message is encoded recursively into its own block, registered as
                    // entry kind 4 in the attachment's recorder, and referenced from 0x3701 in
                    // place of inline data.
                    if (attachment.EmbeddedMessage is var embeddedMessage and not null)
                    {
                        var embeddedStorage = new PropertyRecorder(this.blockTree);
                        var embeddedProperties = this.BuildProperties(embeddedMessage, embeddedStorage);

                        var embeddedBlocks = TableWriter.BuildPropertyBlock(embeddedProperties, embeddedStorage);

                        var embeddedId = attachmentStorage.AddEntry(this.blockTree.ComputeHashOfBuffers(embeddedBlocks),
                                                                    embeddedStorage.ComputeSize(),
                                                                    4u);

                        // The recursive BuildProperties call leaves a 0x0E08 value on
                        // embeddedProperties, either carried over from the source or estimated at
                        // its end.
                        var embeddedSize = PstWert.Zahl(embeddedProperties, 0x0E08);

                        // Reference layout: entry id in bytes 0–3 and embedded size in bytes 4–7,
                        // both little-endian.
                        var embeddedReference = new Byte[8];
                        BinaryPrimitives.WriteUInt32LittleEndian(
                            embeddedReference,
                            embeddedId);
                        BinaryPrimitives.WriteUInt32LittleEndian(
                            embeddedReference.AsSpan(4),
                            (UInt32)embeddedSize);

                        attachmentProperties.RemoveAll(static p => p.PropertyId == 0x3701);
                        attachmentProperties.Add(CreateProperty(0x3701, 0x000D, embeddedReference));
                        size = embeddedSize;
                    }

                    // Defaults are added only when missing: 0x0E20 takes the computed size and
                    // 0x370B takes -1.
                    if (!attachmentProperties.Any(static p => p.PropertyId == 0x0E20))
                        attachmentProperties.Add(CreateProperty(0x0E20, 0x0003, size));

                    if (!attachmentProperties.Any(static p => p.PropertyId == 0x370B))
                        attachmentProperties.Add(CreateProperty(0x370B, 0x0003, -1));

                    // The attachment block is registered in the parent message's recorder as kind
                    // 5; the returned id becomes the attachment's row id.
                    var attachmentPropertiesHash = this.blockTree.ComputeHashOfBuffers(TableWriter.BuildPropertyBlock(attachmentProperties, attachmentStorage));
                    var attachmentId = storage.AddEntry(attachmentPropertiesHash,
                                                        attachmentStorage.ComputeSize(),
                                                        5u);

                    // Row values are keyed by full tag; when a tag repeats, the last value wins.
                    attachmentRefs.Add((attachmentId,
                                        attachmentProperties.GroupBy(static p => p.Tag)
                                                            .ToDictionary(static g => g.Key,
                                                                          static g => g.Last().Value)));
                }

                var attachmentsStorage = new PropertyRecorder(this.blockTree);

                // The attachment table is stored under raw id 1649 with the fixed
                // AttachmentColumns.
                storage.AddRaw(1649u,
                               this.blockTree.ComputeHashOfBuffers(TableWriter.BuildRowTable(AttachmentColumns, attachmentRefs, attachmentsStorage, null)),
                               attachmentsStorage.ComputeSize());
            }

            // Estimates 0x0E08 only when absent: 4 bytes per four-byte type or the serialized
            // length otherwise, plus each raw attachment property as its byte-array length or 4.
            // Encode replaces this for the top-level message; for embedded messages it becomes the
            // size in the reference.
            if (!properties.Any(static p => p.PropertyId == 0x0E08))
            {
                var messageBytes = properties.Sum(static p => TableWriter.IsFourByteType(p.PropertyType) ? 4L : TableWriter.GetPropertyBytes(p).Length)
                                   + message.Attachments.Sum(static a => a.Properties.Sum(static p => p.Value is Byte[] bytes ? bytes.Length : 4L));

                properties.Add(CreateProperty(0x0E08, 0x0003, (Int32)Math.Min(messageBytes, Int32.MaxValue)));
            }

            return properties;
        }

        /// <summary>
        /// Drops type 0x0D and ids 0x67F2/0x67F3, remaps named ids and converts 8-bit strings to
        /// types 0x1F/0x101F, keeping input order.
        /// </summary>
        private List<MapiProperty> NormalizeProperties(IEnumerable<MapiProperty> source)
        {
            var list = source.ToList();
            // The codepage is read once from the unfiltered list and used to decode every 0x001E
            // string.
            var codepage = PstWert.Zahl(list, 0x3FFD);
            var result = new List<MapiProperty>(list.Count);

            foreach (var property in list)
            {
                if ((property.PropertyType == 0x0D) ||
                    (property.PropertyId is 0x67F2 or 0x67F3))
                    continue;

                // Ids of 0x8000 and above are named properties; ones without a Name are dropped
                // because they cannot be mapped, and the rest get the id assigned by
                // namedProperties.
                var tag = property.PropertyId;
                if (tag >= 0x8000)
                {
                    if (property.Name == null)
                        continue;

                    tag = this.namedProperties.GetPropertyId(property.Name);
                }

                // 0x001E text is decoded by PstWert.Text from a two-entry list holding the value,
                // renamed to id 1, next to the codepage, with a localized fallback; 0x101E
                // byte-array lists are decoded as Latin-1 per element; anything else keeps its
                // value with the new id and no Name.
                result.Add(property.PropertyType switch
                {
                    0x001E => CreateProperty(tag,
                                             31,
                                             PstWert.Text([property with { PropertyId = 0x0001 },
                                                           CreateProperty(0x3FFD, 0x0003, codepage)],
                                                          1)
                                             ?? Localization.StringTable.GetString59()),

                    0x101E when property.Value is Byte[][] values => new MapiProperty(tag,
                                                                                      0x101F,
                                                                                      values.Select(static value => Encoding.Latin1.GetString(value)).ToArray(),
                                                                                      default),
                    _ => property with
                    {
                        PropertyId = tag,
                        Name = null
                    }
                });
            }

            return result;
        }

        private static MapiProperty CreateProperty(UInt16 id,
                                                   UInt16 type,
                                                   Object value)
            => new(id,
                   type,
                   value,
                   default);

        /// <summary>
        /// Each column holds the property id in the upper 16 bits and the type in the lower 16,
        /// e.g. 0x0E200003 is id 0x0E20 with type 3.
        /// </summary>
        public static readonly UInt32[] AttachmentColumns = [0x0E200003u, 0x3704001Fu, 0x37050003u, 0x370B0003u];
        public static readonly UInt32[] RecipientColumns = [0x0C150003u, 0x0E0F000Bu, 0x0FF90102u, 0x0FFE0003u, 0x0FFF0102u, 0x3001001Fu, 0x3002001Fu, 0x3003001Fu, 0x300B0102u, 0x39000003u, 0x39FF001Fu, 0x3A40000Bu];

        /// <summary>
        /// Takes the row id from NextTag and increments it, so rows are numbered in the order they
        /// are met across all messages this instance encodes.
        /// </summary>
        private (UInt32, IReadOnlyDictionary<UInt32, Object>) CreateRecipientRow(IReadOnlyList<MapiProperty> recipient)
        {
            var rowId = this.NextTag;
            this.NextTag = rowId + 1;
            return (rowId, this.NormalizeProperties(recipient).GroupBy(static p => p.Tag)
                                                              .ToDictionary(static g => g.Key,
                                                                            static g => g.Last().Value));
        }
    }
}
