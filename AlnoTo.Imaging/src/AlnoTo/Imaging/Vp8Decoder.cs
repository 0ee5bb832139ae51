/*
 * Decodes a VP8 key frame into an opaque RGBA image in four steps that Decode runs in order. The
 * constructor parses the frame tag and the first partition's header and slices out the token
 * partitions. DecodeFrame then walks macroblocks in raster order, reading modes from the first
 * partition and residuals from the row's token partition, and reconstructs each one in the small
 * working buffer _yuv. FilterFrame runs the loop filter in place over the finished planes, and
 * ToRgba upsamples chroma and converts to RGBA. Mode and non-zero contexts live in "top" arrays
 * indexed by macroblock column and "left" arrays that are reset at the start of each row.
 */
namespace AlnoTo.Imaging;

using System;

/// <summary>
/// VP8 key-frame decoder (RFC 6386) for lossy WebP: frame header, segments, token partitions,
/// intra modes, dequantisation, the inverse transforms and predictors of <see cref="Vp8Encoder"/>
/// and <see cref="Vp8Prediction"/>, the simple and normal loop filters, and the conversion of the
/// 4:2:0 planes to RGBA.
/// </summary>
internal sealed class Vp8Decoder
{
    // The working buffer has the encoder's layout (Vp8Encoder: Bps, YOff, UOff, VOff), so the
    // shared predictors and the inverse transform run on it unchanged.
    private const int Bps = 32;
    /// <summary>
    /// Rows 0–16 hold the luma border row plus 16 luma rows, and rows 17–25 hold the chroma border
    /// row plus 8 chroma rows: 26 rows of 32 bytes, 832 bytes in all.
    /// </summary>
    private const int YuvSize = (17 * Bps) + (9 * Bps);
    /// <summary>
    /// Row 1, column 8: one border row sits above the luma block, and the left border takes the
    /// four bytes just before column 8.
    /// </summary>
    private const int YOff = Bps + 8;
    /// <summary>
    /// Row 18, column 8, with V 16 bytes to the right on the same rows, so each 32-byte row carries
    /// a U row and a V row side by side, and row 17 is their top border.
    /// </summary>
    private const int UOff = (18 * Bps) + 8;
    private const int VOff = UOff + 16;

    /// <summary>
    /// Offsets of the 16 luma 4×4 sub-blocks in raster order, relative to YOff; sub-block 5 (second
    /// row, second column) is at 4 + 4 * 32 = 132.
    /// </summary>
    private static readonly int[] KScan =
    [
        0 + 0 * Bps, 4 + 0 * Bps, 8 + 0 * Bps, 12 + 0 * Bps,
        0 + 4 * Bps, 4 + 4 * Bps, 8 + 4 * Bps, 12 + 4 * Bps,
        0 + 8 * Bps, 4 + 8 * Bps, 8 + 8 * Bps, 12 + 8 * Bps,
        0 + 12 * Bps, 4 + 12 * Bps, 8 + 12 * Bps, 12 + 12 * Bps,
    ];

    /// <summary>
    /// Offsets of the four 4×4 chroma sub-blocks of an 8×8 block, in the order top-left, top-right,
    /// bottom-left, bottom-right.
    /// </summary>
    private static readonly int[] UvScan = [0, 4, 4 * Bps, (4 * Bps) + 4];

    private readonly int _width;
    private readonly int _height;
    private readonly int _mbW;
    private readonly int _mbH;
    /// <summary>
    /// Strides cover whole macroblocks, so the planes are padded past the frame edge, and ToRgba
    /// reads only the first _width columns and _height rows.
    /// </summary>
    private readonly int _strideY;
    private readonly int _strideUv;
    private readonly byte[] _y;
    private readonly byte[] _u;
    private readonly byte[] _v;

    /// <summary>
    /// Reads the first partition, which carries the frame header and then each macroblock's segment
    /// id, skip flag and modes, interleaved with macroblock decoding.
    /// </summary>
    private readonly BoolDecoder _hdr;

    // Segment header.
    private bool _useSegment;
    /// <summary>
    /// When set, each macroblock reads a segment id; otherwise every macroblock stays in segment 0.
    /// </summary>
    private bool _updateMap;
    /// <summary>
    /// Decides whether _segQuant and _segFilter replace the frame values or are added to them.
    /// </summary>
    private bool _absoluteDelta;
    private readonly int[] _segQuant = new int[4];
    private readonly int[] _segFilter = new int[4];
    /// <summary>
    /// Probabilities of the segment-id tree; each one not sent stays 255.
    /// </summary>
    private readonly int[] _segProbs = [255, 255, 255];

    // Filter header.
    private bool _simpleFilter;
    private int _filterLevel;
    private int _sharpness;
    private bool _useLfDelta;
    private readonly int[] _refLfDelta = new int[4];
    private readonly int[] _modeLfDelta = new int[4];

    // Dequantisation steps per segment: y1 DC/AC, y2 DC/AC, uv DC/AC.
    private readonly int[,] _quant = new int[4, 6];

    /// <summary>
    /// ToArray gives this decoder its own copy, which the header's probability updates overwrite.
    /// </summary>
    private readonly byte[] _coeffProbs = Vp8TokenTables.CoeffProbabilities.ToArray();
    private bool _useSkip;
    private int _skipProb;

    /// <summary>
    /// Reused for every macroblock, so the previous macroblock's right columns are still present
    /// when the next one copies its left border.
    /// </summary>
    private readonly byte[] _yuv = new byte[YuvSize];
    /// <summary>
    /// Bottom pixel rows of the macroblocks in the row above, saved before loop filtering and used
    /// as the top border for prediction.
    /// </summary>
    private readonly byte[] _topY;
    private readonly byte[] _topU;
    private readonly byte[] _topV;

    // Sub-block mode contexts: four per macroblock column above, four to the left.
    private readonly byte[] _intraT;
    private readonly byte[] _intraL = new byte[4];
    /// <summary>
    /// Sub-block modes of the current macroblock in raster order, written by ReadModes and read by
    /// Reconstruct.
    /// </summary>
    private readonly byte[] _modes4 = new byte[16];

