/*
 * Decodes a WebP file into an RgbaImage. Decode checks the RIFF/WEBP header and passes the chunk
 * list to DecodeChunks. DecodeChunks returns on the first VP8L, VP8 or ANMF chunk. An ANMF payload
 * is walked again by the same method and its image is copied onto a canvas, and an ALPH chunk met
 * earlier is applied to a following VP8 image. Lossless data goes through DecodeArgb, which reads
 * the transforms in stream order, decodes the entropy-coded main image and then undoes the
 * transforms in reverse order. A single BitReader carries the bit position through all of these
 * reads, so every read must happen in stream order.
 */
using System.Buffers.Binary;

namespace AlnoTo.Imaging;

/// <summary>
/// WebP decoder: the RIFF container (simple or extended), the lossless bitstream (VP8L: the
/// transforms predictor, colour, subtract green and colour indexing, the colour cache, meta
/// prefix codes and LZ77 backward references), lossy key frames (VP8, through
/// <see cref="Vp8Decoder"/>) with their ALPH chunk, and the first frame of an animation.
/// </summary>
public static class WebPDecoder
{
    /// <summary>
    /// The green alphabet is these 256 literals, then the 24 length prefixes, then any colour cache
    /// entries; see DecodeImageStream.
    /// </summary>
    private const int NumLiteralCodes = 256;
    private const int NumLengthCodes = 24;
    private const int NumDistanceCodes = 40;
    /// <summary>
    /// A cache of 0 bits or more than this is rejected, so a cache has 2 to 2048 entries.
    /// </summary>
    private const int MaxColorCacheBits = 11;

    /// <summary>
    /// Entry i names the code-length symbol that the i-th 3-bit length read belongs to.
    /// ReadPrefixCode reads only the first 4 to 19 entries, so symbols late in this order keep
    /// length 0 when fewer are read.
    /// </summary>
    private static readonly int[] CodeLengthCodeOrder = [17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15];

    /// <summary>The (dx, dy) of the 120 short distance codes (VP8L specification, section 4.2.2).</summary>
    internal static readonly (int X, int Y)[] DistanceMap =
    [
        (0, 1), (1, 0), (1, 1), (-1, 1), (0, 2), (2, 0), (1, 2), (-1, 2),
        (2, 1), (-2, 1), (2, 2), (-2, 2), (0, 3), (3, 0), (1, 3), (-1, 3),
        (3, 1), (-3, 1), (2, 3), (-2, 3), (3, 2), (-3, 2), (0, 4), (4, 0),
        (1, 4), (-1, 4), (4, 1), (-4, 1), (3, 3), (-3, 3), (2, 4), (-2, 4),
        (4, 2), (-4, 2), (0, 5), (3, 4), (-3, 4), (4, 3), (-4, 3), (5, 0),
        (1, 5), (-1, 5), (5, 1), (-5, 1), (2, 5), (-2, 5), (5, 2), (-5, 2),
        (4, 4), (-4, 4), (3, 5), (-3, 5), (5, 3), (-5, 3), (0, 6), (6, 0),
        (1, 6), (-1, 6), (6, 1), (-6, 1), (2, 6), (-2, 6), (6, 2), (-6, 2),
        (4, 5), (-4, 5), (5, 4), (-5, 4), (3, 6), (-3, 6), (6, 3), (-6, 3),
        (0, 7), (7, 0), (1, 7), (-1, 7), (5, 5), (-5, 5), (7, 1), (-7, 1),
        (4, 6), (-4, 6), (6, 4), (-6, 4), (2, 7), (-2, 7), (7, 2), (-7, 2),
        (3, 7), (-3, 7), (7, 3), (-7, 3), (5, 6), (-5, 6), (6, 5), (-6, 5),
        (8, 0), (4, 7), (-4, 7), (7, 4), (-7, 4), (8, 1), (8, 2), (6, 6),
        (-6, 6), (8, 3), (5, 7), (-5, 7), (7, 5), (-7, 5), (8, 4), (6, 7),
        (-6, 7), (7, 6), (-7, 6), (8, 5), (7, 7), (-7, 7), (8, 6), (8, 7),
    ];

