/*
 * Keeps a B+-tree of 64-bit keys over fixed-size pages in a stream, loading pages lazily and
 * writing changes copy-on-write. Lookups, inserts and removals start at the in-memory root.
 * GetChild loads each child page the first time it is reached and caches it in its parent's
 * Children list. Changes only mark nodes dirty, and nothing reaches the stream until Commit.
 * Commit rewrites each dirty node into a newly allocated page, children before parents, and queues
 * the old pages for release through the shared allocator.
 */
using System.Buffers.Binary;

using Localization;

namespace PstStorage;

/// <summary>
/// 在不暴露任何关于寻址数索引的信息不公开，
/// 通过显式提供在磁盘中的偏移量来实现树的加载和持久化。
/// 更为通用，适用于任何需要高度定制化的场景下存储索引
/// </summary>
internal sealed class PagedBTree
{
    #region 类成员

    const int InternalEntrySize = 24; // 内部节点记录大小：8字节键 + 8字节版本 + 8字节偏移

    private readonly PageLayout layout;
    private readonly Stream stream;
    private readonly BlockAllocator allocator;
    /// <summary>
    /// Called once per page written in Flush; each rewritten page takes the next value as its
    /// version, which its parent's entry then records.
    /// </summary>
    private readonly Func<ulong> nextVersion;
    /// <summary>
    /// Selects the leaf entry size, leaf capacity and page type byte; internal entries are 24 bytes
    /// in both kinds of tree.
    /// </summary>
    private readonly bool isBlockTree;
    /// <summary>
    /// Put replaces this on a root split or when it is an emptied internal node, and Commit flushes
    /// the tree from here.
    /// </summary>
    private Node root;

    public PagedBTree(PageLayout layout, Stream stream, BlockAllocator allocator, bool isBlockTree, ulong rootOffset, Func<ulong> nextVersion)
    {
        this.layout = layout;
        this.stream = stream;
        this.allocator = allocator;
        this.isBlockTree = isBlockTree;
        this.nextVersion = nextVersion;
        // The root is read eagerly; a rootOffset above Int64.MaxValue turns negative after the
        // cast, and LoadNode rejects it.
        this.root = this.LoadNode((Int64)rootOffset);
    }

    private Int32 EntrySize()
    {
        if (this.isBlockTree)
        {
            return 24;
        }
        else
        {
            return 32;
        }
    }

    private Int32 LeafCapacity()
    {
        // Insert splits a leaf only once its count exceeds this, so a written leaf holds at most
        // this many entries.
        return this.layout.DataAreaEnd() / this.EntrySize();
    }

    private Int32 InternalCapacity()
    {
        return this.layout.DataAreaEnd() / 24;
    }

    /// <summary>
    /// Passed to BuildPage for each written page and compared by LoadNode against the byte at the
    /// trailer offset, so a page of the other tree kind is refused.
    /// </summary>
    private Byte PageType()
    {
        if (this.isBlockTree)
        {
            return 128;
        }
        else
        {
            return 129;
        }
    }

    #endregion

    #region 外部成员

    /// <summary>
    /// Returns the whole stored entry, or null when the key is absent; a key below every separator,
    /// or an internal root with no keys, ends the descent early with null.
    /// </summary>
    public Byte[] FindValue(UInt64 key)
    {
        Node node = this.root;
        while (node.GetLevel() > 0)
        {
            Int32 index = PagedBTree.FindChildIndex(node, key);
            if (index < 0)
            {
                return null!;
            }
            node = this.GetChild(node, index);
        }

        Int32 position = node.GetKeys().BinarySearch(key);
        return position < 0 ? null! : node.GetValues()[position];
    }

