/*
 * Wraps one index entry as a node. Its block list and its child table are loaded through the
 * owning reader on first access and then cached. Child builds a new, uncached node for each
 * lookup.
 */
namespace PstStorage;

internal sealed class BlockTree {
	private readonly PstReader owner;
	private readonly uint nodeId;
	private readonly ulong blockRef;
	private readonly ulong childTreeRef;
	private List<byte[]>? blocks;
	private Dictionary<uint, IndexEntry>? children;

	public BlockTree(PstReader owner, IndexEntry entry) {
		this.owner = owner;
		this.nodeId = entry.Id;
		this.blockRef = entry.Offset;
		this.childTreeRef = entry.Length;
	}

	public uint NodeId => this.nodeId;
	public PstReader Owner => this.owner;
	public ulong BlockRef => this.blockRef;
	public List<byte[]> Blocks => this.blocks ??= this.owner.ReadBlocks(this.BlockRef);
	public AlnoTo.Office.Mail.Pst.PstFormat Format => this.owner.Format;
	public Dictionary<uint, IndexEntry> Children => this.children ??= this.owner.ReadEntries(this.childTreeRef);

	public byte[] Assemble() {
		var blockList = this.Blocks;
		// A single block is returned as the cached array itself, so changes to the result also
		// change Blocks[0].
		return blockList.Count == 1 ? blockList[0] : blockList.SelectMany(block => block).ToArray();
	}

	public BlockTree? Child(uint id) {
		if (!this.Children.TryGetValue(id, out var entry))
			return null;
		return new BlockTree(this.owner, entry);
	}
}
