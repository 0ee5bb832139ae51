/*
 * Edits a heap of variable-length entries spread over a list of pages. Pages are parsed from the
 * source blocks only when first touched and kept as buffers with header bytes, an entry list and a
 * freed-slot count. Ids pack a page index with a 1-based slot. Append reuses empty slots before
 * adding entries or pages. Some pages hold free-space nibbles for groups of pages: page 0 covers
 * pages 0..7, and pages 8, 136 and so on cover 128 pages each. Flush refreshes those nibbles for
 * dirty pages, then serializes changed and new pages; unchanged original pages come back as null.
 */
using Localization;

namespace PstStorage;

internal sealed class PageMap {
	private readonly PageLayout layout;
	/// <summary>
	/// Pages at or above this index are new, so Flush serializes them even when clean.
	/// </summary>
	private readonly int originalCount;
	private readonly IReadOnlyList<byte[]> sourceBlocks;
	private readonly List<PageBuffer?> pages;

	public PageMap(IReadOnlyList<byte[]> blocks, PageLayout layout) {
		this.layout = layout;
		this.sourceBlocks = blocks;
		this.pages = Enumerable.Repeat<PageBuffer?>(null, blocks.Count).ToList();
		this.originalCount = blocks.Count;
		if (blocks.Count == 0 || blocks[0].Length < 12 || blocks[0][2] != 0xEC)
			throw new InvalidDataException(StringTable.GetString541());
	}
	
	public byte FormatVersion => this.GetPage(0).Bytes[3];

	public uint HeaderId => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(this.GetPage(0).Bytes.AsSpan(4));

	public byte[] ReadPage(uint id) {
		var (pageIndex, slot) = this.Locate(id);
		return this.GetPage(pageIndex).Entries[slot];
	}

	public bool WritePage(uint id, byte[] data) {
		var (pageIndex, slot) = this.Locate(id);
		var page = this.GetPage(pageIndex);
		// Returns false instead of throwing; replacing a slot keeps the entry count, so only the
		// byte-size difference is checked against the page payload limit.
		if (data.Length > 3580 || (UsedSize(page) - page.Entries[slot].Length + data.Length) > this.layout.MaxPayloadSize)
			return false;
		page.Entries[slot] = data;
		page.IsDirty = true;
		return true;
	}

	public uint Append(byte[] entry) {
		if (entry.Length > 3580 || entry.Length == 0)
			throw new ArgumentException(StringTable.GetString542(), StringTable.GetString228());
		for (var pageIndex = 0; pageIndex < this.pages.Count; pageIndex++) {
			// Only pages already loaded are searched for an empty slot; reuse adds no offset
			// entry, so no extra 2 bytes are counted.
			var slot = this.pages[pageIndex]?.Entries.FindIndex(existing => existing.Length == 0) ?? -1;
			if (slot >= 0 && UsedSize(this.pages[pageIndex]!) + entry.Length <= this.layout.MaxPayloadSize)
				return this.Store(pageIndex, slot, entry);
		}
		// The last page is tried first, then earlier pages that are loaded or whose stored free
		// class promises room for the entry plus its 2-byte offset.
		List<int> candidates = [this.pages.Count - 1];
		candidates.AddRange(Enumerable.Range(0, this.pages.Count - 1).Where(index => this.pages[index] != null || freeSpaceClasses[this.GetFreeClass(index)] >= entry.Length + 2));
		foreach (var candidate in candidates) {
			var page = this.GetPage(candidate);
			if (UsedSize(page) + entry.Length + 2 <= this.layout.MaxPayloadSize && page.Entries.Count < this.layout.MaxIndex)
				return this.Store(candidate, -1, entry);
		}
		// The old last page was written trimmed to its used size; once it is no longer last it
		// must be rewritten at full payload size.
		this.GetPage(this.pages.Count - 1).IsDirty = true;
		// A new page starts with a zeroed header whose size follows its index, e.g. 66 bytes when
		// it lands on a map page.
		this.pages.Add(new PageBuffer(new byte[GetHeaderSize(this.pages.Count)], [], 0));
		return this.Store(this.pages.Count - 1, -1, entry);
	}

