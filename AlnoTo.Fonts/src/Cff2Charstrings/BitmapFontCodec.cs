/*
 * Reads and writes two little-endian bitmap font layouts. The legacy layout has a 4-byte header,
 * 256 or 512 slots of 8-pixel-wide glyphs at one byte per row, and an optional UInt16 codepoint
 * table. The modern layout has a 32-byte header giving slot count, stride, width and height,
 * packed-bit glyphs and an optional UTF-8 codepoint table. Both tables hold one group of entries
 * per slot. Each Serialize method writes the layout its Parse counterpart reads, and
 * IsLegacyHeader and IsModernHeader let a caller pick the parser first.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AlnoTo.Fonts;

namespace Cff2Charstrings
{
    internal static class BitmapFontCodec
    {
        private const byte LegacyMagic0 = 54;
        private const byte LegacyMagic1 = 4;
        /// <summary>
        /// Bits of the legacy header's third byte: CodepointTableFlag marks a codepoint table after
        /// the glyph payload, and WideFlag selects 512 slots instead of 256.
        /// </summary>
        private const int CodepointTableFlag = 2;
        private const int WideFlag = 1;
        /// <summary>
        /// Bit 0 of the modern header's version word, marking a UTF-8 codepoint table after the
        /// glyph area.
        /// </summary>
        private const uint ModernCodepointFlag = 1u;

        private static readonly byte[] ModernMagic = [114, 181, 74, 134];

        /// <summary>
        /// Only the first two bytes are matched; the length check ensures the flags and height
        /// bytes at offsets 2 and 3 exist.
        /// </summary>
        internal static bool IsLegacyHeader(ReadOnlySpan<byte> data) => data.Length >= 4 && data[0] == LegacyMagic0 && data[1] == LegacyMagic1;
        /// <summary>
        /// Requiring the full 32 bytes lets ParseModernFont read every header field up to offset 28
        /// without running past the data.
        /// </summary>
        internal static bool IsModernHeader(ReadOnlySpan<byte> data) => data.Length >= 32 && data[0] == ModernMagic[0] && data[1] == ModernMagic[1] && data[2] == ModernMagic[2] && data[3] == ModernMagic[3];

        internal static BitmapFont ParseLegacyFont(ReadOnlySpan<byte> data)
        {
            if (!IsLegacyHeader(data)) { throw new InvalidDataException(Resources.Messages.NotMono1()); }

            byte flags = data[2];
            byte height = data[3];
            // The same height range, 1 to 64, is enforced on write.
            if (height > 64 || height == 0) { throw new InvalidDataException($"{Resources.Messages.BadMonoHeight()}{height}{Resources.Messages.BadMonoHeightEnd()}"); }
            int count = (flags & WideFlag) != 0 ? 512 : 256;
            // Example: height 16 without the wide flag gives 256 × 16 = 4096 payload bytes. The
            // data must then be at least 4100 bytes long, and any codepoint table starts at offset
            // 4100.
            int payload = count * height;
            if (4 + payload > data.Length)
            {
                throw new InvalidDataException(Resources.Messages.MonoShortPayload());
            }

            int[] codepoints = new int[count];
            // -1 marks a slot without a codepoint; it stays when there is no table or the table
            // ends early.
            for (int i = 0; i < count; i++) { codepoints[i] = -1; }
            if ((flags & CodepointTableFlag) != 0)
            {
                ReadMono1Codepoints(data[(4 + payload)..], count, codepoints);
            }

            var glyphs = new List<BitmapGlyph>(count);
            int off = 4;
            for (int i = 0; i < count; i++)
            {
                // Each row of an 8-pixel glyph is one byte, so glyph i occupies height bytes
                // starting at 4 + i × height.
                byte[] bits = data.Slice(off, height).ToArray();
                glyphs.Add(new BitmapGlyph(codepoints[i], null, 8, height, 0, 0, 8, bits));
                off += height;
            }

            return new BitmapFont(Resources.Messages.BitmapMono1(), 0, height, 0, glyphs);
        }

        private static void ReadMono1Codepoints(ReadOnlySpan<byte> payload, int count, int[] codepoints)
        {
            int p = 0;
            // Reading stops once fewer than two bytes remain, leaving later slots at -1. Within a
            // group, 0xFFFE entries are skipped and the first other value claims the slot. Further
            // values up to the 0xFFFF terminator are read and discarded.
            for (int s = 0; s < count && p + 1 < payload.Length; s++)
            {
                bool claimed = true;
                while (p + 1 < payload.Length)
                {
                    ushort u = BinaryPrimitives.ReadUInt16LittleEndian(payload[p..]);
                    p += 2;
                    if (u == 0xFFFF) { break; }
                    if (u == 0xFFFE) { continue; }
                    if (claimed)
                    {
                        codepoints[s] = u;
                        claimed = false;
                    }
                }
            }
        }

        /// <summary>
        /// Requires at least one glyph, every glyph 8 wide and all glyphs of one height in 1..64;
        /// wide selects 512 slots.
        /// </summary>
        internal static byte[] SerializeLegacyFont(BitmapFont font, bool wide = false)
        {
            ArgumentNullException.ThrowIfNull(font);
            if (font.Glyphs.Count == 0) { throw new ArgumentException(Resources.Messages.FontHasNoGlyphs(), nameof(font)); }

            int height = font.Glyphs[0].Height;
            foreach (BitmapGlyph g in font.Glyphs)
            {
                if (g.Width != 8) { throw new NotSupportedException(Resources.Messages.NeedsEightWide()); }
                if (g.Height != height) { throw new NotSupportedException(Resources.Messages.NeedsUniformHeight()); }
            }

            if (height > 64 || height == 0) { throw new NotSupportedException($"{Resources.Messages.BadMonoHeightEnc()}{height}{Resources.Messages.BadMonoHeightEncEnd()}"); }
            int slots = wide ? 512 : 256;
            byte[][] bySlot = new byte[slots][];
            int[] cpBySlot = new int[slots];
            for (int i = 0; i < slots; i++) { cpBySlot[i] = -1; }

            int next = 0;
            bool anyCodepoint = false;
            foreach (BitmapGlyph g in font.Glyphs)
            {
                int slot;
                // A glyph whose codepoint fits the slot range goes into that slot, overwriting any
                // glyph placed there earlier. Any other glyph takes the lowest slot still empty at
                // that moment and is dropped once all slots are full. Example, non-wide: glyphs
                // with codepoints 65, -1 and 300 land in slots 65, 0 and 1.
                if (g.Codepoint >= 0 && g.Codepoint < slots) { slot = g.Codepoint; anyCodepoint = true; }
                else
                {
                    while (next < slots && bySlot[next] != null) { next++; }
                    if (next >= slots) { continue; }
                    slot = next;
                }
                // BoxMono1 pads with zero rows or truncates, so every slot is exactly height
                // bytes.
                bySlot[slot] = BoxMono1(g.Bits.ToArray(), height);
                cpBySlot[slot] = g.Codepoint;
                if (g.Codepoint >= 0) { anyCodepoint = true; }
            }

            int flags = wide ? WideFlag : 0;
            // The table is written only when at least one placed glyph has a codepoint.
            if (anyCodepoint) { flags |= CodepointTableFlag; }

            using var ms = new MemoryStream();
            ms.WriteByte(LegacyMagic0); ms.WriteByte(LegacyMagic1);
            ms.WriteByte((byte)flags);
            ms.WriteByte((byte)height);

            // Empty slots are written as zero rows, so the payload is always slots × height bytes,
            // as ParseLegacyFont expects.
            byte[] blank = new byte[height];
            for (int s = 0; s < slots; s++)
            {
                byte[] b = bySlot[s] ?? blank;
                ms.Write(b, 0, height);
            }

            if (anyCodepoint)
            {
                Span<byte> u16 = stackalloc byte[2];
                // Each slot gets its codepoint as UInt16 when one is set, then the 0xFFFF
                // terminator. An empty slot writes the terminator alone and reads back as -1.
                for (int s = 0; s < slots; s++)
                {
                    if (cpBySlot[s] >= 0) { BinaryPrimitives.WriteUInt16LittleEndian(u16, (ushort)cpBySlot[s]); ms.Write(u16); }
                    BinaryPrimitives.WriteUInt16LittleEndian(u16, 0xFFFF);
                    ms.Write(u16);
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Returns src unchanged when it already holds height bytes. Otherwise it returns a
        /// zero-filled array of height bytes holding as many leading bytes of src as fit.
        /// </summary>
        private static byte[] BoxMono1(byte[] src, int height)
        {
            if (src.Length == height) { return src; }
            byte[] box = new byte[height];
            Array.Copy(src, box, Math.Min(src.Length, height));
            return box;
        }

        internal static BitmapFont ParseModernFont(ReadOnlySpan<byte> data)
        {
            if (!IsModernHeader(data)) { throw new InvalidDataException(Resources.Messages.NotMono2()); }

            // The base offset of the glyph area is at offset 8 and the version word at 12, then
            // slot count, stride, height and width follow. Bytes 4 to 7 are not read.
            uint baseOff = ReadU32(data, 8);
            uint version = ReadU32(data, 12);
            int slots = (int)ReadU32(data, 16);
            int stride = (int)ReadU32(data, 20);
            int height = (int)ReadU32(data, 24);
            int width = (int)ReadU32(data, 28);

            // Casting to int turns values above int.MaxValue negative, so those also fail these
            // checks.
            if ((int)baseOff < 32 || slots < 0 || slots > 1_000_000 ||
                stride <= 0 || height <= 0 || height > 4096 || width <= 0 || width > 4096)
            {
                throw new InvalidDataException(Resources.Messages.BadMono2Header());
            }

            // Rows are packed bits rounded up to whole bytes. For example, width 12 and height 16
            // give 2 bytes per row and 32 bytes per glyph, which must fit within the stride.
            int rowBytes = (width + 7) / 8;
            if ((long)rowBytes * height > stride)
            {
                throw new InvalidDataException(Resources.Messages.Mono2RowBeyondStride());
            }

            long payloadLen = (long)slots * stride;
            // This is computed in long so slots × stride cannot overflow; the whole glyph area
            // must lie inside data.
            if (baseOff + payloadLen > data.Length)
            {
                throw new InvalidDataException(Resources.Messages.Mono2ShortPayload());
            }

            var codepoints = new int[slots];
            for (int i = 0; i < slots; i++) { codepoints[i] = -1; }
            if ((version & ModernCodepointFlag) != 0)
            {
                long idxOff = baseOff + payloadLen;
                // A flagged table that would start at or past the end of data is ignored, and all
                // codepoints stay -1.
                if (idxOff < data.Length)
                {
                    ReadMono2Codepoints(data[(int)idxOff..], slots, codepoints);
                }
            }

            var glyphs = new List<BitmapGlyph>(slots);
            int off = (int)baseOff;
            for (int i = 0; i < slots; i++)
            {
                // Only rowBytes × height bytes are copied from the start of each slot; any
                // remaining stride bytes are ignored.
                var bits = new byte[rowBytes * height];
                for (int r = 0; r < height; r++)
                {
                    data.Slice(off + r * rowBytes, rowBytes).CopyTo(bits.AsSpan(r * rowBytes));
                }

                glyphs.Add(new BitmapGlyph(codepoints[i], null, width, height, 0, 0, width, bits));
                off += stride;
            }

            return new BitmapFont(Resources.Messages.BitmapMono2(), height, height, 0, glyphs);
        }

        /// <summary>
        /// This uses the same grouping as the legacy table, but over bytes: 0xFF ends a group and
        /// 0xFE is skipped. UTF-8 never uses these as bytes, so any other byte starts a sequence. A
        /// sequence that fails to decode yields -1 and is passed over without claiming the slot.
        /// </summary>
        private static void ReadMono2Codepoints(ReadOnlySpan<byte> payload, int count, int[] codepoints)
        {
            int p = 0;
            for (int s = 0; s < count && p < payload.Length; s++)
            {
                bool claimed = true;
                while (p < payload.Length)
                {
                    byte b0 = payload[p];
                    if (b0 == 0xFF) { p++; break; }
                    if (b0 == 0xFE) { p++; continue; }

                    var (cp, len) = DecodeUtf8(payload[p..]);
                    p += len;
                    if (claimed && cp >= 0) { codepoints[s] = cp; claimed = false; }
                }
            }
        }

        /// <summary>
        /// Decodes one sequence, chosen by its lead-byte pattern, into a codepoint and a length;
        /// continuation bytes are only masked. An unknown lead byte or a sequence cut short gives
        /// (-1, 1). Example: E2 82 AC gives (2 &lt;&lt; 12) | (2 &lt;&lt; 6) | 0x2C = 0x20AC,
        /// length 3.
        /// </summary>
        private static (int Codepoint, int Length) DecodeUtf8(ReadOnlySpan<byte> s)
        {
            if (s.Length == 0) { return (-1, 1); }
            byte b0 = s[0];
            if (b0 < 0x80) { return (b0, 1); }
            if ((b0 & 0xE0) == 0xC0 && s.Length >= 2)
            {
                return ((b0 & 0x1F) << 6 | (s[1] & 0x3F), 2);
            }
            if ((b0 & 0xF0) == 0xE0 && s.Length >= 3)
            {
                return ((b0 & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F), 3);
            }
            if ((b0 & 0xF8) == 0xF0 && s.Length >= 4)
            {
                return ((b0 & 0x07) << 18 | (s[1] & 0x3F) << 12 | (s[2] & 0x3F) << 6 | (s[3] & 0x3F), 4);
            }
            return (-1, 1);
        }

        private static uint ReadU32(ReadOnlySpan<byte> s, int o) => BinaryPrimitives.ReadUInt32LittleEndian(s[o..]);

        /// <summary>
        /// Requires at least one glyph, all of the same width and height. Slots follow the glyphs'
        /// list order, and the stride is exactly rowBytes × height with no padding.
        /// </summary>
        internal static byte[] SerializeModernFont(BitmapFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            if (font.Glyphs.Count == 0) { throw new ArgumentException(Resources.Messages.FontHasNoGlyphs(), nameof(font)); }

            int w = font.Glyphs[0].Width;
            int h = font.Glyphs[0].Height;
            foreach (BitmapGlyph g in font.Glyphs)
            {
                if (g.Width != w || g.Height != h)
                {
                    throw new NotSupportedException(Resources.Messages.Mono2NeedsUniform());
                }
            }

            int rowBytes = (w + 7) / 8;
            int stride = rowBytes * h;
            int count = font.Glyphs.Count;
            bool anyCodepoint = font.Glyphs.Any(g => g.Codepoint >= 0);

            using var ms = new MemoryStream();
            ms.Write(ModernMagic);
            // Bytes 4 to 7 are written as zero; ParseModernFont never reads them.
            WriteU32(ms, 0);
            WriteU32(ms, 32);         // base offset — header is a fixed 32 bytes
            WriteU32(ms, anyCodepoint ? ModernCodepointFlag : 0);
            WriteU32(ms, (uint)count);
            WriteU32(ms, (uint)stride);
            WriteU32(ms, (uint)h);
            WriteU32(ms, (uint)w);

            foreach (BitmapGlyph g in font.Glyphs)
            {
                byte[] bits = g.Bits.ToArray();
                // Each glyph is zero-padded or cut to exactly stride bytes, so slot i starts at 32
                // + i × stride.
                var strideBuf = new byte[stride];

                Array.Copy(bits, strideBuf, Math.Min(bits.Length, stride));
                ms.Write(strideBuf, 0, stride);
            }

            if (anyCodepoint)
            {
                // Each glyph gets its codepoint as UTF-8 when one is set, then 0xFF; a glyph
                // without a codepoint writes 0xFF alone.
                foreach (BitmapGlyph g in font.Glyphs)
                {
                    if (g.Codepoint >= 0) { WriteUtf8(ms, g.Codepoint); }
                    ms.WriteByte(0xFF);
                }
            }

            return ms.ToArray();
        }

        private static void WriteU32(Stream s, uint v)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(b, v);
            s.Write(b);
        }

        /// <summary>
        /// char.ConvertFromUtf32 throws ArgumentOutOfRangeException for surrogate values and values
        /// above 0x10FFFF, which aborts the whole serialization.
        /// </summary>
        private static void WriteUtf8(Stream s, int cp)
        {
            string str = char.ConvertFromUtf32(cp);
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(str);
            s.Write(utf8);
        }
    }
}