    // Non-zero contexts: luma four per column, U and V two each, and the Y2 flag.
    private readonly byte[] _nzTopY, _nzTopU, _nzTopV, _nzTopDc;
    /// <summary>
    /// Left contexts, cleared at the start of each macroblock row.
    /// </summary>
    private readonly byte[] _nzLeftY = new byte[4], _nzLeftU = new byte[2], _nzLeftV = new byte[2];
    private byte _nzLeftDc;

    /// <summary>
    /// Dequantised coefficients of one macroblock: 16 luma blocks, then 4 U and 4 V blocks, with 16
    /// values each starting at block * 16.
    /// </summary>
    private readonly short[] _coeffs = new short[16 * 24];
    /// <summary>
    /// The second-order DC block, used only by macroblocks without 4×4 prediction.
    /// </summary>
    private readonly short[] _y2 = new short[16];

    // Per macroblock, for the loop filter: segment, 4×4 prediction, inner edges filtered.
    private readonly byte[] _mbSegment;
    private readonly bool[] _mbI4x4;
    /// <summary>
    /// Marks whether the inner 4-pixel edges get filtered: set for 4×4 prediction or for any
    /// non-zero coefficient.
    /// </summary>
    private readonly bool[] _mbInner;

    private Vp8Decoder(ReadOnlySpan<byte> data)
    {
        // The first ten bytes are the 3-byte frame tag, the 3-byte start code and the two 2-byte
        // dimensions.
        if (data.Length < 10)
            throw new InvalidDataException("VP8: frame too short.");
        // Little-endian 24-bit tag: bit 0 clear marks a key frame, bits 1–3 hold the version and
        // bits 5 and up the first partition size; bytes 50 2D 00 give 11600, a version-0 key frame
        // with a 362-byte first partition.
        int tag = data[0] | (data[1] << 8) | (data[2] << 16);
        if ((tag & 1) != 0)
            throw new InvalidDataException("VP8: not a key frame.");
        if (((tag >> 1) & 7) > 3)
            throw new InvalidDataException("VP8: unknown version.");
        int firstPartSize = tag >> 5;
        if (data[3] != 0x9d || data[4] != 0x01 || data[5] != 0x2a)
            throw new InvalidDataException("VP8: start code missing.");
        // The top two bits of each dimension are the upscaling hint, which decoding ignores.
        _width = (data[6] | (data[7] << 8)) & 0x3fff;
        _height = (data[8] | (data[9] << 8)) & 0x3fff;
        if (_width == 0 || _height == 0)
            throw new InvalidDataException("VP8: empty frame.");
        // Checked before any plane is allocated.
        if ((long)_width * _height > RgbaImage.MaxPixels)
            throw new InvalidDataException($"VP8: {_width}x{_height} is above the pixel limit.");
        // Must hold before the first partition is sliced out below.
        if (10 + firstPartSize > data.Length)
            throw new InvalidDataException("VP8: first partition runs past the end.");

        // The grid is rounded up to whole macroblocks: 100×30 pixels gives 7×2 macroblocks, a luma
        // stride of 112 and a chroma stride of 56.
        _mbW = (_width + 15) >> 4;
        _mbH = (_height + 15) >> 4;
        _strideY = _mbW * 16;
        _strideUv = _mbW * 8;
        _y = new byte[_strideY * _mbH * 16];
        _u = new byte[_strideUv * _mbH * 8];
        _v = new byte[_strideUv * _mbH * 8];
        _topY = new byte[_mbW * 16];
        _topU = new byte[_mbW * 8];
        _topV = new byte[_mbW * 8];
        _intraT = new byte[4 * _mbW];
        _nzTopY = new byte[4 * _mbW];
        _nzTopU = new byte[2 * _mbW];
        _nzTopV = new byte[2 * _mbW];
        _nzTopDc = new byte[_mbW];
        _mbSegment = new byte[_mbW * _mbH];
        _mbI4x4 = new bool[_mbW * _mbH];
        _mbInner = new bool[_mbW * _mbH];

        // ReadHeader has to run before the partition table is read, because it sets the partition
        // count.
        _hdr = new BoolDecoder(data.Slice(10, firstPartSize).ToArray());
        ReadHeader();

        // The partition sizes (3 bytes each, all but the last) follow the first partition.
        int count = _parts!.Length;
        int sizes = 10 + firstPartSize;
        // With four partitions, three 3-byte sizes follow the first partition, so the first token
        // partition starts 9 bytes after it.
        int start = sizes + (3 * (count - 1));
        if (start > data.Length)
            throw new InvalidDataException("VP8: partition table runs past the end.");
        for (int i = 0; i < count; i++)
        {
            // The last partition has no stored size and takes the rest of the data.
            int size = i < count - 1
                ? data[sizes + (3 * i)] | (data[sizes + (3 * i) + 1] << 8) | (data[sizes + (3 * i) + 2] << 16)
                : data.Length - start;
            // Each size is checked against the bytes left after the partitions before it.
            if (size > data.Length - start)
                throw new InvalidDataException("VP8: partition runs past the end.");
            _parts[i] = new BoolDecoder(data.Slice(start, size).ToArray());
            start += size;
        }
    }

    /// <summary>Decodes a VP8 key frame (the payload of a <c>VP8 </c> chunk) to opaque RGBA.</summary>
    public static RgbaImage Decode(ReadOnlySpan<byte> data)
    {
        // Fixed order: construction parses the header, DecodeFrame fills the planes, FilterFrame
        // changes them in place, and ToRgba reads the result.
        var decoder = new Vp8Decoder(data);
        decoder.DecodeFrame();
        // Filtering is skipped when the frame-level value is 0, whatever the segment or delta
        // values are.
        if (decoder._filterLevel > 0)
            decoder.FilterFrame();
        return decoder.ToRgba();
    }

    // --- frame header (RFC 6386 §9, §19.2) ---

