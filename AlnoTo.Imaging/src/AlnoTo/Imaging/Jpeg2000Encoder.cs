/*
 * Turns an RgbaImage into a JPEG-2000 codestream and, through EncodeJp2, wraps it in JP2 boxes.
 * Encode first checks every option, then cuts the image into tiles. For each component it shifts
 * the samples, may apply a colour transform, and runs either an integer 5/3 wavelet or a floating
 * 9/7 wavelet followed by per-band quantization. It then splits every band into code-blocks and
 * entropy-codes them. The passes of each block are spread over quality layers, either evenly or,
 * when a byte target is set, by repeated selection and re-encoding until the written codestream
 * fits. WritePackets builds the packets of each tile and keeps tag-tree and length state per
 * precinct from one layer to the next.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AlnoTo.Imaging;

/// <summary>A progression order of a JPEG-2000 codestream.</summary>
public enum Jpeg2000ProgressionOrder {
    /// <summary>Layer-resolution-component-position progression (LRCP).</summary>
    Lrcp,

    /// <summary>Resolution-layer-component-position progression (RLCP).</summary>
    Rlcp,

    /// <summary>Resolution-position-component-layer progression (RPCL).</summary>
    Rpcl,

    /// <summary>Position-component-resolution-layer progression (PCRL).</summary>
    Pcrl,

    /// <summary>Component-position-resolution-layer progression (CPRL).</summary>
    Cprl
}

/// <summary>Options of the <see cref="Jpeg2000Encoder"/>.</summary>
/// <param name="DecompositionLevels">Number of wavelet decomposition levels (default <c>1</c>).</param>
/// <param name="CodeBlockWidth">Code-block width of the Tier-1 coder (power of two in <c>4..64</c>, default <c>64</c>).</param>
/// <param name="CodeBlockHeight">Code-block height of the Tier-1 coder (power of two in <c>4..64</c>, default <c>64</c>).</param>
/// <param name="UseMct">A flag indicating the use of the multi-component transform (RGB decorrelation).</param>
/// <param name="TileWidth">Tile width in pixels (<c>0</c> = single tile).</param>
/// <param name="TileHeight">Tile height in pixels (<c>0</c> = single tile).</param>
/// <param name="Lossy">A flag indicating the lossy irreversible 9/7 wavelet.</param>
/// <param name="Quality">Quality <c>1</c> (smallest) to <c>100</c> (highest) for the lossy path (default <c>80</c>).</param>
/// <param name="TargetBytes">Target size of the codestream in bytes (<c>0</c> = no rate control).</param>
/// <param name="Alpha">A flag indicating an alpha component in the RGBA data.</param>
/// <param name="TilePartsPerTile">Number of tile-parts per tile (evenly distributed over the packets).</param>
/// <param name="Layers">Number of quality layers (with rate control spreading the target size).</param>
/// <param name="PrecinctSize">Uniform precinct size of all resolutions (<c>0</c> = one precinct per band).</param>
/// <param name="Grayscale">A flag indicating the one-component grayscale path.</param>
/// <param name="CompressionRatio">Target compression ratio (mutually exclusive with <paramref name="TargetBytes"/>; <c>0</c> = off).</param>
/// <param name="BitDepth">Sample bit depth of the codestream (<c>1</c> to <c>8</c>).</param>
/// <param name="Progression">Progression order of the packet sequence.</param>
/// <param name="PrecinctSizes">Per-resolution precinct sizes (<see langword="null"/> = uniform).</param>
public record Jpeg2000EncodeOptions(
    int DecompositionLevels = 1,
    int CodeBlockWidth = 64,
    int CodeBlockHeight = 64,
    bool UseMct = false,
    int TileWidth = 0,
    int TileHeight = 0,
    bool Lossy = false,
    int Quality = 80,
    int TargetBytes = 0,
    double CompressionRatio = 0.0,
    bool Alpha = false,
    int TilePartsPerTile = 1,
    int Layers = 1,
    int PrecinctSize = 0,
    bool Grayscale = false,
    Jpeg2000ProgressionOrder Progression = Jpeg2000ProgressionOrder.Lrcp,
    int BitDepth = 8,
    IReadOnlyList<int>? PrecinctSizes = null);

/// <summary>Encoder of JPEG-2000 codestreams and JP2 files.</summary>
public static class Jpeg2000Encoder {
    /// <summary>
    /// Upper limit for DecompositionLevels; with tiling, CheckTileSize then demands tile sides that
    /// are multiples of 2^levels, which is up to 256.
    /// </summary>
    private const int MaxDecompositionLevels = 8;
    /// <summary>
    /// Samples are read from RGBA bytes, so at most 8 bits are coded; at 8 bits ScaleSample passes
    /// each byte through unchanged.
    /// </summary>
    private const int MaxBitDepth = 8;

    /// <summary>
    /// Encodes an <see cref="RgbaImage"/> as a JP2 file (signature, file type and header boxes
    /// followed by the codestream box).
    /// </summary>
    /// <param name="image">The image.</param>
    /// <param name="options">Encoder options (<see langword="null"/> for the defaults).</param>
    /// <param name="container">Container options (<see langword="null"/> for no resolution and no ICC profile).</param>
    /// <returns>The JP2 file bytes.</returns>
    public static byte[] EncodeJp2(RgbaImage image, Jpeg2000EncodeOptions? options = null,
        Jpeg2000ContainerOptions? container = null) {
        ArgumentNullException.ThrowIfNull(image);
        // A null record means the record defaults: one decomposition level, 64×64 code-blocks, one
        // tile, the reversible path, one layer and no rate control.
        Jpeg2000EncodeOptions opt = options ?? new Jpeg2000EncodeOptions();
        Jpeg2000ContainerOptions containerOptions = container ?? new Jpeg2000ContainerOptions();
        int channels = opt.Grayscale ? 1 : 3;
        // Either 1 or 3 colour components plus one for alpha, computed the same way as in Encode
        // so the header boxes agree with the codestream's SIZ segment.
        int comps = channels + (opt.Alpha ? 1 : 0);
        var file = new MemoryStream();
        // The first box carries the fixed four-byte body given here; boxes are appended in order,
        // so file.Length later gives the exact header size that rate control subtracts.
        WriteBox(file, Resources.Messages.KO(), new byte[] { 13, 10, 135, 10 });
        var fileType = new MemoryStream();
        // File type body: the brand, a zero minor version, then the same four characters again as
        // the only compatibility entry.
        fileType.Write("jp2 "u8);
        WriteU32(fileType, 0u);
        fileType.Write("jp2 "u8);
        WriteBox(file, Resources.Messages.Ko(), fileType.ToArray());
        var imageHeader = new MemoryStream();
        // Image header body: height before width, component count, bit depth minus one,
        // compression type 7 and two zero flag bytes.
        WriteU32(imageHeader, (uint) image.Height);
        WriteU32(imageHeader, (uint) image.Width);
        WriteU16(imageHeader, (ushort) comps);
        imageHeader.WriteByte((byte) (opt.BitDepth - 1));
        imageHeader.WriteByte(7);
        imageHeader.WriteByte(0);
        imageHeader.WriteByte(0);
        var colour = new MemoryStream();
        // A non-empty ICC profile switches the colour specification to method 2 followed by the
        // profile bytes; otherwise method 1 is used with an enumerated colour space code, 17 for
        // grayscale and 16 for colour.
        if (!containerOptions.IccProfile.IsEmpty) {
            colour.WriteByte(2);
            colour.WriteByte(0);
            colour.WriteByte(0);
            colour.Write(containerOptions.IccProfile.Span);
        } else {
            colour.WriteByte(1);
            colour.WriteByte(0);
            colour.WriteByte(0);
            WriteU32(colour, (uint) (opt.Grayscale ? 17 : 16));
        }
        // The header superbox is assembled in its own stream because its length prefix can only be
        // written once all child boxes are known.
        var header = new MemoryStream();
        WriteBox(header, Resources.Messages.KP(), imageHeader.ToArray());
        WriteBox(header, Resources.Messages.Kp(), colour.ToArray());
        // Each channel definition entry is the component index, a type (1 for the extra opacity
        // component, 0 for colour) and an association (colour n maps to n + 1, alpha to 0). For
        // RGBA the entries are (0,0,1), (1,0,2), (2,0,3) and (3,1,0).
        if (opt.Alpha) {
            var definitions = new MemoryStream();
            WriteU16(definitions, (ushort) comps);
            for (int component = 0; component < comps; component++) {
                bool isAlpha = component >= channels;
                WriteU16(definitions, (ushort) component);
                WriteU16(definitions, (ushort) (isAlpha ? 1 : 0));
                WriteU16(definitions, (ushort) (isAlpha ? 0 : component + 1));
            }
            WriteBox(header, Resources.Messages.KQ(), definitions.ToArray());
        }
        // Resolution is written only when both directions are positive. Each direction is a
        // numerator over denominator 1 times a power of ten from ResolutionFraction, with the
        // vertical value written first.
        if (containerOptions.HorizontalResolutionPerMetre > 0.0 && containerOptions.VerticalResolutionPerMetre > 0.0) {
            var resolution = new MemoryStream();
            (ushort vertical, int verticalExponent) = ResolutionFraction(containerOptions.VerticalResolutionPerMetre);
            (ushort horizontal, int horizontalExponent) = ResolutionFraction(containerOptions.HorizontalResolutionPerMetre);
            WriteU16(resolution, vertical);
            WriteU16(resolution, (ushort) 1);
            WriteU16(resolution, horizontal);
            WriteU16(resolution, (ushort) 1);
            resolution.WriteByte((byte) verticalExponent);
            resolution.WriteByte((byte) horizontalExponent);
            var resolutionBox = new MemoryStream();
            // The resolution data goes into an inner box, which is itself wrapped in an outer box
            // before it joins the header superbox.
            WriteBox(resolutionBox, Resources.Messages.Kq(), resolution.ToArray());
            WriteBox(header, Resources.Messages.KR(), resolutionBox.ToArray());
        }
        WriteBox(file, Resources.Messages.Kr(), header.ToArray());
        Jpeg2000EncodeOptions codestreamOptions = opt;
        // The target covers the whole file. A ratio is first turned into bytes, for example
        // 100×100 RGB at ratio 10 gives 30000 / 10 = 3000; then the header size plus the 8-byte
        // codestream box header is subtracted. The ratio is cleared so that Encode does not derive
        // a second target from it.
        if (opt.TargetBytes > 0 || opt.CompressionRatio >= 1.0) {
            int containerBytes = (int) file.Length + 8;
            int totalTarget = opt.TargetBytes > 0 ? opt.TargetBytes
                : Math.Max(1, (int) ((double) image.Width * image.Height * comps / opt.CompressionRatio));
            // At least 1 byte is kept even when the header alone exceeds the target, because
            // Encode treats 0 as no rate control.
            codestreamOptions = opt with {
                TargetBytes = Math.Max(1, totalTarget - containerBytes),
                CompressionRatio = 0.0
            };
        }
        WriteBox(file, Resources.Messages.KS(), Encode(image, codestreamOptions));
        return file.ToArray();
    }

    /// <summary>Splits a resolution into a 16-bit numerator and a decimal exponent.</summary>
    private static (ushort Numerator, int Exponent) ResolutionFraction(double value) {
        // Divides by ten until the value fits in 16 bits, with the exponent capped at 127.
        // Example: 100000 becomes 10000 with exponent 1, while 2834.6 keeps exponent 0 and rounds
        // to 2835.
        int exponent = 0;
        for (; value > 65535.0 && exponent < 127; value /= 10.0, exponent++) {
        }
        // The clamp keeps the numerator in 16 bits when the loop stops at exponent 127 with a
        // value still too large.
        return ((ushort) Math.Clamp(Math.Round(value), 0.0, 65535.0), exponent);
    }

    /// <summary>Writes a box with its length and four-character type.</summary>
    private static void WriteBox(Stream stream, string type, ReadOnlySpan<byte> inhalt) {
        // The big-endian length counts the 8-byte length and type header plus the body. Only the
        // first four characters of type are used, each cast to its low byte, so type needs at
        // least four characters.
        WriteU32(stream, (uint) (8 + inhalt.Length));
        for (int i = 0; i < 4; i++) {
            stream.WriteByte((byte) type[i]);
        }
        stream.Write(inhalt);
    }

    /// <summary>
    /// Big-endian 32-bit write used for box fields.
    /// </summary>
    private static void WriteU32(Stream stream, uint value) {
        stream.WriteByte((byte) (value >> 24));
        stream.WriteByte((byte) (value >> 16));
        stream.WriteByte((byte) (value >> 8));
        stream.WriteByte((byte) value);
    }

    /// <summary>
    /// Big-endian 16-bit write used for box fields.
    /// </summary>
    private static void WriteU16(Stream stream, ushort value) {
        stream.WriteByte((byte) (value >> 8));
        stream.WriteByte((byte) value);
    }

    /// <summary>
    /// Encodes an <see cref="RgbaImage"/> as a JPEG-2000 codestream (marker segments
    /// <c>SOC,SIZ,COD,QCD,SOT,SOD,EOC</c>).
    /// </summary>
    /// <param name="image">The image (<see cref="RgbaImage.Width"/> and <see cref="RgbaImage.Height"/> &gt; 0).</param>
    /// <param name="options">Encoder options (<see langword="null"/> for single-tile reversible lossless 5/3).</param>
    /// <returns>The JPEG-2000 file bytes.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">An option is out of range.</exception>
    public static byte[] Encode(RgbaImage image, Jpeg2000EncodeOptions? options = null) {
        ArgumentNullException.ThrowIfNull(image);
        Jpeg2000EncodeOptions opt = options ?? new Jpeg2000EncodeOptions();
        // Every option is checked before any pixel work, so a bad record throws
        // ArgumentOutOfRangeException naming options before anything is encoded.
        if (opt.DecompositionLevels < 0 || opt.DecompositionLevels > MaxDecompositionLevels) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.DecompositionLevels,
                $"{nameof(opt.DecompositionLevels)} must be in 0..{MaxDecompositionLevels}.");
        }
        if (opt.Quality is < 1 or > 100) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.Quality,
                $"{nameof(opt.Quality)} must be in 1..100.");
        }
        if (opt.TargetBytes < 0) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.TargetBytes,
                $"{nameof(opt.TargetBytes)} must not be negative.");
        }
        // Zero turns ratio mode off; any other value below 1, negatives included, is rejected.
        if (opt.CompressionRatio != 0.0 && opt.CompressionRatio < 1.0) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.CompressionRatio,
                $"{nameof(opt.CompressionRatio)} must be 0 (off) or ≥ 1 (× uncompressed size).");
        }
        // A uniform precinct size is 0 or a power of two from 8 to 32768; x & (x − 1) is zero only
        // for powers of two.
        if (opt.PrecinctSize != 0 && (opt.PrecinctSize is < 8 or > 32768
            || (opt.PrecinctSize & (opt.PrecinctSize - 1)) != 0)) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.PrecinctSize,
                $"{nameof(opt.PrecinctSize)} must be 0 or a power of two in 8..32768.");
        }
        if (opt.Layers is < 1 or > 64) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.Layers,
                $"{nameof(opt.Layers)} must be in 1..64.");
        }
        if (opt.BitDepth < 1 || opt.BitDepth > MaxBitDepth) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.BitDepth,
                $"{nameof(opt.BitDepth)} must be in 1..{MaxBitDepth} (8 = byte samples, e.g. HEIC/HEIF-destined images).");
        }
        if (!Enum.IsDefined(opt.Progression)) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.Progression,
                $"Unknown {nameof(opt.Progression)}.");
        }
        // The colour transform works on three colour components, which a grayscale image does not
        // have.
        if (opt.UseMct && opt.Grayscale) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.UseMct,
                $"{nameof(opt.UseMct)} is not applicable to a grayscale image.");
        }
        if (opt.TilePartsPerTile < 1) {
            throw new ArgumentOutOfRangeException(nameof(options), opt.TilePartsPerTile,
                $"{nameof(opt.TilePartsPerTile)} must be ≥ 1.");
        }
        // Both sides are kept as nominal sizes; the size actually used in each band is derived
        // from them later.
        int cbW = CheckCodeBlock(opt.CodeBlockWidth, nameof(options));
        int cbH = CheckCodeBlock(opt.CodeBlockHeight, nameof(options));

        int w = image.Width;
        int h = image.Height;
        int levels = opt.DecompositionLevels;
        int channels = opt.Grayscale ? 1 : 3;
        int comps = channels + (opt.Alpha ? 1 : 0);
        // A tile size of 0 makes the whole image one tile along that axis.
        int tileW = opt.TileWidth > 0 ? opt.TileWidth : w;
        int tileH = opt.TileHeight > 0 ? opt.TileHeight : h;
        CheckTileSize(opt.TileWidth, levels, nameof(options));
        CheckTileSize(opt.TileHeight, levels, nameof(options));
        // Ceiling division for the tile grid. Width 1000 with 256-wide tiles gives 999 / 256 + 1 =
        // 4 tiles, the last one 1000 − 768 = 232 wide. This needs w and h above zero.
        int numTilesX = (w - 1) / tileW + 1;
        int numTilesY = (h - 1) / tileH + 1;
        // An explicit TargetBytes wins over CompressionRatio.
        int target = opt.TargetBytes;
        if (target == 0 && opt.CompressionRatio >= 1.0) {
            // Ratio mode: target the given ratio of the uncompressed pixel size
            // (all components, 1:1 sampling).
            double uncompressed = (double) w * h * comps;
            target = Math.Max(1, (int) (uncompressed / opt.CompressionRatio));
        }
        bool rateControl = target > 0;
        // One precinct exponent per resolution, index 0 being the lowest; without precinct options
        // every entry is 15.
        int[] precExp = SpreadPrecinctSizes(opt, levels, nameof(options));
        // Alignment is only checked when precincts were set; resolution r lies levels − r halvings
        // below full size.
        for (int resolution = 0; resolution <= levels; resolution++) {
            CheckPrecinctSizes((opt.PrecinctSizes is null && opt.PrecinctSize == 0) ? 0
                : (1 << precExp[resolution]), tileW, tileH, w, h, levels - resolution);
        }
        var bandGroups = new List<BandGroup>();
        int maxMagBits = 0;
        // Tiles are processed in raster order, and the position of a tile in bandGroups becomes
        // the tile index written to SOT.
        for (int ty = 0; ty < numTilesY; ty++) {
            for (int tx = 0; tx < numTilesX; tx++) {
                int tileX0 = tx * tileW;
                int tileY0 = ty * tileH;
                int tileWidth = Math.Min(tileW, w - tileX0);
                int tileHeight = Math.Min(tileH, h - tileY0);
                // Band layout depends on the tile's own size, so edge tiles can have smaller bands
                // than interior ones.
                IReadOnlyList<Jpeg2000Band> bands = Jpeg2000Geometry.Subbands(tileWidth, tileHeight, levels);
                var codeBlocksPerComponent = new List<CodeBlock>[comps];
                // Level shift: after scaling to the bit depth, half the range is subtracted so the
                // samples centre on zero. At 8 bits the byte 200 becomes 72; at 4 bits it scales
                // to round(200 × 15 / 255) = 12 and then becomes 4.
                int oneSample = 1 << (opt.BitDepth - 1);
                int mask = (1 << opt.BitDepth) - 1;
                // Only one of the two sample arrays is allocated, chosen by Lossy; the
                // null-forgiving accesses below rely on that.
                int[][]? integer = opt.Lossy ? null : new int[comps][];
                double[][]? floating = opt.Lossy ? new double[comps][] : null;
                for (int color = 0; color < comps; color++) {
                    int source = SourceComponent(color);
                    if (opt.Lossy) {
                        var pixels = new double[tileWidth * tileHeight];
                        for (int y = 0; y < tileHeight; y++) {
                            for (int x = 0; x < tileWidth; x++) {
                                // Pixels are interleaved RGBA at four bytes each, and the row
                                // stride is the full image width, not the tile width.
                                int p = ((tileY0 + y) * w + tileX0 + x) * 4 + source;
                                pixels[y * tileWidth + x] = ScaleSample(image.Pixels[p], mask) - oneSample;
                            }
                        }
                        floating![color] = pixels;
                    } else {
                        var pixels = new int[tileWidth * tileHeight];
                        for (int y = 0; y < tileHeight; y++) {
                            for (int x = 0; x < tileWidth; x++) {
                                int p = ((tileY0 + y) * w + tileX0 + x) * 4 + source;
                                pixels[y * tileWidth + x] = ScaleSample(image.Pixels[p], mask) - oneSample;
                            }
                        }
                        integer![color] = pixels;
                    }
                }
                // Only components 0 to 2 are transformed, so an alpha component is left untouched;
                // validation ensures that three colour components exist here.
                if (opt.UseMct) {
                    if (opt.Lossy) {
                        ForwardIct(floating![0], floating![1], floating![2]);
                    } else {
                        ForwardRct(integer![0], integer![1], integer![2]);
                    }
                }
                for (int color = 0; color < comps; color++) {
                    int[] data;
                    if (opt.Lossy) {
                        double[] floats = floating![color];
                        // The lossy path transforms in floating point, then writes quantized
                        // integers into a fresh array with the same layout as the tile.
                        Jpeg2000Dwt.Forward97(floats, tileWidth, tileHeight, levels);
                        data = new int[tileWidth * tileHeight];
                        QuantizeBands(floats, data, tileWidth, bands, opt.Quality, opt.BitDepth);
                    } else {
                        data = integer![color];
                        // The lossless path transforms the level-shifted integers in place, so the
                        // sample array itself becomes the coefficient array.
                        Jpeg2000Dwt.Forward(data, tileWidth, tileHeight, levels);
                    }
                    codeBlocksPerComponent[color] = new List<CodeBlock>();
                    // Each band is gridded into code-blocks from its top-left corner, and edge
                    // blocks are cut short. A 100-wide band with 64-wide blocks gives 2 columns,
                    // the second one 36 wide.
                    foreach (Jpeg2000Band band in bands) {
                        int exponent = precExp[band.Resolution];
                        // The nominal size goes through Jpeg2000Precincts.CodeBlockSize with the
                        // resolution and its precinct exponent. WritePackets makes the same call,
                        // so the block grid and the precinct grouping agree.
                        int cbWidth = Jpeg2000Precincts.CodeBlockSize(cbW, band.Resolution, exponent);
                        int cbHeight = Jpeg2000Precincts.CodeBlockSize(cbH, band.Resolution, exponent);
                        int gridY = Ceil(band.Height, cbHeight);
                        int gridX = Ceil(band.Width, cbWidth);
                        for (int by = 0; by < gridY; by++) {
                            for (int bx = 0; bx < gridX; bx++) {
                                int left = bx * cbWidth;
                                int top = by * cbHeight;
                                int blockW = Math.Min(cbWidth, band.Width - left);
                                int blockH = Math.Min(cbHeight, band.Height - top);
                                // The samples stay with the block so that rate control can
                                // re-encode it with fewer passes.
                                int[] samples = ExtractBlock(data, tileWidth, band, left, top, blockW, blockH);
                                byte[] encoded;
                                int bitPlanes;
                                IReadOnlyList<Jpeg2000TruncationPoint> passes = Array.Empty<Jpeg2000TruncationPoint>();
                                // Truncation points are collected only when passes may have to be
                                // split, by a byte target or by more than one layer; otherwise the
                                // block is coded once with no pass limit.
                                if (rateControl || opt.Layers > 1) {
                                    (encoded, bitPlanes, passes) = Jpeg2000Ebcot
                                        .EncodeWithPasses(samples, blockW, blockH, band.Orientation);
                                } else {
                                    (encoded, bitPlanes) = Jpeg2000Ebcot
                                        .Encode(samples, blockW, blockH, band.Orientation, int.MaxValue);
                                }
                                codeBlocksPerComponent[color].Add(new CodeBlock {
                                    Band = band,
                                    ColumnIndex = bx,
                                    RowIndex = by,
                                    BitPlaneCount = bitPlanes,
                                    Width = blockW,
                                    Height = blockH,
                                    Samples = samples,
                                    Data = encoded,
                                    PassCount = bitPlanes > 0 ? 3 * bitPlanes - 2 : 0,
                                    TruncationPoints = passes
                                });
                                // Records how far any block's bit planes exceed the band's nominal
                                // magnitude bits. For example, lossless 8-bit HH has kmax 10, so a
                                // block with 11 planes needs 11 − 10 + 1 = 2.
                                int kmax = MagnitudeBits(band.Orientation, opt.Lossy, opt.Quality, opt.BitDepth);
                                maxMagBits = Math.Max(maxMagBits, bitPlanes - kmax + 1);
                            }
                        }
                    }
                }
                bandGroups.Add(new BandGroup(bands, codeBlocksPerComponent));
            }
        }
        // The same guard bit count goes into QCD and into the zero-bit-plane counts of every
        // packet header, so it is fixed for all tiles before any packet is written; 1 to 7 fits
        // the three bits it occupies above bit 5.
        int guardBits = Math.Clamp(maxMagBits, 1, 7);
        // Blocks are flattened in tile, component, band and grid order; rate control matches
        // truncation points and selected pass counts to blocks by this position.
        var allBlocks = new List<CodeBlock>();
        foreach (BandGroup group in bandGroups) {
            foreach (IReadOnlyList<CodeBlock> list in group.BlockLists) {
                allBlocks.AddRange(list);
            }
        }
        // Layers are assigned even without rate control, because WritePackets reads LayerPasses
        // and LayerLengths of every block.
        AssignDefaultLayers();
        if (!rateControl) {
            return WriteCodestream();
        }
        // Captured once: re-encoding changes Data and PassCount, but not the truncation points
        // gathered in the first coding.
        IReadOnlyList<Jpeg2000TruncationPoint>[] allPasses = allBlocks.Select(block => block.TruncationPoints).ToArray();
        int budget = target;
        int attempt = 0;
        // Each round selects passes for cumulative per-layer budgets, re-encodes the blocks,
        // writes the whole codestream and measures it. With budget 9000 and 3 layers, the layers
        // get 3000, 6000 and 9000 bytes.
        while (true) {
            int[][] layerPasses = new int[opt.Layers][];
            for (int layer = 0; layer < opt.Layers; layer++) {
                // The long cast keeps budget × (layer + 1) from overflowing int before the
                // division.
                layerPasses[layer] = Jpeg2000RateControl.SelectPasses(allPasses, (int) ((long) budget * (layer + 1) / opt.Layers));
            }
            for (int b = 0; b < allBlocks.Count; b++) {
                CodeBlock block = allBlocks[b];
                var slots = new int[opt.Layers];
                for (int layer = 0; layer < opt.Layers; layer++) {
                    // Pass counts are made non-decreasing across layers, since each layer can only
                    // add passes on top of the earlier ones.
                    slots[layer] = layer == 0 ? layerPasses[layer][b] : Math.Max(slots[layer - 1], layerPasses[layer][b]);
                }
                block.PassCount = slots[opt.Layers - 1];
                // The block is coded again, stopping at the chosen pass count; zero passes leave
                // it with no data.
                block.Data = block.PassCount <= 0 ? Array.Empty<byte>() : Jpeg2000Ebcot
                    .Encode(block.Samples, block.Width, block.Height, block.Band.Orientation, block.PassCount).Item1;
                block.AssignLayers(slots);
                // The last layer ends at the real data length, and each earlier length is capped
                // by the next one, so layer byte offsets never decrease.
                block.LayerLengths[opt.Layers - 1] = block.Data.Length;
                for (int layer = opt.Layers - 2; layer >= 0; layer--) {
                    block.LayerLengths[layer] = Math.Min(block.LayerLengths[layer], block.LayerLengths[layer + 1]);
                }
            }
            byte[] file = WriteCodestream();
            // Stops when the output fits, when the budget is used up or after 40 extra rounds; in
            // the last two cases the returned codestream can still be above the target.
            if (file.Length <= target || budget <= 0 || attempt >= 40) {
                return file;
            }
            // Overhead is everything that is not code-block data, such as markers and packet
            // headers. Target 5000 with an output of 5200 holding 4900 data bytes gives overhead
            // 300 and a next budget of 4700. If that is not smaller than the current budget, the
            // budget drops by one, so every round shrinks it.
            int total = allBlocks.Sum(block => block.Data.Length);
            int overhead = file.Length - total;
            int newBudget = target - overhead;
            budget = newBudget < budget ? newBudget : budget - 1;
            attempt++;
        }

        // Resolves the RGBA byte a component reads; components beyond the colour channels read alpha.
        int SourceComponent(int color) => color >= channels ? 3 : color;

        // Spreads the passes of every code-block evenly over the layers.
        void AssignDefaultLayers() {
            // Cumulative even split: a 13-pass block over 3 layers gets 13 × 1 / 3 = 4, then 8,
            // then 13 passes. The last layer always holds every pass.
            foreach (CodeBlock block in allBlocks) {
                int[] passesPerLayer = new int[opt.Layers];
                for (int layer = 0; layer < opt.Layers; layer++) {
                    passesPerLayer[layer] = block.PassCount * (layer + 1) / opt.Layers;
                }
                passesPerLayer[opt.Layers - 1] = block.PassCount;
                block.AssignLayers(passesPerLayer);
                // With one layer the only length is the full coded data, replacing whatever length
                // AssignLayers took from truncation points.
                if (opt.Layers == 1) {
                    block.LayerLengths = new[] { block.Data.Length };
                }
            }
        }

        // Writes the markers SOC,SIZ,COD,QCD,SOT,SOD,EOC and the code-block packets.
        byte[] WriteCodestream() {
            // The codestream is rebuilt from scratch on each call from the blocks' current passes
            // and lengths, so rate control can call it once per round.
            var stream = new List<byte>();
            WriteSoc(stream);
            WriteSiz(stream, w, h, tileW, tileH, comps, opt.BitDepth);
            WriteCod(stream, levels, cbW, cbH, opt.Lossy, opt.Layers,
                (opt.PrecinctSizes is null && opt.PrecinctSize == 0) ? null : precExp,
                opt.UseMct, opt.Progression);
            // The quantization entries come from the first tile's bands; every tile uses the same
            // level count and so has the same number of bands.
            WriteQcd(stream, bandGroups[0].Bands, guardBits, opt.Lossy, opt.Quality, opt.BitDepth);
            for (int tile = 0; tile < bandGroups.Count; tile++) {
                // WritePackets creates fresh precinct state, so every call starts the tag trees,
                // inclusion flags and length indicators anew.
                List<byte[]> packetList = WritePackets(bandGroups[tile].Bands, bandGroups[tile].BlockLists, levels, comps,
                    cbW, cbH, guardBits, opt.Lossy, opt.Quality, opt.Layers, precExp,
                    opt.Progression, opt.BitDepth);
                // Tile-parts cover packet ranges of near-equal size: 10 packets in 3 parts end at
                // 3, 6 and 10, which gives 3, 3 and 4 packets. The part count is capped at the
                // packet count, so no part is empty.
                int tileParts = Math.Clamp(opt.TilePartsPerTile, 1, Math.Max(1, packetList.Count));
                int packetStart = 0;
                for (int part = 0; part < tileParts; part++) {
                    int packetEnd = packetList.Count * (part + 1) / tileParts;
                    var payload = new List<byte>();
                    for (int packet = packetStart; packet < packetEnd; packet++) {
                        payload.AddRange(packetList[packet]);
                    }
                    packetStart = packetEnd;
                    // Only the first tile-part states the total number of parts; later parts write
                    // 0.
                    WriteSot(stream, tile, payload.Count, part,
                        part == 0 ? tileParts : 0);
                    stream.Add(255);
                    stream.Add(0x93); // SOD
                    stream.AddRange(payload);
                }
            }
            stream.Add(255);
            stream.Add(0xD9); // EOC
            return stream.ToArray();
        }
    }

    /// <summary>Resolves the per-resolution precinct exponents of an option record.</summary>
    private static int[] SpreadPrecinctSizes(Jpeg2000EncodeOptions options, int levels, string parameterName) {
        // Index 0 is the lowest resolution and index levels is the full one, so 3 levels need 4
        // entries.
        var exponent = new int[levels + 1];
        IReadOnlyList<int>? sizes = options.PrecinctSizes;
        if (sizes is not null) {
            if (sizes.Count != levels + 1) {
                throw new ArgumentOutOfRangeException(parameterName, sizes.Count,
                    $"{nameof(options.PrecinctSizes)} must have {levels + 1} entries (one per resolution).");
            }
            for (int resolution = 0; resolution <= levels; resolution++) {
                int size = sizes[resolution];
                if (size is < 8 or > 32768 || (size & (size - 1)) != 0) {
                    throw new ArgumentOutOfRangeException(parameterName, size,
                        $"{nameof(options.PrecinctSizes)} entries must be powers of two in 8..32768.");
                }
                exponent[resolution] = Log2(size);
            }
            return exponent;
        }
        // Exponent 15, a 32768-sample precinct, stands for one precinct per band; in that case no
        // exponents are written to COD, because WriteCodestream passes null.
        Array.Fill(exponent, options.PrecinctSize == 0 ? 15 : Log2(options.PrecinctSize));
        return exponent;
    }

    /// <summary>Scales a sample by the bit depth (255 maps to <paramref name="mask"/>).</summary>
    private static int ScaleSample(byte value, int mask) => mask == 255 ? value : (int) Math.Round(value * mask / 255.0);

    /// <summary>Forward reversible multi-component transform of RGB in place.</summary>
    private static void ForwardRct(int[] red, int[] green, int[] blue) {
        // Integer luma (r + 2g + b) >> 2 and the differences b − g and r − g; the inputs 10, 10,
        // 10 give 10, 0, 0. The arithmetic shift floors negative level-shifted sums.
        for (int i = 0; i < red.Length; i++) {
            int r = red[i];
            int g = green[i];
            int b = blue[i];
            red[i] = (r + 2 * g + b) >> 2;
            green[i] = b - g;
            blue[i] = r - g;
        }
    }

    /// <summary>Forward irreversible multi-component transform of RGB in place.</summary>
    private static void ForwardIct(double[] red, double[] green, double[] blue) {
        // Floating transform to luma and two chroma components; the luma weights sum to 1, so a
        // grey pixel keeps its value in component 0.
        for (int i = 0; i < red.Length; i++) {
            double r = red[i];
            double g = green[i];
            double b = blue[i];
            red[i] = 0.299 * r + 0.587 * g + 0.114 * b;
            green[i] = -0.16875 * r - 0.33126 * g + 0.5 * b;
            blue[i] = 0.5 * r - 0.41869 * g - 0.08131 * b;
        }
    }

    /// <summary>Checks that a multi-tile grid is aligned to the precinct size on the resolution <paramref name="levels"/> levels below the full one.</summary>
    private static void CheckPrecinctSizes(int size, int tileW, int tileH, int width, int height, int levels) {
        // No alignment is needed when no precincts were set or when the image is a single tile.
        if (size == 0 || (tileW >= width && tileH >= height)) {
            return;
        }
        int exponent = Log2(size);
        int shift = levels;
        // Mask of the bits below the precinct size; any set bit in the shifted tile size means the
        // tile is misaligned.
        int mask = (1 << exponent) - 1;
        // The tile size, shifted down by the remaining levels, must be a multiple of the precinct
        // size. Worked example: 2 levels, tile width 256 and precinct 128 fail at resolution 0,
        // where the tile is 64 wide.
        if (((tileW >> shift) & mask) != 0 || ((tileH >> shift) & mask) != 0) {
            throw new ArgumentOutOfRangeException(Resources.Messages.ka(), size,
                Resources.Messages.kB()
                + $"{Resources.Messages.kb()}{tileW}{Resources.Messages.u()}{tileH}{Resources.Messages.kC()}{shift}{Resources.Messages.kc()}{1 << exponent}{Resources.Messages.V()}");
        }
    }

    /// <summary>Checks that a tile dimension is a multiple of the coarsest resolution grid.</summary>
    private static void CheckTileSize(int size, int levels, string parameterName) {
        // Zero means no tiling along that axis, so there is nothing to check.
        if (size == 0) {
            return;
        }
        // Tile sides must be whole multiples of 2^levels and at least that large; with 3 levels
        // the grid is 8, so 104 passes and 100 fails.
        int grid = 1 << levels;
        if (size < grid || size % grid != 0) {
            throw new ArgumentOutOfRangeException(parameterName, size,
                $"{Resources.Messages.kD()}{grid}{Resources.Messages.kd()}{levels}{Resources.Messages.kE()}");
        }
    }

    /// <summary>Builds the packets of one tile in the requested progression order.</summary>
    private static List<byte[]> WritePackets(IReadOnlyList<Jpeg2000Band> bands, IReadOnlyList<CodeBlock>[] blockLists,
        int levels, int comps, int cbW, int cbH, int guardBits, bool lossy, int quality, int layers, int[] precExp,
        Jpeg2000ProgressionOrder progression, int bitDepth) {
        var packets = new List<byte[]>();
        int[] precinctsX = new int[levels + 1];
        int[] precinctsY = new int[levels + 1];
        // Precinct counts per resolution come from that resolution's extent and its precinct
        // exponent.
        for (int resolution = 0; resolution <= levels; resolution++) {
            (int resolutionWidth, int resolutionHeight) = Jpeg2000Precincts.ResolutionExtent(bands, resolution);
            precinctsX[resolution] = Jpeg2000Precincts.Count(resolutionWidth, precExp[resolution]);
            precinctsY[resolution] = Jpeg2000Precincts.Count(resolutionHeight, precExp[resolution]);
        }
        // State per component, band index and precinct. It holds the inclusion and zero-bit-plane
        // tag trees, the inclusion flags and the length indicators, all of which persist from one
        // packet of the precinct to the next.
        var precincts = new Dictionary<(int Component, int Band, int Precinct), PrecinctState>();
        for (int component = 0; component < comps; component++) {
            for (int bandIndex = 0; bandIndex < bands.Count; bandIndex++) {
                Jpeg2000Band band = bands[bandIndex];
                int resolution = band.Resolution;
                int cbWidth = Jpeg2000Precincts.CodeBlockSize(cbW, resolution, precExp[resolution]);
                int cbHeight = Jpeg2000Precincts.CodeBlockSize(cbH, resolution, precExp[resolution]);
                // Code-blocks per precinct along each axis, with a floor of one so that the
                // grouping still works when the quotient is 0.
                int blocksPerRow = Math.Max(1, Jpeg2000Precincts.BandSize(resolution, precExp[resolution]) / cbWidth);
                int blocksPerColumn = Math.Max(1, Jpeg2000Precincts.BandSize(resolution, precExp[resolution]) / cbHeight);
                int gridX = Ceil(band.Width, cbWidth);
                int gridY = Ceil(band.Height, cbHeight);
                // Nominal magnitude bits of the band from the guard bits and the QCD value; a
                // block's zero-bit-plane count is this number minus its coded bit planes.
                int magnitudeBits = guardBits + MagnitudeBits(band.Orientation, lossy, quality, bitDepth) - 1;
                // Blocks are matched to their band by reference, which works because the blocks
                // and this bands list come from the same Subbands result of the tile.
                CodeBlock[] bandBlocks = blockLists[component].Where(block => ReferenceEquals(block.Band, band)).ToArray();
                for (int row = 0; row < precinctsY[resolution]; row++) {
                    for (int column = 0; column < precinctsX[resolution]; column++) {
                        // Precinct size in blocks is clipped at the edge of the band's grid; a
                        // precinct lying wholly beyond the grid gets the shared Empty state of
                        // width 0.
                        int width = Math.Min(blocksPerRow, gridX - column * blocksPerRow);
                        int height = Math.Min(blocksPerColumn, gridY - row * blocksPerColumn);
                        int precinct = row * precinctsX[resolution] + column;
                        if (width <= 0 || height <= 0) {
                            precincts[(component, bandIndex, precinct)] = PrecinctState.Empty;
                        } else {
                            CodeBlock[] blocks = bandBlocks
                                .Where(block => block.ColumnIndex / blocksPerRow == column && block.RowIndex / blocksPerColumn == row)
                                .ToArray();
                            int[] firstLayers = new int[width * height];
                            int[] zeroBitPlanes = new int[width * height];
                            // The default first layer equals layers, meaning never included; a
                            // block with no passes in any layer keeps it, along with a
                            // zero-bit-plane count of 0.
                            Array.Fill(firstLayers, layers);
                            foreach (CodeBlock block in blocks) {
                                // Position of the block inside its precinct in raster order,
                                // relative to the precinct's first block.
                                int index = block.RowIndex % blocksPerColumn * width + block.ColumnIndex % blocksPerRow;
                                for (int layer = 0; layer < layers; layer++) {
                                    if (block.LayerPasses[layer] > 0) {
                                        firstLayers[index] = layer;
                                        break;
                                    }
                                }
                                zeroBitPlanes[index] = firstLayers[index] < layers ? magnitudeBits - block.BitPlaneCount : 0;
                            }
                            precincts[(component, bandIndex, precinct)] = new PrecinctState(width, height,
                                column * blocksPerRow, row * blocksPerColumn, blocks, firstLayers,
                                Jpeg2000TagTree.Build(firstLayers, width, height),
                                Jpeg2000TagTree.Build(zeroBitPlanes, width, height));
                        }
                    }
                }
            }
        }
        // Packets follow the order of the tuples from Transforms.ProgressionIterator.A for the
        // chosen progression. Each packet updates the precinct state that the next packet of the
        // same precinct reads.
        foreach ((int layer, int resolution, int component, int precinct) in Transforms.ProgressionIterator.A(
                     (int) progression, layers, levels, comps, precinctsX, precinctsY, precExp, precExp)) {
            // A packet is empty when no band of its resolution has a non-empty state at this
            // precinct; such a packet is a single 0 bit.
            bool empty = true;
            for (int b = 0; b < bands.Count; b++) {
                if (bands[b].Resolution == resolution && precincts[(component, b, precinct)].Width > 0) {
                    empty = false;
                }
            }
            var writer = new Jpeg2000PacketBitWriter();
            if (empty) {
                writer.WriteBit(0);
                packets.Add(writer.Finish());
                continue;
            }
            // After the non-empty flag come the blocks of each band of this resolution, in raster
            // order within the precinct. Block bodies are collected and appended only after the
            // whole header.
            writer.WriteBit(1);
            var bodies = new List<byte[]>();
            for (int b = 0; b < bands.Count; b++) {
                if (bands[b].Resolution != resolution) {
                    continue;
                }
                PrecinctState state = precincts[(component, b, precinct)];
                for (int y = 0; y < state.Height; y++) {
                    for (int x = 0; x < state.Width; x++) {
                        int index = y * state.Width + x;
                        int blockColumn = state.OriginX + x;
                        int blockRow = state.OriginY + y;
                        // A position without a block adds no passes.
                        CodeBlock? block = state.Blocks.FirstOrDefault(
                            candidate => candidate.ColumnIndex == blockColumn && candidate.RowIndex == blockRow);
                        int newPasses = block is null ? 0
                            : block.LayerPasses[layer] - (layer == 0 ? 0 : block.LayerPasses[layer - 1]);
                        // A block not yet included codes its first layer through the inclusion tag
                        // tree up to layer + 1 and is skipped while that layer lies ahead. On
                        // first inclusion its zero-bit-plane count is coded with a threshold of
                        // 999.
                        if (!state.Included[index]) {
                            state.InclusionTree.EncodeValue(x, y, layer + 1, writer.WriteBit);
                            if (state.FirstLayers[index] > layer) {
                                continue;
                            }
                            state.Included[index] = true;
                            state.ZeroBitPlaneTree.EncodeValue(x, y, 999, writer.WriteBit);
                        } else {
                            // A block that is already included spends one bit on whether this
                            // layer adds passes.
                            writer.WriteBit(newPasses > 0 ? 1 : 0);
                            if (newPasses <= 0) {
                                continue;
                            }
                        }
                        // The contribution is the byte range between the previous and the current
                        // cumulative length; lengths 120 and 300 give bytes 120 to 299 for layer
                        // 1.
                        int start = layer == 0 ? 0 : block!.LayerLengths[layer - 1];
                        int length = block!.LayerLengths[layer] - start;
                        Jpeg2000PacketHeader.EncodeNumPasses(writer, newPasses);
                        // The length uses the block's own indicator, which can only grow across
                        // layers.
                        WriteLength(writer, length, newPasses, state.LengthBits, index);
                        bodies.Add(block.Data.AsSpan(start, length).ToArray());
                    }
                }
            }
            var packetBytes = new List<byte>();
            packetBytes.AddRange(writer.Finish());
            foreach (byte[] body in bodies) {
                packetBytes.AddRange(body);
            }
            packets.Add(packetBytes.ToArray());
        }
        return packets;
    }

    /// <summary>Writes a code-block contribution length, growing the length indicator as needed.</summary>
    private static void WriteLength(Jpeg2000PacketBitWriter writer, int length, int passes, int[] lengthBits, int index) {
        // The length takes the indicator plus floor(log2 passes) bits; each 1 bit grows the
        // indicator until the length fits, then a 0 and the length bits follow. With length 20, 1
        // pass and indicator 3, two 1 bits raise the indicator to 5, then come 0 and 10100. This
        // is only called with passes above zero.
        int extra = (int) Math.Floor(Math.Log2(passes));
        while (length >= 1 << (lengthBits[index] + extra)) {
            writer.WriteBit(1);
            lengthBits[index]++;
        }
        writer.WriteBit(0);
        for (int bit = lengthBits[index] + extra - 1; bit >= 0; bit--) {
            writer.WriteBit((length >> bit) & 1);
        }
    }

    /// <summary>
    /// Start-of-codestream marker, which has no segment.
    /// </summary>
    private static void WriteSoc(List<byte> stream) {
        stream.Add(255);
        stream.Add(0x4F); // SOC
    }

    /// <summary>
    /// Size segment: capability 0, image size with a zero origin, tile size with a zero tile
    /// origin, component count, then for each component its depth minus one with the sign bit clear
    /// and 1 by 1 sampling.
    /// </summary>
    private static void WriteSiz(List<byte> stream, int width, int height, int tileW, int tileH, int comps, int bitDepth) {
        var segment = new List<byte>();
        WriteU16(segment, 0);
        WriteU32(segment, width);
        WriteU32(segment, height);
        WriteU32(segment, 0);
        WriteU32(segment, 0);
        WriteU32(segment, tileW);
        WriteU32(segment, tileH);
        WriteU32(segment, 0);
        WriteU32(segment, 0);
        WriteU16(segment, comps);
        for (int component = 0; component < comps; component++) {
            segment.Add((byte) (bitDepth - 1));
            segment.Add(1);
            segment.Add(1);
        }
        WriteSegment(stream, 0x51, segment); // SIZ
    }

    /// <summary>
    /// Coding style: flag 1 when precinct sizes follow, the progression as its enum value, layer
    /// count, colour transform flag, levels, code-block exponents minus 2, block style 0, and
    /// transform 1 for 5/3 or 0 for 9/7.
    /// </summary>
    private static void WriteCod(List<byte> stream, int levels, int cbW, int cbH, bool lossy, int layers,
        int[]? precinctExponents, bool useMct, Jpeg2000ProgressionOrder progression) {
        var segment = new List<byte> { (byte) (precinctExponents is not null ? 1 : 0), (byte) progression };
        WriteU16(segment, layers);
        segment.Add((byte) (useMct ? 1 : 0));
        segment.Add((byte) levels);
        segment.Add((byte) (Log2(cbW) - 2));
        segment.Add((byte) (Log2(cbH) - 2));
        segment.Add(0);
        segment.Add((byte) (lossy ? 0 : 1));
        if (precinctExponents is not null) {
            for (int resolution = 0; resolution <= levels; resolution++) {
                // Each precinct byte repeats the exponent in both nibbles, so precincts are
                // square; size 128 gives exponent 7 and the byte 0x77.
                segment.Add((byte) (precinctExponents[resolution] | precinctExponents[resolution] << 4));
            }
        }
        WriteSegment(stream, 0x52, segment); // COD
    }

    private static void WriteQcd(List<byte> stream, IReadOnlyList<Jpeg2000Band> bands, int guardBits, bool lossy,
        int quality, int bitDepth) {
        // Reversible entries: guard bits in the top three bits with style 0, then one byte per
        // band holding its magnitude bit count shifted left by 3.
        if (!lossy) {
            var reversible = new List<byte> { (byte) (guardBits << 5) };
            foreach (Jpeg2000Band band in bands) {
                reversible.Add((byte) (MagnitudeBits(band.Orientation, false, 0, bitDepth) << 3));
            }
            WriteSegment(stream, 0x5C, reversible); // QCD
            return;
        }
        // Irreversible entries: style 2, then one 16-bit value per band with the exponent in the
        // top five bits and the mantissa in the low eleven.
        var quantized = new List<byte> { (byte) (guardBits << 5 | 2) };
        foreach (Jpeg2000Band band in bands) {
            (int exponent, int mantissa) = StepSize(band.Orientation, quality, bitDepth);
            WriteU16(quantized, exponent << 11 | mantissa);
        }
        WriteSegment(stream, 0x5C, quantized); // QCD
    }

    /// <summary>Number of magnitude bits of a subband (exponent of the step size on the lossy path).</summary>
    private static int MagnitudeBits(Jpeg2000Subband orientation, bool lossy, int quality, int bitDepth) =>
        !lossy ? bitDepth + Gain(orientation) : StepSize(orientation, quality, bitDepth).Exponent;

    /// <summary>Exponent and mantissa of the quantization step size of a subband.</summary>
    private static (int Exponent, int Mantissa) StepSize(Jpeg2000Subband orientation, int quality, int bitDepth) {
        // Quality 100 on LL: delta 0.5, range 8, exponent round(8 − (−1)) = 9, scale 2^−1 = 0.5,
        // mantissa 0. Quality 1 on HH: delta 96, range 10, exponent 10 − 6 = 4, scale 64, mantissa
        // round(0.5 × 2048) = 1024.
        double delta = StepDelta(orientation, quality);
        int range = bitDepth + Gain(orientation);
        int exponent = (int) Math.Round(range - Math.Floor(Math.Log2(delta)));
        // The clamps keep both parts within the five-bit exponent and eleven-bit mantissa fields
        // written to QCD.
        exponent = Math.Clamp(exponent, 0, 31);
        double scale = Math.Pow(2.0, range - exponent);
        int mantissa = (int) Math.Round((delta / scale - 1.0) * 2048.0);
        mantissa = Math.Clamp(mantissa, 0, 2047);
        return (exponent, mantissa);
    }

    /// <summary>Quantization step of a subband for a quality.</summary>
    private static double StepDelta(Jpeg2000Subband orientation, int quality) {
        // t runs from 0 at quality 100 to 1 at quality 1, so delta spans 0.5 to 24 times the band
        // gain factor; quality 80 on LL gives about 0.5 × 48^0.202 ≈ 1.09.
        double t = (100 - quality) / 99.0;
        return 0.5 * Math.Pow(48.0, t) * Math.Pow(2.0, Gain(orientation));
    }

    /// <summary>Quantizes the wavelet coefficients of all subbands.</summary>
    private static void QuantizeBands(double[] values, int[] coefficients, int stride, IReadOnlyList<Jpeg2000Band> bands,
        int quality, int bitDepth) {
        // Each band's step is rebuilt from the same exponent and mantissa that QCD carries, not
        // from the raw delta.
        foreach (Jpeg2000Band band in bands) {
            (int exponent, int mantissa) = StepSize(band.Orientation, quality, bitDepth);
            double step = Jpeg2000Quantization.SubbandStepSize(bitDepth, band.Orientation, exponent, mantissa);
            for (int y = 0; y < band.Height; y++) {
                for (int x = 0; x < band.Width; x++) {
                    // Bands address the tile-sized coefficient array through their offsets, using
                    // the tile width as stride.
                    int index = (band.OffsetY + y) * stride + band.OffsetX + x;
                    coefficients[index] = Jpeg2000Quantization.Quantize(values[index], step);
                }
            }
        }
    }

    /// <summary>
    /// The tile-part length counts the 12-byte SOT segment, the 2-byte SOD marker and the payload,
    /// hence 14 + payloadLength.
    /// </summary>
    private static void WriteSot(List<byte> stream, int tile, int payloadLength, int part, int parts) {
        var segment = new List<byte>();
        WriteU16(segment, tile);
        WriteU32(segment, 14 + payloadLength);
        segment.Add((byte) part);
        segment.Add((byte) parts);
        WriteSegment(stream, 0x90, segment); // SOT
    }

    /// <summary>
    /// The segment length counts its own two bytes plus the body, but not the marker.
    /// </summary>
    private static void WriteSegment(List<byte> stream, byte marker, List<byte> segment) {
        stream.Add(255);
        stream.Add(marker);
        WriteU16(stream, segment.Count + 2);
        stream.AddRange(segment);
    }

    /// <summary>Copies the samples of one code-block out of the tile coefficients.</summary>
    private static int[] ExtractBlock(int[] data, int stride, Jpeg2000Band band, int left, int top, int width, int height) {
        // Row-major copy starting at the band offset plus the block offset; the block array uses
        // its own width as stride.
        int[] block = new int[width * height];
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++) {
                block[y * width + x] = data[(band.OffsetY + top + y) * stride + band.OffsetX + left + x];
            }
        }
        return block;
    }

    /// <summary>
    /// Ceiling division that returns 0 for a size of zero or below; 100 over 64 gives 2.
    /// </summary>
    private static int Ceil(int value, int divisor) => value > 0 ? (value + divisor - 1) / divisor : 0;

    /// <summary>Log2 of the nominal gain of a subband.</summary>
    private static int Gain(Jpeg2000Subband orientation) => orientation switch {
        Jpeg2000Subband.LL => 0,
        Jpeg2000Subband.HH => 2,
        _ => 1
    };

    /// <summary>
    /// Floor of the base-2 logarithm, 0 for values of 1 or less; 48 gives 5.
    /// </summary>
    private static int Log2(int value) {
        int result = 0;
        while (value > 1) {
            value >>= 1;
            result++;
        }
        return result;
    }

    /// <summary>
    /// Validates the code-block dimension, always against the same option name
    /// (like the other option ranges reported by their option name).
    /// </summary>
    private static int CheckCodeBlock(int dimension, string parameterName) {
        // Powers of two from 4 to 64, so the COD code-block bytes, Log2 − 2, range from 0 to 4.
        if (dimension is < 4 or > 64 || (dimension & (dimension - 1)) != 0) {
            throw new ArgumentOutOfRangeException(parameterName, dimension,
                $"Code-block dimensions must be powers of two in 4..64.");
        }
        return dimension;
    }

    /// <summary>
    /// Big-endian write of the low 16 bits of an int into a marker segment.
    /// </summary>
    private static void WriteU16(List<byte> stream, int value) {
        stream.Add((byte) (value >> 8));
        stream.Add((byte) value);
    }

    /// <summary>
    /// Big-endian 32-bit write into a marker segment.
    /// </summary>
    private static void WriteU32(List<byte> stream, int value) {
        stream.Add((byte) (value >> 24));
        stream.Add((byte) (value >> 16));
        stream.Add((byte) (value >> 8));
        stream.Add((byte) value);
    }

    /// <summary>The subbands of one tile and their code-blocks per component.</summary>
    private sealed record BandGroup(IReadOnlyList<Jpeg2000Band> Bands, IReadOnlyList<CodeBlock>[] BlockLists);

    /// <summary>Packet-header state of one precinct of one band.</summary>
    private sealed record PrecinctState(int Width, int Height, int OriginX, int OriginY, CodeBlock[] Blocks,
        int[] FirstLayers, Jpeg2000TagTree InclusionTree, Jpeg2000TagTree ZeroBitPlaneTree) {
        /// <summary>
        /// Shared state for precincts beyond the band's block grid; width 0 marks it empty, and its
        /// one-cell trees are never encoded because there are no blocks to visit.
        /// </summary>
        public static PrecinctState Empty { get; } = new(0, 0, 0, 0, Array.Empty<CodeBlock>(), Array.Empty<int>(),
            Jpeg2000TagTree.Build(new int[1], 1, 1), Jpeg2000TagTree.Build(new int[1], 1, 1));

        /// <summary>
        /// One flag per block of the precinct, set when the block's first contribution is written.
        /// </summary>
        public bool[] Included { get; } = new bool[Width * Height];

        /// <summary>
        /// Length indicator per block, starting at 3 and only ever grown by WriteLength.
        /// </summary>
        public int[] LengthBits { get; } = NewLengthBits(Width * Height);

        private static int[] NewLengthBits(int count) {
            int[] bits = new int[count];
            Array.Fill(bits, 3);
            return bits;
        }
    }

    /// <summary>One code-block of the codestream in the making.</summary>
    private sealed class CodeBlock {
        /// <summary>
        /// The band this block was cut from, compared by reference in WritePackets.
        /// </summary>
        public required Jpeg2000Band Band { get; init; }
        /// <summary>
        /// Position in the band's code-block grid, used to find the block's precinct and its place
        /// in it.
        /// </summary>
        public required int ColumnIndex { get; init; }
        public required int RowIndex { get; init; }
        /// <summary>
        /// Bit planes found by the first coding run; they set the zero-bit-plane count.
        /// </summary>
        public required int BitPlaneCount { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        /// <summary>
        /// The block's band coefficients, kept for re-encoding during rate control.
        /// </summary>
        public required int[] Samples { get; init; }
        /// <summary>
        /// Coded bytes, replaced in each rate-control round.
        /// </summary>
        public required byte[] Data { get; set; }
        /// <summary>
        /// Number of passes in the current Data.
        /// </summary>
        public required int PassCount { get; set; }
        public required IReadOnlyList<Jpeg2000TruncationPoint> TruncationPoints { get; init; }
        /// <summary>
        /// Cumulative pass count per layer; layer n adds LayerPasses[n] − LayerPasses[n − 1].
        /// </summary>
        public int[] LayerPasses { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Cumulative byte length per layer, marking the end of each layer's slice of Data.
        /// </summary>
        public int[] LayerLengths { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Stores the cumulative pass counts and derives the lengths: 0 for no passes, the length
        /// at that truncation point while one exists, and otherwise the whole data length.
        /// </summary>
        public void AssignLayers(int[] layerPasses) {
            LayerPasses = layerPasses;
            LayerLengths = new int[layerPasses.Length];
            for (int layer = 0; layer < layerPasses.Length; layer++) {
                int passes = layerPasses[layer];
                LayerLengths[layer] = passes <= 0 ? 0
                    : passes < TruncationPoints.Count ? TruncationPoints[passes].Length
                    : Data.Length;
            }
        }
    }
}