    public void Put(UInt64 key, Byte[] value)
    {
        // Leaves store whole raw entries, so value must be exactly one leaf entry long, for
        // example 24 bytes in a block tree.
        if (value.Length != this.EntrySize())
        {
            throw new ArgumentException(string.Concat(StringTable.GetString502(), this.EntrySize(), StringTable.GetString503()), StringTable.GetString504());
        }

        // Remove never collapses the root, so an internal root emptied by removals is replaced
        // here by an empty leaf, and its old page, if any, is queued for release.
        if (this.root.GetLevel() > 0 && this.root.GetKeys().Count == 0)
        {
            if (this.root.GetOffset() >= 0)
            {
                this.allocator.QueueRelease(this.root.GetOffset(), this.layout.PageSize());
            }
            this.root = new Node(0, -1);
        }

        // A non-null sibling means the root split; the new root, one level higher, gets the first
        // keys of both halves, with empty values until Flush fills in their version and offset.
        Node sibling = this.Insert(this.root, key, value);
        if (sibling != null)
        {
            Node newRoot = new((Byte)(this.root.GetLevel() + 1), -1);
            newRoot.GetKeys().Add(this.root.GetKeys()[0]);
            newRoot.GetValues().Add(Array.Empty<Byte>());
            newRoot.Children.Add(this.root);
            newRoot.GetKeys().Add(sibling.GetKeys()[0]);
            newRoot.GetValues().Add(Array.Empty<Byte>());
            newRoot.Children.Add(sibling);
            this.root = newRoot;
        }
    }

    /// <summary>
    /// Removal does not merge or rebalance; only nodes left empty are unlinked.
    /// </summary>
    public Boolean Remove(UInt64 key)
    {
        return this.Remove(this.root, key);
    }

    public IEnumerable<Byte[]> GetAllValues()
    {
        return this.EnumerateValues(this.root);
    }

    /// <summary>
    /// The node at each offset in [start, end) and all of its ancestors become dirty, so the next
    /// Commit moves those pages; checking requires loading every child page.
    /// </summary>
    public void MarkDirtyRange(Int64 start, Int64 end)
    {
        this.MarkDirtyRange(this.root, start, end);
    }

    public (UInt64 Version, UInt64 Offset) Commit()
    {
        this.Flush(this.root);
        return (this.root.GetVersion(), (UInt64)this.root.GetOffset());
    }

    #endregion

