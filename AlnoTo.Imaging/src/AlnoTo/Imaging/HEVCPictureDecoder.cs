/*
 * Decodes one intra-coded HEVC slice into luma and optional Cb/Cr sample planes, then deblocks and
 * applies sample adaptive offset, and returns the result as raw planes or RGBA images. The public
 * entry points go through Create, which parses the SPS, PPS and slice header and rebases entry
 * point offsets onto the payload with emulation prevention removed, and then through Decode. CABAC
 * parsing visits CTBs in raster order, and each goes through a coding quadtree down to coding
 * units and transform units that predict and reconstruct samples in place. Reconstruction fills
 * per-4x4 maps (luma modes, CU depths, transform edges) and per-CTB QP and SAO records, which the
 * deblocking and SAO passes read afterwards. Vertical edges are deblocked before horizontal ones
 * and luma before chroma, and SAO runs only after all deblocking.
 */
using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Lightweight in-memory HEVC Intra still picture decoder.
/// </summary>
public sealed partial class HevcPictureDecoder
{
    /// <summary>
    /// Used only by ChromaQp for 4:2:0, indexed by qpi - 30, so it covers qpi 30 to 43.
    /// </summary>
    private static readonly int[] ChromaQpTable = { 29, 30, 31, 32, 33, 33, 34, 34, 35, 35, 36, 36, 37, 37 };

    /// <summary>
    /// Not readonly: with wavefront decoding a new decoder is created at the start of every CTB
    /// row.
    /// </summary>
    private HevcCabacDecoder _cabac;
    /// <summary>
    /// Replaced at each wavefront row start by a clone of _wppContexts, or by a fresh set built
    /// from the slice QP.
    /// </summary>
    private HevcContextModels _contexts;
    /// <summary>
    /// Begins at the first CABAC byte, with emulation prevention bytes already removed; wavefront
    /// row starts are offsets into this array.
    /// </summary>
    private readonly byte[] _sliceData;
    /// <summary>
    /// Snapshot taken after the CTB at the sync column of a row, used to seed the next row's
    /// contexts; stays null until the first snapshot is taken.
    /// </summary>
    private HevcContextModels _wppContexts;
    private readonly HevcSequenceParameterSet _sps;
    private readonly int _bitDepth;
    /// <summary>
    /// 0 for 8-bit and 12 for 10-bit streams; added to QPs before dequantisation and used to wrap
    /// cu_qp_delta results.
    /// </summary>
    private readonly int _qpBdOffset;
    private readonly HevcPictureParameterSet _pps;
    private readonly HevcSliceHeader _slice;
    private readonly int _width;
    private readonly int _height;
    private readonly int _ctbSize;
    private readonly int _log2CtbSize;
    private readonly int _widthInCtbs;
    private readonly int _heightInCtbs;
    private readonly bool _hasChroma;
    private readonly bool _chroma444;
    private readonly bool _chroma422;
    /// <summary>
    /// Chroma subsampling factors: 4:2:0 gives 2 and 2, 4:2:2 gives 2 and 1, 4:4:4 gives 1 and 1.
    /// Monochrome gives 2 and 1, but no chroma plane exists in that case.
    /// </summary>
    private readonly int _subWidth;
    private readonly int _subHeight;
    private readonly int _chromaWidth;
    private readonly int _chromaHeight;
    private readonly int[] _luma;
    private readonly int[] _cb;
    private readonly int[] _cr;
    /// <summary>
    /// Availability flags read by the reference sample builder; a sample counts as usable only
    /// after its block has been written.
    /// </summary>
    private readonly bool[] _lumaDecoded;
    private readonly bool[] _chromaDecoded;
    /// <summary>
    /// One intra luma mode per 4x4 luma block, row stride _modeStride; read back when a later CU
    /// derives its most probable modes.
    /// </summary>
    private readonly int[] _lumaModes;
    private readonly int _modeStride;
    /// <summary>
    /// QP of the current coding unit. It starts each CTB at the predicted value and changes at most
    /// once per CTB, when a QP delta is decoded.
    /// </summary>
    private int _qpY;
    /// <summary>
    /// Reset at each CTB, so the QP delta is parsed only for the first transform unit in the CTB
    /// that has a coded block flag set.
    /// </summary>
    private bool _cuQpDeltaCoded;
    private int _qpYPred;
    /// <summary>
    /// Final QP of the previous CTB, which becomes the next CTB's prediction; reset to the slice QP
    /// at each wavefront row start.
    /// </summary>
    private int _prevQpY;
    /// <summary>
    /// Chroma intra mode of the current CU, set in DecodeCodingUnit and read by every chroma
    /// transform unit inside it.
    /// </summary>
    private int _chromaMode;
    /// <summary>
    /// Per-4x4 flags marking the left (vertical) and top (horizontal) boundaries of each luma
    /// transform block; they drive both deblocking passes.
    /// </summary>
    private readonly bool[] _verticalEdges;
    private readonly bool[] _horizontalEdges;
    private readonly int _edgeStride;
    /// <summary>
    /// CU quadtree depth per 4x4 luma block, used as context for the split flags of later
    /// neighbours.
    /// </summary>
    private readonly int[] _cuDepths;
    /// <summary>
    /// Final QP of each CTB; deblocking uses this single value for every sample in the CTB.
    /// </summary>
    private int[] _ctbQp = Array.Empty<int>();
    /// <summary>
    /// One record per CTB in raster order; the default record has every type 0, which means SAO is
    /// off for that CTB.
    /// </summary>
    private SaoParameters[] _sao = Array.Empty<SaoParameters>();

