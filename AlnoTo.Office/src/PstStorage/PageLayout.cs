/*
 * Holds the fixed size and offset constants for the two page formats as two shared instances. It
 * also provides the arithmetic built on them: size rounding, file offsets, special-page counts and
 * packing of a block index and entry index into one id. BuildPage lays out fixed-size entries and
 * writes the count, limit, entry size and level fields that ReadTrailer reads back. It then calls
 * WritePageTrailer, which stamps the type, signature, checksum and block id.
 */
namespace PstStorage;

internal sealed class PageLayout {
	public static readonly PageLayout AnsiLayout = new PageLayout(false);
	public static readonly PageLayout UnicodeLayout = new PageLayout(true);

	private readonly bool isUnicode;
	private readonly int pageSize;
	private readonly int dataAreaEnd;
	private readonly int blockTrailerOffset;
	private readonly int rowCapacity;
	private readonly int entryHeaderSize;
	private readonly int maxPayloadSize;
	private readonly long maxFileSize;
	private readonly long mapAreaStart;
	private readonly int checksumOffset;
	private readonly int allocationSpan;
	private readonly int maxIndex;
	private readonly int headerSize;

	private PageLayout(bool unicode) {
		this.isUnicode = unicode;
		this.pageSize = unicode ? 4096 : 512;
		this.dataAreaEnd = unicode ? 4056 : 488;
		this.blockTrailerOffset = unicode ? 4072 : 496;
		this.rowCapacity = unicode ? 512 : 64;
		this.entryHeaderSize = unicode ? 24 : 16;
		this.maxPayloadSize = unicode ? 65512 : 8176;
		this.maxFileSize = unicode ? 16678912 : 253952;
		this.mapAreaStart = unicode ? 139264 : 17408;
		this.checksumOffset = unicode ? 4072 : 496;
		this.allocationSpan = unicode ? 4096 : 39936;
		this.maxIndex = unicode ? 16383 : 2047;
		this.headerSize = unicode ? 20 : 18;
	}

	public bool IsUnicode => this.isUnicode;
	public int PageSize => this.pageSize;
	public int DataAreaEnd => this.dataAreaEnd;
	public int BlockTrailerOffset => this.blockTrailerOffset;
	public int RowCapacity => this.rowCapacity;
	public int EntryHeaderSize => this.entryHeaderSize;
	public int MaxPayloadSize => this.maxPayloadSize;
	public long MaxFileSize => this.maxFileSize;
	public long MapAreaStart => this.mapAreaStart;
	public int ChecksumOffset => this.checksumOffset;
	public int AllocationSpan => this.allocationSpan;
	public int MaxIndex => this.maxIndex;
	public int HeaderSize => this.headerSize;

	/// <summary>
	/// Only Unicode4K selects the Unicode layout; every other format value falls back to the ANSI
	/// one.
	/// </summary>
	public static PageLayout ForFormat(AlnoTo.Office.Mail.Pst.PstFormat format) => format != AlnoTo.Office.Mail.Pst.PstFormat.Unicode4K ? AnsiLayout : UnicodeLayout;

	/// <summary>
	/// Adds the entry header and rounds up to a whole row; e.g. ANSI size 100: (100+16+63)/64*64 =
	/// 128.
	/// </summary>
	public int AlignSize(int size) => (size + this.EntryHeaderSize + this.RowCapacity - 1) / this.RowCapacity * this.RowCapacity;
	/// <summary>
	/// E.g. ANSI index 2: 17408 + 2*253952 = 525312.
	/// </summary>
	public long ComputeOffset(int index) => this.MapAreaStart + (long)index * this.MaxFileSize;
	
	/// <summary>
	/// ANSI counts 1, plus one when index is a multiple of 8, plus one when index is 128 or more
	/// and (index-128) is a multiple of 496, plus one at 8192; e.g. index 128 gives 3. Unicode is
	/// always 1.
	/// </summary>
	public int CountSpecialPages(int index) {
		if (!this.IsUnicode)
			return 1 + (index % 8 == 0 ? 1 : 0) + ((index >= 128 && (index - 128) % 496 == 0) ? 1 : 0) + (index == 8192 ? 1 : 0);
		return 1;
	}

	/// <summary>
	/// The low five bits stay zero; e.g. ANSI (2, 3) gives 2&lt;&lt;16 | 3&lt;&lt;5 = 131168.
	/// </summary>
	public uint EncodeRef(int blockIndex, int entryIndex) => (uint)((blockIndex << (this.IsUnicode ? 19 : 16)) | (entryIndex << 5));

	/// <summary>
	/// Unsigned shifts keep the block index non-negative; the entry index keeps 14 bits in Unicode
	/// or 11 bits in ANSI, so 131168 decodes back to (2, 3) in ANSI.
	/// </summary>
	public (int, int) DecodeRef(uint reference) => this.IsUnicode ? ((int)reference >>> 19, (int)(reference >>> 5 & 0x3FFF)) : ((int)reference >>> 16, (int)(reference >>> 5 & 0x7FF));

	/// <summary>
	/// Returns entry count, entry size and level; these are the offsets BuildPage writes (0x0FD8 is
	/// 4056).
	/// </summary>
	public (int, int, int) ReadTrailer(ReadOnlySpan<byte> page) {
		var trailer = this.IsUnicode ? (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(page[4056..]), (ushort)page[4060], (ushort)page[4061])
						 : ((ushort)page[488], (ushort)page[490], (ushort)page[491]);
		return ((int)trailer.Item1, (int)trailer.Item2, (int)trailer.Item3);
	}

	/// <summary>
	/// Entries are placed back to back from offset 0, so entries.Count*entrySize must stay below
	/// the count fields; in ANSI the count and limit are stored as single bytes.
	/// </summary>
	public byte[] BuildPage(byte pageType, byte level, int entrySize, int maxEntries, IReadOnlyList<byte[]> entries, ulong offset, ulong blockId) {
		var page = new byte[this.PageSize];
		for (var index = 0; index < entries.Count; index++)
			entries[index].CopyTo(page, index * entrySize);

		if (this.IsUnicode) {
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(0x0FD8), (ushort)entries.Count);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(0x0FDA), (ushort)maxEntries);
			page[0x0FDC] = (byte)entrySize;
			page[0x0FDD] = level;
		} else {
			page[488] = (byte)entries.Count;
			page[489] = (byte)maxEntries;
			page[490] = (byte)entrySize;
			page[491] = level;
		}

		// The trailer goes last because its checksum covers every byte before it.
		this.WritePageTrailer(page, pageType, BlockHashTree.Fold16(offset, blockId), blockId);
		return page;
	}

	public void WritePageTrailer(Span<byte> page, byte pageType, ushort signature, ulong blockId) {
		var trailer = this.BlockTrailerOffset;
		page[trailer] = pageType;
		page[trailer + 1] = pageType;
		System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(page[(trailer + 2)..], signature);
		// Checksum spans bytes 0 up to the trailer, so it must be written after the body and the
		// count fields.
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(page[(trailer + 4)..], NamedPropertyTable.ComputeCrc(page[..trailer]));
		System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(page[(trailer + 8)..], blockId);
		// Unicode trailers have an extra 64-bit field, always written as 1 here.
		if (this.IsUnicode)
			System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(page[(trailer + 16)..], 1);
	}
}
