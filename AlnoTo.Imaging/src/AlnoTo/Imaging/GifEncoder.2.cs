/*
 * Turns an RGBA image, or a list of equal-sized frames, into the bytes of a GIF89a file. Quantize
 * first maps every pixel to a palette index. It takes colours exactly while they fit, and
 * otherwise builds a median-cut palette and matches each pixel to the nearest entry. BitsFor then
 * sizes the colour table, the encoder writes the header, table and extension blocks, and WriteLzw
 * compresses the index stream through a BlockWriter into length-prefixed sub-blocks. Pixels with
 * alpha below Threshold all share palette slot 0, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Writes <c>image/gif</c> as GIF89a.
/// </summary>
/// <remarks>
/// <para>
/// The encoder is deliberately dependency free and quantises to a colour table of at most 256 entries.
/// A picture that already fits is written with its own colours in order of first appearance; a larger one is
/// reduced by median cut, which splits the colour space along the widest channel until 256 representatives remain.
/// Transparency is not blended but represented through a single palette slot, slot zero, which is only reserved
/// when at least one pixel is transparent.
/// </para>
/// </remarks>
public static class GifEncoder
{
    /// <summary>
    /// Upper bound on palette entries, since a GIF colour index is one byte; when a transparent
    /// slot is reserved, only 255 remain for real colours.
    /// </summary>
    private const int MaxColours = 256;

    /// <summary>
    /// Alpha cut-off: a pixel with alpha 0 to 127 counts as fully transparent and 128 to 255 as
    /// fully opaque, with no partial blending.
    /// </summary>
    private const int Threshold = 128;

    /// <summary>
    /// GIF delays are stored in hundredths of a second, so milliseconds are divided by this with
    /// truncation; for example, 105 ms becomes 10.
    /// </summary>
    private const int MillisecondsPerHundredth = 10;

    /// <summary>Encodes a still image as GIF89a.</summary>
    public static byte[] Encode(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        (byte[] indices, var palette, var transparentIndex) = Quantize(image);

        // The LZW minimum code size may not be below 2, so tiny palettes still get a four-entry
        // table; 5 colours give BitsFor 3 and an eight-entry table, while 2 colours give 1, which
        // is raised to 2.
        var bits = int.Max(2, BitsFor(palette.Count));
        var tableSize = 1 << bits;

        using var stream = new MemoryStream();
        stream.Write("GIF89a"u8);
        WriteU16(stream, image.Width);
        WriteU16(stream, image.Height);

        // packed: global colour table present, size field.
        stream.WriteByte((byte)(0x80 | (bits - 1)));
        stream.WriteByte(0);                            // background colour index
        stream.WriteByte(0);                            // pixel aspect ratio

        foreach (var colour in palette)
        {
            stream.WriteByte(colour.R);
            stream.WriteByte(colour.G);
            stream.WriteByte(colour.B);
        }

        // The table must hold exactly 2^bits entries, so unused slots are padded with black; 5
        // colours in an eight-entry table add three.
        for (var i = palette.Count; i < tableSize; i++)
        {
            stream.WriteByte(0);
            stream.WriteByte(0);
            stream.WriteByte(0);
        }

        // Written only when Quantize reserved a transparent slot; a fully opaque image goes
        // straight to the image descriptor.
        if (transparentIndex >= 0)
        {
            // graphic control extension: no disposal specified, transparency flag set
            stream.WriteByte(0x21);
            stream.WriteByte(0xF9);
            // Block size 4, followed by the packed flags, a zero delay, the transparent index and
            // the block terminator.
            stream.WriteByte(4);
            stream.WriteByte(0x01);
            WriteU16(stream, 0);
            stream.WriteByte((byte)transparentIndex);
            stream.WriteByte(0);
        }

        // Image descriptor at position 0,0 with the full canvas size; its packed byte of 0 means
        // no local table and no interlacing, so the global table applies.
        stream.WriteByte(0x2C);
        WriteU16(stream, 0);
        WriteU16(stream, 0);
        WriteU16(stream, image.Width);
        WriteU16(stream, image.Height);
        stream.WriteByte(0);

        WriteLzw(stream, indices, bits);

        stream.WriteByte(0x3B);
        return stream.ToArray();
    }

    /// <summary>
    /// Encodes several frames of equal size as one looping GIF89a animation with the NETSCAPE2.0 extension.
    /// </summary>
    /// <remarks>
    /// Every frame carries its own local colour table and a graphic control extension with its delay, so no global
    /// table has to serve all of them. The loop count is stored as given; zero means repeat for ever.
    /// </remarks>
    public static byte[] EncodeAnimation(IReadOnlyList<AnimationFrame> frames, int loopCount = 0)
    {
        ArgumentNullException.ThrowIfNull(frames);

        // Frame 0 supplies the canvas size that every other frame is checked against.
        if (frames.Count == 0)
        {
            throw new ArgumentException("Eine Animation braucht mindestens ein Einzelbild.", nameof(frames));
        }

        var width = frames[0].Image.Width;
        var height = frames[0].Image.Height;

        foreach (var f in frames)
        {
            ArgumentNullException.ThrowIfNull(f);

            if (f.Image.Width != width || f.Image.Height != height)
            {
                throw new ArgumentException("Alle Einzelbilder einer Animation muessen dieselben Masse haben.", nameof(frames));
            }
        }

        using var stream = new MemoryStream();
        stream.Write("GIF89a"u8);
        WriteU16(stream, width);
        WriteU16(stream, height);
        // With no global table, each frame below must bring its own local colour table; the two
        // zeros after this are the background index and the aspect ratio.
        stream.WriteByte(0);                            // no global color table
        stream.WriteByte(0);
        stream.WriteByte(0);

        // NETSCAPE2.0 application extension: the sub-block holds the loop count.
        stream.WriteByte(0x21);
        stream.WriteByte(0xFF);
        stream.WriteByte(11);
        stream.Write("NETSCAPE2.0"u8);
        // Sub-block of length 3: id 1, the 16-bit little-endian loop count, then a zero
        // terminator.
        stream.WriteByte(3);
        stream.WriteByte(1);
        WriteU16(stream, loopCount);
        stream.WriteByte(0);

        foreach (var frame in frames)
        {
            (byte[] indices, var palette, var transparentIndex) = Quantize(frame.Image);

            var bits = int.Max(2, BitsFor(palette.Count));
            var tableSize = 1 << bits;

            // graphic control extension: disposal 1 keeps the frame, bit 0 flags the transparent index
            stream.WriteByte(0x21);
            stream.WriteByte(0xF9);
            stream.WriteByte(4);
            // Disposal 1 sits in bits 2 to 4 as 0x04; the transparency bit is added only when this
            // frame has a transparent slot.
            stream.WriteByte((byte)(0x04 | (transparentIndex >= 0 ? 0x01 : 0)));
            // For example, 250 ms is stored as 25; results are capped at 65535 and raised to 0
            // when negative.
            WriteU16(stream, int.Clamp(frame.DelayMilliseconds / MillisecondsPerHundredth, 0, 0xFFFF));
            // With no transparent slot, -1 is written as 0, which readers ignore because the flag
            // bit is clear.
            stream.WriteByte((byte)int.Max(0, transparentIndex));
            stream.WriteByte(0);

            stream.WriteByte(0x2C);
            WriteU16(stream, 0);
            WriteU16(stream, 0);
            WriteU16(stream, width);
            WriteU16(stream, height);
            stream.WriteByte((byte)(0x80 | (bits - 1)));    // local colour table present, size field

            foreach (var colour in palette)
            {
                stream.WriteByte(colour.R);
                stream.WriteByte(colour.G);
                stream.WriteByte(colour.B);
            }

            for (var i = palette.Count; i < tableSize; i++)
            {
                stream.WriteByte(0);
                stream.WriteByte(0);
                stream.WriteByte(0);
            }

            WriteLzw(stream, indices, bits);
        }

        stream.WriteByte(0x3B);
        return stream.ToArray();
    }

    /// <summary>LZW-codes the index stream and breaks it into sub-blocks of at most 255 bytes.</summary>
    private static void WriteLzw(Stream output, byte[] indices, int bits)
    {
        // Codes below clear are the palette indices themselves; new strings start at end + 1 and
        // are written one bit wider than the indices. For bits 2 this gives clear 4, end 5, first
        // new code 6 and a starting width of 3.
        var clear = 1 << bits;
        var end = clear + 1;
        var codeSize = bits + 1;

        output.WriteByte((byte)bits);

        var writer = new BlockWriter(output);
        // Maps a pair of (code of matched string, next pixel) to the code of the extended string;
        // single pixels need no entry because their code is their index.
        var dictionary = new Dictionary<(int Prefix, byte Pixel), int>();

        // A leading clear code puts the decoder's table into the same empty state as this
        // dictionary.
        writer.Write(clear, codeSize);
        if (indices.Length == 0)
        {
            writer.Write(end, codeSize);
            writer.Flush();
            return;
        }

        var next = end + 1;
        // current holds the code of the longest string matched so far, starting with the first
        // pixel.
        int current = indices[0];

        for (var i = 1; i < indices.Length; i++)
        {
            var pixel = indices[i];
            var key = (current, pixel);

            if (dictionary.TryGetValue(key, out var code))
            {
                current = code;
                continue;
            }

            // Emits the match, then registers match plus pixel as the next free code.
            writer.Write(current, codeSize);
            dictionary[key] = next++;

            // Widens codes once next exceeds the current width's range, up to GIF's 12-bit limit;
            // from width 3, adding code 8 makes next 9, which is above 8, so the width becomes 4.
            if (next > 1 << codeSize && codeSize < 12)
            {
                codeSize++;
            }
            else if (next >= 4096)
            {
                // At 12 bits, once code 4095 is assigned and next reaches 4096, a clear code
                // resets both tables and the width returns to bits + 1.
                writer.Write(clear, codeSize);
                dictionary.Clear();
                next = end + 1;
                codeSize = bits + 1;
            }

            // The unmatched pixel begins a new match as its own single-symbol code.
            current = pixel;
        }

        // The pending match is written before end so the last pixels are not lost.
        writer.Write(current, codeSize);
        writer.Write(end, codeSize);
        writer.Flush();
    }

    private static (byte[] Indices, List<Rgb> Palette, int TransparentIndex) Quantize(RgbaImage image)
    {
        // Pixels holds four bytes per pixel in R, G, B, A order, as the indexing below reads them.
        var source = image.Pixels;
        var count = image.Width * image.Height;
        var indices = new byte[count];
        var lookup = new Dictionary<Rgb, int>();
        var palette = new List<Rgb>();
        var transparentIndex = -1;

        var hasTransparency = false;
        // This pass only decides whether slot 0 must be reserved, and it stops at the first
        // transparent pixel.
        for (var i = 0; i < count; i++)
        {
            if (source[(i * 4) + 3] < Threshold)
            {
                hasTransparency = true;
                break;
            }
        }

        if (hasTransparency)
        {
            transparentIndex = 0;
            // Slot 0 holds a black placeholder that stands only for transparency.
            palette.Add(default);
        }

        // Colours are taken in order of first appearance as long as they fit into the table.
        var needsReduction = false;
        for (var i = 0; i < count && !needsReduction; i++)
        {
            if (source[(i * 4) + 3] < Threshold)
            {
                continue;
            }

            var colour = new Rgb(source[i * 4], source[(i * 4) + 1], source[(i * 4) + 2]);
            if (lookup.ContainsKey(colour))
            {
                continue;
            }

            // One colour too many ends the exact pass: the 257th distinct colour, or the 256th
            // when slot 0 is reserved.
            if (palette.Count >= MaxColours)
            {
                needsReduction = true;
                break;
            }

            lookup[colour] = palette.Count;
            palette.Add(colour);
        }

        if (needsReduction)
        {
            // The median-cut palette keeps slot 0 when transparency is present, so
            // transparentIndex stays valid.
            palette = MedianCut(image, hasTransparency);
            lookup.Clear();
            // Starting past the transparent slot keeps its placeholder out of exact matches;
            // TryAdd keeps the lower index when two box averages coincide.
            for (var i = transparentIndex + 1; i < palette.Count; i++)
            {
                lookup.TryAdd(palette[i], i);
            }
        }

        for (var i = 0; i < count; i++)
        {
            if (source[(i * 4) + 3] < Threshold)
            {
                indices[i] = (byte)int.Max(transparentIndex, 0);
                continue;
            }

            var colour = new Rgb(source[i * 4], source[(i * 4) + 1], source[(i * 4) + 2]);
            // Without reduction every opaque colour is in lookup; after median cut, most pixels
            // fall through to Nearest, which skips the transparent slot.
            indices[i] = lookup.TryGetValue(colour, out var index) ? (byte)index : (byte)Nearest(palette, colour, transparentIndex);
        }

        return (indices, palette, transparentIndex);
    }

    private static List<Rgb> MedianCut(RgbaImage image, bool reserveTransparent)
    {
        var sample = new List<Rgb>();
        var pixels = image.Pixels;

        for (var i = 0; i < image.Width * image.Height; i++)
        {
            // Each opaque pixel adds one entry, so frequent colours weigh more in the box
            // averages.
            if (pixels[(i * 4) + 3] >= Threshold)
            {
                sample.Add(new Rgb(pixels[i * 4], pixels[(i * 4) + 1], pixels[(i * 4) + 2]));
            }
        }

        // One box per palette entry left after the optional transparent slot.
        var budget = reserveTransparent ? MaxColours - 1 : MaxColours;
        var boxes = new List<List<Rgb>> { sample };

        while (boxes.Count < budget)
        {
            // Split the box with the widest channel span, along that channel.
            var best = -1;
            var bestSpan = 0;
            var widestAxis = 0;

            for (var i = 0; i < boxes.Count; i++)
            {
                if (boxes[i].Count < 2)
                {
                    continue;
                }

                for (var axis = 0; axis < 3; axis++)
                {
                    var minimum = 255;
                    var maximum = 0;

                    foreach (var colour in boxes[i])
                    {
                        var value = colour.Channel(axis);
                        minimum = int.Min(minimum, value);
                        maximum = int.Max(maximum, value);
                    }

                    // The strict comparison keeps the first box found on ties, and within a box
                    // prefers R over G over B.
                    if (maximum - minimum > bestSpan)
                    {
                        bestSpan = maximum - minimum;
                        best = i;
                        widestAxis = axis;
                    }
                }
            }

            // If no box has any spread left, every box is uniform; splitting stops early and the
            // palette ends up with fewer than budget entries.
            if (best < 0 || bestSpan == 0)
            {
                break;
            }

            var box = boxes[best];
            box.Sort((a, b) => a.Channel(widestAxis).CompareTo(b.Channel(widestAxis)));

            // The split is by count at the median, not by value, so a sorted box of 5 becomes 2
            // and 3; the lower half takes the box's place and the upper half is appended.
            var middle = box.Count / 2;
            boxes[best] = box[..middle];
            boxes.Add(box[middle..]);
        }

        var palette = new List<Rgb>();
        if (reserveTransparent)
        {
            palette.Add(default);
        }

        foreach (var box in boxes)
        {
            if (box.Count == 0)
            {
                continue;
            }

            // The sums are long so that a box holding every pixel of a large image cannot
            // overflow.
            long r = 0, g = 0, b = 0;

            foreach (var colour in box)
            {
                r += colour.R;
                g += colour.G;
                b += colour.B;
            }

            // Each channel is a truncated mean; reds 10 and 11 give 21 / 2 = 10.
            palette.Add(new Rgb((byte)(r / box.Count), (byte)(g / box.Count), (byte)(b / box.Count)));
        }

        return palette;
    }

    /// <summary>
    /// Returns the entry with the smallest squared RGB distance, skipping index skip (nothing is
    /// skipped when it is -1); ties keep the lower index, and the largest distance, 3 × 255², fits
    /// in int.
    /// </summary>
    private static int Nearest(List<Rgb> palette, Rgb colour, int skip)
    {
        var best = 0;
        var bestDistance = int.MaxValue;

        for (var i = 0; i < palette.Count; i++)
        {
            if (i == skip)
            {
                continue;
            }

            var dr = palette[i].R - colour.R;
            var dg = palette[i].G - colour.G;
            var db = palette[i].B - colour.B;
            var distance = (dr * dr) + (dg * dg) + (db * db);

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    /// <summary>
    /// Smallest width from 1 to 8 whose 2^bits covers colours: 3 colours give 2, 256 give 8, and
    /// anything larger is still capped at 8.
    /// </summary>
    private static int BitsFor(int colours)
    {
        var bits = 1;
        while ((1 << bits) < colours && bits < 8)
        {
            bits++;
        }

        return bits;
    }

    /// <summary>
    /// Little-endian, low byte first; only the low 16 bits are kept.
    /// </summary>
    private static void WriteU16(Stream stream, int value)
    {
        stream.WriteByte((byte)(value & 0xFF));
        stream.WriteByte((byte)((value >> 8) & 0xFF));
    }

    private readonly record struct Rgb(byte R, byte G, byte B)
    {
        /// <summary>
        /// Axis 0 is red, 1 is green, and any other value is blue.
        /// </summary>
        public int Channel(int axis) => axis switch
        {
            0 => R,
            1 => G,
            _ => B,
        };
    }

    /// <summary>Collects LZW codes into the GIF sub-block framing.</summary>
    private sealed class BlockWriter(Stream output)
    {
        /// <summary>
        /// Up to 255 data bytes, the most one length-prefixed sub-block can carry.
        /// </summary>
        private readonly List<byte> _block = new(255);
        /// <summary>
        /// Bits not yet forming a whole byte; at most 7 remain between calls, so adding a 12-bit
        /// code stays under 20 bits.
        /// </summary>
        private int _bits;
        private int _bitCount;

        public void Write(int code, int codeSize)
        {
            // Codes are packed least significant bit first, above the pending bits; 5 pending bits
            // plus a 3-bit code complete one byte.
            _bits |= code << _bitCount;
            _bitCount += codeSize;

            while (_bitCount >= 8)
            {
                _block.Add((byte)(_bits & 0xFF));
                _bits >>= 8;
                _bitCount -= 8;

                // A sub-block's length byte cannot exceed 255, so a full block is written at once.
                if (_block.Count == 255)
                {
                    FlushBlock();
                }
            }
        }

        public void Flush()
        {
            // Leftover bits go out in a final byte padded with zero bits.
            if (_bitCount > 0)
            {
                _block.Add((byte)(_bits & 0xFF));
                _bits = 0;
                _bitCount = 0;
            }

            FlushBlock();
            output.WriteByte(0);
        }

        private void FlushBlock()
        {
            // Skipping empty blocks matters because a zero length byte would be read as the
            // terminator.
            if (_block.Count == 0)
            {
                return;
            }

            output.WriteByte((byte)_block.Count);
            foreach (var value in _block)
            {
                output.WriteByte(value);
            }

            _block.Clear();
        }
    }
}