    private void ReadHeader()
    {
        // Every field is read in stream order, so no read may be moved or dropped, including those
        // whose values are discarded.
        BoolDecoder br = _hdr;
        br.ReadLiteral(1); // colour space
        br.ReadLiteral(1); // clamping type

        _useSegment = br.ReadLiteral(1) == 1;
        if (_useSegment)
        {
            _updateMap = br.ReadLiteral(1) == 1;
            bool updateData = br.ReadLiteral(1) == 1;
            if (updateData)
            {
                _absoluteDelta = br.ReadLiteral(1) == 1;
                for (int s = 0; s < 4; s++)
                    _segQuant[s] = br.ReadLiteral(1) == 1 ? br.ReadSigned(7) : 0;
                for (int s = 0; s < 4; s++)
                    _segFilter[s] = br.ReadLiteral(1) == 1 ? br.ReadSigned(6) : 0;
            }

            if (_updateMap)
            {
                for (int i = 0; i < 3; i++)
                    _segProbs[i] = br.ReadLiteral(1) == 1 ? br.ReadLiteral(8) : 255;
            }
        }

        _simpleFilter = br.ReadLiteral(1) == 1;
        // The frame filter level is 0–63 and the sharpness 0–7.
        _filterLevel = br.ReadLiteral(6);
        _sharpness = br.ReadLiteral(3);
        _useLfDelta = br.ReadLiteral(1) == 1;
        // Deltas are read only when deltas are on and the update flag is set; otherwise the arrays
        // keep their zeros.
        if (_useLfDelta && br.ReadLiteral(1) == 1)
        {
            for (int i = 0; i < 4; i++)
            {
                if (br.ReadLiteral(1) == 1)
                    _refLfDelta[i] = br.ReadSigned(6);
            }

            for (int i = 0; i < 4; i++)
            {
                if (br.ReadLiteral(1) == 1)
                    _modeLfDelta[i] = br.ReadSigned(6);
            }
        }

        // Two bits give 1, 2, 4 or 8 token partitions.
        _parts = new BoolDecoder[1 << br.ReadLiteral(2)];

        // A 7-bit base quantiser index, followed by five optional signed 4-bit deltas in the order
        // y1 DC, y2 DC, y2 AC, uv DC, uv AC.
        int baseQ = br.ReadLiteral(7);
        int dqY1Dc = br.ReadLiteral(1) == 1 ? br.ReadSigned(4) : 0;
        int dqY2Dc = br.ReadLiteral(1) == 1 ? br.ReadSigned(4) : 0;
        int dqY2Ac = br.ReadLiteral(1) == 1 ? br.ReadSigned(4) : 0;
        int dqUvDc = br.ReadLiteral(1) == 1 ? br.ReadSigned(4) : 0;
        int dqUvAc = br.ReadLiteral(1) == 1 ? br.ReadSigned(4) : 0;
        for (int s = 0; s < 4; s++)
        {
            int q = baseQ;
            if (_useSegment)
                q = _absoluteDelta ? _segQuant[s] : baseQ + _segQuant[s];
            // The same derivation as the encoder's constructor, per segment.
            _quant[s, 0] = Vp8TokenTables.DcQuant[Math.Clamp(q + dqY1Dc, 0, 127)];
            _quant[s, 1] = Vp8TokenTables.AcQuant[Math.Clamp(q, 0, 127)];
            // The Y2 DC step is twice the table value.
            _quant[s, 2] = Vp8TokenTables.DcQuant[Math.Clamp(q + dqY2Dc, 0, 127)] * 2;
            // The Y2 AC step is scaled by 101581 / 65536, about 1.55, with a floor of 8: a table
            // value of 20 gives 2031620 >> 16 = 31.
            _quant[s, 3] = Math.Max((Vp8TokenTables.AcQuant[Math.Clamp(q + dqY2Ac, 0, 127)] * 101581) >> 16, 8);
            // The chroma DC index is clamped to 117 rather than 127; q = 120 with a delta of 5
            // gives index 117.
            _quant[s, 4] = Vp8TokenTables.DcQuant[Math.Clamp(q + dqUvDc, 0, 117)];
            _quant[s, 5] = Vp8TokenTables.AcQuant[Math.Clamp(q + dqUvAc, 0, 127)];
        }

        br.ReadLiteral(1); // refresh entropy probs: a still image has no later frame

        ReadOnlySpan<byte> update = Vp8TokenTables.CoeffUpdateProbabilities;
        // One update flag per coefficient probability, each read with the fixed probability at the
        // same index of the update table.
        for (int i = 0; i < _coeffProbs.Length; i++)
        {
            if (br.ReadBit(update[i]) == 1)
                _coeffProbs[i] = (byte)br.ReadLiteral(8);
        }

        // Without the skip flag, every macroblock reads residuals.
        _useSkip = br.ReadLiteral(1) == 1;
        if (_useSkip)
            _skipProb = br.ReadLiteral(8);
    }

    /// <summary>The token partitions; their count comes from the frame header.</summary>
    private BoolDecoder[]? _parts;

    // --- macroblocks ---