    /// <summary>
    /// Sizes every plane and map from the SPS and rejects streams this decoder cannot handle. The
    /// arrays are allocated before the checks run.
    /// </summary>
    private HevcPictureDecoder(HevcSequenceParameterSet sps, HevcPictureParameterSet pps, HevcSliceHeader slice, byte[] sliceData)
    {
        _sps = sps;
        _pps = pps;
        _slice = slice;
        _sliceData = sliceData;
        _cabac = new HevcCabacDecoder(sliceData);
        _contexts = new HevcContextModels(slice.SliceQpY);
        _width = sps.PicWidthInLumaSamples;
        _height = sps.PicHeightInLumaSamples;
        _log2CtbSize = sps.Log2CtbSize;
        _ctbSize = 1 << _log2CtbSize;
        // Ceiling division, because + binds tighter than >>: a width of 100 with 64-sample CTBs
        // gives (100 + 63) >> 6 = 2 CTB columns.
        _widthInCtbs = _width + _ctbSize - 1 >> _log2CtbSize;
        _heightInCtbs = _height + _ctbSize - 1 >> _log2CtbSize;
        _luma = new int[_width * _height];
        _lumaDecoded = new bool[_width * _height];
        // Maps are kept at 4x4 granularity, rounded up: a width of 100 gives 25 columns.
        _modeStride = (_width + 3) / 4;
        _lumaModes = new int[_modeStride * ((_height + 3) / 4)];
        _edgeStride = (_width + 3) / 4;
        _verticalEdges = new bool[_edgeStride * ((_height + 3) / 4)];
        _horizontalEdges = new bool[_verticalEdges.Length];
        _cuDepths = new int[_verticalEdges.Length];

        if (sps.SeparateColourPlane)
        {
            throw new InvalidDataException(Resources.Messages.SeparateColourPlaneUnsupported());
        }

        // Only 8- or 10-bit luma is accepted, and chroma must share the luma depth unless the
        // stream is monochrome (ChromaFormatIdc 0).
        bool supportedDepth = sps.BitDepthLuma is 8 or 10;
        if (!supportedDepth || (sps.ChromaFormatIdc != 0 && sps.BitDepthChroma != sps.BitDepthLuma))
        {
            throw new InvalidDataException(
                $"{Resources.Messages.UnsupportedBitDepthPrefix()}{sps.BitDepthLuma}{Resources.Messages.UnsupportedBitDepthChroma()}{sps.BitDepthChroma}{Resources.Messages.UnsupportedBitDepthSuffix()}"
                + Resources.Messages.UnsupportedBitDepthHint());
        }

        _bitDepth = sps.BitDepthLuma;
        // 6 per extra bit: 10-bit gives 12.
        _qpBdOffset = 6 * (_bitDepth - 8);
        // ChromaFormatIdc 1, 2 and 3 carry chroma; 0 is monochrome.
        _hasChroma = sps.ChromaFormatIdc is >= 1 and <= 3;
        _chroma444 = sps.ChromaFormatIdc == 3;
        _chroma422 = sps.ChromaFormatIdc == 2;
        _subWidth = _chroma444 ? 1 : 2;
        _subHeight = sps.ChromaFormatIdc == 1 ? 2 : 1;
        // Example: 4:2:0 at 1920x1080 gives 960x540 chroma planes; 4:2:2 gives 960x1080.
        _chromaWidth = _hasChroma ? _width / _subWidth : 0;
        _chromaHeight = _hasChroma ? _height / _subHeight : 0;
        _cb = _hasChroma ? new int[_chromaWidth * _chromaHeight] : Array.Empty<int>();
        _cr = _hasChroma ? new int[_chromaWidth * _chromaHeight] : Array.Empty<int>();
        _chromaDecoded = _hasChroma ? new bool[_chromaWidth * _chromaHeight] : Array.Empty<bool>();
        _qpY = slice.SliceQpY;
        _prevQpY = slice.SliceQpY;
        _ctbQp = new int[_widthInCtbs * _heightInCtbs];
        _sao = new SaoParameters[_widthInCtbs * _heightInCtbs];
    }

    /// <summary>
    /// Returns the decoder's own luma array directly, with no copy; samples are at the stream's bit
    /// depth.
    /// </summary>
    public static LumaPlane DecodeLumaPlane(byte[] spsNal, byte[] ppsNal, byte[] sliceNal)
    {
        HevcPictureDecoder decoder = Create(spsNal, ppsNal, sliceNal);
        decoder.Decode();
        return new LumaPlane(decoder._luma, decoder._width, decoder._height);
    }

    /// <summary>
    /// Cb and Cr are null for monochrome input. Samples stay at native bit depth, which is recorded
    /// in the Picture.
    /// </summary>
    public static Picture DecodePicture(byte[] spsNal, byte[] ppsNal, byte[] sliceNal)
    {
        HevcPictureDecoder decoder = Create(spsNal, ppsNal, sliceNal);
        decoder.Decode();
        return new Picture(
            decoder._luma,
            decoder._hasChroma ? decoder._cb : null,
            decoder._hasChroma ? decoder._cr : null,
            decoder._width,
            decoder._height,
            decoder._chromaWidth,
            decoder._chromaHeight,
            decoder._bitDepth);
    }

    /// <summary>
    /// Convenience path that decodes the full picture and reduces it to 8-bit RGBA.
    /// </summary>
    public static RgbaImage DecodeRgba(byte[] spsNal, byte[] ppsNal, byte[] sliceNal)
    {
        return DecodePicture(spsNal, ppsNal, sliceNal).ToRgba();
    }

    /// <summary>
    /// Parses the three NAL units, accepts only slice_type 2 (intra), and builds a decoder whose
    /// slice data and entry point offsets both refer to the unescaped payload.
    /// </summary>
    private static HevcPictureDecoder Create(byte[] spsNal, byte[] ppsNal, byte[] sliceNal)
    {
        ArgumentNullException.ThrowIfNull(spsNal);
        ArgumentNullException.ThrowIfNull(ppsNal);
        ArgumentNullException.ThrowIfNull(sliceNal);
        HevcSequenceParameterSet sps = HevcSequenceParameterSet.Parse(spsNal);
        HevcPictureParameterSet pps = HevcPictureParameterSet.Parse(ppsNal);
        HevcSliceHeader slice = HevcSliceHeader.Parse(sliceNal, sps, pps);
        if (slice.SliceType != 2)
        {
            throw new InvalidDataException(Resources.Messages.OnlyIntraSlicesSupported());
        }

        var removed = new List<int>();
        // AsSpan(2) skips the two-byte HEVC NAL unit header. removed collects the positions of the
        // stripped bytes in escaped coordinates, which the two loops below compare against.
        byte[] rbsp = HevcNal.RemoveEmulationPrevention(sliceNal.AsSpan(2), removed);
        // Entry point offsets count the emulation prevention bytes, the slice data has them removed:
        // each substream loses those that lay inside it.
        int raw = slice.CabacDataByteOffset;
        // Converts the RBSP offset of the first CABAC byte into escaped coordinates. Example:
        // offset 10 with bytes removed at 4 and 11 gives 11 after the first and 12 after the
        // second, because each shift can bring the next removed byte into range.
        foreach (int p in removed)
            raw += p <= raw ? 1 : 0;
        var offsets = new int[slice.EntryPointOffsets.Count];
        // raw advances by the original, escaped length after each substream, so substream k covers
        // [raw, raw + offset k). Example: raw 12, offsets 100 and 80, removed at 50 and 130 gives
        // 99 and 79.
        for (int k = 0; k < offsets.Length; k++, raw += slice.EntryPointOffsets[k - 1])
            offsets[k] = slice.EntryPointOffsets[k] - removed.Count(p => p >= raw && p < raw + slice.EntryPointOffsets[k]);
        slice = slice with { EntryPointOffsets = offsets };
        // Slicing at the RBSP CABAC offset makes index 0 of the slice data the first CABAC byte,
        // which is where the rebased entry points are counted from.
        return new HevcPictureDecoder(sps, pps, slice, rbsp[slice.CabacDataByteOffset..]);
    }

    /// <summary>
    /// The order is fixed: deblocking needs the fully reconstructed picture, and SAO must see
    /// deblocked samples. Chroma deblocking reads only the luma edge maps, not the luma samples.
    /// </summary>
    private void Decode()
    {
        DecodeSliceData();
        DeblockLuma();
        if (_hasChroma)
        {
            DeblockChroma();
        }

        ApplyLumaSao();
        if (_hasChroma)
        {
            ApplyChromaSao();
        }
    }