	public void Free(uint id) {
		var (pageIndex, slot) = this.Locate(id);
		var page = this.GetPage(pageIndex);
		// Freeing an already empty slot leaves the count and dirty flag unchanged.
		if (page.Entries[slot].Length == 0) return;
		page.Entries[slot] = [];
		page.SlotCount++;
		page.IsDirty = true;
	}

	public List<byte[]> Flush() {
		for (var index = 0; index < this.pages.Count; index++) {
			var page = this.pages[index];
			if (page?.IsDirty != true)
				continue;
			// Each map page index is no larger than the page it covers, so a map page dirtied here
			// after its own turn is still picked up by the serialization below.
			var (mapPage, mapOffset, highNibble) = LocateMapSlot(index);
			var mapBytes = this.GetPage(mapPage).Bytes;
			var nibble = PageBuilder.ToNibble(this.layout.MaxPayloadSize - UsedSize(page));
			unchecked {
				var current = mapBytes[mapOffset];
				var updated = highNibble ? (byte)((current & 0b00001111) | (nibble << 4)) : (byte)((current & 0b11110000) | nibble);
				if (updated != current) {
					mapBytes[mapOffset] = updated;
					this.pages[mapPage]!.IsDirty = true;
				}
			}
		}
		// The list keeps one element per page index, with null where an original page needs no
		// rewrite.
		return this.pages.Select(this.SerializeIfDirty).ToList()!;
	}

	/// <summary>
	/// Page 0 has a 12-byte header, map pages (index%128 == 8) have 66 bytes, all others have 2.
	/// </summary>
	private static int GetHeaderSize(int index) => index switch { 0 => 12, _ when index % 128 != 8 => 2, _ => 66 };

	private static (int, int, bool) LocateMapSlot(int index) {
		// E.g. index 139: map page 8 + 131/128*128 = 136, byte 2 + (3>>1) = 3, high nibble because
		// the index is odd.
		var mapPage = index < 8 ? 0 : 8 + ((index - 8) / 128 * 128);
		var (offset, highNibble) = ((index < 8 ? 8 : 2) + ((index - mapPage) >> 1), index % 2 == 1);
		return (mapPage, offset, highNibble);
	}

	private static int UsedSize(PageBuffer page) {
		var size = page.Bytes.Length + page.Entries.Sum(entry => entry.Length);
		// Header plus entry bytes, padded to even, plus count and freed-slot fields, plus count+1
		// boundaries; e.g. header 2 with entries of 10 and 5 bytes: 17, then 18, +4 = 22, +6 = 28.
		return size + (size % 2) + 4 + (2 * (page.Entries.Count + 1));
	}

