/*
 * Reads a file laid out as two page-based B-trees, a node tree keyed by 32-bit ids and a block
 * tree keyed by block ids, and returns node entries and block bytes from it. Open checks a
 * fixed-size header and takes the format, the encryption byte and both tree roots from it. Lookups
 * walk the trees through SearchBtree, which reads pages through a shared cache; ReadBlock then
 * reads, ciphers and, where needed, inflates block data. All stream access goes through ReadAt
 * under one lock, because the stream position is shared. BlockList defers block reads until an
 * index is first asked for.
 */
namespace PstStorage;
/// <summary>
/// Immutable value describing one node-tree hit or one leaf of an entry tree, with field-by-field
/// value equality.
/// </summary>
internal readonly struct IndexEntry : System.IEquatable<IndexEntry> {
	private readonly uint id;
	private readonly ulong offset;
	private readonly ulong length;
	private readonly uint flags;

	public IndexEntry(uint id, ulong offset, ulong length, uint flags) {
		this.id = id;
		this.offset = offset;
		this.length = length;
		this.flags = flags;
	}

	public uint Id {
		get {
			return id;
		}
		init {
			id = value;
		}
	}

	public ulong Offset {
		get {
			return offset;
		}
		init {
			offset = value;
		}
	}

	public ulong Length {
		get {
			return length;
		}
		init {
			length = value;
		}
	}

	public uint Flags {
		get {
			return flags;
		}
		init {
			flags = value;
		}
	}

	/// <summary>
	/// Text is built from string-table pieces: a type label and an opener, then the four members
	/// from PrintMembers, a space and a closing brace.
	/// </summary>
	public override string ToString() {
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		builder.Append(Localization.StringTable.GetString564());
		builder.Append(Localization.StringTable.GetString7());
		if (PrintMembers(builder)) {
			builder.Append(' ');
		}
		builder.Append('}');
		return builder.ToString();
	}

	private bool PrintMembers(System.Text.StringBuilder builder) {
		builder.Append(Localization.StringTable.GetString565());
		builder.Append(Id.ToString());
		builder.Append(Localization.StringTable.GetString566());
		builder.Append(Offset.ToString());
		builder.Append(Localization.StringTable.GetString567());
		builder.Append(Length.ToString());
		builder.Append(Localization.StringTable.GetString568());
		builder.Append(Flags.ToString());
		return true;
	}

	public static bool operator !=(IndexEntry left, IndexEntry right) {
		return !(left == right);
	}

	public static bool operator ==(IndexEntry left, IndexEntry right) {
		return left.Equals(right);
	}

	/// <summary>
	/// Folds the four field hashes in declaration order with the constant multiplier, so entries
	/// that differ only in the order of their values still tend to hash apart.
	/// </summary>
	public override int GetHashCode() {
		return (((System.Collections.Generic.EqualityComparer<uint>.Default.GetHashCode(id) * -1521134295 + System.Collections.Generic.EqualityComparer<ulong>.Default.GetHashCode(offset)) * -1521134295 + System.Collections.Generic.EqualityComparer<ulong>.Default.GetHashCode(length)) * -1521134295) + System.Collections.Generic.EqualityComparer<uint>.Default.GetHashCode(flags);
	}

	public override bool Equals(object obj) {
		return obj is IndexEntry && Equals((IndexEntry)obj);
	}

	public bool Equals(IndexEntry other) {
		return System.Collections.Generic.EqualityComparer<uint>.Default.Equals(id, other.id) && System.Collections.Generic.EqualityComparer<ulong>.Default.Equals(offset, other.offset) && System.Collections.Generic.EqualityComparer<ulong>.Default.Equals(length, other.length) && System.Collections.Generic.EqualityComparer<uint>.Default.Equals(flags, other.flags);
	}

	public void Deconstruct(out uint id, out ulong offset, out ulong length, out uint flags) {
		id = Id;
		offset = Offset;
		length = Length;
		flags = Flags;
	}
}
/// <summary>
/// One instance serves concurrent callers: the page cache and the stream position are touched only
/// under sync, and the tree roots and format are fixed at construction.
/// </summary>
internal sealed class PstReader : System.IDisposable {
	/// <summary>
	/// Upper bound on any single read, 1 MiB, so a corrupt size field cannot force a huge
	/// allocation.
	/// </summary>
	private const int MaxReadSize = 1048576;

