/*
 * Reads entries out of a node's block list. The first block must be at least 12 bytes with
 * signature byte 0xEC at offset 2. Ids whose low five bits are zero name an entry inside one
 * block: the id decodes to a block index and a 1-based entry index, which is looked up in that
 * block's offset map. Other ids are found in the node's child table and rebuilt from the child's
 * own blocks. ReadIndexEntries treats one such entry as a header and walks a fixed-width record
 * tree down to its leaves.
 */
using Localization;

namespace PstStorage;

internal sealed class BlockHeader {
	private readonly BlockTree tree;
	private readonly byte formatVersion;
	private readonly uint blockId;

	public BlockHeader(BlockTree tree) {
		this.tree = tree;
		var first = tree.Blocks.FirstOrDefault();
		var data = first ?? throw new InvalidDataException(StringTable.GetString515() + tree.NodeId.ToString(StringTable.GetString506()) + StringTable.GetString527());

		if (data.Length < 12 || data[2] != 0xEC)
			throw new InvalidDataException(StringTable.GetString515() + tree.NodeId.ToString(StringTable.GetString506()) + StringTable.GetString528());

		// Byte 3 is kept as the version and bytes 4..7 as a little-endian id; the 12-byte minimum
		// checked above covers both.
		this.formatVersion = data[3];
		this.blockId = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
	}
	
	public byte FormatVersion => this.formatVersion;
	public uint BlockId => this.blockId;
	public BlockTree Tree => this.tree;

	public ReadOnlySpan<byte> GetSpan(uint id) {
		// Id 0 yields an empty span instead of an error, so callers can pass 0 for an absent
		// entry.
		if (id == 0) return default;

		var location = this.ResolveEntry(id);
		int blockIndex = location.Item1, offset = location.Item2, length = location.Item3;
		return this.tree.Blocks[blockIndex].AsSpan(offset, length);
	}

	public static (int BlockIndex, int BlockOffset) LocateEntry(uint id, AlnoTo.Office.Mail.Pst.PstFormat format) => PageLayout.ForFormat(format).DecodeRef(id);

	/// <summary>
	/// Returns block index, start offset and length of an in-block entry; the block's first two
	/// bytes give the map offset, the map holds a count, two more bytes, then count+1 boundaries,
	/// and entry n spans boundary n-1 to boundary n.
	/// </summary>
	public (int, int, int) ResolveEntry(uint id) {
		var reference = LocateEntry(id, this.tree.Format);
		int blockIndex = reference.BlockIndex, entryIndex = reference.BlockOffset;
		var blocks = this.tree.Blocks;
		// A nonzero low five bits marks a child-node id, which has no in-block location; a zero
		// entry index is rejected because indexes are 1-based.
		if ((id & 0x1F) != 0 || entryIndex == 0 || blockIndex >= blocks.Count)
			throw new InvalidDataException(StringTable.GetString529() + id.ToString(StringTable.GetString506()) + StringTable.GetString530() + this.tree.NodeId.ToString(StringTable.GetString506()) + StringTable.GetString531());
		var block = blocks[blockIndex];
		var mapOffset = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block);
		// A map offset too close to the end yields count -1, which is below every valid entry
		// index, so the next check rejects it.
		var entryCount = mapOffset + 2 > block.Length ? -1 : (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(mapOffset));
		// The end boundary is read at mapOffset+4+2*entryIndex, so two more bytes must fit; e.g.
		// entry 3 needs mapOffset+12 bytes.
		if (entryCount < entryIndex || mapOffset + 4 + 2 * (entryIndex + 1) > block.Length)
			throw new InvalidDataException(StringTable.GetString529() + id.ToString(StringTable.GetString506()) + StringTable.GetString530() + this.tree.NodeId.ToString(StringTable.GetString506()) + StringTable.GetString532());
		var start = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(mapOffset + 4 + 2 * (entryIndex - 1)));
		var end = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(mapOffset + 4 + 2 * entryIndex));
		if (start > end || end > block.Length)
			throw new InvalidDataException(StringTable.GetString529() + id.ToString(StringTable.GetString506()) + StringTable.GetString530() + this.tree.NodeId.ToString(StringTable.GetString506()) + StringTable.GetString533());

		return (blockIndex, start, end - start);
	}

	public byte[] ReadBytes(uint id) {
		if (id == 0) return [];
		// In-block entries are copied out so the result does not alias the cached block.
		if ((id & 0x1F) == 0) return this.GetSpan(id).ToArray();
		// Child ids are resolved through the child table and all their blocks are joined; a
		// missing child throws.
		var data = this.tree.Child(id)?.Assemble();
		return data ?? throw new InvalidDataException(StringTable.GetString534() + id.ToString(StringTable.GetString506()) + StringTable.GetString535() + this.tree.NodeId.ToString(StringTable.GetString506()) + StringTable.GetString18());
	}

	public List<(byte[] Key, byte[] Value)> ReadIndexEntries(uint id) {
		var header = this.GetSpan(id);
		if (header.Length < 8 || header[0] != 0xB5)
			throw new InvalidDataException(StringTable.GetString536() + this.tree.NodeId.ToString(StringTable.GetString506()) + StringTable.GetString537() + id.ToString(StringTable.GetString506()) + StringTable.GetString538());
		// Header bytes 1..3 give key size, value size and tree depth; bytes 4..7 hold the root
		// entry id.
		var keySize = (int)header[1];
		var valueSize = (int)header[2];
		var depth = (int)header[3];
		List<(byte[], byte[])> entries = [];
		this.CollectEntries(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[4..]), depth, keySize, valueSize, entries);
		return entries;
	}

	/// <summary>
	/// Depth-first walk: interior records are a key plus a 4-byte child entry id, leaf records a
	/// key plus a value, so leaves are appended in storage order; e.g. keySize 4, valueSize 6,
	/// depth 1 gives 8-byte root records pointing to 10-byte leaf records.
	/// </summary>
	private void CollectEntries(uint id, int depth, int keySize, int valueSize, List<(byte[] Key, byte[] Value)> liste) {
		if (id == 0) return;
		var data = this.GetSpan(id);
		var recordSize = keySize + (depth > 0 ? 4 : valueSize);
		// A zero record size would never advance the loop below.
		if (recordSize == 0)
			throw new InvalidDataException(StringTable.GetString539() + this.tree.NodeId.ToString(StringTable.GetString506()) + StringTable.GetString540());
		// Trailing bytes shorter than one record are ignored.
		for (var position = 0; position + recordSize <= data.Length; position += recordSize) {
			if (depth > 0)
				this.CollectEntries(
					System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data[(position + keySize)..]),
					depth - 1, keySize, valueSize,
					liste);
			else
				liste.Add((data.Slice(position, keySize).ToArray(), data.Slice(position + keySize, valueSize).ToArray()));
		}
	}
}
