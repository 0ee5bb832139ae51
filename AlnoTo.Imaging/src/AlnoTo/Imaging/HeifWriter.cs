using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>Assembles pre-compressed image bytes into ISOBMFF containers. No encoder inside.</summary>
public static class HeifWriter
{
    /// <summary>item id of the main image in a master file.</summary>
    public const int PrimaryItemId = 1;

    /// <summary>HEVC auxiliary-type URN for an alpha plane.</summary>
    public const string AlphaUrn = "urn:mpeg:hevc:2015:auxid:1";

    /// <summary>The AVIF auxiliary-type URN for an alpha plane.</summary>
    public const string AvifAlphaUrn = "urn:mpeg:mpegB:cicp:systems:auxiliary:alpha";

    /// <summary>A single still image as a master file.</summary>
    public static byte[] Write(ReadOnlySpan<byte> decoderConfiguration, ReadOnlySpan<byte> bitstream, int width, int height)
        => WriteCollection([new HeifWriteItem(decoderConfiguration.ToArray(), bitstream.ToArray(), width, height)]);

    /// <summary>A master file holding the main image and its alpha plane: the alpha item is hidden and wired with an <c>auxl</c> reference
    /// and an auxiliary-type property. AVIF layers carry the AVIF alpha URN; HEVC layers keep the HEVC URN. The alpha plane must match the image dimensions.</summary>
    public static byte[] WriteWithAlpha(HeifWriteItem image, HeifWriteItem alpha)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(alpha);
        Validate(image, nameof(image));
        Validate(alpha, nameof(alpha));
        if (alpha.Width != image.Width || alpha.Height != image.Height)
            throw new ArgumentException($"The alpha plane must have the same dimensions as the image ({image.Width}x{image.Height}); a subsampled alpha plane is a {nameof(WriteCollection)} concern, got {alpha.Width}x{alpha.Height}.", nameof(alpha));
        var builder = new HeifFileBuilder();
        // The image is added first, so it receives id 1. The alpha item is hidden so readers do
        // not offer it as a standalone picture.
        var imageIndex = builder.AddItem(image, hidden: false);
        var alphaIndex = builder.AddItem(alpha, hidden: true);
        // The URN is chosen from the image's codec alone.
        builder.AddAuxiliaryUrn(alphaIndex, image.Codec == HeifCodec.Av1 ? AvifAlphaUrn : AlphaUrn);
        // The auxl reference runs from the alpha item to the image it belongs to.
        builder.AddItemReference("auxl", alphaIndex, [imageIndex]);
        builder.PrimaryId = imageIndex;
        return builder.Build();
    }

    /// <summary>A master file holding several images, the primary named by index.</summary>
    public static byte[] WriteCollection(IReadOnlyList<HeifWriteItem> items, int primaryIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0) throw new ArgumentException("At least one item is required.", nameof(items));
        if (primaryIndex < 0 || primaryIndex >= items.Count)
            throw new ArgumentException($"The primary index must lie within the item list (0..{items.Count - 1}), got {primaryIndex}.", nameof(primaryIndex));
        var builder = new HeifFileBuilder();
        var indices = new int[items.Count];
        for (var index = 0; index < items.Count; index++)
        {
            Validate(items[index], nameof(items));
            indices[index] = builder.AddItem(items[index], hidden: false);
        }
        // Because ids are sequential from 1, an item at index i has id i+1.
        builder.PrimaryId = indices[primaryIndex];
        return builder.Build();
    }

    /// <summary>A <c>grid</c> image: one derived item whose tiles are its input items, row-major, left to right and top to bottom. Every tile is coded
    /// with the hidden item flag (a decoder composes the grid, never a tile alone).</summary>
    /// <param name="tiles">the tile items, row-major; all of one dimension</param>
    /// <param name="columns">tiles per row; 1..256</param>
    /// <param name="rows">tile rows; 1..256</param>
    /// <param name="width">the output width in pixels; at least one, no wider than the tiles allow</param>
    /// <param name="height">the output height in pixels; at least one, no taller than the tiles allow</param>
    public static byte[] WriteGrid(IReadOnlyList<HeifWriteItem> tiles, int columns, int rows, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        // The limit of 256 exists because rows-1 and columns-1 must each fit in one descriptor
        // byte.
        if (columns < 1 || rows < 1 || columns > 256 || rows > 256) throw new ArgumentException($"The grid dimensions must be 1..256, got {columns}x{rows}.");
        if (tiles.Count != columns * rows) throw new ArgumentException($"A {columns}x{rows} grid takes {columns * rows} tiles, got {tiles.Count}.", nameof(tiles));
        for (var index = 0; index < tiles.Count; index++)
        {
            Validate(tiles[index], nameof(tiles));
            if (tiles[index].Width != tiles[0].Width || tiles[index].Height != tiles[0].Height)
                throw new ArgumentException($"Every tile must be {tiles[0].Width}x{tiles[0].Height}; tile {index} is {tiles[index].Width}x{tiles[index].Height}.", nameof(tiles));
        }
        // A grid image may not be wider or taller than its tiles compose — total capacity is bounded by the tiles.
        if (width <= 0 || height <= 0 || width > columns * tiles[0].Width || height > rows * tiles[0].Height)
            throw new ArgumentException($"The grid image bounds {width}x{height} must not exceed the tiles' composed capacity ({columns}x{rows} tiles of {tiles[0].Width}x{tiles[0].Height}).");
        var builder = new HeifFileBuilder();
        var tileIds = new List<int>(tiles.Count);
        // Tiles are added before the grid, so they take ids 1..n and the grid takes n+1. The dimg
        // target order must stay row-major, because a reader composes the tiles in that order.
        foreach (var tile in tiles) tileIds.Add(builder.AddItem(tile, hidden: true));
        // The grid image declares rows and columns minus one (rows-1, then columns-1), then the output size.
        // Flag 1 selects 32-bit output size fields when either dimension exceeds 16 bits.
        var wide = width > 0xFFFF || height > 0xFFFF;
        var descriptor = wide
            ? new byte[] { 0, 1, (byte)(rows - 1), (byte)(columns - 1), (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width, (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height }
            : new byte[] { 0, 0, (byte)(rows - 1), (byte)(columns - 1), (byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height };
        var grid = builder.AddGridItem("grid", descriptor, width, height);
        builder.AddItemReference("dimg", grid, tileIds);
        builder.PrimaryId = grid;
        return builder.Build();
    }

    private static void Validate(HeifWriteItem item, string parameter)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Codec == HeifCodec.Hevc && item.DecoderConfiguration.Length < 23) throw new ArgumentException("A hevcC decoder configuration is at least the 23-byte fixed header.", parameter);
        if (item.Codec == HeifCodec.Av1 && item.DecoderConfiguration.Length < 4) throw new ArgumentException("An av1C decoder configuration is at least the 4-byte fixed header.", parameter);
        // && binds tighter than ||, so this rejects an out-of-range depth or any channel count
        // other than 1 or 3.
        if (item.BitDepth < 8 || item.BitDepth > 16 || item.Channels != 1 && item.Channels != 3) throw new ArgumentException("Bit depth must be 8..16 and channels 1 (greyscale) or 3 (RGB).", parameter);
        if (item.Bitstream.IsEmpty) throw new ArgumentException("An item bitstream must not be empty.", parameter);
        if (item.Width <= 0 || item.Height <= 0) throw new ArgumentException("Image dimensions must be positive.", parameter);
    }

    private static void FullBox(List<byte> bytes, byte version, int flags)
    {
        bytes.Add(version);
        bytes.Add((byte)(flags >> 16));
        bytes.Add((byte)(flags >> 8));
        bytes.Add((byte)flags);
    }

    /// <summary>
    /// Each char is truncated to one byte, so only ASCII text is written intact.
    /// </summary>
    private static void AddAscii(List<byte> bytes, string text) { foreach (var character in text) bytes.Add((byte)character); }

    private static void AddUInt32(List<byte> bytes, uint value) { bytes.Add((byte)(value >> 24)); bytes.Add((byte)(value >> 16)); bytes.Add((byte)(value >> 8)); bytes.Add((byte)value); }

    private static void AddUInt16(List<byte> bytes, int value) { bytes.Add((byte)(value >> 8)); bytes.Add((byte)value); }

    /// <summary>Writes a box's 32-bit size field once the content is known.</summary>
    private static void Outlen(List<byte> bytes, int index, int value)
    {
        bytes[index] = (byte)(value >> 24);
        bytes[index + 1] = (byte)(value >> 16);
        bytes[index + 2] = (byte)(value >> 8);
        bytes[index + 3] = (byte)value;
    }

    /// <summary>Writes a 32-bit value at an already-reserved slot, e.g. an iloc offset.</summary>
    private static void Backpatch(List<byte> bytes, int index, uint value)
    {
        bytes[index] = (byte)(value >> 24);
        bytes[index + 1] = (byte)(value >> 16);
        bytes[index + 2] = (byte)(value >> 8);
        bytes[index + 3] = (byte)value;
    }

    /// <summary>Collects items, their properties and references, and lays them out as a file.</summary>
    private sealed class HeifFileBuilder
    {
        private readonly List<ItemRecord> items = new();
        private readonly List<byte[]> distinctProperties = new();
        private readonly List<(string Type, int ReferenceId, List<int> TargetIds)> references = new();

        public int PrimaryId { get; set; } = PrimaryItemId;

        public bool UsesAv1 { get; private set; }

        /// <summary>Describes a content-bearing item and returns its identifier.</summary>
        public int AddItem(HeifWriteItem item, bool hidden)
        {
            // Ids are 1-based and handed out in call order, and grid items share the same counter.
            // The first item added gets id 1, which matches the default PrimaryId. Ids are written
            // as 16-bit fields in pitm, infe, iloc, iref and ipma, so they must stay below 65536.
            var itemId = items.Count + 1;
            var av1 = item.Codec == HeifCodec.Av1;
            UsesAv1 |= av1;
            var record = new ItemRecord(itemId, av1 ? ImageItemMeta.ItemTypeAv01 : ImageItemMeta.ItemTypeHvc1, item.Bitstream.ToArray(), hidden);
            record.Properties.Add((Register(Box(av1 ? "av1C" : "hvcC", item.DecoderConfiguration.Span)), Essential: true));
            record.Properties.Add((Register(Coordinates(item.MatrixCoefficients)), Essential: false));
            // The essential flag belongs to the association, not the interned box. The same ispe
            // can therefore be essential for an HEVC item and non-essential for an AV1 one.
            record.Properties.Add((Register(Dimensions(item.Width, item.Height)), Essential: !av1));
            // A pixi is written for every AV1 item. For HEVC it is written only when the depth
            // differs from 8.
            if (av1 || item.BitDepth != 8)
                record.Properties.Add((Register(ChannelLayout(item.Channels, item.BitDepth)), Essential: false));
            items.Add(record);
            return itemId;
        }

        /// <summary>Declares a derived item over descriptor bytes; grids bound the composed image, so the ispe is essential.</summary>
        public int AddGridItem(string itemType, byte[] descriptor, int width, int height)
        {
            var itemId = items.Count + 1;
            var record = new ItemRecord(itemId, itemType, descriptor, false);
            record.Properties.Add((Register(Dimensions(width, height)), Essential: true));
            items.Add(record);
            return itemId;
        }

        public void AddAuxiliaryUrn(int itemId, string urn) => FindItem(itemId).Properties.Add((Register(AuxiliaryType(urn)), Essential: true));

        /// <summary>Wires a typed reference from a source item to its targets.</summary>
        public void AddItemReference(string type, int referenceId, List<int> targetIds) => references.Add((type, referenceId, targetIds));

        public byte[] Build()
        {
            var bytes = new List<byte>(512);
            // The brand depends on UsesAv1, so every AddItem call must come before Build.
            WriteFtyp(bytes, UsesAv1);
            // This reserves the meta size field. It is filled in once all the child boxes are
            // written.
            var meta = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "meta");
            FullBox(bytes, 0, 0);
            WriteHdlr(bytes);
            WritePitm(bytes);
            WriteIinf(bytes);
            WriteIref(bytes);
            var offsetSlots = WriteIloc(bytes);
            WriteIprp(bytes);
            Outlen(bytes, meta, bytes.Count - meta);
            // Item offsets in iloc are absolute file positions. The data starts after everything
            // written so far plus the 8-byte mdat header (size and type).
            var dataStart = bytes.Count + 8;
            var dataLength = 0;
            for (var index = 0; index < items.Count; index++)
            {
                // Slot order, offset order and the copy loop below all follow the item list. If
                // these orders drift apart, an item points at another item's bytes. Patching
                // overwrites bytes in place, so the meta size written above stays correct.
                Backpatch(bytes, offsetSlots[index], (uint)(dataStart + dataLength));
                dataLength += items[index].Data.Length;
            }
            // The file size is the header boxes, plus 8 for the mdat header, plus all item
            // payloads.
            var file = new byte[bytes.Count + 8 + dataLength];
            bytes.CopyTo(file);
            // The mdat size is a plain 32-bit field that counts its own 8-byte header. A 100-byte
            // payload gives 108.
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(bytes.Count, 4), (uint)(8 + dataLength));
            "mdat"u8.CopyTo(file.AsSpan(bytes.Count + 4, 4));
            var position = bytes.Count + 8;
            foreach (var item in items)
            {
                item.Data.CopyTo(file.AsSpan(position));
                position += item.Data.Length;
            }
            return file;
        }

        /// <summary>
        /// First throws when the id is unknown, so the item must already be added.
        /// </summary>
        private ItemRecord FindItem(int itemId) => items.First(item => item.ItemId == itemId);

        /// <summary>Interns a property, returning its 1-based ipco index.</summary>
        private int Register(byte[] property)
        {
            for (var index = 0; index < distinctProperties.Count; index++)
                if (distinctProperties[index].AsSpan().SequenceEqual(property)) return index + 1;
            distinctProperties.Add(property);
            return distinctProperties.Count;
        }

        /// <summary>The file brand descends from the picture codec: avif for AV1, heic for HEVC.</summary>
        private static void WriteFtyp(List<byte> bytes, bool av1)
        {
            var start = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "ftyp");
            AddAscii(bytes, av1 ? "avif" : "heic");
            // The minor version is 0.
            AddUInt32(bytes, 0);
            AddAscii(bytes, "mif1");
            if (av1)
            {
                AddAscii(bytes, "avif");
                AddAscii(bytes, "miaf");
            }
            else
            {
                AddAscii(bytes, "heic");
            }
            Outlen(bytes, start, bytes.Count - start);
        }

        private static void WriteHdlr(List<byte> bytes)
        {
            var start = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "hdlr");
            FullBox(bytes, 0, 0);
            // Here pre_defined is 0, followed below by the handler type and three reserved zero
            // words.
            AddUInt32(bytes, 0);
            AddAscii(bytes, "pict");
            AddUInt32(bytes, 0);
            AddUInt32(bytes, 0);
            AddUInt32(bytes, 0);
            bytes.Add(0); // empty name string
            Outlen(bytes, start, bytes.Count - start);
        }

        private void WritePitm(List<byte> bytes)
        {
            var start = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "pitm");
            FullBox(bytes, 0, 0);
            AddUInt16(bytes, PrimaryId);
            Outlen(bytes, start, bytes.Count - start);
        }

        private void WriteIinf(List<byte> bytes)
        {
            var start = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "iinf");
            FullBox(bytes, 0, 0);
            // The version 0 entry count is 16 bits.
            AddUInt16(bytes, items.Count);
            foreach (var item in items)
            {
                var infe = bytes.Count;
                bytes.AddRange(new byte[4]);
                AddAscii(bytes, "infe");
                // infe version 2 carries 16-bit ids. Flag 1 marks the item as hidden.
                FullBox(bytes, 2, item.IsHidden ? 1 : 0);
                AddUInt16(bytes, item.ItemId);
                // The item_protection_index is 0, meaning the item is unprotected. The item name
                // written below is an empty null-terminated string.
                AddUInt16(bytes, 0);
                AddAscii(bytes, item.ItemType);
                bytes.Add(0);
                Outlen(bytes, infe, bytes.Count - infe);
            }
            Outlen(bytes, start, bytes.Count - start);
        }

        private void WriteIref(List<byte> bytes)
        {
            // The iref box is left out entirely when there are no references.
            if (references.Count == 0) return;
            var header = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "iref");
            FullBox(bytes, 0, 0);
            foreach (var (type, referenceId, targetIds) in references)
            {
                var box = bytes.Count;
                bytes.AddRange(new byte[4]);
                // The reference type is written as-is, so it must be exactly four ASCII
                // characters. Ids and counts are 16-bit in iref version 0.
                AddAscii(bytes, type);
                AddUInt16(bytes, referenceId);
                AddUInt16(bytes, targetIds.Count);
                foreach (var targetId in targetIds) AddUInt16(bytes, targetId);
                Outlen(bytes, box, bytes.Count - box);
            }
            Outlen(bytes, header, bytes.Count - header);
        }

        /// <summary>iloc with 32-bit offsets and lengths and a single extent per item; returns the offset slots, backfilled after layout.</summary>
        private List<int> WriteIloc(List<byte> bytes)
        {
            var offsetSlots = new List<int>(items.Count);
            var iloc = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "iloc");
            FullBox(bytes, 0, 0);
            // This byte holds two nibbles: offset_size 4 and length_size 4. The next byte holds
            // base_offset_size 0 and the reserved nibble. So each extent below is a 4-byte offset
            // followed by a 4-byte length.
            bytes.Add((byte)0x44);
            bytes.Add((byte)0);
            AddUInt16(bytes, items.Count);
            foreach (var item in items)
            {
                AddUInt16(bytes, item.ItemId);
                // A data_reference_index of 0 means the bytes live in this same file. It is
                // followed by one extent per item.
                AddUInt16(bytes, 0);
                AddUInt16(bytes, 1);
                offsetSlots.Add(bytes.Count);
                AddUInt32(bytes, 0);
                AddUInt32(bytes, (uint)item.Data.Length);
            }
            Outlen(bytes, iloc, bytes.Count - iloc);
            return offsetSlots;
        }

        private void WriteIprp(List<byte> bytes)
        {
            var iprp = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "iprp");
            var ipco = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "ipco");
            foreach (var property in distinctProperties) bytes.AddRange(property);
            Outlen(bytes, ipco, bytes.Count - ipco);
            var ipma = bytes.Count;
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "ipma");
            // Flags 1 selects 16-bit entries with 15-bit indices once there are more than 127 properties.
            var wide = distinctProperties.Count > 127;
            FullBox(bytes, 0, wide ? 1 : 0);
            // The ipma entry count is 32 bits. Every item, including a grid, gets an entry.
            AddUInt32(bytes, (uint)items.Count);
            foreach (var item in items)
            {
                AddUInt16(bytes, item.ItemId);
                // ipma version 0 with flags 0 gives one count byte per item. Each entry is a 7-bit
                // property index with the essential flag in the top bit. Index 3 marked essential
                // is written as 0x83.
                bytes.Add((byte)item.Properties.Count);
                foreach (var (index, essential) in item.Properties)
                {
                    if (wide)
                        AddUInt16(bytes, essential ? 0x8000 | index : index);
                    else
                        bytes.Add((byte)(essential ? 0x80 | index : index));
                }
            }
            Outlen(bytes, ipma, bytes.Count - ipma);
            Outlen(bytes, iprp, bytes.Count - iprp);
        }

        private static byte[] Box(string type, ReadOnlySpan<byte> content)
        {
            var bytes = new List<byte>(content.Length + 8);
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, type);
            foreach (var value in content) bytes.Add(value);
            // The size covers the 8-byte header as well. An hvcC with 23 bytes of content is 31
            // bytes long.
            Outlen(bytes, 0, bytes.Count);
            return bytes.ToArray();
        }

        /// <summary>A colr box with nclx colour information.</summary>
        private static byte[] Coordinates(int matrixCoefficients)
        {
            var bytes = new List<byte>(19);
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "colr");
            AddAscii(bytes, "nclx");
            AddUInt16(bytes, 1); // primaries: BT.709
            AddUInt16(bytes, 13); // transfer: sRGB
            AddUInt16(bytes, matrixCoefficients);
            // The full-range flag sits in the top bit, and the 7 reserved bits stay zero.
            bytes.Add(0x80); // full range
            Outlen(bytes, 0, bytes.Count);
            return bytes.ToArray();
        }

        /// <summary>A pixi box with uniform depth across all channels.</summary>
        private static byte[] ChannelLayout(int channels, int bitDepth)
        {
            var bytes = new List<byte>(16);
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "pixi");
            FullBox(bytes, 0, 0);
            bytes.Add((byte)channels);
            // There is one depth byte per channel. Three channels at 10 bits give 03 0A 0A 0A
            // after the version and flags.
            for (var channel = 0; channel < channels; channel++) bytes.Add((byte)bitDepth);
            Outlen(bytes, 0, bytes.Count);
            return bytes.ToArray();
        }

        /// <summary>An ispe box.</summary>
        private static byte[] Dimensions(int width, int height)
        {
            var bytes = new List<byte>(20);
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "ispe");
            FullBox(bytes, 0, 0);
            AddUInt32(bytes, (uint)width);
            AddUInt32(bytes, (uint)height);
            Outlen(bytes, 0, bytes.Count);
            return bytes.ToArray();
        }

        /// <summary>An auxC box: URN is null-terminated.</summary>
        private static byte[] AuxiliaryType(string urn)
        {
            var bytes = new List<byte>(urn.Length + 13);
            bytes.AddRange(new byte[4]);
            AddAscii(bytes, "auxC");
            FullBox(bytes, 0, 0);
            foreach (var character in urn) bytes.Add((byte)character);
            bytes.Add(0);
            Outlen(bytes, 0, bytes.Count);
            return bytes.ToArray();
        }

        private sealed class ItemRecord
        {
            public ItemRecord(int itemId, string itemType, byte[] data, bool isHidden)
            {
                ItemId = itemId;
                ItemType = itemType;
                Data = data;
                IsHidden = isHidden;
            }

            public int ItemId { get; }

            public string ItemType { get; }

            public byte[] Data { get; }

            public bool IsHidden { get; }

            public List<(int Index, bool Essential)> Properties { get; } = new();
        }
    }
}