	private readonly System.IO.Stream stream;

	private readonly bool ownsStream;

	/// <summary>
	/// Guards both pageCache and the stream's Position-then-Read pair.
	/// </summary>
	private readonly System.Threading.Lock sync = new();

	/// <summary>
	/// Keyed by file offset; pages are never evicted, so memory grows with the number of distinct
	/// pages visited.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<long, byte[]> pageCache = new System.Collections.Generic.Dictionary<long, byte[]>();

	private readonly ulong nodeBtreeRoot;

	private readonly ulong blockBtreeRoot;

	private readonly AlnoTo.Office.Mail.Pst.PstFormat format;

	private readonly byte encryptionType;

	private readonly bool hasClientMagic;

	private PstReader(System.IO.Stream stream, bool ownsStream, AlnoTo.Office.Mail.Pst.PstFormat format, byte encryptionType, ulong nodeBtreeRoot, ulong blockBtreeRoot, bool hasClientMagic) {
		this.stream = stream;
		this.ownsStream = ownsStream;
		this.format = format;
		this.encryptionType = encryptionType;
		this.nodeBtreeRoot = nodeBtreeRoot;
		this.blockBtreeRoot = blockBtreeRoot;
		this.hasClientMagic = hasClientMagic;
	}

	public AlnoTo.Office.Mail.Pst.PstFormat Format {
		get {
			return format;
		}
	}

	public byte EncryptionType {
		get {
			return encryptionType;
		}
	}

	public bool HasClientMagic {
		get {
			return hasClientMagic;
		}
	}

	/// <summary>
	/// Width of every pointer and key read by ReadPointer: 4 bytes only for Ansi, 8 for Unicode and
	/// for every other format.
	/// </summary>
	public int PointerSize {
		get {
			return Format switch {
				AlnoTo.Office.Mail.Pst.PstFormat.Ansi => 4,
				AlnoTo.Office.Mail.Pst.PstFormat.Unicode => 8,
				_ => 8
			};
		}
	}

	/// <summary>
	/// Size of each B-tree page; ReadTrailer and ReadPage use offsets that assume this size for
	/// each format.
	/// </summary>
	private int PageSize {
		get {
			return Format == AlnoTo.Office.Mail.Pst.PstFormat.Unicode4K ? 4096 : 512;
		}
	}