    /// <summary>Decodes a WebP file to RGBA.</summary>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        // The RIFF size in bytes 4 to 7 is not checked; the chunk walk is bounded by the span
        // length instead.
        if (span.Length < 12 || !span[..4].SequenceEqual("RIFF"u8) || !span.Slice(8, 4).SequenceEqual("WEBP"u8))
            throw new InvalidDataException("WebP: RIFF/WEBP header missing.");
        // Chunks start right after the 12-byte header. A canvas size of 0 marks that no VP8X chunk
        // has been seen yet.
        return DecodeChunks(span, 12, 0, 0);
    }

    /// <summary>
    /// Walks the chunks of <paramref name="span"/> from <paramref name="position"/> and decodes the
    /// first image: VP8L, VP8 (with a preceding ALPH chunk) or the first ANMF frame on the canvas
    /// that VP8X sets.
    /// </summary>
    private static RgbaImage DecodeChunks(ReadOnlySpan<byte> span, int position, int canvasWidth, int canvasHeight)
    {
        // An ALPH payload is kept only for a VP8 chunk that follows it; a VP8L chunk is returned
        // without it.
        ReadOnlySpan<byte> alpha = default;
        bool hasAlpha = false;
        while (position + 8 <= span.Length)
        {
            ReadOnlySpan<byte> fourCc = span.Slice(position, 4);
            // The size is read as a long so that a value near 2^32 cannot wrap when it is compared
            // with the remaining bytes.
            long size = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(position + 4, 4));
            if (size > span.Length - position - 8)
                throw new InvalidDataException("WebP: chunk runs past the end of the file.");
            ReadOnlySpan<byte> payload = span.Slice(position + 8, (int)size);
            // The first image chunk ends the walk, so chunks after it, such as further ANMF
            // frames, are never read.
            if (fourCc.SequenceEqual("VP8L"u8))
                return DecodeLossless(payload);
            if (fourCc.SequenceEqual("VP8 "u8))
            {
                RgbaImage image = Vp8Decoder.Decode(payload);
                if (hasAlpha)
                    ApplyAlpha(image, alpha);
                return image;
            }

            if (fourCc.SequenceEqual("ALPH"u8))
            {
                alpha = payload;
                hasAlpha = true;
            }
            else if (fourCc.SequenceEqual("VP8X"u8) && size >= 10)
            {
                // VP8X stores the canvas width and height minus one as 24-bit little-endian values
                // at payload bytes 4 and 7. For example, bytes FF 01 00 give 511 + 1 = 512.
                canvasWidth = Read24(payload, 4) + 1;
                canvasHeight = Read24(payload, 7) + 1;
            }
            else if (fourCc.SequenceEqual("ANMF"u8))
            {
                // The frame gets the canvas size from a VP8X chunk read earlier; without one,
                // DecodeFrame throws.
                return DecodeFrame(payload, canvasWidth, canvasHeight);
            }

            // Chunks are padded to an even size.
            position += 8 + (int)size + (int)(size & 1);
        }

        throw new InvalidDataException("WebP: no image chunk found.");
    }

    /// <summary>
    /// Callers check the length first (VP8X size at least 10, ANMF at least 16), so the three bytes
    /// exist.
    /// </summary>
    private static int Read24(ReadOnlySpan<byte> s, int at) => s[at] | (s[at + 1] << 8) | (s[at + 2] << 16);

    /// <summary>
    /// Places one ANMF frame on a transparent canvas. It is the first frame, so blending with the
    /// empty canvas leaves the frame's own pixels.
    /// </summary>
    private static RgbaImage DecodeFrame(ReadOnlySpan<byte> anmf, int canvasWidth, int canvasHeight)
    {
        // canvasWidth stays 0 until a VP8X chunk has been read. The frame header's first 12 bytes
        // hold X, Y, width and height as 24-bit fields, and bytes 12 to 15 are skipped.
        if (canvasWidth == 0 || anmf.Length < 16)
            throw new InvalidDataException("WebP: animation frame without VP8X canvas or frame header.");
        // This is checked before the canvas is allocated, and in long so that the product cannot
        // overflow.
        if ((long)canvasWidth * canvasHeight > RgbaImage.MaxPixels)
            throw new InvalidDataException($"WebP: {canvasWidth}x{canvasHeight} is above the pixel limit.");
        // Frame offsets are stored halved, so a stored 5 places the frame at pixel 10.
        int x = Read24(anmf, 0) * 2;
        int y = Read24(anmf, 3) * 2;
        int width = Read24(anmf, 6) + 1;
        int height = Read24(anmf, 9) + 1;
        // The frame's own chunks start after the 16-byte header and are walked by the same chunk
        // loop, so an ALPH chunk inside the frame still applies to its VP8 image.
        RgbaImage frame = DecodeChunks(anmf, 16, canvasWidth, canvasHeight);
        // The decoded size must equal the header size so that the row copy reads whole rows. The
        // frame must also lie inside the canvas so that each row lands within it.
        if (frame.Width != width || frame.Height != height || x + width > canvasWidth || y + height > canvasHeight)
            throw new InvalidDataException("WebP: animation frame does not fit its header or the canvas.");

        // New bytes are zero, so canvas pixels outside the frame are transparent black.
        var canvas = new byte[canvasWidth * canvasHeight * 4];
        ReadOnlySpan<byte> pixels = frame.Pixels;
        // Rows are copied one at a time because frame and canvas have different strides. Frame row
        // r starts at byte r*width*4, and its target starts at ((y+r)*canvasWidth + x)*4.
        for (int row = 0; row < height; row++)
            pixels.Slice(row * width * 4, width * 4).CopyTo(canvas.AsSpan((((y + row) * canvasWidth) + x) * 4));
        return new RgbaImage(canvasWidth, canvasHeight, canvas);
    }

    /// <summary>
    /// Puts the ALPH chunk into the alpha bytes of <paramref name="image"/>: raw or a header-less
    /// VP8L stream (alpha in green), then the horizontal, vertical or gradient filter undone.
    /// </summary>
    private static void ApplyAlpha(RgbaImage image, ReadOnlySpan<byte> chunk)
    {
        if (chunk.Length < 1)
            throw new InvalidDataException("WebP: empty ALPH chunk.");
        int width = image.Width, height = image.Height;
        // In the header byte, bits 0 and 1 give the compression method and bits 2 and 3 the
        // filter; the upper bits are not read.
        int method = chunk[0] & 3;
        int filter = (chunk[0] >> 2) & 3;
        var alpha = new byte[width * height];
        if (method == 0)
        {
            // Raw alpha needs one byte per pixel; any trailing bytes are ignored.
            if (chunk.Length - 1 < alpha.Length)
                throw new InvalidDataException("WebP: ALPH chunk too short.");
            chunk.Slice(1, alpha.Length).CopyTo(alpha);
        }
        else if (method == 1)
        {
            // This is a VP8L stream without the signature and size header. It begins after the
            // header byte, takes its width and height from the colour image, and carries alpha in
            // its green channel.
            uint[] argb = DecodeArgb(new BitReader(chunk.ToArray(), 1), width, height);
            for (int i = 0; i < alpha.Length; i++)
                alpha[i] = (byte)(argb[i] >> 8);
        }
        else
        {
            throw new InvalidDataException("WebP: unknown alpha compression.");
        }

        // Each value was stored as the difference to its predictor: left (1), above (2) or
        // left + above - above-left (3). The first row predicts from the left, the first column
        // from above, and the top-left pixel from 0.
        if (filter != 0)
        {
            // The loop runs in raster order so that each predictor reads neighbours already
            // restored earlier in this pass.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width) + x;
                    int predictor;
                    if (y == 0)
                        predictor = x == 0 ? 0 : alpha[i - 1];
                    else if (x == 0)
                        predictor = alpha[i - width];
                    else
                        predictor = filter switch
                        {
                            1 => alpha[i - 1],
                            2 => alpha[i - width],
                            _ => Math.Clamp(alpha[i - 1] + alpha[i - width] - alpha[i - width - 1], 0, 255),
                        };
                    // The byte cast wraps the sum mod 256. For example, the gradient filter with
                    // left 10, above 200 and above-left 50 predicts 160, and a stored 250 gives
                    // (250 + 160) & 255 = 154.
                    alpha[i] = (byte)(alpha[i] + predictor);
                }
            }
        }

        // Each alpha value is written into byte 3 of its 4-byte pixel in the array that
        // ToRgbaBytes returns.
        byte[] rgba = image.ToRgbaBytes();
        for (int i = 0; i < alpha.Length; i++)
            rgba[(i * 4) + 3] = alpha[i];
    }

    private static RgbaImage DecodeLossless(ReadOnlySpan<byte> chunk)
    {
        // A VP8L payload opens with the signature byte 0x2F followed by 4 bytes of header bit
        // fields, hence the minimum length of 5.
        if (chunk.Length < 5 || chunk[0] != 0x2F)
            throw new InvalidDataException("WebP: VP8L signature missing.");
        var reader = new BitReader(chunk.ToArray(), 1);
        // Width and height are each stored minus one in 14 bits, giving 1 to 16384.
        int width = (int)reader.Read(14) + 1;
        int height = (int)reader.Read(14) + 1;
        reader.Read(1); // alpha hint
        if (reader.Read(3) != 0)
            throw new InvalidDataException("WebP: unknown VP8L version.");
        // This is checked before any pixel buffer is allocated; long keeps the product from
        // overflowing.
        if ((long)width * height > RgbaImage.MaxPixels)
            throw new InvalidDataException($"WebP: {width}x{height} is above the pixel limit.");

        uint[] pixels = DecodeArgb(reader, width, height);
        var rgba = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
        {
            // Decoded words are ARGB with alpha in the top byte; they are reordered into R, G, B,
            // A bytes.
            uint argb = pixels[i];
            rgba[i * 4] = (byte)(argb >> 16);
            rgba[i * 4 + 1] = (byte)(argb >> 8);
            rgba[i * 4 + 2] = (byte)argb;
            rgba[i * 4 + 3] = (byte)(argb >> 24);
        }

        return new RgbaImage(width, height, rgba);
    }

    /// <summary>The transforms and the main image of a VP8L stream after its header, as ARGB.</summary>
    private static uint[] DecodeArgb(BitReader reader, int width, int height)
    {
        // A repeated type throws, and there are only four types, so at most four transforms are
        // read.
        var transforms = new List<Transform>();
        int codedWidth = width;
        while (reader.Read(1) == 1)
        {
            // Each transform is read at the width current at that point, so transforms read after
            // colour indexing see the packed width.
            var transform = ReadTransform(reader, codedWidth, height);
            if (transforms.Any(t => t.Type == transform.Type))
                throw new InvalidDataException("WebP: a transform appears twice.");
            transforms.Add(transform);
            // Colour indexing packs 2^Bits pixels into one coded pixel. For example, width 10 with
            // Bits 2 codes 3 pixels per row.
            if (transform.Type == 3)
                codedWidth = DivRoundUp(codedWidth, 1 << transform.Bits);
        }

        uint[] pixels = DecodeImageStream(reader, codedWidth, height, true);
        // Transforms are undone last-read first. An Inverse either changes the array in place or,
        // for colour indexing, returns a new array at the full width.
        for (int i = transforms.Count - 1; i >= 0; i--)
            pixels = transforms[i].Inverse(pixels, height);
        return pixels;
    }

    private static Transform ReadTransform(BitReader reader, int width, int height)
    {
        // Type 0 is the predictor, 1 the colour transform, 2 subtract green and 3 colour indexing;
        // see Transform.Inverse.
        int type = (int)reader.Read(2);
        switch (type)
        {
            case 0:
            case 1:
            {
                // Blocks are 2^bits pixels square, with bits from 2 to 9, and the sub-image holds
                // one entry per block. For example, width 100 with bits 4 gives 7 blocks per row.
                int bits = (int)reader.Read(3) + 2;
                uint[] image = DecodeImageStream(reader, DivRoundUp(width, 1 << bits), DivRoundUp(height, 1 << bits), false);
                return new Transform(type, bits, width, image);
            }
            case 2:
                return new Transform(type, 0, width, []);
            default:
            {
                int size = (int)reader.Read(8) + 1;
                // The palette has 1 to 256 entries and is read as a one-row image.
                uint[] table = DecodeImageStream(reader, size, 1, false);
                // The table is coded as differences to the previous entry, per channel.
                for (int i = 1; i < size; i++)
                    table[i] = AddPixels(table[i], table[i - 1]);
                // Fewer colours pack more pixels into each coded pixel. Up to 2 colours use 1 bit
                // each (8 pixels per byte), up to 4 use 2 bits, up to 16 use 4 bits, and more
                // colours use a whole byte.
                int bits = size <= 2 ? 3 : size <= 4 ? 2 : size <= 16 ? 1 : 0;
                return new Transform(type, bits, width, table);
            }
        }
    }

    /// <summary>Decodes an entropy-coded image; only the main image (level 0) may carry meta prefix codes.</summary>
    private static uint[] DecodeImageStream(BitReader reader, int width, int height, bool main)
    {
        // An optional cache of 2^cacheBits recent colours adds that many symbols to the green
        // alphabet.
        int cacheBits = 0;
        if (reader.Read(1) == 1)
        {
            cacheBits = (int)reader.Read(4);
            if (cacheBits < 1 || cacheBits > MaxColorCacheBits)
                throw new InvalidDataException("WebP: invalid colour cache size.");
        }

        int metaBits = 0;
        uint[]? metaImage = null;
        int metaWidth = 0;
        int groups = 1;
        // Sub-images (transform data, the meta image and the palette) never read this bit.
        if (main && reader.Read(1) == 1)
        {
            metaBits = (int)reader.Read(3) + 2;
            metaWidth = DivRoundUp(width, 1 << metaBits);
            metaImage = DecodeImageStream(reader, metaWidth, DivRoundUp(height, 1 << metaBits), false);
            for (int i = 0; i < metaImage.Length; i++)
            {
                // The group index is held in the red and green bytes. For example, red 1 and green
                // 2 give group 258, and groups ends as the largest index plus one.
                metaImage[i] = (metaImage[i] >> 8) & 0xFFFF;
                groups = Math.Max(groups, (int)metaImage[i] + 1);
            }
        }

        int cacheSize = cacheBits > 0 ? 1 << cacheBits : 0;
        // Each group has five codes, read from the stream in this order: green/length/cache, red,
        // blue, alpha and distance.
        var codes = new PrefixCode[groups][];
        for (int g = 0; g < groups; g++)
        {
            codes[g] =
            [
                ReadPrefixCode(reader, NumLiteralCodes + NumLengthCodes + cacheSize),
                ReadPrefixCode(reader, NumLiteralCodes),
                ReadPrefixCode(reader, NumLiteralCodes),
                ReadPrefixCode(reader, NumLiteralCodes),
                ReadPrefixCode(reader, NumDistanceCodes),
            ];
        }

        var cache = cacheSize > 0 ? new uint[cacheSize] : null;
        var pixels = new uint[width * height];
        int total = pixels.Length;
        int pos = 0;
        // lastCached counts the pixels already put into the cache. Insertion waits until a cache
        // lookup or the end of a literal or copy step.
        int lastCached = 0;
        while (pos < total)
        {
            int x = pos % width;
            int y = pos / width;
            // The group is picked from the meta-image block of the current pixel. A copy uses the
            // group of its first pixel even if it runs into other blocks.
            PrefixCode[] group = metaImage is null ? codes[0] : codes[metaImage[(y >> metaBits) * metaWidth + (x >> metaBits)]];
            int symbol = group[0].Read(reader);
            if (symbol < NumLiteralCodes)
            {
                uint red = (uint)group[1].Read(reader);
                uint blue = (uint)group[2].Read(reader);
                uint alpha = (uint)group[3].Read(reader);
                pixels[pos++] = (alpha << 24) | (red << 16) | ((uint)symbol << 8) | blue;
            }
            else if (symbol < NumLiteralCodes + NumLengthCodes)
            {
                // Both the length prefix and the distance prefix become values through
                // PrefixValue, which reads their extra bits.
                int length = PrefixValue(reader, symbol - NumLiteralCodes);
                int distanceCode = PrefixValue(reader, group[4].Read(reader));
                int distance;
                // Codes 1 to 120 name a nearby (dx, dy) pixel through DistanceMap. Larger codes
                // are a plain distance offset by 120, so code 125 copies from 5 pixels back.
                if (distanceCode > 120)
                {
                    distance = distanceCode - 120;
                }
                else
                {
                    var (dx, dy) = DistanceMap[distanceCode - 1];
                    // The offset becomes a distance back in the row-major buffer. For example, (0,
                    // 1) is one row up, and (-1, 1) is width - 1 back, one row up and one column
                    // right. The result is raised to at least 1.
                    distance = Math.Max(1, dx + dy * width);
                }

                // The copy must start inside the decoded pixels and end inside the image.
                if (distance > pos || length > total - pos)
                    throw new InvalidDataException("WebP: backward reference outside the image.");
                // Pixels are copied one at a time, so a distance shorter than the length repeats a
                // pattern; distance 1 fills the run with the previous pixel.
                for (int k = 0; k < length; k++, pos++)
                    pixels[pos] = pixels[pos - distance];
            }
            else
            {
                // Symbols from 280 on index the cache directly.
                int index = symbol - NumLiteralCodes - NumLengthCodes;
                if (cache is null || index >= cache.Length)
                    throw new InvalidDataException("WebP: colour cache index without a cache.");
                // Pixels decoded so far go into the cache before the lookup.
                for (; lastCached < pos; lastCached++)
                    cache[Hash(pixels[lastCached], cacheBits)] = pixels[lastCached];
                // The pixel taken from the cache is itself inserted at the next insertion step.
                pixels[pos++] = cache[index];
            }

            // Pixels from a literal or copy are inserted at once, so the cache is up to date for
            // the next lookup.
            if (cache is not null && symbol < NumLiteralCodes + NumLengthCodes)
            {
                for (; lastCached < pos; lastCached++)
                    cache[Hash(pixels[lastCached], cacheBits)] = pixels[lastCached];
            }
        }

        return pixels;
    }

    /// <summary>
    /// Multiplies by a fixed constant and keeps the top bits bits, so the index is below 2^bits.
    /// </summary>
    private static int Hash(uint argb, int bits) => (int)((0x1E35A7BDu * argb) >> (32 - bits));

    /// <summary>Length and distance values: prefix codes 0..3 stand for themselves plus one, larger ones carry extra bits.</summary>
    private static int PrefixValue(BitReader reader, int prefix)
    {
        if (prefix < 4)
            return prefix + 1;
        // Prefix 4 gives 1 extra bit and offset 4, so values 5 or 6. Prefix 5 gives offset 6, so
        // values 7 or 8.
        int extraBits = (prefix - 2) >> 1;
        int offset = (2 + (prefix & 1)) << extraBits;
        return offset + (int)reader.Read(extraBits) + 1;
    }

    private static PrefixCode ReadPrefixCode(BitReader reader, int alphabetSize)
    {
        var lengths = new int[alphabetSize];
        // Bit 1 selects the simple form, and bit 0 the normal form built from code lengths.
        if (reader.Read(1) == 1)
        {
            // Simple code: one or two symbols.
            int count = (int)reader.Read(1) + 1;
            // A flag bit makes the first symbol take 1 or 8 bits; the second symbol takes 8.
            int first = (int)reader.Read(reader.Read(1) == 1 ? 8 : 1);
            if (first >= alphabetSize)
                throw new InvalidDataException("WebP: prefix code symbol outside the alphabet.");
            if (count == 1)
                return PrefixCode.Single(first);
            int second = (int)reader.Read(8);
            if (second >= alphabetSize)
                throw new InvalidDataException("WebP: prefix code symbol outside the alphabet.");
            // Each of the two symbols gets a one-bit code. If both are the same symbol,
            // FromLengths sees one used symbol and returns a code that reads no bits.
            lengths[first] = 1;
            lengths[second] = 1;
            return PrefixCode.FromLengths(lengths);
        }

        var codeLengthLengths = new int[CodeLengthCodeOrder.Length];
        // 4 to 19 code-length code lengths are read, 3 bits each, in CodeLengthCodeOrder.
        int numCodes = (int)reader.Read(4) + 4;
        for (int i = 0; i < numCodes; i++)
            codeLengthLengths[CodeLengthCodeOrder[i]] = (int)reader.Read(3);
        PrefixCode codeLengthCode = PrefixCode.FromLengths(codeLengthLengths);

        int maxSymbol = alphabetSize;
        // An optional limit on the number of code-length symbols read; alphabet entries not
        // reached keep length 0. The limit is 2 plus a field of 2 to 16 bits.
        if (reader.Read(1) == 1)
        {
            int lengthBits = 2 + 2 * (int)reader.Read(3);
            maxSymbol = 2 + (int)reader.Read(lengthBits);
            if (maxSymbol > alphabetSize)
                throw new InvalidDataException("WebP: prefix code longer than its alphabet.");
        }

        int symbol = 0;
        // Repeat code 16 copies the last nonzero length, which is 8 before any length has been
        // read.
        int previous = 8;
        while (symbol < alphabetSize)
        {
            // The limit counts code-length symbols read, with a repeat counting once, not alphabet
            // entries filled.
            if (maxSymbol-- == 0)
                break;
            int code = codeLengthCode.Read(reader);
            if (code < 16)
            {
                lengths[symbol++] = code;
                if (code != 0)
                    previous = code;
                continue;
            }

            // Code 16 repeats the previous length 3 to 6 times, 17 writes 3 to 10 zeros, and 18
            // writes 11 to 138 zeros.
            int repeat = code switch
            {
                16 => 3 + (int)reader.Read(2),
                17 => 3 + (int)reader.Read(3),
                _ => 11 + (int)reader.Read(7),
            };
            if (symbol + repeat > alphabetSize)
                throw new InvalidDataException("WebP: code length repeat past the alphabet.");
            int value = code == 16 ? previous : 0;
            for (int k = 0; k < repeat; k++)
                lengths[symbol++] = value;
        }

        return PrefixCode.FromLengths(lengths);
    }

    /// <summary>
    /// Ceiling division for positive values; for example, 10 over 4 gives 3.
    /// </summary>
    private static int DivRoundUp(int value, int divisor) => (value + divisor - 1) / divisor;

    /// <summary>
    /// Adds each 8-bit channel mod 256. Alpha/green and red/blue are summed in separate masked
    /// lanes so that a carry cannot cross into the next channel; green 0xFF plus 0x01 gives 0x00
    /// and leaves alpha unchanged.
    /// </summary>
    private static uint AddPixels(uint a, uint b) =>
        (((a & 0xFF00FF00u) + (b & 0xFF00FF00u)) & 0xFF00FF00u) | (((a & 0x00FF00FFu) + (b & 0x00FF00FFu)) & 0x00FF00FFu);

    /// <summary>A canonical prefix code read bit by bit; a code with one used symbol reads no bits.</summary>
    private sealed class PrefixCode
    {
        /// <summary>
        /// _single &gt;= 0 marks a code with one used symbol; otherwise the arrays below drive
        /// Read.
        /// </summary>
        private int _single = -1;
        private int[] _first = [];
        private int[] _count = [];
        private int[] _symbols = [];

        public static PrefixCode Single(int symbol) => new() { _single = symbol };

        public static PrefixCode FromLengths(int[] lengths)
        {
            int used = 0;
            int last = 0;
            for (int i = 0; i < lengths.Length; i++)
                if (lengths[i] != 0) { used++; last = i; }
            if (used == 0)
                throw new InvalidDataException("WebP: empty prefix code.");
            if (used == 1)
                return Single(last);

            int maxLength = lengths.Max();
            var count = new int[maxLength + 1];
            foreach (int l in lengths)
                if (l != 0) count[l]++;
            // Canonical codes: shorter codes first, within a length in symbol order.
            var first = new int[maxLength + 1];
            var offsets = new int[maxLength + 2];
            int code = 0;
            long space = 0;
            for (int l = 1; l <= maxLength; l++)
            {
                // The first code of length l is the first code of length l - 1 plus the count at l
                // - 1, shifted left. count[0] is never set, and length 1 starts at 0.
                code = (code + count[l - 1]) << 1;
                if (l == 1) code = 0;
                first[l] = code;
                offsets[l + 1] = offsets[l] + count[l];
                // A code of length l covers 2^(maxLength - l) leaves. For example, lengths 1, 2, 2
                // give 2 + 1 + 1 = 4 = 2^2, which is a complete code.
                space += (long)count[l] << (maxLength - l);
            }

            if (space != 1L << maxLength)
                throw new InvalidDataException("WebP: prefix code lengths do not form a complete code.");
            var symbols = new int[used];
            // Symbols are stored grouped by length and in symbol order within each length,
            // matching the canonical code order.
            var fill = (int[])offsets.Clone();
            for (int i = 0; i < lengths.Length; i++)
                if (lengths[i] != 0) symbols[fill[lengths[i]]++] = i;
            return new PrefixCode { _first = first, _count = count, _symbols = symbols, _offsets = offsets };
        }

        private int[] _offsets = [];

        /// <summary>
        /// Bits are shifted in one at a time, and the symbol is returned once the code so far falls
        /// inside the codes of its length. With lengths 1, 2, 2, bit 0 gives symbol 0, and bits 1 0
        /// and 1 1 give symbols 1 and 2.
        /// </summary>
        public int Read(BitReader reader)
        {
            if (_single >= 0)
                return _single;
            int code = 0;
            for (int l = 1; l < _first.Length; l++)
            {
                code = (code << 1) | (int)reader.Read(1);
                int index = code - _first[l];
                if (index < _count[l])
                    return _symbols[_offsets[l] + index];
            }

            // Reached when more bits than the longest length were read without a match.
            throw new InvalidDataException("WebP: invalid prefix code.");
        }
    }

    /// <summary>Reads bits least significant first.</summary>
    private sealed class BitReader(byte[] data, int start)
    {
        /// <summary>
        /// _position is the byte index and _bit the next bit within that byte.
        /// </summary>
        private int _position = start;
        private int _bit;

        public uint Read(int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++)
            {
                if (_position >= data.Length)
                    throw new InvalidDataException("WebP: the VP8L data is truncated.");
                // Bit i of the result comes from the current stream bit, so multi-bit fields are
                // little-endian at the bit level.
                value |= (uint)((data[_position] >> _bit) & 1) << i;
                if (++_bit == 8)
                {
                    _bit = 0;
                    _position++;
                }
            }

            return value;
        }
    }

    /// <summary>One transform with its data, undone after the image is decoded.</summary>
    private sealed class Transform(int type, int bits, int width, uint[] data)
    {
        /// <summary>
        /// width is the coded width at which the transform was read, and data is the block
        /// sub-image or the palette.
        /// </summary>
        public int Type { get; } = type;
        public int Bits { get; } = bits;

        /// <summary>
        /// Only types 0 to 3 exist, because ReadTransform reads two bits.
        /// </summary>
        public uint[] Inverse(uint[] pixels, int height) => Type switch
        {
            0 => InversePredictor(pixels, height),
            1 => InverseColor(pixels, height),
            2 => InverseSubtractGreen(pixels),
            _ => InverseColorIndexing(pixels, height),
        };

        private uint[] InversePredictor(uint[] p, int height)
        {
            // There is one data entry per block of 2^Bits by 2^Bits pixels.
            int blocksPerRow = DivRoundUp(width, 1 << Bits);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    uint prediction;
                    // Border pixels ignore the mode. The first pixel adds opaque black, the rest
                    // of row 0 adds the left pixel, and column 0 adds the pixel above.
                    if (y == 0)
                        prediction = x == 0 ? 0xFF000000u : p[i - 1];
                    else if (x == 0)
                        prediction = p[i - width];
                    else
                    {
                        // The mode is the low 4 bits of the block's green byte; 14 and 15 fall
                        // back to opaque black.
                        int mode = (int)((data[(y >> Bits) * blocksPerRow + (x >> Bits)] >> 8) & 0xF);
                        // In the last column, tr at i - width + 1 is the first pixel of the
                        // current row, which is already restored.
                        uint l = p[i - 1], t = p[i - width], tl = p[i - width - 1], tr = p[i - width + 1];
                        prediction = mode switch
                        {
                            0 => 0xFF000000u,
                            1 => l,
                            2 => t,
                            3 => tr,
                            4 => tl,
                            5 => Average2(Average2(l, tr), t),
                            6 => Average2(l, tl),
                            7 => Average2(l, t),
                            8 => Average2(tl, t),
                            9 => Average2(t, tr),
                            10 => Average2(Average2(l, tl), Average2(t, tr)),
                            11 => Select(l, t, tl),
                            12 => ClampAddSubtractFull(l, t, tl),
                            13 => ClampAddSubtractHalf(Average2(l, t), tl),
                            _ => 0xFF000000u,
                        };
                    }

                    // The residual plus the prediction is added per channel mod 256. p is restored
                    // in place, so later pixels predict from restored values.
                    p[i] = AddPixels(p[i], prediction);
                }
            }

            return p;
        }

        private uint[] InverseColor(uint[] p, int height)
        {
            int blocksPerRow = DivRoundUp(width, 1 << Bits);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    uint element = data[(y >> Bits) * blocksPerRow + (x >> Bits)];
                    // Byte 0 is green-to-red, byte 1 green-to-blue and byte 2 red-to-blue, each a
                    // signed multiplier scaled by 32 in Delta.
                    sbyte greenToRed = (sbyte)element;
                    sbyte greenToBlue = (sbyte)(element >> 8);
                    sbyte redToBlue = (sbyte)(element >> 16);
                    uint argb = p[i];
                    sbyte green = (sbyte)(argb >> 8);
                    int red = (int)((argb >> 16) & 0xFF);
                    int blue = (int)(argb & 0xFF);
                    red = (red + Delta(greenToRed, green)) & 0xFF;
                    blue = (blue + Delta(greenToBlue, green)) & 0xFF;
                    // Red-to-blue uses the red restored just above, so the red line must come
                    // first.
                    blue = (blue + Delta(redToBlue, (sbyte)red)) & 0xFF;
                    p[i] = (argb & 0xFF00FF00u) | ((uint)red << 16) | (uint)blue;
                }
            }

            return p;
        }

        /// <summary>
        /// Signed product divided by 32 with an arithmetic shift. For example, t = 64 and c = -10
        /// give -640 &gt;&gt; 5 = -20.
        /// </summary>
        private static int Delta(sbyte t, sbyte c) => (t * c) >> 5;

        private static uint[] InverseSubtractGreen(uint[] p)
        {
            for (int i = 0; i < p.Length; i++)
            {
                // Subtract green is undone by adding green back to red and blue, per channel mod
                // 256.
                uint green = (p[i] >> 8) & 0xFF;
                p[i] = AddPixels(p[i], (green << 16) | green);
            }

            return p;
        }

        private uint[] InverseColorIndexing(uint[] packed, int height)
        {
            // packed is DivRoundUp(width, 2^Bits) pixels wide, and width here is the unpacked
            // width.
            int packedWidth = DivRoundUp(width, 1 << Bits);
            var result = new uint[width * height];
            int bitsPerPixel = 8 >> Bits;
            int mask = (1 << bitsPerPixel) - 1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    uint green = (packed[y * packedWidth + (x >> Bits)] >> 8) & 0xFF;
                    // Pixel x sits in slot x mod 2^Bits of its coded pixel's green byte, lowest
                    // bits first. For example, with Bits 2, x = 6 reads bits 4 and 5 of coded
                    // pixel 1.
                    int index = (int)(green >> (bitsPerPixel * (x & ((1 << Bits) - 1)))) & mask;
                    // An index past the palette gives transparent black (0).
                    result[y * width + x] = index < data.Length ? data[index] : 0u;
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the per-channel floor of (a + b) / 2 without carries between channels; for
        /// example, 3 and 6 give 2 + 2 = 4.
        /// </summary>
        private static uint Average2(uint a, uint b) =>
            (((a ^ b) & 0xFEFEFEFEu) >> 1) + (a & b);

        private static int Channel(uint v, int shift) => (int)((v >> shift) & 0xFF);

        /// <summary>
        /// pl sums how far t is from tl and pt how far l is from tl, over all four channels. The
        /// method returns l when pl &lt; pt and t otherwise, including ties.
        /// </summary>
        private static uint Select(uint l, uint t, uint tl)
        {
            int pl = 0, pt = 0;
            for (int s = 0; s < 32; s += 8)
            {
                pl += Math.Abs(Channel(t, s) - Channel(tl, s));
                pt += Math.Abs(Channel(l, s) - Channel(tl, s));
            }

            return pl < pt ? l : t;
        }

        private static uint ClampAddSubtractFull(uint a, uint b, uint c)
        {
            uint result = 0;
            for (int s = 0; s < 32; s += 8)
                result |= (uint)Math.Clamp(Channel(a, s) + Channel(b, s) - Channel(c, s), 0, 255) << s;
            return result;
        }

        private static uint ClampAddSubtractHalf(uint a, uint b)
        {
            uint result = 0;
            for (int s = 0; s < 32; s += 8)
                result |= (uint)Math.Clamp(Channel(a, s) + (Channel(a, s) - Channel(b, s)) / 2, 0, 255) << s;
            return result;
        }
    }
}