	private byte[] Serialize(PageBuffer page, bool isLast) {
		// Only the last page is trimmed; earlier pages are padded with zeros to the full payload
		// size.
		var result = new byte[isLast ? UsedSize(page) : this.layout.MaxPayloadSize];
		page.Bytes.CopyTo(result, 0);
		var position = page.Bytes.Length;
		List<int> offsets = [position];
		foreach (var entry in page.Entries) {
			entry.CopyTo(result, position);
			position += entry.Length;
			offsets.Add(position);
		}
		position += position % 2;
		// The first two header bytes are overwritten with the map offset, which GetPage reads back
		// to find the map.
		System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(result, (ushort)position);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(position), (ushort)page.Entries.Count);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(position + 2), (ushort)page.SlotCount);
		for (var index = 0; index < offsets.Count; index++)
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(position + 4 + (index * 2)), (ushort)offsets[index]);
		return result;
	}

	/// <summary>
	/// Byte thresholds indexed by a page's free-space nibble; Append compares an entry's size plus
	/// 2 against them to skip unloaded pages.
	/// </summary>
	private static readonly int[] freeSpaceClasses = [0x0E00, 0x0A00, 0x0800, 0x0700, 0x0600, 0x0500, 0x0400, 0x0300, 0x0200, 0x0100, 0x0080, 0x0040, 0x0020, 0x0010, 0x0008, 0x0000];

	private int GetFreeClass(int index) {
		var (mapPage, mapOffset, highNibble) = LocateMapSlot(index);
		var value = this.GetPage(mapPage).Bytes[mapOffset];
		return !highNibble ? value & 0b00001111 : value >>> 4;
	}

	private byte[]? SerializeIfDirty(PageBuffer? page, int index) {
		// A clean original page (or one never loaded) returns null; pages at or above
		// originalCount are always non-null because Append adds them.
		if (!(page?.IsDirty ?? false) && index < this.originalCount) return null;
		return this.Serialize(page!, index == this.pages.Count - 1);
	}

	private PageBuffer GetPage(int index) {
		var cached = this.pages[index];
		if (cached != null) return cached;

		var block = this.sourceBlocks[index];
		var headerSize = GetHeaderSize(index);
		if (block.Length < headerSize)
			throw new InvalidDataException(StringTable.GetString541());
		var mapOffset = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block);
		if (mapOffset + 4 > block.Length)
			throw new InvalidDataException(StringTable.GetString541());
		var entryCount = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(mapOffset));
		var slotCount = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(mapOffset + 2));
		// Room for count, freed-slot count and count+1 two-byte boundaries.
		if (mapOffset + 6 + (2 * entryCount) > block.Length)
			throw new InvalidDataException(StringTable.GetString541());
		var entries = new List<byte[]>(entryCount);
		for (var entryIndex = 0; entryIndex < entryCount; entryIndex++) {
			var start = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(mapOffset + 4 + (2 * entryIndex)));
			var end = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(mapOffset + 6 + (2 * entryIndex)));
			if (start > end || end > block.Length)
				throw new InvalidDataException(StringTable.GetString541());
			entries.Add(block.AsSpan(start, end - start).ToArray());
		}
		var page = new PageBuffer(block.AsSpan(0, headerSize).ToArray(), entries, slotCount);
		this.pages[index] = page;
		return page;
	}

	private uint Store(int pageIndex, int slot, byte[] entry) {
		var page = this.GetPage(pageIndex);
		if (slot >= 0) {
			page.Entries[slot] = entry;
			// Reusing a freed slot lowers the freed count, floored at zero.
			page.SlotCount = Math.Max(0, page.SlotCount - 1);
		} else {
			page.Entries.Add(entry);
			slot = page.Entries.Count - 1;
		}
		page.IsDirty = true;
		// Slots are stored 1-based in ids, so slot 0 encodes as entry 1 and the id is never zero.
		return this.layout.EncodeRef(pageIndex, slot + 1);
	}

	private (int, int) Locate(uint id) {
		var (pageIndex, entryIndex) = this.layout.DecodeRef(id);
		var slot = entryIndex - 1;
		// This check loads the page, so an id that refers to an unread page parses it here.
		if ((id & 0x1F) != 0 || pageIndex >= this.pages.Count || slot < 0 || slot >= this.GetPage(pageIndex).Entries.Count)
			throw new InvalidDataException(StringTable.GetString529() + id.ToString(StringTable.GetString506()) + StringTable.GetString531());
		return (pageIndex, slot);
	}

	private sealed class PageBuffer {
		private readonly byte[] bytes;
		private readonly List<byte[]> entries;
		private int slotCount;
		private bool isDirty;

		public PageBuffer(byte[] bytes, List<byte[]> entries, int slotCount) {
			this.bytes = bytes;
			this.entries = entries;
			this.slotCount = slotCount;
		}

		public byte[] Bytes => this.bytes;
		public List<byte[]> Entries => this.entries;

		public int SlotCount {
			get => this.slotCount;
			set => this.slotCount = value;
		}

		public bool IsDirty {
			get => this.isDirty;
			set => this.isDirty = value;
		}
	}
}
