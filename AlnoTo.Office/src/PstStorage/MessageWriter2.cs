/*
 * Edits rows of a table context held in one node of a block file: WriteProperties appends a row,
 * RemoveProperty deletes one, and SetProperty overwrites a small fixed-size cell in place. Each
 * public method reads the table through LoadTable, which parses the heap header, the column
 * descriptors, the row-id B-tree (ChainedHeap), the row storage (RowStore) and any per-column
 * heaps into one PropertyTable. Edits go to these in-memory objects first. SaveTable then writes
 * changed heap pages, column heap pages and row chunks back to blocks, rebuilds the child list,
 * and returns a copy of the node with a new Offset and Length. A null result means the table could
 * not be read or the change could not be made.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlnoTo.Office.Mail;
using Localization;
using Storage;

namespace PstStorage
{
    /// <summary>
    /// Adds, removes and changes rows of table contexts stored in the nodes of a block file.
    /// </summary>
    internal static class MessageWriter2
    {
        /// <summary>
        /// The low 16 bits of a tag are the property type and the high 16 bits the id, split that
        /// way when a MapiProperty is built below.
        /// </summary>
        private const uint LtpRowIdTag = 0x67F20003; // PidTagLtpRowId
        private const uint LtpRowVersionTag = 0x67F30003; // PidTagLtpRowVer
        /// <summary>
        /// Byte limit for one heap allocation as used here. Larger values go to subnodes, and a
        /// single-allocation row array or B-tree page that would exceed it is refused or split.
        /// </summary>
        private const int MaxAllocationSize = 3580;

        /// <summary>
        /// Appends a row keyed by id, filling each column from properties by tag. Returns null if
        /// there is no table, id already has a row, a column-heap value is too large, the row array
        /// or row-id tree cannot grow, or the blocks lack room.
        /// </summary>
        public static IndexEntry? WriteProperties(BlockFile btrs, IndexEntry node, uint id, IReadOnlyDictionary<uint, object?> properties)
        {
            var table = LoadTable(btrs, node);
            // FindRowIndex checks both the tree entry and the id stored in the row, so a stale
            // tree entry alone does not count as present here.
            if (table == null || table.RowStore.FindRowIndex(id) >= 0)
            { // no table context, or the row is already present
                return null;
            }
            // The new row starts all zero, so a column without a value keeps zero bytes and a
            // clear presence bit.
            var newRaw = new byte[table.RecordSize];
            var newSubnodes = new List<(uint, byte[])>();
            var success = true; // can each value of a column with its own heap be stored in a single allocation?
            foreach (var (tag, offset, size, bit) in table.Columns)
            {
                // The row-id column gets id, whatever properties holds. The version column takes
                // the supplied value or else the row count plus one, e.g. 6 for a table that
                // already has 5 rows.
                var value = tag switch
                {
                    LtpRowIdTag => (object)(int)id,
                    LtpRowVersionTag => properties.GetValueOrDefault(tag) ?? table.RowStore.GetRowCount() + 1,
                    _ => properties.GetValueOrDefault(tag)
                };
                if (value != null)
                { // only supplied values need to be set (the rest stays zero)
                    // The delegate receives the bytes of a value kept outside the row and returns
                    // the 32-bit reference to place in the cell.
                    TableWriter.WritePropertyValue(newRaw.AsSpan(offset, size),
                        new MapiProperty((ushort)(tag >> 16), (ushort)tag, value, (NamedPropertyName?)null),
                        data =>
                        {
                            // Empty data needs no storage and is referenced as 0, which
                            // RemoveProperty also reads as nothing to release.
                            if (data.Length == 0)
                            {
                                return 0u;
                            }
                            if (table.ColumnHeaps.TryGetValue(tag, out var columnHeap))
                            { // values of columns with their own heap must fit into a single allocation
                                // Once a column-heap value is too large, success stays false and
                                // later column-heap values are no longer appended. The row is then
                                // abandoned at the check below, before SaveTable runs.
                                success &= data.Length <= MaxAllocationSize;
                                return success ? columnHeap.Item1.Append(data) : 0u;
                            }
                            // Other values up to the limit go into the table heap. Larger ones get
                            // a new subnode id and are handed to SaveTable as new subnodes.
                            if (data.Length <= MaxAllocationSize)
                            {
                                return table.HeapReader.Append(data);
                            }
                            // AllocateIndex returns an id with all five low bits set, which is how
                            // RemoveProperty tells subnode references from heap allocations.
                            var subnodeId = table.AllocateIndex();
                            newSubnodes.Add((subnodeId, data));
                            return subnodeId;
                        });
                    // Presence bits run most significant bit first: bit 10 sets mask 0x20 in the
                    // byte at BitmapOffset + 1.
                    newRaw[table.BitmapOffset + bit / 8] |= (byte)(0x80 >> bit % 8); // set presence bit
                }
            }
            // Read before AppendRow, because AppendRow increments the count that this value is
            // taken from.
            var rowIndex = table.RowStore.GetRowCount(); // index of the new row
            // Short-circuit order: the row is appended only if every value was stored, and the
            // tree entry is inserted only if the append worked.
            if (!success || !table.RowStore.AppendRow(newRaw) || !table.HeapChain.InsertEntry(id, rowIndex))
            {
                return null;
            }
            // newSubnodes carries the values too large for the heap; no subnode is removed by this
            // call.
            return SaveTable(btrs, node, table, newSubnodes, new HashSet<uint>(), true);
        }

        /// <summary>
        /// Deletes the row for id and returns the saved node. Returns the node unchanged if neither
        /// a row nor a tree entry exists for id. Returns null if the table can't be read, only a
        /// tree entry is left, the row is the only one, or the tree removal fails.
        /// </summary>
        public static IndexEntry? RemoveProperty(BlockFile btrs, IndexEntry node, uint id)
        {
            var table = LoadTable(btrs, node);
            if (table == null)
            {
                return null;
            }
            var index = table.RowStore.FindRowIndex(id);
            if (index < 0)
            { // row is not present, nothing to do unless the row index still knows it
                return table.HeapChain.Contains(id) ? null : node;
            }
            if (table.RowStore.GetRowCount() < 2)
            { // the last row is never removed
                return null;
            }
            var removedSubnodes = new HashSet<uint>();
            // GetRowSpan also marks the row's chunk as changed. The copy lets the cell references
            // be read as a plain array.
            var raw = table.RowStore.GetRowSpan(index).ToArray();
            // Step 1: release the values the removed row refers to
            foreach (var (tag, offset, _, bit) in table.Columns)
            {
                var type = (ushort)tag;
                // Four- and eight-byte types keep their value inside the cell. Any other column
                // whose presence bit is set holds a 32-bit reference, where 0 means nothing
                // stored.
                if (!TableWriter.IsFourByteType(type) && !TableWriter.IsEightByteType(type) && (raw[table.BitmapOffset + bit / 8] & 0x80 >> bit % 8) != 0)
                {
                    var reference = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(offset));
                    if (reference != 0)
                    {
                        // A reference with its low five bits clear is freed in the column's own
                        // heap if the column has one, otherwise in the table heap. Subnode
                        // references are collected so SaveTable leaves them out of the rebuilt
                        // child list.
                        if ((reference & 31) == 0)
                        { // heap allocation
                            (table.ColumnHeaps.TryGetValue(tag, out var columnHeap) ? columnHeap.Item1 : table.HeapReader).Free(reference);
                        }
                        else
                        { // subnode
                            removedSubnodes.Add(reference);
                        }
                    }
                }
            }
            // Step 2: remove the row from the row index and move the last row into its place
            var lastRowIndex = table.RowStore.GetRowCount() - 1;
            // Read before anything moves: once the last row is copied into the freed slot, its
            // tree entry must be pointed at that slot.
            var lastRowId = table.RowStore.ReadRowId(lastRowIndex);
            if (!table.HeapChain.RemoveEntry(id))
            {
                return null;
            }
            // With 4 rows and row 1 removed, row 3 is copied into slot 1, its tree value changes
            // from 3 to 1, and the count drops to 3. Removing row 3 itself only drops the last
            // row.
            if (index != lastRowIndex)
            {
                table.RowStore.GetRowSpan(lastRowIndex).CopyTo(table.RowStore.GetRowSpan(index));
                table.HeapChain.UpdateSlot(lastRowId, index);
            }
            table.RowStore.RemoveLastRow();
            // Nothing is added; removedSubnodes holds the subnodes the deleted row referred to.
            return SaveTable(btrs, node, table, new List<(uint, byte[])>(), removedSubnodes, true);
        }

        /// <summary>
        /// Overwrites one cell of an existing row in place, or clears its presence bit when value
        /// is null, and returns the saved node. No storage outside the row is touched.
        /// </summary>
        public static IndexEntry? SetProperty(BlockFile btrs, IndexEntry node, uint id, uint tag, object? value)
        {
            var type = (ushort)tag;
            if (type is not (2 or 3 or 11))
            { // only 2- and 4-byte integers and booleans are written in place
                return null;
            }
            var table = LoadTable(btrs, node);
            if (table == null)
            {
                return null;
            }
            // When no column matches, FirstOrDefault yields an all-zero tuple. The tag comparison
            // below catches this, since tag can't be 0 after the type check.
            var column = table.Columns.FirstOrDefault(entry => entry.Item1 == tag);
            var index = table.RowStore.FindRowIndex(id);
            // The cell width must equal what GetValueSize reports for the type, so the write fills
            // exactly this cell.
            if (column.Item1 != tag || column.Item3 != TableWriter.GetValueSize(type) || index < 0)
            { // the column must exist with a matching size, and the row must be present
                return null;
            }
            var row = table.RowStore.GetRowSpan(index);
            var cell = row.Slice(column.Item2, column.Item3);
            var mask = (byte)(0x80 >> column.Item4 % 8);
            // Zeroing first means a cleared property, or a value shorter than the cell, leaves no
            // old bytes behind.
            cell.Clear();
            if (value == null)
            {
                row[table.BitmapOffset + column.Item4 / 8] &= (byte)~mask; // clear presence bit
            }
            else
            {
                // The delegate returns 0 because these types fit wholly inside the cell and never
                // ask for outside storage.
                TableWriter.WritePropertyValue(cell, new MapiProperty((ushort)(tag >> 16), type, value, (NamedPropertyName?)null), _ => 0u);
                row[table.BitmapOffset + column.Item4 / 8] |= mask; // set presence bit
            }
            // With modifyOnly false, SaveTable keeps every existing child and rewrites only
            // changed heap pages and row chunks.
            return SaveTable(btrs, node, table, new List<(uint, byte[])>(), new HashSet<uint>(), false);
        }

        /// <summary>
        /// Reads the table context stored in the node.
        /// </summary>
        private static PropertyTable? LoadTable(BlockFile btrs, IndexEntry node)
        {
            if (btrs.IsChained(node.Length))
            {
                return null;
            }
            // The tree gives the node's children by id: the row subnode, per-column heaps and
            // value subnodes.
            var tree = new BlockTree(btrs.BlockSize, node);
            var heap = new PageMap(btrs.BlockSize.ReadBlocks(node.Offset), btrs.Layout);
            if (heap.FormatVersion != 124)
            { // not a table context
                return null;
            }
            // The header allocation is checked for size and its first byte. info[1] is the column
            // count and each descriptor takes 8 bytes from offset 22, so 3 columns need at least
            // 46 bytes.
            var info = heap.ReadPage(heap.HeaderId);
            if (info.Length < 22 || info[0] != 124 || info.Length < 22 + 8 * info[1])
            {
                return null;
            }
            var columns = new List<(uint, int, int, int)>();
            for (var i = 0; i < info[1]; i++)
            { // column descriptors
                var descriptor = info.AsSpan(22 + 8 * i, 8);
                // Each descriptor holds a 4-byte tag, a 2-byte cell offset in the row, a 1-byte
                // cell size and a 1-byte presence bit index. Item1 to Item4 of the tuples keep
                // this order throughout the class.
                columns.Add((BinaryPrimitives.ReadUInt32LittleEndian(descriptor), BinaryPrimitives.ReadUInt16LittleEndian(descriptor.Slice(4)), descriptor[6], descriptor[7]));
            }
            // Header fields are the bitmap offset at 6, the row size at 8, the row-id tree id at
            // 10 and the row array id at 14. SaveTable rewrites the field at 14 when the row array
            // moves.
            int bitmapOffset = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(6));
            int recordSize = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(8));
            var rowIndexId = BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(10));
            var rowsId = BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(14));
            // Rows are matched to ids through the row-id column's offset. Without that column
            // (-1), the table is refused.
            var rowIdOffset = columns.Where(entry => entry.Item1 == LtpRowIdTag).Select(entry => entry.Item2).DefaultIfEmpty(-1).First();
            if (recordSize == 0 || rowsId == 0 || rowIdOffset < 0)
            {
                return null;
            }
            var heapChain = ChainedHeap.Open(heap, rowIndexId);
            if (heapChain == null)
            {
                return null;
            }
            RowStore rows;
            // As with cell references, low five bits clear means a heap allocation. Otherwise
            // rowsId names a child whose blocks each hold a chunk of rows.
            if ((rowsId & 31) == 0)
            { // rows are stored in the heap
                rows = new RowStore(btrs.Layout, recordSize, rowIdOffset, new ConstantList<byte[]>(heap.ReadPage(rowsId)), true, rowsId, null, heapChain);
            }
            else
            { // rows are stored in a subnode
                if (!tree.Children.TryGetValue(rowsId, out var rowsNode) || !btrs.CanHoldBlocks(rowsNode.Offset, 1))
                {
                    return null;
                }
                rows = new RowStore(btrs.Layout, recordSize, rowIdOffset, btrs.BlockSize.ReadBlocks(rowsNode.Offset), false, rowsId, rowsNode, heapChain);
            }
            var columnHeaps = new Dictionary<uint, (PageMap, IndexEntry)>();
            // Each returned pair of column tag and child is read as a separate heap.
            // WriteProperties and RemoveProperty use it for that column's values instead of the
            // table heap.
            foreach (var (columnId, subnode) in PstIdentity.SelectRecords(tree, columns.Select(entry => entry.Item1)))
            {
                if (btrs.IsChained(subnode.Offset) || subnode.Length != 0)
                {
                    return null;
                }
                columnHeaps[columnId] = (new PageMap(btrs.BlockSize.ReadBlocks(subnode.Offset), btrs.Layout), subnode);
            }
            if (!btrs.CanHoldBlocks(node.Offset, 1))
            {
                return null;
            }
            return new PropertyTable(tree, heap, columns, bitmapOffset, recordSize, heapChain, rows, columnHeaps);
        }

        /// <summary>
        /// Writes the modified heap, rows and subnodes back and returns the updated node.
        /// </summary>
        private static IndexEntry? SaveTable(
            BlockFile btrs,
            IndexEntry node,
            PropertyTable table,
            List<(uint, byte[])> newSubnodes,
            HashSet<uint> removedSubnodes,
            bool modifyOnly = true)
        {
            var rows = table.RowStore;
            // WritePage is only tried for a changed single-allocation row array, and the move runs
            // only if that write is refused. The new allocation is appended before the old one is
            // freed, then header field 14 is pointed at it.
            if (rows.IsSingleChunk() && rows.HasChanges() && !table.HeapReader.WritePage(rows.GetOwnerId(), rows.GetFirstChunk()))
            { // the rows no longer fit into their allocation, so move them and update the table header
                var newRowsId = table.HeapReader.Append(rows.GetFirstChunk());
                table.HeapReader.Free(rows.GetOwnerId());
                var info = table.HeapReader.ReadPage(table.HeapReader.HeaderId).ToArray();
                BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(14), newRowsId);
                table.HeapReader.WritePage(table.HeapReader.HeaderId, info);
            }
            // Null entries in the flushed page lists mark pages left as they were, as the checks
            // below rely on.
            var heapPages = table.HeapReader.Flush();
            // Column heaps with no changed page are dropped, so only changed ones get new blocks
            // and offsets.
            var columnPages = table.ColumnHeaps.Values
                .Select(columnHeap => (Record: columnHeap.Item2, Pages: columnHeap.Item1.Flush()))
                .Where(entry => entry.Pages.Any(page => page != null))
                .ToList();
            // Room for the table heap, a multi-chunk row subnode and each changed column heap is
            // checked before any WriteBlocks call.
            if (!btrs.CanHoldBlocks(node.Offset, heapPages.Count)
                || !rows.IsSingleChunk() && !btrs.CanHoldBlocks(rows.GetSourceRecord()!.Value.Offset, rows.GetChunkCount())
                || columnPages.Any(entry => !btrs.CanHoldBlocks(entry.Record.Offset, entry.Pages.Count)))
            {
                return null;
            }
            // If no heap page changed, the node keeps its offset.
            var offset = heapPages.All(page => page == null) ? node.Offset : btrs.WriteBlocks(node.Offset, heapPages);
            if (modifyOnly)
            {
                // With modifyOnly, each child whose id does not have all five low bits set and is
                // not a column heap is added to the removed set. Ids with those bits set come from
                // AllocateIndex.
                var columnHeapIds = table.ColumnHeaps.Values.Select(columnHeap => columnHeap.Item2.Id).ToHashSet();
                foreach (var childId in table.TableContext.Children.Keys.Where(key => (key & 31) != 31 && !columnHeapIds.Contains(key)))
                {
                    removedSubnodes.Add(childId);
                }
            }
            // Fast path: the child list needs no rebuild, so only the offset is replaced.
            // IndexEntry is a value type here, so node itself is left as passed.
            if (removedSubnodes.Count == 0 && newSubnodes.Count == 0 && columnPages.Count == 0 && (rows.IsSingleChunk() || !rows.HasChanges()))
            { // the subnodes stay as they are
                var updated = node;
                updated.Offset = offset;
                return updated;
            }
            // Changed column heaps are written first, and their children take the new offsets in
            // the rebuilt list.
            var newOffsets = columnPages.ToDictionary(entry => entry.Record.Id, entry => btrs.WriteBlocks(entry.Record.Offset, entry.Pages));
            var subnodes = table.TableContext.Children.Values
                .Where(child => !removedSubnodes.Contains(child.Id))
                .Select(child =>
                {
                    if (!newOffsets.TryGetValue(child.Id, out var newOffset))
                    {
                        return child;
                    }
                    var moved = child;
                    moved.Offset = newOffset;
                    return moved;
                })
                .ToList();
            // A multi-chunk row store is written to its subnode's blocks. ExportChunks gives null
            // for chunks that need no rewrite, and the row child takes the new offset.
            if (!rows.IsSingleChunk())
            {
                var rowsRecord = rows.GetSourceRecord()!.Value;
                var rowsOffset = btrs.WriteBlocks(rowsRecord.Offset, rows.ExportChunks());
                subnodes = subnodes.Select(child =>
                {
                    if (child.Id != rowsRecord.Id)
                    {
                        return child;
                    }
                    var moved = child;
                    moved.Offset = rowsOffset;
                    return moved;
                }).ToList();
            }
            // Each new value subnode is listed with its allocated id and the ComputeHash of its
            // bytes.
            subnodes.AddRange(newSubnodes.Select(subnode => new IndexEntry(subnode.Item1, ((BlockHashTree)btrs).ComputeHash(subnode.Item2), 0ul, 0u)));
            btrs.FreeBlocksWhere(node.Length, subnodeId => !removedSubnodes.Contains(subnodeId));
            var result = node;
            result.Offset = offset;
            // Length is computed from the rebuilt child list, so it changes whenever that list
            // changes.
            result.Length = ((BlockHashTree)btrs).ComputeHashOfBuffers(subnodes);
            return result;
        }

        /// <summary>
        /// A table context read from a node.
        /// </summary>
        private sealed record PropertyTable(
            BlockTree TableContext,
            PageMap HeapReader,
            List<(uint, int, int, int)> Columns,
            int BitmapOffset,
            int RecordSize,
            ChainedHeap HeapChain,
            RowStore RowStore,
            Dictionary<uint, (PageMap, IndexEntry)> ColumnHeaps)
        {
            /// <summary>
            /// Next value subnode number: one past the highest (key &gt;&gt; 5) among children with
            /// all five low bits set, or 1024 if there are none. E.g. a child id of (1030 &lt;&lt;
            /// 5) | 31 gives 1031.
            /// </summary>
            private uint nextIndex = TableContext.Children.Keys
                .Where(key => (key & 31) == 31)
                .Select(key => (key >> 5) + 1)
                .DefaultIfEmpty(1024u)
                .Max();

            /// <summary>
            /// Math.Max keeps numbers at 1024 or above. With nextIndex 1031 this returns (1031
            /// &lt;&lt; 5) | 31 = 33023 and advances nextIndex to 1032.
            /// </summary>
            public uint AllocateIndex() => Math.Max(nextIndex++, 1024u) << 5 | 31;
        }

        /// <summary>
        /// The rows of a table context, kept either in one heap allocation or in the blocks of a subnode.
        /// </summary>
        private sealed class RowStore
        {
            /// <summary>
            /// Bytes per block payload; a full chunk is padded to this size before a new chunk is
            /// started.
            /// </summary>
            private readonly int chunkCapacity;
            private readonly IReadOnlyList<byte[]> source;
            /// <summary>
            /// Working copies of the chunks; null means not yet copied from source.
            /// </summary>
            private readonly List<byte[]?> chunks;
            private readonly int recordSize;
            private readonly int rowIdOffset;
            private readonly int rowsPerChunk;
            private readonly ChainedHeap index;
            /// <summary>
            /// Kept so HasChanges notices chunks added or dropped, and so export treats chunks past
            /// this count as new.
            /// </summary>
            private readonly int originalChunkCount;
            private readonly bool singleChunk;
            private readonly uint ownerId;
            private readonly IndexEntry? sourceRecord;
            private readonly HashSet<int> modifiedChunks = new HashSet<int>();
            private int rowCount;

            public RowStore(PageLayout layout, int recordSize, int rowIdOffset, IReadOnlyList<byte[]> source, bool singleChunk, uint ownerId, IndexEntry? sourceRecord, ChainedHeap index)
            {
                chunkCapacity = layout.MaxPayloadSize;
                this.source = source;
                chunks = Enumerable.Repeat<byte[]?>(null, source.Count).ToList();
                this.recordSize = recordSize;
                this.rowIdOffset = rowIdOffset;
                this.singleChunk = singleChunk;
                this.ownerId = ownerId;
                this.sourceRecord = sourceRecord;
                this.index = index;
                // A single-chunk store never splits rows. Otherwise a chunk holds only whole rows:
                // a capacity of 1000 with 64-byte rows gives 15 rows and 40 unused bytes.
                rowsPerChunk = singleChunk ? int.MaxValue : chunkCapacity / recordSize;
                originalChunkCount = source.Count;
                // Only the last chunk may be partly filled. E.g. 3 chunks of 15 rows whose last
                // chunk has 320 bytes of 64-byte rows give 2 * 15 + 5 = 35 rows.
                rowCount = singleChunk
                    ? LoadChunk(0).Length / recordSize
                    : (source.Count - 1) * rowsPerChunk + LoadChunk(source.Count - 1).Length / recordSize;
            }

            public bool IsSingleChunk() => singleChunk;

            public uint GetOwnerId() => ownerId;

            public IndexEntry? GetSourceRecord() => sourceRecord;

            public int GetRowCount() => rowCount;

            public int GetChunkCount() => chunks.Count;

            public byte[] GetFirstChunk() => LoadChunk(0);

            /// <summary>
            /// Adding or dropping a chunk counts as a change even when no chunk was marked.
            /// </summary>
            public bool HasChanges() => modifiedChunks.Count > 0 || chunks.Count != originalChunkCount;

            /// <summary>
            /// Marks the chunk as changed before handing out the span, since callers may write
            /// through it. ReadRowId reads without marking.
            /// </summary>
            public Span<byte> GetRowSpan(int row)
            {
                var chunk = singleChunk ? 0 : row / rowsPerChunk;
                modifiedChunks.Add(chunk);
                return LoadChunk(chunk).AsSpan((singleChunk ? row : row % rowsPerChunk) * recordSize, recordSize);
            }

            public uint ReadRowId(int row)
            {
                var chunk = singleChunk ? 0 : row / rowsPerChunk;
                return BinaryPrimitives.ReadUInt32LittleEndian(LoadChunk(chunk).AsSpan((singleChunk ? row : row % rowsPerChunk) * recordSize + rowIdOffset));
            }

            /// <summary>
            /// The tree's row index is checked for range and against the id stored in that row, so
            /// a stale or out-of-range value reads as -1.
            /// </summary>
            public int FindRowIndex(uint id)
            {
                var row = index.FindIndex(id);
                if (row < 0 || row >= rowCount || ReadRowId(row) != id)
                {
                    return -1;
                }
                return row;
            }

            /// <summary>
            /// Returns false only when a single-chunk store would pass MaxAllocationSize, e.g. 3500
            /// bytes plus an 84-byte row is 3584, over 3580.
            /// </summary>
            public bool AppendRow(byte[] row)
            {
                var last = chunks.Count - 1;
                if (singleChunk)
                {
                    if (LoadChunk(0).Length + recordSize > MaxAllocationSize)
                    {
                        return false;
                    }
                    chunks[0] = [.. LoadChunk(0), .. row];
                }
                else if (LoadChunk(last).Length / recordSize < rowsPerChunk)
                {
                    chunks[last] = [.. LoadChunk(last), .. row];
                }
                else
                { // the last chunk is full: pad it to the full block size and start a new one
                    var padded = new byte[chunkCapacity];
                    LoadChunk(last).CopyTo(padded, 0);
                    chunks[last] = padded;
                    chunks.Add(row);
                }
                // last is the index from before any chunk was added. A newly added chunk counts as
                // changed through the larger chunk count and its export past originalChunkCount.
                modifiedChunks.Add(last);
                rowCount++;
                return true;
            }

            /// <summary>
            /// The row to drop must already have been moved into the last slot. RemoveProperty also
            /// keeps at least one row, so the count never goes below zero from this path.
            /// </summary>
            public void RemoveLastRow()
            {
                rowCount--;
                if (singleChunk)
                {
                    chunks[0] = LoadChunk(0)[..(rowCount * recordSize)];
                    modifiedChunks.Add(0);
                    return;
                }
                // If the last chunk becomes empty, it is dropped and the previous, padded chunk is
                // trimmed to full rows. E.g. with 15 rows per chunk and 16 rows, removal leaves
                // 15, the second chunk goes, and the first is cut to 15 * recordSize bytes.
                var rowsInLastChunk = rowCount - (chunks.Count - 1) * rowsPerChunk;
                if (rowsInLastChunk == 0)
                {
                    chunks.RemoveAt(chunks.Count - 1);
                    rowsInLastChunk = rowsPerChunk;
                }
                var last = chunks.Count - 1;
                chunks[last] = LoadChunk(last)[..(rowsInLastChunk * recordSize)];
                modifiedChunks.Add(last);
            }

            /// <summary>
            /// One entry per current chunk, null where the stored block can stay.
            /// </summary>
            public List<byte[]?> ExportChunks() => chunks.Select((_, chunk) => GetChangedChunk(chunk)).ToList();

            /// <summary>
            /// Copies a source chunk on first use, so edits never write into source.
            /// </summary>
            private byte[] LoadChunk(int chunk) => chunks[chunk] ??= source[chunk].ToArray();

            private byte[]? GetChangedChunk(int chunk)
            {
                if (!modifiedChunks.Contains(chunk) && chunk < originalChunkCount)
                {
                    return null;
                }
                return LoadChunk(chunk);
            }
        }

        /// <summary>
        /// The B-tree on the heap that maps row ids to row indices.
        /// </summary>
        private sealed class ChainedHeap
        {
            /// <summary>
            /// Keys are 4 bytes; values are 2 or 4 bytes as read from the header. levels counts
            /// index levels above the leaves, with 0 meaning the root is itself a leaf.
            /// </summary>
            private const int KeySize = 4;
            private readonly PageMap heap;
            private readonly uint headerId;
            private readonly int valueSize;
            private int levels;
            private uint rootId;

            private ChainedHeap(PageMap heap, uint headerId, int valueSize, int levels, uint rootId)
            {
                this.heap = heap;
                this.headerId = headerId;
                this.valueSize = valueSize;
                this.levels = levels;
                this.rootId = rootId;
            }

            /// <summary>
            /// Reads the tree header: a marker byte, key size (must be 4), value size (2 or 4),
            /// level count and root id at offset 4. A root of 0 also yields null, which makes
            /// LoadTable refuse the table.
            /// </summary>
            public static ChainedHeap? Open(PageMap heap, uint headerId)
            {
                var header = heap.ReadPage(headerId);
                if (header.Length < 8 || header[0] != 0xB5 || header[1] != KeySize || header[2] is not (2 or 4))
                {
                    return null;
                }
                var root = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                return root == 0 ? null : new ChainedHeap(heap, headerId, header[2], header[3], root);
            }

            public bool Contains(uint key) => FindIndex(key) >= 0;

            /// <summary>
            /// Returns the stored value for key, which the table uses as a row index, or -1 if the
            /// key is absent.
            /// </summary>
            public int FindIndex(uint key)
            {
                var leafId = Descend(key).Item1;
                var leaf = heap.ReadPage(leafId);
                var slot = FindSlot(leaf, key, out var found);
                if (!found)
                {
                    return -1;
                }
                return ReadValue(leaf, slot);
            }

            /// <summary>
            /// Used after a row moves to a new slot. The key must already be in the tree; otherwise
            /// InvalidDataException is thrown.
            /// </summary>
            public void UpdateSlot(uint key, int value)
            {
                var leafId = Descend(key).Item1;
                var leaf = heap.ReadPage(leafId).ToArray();
                var slot = FindSlot(leaf, key, out var found);
                if (!found)
                {
                    throw new InvalidDataException(StringTable.GetString805() + key.ToString(StringTable.GetString506()) + StringTable.GetString806());
                }
                WriteValue(leaf, slot, value);
                heap.WritePage(leafId, leaf);
            }

            /// <summary>
            /// Inserts key in sorted place in its leaf. A leaf that would pass MaxAllocationSize is
            /// split in halves, and the right half is added to the parent, or to a new root if the
            /// leaf was the root. Returns false for a duplicate key or a parent too full for
            /// another 8-byte entry; parents themselves are not split.
            /// </summary>
            public bool InsertEntry(uint key, int value)
            {
                var (leafId, path) = Descend(key);
                var leaf = heap.ReadPage(leafId);
                var slot = FindSlot(leaf, key, out var found);
                var rowSize = KeySize + valueSize;
                if (found)
                {
                    return false;
                }
                // The grown leaf is built from the entries before slot, then the new entry, then
                // the rest. With 6-byte entries and slot 2, the new key lands at bytes 12 to 15.
                var updated = new byte[leaf.Length + rowSize];
                leaf.AsSpan(0, slot * rowSize).CopyTo(updated);
                BinaryPrimitives.WriteUInt32LittleEndian(updated.AsSpan(slot * rowSize), key);
                WriteValue(updated, slot, value);
                leaf.AsSpan(slot * rowSize).CopyTo(updated.AsSpan((slot + 1) * rowSize));
                if (updated.Length <= MaxAllocationSize)
                {
                    ReplacePage(leafId, updated, path);
                    // A new smallest key in the leaf must also become the key of the parent
                    // entries that point at it.
                    if (slot == 0)
                    {
                        UpdateKeys(path, key);
                    }
                    return true;
                }
                // Checked before anything is split, so a refusal leaves the tree unchanged.
                if (path.Count > 0 && heap.ReadPage(path[^1].Item1).Length + 4 + 4 > MaxAllocationSize)
                { // the parent cannot take another entry
                    return false;
                }
                // split the leaf into two halves
                var half = updated.Length / rowSize / 2 * rowSize;
                var rightId = heap.Append(updated[half..]);
                ReplacePage(leafId, updated[..half], path);
                if (slot == 0)
                {
                    UpdateKeys(path, key);
                }
                // Index entries are 8 bytes: the first key of the child, then the child's heap id.
                var rightEntry = new byte[8];
                updated.AsSpan(half, 4).CopyTo(rightEntry);
                BinaryPrimitives.WriteUInt32LittleEndian(rightEntry.AsSpan(4), rightId);
                if (path.Count == 0)
                { // the root was split, so add a new level
                    // The old root, now the left half, becomes the first child. The new root page
                    // and the raised level count are written to the header.
                    var leftEntry = new byte[8];
                    updated.AsSpan(0, 4).CopyTo(leftEntry);
                    BinaryPrimitives.WriteUInt32LittleEndian(leftEntry.AsSpan(4), rootId);
                    rootId = heap.Append([.. leftEntry, .. rightEntry]);
                    levels++;
                    var header = heap.ReadPage(headerId).ToArray();
                    header[3] = (byte)levels;
                    BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), rootId);
                    heap.WritePage(headerId, header);
                    return true;
                }
                var (parentId, parentSlot) = path[^1];
                var parent = heap.ReadPage(parentId);
                // The right half's entry goes right after the slot that led to the leaf, keeping
                // the parent's keys sorted.
                var split = (parentSlot + 1) * 8;
                ReplacePage(parentId, [.. parent.AsSpan(0, split), .. rightEntry, .. parent.AsSpan(split)], path.Slice(0, path.Count - 1));
                return true;
            }

            /// <summary>
            /// Returns false if the key is missing or is the leaf's only entry, so leaves never
            /// become empty and are never merged.
            /// </summary>
            public bool RemoveEntry(uint key)
            {
                var (leafId, path) = Descend(key);
                var leaf = heap.ReadPage(leafId);
                var slot = FindSlot(leaf, key, out var found);
                var rowSize = KeySize + valueSize;
                if (!found || leaf.Length == rowSize)
                {
                    return false;
                }
                var updated = new byte[leaf.Length - rowSize];
                leaf.AsSpan(0, slot * rowSize).CopyTo(updated);
                leaf.AsSpan((slot + 1) * rowSize).CopyTo(updated.AsSpan(slot * rowSize));
                heap.WritePage(leafId, updated);
                // Removing the first entry makes the next key the leaf's smallest, and it is
                // propagated up.
                if (slot == 0)
                {
                    UpdateKeys(path, BinaryPrimitives.ReadUInt32LittleEndian(updated));
                }
                return true;
            }

            /// <summary>
            /// Writes the page, moving it and updating its reference if it no longer fits.
            /// </summary>
            private void ReplacePage(uint pageId, byte[] data, List<(uint, int)> path)
            {
                if (heap.WritePage(pageId, data))
                {
                    return;
                }
                // Append comes before Free. The new id is then stored in the header if the page
                // was the root, or else in the parent's entry at parentSlot * 8 + 4.
                var newId = heap.Append(data);
                heap.Free(pageId);
                if (path.Count == 0)
                {
                    var header = heap.ReadPage(headerId).ToArray();
                    BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), newId);
                    heap.WritePage(headerId, header);
                    rootId = newId;
                    return;
                }
                var (parentId, parentSlot) = path[^1];
                var parent = heap.ReadPage(parentId).ToArray();
                BinaryPrimitives.WriteUInt32LittleEndian(parent.AsSpan(parentSlot * 8 + 4), newId);
                heap.WritePage(parentId, parent);
            }

            /// <summary>
            /// Walks from the root to the leaf that holds the key, recording the visited pages and slots.
            /// </summary>
            private (uint, List<(uint, int)>) Descend(uint key)
            {
                var pageId = rootId;
                var path = new List<(uint, int)>();
                for (var level = levels; level > 0; level--)
                {
                    var page = heap.ReadPage(pageId);
                    var slot = 0;
                    for (var j = 1; (j + 1) * 8 <= page.Length; j++)
                    {
                        if (BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(j * 8)) <= key)
                        {
                            slot = j;
                        }
                    }
                    path.Add((pageId, slot));
                    pageId = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(slot * 8 + 4));
                }
                return (pageId, path);
            }

            /// <summary>
            /// Propagates a changed first key of a page up through the parents.
            /// </summary>
            private void UpdateKeys(List<(uint, int)> path, uint key)
            {
                for (var i = path.Count - 1; i >= 0; i--)
                {
                    var page = heap.ReadPage(path[i].Item1).ToArray();
                    BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(path[i].Item2 * 8), key);
                    heap.WritePage(path[i].Item1, page);
                    if (path[i].Item2 != 0)
                    {
                        break;
                    }
                }
            }

            /// <summary>
            /// Linear scan to the first entry not less than key. The slot equals the entry count
            /// when key is larger than all of them, and found is set only on an exact match: with
            /// keys 3, 7 and 9, key 8 gives slot 2, not found.
            /// </summary>
            private int FindSlot(byte[] page, uint key, out bool found)
            {
                var rowSize = KeySize + valueSize;
                var slot = 0;
                while ((slot + 1) * rowSize <= page.Length && BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(slot * rowSize)) < key)
                {
                    slot++;
                }
                found = (slot + 1) * rowSize <= page.Length
                    && BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(slot * rowSize)) == key;
                return slot;
            }

            private int ReadValue(byte[] page, int slot)
            {
                // Two-byte values are read unsigned.
                var data = page.AsSpan(slot * (KeySize + valueSize) + KeySize);
                return valueSize == 4
                    ? (int)BinaryPrimitives.ReadUInt32LittleEndian(data)
                    : BinaryPrimitives.ReadUInt16LittleEndian(data);
            }

            private void WriteValue(byte[] page, int slot, int value)
            {
                var data = page.AsSpan(slot * (KeySize + valueSize) + KeySize);
                if (valueSize == 4)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)value);
                }
                else
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)value);
                }
            }
        }
    }
}
