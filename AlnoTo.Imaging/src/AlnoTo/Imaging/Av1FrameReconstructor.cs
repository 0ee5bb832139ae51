/*
 * Reconstructs a single intra-coded AV1 frame into sample planes. Given a symbol encoder and a
 * tuning, it also produces the tile bytes of such a frame by running the same decode path. Run
 * finds the sequence header and the first frame payload among the OBUs, parses the frame header
 * and rejects unsupported tools. It then splits the tile group and feeds each tile to DecodeTile,
 * which descends superblocks through DecodePartition and DecodeBlock to TransformBlock;
 * TransformBlock predicts, adds the residual and writes into the planes. ApplyPostFilters then
 * runs deblocking, CDEF and loop restoration over the frame. Per-4x4 arrays keep modes, skip flags
 * and block and transform sizes that later blocks and the filters read, while the current-block
 * fields are rewritten by SetBlockState for each block. With a tuning attached, the Plan methods
 * pick partitions, modes, CFL factors and quantized coefficients by cost and hand them to the
 * coder as the symbols to write.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Dekodierung eines vollstaendigen AV1-Einzelbildes zu Bildpunkten.
/// </summary>
/// <remarks>
/// Beschraenkung: nur Einzelbilder. Rahmen, die nicht <c>FrameIsIntra</c>
/// sind, werden abgewiesen; Bewegungsausgleich gibt es hier nicht.
/// </remarks>
internal sealed class Av1FrameReconstructor
{
    internal static AlnoTo.Imaging.Av1DecodedFrame Run(
        System.ReadOnlySpan<byte> bitstream, out string reason)
    {
        reason = string.Empty;
        AlnoTo.Imaging.Av1SequenceHeader? sequence = null;
        byte[]? frameBytes = null;

        // Each payload is sliced from the whole bitstream using the OBU's offsets. A sequence
        // header that fails to parse aborts at once. A valid one only replaces any earlier one,
        // and scanning goes on.
        foreach (var obu in AlnoTo.Imaging.Av1Obu.Enumerate(bitstream))
        {
            var payload = bitstream.Slice(obu.PayloadOffset, obu.PayloadLength);
            if (obu.Type == AlnoTo.Imaging.Av1ObuType.SequenceHeader)
            {
                try { sequence = AlnoTo.Imaging.Av1SequenceHeader.Parse(payload); }
                catch (System.IO.InvalidDataException)
                {
                    reason = "AV1: der Sequenzkopf ist unbrauchbar.";
                    return null!;
                }
                continue;
            }
            if (obu.Type is AlnoTo.Imaging.Av1ObuType.FrameHeader
                or AlnoTo.Imaging.Av1ObuType.Frame)
            {
                // The payload is copied to an array because the header parser and the tile split
                // use it after the loop. The break means only the first frame OBU is ever
                // reconstructed, and sequence headers after it are never seen.
                frameBytes = payload.ToArray();
                break;
            }
        }

        // A frame that comes before any sequence header also ends here, because the loop stops at
        // the frame with sequence still null.
        if (sequence is null || frameBytes is null)
        {
            reason = "AV1: der Strom enthaelt keinen Sequenzkopf und keinen Rahmen.";
            return null!;
        }

        AlnoTo.Imaging.Av1FrameHeader header;
        try { header = AlnoTo.Imaging.Av1FrameHeader.Parse(frameBytes, sequence); }
        catch (System.IO.InvalidDataException exception)
        {
            reason = exception.Message;
            return null!;
        }

        // These checks need the parsed header flags, so they run only after parsing succeeds. The
        // first failing check supplies the reason.
        var unsupported = Unsupported(sequence, header);
        if (unsupported is not null)
        {
            reason = unsupported;
            return null!;
        }

        var reconstructor = new Av1FrameReconstructor(sequence, header);
        // TileGroupByteOffset marks where the header bits end inside the frame payload. An offset
        // equal to the payload length passes this check and yields an empty tile-group span.
        var groupStart = header.TileGroupByteOffset;
        if (groupStart < 0 || groupStart > frameBytes.Length)
        {
            reason = "AV1: der Rahmenkopf endet ausserhalb der Bytes.";
            return null!;
        }

        var groupBytes = System.MemoryExtensions.AsSpan(frameBytes, groupStart);
        var tiles = AlnoTo.Imaging.Av1TileGroup.Split(groupBytes, header);
        if (tiles.Count == 0)
        {
            reason = "AV1: die Kachelgruppe liess sich nicht zerlegen.";
            return null!;
        }

        // Each tile gets its own decoder over a copy of its bytes; tile offsets are relative to
        // groupBytes, not to frameBytes. DecodeTile recreates all CDFs and contexts, so tiles
        // share only the per-4x4 arrays and the planes.
        foreach (var tile in tiles)
        {
            var reader = new Av1SymbolDecoder(groupBytes.Slice(tile.Offset, tile.Length).ToArray(),
                header.DisableCdfUpdate);
            reconstructor.DecodeTile(reader, tile);
        }

        // The post filters run once over the whole frame after all tiles are decoded, because
        // deblocking and CDEF walk the full 4x4 grid regardless of tile edges.
        reconstructor.ApplyPostFilters();

        // The planes are MiCols*4 by MiRows*4 samples, so they can be larger than FrameWidth and
        // FrameHeight, which are passed alongside. For monochrome streams the subsampling values
        // handed on are 1, as set in the constructor.
        return new AlnoTo.Imaging.Av1DecodedFrame(reconstructor._planes,
            header.FrameWidth, header.FrameHeight, sequence.BitDepth,
            reconstructor._subX, reconstructor._subY, sequence.Monochrome,
            sequence.MatrixCoefficients, sequence.FullRangeColor);
    }

    /// <summary>
    /// Returns the reason for the first check that matches, in the order written, or null when the
    /// frame uses only tools this class reconstructs. Superres is detected by UpscaledWidth
    /// differing from FrameWidth.
    /// </summary>
    private static string? Unsupported(
        AlnoTo.Imaging.Av1SequenceHeader sequence,
        AlnoTo.Imaging.Av1FrameHeader header)
    {
        if (!header.FrameIsIntra)
        {
            return "AV1: nur Einzelbilder (Intra-Rahmen) werden rekonstruiert.";
        }
        if (header.UsingQMatrix)
        {
            return "AV1: der Rahmen benutzt Quantisierungsmatrizen (using_qmatrix) — "
                + "die normative Tabelle Quantizer_Matrix ist hier nicht hinterlegt; "
                + "ohne sie waere jeder Koeffizient falsch zurueckgerechnet.";
        }
        if (header.DeltaQPresent)
        {
            return "AV1: der Rahmen traegt eine blockweise Quantisierungsabweichung "
                + "(delta_q_present) — die Fortschreibung ist hier nicht umgesetzt.";
        }
        if (header.DeltaLfPresent)
        {
            return "AV1: der Rahmen traegt eine blockweise Filterpegel-Abweichung "
                + "(delta_lf_present) — sie ist hier nicht umgesetzt.";
        }
        if (header.Segmentation.Enabled)
        {
            return "AV1: Segmentierung wird nicht ausgewertet.";
        }
        if (header.AllowIntraBlockCopy)
        {
            return "AV1: Intra-Block-Copy wird nicht ausgewertet.";
        }
        if (header.AllowScreenContentTools)
        {
            return "AV1: die Bildschirminhalt-Werkzeuge (Palette) werden nicht ausgewertet.";
        }
        if (header.UpscaledWidth != header.FrameWidth)
        {
            return "AV1: Ueberabtastung (use_superres) wird nicht ausgewertet.";
        }
        if (sequence.BitDepth is not (8 or 10 or 12))
        {
            return "AV1: 8, 10 oder 12 Bit je Komponente (hier "
                + sequence.BitDepth + ").";
        }
        return null;
    }

    #region Dekodierer

    private readonly AlnoTo.Imaging.Av1SequenceHeader _sequence;
    private AlnoTo.Imaging.Av1FrameHeader _header;
    private readonly AlnoTo.Imaging.Av1FramePlane[] _planes;
    private readonly int _numPlanes;
    /// <summary>
    /// For monochrome streams both shifts are forced to 1 even though only plane 0 exists; chroma
    /// work is gated through _numPlanes and _hasChroma.
    /// </summary>
    private readonly int _subX;
    private readonly int _subY;
    private readonly int _bitDepth;

    /// <summary>Flaeche in Vier-mal-vier-Bildpunkt-Feldern.</summary>
    private readonly int _miCols;
    /// <summary>
    /// Together with _miCols this fixes the row-major layout of the per-4x4 arrays: index row *
    /// _miCols + col.
    /// </summary>
    private readonly int _miRows;
    /// <summary>
    /// The superblock side in 4x4 units, from Width4 of the superblock size. It is the step of the
    /// superblock loop in DecodeTile and sizes the decoded-flag grids.
    /// </summary>
    private readonly int _sbSize4;
    private readonly AlnoTo.Imaging.Av1BlockSize _sbSize;

    // Modi und Block-Groessen je 4x4-Feld des gesamten Bildes.
    private readonly AlnoTo.Imaging.Av1IntraMode[] _yModes;
    private readonly AlnoTo.Imaging.Av1IntraMode[] _uvModes;
    /// <summary>
    /// _miSizes and _skips are written only after a block's residual, while the mode arrays are
    /// written before it. Neighbours read all of them through the *At helpers, with fallback values
    /// outside the frame.
    /// </summary>
    private readonly AlnoTo.Imaging.Av1BlockSize[] _miSizes;
    private readonly bool[] _skips;
    /// <summary>
    /// Holds the luma transform size chosen by ReadBlockTxSize for every 4x4 the block covers;
    /// TxDepthContext reads the neighbours' entries from here.
    /// </summary>
    private readonly AlnoTo.Imaging.Av1TransformSize[] _interTxSizes;
    /// <summary>
    /// Luma transform type per 4x4, written by ReadTransformType and read back by ComputeTxType for
    /// the same transform block.
    /// </summary>
    private readonly AlnoTo.Imaging.Av1TransformType[] _txTypes;

    // Was die Schleifenfilter brauchen: die Transformationsgroesse je 4x4-Feld.
    private readonly AlnoTo.Imaging.Av1TransformSize[][] _lfTxSizes;

    // -1: noch keine Staerke in diesem 64x64-Bereich gelesen.
    private readonly int[] _cdefIndex;

    // Den je Kachel neu angelegten Lesestatus.
    private AlnoTo.Imaging.IAv1SymbolCoder _reader = null!;
    /// <summary>
    /// The mode CDFs, coefficient CDFs and coefficient context are recreated for every tile in
    /// DecodeTile, so adaptation never carries from one tile to the next.
    /// </summary>
    private AlnoTo.Imaging.Av1CdfContext _cdf = null!;
    private AlnoTo.Imaging.Av1CoefficientCdfs _coefficientCdfs = null!;
    private AlnoTo.Imaging.Av1CoefficientContext _coefficients = null!;

    /// <summary>
    /// Half-open bounds of the current tile in 4x4 units. IsInside uses them, so neighbours in
    /// another tile count as unavailable, just like positions outside the frame.
    /// </summary>
    private int _miRowStart;
    private int _miRowEnd;
    private int _miColStart;
    private int _miColEnd;
    /// <summary>
    /// Per-plane availability grid for the current superblock, rebuilt by ClearBlockDecodedFlags.
    /// Index 0 in each dimension stands for position -1, the row above or the column to the left.
    /// </summary>
    private bool[][][] _blockDecoded = null!;

    // Der gerade dekodierte Block (MiRow/MiCol, MiSize, Nachbarschaft).
    private int _miRow;
    private int _miCol;
    private AlnoTo.Imaging.Av1BlockSize _miSize;
    /// <summary>
    /// False for the even-row or even-column half of thin blocks under subsampling, and always
    /// false for monochrome. The chroma availability flags below follow this value.
    /// </summary>
    private bool _hasChroma;
    private bool _availU;
    private bool _availL;
    private bool _availUChroma;
    private bool _availLChroma;
    private bool _skip;
    private AlnoTo.Imaging.Av1IntraMode _yMode;
    private AlnoTo.Imaging.Av1IntraMode _uvMode;
    private int _angleDeltaY;
    private int _angleDeltaUv;
    private bool _useFilterIntra;
    private int _filterIntraMode;
    /// <summary>
    /// Signed CFL factors as read. Each is zero when its component's sign class is 0.
    /// </summary>
    private int _cflAlphaU;
    private int _cflAlphaV;

    /// <summary>TxSize des Blocks (<c>read_tx_size</c> oder blockweise 4x4).</summary>
    private AlnoTo.Imaging.Av1TransformSize _txSize;

    /// <summary>
    /// Set by ForEachTransformBlock to the current 64x64 area's position inside its superblock, in
    /// luma 4x4 units, masked with 15 or 31.
    /// </summary>
    private int _subBlockMiRow;
    private int _subBlockMiCol;
    /// <summary>
    /// Right and bottom edge, in luma samples, of the last luma transform block handled. CflLumaAc
    /// clamps its luma reads to these values, so the luma of an area must be processed before its
    /// chroma.
    /// </summary>
    private int _maxLumaW;
    private int _maxLumaH;

    /// <summary>Aktuelle Verschachtelungstiefe der Aufteilung.</summary>
    private int _partitionDepth;

    // Nur beim Kodieren gesetzt: Quelle und Einstellungen der Planung.
    private AlnoTo.Imaging.Av1EncoderTuning? _encoder;

    // Planwerte des Kodierers fuer den kommenden Block.
    private bool _planSkip;
    /// <summary>
    /// These plan values are passed as the planned symbols on every Symbol call. When decoding,
    /// _encoder is null, PlanBlockModes never runs, and they keep their default values.
    /// </summary>
    private AlnoTo.Imaging.Av1IntraMode _planYMode;
    private int _planAngleDeltaY;
    private AlnoTo.Imaging.Av1IntraMode _planUvMode;
    private bool _planCfl;
    private int _planCflAlphaU;
    private int _planCflAlphaV;
    private int _planAngleDeltaUv;
    private AlnoTo.Imaging.Av1TransformType _planLumaTxType;

    /// <summary>
    /// Every per-4x4 array and the planes are sized from the header's MiCols and MiRows.
    /// AllocateRestoration runs last because it reads _header, _numPlanes and the subsampling
    /// shifts assigned above.
    /// </summary>
    private Av1FrameReconstructor(
        AlnoTo.Imaging.Av1SequenceHeader sequence,
        AlnoTo.Imaging.Av1FrameHeader header)
    {
        _sequence = sequence;
        _header = header;
        _bitDepth = sequence.BitDepth;
        _numPlanes = sequence.Monochrome ? 1 : 3;
        _subX = sequence.Monochrome ? 1 : sequence.SubsamplingX;
        _subY = sequence.Monochrome ? 1 : sequence.SubsamplingY;
        _miCols = header.MiCols;
        _miRows = header.MiRows;
        // The superblock size sets the root of each partition tree, and it decides the 15 or 31
        // masks used to place transform blocks within a superblock.
        _sbSize = sequence.Use128x128Superblock
            ? AlnoTo.Imaging.Av1BlockSize.Block128x128
            : AlnoTo.Imaging.Av1BlockSize.Block64x64;
        _sbSize4 = AlnoTo.Imaging.Av1Partition.Width4(_sbSize);

        var lumaWidth = _miCols * 4;
        var lumaHeight = _miRows * 4;
        _planes = new AlnoTo.Imaging.Av1FramePlane[_numPlanes];
        // Chroma planes are the luma size shifted by the subsampling. Example: 4:2:0 with MiCols
        // 30 gives 120 luma samples and 60 chroma samples per row.
        _planes[0] = new AlnoTo.Imaging.Av1FramePlane(lumaWidth, lumaHeight);
        for (var plane = 1; plane < _numPlanes; plane++)
        {
            _planes[plane] = new AlnoTo.Imaging.Av1FramePlane(
                lumaWidth >> _subX, lumaHeight >> _subY);
        }

        var count = _miCols * _miRows;
        _yModes = new AlnoTo.Imaging.Av1IntraMode[count];
        _uvModes = new AlnoTo.Imaging.Av1IntraMode[count];
        _miSizes = new AlnoTo.Imaging.Av1BlockSize[count];
        _skips = new bool[count];
        _interTxSizes = new AlnoTo.Imaging.Av1TransformSize[count];
        _txTypes = new AlnoTo.Imaging.Av1TransformType[count];
        _lfTxSizes = new AlnoTo.Imaging.Av1TransformSize[_numPlanes][];
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            _lfTxSizes[plane] = new AlnoTo.Imaging.Av1TransformSize[count];
        }
        _cdefIndex = new int[count];
        // -1 marks 64x64 areas whose CDEF index has not been read; CdefBlock leaves such areas
        // unfiltered.
        System.Array.Fill(_cdefIndex, -1);
        AllocateRestoration();
    }

    /// <summary>
    /// <c>decode_tile</c>: Kontexte zuruecksetzen, dann die Superbloecke der
    /// Kachel in Zeilenfolge.
    /// </summary>
    private void DecodeTile(
        AlnoTo.Imaging.IAv1SymbolCoder reader, AlnoTo.Imaging.Av1TileData tile)
    {
        // _reader stays this tile's coder for every Symbol, Literal and Bool call until the next
        // tile starts. Encode passes a symbol encoder here instead of a decoder.
        _reader = reader;
        _cdf = AlnoTo.Imaging.Av1CdfContext.CreateDefault();
        _coefficientCdfs = AlnoTo.Imaging.Av1CoefficientCdfs.CreateDefault(_header.BaseQIdx);
        _coefficients = new AlnoTo.Imaging.Av1CoefficientContext(
            _numPlanes, _miCols, _miRows, _subX, _subY);
        _coefficients.Reset();
        // Reads the entry at tile.Row + 1 and tile.Column + 1, so each start list needs an end
        // entry past the last tile.
        _miRowStart = _header.MiRowStarts[tile.Row];
        _miRowEnd = _header.MiRowStarts[tile.Row + 1];
        _miColStart = _header.MiColStarts[tile.Column];
        _miColEnd = _header.MiColStarts[tile.Column + 1];
        // Loop restoration references restart from their mid values at every tile.
        ResetRestorationReferences();

        // Superblocks are visited in raster order inside the tile. For each one, the decoded flags
        // are reset first, restoration coefficients are read next, and the partition tree comes
        // last, following the bit order.
        for (var r = _miRowStart; r < _miRowEnd; r += _sbSize4)
        {
            for (var c = _miColStart; c < _miColEnd; c += _sbSize4)
            {
                ClearBlockDecodedFlags(r, c);
                ReadLoopRestoration(r, c, _sbSize);
                _partitionDepth = 0;
                DecodePartition(r, c, _sbSize);
            }
        }
    }

    /// <summary>
    /// <c>clear_block_decoded_flags</c>: die Zeile darueber und die Spalte
    /// links gelten als dekodiert, soweit sie in der Kachel liegen.
    /// </summary>
    private void ClearBlockDecodedFlags(int r, int c)
    {
        // Example, luma with 64x64 superblocks and 10 columns left in the tile: sbWidth4 is 10, so
        // the top row is marked for x = -1..9 and stays false for x = 10..16. The left column is
        // marked down to sbHeight4 - 1, and the corner (-1,-1) is true.
        _blockDecoded = new bool[_numPlanes][][];
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            var subX = plane > 0 ? _subX : 0;
            var subY = plane > 0 ? _subY : 0;
            // These count the tile's remaining 4x4 units in this plane from the superblock origin.
            // They may exceed the superblock size, in which case the whole top row and left column
            // are marked.
            var sbWidth4 = (_miColEnd - c) >> subX;
            var sbHeight4 = (_miRowEnd - r) >> subY;
            var rows = (_sbSize4 >> subY) + 2;
            var cols = (_sbSize4 >> subX) + 2;
            var grid = new bool[rows][];
            for (var i = 0; i < rows; i++)
            {
                grid[i] = new bool[cols];
            }
            for (var y = -1; y <= _sbSize4 >> subY; y++)
            {
                for (var x = -1; x <= _sbSize4 >> subX; x++)
                {
                    grid[y + 1][x + 1] = (y < 0 && x < sbWidth4) || (x < 0 && y < sbHeight4);
                }
            }
            // The left column's cell at y equal to the superblock height is forced false, so
            // below-left is never available past the superblock's last row.
            grid[(_sbSize4 >> subY) + 1][0] = false;
            _blockDecoded[plane] = grid;
        }
    }

    /// <summary>
    /// Positions outside the grid, that is beyond one row or column past the superblock, read as
    /// not decoded.
    /// </summary>
    private bool BlockDecoded(int plane, int y, int x)
    {
        var grid = _blockDecoded[plane];
        var row = y + 1;
        var col = x + 1;
        return row >= 0 && row < grid.Length && col >= 0 && col < grid[row].Length && grid[row][col];
    }

    /// <summary>
    /// Writes outside the grid are dropped, so transform blocks that reach past the superblock
    /// leave the grid unchanged.
    /// </summary>
    private void SetBlockDecoded(int plane, int y, int x)
    {
        var grid = _blockDecoded[plane];
        var row = y + 1;
        var col = x + 1;
        if (row >= 0 && row < grid.Length && col >= 0 && col < grid[row].Length)
        {
            grid[row][col] = true;
        }
    }

    /// <summary>
    /// A position counts as available only if it lies in the current tile, so frame edges and tile
    /// edges are treated alike.
    /// </summary>
    private bool IsInside(int r, int c)
        => c >= _miColStart && c < _miColEnd && r >= _miRowStart && r < _miRowEnd;

    /// <summary>
    /// <c>decode_partition</c>. Beim Kodieren liefert der Plan das Symbol.
    /// </summary>
    private void DecodePartition(int r, int c, AlnoTo.Imaging.Av1BlockSize bSize)
    {
        // Returns without reading anything when the position is outside the frame or Split
        // recursion is past PartitionDepthLimit. The four recursive Split calls rely on this to
        // skip quadrants beyond the bottom or right edge.
        if (r >= _miRows || c >= _miCols || _partitionDepth > PartitionDepthLimit)
        {
            return;
        }
        var availU = IsInside(r - 1, c);
        var availL = IsInside(r, c - 1);
        var halfBlock4 = AlnoTo.Imaging.Av1Partition.Width4(bSize) >> 1;
        var quarterBlock4 = halfBlock4 >> 1;
        // hasRows and hasCols tell whether the second half starts inside the frame. Example: a
        // 64x64 at r = 24 with MiRows 30 has halfBlock4 8, and 24 + 8 = 32 is not below 30, so
        // hasRows is false.
        var hasRows = r + halfBlock4 < _miRows;
        var hasCols = c + halfBlock4 < _miCols;
        // The plan is fetched before the symbol is read so that an encoder can write it. Without a
        // tuning, the planned value is None.
        var planned = _encoder is null
            ? AlnoTo.Imaging.Av1PartitionType.None
            : PlanPartition(r, c, bSize, hasRows, hasCols);

        AlnoTo.Imaging.Av1PartitionType partition;
        // Below 8x8 no partition symbol is read. When only one half fits, a single bool chooses
        // between split and the one partition that fits. When neither half fits, split is implied
        // and nothing is read.
        if (bSize < AlnoTo.Imaging.Av1BlockSize.Block8x8)
        {
            partition = AlnoTo.Imaging.Av1PartitionType.None;
        }
        else if (hasRows && hasCols)
        {
            partition = (AlnoTo.Imaging.Av1PartitionType)_reader.Symbol(
                PartitionCdf(r, c, bSize, availU, availL), (int)planned);
        }
        else if (hasCols)
        {
            partition = ReadSplitOr(r, c, bSize, availU, availL, true,
                planned == AlnoTo.Imaging.Av1PartitionType.Split)
                ? AlnoTo.Imaging.Av1PartitionType.Split
                : AlnoTo.Imaging.Av1PartitionType.Horizontal;
        }
        else if (hasRows)
        {
            partition = ReadSplitOr(r, c, bSize, availU, availL, false,
                planned == AlnoTo.Imaging.Av1PartitionType.Split)
                ? AlnoTo.Imaging.Av1PartitionType.Split
                : AlnoTo.Imaging.Av1PartitionType.Vertical;
        }
        else
        {
            partition = AlnoTo.Imaging.Av1PartitionType.Split;
        }

        // Subsize returns null for combinations without a valid subsize, and the block is then
        // decoded whole at bSize. split falls back to sub when the split subsize is missing.
        var subSize = AlnoTo.Imaging.Av1Partition.Subsize(partition, bSize);
        var splitSize = AlnoTo.Imaging.Av1Partition.Subsize(
            AlnoTo.Imaging.Av1PartitionType.Split, bSize);
        if (!subSize.HasValue)
        {
            DecodeBlock(r, c, bSize);
            return;
        }
        var sub = subSize.Value;
        var split = splitSize.GetValueOrDefault(sub);

        switch (partition)
        {
            case AlnoTo.Imaging.Av1PartitionType.None:
                DecodeBlock(r, c, sub);
                break;
            // The second half of a horizontal or vertical partition is skipped when it starts
            // outside the frame.
            case AlnoTo.Imaging.Av1PartitionType.Horizontal:
                DecodeBlock(r, c, sub);
                if (hasRows)
                {
                    DecodeBlock(r + halfBlock4, c, sub);
                }
                break;
            case AlnoTo.Imaging.Av1PartitionType.Vertical:
                DecodeBlock(r, c, sub);
                if (hasCols)
                {
                    DecodeBlock(r, c + halfBlock4, sub);
                }
                break;
            case AlnoTo.Imaging.Av1PartitionType.Split:
                // Depth counts only Split recursion. It is restored afterwards, so sibling
                // subtrees start at the same depth.
                _partitionDepth++;
                DecodePartition(r, c, sub);
                DecodePartition(r, c + halfBlock4, sub);
                DecodePartition(r + halfBlock4, c, sub);
                DecodePartition(r + halfBlock4, c + halfBlock4, sub);
                _partitionDepth--;
                break;
            // The A and B variants combine two split-size quarters with one half-size block,
            // decoded in the order of their positions.
            case AlnoTo.Imaging.Av1PartitionType.HorizontalA:
                DecodeBlock(r, c, split);
                DecodeBlock(r, c + halfBlock4, split);
                DecodeBlock(r + halfBlock4, c, sub);
                break;
            case AlnoTo.Imaging.Av1PartitionType.HorizontalB:
                DecodeBlock(r, c, sub);
                DecodeBlock(r + halfBlock4, c, split);
                DecodeBlock(r + halfBlock4, c + halfBlock4, split);
                break;
            case AlnoTo.Imaging.Av1PartitionType.VerticalA:
                DecodeBlock(r, c, split);
                DecodeBlock(r + halfBlock4, c, split);
                DecodeBlock(r, c + halfBlock4, sub);
                break;
            case AlnoTo.Imaging.Av1PartitionType.VerticalB:
                DecodeBlock(r, c, sub);
                DecodeBlock(r, c + halfBlock4, split);
                DecodeBlock(r + halfBlock4, c + halfBlock4, split);
                break;
            // Four strips, each a quarter of the block tall. The fourth is decoded only when its
            // top row is inside the frame; the others rely on DecodeBlock's own frame check.
            case AlnoTo.Imaging.Av1PartitionType.Horizontal4:
                DecodeBlock(r, c, sub);
                DecodeBlock(r + quarterBlock4, c, sub);
                DecodeBlock(r + (2 * quarterBlock4), c, sub);
                if (r + (3 * quarterBlock4) < _miRows)
                {
                    DecodeBlock(r + (3 * quarterBlock4), c, sub);
                }
                break;
            // Every remaining partition type is decoded as four vertical strips, the fourth only
            // when it starts inside the frame.
            default:
                DecodeBlock(r, c, sub);
                DecodeBlock(r, c + quarterBlock4, sub);
                DecodeBlock(r, c + (2 * quarterBlock4), sub);
                if (c + (3 * quarterBlock4) < _miCols)
                {
                    DecodeBlock(r, c + (3 * quarterBlock4), sub);
                }
                break;
        }
    }

    /// <summary>
    /// Die Aufteilungs-CDF nach Blockbreite und den kleineren Nachbarn oben und links.
    /// </summary>
    private ushort[] PartitionCdf(int r, int c, AlnoTo.Imaging.Av1BlockSize bSize,
        bool availU, bool availL)
    {
        // bsl is the ceiling log2 of the width in 4x4 units, 1 for 8x8 up to 5 for 128x128, and it
        // picks the table. Example: a 32x32 (bsl 3) with a 16-wide block above and a 32-tall block
        // to the left gives above true, left false, ctx 1.
        var bsl = Log2(AlnoTo.Imaging.Av1Partition.Width4(bSize));
        // Neighbour sizes come from _miSizes, which a block fills only after its residual. An
        // unavailable neighbour adds nothing to the context.
        var above = availU && Log2(AlnoTo.Imaging.Av1Partition.Width4(MiSizeAt(r - 1, c))) < bsl;
        var left = availL && Log2(AlnoTo.Imaging.Av1Partition.Height4(MiSizeAt(r, c - 1))) < bsl;
        var ctx = ((left ? 1 : 0) * 2) + (above ? 1 : 0);
        return bsl switch
        {
            1 => _cdf.PartitionW8[ctx],
            2 => _cdf.PartitionW16[ctx],
            3 => _cdf.PartitionW32[ctx],
            4 => _cdf.PartitionW64[ctx],
            _ => _cdf.PartitionW128[ctx]
        };
    }

    /// <summary>
    /// <c>split_or_horz</c>/<c>split_or_vert</c>: ein Bool, dessen
    /// Wahrscheinlichkeit aus den Gewichten der Aufteilungs-CDF stammt.
    /// </summary>
    private bool ReadSplitOr(int r, int c, AlnoTo.Imaging.Av1BlockSize bSize,
        bool availU, bool availL, bool horizontal, bool split)
    {
        // The CDF is cumulative and its last entry is not a symbol, so symbols counts only real
        // entries. Weight gives the width of one symbol's interval, and 0 for index 0 or an index
        // out of range.
        var partitionCdf = PartitionCdf(r, c, bSize, availU, availL);
        var symbols = partitionCdf.Length - 1;

        int Weight(int index)
            => index > 0 && index < symbols ? partitionCdf[index] - partitionCdf[index - 1] : 0;

        int sum;
        if (horizontal)
        {
            // Each direction sums the weights of its own list of partition symbols. The last index
            // in each list is left out for 128x128 blocks.
            sum = Weight(2) + Weight(3) + Weight(4) + Weight(6) + Weight(7);
            if (bSize != AlnoTo.Imaging.Av1BlockSize.Block128x128)
            {
                sum += Weight(9);
            }
        }
        else
        {
            sum = Weight(1) + Weight(3) + Weight(4) + Weight(5) + Weight(6);
            if (bSize != AlnoTo.Imaging.Av1BlockSize.Block128x128)
            {
                sum += Weight(8);
            }
        }
        // Builds a two-symbol CDF in the same cumulative form, which gives symbol 1 (split) a
        // probability of sum/32768. Example: sum 12000 gives {20768, 32768, 0}, so split costs
        // about 1.45 bits.
        var boolCdf = new ushort[] { (ushort)int.Clamp(32768 - sum, 0, 32768), 32768, 0 };
        return _reader.Symbol(boolCdf, split ? 1 : 0) != 0;
    }

    /// <summary><c>decode_block</c>.</summary>
    private void DecodeBlock(int r, int c, AlnoTo.Imaging.Av1BlockSize subSize)
    {
        // Blocks that start outside the frame are dropped, which trims partitions overhanging the
        // right or bottom edge.
        if (r >= _miRows || c >= _miCols)
        {
            return;
        }
        // Must come first: mode info, transform size and residual all read the current-block
        // fields this call sets.
        SetBlockState(r, c, subSize);
        var bw4 = AlnoTo.Imaging.Av1Partition.Width4(subSize);
        var bh4 = AlnoTo.Imaging.Av1Partition.Height4(subSize);
        IntraFrameModeInfo();
        ReadBlockTxSize();
        // A skipped block clears the above and left coefficient contexts over its area, since no
        // coefficients are read for it.
        if (_skip)
        {
            ResetBlockContext(bw4, bh4);
        }
        // Modes are stored for every covered 4x4 before the residual. The uv mode is stored only
        // for blocks that carry chroma, so a chroma-less thin block leaves the earlier uv mode in
        // place.
        for (var y = 0; y < bh4; y++)
        {
            for (var x = 0; x < bw4; x++)
            {
                Store(r + y, c + x, _yModes, _yMode);
                if (_hasChroma)
                {
                    Store(r + y, c + x, _uvModes, _uvMode);
                }
            }
        }
        Residual();
        // Skip and block size are stored only after the residual. ReadSkip and PartitionCdf of
        // later blocks read them as neighbour context.
        for (var y = 0; y < bh4; y++)
        {
            for (var x = 0; x < bw4; x++)
            {
                Store(r + y, c + x, _skips, _skip);
                Store(r + y, c + x, _miSizes, _miSize);
            }
        }
    }

    /// <summary>Lage, Groesse und Nachbarschaft des kommenden Blocks.</summary>
    private void SetBlockState(int r, int c, AlnoTo.Imaging.Av1BlockSize subSize)
    {
        _miRow = r;
        _miCol = c;
        _miSize = subSize;
        var bw4 = AlnoTo.Imaging.Av1Partition.Width4(subSize);
        var bh4 = AlnoTo.Imaging.Av1Partition.Height4(subSize);
        // Example with 4:2:0: a 4x4 block at row 2 (even) carries no chroma, and the 4x4 at row 3
        // then codes the chroma covering both rows. One-wide blocks at even columns behave the
        // same way.
        if (bh4 == 1 && _subY == 1 && (r & 1) == 0)
        {
            _hasChroma = false;
        }
        else if (bw4 == 1 && _subX == 1 && (c & 1) == 0)
        {
            _hasChroma = false;
        }
        else
        {
            // Monochrome has only one plane, so _hasChroma is false for every block there.
            _hasChroma = _numPlanes > 1;
        }
        _availU = IsInside(r - 1, c);
        _availL = IsInside(r, c - 1);
        _availUChroma = _availU;
        _availLChroma = _availL;
        if (_hasChroma)
        {
            // A thin block that carries chroma sits on an odd row or column, so its chroma
            // neighbour above or to the left is two 4x4 units away.
            if (_subY == 1 && bh4 == 1)
            {
                _availUChroma = IsInside(r - 2, c);
            }
            if (_subX == 1 && bw4 == 1)
            {
                _availLChroma = IsInside(r, c - 2);
            }
        }
        else
        {
            _availUChroma = false;
            _availLChroma = false;
        }
    }

    /// <summary><c>reset_block_context</c> fuer uebersprungene Bloecke.</summary>
    private void ResetBlockContext(int bw4, int bh4)
    {
        // Only the planes this block codes are cleared. Ranges are in plane 4x4 units: with 4:2:0,
        // a block at miCol 4 with bw4 4 clears chroma columns 2 and 3.
        for (var plane = 0; plane < 1 + ((_hasChroma ? 1 : 0) * 2); plane++)
        {
            var subX = plane > 0 ? _subX : 0;
            var subY = plane > 0 ? _subY : 0;
            for (var col = _miCol >> subX; col < (_miCol + bw4) >> subX; col++)
            {
                _coefficients.ClearAbove(plane, col);
            }
            for (var row = _miRow >> subY; row < (_miRow + bh4) >> subY; row++)
            {
                _coefficients.ClearLeft(plane, row);
            }
        }
    }

    /// <summary><c>intra_frame_mode_info</c>.</summary>
    private void IntraFrameModeInfo()
    {
        // With a tuning, this block's plan is computed before any symbol, so every Symbol call
        // below receives its planned value.
        if (_encoder is not null)
        {
            PlanBlockModes();
        }
        // The order skip, cdef, delta q, y mode, angle, uv mode, CFL alphas, uv angle, filter
        // intra follows the bitstream. ReadCdef depends on _skip being set first.
        _skip = ReadSkip();
        ReadCdef();
        ReadDeltaQIndex();
        _yMode = (AlnoTo.Imaging.Av1IntraMode)_reader.Symbol(
            IntraFrameYModeCdf(), (int)_planYMode);
        _angleDeltaY = ReadAngleDelta(_yMode, _planAngleDeltaY);
        _uvMode = AlnoTo.Imaging.Av1IntraMode.Dc;
        _angleDeltaUv = 0;
        _cflAlphaU = 0;
        _cflAlphaV = 0;
        var isCfl = false;
        if (_hasChroma)
        {
            if (CflAllowed())
            {
                // With CFL allowed, the uv alphabet has one extra symbol whose value equals
                // Av1IntraMode.Invalid. Reading it means CFL, and the stored uv mode becomes Dc.
                var symbol = _reader.Symbol(_cdf.UvModeCfl[(int)_yMode],
                    (int)(_planCfl ? AlnoTo.Imaging.Av1IntraMode.Invalid : _planUvMode));
                isCfl = symbol == (int)AlnoTo.Imaging.Av1IntraMode.Invalid;
                _uvMode = isCfl
                    ? AlnoTo.Imaging.Av1IntraMode.Dc
                    : (AlnoTo.Imaging.Av1IntraMode)symbol;
                UvModeIsCfl = isCfl;
            }
            else
            {
                _uvMode = (AlnoTo.Imaging.Av1IntraMode)_reader.Symbol(
                    _cdf.UvMode[(int)_yMode], (int)_planUvMode);
                UvModeIsCfl = false;
            }
            if (isCfl)
            {
                ReadCflAlphas();
            }
            // The uv angle delta is read for the resolved uv mode, so a CFL block, whose uv mode
            // is Dc, reads no delta.
            _angleDeltaUv = ReadAngleDelta(_uvMode, _planAngleDeltaUv);
        }
        else
        {
            UvModeIsCfl = false;
        }
        FilterIntraModeInfo();
    }

    /// <summary>Der Farbmodus des Blocks ist UV_CFL_PRED.</summary>
    private bool UvModeIsCfl { get; set; }

    /// <summary><c>is_cfl_allowed</c>.</summary>
    private bool CflAllowed()
    {
        // Lossy frames allow CFL for blocks up to 32 on both sides: 32x16 qualifies, 64x16 does
        // not. Lossless frames allow it only when the chroma residual is 4x4; an invalid chroma
        // size yields null, which never equals Block4x4.
        if (!_header.CodedLossless)
        {
            return int.Max(AlnoTo.Imaging.Av1Partition.Width(_miSize),
                AlnoTo.Imaging.Av1Partition.Height(_miSize)) <= 32;
        }
        return PlaneResidualSize(_miSize, 1) == AlnoTo.Imaging.Av1BlockSize.Block4x4;
    }

    /// <summary>
    /// Unit arrays are sized from the header given to the constructor. FilteredWith later swaps the
    /// header but keeps using these arrays.
    /// </summary>
    private void AllocateRestoration()
    {
        _lrType = new AlnoTo.Imaging.Av1RestorationType[_numPlanes][];
        _lrWiener = new int[_numPlanes][][];
        _lrSgrSet = new int[_numPlanes][];
        _lrSgrXqd = new int[_numPlanes][][];
        _lrUnitCols = new int[_numPlanes];
        _lrUnitRows = new int[_numPlanes];
        _refLrWiener = new int[_numPlanes][][];
        _refSgrXqd = new int[_numPlanes][];

        for (var plane = 0; plane < _numPlanes; plane++)
        {
            var subX = plane > 0 ? _subX : 0;
            var subY = plane > 0 ? _subY : 0;
            // A missing or zero unit size leaves one unit per plane. ReadLoopRestoration and
            // RestoreBlock skip planes whose size is zero or less.
            var unitSize = plane < _header.LoopRestorationSize.Count
                ? _header.LoopRestorationSize[plane] : 0;

            var unitRows = 1;
            var unitCols = 1;
            if (unitSize > 0)
            {
                // Unit counts use the plane size rounded by the subsampling, with UpscaledWidth
                // for the width. Example: unit 64, 4:2:0 chroma, FrameHeight 301 gives Round2(301,
                // 1) = 151 and (151 + 32) / 64 = 2 unit rows.
                unitRows = CountUnitsInFrame(unitSize,
                    Round2(_header.FrameHeight, subY));
                unitCols = CountUnitsInFrame(unitSize,
                    Round2(_header.UpscaledWidth, subX));
            }

            _lrUnitRows[plane] = unitRows;
            _lrUnitCols[plane] = unitCols;
            var units = unitRows * unitCols;
            _lrType[plane] = new AlnoTo.Imaging.Av1RestorationType[units];
            _lrSgrSet[plane] = new int[units];
            _lrWiener[plane] = new int[units][];
            _lrSgrXqd[plane] = new int[units][];
            for (var u = 0; u < units; u++)
            {
                _lrWiener[plane][u] = new int[6];
                _lrSgrXqd[plane][u] = new int[2];
            }

            // Two passes of three reference taps plus two sgr references per plane, reset at every
            // tile by ResetRestorationReferences.
            _refLrWiener[plane] = [new[] { 0, 0, 0 }, new[] { 0, 0, 0 }];
            _refSgrXqd[plane] = new int[2];
        }
    }

    /// <summary>
    /// Must run at the start of every tile before any ReadLrUnit, because the differential coding
    /// is relative to these values.
    /// </summary>
    private void ResetRestorationReferences()
    {
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            for (var pass = 0; pass < 2; pass++)
            {
                _refSgrXqd[plane][pass] = SgrprojXqdMid[pass];
                for (var i = 0; i < 3; i++)
                {
                    _refLrWiener[plane][pass][i] = WienerTapsMid[i];
                }
            }
        }
    }

    /// <summary>
    /// Anzahl der Wiederherstellungseinheiten in einer Spalte oder Zeile des
    /// Bildes (<c>count_units_in_frame</c>, mit Aufrundung ueber den Rest).
    /// </summary>
    private static int CountUnitsInFrame(int unitSize, int frameSize)
        => int.Max((frameSize + (unitSize >> 1)) / unitSize, 1);

    /// <summary>
    /// Rounds half up before shifting, e.g. Round2(101, 1) = 51. A shift of 0 returns the value
    /// unchanged.
    /// </summary>
    private static int Round2(int value, int shift)
        => shift > 0 ? (value + (1 << (shift - 1))) >> shift : value;

    #endregion

    /// <summary>
    /// MiSizeLog2 converts between samples and 4x4 units. PartitionDepthLimit bounds Split
    /// recursion in DecodePartition.
    /// </summary>
    private const int MiSizeLog2 = 2;
    private const int PartitionDepthLimit = 8;

    #region Schleifenwiederherstellung lesen

    /// <summary>
    /// <c>read_lr(r, c, bSize)</c>: je Wiederherstellungseinheit, die der
    /// Block beruehrt, ihre Art und ihre Koeffizienten. Wiederherstellung
    /// insgesamt aus heisst: nichts wird gelesen.
    /// </summary>
    private void ReadLoopRestoration(int r, int c, AlnoTo.Imaging.Av1BlockSize bSize)
    {
        // Nothing is read when intra block copy is allowed. In Run, Unsupported rejects such
        // frames before decoding.
        if (_header.AllowIntraBlockCopy)
        {
            return;
        }
        var bw4 = AlnoTo.Imaging.Av1Partition.Width4(bSize);
        var bh4 = AlnoTo.Imaging.Av1Partition.Height4(bSize);

        for (var plane = 0; plane < _numPlanes; plane++)
        {
            if (_header.FrameRestorationType[plane]
                == AlnoTo.Imaging.Av1RestorationType.None)
            {
                continue;
            }
            var subX = plane > 0 ? _subX : 0;
            var subY = plane > 0 ? _subY : 0;
            var unitSize = _header.LoopRestorationSize[plane];
            if (unitSize <= 0)
            {
                continue;
            }
            var planeRows = _lrUnitRows[plane];
            var planeCols = _lrUnitCols[plane];

            // Die Einheiten, die der Block beruehrt (read_lr).
            var rowStart = (r * (4 >> subY) + unitSize - 1) / unitSize;
            // Each unit is read by the superblock whose area contains the unit's first row and
            // column, using ceiling divisions over plane samples. Example: luma, unit 64, r = 16,
            // bh4 = 16 gives rowStart (64 + 63) / 64 = 1 and rowEnd min(rows, (128 + 63) / 64) =
            // 2, so only unit row 1 is read. The min caps the range at the last unit, which
            // absorbs the remainder.
            var rowEnd = int.Min(planeRows,
                ((r + bh4) * (4 >> subY) + unitSize - 1) / unitSize);
            // Columns use the same ceiling rule with the horizontal subsampling.
            var unitPerRow = 4 >> subX;
            var colStart = (c * unitPerRow + unitSize - 1) / unitSize;
            var colEnd = int.Min(planeCols,
                ((c + bw4) * unitPerRow + unitSize - 1) / unitSize);

            for (var row = rowStart; row < rowEnd; row++)
            {
                for (var col = colStart; col < colEnd; col++)
                {
                    ReadLrUnit(plane, row, col);
                }
            }
        }
    }

    /// <summary>
    /// The planned symbol passed is always 0. For Wiener and SgrProj frames, symbol 0 means None;
    /// for switchable frames the symbol is cast directly to the restoration type.
    /// </summary>
    private void ReadLrUnit(int plane, int unitRow, int unitCol)
    {
        var frameType = _header.FrameRestorationType[plane];
        AlnoTo.Imaging.Av1RestorationType type;
        if (frameType == AlnoTo.Imaging.Av1RestorationType.Wiener)
        {
            type = _reader.Symbol(_cdf.RestorationWiener, 0) == 0
                ? AlnoTo.Imaging.Av1RestorationType.None
                : AlnoTo.Imaging.Av1RestorationType.Wiener;
        }
        else if (frameType == AlnoTo.Imaging.Av1RestorationType.SgrProj)
        {
            type = _reader.Symbol(_cdf.RestorationSgrProj, 0) != 0
                ? AlnoTo.Imaging.Av1RestorationType.SgrProj
                : AlnoTo.Imaging.Av1RestorationType.None;
        }
        else
        {
            type = (AlnoTo.Imaging.Av1RestorationType)_reader.Symbol(_cdf.RestorationSwitchable, 0);
        }

        // The type is read before the index check, so an out-of-range unit still consumes its
        // symbol but stores nothing.
        var unitIndex = unitRow * _lrUnitCols[plane] + unitCol;
        if (unitIndex < 0 || unitIndex >= _lrType[plane].Length)
        {
            return;
        }
        _lrType[plane][unitIndex] = type;

        if (type == AlnoTo.Imaging.Av1RestorationType.Wiener)
        {
            // read_wiener_filter: je Richtung drei Koeffizienten, bei den
            // Farbebenen ohne den aeussersten.
            for (var pass = 0; pass < 2; pass++)
            {
                // Chroma units read only taps 1 and 2 of each pass, and tap 0 is set to 0. Each
                // tap read becomes the reference for the same tap and pass in later units of this
                // tile.
                var start = plane > 0 ? 1 : 0;
                if (plane > 0)
                {
                    _lrWiener[plane][unitIndex][pass * 3 + 0] = 0;
                }
                for (var i = start; i < 3; i++)
                {
                    // Example: tap 0 uses the range [-5, 11) with k 1 and starts from reference 3,
                    // so the unsigned value lies in 0..15 and is recentred around 8.
                    var value = DecodeSignedSubexpWithRef(
                        WienerTapsMin[i], WienerTapsMax[i] + 1, WienerTapsK[i],
                        _refLrWiener[plane][pass][i]);
                    _lrWiener[plane][unitIndex][pass * 3 + i] = value;
                    _refLrWiener[plane][pass][i] = value;
                }
            }
        }
        else if (type == AlnoTo.Imaging.Av1RestorationType.SgrProj)
        {
            // read_sgrproj_filter
            var set = (int)_reader.Literal(SgrprojParamsBits);
            // The set selects the radius pair from Av1LoopRestoration. A pass whose radius is 0
            // reads nothing.
            _lrSgrSet[plane][unitIndex] = set;
            for (var pass = 0; pass < 2; pass++)
            {
                var radius = AlnoTo.Imaging.Av1LoopRestoration.Satzparameter(set, pass).r;
                var min = SgrprojXqdMin[pass];
                var max = SgrprojXqdMax[pass];
                int value;
                if (radius != 0)
                {
                    value = DecodeSignedSubexpWithRef(min, max + 1, SgrprojPrjSubexpK,
                        _refSgrXqd[plane][pass]);
                }
                else
                {
                    // For pass 1 with radius 0, the value follows from pass 0's result, which is
                    // already stored as the reference. Example: pass 0 gives -40, so 128 + 40 =
                    // 168, clamped to 95.
                    value = 0;
                    if (pass == 1)
                    {
                        // xqd[1] folgt aus xqd[0].
                        value = int.Clamp((1 << SgrprojPrjBits) - _refSgrXqd[plane][0], min, max);
                    }
                }
                _lrSgrXqd[plane][unitIndex][pass] = value;
                _refSgrXqd[plane][pass] = value;
            }
        }
    }

    /// <summary>
    /// <c>decode_signed_subexp_with_ref(low, high, k, r)</c>: ein Wert aus
    /// [low, high), kodiert relativ zum Bezugswert r.
    /// </summary>
    private int DecodeSignedSubexpWithRef(int low, int high, int k, int r)
        => DecodeUnsignedSubexpWithRef(high - low, k, r - low) + low;

    /// <summary>
    /// Recentres around the reference, or around its mirror mx - 1 - r when the reference is in the
    /// upper half, so small decoded values land near the reference. Example: mx 16 and r 8 give 16
    /// &lt;= 16, so InverseRecenter(8, v) is used.
    /// </summary>
    private int DecodeUnsignedSubexpWithRef(int mx, int k, int r)
    {
        var v = DecodeSubexp(mx, k);
        return (r << 1) <= mx
            ? InverseRecenter(r, v)
            : mx - 1 - InverseRecenter(mx - 1 - r, v);
    }

    /// <summary>
    /// Buckets grow exponentially: each set bool skips a bucket of 2^b values, and once the
    /// remaining range fits in three buckets the rest is read non-symmetrically. Example, numSyms
    /// 16 with k 1: bucket 0 covers 0..1 via a 1-bit literal, bucket 1 covers 2..3, then 4 + 12 =
    /// 16 fits, so ReadNonSymmetric(12) + 4 yields 4..15.
    /// </summary>
    private int DecodeSubexp(int numSyms, int k)
    {
        var i = 0;
        var mk = 0;
        while (i < 32)
        {
            var b = i != 0 ? k + i - 1 : k;
            var a = 1 << b;
            if (numSyms <= mk + 3 * a)
            {
                return ReadNonSymmetric(numSyms - mk) + mk;
            }
            if (_reader.Bool())
            {
                i++;
                mk += a;
                continue;
            }
            return (int)_reader.Literal(b) + mk;
        }
        // Reached only after 32 set bools; returns the offset accumulated so far.
        return mk;
    }

    /// <summary>
    /// Maps v back around r: an even v lands at r + v/2, an odd v at r - (v+1)/2, and any v above
    /// 2r stands for itself. Example with r 5: v 3 gives 3, v 4 gives 7, v 11 gives 11.
    /// </summary>
    private static int InverseRecenter(int r, int v)
    {
        if (v > (r << 1))
        {
            return v;
        }
        return (v & 1) == 0 ? r + (v >> 1) : r - ((v + 1) >> 1);
    }

    /// <summary>
    /// Reads a value in 0..n-1 with w-1 or w bits, where the first m values take only w-1 bits.
    /// Example n 5: w 3, m 3; v 0..2 returns directly, and v 3 reads one more bit to give 3 or 4.
    /// An n of 0 or 1 reads nothing.
    /// </summary>
    private int ReadNonSymmetric(int n)
    {
        if (n <= 1)
        {
            return 0;
        }
        var w = FloorLog2(n) + 1;
        var m = (1 << w) - n;
        var v = (int)_reader.Literal(w - 1);
        if (v < m)
        {
            return v;
        }
        return (v << 1) - m + (_reader.Bool() ? 1 : 0);
    }

    /// <summary>
    /// Floor of log2; values of 1 or less give 0.
    /// </summary>
    private static int FloorLog2(int value)
    {
        var l = 0;
        while (value > 1)
        {
            value >>= 1;
            l++;
        }
        return l;
    }

    #endregion

    /// <summary>
    /// <c>Subsampled_Size[BlockSize][subX][subY]</c>: die Blockgroesse einer
    /// Farbebene; -1 fuer ungueltige Kombinationen.
    /// </summary>
    private static readonly int[][] SubsampledSize = new int[][]
    {
        new int[4],
        new[] { 1, 0, -1, 0 },
        new[] { 2, -1, 0, 0 },
        new[] { 3, 2, 1, 0 },
        new[] { 4, 3, -1, 1 },
        new[] { 5, -1, 3, 2 },
        new[] { 6, 5, 4, 3 },
        new[] { 7, 6, -1, 4 },
        new[] { 8, -1, 6, 5 },
        new[] { 9, 8, 7, 6 },
        new[] { 10, 9, -1, 7 },
        new[] { 11, -1, 9, 8 },
        new[] { 12, 11, 10, 9 },
        new[] { 13, 12, -1, 10 },
        new[] { 14, -1, 12, 11 },
        new[] { 15, 14, 13, 12 },
        new[] { 16, 1, -1, 1 },
        new[] { 17, -1, 2, 2 },
        new[] { 18, 4, -1, 16 },
        new[] { 19, -1, 5, 17 },
        new[] { 20, 7, -1, 18 },
        new[] { 21, -1, 8, 19 }
    };

    /// <summary><c>Max_Tx_Size_Rect[BlockSize]</c>.</summary>
    private static readonly AlnoTo.Imaging.Av1TransformSize[] MaxRectTxSize =
    [
        AlnoTo.Imaging.Av1TransformSize.Tx4x4, AlnoTo.Imaging.Av1TransformSize.Tx4x8, AlnoTo.Imaging.Av1TransformSize.Tx8x4,
        AlnoTo.Imaging.Av1TransformSize.Tx8x8, AlnoTo.Imaging.Av1TransformSize.Tx8x16, AlnoTo.Imaging.Av1TransformSize.Tx16x8,
        AlnoTo.Imaging.Av1TransformSize.Tx16x16, AlnoTo.Imaging.Av1TransformSize.Tx16x32, AlnoTo.Imaging.Av1TransformSize.Tx32x16,
        AlnoTo.Imaging.Av1TransformSize.Tx32x32, AlnoTo.Imaging.Av1TransformSize.Tx32x64, AlnoTo.Imaging.Av1TransformSize.Tx64x32,
        AlnoTo.Imaging.Av1TransformSize.Tx64x64, AlnoTo.Imaging.Av1TransformSize.Tx64x64, AlnoTo.Imaging.Av1TransformSize.Tx64x64,
        AlnoTo.Imaging.Av1TransformSize.Tx64x64, AlnoTo.Imaging.Av1TransformSize.Tx4x16, AlnoTo.Imaging.Av1TransformSize.Tx16x4,
        AlnoTo.Imaging.Av1TransformSize.Tx8x32, AlnoTo.Imaging.Av1TransformSize.Tx32x8, AlnoTo.Imaging.Av1TransformSize.Tx16x64,
        AlnoTo.Imaging.Av1TransformSize.Tx64x16
    ];

    /// <summary><c>Max_Tx_Depth[BlockSize]</c>.</summary>
    private static readonly int[] MaxTxDepth =
    [
        0, 1, 1, 1, 2, 2, 2, 3, 3, 3, 4, 4, 4, 4, 4, 4, 2, 2, 3, 3, 4, 4
    ];

    #region Schleifenfilter

    /// <summary>
    /// Merkt die Transformationsgroesse eines 4x4-Feldes einer Ebene fuer
    /// den Schleifenfilter.
    /// </summary>
    private void StoreLoopfilterTxSize(
        int plane, int row, int col, AlnoTo.Imaging.Av1TransformSize txSz)
    {
        // Planes beyond _numPlanes and positions outside the luma 4x4 grid are ignored. Chroma
        // positions are in plane 4x4 units and never exceed the luma grid.
        if (plane < 0 || plane >= _numPlanes)
        {
            return;
        }
        if (row < 0 || row >= _miRows || col < 0 || col >= _miCols)
        {
            return;
        }
        _lfTxSizes[plane][row * _miCols + col] = txSz;
    }

    /// <summary>
    /// <c>get_transform_size(plane, miRow, miCol)</c>. Ausserhalb des
    /// Bildes gilt das naechste Feld am Rand.
    /// </summary>
    private AlnoTo.Imaging.Av1TransformSize LoopfilterTxSizeAt(int plane, int row, int col)
    {
        // Out-of-frame positions are clamped to the nearest edge cell, so FilterEdge can ask for
        // the cell across the frame edge. A plane number out of range gives Tx4x4.
        if (plane < 0 || plane >= _numPlanes)
        {
            return AlnoTo.Imaging.Av1TransformSize.Tx4x4;
        }
        var r = int.Clamp(row, 0, _miRows - 1);
        var c = int.Clamp(col, 0, _miCols - 1);
        return _lfTxSizes[plane][r * _miCols + c];
    }

    #endregion

    #region Schleifenwiederherstellung

    /// <summary>
    /// <c>SGRPROJ_PRJ_SUBEXP_K</c>, <c>SGRPROJ_PARAMS_BITS</c> und
    /// <c>SGRPROJ_PRJ_BITS</c> (read_sgrproj_filter).
    /// </summary>
    private const int SgrprojPrjSubexpK = 4;
    private const int SgrprojParamsBits = 4;
    private const int SgrprojPrjBits = 7;

    /// <summary>Rahmenspeicher je Plan und Wiederherstellungseinheit.</summary>
    private AlnoTo.Imaging.Av1RestorationType[][] _lrType = null!;
    /// <summary>
    /// Per plane and unit: six Wiener taps (pass 0 in 0..2, pass 1 in 3..5), the sgr set and two
    /// xqd values. The unit index is row * _lrUnitCols + col.
    /// </summary>
    private int[][][] _lrWiener = null!;
    private int[][] _lrSgrSet = null!;
    private int[][][] _lrSgrXqd = null!;
    private int[] _lrUnitCols = null!;
    private int[] _lrUnitRows = null!;

    /// <summary>Bezugswerte der differentiellen Kodierung (<c>RefLrWiener</c>).</summary>
    private int[][][] _refLrWiener = null!;
    /// <summary>
    /// Per plane, the last two xqd values read in the current tile.
    /// </summary>
    private int[][] _refSgrXqd = null!;

    /// <summary><c>Split_Tx_Size[TxSize]</c>: die naechste Stufe der Teilung.</summary>
    private static readonly AlnoTo.Imaging.Av1TransformSize[] SplitTxSize =
    [
        AlnoTo.Imaging.Av1TransformSize.Tx4x4, AlnoTo.Imaging.Av1TransformSize.Tx4x4, AlnoTo.Imaging.Av1TransformSize.Tx8x8,
        AlnoTo.Imaging.Av1TransformSize.Tx16x16, AlnoTo.Imaging.Av1TransformSize.Tx32x32, AlnoTo.Imaging.Av1TransformSize.Tx4x4,
        AlnoTo.Imaging.Av1TransformSize.Tx4x4, AlnoTo.Imaging.Av1TransformSize.Tx8x8, AlnoTo.Imaging.Av1TransformSize.Tx8x8,
        AlnoTo.Imaging.Av1TransformSize.Tx16x16, AlnoTo.Imaging.Av1TransformSize.Tx16x16, AlnoTo.Imaging.Av1TransformSize.Tx32x32,
        AlnoTo.Imaging.Av1TransformSize.Tx32x32, AlnoTo.Imaging.Av1TransformSize.Tx4x8, AlnoTo.Imaging.Av1TransformSize.Tx8x4,
        AlnoTo.Imaging.Av1TransformSize.Tx8x16, AlnoTo.Imaging.Av1TransformSize.Tx16x8, AlnoTo.Imaging.Av1TransformSize.Tx16x32,
        AlnoTo.Imaging.Av1TransformSize.Tx32x16
    ];

    /// <summary><c>Mode_To_Txfm</c>: Transformationstyp je Intra-Modus, zuletzt UV_CFL.</summary>
    private static readonly AlnoTo.Imaging.Av1TransformType[] ModeToTxfm =
    [
        AlnoTo.Imaging.Av1TransformType.DctDct, AlnoTo.Imaging.Av1TransformType.AdstDct,
        AlnoTo.Imaging.Av1TransformType.DctAdst, AlnoTo.Imaging.Av1TransformType.DctDct,
        AlnoTo.Imaging.Av1TransformType.AdstAdst, AlnoTo.Imaging.Av1TransformType.AdstDct,
        AlnoTo.Imaging.Av1TransformType.DctAdst, AlnoTo.Imaging.Av1TransformType.DctAdst,
        AlnoTo.Imaging.Av1TransformType.AdstDct, AlnoTo.Imaging.Av1TransformType.AdstAdst,
        AlnoTo.Imaging.Av1TransformType.AdstDct, AlnoTo.Imaging.Av1TransformType.DctAdst,
        AlnoTo.Imaging.Av1TransformType.AdstAdst, AlnoTo.Imaging.Av1TransformType.DctDct
    ];

    /// <summary><c>Tx_Type_In_Set_Intra[set][txType]</c>.</summary>
    private static readonly bool[][] TxTypeInSetIntra =
    [
        [true, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false],
        [true, true, true, true, false, false, false, false, false, true, true, true, false, false, false, false],
        [true, true, true, true, false, false, false, false, false, true, false, false, false, false, false, false]
    ];

    /// <summary><c>Tx_Type_Intra_Inv_Set1</c>: Symbol zu Transformationstyp.</summary>
    private static readonly AlnoTo.Imaging.Av1TransformType[] TxTypeIntraInvSet1 =
    [
        AlnoTo.Imaging.Av1TransformType.Idtx, AlnoTo.Imaging.Av1TransformType.DctDct,
        AlnoTo.Imaging.Av1TransformType.VDct, AlnoTo.Imaging.Av1TransformType.HDct,
        AlnoTo.Imaging.Av1TransformType.AdstAdst, AlnoTo.Imaging.Av1TransformType.AdstDct,
        AlnoTo.Imaging.Av1TransformType.DctAdst
    ];

    /// <summary><c>Tx_Type_Intra_Inv_Set2</c>: Symbol zu Transformationstyp.</summary>
    private static readonly AlnoTo.Imaging.Av1TransformType[] TxTypeIntraInvSet2 =
    [
        AlnoTo.Imaging.Av1TransformType.Idtx, AlnoTo.Imaging.Av1TransformType.DctDct,
        AlnoTo.Imaging.Av1TransformType.AdstAdst, AlnoTo.Imaging.Av1TransformType.AdstDct,
        AlnoTo.Imaging.Av1TransformType.DctAdst
    ];

    /// <summary><c>Intra_Mode_Context</c>.</summary>
    private static readonly int[] IntraModeContext = [0, 1, 2, 3, 4, 4, 4, 4, 3, 0, 1, 2, 0];

    /// <summary><c>Filter_Intra_Mode_To_Intra_Dir</c>.</summary>
    private static readonly AlnoTo.Imaging.Av1IntraMode[] FilterIntraModeToIntraDir =
    [
        AlnoTo.Imaging.Av1IntraMode.Dc, AlnoTo.Imaging.Av1IntraMode.Vertical,
        AlnoTo.Imaging.Av1IntraMode.Horizontal, AlnoTo.Imaging.Av1IntraMode.Directional157,
        AlnoTo.Imaging.Av1IntraMode.Dc
    ];

    /// <summary>Alle Intra-Modi, die die Planung durchprobiert.</summary>
    private static readonly AlnoTo.Imaging.Av1IntraMode[] AlleModi =
    [
        AlnoTo.Imaging.Av1IntraMode.Dc, AlnoTo.Imaging.Av1IntraMode.Vertical,
        AlnoTo.Imaging.Av1IntraMode.Horizontal, AlnoTo.Imaging.Av1IntraMode.Directional45,
        AlnoTo.Imaging.Av1IntraMode.Directional135, AlnoTo.Imaging.Av1IntraMode.Directional113,
        AlnoTo.Imaging.Av1IntraMode.Directional157, AlnoTo.Imaging.Av1IntraMode.Directional203,
        AlnoTo.Imaging.Av1IntraMode.Directional67, AlnoTo.Imaging.Av1IntraMode.Smooth,
        AlnoTo.Imaging.Av1IntraMode.SmoothVertical, AlnoTo.Imaging.Av1IntraMode.SmoothHorizontal,
        AlnoTo.Imaging.Av1IntraMode.Paeth
    ];

    // Spannen und Startwerte der Wiener- und Sgrproj-Koeffizienten.
    private static readonly int[] WienerTapsMid = [3, -7, 15];
    private static readonly int[] SgrprojXqdMid = [-32, 31];
    /// <summary>
    /// Min and max are inclusive; reads pass max + 1 as the exclusive upper bound.
    /// </summary>
    private static readonly int[] WienerTapsMin = [-5, -23, -17];
    private static readonly int[] WienerTapsMax = [10, 8, 46];
    private static readonly int[] WienerTapsK = [1, 2, 3];
    private static readonly int[] SgrprojXqdMin = [-96, -32];
    private static readonly int[] SgrprojXqdMax = [31, 95];

    #endregion

    #region Lesen

    /// <summary>
    /// <c>read_skip</c>. Beim Kodieren waehlt der Plan den Wert.
    /// </summary>
    private bool ReadSkip()
    {
        // The context 0..2 counts the available neighbours above and to the left that were
        // skipped. SkipAt returns false outside the frame.
        var skip = 0;
        if (_availU && SkipAt(_miRow - 1, _miCol))
        {
            skip++;
        }
        if (_availL && SkipAt(_miRow, _miCol - 1))
        {
            skip++;
        }
        return _reader.Symbol(_cdf.Skip[skip], _planSkip ? 1 : 0) != 0;
    }

    /// <summary>
    /// <c>read_cdef</c>: nur einmal je 64x64-Bereich und nur, solange der
    /// Block Koeffizienten traegt (<c>!skip</c>).
    /// </summary>
    private void ReadCdef()
    {
        if (_skip || _header.CodedLossless || !_sequence.EnableCdef || _header.AllowIntraBlockCopy)
        {
            return;
        }
        // The mask aligns to 64x64 areas of 16 4x4 units, e.g. miRow 37 becomes 32. The index is
        // read by the first non-skipped block in the area, and an area made only of skipped blocks
        // keeps -1.
        var cdefSize4 = AlnoTo.Imaging.Av1Partition.Width4(AlnoTo.Imaging.Av1BlockSize.Block64x64);
        var mask = ~(cdefSize4 - 1);
        var row = _miRow & mask;
        var col = _miCol & mask;
        if (CdefAt(row, col) != -1)
        {
            return;
        }

        // A 128-sized block covers several 64x64 areas and writes the same value at each area's
        // origin. Smaller blocks write only their own area's origin.
        var value = (int)_reader.Literal(_header.CdefBits);
        var w4 = AlnoTo.Imaging.Av1Partition.Width4(_miSize);
        var h4 = AlnoTo.Imaging.Av1Partition.Height4(_miSize);
        for (var r = row; r < row + h4; r += cdefSize4)
        {
            for (var cc = col; cc < col + w4; cc += cdefSize4)
            {
                if (r >= 0 && r < _miRows && cc >= 0 && cc < _miCols)
                {
                    _cdefIndex[r * _miCols + cc] = value;
                }
            }
        }
    }

    /// <summary>
    /// Out-of-frame lookups read 0, not -1.
    /// </summary>
    private int CdefAt(int r, int c)
        => r >= 0 && r < _miRows && c >= 0 && c < _miCols ? _cdefIndex[r * _miCols + c] : 0;

    /// <summary>
    /// <c>read_delta_qindex</c>. Die gelesene Abweichung wird nicht
    /// fortgeschrieben.
    /// </summary>
    private void ReadDeltaQIndex()
    {
        if (!_header.DeltaQPresent)
        {
            return;
        }
        if (_miSize == _sbSize && _skip)
        {
            return;
        }

        var reduced = _reader.Symbol(_cdf.DeltaQ, 0);
        // Symbol 3 escapes to a literal: 3 bits plus one give the width, so a width of 2 reads a
        // 2-bit value and adds 5, giving 5..8.
        if (reduced == 3)
        {
            var bits = (int)_reader.Literal(3) + 1;
            reduced = (int)_reader.Literal(bits) + (1 << bits) + 1;
        }
        // A sign bit follows only for a nonzero magnitude.
        if (reduced != 0)
        {
            _reader.Literal(1); // Vorzeichen
        }
    }

    /// <summary><c>intra_frame_y_mode</c> mit den Kontexten der links/oben liegenden Bloecke.</summary>
    private ushort[] IntraFrameYModeCdf()
    {
        // Neighbour modes are mapped to five context classes. An unavailable neighbour counts as
        // Dc, which is class 0.
        var above = IntraModeContext[(int)(_availU
            ? YModeAt(_miRow - 1, _miCol) : AlnoTo.Imaging.Av1IntraMode.Dc)];
        var left = IntraModeContext[(int)(_availL
            ? YModeAt(_miRow, _miCol - 1) : AlnoTo.Imaging.Av1IntraMode.Dc)];
        return _cdf.IntraFrameYMode[above][left];
    }

    /// <summary>
    /// <c>read_angle_delta</c>: ein Symbol 0..6 minus 3, nur fuer direktionale
    /// Modi bei <c>MiSize >= BLOCK_8X8</c>.
    /// </summary>
    private int ReadAngleDelta(
        AlnoTo.Imaging.Av1IntraMode mode, int geplant)
    {
        // The planned delta is shifted by 3 to form a symbol, e.g. delta -2 becomes symbol 1, and
        // the read symbol is shifted back.
        if ((int)_miSize < (int)AlnoTo.Imaging.Av1BlockSize.Block8x8 || !IsDirectional(mode))
        {
            return 0;
        }
        return _reader.Symbol(_cdf.AngleDelta[(int)mode - 1], geplant + 3) - 3;
    }

    /// <summary>
    /// Vorzeichenklasse eines CFL-Faktors: 0 keines, 1 negativ, 2 positiv.
    /// </summary>
    private static int CflSignOf(int alpha) => alpha == 0 ? 0 : alpha < 0 ? 1 : 2;

    /// <summary>
    /// <c>read_cfl_alphas</c> (sign, magnitude index per chroma component,
    /// magnitude = index + 1, negated for negative signs).
    /// </summary>
    private void ReadCflAlphas()
    {
        // The joint sign symbol is offset by one, so both signs zero cannot occur. jointSign then
        // splits into a U class (jointSign / 3) and a V class (jointSign % 3). Example: jointSign
        // 5 gives U negative (1) and V positive (2).
        var jointSign = _reader.Symbol(
            _cdf.CflSign,
            (CflSignOf(_planCflAlphaU) * 3) + CflSignOf(_planCflAlphaV) - 1) + 1;
        var signU = jointSign / 3;
        var signV = jointSign % 3;
        if (signU != 0)
        {
            // Each magnitude context combines this component's sign with the other's class. In the
            // example, U uses (1 - 1) * 3 + 2 = 2 and V uses (2 - 1) * 3 + 1 = 4. A magnitude
            // symbol s gives the factor s + 1, negated for class 1.
            var context = ((signU - 1) * 3) + signV;
            var magnitude = _reader.Symbol(
                _cdf.CflAlpha[context], int.Max(0, int.Abs(_planCflAlphaU) - 1));
            _cflAlphaU = 1 + magnitude;
            if (signU == 1)
            {
                _cflAlphaU = -_cflAlphaU;
            }
        }
        else
        {
            _cflAlphaU = 0;
        }
        if (signV != 0)
        {
            var context = ((signV - 1) * 3) + signU;
            var magnitude = _reader.Symbol(
                _cdf.CflAlpha[context], int.Max(0, int.Abs(_planCflAlphaV) - 1));
            _cflAlphaV = 1 + magnitude;
            if (signV == 1)
            {
                _cflAlphaV = -_cflAlphaV;
            }
        }
        else
        {
            _cflAlphaV = 0;
        }
    }

    /// <summary><c>filter_intra_mode_info</c>: nur bei DC_PRED und kleinem Block.</summary>
    private void FilterIntraModeInfo()
    {
        // Reset first so that blocks that do not qualify never inherit the previous block's filter
        // intra. The planned value passed for both symbols is always 0.
        _useFilterIntra = false;
        _filterIntraMode = 0;
        if (!_sequence.EnableFilterIntra
            || _yMode != AlnoTo.Imaging.Av1IntraMode.Dc
            || int.Max(
                AlnoTo.Imaging.Av1Partition.Width(_miSize), AlnoTo.Imaging.Av1Partition.Height(_miSize)) > 32)
        {
            return;
        }
        _useFilterIntra = _reader.Symbol(_cdf.UseFilterIntra[(int)_miSize], 0) != 0;
        if (_useFilterIntra)
        {
            _filterIntraMode = _reader.Symbol(_cdf.FilterIntraMode, 0);
        }
    }

    /// <summary>
    /// <c>read_block_tx_size</c>: bei verlustfreier Kodierung 4x4, sonst
    /// <c>read_tx_size</c>; fuer alle 4x4-Felder des Blocks gemerkt.
    /// </summary>
    private void ReadBlockTxSize()
    {
        // Lossless blocks use 4x4 without reading. The size is stored for every covered 4x4, and
        // Store drops cells past the frame edge.
        _txSize = AlnoTo.Imaging.Av1TransformSize.Tx4x4;
        if (!_header.CodedLossless)
        {
            _txSize = ReadTxSize();
        }
        var bw4 = AlnoTo.Imaging.Av1Partition.Width4(_miSize);
        var bh4 = AlnoTo.Imaging.Av1Partition.Height4(_miSize);
        for (var y = _miRow; y < _miRow + bh4; y++)
        {
            for (var x = _miCol; x < _miCol + bw4; x++)
            {
                Store(y, x, _interTxSizes, _txSize);
            }
        }
    }

    /// <summary>
    /// <c>read_tx_size</c>: die groesste Rechteckgroesse des Blocks, bei
    /// TX_MODE_SELECT um die gelesene Tiefe geteilt.
    /// </summary>
    private AlnoTo.Imaging.Av1TransformSize ReadTxSize()
    {
        // Starts from the largest rectangular size and applies one SplitTxSize step per depth
        // read. The CDF group is the block's maximum depth clamped to 1..4, minus one. Without
        // TX_MODE_SELECT, or for 4x4 blocks, the largest size is used and nothing is read.
        var maxRect = MaxRectTxSize[(int)_miSize];
        var maxDepth = MaxTxDepth[(int)_miSize];
        var txSz = maxRect;
        if (_miSize > AlnoTo.Imaging.Av1BlockSize.Block4x4 && _header.TxMode == AlnoTo.Imaging.Av1TxMode.Select)
        {
            var ctx = TxDepthContext(maxRect);
            var stufe = int.Clamp(maxDepth, 1, 4) - 1;
            var depth = _reader.Symbol(_cdf.TxSize[stufe][ctx], 0);
            for (var i = 0; i < depth; i++)
            {
                txSz = SplitTxSize[(int)txSz];
            }
        }
        return txSz;
    }

    /// <summary>
    /// The context is 0..2: one for an above neighbour at least as wide as the largest size, one
    /// for a left neighbour at least as tall. Example: max 16x16 with above 16x16 and left 8x8
    /// gives 1.
    /// </summary>
    private int TxDepthContext(AlnoTo.Imaging.Av1TransformSize maxRect)
    {
        var maxWidth = AlnoTo.Imaging.Av1TransformSizeInfo.Width(maxRect);
        var maxHeight = AlnoTo.Imaging.Av1TransformSizeInfo.Height(maxRect);
        // Breite des oberen und Hoehe des linken Nachbarn gegen die groesste
        // Transformationsgroesse des Blocks.
        var above = _availU ? AlnoTo.Imaging.Av1TransformSizeInfo.Width(TxSizeAt(_miRow - 1, _miCol)) : 0;
        var left = _availL ? AlnoTo.Imaging.Av1TransformSizeInfo.Height(TxSizeAt(_miRow, _miCol - 1)) : 0;
        return (above >= maxWidth ? 1 : 0) + (left >= maxHeight ? 1 : 0);
    }

    #endregion

    #region Rest

    /// <summary>
    /// <c>residual</c>: je Ebene die Transformationsbloecke innerhalb der
    /// Blockflaeche in Zeilen- und Spaltenfolge.
    /// </summary>
    private void Residual()
    {
        // Passes all three plane indices; ForEachTransformBlock itself drops chroma for blocks
        // that carry none.
        ForEachTransformBlock(0, 2, TransformBlock);
    }

    /// <summary>
    /// <c>foreach_transformed_block</c>: Bloecke ueber 64x64 werden in
    /// 64x64-Flaechen zerlegt, darin je Ebene die Transformationsbloecke in
    /// Zeilen- und Spaltenfolge.
    /// </summary>
    private void ForEachTransformBlock(
        int firstPlane,
        int lastPlane,
        System.Action<int, int, int, AlnoTo.Imaging.Av1TransformSize, int, int> action)
    {
        // The superblock mask in 4x4 units: 15 for 64x64 superblocks, 31 for 128x128.
        var step = _sequence.Use128x128Superblock ? 31 : 15;
        // Blocks wider or taller than 64 are walked in 64x64 areas that are 16 4x4 units apart.
        // Within each area, all transform blocks of plane 0 come first, then planes 1 and 2.
        // Example: a 128x128 block yields four areas, so the luma of each area is reconstructed
        // before its chroma, which CFL depends on through _maxLumaW and _maxLumaH.
        var superCols = int.Max(1,
            AlnoTo.Imaging.Av1Partition.Width(_miSize) >> 6);
        var superRows = int.Max(1,
            AlnoTo.Imaging.Av1Partition.Height(_miSize) >> 6);
        var covLumaW = superCols > 1 || superRows > 1
            ? AlnoTo.Imaging.Av1BlockSize.Block64x64
            : _miSize;

        for (var bh = 0; bh < superRows; bh++)
        {
            for (var bw = 0; bw < superCols; bw++)
            {
                var baseX = _miCol + (bw << 4);
                var baseY = _miRow + (bh << 4);
                _subBlockMiRow = baseY & step;
                _subBlockMiCol = baseX & step;
                for (var planeIndex = 0; planeIndex < 1 + ((_hasChroma ? 1 : 0) * 2); planeIndex++)
                {
                    if (planeIndex >= firstPlane && planeIndex <= lastPlane)
                    {
                        // Lossless frames force 4x4 in every plane. stepX and stepY are the
                        // transform size in 4x4 units.
                        var txSize = _header.CodedLossless
                            ? AlnoTo.Imaging.Av1TransformSize.Tx4x4 : PlaneTxSize(planeIndex);
                        var stepX = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSize) >> 2;
                        var stepY = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSize) >> 2;
                        var residualSize = PlaneResidualSize(covLumaW, planeIndex);
                        // A null residual size skips the plane, as for chroma combinations the
                        // table marks invalid.
                        if (!residualSize.HasValue)
                        {
                            continue;
                        }
                        var bw4 = AlnoTo.Imaging.Av1Partition.Width4(residualSize.Value);
                        var bh4 = AlnoTo.Imaging.Av1Partition.Height4(residualSize.Value);
                        var subX = planeIndex > 0 ? _subX : 0;
                        var subY = planeIndex > 0 ? _subY : 0;
                        var baseXPlane = (_miCol >> subX) * 4;
                        var baseYPlane = (_miRow >> subY) * 4;
                        // The x and y passed on are 4x4 offsets within the plane block and include
                        // the area's offset shifted by the subsampling; the base coordinates stay
                        // at the block origin.
                        for (var row = 0; row < bh4; row += stepY)
                        {
                            for (var col = 0; col < bw4; col += stepX)
                            {
                                action(planeIndex, baseXPlane, baseYPlane, txSize,
                                    col + ((bw << 4) >> subX),
                                    row + ((bh << 4) >> subY));
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// <c>get_tx_size</c>: fuer Farbebenen die groesste Transformationsgroesse
    /// der Restflaeche, ohne 64er-Seiten.
    /// </summary>
    private AlnoTo.Imaging.Av1TransformSize PlaneTxSize(int plane)
    {
        // Luma uses the size that was read. Chroma takes the largest size of its residual block
        // with any 64 side reduced: 16x64 becomes 16x32, 64x16 becomes 32x16, and the rest become
        // 32x32.
        if (plane == 0)
        {
            return _txSize;
        }
        var residualSize = PlaneResidualSize(_miSize, plane).GetValueOrDefault();
        var maxSize = MaxRectTxSize[(int)residualSize];
        // Seiten von 64 werden fuer Farbebenen auf 32 begrenzt.
        if (AlnoTo.Imaging.Av1TransformSizeInfo.Width(maxSize) == 64 || AlnoTo.Imaging.Av1TransformSizeInfo.Height(maxSize) == 64)
        {
            if (AlnoTo.Imaging.Av1TransformSizeInfo.Width(maxSize) == 16)
            {
                return AlnoTo.Imaging.Av1TransformSize.Tx16x32;
            }
            if (AlnoTo.Imaging.Av1TransformSizeInfo.Height(maxSize) == 16)
            {
                return AlnoTo.Imaging.Av1TransformSize.Tx32x16;
            }
            return AlnoTo.Imaging.Av1TransformSize.Tx32x32;
        }
        return maxSize;
    }

    /// <summary>
    /// <c>get_plane_residual_size</c>; <c>null</c> fuer ungueltige Kombinationen.
    /// </summary>
    private System.Nullable<AlnoTo.Imaging.Av1BlockSize>
        PlaneResidualSize(AlnoTo.Imaging.Av1BlockSize subsize, int plane)
    {
        // The table column is subX * 2 + subY, so 4:2:0 reads column 3 and luma column 0; -1
        // entries become null.
        var subX = plane > 0 ? _subX : 0;
        var subY = plane > 0 ? _subY : 0;
        var planeSize = SubsampledSize[(int)subsize][(subX * 2) + subY];
        return planeSize < 0 ? null : (AlnoTo.Imaging.Av1BlockSize)planeSize;
    }

    /// <summary>
    /// Lage eines Transformationsblocks: Startpunkt in Bildpunkten der Ebene,
    /// 4x4-Stellung im Rahmen (Row/Col) und im Superblock, Schrittweite in
    /// 4x4-Feldern und die Raender der Ebene.
    /// </summary>
    private readonly record struct TxGeometry(
        bool Inside, int StartX, int StartY, int Row, int Col,
        int SubBlockMiRow, int SubBlockMiCol, int StepX, int StepY, int MaxX, int MaxY);

    /// <summary>
    /// startX and startY are plane sample positions; row and col convert back to luma 4x4 units,
    /// and the SubBlockMi values keep only the position inside the superblock. Example: 4:2:0
    /// chroma at startX 40 gives col (40 &lt;&lt; 1) &gt;&gt; 2 = 20. Inside is false when the
    /// block starts beyond the plane's padded size.
    /// </summary>
    private TxGeometry Geometry(int plane, int baseX, int baseY,
        AlnoTo.Imaging.Av1TransformSize txSz, int x, int y)
    {
        var startX = baseX + (4 * x);
        var startY = baseY + (4 * y);
        var subX = plane > 0 ? _subX : 0;
        var subY = plane > 0 ? _subY : 0;
        var row = (startY << subY) >> MiSizeLog2;
        var col = (startX << subX) >> MiSizeLog2;
        var mask = _sequence.Use128x128Superblock ? 31 : 15;
        var stepX = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz) >> 2;
        var stepY = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz) >> 2;
        var maxX = (_miCols * 4) >> subX;
        var maxY = (_miRows * 4) >> subY;
        return new TxGeometry(startX < maxX && startY < maxY, startX, startY, row, col,
            row & mask, col & mask, stepX, stepY, maxX, maxY);
    }

    /// <summary>
    /// Verfuegbarkeit der linken, oberen, oben rechten und unten linken
    /// Nachbarn (intra_edge_available).
    /// </summary>
    private (bool HaveLeft, bool HaveAbove, bool HaveAboveRight, bool HaveBelowLeft)
        Neighbours(int plane, TxGeometry g, int x, int y)
    {
        // Left and above are available from the block-level flags, or because the transform block
        // is not in the block's first column or row. Above-right checks the grid one row above,
        // just past the block's right edge. Below-left checks one column left, just below the
        // block.
        var subX = plane > 0 ? _subX : 0;
        var subY = plane > 0 ? _subY : 0;
        var cfg = plane == 0 ? _availL : _availLChroma;
        var config = plane == 0 ? _availU : _availUChroma;
        var caRow = (g.SubBlockMiRow >> subY) - 1;
        var caCol = (g.SubBlockMiCol >> subX) + g.StepX;
        return (
            cfg || x > 0,
            config || y > 0,
            BlockDecoded(plane, caRow, caCol),
            BlockDecoded(plane, (g.SubBlockMiRow >> subY) + g.StepY, (g.SubBlockMiCol >> subX) - 1));
    }

    /// <summary>
    /// Setzt oder loescht die Dekodiert-Marken der Flaeche eines
    /// Transformationsblocks.
    /// </summary>
    private void MarkDecoded(int plane, TxGeometry g, bool value)
    {
        // Touches StepX by StepY cells starting at the block's position in the superblock. Cells
        // outside the grid are skipped.
        var subX = plane > 0 ? _subX : 0;
        var subY = plane > 0 ? _subY : 0;
        for (var oy = 0; oy < g.StepY; oy++)
        {
            for (var ox = 0; ox < g.StepX; ox++)
            {
                var grid = _blockDecoded[plane];
                var o = (g.SubBlockMiRow >> subY) + oy + 1;
                var oc = (g.SubBlockMiCol >> subX) + ox + 1;
                if (o >= 0 && o < grid.Length && oc >= 0 && oc < grid[o].Length)
                {
                    grid[o][oc] = value;
                }
            }
        }
    }

    /// <summary>
    /// <c>transform_block</c>: Vorhersage, bei CFL die Farbanpassung, dann
    /// nur wenn nicht uebersprungen Koeffizienten und Rekonstruktion.
    /// </summary>
    private void TransformBlock(int plane, int baseX, int baseY,
        AlnoTo.Imaging.Av1TransformSize txSz, int x, int y)
    {
        // Transform blocks that start past the plane edge are dropped without prediction or
        // reading.
        var geometry = Geometry(plane, baseX, baseY, txSz, x, y);
        if (!geometry.Inside)
        {
            return;
        }
        var startX = geometry.StartX;
        var startY = geometry.StartY;
        var row = geometry.Row;
        var col = geometry.Col;
        var subBlockMiRow = geometry.SubBlockMiRow;
        var subBlockMiCol = geometry.SubBlockMiCol;
        var stepX = geometry.StepX;
        var stepY = geometry.StepY;
        var maxX = geometry.MaxX;
        var maxY = geometry.MaxY;

        var subX = plane > 0 ? _subX : 0;
        var subY = plane > 0 ? _subY : 0;
        // A CFL chroma block is predicted as Dc and then shifted by the scaled luma AC.
        var isCflIdx = plane > 0 && UvModeIsCfl;
        var mode = plane == 0 ? _yMode : (isCflIdx ? AlnoTo.Imaging.Av1IntraMode.Dc : _uvMode);

        var (haveLeft, haveAbove, haveAboveRight, haveBelowLeft) = Neighbours(plane, geometry, x, y);
        // The prediction is written into the plane first. Reconstruct then adds the residual onto
        // it, and with a tuning, Residuum subtracts it from the source.
        PredictIntra(plane, startX, startY, haveLeft, haveAbove, haveAboveRight,
            haveBelowLeft, mode, txSz, maxX - 1, maxY - 1);

        if (isCflIdx)
        {
            PredictChromaFromLuma(plane, startX, startY, txSz);
        }

        if (plane == 0)
        {
            // Rechter und unterer Rand der bisher rekonstruierten Leuchtdichte.
            _maxLumaW = startX + (stepX * 4);
            _maxLumaH = startY + (stepY * 4);
        }

        // A skipped block keeps its prediction, and a block end of 0 leaves it untouched as well.
        if (!_skip)
        {
            var coefficients = Coefficients(plane, startX, startY, txSz, out var quant, out var planeTxType);
            if (coefficients > 0)
            {
                Reconstruct(plane, startX, startY, txSz, quant, planeTxType);
            }
        }

        // After reconstruction, the block's cells are marked decoded for later neighbour checks,
        // and its transform size is stored in plane 4x4 units for deblocking.
        for (var oy = 0; oy < stepY; oy++)
        {
            for (var ox = 0; ox < stepX; ox++)
            {
                SetBlockDecoded(plane, (subBlockMiRow >> subY) + oy,
                    (subBlockMiCol >> subX) + ox);
                StoreLoopfilterTxSize(plane,
                    (row >> subY) + oy, (col >> subX) + ox, txSz);
            }
        }
    }

    #region intra_prediction

    /// <summary>
    /// Computes the prediction for this plane's mode and copies it into the plane at (x, y); filter
    /// intra applies to luma only. maxX and maxY are the last sample positions of the padded plane.
    /// </summary>
    private void PredictIntra(
        int plane, int x, int y, bool haveLeft, bool haveAbove, bool haveAboveRight,
        bool haveBelowLeft, AlnoTo.Imaging.Av1IntraMode mode, AlnoTo.Imaging.Av1TransformSize txSz,
        int maxX, int maxY)
    {
        var w = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz);
        var h = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz);
        var prediction = ComputePrediction(plane, x, y, haveLeft, haveAbove, haveAboveRight,
            haveBelowLeft, mode, plane == 0 ? _angleDeltaY : _angleDeltaUv,
            plane == 0 && _useFilterIntra, txSz, maxX, maxY);
        var destination = _planes[plane];

        for (var py = 0; py < h; py++)
        {
            for (var px = 0; px < w; px++)
            {
                destination.Set(x + px, y + py, prediction[py * w + px]);
            }
        }
    }

    /// <summary>
    /// <c>predict_intra</c>: die obere Zeile und linke Spalte aus dem Plan,
    /// fehlende Nachbarn ersetzt, dann die Vorhersage des Modus.
    /// </summary>
    private int[] ComputePrediction(
        int plane, int x, int y, bool haveLeft, bool haveAbove, bool haveAboveRight,
        bool haveBelowLeft, AlnoTo.Imaging.Av1IntraMode mode, int angleDelta,
        bool filterIntra, AlnoTo.Imaging.Av1TransformSize txSz, int maxX, int maxY)
    {
        // Each edge array holds w + h samples, so modes that read beyond the block's own width or
        // height have samples to use.
        var w = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz);
        var h = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz);
        var needRight = w + h;
        var samples = _planes[plane];
        var midLevel = 1 << (_bitDepth - 1);
        var above = new int[needRight];
        var left = new int[needRight];

        // Fallbacks for a missing above edge: the left sample at (x - 1, y) if left exists,
        // otherwise mid level minus one, which is 127 at 8 bits. The left edge mirrors this and
        // uses mid level plus one, 129.
        if (!haveAbove && haveLeft)
        {
            System.Array.Fill(above, samples.At(x - 1, y));
        }
        else if (!haveAbove)
        {
            System.Array.Fill(above, midLevel - 1);
        }
        else
        {
            // Ohne oben rechts wird der letzte Wert der eigenen Breite wiederholt.
            var cappedWidth = haveAboveRight ? 2 * w : w;
            // Without above-right, the last sample of the block's own width is repeated; with it,
            // twice the width is read. maxX clamps both to the plane. Example: w 8 at x 0 without
            // above-right reads samples 0..7, then repeats sample 7.
            var extentRight = System.Math.Min(maxX, x + cappedWidth - 1);
            for (var i = 0; i < needRight; i++)
            {
                above[i] = samples.At(System.Math.Min(extentRight, x + i), y - 1);
            }
        }

        if (!haveLeft && haveAbove)
        {
            System.Array.Fill(left, samples.At(x, y - 1));
        }
        else if (!haveLeft)
        {
            System.Array.Fill(left, midLevel + 1);
        }
        else
        {
            // Below-left extends the left edge the same way, down to twice the height when it is
            // available.
            var cappedHeight = haveBelowLeft ? 2 * h : h;
            var extentBelow = System.Math.Min(maxY, y + cappedHeight - 1);
            for (var i = 0; i < needRight; i++)
            {
                left[i] = samples.At(x - 1, System.Math.Min(extentBelow, y + i));
            }
        }

        // The corner falls back to the above sample, then the left sample, then the mid level.
        var aboveLeft = haveAbove && haveLeft
            ? samples.At(x - 1, y - 1) : haveAbove
                ? samples.At(x, y - 1) : haveLeft ? samples.At(x - 1, y) : midLevel;

        if (filterIntra)
        {
            return AlnoTo.Imaging.Av1IntraPrediction.PredictFilterIntra(
                _filterIntraMode, w, h, above, left, aboveLeft, _bitDepth);
        }

        // The remaining width and height to the plane edge are passed along as well.
        return AlnoTo.Imaging.Av1IntraPrediction.Predict(
            mode, w, h, above, left, aboveLeft, haveAbove, haveLeft,
            _bitDepth, angleDelta, _sequence.EnableIntraEdgeFilter,
            FilterType(plane), maxX - x + 1, maxY - y + 1);
    }

    /// <summary>
    /// <c>get_filter_type</c>: geglaettet, wenn einer der oberen oder
    /// linken Nachbarn SMOOTH_PRED, SMOOTH_V oder SMOOTH_H traegt.
    /// </summary>
    private int FilterType(int plane)
    {
        // For chroma, the neighbour is moved to the 4x4 that carries chroma. Above: an even miCol
        // looks one column right, an odd miRow one row higher. Left: an odd miCol looks one column
        // further left, an even miRow one row lower.
        var aboveSmooth = false;
        var belowSmooth = false;
        if (plane == 0 ? _availU : _availUChroma)
        {
            var aboveRow = _miRow - 1;
            var aboveCol = _miCol;
            if (plane > 0)
            {
                if (_subX == 1 && (_miCol & 1) == 0)
                {
                    aboveCol++;
                }
                if (_subY == 1 && (_miRow & 1) != 0)
                {
                    aboveRow--;
                }
            }
            aboveSmooth = IsSmooth(aboveRow, aboveCol, plane);
        }
        if (plane == 0 ? _availL : _availLChroma)
        {
            var leftRow = _miRow;
            var leftCol = _miCol - 1;
            if (plane > 0)
            {
                if (_subX == 1 && (_miCol & 1) != 0)
                {
                    leftCol--;
                }
                if (_subY == 1 && (_miRow & 1) == 0)
                {
                    leftRow++;
                }
            }
            belowSmooth = IsSmooth(leftRow, leftCol, plane);
        }
        return aboveSmooth || belowSmooth ? 1 : 0;
    }

    /// <summary>
    /// Out-of-frame positions read as Dc and so never count as smooth.
    /// </summary>
    private bool IsSmooth(int row, int col, int plane)
    {
        var mode = plane == 0 ? YModeAt(row, col) : UvModeAt(row, col);
        return mode is AlnoTo.Imaging.Av1IntraMode.Smooth
            or AlnoTo.Imaging.Av1IntraMode.SmoothVertical or AlnoTo.Imaging.Av1IntraMode.SmoothHorizontal;
    }

    /// <summary>
    /// Adds round(alpha * ac / 64) to the Dc prediction already in the plane and clamps to the
    /// sample range. Example: alpha 4 with ac 80 adds 5.
    /// </summary>
    private void PredictChromaFromLuma(int plane, int startX, int startY,
        AlnoTo.Imaging.Av1TransformSize txSz)
    {
        var width = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz);
        var height = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz);
        var alpha = plane == 1 ? _cflAlphaU : _cflAlphaV;
        var destination = _planes[plane];
        var ac = CflLumaAc(startX, startY, txSz);
        var maximum = (1 << _bitDepth) - 1;
        for (var py = 0; py < height; py++)
        {
            for (var px = 0; px < width; px++)
            {
                var current = destination.At(startX + px, startY + py);
                var scaled = CflScaled(alpha, ac[(py * width) + px]);
                destination.Set(startX + px, startY + py,
                    int.Clamp(current + scaled, 0, maximum));
            }
        }
    }

    /// <summary>
    /// <c>alpha * luma_ac</c>, vorzeichengerecht um 6 Bit gerundet.
    /// </summary>
    private static int CflScaled(int alpha, int ac) =>
        (int)Round2Signed((long)alpha * ac, 6);

    /// <summary>
    /// Die unterabgetastete Leuchtdichte des Transformationsblocks, am
    /// Rand der bisherigen Rekonstruktion wiederholt und um ihren
    /// Mittelwert bereinigt.
    /// </summary>
    private int[] CflLumaAc(int startX, int startY, AlnoTo.Imaging.Av1TransformSize txSz)
    {
        // Each chroma sample sums its 1, 2 or 4 luma samples and shifts by 3 - subX - subY, which
        // gives eight times their average. Example: four samples summing 400 under 4:2:0 give 800,
        // the average 100 times 8.
        var txWidth = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz);
        var txHeight = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz);
        var planeBlockWidth = txWidth;
        var planeBlockHeight = txHeight;
        var luma = _planes[0];
        var ac = new int[txWidth * txHeight];
        long sum = 0;

        for (var crow = 0; crow < planeBlockHeight; crow++)
        {
            var row = (startY + crow) << _subY;
            // Reads are clamped to the last luma row and column reconstructed so far, repeating
            // the edge sample beyond them.
            row = System.Math.Min(row, _maxLumaH - (1 << _subY));
            for (var ccol = 0; ccol < planeBlockWidth; ccol++)
            {
                var col = (startX + ccol) << _subX;
                col = System.Math.Min(col, _maxLumaW - (1 << _subX));
                var total = 0;
                for (var dy = 0; dy <= _subY; dy++)
                {
                    for (var dx = 0; dx <= _subX; dx++)
                    {
                        total += luma.At(col + dx, row + dy);
                    }
                }
                var value = total << (3 - _subX - _subY);
                ac[(crow * txWidth) + ccol] = value;
                sum += value;
            }
        }

        // The mean divides by the sample count through the log2 sizes (a 4x4 shifts by 4) and is
        // subtracted, so only the AC part remains to be scaled.
        var logSum = AlnoTo.Imaging.Av1TransformSizeInfo.WidthLog2(txSz) + AlnoTo.Imaging.Av1TransformSizeInfo.HeightLog2(txSz);
        var meanQ8 = (int)Round2(sum, logSum);

        for (var i = 0; i < ac.Length; i++)
        {
            ac[i] -= meanQ8;
        }

        return ac;
    }

    #endregion

    #region Kodierung und Quantisierung

    /// <summary>
    /// Liest die Koeffizienten eines Transformationsblocks; beim Kodieren
    /// werden die geplanten Werte mitgegeben. Liefert das Blockende (EOB).
    /// </summary>
    private int Coefficients(int plane, int startX, int startY,
        AlnoTo.Imaging.Av1TransformSize txSz, out int[] quant,
        out AlnoTo.Imaging.Av1TransformType planeTxType)
    {
        // x4 and y4 are plane 4x4 positions. The transform-type callback is handed to
        // Av1CoefficientReader, and resolved stays DctDct if the reader never calls it. For luma,
        // the callback reads the transform type at whatever point the reader invokes it.
        var x4 = startX >> 2;
        var y4 = startY >> 2;
        var residualSize = PlaneResidualSize(_miSize, plane).GetValueOrDefault();
        var planeWidth = AlnoTo.Imaging.Av1Partition.Width(residualSize);
        var planeHeight = AlnoTo.Imaging.Av1Partition.Height(residualSize);
        int[]? planned = null;
        if (_encoder is not null)
        {
            // With a tuning, the quantized coefficients to write are computed first, from the
            // source minus the prediction already in the plane.
            planned = PlanCoefficients(plane, startX, startY, txSz, x4, y4);
        }
        var resolved = AlnoTo.Imaging.Av1TransformType.DctDct;
        var block = AlnoTo.Imaging.Av1CoefficientReader.Read(
            _reader, _coefficientCdfs, _coefficients, plane, x4, y4, txSz,
            AlnoTo.Imaging.Av1TransformType.DctDct, planeWidth, planeHeight,
            () =>
            {
                if (plane == 0)
                {
                    ReadTransformType(x4, y4, txSz);
                }
                resolved = ComputeTxType(plane, txSz, x4, y4);
                return resolved;
            },
            planned);
        quant = block.Quant;
        planeTxType = resolved;
        return block.Eob;
    }

    /// <summary>
    /// <c>transform_type</c> der Leuchtdichte, fuer alle 4x4-Felder des
    /// Transformationsblocks gemerkt.
    /// </summary>
    private void ReadTransformType(int x4, int y4, AlnoTo.Imaging.Av1TransformSize txSz)
    {
        // Read only when the set is nonzero and BaseQIdx is positive; otherwise DctDct. The CDF
        // depends on the square size and the intra direction, with filter intra mapped to a
        // direction. The planned type becomes its position in the inverse table, or 0 if it is not
        // there.
        var set = TxSet(txSz);
        var txType = AlnoTo.Imaging.Av1TransformType.DctDct;
        if (LumaTxTypeIsSignalled(txSz))
        {
            var intraDir = _useFilterIntra ? FilterIntraModeToIntraDir[_filterIntraMode] : _yMode;
            var square = (int)AlnoTo.Imaging.Av1TransformSizeInfo.Square(txSz);
            var inverse = set == 1 ? TxTypeIntraInvSet1 : TxTypeIntraInvSet2;
            var planned = System.Math.Max(0, System.Array.IndexOf(inverse, _planLumaTxType));
            var symbol = set == 1
                ? _reader.Symbol(_cdf.IntraTxTypeSet1[square][(int)intraDir], planned)
                : _reader.Symbol(_cdf.IntraTxTypeSet2[square][(int)intraDir], planned);
            txType = inverse[symbol];
        }
        var stepX = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz) >> 2;
        var stepY = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz) >> 2;
        // Stored for every 4x4 of the transform block; Store drops cells past the frame.
        for (var i = 0; i < stepX; i++)
        {
            for (var j = 0; j < stepY; j++)
            {
                Store(y4 + j, x4 + i, _txTypes, txType);
            }
        }
    }

    /// <summary>Der Transformationstyp der Leuchtdichte wird gelesen.</summary>
    private bool LumaTxTypeIsSignalled(AlnoTo.Imaging.Av1TransformSize txSz)
        => TxSet(txSz) > 0 && _header.BaseQIdx > 0;

    /// <summary><c>compute_tx_type</c>.</summary>
    private AlnoTo.Imaging.Av1TransformType
        ComputeTxType(int plane, AlnoTo.Imaging.Av1TransformSize txSz, int blockX, int blockY)
    {
        // Lossless blocks and sizes whose SquareUp is above Tx32x32 use DctDct. Chroma derives its
        // type from the uv mode, with CFL taking the table's last entry, and falls back to DctDct
        // when the set does not allow that type.
        if (_header.CodedLossless || AlnoTo.Imaging.Av1TransformSizeInfo.SquareUp(txSz) > AlnoTo.Imaging.Av1TransformSize.Tx32x32)
        {
            return AlnoTo.Imaging.Av1TransformType.DctDct;
        }
        if (plane == 0)
        {
            return TxTypeAt(blockY, blockX);
        }
        var set = TxSet(txSz);
        var txType = ModeToTxfm[(int)(UvModeIsCfl ? AlnoTo.Imaging.Av1IntraMode.Invalid : _uvMode)];
        if (!TxTypeInSetIntra[set][(int)txType])
        {
            return AlnoTo.Imaging.Av1TransformType.DctDct;
        }
        return txType;
    }

    /// <summary>
    /// Satz der Transformationstypen (<c>get_tx_set</c>, intra).
    /// </summary>
    private int TxSet(AlnoTo.Imaging.Av1TransformSize txSz)
    {
        // Set 0 (DctDct only) when SquareUp has enum value 3 or more. Otherwise set 2 under a
        // reduced set or when Square has value 2, and set 1 in every other case.
        var square = (int)AlnoTo.Imaging.Av1TransformSizeInfo.Square(txSz);
        var squareUp = (int)AlnoTo.Imaging.Av1TransformSizeInfo.SquareUp(txSz);
        if (squareUp > 3)
        {
            return 0;
        }
        if (squareUp == 3)
        {
            return 0;
        }
        if (_header.ReducedTxSet || square == 2)
        {
            return 2;
        }
        return 1;
    }

    /// <summary>
    /// Rueckquantisierung, inverse Transformation und Addition auf die
    /// Vorhersage, samt Spiegelung der Flip-Typen.
    /// </summary>
    private void Reconstruct(int plane, int x, int y, AlnoTo.Imaging.Av1TransformSize txSz,
        int[] quant, AlnoTo.Imaging.Av1TransformType planeTxType)
    {
        // No more than 32 coefficients per side are coded: dequantized has codedWidth columns and
        // is copied into a zero-filled w x h input. Example: a 64x64 transform fills only its
        // top-left 32x32.
        var w = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz);
        var h = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz);
        var codedWidth = System.Math.Min(32, w);
        var codedHeight = System.Math.Min(32, h);
        var (dcQindex, acQindex) = QuantIndices(plane);
        var dequantized = AlnoTo.Imaging.Av1Dequantization.Dequantize(
            quant, w, h, dcQindex, acQindex, _bitDepth);
        var input = new long[w * h];
        for (var row = 0; row < codedHeight; row++)
        {
            for (var col = 0; col < codedWidth; col++)
            {
                input[(row * w) + col] = dequantized[(row * codedWidth) + col];
            }
        }
        var residual = AlnoTo.Imaging.Av1InverseTransform.Inverse2D(
            input, txSz, planeTxType, _bitDepth, _header.CodedLossless);
        // Flip types are applied on the write, mirroring the residual horizontally or vertically
        // before it is added to the prediction. Sums are clamped to 0..2^bitDepth - 1.
        var flipUpDown = AlnoTo.Imaging.Av1InverseTransform.FlipUpDown(planeTxType);
        var flipLeftRight = AlnoTo.Imaging.Av1InverseTransform.FlipLeftRight(planeTxType);
        var maximum = (1 << _bitDepth) - 1;
        var destination = _planes[plane];
        for (var py = 0; py < h; py++)
        {
            for (var px = 0; px < w; px++)
            {
                var dx = flipLeftRight ? w - px - 1 : px;
                var dy = flipUpDown ? h - py - 1 : py;
                long value = destination.At(x + dx, y + dy) + residual[(py * w) + px];
                destination.Set(x + dx, y + dy, (int)System.Math.Clamp(value, 0L, maximum));
            }
        }
    }

    /// <summary>
    /// <c>dc_q</c>/<c>ac_q</c>-Stufenindex je Ebene: Basiswert plus die
    /// Ebenenabweichungen des Rahmenkopfes.
    /// </summary>
    private (int DcQindex, int AcQindex) QuantIndices(int plane)
    {
        // Segmentierung und delta_q sind ausgeschlossen (Unsupported).
        var baseQ = _header.BaseQIdx;
        // Luma AC uses the base index alone. Example: base 100 with DeltaQUDc -5 gives a U DC
        // index of 95.
        return plane switch
        {
            0 => (baseQ + _header.DeltaQYDc, baseQ),
            1 => (baseQ + _header.DeltaQUDc, baseQ + _header.DeltaQUAc),
            _ => (baseQ + _header.DeltaQVDc, baseQ + _header.DeltaQVAc)
        };
    }

    /// <summary>
    /// <c>is_directional_mode</c>.
    /// </summary>
    private static bool IsDirectional(AlnoTo.Imaging.Av1IntraMode mode)
        => mode >= AlnoTo.Imaging.Av1IntraMode.Vertical && mode <= AlnoTo.Imaging.Av1IntraMode.Directional67;

    /// <summary>
    /// Ceiling of log2: 16 gives 4, 5 gives 3, and 1 or less gives 0.
    /// </summary>
    private static int Log2(int value)
    {
        var log = 0;
        while ((1 << log) < value)
        {
            log++;
        }
        return log;
    }

    /// <summary>
    /// <c>ROUND2</c>: Addieren des halben Teilers und Rechtsverschiebung.
    /// </summary>
    private static long Round2(long x, int n)
        => n > 0 ? (x + (1L << (n - 1))) >> n : x;

    /// <summary><c>ROUND2_SIGNED</c>.</summary>
    private static long Round2Signed(long x, int n)
        => x < 0 ? -Round2(-x, n) : Round2(x, n);

    /// <summary>
    /// Writes outside the frame's 4x4 grid are dropped, so blocks that overhang the edge can loop
    /// over their full size.
    /// </summary>
    private void Store<T>(int row, int col, T[] store, T value)
    {
        if (row >= 0 && row < _miRows && col >= 0 && col < _miCols)
        {
            store[(row * _miCols) + col] = value;
        }
    }

    /// <summary>
    /// Out-of-frame reads return the fallback value.
    /// </summary>
    private T Read<T>(int row, int col, T[] store, T fallback)
        => row >= 0 && row < _miRows && col >= 0 && col < _miCols
            ? store[(row * _miCols) + col] : fallback;

    // Alle Nachbarwerte mit den Rand-Auffuellwerten DC_PRED,
    // BLOCK_64X64, TX_4X4.
    private AlnoTo.Imaging.Av1IntraMode YModeAt(int r, int c) => Read(r, c, _yModes, AlnoTo.Imaging.Av1IntraMode.Dc);
    private AlnoTo.Imaging.Av1IntraMode UvModeAt(int r, int c) => Read(r, c, _uvModes, AlnoTo.Imaging.Av1IntraMode.Dc);
    private AlnoTo.Imaging.Av1BlockSize MiSizeAt(int r, int c) => Read(r, c, _miSizes, AlnoTo.Imaging.Av1BlockSize.Block64x64);
    private bool SkipAt(int r, int c) => Read(r, c, _skips, false);
    private AlnoTo.Imaging.Av1TransformSize TxSizeAt(int r, int c) => Read(r, c, _interTxSizes, AlnoTo.Imaging.Av1TransformSize.Tx4x4);
    private AlnoTo.Imaging.Av1TransformType TxTypeAt(int r, int c) => Read(r, c, _txTypes, AlnoTo.Imaging.Av1TransformType.DctDct);

    #endregion

    #endregion

    #region Nachfilter

    /// <summary>
    /// Entblockung, CDEF und Schleifenwiederherstellung; bei verlustfreien
    /// Rahmen und Intra-Block-Copy keine.
    /// </summary>
    private void ApplyPostFilters()
    {
        // The order matters: deblocking filters the planes in place, CDEF reads them into copies,
        // and loop restoration reads the CDEF copies and writes the final result back into the
        // planes.
        if (_header.CodedLossless || _header.AllowIntraBlockCopy)
        {
            return;
        }
        ApplyDeblocking();
        var cdef = ApplyCdef();
        ApplyLoopRestoration(cdef);
    }

    /// <summary>Entblockung je Ebene, erst senkrechte, dann waagrechte Kanten.</summary>
    private void ApplyDeblocking()
    {
        // When both luma levels are zero, no plane is deblocked. Chroma planes also need their own
        // level, index 2 for U and 3 for V.
        if (_header.LoopFilterLevel[0] == 0 && _header.LoopFilterLevel[1] == 0)
        {
            return;
        }
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            if (plane != 0 && _header.LoopFilterLevel[1 + plane] == 0)
            {
                continue;
            }
            for (var pass = 0; pass < 2; pass++)
            {
                // Chroma steps over luma 4x4 positions by the subsampling, so each chroma 4x4 is
                // visited once.
                var rowStep = plane == 0 ? 1 : 1 << _subY;
                var colStep = plane == 0 ? 1 : 1 << _subX;
                for (var row = 0; row < _miRows; row += rowStep)
                {
                    for (var col = 0; col < _miCols; col += colStep)
                    {
                        FilterEdge(plane, pass, row, col);
                    }
                }
            }
        }
    }

    /// <summary>
    /// <c>edge_loop_filter</c>: die Kante links (pass 0) oder oben (pass 1)
    /// eines 4x4-Feldes, wenn sie eine Transformationsgrenze ist.
    /// </summary>
    private void FilterEdge(int plane, int pass, int row, int col)
    {
        // x and y are taken from the even luma position; row and col are then moved to the odd 4x4
        // under subsampling before the size and level lookups.
        var subX = plane > 0 ? _subX : 0;
        var subY = plane > 0 ? _subY : 0;
        var dx = pass == 0 ? 1 : 0;
        var dy = pass == 1 ? 1 : 0;
        var x = col * 4;
        var y = row * 4;
        row |= subY;
        col |= subX;
        if (x >= _header.FrameWidth || y >= _header.FrameHeight)
        {
            return;
        }
        // The frame's left and top edges are never filtered.
        if (pass == 0 && x == 0)
        {
            return;
        }
        if (pass == 1 && y == 0)
        {
            return;
        }
        var xPlane = x >> subX;
        var yPlane = y >> subY;
        var prevRow = row - (dy << subY);
        var prevCol = col - (dx << subX);
        // Transform sizes come from the plane grid; prev is the 4x4 on the other side of the edge.
        var txSz = LoopfilterTxSizeAt(plane, row >> subY, col >> subX);
        var prevTxSz = LoopfilterTxSizeAt(plane, prevRow >> subY, prevCol >> subX);
        // Only edges on a transform boundary of the current side are filtered. Example: width 16
        // at xPlane 32 is an edge, at 36 it is not.
        var isTxEdge = pass == 0
            ? xPlane % System.Math.Max(1, AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz)) == 0
            : yPlane % System.Math.Max(1, AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz)) == 0;
        if (!isTxEdge)
        {
            return;
        }
        // The filter size follows the smaller transform across the edge.
        var size = pass == 0
            ? System.Math.Min(AlnoTo.Imaging.Av1TransformSizeInfo.Width(prevTxSz), AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz))
            : System.Math.Min(AlnoTo.Imaging.Av1TransformSizeInfo.Height(prevTxSz), AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz));
        var filterSize = AlnoTo.Imaging.Av1Deblocking.Filtergroesse(size, size, plane);
        // A zero level on this side takes the level of the other side.
        var level = FilterLevel(row, col, plane, pass);
        if (level == 0)
        {
            level = FilterLevel(prevRow, prevCol, plane, pass);
        }
        if (level <= 0)
        {
            return;
        }
        var strength = AlnoTo.Imaging.Av1Deblocking.Staerke(level, _header.LoopFilterSharpness);
        var samples = _planes[plane];
        // Filters four lines across the edge: for vertical edges the rows yPlane..yPlane+3, for
        // horizontal edges the columns xPlane..xPlane+3.
        for (var i = 0; i < 4; i++)
        {
            AlnoTo.Imaging.Av1Deblocking.FiltereKante(samples.Samples, samples.Width, samples.Height,
                xPlane + (dy * i), yPlane + (dx * i), dx, dy, filterSize, plane, strength, _bitDepth);
        }
    }

    /// <summary>Filterpegel der Ebene und Richtung, mit der Bezugsabweichung.</summary>
    private int FilterLevel(int row, int col, int plane, int pass)
    {
        // Luma uses index 0 for vertical and 1 for horizontal edges; U uses 2 and V uses 3. With
        // deltas enabled, only LoopFilterRefDeltas[0] is added, doubled for levels of 32 or more:
        // level 40 with delta 1 gives 42.
        var index = plane == 0 ? pass : plane + 1;
        var level = int.Clamp(_header.LoopFilterLevel[index], 0, 63);
        if (_header.LoopFilterDeltaEnabled)
        {
            var shift = level >> 5;
            level += _header.LoopFilterRefDeltas[0] << shift;
            level = int.Clamp(level, 0, 63);
        }
        return level;
    }

    /// <summary>CDEF je 8x8-Block in eine Kopie der Plaene.</summary>
    private int[][] ApplyCdef()
    {
        // Always returns per-plane copies, unfiltered when CDEF is off, so ApplyLoopRestoration
        // handles both cases the same way.
        var cdef = new int[_numPlanes][];
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            cdef[plane] = (int[])_planes[plane].Samples.Clone();
        }
        if (!_sequence.EnableCdef)
        {
            return cdef;
        }
        var step = AlnoTo.Imaging.Av1Partition.Width4(AlnoTo.Imaging.Av1BlockSize.Block8x8);
        var mask = ~(AlnoTo.Imaging.Av1Partition.Width4(AlnoTo.Imaging.Av1BlockSize.Block64x64) - 1);
        // Walks 8x8 luma blocks (2 4x4 units each); each uses the index stored at its 64x64
        // origin.
        for (var r = 0; r < _miRows; r += step)
        {
            for (var c = 0; c < _miCols; c += step)
            {
                CdefBlock(cdef, r, c, CdefAt(r & mask, c & mask));
            }
        }
        return cdef;
    }

    /// <summary>
    /// <c>cdef_block</c>: Richtungssuche auf der Leuchtdichte, dann die
    /// Filterung aller Ebenen; ganz uebersprungene 8x8-Bloecke bleiben.
    /// </summary>
    private void CdefBlock(int[][] cdef, int r, int c, int idx)
    {
        // -1 means no index was read for the area, so it stays unfiltered. An 8x8 whose four 4x4
        // are all skipped stays unfiltered too.
        if (idx < 0)
        {
            return;
        }
        if (SkipAt(r, c) && SkipAt(r + 1, c) && SkipAt(r, c + 1) && SkipAt(r + 1, c + 1))
        {
            return;
        }
        // Strengths and damping are scaled for bit depths above 8; at 10 bits a strength of 3
        // becomes 12.
        var shift = _bitDepth - 8;
        var luma = _planes[0];
        var direction = AlnoTo.Imaging.Av1Cdef.Richtungssuche(
            luma.Samples, luma.Width, luma.Height, c * 4, r * 4, _bitDepth);
        var yPrimary = idx < _header.CdefYPrimaryStrength.Count ? _header.CdefYPrimaryStrength[idx] : 0;
        var ySecondary = idx < _header.CdefYSecondaryStrength.Count ? _header.CdefYSecondaryStrength[idx] : 0;
        var priStr = yPrimary << shift;
        var secStr = ySecondary << shift;
        // The direction search always runs on luma, but a zero primary strength uses direction 0.
        // Chroma maps the luma direction through the subsampling and uses damping one lower.
        var dir = priStr == 0 ? 0 : direction.Richtung;
        priStr = AlnoTo.Imaging.Av1Cdef.PrimaerstaerkeNachVarianz(priStr, direction.Varianz);
        var damping = _header.CdefDamping + shift;
        CdefPlane(cdef, 0, r, c, priStr, secStr, damping, dir);
        if (_numPlanes == 1)
        {
            return;
        }
        var uvPrimary = idx < _header.CdefUvPrimaryStrength.Count ? _header.CdefUvPrimaryStrength[idx] : 0;
        var uvSecondary = idx < _header.CdefUvSecondaryStrength.Count ? _header.CdefUvSecondaryStrength[idx] : 0;
        var uvPriStr = uvPrimary << shift;
        var uvSecStr = uvSecondary << shift;
        var uvDir = uvPriStr == 0 ? 0 : AlnoTo.Imaging.Av1Cdef.ChromaRichtung(_subX, _subY, direction.Richtung);
        var uvDamping = _header.CdefDamping + shift - 1;
        CdefPlane(cdef, 1, r, c, uvPriStr, uvSecStr, uvDamping, uvDir);
        CdefPlane(cdef, 2, r, c, uvPriStr, uvSecStr, uvDamping, uvDir);
    }

    /// <summary>
    /// Filters one 8x8 luma area of a plane (4x4 for 4:2:0 chroma) from the planes into cdef,
    /// within the frame.
    /// </summary>
    private void CdefPlane(int[][] cdef, int plane, int r, int c, int priStr, int secStr,
        int damping, int dir)
    {
        var subX = plane > 0 ? _subX : 0;
        var subY = plane > 0 ? _subY : 0;
        var samples = _planes[plane];
        var x = (c * 4) >> subX;
        var y = (r * 4) >> subY;
        var w = 8 >> subX;
        var h = 8 >> subY;
        // The taps reach across tile edges; only the frame's 4x4 grid bounds them (spec
        // is_inside_filter_region), handed on in plane samples.
        AlnoTo.Imaging.Av1Cdef.FiltereBlock(samples.Samples, cdef[plane], samples.Width,
            samples.Height, x, y, w, h, priStr, secStr, damping, dir, _bitDepth,
            0, 0, (_miCols * 4) >> subX, (_miRows * 4) >> subY);
    }

    /// <summary>Die Kachelgrenzen (in 4x4-Feldern) um ein Feld.</summary>
    private (int RowStart, int RowEnd, int ColStart, int ColEnd) TileBoundsFor(int r, int c)
    {
        // Linear search through the tile start lists; a position in no tile gets the whole frame
        // as bounds.
        var rowStarts = _header.MiRowStarts;
        var colStarts = _header.MiColStarts;
        var rowStart = 0;
        var rowEnd = _miRows;
        for (var i = 0; i + 1 < rowStarts.Count; i++)
        {
            if (r >= rowStarts[i] && r < rowStarts[i + 1])
            {
                rowStart = rowStarts[i];
                rowEnd = rowStarts[i + 1];
                break;
            }
        }
        var colStart = 0;
        var colEnd = _miCols;
        for (var i = 0; i + 1 < colStarts.Count; i++)
        {
            if (c >= colStarts[i] && c < colStarts[i + 1])
            {
                colStart = colStarts[i];
                colEnd = colStarts[i + 1];
                break;
            }
        }
        return (rowStart, rowEnd, colStart, colEnd);
    }

    /// <summary>
    /// Schleifenwiederherstellung je 4x4-Feld auf dem CDEF-Ergebnis; das
    /// Ergebnis ersetzt die Plaene.
    /// </summary>
    private void ApplyLoopRestoration(int[][] cdef)
    {
        // When no plane uses restoration, the CDEF output is copied back into the planes and the
        // method returns.
        var any = false;
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            if (_header.FrameRestorationType[plane] != AlnoTo.Imaging.Av1RestorationType.None)
            {
                any = true;
            }
        }
        if (!any)
        {
            for (var plane = 0; plane < _numPlanes; plane++)
            {
                System.Array.Copy(cdef[plane], _planes[plane].Samples, cdef[plane].Length);
            }
            return;
        }
        // Restoration reads from cdef and writes into lr, so filtered samples never feed
        // neighbouring units.
        var lr = new int[_numPlanes][];
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            lr[plane] = (int[])cdef[plane].Clone();
        }
        // Iterates luma 4x4 positions over FrameHeight by UpscaledWidth. Under 4:2:0 each position
        // maps to a 2x2 chroma area, so the chroma planes are covered as well.
        for (var y = 0; y < _header.FrameHeight; y += 4)
        {
            for (var x = 0; x < _header.UpscaledWidth; x += 4)
            {
                for (var plane = 0; plane < _numPlanes; plane++)
                {
                    if (_header.FrameRestorationType[plane] != AlnoTo.Imaging.Av1RestorationType.None)
                    {
                        RestoreBlock(cdef, lr, plane, y >> 2, x >> 2);
                    }
                }
            }
        }
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            System.Array.Copy(lr[plane], _planes[plane].Samples, lr[plane].Length);
        }
    }

    /// <summary>
    /// <c>lr_unit</c> eines 4x4-Feldes: die Einheit, ihr Streifen und der Filter.
    /// </summary>
    private void RestoreBlock(int[][] cdef, int[][] lr, int plane, int row, int col)
    {
        // Stripes are 64 luma rows shifted up by 8. Example: row 14 (y 56) falls in stripe 1,
        // which runs from luma row 56 to 119; chroma halves both bounds.
        var stripeNum = ((row * 4) + 8) / 64;
        var subX = plane > 0 ? _subX : 0;
        var subY = plane > 0 ? _subY : 0;
        var stripeStart = (-8 + (stripeNum * 64)) >> subY;
        var stripeEnd = stripeStart + (64 >> subY) - 1;
        var unitSize = _header.LoopRestorationSize[plane];
        if (unitSize <= 0)
        {
            return;
        }
        var unitRows = _lrUnitRows[plane];
        var unitCols = _lrUnitCols[plane];
        // The unit row uses the same 8-row offset. Both indices are capped at the last unit, which
        // absorbs the remainder.
        var unitRow = System.Math.Min(unitRows - 1, (((row * 4) + 8) >> subY) / unitSize);
        var unitCol = System.Math.Min(unitCols - 1, ((col * 4) >> subX) / unitSize);
        var planeEndX = Round2(_header.UpscaledWidth, subX) - 1;
        var planeEndY = Round2(_header.FrameHeight, subY) - 1;
        var x = (col * 4) >> subX;
        var y = (row * 4) >> subY;
        // Width and height are clipped at the plane's last sample; nothing is done past it.
        var w = System.Math.Min(4 >> subX, planeEndX - x + 1);
        var h = System.Math.Min(4 >> subY, planeEndY - y + 1);
        if (w <= 0 || h <= 0)
        {
            return;
        }
        var unit = (unitRow * unitCols) + unitCol;
        if (unit < 0 || unit >= _lrType[plane].Length)
        {
            return;
        }
        var type = _lrType[plane][unit];
        if (type == AlnoTo.Imaging.Av1RestorationType.None)
        {
            return;
        }
        var samples = _planes[plane];
        var stripe = new AlnoTo.Imaging.Av1Streifen(stripeStart, stripeEnd, planeEndX, planeEndY);
        // Taps 0..2 feed the vertical filter and taps 3..5 the horizontal one.
        if (type == AlnoTo.Imaging.Av1RestorationType.Wiener)
        {
            var taps = _lrWiener[plane][unit];
            var vertical = AlnoTo.Imaging.Av1LoopRestoration.WienerKoeffizienten(
                System.MemoryExtensions.AsSpan(taps, 0, 3));
            var horizontal = AlnoTo.Imaging.Av1LoopRestoration.WienerKoeffizienten(
                System.MemoryExtensions.AsSpan(taps, 3, 3));
            AlnoTo.Imaging.Av1LoopRestoration.WienerImStreifen(cdef[plane], samples.Samples,
                samples.Width, samples.Height, lr[plane], x, y, w, h, vertical, horizontal,
                _bitDepth, stripe);
            return;
        }
        if (type == AlnoTo.Imaging.Av1RestorationType.SgrProj)
        {
            AlnoTo.Imaging.Av1LoopRestoration.SelbstgefuehrterFilterImStreifen(cdef[plane],
                samples.Samples, samples.Width, samples.Height, lr[plane], x, y, w, h,
                _lrSgrSet[plane][unit], _lrSgrXqd[plane][unit][0], _lrSgrXqd[plane][unit][1],
                _bitDepth, stripe);
        }
    }

    #endregion

    #region Kodierung

    /// <summary>
    /// Die Kachelbytes eines kodierten Einzelbildes und der Rekonstruktor,
    /// der sie erzeugt hat.
    /// </summary>
    internal readonly record struct EncodedFrame(
        System.Collections.Generic.IReadOnlyList<byte[]> Tiles,
        AlnoTo.Imaging.Av1FrameReconstructor Reconstructor);

    /// <summary>
    /// Kodierung dieses Bildes: je Kachel eine Bytefolge, zeilenweise.
    /// </summary>
    internal static EncodedFrame Encode(
        AlnoTo.Imaging.Av1SequenceHeader sequence,
        AlnoTo.Imaging.Av1FrameHeader header,
        AlnoTo.Imaging.Av1EncoderTuning tuning)
    {
        // The tuning is attached before any tile, so DecodePartition and IntraFrameModeInfo plan
        // every symbol. Tiles run in raster order through DecodeTile with a symbol encoder, and
        // the tile data carries no byte offset or length. No post filter runs here; FilteredWith
        // applies them on request.
        var reconstructor = new AlnoTo.Imaging.Av1FrameReconstructor(sequence, header)
        {
            _encoder = tuning
        };
        var tiles = new System.Collections.Generic.List<byte[]>(header.TileCols * header.TileRows);
        for (var row = 0; row < header.TileRows; row++)
        {
            for (var col = 0; col < header.TileCols; col++)
            {
                var index = (row * header.TileCols) + col;
                var writer = new AlnoTo.Imaging.Av1SymbolEncoder(header.DisableCdfUpdate);
                reconstructor.DecodeTile(writer, new AlnoTo.Imaging.Av1TileData(
                    index, row, col, 0, 0));
                tiles.Add(writer.Finish());
            }
        }
        return new EncodedFrame(tiles, reconstructor);
    }

    /// <summary>
    /// Die Plaene nach den Nachfiltern mit einem anderen Rahmenkopf; Plaene
    /// und Kopf des Rekonstruktors bleiben danach unveraendert.
    /// </summary>
    internal AlnoTo.Imaging.Av1FramePlane[] FilteredWith(
        AlnoTo.Imaging.Av1FrameHeader header)
    {
        // Saves the planes and the header, runs the filters under the given header, and restores
        // both in finally, so repeated calls with different headers all start from the same
        // samples. The restoration unit arrays and CDEF indices from the encode stay in use.
        var before = new int[_numPlanes][];
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            before[plane] = (int[])_planes[plane].Samples.Clone();
        }
        var stored = _header;
        _header = header;
        try
        {
            ApplyPostFilters();
            var result = new AlnoTo.Imaging.Av1FramePlane[_numPlanes];
            for (var plane = 0; plane < _numPlanes; plane++)
            {
                result[plane] = new AlnoTo.Imaging.Av1FramePlane(
                    _planes[plane].Width, _planes[plane].Height);
                System.Array.Copy(_planes[plane].Samples, result[plane].Samples,
                    result[plane].Samples.Length);
            }
            return result;
        }
        finally
        {
            _header = stored;
            for (var plane = 0; plane < _numPlanes; plane++)
            {
                System.Array.Copy(before[plane], _planes[plane].Samples, before[plane].Length);
            }
        }
    }

    /// <summary>Die rekonstruierten Plaene eines dekodierten Einzelbildes.</summary>
    internal AlnoTo.Imaging.Av1FramePlane[] Planes => _planes;

    #endregion

    #region Planung durch Kosten

    /// <summary>
    /// Die geplante Aufteilung je Lage und Groesse im aktuellen Superblock.
    /// </summary>
    private System.Collections.Generic.Dictionary<(int R, int C, AlnoTo.Imaging.Av1BlockSize S),
        AlnoTo.Imaging.Av1PartitionType> _partitionPlan = null!;

    /// <summary>
    /// Die geplante Aufteilung: bei jedem Superblock neu geplant; ohne
    /// Plan oder am Bildrand Split.
    /// </summary>
    private AlnoTo.Imaging.Av1PartitionType PlanPartition(
        int r, int c, AlnoTo.Imaging.Av1BlockSize bSize,
        bool hasRows, bool hasCols)
    {
        // A new plan is made when the superblock root is reached, and every call below it only
        // looks the plan up. Edge blocks get Split, which DecodePartition writes as the split
        // bool. Missing entries also default to Split.
        if (bSize == _sbSize || _partitionPlan is null)
        {
            PlanSuperblock(r, c);
        }
        if (bSize < AlnoTo.Imaging.Av1BlockSize.Block8x8)
        {
            return AlnoTo.Imaging.Av1PartitionType.None;
        }
        if (!hasRows || !hasCols)
        {
            return AlnoTo.Imaging.Av1PartitionType.Split;
        }
        return _partitionPlan.TryGetValue((r, c, bSize), out var plan)
            ? plan : AlnoTo.Imaging.Av1PartitionType.Split;
    }

    /// <summary>
    /// Kopiert die Quelle in den Superblock und plant seinen Aufteilungsbaum.
    /// </summary>
    private void PlanSuperblock(int r, int c)
    {
        // Copies the source over the whole superblock first, so predictions inside it during
        // planning read source samples where nothing has been reconstructed yet.
        _partitionPlan = new System.Collections.Generic.Dictionary<(int, int,
            AlnoTo.Imaging.Av1BlockSize), AlnoTo.Imaging.Av1PartitionType>();
        KopiereQuelle(r, c, _sbSize4, _sbSize4);
        PlanNode(r, c, _sbSize);
    }

    /// <summary>
    /// Kosten ohne Teilung gegen die Vierteilung, rekursiv; die billigere
    /// Wahl wird gemerkt und ihre Kosten geliefert.
    /// </summary>
    private double PlanNode(int r, int c, AlnoTo.Imaging.Av1BlockSize bSize)
    {
        // Returns cost 0 outside the frame. The no-split cost is computed only for blocks that fit
        // or are below 8x8. Splitting is tried when the block can still be divided (at least 8x8
        // and above MinBlock) or must be, because it overhangs the frame.
        if (r >= _miRows || c >= _miCols)
        {
            return 0;
        }
        var bw4 = AlnoTo.Imaging.Av1Partition.Width4(bSize);
        var half4 = bw4 >> 1;
        var hasRows = r + half4 < _miRows;
        var hasCols = c + half4 < _miCols;
        var lambda = _encoder!.Lambda;
        var leaf = bSize < AlnoTo.Imaging.Av1BlockSize.Block8x8 || (hasRows && hasCols);
        var treeable = bSize >= AlnoTo.Imaging.Av1BlockSize.Block8x8
            && bSize > _encoder.MinBlock;
        var availU = IsInside(r - 1, c);
        var availL = IsInside(r, c - 1);

        var none = double.MaxValue;
        if (leaf)
        {
            none = BewerteBlock(r, c, bSize);
            if (bSize >= AlnoTo.Imaging.Av1BlockSize.Block8x8)
            {
                // Partition symbols 0 (no split) and 3 (split) are costed in bits times lambda.
                none += lambda * Bits(PartitionCdf(r, c, bSize, availU, availL), 0);
            }
        }
        var split = double.MaxValue;
        if (treeable || !leaf)
        {
            var subsize = AlnoTo.Imaging.Av1Partition.Subsize(
                AlnoTo.Imaging.Av1PartitionType.Split, bSize).GetValueOrDefault();
            // At the frame edge, split is implied, so no partition bits are charged.
            split = (hasRows && hasCols)
                ? lambda * Bits(PartitionCdf(r, c, bSize, availU, availL), 3) : 0.0;
            split += PlanNode(r, c, subsize) + PlanNode(r, c + half4, subsize)
                + PlanNode(r + half4, c, subsize) + PlanNode(r + half4, c + half4, subsize);
        }
        // On equal cost, None is kept.
        var choice = split < none
            ? AlnoTo.Imaging.Av1PartitionType.Split : AlnoTo.Imaging.Av1PartitionType.None;
        _partitionPlan[(r, c, bSize)] = choice;
        return System.Math.Min(split, none);
    }

    /// <summary>
    /// Kosten eines ungeteilten Blocks mit seinem besten Helligkeitsmodus.
    /// </summary>
    private double BewerteBlock(int r, int c, AlnoTo.Imaging.Av1BlockSize bSize)
    {
        // Sets the block state and the largest transform size so the mode search predicts the way
        // the decoder would for an unsplit block; decoding the block sets these fields again.
        SetBlockState(r, c, bSize);
        _txSize = _header.CodedLossless ? AlnoTo.Imaging.Av1TransformSize.Tx4x4
            : MaxRectTxSize[(int)bSize];
        return BesterHelligkeitsmodus().Cost;
    }

    /// <summary>
    /// Planwerte des kommenden Blocks: der beste Helligkeitsmodus und, wo es
    /// Farbe gibt, der beste Farbmodus samt CFL.
    /// </summary>
    private void PlanBlockModes()
    {
        // Copies the source over the block, then fixes skip off, a DctDct luma type and the
        // largest transform size, which matches ReadTxSize receiving a planned depth of 0.
        var bw4 = AlnoTo.Imaging.Av1Partition.Width4(_miSize);
        var bh4 = AlnoTo.Imaging.Av1Partition.Height4(_miSize);
        KopiereQuelle(_miRow, _miCol, bw4, bh4);
        _planSkip = false;
        _planLumaTxType = AlnoTo.Imaging.Av1TransformType.DctDct;
        _txSize = _header.CodedLossless ? AlnoTo.Imaging.Av1TransformSize.Tx4x4
            : MaxRectTxSize[(int)_miSize];

        var luma = BesterHelligkeitsmodus();
        _planYMode = luma.Mode;
        _planAngleDeltaY = luma.Delta;
        _planUvMode = AlnoTo.Imaging.Av1IntraMode.Dc;
        _planAngleDeltaUv = 0;
        _planCfl = false;
        _planCflAlphaU = 0;
        _planCflAlphaV = 0;
        if (_hasChroma)
        {
            WaehleFarbmodus();
        }
    }

    /// <summary>
    /// Der billigste Helligkeitsmodus ohne Winkelabweichung: SATD plus
    /// Bitkosten des Modus (und der Winkelabweichung 0).
    /// </summary>
    private (AlnoTo.Imaging.Av1IntraMode Mode, int Delta, double Cost) BesterHelligkeitsmodus()
    {
        // Tries each of the 13 modes with angle delta 0. The cost is the prediction's SATD plus
        // lambda times the mode bits and, for directional modes on blocks of 8x8 or more, the bits
        // of delta symbol 3, which means delta 0.
        var lambda = _encoder!.Lambda;
        var cdf = IntraFrameYModeCdf();
        (AlnoTo.Imaging.Av1IntraMode Mode, int Delta, double Cost) best = (
            AlnoTo.Imaging.Av1IntraMode.Dc, 0, double.MaxValue);
        foreach (var mode in AlleModi)
        {
            var cost = BewerteEbenen(0, 0, mode, 0) + lambda * Bits(cdf, (int)mode);
            if (IsDirectional(mode) && _miSize >= AlnoTo.Imaging.Av1BlockSize.Block8x8)
            {
                cost += lambda * Bits(_cdf.AngleDelta[(int)mode - 1], 3);
            }
            if (cost < best.Cost)
            {
                best = (mode, 0, cost);
            }
        }
        return best;
    }

    /// <summary>
    /// Der billigste Farbmodus; danach CFL mit geschaetzten Faktoren, wenn
    /// das billiger ist.
    /// </summary>
    private void WaehleFarbmodus()
    {
        // Chroma modes are costed over planes 1 and 2, using the CFL-capable alphabet when CFL is
        // allowed. CFL is tried only when an estimated factor is nonzero, and its cost adds the
        // CFL symbol's bits plus a flat 6 bits for the factors.
        var lambda = _encoder!.Lambda;
        var cflAllowed = CflAllowed();
        var cdf = cflAllowed ? _cdf.UvModeCfl[(int)_planYMode] : _cdf.UvMode[(int)_planYMode];
        var best = double.MaxValue;
        foreach (var mode in AlleModi)
        {
            var cost = BewerteEbenen(1, 2, mode, 0) + lambda * Bits(cdf, (int)mode);
            if (IsDirectional(mode) && _miSize >= AlnoTo.Imaging.Av1BlockSize.Block8x8)
            {
                cost += lambda * Bits(_cdf.AngleDelta[(int)mode - 1], 3);
            }
            if (cost < best)
            {
                best = cost;
                _planUvMode = mode;
            }
        }
        if (!cflAllowed)
        {
            return;
        }
        var alphaU = SchaetzeCflAlpha(1);
        var alphaV = SchaetzeCflAlpha(2);
        if (alphaU == 0 && alphaV == 0)
        {
            return;
        }
        var cflCost = BewerteEbenen(1, 1, AlnoTo.Imaging.Av1IntraMode.Dc, 0, alphaU)
            + BewerteEbenen(2, 2, AlnoTo.Imaging.Av1IntraMode.Dc, 0, alphaV)
            + lambda * (Bits(cdf, (int)AlnoTo.Imaging.Av1IntraMode.Invalid) + 6.0);
        if (cflCost < best)
        {
            _planCfl = true;
            _planUvMode = AlnoTo.Imaging.Av1IntraMode.Dc;
            _planCflAlphaU = alphaU;
            _planCflAlphaV = alphaV;
        }
    }

    /// <summary>
    /// SATD der Vorhersage eines Modus ueber die Transformationsbloecke der
    /// Ebenen; die dabei gesetzten Dekodiert-Marken werden danach geloescht.
    /// </summary>
    private double BewerteEbenen(int firstPlane, int lastPlane,
        AlnoTo.Imaging.Av1IntraMode modus, int winkel, int? cflAlpha = null)
    {
        // Each transform block is predicted from the planes without writing the prediction; only
        // its SATD against the source is summed. Marks are set so later transform blocks in the
        // same trial see earlier ones as decoded, and all of them are set back to false at the
        // end.
        var summe = 0.0;
        System.Collections.Generic.List<(int Plane, TxGeometry G)> markiert = [];
        ForEachTransformBlock(firstPlane, lastPlane, (plane, baseX, baseY, txSz, x, y) =>
        {
            var geometry = Geometry(plane, baseX, baseY, txSz, x, y);
            if (!geometry.Inside)
            {
                return;
            }
            var (haveLeft, haveAbove, haveAboveRight, haveBelowLeft) =
                Neighbours(plane, geometry, x, y);
            var pred = ComputePrediction(plane, geometry.StartX, geometry.StartY, haveLeft,
                haveAbove, haveAboveRight, haveBelowLeft, modus, winkel, false, txSz,
                geometry.MaxX - 1, geometry.MaxY - 1);
            if (cflAlpha.HasValue)
            {
                var alpha = cflAlpha.Value;
                var ac = CflLumaAcFuerProbe(geometry.StartX, geometry.StartY, txSz);
                var hoechst = (1 << _bitDepth) - 1;
                for (var i = 0; i < pred.Length; i++)
                {
                    pred[i] = int.Clamp(pred[i] + CflScaled(alpha, ac[i]), 0, hoechst);
                }
            }
            summe += Satd(plane, geometry.StartX, geometry.StartY, txSz, pred);
            // Folgende Bloecke derselben Probe sehen diesen als dekodiert.
            MarkDecoded(plane, geometry, true);
            markiert.Add((plane, geometry));
        });
        foreach (var (plane, geometry) in markiert)
        {
            MarkDecoded(plane, geometry, false);
        }
        return summe;
    }

    /// <summary>
    /// <see cref="CflLumaAc"/> mit den Leuchtdichte-Grenzen des ganzen Blocks.
    /// </summary>
    private int[] CflLumaAcFuerProbe(int startX, int startY,
        AlnoTo.Imaging.Av1TransformSize txSz)
    {
        // During planning the luma is not reconstructed yet, so the limits are set to the block's
        // luma extent clipped to the frame and restored afterwards.
        var savedW = _maxLumaW;
        var savedH = _maxLumaH;
        _maxLumaW = int.Min(_miCols * 4, (_miCol * 4) + AlnoTo.Imaging.Av1Partition.Width(_miSize));
        _maxLumaH = int.Min(_miRows * 4, (_miRow * 4) + AlnoTo.Imaging.Av1Partition.Height(_miSize));
        if (_subX == 1 && AlnoTo.Imaging.Av1Partition.Width4(_miSize) == 1)
        {
            _maxLumaW = int.Min(_miCols * 4, (_miCol * 4) + 4);
        }
        if (_subY == 1 && AlnoTo.Imaging.Av1Partition.Height4(_miSize) == 1)
        {
            _maxLumaH = int.Min(_miRows * 4, (_miRow * 4) + 4);
        }
        try
        {
            return CflLumaAc(startX, startY, txSz);
        }
        finally
        {
            _maxLumaW = savedW;
            _maxLumaH = savedH;
        }
    }

    /// <summary>
    /// CFL-Faktor: Σ(ac·(Quelle−Vorhersage))/Σ(ac²) in 64steln, auf ±16 begrenzt.
    /// </summary>
    private int SchaetzeCflAlpha(int plane)
    {
        // Least-squares fit of the Dc prediction's residual against the luma AC, scaled by 64 to
        // match CflScaled. Example: a residual equal to ac / 8 everywhere gives 8. Without any
        // luma AC the result is 0.
        double zaehler = 0;
        double nenner = 0;
        var quelle = _encoder!.Source[plane];
        ForEachTransformBlock(plane, plane, (p, baseX, baseY, txSz, x, y) =>
        {
            var g = Geometry(p, baseX, baseY, txSz, x, y);
            if (!g.Inside)
            {
                return;
            }
            var (haveLeft, haveAbove, haveAboveRight, haveBelowLeft) =
                Neighbours(p, g, x, y);
            var pred = ComputePrediction(p, g.StartX, g.StartY, haveLeft, haveAbove,
                haveAboveRight, haveBelowLeft, AlnoTo.Imaging.Av1IntraMode.Dc, 0, false, txSz,
                g.MaxX - 1, g.MaxY - 1);
            var ac = CflLumaAcFuerProbe(g.StartX, g.StartY, txSz);
            var w = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz);
            for (var i = 0; i < pred.Length; i++)
            {
                var residual = quelle.At(g.StartX + (i % w), g.StartY + (i / w)) - pred[i];
                zaehler += (double)ac[i] * residual;
                nenner += (double)ac[i] * ac[i];
            }
        });
        if (nenner <= 0)
        {
            return 0;
        }
        return (int)System.Math.Clamp(System.Math.Round(64d * zaehler / nenner), -16d, 16d);
    }

    /// <summary>
    /// Vorwaertstransformation und Quantisierung des Restes eines
    /// Transformationsblocks.
    /// </summary>
    private int[] PlanCoefficients(int plane, int startX, int startY,
        AlnoTo.Imaging.Av1TransformSize txSz, int x4, int y4)
    {
        // The residual is the source minus the prediction already in the plane. Luma uses DctDct
        // where no type is signalled or SquareUp is above Tx32x32, otherwise the planned type;
        // chroma derives its type the same way the decoder does.
        var width = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz);
        var height = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz);
        var residuum = Residuum(plane, startX, startY, width, height);
        if (_header.CodedLossless)
        {
            return AlnoTo.Imaging.Av1ForwardTransform.LosslessWalshHadamard(residuum);
        }
        var txType = plane == 0
            ? AlnoTo.Imaging.Av1TransformSizeInfo.SquareUp(txSz) > AlnoTo.Imaging.Av1TransformSize.Tx32x32
                || !LumaTxTypeIsSignalled(txSz) ? AlnoTo.Imaging.Av1TransformType.DctDct : _planLumaTxType
            : ComputeTxType(plane, txSz, x4, y4);
        var coefficients = AlnoTo.Imaging.Av1ForwardTransform.Forward2D(residuum, txSz, txType);

        var (dcQ, acQ) = QuantIndices(plane);
        var denom = AlnoTo.Imaging.Av1Dequantization.Denominator(width, height);
        // Each level is floor(|c| / step + rounding), with separate DC and AC steps and roundings,
        // capped at min(1048575, floor(max / step)). max is 2^(7+bitDepth) - 1, e.g. 32767 at 8
        // bits. The sign is restored afterwards.
        var dcStep = (double)AlnoTo.Imaging.Av1Dequantization.DcQuant(dcQ, _bitDepth) / denom;
        var acStep = (double)AlnoTo.Imaging.Av1Dequantization.AcQuant(acQ, _bitDepth) / denom;
        var maximum = (1 << (7 + _bitDepth)) - 1;
        var result = new int[coefficients.Length];
        for (var i = 0; i < coefficients.Length; i++)
        {
            var step = i == 0 ? dcStep : acStep;
            var rounding = i == 0 ? _encoder!.DcRounding : _encoder!.AcRounding;
            var value = (int)System.Math.Floor(
                System.Math.Abs(coefficients[i]) / step + rounding);
            var limit = (int)System.Math.Min(
                1048575d,
                System.Math.Floor(maximum / step));
            value = System.Math.Min(value, limit);
            result[i] = coefficients[i] < 0 ? -value : value;
        }
        return result;
    }

    /// <summary>
    /// Quelle minus Vorhersage an der Stelle eines Transformationsblocks,
    /// am Ebenenrand wiederholt.
    /// </summary>
    private int[] Residuum(int plane, int startX, int startY, int w, int h)
    {
        // Positions past the plane edge repeat the last column and row.
        var source = _planes[plane];
        var input = _encoder!.Source[plane];
        var result = new int[w * h];
        for (var y = 0; y < h; y++)
        {
            var sy = System.Math.Min(startY + y, source.Height - 1);
            for (var x = 0; x < w; x++)
            {
                var sx = System.Math.Min(startX + x, source.Width - 1);
                result[(y * w) + x] = input.At(sx, sy) - source.At(sx, sy);
            }
        }
        return result;
    }

    /// <summary>
    /// Kopiert die Quellbildpunkte einer Flaeche in die Plaene.
    /// </summary>
    private void KopiereQuelle(int r, int c, int w4, int h4)
    {
        // Rows are copied plane by plane, clipped at the plane's right and bottom; left and top
        // are plane sample positions.
        for (var plane = 0; plane < _numPlanes; plane++)
        {
            var subX = plane > 0 ? _subX : 0;
            var subY = plane > 0 ? _subY : 0;
            var destination = _planes[plane];
            var input = _encoder!.Source[plane];
            var left = c * 4 >> subX;
            var top = r * 4 >> subY;
            var right = int.Min(destination.Width, (c + w4) * 4 >> subX);
            var bottom = int.Min(destination.Height, (r + h4) * 4 >> subY);
            for (var y = top; y < bottom; y++)
            {
                System.Array.Copy(input.Samples, (y * input.Width) + left,
                    destination.Samples, (y * destination.Width) + left, right - left);
            }
        }
    }

    /// <summary>
    /// Summe der 4x4-Hadamard-Betraege der Differenz Quelle minus Vorhersage, halbiert.
    /// </summary>
    private double Satd(int plane, int startX, int startY,
        AlnoTo.Imaging.Av1TransformSize txSz, int[] pred)
    {
        // Only the part inside the plane is measured, and partial 4x4s repeat the last difference.
        // The sum is halved; a uniform difference of 1 over a 4x4 gives 16, so 8.
        var width = AlnoTo.Imaging.Av1TransformSizeInfo.Width(txSz);
        var height = AlnoTo.Imaging.Av1TransformSizeInfo.Height(txSz);
        var input = _encoder!.Source[plane];
        var prediction = _planes[plane];
        var w = int.Min(width, prediction.Width - startX);
        var h = int.Min(height, prediction.Height - startY);
        System.Span<int> difference = stackalloc int[4 * 4];
        long sum = 0;
        for (var y = 0; y < h; y += 4)
        {
            for (var x = 0; x < w; x += 4)
            {
                for (var dy = 0; dy < 4; dy++)
                {
                    for (var dx = 0; dx < 4; dx++)
                    {
                        var sy = System.Math.Min(y + dy, h - 1);
                        var sx = System.Math.Min(x + dx, w - 1);
                        difference[(dy * 4) + dx] = input.At(startX + sx, startY + sy)
                            - pred[(sy * width) + sx];
                    }
                }
                sum += Hadamard4x4(difference);
            }
        }
        return sum / 2.0;
    }

    /// <summary>
    /// 4x4-Hadamard-Transformation, Summe der Betraege.
    /// </summary>
    private static long Hadamard4x4(System.Span<int> d)
    {
        // Row butterflies first, then column butterflies. For a constant block only the DC term is
        // nonzero, equal to 16 times the constant.
        System.Span<int> rows = stackalloc int[4 * 4];
        for (var r = 0; r < 4; r++)
        {
            var a0 = d[(r * 4) + 0] + d[(r * 4) + 3];
            var a1 = d[(r * 4) + 1] + d[(r * 4) + 2];
            var a2 = d[(r * 4) + 1] - d[(r * 4) + 2];
            var a3 = d[(r * 4) + 0] - d[(r * 4) + 3];
            rows[(r * 4) + 0] = a0 + a1;
            rows[(r * 4) + 1] = a3 + a2;
            rows[(r * 4) + 2] = a0 - a1;
            rows[(r * 4) + 3] = a3 - a2;
        }
        long sum = 0;
        for (var c = 0; c < 4; c++)
        {
            var a0 = rows[c] + rows[12 + c];
            var a1 = rows[4 + c] + rows[8 + c];
            var a2 = rows[4 + c] - rows[8 + c];
            var a3 = rows[c] - rows[12 + c];
            sum += System.Math.Abs(a0 + a1) + System.Math.Abs(a3 + a2)
                + System.Math.Abs(a0 - a1) + System.Math.Abs(a3 - a2);
        }
        return sum;
    }

    /// <summary>
    /// Bitkosten <c>log2(1/p(s))</c> eines Symbols aus der CDF.
    /// </summary>
    private static double Bits(ushort[] cdf, int symbol)
    {
        // The probability is the symbol's interval width over 32768; a width of 8192 gives 2 bits.
        // A zero width is raised to 1 so the cost stays finite.
        var low = symbol == 0 ? 0 : cdf[symbol - 1];
        return -System.Math.Log2(System.Math.Max(1, cdf[symbol] - low) / 32768.0);
    }

    #endregion
}
