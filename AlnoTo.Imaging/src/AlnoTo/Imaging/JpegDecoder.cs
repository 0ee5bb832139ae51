/*
 * Decodes a JPEG byte stream into a DecodedImage. Parse walks the marker segments from SOI onward,
 * collecting quantization, Huffman, restart and arithmetic-conditioning settings in local arrays,
 * and builds a FrameDecoder when it meets a supported SOF segment. Each SOS segment goes to
 * FrameDecoder.DecodeScan, which decodes Huffman or arithmetic entropy data into per-component
 * coefficient arrays. Those arrays are allocated once and kept across scans, so progressive scans
 * add to the same blocks. Parsing stops at EOI or the end of input and passes the final
 * quantization tables to Lay. Decode then calls BuildImage, which resamples the planes to the
 * image size and converts them to grayscale, RGB or CMYK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Transforms;

namespace AlnoTo.Imaging;

public static partial class JpegDecoder
{
    /// <summary>
    /// Upper bound on width times height. ParseSOF forms that product as a long, so 65535 x 65535
    /// (about 4.3 billion) cannot overflow int before the comparison.
    /// </summary>
    public const int MaxPixels = 64_000_000;

    /// <summary>
    /// Reports whether the first frame header seen before any SOS is SOF2, SOF6, SOF10 or SOF14. It
    /// hops from marker to marker using each segment's length field and never reads a segment body.
    /// Stray bytes and 0xFF fill bytes are stepped over one at a time. A bad length, an SOS or
    /// running out of data all give false. Input without the FF D8 start gives false rather than an
    /// error.
    /// </summary>
    public static bool IsProgressive(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> b = data.Span;
        if (b.Length < 2 || b[0] != 0xFF || b[1] != 0xD8) return false;

        int i = 2;
        // i + 3 must lie inside the buffer so both length bytes can be read. A marker in the last
        // three bytes is therefore never examined.
        while (i + 3 < b.Length)
        {
            // A non-0xFF byte, or an 0xFF followed by another 0xFF, is not treated as a marker
            // start here, so the walk moves on by a single byte and resynchronises.
            if (b[i] != 0xFF || b[i + 1] == 0xFF)
            {
                i++;
                continue;
            }

            byte marker = b[i + 1];
            // TEM, SOI, EOI and RST0-RST7 stand alone with no length field, so only their two
            // marker bytes are skipped.
            if (marker == 0x01 || marker is 0xD8 or 0xD9 or >= 0xD0 and <= 0xD7)
            {
                i += 2;
                continue;
            }

            if (marker is 0xC2 or 0xC6 or 0xCA or 0xCE) return true;
            if (marker == 0xDA) return false;

            // The big-endian length counts its own two bytes but not the marker, hence the step of
            // 2 + length. For example, FF DB 00 43 moves i forward by 69 bytes.
            int length = (b[i + 2] << 8) | b[i + 3];
            // A length below 2 cannot cover its own field and would stall the walk, so it ends the
            // search.
            if (length < 2) return false;
            i += 2 + length;
        }

        return false;
    }

    /// <summary>
    /// Parse both validates the stream and decodes every scan. BuildImage only converts the
    /// finished component planes.
    /// </summary>
    public static DecodedImage Decode(ReadOnlyMemory<byte> data)
        => Parse(data).BuildImage();

    /// <summary>
    /// Table arrays are indexed by the 0-3 IDs that segments assign. A later DQT, DHT or DAC
    /// segment overwrites an earlier entry, so each scan uses the tables defined before it. The DAC
    /// defaults set below (lower 0, upper 1, Kx 5) apply to any table that no DAC segment mentions.
    /// Quantization tables reach the frame only through Lay at the end, so a DQT segment may come
    /// after the scans that use it.
    /// </summary>
    private static FrameDecoder Parse(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (span.Length < 2 || span[0] != 0xFF || span[1] != 0xD8)
            throw new InvalidDataException("JPEG SOI marker not found.");

        var quantTables = new int[4][];
        var huffmanDC = new HuffmanTable[4];
        var huffmanAC = new HuffmanTable[4];
        var dcLower = new int[4];
        var dcUpper = new int[4];
        for (int i = 0; i < 4; i++) dcUpper[i] = 1;
        var acKx = new int[4];
        for (int i = 0; i < 4; i++) acKx[i] = 5;

        // Set by DRI and kept for all later scans. A value of 0 makes every scan loop skip restart
        // handling.
        int restartInterval = 0;
        int adobeTransform = -1; // -1 no Adobe marker, 0 no transform, 1 YCbCr, 2 YCCK
        FrameDecoder image = null;

        int pos = 2;
        while (pos + 1 < span.Length)
        {
            // Between segments the parser demands a marker and aborts on any other byte, whereas
            // IsProgressive skips such bytes.
            if (span[pos] != 0xFF)
                throw new InvalidDataException($"Invalid JPEG marker byte: 0x{span[pos]:X2}.");
            byte marker = span[pos + 1];

            // 0xFF can appear with repeats (fill bytes).
            if (marker == 0xFF) { pos++; continue; }

            // EOI finishes decoding at once, and nothing after it is read.
            if (marker == 0xD9)
            {
                if (image is null) throw new InvalidDataException("Unexpected EOI before frame header.");
                image.Lay(quantTables);
                return image;
            }
            // Standalone markers outside a scan carry no length and are simply stepped over.
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
            {
                pos += 2;
                continue;
            }

            // Both length bytes after the marker must exist before the length is read.
            if (pos + 3 >= span.Length)
                throw new InvalidDataException("Truncated JPEG marker segment header.");
            int segLength = (span[pos + 2] << 8) | span[pos + 3];
            // The declared segment must fit inside the data. The body excludes the marker and the
            // two length bytes, so a length of 2 gives an empty body.
            if (segLength < 2 || pos + 2 + segLength > span.Length)
                throw new InvalidDataException("Invalid JPEG marker segment length.");
            var body = span.Slice(pos + 4, segLength - 2);

            switch (marker)
            {
                case 0xDB: // DQT
                    ParseDQT(body, quantTables);
                    break;
                case 0xC4: // DHT
                    ParseDHT(body, huffmanDC, huffmanAC);
                    break;
                case 0xDD: // DRI
                    if (body.Length < 2) throw new InvalidDataException("Invalid DRI segment.");
                    // The DRI value is a big-endian count of MCUs between restart markers. The
                    // scan loops compare it against the number of MCUs, or of blocks, decoded
                    // since the last restart.
                    restartInterval = (body[0] << 8) | body[1];
                    break;
                case 0xEE: // APP14 Adobe
                    // The transform byte is read from offset 11 of the body once the Adobe
                    // identifier matches. adobeTransform is passed to ParseSOF when the frame
                    // header is parsed, so an APP14 segment that follows the SOF has no effect on
                    // that frame.
                    if (body.Length >= 12 && body.Slice(0, 5).SequenceEqual("Adobe"u8))
                        adobeTransform = body[11];
                    break;
                // Baseline and extended sequential frames share the Huffman path, and only SOF2
                // marks the frame as progressive. A second SOF segment replaces the frame built by
                // the first.
                case 0xC0: // SOF0
                case 0xC1: // SOF1
                case 0xC2: // SOF2 progressive
                    image = ParseSOF(body, adobeTransform, progressive: marker == 0xC2, arithmetic: false);
                    break;
                case 0xC9: // SOF9 — sequential arithmetic
                case 0xCA: // SOF10 — progressive arithmetic
                    image = ParseSOF(body, adobeTransform, progressive: marker == 0xCA, arithmetic: true);
                    break;
                case 0xC6: // SOF6
                case 0xCE: // SOF14
                    throw new NotSupportedException("Progressive spectral-selection JPEG (SOF6/SOF14) is not supported.");
                case 0xC3:
                case 0xC5:
                case 0xC7:
                case 0xCB:
                case 0xCD:
                case 0xCF:
                    throw new NotSupportedException($"Unsupported JPEG encoding process (SOF{marker - 0xC0}).");
                case 0xCC: // DAC
                    ParseDAC(body, dcLower, dcUpper, acKx);
                    break;
                case 0xDA: // SOS
                {
                    // An SOS before any SOF has no components to decode into.
                    if (image is null) throw new InvalidDataException("Scan without frame header.");
                    // The SOS body holds only the scan header. The entropy-coded data starts at
                    // scanEnd, right after the segment, and its length is unknown until the next
                    // non-restart marker. The loop therefore resumes at that marker instead of
                    // advancing by segLength.
                    int scanEnd = pos + 2 + segLength;
                    image.DecodeScan(data, body, scanEnd, huffmanDC, huffmanAC, restartInterval,
                        dcLower, dcUpper, acKx);
                    pos = FindNextMarker(span, scanEnd); // entropy-coded data follows; skip to next marker
                    continue;
                }
                default:
                    // APPn, COM, DNL and other segments are ignored.
                    break;
            }
            pos += 2 + segLength;
        }

        // EOI was missing; finish with whatever was decoded.
        if (image is null) throw new InvalidDataException("JPEG contains no image data.");
        // When the stream ends without EOI, the frame is finished the same way, so a truncated
        // file still yields an image as long as a frame header was seen.
        image.Lay(quantTables);
        return image;
    }

    /// <summary>Returns the start position of the next real marker (ignoring escapes and restart markers).</summary>
    private static int FindNextMarker(ReadOnlySpan<byte> span, int from)
    {
        // FF 00 is a stuffed data byte and FF FF is fill, so both are passed over. RST markers
        // belong to the scan, so the first other FF xx pair ends it. After FF 00 the loop next
        // looks at the 00 byte, which cannot start a marker. When no marker is found, the span
        // length is returned, which ends Parse's loop.
        for (int i = from; i + 1 < span.Length; i++)
        {
            if (span[i] != 0xFF) continue;
            byte next = span[i + 1];
            if (next == 0x00 || next == 0xFF) continue;
            if (next is < 0xD0 or > 0xD7) return i;
        }
        return span.Length;
    }

    /// <summary>
    /// A DQT body may hold several tables back to back. Each has a byte with precision in the high
    /// nibble and ID in the low nibble, then 64 entries of one byte (precision 0) or two big-endian
    /// bytes (precision 1). For example, a header byte 0x12 gives a 16-bit table with ID 2 that
    /// occupies 129 bytes. Entries are stored in stream order, with no reordering here.
    /// </summary>
    private static void ParseDQT(ReadOnlySpan<byte> body, int[][] tables)
    {
        int pos = 0;
        while (pos < body.Length)
        {
            int precision = body[pos] >> 4;
            int id = body[pos] & 0xF;
            pos++;
            if (id > 3) throw new InvalidDataException($"Invalid quantization table ID ({id}).");
            int length = precision == 0 ? 1 : 2;
            // A precision other than 0 or 1 is reported with the same truncation message as a
            // short body.
            if (precision > 1 || pos + 64 * length > body.Length)
                throw new InvalidDataException("Truncated DQT segment.");
            var table = new int[64];
            for (int i = 0; i < 64; i++)
                table[i] = precision == 0
                    ? body[pos + i]
                    : (body[pos + i * 2] << 8) | body[pos + i * 2 + 1];
            tables[id] = table;
            pos += 64 * length;
        }
    }

    /// <summary>
    /// Each table is a class/ID byte (class 0 for DC, 1 for AC), then 16 counts of codes per code
    /// length, then as many symbols as the counts add up to. Counts summing to 12 mean the table
    /// consumes 1 + 16 + 12 bytes. Several tables may follow one another in one segment, and a
    /// later table with the same class and ID replaces the earlier one.
    /// </summary>
    private static void ParseDHT(ReadOnlySpan<byte> body, HuffmanTable[] dc, HuffmanTable[] ac)
    {
        int pos = 0;
        while (pos < body.Length)
        {
            int cls = body[pos] >> 4;
            int id = body[pos] & 0xF;
            pos++;
            if (cls > 1 || id > 3) throw new InvalidDataException($"Invalid Huffman table class/ID ({cls}/{id}).");

            if (pos + 16 > body.Length)
                throw new InvalidDataException("Truncated DHT segment.");
            var counts = body.Slice(pos, 16);
            pos += 16;
            int total = 0;
            for (int i = 0; i < 16; i++) total += counts[i];
            // A table with no codes is rejected, as is a symbol list that runs past the segment.
            if (total == 0 || pos + total > body.Length)
                throw new InvalidDataException("Invalid DHT segment.");
            var symbols = body.Slice(pos, total).ToArray();
            pos += total;

            var table = new HuffmanTable(counts, symbols);
            if (cls == 0) dc[id] = table; else ac[id] = table;
        }
    }

    /// <summary>
    /// The body is a sequence of two-byte entries: a class/ID byte, then a value. Class 0 sets the
    /// DC bounds, and any other class sets Kx. For DC, 0x31 gives lower 1 and upper 3, while 0x13
    /// would put lower 3 above upper 1 and is rejected. A leftover odd byte stops pos short of the
    /// body length and is reported as truncation.
    /// </summary>
    private static void ParseDAC(ReadOnlySpan<byte> body, int[] dcLower, int[] dcUpper, int[] acKx)
    {
        int pos = 0;
        while (pos + 1 < body.Length)
        {
            int cls = body[pos] >> 4;
            int id = body[pos] & 0x0F;
            byte value = body[pos + 1];
            pos += 2;
            if (id > 3)
                throw new InvalidDataException($"Invalid arithmetic conditioning table ID ({id}).");

            if (cls == 0) // DC conditioning: L in the lower nibble, U in the upper nibble
            {
                int low = value & 0x0F;
                int high = value >> 4;
                if (low > high)
                    throw new InvalidDataException($"Invalid DC arithmetic conditioning value (0x{value:X2}).");
                dcLower[id] = low;
                dcUpper[id] = high;
            }
            else // AC conditioning: Kx
                acKx[id] = value;
        }

        if (pos != body.Length)
            throw new InvalidDataException("Truncated DAC segment.");
    }

    /// <summary>
    /// Reads the precision, the big-endian height and width, the component count, then three bytes
    /// per component. Those bytes are the ID, a sampling byte (horizontal factor in the high
    /// nibble, vertical in the low) and a quantization table ID. Only 8- or 12-bit samples and 1, 3
    /// or 4 components pass, and a zero height is rejected. The count is validated before the
    /// length check, so the required body size of 6 + 3 per component is known.
    /// </summary>
    private static FrameDecoder ParseSOF(ReadOnlySpan<byte> body, int adobeTransform, bool progressive, bool arithmetic)
    {
        if (body.Length < 6)
            throw new InvalidDataException("Truncated SOF segment.");

        byte precision = body[0];
        int height = (body[1] << 8) | body[2];
        int width = (body[3] << 8) | body[4];
        byte componentCount = body[5];

        if (precision is not (8 or 12))
            throw new NotSupportedException($"{precision}-bit precision JPEG is not supported.");
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("Invalid JPEG image dimensions.");
        if (componentCount is not (1 or 3 or 4))
            throw new NotSupportedException($"JPEG with {componentCount} components is not supported.");
        if ((long)width * height > MaxPixels)
            throw new InvalidDataException($"JPEG image is too large ({width}x{height} pixels, limit {MaxPixels}).");
        if (body.Length < 6 + componentCount * 3)
            throw new InvalidDataException("Truncated SOF segment.");

        var comps = new FrameComponent[componentCount];
        for (int i = 0; i < componentCount; i++)
        {
            byte id = body[6 + i * 3];
            byte sampling = body[7 + i * 3];
            int h = sampling >> 4;
            int v = sampling & 0xF;
            byte quant = body[8 + i * 3];
            if (h is < 1 or > 4 || v is < 1 or > 4)
                throw new InvalidDataException($"Invalid sampling factors ({h}x{v}).");
            if (quant > 3)
                throw new InvalidDataException($"Invalid quantization table ID ({quant}).");
            comps[i] = new FrameComponent(id, h, v, quant);
        }

        // Unsupported sampling layouts are rejected here, before any buffers are sized from these
        // factors.
        DetectSubsampling(comps);

        return new FrameDecoder(width, height, comps, adobeTransform, progressive, arithmetic, precision);
    }

    /// <summary>Rejects components whose subsampling relative to the frame maximum is not 1x1, 2x1 or 2x2.</summary>
    private static void DetectSubsampling(FrameComponent[] components)
    {
        // Each component's factor must divide the frame maximum, and the ratio, horizontal by
        // vertical, must be 1x1, 2x1 or 2x2. With maxima 2x2, a 1x1 component (ratio 2x2) and a
        // 1x2 component (ratio 2x1) pass, but a 2x1 component (ratio 1x2) throws. With a maximum
        // of 3, a factor of 2 fails the divisibility test.
        int maxH = components.Max(c => c.HorizontalSampling);
        int maxV = components.Max(c => c.VerticalSampling);
        foreach (var component in components)
        {
            if (maxH % component.HorizontalSampling != 0 || maxV % component.VerticalSampling != 0)
                throw new NotSupportedException(
                    $"JPEG with component subsampling {component.HorizontalSampling}x{component.VerticalSampling} (relative to {maxH}x{maxV} frame) is not supported.");

            int ratioH = maxH / component.HorizontalSampling;
            int ratioV = maxV / component.VerticalSampling;
            bool compatible = (ratioH == 1 && ratioV == 1) || (ratioH == 2 && (ratioV == 1 || ratioV == 2));
            if (!compatible)
                throw new NotSupportedException(
                    $"JPEG component {component.Id} with sampling {component.HorizontalSampling}x{component.VerticalSampling} (relative to {maxH}x{maxV} frame) uses an unsupported subsampling ratio.");
        }
    }

    private static readonly int[] ZigZag =
    {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
    };

    /// <summary>
    /// Per-component state shared by every scan of a frame. It holds fixed sampling and table IDs
    /// from the SOF, table selectors rewritten by each SOS, prediction state reset per scan, and
    /// buffers sized once by EnsureBuffers. Pixels and Coefficients start empty, and an empty
    /// Pixels array is what tells EnsureBuffers that the component still needs sizing.
    /// </summary>
    private sealed class FrameComponent
    {
        public FrameComponent(int id, int horizontalSampling, int verticalSampling, int quantTableId)
        {
            Id = id;
            HorizontalSampling = horizontalSampling;
            VerticalSampling = verticalSampling;
            QuantTableId = quantTableId;
            Pixels = Array.Empty<byte>();
            Coefficients = Array.Empty<int>();
        }

        internal int Id { get; }
        internal int HorizontalSampling { get; }
        internal int VerticalSampling { get; }
        internal int QuantTableId { get; }
        /// <summary>
        /// Running DC value. Baseline and first DC scans add each decoded difference to it, and it
        /// returns to 0 at every scan start and every restart.
        /// </summary>
        internal int DcPredictor { get; set; }
        /// <summary>
        /// Arithmetic DC context, carried from block to block through DecodeLength's ref argument.
        /// The Huffman path never reads it.
        /// </summary>
        internal int DcDifference { get; set; }
        internal int DcTableId { get; set; }
        internal int AcTableId { get; set; }
        /// <summary>
        /// Sample dimensions of the component: the image size scaled by the component's factor over
        /// the frame maximum, rounded up.
        /// </summary>
        internal int ComponentWidth { get; set; }
        internal int ComponentHeight { get; set; }
        /// <summary>
        /// Blocks needed to cover the component's own samples. Single-component scans walk exactly
        /// this many blocks.
        /// </summary>
        internal int BlocksWide { get; set; }
        internal int BlocksTall { get; set; }
        /// <summary>
        /// Row length of Pixels in bytes, equal to PaddedBlocksWide times 8.
        /// </summary>
        internal int Stride { get; set; }
        internal byte[] Pixels { get; set; }
        /// <summary>
        /// Holds 64 ints per block, laid out block row by block row over the padded grid.
        /// Progressive scans keep adding bits to the same entries.
        /// </summary>
        internal int[] Coefficients { get; set; }
        /// <summary>
        /// Block grid rounded up to whole MCUs, so interleaved scans can address the padding blocks
        /// along the right and bottom edges.
        /// </summary>
        internal int PaddedBlocksWide { get; set; }
        internal int PaddedBlocksTall { get; set; }
        /// <summary>
        /// Incremented by DecodeScan for each scan that includes this component.
        /// </summary>
        internal int ScanIndex { get; set; }
    }

    private sealed partial class FrameDecoder
    {
        private int width;
        private int height;
        private bool progressive;
        private int precision;
        private readonly FrameComponent[] components;
        private readonly int adobeTransform;
        private readonly bool arithmetic;
        /// <summary>
        /// Largest sampling factors over all components. They set the MCU size and the scale for
        /// each component's dimensions.
        /// </summary>
        private readonly int maxH;
        private readonly int maxV;
        /// <summary>
        /// Number of further blocks in the current progressive AC scan that end immediately. It
        /// carries over from one block to the next within a scan.
        /// </summary>
        private int eobRun;
        /// <summary>
        /// Step of the state machine in RefineAc. 0 reads a symbol; 1 passes sixteen zero-history
        /// coefficients; 2 passes run zeros before placing a new value; 3 places that value at the
        /// next zero; 4 means the band has ended, so only existing nonzero coefficients are
        /// refined.
        /// </summary>
        private int refinementState;
        /// <summary>
        /// New coefficient waiting to be placed in state 3: 1 shifted left by al, positive or
        /// negative according to the decoded sign bit.
        /// </summary>
        private int refinementValue;
        /// <summary>
        /// Zero-history coefficients still to pass while in states 1 and 2.
        /// </summary>
        private int refinementZeroRun;
        /// <summary>
        /// Arithmetic decoders cached per table ID for the current scan. DecodeScan clears both
        /// dictionaries at every arithmetic scan, so each scan starts with fresh contexts built
        /// from the current DAC values.
        /// </summary>
        private readonly Dictionary<int, PacketHeaderDecoder> dcDecoders;
        private readonly Dictionary<int, CodeBlockDecoder> acDecoders;

        /// <summary>
        /// maxH and maxV are derived once here. The components array is kept by reference, so what
        /// the scans write into it is what BuildImage later reads.
        /// </summary>
        public FrameDecoder(int w, int h, FrameComponent[] c, int adobe, bool progressive, bool arithmetic,
            int precision = 8)
        {
            width = w;
            height = h;
            this.progressive = progressive;
            this.precision = precision;
            components = c;
            adobeTransform = adobe;
            this.arithmetic = arithmetic;
            maxH = c.Max(x => x.HorizontalSampling);
            maxV = c.Max(x => x.VerticalSampling);
            dcDecoders = new Dictionary<int, PacketHeaderDecoder>();
            acDecoders = new Dictionary<int, CodeBlockDecoder>();
        }

        /// <summary>
        /// Parses the SOS header, makes sure the buffers exist and resets each scanned component's
        /// DC state. It then picks one of four loops: arithmetic or Huffman, each single-component
        /// or interleaved. A single-component scan walks that component's own block grid. An
        /// interleaved scan walks MCUs, each holding h x v blocks per component. The bit reader or
        /// arithmetic decoder works on the full data, starting at scanEnd, the first byte after the
        /// SOS header.
        /// </summary>
        internal void DecodeScan(ReadOnlyMemory<byte> data, ReadOnlySpan<byte> header, int scanEnd,
            HuffmanTable[] dcTables, HuffmanTable[] acTables, int restartInterval,
            int[] dcLower, int[] dcUpper, int[] acKx)
        {
            var scanComps = ParseScanHeader(header, dcTables, acTables,
                out int spectralStart, out int spectralEnd, out int ah, out int al);
            // Progressive AC scans (Ss above 0) may name only one component, while DC scans may
            // interleave.
            if (spectralStart > 0 && scanComps.Count != 1)
                throw new InvalidDataException("Progressive AC scans must contain a single component.");

            // Buffers are sized on the first scan only, and later scans reuse the same
            // coefficients.
            EnsureBuffers();

            foreach (var comp in scanComps)
            {
                comp.DcPredictor = 0;
                comp.DcDifference = 0;
                comp.ScanIndex = comp.ScanIndex + 1;
            }

            if (arithmetic)
            {
                dcDecoders.Clear();
                acDecoders.Clear();
                var decoder = new ArithmeticDecoder(data, scanEnd);
                if (scanComps.Count == 1)
                {
                    DecodeArithmeticComponent(decoder, scanComps[0], restartInterval, dcLower, dcUpper, acKx,
                        spectralStart, spectralEnd, ah, al);
                    return;
                }
                // MCU grid for an interleaved scan. For example, width 100 with maxH 2 gives
                // DivCeil(100, 16) = 7 MCUs across.
                int arithmeticMcusWide = DivCeil(width, 8 * maxH);
                int arithmeticMcusTall = DivCeil(height, 8 * maxV);
                DecodeArithmeticInterleaved(decoder, scanComps, restartInterval, arithmeticMcusWide, arithmeticMcusTall,
                    dcLower, dcUpper, acKx, spectralStart, spectralEnd, ah, al);
                return;
            }

            // EOB runs and refinement state are reset here, so they never carry over from a
            // previous scan.
            eobRun = 0;
            refinementState = 0;
            refinementValue = 0;
            var reader = new BitReader(data, scanEnd);
            if (scanComps.Count == 1)
            {
                DecodeHuffmanComponent(reader, scanComps[0], dcTables, acTables, restartInterval,
                    spectralStart, spectralEnd, ah, al);
                return;
            }

            int mcusWide = DivCeil(width, 8 * maxH);
            int mcusTall = DivCeil(height, 8 * maxV);
            DecodeHuffmanInterleaved(reader, scanComps, dcTables, acTables, restartInterval, mcusWide, mcusTall,
                spectralStart, spectralEnd, ah, al);
        }

        /// <summary>
        /// Returns the cached decoder for a DC table ID, creating it with that table's lower and
        /// upper bounds on first use in the scan. Components that share a table ID therefore share
        /// its contexts.
        /// </summary>
        private PacketHeaderDecoder GetDcDecoder(int tableId, int[] dcLower, int[] dcUpper)
        {
            if (!dcDecoders.TryGetValue(tableId, out var decoder))
            {
                var d = new PacketHeaderDecoder();
                d.SetLowerBound(dcLower[tableId]);
                d.SetUpperBound(dcUpper[tableId]);
                decoder = d;
                dcDecoders[tableId] = decoder;
            }
            return decoder;
        }

        /// <summary>
        /// Applies the same per-scan caching to AC tables, configuring each new decoder with the
        /// table's Kx.
        /// </summary>
        private CodeBlockDecoder GetAcDecoder(int tableId, int[] acKx)
        {
            if (!acDecoders.TryGetValue(tableId, out var decoder))
            {
                var d = new CodeBlockDecoder();
                d.SetKx(acKx[tableId]);
                decoder = d;
                acDecoders[tableId] = decoder;
            }
            return decoder;
        }

        /// <summary>
        /// Walks MCUs in raster order. In each MCU, every scanned component contributes
        /// VerticalSampling x HorizontalSampling blocks in row order, at block coordinates scaled
        /// by its factors. With an interval of 4, restart handling runs before MCUs 4, 8, 12 and so
        /// on, never before the first.
        /// </summary>
        private void DecodeArithmeticInterleaved(ArithmeticDecoder decoder, List<FrameComponent> scanComps,
            int restartInterval, int mcusWide, int mcusTall, int[] dcLower, int[] dcUpper, int[] acKx,
            int spectralStart, int spectralEnd, int ah, int al)
        {
            int mcuCount = mcusWide * mcusTall;
            int sinceRestart = 0;
            for (int mcu = 0; mcu < mcuCount; mcu++)
            {
                if (restartInterval > 0 && sinceRestart == restartInterval)
                {
                    HandleArithmeticRestart(decoder, scanComps, dcLower, dcUpper, acKx, spectralStart, ah);
                    sinceRestart = 0;
                }
                int row = mcu / mcusWide;
                int col = mcu % mcusWide;
                foreach (var comp in scanComps)
                {
                    var dcDecoder = GetDcDecoder(comp.DcTableId, dcLower, dcUpper);
                    var acDecoder = GetAcDecoder(comp.AcTableId, acKx);
                    for (int v = 0; v < comp.VerticalSampling; v++)
                        for (int h = 0; h < comp.HorizontalSampling; h++)
                            DecodeArithmeticBlock(decoder, comp, col * comp.HorizontalSampling + h,
                                row * comp.VerticalSampling + v, dcDecoder, acDecoder,
                                spectralStart, spectralEnd, ah, al);
                }
                sinceRestart++;
            }
        }

        /// <summary>
        /// Non-interleaved scans count single blocks, not MCUs, toward the restart interval. They
        /// cover only the BlocksWide x BlocksTall blocks of real samples and leave the padding
        /// blocks untouched.
        /// </summary>
        private void DecodeArithmeticComponent(ArithmeticDecoder decoder, FrameComponent comp, int restartInterval,
            int[] dcLower, int[] dcUpper, int[] acKx, int spectralStart, int spectralEnd, int ah, int al)
        {
            var scanComps = new List<FrameComponent> { comp };
            int sinceRestart = 0;
            for (int blockY = 0; blockY < comp.BlocksTall; blockY++)
            {
                for (int blockX = 0; blockX < comp.BlocksWide; blockX++)
                {
                    if (restartInterval > 0 && sinceRestart == restartInterval)
                    {
                        HandleArithmeticRestart(decoder, scanComps, dcLower, dcUpper, acKx, spectralStart, ah);
                        sinceRestart = 0;
                    }
                    DecodeArithmeticBlock(decoder, comp, blockX, blockY,
                        GetDcDecoder(comp.DcTableId, dcLower, dcUpper), GetAcDecoder(comp.AcTableId, acKx),
                        spectralStart, spectralEnd, ah, al);
                    sinceRestart++;
                }
            }
        }

        /// <summary>
        /// Resynchronises the decoder at the marker, then resets the contexts the current scan
        /// uses. Because &amp;&amp; binds tighter than ||, DC contexts and predictors are reset for
        /// sequential frames and for first DC scans. AC contexts are reset for sequential frames
        /// and for AC scans. A DC refinement scan resets neither, since it uses only DecodeBit.
        /// </summary>
        private void HandleArithmeticRestart(ArithmeticDecoder decoder, List<FrameComponent> scanComps,
            int[] dcLower, int[] dcUpper, int[] acKx, int spectralStart, int ah)
        {
            decoder.ResyncAtMarker();
            bool resetDc = !progressive || spectralStart == 0 && ah == 0;
            bool resetAc = !progressive || spectralStart != 0;
            foreach (var comp in scanComps)
            {
                if (resetDc)
                {
                    GetDcDecoder(comp.DcTableId, dcLower, dcUpper).ResetContexts();
                    comp.DcPredictor = 0;
                    comp.DcDifference = 0;
                }
                if (resetAc)
                    GetAcDecoder(comp.AcTableId, acKx).ResetContexts();
            }
        }

        /// <summary>
        /// Locates the block's 64 coefficients in the padded grid and dispatches on the frame type.
        /// Sequential frames decode DC and then all AC passes. Progressive frames choose by Ss and
        /// Ah among a first DC scan, a DC refinement that ORs one bit in at position al, a first AC
        /// scan and an AC refinement. A position outside the padded grid means the scan geometry
        /// disagrees with the frame, so it throws.
        /// </summary>
        private void DecodeArithmeticBlock(ArithmeticDecoder decoder, FrameComponent comp, int blockX, int blockY,
            PacketHeaderDecoder dcDecoder, CodeBlockDecoder acDecoder, int spectralStart, int spectralEnd, int ah, int al)
        {
            if (blockX >= comp.PaddedBlocksWide || blockY >= comp.PaddedBlocksTall)
                throw new InvalidDataException("Block position lies outside the component.");

            // For example, block (3, 2) in a grid 14 blocks wide starts at (2 * 14 + 3) * 64 =
            // 1984.
            int offset = (blockY * comp.PaddedBlocksWide + blockX) * 64;
            Span<int> coefficients = comp.Coefficients.AsSpan(offset, 64);
            if (!progressive)
            {
                DecodeArithmeticDc(decoder, comp, coefficients, dcDecoder, 0);
                acDecoder.DecodeAllPasses(decoder, coefficients);
                return;
            }

            if (spectralStart == 0)
            {
                if (ah == 0)
                {
                    DecodeArithmeticDc(decoder, comp, coefficients, dcDecoder, al);
                    return;
                }
                if (decoder.DecodeBit() != 0)
                    coefficients[0] |= 1 << al;
                return;
            }

            if (ah == 0)
            {
                acDecoder.DecodeRange(decoder, coefficients, spectralStart, spectralEnd, al);
                return;
            }
            acDecoder.DecodeRefinementRange(decoder, coefficients, spectralStart, spectralEnd, al);
        }

        /// <summary>
        /// The component's stored context is passed by reference and saved back for the next block.
        /// The predictor is wrapped to a 16-bit signed value: 32767 plus 1 gives 0x8000, which
        /// reads back as -32768. The result is shifted left by shift, which is 0 for sequential
        /// frames and al for a progressive first DC scan.
        /// </summary>
        private static void DecodeArithmeticDc(ArithmeticDecoder decoder, FrameComponent comp,
            Span<int> coefficients, PacketHeaderDecoder dcDecoder, int shift)
        {
            int context = comp.DcDifference;
            int diff = dcDecoder.DecodeLength(decoder, ref context);
            comp.DcDifference = context;
            comp.DcPredictor = (short)((comp.DcPredictor + diff) & 0xFFFF);
            coefficients[0] = comp.DcPredictor << shift;
        }

        /// <summary>
        /// Copies an 8x8 byte block into the component plane at block (blockX, blockY), one row at
        /// a time. It stops at the plane's last row and cuts each row at the stride, so edge blocks
        /// are clipped rather than written past the plane.
        /// </summary>
        private static void CopyBlockToPixels(FrameComponent component, int blockX, int blockY, ReadOnlySpan<byte> block)
        {
            int x0 = blockX * 8;
            int y0 = blockY * 8;
            byte[] pixels = component.Pixels;
            int stride = component.Stride;
            int rows = pixels.Length / stride;
            for (int row = 0; row < 8; row++)
            {
                int y = y0 + row;
                if (y >= rows) break;
                int offset = y * stride + x0;
                int count = Math.Min(8, stride - x0);
                if (count <= 0) break;
                block.Slice(row * 8, count).CopyTo(pixels.AsSpan(offset, count));
            }
        }

        /// <summary>
        /// Brings every component plane to the full width x height through
        /// ComponentSampler.Upsample, then converts by component count. One plane is returned as
        /// grayscale unchanged. Three planes go to BuildRgb, and any other count, which ParseSOF
        /// limits to four, goes to BuildCmyk.
        /// </summary>
        internal DecodedImage BuildImage()
        {
            var planes = new byte[components.Length][];
            for (int i = 0; i < components.Length; i++)
            {
                var comp = components[i];
                planes[i] = ComponentSampler.Upsample(comp.Pixels, comp.Stride, comp.ComponentWidth,
                    comp.ComponentHeight, width, height);
            }

            switch (components.Length)
            {
                case 1:
                    return new DecodedImage(width, height, JpegColorSpace.Grayscale, planes[0]);
                case 3:
                    return BuildRgb(planes);
                default:
                    return BuildCmyk(planes);
            }
        }

        private DecodedImage BuildRgb(byte[][] planes)
        {
            var rgb = new byte[width * height * 3];
            // The planes are taken as RGB when the Adobe transform is 0, or when there is no Adobe
            // segment and the component IDs are the characters R, G and B. In every other case,
            // including Adobe transforms 1 and 2, they are converted as YCbCr.
            bool isRgb = adobeTransform == 0
                || adobeTransform < 0 && components[0].Id == 'R' && components[1].Id == 'G' && components[2].Id == 'B';
            for (int i = 0; i < width * height; i++)
            {
                if (isRgb)
                {
                    rgb[i * 3] = planes[0][i];
                    rgb[i * 3 + 1] = planes[1][i];
                    rgb[i * 3 + 2] = planes[2][i];
                }
                else
                {
                    var (r, g, b) = YCbCrToRgb(planes[0][i], planes[1][i], planes[2][i]);
                    rgb[i * 3] = r;
                    rgb[i * 3 + 1] = g;
                    rgb[i * 3 + 2] = b;
                }
            }
            return new DecodedImage(width, height, JpegColorSpace.Rgb, rgb);
        }

        /// <summary>
        /// Interleaves four planes as C, M, Y, K. The presence of any Adobe segment means stored
        /// values are inverted with 255 - v. With transform 2, the first three planes go through
        /// YCbCrToRgb and are used as C, M and Y without inversion, while K is still inverted.
        /// Without an Adobe segment, all four planes pass through unchanged.
        /// </summary>
        private DecodedImage BuildCmyk(byte[][] planes)
        {
            var cmyk = new byte[width * height * 4];
            bool inverted = adobeTransform >= 0;
            bool ycck = adobeTransform == 2;
            for (int i = 0; i < width * height; i++)
            {
                byte c, m, y;
                if (ycck)
                {
                    (c, m, y) = YCbCrToRgb(planes[0][i], planes[1][i], planes[2][i]);
                }
                else
                {
                    c = planes[0][i];
                    m = planes[1][i];
                    y = planes[2][i];
                    if (inverted)
                    {
                        c = (byte)(255 - c);
                        m = (byte)(255 - m);
                        y = (byte)(255 - y);
                    }
                }
                byte k = planes[3][i];
                if (inverted)
                    k = (byte)(255 - k);
                cmyk[i * 4] = c;
                cmyk[i * 4 + 1] = m;
                cmyk[i * 4 + 2] = y;
                cmyk[i * 4 + 3] = k;
            }
            return new DecodedImage(width, height, JpegColorSpace.Cmyk, cmyk);
        }

        /// <summary>
        /// Fixed-coefficient YCbCr to RGB conversion with chroma centred on 128. For example, Y
        /// 128, Cb 128, Cr 228 gives red 128 + 1.402 * 100 = 268.2, clamped to 255; green 128 -
        /// 71.41 = 56.59, rounded to 57; and blue 128.
        /// </summary>
        private static (byte, byte, byte) YCbCrToRgb(byte y, byte cb, byte cr)
        {
            float luma = y;
            float blue = cb - 128f;
            float red = cr - 128f;
            return (Clamp(luma + 1.402f * red),
                Clamp(luma - 0.344136f * blue - 0.714136f * red),
                Clamp(luma + 1.772f * blue));
        }

        private static byte Clamp(float value)
        {
            // MathF.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4, before the
            // value is clamped to 0-255.
            int rounded = (int)MathF.Round(value);
            return (byte)(rounded < 0 ? 0 : rounded > 255 ? 255 : rounded);
        }

        /// <summary>
        /// Reads the component count, one ID and one table-selector byte per component, then Ss, Se
        /// and the Ah/Al byte. Components are looked up by ID, and their DC and AC selectors are
        /// overwritten for this scan. Huffman tables are required only where the scan uses them: DC
        /// when Ss is 0 and AC when Se is above 0. A progressive DC-only scan (0-0) therefore needs
        /// no AC table, and arithmetic scans skip the check.
        /// </summary>
        private List<FrameComponent> ParseScanHeader(ReadOnlySpan<byte> header, HuffmanTable[] dcTables,
            HuffmanTable[] acTables, out int spectralStart, out int spectralEnd, out int ah, out int al)
        {
            if (header.Length < 1)
                throw new InvalidDataException("Invalid SOS segment.");
            byte count = header[0];
            // The count may not exceed the frame's components, and the header must hold 1 + 2 per
            // component + 3 bytes, so a three-component scan needs 10 bytes.
            if (count < 1 || count > components.Length || header.Length < 1 + count * 2 + 3)
                throw new InvalidDataException("Truncated SOS segment.");

            int selPos = 1 + count * 2;
            spectralStart = header[selPos];
            spectralEnd = header[selPos + 1];
            ah = header[selPos + 2] >> 4;
            al = header[selPos + 2] & 0xF;
            // For example, Ss 1, Se 5 and a byte of 0x21 give Ah 2 and Al 1. Ah or Al above 13 is
            // rejected.
            if (spectralStart > 63 || spectralEnd > 63 || spectralStart > spectralEnd || ah > 13 || al > 13)
                throw new InvalidDataException($"Invalid spectral selection/successive approximation ({spectralStart}-{spectralEnd} {ah}/{al}).");

            bool isDcScan = spectralStart == 0;
            bool isAcScan = spectralEnd > 0;

            var scanComps = new List<FrameComponent>(count);
            for (int i = 0; i < count; i++)
            {
                byte id = header[1 + i * 2];
                byte tbl = header[2 + i * 2];
                var component = Array.Find(components, c => c.Id == id)
                    ?? throw new InvalidDataException($"SOS references unknown component {id}.");
                component.DcTableId = tbl >> 4;
                component.AcTableId = tbl & 0xF;
                if (component.DcTableId > 3 || component.AcTableId > 3)
                    throw new InvalidDataException("Invalid Huffman table selector.");
                if (!arithmetic)
                {
                    if (isDcScan && dcTables[component.DcTableId] is null
                        || isAcScan && acTables[component.AcTableId] is null)
                        throw new InvalidDataException($"Huffman table {component.DcTableId}/{component.AcTableId} was not defined.");
                }
                scanComps.Add(component);
            }
            return scanComps;
        }

        /// <summary>
        /// Sizes each component once, skipping any whose Pixels array is already non-empty.
        /// Example: a 100x50 image with maxima 2x2. A 2x2 luma component gets 100x50 samples, 13x7
        /// blocks, a padded grid of 14x8 (7x4 MCUs times 2) and a stride of 112. A 1x1 chroma
        /// component gets 50x25 samples, 7x4 blocks and a padded grid of 7x4. Array sizes are
        /// multiplied as long.
        /// </summary>
        private void EnsureBuffers()
        {
            foreach (var comp in components)
            {
                if (comp.Pixels.Length != 0) continue;
                comp.ComponentWidth = DivCeil(width * comp.HorizontalSampling, maxH);
                comp.ComponentHeight = DivCeil(height * comp.VerticalSampling, maxV);
                comp.BlocksWide = DivCeil(comp.ComponentWidth, 8);
                comp.BlocksTall = DivCeil(comp.ComponentHeight, 8);
                comp.PaddedBlocksWide = DivCeil(width, 8 * maxH) * comp.HorizontalSampling;
                comp.PaddedBlocksTall = DivCeil(height, 8 * maxV) * comp.VerticalSampling;
                comp.Stride = comp.PaddedBlocksWide * 8;
                comp.Pixels = new byte[(long)comp.Stride * comp.PaddedBlocksTall * 8];
                comp.Coefficients = new int[(long)comp.PaddedBlocksWide * comp.PaddedBlocksTall * 64];
            }
        }

        /// <summary>
        /// Follows the same MCU walk as the arithmetic interleaved path, with restart handling
        /// before every restartInterval-th MCU.
        /// </summary>
        private void DecodeHuffmanInterleaved(BitReader reader, List<FrameComponent> scanComps,
            HuffmanTable[] dcTables, HuffmanTable[] acTables, int restartInterval, int mcusWide, int mcusTall,
            int spectralStart, int spectralEnd, int ah, int al)
        {
            int mcuCount = mcusWide * mcusTall;
            int sinceRestart = 0;
            for (int mcu = 0; mcu < mcuCount; mcu++)
            {
                if (restartInterval > 0 && sinceRestart == restartInterval)
                {
                    HandleHuffmanRestart(reader, scanComps);
                    sinceRestart = 0;
                }
                int row = mcu / mcusWide;
                int col = mcu % mcusWide;
                foreach (var comp in scanComps)
                {
                    for (int v = 0; v < comp.VerticalSampling; v++)
                        for (int h = 0; h < comp.HorizontalSampling; h++)
                            DecodeHuffmanBlock(reader, comp, col * comp.HorizontalSampling + h,
                                row * comp.VerticalSampling + v, dcTables, acTables,
                                spectralStart, spectralEnd, ah, al);
                }
                sinceRestart++;
            }
        }

        /// <summary>
        /// Walks only the component's real blocks and counts single blocks toward the restart
        /// interval, like the arithmetic single-component loop.
        /// </summary>
        private void DecodeHuffmanComponent(BitReader reader, FrameComponent comp, HuffmanTable[] dcTables,
            HuffmanTable[] acTables, int restartInterval, int spectralStart, int spectralEnd, int ah, int al)
        {
            var scanComps = new List<FrameComponent> { comp };
            int sinceRestart = 0;
            for (int blockY = 0; blockY < comp.BlocksTall; blockY++)
            {
                for (int blockX = 0; blockX < comp.BlocksWide; blockX++)
                {
                    if (restartInterval > 0 && sinceRestart == restartInterval)
                    {
                        HandleHuffmanRestart(reader, scanComps);
                        sinceRestart = 0;
                    }
                    DecodeHuffmanBlock(reader, comp, blockX, blockY, dcTables, acTables,
                        spectralStart, spectralEnd, ah, al);
                    sinceRestart++;
                }
            }
        }

        /// <summary>
        /// Discards leftover bits and steps over the RST marker. It then clears the DC predictors,
        /// the EOB run and the refinement state, so decoding after the marker starts from the same
        /// state as at scan start.
        /// </summary>
        private void HandleHuffmanRestart(BitReader reader, List<FrameComponent> scanComps)
        {
            reader.ResetBitBuffer();
            reader.SkipRestartMarker();
            foreach (var comp in scanComps)
                comp.DcPredictor = 0;
            eobRun = 0;
            refinementState = 0;
        }

        /// <summary>
        /// Dispatches the same way as DecodeArithmeticBlock: sequential blocks are decoded whole,
        /// and progressive ones are routed by Ss and Ah.
        /// </summary>
        private void DecodeHuffmanBlock(BitReader reader, FrameComponent comp, int blockX, int blockY,
            HuffmanTable[] dcTables, HuffmanTable[] acTables, int spectralStart, int spectralEnd, int ah, int al)
        {
            if (blockX >= comp.PaddedBlocksWide || blockY >= comp.PaddedBlocksTall)
                throw new InvalidDataException("Block position lies outside the component.");

            int offset = (blockY * comp.PaddedBlocksWide + blockX) * 64;
            Span<int> coefficients = comp.Coefficients.AsSpan(offset, 64);
            if (!progressive)
            {
                DecodeBaselineBlock(reader, comp, coefficients, dcTables, acTables);
                return;
            }

            if (spectralStart == 0)
            {
                if (ah == 0)
                {
                    DecodeDcFirst(reader, comp, coefficients, dcTables, al);
                    return;
                }
                RefineDc(reader, coefficients, al);
                return;
            }

            if (ah == 0)
            {
                DecodeAcFirst(reader, coefficients, acTables[comp.AcTableId], spectralStart, spectralEnd, al);
                return;
            }
            RefineAc(reader, coefficients, acTables[comp.AcTableId], spectralStart, spectralEnd, al);
        }

        /// <summary>
        /// The DC symbol gives a bit count, and that many bits, sign-extended by
        /// BitReader.SignExtend, form the difference added to the predictor. Each AC symbol holds a
        /// zero run in the high nibble and a bit count in the low nibble. 0x00 ends the block and
        /// 0xF0 skips sixteen positions. For example, 0x23 skips two positions, then reads three
        /// bits into the next one. Skipped positions are not written.
        /// </summary>
        private static void DecodeBaselineBlock(BitReader reader, FrameComponent comp, Span<int> coefficients,
            HuffmanTable[] dcTables, HuffmanTable[] acTables)
        {
            var dcTable = dcTables[comp.DcTableId];
            var acTable = acTables[comp.AcTableId];
            byte size = dcTable.DecodeSymbol(reader);
            if (size > 15)
                throw new InvalidDataException($"Invalid DC coefficient size ({size}).");
            comp.DcPredictor = comp.DcPredictor + BitReader.SignExtend(reader.ReadBits(size), size);
            coefficients[0] = comp.DcPredictor;

            int k = 1;
            while (k < 64)
            {
                byte symbol = acTable.DecodeSymbol(reader);
                int bits = symbol & 15;
                int run = symbol >> 4;
                if (bits == 0)
                {
                    if (run != 15) break;
                    k += 16;
                }
                else
                {
                    k += run;
                    // A run that lands past position 63 is treated as corrupt data.
                    if (k > 63)
                        throw new InvalidDataException("AC coefficient index out of range.");
                    coefficients[k] = BitReader.SignExtend(reader.ReadBits(bits), bits);
                    k++;
                }
            }
        }

        /// <summary>
        /// Works like the baseline DC step, but the accumulated value is stored shifted by al. With
        /// al 1, a predictor of 5 stores 10, and a later refinement scan with al 0 that reads bit 1
        /// makes it 11.
        /// </summary>
        private static void DecodeDcFirst(BitReader reader, FrameComponent comp, Span<int> coefficients,
            HuffmanTable[] dcTables, int al)
        {
            byte size = dcTables[comp.DcTableId].DecodeSymbol(reader);
            if (size > 15)
                throw new InvalidDataException($"Invalid DC coefficient size ({size}).");
            comp.DcPredictor = comp.DcPredictor + BitReader.SignExtend(reader.ReadBits(size), size);
            coefficients[0] = comp.DcPredictor << al;
        }

        private static void RefineDc(BitReader reader, Span<int> coefficients, int al)
        {
            if (reader.ReadBit() != 0)
                coefficients[0] |= 1 << al;
        }

        /// <summary>
        /// While an EOB run is pending, this block's band is left untouched. Otherwise symbols
        /// place sign-extended values, shifted by al, within Ss..Se. A symbol with size 0 and run r
        /// below 15 ends the block and sets eobRun to 2^r - 1 plus r extra bits. Example: r 2 with
        /// extra bits 3 gives eobRun 6, so this block and the next six end at once.
        /// </summary>
        private void DecodeAcFirst(BitReader reader, Span<int> coefficients, HuffmanTable table,
            int spectralStart, int spectralEnd, int al)
        {
            if (eobRun > 0)
            {
                eobRun--;
                return;
            }

            int k = spectralStart;
            while (k <= spectralEnd)
            {
                byte symbol = table.DecodeSymbol(reader);
                int bits = symbol & 15;
                int run = symbol >> 4;
                if (bits == 0)
                {
                    if (run < 15)
                    {
                        eobRun = (1 << run) - 1;
                        if (run > 0)
                            eobRun += reader.ReadBits(run);
                        return;
                    }
                    k += 16;
                }
                else
                {
                    k += run;
                    if (k > spectralEnd)
                        throw new InvalidDataException("AC coefficient index exceeds the spectral selection.");
                    coefficients[k] = BitReader.SignExtend(reader.ReadBits(bits), bits) << al;
                    k++;
                }
            }
        }

        /// <summary>
        /// Walks Ss..Se once per block. Every coefficient that is already nonzero gets a correction
        /// bit through RefineCoefficient as the walk passes it. Zero coefficients count against the
        /// pending run, and a new value goes into the first zero after the run. Reading a symbol
        /// does not advance k, so the symbol applies from the current position. State lives in
        /// fields, and only state 4 is cleared at the end of the band.
        /// </summary>
        private void RefineAc(BitReader reader, Span<int> coefficients, HuffmanTable table,
            int spectralStart, int spectralEnd, int al)
        {
            int positive = 1 << al;
            int negative = -1 << al;
            int k = spectralStart;

            // A pending EOB run uses up this block: no symbol is read, but its nonzero
            // coefficients are still refined.
            if (refinementState == 0 && eobRun > 0)
            {
                eobRun--;
                refinementState = 4;
            }

            while (k <= spectralEnd)
            {
                if (refinementState == 0)
                {
                    byte symbol = table.DecodeSymbol(reader);
                    int bits = symbol & 15;
                    int run = symbol >> 4;
                    if (bits == 0)
                    {
                        if (run < 15)
                        {
                            eobRun = (1 << run) - 1;
                            if (run > 0)
                                eobRun += reader.ReadBits(run);
                            refinementState = 4;
                        }
                        else
                        {
                            // A ZRL symbol passes sixteen zero coefficients without placing a
                            // value.
                            refinementZeroRun = 16;
                            refinementState = 1;
                        }
                    }
                    else
                    {
                        if (bits != 1)
                            throw new InvalidDataException("Invalid AC refinement coefficient size.");
                        refinementValue = reader.ReadBit() != 0 ? positive : negative;
                        refinementZeroRun = run;
                        // Run 0 places the new value at the very next zero coefficient (state 3);
                        // otherwise that many zeros are passed first (state 2). For example,
                        // symbol 0x21 with sign bit 1 skips two zero coefficients, then writes +1
                        // << al at the third.
                        refinementState = run != 0 ? 2 : 3;
                    }
                    continue;
                }

                switch (refinementState)
                {
                    case 1:
                    case 2:
                        if (coefficients[k] != 0)
                        {
                            RefineCoefficient(reader, coefficients, k, positive);
                        }
                        else
                        {
                            refinementZeroRun--;
                            if (refinementZeroRun == 0)
                                refinementState = refinementState == 2 ? 3 : 0;
                        }
                        break;
                    case 3:
                        if (coefficients[k] != 0)
                        {
                            RefineCoefficient(reader, coefficients, k, positive);
                        }
                        else
                        {
                            coefficients[k] = refinementValue;
                            refinementState = 0;
                        }
                        break;
                    default:
                        if (coefficients[k] != 0)
                            RefineCoefficient(reader, coefficients, k, positive);
                        break;
                }
                k++;
            }

            // The end of the band clears state 4, so the next block starts by checking eobRun.
            if (refinementState == 4)
                refinementState = 0;
        }

        /// <summary>
        /// A correction bit of 1 moves the value away from zero by bit, unless that bit is already
        /// set. With bit 2, -4 becomes -6 and 4 becomes 6, while 6 stays as it is.
        /// </summary>
        private static void RefineCoefficient(BitReader reader, Span<int> coefficients, int index, int bit)
        {
            if (reader.ReadBit() == 0)
                return;
            if ((coefficients[index] & bit) == 0)
                coefficients[index] += coefficients[index] >= 0 ? bit : -bit;
        }

        /// <summary>
        /// Rounds up for positive inputs: DivCeil(100, 16) = 7, DivCeil(96, 16) = 6.
        /// </summary>
        private static int DivCeil(int value, int divisor) => (value + divisor - 1) / divisor;
    }
}