    private void DecodeFrame()
    {
        byte[] yuv = _yuv;
        for (int mbY = 0; mbY < _mbH; mbY++)
        {
            // The first macroblock of a row has no left neighbour, so its left contexts start at
            // zero.
            Array.Clear(_intraL);
            Array.Clear(_nzLeftY);
            Array.Clear(_nzLeftU);
            Array.Clear(_nzLeftV);
            _nzLeftDc = 0;
            Vp8Encoder.PrepareRow(_yuv, mbY);
            // Rows cycle through the partitions: with 4 partitions, row 5 reads partition 5 & 3 =
            // 1, and the mask works because the count is a power of two.
            BoolDecoder tokens = _parts![mbY & (_parts.Length - 1)];
            for (int mbX = 0; mbX < _mbW; mbX++)
            {
                int mb = (mbY * _mbW) + mbX;
                int segment = 0;
                if (_updateMap)
                {
                    // A two-level tree: the first bit picks segments 0–1 or 2–3, and a second bit
                    // picks within that pair.
                    segment = _hdr.ReadBit(_segProbs[0]) == 0
                        ? _hdr.ReadBit(_segProbs[1])
                        : 2 + _hdr.ReadBit(_segProbs[2]);
                }

                // The skip flag comes before the modes in the first partition.
                bool skip = _useSkip && _hdr.ReadBit(_skipProb) == 1;
                (bool isI4x4, int modeY, int modeUv) = ReadModes(mbX);

                bool nonZero = false;
                if (!skip)
                {
                    nonZero = ReadResiduals(tokens, mbX, segment, isI4x4);
                }
                else
                {
                    // A skipped macroblock has no residual, so its coefficients are zeroed and its
                    // luma and chroma non-zero contexts are cleared for the neighbours that
                    // follow.
                    Array.Clear(_coeffs);
                    Array.Clear(_nzLeftY);
                    Array.Clear(_nzLeftU);
                    Array.Clear(_nzLeftV);
                    Array.Clear(_nzTopY, 4 * mbX, 4);
                    Array.Clear(_nzTopU, 2 * mbX, 2);
                    Array.Clear(_nzTopV, 2 * mbX, 2);
                    // A macroblock without a Y2 block leaves the Y2 context as it was.
                    if (!isI4x4)
                    {
                        _nzLeftDc = 0;
                        _nzTopDc[mbX] = 0;
                    }
                }

                _mbSegment[mb] = (byte)segment;
                _mbI4x4[mb] = isI4x4;
                _mbInner[mb] = isI4x4 || nonZero;

                // Reconstruct uses the _coeffs and _modes4 filled above.
                Reconstruct(mbX, mbY, isI4x4, modeY, modeUv);

                // Into the frame planes, and the bottom rows for the next macroblock row.
                for (int j = 0; j < 16; j++)
                    Array.Copy(yuv, YOff + (j * Bps), _y, ((mbY * 16) + j) * _strideY + (mbX * 16), 16);
                for (int j = 0; j < 8; j++)
                {
                    Array.Copy(yuv, UOff + (j * Bps), _u, ((mbY * 8) + j) * _strideUv + (mbX * 8), 8);
                    Array.Copy(yuv, VOff + (j * Bps), _v, ((mbY * 8) + j) * _strideUv + (mbX * 8), 8);
                }

                // Saved here, before FilterFrame runs, so the next row's top prediction sees
                // unfiltered pixels.
                Array.Copy(yuv, YOff + (15 * Bps), _topY, mbX * 16, 16);
                Array.Copy(yuv, UOff + (7 * Bps), _topU, mbX * 8, 8);
                Array.Copy(yuv, VOff + (7 * Bps), _topV, mbX * 8, 8);
            }
        }
    }

    /// <summary>Reads the key-frame luma and chroma modes (RFC 6386 §11.2–11.4), the trees Vp8Encoder.WriteModes writes.</summary>
    private (bool IsI4x4, int ModeY, int ModeUv) ReadModes(int mbX)
    {
        BoolDecoder br = _hdr;
        int blk = 4 * mbX;
        // Probability 145 for the first branch; bit 0 means 4×4 prediction.
        bool isI4x4 = br.ReadBit(145) == 0;
        int modeY = 0;
        if (!isI4x4)
        {
            // Modes 0 DC, 1 TM, 2 VE, 3 HE.
            modeY = br.ReadBit(156) == 0
                ? (br.ReadBit(163) == 0 ? 0 : 2)
                : (br.ReadBit(128) == 0 ? 3 : 1);
            // A 16×16 mode also fills the sub-block contexts, because modes 0–3 share the
            // numbering of the sub-block modes DC, TM, VE and HE.
            for (int i = 0; i < 4; i++)
            {
                _intraT[blk + i] = (byte)modeY;
                _intraL[i] = (byte)modeY;
            }
        }
        else
        {
            ReadOnlySpan<byte> probs = Vp8TokenTables.BModeProbabilities;
            for (int y = 0; y < 4; y++)
            {
                int left = _intraL[y];
                for (int x = 0; x < 4; x++)
                {
                    // The context is the mode above and the mode to the left, ten each, with nine
                    // probabilities per pair: above 2 and left 3 give (2 * 10 + 3) * 9 = 207.
                    int p = ((_intraT[blk + x] * 10) + left) * 9;
                    int mode = ReadBMode(br, probs.Slice(p, 9));
                    _modes4[(y * 4) + x] = (byte)mode;
                    // Updated at once, so the next row of sub-blocks uses this mode as its mode
                    // above.
                    _intraT[blk + x] = (byte)mode;
                    left = mode;
                }

                // The rightmost mode of the row becomes the left context for the next macroblock.
                _intraL[y] = (byte)left;
            }
        }

        // The chroma tree yields 0 DC, 2 VE, 3 HE and 1 TM, the same numbering as the luma modes.
        int modeUv = br.ReadBit(142) == 0 ? 0
            : br.ReadBit(114) == 0 ? 2
            : br.ReadBit(183) == 0 ? 3 : 1;
        return (isI4x4, modeY, modeUv);
    }

    /// <summary>
    /// Walks the ten-leaf sub-block mode tree with the nine context probabilities in p.
    /// </summary>
    private static int ReadBMode(BoolDecoder br, ReadOnlySpan<byte> p)
    {
        if (br.ReadBit(p[0]) == 0) return 0; // DC
        if (br.ReadBit(p[1]) == 0) return 1; // TM
        if (br.ReadBit(p[2]) == 0) return 2; // VE
        if (br.ReadBit(p[3]) == 0)
        {
            if (br.ReadBit(p[4]) == 0) return 3; // HE
            return br.ReadBit(p[5]) == 0 ? 4 : 5; // RD, VR
        }

        if (br.ReadBit(p[6]) == 0) return 6; // LD
        if (br.ReadBit(p[7]) == 0) return 7; // VL
        return br.ReadBit(p[8]) == 0 ? 8 : 9; // HD, HU
    }

