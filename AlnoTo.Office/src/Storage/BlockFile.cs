/*
 * Opens a block-structured storage file and keeps it editable in place: a fixed 564-byte header, a
 * node tree of 32-byte records and a block tree of 24-byte block entries, both PagedBTree
 * instances sharing one BlockAllocator over the same stream. Open checks the header and chooses
 * whether the allocator can be loaded or must be rebuilt from the space the trees actually use.
 * Every mutation first calls MarkDirty, which writes a zero state flag to disk, and drops the
 * cached PstReader. Commit writes both trees, the allocation map and the header, and restores the
 * flag to 2, so a file that stops mid-edit reopens with a rebuilt allocator.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Localization;
using PstStorage;

namespace Storage
{
    internal sealed class BlockFile : BlockHashTree, IDisposable
    {
        /// <summary>
        /// When the header is not consistent, a throwaway allocator with no reservations is built
        /// only so the trees can be walked; CollectUsedRanges then gathers every tree page and
        /// block range, a second allocator reserves exactly those, and both trees are rebuilt on
        /// it. The file stays dirty so the next Commit rewrites the allocation map. Finally every
        /// stored record id is replayed through OnBlockAdded so the id counters start past every id
        /// already in use.
        /// </summary>
        private BlockFile(Stream stream, byte[] header, bool consistent)
        {
            // Header bytes 10–11 hold the version: 0x0024 selects the Unicode layout, and every
            // other value that Open accepts (only 0x0017) selects the ANSI layout.
            layout = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10)) == 0x0024 ? PageLayout.UnicodeLayout : PageLayout.AnsiLayout;
            this.stream = stream;
            this.header = header;
            pageRevision = ReadHeaderValue(32);
            nextBlockId = ReadHeaderValue(516);
            for (int index = 0; index < 32; index++)
            {
                // 32 counters of 4 bytes each occupy header bytes 44 through 171, one for each
                // 5-bit record type used by NextVersion.
                idCounters[index] = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(44 + 4 * index));
            }
            ulong allocationEnd = ReadHeaderValue(184);
            BlockAllocator loaded = consistent ? BlockAllocator.LoadFromStream(layout, stream, (long)allocationEnd) : BlockAllocator.CreateWithReservations(layout, (long)allocationEnd, []);

            allocator = loaded;
            nodeTree = new PagedBTree(layout, stream, loaded, false, ReadHeaderValue(224), () => pageRevision++);
            blockTree = new PagedBTree(layout, stream, loaded, true, ReadHeaderValue(240), () => pageRevision++);
            if (!consistent)
            {
                allocator = BlockAllocator.CreateWithReservations(layout, (long)allocationEnd, CollectUsedRanges());
                nodeTree = new PagedBTree(layout, stream, allocator, false, ReadHeaderValue(224), () => pageRevision++);
                blockTree = new PagedBTree(layout, stream, allocator, true, ReadHeaderValue(240), () => pageRevision++);
                dirty = true;

            }

            foreach (byte[] record in nodeTree.GetAllValues())
            {
                OnBlockAdded((uint)BinaryPrimitives.ReadUInt64LittleEndian(record));
            }
        }

        /// <summary>
        /// Returns the cached reader, creating it on first use; every mutating method clears it so
        /// the next access sees committed tree roots.
        /// </summary>
        public new PstReader BlockSize =>
            reader ??= CreateReader();

        private const int HeaderLength = 564;

        private readonly PageLayout layout;
        private readonly Stream stream;
        private readonly byte[] header;
        private readonly BlockAllocator allocator;
        private readonly PagedBTree nodeTree;
        private readonly PagedBTree blockTree;
        /// <summary>
        /// Next free sequence number per record type, indexed by the low 5 bits of a record id.
        /// </summary>
        private readonly uint[] idCounters = new uint[32];
        /// <summary>
        /// Next seed for GenerateSeed; advanced in steps of 4 so the two low bits stay free for
        /// flags.
        /// </summary>
        private ulong nextBlockId;
        private ulong pageRevision;
        /// <summary>
        /// True once the on-disk state flag has been cleared; MarkDirty uses it to write the header
        /// only once per edit session.
        /// </summary>
        private bool dirty;

        private PstReader? reader;

        public override PageLayout Layout =>
            layout;

        protected override byte CipherKey =>
            header[513];

        public static BlockFile Open(Stream stream)
        {
            // Editing needs seeking and rewriting in place, so a stream lacking any of the three
            // capabilities is rejected before anything is read.
            if (!stream.CanRead || !stream.CanWrite || !stream.CanSeek)
            {
                throw new ArgumentException(StringTable.GetString776(), StringTable.GetString777());
            }

            byte[] header = new byte[HeaderLength];
            stream.Position = 0;
            stream.ReadExactly(header);

            if (!header.AsSpan(0, 4).SequenceEqual("!BDN"u8))
            {
                throw new InvalidDataException(StringTable.GetString778());
            }

            ushort version = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10));
            if (version != 0x0017 && version != 0x0024)
            {
                // Versions 14 and 15 get a dedicated message; every other unsupported version is
                // reported with its number.
                throw new NotSupportedException(version == 14 || version == 15 ? StringTable.GetString781() :
                    $"{StringTable.GetString779()}{version}{StringTable.GetString780()}");
            }

            // Header byte 248 is 2 after Commit and 0 after MarkDirty; only 1 or 2 lets the stored
            // allocation map be trusted.
            return new BlockFile(stream, header, header[248] is 1 or 2);
        }

        /// <summary>
        /// Returns null when no record has this id.
        /// </summary>
        public IndexEntry? FindRecord(uint id) =>
            nodeTree.FindValue(id) is { } entry ? ParseRecord(entry) : null;

        public IEnumerable<IndexEntry> GetRecords() =>
            nodeTree.GetAllValues().Select(entry => ParseRecord(entry));

        public void SaveRecord(IndexEntry record)
        {
            // The record's id feeds the type counters first, so a later NextVersion never reissues
            // it.
            MarkDirty();
            OnBlockAdded(record.Id);

            // Layout: id as 8 bytes at 0, offset at 8, length at 16, flags as 4 bytes at 24; bytes
            // 28–31 stay zero.
            byte[] buffer = new byte[32];
            BinaryPrimitives.WriteUInt64LittleEndian(buffer, record.Id);
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(8), record.Offset);
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(16), record.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(24), record.Flags);

            nodeTree.Put(record.Id, buffer);
            reader = null;
        }

        public void DeleteRecord(uint id)
        {
            MarkDirty();
            nodeTree.Remove(id);
            reader = null;
        }

        /// <summary>
        /// Treats the record's Offset and Length fields each as a block id and releases it; a zero
        /// field is skipped by ReleaseBlock.
        /// </summary>
        public void FreeRecordBlocks(IndexEntry record)
        {
            ReleaseBlock(record.Offset);
            ReleaseBlock(record.Length);
        }

        public void ReleaseBlock(ulong id) =>
            ReleaseBlock(id, true);

        /// <summary>
        /// Replaces the list of sub-blocks behind id and returns the id that now refers to them, or
        /// 0 when CanHoldBlocks refuses. A null entry in bloecke keeps the existing sub-block at
        /// that position, so it is only allowed where one exists. A non-null entry releases the old
        /// sub-block and stores the data under the id from ComputeHash. Existing sub-blocks past
        /// the new count are released, and an old chain block is freed without recursion because
        /// its children were already handled. One resulting id is returned directly; several are
        /// written under a new root by WriteRoot.
        /// </summary>
        public ulong WriteBlocks(ulong id, IReadOnlyList<byte[]> bloecke)
        {
            // Bit 0 of an id is ignored for lookups; bit 1 marks an id whose block holds a list of
            // other ids.
            id &= ~1UL;
            if (!CanHoldBlocks(id, bloecke.Count))
            {
                return 0;
            }

            bool isChain = (id & 2) != 0;
            byte[] chain = isChain ? ReadBlock(id) : [];
            List<ulong> existing;
            if (!isChain)
            {
                existing = id != 0 ? [id] : [];
            }
            else
            {
                // A chain block stores its entry count as 16 bits at offset 2 and 8-byte ids from
                // offset 8.
                existing = Enumerable.Range(0, BinaryPrimitives.ReadUInt16LittleEndian(chain.AsSpan(2))).
                    Select(index => BinaryPrimitives.ReadUInt64LittleEndian(chain.AsSpan(8 + 8 * index))).ToList();
            }

            if (bloecke.Select((block, index) => block == null && index >= existing.Count).Any(missing => missing))
            {
                throw new ArgumentException(StringTable.GetString782(), StringTable.GetString783());
            }

            List<ulong> ids = [];
            long totalLength = 0;
            for (int index = 0; index < bloecke.Count; index++)
            {
                if (bloecke[index] is { } data)
                {
                    if (data.Length == 0 || data.Length > base.BlockSize)
                    {
                        throw new ArgumentException(StringTable.GetString784(), StringTable.GetString783());
                    }

                    if (index < existing.Count)
                    {
                        ReleaseBlock(existing[index]);
                    }

                    ids.Add(ComputeHash(data));
                    totalLength += data.Length;
                }
                else
                {
                    ids.Add(existing[index]);
                    // A kept sub-block adds its inflated size from its block-tree entry, so
                    // totalLength counts uncompressed bytes for both kinds of entry.
                    totalLength += GetInflatedSize(blockTree.FindValue(existing[index] & ~1UL)!);
                }
            }

            foreach (ulong remaining in existing.Skip(bloecke.Count))
            {
                ReleaseBlock(remaining);
            }

            if (isChain)
            {
                ReleaseBlock(id, false);
            }

            return ids.Count == 1 ? ids[0] : WriteRoot(ids, totalLength);
        }

        /// <summary>
        /// Refuses shared blocks, an empty list, and more ids than fit in one block after its
        /// 8-byte prefix; for example, a BlockSize of 8192 would allow at most (8192 − 8) / 8 =
        /// 1023 ids. A chain id is accepted only when its block starts with bytes 1, 1.
        /// </summary>
        public bool CanHoldBlocks(ulong id, int count)
        {
            id &= ~1UL;
            if (IsChained(id) || count == 0 || count > (base.BlockSize - 8) / 8)
            {
                return false;
            }

            return (id & 2) == 0 || ReadBlock(id) is [1, 1, ..];
        }

        /// <summary>
        /// The 16-bit value at layout.HeaderSize in a block entry is a reference count stored as 2
        /// for a single holder, so a value above 2 means the block is shared.
        /// </summary>
        public bool IsChained(ulong id) =>
            id != 0 && blockTree.FindValue(id & ~1UL) is { } entry && BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(layout.HeaderSize)) > 2;

        /// <summary>
        /// A shared block only loses one reference, for example 3 becomes 2, and its space is kept.
        /// Otherwise the entry is removed and its aligned space queued for release, which the
        /// allocator applies at the next Commit. With recursive set, a chain block's child ids are
        /// read before the entry is removed, because ReadBlock needs that entry, and each child is
        /// then released in turn.
        /// </summary>
        private void ReleaseBlock(ulong id, bool recursive)
        {
            if (id == 0)
            {
                return;
            }

            MarkDirty();
            id &= ~1UL;
            byte[] entry = blockTree.FindValue(id) ?? throw new InvalidDataException(StringTable.GetString573() + id.ToString(StringTable.GetString506()) + StringTable.GetString576());
            ushort references = BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(layout.HeaderSize));
            if (references > 2)
            {
                byte[] updated = entry.ToArray();
                BinaryPrimitives.WriteUInt16LittleEndian(updated.AsSpan(layout.HeaderSize), (ushort)(references - 1));
                blockTree.Put(id, updated);
                return;
            }

            long offset = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8));
            int size = BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(16));

            List<ulong> children = recursive && (id & 2) != 0 ? GetChainIds(ReadBlock(id)).ToList() : [];

            blockTree.Remove(id);
            foreach (ulong child in children)
            {
                ReleaseBlock(child);
            }

            allocator.QueueRelease(offset, layout.AlignSize(size));
            reader = null;
        }

        /// <summary>
        /// Walks a tree-shaped block. In rows of a leaf block (byte 1 is 0) each 24-byte row holds
        /// an id and two block ids, and the two blocks are released when keep rejects the low 32
        /// bits of the id. In rows of an inner block each 16-byte row holds a child block id at +8,
        /// which is walked recursively. A shared block is just dereferenced and not walked.
        /// </summary>
        public void FreeBlocksWhere(ulong id, Func<uint, bool> keep)
        {
            if (id == 0)
            {
                return;
            }

            MarkDirty();
            byte[] entry = blockTree.FindValue(id & ~1UL) ?? throw new InvalidDataException(StringTable.GetString573() + id.ToString(StringTable.GetString506()) + StringTable.GetString576());
            if (BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(layout.HeaderSize)) > 2)
            {
                ReleaseBlock(id);
                return;
            }

            long offset = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8));
            int size = BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(16));

            // The raw stored bytes are read without inflation, so the row layout is taken from the
            // block as written.
            byte[] data = new byte[size];
            stream.Position = offset;
            stream.ReadExactly(data);
            blockTree.Remove(id & ~1UL);
            int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
            for (int index = 0; index < count; index++)
            {
                if (data[1] == 0)
                {
                    Span<byte> row = data.AsSpan(8 + 24 * index);
                    if (!keep((uint)BinaryPrimitives.ReadUInt64LittleEndian(row)))
                    {
                        ReleaseBlock(BinaryPrimitives.ReadUInt64LittleEndian(row[8..]));
                        ReleaseBlock(BinaryPrimitives.ReadUInt64LittleEndian(row[16..]));
                    }
                }
                else
                {
                    FreeBlocksWhere(BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + 16 * index + 8)), keep);
                }
            }

            allocator.QueueRelease(offset, layout.AlignSize(size));
            reader = null;
        }

        /// <summary>
        /// Packs the type into the low 5 bits and the counter above them: type 3 with counter 7
        /// yields 7 &lt;&lt; 5 | 3 = 227 and leaves the counter at 8. type must be below 32 to
        /// index the counter array.
        /// </summary>
        public uint NextVersion(byte type) =>
            idCounters[type]++ << 5 | type;

        /// <summary>
        /// Trees are committed first so their new root offsets are known; pending releases are
        /// applied before the allocation map is written, so freed space is persisted. The header,
        /// with state flag 2, is written last, so an interruption before it leaves the file marked
        /// dirty. The stream is then trimmed to the allocator's end.
        /// </summary>
        public void Commit()
        {
            MarkDirty();

            (ulong nodeTreeId, ulong nodeTreeRoot) = nodeTree.Commit();
            (ulong blockTreeId, ulong blockTreeRoot) = blockTree.Commit();
            // The allocation map page sits at a fixed offset: 16 × 8448 = 135168 for Unicode, 2 ×
            // 8448 = 16896 for ANSI.
            long mapOffset = layout.IsUnicode ? 16 * 8448 : 2 * 8448;

            byte[] page = layout.BuildPage((byte)134, 0, 0, 0, [], (ulong)mapOffset, pageRevision++);
            stream.Position = mapOffset;
            stream.Write(page);
            allocator.ReleasePending();
            allocator.WriteTo(stream, false);

            WriteHeaderValue(32, pageRevision);
            // The 32-bit value at header offset 40 is incremented on every commit.
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(40)) + 1);
            for (int index = 0; index < 32; index++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(44 + 4 * index), idCounters[index]);
            }
            WriteHeaderValue(184, (ulong)allocator.EndOffset);
            WriteHeaderValue(192, (ulong)layout.ComputeOffset(allocator.LastIndex));
            WriteHeaderValue(200, allocator.TotalLength);
            WriteHeaderValue(216, nodeTreeId);
            WriteHeaderValue(224, nodeTreeRoot);
            WriteHeaderValue(232, blockTreeId);
            WriteHeaderValue(240, blockTreeRoot);
            header[248] = 2;

            WriteHeaderValue(516, nextBlockId);
            WriteHeader();
            if (stream.Length > allocator.EndOffset)
            {
                stream.SetLength(allocator.EndOffset);
            }

            dirty = false;
            reader = null;
        }

        public int GetAllocatedCount =>
            allocator.LastIndex;

        /// <summary>
        /// Tries to shrink the file by emptying its last allocation region [start, end). Returns
        /// false when only one region exists or the blocks there cannot fit lower down. Otherwise
        /// the allocator is limited to offsets below start, each block is moved, tree pages in the
        /// range are marked dirty so Commit rewrites them lower, and the limit is lifted even on
        /// failure. Anything still at or beyond start raises an exception; otherwise the region is
        /// dropped and committed again.
        /// </summary>
        public new bool DataSize()
        {
            int lastIndex = allocator.LastIndex;
            long start = layout.ComputeOffset(lastIndex);
            long end = start + layout.MaxFileSize;
            if (lastIndex == 0)
            {
                return false;
            }

            var moved = (from entry in blockTree.GetAllValues()
                         let block = (Id: BinaryPrimitives.ReadUInt64LittleEndian(entry),
                             Offset: (long)BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8)),
                             Size: layout.AlignSize(BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(16))))
                         where block.Offset >= start && block.Offset < end
                         select block).ToList();
            List<(int, int)> liste = (from block in moved select (block.Size, layout.RowCapacity)).ToList();
            // Spare page-sized slots for rewritten tree pages: for 10 moved blocks and a last
            // region at 5 × PageSize, this gives 10 + 5 + 64 = 79 slots.
            int spare = moved.Count + (int)(allocator.OffsetOf(lastIndex) / layout.PageSize) + 64;
            liste.AddRange(Enumerable.Repeat((layout.PageSize, layout.PageSize), spare));

            if (!allocator.TryFit(start, new ReadOnlyListWrapper<(int, int)>(liste)))
            {
                return false;
            }

            allocator.Limit = start;
            try
            {
                foreach ((ulong id, _, _) in moved)
                {
                    MoveBlock(id);
                }

                nodeTree.MarkDirtyRange(start, end);
                blockTree.MarkDirtyRange(start, end);
                Commit();
            }
            finally
            {
                allocator.Limit = null;
            }

            if (blockTree.GetAllValues().Any(entry => BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8)) >= (ulong)start) ||
                BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(224)) >= (ulong)start ||
                BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(240)) >= (ulong)start)
            {
                throw new InvalidOperationException(StringTable.GetString785() + lastIndex + StringTable.GetString786());
            }

            allocator.RemoveLastBlock();
            Commit();
            return true;
        }

        /// <summary>
        /// Copies a block's aligned bytes, including its trailer, to a new allocation. The 16-bit
        /// trailer field at alignedSize − EntryHeaderSize + 2 is recomputed from the new offset and
        /// the id, because Fold16 depends on the offset. The entry is then repointed and the old
        /// space queued for release.
        /// </summary>
        private void MoveBlock(ulong id)
        {
            MarkDirty();

            byte[] entry = blockTree.FindValue(id) ?? throw new InvalidDataException(StringTable.GetString573() + id.ToString(StringTable.GetString506()) + StringTable.GetString576());
            long oldOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8));
            int size = BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(16));
            int alignedSize = layout.AlignSize(size);
            byte[] data = new byte[alignedSize];
            stream.Position = oldOffset;
            stream.ReadExactly(data);

            long newOffset = allocator.Allocate(alignedSize, layout.RowCapacity);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(alignedSize - layout.EntryHeaderSize + 2), BlockHashTree.Fold16((ulong)newOffset, id));
            stream.Position = newOffset;
            stream.Write(data);

            byte[] updated = entry.ToArray();
            BinaryPrimitives.WriteUInt64LittleEndian(updated.AsSpan(8), (ulong)newOffset);
            blockTree.Put(id, updated);
            allocator.QueueRelease(oldOffset, alignedSize);
            reader = null;
        }

        public void Dispose() =>
            reader = null;

        /// <summary>
        /// The entry gives the stored size at 16 and the inflated size at 18 (Unicode) or 16
        /// (ANSI). Data is zlib-inflated only when the inflated size is larger, so ANSI blocks are
        /// always returned as stored.
        /// </summary>
        private byte[] ReadBlock(ulong id)
        {
            byte[] entry = blockTree.FindValue(id) ?? throw new InvalidDataException(StringTable.GetString573() + id.ToString(StringTable.GetString506()) + StringTable.GetString576());
            byte[] data = new byte[BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(16))];

            stream.Position = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8));
            stream.ReadExactly(data);

            int inflatedSize = GetInflatedSize(entry);
            if (inflatedSize <= data.Length)
            {
                return data;
            }

            byte[] inflated = new byte[inflatedSize];
            using ZLibStream zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            zlib.ReadExactly(inflated);
            return inflated;
        }

        private int GetInflatedSize(byte[] entry) =>
            BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(layout.IsUnicode ? 18 : 16));

        /// <summary>
        /// Raises the counter for this id's type past its sequence number: id 227 sets counter 3 to
        /// at least 227 &gt;&gt; 5 + 1 = 8.
        /// </summary>
        protected override void OnBlockAdded(uint id)
        {
            uint type = id & 0x1F;
            idCounters[type] = Math.Max(idCounters[type], (id >> 5) + 1);
        }

        protected override ulong GenerateSeed(bool isInternal)
        {
            MarkDirty();
            // Example: nextBlockId 8 yields 10 for an internal block and 8 otherwise; the next
            // seed starts at 12.
            long seed = (long)nextBlockId | (isInternal ? 2 : 0);
            nextBlockId += 4;
            return (ulong)seed;
        }

        protected override long ComputeOffset(int size, int alignment) =>
            allocator.Allocate(size, alignment);

        /// <summary>
        /// The stream is grown to the allocator's end first, so a write into newly allocated space
        /// never starts past the current length.
        /// </summary>
        protected override void WriteBlock(long offset, byte[] data)
        {
            if (stream.Length < allocator.EndOffset)
            {
                stream.SetLength(allocator.EndOffset);
            }

            stream.Position = offset;
            stream.Write(data);
        }

        /// <summary>
        /// Writes the block-tree entry for a new block: id, offset, stored size, the same size as
        /// inflated size for Unicode, and a reference count of 2.
        /// </summary>
        protected override void WriteTrailer(ulong id, long offset, ushort size)
        {
            byte[] entry = new byte[24];
            BinaryPrimitives.WriteUInt64LittleEndian(entry, id);
            BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(8), (ulong)offset);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(16), size);
            if (layout.IsUnicode)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(18), size);
            }

            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(layout.HeaderSize), 2);

            blockTree.Put(id, entry);
            reader = null;
        }

        private static IndexEntry ParseRecord(byte[] entry) =>
            new IndexEntry((uint)BinaryPrimitives.ReadUInt64LittleEndian(entry), BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8)),
                BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(16)), BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(24)));

        /// <summary>
        /// Yields child block ids by block kind: byte 0 = 1 holds plain 8-byte ids; byte 0 = 2 with
        /// byte 1 = 0 holds 24-byte rows with two ids each; other kind 2 blocks hold 16-byte rows
        /// with one child id at +8.
        /// </summary>
        private static IEnumerable<ulong> GetChainIds(byte[] data)
        {
            int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
            if (data[0] == 1)
            {
                for (int index = 0; index < count; index++)
                {
                    yield return BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + 8 * index));
                }
            }
            else if (data[0] == 2 && data[1] == 0)
            {
                for (int index = 0; index < count; index++)
                {
                    yield return BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + 24 * index + 8));
                    yield return BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + 24 * index + 16));
                }
            }
            else if (data[0] == 2)
            {
                for (int index = 0; index < count; index++)
                {
                    yield return BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + 16 * index + 8));
                }
            }
        }

        /// <summary>
        /// Used only while rebuilding the allocator: every page of both trees and every block's
        /// aligned range is reported as in use.
        /// </summary>
        private List<(long, int)> CollectUsedRanges()
        {
            List<(long, int)> ranges = [];
            foreach (ulong root in new ulong[] { ReadHeaderValue(224), ReadHeaderValue(240) })
            {
                CollectPageRanges((long)root, ranges);
            }

            foreach (byte[] entry in blockTree.GetAllValues())
            {
                int size = BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(16));
                ranges.Add(((long)BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8)), layout.AlignSize(size)));
            }

            return ranges;
        }

        private void CollectPageRanges(long offset, List<(long, int)> liste) =>
            CollectPageRanges(offset, liste, []);

        /// <summary>
        /// A page offset reached twice means the tree links loop, which is reported as invalid data
        /// instead of recursing forever.
        /// </summary>
        private void CollectPageRanges(long offset, List<(long, int)> liste, HashSet<long> visited)
        {
            if (!visited.Add(offset))
            {
                throw new InvalidDataException();
            }

            liste.Add((offset, layout.PageSize));
            byte[] page = new byte[layout.PageSize];

            stream.Position = offset;
            stream.ReadExactly(page);
            (int count, _, int level) = layout.ReadTrailer(page);
            // Only pages above level 0 hold child page offsets, in 24-byte rows at +16.
            for (int index = 0; level > 0 && index < count; index++)
            {
                CollectPageRanges((long)BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(index * 24 + 16)), liste, visited);
            }
        }

        /// <summary>
        /// Clears the state flag on disk before the first change of a session, so an unfinished
        /// edit is detected by Open.
        /// </summary>
        private void MarkDirty()
        {
            if (dirty)
            {
                return;
            }

            dirty = true;
            header[248] = 0;
            WriteHeader();
        }

        /// <summary>
        /// Committing the trees here only supplies current root offsets to the reader; the header
        /// is not rewritten.
        /// </summary>
        private PstReader CreateReader()
        {
            ulong nodeRoot = nodeTree.Commit().Item2;
            ulong blockRoot = blockTree.Commit().Item2;
            return PstReader.OpenAt(stream, nodeRoot, blockRoot);
        }

        private void WriteHeader()
        {
            // Two checksums: bytes 8–478 stored at offset 4, and bytes 8–523 stored at 524; both
            // must be refreshed after any header change.
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), NamedPropertyTable.ComputeCrc(header.AsSpan(8, 471)));
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(524), NamedPropertyTable.ComputeCrc(header.AsSpan(8, 516)));
            stream.Position = 0;
            stream.Write(header);
            stream.Flush();
        }

        private ulong ReadHeaderValue(int offset) =>
            BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(offset));

        private void WriteHeaderValue(int offset, ulong value) =>
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(offset), value);
    }
}
