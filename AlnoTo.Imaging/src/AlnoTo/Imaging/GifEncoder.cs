using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>Minimal, dependency-free static GIF89a encoder producing real palette-indexed GIFs.</summary>
public static class GifEncoder
{
    // GIF palettes hold at most 256 entries (indices 0..255).
    private const int MaxPaletteSize = 256;

    // Encodes an RgbaImage RGBA8 top-down buffer as a standard GIF89a file.
    // GIF may only index 256 colors, so when the image has more than 256 distinct
    // colors the palette is reduced with RGB median-cut quantization (see BuildQuantizedPalette).
    // Images whose colors already fit the palette are copied losslessly at palette-index time.
    // Exactly one fully transparent color is reserved when Pixels contains any
    // alpha < 128; other pixels with alpha >= 128 use the opaque RGB palette.
    public static byte[] Encode(RgbaImage image)
    {
        // Validates the argument before any bytes are produced, so a null image never yields a
        // partial stream.
        ArgumentNullException.ThrowIfNull(image);
        (byte[] indices, List<PaletteColor> palette, int transparentIndex) = BuildIndexedPixels(image);

        // The minimum is 2 because GIF's smallest LZW code size is 2, so an empty or one-colour
        // image still gets a 4-slot table. Example: 5 palette entries give 3 bits and an 8-entry
        // table with 3 zero-padded slots.
        int colorBits = Math.Max(2, CeilLog2(palette.Count));
        int tablePower = 1 << colorBits;

        using MemoryStream stream = new MemoryStream();
        stream.Write("GIF89a"u8);
        WriteU16(stream, image.Width);
        WriteU16(stream, image.Height);
        // Packed byte: GCT present (1), sort off, GCT size code colorBits-1.
        stream.WriteByte((byte)(0x80 | colorBits - 1));
        stream.WriteByte(0); // background color index
        stream.WriteByte(0); // pixel aspect ratio
        foreach (PaletteColor color in palette)
        {
            stream.WriteByte(color.Red);
            stream.WriteByte(color.Green);
            stream.WriteByte(color.Blue);
        }
        for (int i = palette.Count; i < tablePower; i++) // pad unused slots up to a full power-of-two table
        {
            stream.WriteByte(0);
            stream.WriteByte(0);
            stream.WriteByte(0);
        }

        // A still image gets a control extension only when a transparent slot exists, and its
        // delay stays zero.
        if (transparentIndex >= 0)
        {
            stream.WriteByte(0x21); // Graphic Control Extension introducer
            stream.WriteByte(0xF9); // label
            stream.WriteByte(0x04); // block size
            stream.WriteByte(0x01); // packed: no disposal method, transparency color flag (bit 0)
            WriteU16(stream, 0); // delay time
            stream.WriteByte((byte)transparentIndex);
            stream.WriteByte(0x00); // block terminator
        }

        stream.WriteByte(0x2C); // image separator
        // The single image sits at origin 0,0 and covers the whole canvas.
        WriteU16(stream, 0);
        WriteU16(stream, 0);
        WriteU16(stream, image.Width);
        WriteU16(stream, image.Height);
        stream.WriteByte(0); // packed: no local color table, not interlaced

        WriteLzwSubBlocks(stream, indices, colorBits);

        stream.WriteByte(0x3B); // trailer
        return stream.ToArray();
    }