    /// <summary>
    /// Reads and dequantises the residual blocks of one macroblock (RFC 6386 §13) into _coeffs;
    /// returns whether any coefficient is non-zero.
    /// </summary>
    private bool ReadResiduals(BoolDecoder br, int mbX, int segment, bool isI4x4)
    {
        Array.Clear(_coeffs);
        bool nonZero = false;
        int first;
        int type;
        if (!isI4x4)
        {
            Array.Clear(_y2);
            // The Y2 context is the sum of the top and left flags, 0 to 2.
            int ctx = _nzTopDc[mbX] + _nzLeftDc;
            int n = ReadCoeffs(br, 1, ctx, _quant[segment, 2], _quant[segment, 3], 0, _y2, 0);
            byte nz = (byte)(n > 0 ? 1 : 0);
            _nzTopDc[mbX] = nz;
            _nzLeftDc = nz;
            // This turns the Y2 block into the luma DCs, which is why luma tokens then start at
            // position 1 with token type 0.
            Vp8Encoder.InverseWht(_y2, _coeffs);
            first = 1;
            type = 0;
        }
        else
        {
            first = 0;
            // Without Y2, each luma block codes its own DC with token type 3.
            type = 3;
        }

        for (int y = 0; y < 4; y++)
        {
            for (int x = 0; x < 4; x++)
            {
                int block = (y * 4) + x;
                int ctx = _nzTopY[(4 * mbX) + x] + _nzLeftY[y];
                int n = ReadCoeffs(br, type, ctx, _quant[segment, 0], _quant[segment, 1], first, _coeffs, block * 16);
                // A block whose end of block comes immediately counts as empty; with first = 1, n
                // = 1 gives flag 0.
                byte nz = (byte)(n > first ? 1 : 0);
                _nzTopY[(4 * mbX) + x] = nz;
                _nzLeftY[y] = nz;
            }
        }

        for (int ch = 0; ch < 2; ch++)
        {
            byte[] top = ch == 0 ? _nzTopU : _nzTopV;
            byte[] left = ch == 0 ? _nzLeftU : _nzLeftV;
            for (int y = 0; y < 2; y++)
            {
                for (int x = 0; x < 2; x++)
                {
                    // U blocks are 16–19 and V blocks 20–23 in _coeffs, all read with token type
                    // 2.
                    int block = 16 + (ch * 4) + (y * 2) + x;
                    int ctx = top[(2 * mbX) + x] + left[y];
                    int n = ReadCoeffs(br, 2, ctx, _quant[segment, 4], _quant[segment, 5], 0, _coeffs, block * 16);
                    byte nz = (byte)(n > 0 ? 1 : 0);
                    top[(2 * mbX) + x] = nz;
                    left[y] = nz;
                }
            }
        }

        // Non-zero here means any dequantised coefficient, the Y2-fed DCs included.
        foreach (short c in _coeffs)
        {
            if (c != 0)
            {
                nonZero = true;
                break;
            }
        }

        return nonZero;
    }

    /// <summary>
    /// Reads one block's tokens from position <paramref name="first"/> and stores the dequantised
    /// values in raster order. Returns the position after the last token read (the context flag is
    /// "greater than first").
    /// </summary>
    private int ReadCoeffs(BoolDecoder br, int type, int ctx, int dcq, int acq, int first, short[] output, int off)
    {
        byte[] probs = _coeffProbs;
        // p is the start of the probabilities for this type, position and context, and the
        // branches below use p to p + 10.
        int p = Vp8TokenTables.ProbaIdx(type, first, ctx);
        for (int n = first; n < 16; n++)
        {
            // A 0 on the first branch ends the block, and n is the number of positions consumed.
            if (br.ReadBit(probs[p]) == 0)
                return n; // end of block

            // After a zero no end-of-block branch is coded, and the context becomes 0.
            while (br.ReadBit(probs[p + 1]) == 0)
            {
                // Each zero advances the position with context 0, and a run that reaches 16 ends
                // the block.
                n++;
                if (n == 16)
                    return 16;
                p = Vp8TokenTables.ProbaIdx(type, n, 0);
            }

            int v;
            // A value of 1 sets context 1 for the next position, and any larger value sets context
            // 2.
            if (br.ReadBit(probs[p + 2]) == 0)
            {
                v = 1;
                p = Vp8TokenTables.ProbaIdx(type, n + 1, 1);
            }
            else
            {
                v = ReadLargeValue(br, probs, p);
                p = Vp8TokenTables.ProbaIdx(type, n + 1, 2);
            }

            // The sign bit is read at even probability.
            if (br.ReadBit(0x80) == 1)
                v = -v;
            // Zigzag maps the scan position to the raster index, and position 0 uses the DC step:
            // a token of 3 at position 0 with a DC step of 8 stores 24.
            output[off + Vp8TokenTables.Zigzag[n]] = (short)(v * (n > 0 ? acq : dcq));
        }

        return 16;
    }

    /// <summary>The token tree past "one" (RFC 6386 §13.2), the mirror of Vp8Encoder.PutLargeValue.</summary>
    private static int ReadLargeValue(BoolDecoder br, byte[] probs, int p)
    {
        // Branch p + 3 separates values 2–4 from the categories, and p + 6 then splits cat1–cat2
        // from cat3–cat6.
        if (br.ReadBit(probs[p + 3]) == 0)
        {
            if (br.ReadBit(probs[p + 4]) == 0)
                return 2;
            return 3 + br.ReadBit(probs[p + 5]);
        }

        if (br.ReadBit(probs[p + 6]) == 0)
        {
            if (br.ReadBit(probs[p + 7]) == 0)
                return 5 + br.ReadBit(0x9f); // cat1
            // cat2 covers 7–10 with two extra bits at fixed probabilities.
            int v = 7 + (2 * br.ReadBit(0xa5)); // cat2
            return v + br.ReadBit(0x91);
        }

        // Two bits choose cat3 to cat6 as level 0–3.
        int bit1 = br.ReadBit(probs[p + 8]);
        int bit0 = br.ReadBit(probs[p + 9 + bit1]);
        int level = (2 * bit1) + bit0;
        int rest = 0;
        // Extra bits are read high bit first, with the probabilities of that category's table.
        foreach (byte prob in Vp8TokenTables.Categories[level])
            rest = (rest << 1) | br.ReadBit(prob);
        // The base 3 + (8 << level) gives 11, 19, 35 and 67; level 1 with rest 5 returns 24.
        return rest + 3 + (8 << level);
    }

    // --- reconstruction ---