    private void DecodeSliceData()
    {
        // Wavefront decoding is used only when the PPS enables entropy sync and the slice actually
        // carries entry points.
        bool wpp = _pps.EntropyCodingSyncEnabled && _slice.EntryPointOffsets.Count > 0;
        int[] rowStarts = Array.Empty<int>();
        if (wpp)
        {
            rowStarts = new int[_heightInCtbs];
            for (int row = 1; row < _heightInCtbs; row++)
            {
                // Row r starts at the sum of the first r offsets: offsets 120 and 95 give starts
                // 0, 120 and 215. Rows beyond the available offsets repeat the previous start.
                rowStarts[row] = rowStarts[row - 1] + (row - 1 < _slice.EntryPointOffsets.Count ? _slice.EntryPointOffsets[row - 1] : 0);
            }
        }

        // The contexts are saved after the second CTB of each row, or after the first when the
        // picture is one CTB wide.
        int syncColumn = Math.Min(1, _widthInCtbs - 1);
        for (int ctbY = 0; ctbY < _heightInCtbs; ctbY++)
        {
            if (wpp && ctbY > 0)
            {
                // The clamp keeps the range valid when offsets point past the end of the data; the
                // new decoder then simply gets an empty buffer.
                int start = Math.Clamp(rowStarts[ctbY], 0, _sliceData.Length);
                _cabac = new HevcCabacDecoder(_sliceData[start..]);
                // Contexts come from the snapshot taken in the row above; when no snapshot exists
                // yet, they are initialised fresh from the slice QP.
                _contexts = _wppContexts?.Clone() ?? new HevcContextModels(_slice.SliceQpY);
                _prevQpY = _slice.SliceQpY;
            }

            for (int ctbX = 0; ctbX < _widthInCtbs; ctbX++)
            {
                // SAO syntax comes before the coding quadtree of each CTB, so it must be parsed
                // first.
                if (_slice.SaoLuma || _slice.SaoChroma)
                {
                    DecodeSao(ctbX, ctbY);
                }

                _cuQpDeltaCoded = false;
                int ctbAddr = ctbY * _widthInCtbs + ctbX;
                // The QP prediction for a CTB is the final QP of the CTB decoded just before it in
                // this row or stream.
                _qpYPred = _prevQpY;
                _qpY = _qpYPred;
                DecodeCodingQuadtree(ctbX << _log2CtbSize, ctbY << _log2CtbSize, _log2CtbSize, 0);
                _prevQpY = _qpY;
                _ctbQp[ctbAddr] = _qpY;
                // The snapshot is taken after the CTB's quadtree and before its end flag, so it
                // holds the context state exactly after the sync CTB.
                if (wpp && ctbX == syncColumn)
                {
                    _wppContexts = _contexts.Clone();
                }

                // end_of_slice_segment_flag: once it is 1, the remaining CTBs are not parsed and
                // their samples stay at the zero they were allocated with.
                if (_cabac.DecodeTerminate() == 1)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Parses one CTB's SAO syntax. A left merge is tried first and then an up merge, both with the
    /// same context; a merge copies the whole neighbouring record, and its offset arrays are shared
    /// by reference.
    /// </summary>
    private void DecodeSao(int ctbX, int ctbY)
    {
        int ctbAddr = ctbY * _widthInCtbs + ctbX;
        if (ctbX > 0 && _cabac.DecodeDecision(ref _contexts.SaoMergeFlag[0]) == 1)
        {
            _sao[ctbAddr] = _sao[ctbAddr - 1];
            return;
        }

        if (ctbY > 0 && _cabac.DecodeDecision(ref _contexts.SaoMergeFlag[0]) == 1)
        {
            _sao[ctbAddr] = _sao[ctbAddr - _widthInCtbs];
            return;
        }

        SaoParameters sao = default;
        // Components run luma, then Cb, then Cr. Cr reads no type or edge class of its own and
        // reuses those parsed for Cb.
        int components = _sps.ChromaFormatIdc != 0 ? 3 : 1;
        int chromaType = 0;
        int chromaEoClass = 0;
        for (int component = 0; component < components; component++)
        {
            if (component == 0 && !_slice.SaoLuma)
            {
                continue;
            }

            if (component > 0 && !_slice.SaoChroma)
            {
                continue;
            }

            int type;
            if (component == 0)
            {
                type = DecodeSaoTypeIdx();
            }
            else if (component == 1)
            {
                type = DecodeSaoTypeIdx();
                chromaType = type;
            }
            else
            {
                type = chromaType;
            }

            if (type == 0)
            {
                continue;
            }

            // Offset magnitude limit: (1 << (min(depth, 10) - 5)) - 1, giving 7 at 8-bit and 31 at
            // 10-bit.
            int cMax = (1 << Math.Min(_sps.BitDepthLuma, 10) - 5) - 1;
            int[] absOffsets = new int[4];
            for (int i = 0; i < 4; i++)
            {
                absOffsets[i] = DecodeSaoOffsetAbs(cMax);
            }

            if (type == 1)
            {
                int[] offsets = new int[4];
                for (int i = 0; i < 4; i++)
                {
                    int value = absOffsets[i];
                    // Band offsets carry an explicit sign bit, read only for non-zero magnitudes.
                    if (value != 0 && _cabac.DecodeBypass() == 1)
                    {
                        value = -value;
                    }

                    offsets[i] = value;
                }

                int bandPosition = 0;
                for (int bit = 0; bit < 5; bit++)
                {
                    // Five bypass bits, most significant first, give a band position from 0 to 31.
                    bandPosition = bandPosition << 1 | _cabac.DecodeBypass();
                }

                if (component == 0)
                {
                    sao.LumaSaoType = 1;
                    sao.LumaBandPosition = bandPosition;
                    sao.LumaBandOffsets = offsets;
                }
                else if (component == 1)
                {
                    sao.CbSaoType = 1;
                    sao.CbBandPosition = bandPosition;
                    sao.CbBandOffsets = offsets;
                }
                else
                {
                    // Cr gets no type field; ApplyChromaSaoPlane decides for both chroma planes
                    // using CbSaoType.
                    sao.CrBandPosition = bandPosition;
                    sao.CrBandOffsets = offsets;
                }
            }
            else
            {
                // The edge class is two bypass bits, read for luma and Cb; Cr takes the class
                // already parsed for Cb.
                int eoClass = component == 2 ? chromaEoClass : _cabac.DecodeBypass() << 1 | _cabac.DecodeBypass();
                if (component == 1)
                {
                    chromaEoClass = eoClass;
                }

                // Edge offset signs are fixed by position: the first two are positive and the last
                // two negative. The middle slot stays 0, giving the five-entry layout that
                // ApplyEdgeOffset receives.
                int[] offsets = { absOffsets[0], absOffsets[1], 0, -absOffsets[2], -absOffsets[3] };
                if (component == 0)
                {
                    sao.LumaSaoType = 2;
                    sao.LumaEoClass = eoClass;
                    sao.LumaEdgeOffsets = offsets;
                }
                else if (component == 1)
                {
                    sao.CbSaoType = 2;
                    sao.ChromaEoClass = eoClass;
                    sao.CbEdgeOffsets = offsets;
                }
                else
                {
                    sao.CrEdgeOffsets = offsets;
                }
            }
        }

        _sao[ctbAddr] = sao;
    }

    /// <summary>
    /// The first bin is context coded, and 0 turns SAO off; otherwise a bypass bin selects edge
    /// offset (2) when it is 1 and band offset (1) when it is 0.
    /// </summary>
    private int DecodeSaoTypeIdx()
    {
        if (_cabac.DecodeDecision(ref _contexts.SaoTypeIdx[0]) == 0)
        {
            return 0;
        }

        return _cabac.DecodeBypass() != 0 ? 2 : 1;
    }

    /// <summary>
    /// Truncated unary in bypass bins: count 1-bins until a 0 or until cMax. Example with cMax 7:
    /// bins 1, 1, 0 give 2. At cMax no terminating bin is read.
    /// </summary>
    private int DecodeSaoOffsetAbs(int cMax)
    {
        int value = 0;
        while (value < cMax && _cabac.DecodeBypass() == 1)
        {
            value++;
        }

        return value;
    }

    /// <summary>
    /// A split flag is read only when the block lies wholly inside the picture and is above minimum
    /// CB size. A larger block that crosses the right or bottom edge is split implicitly, and
    /// quadrants that start outside the picture are skipped.
    /// </summary>
    private void DecodeCodingQuadtree(int x0, int y0, int log2Size, int depth)
    {
        bool split = false;
        int log2MinCbSize = _sps.Log2MinCbSize;
        if (log2Size > log2MinCbSize && x0 + (1 << log2Size) <= _width && y0 + (1 << log2Size) <= _height)
        {
            int context = SplitCuContext(x0, y0, depth);
            split = _cabac.DecodeDecision(ref _contexts.SplitCuFlag[context]) == 1;
        }
        else if (log2Size > log2MinCbSize)
        {
            split = true;
        }

        if (split)
        {
            int half = 1 << log2Size - 1;
            DecodeCodingQuadtree(x0, y0, log2Size - 1, depth + 1);
            // Example: width 100 with a 64-sample CTB at x0 64 is split implicitly; its right half
            // at 96 is still inside, and at size 32 the block at 96 splits again, keeping only its
            // left quadrants.
            if (x0 + half < _width)
            {
                DecodeCodingQuadtree(x0 + half, y0, log2Size - 1, depth + 1);
            }

            if (y0 + half < _height)
            {
                DecodeCodingQuadtree(x0, y0 + half, log2Size - 1, depth + 1);
            }

            if (x0 + half < _width && y0 + half < _height)
            {
                DecodeCodingQuadtree(x0 + half, y0 + half, log2Size - 1, depth + 1);
            }

            return;
        }

        // A minimum-size CU that crosses the picture edge is decoded anyway; reconstruction later
        // writes only the samples inside the picture.
        DecodeCodingUnit(x0, y0, log2Size, depth);
    }

    /// <summary>
    /// Context index 0 to 2: one for each available left or above neighbour whose recorded CU depth
    /// is greater than the current depth.
    /// </summary>
    private int SplitCuContext(int x0, int y0, int depth)
    {
        int context = 0;
        if (x0 > 0 && GetCuDepth(x0 - 1, y0) > depth)
        {
            context++;
        }

        if (y0 > 0 && GetCuDepth(x0, y0 - 1) > depth)
        {
            context++;
        }

        return context;
    }

    /// <summary>
    /// Reads the 4x4 depth map; positions no CU has written yet read as depth 0.
    /// </summary>
    private int GetCuDepth(int x, int y)
    {
        return _cuDepths[(y >> 2) * _edgeStride + (x >> 2)];
    }

    /// <summary>
    /// Writes only the part of the CU that lies inside the picture, one entry per 4x4 block.
    /// </summary>
    private void SetCuDepth(int x0, int y0, int log2Size, int depth)
    {
        int size = 1 << log2Size;
        for (int y = y0; y < y0 + size && y < _height; y += 4)
        {
            for (int x = x0; x < x0 + size && x < _width; x += 4)
            {
                _cuDepths[(y >> 2) * _edgeStride + (x >> 2)] = depth;
            }
        }
    }

    /// <summary>
    /// Depth is recorded first, so that CUs decoded later see it as split context. Only a single
    /// 2Nx2N intra partition is supported: at minimum CB size a part_mode bin of 0 (NxN) throws.
    /// </summary>
    private void DecodeCodingUnit(int x0, int y0, int log2CbSize, int depth)
    {
        SetCuDepth(x0, y0, log2CbSize, depth);
        if (log2CbSize == _sps.Log2MinCbSize && _cabac.DecodeDecision(ref _contexts.PartMode[0]) == 0)
        {
            throw new InvalidDataException(Resources.Messages.IntraNxNUnsupported());
        }

        bool prevIntraLumaPred = _cabac.DecodeDecision(ref _contexts.PrevIntraLumaPredFlag[0]) == 1;
        int mpmIdx = 0;
        int remMode = 0;
        if (prevIntraLumaPred)
        {
            // mpm_idx is truncated unary in bypass bins: 0 gives index 0, 10 gives 1 and 11 gives
            // 2. Otherwise the remaining mode is a fixed 5-bit value.
            if (_cabac.DecodeBypass() == 1)
            {
                mpmIdx = _cabac.DecodeBypass() == 1 ? 2 : 1;
            }
        }
        else
        {
            for (int bit = 0; bit < 5; bit++)
            {
                remMode = remMode << 1 | _cabac.DecodeBypass();
            }
        }

        // Both neighbour modes must be looked up before SetLumaMode overwrites the map for this
        // CU.
        int leftMode = GetNeighbourLumaMode(x0 - 1, y0, x0, y0);
        int aboveMode = GetNeighbourLumaMode(x0, y0 - 1, x0, y0);
        int lumaMode = HevcIntraMode.DeriveLuma(leftMode, aboveMode, prevIntraLumaPred, mpmIdx, remMode);
        SetLumaMode(x0, y0, log2CbSize, lumaMode);
        // Without chroma, the chroma mode is set to the luma mode but never used.
        _chromaMode = _hasChroma ? DecodeChromaPredMode(lumaMode) : lumaMode;
        if (_chroma422)
        {
            _chromaMode = HevcIntraMode.MapChroma422(_chromaMode);
        }

        DecodeTransformTree(x0, y0, x0, y0, log2CbSize, 0, 0, lumaMode, 1, 1);
    }

    /// <summary>
    /// A first bin of 0 means the chroma mode equals the luma mode. Otherwise two bypass bits pick
    /// from the fixed list 0, 26, 10, 1, and a pick equal to the luma mode becomes 34. Example:
    /// index 1 gives 26, or 34 when the luma mode is 26.
    /// </summary>
    private int DecodeChromaPredMode(int lumaMode)
    {
        if (_cabac.DecodeDecision(ref _contexts.IntraChromaPredMode[0]) == 1)
        {
            int index = _cabac.DecodeBypass() << 1 | _cabac.DecodeBypass();
            int mode = new[] { 0, 26, 10, 1 }[index];
            if (mode != lumaMode)
            {
                return mode;
            }

            return 34;
        }

        return lumaMode;
    }

    /// <summary>
    /// Bit 0 is the first chroma block and bit 1 the second, matching the shifts in
    /// DecodeChromaTransformUnit. Both bins share the context chosen by transform depth.
    /// </summary>
    private int DecodeCbfChroma(int trafoDepth, bool twoBlocks)
    {
        int cbf = _cabac.DecodeDecision(ref _contexts.CbfChroma[trafoDepth]);
        if (twoBlocks)
        {
            cbf |= _cabac.DecodeDecision(ref _contexts.CbfChroma[trafoDepth]) << 1;
        }

        return cbf;
    }

    private void DecodeTransformUnit(int x0, int y0, int xBase, int yBase, int log2TrafoSize, int trafoDepth, int blkIdx, int lumaMode, bool cbfLuma, int cbfCb, int cbfCr)
    {
        // The QP delta is parsed only when some block in this unit has coefficients, and only once
        // per CTB.
        if (cbfLuma || cbfCb != 0 || cbfCr != 0)
        {
            if (_pps.CuQpDeltaEnabled && !_cuQpDeltaCoded)
            {
                int delta = HevcResidualCoding.DecodeCuQpDeltaAbs(_cabac, _contexts);
                // Wraps the predicted QP plus the delta into the range -_qpBdOffset to 51. At
                // 8-bit, prediction 50 with delta +4 gives (50 + 4 + 52) % 52 = 2.
                _qpY = (_qpYPred + delta + 52 + 2 * _qpBdOffset) % (52 + _qpBdOffset) - _qpBdOffset;
                _cuQpDeltaCoded = true;
            }
        }

        if (cbfLuma)
        {
            int scanIdx = HevcResidualCoding.ScanIndex(log2TrafoSize, lumaMode, 0, false);
            int[] coeffs = HevcResidualCoding.DecodeResidual(_cabac, _contexts, log2TrafoSize, 0, scanIdx, _pps.SignDataHidingEnabled, _pps.TransformSkipEnabled, out bool transformSkip);
            ReconstructLumaBlock(x0, y0, 1 << log2TrafoSize, lumaMode, coeffs, transformSkip);
        }
        else
        {
            // With no luma coefficients the block is intra predicted only, but it is still written
            // and marked as decoded.
            ReconstructLumaBlock(x0, y0, 1 << log2TrafoSize, lumaMode, null, false);
        }

        if (!_hasChroma)
        {
            return;
        }

        if (_chroma444)
        {
            DecodeChromaTransformUnit(x0, y0, 1 << log2TrafoSize, log2TrafoSize, cbfCb, cbfCr);
            return;
        }

        // For 4:2:0 and 4:2:2, a luma block larger than 4x4 carries chroma at half its width,
        // positioned at subsampled coordinates.
        if (log2TrafoSize > 2)
        {
            int log2ChromaSize = log2TrafoSize - 1;
            DecodeChromaTransformUnit(x0 / _subWidth, y0 / _subHeight, 1 << log2ChromaSize, log2ChromaSize, cbfCb, cbfCr);
            return;
        }

        // Four 4x4 luma blocks share one 4x4 chroma block, decoded after the fourth at the
        // parent's base position. Example in 4:2:0: base (16, 8) gives chroma at (8, 8).
        if (blkIdx == 3)
        {
            DecodeChromaTransformUnit(xBase / _subWidth, yBase / _subHeight, 4, 2, cbfCb, cbfCr);
        }
    }

    /// <summary>
    /// All Cb residuals are parsed before any Cr residual, following bitstream order;
    /// reconstruction follows. For 4:2:2 each plane has two square blocks stacked vertically, the
    /// second at y + size.
    /// </summary>
    private void DecodeChromaTransformUnit(int x, int y, int size, int log2Size, int cbfCb, int cbfCr)
    {
        int blocks = _chroma422 ? 2 : 1;
        int scanIdx = HevcResidualCoding.ScanIndex(log2Size, _chromaMode, 1, _chroma444);
        int[][] cbCoeffs = new int[blocks][];
        int[][] crCoeffs = new int[blocks][];
        bool[] cbSkip = new bool[blocks];
        bool[] crSkip = new bool[blocks];
        for (int block = 0; block < blocks; block++)
        {
            if ((cbfCb >> block & 1) != 0)
            {
                cbCoeffs[block] = HevcResidualCoding.DecodeResidual(_cabac, _contexts, log2Size, 1, scanIdx, _pps.SignDataHidingEnabled, _pps.TransformSkipEnabled, out cbSkip[block]);
            }
        }

        for (int block = 0; block < blocks; block++)
        {
            if ((cbfCr >> block & 1) != 0)
            {
                crCoeffs[block] = HevcResidualCoding.DecodeResidual(_cabac, _contexts, log2Size, 2, scanIdx, _pps.SignDataHidingEnabled, _pps.TransformSkipEnabled, out crSkip[block]);
            }
        }

        // Chroma QPs derive from the CU's current luma QP, so they follow any QP delta decoded
        // earlier in this CTB.
        int qpCb = ChromaQp(_qpY, _pps.CbQpOffset, _sps.ChromaFormatIdc);
        int qpCr = ChromaQp(_qpY, _pps.CrQpOffset, _sps.ChromaFormatIdc);
        for (int block = 0; block < blocks; block++)
        {
            ReconstructChromaBlock(_cb, x, y + block * size, size, qpCb, cbCoeffs[block], cbSkip[block]);
            // Marking after each Cb block lets the second 4:2:2 block use the first as its top
            // reference. The flags serve both planes, and Cr blocks cover the same positions, so
            // Cr sees the same availability.
            MarkChromaDecoded(x, y + block * size, size);
        }

        for (int block = 0; block < blocks; block++)
        {
            ReconstructChromaBlock(_cr, x, y + block * size, size, qpCr, crCoeffs[block], crSkip[block]);
        }
    }

    /// <summary>
    /// Clips to the chroma plane, so blocks that cross the picture edge mark only their inside
    /// part.
    /// </summary>
    private void MarkChromaDecoded(int x0, int y0, int size)
    {
        for (int row = 0; row < size; row++)
        {
            int y = y0 + row;
            if (y >= _chromaHeight)
            {
                break;
            }

            for (int col = 0; col < size; col++)
            {
                int x = x0 + col;
                if (x < _chromaWidth)
                {
                    _chromaDecoded[y * _chromaWidth + x] = true;
                }
            }
        }
    }

    private void ReconstructChromaBlock(int[] plane, int x0, int y0, int size, int qp, int[] coeffs, bool transformSkip = false)
    {
        // Reference smoothing applies to chroma only in 4:4:4.
        bool filter = _chroma444 && UseFilteredReferences(_chromaMode, size);
        HevcReferenceSamples.References refs = HevcReferenceSamples.Build(plane, _chromaWidth, _chromaHeight, x0, y0, size, IsChromaDecoded, filter, _bitDepth);
        int[] block;
        if (coeffs == null)
        {
            block = HevcIntraPrediction.Predict(_chromaMode, size, refs.Top, refs.Left, refs.Corner, 1, _bitDepth);
        }
        else
        {
            // Chroma never uses the DST; the QP gets the bit-depth offset added, as luma does.
            block = HevcIntraReconstruction.ReconstructIntraBlock(_chromaMode, size, refs.Top, refs.Left, refs.Corner, coeffs, qp + _qpBdOffset, false, 1, _bitDepth, transformSkip);
        }

        for (int row = 0; row < size; row++)
        {
            int y = y0 + row;
            if (y >= _chromaHeight)
            {
                break;
            }

            for (int col = 0; col < size; col++)
            {
                int x = x0 + col;
                if (x < _chromaWidth)
                {
                    plane[y * _chromaWidth + x] = block[row * size + col];
                }
            }
        }
    }

    private bool IsChromaDecoded(int x, int y)
    {
        return _chromaDecoded[y * _chromaWidth + x];
    }

    /// <summary>
    /// Clamps qpY + offset to 0..57, which also lifts the negative QPs possible at 10-bit up to 0.
    /// Formats other than 4:2:0 then cap at 51. 4:2:0 keeps values below 30, maps 30 to 43 through
    /// ChromaQpTable and subtracts 6 above that: qpi 50 gives 44.
    /// </summary>
    private static int ChromaQp(int qpY, int offset, int chromaFormatIdc)
    {
        int qpi = Math.Clamp(qpY + offset, 0, 57);
        if (chromaFormatIdc != 1)
        {
            return Math.Min(qpi, 51);
        }

        if (qpi < 30)
        {
            return qpi;
        }

        if (qpi <= 43)
        {
            return ChromaQpTable[qpi - 30];
        }

        return qpi - 6;
    }

    /// <summary>
    /// Transform edges are marked before anything else, so every reconstructed luma block, coded or
    /// predicted only, contributes boundaries to deblocking.
    /// </summary>
    private void ReconstructLumaBlock(int x0, int y0, int size, int mode, int[] coeffs, bool transformSkip = false)
    {
        MarkTransformEdges(x0, y0, size);
        bool filter = UseFilteredReferences(mode, size);
        HevcReferenceSamples.References refs = HevcReferenceSamples.Build(_luma, _width, _height, x0, y0, size, IsLumaDecoded, filter, _bitDepth);
        int[] block;
        if (coeffs == null)
        {
            block = HevcIntraPrediction.Predict(mode, size, refs.Top, refs.Left, refs.Corner, 0, _bitDepth);
        }
        else
        {
            // The 4x4 luma blocks use the DST; every other size uses the DCT path of
            // ReconstructIntraBlock.
            bool useDst = size == 4;
            block = HevcIntraReconstruction.ReconstructIntraBlock(mode, size, refs.Top, refs.Left, refs.Corner, coeffs, _qpY + _qpBdOffset, useDst, 0, _bitDepth, transformSkip);
        }

        for (int row = 0; row < size; row++)
        {
            int y = y0 + row;
            if (y >= _height)
            {
                break;
            }

            for (int col = 0; col < size; col++)
            {
                int x = x0 + col;
                if (x < _width)
                {
                    _luma[y * _width + x] = block[row * size + col];
                    _lumaDecoded[y * _width + x] = true;
                }
            }
        }
    }

    private bool IsLumaDecoded(int x, int y)
    {
        return _lumaDecoded[y * _width + x];
    }

    /// <summary>
    /// Flags the block's left column in the vertical map and its top row in the horizontal map, in
    /// 4x4 units. Example: 16x16 at (32, 16) flags vertical rows 4 to 7 in column 8, and horizontal
    /// columns 8 to 11 in row 4.
    /// </summary>
    private void MarkTransformEdges(int x0, int y0, int size)
    {
        int column = x0 >> 2;
        int row = y0 >> 2;
        int count = Math.Max(1, size >> 2);
        for (int k = 0; k < count; k++)
        {
            if (row + k < _verticalEdges.Length / _edgeStride && column < _edgeStride)
            {
                _verticalEdges[(row + k) * _edgeStride + column] = true;
            }

            if (column + k < _edgeStride && row < _horizontalEdges.Length / _edgeStride)
            {
                _horizontalEdges[row * _edgeStride + column + k] = true;
            }
        }
    }

    /// <summary>
    /// Indexes outside the map read as no edge, so probes past the picture need no separate check.
    /// </summary>
    private bool IsEdge(bool vertical, int x, int y)
    {
        int index = (y >> 2) * _edgeStride + (x >> 2);
        if ((uint)index < (uint)_verticalEdges.Length)
        {
            return vertical ? _verticalEdges[index] : _horizontalEdges[index];
        }

        return false;
    }

    /// <summary>
    /// Mode 1 and 4x4 blocks are never filtered. Otherwise the references are smoothed when the
    /// mode's distance from 26 and 10 exceeds a size threshold. Example at size 8: mode 2 has
    /// distance 8 &gt; 7, so it is filtered.
    /// </summary>
    private static bool UseFilteredReferences(int mode, int size)
    {
        if (mode == 1 || size == 4)
        {
            return false;
        }

        int minDistance = Math.Min(Math.Abs(mode - 26), Math.Abs(mode - 10));
        int threshold = size switch
        {
            8 => 7,
            16 => 1,
            32 => 0,
            _ => 10,
        };
        return minDistance > threshold;
    }

    /// <summary>
    /// Gives 1 for neighbours outside the picture, not yet decoded, or above the current CTB row.
    /// With 64-sample CTBs, a CU at y0 64 gets 1 for its above neighbour at y 63.
    /// </summary>
    private int GetNeighbourLumaMode(int x, int y, int currentX, int currentY)
    {
        if (x < 0 || y < 0 || x >= _width || y >= _height || !_lumaDecoded[y * _width + x])
        {
            return 1;
        }

        if (y < (currentY & ~(_ctbSize - 1)))
        {
            return 1;
        }

        return _lumaModes[y / 4 * _modeStride + x / 4];
    }

    /// <summary>
    /// Fills every 4x4 entry the CU covers inside the picture, so a neighbour lookup at any sample
    /// position finds this CU's mode.
    /// </summary>
    private void SetLumaMode(int x0, int y0, int log2Size, int mode)
    {
        int size = 1 << log2Size;
        for (int y = y0; y < y0 + size && y < _height; y += 4)
        {
            for (int x = x0; x < x0 + size && x < _width; x += 4)
            {
                _lumaModes[y / 4 * _modeStride + x / 4] = mode;
            }
        }
    }

    /// <summary>
    /// Deblocking QP is per CTB, not per CU: any sample inside a CTB reads the last _qpY of that
    /// CTB.
    /// </summary>
    private int GetQpAt(int x, int y)
    {
        return _ctbQp[(y >> _log2CtbSize) * _widthInCtbs + (x >> _log2CtbSize)];
    }

    /// <summary>
    /// The horizontal pass reads samples already changed by the vertical pass.
    /// </summary>
    private void DeblockLuma()
    {
        DeblockLumaEdges(true);
        DeblockLumaEdges(false);
    }

    /// <summary>
    /// Edges lie on an 8-sample grid starting at 8 and are processed in segments of four lines.
    /// Edges or segments with fewer than four samples before the limit are skipped: a width of 20
    /// filters columns 8 and 16, but a width of 18 filters only column 8.
    /// </summary>
    private void DeblockLumaEdges(bool vertical)
    {
        int edgeLimit = vertical ? _width : _height;
        int lineLimit = vertical ? _height : _width;
        for (int edge = 8; edge + 3 < edgeLimit; edge += 8)
        {
            for (int line = 0; line + 3 < lineLimit; line += 4)
            {
                if (vertical ? IsEdge(true, edge, line) : IsEdge(false, line, edge))
                {
                    FilterLumaEdge(vertical, edge, line);
                }
            }
        }
    }

    private void FilterLumaEdge(bool vertical, int edge, int line)
    {
        int qpP = vertical ? GetQpAt(edge - 1, line) : GetQpAt(line, edge - 1);
        int qpQ = vertical ? GetQpAt(edge, line) : GetQpAt(line, edge);
        int qpL = qpP + qpQ + 1 >> 1;
        int beta = HevcDeblock.Beta(qpL) << _bitDepth - 8;
        if (beta == 0)
        {
            return;
        }

        // The tc table is indexed by the average QP plus 2.
        int tc = HevcDeblock.Tc(qpL + 2) << _bitDepth - 8;
        int[] first = ReadLine(line);
        int[] last = ReadLine(line + 3);
        int dp0 = SecondDiffVertical(first);
        int dp3 = SecondDiffVertical(last);
        int dq0 = SecondDiffHorizontal(first);
        int dq3 = SecondDiffHorizontal(last);
        if (dp0 + dq0 + dp3 + dq3 >= beta)
        {
            return;
        }

        bool strong = HevcDeblock.DecideStrong(first, beta, tc) && HevcDeblock.DecideStrong(last, beta, tc);
        // Computed as (beta + beta / 2) >> 3: beta 64 gives 12. Each side is filtered only when
        // its activity stays below this.
        int sideThreshold = beta + (beta >> 1) >> 3;
        bool filterP = dp0 + dp3 < sideThreshold;
        bool filterQ = dq0 + dq3 < sideThreshold;
        for (int i = 0; i < 4; i++)
        {
            int position = line + i;
            int[] samples = ReadLine(position);
            int[] filtered = strong ? HevcDeblock.FilterStrong(samples, tc) : HevcDeblock.FilterWeak(samples, tc, filterP, filterQ, _sps.BitDepthLuma);
            if (strong)
            {
                // Strong filtering writes back three samples on each side of the edge (indices 1
                // to 6); weak filtering writes back two on each side (indices 2 to 5).
                for (int k = 1; k <= 6; k++)
                {
                    _luma[SampleIndex(k - 4, position)] = filtered[k];
                }
            }
            else
            {
                for (int k = 2; k <= 5; k++)
                {
                    _luma[SampleIndex(k - 4, position)] = filtered[k];
                }
            }
        }

        // For a vertical edge the position is a row and the offset moves across columns; for a
        // horizontal edge the position is a column and the offset moves across rows.
        int SampleIndex(int offset, int position)
        {
            if (!vertical)
            {
                return (edge + offset) * _width + position;
            }

            return position * _width + edge + offset;
        }

        int[] ReadLine(int position)
        {
            int[] samples = new int[8];
            for (int k = 0; k < 8; k++)
            {
                samples[k] = _luma[SampleIndex(k - 4, position)];
            }

            return samples;
        }
    }

    private void DeblockChroma()
    {
        DeblockChromaEdges(true);
        DeblockChromaEdges(false);
    }

    private void DeblockChromaEdges(bool vertical)
    {
        int edgeLimit = vertical ? _chromaWidth : _chromaHeight;
        int lineLimit = vertical ? _chromaHeight : _chromaWidth;
        int edgeScale = vertical ? _subWidth : _subHeight;
        int lineScale = vertical ? _subHeight : _subWidth;
        for (int edge = 8; edge < edgeLimit; edge += 8)
        {
            for (int line = 0; line < lineLimit; line++)
            {
                int lumaEdge = edge * edgeScale;
                int lumaLine = (line >> 2 << 2) * lineScale;
                if (vertical ? IsEdge(true, lumaEdge, lumaLine) : IsEdge(false, lumaLine, lumaEdge))
                {
                    FilterChromaEdge(vertical, edge, line);
                }
            }
        }
    }

    /// <summary>
    /// QPs come from the luma CTB grid on each side of the edge, and the P side is one chroma
    /// sample back in luma units. The averaged QP is mapped separately for each plane with that
    /// plane's offset.
    /// </summary>
    private void FilterChromaEdge(bool vertical, int edge, int line)
    {
        int lumaX = vertical ? edge * _subWidth : line * _subWidth;
        int lumaY = vertical ? line * _subHeight : edge * _subHeight;
        int qpP = vertical ? GetQpAt(lumaX - _subWidth, lumaY) : GetQpAt(lumaX, lumaY - _subHeight);
        int qpQ = GetQpAt(lumaX, lumaY);
        int qpAverage = qpP + qpQ + 1 >> 1;
        Func<int, int> index = offset => vertical
            ? line * _chromaWidth + edge + offset
            : (edge + offset) * _chromaWidth + line;
        FilterChromaSamples(_cb, index, ChromaQp(qpAverage, _pps.CbQpOffset, _sps.ChromaFormatIdc));
        FilterChromaSamples(_cr, index, ChromaQp(qpAverage, _pps.CrQpOffset, _sps.ChromaFormatIdc));
    }

    /// <summary>
    /// Only p0 and q0 are changed. Example with tc 4: p1 = p0 = 100 and q0 = q1 = 120 give a delta
    /// of (80 + 100 - 120 + 4) &gt;&gt; 3 = 8, clamped to 4, so p0 becomes 104 and q0 116.
    /// </summary>
    private void FilterChromaSamples(int[] plane, Func<int, int> index, int qp)
    {
        int tc = HevcDeblock.Tc(qp + 2) << _bitDepth - 8;
        if (tc == 0)
        {
            return;
        }

        int p1 = plane[index(-2)];
        int p0 = plane[index(-1)];
        int q0 = plane[index(0)];
        int q1 = plane[index(1)];
        int delta = Math.Clamp(((q0 - p0 << 2) + p1 - q1 + 4) >> 3, -tc, tc);
        int maxValue = (1 << _bitDepth) - 1;
        plane[index(-1)] = Math.Clamp(p0 + delta, 0, maxValue);
        plane[index(0)] = Math.Clamp(q0 - delta, 0, maxValue);
    }

    /// <summary>
    /// All CTBs filter a copy of the deblocked plane, so no CTB reads samples already changed by
    /// SAO. Each call filters the whole copy, and only the current CTB's rectangle is copied back.
    /// </summary>
    private void ApplyLumaSao()
    {
        if (!_slice.SaoLuma)
        {
            return;
        }

        int[] source = (int[])_luma.Clone();
        for (int ctbY = 0; ctbY < _heightInCtbs; ctbY++)
        {
            for (int ctbX = 0; ctbX < _widthInCtbs; ctbX++)
            {
                SaoParameters sao = _sao[ctbY * _widthInCtbs + ctbX];
                if (sao.LumaSaoType == 0)
                {
                    continue;
                }

                int[] filtered = sao.LumaSaoType == 1
                    ? HevcSao.ApplyBandOffset(source, _width, _height, sao.LumaBandPosition, sao.LumaBandOffsets, _sps.BitDepthLuma)
                    : HevcSao.ApplyEdgeOffset(source, _width, _height, sao.LumaEoClass, sao.LumaEdgeOffsets, _sps.BitDepthLuma);
                int x0 = ctbX << _log2CtbSize;
                int y0 = ctbY << _log2CtbSize;
                for (int y = y0; y < y0 + _ctbSize && y < _height; y++)
                {
                    for (int x = x0; x < x0 + _ctbSize && x < _width; x++)
                    {
                        _luma[y * _width + x] = filtered[y * _width + x];
                    }
                }
            }
        }
    }

    private void ApplyChromaSao()
    {
        if (!_slice.SaoChroma)
        {
            return;
        }

        // The CTB footprint in chroma samples: 64-sample CTBs give 32x32 blocks in 4:2:0 and 32x64
        // blocks in 4:2:2.
        ApplyChromaSaoPlane(_cb, _ctbSize / _subWidth, _ctbSize / _subHeight, true);
        ApplyChromaSaoPlane(_cr, _ctbSize / _subWidth, _ctbSize / _subHeight, false);
    }

    /// <summary>
    /// The pass for both planes is gated by CbSaoType and uses the shared ChromaEoClass. A missing
    /// offset array for the plane leaves that CTB unchanged.
    /// </summary>
    private void ApplyChromaSaoPlane(int[] plane, int ctbWidth, int ctbHeight, bool isCb)
    {
        int[] source = (int[])plane.Clone();
        for (int ctbY = 0; ctbY < _heightInCtbs; ctbY++)
        {
            for (int ctbX = 0; ctbX < _widthInCtbs; ctbX++)
            {
                SaoParameters sao = _sao[ctbY * _widthInCtbs + ctbX];
                if (sao.CbSaoType == 0)
                {
                    continue;
                }

                int[] bandOffsets = isCb ? sao.CbBandOffsets : sao.CrBandOffsets;
                int bandPosition = isCb ? sao.CbBandPosition : sao.CrBandPosition;
                int[] edgeOffsets = isCb ? sao.CbEdgeOffsets : sao.CrEdgeOffsets;
                int[] filtered;
                if (sao.CbSaoType == 1 && bandOffsets != null)
                {
                    filtered = HevcSao.ApplyBandOffset(source, _chromaWidth, _chromaHeight, bandPosition, bandOffsets, _sps.BitDepthChroma);
                }
                else
                {
                    if (sao.CbSaoType != 2 || edgeOffsets == null)
                    {
                        continue;
                    }

                    filtered = HevcSao.ApplyEdgeOffset(source, _chromaWidth, _chromaHeight, sao.ChromaEoClass, edgeOffsets, _sps.BitDepthChroma);
                }

                int x0 = ctbX * ctbWidth;
                int y0 = ctbY * ctbHeight;
                for (int y = y0; y < y0 + ctbHeight && y < _chromaHeight; y++)
                {
                    for (int x = x0; x < x0 + ctbWidth && x < _chromaWidth; x++)
                    {
                        plane[y * _chromaWidth + x] = filtered[y * _chromaWidth + x];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Absolute second difference of samples 1, 2 and 3 of an 8-sample edge line, the three nearest
    /// the edge on the P side.
    /// </summary>
    internal static int SecondDiffVertical(int[] samples)
    {
        return Math.Abs(samples[1] - 2 * samples[2] + samples[3]);
    }

    /// <summary>
    /// Absolute second difference of samples 4, 5 and 6, the three nearest the edge on the Q side.
    /// </summary>
    internal static int SecondDiffHorizontal(int[] samples)
    {
        return Math.Abs(samples[6] - 2 * samples[5] + samples[4]);
    }

    /// <summary>
    /// Row-major samples, Width * Height entries, at the stream's bit depth.
    /// </summary>
    public readonly record struct LumaPlane(int[] Samples, int Width, int Height);

    /// <summary>
    /// Cb and Cr are null for monochrome. Chroma planes are row-major with their own width and
    /// height, and all samples share BitDepth.
    /// </summary>
    public readonly record struct Picture(int[] Luma, int[] Cb, int[] Cr, int Width, int Height, int ChromaWidth, int ChromaHeight, int BitDepth = 8)
    {
        /// <summary>
        /// Luma is used as is, with chroma centred on 1 &lt;&lt; (BitDepth - 1) (128 at 8-bit, 512
        /// at 10-bit). Chroma is fetched from the nearest sample without interpolation: the full
        /// coordinate when widths match, otherwise half, clamped to the last column or row.
        /// </summary>
        public Rgba64Image ToRgba64()
        {
            int maxValue = (1 << BitDepth) - 1;
            int mid = 1 << BitDepth - 1;
            ushort[] pixels = new ushort[Width * Height * 4];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    double luma = Luma[y * Width + x];
                    double red = luma;
                    double green = luma;
                    double blue = luma;
                    if (Cb != null && Cr != null && ChromaWidth > 0)
                    {
                        int cx = Math.Min(ChromaWidth == Width ? x : x >> 1, ChromaWidth - 1);
                        int cy = Math.Min(ChromaHeight == Height ? y : y >> 1, ChromaHeight - 1);
                        double cb = Cb[cy * ChromaWidth + cx] - mid;
                        double cr = Cr[cy * ChromaWidth + cx] - mid;
                        red = luma + 1.402 * cr;
                        green = luma - 0.344136 * cb - 0.714136 * cr;
                        blue = luma + 1.772 * cb;
                    }

                    int offset = (y * Width + x) * 4;
                    pixels[offset] = ToUInt16(red, maxValue);
                    pixels[offset + 1] = ToUInt16(green, maxValue);
                    pixels[offset + 2] = ToUInt16(blue, maxValue);
                    pixels[offset + 3] = 65535;
                }
            }

            return new Rgba64Image(Width, Height, pixels);
        }

        /// <summary>
        /// Rescales from the source range to 16 bits, then clamps: at 10-bit, 1023 maps to 65535
        /// and 512 to 32800.
        /// </summary>
        private static ushort ToUInt16(double value, int maxValue)
        {
            return (ushort)Math.Clamp((int)Math.Round(value * 65535d / maxValue, MidpointRounding.AwayFromZero), 0, 65535);
        }

        /// <summary>
        /// Each sample is first reduced to 8 bits, then converted with YuvToRgb; monochrome gives
        /// gray pixels with opaque alpha.
        /// </summary>
        public RgbaImage ToRgba()
        {
            byte[] pixels = new byte[Width * Height * 4];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int luma = To8Bit(Luma[y * Width + x]);
                    int red;
                    int green;
                    int blue;
                    if (Cb != null && Cr != null && ChromaWidth > 0)
                    {
                        int cx = Math.Min(ChromaWidth == Width ? x : x >> 1, ChromaWidth - 1);
                        int cy = Math.Min(ChromaHeight == Height ? y : y >> 1, ChromaHeight - 1);
                        int cb = To8Bit(Cb[cy * ChromaWidth + cx]);
                        int cr = To8Bit(Cr[cy * ChromaWidth + cx]);
                        (red, green, blue) = HevcReconstruction.YuvToRgb(luma, cb, cr);
                    }
                    else
                    {
                        int gray = Math.Clamp(luma, 0, 255);
                        blue = gray;
                        green = gray;
                        red = gray;
                    }

                    int offset = (y * Width + x) * 4;
                    pixels[offset] = (byte)red;
                    pixels[offset + 1] = (byte)green;
                    pixels[offset + 2] = (byte)blue;
                    pixels[offset + 3] = 255;
                }
            }

            return new RgbaImage(Width, Height, pixels);
        }

        /// <summary>
        /// For depths other than 8, rounds and shifts down to 8 bits: at 10-bit, (sample + 2)
        /// &gt;&gt; 2, capped at 255, so 513 gives 128 and 1023 gives 255.
        /// </summary>
        private int To8Bit(int sample)
        {
            if (BitDepth != 8)
            {
                return Math.Min(255, sample + (1 << BitDepth - 9) >> BitDepth - 8);
            }

            return sample;
        }
    }

    /// <summary>
    /// Holds one CTB's SAO parameters. Type 0 means off, 1 band offset and 2 edge offset. Cr has no
    /// type of its own and follows CbSaoType.
    /// </summary>
    private struct SaoParameters
    {
        public int LumaSaoType;
        public int LumaEoClass;
        public int LumaBandPosition;
        public int[] LumaEdgeOffsets;
        public int[] LumaBandOffsets;
        public int CbSaoType;
        public int ChromaEoClass;
        public int CbBandPosition;
        public int[] CbEdgeOffsets;
        public int[] CbBandOffsets;
        public int CrBandPosition;
        public int[] CrEdgeOffsets;
        public int[] CrBandOffsets;
    }
}