	/// <summary>
	/// Rejects streams shorter than the 564-byte header, then reads the header from position 0,
	/// which moves the caller's stream. The version word decides the format, and the format decides
	/// where the roots and the encryption byte are read.
	/// </summary>
	public static PstReader Open(System.IO.Stream stream, bool ownsStream) {
		byte[] header = new byte[564];
		if (stream.Length < header.Length) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString569());
		}
		stream.Position = 0L;
		System.Span<byte> span = new System.Span<byte>(header);
		stream.ReadExactly(span);
		// The first four bytes must match exactly, otherwise the stream is rejected before any
		// other field is trusted.
		if (header[0] != 33 || header[1] != 66 || header[2] != 68 || header[3] != 78) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString570());
		}
		// Both values are little-endian 16-bit words, at offsets 8 and 10.
		ushort clientMagic = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new System.Span<byte>(header).Slice(8));
		ushort version = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new System.Span<byte>(header).Slice(10));
		AlnoTo.Office.Mail.Pst.PstFormat pstFormat;
		switch (version) {
			case 14:
			case 15:
				pstFormat = AlnoTo.Office.Mail.Pst.PstFormat.Ansi;
				break;
			case 23:
				pstFormat = AlnoTo.Office.Mail.Pst.PstFormat.Unicode;
				break;
			case 36:
				pstFormat = AlnoTo.Office.Mail.Pst.PstFormat.Unicode4K;
				break;
			default:
				throw new System.IO.InvalidDataException(Localization.StringTable.GetString571() + version.ToString() + Localization.StringTable.GetString18());
		}
		ulong nodeRoot;
		ulong blockRoot;
		byte cryptMethod;
		// Ansi headers hold 32-bit roots at 188 and 196 and the encryption byte at 461; other
		// formats hold 64-bit roots at 224 and 240 and the byte at 513.
		if (pstFormat == AlnoTo.Office.Mail.Pst.PstFormat.Ansi) {
			nodeRoot = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(new System.Span<byte>(header).Slice(188));
			blockRoot = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(new System.Span<byte>(header).Slice(196));
			cryptMethod = header[461];
		}
		else {
			nodeRoot = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(new System.Span<byte>(header).Slice(224));
			blockRoot = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(new System.Span<byte>(header).Slice(240));
			cryptMethod = header[513];
		}
		// Only the values 0, 1 and 2 are accepted for the encryption byte.
		if (cryptMethod > 2) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString572() + cryptMethod + Localization.StringTable.GetString225());
		}
		// HasClientMagic is true only when the word at offset 8 equals this constant; the result
		// never fails the open.
		return new PstReader(stream, ownsStream, pstFormat, cryptMethod, nodeRoot, blockRoot, clientMagic == 20307);
	}

	/// <summary>
	/// Uses a throwaway Open only to check the header and copy its format, encryption and client
	/// flag, then swaps in the given roots. Neither reader owns the stream, so disposing the
	/// temporary one leaves the stream open.
	/// </summary>
	public static PstReader OpenAt(System.IO.Stream stream, ulong nodeBtreeRoot, ulong blockBtreeRoot) {
		using PstReader reader = Open(stream, false);
		return new PstReader(stream, false, reader.Format, reader.EncryptionType, nodeBtreeRoot, blockBtreeRoot, reader.HasClientMagic);
	}

	/// <summary>
	/// Returns null when the node tree has no entry for the id.
	/// </summary>
	public IndexEntry? FindEntry(uint id) {
		byte[] found = SearchBtree(nodeBtreeRoot, id, false);
		if (found != null) {
			byte[] entry = found;
			int pointerSize = PointerSize;
			// The entry is read as key, then two pointers, then a 32-bit flags word; with Ansi
			// 4-byte pointers they sit at offsets 4, 8 and 12, and with 8-byte pointers at 8, 16
			// and 24.
			return new IndexEntry(id, ReadPointer(entry, pointerSize), ReadPointer(entry, 2 * pointerSize), System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(new System.Span<byte>(entry).Slice(3 * pointerSize)));
		}

		return null;
	}

	/// <summary>
	/// Id 0 yields an empty list. Otherwise every data block reachable from the id is read eagerly,
	/// in order.
	/// </summary>
	public System.Collections.Generic.List<byte[]> ReadBlocks(ulong blockId) {
		System.Collections.Generic.List<byte[]> list = new System.Collections.Generic.List<byte[]>();
		if (blockId != 0) {
			CollectBlocks(blockId, list, 0);
		}
		return list;
	}

	/// <summary>
	/// Lazy counterpart of ReadBlocks. Id 0 or an id with bit 0x2 clear is treated as a single data
	/// block, giving a list of zero or one item.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<byte[]> ReadBlockView(ulong blockId) {
		if (blockId == 0UL || (blockId & 2UL) == 0UL) {
			System.Collections.Generic.List<ulong> ids = new System.Collections.Generic.List<ulong>();
			if (blockId != 0UL) {
				ids.Add(blockId);
			}
			return new BlockList(this, ids);
		}
		byte[] block = ReadBlock(blockId);
		// Only a list block whose first two bytes are both 1 is expanded lazily; anything else
		// falls back to the eager ReadBlocks, which also throws on malformed list blocks.
		if (block.Length < 8 || block[0] != 1 || block[1] != 1) {
			return ReadBlocks(blockId);
		}
		int pointerSize = PointerSize;
		int count = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new System.Span<byte>(block).Slice(2));
		// Child ids start at byte 8, one pointer each; ids whose slot would run past the block end
		// are dropped, so the list may hold fewer than count items.
		return new BlockList(this, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, count), (int i) => 8 + (i + 1) * pointerSize <= block.Length), (int i) => ReadPointer(block, 8 + i * pointerSize))));
	}

	/// <summary>
	/// Later entries with the same id overwrite earlier ones in the dictionary.
	/// </summary>
	public System.Collections.Generic.Dictionary<uint, IndexEntry> ReadEntries(ulong blockId) {
		System.Collections.Generic.Dictionary<uint, IndexEntry> dictionary = new System.Collections.Generic.Dictionary<uint, IndexEntry>();
		if (blockId != 0) {
			CollectEntries(blockId, dictionary, 0);
		}
		return dictionary;
	}

	public void Dispose() {
		if (ownsStream) {
			stream.Dispose();
		}
	}

	/// <summary>
	/// An id with bit 0x2 clear is a data block and is appended as is. Any other id must be a list
	/// block (first byte 1) no deeper than depth 2, else the read throws.
	/// </summary>
	private void CollectBlocks(ulong blockId, System.Collections.Generic.List<byte[]> blocks, int depth) {
		byte[] block = ReadBlock(blockId);
		if ((blockId & 2L) == 0) {
			blocks.Add(block);
		}
		else {
			// The depth check bounds recursion to three list levels, so a block that lists itself
			// cannot recurse forever.
			if (block.Length < 8 || block[0] != 1 || depth > 2) {
				throw new System.IO.InvalidDataException(Localization.StringTable.GetString573() + blockId.ToString(Localization.StringTable.GetString506()) + Localization.StringTable.GetString574());
			}
			int count = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new System.Span<byte>(block).Slice(2));
			int pointerSize = PointerSize;
			// Stops at count or at the block end, whichever comes first. Example: 8-byte pointers,
			// count 3, 24-byte block: i=0 needs 16 bytes, i=1 needs 24, i=2 needs 32 and stops, so
			// only two children are read.
			for (int i = 0; i < count && 8 + (i + 1) * pointerSize <= block.Length; i++) {
				ulong childId = ReadPointer(block, 8 + i * pointerSize);
				if (block[1] == 1) {
					blocks.Add(ReadBlock(childId));
				}
				else {
					CollectBlocks(childId, blocks, depth + 1);
				}
			}
		}
	}

	/// <summary>
	/// Walks an entry tree whose blocks must start with byte 2; as in CollectBlocks, depth beyond 2
	/// is rejected.
	/// </summary>
	private void CollectEntries(ulong blockId, System.Collections.Generic.Dictionary<uint, IndexEntry> entries, int depth) {
		byte[] block = ReadBlock(blockId);
		if (block.Length < 4 || block[0] != 2 || depth > 2) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString573() + blockId.ToString(Localization.StringTable.GetString506()) + Localization.StringTable.GetString575());
		}
		int pointerSize = PointerSize;
		int count = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new System.Span<byte>(block).Slice(2));
		// The header before the first entry is 4 bytes with 4-byte pointers and 8 bytes otherwise.
		int headerSize = ((pointerSize != 4) ? 8 : 4);
		// Second byte 0 marks a leaf of three-pointer entries; any other value marks an interior
		// block of two-pointer entries.
		if (block[1] == 0) {
			for (int i = 0; i < count && headerSize + (i + 1) * 3 * pointerSize <= block.Length; i++) {
				int entryOffset = headerSize + i * 3 * pointerSize;
				uint id = (uint)ReadPointer(block, entryOffset);
				// Leaf ids are cut to 32 bits, and the other two pointers become Offset and
				// Length; Flags is always 0 here.
				entries[id] = new IndexEntry(id, ReadPointer(block, entryOffset + pointerSize), ReadPointer(block, entryOffset + 2 * pointerSize), 0u);
			}
		}
		else {
			for (int i = 0; i < count && headerSize + (i + 1) * 2 * pointerSize <= block.Length; i++) {
				// Only the second pointer of each interior entry is followed as a child block id;
				// the first is skipped.
				CollectEntries(ReadPointer(block, headerSize + i * 2 * pointerSize + pointerSize), entries, depth + 1);
			}
		}
	}

	/// <summary>
	/// Throws when the block tree has no entry for the id; the entry gives the file offset, the
	/// stored size and, for Unicode4K only, a separate inflated size.
	/// </summary>
	private byte[] ReadBlock(ulong blockId) {
		// Bit 0 is cleared before the lookup, matching the masking SearchBtree applies to leaf
		// keys, so ids differing only in that bit find the same entry.
		byte[] array = SearchBtree(blockBtreeRoot, blockId & 0xFFFFFFFFFFFFFFFEuL, true);
		if (array == null) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString573() + blockId.ToString(Localization.StringTable.GetString506()) + Localization.StringTable.GetString576());
		}

		byte[] entry = array;
		int pointerSize = PointerSize;
		long offset = (long)ReadPointer(entry, pointerSize);
		int size = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new System.Span<byte>(entry).Slice(2 * pointerSize));
		// For other formats the inflated size equals the stored size, so the decompression branch
		// is never taken.
		int inflatedSize = ((Format == AlnoTo.Office.Mail.Pst.PstFormat.Unicode4K) ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new System.Span<byte>(entry).Slice(2 * pointerSize + 2)) : size);
		byte[] data = ReadAt(offset, size);
		// Only data blocks (bit 0x2 clear) are passed to PstCipher.A, and this happens before any
		// inflating.
		if ((blockId & 2L) == 0L) {
			PstCipher.A(data, EncryptionType, blockId);
		}
		// Example: stored 300 bytes and inflated 1000 bytes gives a zlib inflate into 1000 bytes;
		// stored 1000 and inflated 1000 returns the data unchanged.
		if (inflatedSize <= size) {
			return data;
		}
		return Decompress(data, inflatedSize, blockId);
	}

	/// <summary>
	/// Must produce exactly inflatedSize bytes; a short or corrupt zlib stream is rethrown as
	/// InvalidDataException naming the block id.
	/// </summary>
	private static byte[] Decompress(byte[] data, int inflatedSize, ulong blockId) {
		byte[] array = new byte[inflatedSize];
		try {
			using System.IO.Stream stream = new System.IO.Compression.ZLibStream(new System.IO.MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
			stream.ReadExactly(array);
		}
		catch (System.Exception innerException) when (innerException is System.IO.InvalidDataException || innerException is System.IO.EndOfStreamException) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString573() + blockId.ToString(Localization.StringTable.GetString506()) + Localization.StringTable.GetString577(), innerException);
		}
		return array;
	}

	/// <summary>
	/// Returns a copy of the matching leaf entry's bytes, or null when the key is absent.
	/// </summary>
	private byte[] SearchBtree(ulong root, ulong key, bool isBlockTree) {
		ulong pageOffset = root;
		int pointerSize = PointerSize;
		// Caps the descent at 16 pages, so a cyclic or corrupt tree ends in an exception instead
		// of looping.
		for (int i = 0; i < 16; i++) {
			byte[] page = ReadPage(pageOffset, isBlockTree);
			var (count, entrySize, level) = ReadTrailer(page);
			if (level == 0) {
				for (int j = 0; j < count; j++) {
					ulong entryKey = ReadPointer(page, j * entrySize);
					if (isBlockTree) {
						entryKey &= 0xFFFFFFFFFFFFFFFEuL;
					}
					else {
						// Node-tree keys compare on their low 32 bits only, in leaves and in
						// interior pages alike.
						entryKey = (uint)entryKey;
					}
					if (entryKey == key) {
						return new System.ArraySegment<byte>(page, j * entrySize, entrySize).ToArray();
					}
				}
				return null;
			}
			// Picks the last interior entry whose key does not exceed the search key. Example:
			// keys 10, 40, 90 and key 55 pick index 1; key 5 leaves match at -1 and returns null.
			int match = -1;
			for (int k = 0; k < count; k++) {
				ulong entryKey = ReadPointer(page, k * entrySize);
				if (!isBlockTree) {
					entryKey = (uint)entryKey;
				}
				if (entryKey > key) {
					break;
				}
				match = k;
			}
			if (match < 0) {
				return null;
			}
			// The child page offset is the third pointer-sized field of the chosen entry.
			pageOffset = ReadPointer(page, match * entrySize + 2 * pointerSize);
		}
		throw new System.IO.InvalidDataException(Localization.StringTable.GetString578());
	}

	/// <summary>
	/// Returns entry count, entry size and level, where level 0 marks a leaf. For Ansi and Unicode
	/// the count is a single byte; for Unicode4K it is a 16-bit word.
	/// </summary>
	private (int, int, int) ReadTrailer(byte[] page) {
		(ushort, byte, byte) tuple = ((Format) switch {
			AlnoTo.Office.Mail.Pst.PstFormat.Ansi => ((ushort)page[496], page[498], page[499]),
			AlnoTo.Office.Mail.Pst.PstFormat.Unicode => ((ushort)page[488], page[490], page[491]),
			_ => (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new System.Span<byte>(page).Slice(4056)), page[4060], page[4061]),
		});
		return (tuple.Item1, tuple.Item2, tuple.Item3);
	}

	/// <summary>
	/// Checks the cache under the lock, but reads the page outside it, so two threads missing
	/// together both read the page; the later store replaces the earlier one.
	/// </summary>
	private byte[] ReadPage(ulong offset, bool isBlockTree) {
		using (sync.EnterScope()) {
			if (pageCache.TryGetValue((long)offset, out var value)) {
				return value;
			}
		}

		// Pages are read at the raw offset found in the header or in a parent entry.
		byte[] page = ReadAt((long)offset, PageSize);
		byte pageType = ((Format) switch {
			AlnoTo.Office.Mail.Pst.PstFormat.Ansi => page[500],
			AlnoTo.Office.Mail.Pst.PstFormat.Unicode => page[496],
			_ => page[4072],
		});
		// The page-type byte must match the tree being walked, so a node-tree pointer into a
		// block-tree page (or the reverse) is rejected.
		if (pageType != (isBlockTree ? 128 : 129)) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString579() + offset + Localization.StringTable.GetString580() + (isBlockTree ? Localization.StringTable.GetString509() : Localization.StringTable.GetString508()) + Localization.StringTable.GetString581());
		}

		var (count, entrySize, _) = ReadTrailer(page);
		// A zero entry size or entries spilling into the last 16 bytes rejects the page before it
		// is cached, so cached pages have already passed both checks.
		if (entrySize == 0 || count * entrySize > page.Length - 16) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString582() + offset + Localization.StringTable.GetString533());
		}

		// Only validated pages reach the cache.
		using (sync.EnterScope()) {
			pageCache[(long)offset] = page;
		}
		return page;
	}

	/// <summary>
	/// Rejects negative offsets or counts, reads over MaxReadSize and ranges past the stream end
	/// before allocating.
	/// </summary>
	private byte[] ReadAt(long offset, int count) {
		if (offset < 0 || count < 0 || count > MaxReadSize || offset + count > stream.Length) {
			throw new System.IO.InvalidDataException(Localization.StringTable.GetString583() + offset + Localization.StringTable.GetString584() + count + Localization.StringTable.GetString585());
		}

		byte[] array = new byte[count];
		// Seek and read stay in one locked section so another thread cannot move the position in
		// between.
		using (sync.EnterScope()) {
			stream.Position = offset;
			stream.ReadExactly(new System.Span<byte>(array, 0, array.Length));
		}
		return array;
	}

	/// <summary>
	/// Reads a little-endian value of PointerSize bytes, widened to ulong.
	/// </summary>
	private ulong ReadPointer(byte[] data, int offset) {
		if (PointerSize != 4) {
			return System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(new System.Span<byte>(data).Slice(offset));
		}
		return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(new System.Span<byte>(data).Slice(offset));
	}
}
/// <summary>
/// Read-only view over block ids that reads each block on first access and keeps it for later
/// accesses.
/// </summary>
internal sealed class BlockList : System.Collections.Generic.IReadOnlyList<byte[]>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<byte[]>, System.Collections.Generic.IReadOnlyCollection<byte[]> {
	private PstReader reader;
	private System.Collections.Generic.List<ulong> blockIds;
	/// <summary>
	/// One slot per id; a null slot means that block has not been read yet.
	/// </summary>
	private readonly byte[][] cache;

	public BlockList(PstReader reader, System.Collections.Generic.List<ulong> blockIds) {
		this.reader = reader;
		this.blockIds = blockIds;
		cache = new byte[this.blockIds.Count][];
	}

	public int Count {
		get {
			return blockIds.Count;
		}
	}

	public byte[] this[int index] {
		get {
			byte[][] array = cache;
			int slot = index;
			// Each id is read through ReadBlocks and only its first block is kept; an index out of
			// range throws before any read happens.
			return array[slot] ?? (array[slot] = reader.ReadBlocks(blockIds[index])[0]);
		}
	}

	/// <summary>
	/// Yields blocks in id order through the indexer, so enumeration fills the same cache.
	/// </summary>
	public System.Collections.Generic.IEnumerator<byte[]> GetEnumerator() {
		int i = 0;
		while (i < Count) {
			yield return this[i];
			int next = i + 1;
			i = next;
		}
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
		return GetEnumerator();
	}
}