    private void Reconstruct(int mbX, int mbY, bool isI4x4, int modeY, int modeUv)
    {
        byte[] yuv = _yuv;

        // Left border and corner from the previous macroblock, then the top row from the row above.
        if (mbX > 0)
        {
            // Columns 12–15 of the previous macroblock, still in the buffer, become left columns
            // −4 to −1, row −1 included for the above-left corner; this has to come before the top
            // copy, which overwrites only columns 0–15 of row −1.
            for (int i = -1; i < 16; i++)
                Array.Copy(yuv, YOff + (i * Bps) + 12, yuv, YOff + (i * Bps) - 4, 4);
            for (int i = -1; i < 8; i++)
            {
                Array.Copy(yuv, UOff + (i * Bps) + 4, yuv, UOff + (i * Bps) - 4, 4);
                Array.Copy(yuv, VOff + (i * Bps) + 4, yuv, VOff + (i * Bps) - 4, 4);
            }
        }

        // On the first macroblock row, the top border is not loaded here.
        if (mbY > 0)
        {
            Array.Copy(_topY, mbX * 16, yuv, YOff - Bps, 16);
            Array.Copy(_topU, mbX * 8, yuv, UOff - Bps, 8);
            Array.Copy(_topV, mbX * 8, yuv, VOff - Bps, 8);
        }

        if (isI4x4)
        {
            // The four pixels above-right of the macroblock, repeated beside rows 3, 7 and 11.
            int outOff = YOff + 16 - Bps;
            // In the last column the above-right pixels repeat the last top pixel; on the first
            // row they are not loaded here.
            if (mbY > 0)
            {
                if (mbX >= _mbW - 1)
                    Array.Fill(yuv, _topY[(mbX * 16) + 15], outOff, 4);
                else
                    Array.Copy(_topY, (mbX + 1) * 16, yuv, outOff, 4);
            }

            // Copies the same four pixels to columns 16–19 of rows 3, 7 and 11, so the right-hand
            // sub-blocks of the lower rows find above-right pixels at the same relative place.
            for (int k = 1; k < 4; k++)
                Array.Copy(yuv, outOff, yuv, outOff + (4 * k * Bps), 4);

            // Prediction and residual alternate per sub-block in raster order, because each 4×4
            // prediction reads the reconstructed pixels of the sub-blocks before it.
            for (int i = 0; i < 16; i++)
            {
                Vp8Prediction.Luma4(_modes4[i], yuv, YOff + KScan[i]);
                Vp8Encoder.TransformBlock(_coeffs, i * 16, yuv, YOff + KScan[i]);
            }
        }
        else
        {
            // The 16×16 prediction runs once, and all sixteen residuals are added afterwards.
            Vp8Prediction.Luma16(CheckMode(mbX, mbY, modeY), yuv, YOff);
            for (int i = 0; i < 16; i++)
                Vp8Encoder.TransformBlock(_coeffs, i * 16, yuv, YOff + KScan[i]);
        }

        // One chroma mode serves both the U and the V plane.
        int uvMode = CheckMode(mbX, mbY, modeUv);
        Vp8Prediction.Chroma8(uvMode, yuv, UOff);
        Vp8Prediction.Chroma8(uvMode, yuv, VOff);
        for (int block = 0; block < 4; block++)
        {
            Vp8Encoder.TransformBlock(_coeffs, (16 + block) * 16, yuv, UOff + UvScan[block]);
            Vp8Encoder.TransformBlock(_coeffs, (20 + block) * 16, yuv, VOff + UvScan[block]);
        }
    }

    /// <summary>DC prediction at the frame edges uses the variants without the missing neighbours.</summary>
    private static int CheckMode(int mbX, int mbY, int mode)
    {
        // Only DC (mode 0) changes: the top-left macroblock gets 6, the rest of the left column 5,
        // and the rest of the top row 4.
        if (mode != 0)
            return mode;
        if (mbX == 0)
            return mbY == 0 ? 6 : 5;
        return mbY == 0 ? 4 : 0;
    }

    // --- loop filter (RFC 6386 §15) ---

    private void FilterFrame()
    {
        for (int mbY = 0; mbY < _mbH; mbY++)
        {
            for (int mbX = 0; mbX < _mbW; mbX++)
            {
                int mb = (mbY * _mbW) + mbX;
                int level = _filterLevel;
                if (_useSegment)
                {
                    // The segment value replaces or adjusts the frame level, in the same way as
                    // the quantiser.
                    level = _segFilter[_mbSegment[mb]];
                    if (!_absoluteDelta)
                        level += _filterLevel;
                }

                if (_useLfDelta)
                {
                    // In a key frame only reference delta 0 applies, and mode delta 0 applies only
                    // to 4×4 macroblocks.
                    level += _refLfDelta[0]; // intra frame
                    if (_mbI4x4[mb])
                        level += _modeLfDelta[0]; // B_PRED
                }

                level = Math.Clamp(level, 0, 63);
                if (level == 0)
                    continue;

                // Level 32 with sharpness 3 gives 32 >> 1 = 16, capped at 9 − 3 = 6; the limits
                // are then (34 * 2) + 6 = 74 and 64 + 6 = 70, with a high-variance threshold of 1.
                int interior = level;
                if (_sharpness > 0)
                {
                    interior >>= _sharpness > 4 ? 2 : 1;
                    if (interior > 9 - _sharpness)
                        interior = 9 - _sharpness;
                }

                if (interior < 1)
                    interior = 1;
                int hevThreshold = level >= 40 ? 2 : level >= 15 ? 1 : 0;
                int mbLimit = ((level + 2) * 2) + interior;
                int subLimit = (level * 2) + interior;
                bool inner = _mbInner[mb];

                // Offsets of the macroblock's top-left pixel in the luma and chroma planes.
                int y0 = (mbY * 16 * _strideY) + (mbX * 16);
                int uv0 = (mbY * 8 * _strideUv) + (mbX * 8);
                // The simple filter touches luma only and visits the edges in the same order.
                if (_simpleFilter)
                {
                    if (mbX > 0)
                        SimpleEdge(_y, y0, 1, _strideY, 16, mbLimit);
                    if (inner)
                    {
                        for (int k = 4; k < 16; k += 4)
                            SimpleEdge(_y, y0 + k, 1, _strideY, 16, subLimit);
                    }

                    if (mbY > 0)
                        SimpleEdge(_y, y0, _strideY, 1, 16, mbLimit);
                    if (inner)
                    {
                        for (int k = 4; k < 16; k += 4)
                            SimpleEdge(_y, y0 + (k * _strideY), _strideY, 1, 16, subLimit);
                    }

                    continue;
                }

                // Per macroblock the order is left edge, inner vertical edges, top edge, inner
                // horizontal edges; macroblocks go in raster order, so each edge sees the already
                // filtered pixels of the earlier ones.
                if (mbX > 0)
                {
                    NormalEdge(_y, y0, 1, _strideY, 16, mbLimit, interior, hevThreshold, true);
                    NormalEdge(_u, uv0, 1, _strideUv, 8, mbLimit, interior, hevThreshold, true);
                    NormalEdge(_v, uv0, 1, _strideUv, 8, mbLimit, interior, hevThreshold, true);
                }

                if (inner)
                {
                    for (int k = 4; k < 16; k += 4)
                        NormalEdge(_y, y0 + k, 1, _strideY, 16, subLimit, interior, hevThreshold, false);
                    // Chroma has one inner edge, at 4 pixels.
                    NormalEdge(_u, uv0 + 4, 1, _strideUv, 8, subLimit, interior, hevThreshold, false);
                    NormalEdge(_v, uv0 + 4, 1, _strideUv, 8, subLimit, interior, hevThreshold, false);
                }

                if (mbY > 0)
                {
                    NormalEdge(_y, y0, _strideY, 1, 16, mbLimit, interior, hevThreshold, true);
                    NormalEdge(_u, uv0, _strideUv, 1, 8, mbLimit, interior, hevThreshold, true);
                    NormalEdge(_v, uv0, _strideUv, 1, 8, mbLimit, interior, hevThreshold, true);
                }

                if (inner)
                {
                    for (int k = 4; k < 16; k += 4)
                        NormalEdge(_y, y0 + (k * _strideY), _strideY, 1, 16, subLimit, interior, hevThreshold, false);
                    NormalEdge(_u, uv0 + (4 * _strideUv), _strideUv, 1, 8, subLimit, interior, hevThreshold, false);
                    NormalEdge(_v, uv0 + (4 * _strideUv), _strideUv, 1, 8, subLimit, interior, hevThreshold, false);
                }
            }
        }
    }

