/*
 * Decodes GIF87a/GIF89a byte data into RGBA images. Decode returns only the first image block, at
 * that image's own size. DecodeAnimation composites every image block onto a logical-screen canvas
 * and returns one full-screen snapshot per frame. Both walk the block stream with one position
 * index passed by ref, so each helper must leave it just past the bytes it consumed. Image blocks
 * go through ReadImageBlock, which reads the descriptor and color table, joins the LZW sub-blocks,
 * turns them into palette indices with LzwDecode and expands those to RGBA with ComposeFrame.
 * Graphic Control Extension values seen before an image block apply to that block.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// GIF decoder: picks the first image block and decodes it along with any Graphic-Control Extension transparency.
/// Only .NET BCL APIs are used.
/// </summary>
public static class GifDecoder
{
    /// <summary>Decodes the first still image in a GIF byte stream.</summary>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        // The 6-byte signature plus the 7-byte logical screen descriptor must be present. Only
        // versions 87a and 89a pass this check.
        if (span.Length < 13 || span[0] != (byte)'G' || span[1] != (byte)'I' || span[2] != (byte)'F' ||
            span[3] != (byte)'8' || (span[4] != (byte)'7' && span[4] != (byte)'9') || span[5] != (byte)'a')
        {
            throw new InvalidDataException("Not a GIF file.");
        }

        // Bit 7 of the packed byte flags a global table. The low three bits N give 2^(N+1)
        // entries, so N=0 gives 2 entries and N=7 gives 256. Decode ignores the screen size at
        // offsets 6–9, so the result keeps the image's own size and drops its left/top offset.
        var packed = span[10];
        var hasGlobalTable = (packed & 0x80) != 0;
        var globalTableSize = 2 << (packed & 0x07);

        // Offset 13 is the first byte after the screen descriptor, which is where the global table
        // starts if there is one.
        var position = 13;
        byte[]? globalTable = null;
        if (hasGlobalTable)
        {
            globalTable = ReadColorTable(span, ref position, globalTableSize);
        }

        // A value of -1 means no transparency. Each Graphic Control Extension overwrites the
        // previous value, so the last one before the image block wins.
        var transparentIndex = -1;
        while (position < span.Length)
        {
            var blockType = span[position++];
            switch (blockType)
            {
                case 0x2C:
                    // Decoding stops at the first image descriptor, and the blocks after it are
                    // never read.
                    return ReadImageBlock(span, ref position, globalTable, transparentIndex);
                case 0x21:
                {
                    if (position >= span.Length)
                    {
                        throw new InvalidDataException("GIF extension is truncated.");
                    }

                    var label = span[position++];
                    if (label == 0xF9)
                    {
                        transparentIndex = ReadGraphicControlExtension(span, ref position);
                    }
                    else
                    {
                        SkipSubBlocks(span, ref position);
                    }

                    break;
                }
                // Reaching the trailer before any image block means the file has nothing to
                // decode.
                case 0x3B:
                    throw new InvalidDataException("GIF contains no image blocks.");
                default:
                    // Any other byte at a block boundary is rejected, because its length cannot be
                    // known.
                    throw new InvalidDataException($"Unsupported GIF block type: 0x{blockType:X2}.");
            }
        }

        throw new InvalidDataException("GIF contains no image blocks.");
    }

    /// <summary>Decodes every frame of an animated GIF (multi-image blocks with delays and disposal methods).</summary>
    /// <param name="maxTotalPixels">Upper bound on frames × width × height; frames past the budget are dropped.</param>
    public static GifAnimation DecodeAnimation(ReadOnlyMemory<byte> data, long maxTotalPixels = long.MaxValue)
    {
        var span = data.Span;
        if (span.Length < 13 || span[0] != (byte)'G' || span[1] != (byte)'I' || span[2] != (byte)'F' ||
            span[3] != (byte)'8' || (span[4] != (byte)'7' && span[4] != (byte)'9') || span[5] != (byte)'a')
        {
            throw new InvalidDataException("Not a GIF file.");
        }

        // These are the logical screen size. If either value is zero, both are replaced by the
        // first frame's size further down.
        var screenWidth = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(6, 2));
        var screenHeight = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(8, 2));
        var packed = span[10];
        var hasGlobalTable = (packed & 0x80) != 0;
        var globalTableSize = 2 << (packed & 0x07);

        var position = 13;
        byte[]? globalTable = null;
        if (hasGlobalTable)
        {
            globalTable = ReadColorTable(span, ref position, globalTableSize);
        }

        // These Graphic Control values apply only to the next image block and are reset to these
        // defaults after it is drawn.
        var transparentIndex = -1;
        var delay = 0;
        var disposal = 0;
        // A value of -1 marks that no NETSCAPE2.0 loop extension has been seen. It becomes
        // HasLoopExtension = false in the result.
        var loopCount = -1;

        var frames = new List<AnimationFrame>();
        // The canvas is allocated on the first frame and then reused for every frame. previous
        // holds the canvas as it was before a disposal-3 frame was drawn.
        byte[]? canvas = null;
        byte[]? previous = null;

        var finished = false;
        while (!finished && position < span.Length)
        {
            var blockType = span[position++];
            switch (blockType)
            {
                // The trailer ends the loop normally, and any bytes after it are ignored.
                case 0x3B:
                    finished = true;
                    break;
                case 0x21:
                {
                    if (position >= span.Length)
                    {
                        throw new InvalidDataException("GIF extension is truncated.");
                    }

                    var label = span[position++];
                    if (label == 0xF9)
                    {
                        (transparentIndex, delay, disposal) = ReadGraphicControlExtensionFull(span, ref position);
                    }
                    else if (label == 0xFF)
                    {
                        loopCount = ReadApplicationExtension(span, ref position, loopCount);
                    }
                    else
                    {
                        SkipSubBlocks(span, ref position);
                    }

                    break;
                }
                case 0x2C:
                {
                    // The first frame is always decoded, whatever the budget. With a 100×100
                    // screen and maxTotalPixels = 25000, frame 2 passes because 10000·2 = 20000,
                    // but frame 3 would need 30000, so decoding stops with two frames.
                    if (frames.Count > 0 && (long)screenWidth * screenHeight * (frames.Count + 1) > maxTotalPixels)
                    {
                        finished = true;
                        break;
                    }

                    if (position + 9 > span.Length)
                    {
                        throw new InvalidDataException("GIF image descriptor is truncated.");
                    }

                    // Left and top are read here because ReadImageBlock advances position past the
                    // descriptor.
                    var frameLeft = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(position, 2));
                    var frameTop = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(position + 2, 2));
                    var frame = ReadImageBlock(span, ref position, globalTable, transparentIndex);

                    if (screenWidth == 0 || screenHeight == 0)
                    {
                        screenWidth = (ushort)frame.Width;
                        screenHeight = (ushort)frame.Height;
                    }

                    // This applies the same 64,000,000-pixel limit as ReadImageBlock, but to the
                    // whole canvas.
                    if ((long)screenWidth * screenHeight > 64_000_000)
                    {
                        throw new InvalidDataException("GIF canvas is too large.");
                    }

                    // A new array is zero-filled, so areas that no frame covers stay transparent
                    // black.
                    canvas ??= new byte[screenWidth * screenHeight * 4];

                    if (disposal == 3)
                    {
                        // The snapshot is taken before this frame is drawn, so disposal 3 can
                        // restore it afterwards.
                        previous = (byte[])canvas.Clone();
                    }

                    var composited = frame.ToRgbaBytes();
                    for (var y = 0; y < frame.Height; y++)
                    {
                        var ty = frameTop + y;
                        // Any part of the frame that lies outside the logical screen is clipped.
                        if (ty < 0 || ty >= screenHeight)
                        {
                            continue;
                        }

                        for (var x = 0; x < frame.Width; x++)
                        {
                            var tx = frameLeft + x;
                            if (tx < 0 || tx >= screenWidth)
                            {
                                continue;
                            }

                            var si = (y * frame.Width + x) * 4;
                            // ComposeFrame sets alpha to 0 only for the transparent palette index.
                            // Those pixels let earlier frames show through.
                            if (composited[si + 3] == 0)
                            {
                                continue; // Transparent pixel: preserve the current canvas.
                            }

                            var ti = (ty * screenWidth + tx) * 4;
                            canvas[ti] = composited[si];
                            canvas[ti + 1] = composited[si + 1];
                            canvas[ti + 2] = composited[si + 2];
                            canvas[ti + 3] = composited[si + 3];
                        }
                    }

                    // The clone keeps the stored frame unchanged by later drawing and disposal.
                    // The delay value is the millisecond figure from
                    // ReadGraphicControlExtensionFull.
                    frames.Add(new AnimationFrame(new RgbaImage(screenWidth, screenHeight, (byte[])canvas.Clone()), delay));

                    // Disposal runs after the snapshot, so it only affects what later frames are
                    // drawn over. Values 0, 1 and any other value leave the canvas as drawn.
                    switch (disposal)
                    {
                        // The frame's rectangle is cleared to zeros, which is transparent black,
                        // rather than to a background color.
                        case 2:
                            for (var y = 0; y < frame.Height; y++)
                            {
                                var ty = frameTop + y;
                                if (ty < 0 || ty >= screenHeight)
                                {
                                    continue;
                                }

                                for (var x = 0; x < frame.Width; x++)
                                {
                                    var tx = frameLeft + x;
                                    if (tx < 0 || tx >= screenWidth)
                                    {
                                        continue;
                                    }

                                    var ti = (ty * screenWidth + tx) * 4;
                                    Array.Clear(canvas, ti, 4);
                                }
                            }
                            break;
                        case 3:
                            if (previous != null)
                            {
                                // This restores the canvas as it was before the current frame was
                                // drawn.
                                canvas = (byte[])previous.Clone();
                            }
                            break;
                    }

                    // These resets stop one frame's transparency, delay or disposal from carrying
                    // over to a later frame that has no extension.
                    transparentIndex = -1;
                    delay = 0;
                    disposal = 0;
                    break;
                }
                default:
                    throw new InvalidDataException($"Unsupported GIF block type: 0x{blockType:X2}.");
            }
        }

        if (frames.Count == 0)
        {
            throw new InvalidDataException("GIF contains no image blocks.");
        }

        // A missing loop extension and an explicit count of 0 both give 0 here, and
        // HasLoopExtension tells them apart.
        return new GifAnimation(screenWidth, screenHeight, frames, Math.Max(loopCount, 0))
        {
            HasLoopExtension = loopCount >= 0
        };
    }

    /// <summary>
    /// The layout starts at the block size byte, which must be 4. It is followed by flags, a 2-byte
    /// delay, the transparent index and the terminator, for 6 bytes in all.
    /// </summary>
    private static (int TransparentIndex, int DelayCenti, int Disposal) ReadGraphicControlExtensionFull(ReadOnlySpan<byte> span, ref int position)
    {
        if (position + 6 > span.Length || span[position] != 4)
        {
            throw new InvalidDataException("Graphic control extension has an unexpected length.");
        }

        var flags = span[position + 1];
        // Bit 0 of the flags enables transparency, and bits 2–4 hold the disposal method.
        var transparentIndex = (flags & 0x01) != 0 ? span[position + 4] : -1;
        var disposal = (flags >> 2) & 0x07;
        // The GIF delay field counts hundredths of a second, and multiplying by 10 gives
        // milliseconds, so a field of 5 becomes 50.
        var delay = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(position + 2, 2)) * 10;
        position += 6;
        return (transparentIndex, delay, disposal);
    }

    private static int ReadApplicationExtension(ReadOnlySpan<byte> span, ref int position, int loopCount)
    {
        var headerStart = position;
        // The whole extension is skipped first, so position ends after it whatever its content,
        // and the checks below only look back at it.
        SkipSubBlocks(span, ref position);
        // The expected layout is: size 11, the 11-byte identifier, a sub-block of size 3 whose
        // first byte is 1, then the little-endian loop count at +14 and +15, then a terminator at
        // +16.
        if (headerStart + 14 <= span.Length
            && span[headerStart] == 11
            && span.Slice(headerStart + 1, 11).SequenceEqual("NETSCAPE2.0"u8)
            && headerStart + 17 <= span.Length
            && span[headerStart + 12] == 3
            && span[headerStart + 13] == 1)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(headerStart + 14, 2));
        }

        // Any other application extension keeps the count found so far.
        return loopCount;
    }

    private static byte[] ReadColorTable(ReadOnlySpan<byte> span, ref int position, int entryCount)
    {
        // Each entry is three bytes of R, G and B. A 256-entry table needs 768 bytes after
        // position.
        var byteCount = entryCount * 3;
        if (position + byteCount > span.Length)
        {
            throw new InvalidDataException("GIF color table is truncated.");
        }

        var table = span.Slice(position, byteCount).ToArray();
        position += byteCount;
        return table;
    }

    private static int ReadGraphicControlExtension(ReadOnlySpan<byte> span, ref int position)
    {
        // This has the same layout and checks as ReadGraphicControlExtensionFull but keeps only
        // the transparent index. Decode uses it, since a single image needs no delay or disposal.
        if (position + 6 > span.Length || span[position] != 4)
        {
            throw new InvalidDataException("Graphic control extension has an unexpected length.");
        }

        var flags = span[position + 1];
        var transparentIndex = (flags & 0x01) != 0 ? span[position + 4] : -1;
        position += 6; // Length + 4 data bytes + terminator.
        return transparentIndex;
    }

    /// <summary>
    /// Sub-blocks are a chain of length-prefixed chunks that ends with a zero length byte. This
    /// leaves position just after that zero.
    /// </summary>
    private static void SkipSubBlocks(ReadOnlySpan<byte> span, ref int position)
    {
        while (true)
        {
            if (position >= span.Length)
            {
                throw new InvalidDataException("GIF sub-block is truncated.");
            }

            var size = span[position++];
            if (size == 0)
            {
                return;
            }

            if (position + size > span.Length)
            {
                throw new InvalidDataException("GIF sub-block exceeds the file bounds.");
            }

            position += size;
        }
    }

    private static RgbaImage ReadImageBlock(ReadOnlySpan<byte> span, ref int position, byte[]? globalTable, int transparentIndex)
    {
        // 9 bytes after the 0x2C introducer: left(2) + top(2) + width(2) + height(2) + packed(1).
        if (position + 9 > span.Length)
        {
            throw new InvalidDataException("GIF image descriptor is truncated.");
        }

        // The left and top offsets at +0..+3 are not used here. DecodeAnimation reads them itself.
        var width = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(position + 4, 2));
        var height = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(position + 6, 2));
        var packed = span[position + 8];
        position += 9;

        if (width == 0 || height == 0)
        {
            throw new InvalidDataException("GIF image has zero width or height.");
        }

        // Capping at 64,000,000 pixels keeps width·height·4 (at most 256,000,000) within int range
        // for the buffers below.
        if ((long)width * height > 64_000_000)
        {
            throw new InvalidDataException($"GIF image is too large: {width}x{height} (more than {64_000_000} pixels).");
        }

        var hasLocalTable = (packed & 0x80) != 0;
        var interlaced = (packed & 0x40) != 0;

        // A local table replaces the global one for this image only.
        var colorTable = globalTable;
        if (hasLocalTable)
        {
            var localTableSize = 2 << (packed & 0x07);
            colorTable = ReadColorTable(span, ref position, localTableSize);
        }

        if (colorTable == null)
        {
            throw new NotSupportedException("GIF has no global or local color table.");
        }

        if (position >= span.Length)
        {
            throw new InvalidDataException("GIF LZW block is truncated.");
        }

        var minCodeSize = span[position++];
        // The code size must be 2–8, which keeps the root codes within the 4096-entry LZW tables.
        if (minCodeSize is < 2 or > 8)
        {
            throw new InvalidDataException($"Unsupported GIF LZW minimum code size: {minCodeSize}.");
        }

        var lzwData = ReadSubBlocks(span, ref position);
        // width·height is at most 64,000,000 here, so the int multiplication cannot overflow.
        var indices = LzwDecode(lzwData, minCodeSize, width * height);
        return ComposeFrame(indices, width, height, colorTable, transparentIndex, interlaced);
    }

    /// <summary>
    /// This joins the payloads of all sub-blocks into one array for the bit reader and stops at the
    /// zero terminator.
    /// </summary>
    private static byte[] ReadSubBlocks(ReadOnlySpan<byte> span, ref int position)
    {
        var output = new List<byte>();
        while (true)
        {
            if (position >= span.Length)
            {
                throw new InvalidDataException("GIF sub-block is truncated.");
            }

            var size = span[position++];
            if (size == 0)
            {
                return output.ToArray();
            }

            if (position + size > span.Length)
            {
                throw new InvalidDataException("GIF sub-block exceeds the file bounds.");
            }

            for (var i = 0; i < size; i++)
            {
                output.Add(span[position + i]);
            }

            position += size;
        }
    }

    /// <summary>Standard GIF LZW decoder producing one palette index per pixel.</summary>
    private static byte[] LzwDecode(byte[] data, int minCodeSize, int expectedPixels)
    {
        // For minCodeSize 2, the clear code is 4, the end code is 5, the first new entry is 6, and
        // codes start 3 bits wide.
        var clearCode = 1 << minCodeSize;
        var endCode = clearCode + 1;

        // 4096 is the count of 12-bit codes. Each entry is stored as a prefix code, the last byte
        // (suffix) and the first byte of its string. Roots have prefix -1.
        var reusePrefix = new int[4096];
        var reuseSuffix = new byte[4096];
        var reuseFirst = new byte[4096];
        for (var code = 0; code < clearCode; code++)
        {
            reuseFirst[code] = (byte)code;
            reuseSuffix[code] = (byte)code;
            reusePrefix[code] = -1;
        }

        // The output is fixed at the expected pixel count, and any surplus decoded bytes are
        // dropped in the copy loop.
        var output = new byte[expectedPixels];
        var written = 0;
        var stack = new byte[4096];

        var codeSize = minCodeSize + 1;
        var nextCode = endCode + 1;
        var previousCode = -1;
        long bitPosition = 0;
        var totalBits = (long)data.Length * 8;

        while (written < expectedPixels)
        {
            // Running out of bits ends decoding without an error here. A shortfall is caught after
            // the loop.
            if (bitPosition + codeSize > totalBits)
            {
                break;
            }

            var code = ReadBits(data, ref bitPosition, codeSize);
            // A clear code resets the code width and the next free code. Old entries stay in the
            // arrays but are unreachable, because codes must be below nextCode.
            if (code == clearCode)
            {
                codeSize = minCodeSize + 1;
                nextCode = endCode + 1;
                previousCode = -1;
                continue;
            }

            if (code == endCode)
            {
                break;
            }

            // The first code after a clear, or at the start, must be a root literal, since there
            // is no previous string to extend.
            if (previousCode == -1)
            {
                if (code >= clearCode)
                {
                    throw new InvalidDataException("GIF LZW decoding found an invalid first code.");
                }

                output[written++] = reuseFirst[code];
                previousCode = code;
                continue;
            }

            int source;
            byte firstByte;
            if (code < nextCode)
            {
                source = code;
                firstByte = reuseFirst[code];
            }
            else if (code == nextCode)
            {
                source = previousCode;
                firstByte = reuseFirst[previousCode];
            }
            else
            {
                throw new InvalidDataException("GIF LZW decoding found an out-of-range code.");
            }

            var stackCount = 0;

            // A code not yet in the table decodes to the previous string followed by its first byte.
            if (code == nextCode)
            {
                stack[stackCount++] = firstByte;
            }

            // Following prefix links yields the bytes last-to-first, so they are pushed and then
            // popped in reverse to get the string's order.
            var current = source;
            var guard = 0;
            while (current != -1)
            {
                // The guard stops a corrupt prefix chain from looping or overrunning the 4096-byte
                // stack.
                if (stackCount >= stack.Length || guard++ > 4096)
                {
                    throw new InvalidDataException("GIF LZW code stack overflowed.");
                }

                stack[stackCount++] = reuseSuffix[current];
                current = reusePrefix[current];
            }

            while (stackCount > 0 && written < expectedPixels)
            {
                output[written++] = stack[--stackCount];
            }

            // Once 4096 entries exist, no more are added and the width stays at 12 bits until a
            // clear code arrives.
            if (nextCode < 4096)
            {
                reusePrefix[nextCode] = previousCode;
                reuseSuffix[nextCode] = firstByte;
                reuseFirst[nextCode] = reuseFirst[previousCode];
                nextCode++;
                // The code width grows when the next free code no longer fits. With 3-bit codes,
                // adding entry 7 makes nextCode 8 = 1<<3, so later codes are read with 4 bits.
                if (nextCode == (1 << codeSize) && codeSize < 12)
                {
                    codeSize++;
                }
            }

            previousCode = code;
        }

        if (written < expectedPixels)
        {
            throw new InvalidDataException("GIF LZW data ended before all pixels were decoded.");
        }

        return output;
    }

    /// <summary>
    /// GIF packs codes least-significant bit first, across byte boundaries. Reading 3 bits at bit 0
    /// of 0x8C takes bits 0,0,1, giving 4.
    /// </summary>
    private static int ReadBits(byte[] data, ref long bitPosition, int bits)
    {
        var value = 0;
        for (var i = 0; i < bits; i++)
        {
            var absolute = bitPosition + i;
            var byteIndex = (int)(absolute / 8);
            var bitIndex = (int)(absolute % 8);
            var bit = (data[byteIndex] >> bitIndex) & 1;
            value |= bit << i;
        }

        bitPosition += bits;
        return value;
    }

    /// <summary>
    /// The four interlace passes start at rows 0, 4, 2 and 1 and step by 8, 8, 4 and 2 rows.
    /// </summary>
    private static readonly int[] interlacePass = { 0, 4, 2, 1 };
    private static readonly int[] interlaceStep = { 8, 8, 4, 2 };

    private static RgbaImage ComposeFrame(byte[] indices, int width, int height, byte[] colorTable, int transparentIndex, bool interlaced)
    {
        var paletteCount = colorTable.Length / 3;
        var rgba = new byte[(long)width * height * 4];

        if (!interlaced)
        {
            for (var i = 0; i < indices.Length; i++)
            {
                WritePixel(rgba, i, indices[i], paletteCount, colorTable, transparentIndex);
            }
        }
        else
        {
            // Interlaced data: four passes cover every 8th/4th/2nd/1st row at increasing offsets.
            var inputRow = 0;
            // Decoded rows come in pass order. For height 5, input rows 0–4 land on output rows 0,
            // 4, 2, 1 and 3.
            for (var pass = 0; pass < 4; pass++)
            {
                var y = interlacePass[pass];
                while (y < height)
                {
                    var sourceOffset = inputRow * width;
                    var destinationOffset = y * width;
                    for (var x = 0; x < width; x++)
                    {
                        WritePixel(rgba, destinationOffset + x, indices[sourceOffset + x], paletteCount, colorTable, transparentIndex);
                    }

                    inputRow++;
                    y += interlaceStep[pass];
                }
            }
        }

        return new RgbaImage(width, height, rgba);
    }

    private static void WritePixel(byte[] rgba, int pixelIndex, byte paletteIndex, int paletteCount, byte[] colorTable, int transparentIndex)
    {
        var offset = pixelIndex * 4;
        // An index beyond the palette leaves RGB at the zeros of the new buffer, but it still gets
        // an alpha value.
        if (paletteIndex < paletteCount)
        {
            rgba[offset] = colorTable[paletteIndex * 3];
            rgba[offset + 1] = colorTable[paletteIndex * 3 + 1];
            rgba[offset + 2] = colorTable[paletteIndex * 3 + 2];
        }

        // Only the transparent index gets alpha 0, and every other pixel is opaque. A
        // transparentIndex of -1 never equals a byte, so nothing is transparent then.
        rgba[offset + 3] = paletteIndex == transparentIndex ? (byte)0 : (byte)255;
    }
}