    // Encodes animation frames as a GIF89a file with one Graphic Control Extension per
    // frame. Each frame reserves its own fully transparent palette entry when it has
    // any pixel with alpha < 128. Every frame must share the first frame's canvas
    // dimensions.
    public static byte[] EncodeAnimation(IReadOnlyList<AnimationFrame> frames, int loopCount = 0)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count == 0)
        {
            throw new ArgumentException("A GIF animation requires at least one frame.", nameof(frames));
        }
        int width = frames[0].Image.Width;
        int height = frames[0].Image.Height;
        foreach (AnimationFrame frame in frames)
        {
            ArgumentNullException.ThrowIfNull(frame);
            if (frame.Image.Width != width || frame.Image.Height != height)
            {
                throw new ArgumentException("All GIF animation frames must share the canvas dimensions of the first frame.", nameof(frames));
            }
        }

        using MemoryStream stream = new MemoryStream();
        stream.Write("GIF89a"u8);
        WriteU16(stream, width);
        WriteU16(stream, height);
        // With no global table, every frame writes its own local table below, because each frame
        // is indexed independently.
        stream.WriteByte(0); // packed: no global color table
        stream.WriteByte(0); // background color index
        stream.WriteByte(0); // pixel aspect ratio
        // NETSCAPE2.0 application extension: loop count 0 = infinite.
        stream.WriteByte(0x21);
        stream.WriteByte(0xFF);
        stream.WriteByte(0x0B);
        stream.Write("NETSCAPE2.0"u8);
        stream.WriteByte(0x03);
        stream.WriteByte(0x01);
        // Only the low 16 bits are written, so values above 65535 wrap.
        WriteU16(stream, loopCount);
        stream.WriteByte(0x00);

        foreach (AnimationFrame frame in frames)
        {
            (byte[] indices, List<PaletteColor> palette, int transparentIndex) = BuildIndexedPixels(frame.Image);
            int colorBits = Math.Max(2, CeilLog2(palette.Count));
            int tablePower = 1 << colorBits;

            stream.WriteByte(0x21); // Graphic Control Extension introducer
            stream.WriteByte(0xF9);
            stream.WriteByte(0x04);
            stream.WriteByte((byte)(0x04 | (transparentIndex >= 0 ? 0x01 : 0x00))); // disposal = do not dispose, transparency flag
            // Integer division truncates, so 125 ms becomes 12 hundredths. Negative delays clamp
            // to 0.
            WriteU16(stream, Math.Clamp(frame.DelayMilliseconds / 10, 0, ushort.MaxValue)); // GIF delay is in 1/100 s
            // With no transparent slot the flag bit is off, and this byte is written as 0.
            stream.WriteByte((byte)Math.Max(0, transparentIndex));
            stream.WriteByte(0x00);

            stream.WriteByte(0x2C); // image separator
            WriteU16(stream, 0);
            WriteU16(stream, 0);
            WriteU16(stream, width);
            WriteU16(stream, height);
            stream.WriteByte((byte)(0x80 | (colorBits - 1))); // local color table present
            foreach (PaletteColor color in palette)
            {
                stream.WriteByte(color.Red);
                stream.WriteByte(color.Green);
                stream.WriteByte(color.Blue);
            }
            for (int i = palette.Count; i < tablePower; i++)
            {
                stream.WriteByte(0);
                stream.WriteByte(0);
                stream.WriteByte(0);
            }

            WriteLzwSubBlocks(stream, indices, colorBits);
        }

        stream.WriteByte(0x3B); // trailer
        return stream.ToArray();
    }

    // Writes the GIF LZW stream of clear codes / indices / end-of-information codes as data sub-blocks.
    private static void WriteLzwSubBlocks(Stream stream, byte[] indices, int minCodeSize)
    {
        // Codes below clearCode stand for single palette indices, so every index must be below 1
        // << minCodeSize; tablePower >= palette.Count keeps that true. Example: minCodeSize 2
        // gives clear 4, end 5, first new code 6, and codes start 3 bits wide.
        int clearCode = 1 << minCodeSize;
        int endCode = clearCode + 1;
        int nextCode = endCode + 1;
        int codeSize = minCodeSize + 1;

        stream.WriteByte((byte)minCodeSize);
        BitWriter bitWriter = new BitWriter(stream);
        // Keys are (prefix code, next index). Single-index codes stay implicit and are never
        // stored.
        Dictionary<(int Prefix, byte Suffix), int> dictionary = new Dictionary<(int, byte), int>();
        bitWriter.WriteBits(clearCode, codeSize);

        if (indices.Length == 0)
        {
            // A clear code followed by the end-of-information code decodes to an empty pixel stream.
            bitWriter.WriteBits(endCode, codeSize);
            bitWriter.Flush();
            return;
        }

        int currentCode = indices[0];
        for (int i = 1; i < indices.Length; i++)
        {
            byte suffix = indices[i];
            (int Prefix, byte Suffix) key = (currentCode, suffix);
            // The current run is extended for as long as the longer sequence already has a code.
            if (dictionary.TryGetValue(key, out int existing))
            {
                currentCode = existing;
                continue;
            }
            bitWriter.WriteBits(currentCode, codeSize);
            dictionary[key] = nextCode;
            nextCode++;
            // The width grows one step once nextCode passes the current width's range. At 12 bits
            // the dictionary is cleared instead, once nextCode reaches 4096.
            if (nextCode > (1 << codeSize) && codeSize < 12)
            {
                codeSize++;
            }
            else if (nextCode >= 4096)
            {
                // Code space exhausted: emit a clear code and reseed the dictionary.
                bitWriter.WriteBits(clearCode, codeSize);
                dictionary.Clear();
                nextCode = endCode + 1;
                codeSize = minCodeSize + 1;
            }
            // The new run starts with the index that broke the match.
            currentCode = suffix;
        }
        // A run is always pending here, because currentCode is set on every iteration.
        bitWriter.WriteBits(currentCode, codeSize);
        bitWriter.WriteBits(endCode, codeSize);
        bitWriter.Flush();
    }

    // Maps the RGBA pixels to palette indices. Returns the palette-index pixel buffer, the palette
    // and the transparent-palette index (-1 when every pixel is at least half opaque).
    private static (byte[] Indices, List<PaletteColor> Palette, int TransparentIndex) BuildIndexedPixels(RgbaImage image)
    {
        ReadOnlySpan<byte> pixels = image.Pixels;
        int total = image.Width * image.Height;
        byte[] indices = new byte[total];
        Dictionary<PaletteColor, int> indexByColor = new Dictionary<PaletteColor, int>();
        List<PaletteColor> palette = new List<PaletteColor>();

        int transparentIndex = -1;
        bool hasTransparent = false;
        for (int i = 0; i < total; i++)
        {
            // The scan stops at the first pixel with alpha below 128, since one such pixel is
            // enough to reserve slot 0.
            if (pixels[i * 4 + 3] < 128)
            {
                hasTransparent = true;
                break;
            }
        }
        if (hasTransparent)
        {
            transparentIndex = 0;
            // Slot 0 is kept out of indexByColor, so opaque black gets its own entry and never
            // maps to the transparent slot.
            palette.Add(new PaletteColor(0, 0, 0));
        }

        bool fitsLosslessly = true;
        for (int i = 0; i < total && fitsLosslessly; i++)
        {
            if (pixels[i * 4 + 3] >= 128)
            {
                PaletteColor color = new PaletteColor(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2]);
                if (!indexByColor.ContainsKey(color))
                {
                    // The count includes the transparent slot, so with transparency only 255
                    // opaque colours fit.
                    if (palette.Count >= MaxPaletteSize)
                    {
                        fitsLosslessly = false;
                        break;
                    }
                    indexByColor[color] = palette.Count;
                    palette.Add(color);
                }
            }
        }

        if (!fitsLosslessly)
        {
            palette = BuildQuantizedPalette(image, hasTransparent);
            indexByColor.Clear();
            // The loop starts past the transparent slot so no opaque colour maps to it. Averaged
            // bucket colours can repeat, and TryAdd keeps the first index.
            for (int i = hasTransparent ? 1 : 0; i < palette.Count; i++)
            {
                indexByColor.TryAdd(palette[i], i);
            }
        }

        for (int i = 0; i < total; i++)
        {
            if (pixels[i * 4 + 3] < 128)
            {
                indices[i] = (byte)Math.Max(transparentIndex, 0);
            }
            else
            {
                PaletteColor color = new PaletteColor(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2]);
                // After quantization most colours match no entry exactly and fall back to the
                // nearest-entry search.
                indices[i] = (byte)(indexByColor.TryGetValue(color, out int index) ? index : NearestIndex(palette, color, transparentIndex));
            }
        }
        return (indices, palette, transparentIndex);
    }

    // Reduces image colors to the palette (leaving one slot for the transparent entry when needed) using
    // repeated median cuts of the bucket with the widest color channel range.
    private static List<PaletteColor> BuildQuantizedPalette(RgbaImage image, bool reserveTransparent)
    {
        List<PaletteColor> colors = new List<PaletteColor>();
        ReadOnlySpan<byte> pixels = image.Pixels;
        for (int i = 0; i < image.Width * image.Height; i++)
        {
            if (pixels[i * 4 + 3] >= 128)
            {
                colors.Add(new PaletteColor(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2]));
            }
        }

        int maxBuckets = reserveTransparent ? MaxPaletteSize - 1 : MaxPaletteSize;
        List<List<PaletteColor>> buckets = new List<List<PaletteColor>> { colors };
        // Each pass splits one bucket. Passes stop at the limit, or when no bucket with two or
        // more colours has a non-zero channel range.
        while (buckets.Count < maxBuckets)
        {
            int splitBucket = -1;
            int widestRange = 0;
            ChannelComparer cutComparer = new ChannelComparer();
            for (int i = 0; i < buckets.Count; i++)
            {
                if (buckets[i].Count < 2)
                {
                    continue;
                }
                for (int channel = 0; channel < 3; channel++)
                {
                    int min = 255;
                    int max = 0;
                    foreach (PaletteColor color in buckets[i])
                    {
                        int value = color.GetChannel(channel);
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                    }
                    // The strict comparison means ties keep the earliest bucket and the earlier
                    // channel, in red, green, blue order.
                    if (max - min > widestRange)
                    {
                        widestRange = max - min;
                        splitBucket = i;
                        cutComparer.SortChannel = channel;
                    }
                }
            }
            if (splitBucket < 0 || widestRange == 0)
            {
                break;
            }

            List<PaletteColor> bucket = buckets[splitBucket];
            bucket.Sort(cutComparer.CompareChannel);
            // The lower half gets the smaller share, so 5 colours split into 2 and 3.
            int middle = bucket.Count / 2;
            buckets[splitBucket] = bucket.GetRange(0, middle);
            buckets.Add(bucket.GetRange(middle, bucket.Count - middle));
        }

        List<PaletteColor> palette = new List<PaletteColor>();
        if (reserveTransparent)
        {
            palette.Add(new PaletteColor(0, 0, 0));
        }
        foreach (List<PaletteColor> bucket in buckets)
        {
            if (bucket.Count == 0)
            {
                continue;
            }
            long red = 0;
            long green = 0;
            long blue = 0;
            foreach (PaletteColor color in bucket)
            {
                red += color.Red;
                green += color.Green;
                blue += color.Blue;
            }
            // The mean truncates, so channel values 10 and 11 average to 10. Sums use long because
            // a bucket can hold one entry per pixel.
            palette.Add(new PaletteColor((byte)(red / bucket.Count), (byte)(green / bucket.Count), (byte)(blue / bucket.Count)));
        }
        return palette;
    }

    // Maps a color onto its closest palette entry: nearest by squared RGB distance,
    // never selecting the transparent-palette index for an opaque pixel.
    private static int NearestIndex(List<PaletteColor> palette, PaletteColor color, int skipIndex)
    {
        int best = 0;
        int bestDistance = int.MaxValue;
        for (int i = 0; i < palette.Count; i++)
        {
            if (i == skipIndex)
            {
                continue;
            }
            int deltaRed = palette[i].Red - color.Red;
            int deltaGreen = palette[i].Green - color.Green;
            int deltaBlue = palette[i].Blue - color.Blue;
            // The distance is at most 3 * 255 * 255 = 195075, which fits in an int.
            int distance = deltaRed * deltaRed + deltaGreen * deltaGreen + deltaBlue * deltaBlue;
            // The strict less-than means ties keep the lowest index.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }

    // Smallest k with 2^k >= count, bounded to GIF's 1..8 color-table size codes.
    private static int CeilLog2(int count)
    {
        int bits = 1;
        // Examples: count 1 or 2 gives 1, count 3 gives 2, count 256 gives 8.
        while ((1 << bits) < count && bits < 8)
        {
            bits++;
        }
        return bits;
    }

    // Little-endian unsigned 16-bit value, as GIF dimensions and delays are encoded.
    private static void WriteU16(Stream stream, int value)
    {
        // Only the low 16 bits are written, so 70000 comes out as 4464.
        stream.WriteByte((byte)(value & 0xFF));
        stream.WriteByte((byte)((value >> 8) & 0xFF));
    }

    private readonly record struct PaletteColor(byte Red, byte Green, byte Blue)
    {
        public int GetChannel(int index) => index switch { 0 => Red, 1 => Green, _ => Blue };
    }

    // GIF LZW variable-length code writer packing least significant bits first, as the format requires.
    private sealed class BitWriter
    {
        private Stream _stream;
        private readonly List<byte> _block;
        private int _buffer;
        private int _bitCount;

        public BitWriter(Stream stream)
        {
            _stream = stream;
            _block = new List<byte>();
        }

        public void WriteBits(int code, int bits)
        {
            // The buffer holds fewer than 8 pending bits plus one code of at most 12 bits, so it
            // fits in an int.
            _buffer |= code << _bitCount;
            _bitCount += bits;
            while (_bitCount >= 8)
            {
                _block.Add((byte)(_buffer & 0xFF));
                _buffer >>= 8;
                _bitCount -= 8;
                // A GIF sub-block carries at most 255 data bytes after its length byte.
                if (_block.Count == 255)
                {
                    FlushBlock();
                }
            }
        }

        public void Flush()
        {
            if (_bitCount > 0)
            {
                // The last partial byte is emitted with its unused high bits left as zero.
                _block.Add((byte)(_buffer & 0xFF));
                _buffer = 0;
                _bitCount = 0;
            }
            FlushBlock();
            _stream.WriteByte(0x00); // sub-block terminator
        }

        private void FlushBlock()
        {
            if (_block.Count == 0)
            {
                return;
            }
            _stream.WriteByte((byte)_block.Count);
            foreach (byte value in _block)
            {
                _stream.WriteByte(value);
            }
            _block.Clear();
        }
    }

    // Comparer choosing the channel compared by List<PaletteColor>.Sort during median-cut quantization.
    private sealed class ChannelComparer
    {
        public int SortChannel;

        internal int CompareChannel(PaletteColor left, PaletteColor right) => left.GetChannel(SortChannel).CompareTo(right.GetChannel(SortChannel));
    }
}