    /// <summary>
    /// Saturates to the signed 8-bit range.
    /// </summary>
    private static int Clamp128(int v) => v < -128 ? -128 : v > 127 ? 127 : v;

    /// <summary>Signed value of a pixel (u2s) and back (s2u).</summary>
    private static int U2S(byte v) => v - 128;

    /// <summary>
    /// Turns a signed value back into a pixel, saturating to 0–255.
    /// </summary>
    private static byte S2U(int v) => (byte)(Clamp128(v) + 128);

    /// <summary>
    /// Filters <paramref name="count"/> positions along an edge; <paramref name="step"/> crosses
    /// the edge (pixel p0 is at -step, q0 at 0) and <paramref name="along"/> moves along it.
    /// </summary>
    private static void SimpleEdge(byte[] d, int o, int step, int along, int count, int edgeLimit)
    {
        for (int i = 0; i < count; i++, o += along)
        {
            // Filters only where twice the step across the edge plus half the outer difference
            // stays within the limit.
            if ((Math.Abs(d[o - step] - d[o]) * 2) + (Math.Abs(d[o - (2 * step)] - d[o + step]) >> 1) <= edgeLimit)
                CommonAdjust(d, o, step, true);
        }
    }

    private static int CommonAdjust(byte[] d, int o, int step, bool useOuterTaps)
    {
        int p1 = U2S(d[o - (2 * step)]), p0 = U2S(d[o - step]), q0 = U2S(d[o]), q1 = U2S(d[o + step]);
        // The outer-tap term is used only when asked for; the step is three times the difference
        // across the edge.
        int a = Clamp128((useOuterTaps ? Clamp128(p1 - q1) : 0) + (3 * (q0 - p0)));
        int b = Clamp128(a + 3) >> 3;
        // Rounding differs by side: q0 moves by (a + 4) >> 3 and p0 by (a + 3) >> 3; with p0 =
        // 100, q0 = 110 and equal outer pixels, a = 30, so q0 becomes 106 and p0 becomes 104.
        a = Clamp128(a + 4) >> 3;
        d[o] = S2U(q0 - a);
        d[o - step] = S2U(p0 + b);
        // Returns the q-side step, which NormalEdge halves for the inner taps.
        return a;
    }

    private static void NormalEdge(byte[] d, int o, int step, int along, int count, int edgeLimit, int interior, int hevThreshold, bool macroblockEdge)
    {
        for (int i = 0; i < count; i++, o += along)
        {
            int p3 = d[o - (4 * step)], p2 = d[o - (3 * step)], p1 = d[o - (2 * step)], p0 = d[o - step];
            int q0 = d[o], q1 = d[o + step], q2 = d[o + (2 * step)], q3 = d[o + (3 * step)];
            if ((Math.Abs(p0 - q0) * 2) + (Math.Abs(p1 - q1) >> 1) > edgeLimit)
                continue;
            // Any neighbouring difference above the interior limit leaves that position
            // unfiltered.
            if (Math.Abs(p3 - p2) > interior || Math.Abs(p2 - p1) > interior || Math.Abs(p1 - p0) > interior ||
                Math.Abs(q1 - q0) > interior || Math.Abs(q2 - q1) > interior || Math.Abs(q3 - q2) > interior)
                continue;
            // High edge variance if either side's step next to the edge exceeds the threshold.
            bool hev = Math.Abs(p1 - p0) > hevThreshold || Math.Abs(q1 - q0) > hevThreshold;
            if (macroblockEdge)
            {
                // High variance at a macroblock edge gets only the two-pixel adjustment with outer
                // taps.
                if (hev)
                {
                    CommonAdjust(d, o, step, true);
                    continue;
                }

                int sp2 = p2 - 128, sp1 = p1 - 128, sp0 = p0 - 128, sq0 = q0 - 128, sq1 = q1 - 128, sq2 = q2 - 128;
                // w = 30 gives steps (810 + 63) >> 7 = 6, (540 + 63) >> 7 = 4 and (270 + 63) >> 7
                // = 2 for the pixel pairs from nearest to farthest.
                int w = Clamp128(Clamp128(sp1 - sq1) + (3 * (sq0 - sp0)));
                int a = Clamp128(((27 * w) + 63) >> 7);
                d[o] = S2U(sq0 - a);
                d[o - step] = S2U(sp0 + a);
                a = Clamp128(((18 * w) + 63) >> 7);
                d[o + step] = S2U(sq1 - a);
                d[o - (2 * step)] = S2U(sp1 + a);
                a = Clamp128(((9 * w) + 63) >> 7);
                d[o + (2 * step)] = S2U(sq2 - a);
                d[o - (3 * step)] = S2U(sp2 + a);
            }
            else
            {
                // Inner edges use the outer taps only under high variance; otherwise p1 and q1
                // also move by half the q0 step, rounded, so a step of 4 gives 2.
                int a = (CommonAdjust(d, o, step, hev) + 1) >> 1;
                if (!hev)
                {
                    // CommonAdjust writes only p0 and q0, so q1 and p1 still hold their values
                    // from before filtering.
                    d[o + step] = S2U(q1 - 128 - a);
                    d[o - (2 * step)] = S2U(p1 - 128 + a);
                }
            }
        }
    }

