using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace PstStorage
{
    /// <summary>
    /// Provides helper methods for writing data within a page buffer.
    /// </summary>
    internal sealed class PageBuilder
    {
        /// <summary>
        /// Type of the page.
        /// </summary>
        private byte seitenart;

        /// <summary>
        /// The page layout.
        /// </summary>
        private PageLayout seite;

        /// <summary>
        /// Maximum size of a single chunk.
        /// </summary>
        public const int MaxPayload = 3580;

        /// <summary>
        /// Stores pages, blocks and data.
        /// </summary>
        private readonly List<List<byte[]>> data;

        /// <summary>
        /// Gets the occupied size of each page.
        /// </summary>
        private readonly List<int> belegteGröße;

        /// <summary>
        /// Initializes a new instance of the PageBuilder type.
        /// </summary>
        /// <param name="seitenart">The type of page.</param>
        /// <param name="seite">The page layout.</param>
        public PageBuilder(byte seitenart, PageLayout seite)
        {
            this.seitenart = seitenart;
            this.seite = seite;

            int count0 = 1;
            var o = new List<List<byte[]>>(count0);
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(o, count0);
            System.Runtime.InteropServices.CollectionsMarshal.AsSpan(o)[0] = new List<byte[]>();
            this.data = o;
            int count1 = 1;
            var o1 = new List<int>(count1);
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(o1, count1);
            // Page 0 starts with its 12-byte header already counted as occupied.
            System.Runtime.InteropServices.CollectionsMarshal.AsSpan(o1)[0] = 12;
            this.belegteGröße = o1;
        }

        /// <summary>
        /// Writes a chunk of data.
        /// </summary>
        /// <param name="data">The data to write.</param>
        /// <returns>The block id.</returns>
        public uint Append(ReadOnlySpan<byte> data)
        {
            if (data.Length > MaxPayload)
            {
                throw new ArgumentException(Localization.StringTable.GetString557(), Localization.StringTable.GetString228());
            }

            // Move on to next page if needed.
            int zug = this.data.Count - 1;
            // The index needs the count and zero words (4 bytes), one offset per chunk plus the
            // start offset, and one possible padding byte; Count + 1 includes the chunk being
            // added. For example, a page with 2 chunks taking a third needs 4 + 8 + 1 = 13 index
            // bytes.
            if (this.belegteGröße[zug] + data.Length + PageBuilder.IndexSize(this.data[zug].Count + 1) > this.seite.MaxPayloadSize() || this.data[zug].Count >= this.seite.MaxIndex())
            {
                zug = this.data.Count;

                // Create new page.
                this.data.Add(new List<byte[]>());
                this.belegteGröße.Add(zug % 128 == 8 ? 66 : 2);
            }

            // Store.
            this.data[zug].Add(data.ToArray());
            // Only chunk bytes are tracked; the index size is added at each fit check.
            this.belegteGröße[zug] += data.Length;

            // Return id.
            return this.seite.EncodeRef(zug, this.data[zug].Count);
        }

        public uint AppendOrDelegate(ReadOnlySpan<byte> data, PropertyRecorder knoten)
        {
            // Empty data stores nothing and returns 0.
            if (data.IsEmpty)
            {
                return 0;
            }

            if (data.Length > MaxPayload)
            {
                // Oversized chunks are not paged here but handed to the record store.
                return knoten.AddBlob(data, 0x1f);
            }
            else
            {
                return this.Append(data);
            }
        }

        /// <summary>
        /// Writes key/value records into pages as a tree.
        /// </summary>
        /// <param name="textLen">Length of a key.</param>
        /// <param name="translationLen">Length of a value.</param>
        /// <param name="data">The records to write.</param>
        /// <returns>ID of the tree root.</returns>
        public uint BuildRoot(int textLen, int translationLen, IReadOnlyList<(byte[] Key, byte[] Value)> data)
        {
            // With no records the descriptor carries id 0 and height 0.
            uint schluessel = 0;
            int height = 0;
            if (data.Count > 0)
            {
                // Create base nodes.
                var nodes = new List<(byte[] Key, uint Id)>();
                // Each leaf chunk holds as many whole records as fit in MaxPayload, e.g. 4-byte
                // keys and 6-byte values give 3580 / 10 = 358 records. Keys and values are assumed
                // to have exactly these lengths, and their sum must be between 1 and 3580, or the
                // division or Chunk throws.
                int max = PageBuilder.MaxPayload / (textLen + translationLen);
                foreach (var chunk in data.Chunk(max))
                {
                    nodes.Add((chunk[0].Key, this.Append(chunk.SelectMany(t => t.Key.Concat(t.Value)).ToArray())));
                }

                // Create middle nodes.
                int max1 = PageBuilder.MaxPayload / (textLen + 4);
                // Each upper level stores key plus 4-byte child id per entry, keyed by the first
                // key of each child, and repeats until one node remains; height counts these
                // levels and stays 0 for a single leaf.
                while (nodes.Count > 1)
                {
                    height++;
                    var newNodes = new List<(byte[] Key, uint Id)>();
                    foreach (var chunk in nodes.Chunk(max1))
                    {
                        newNodes.Add((chunk[0].Key, this.Append(chunk.SelectMany(t => t.Key.Concat(System.BitConverter.GetBytes(t.Id))).ToArray())));
                    }

                    nodes = newNodes;
                }

                schluessel = nodes[0].Id;
            }

            // Create root note.
            var rootData = new byte[] { 0xb5, (byte)textLen, (byte)translationLen, (byte)height, 0x00, 0x00, 0x00, 0x00 };
            // The descriptor is 8 bytes: a marker, both lengths and the height as single bytes,
            // then the top node id; lengths above 255 would be truncated.
            BinaryPrimitives.WriteUInt32LittleEndian(rootData.AsSpan(4), schluessel);
            // The descriptor is appended after every node it refers to.
            return this.Append(rootData);
        }

        /// <summary>
        /// Writes all data into the file.
        /// </summary>
        /// <param name="rootKey">Root of the tree.</param>
        /// <returns>All pages contents.</returns>
        public List<byte[]> FinishPages(uint rootKey)
        {
            // Prepare pages.
            var pages = new List<byte[]>();
            var freiliste = new List<int>();
            for (int i = 0; i < this.data.Count; i++)
            {
                // Initialize memory stream and reserve the page header.
                var ms = new MemoryStream();
                // Header sizes must match those reserved in the constructor and Append. Page 0
                // keeps 12 bytes for the index offset, marker, page type, root id and the free map
                // of pages 0-7. Every page whose number modulo 128 is 8 keeps 66 bytes for a
                // 128-page free map, and all others keep 2.
                int anfang = i == 0 ? 12 : i % 128 == 8 ? 66 : 2;

                ms.Write(new byte[anfang]);

                // Gets ids for later write.
                var ids = new List<ushort>() { (ushort)anfang };

                foreach (byte[] datum in this.data[i])
                {
                    // Write chunk data.
                    ms.Write(datum);
                    // Each entry is the end offset of a chunk, so chunk k spans ids[k-1] to
                    // ids[k]; the first entry is the header size, where chunk 1 starts.
                    ids.Add((ushort)ms.Length);
                }

                // An even length keeps the 16-bit index words aligned.
                if ((ms.Length % 2) != 0)
                {
                    ms.WriteByte(0);
                }

                // Write index and number.
                ushort doks = (ushort)ms.Length;
                ms.Write(System.BitConverter.GetBytes((ushort)this.data[i].Count));
                ms.Write(System.BitConverter.GetBytes((ushort)0));
                foreach (ushort datum in ids)
                {
                    ms.Write(System.BitConverter.GetBytes(datum));
                }

                // Gets free size.
                freiliste.Add(this.seite.MaxPayloadSize() - (int)ms.Length);

                // Pad with 0 at the end.
                if (i < this.data.Count - 1)
                {
                    // Free space was measured before this padding; the last page stays unpadded
                    // and can be shorter than a full page.
                    ms.Write(new byte[this.seite.MaxPayloadSize() - (int)ms.Length]);
                }

                var ar = ms.ToArray();
                // The first two bytes of every page point to the index, which begins with the
                // chunk count.
                BinaryPrimitives.WriteUInt16LittleEndian(ar, doks);

                // Update root attributes.
                if (i == 0)
                {
                    // Only page 0 carries the marker, page type and root id in bytes 2-7; bytes
                    // 8-11 are left for the free map.
                    ar[2] = 236;
                    ar[3] = this.seitenart;
                    BinaryPrimitives.WriteUInt32LittleEndian(ar.AsSpan(4), rootKey);
                }

                pages.Add(ar);
            }

            // Write amout of free chunk space.
            PageBuilder.WriteFreeMap(pages[0].AsSpan(8, 4), 0, 8, freiliste);
            // Page 0 maps pages 0-7, then pages 8, 136, 264 and so on each map the next 128 pages,
            // e.g. page 136 covers pages 136-263.
            for (int i = 8; i < pages.Count; i += 128)
            {
                PageBuilder.WriteFreeMap(pages[i].AsSpan(2, 64), i, 128, freiliste);
            }

            return pages;
        }

        /// <summary>
        /// Gets the size of the index for an amount of chunks.
        /// </summary>
        /// <param name="v">The amount of chunks.</param>
        /// <returns>Length.</returns>
        private static int IndexSize(int v) => 4 + (2 * (v + 1)) + 1;

        /// <summary>
        /// Writes the amount of free chunk space in the header.
        /// </summary>
        /// <param name="data">Data to edit.</param>
        /// <param name="start">Page to start at.</param>
        /// <param name="length">Amount of pages covered.</param>
        /// <param name="frei">Free chunk space.</param>
        private static void WriteFreeMap(Span<byte> data, int start, int length, List<int> frei)
        {
            // Zero.
            data.Clear();

            for (int j = 0; j < length && start + j < frei.Count; j++)
            {
                byte v = ToNibble(frei[start + j]);
                ref byte grumble = ref data[j / 2];
                // Even pages go in the low nibble and odd pages in the high nibble, two pages per
                // byte; the earlier Clear is needed because values are ORed in.
                grumble |= (byte)(j % 2 == 0 ? v : v << 4);
            }
        }

        /// <summary>
        /// Converts an amount of free space to a four bit fill level.
        /// </summary>
        /// <param name="s">The free space.</param>
        /// <returns>Fill level.</returns>
        public static byte ToNibble(int s)
        {
            // Higher levels mean less free space: 3584 or more gives 0, below 8 gives 15, and 1000
            // free bytes falls in 768-1023 and gives 7.
            byte t;
            if (s >= 768)
            {
                if (s >= 1792)
                {
                    if (s >= 2560)
                    {
                        if (s >= 3584)
                        {
                            t = 0;
                        }
                        else
                        {
                            t = 1;
                        }
                    }
                    else
                    {
                        if (s >= 2048)
                        {
                            t = 2;
                        }
                        else
                        {
                            t = 3;
                        }
                    }
                }
                else
                {
                    if (s >= 1280)
                    {
                        if (s >= 1536)
                        {
                            t = 4;
                        }
                        else
                        {
                            t = 5;
                        }
                    }
                    else
                    {
                        if (s >= 1024)
                        {
                            t = 6;
                        }
                        else
                        {
                            t = 7;
                        }
                    }
                }
            }
            else
            {
                if (s >= 64)
                {
                    if (s >= 256)
                    {
                        if (s >= 512)
                        {
                            t = 8;
                        }
                        else
                        {
                            t = 9;
                        }
                    }
                    else
                    {
                        if (s >= 128)
                        {
                            t = 10;
                        }
                        else
                        {
                            t = 11;
                        }
                    }
                }
                else
                {
                    if (s >= 16)
                    {
                        if (s >= 32)
                        {
                            t = 12;
                        }
                        else
                        {
                            t = 13;
                        }
                    }
                    else
                    {
                        if (s >= 8)
                        {
                            t = 14;
                        }
                        else
                        {
                            t = 15;
                        }
                    }
                }
            }

            return t;
        }
    }
}