    private Node LoadNode(Int64 offset)
    {
        if (offset < 0)
        {
            throw new InvalidDataException();
        }
        Byte[] page = new Byte[this.layout.PageSize()];
        this.stream.Position = offset;
        this.stream.ReadExactly(page);
        // The type byte must match this tree's kind before the trailer is trusted.
        if (page[this.layout.BlockTrailerOffset()] != this.PageType())
        {
            throw new InvalidDataException(string.Concat(StringTable.GetString505(), offset.ToString(StringTable.GetString506()), StringTable.GetString507(), this.isBlockTree ? StringTable.GetString509() : StringTable.GetString508(), StringTable.GetString510()));
        }

        (Int32, Int32, Int32) trailer = this.layout.ReadTrailer(page);
        Int32 entryCount = trailer.Item1;
        Int32 entrySize = trailer.Item2;
        // The trailer's third item is the level; leaves need entries of at least the 8-byte key,
        // internal nodes the full 24 bytes. The count times the size is computed in 64 bits so it
        // cannot overflow, and it must fit before the trailer.
        Int32 minimumEntrySize = (Byte)trailer.Item3 == 0 ? 8 : InternalEntrySize;
        if (entryCount < 0 || entrySize < minimumEntrySize || (Int64)entryCount * entrySize > this.layout.BlockTrailerOffset())
        {
            throw new InvalidDataException();
        }
        Node loaded = new((Byte)trailer.Item3, offset);
        loaded.SetVersion(BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(this.layout.BlockTrailerOffset() + 8)));
        Node node = loaded;
        for (Int32 i = 0; i < entryCount; i++)
        {
            // Each entry is kept whole as the value, and its first 8 bytes become the key, so a
            // reloaded leaf key is whatever its value begins with; children start as null
            // placeholders.
            Span<Byte> entry = page.AsSpan(i * entrySize, entrySize);
            node.GetKeys().Add(BinaryPrimitives.ReadUInt64LittleEndian(entry));
            node.GetValues().Add(entry.ToArray());
            node.Children.Add(null!);
        }
        return node;
    }

    private Node GetChild(Node parent, Int32 index)
    {
        Node child = parent.Children[index];
        if (child == null)
        {
            // The child offset is bytes 16 to 24 of the internal entry; the loaded child must sit
            // exactly one level below its parent, and it is cached for later visits.
            Int64 childOffset = (Int64)BinaryPrimitives.ReadUInt64LittleEndian(parent.GetValues()[index].AsSpan(16));
            child = this.LoadNode(childOffset);
            if (child.GetLevel() != parent.GetLevel() - 1)
            {
                throw new InvalidDataException();
            }
            parent.Children[index] = child;
        }
        return child;
    }

    private static Int32 FindChildIndex(Node node, UInt64 key)
    {
        Int32 position = node.GetKeys().BinarySearch(key);
        // Gives the last separator not above key: with keys [10, 20, 30], key 25 searches to ~2
        // and yields 1, the child starting at 20; key 5 yields -1.
        return position < 0 ? ~position - 1 : position;
    }

    private Node Insert(Node node, UInt64 key, Byte[] value)
    {
        // Every node on the insert path becomes dirty, even when only an existing entry is
        // replaced.
        node.SetDirty(true);
        if (node.GetLevel() == 0)
        {
            Int32 position = node.GetKeys().BinarySearch(key);
            if (position >= 0)
            {
                node.GetValues()[position] = value;
                return null!;
            }
            node.GetKeys().Insert(~position, key);
            node.GetValues().Insert(~position, value);
            node.Children.Insert(~position, null!);
            // Children stays parallel to keys even in leaves, holding nulls.
            return node.GetKeys().Count <= this.LeafCapacity() ? null! : PagedBTree.Split(node);
        }

        // A key below every separator goes into the first child; the separator is then reset to
        // that child's new first key so later lookups can reach it.
        Int32 index = Math.Max(0, PagedBTree.FindChildIndex(node, key));
        Node child = this.GetChild(node, index);
        Node sibling = this.Insert(child, key, value);
        node.GetKeys()[index] = child.GetKeys()[0];
        if (sibling != null)
        {
            node.GetKeys().Insert(index + 1, sibling.GetKeys()[0]);
            node.GetValues().Insert(index + 1, Array.Empty<Byte>());
            node.Children.Insert(index + 1, sibling);
        }
        return node.GetKeys().Count <= this.InternalCapacity() ? null! : PagedBTree.Split(node);
    }

    private static Node Split(Node node)
    {
        // The upper half moves to a new dirty sibling with no page yet: with 5 entries, middle is
        // 2, the node keeps 2 and the sibling takes 3, whose first key becomes its separator in
        // the parent.
        Int32 middle = node.GetKeys().Count / 2;
        Node sibling = new(node.GetLevel(), -1);
        sibling.SetDirty(true);
        sibling.GetKeys().AddRange(node.GetKeys().Skip(middle));
        sibling.GetValues().AddRange(node.GetValues().Skip(middle));
        sibling.Children.AddRange(node.Children.Skip(middle));
        Int32 count = node.GetKeys().Count - middle;
        node.GetKeys().RemoveRange(middle, count);
        node.GetValues().RemoveRange(middle, count);
        node.Children.RemoveRange(middle, count);
        return sibling;
    }

    private Boolean Remove(Node node, UInt64 key)
    {
        if (node.GetLevel() == 0)
        {
            Int32 position = node.GetKeys().BinarySearch(key);
            if (position < 0)
            {
                return false;
            }
            node.GetKeys().RemoveAt(position);
            node.GetValues().RemoveAt(position);
            node.Children.RemoveAt(position);
            node.SetDirty(true);
            return true;
        }

        // A missing key returns false before anything on the path is marked dirty.
        Int32 index = PagedBTree.FindChildIndex(node, key);
        if (index < 0)
        {
            return false;
        }
        Node child = this.GetChild(node, index);
        if (!this.Remove(child, key))
        {
            return false;
        }
        node.SetDirty(true);
        // An emptied child is unlinked and its page queued for release; otherwise the separator
        // follows the child's possibly new first key.
        if (child.GetKeys().Count == 0)
        {
            if (child.GetOffset() >= 0)
            {
                this.allocator.QueueRelease(child.GetOffset(), this.layout.PageSize());
            }
            node.GetKeys().RemoveAt(index);
            node.GetValues().RemoveAt(index);
            node.Children.RemoveAt(index);
        }
        else
        {
            node.GetKeys()[index] = child.GetKeys()[0];
        }
        return true;
    }

    private Boolean MarkDirtyRange(Node node, Int64 start, Int64 end)
    {
        // The return value tells the parent whether it must be dirtied too, since a moved child
        // changes the parent's entry.
        Boolean dirty = node.GetOffset() >= start && node.GetOffset() < end;
        for (Int32 i = 0; node.GetLevel() > 0 && i < node.GetKeys().Count; i++)
        {
            dirty |= this.MarkDirtyRange(this.GetChild(node, i), start, end);
        }
        node.SetDirty(node.GetDirty() | dirty);
        return dirty;
    }

    /// <summary>
    /// Yields leaf entries in ascending key order, loading child pages only as the enumeration
    /// advances.
    /// </summary>
    private IEnumerable<Byte[]> EnumerateValues(Node node)
    {
        if (node.GetLevel() == 0)
        {
            // 情况 1：自己就是叶子 (Level 0)
            //   直接把自己的数据放进去
            foreach (Byte[] value in node.GetValues())
            {
                yield return value;
            }
            yield break;
        }

        // 情况 2：自己是 Internal 节点，逐个加载孩子并递归
        for (Int32 i = 0; i < node.GetKeys().Count; i++)
        {
            foreach (Byte[] value in this.EnumerateValues(this.GetChild(node, i)))
            {
                yield return value;
            }
        }
    }

    private void Flush(Node node)
    {
        // A clean node keeps its page, and its subtree is skipped, so unloaded descendants are
        // never read.
        if (!node.GetDirty())
        {
            return;
        }
        Int32 entrySize = node.GetLevel() == 0 ? this.EntrySize() : 24;
        Int32 capacity = node.GetLevel() == 0 ? this.LeafCapacity() : this.InternalCapacity();
        List<Byte[]> entries = new();
        for (Int32 i = 0; i < node.GetKeys().Count; i++)
        {
            if (node.GetLevel() == 0)
            {
                entries.Add(node.GetValues()[i]);
            }
            else
            {
                Node child = node.Children[i];
                if (child != null)
                {
                    // Children are written first so their new version and offset are known when
                    // this entry is built.
                    this.Flush(child);
                }
                Byte[] entry = new Byte[24];
                BinaryPrimitives.WriteUInt64LittleEndian(entry, node.GetKeys()[i]);
                if (child == null)
                {
                    // An unloaded child is unchanged, so its stored version and offset bytes are
                    // copied over.
                    node.GetValues()[i].AsSpan(8, 16).CopyTo(entry.AsSpan(8));
                }
                else
                {
                    BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(8), child.GetVersion());
                    BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(16), (UInt64)child.GetOffset());
                }
                // The rebuilt entry replaces the cached value, so a later GetChild finds the new
                // offset.
                node.GetValues()[i] = entry;
                entries.Add(entry);
            }
        }
        // Even a node that already had a page gets a fresh page-sized block and a new version,
        // while its old page is queued for release.
        if (node.GetOffset() >= 0)
        {
            this.allocator.QueueRelease(node.GetOffset(), this.layout.PageSize());
        }

        node.SetOffset(this.allocator.Allocate(this.layout.PageSize(), this.layout.PageSize()));
        node.SetVersion(this.nextVersion());
        this.stream.Position = node.GetOffset();
        this.stream.Write(this.layout.BuildPage(this.PageType(), node.GetLevel(), entrySize, capacity, entries, (UInt64)node.GetOffset(), node.GetVersion()));
        node.SetDirty(false);
    }

    /// <summary>
    /// Keys, values and children are parallel lists of equal length; an internal value holds the
    /// 24-byte entry, empty until the first flush.
    /// </summary>
    private sealed class Node(Byte level, Int64 offset)
    {
        private readonly System.Byte level = level;
        private System.Int64 offset = offset;
        private System.UInt64 version;
        /// <summary>
        /// A node created without a page starts dirty, so Flush writes it.
        /// </summary>
        private System.Boolean dirty = offset < 0;
        private readonly List<System.UInt64> keys = [];
        private readonly List<System.Byte[]> values = [];
        private readonly List<Node> children = [];
        public System.Byte GetLevel() => this.level;
        public System.Int64 GetOffset() => this.offset;
        public void SetOffset(System.Int64 value) => this.offset = value;
        public System.UInt64 GetVersion() => this.version;
        public void SetVersion(System.UInt64 value) => this.version = value;
        public System.Boolean GetDirty() => this.dirty;
        public void SetDirty(System.Boolean value) => this.dirty = value;
        public System.Collections.Generic.List<System.UInt64> GetKeys() => this.keys;
        public System.Collections.Generic.List<System.Byte[]> GetValues() => this.values;
        public System.Collections.Generic.List<PstStorage.PagedBTree.Node> Children => this.children;
    }
}