    // --- colour conversion ---

    /// <summary>
    /// BT.601 limited range to RGB in 14-bit fixed point (1.164, 1.596, 0.392, 0.813, 2.017 times
    /// 16384), with the chroma planes upsampled by the 9-3-3-1 weighting of the nearest four
    /// chroma samples.
    /// </summary>
    private RgbaImage ToRgba()
    {
        // The chroma size is rounded up, so odd frame sizes still have a chroma sample for their
        // last pixel.
        int cw = (_width + 1) >> 1;
        int ch = (_height + 1) >> 1;
        var rgba = new byte[_width * _height * 4];
        for (int y = 0; y < _height; y++)
        {
            int cy = y >> 1;
            // The second-nearest chroma row lies above for even rows, below for odd ones.
            int cy2 = Math.Clamp((y & 1) == 0 ? cy - 1 : cy + 1, 0, ch - 1);
            for (int x = 0; x < _width; x++)
            {
                int cx = x >> 1;
                int cx2 = Math.Clamp((x & 1) == 0 ? cx - 1 : cx + 1, 0, cw - 1);
                int u = Upsample(_u, cx, cy, cx2, cy2);
                int v = Upsample(_v, cx, cy, cx2, cy2);
                // Luma times 19077 >> 8 is 1.164 with 6 fractional bits: Y = 235 gives 17512.
                int luma = (_y[(y * _strideY) + x] * 19077) >> 8;
                int o = ((y * _width) + x) * 4;
                rgba[o] = Clip6(luma + ((v * 26149) >> 8) - 14234);
                rgba[o + 1] = Clip6(luma - ((u * 6419) >> 8) - ((v * 13320) >> 8) + 8708);
                rgba[o + 2] = Clip6(luma + ((u * 33050) >> 8) - 17685);
                rgba[o + 3] = 255;
            }
        }

        return new RgbaImage(_width, _height, rgba);
    }

    private int Upsample(byte[] plane, int cx, int cy, int cx2, int cy2)
    {
        int s = _strideUv;
        // The weights 9, 3, 3 and 1 sum to 16, and adding 8 rounds the shift: samples 100, 100,
        // 100 and 116 give (1616 + 8) >> 4 = 101.
        return ((9 * plane[(cy * s) + cx]) + (3 * plane[(cy * s) + cx2]) + (3 * plane[(cy2 * s) + cx]) + plane[(cy2 * s) + cx2] + 8) >> 4;
    }

    /// <summary>Drops the 6 fractional bits (the offsets carry the rounding) and saturates.</summary>
    private static byte Clip6(int v) => (v & ~16383) == 0 ? (byte)(v >> 6) : v < 0 ? (byte)0 : (byte)255;

    /// <summary>Boolean entropy decoder (RFC 6386 §7.3).</summary>
    private sealed class BoolDecoder(byte[] data)
    {
        /// <summary>
        /// The first two bytes are preloaded into _value, so reading continues at byte 2; a buffer
        /// shorter than that reads as zeros.
        /// </summary>
        private int _pos = 2;
        private uint _value = (uint)(((data.Length > 0 ? data[0] : 0) << 8) | (data.Length > 1 ? data[1] : 0));
        private uint _range = 255;
        /// <summary>
        /// Counts the shifts since the last byte was loaded.
        /// </summary>
        private int _bitCount;

        public int ReadBit(int prob)
        {
            // split scales the range by the probability out of 256: range 255 and probability 128
            // give 1 + (254 * 128 >> 8) = 128.
            uint split = 1 + (((_range - 1) * (uint)prob) >> 8);
            uint bigSplit = split << 8;
            int bit;
            if (_value >= bigSplit)
            {
                bit = 1;
                _range -= split;
                _value -= bigSplit;
            }
            else
            {
                bit = 0;
                _range = split;
            }

            // Renormalises until the range is at least 128, doubling both values; every eighth
            // shift a new byte enters the low eight bits of _value.
            while (_range < 128)
            {
                _value <<= 1;
                _range <<= 1;
                if (++_bitCount == 8)
                {
                    _bitCount = 0;
                    // Past the end the stream reads as zeros.
                    if (_pos < data.Length)
                        _value |= data[_pos];
                    _pos++;
                }
            }

            return bit;
        }

        /// <summary>
        /// Reads the bits high bit first, each at probability 128.
        /// </summary>
        public int ReadLiteral(int bits)
        {
            int v = 0;
            while (bits-- > 0)
                v = (v << 1) | ReadBit(128);
            return v;
        }

        /// <summary>A magnitude of <paramref name="bits"/> bits followed by a sign bit.</summary>
        public int ReadSigned(int bits)
        {
            // The sign bit follows the magnitude.
            int v = ReadLiteral(bits);
            return ReadLiteral(1) == 1 ? -v : v;
        }
    }
}
