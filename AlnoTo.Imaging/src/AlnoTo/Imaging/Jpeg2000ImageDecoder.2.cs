/*
 * Decodes a codestream into a Jpeg2000Image one tile at a time. Decode checks the coding
 * parameters and groups the tile parts by tile. For each tile it joins their data and builds
 * per-component, per-band state with BuildTileState. DecodePacket then fills that shared state
 * from every packet, read in progression order. Only after all packets of a tile are read does
 * DecodeBlocksInto run the entropy decoder, because a block's bytes and pass count grow over the
 * layers. The coefficients then pass through one of the two reconstruct methods and are copied
 * into image-wide buffers.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Decodes a codestream as a picture: per tile the packets in the order
/// of the progression sequence, then the inverse quantisation, the
/// inverse wavelet transform until the detail (the reversible 5/3 or the
/// irreversible 9/7 filter), the inverse colour transformation and the
/// shifting back into the picture range.
/// </summary>
public static class Jpeg2000ImageDecoder
{
    /// <summary>
    /// Decodes the codestream; <paramref name="input"/> may be a JPIP model plus
    /// codestream message or a bare codestream.
    /// </summary>
    /// <param name="input">The complete codestream or the message stored in the cache.</param>
    /// <returns>The decoded picture.</returns>
    /// <exception cref="System.NotSupportedException">The stream uses a mode this decoder does not implement.</exception>
    public static Jpeg2000Image Decode(ReadOnlySpan<byte> input)
    {
        // Anything before the first 0xFF 0x4F pair, such as a JPIP model header, is dropped. With
        // no such pair, or one at position 0, the input is used as it is.
        var soc = IndexOf(input, 0xFF, 0x4F);
        var data = soc > 0 ? input[soc..] : input;
        var codestream = Jpeg2000Codestream.Parse(data);
        // Tile parts may arrive interleaved across tiles. Collecting them per tile index and
        // sorting each list by PartIndex lets a tile's data be joined in part order below,
        // whatever order the codestream used.
        var tileParts = new Dictionary<int, List<Jpeg2000TilePart>>();
        foreach (var part in codestream.TileParts)
        {
            if (!tileParts.TryGetValue(part.TileIndex, out var list))
            {
                list = [];
                tileParts[part.TileIndex] = list;
            }
            list.Add(part);
        }
        foreach (var list in tileParts.Values)
        {
            var ordered = list.OrderBy(p => p.PartIndex).ToList();
            list.Clear();
            list.AddRange(ordered);
        }

        var layers = codestream.Coding.Layers;
        if (layers is < 1 or > 65535)
            throw new InvalidDataException("JPEG 2000: unsinnige Zahl von Qualitaetsschichten.");
        if (!Jpeg2000Progression.IstBekannt(codestream.Coding.Progression))
            throw new InvalidDataException(
                $"JPEG 2000: unbekannter Progressionsverlauf {codestream.Coding.Progression}.");
        // Any nonzero code-block style is refused, since the block decoder below is called without
        // style flags.
        if (codestream.Coding.CodeBlockStyle != 0)
            throw new NotSupportedException("JPEG 2000: nur Standard-Code-Block-Stil unterstuetzt.");

        var components = codestream.Components.Count;
        // Both colour transforms read components 0, 1 and 2.
        if (codestream.Coding.UseMct && components < 3)
            throw new InvalidDataException(
                "JPEG 2000: die Mehrkomponenten-Transformation verlangt mindestens 3 Komponenten.");
        // Tile rectangles and sample buffers below are sized in full image pixels for every
        // component, which only holds without subsampling.
        for (var c = 0; c < components; c++)
            if (codestream.Components[c].SubsamplingX != 1 || codestream.Components[c].SubsamplingY != 1)
                throw new NotSupportedException("JPEG 2000: Komponenten-Unterabtastung noch nicht unterstuetzt.");
        for (var c = 0; c < components; c++)
        {
            var depth = codestream.Components[c].BitDepth;
            if (depth < 1)
                throw new InvalidDataException("JPEG 2000: unsinnige Bittiefe.");
            // Depths above MaxBitDepth are refused because the reconstruct methods build offset
            // and maximum as 1 << depth in int.
            if (depth > MaxBitDepth)
                throw new NotSupportedException(
                    $"JPEG 2000: Bittiefen ueber {MaxBitDepth} Bit sind nicht unterstuetzt (hier {depth}).");
        }

        var width = codestream.Width;
        var height = codestream.Height;
        var levels = codestream.Coding.DecompositionLevels;
        if (levels is < 0 or > 32)
            throw new InvalidDataException("JPEG 2000: unsinnige Zahl von Zerlegungsstufen.");
        if (width <= 0 || height <= 0 || (long)width * height > 64_000_000)
            throw new InvalidDataException("JPEG 2000: unsinnige Bildmasse.");
        if (codestream.TileWidth <= 0 || codestream.TileHeight <= 0)
            throw new InvalidDataException("JPEG 2000: unsinnige Kachelmasse.");
        var codebockBreite = codestream.Coding.CodeBlockWidth;
        var codebockHoehe = codestream.Coding.CodeBlockHeight;
        var reversible = codestream.Coding.Reversible;
        var ppx = new int[levels + 1];
        var ppy = new int[levels + 1];
        var exponenten = codestream.Coding.PrecinctExponents;
        // With no explicit sizes, both exponents are 15. Otherwise the low nibble is the x
        // exponent and the high nibble the y exponent, so 0x76 gives ppx 6 and ppy 7, a 64 by 128
        // precinct. Only resolution 0 may have a zero exponent.
        for (var r = 0; r <= levels; r++)
        {
            if (exponenten.Count == 0)
            {
                ppx[r] = 15;
                ppy[r] = 15;
            }
            else
            {
                if (exponenten.Count <= r)
                    throw new InvalidDataException("JPEG 2000: der COD nennt zu wenige Precinct-Masse.");
                ppx[r] = exponenten[r] & 0xF;
                ppy[r] = (exponenten[r] >> 4) & 0xF;
                if (r > 0 && (ppx[r] == 0 || ppy[r] == 0))
                    throw new InvalidDataException("JPEG 2000: ab Aufloesung 1 muss das Precinct-Mass groesser als 1 sein.");
            }
        }
        // This band layout of a tile clipped to the image only tells the QCD parser how many bands
        // to expect and checks that it found that many. Each tile later gets its own layout.
        var globaleTeilbaender = Jpeg2000Geometry.Subbands(
            Math.Min(codestream.TileWidth, width), Math.Min(codestream.TileHeight, height), levels);
        var quantisierung = Jpeg2000QcdParser.Parse(FindQcdSegment(data), globaleTeilbaender.Count);
        if (quantisierung.Bands.Count != globaleTeilbaender.Count)
            throw new InvalidDataException("JPEG 2000: QCD-Teilbandzahl passt nicht zur Zerlegung.");
        var guardBits = quantisierung.GuardBits;

        var compCoeff = new int[components][];
        for (var c = 0; c < components; c++) compCoeff[c] = new int[width * height];

        var tilesAcross = codestream.TilesAcross;
        var tilesDown = codestream.TilesDown;
        for (var ty = 0; ty < tilesDown; ty++)
            for (var kx = 0; kx < tilesAcross; kx++)
            {
                // Tiles are visited row by row, matching the raster numbering of TileIndex. A tile
                // with no part stops decoding.
                var tileIndex = ty * tilesAcross + kx;
                if (!tileParts.TryGetValue(tileIndex, out var parts) || parts.Count == 0)
                    throw new InvalidDataException($"JPEG 2000: die Kachel {tileIndex} fehlt im Codestream.");
                // The origin is relative to the image area. For TileXOffset 0, TileWidth 256 and
                // ImageXOffset 100, kx 1 starts at 156, and with width 300 it is clipped to 144
                // wide. The negative origin kx 0 would get is refused below.
                var tileUrspungX = codestream.TileXOffset + kx * codestream.TileWidth - codestream.ImageXOffset;
                var tileUrspungY = codestream.TileYOffset + ty * codestream.TileHeight - codestream.ImageYOffset;
                var tileBreite = Math.Min(codestream.TileWidth, width - tileUrspungX);
                var tileHoehe = Math.Min(codestream.TileHeight, height - tileUrspungY);
                if (tileUrspungX < 0 || tileUrspungY < 0 || tileBreite <= 0 || tileHoehe <= 0)
                    throw new InvalidDataException("JPEG 2000: die Kachelaufteilung passt nicht zum Bild.");

                // Each part's range is bounds-checked against data and the parts are concatenated
                // in part order, so packets may run on across part boundaries.
                var data2 = new List<byte>();
                foreach (var part in parts)
                {
                    if (part.DataOffset < 0 || part.DataLength < 0 || part.DataOffset + part.DataLength > data.Length)
                        throw new InvalidDataException("JPEG 2000: die Kacheldaten liegen ausserhalb des Codestreams.");
                    data2.AddRange(data.Slice(part.DataOffset, part.DataLength).ToArray());
                }
                var tile = data2.ToArray();
                // Bands are recomputed for the clipped tile. Exponents are copied by index from
                // the QCD, and bands past its count keep exponent 0.
                var bands = Jpeg2000Geometry.Subbands(tileBreite, tileHoehe, levels);
                var exponents = new int[bands.Count];
                for (var b = 0; b < bands.Count && b < quantisierung.Bands.Count; b++)
                    exponents[b] = quantisierung.Bands[b].Exponent;
                var compCoeffTile = new int[components][];
                for (var c = 0; c < components; c++)
                    compCoeffTile[c] = new int[tileBreite * tileHoehe];

                var precinctsx = new int[levels + 1];
                var precinctsy = new int[levels + 1];
                for (var r = 0; r <= levels; r++)
                {
                    var (bx, by) = Jpeg2000Precincts.ResolutionExtent(bands, r);
                    precinctsx[r] = Jpeg2000Precincts.Count(bx, ppx[r]);
                    precinctsy[r] = Jpeg2000Precincts.Count(by, ppy[r]);
                    // With explicit precinct sizes, the tile origin scaled down by levels - r must
                    // sit on the precinct grid. Origin 192 at levels 2, r 1, ppx 6 gives 192 >> 1
                    // = 96 and 96 & 63 = 32, so that tile is refused. Default sizes skip the
                    // check.
                    if (exponenten.Count != 0)
                    {
                        var shift = levels - r;
                        if ((tileUrspungX >> shift & ((1 << ppx[r]) - 1)) != 0 ||
                            (tileUrspungY >> shift & ((1 << ppy[r]) - 1)) != 0)
                            throw new NotSupportedException(
                                "JPEG 2000: Precincts, deren Raster nicht auf dem Kachelursprung aufsetzt, sind noch nicht unterstuetzt.");
                    }
                }
                var zustand = BuildTileState(bands, exponents, guardBits,
                    codebockBreite, codebockHoehe, components, ppx, ppy, precinctsx, precinctsy);
                // Each DecodePacket returns where the next packet begins, so pos threads through
                // the whole sequence. A sequence that differs from the encoder's misreads every
                // later packet.
                var pos = 0;
                foreach (var (layer, r, komponente, precinct) in
                    Jpeg2000Progression.Order(codestream.Coding.Progression, layers, levels, components, precinctsx, precinctsy, ppx, ppy))
                    pos = DecodePacket(tile, pos, layer, r, precinct, bands, zustand[komponente]);
                DecodeBlocksInto(zustand, compCoeffTile, tileBreite);

                var decoded = reversible
                    ? ReconstructReversible(codestream, components, tileBreite, tileHoehe, levels, compCoeffTile)
                    : ReconstructIrreversible(codestream, components, tileBreite, tileHoehe, levels, bands, quantisierung, compCoeffTile);
                // Tile rows are tileBreite long and land at the tile origin in image rows of
                // length width.
                for (var c = 0; c < components; c++)
                    for (var y = 0; y < tileHoehe; y++)
                        Array.Copy(decoded.Samples[c], y * tileBreite,
                            compCoeff[c], (tileUrspungY + y) * width + tileUrspungX, tileBreite);
            }
        return new Jpeg2000Image(width, height, components, compCoeff);
    }

    /// <summary>
    /// Runs the inverse integer wavelet in place on each component and undoes the reversible colour
    /// transform when MCT is set. Unsigned components are then shifted by 2^(depth-1) and clamped
    /// to 0..2^depth-1, so depth 8 maps -128 to 0 and 200 to 255. Signed components are left
    /// unclamped, and the input arrays become the result.
    /// </summary>
    private static Jpeg2000Image ReconstructReversible(
        Jpeg2000Codestream cs, int nc, int w, int h, int levels, int[][] compCoeff)
    {
        for (var c = 0; c < nc; c++)
            Jpeg2000Dwt.Inverse(compCoeff[c], w, h, levels);
        if (cs.Coding.UseMct)
            InverseReversibleColorTransform(compCoeff[0], compCoeff[1], compCoeff[2]);
        var samples = new int[nc][];
        for (var c = 0; c < nc; c++)
        {
            var offset = 1 << (cs.Components[c].BitDepth - 1);
            var max = (1 << cs.Components[c].BitDepth) - 1;
            var arr = compCoeff[c];
            if (!cs.Components[c].Signed)
                for (var i = 0; i < arr.Length; i++) arr[i] = Math.Clamp(arr[i] + offset, 0, max);
            samples[c] = arr;
        }
        return new Jpeg2000Image(w, h, nc, samples);
    }

    private static Jpeg2000Image ReconstructIrreversible(
        Jpeg2000Codestream cs, int nc, int w, int h, int levels,
        IReadOnlyList<Jpeg2000Band> bands, Jpeg2000QcdQuantization quant, int[][] compCoeff)
    {
        // Each band is dequantised with a step derived from depth, orientation, exponent and
        // mantissa. Positions are addressed through the band's offset in the w by h tile array.
        var real = new double[nc][];
        for (var c = 0; c < nc; c++)
        {
            real[c] = new double[w * h];
            var depth = cs.Components[c].BitDepth;
            for (var b = 0; b < bands.Count; b++)
            {
                var band = bands[b];
                var step = Jpeg2000Quantization.SubbandStepSize(depth, band.Orientation,
                    quant.Bands[b].Exponent, quant.Bands[b].Mantissa);
                for (var y = 0; y < band.Height; y++)
                    for (var x = 0; x < band.Width; x++)
                    {
                        var pos = (band.OffsetY + y) * w + (band.OffsetX + x);
                        real[c][pos] = Jpeg2000Quantization.Dequantize(compCoeff[c][pos], step, 0);
                    }
            }
        }
        for (var c = 0; c < nc; c++)
            Jpeg2000Dwt.Inverse97(real[c], w, h, levels);
        if (cs.Coding.UseMct)
            InverseIrreversibleColorTransform(real[0], real[1], real[2]);
        var samples = new int[nc][];
        for (var c = 0; c < nc; c++)
        {
            var offset = 1 << (cs.Components[c].BitDepth - 1);
            var max = (1 << cs.Components[c].BitDepth) - 1;
            var arr = new int[w * h];
            var real2 = real[c];
            for (var i = 0; i < arr.Length; i++)
            {
                // Rounds half up, so 2.5 becomes 3 and -2.5 becomes -2. The value is then shifted
                // if unsigned and clamped: depth 8 unsigned to 0..255, signed to -128..127.
                var value = (int)Math.Floor(real2[i] + 0.5) + (cs.Components[c].Signed ? 0 : offset);
                arr[i] = cs.Components[c].Signed ? Math.Clamp(value, -offset, offset - 1) : Math.Clamp(value, 0, max);
            }
            samples[c] = arr;
        }
        return new Jpeg2000Image(w, h, nc, samples);
    }

    /// <summary>
    /// Undoes the reversible colour transform in place: G = Y - floor((Cb + Cr) / 4), R = Cr + G, B
    /// = Cb + G. For Y 100, Cb 8, Cr -4 this gives G 99, R 95, B 107. The arithmetic shift floors
    /// negative sums too.
    /// </summary>
    private static void InverseReversibleColorTransform(int[] c0, int[] c1, int[] c2)
    {
        for (var i = 0; i < c0.Length; i++)
        {
            var y = c0[i];
            var cb = c1[i];
            var cr = c2[i];
            var g = y - ((cb + cr) >> 2);
            c0[i] = cr + g;
            c1[i] = g;
            c2[i] = cb + g;
        }
    }

    /// <summary>
    /// The three arrays must be equally long, since c0's length drives the loop.
    /// </summary>
    internal static void InverseIrreversibleColorTransform(double[] c0, double[] c1, double[] c2)
    {
        for (var i = 0; i < c0.Length; i++)
        {
            var y = c0[i];
            var cb = c1[i];
            var cr = c2[i];
            c0[i] = y + 1.402 * cr;
            c1[i] = y - 0.344136 * cb - 0.714136 * cr;
            c2[i] = y + 1.772 * cb;
        }
    }

    private const int MaxBitDepth = 31;

    /// <summary>
    /// Per-tile state of one code block: its rectangle inside the band, the bit-plane count set at
    /// first inclusion, the running pass total, Lblock (starting at 3 and only growing) and the
    /// bytes gathered from every packet that includes it.
    /// </summary>
    private sealed class BlockState
    {
        public Jpeg2000Band Band = null!;
        public int X0, Y0, Width, Height;
        public int Planes;
        public bool Included;
        public int Passes;
        public int Lblock = 3;
        public readonly List<byte> Data = [];
    }

    /// <summary>
    /// A precinct seen as a window over a band's block grid: origin and size in blocks, plus one
    /// inclusion and one zero-bit-plane tag tree over those blocks.
    /// </summary>
    private sealed class PrecinctState
    {
        public int OriginX, OriginY, CountX, CountY;
        public Jpeg2000TagTree Inclusion = null!;
        public Jpeg2000TagTree Zero = null!;
    }

    /// <summary>
    /// Mb is the bit-plane count before zero planes are subtracted. Blocks are kept row-major and
    /// precincts in raster order.
    /// </summary>
    private sealed class BandState
    {
        public int CountX, CountY, Mb;
        public BlockState[] Blocks = [];
        public PrecinctState[] Precincts = [];
    }

    private static BandState[][] BuildTileState(IReadOnlyList<Jpeg2000Band> bands, IReadOnlyList<int> exponents,
        int guardBits, int cbw, int cbh, int nc, IReadOnlyList<int> ppx, IReadOnlyList<int> ppy,
        IReadOnlyList<int> precinctsX, IReadOnlyList<int> precinctsY)
    {
        var teilstand = new BandState[nc][];
        for (var c = 0; c < nc; c++)
        {
            teilstand[c] = new BandState[bands.Count];
            for (var b = 0; b < bands.Count; b++)
            {
                var band = bands[b];
                var r = band.Resolution;
                var bcbw = Jpeg2000Precincts.CodeBlockSize(cbw, r, ppx[r]);
                var bcbh = Jpeg2000Precincts.CodeBlockSize(cbh, r, ppy[r]);
                // Ceiling division: a 70-wide band with 32-wide blocks gives 3 columns, the last
                // block 6 wide.
                var cdx = (band.Width + bcbw - 1) / bcbw;
                var cdy = (band.Height + bcbh - 1) / bcbh;
                var st = new BandState
                {
                    CountX = cdx,
                    CountY = cdy,
                    Mb = guardBits + exponents[b] - 1,
                    Blocks = new BlockState[cdx * cdy],
                };
                for (var y = 0; y < cdy; y++)
                    for (var x = 0; x < cdx; x++)
                    {
                        var x0 = x * bcbw;
                        var y0 = y * bcbh;
                        st.Blocks[y * cdx + x] = new BlockState
                        {
                            Band = band,
                            X0 = x0,
                            Y0 = y0,
                            Width = Math.Min(bcbw, band.Width - x0),
                            Height = Math.Min(bcbh, band.Height - y0),
                        };
                    }
                // Precinct grid of the resolution band, mapped back to code
                // blocks: the tag trees code over the blocks the precinct holds.
                var pbx = Math.Max(1, Jpeg2000Precincts.BandSize(r, ppx[r]) / bcbw);
                var pby = Math.Max(1, Jpeg2000Precincts.BandSize(r, ppy[r]) / bcbh);
                st.Precincts = new PrecinctState[precinctsX[r] * precinctsY[r]];
                for (var pprey = 0; pprey < precinctsY[r]; pprey++)
                    for (var pprex = 0; pprex < precinctsX[r]; pprex++)
                    {
                        // Precinct origins step by whole precincts measured in blocks. Edge
                        // precincts are cut to the remaining blocks and may end up with 0 columns
                        // or rows, yet their tag trees still get at least one node.
                        var ox = pprex * pbx;
                        var oy = pprey * pby;
                        var blocksx = Math.Max(0, Math.Min(pbx, cdx - ox));
                        var blocksy = Math.Max(0, Math.Min(pby, cdy - oy));
                        var groesse = Math.Max(1, blocksx * blocksy);
                        st.Precincts[pprey * precinctsX[r] + pprex] = new PrecinctState
                        {
                            OriginX = ox,
                            OriginY = oy,
                            CountX = blocksx,
                            CountY = blocksy,
                            Inclusion = Jpeg2000TagTree.Build(new int[groesse], Math.Max(1, blocksx), Math.Max(1, blocksy)),
                            Zero = Jpeg2000TagTree.Build(new int[groesse], Math.Max(1, blocksx), Math.Max(1, blocksy)),
                        };
                    }
                teilstand[c][b] = st;
            }
        }
        return teilstand;
    }

    /// <summary>
    /// Reads one packet header at pos and returns the offset after the packet body; a leading 0 bit
    /// means an empty packet. Otherwise every block of this precinct, in each band of resolution r,
    /// is visited in turn. Each contributing block yields a pass count, Lblock increments and a
    /// length, and the block bodies follow the byte-aligned header in the same order.
    /// </summary>
    private static int DecodePacket(byte[] tile, int pos, int layer, int r, int precinct,
        IReadOnlyList<Jpeg2000Band> bands, BandState[] perBand)
    {
        var br = new Jpeg2000PacketBitReader(tile, pos);
        if (br.ReadBit() == 0)
            return br.BytePosition;                     // empty packet

        var footprints = new List<(BlockState Block, int Length)>();
        for (var b = 0; b < bands.Count; b++)
        {
            if (bands[b].Resolution != r) continue;
            var state = perBand[b];
            if (precinct >= state.Precincts.Length) continue;        // precinct not in this band
            var precinctState = state.Precincts[precinct];
            for (var py = 0; py < precinctState.CountY; py++)
                for (var px = 0; px < precinctState.CountX; px++)
                {
                    var gx = precinctState.OriginX + px;
                    var gy = precinctState.OriginY + py;
                    var block = state.Blocks[gy * state.CountX + gx];
                    if (!block.Included)
                    {
                        var inclusion = precinctState.Inclusion.DecodeValue(px, py, layer + 1, br.ReadBit);
                        // The tag tree value is the first layer the block appears in. Above the
                        // current layer, the block joins later and gets no more header bits in
                        // this packet.
                        if (inclusion > layer) continue;
                        block.Included = true;
                        // The zero tree is decoded to the end with threshold 999 and the result is
                        // subtracted from Mb. A negative result is clamped to 0 in
                        // DecodeBlocksInto.
                        block.Planes = state.Mb - precinctState.Zero.DecodeValue(px, py, 999, br.ReadBit);
                    }
                    else if (br.ReadBit() == 0)
                    {
                        continue;                       // not contributed this layer
                    }
                    var passes = Jpeg2000PacketHeader.DecodeNumPasses(br);
                    while (br.ReadBit() == 1) block.Lblock++;
                    var lengthBits = block.Lblock + (int)Math.Floor(Math.Log2(passes));
                    if (lengthBits > 31)
                        throw new InvalidDataException("JPEG 2000: unsinnige Laenge der Code-Block-Daten.");
                    var length = br.ReadBits(lengthBits);
                    block.Passes += passes;
                    footprints.Add((block, length));
                }
        }
        // BytePosition steps over the stuffed byte after a trailing 0xFF.
        br.AlignToByte();
        var dataPos = br.BytePosition;
        foreach (var (block, len) in footprints)
        {
            if ((long)dataPos + len > tile.Length)
                throw new InvalidDataException("JPEG 2000: Code-Block-Daten reichen ueber das Tile hinaus.");
            for (var k = 0; k < len; k++) block.Data.Add(tile[dataPos + k]);
            dataPos += len;
        }
        return dataPos;
    }

    /// <summary>
    /// Decodes every included block that has data, using all its accumulated bytes and passes at
    /// once. The result is written at band offset plus block offset with the tile width as stride,
    /// and blocks never included stay 0.
    /// </summary>
    private static void DecodeBlocksInto(BandState[][] zustand, int[][] compCoeff, int stride)
    {
        for (var c = 0; c < zustand.Length; c++)
            foreach (var band in zustand[c])
                foreach (var block in band.Blocks)
                {
                    if (!block.Included || block.Data.Count == 0) continue;
                    var coeffb = Jpeg2000Ebcot.Decode(block.Data.ToArray(), block.Width, block.Height,
                        Math.Max(0, block.Planes), block.Band.Orientation, block.Passes);
                    for (var y = 0; y < block.Height; y++)
                        for (var x = 0; x < block.Width; x++)
                            compCoeff[c][(block.Band.OffsetY + block.Y0 + y) * stride + block.Band.OffsetX + block.X0 + x]
                                = coeffb[y * block.Width + x];
                }
    }

    /// <summary>
    /// Walks the marker segments after the SOC pair and returns the QCD payload. A byte other than
    /// 0xFF is skipped singly. The length counts its own two bytes, so the payload is length - 2
    /// bytes from i + 4. Marker 0x93 or 0x90, or the end of data, ends the walk with an error.
    /// </summary>
    private static byte[] FindQcdSegment(ReadOnlySpan<byte> data)
    {
        var pos = 0;
        var soc = IndexOf(data, 0xFF, 0x4F);
        if (soc >= 0) pos = soc;
        var i = pos + 2;
        while (i + 4 <= data.Length)
        {
            if (data[i] != 0xFF) { i++; continue; }
            var marker = data[i + 1];
            if (marker is 0x93 or 0x90) break;
            var length = (data[i + 2] << 8) | data[i + 3];
            if (length < 2 || i + 2L + length > data.Length)
                throw new InvalidDataException("JPEG 2000: Marker-Segment reicht ueber die Daten hinaus.");
            if (marker == 0x5C)
            {
                if (length < 3 || i + 2L + length > data.Length)
                    throw new InvalidDataException("JPEG 2000: QCD zu kurz.");
                return data.Slice(i + 4, length - 2).ToArray();
            }
            i += 2 + length;
        }
        throw new InvalidDataException("JPEG 2000: QCD-Marker fehlt.");
    }

    private static int IndexOf(ReadOnlySpan<byte> data, byte a, byte b)
    {
        for (var i = 0; i + 1 < data.Length; i++)
            if (data[i] == a && data[i + 1] == b) return i;
        return -1;
    }
}
