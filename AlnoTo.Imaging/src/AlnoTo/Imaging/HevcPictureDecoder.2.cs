/*
 * Decodes one intra-only HEVC slice into luma and, if present, Cb/Cr sample planes, then deblocks
 * and applies SAO. Build parses the parameter sets and slice header, strips emulation-prevention
 * bytes and corrects the entry-point offsets before constructing the decoder. DecodeAndFilter
 * walks the CTBs in raster order. Each CTB goes through its SAO syntax, the coding quadtree,
 * coding units, transform units and block reconstruction. While decoding, per-4x4 grids (depth,
 * intra mode, TU edges, QP) and per-sample reconstructed flags are filled; the filters run only
 * after every CTB is done and read those grids. Picture turns the planes into 8- or 16-bit RGBA.
 */
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// Dekodiert ein vollstaendiges HEVC-I-Frame: Quadtree, Intra-Vorhersage, Residuen,
/// Deblocking und SAO, bis zum rekonstruierten Bild.
/// </summary>
public sealed partial class HevcPictureDecoder
{
    readonly HevcSequenceParameterSet _sps;
    readonly HevcPictureParameterSet _pps;
    readonly HevcSliceHeader _header;
    /// <summary>
    /// Picture size comes from the SPS. CTB counts round up so partial CTBs at the right and bottom
    /// count: 1920x1080 with 64-sample CTBs gives 30 by (1080+63)&gt;&gt;6 = 17.
    /// </summary>
    readonly int _width, _height, _ctbSize, _log2CtbSize;
    readonly int _picWidthInCtbs, _picHeightInCtbs;
    /// <summary>
    /// Bittiefe von Helligkeit und Farbe (8 oder 10 Bit).
    /// </summary>
    readonly int _bitDepth, _qpBdOffset;
    /// <summary>
    /// Helligkeit je Sample, im Bereich <c>_bitDepth</c> Bit.
    /// </summary>
    int[] _luma;
    /// <summary>
    /// Not readonly because each WPP row after the first gets a fresh decoder positioned at that
    /// row's entry point.
    /// </summary>
    HevcCabacDecoder _cabac;
    /// <summary>
    /// Slice data after the header, with emulation-prevention bytes already removed; WPP row
    /// decoders are cut from this array.
    /// </summary>
    readonly byte[] _cabacData;

    /// <summary>
    /// Context models are updated in place through ref arguments on every context-coded bin; at WPP
    /// row starts the whole set is replaced by a clone.
    /// </summary>
    HevcContextModels _ctx;
    /// <summary>WPP: die CABAC-Staende, die ein Zeilenanfang vom darueber stehenden zweiten CTB uebernimmt.</summary>
    HevcContextModels? _wppSyncContext;
    /// <summary>QP-Wert des letzten CU je CTB; das Deblocking liest die QP je 4x4-Block (_qpMap).</summary>
    int[] _ctbQp = [];
    /// <summary>
    /// Per luma sample, set when a block is written back. Reference sample building and
    /// NeighbourMode treat unset samples as unavailable, so the flag must be set before later
    /// blocks are predicted.
    /// </summary>
    readonly bool[] _reconstructed;
    /// <summary>
    /// Per chroma sample. Only the Cb pass marks it, but both planes read it through
    /// IsReconstructedC, since Cb and Cr blocks cover the same positions.
    /// </summary>
    readonly bool[] _reconstructedC;
    /// <summary>
    /// One luma intra mode per 4x4 cell, written by StoreMode and read by NeighbourMode for the
    /// most-probable-mode candidates.
    /// </summary>
    readonly int[] _intraModes;
    /// <summary>
    /// Width in 4x4 cells, rounded up so a partial column of samples still gets a cell: width 1922
    /// gives 481.
    /// </summary>
    readonly int _modeStride;
    /// <summary>
    /// Luma QP of the current CU. It is used for dequantisation and copied into the QP grid after
    /// each CU.
    /// </summary>
    int _qpY;
    /// <summary>
    /// QP predictor of the current quantisation group. The CU-QP delta is added to it; without a
    /// delta it becomes the CU's QP.
    /// </summary>
    int _qpYPred;
    /// <summary>QP des vorigen CU in Dekodierreihenfolge — Grundlage des CU-QP-Delta-Uebergangs.</summary>
    int _qpPrev;
    /// <summary>
    /// Cleared at each CTB and at each quantisation-group start. Once set, the remaining TUs of the
    /// group keep _qpY without reading another delta.
    /// </summary>
    bool _cuQpDeltaCoded;
    /// <summary>Farb-Intra-Modus des laufenden CU.</summary>
    int _chromaMode;
    /// <summary>Farbkomponenten; leer bei <c>ChromaFormatIdc == 0</c>, sonst 4:2:0, 4:2:2 oder 4:4:4.</summary>
    readonly bool _hasChroma;
    /// <summary>
    /// With _hasChroma true and neither flag set, the format is 4:2:0.
    /// </summary>
    readonly bool _chroma444, _chroma422;
    /// <summary>Quadtree-Tiefe je 4x4-Luma-Block, fuer den Teilungskontext.</summary>
    readonly int[] _cuDepth;
    /// <summary>
    /// Integer division by the subsampling factors, so an odd luma width loses its last half chroma
    /// column.
    /// </summary>
    readonly int _chromaWidth, _chromaHeight;
    readonly int[] _cb, _cr;
    /// <summary>Je 4x4 Luma eines: TU-Grenze vertikal / horizontal.</summary>
    readonly bool[] _edgeVertical, _edgeHorizontal;
    /// <summary>
    /// _edgeStride equals _modeStride; every 4x4 grid uses the index (y &gt;&gt; 2) * _edgeStride +
    /// (x &gt;&gt; 2). The subsampling factors are 2/2 for 4:2:0, 2/1 for 4:2:2 and 1/1 for 4:4:4.
    /// </summary>
    readonly int _edgeStride, _subW, _subH;
    /// <summary>SAO-Parameter je CTB.</summary>
    SaoInfo[] _saoInfos = [];

    /// <summary>
    /// Only reached through Build. It sizes every per-picture grid from the SPS, then rejects
    /// formats it cannot decode before the chroma planes are allocated.
    /// </summary>
    HevcPictureDecoder(HevcSequenceParameterSet sps, HevcPictureParameterSet pps,
        HevcSliceHeader header, byte[] cabacData)
    {
        _sps = sps;
        _pps = pps;
        _header = header;
        _cabacData = cabacData;
        // The first CABAC decoder starts at byte 0 of the slice data; WPP rows after the first get
        // their own decoder in DecodeAllCtbs.
        _cabac = new HevcCabacDecoder(cabacData);
        // Context initialisation depends on the slice QP, which is why the same constructor is
        // reused as the WPP fallback.
        _ctx = new HevcContextModels(header.SliceQpY);
        _width = sps.PicWidthInLumaSamples;
        _height = sps.PicHeightInLumaSamples;
        _log2CtbSize = sps.Log2CtbSize;
        _ctbSize = 1 << _log2CtbSize;
        _picWidthInCtbs = (_width + _ctbSize - 1) >> _log2CtbSize;
        _picHeightInCtbs = (_height + _ctbSize - 1) >> _log2CtbSize;
        _luma = new int[_width * _height];
        _reconstructed = new bool[_width * _height];
        _modeStride = (_width + 3) / 4;
        _intraModes = new int[_modeStride * ((_height + 3) / 4)];
        _edgeStride = (_width + 3) / 4;
        _edgeVertical = new bool[_edgeStride * ((_height + 3) / 4)];
        _edgeHorizontal = new bool[_edgeVertical.Length];
        _cuDepth = new int[_edgeVertical.Length];
        // The QP grid shares the 4x4 layout with the edge and depth grids, so the deblocking reads
        // it with the same index as IsTransformEdge.
        _qpMap = new int[_edgeVertical.Length];

        // SeparateColourPlane und andere Bittiefen als 8/10 bleiben abgelehnt,
        // denn beide wuerden subtil falsche Bilder liefern, keine Fehlermeldung.
        if (sps.SeparateColourPlane)
        {
            throw new InvalidDataException(
                "HEVC mit getrennten Farbebenen (separate_colour_plane) wird nicht unterstuetzt.");
        }

        // The && binds tighter than ||. The luma depth must be 8 or 10 in every case, and the
        // chroma depth is checked only when chroma exists. Luma 10 and chroma 8 are rejected for
        // 4:2:0, but accepted for monochrome.
        if (sps.BitDepthLuma is not (8 or 10) || sps.ChromaFormatIdc is not 0
            && sps.BitDepthChroma != sps.BitDepthLuma)
        {
            throw new InvalidDataException(
                $"HEVC mit {sps.BitDepthLuma}/{sps.BitDepthChroma} Bit wird nicht unterstuetzt " +
                "(nur 8 oder 10 Bit, Helligkeit und Farbe gleich tief).");
        }

        _bitDepth = sps.BitDepthLuma;
        // The QP range extends below zero by this offset: 0 for 8 bit, 12 for 10 bit.
        _qpBdOffset = 6 * (_bitDepth - 8);

        _hasChroma = sps.ChromaFormatIdc is 1 or 2 or 3;
        _chroma444 = sps.ChromaFormatIdc == 3;
        _chroma422 = sps.ChromaFormatIdc == 2;
        // Index 0 also yields 2 and 1 here, but then _hasChroma is false and no chroma code runs.
        _subW = _chroma444 ? 1 : 2;
        _subH = sps.ChromaFormatIdc == 1 ? 2 : 1;
        _chromaWidth = _hasChroma ? _width / _subW : 0;
        _chromaHeight = _hasChroma ? _height / _subH : 0;
        _cb = _hasChroma ? new int[_chromaWidth * _chromaHeight] : [];
        _cr = _hasChroma ? new int[_chromaWidth * _chromaHeight] : [];
        _reconstructedC = _hasChroma ? new bool[_chromaWidth * _chromaHeight] : [];
        // Both the current QP and the previous-CU QP start at the slice QP; the first CTB predicts
        // from it.
        _qpY = header.SliceQpY;
        _qpPrev = header.SliceQpY;
        // One entry per CTB in raster order, which is the index ctbY * _picWidthInCtbs + ctbX used
        // everywhere.
        _ctbQp = new int[_picWidthInCtbs * _picHeightInCtbs];
        _saoInfos = new SaoInfo[_picWidthInCtbs * _picHeightInCtbs];
    }

    /// <summary>
    /// Dekodiert ein HEVC-I-Frame aus Kopfdaten (SPS, PPS) und dem Slice und liefert
    /// nur die Helligkeit.
    /// </summary>
    public static LumaPlane DecodeLumaPlane(byte[] spsNal, byte[] ppsNal, byte[] sliceNal)
    {
        // The returned plane wraps the decoder's own sample array; the decoder instance is not
        // kept after this method.
        HevcPictureDecoder decoder = Build(spsNal, ppsNal, sliceNal);
        decoder.DecodeAndFilter();
        return new LumaPlane(decoder._luma, decoder._width, decoder._height);
    }

    /// <summary>Dekodiert ein HEVC-I-Frame vollstaendig, einschliesslich Farbkomponenten.</summary>
    public static Picture DecodePicture(byte[] spsNal, byte[] ppsNal, byte[] sliceNal)
    {
        HevcPictureDecoder decoder = Build(spsNal, ppsNal, sliceNal);
        decoder.DecodeAndFilter();
        // Chroma arrays are passed as null for monochrome, which sends ToRgba and ToRgba64 into
        // their grey branches.
        return new Picture(
            decoder._luma,
            decoder._hasChroma ? decoder._cb : null,
            decoder._hasChroma ? decoder._cr : null,
            decoder._width, decoder._height,
            decoder._chromaWidth, decoder._chromaHeight,
            decoder._bitDepth);
    }

    /// <summary>Bequeme Kurzform von <see cref="DecodePicture"/> fuer die Grafikausgabe.</summary>
    public static RgbaImage DecodeRgba(byte[] spsNal, byte[] ppsNal, byte[] sliceNal)
    {
        // The result is 8 bits per channel; 10-bit samples are reduced by Auf8 inside ToRgba.
        return DecodePicture(spsNal, ppsNal, sliceNal).ToRgba();
    }

    static HevcPictureDecoder Build(byte[] spsNal, byte[] ppsNal, byte[] sliceNal)
    {
        ArgumentNullException.ThrowIfNull(spsNal);
        ArgumentNullException.ThrowIfNull(ppsNal);
        ArgumentNullException.ThrowIfNull(sliceNal);

        HevcSequenceParameterSet sps = HevcSequenceParameterSet.Parse(spsNal);
        HevcPictureParameterSet pps = HevcPictureParameterSet.Parse(ppsNal);
        HevcSliceHeader header = HevcSliceHeader.Parse(sliceNal, sps, pps);
        // slice_type 2 = I-Slice
        if (header.SliceType != 2)
        {
            throw new InvalidDataException("Nur I-Slices werden unterstuetzt.");
        }

        var removed = new List<int>();
        // Skips the two-byte NAL unit header. The list receives the positions of the
        // emulation-prevention bytes that were dropped, which the offset correction below compares
        // against raw positions.
        byte[] rbsp = HevcNal.RemoveEmulationPrevention(sliceNal.AsSpan(2), removed);
        // Die Einsprungpunkte zaehlen die Verhuetungs-Bytes mit, die CABAC-Daten nicht: jeder
        // Abschnitt verliert die, die in ihm lagen.
        int raw = header.CabacDataByteOffset;
        // Maps the start of the slice data back to raw coordinates by adding one for each dropped
        // byte at or before it. Slice data at 20 with dropped bytes at 5 and 30 gives raw 21. This
        // relies on the positions arriving in ascending order.
        foreach (int p in removed)
            raw += p <= raw ? 1 : 0;
        var offsets = new int[header.EntryPointOffsets.Count];
        // For each entry point, the dropped bytes inside its raw span [raw, raw + offset) are
        // subtracted, then raw advances by the raw length. Starting at raw 21 with offsets 100 and
        // 100 and dropped bytes at 50 and 130, both become 99 and raw ends at 221.
        for (int k = 0; k < offsets.Length; k++, raw += header.EntryPointOffsets[k - 1])
            offsets[k] = header.EntryPointOffsets[k] - removed.Count(p => p >= raw && p < raw + header.EntryPointOffsets[k]);
        // Replaces only the offsets; everything else in the parsed header is kept.
        header = header with { EntryPointOffsets = offsets };
        // Cuts the cleaned payload at the slice-data start, so the corrected offsets are relative
        // to byte 0 of _cabacData.
        return new HevcPictureDecoder(sps, pps, header, rbsp[header.CabacDataByteOffset..]);
    }

    /// <summary>
    /// Reconstruction must finish completely before filtering, because both filters read
    /// neighbouring CTBs. SAO runs after deblocking, and still runs when deblocking is disabled.
    /// </summary>
    void DecodeAndFilter()
    {
        DecodeAllCtbs();
        // pps_deblocking_filter_disabled_flag schaltet das Deblocking ab.
        if (!_pps.DeblockingDisabled)
        {
            ApplyDeblocking();
            if (_hasChroma)
            {
                ApplyChromaDeblocking();
            }
        }

        ApplySao();
        if (_hasChroma)
        {
            ApplyChromaSao();
        }
    }

    void DecodeAllCtbs()
    {
        // CABAC-Starts je CTB-Zeile bei WPP; Zeile 0 beginnt an der Slice-Nutzlast.
        bool wpp = _pps.EntropyCodingSyncEnabled && _header.EntryPointOffsets.Count > 0;
        // Stays empty without WPP, and is then never indexed.
        int[] rowStarts = Array.Empty<int>();
        if (wpp)
        {
            rowStarts = new int[_picHeightInCtbs];
            // Row starts are prefix sums of the corrected offsets: offsets 300 and 280 give row
            // starts 0, 300 and 580. Rows beyond the offset count repeat the last start.
            for (int row = 1; row < _picHeightInCtbs; row++)
            {
                rowStarts[row] = rowStarts[row - 1]
                    + (row - 1 < _header.EntryPointOffsets.Count
                        ? _header.EntryPointOffsets[row - 1] : 0);
            }
        }

        // Die zweite CTB-Spalte: Startpunkt fuer die naechste Zeile.
        int syncX = Math.Min(1, _picWidthInCtbs - 1);
        // Rows are processed strictly top to bottom. The context clone for a row is only taken
        // while decoding the row above it.
        for (int ctbY = 0; ctbY < _picHeightInCtbs; ctbY++)
        {
            // WPP: jede Zeile beginnt an ihrem eigenen Startpunkt mit den CABAC-Staenden
            // der Zeile darueber, genommen nach dem zweiten CTB (oder dem letzten der Zeile,
            // wenn das Bild schmaler ist).
            if (wpp && ctbY > 0)
            {
                // The clamp keeps the range slice inside the buffer if an offset points past its
                // end.
                int start = Math.Clamp(rowStarts[ctbY], 0, _cabacData.Length);
                _cabac = new HevcCabacDecoder(_cabacData[start..]);
                // The row inherits the context state saved after the sync CTB of the row above; a
                // fresh initialisation from the slice QP is used if nothing was saved.
                _ctx = _wppSyncContext?.Clone() ?? new HevcContextModels(_header.SliceQpY);
                // The QP history also restarts at the slice QP on each WPP row.
                _qpPrev = _header.SliceQpY;
            }

            for (int ctbX = 0; ctbX < _picWidthInCtbs; ctbX++)
            {
                // sao() steht nur im Strom, wenn der Slice SAO fuer Luma oder Farbe einschaltet.
                if (_header.SaoLuma || _header.SaoChroma)
                {
                    // SAO syntax precedes the coding quadtree of the same CTB, so it must be read
                    // first.
                    DecodeSao(ctbX, ctbY);
                }
                _cuQpDeltaCoded = false;
                int ctbIndex = ctbY * _picWidthInCtbs + ctbX;
                // The previous CU's QP seeds the prediction. DecodeCodingQuadtree overwrites it at
                // each quantisation-group start when CU-QP deltas are on.
                _qpYPred = _qpPrev;
                _qpY = _qpYPred;
                DecodeCodingQuadtree(ctbX << _log2CtbSize, ctbY << _log2CtbSize, _log2CtbSize, 0);
                // The last CU's QP carries over to the next CTB in decoding order; _ctbQp keeps it
                // per CTB.
                _qpPrev = _qpY;
                _ctbQp[ctbIndex] = _qpY;

                // Der zweite CTB einer Zeile liefert die CABAC-Staende fuer den Zeilenanfang
                // darunter — genau die gerade aktiven.
                if (wpp && ctbX == syncX)
                {
                    // The snapshot is taken after the whole sync CTB has been decoded, so the next
                    // row starts from exactly those states. For a picture one CTB wide, syncX is 0
                    // and the only CTB is used.
                    _wppSyncContext = _ctx.Clone();
                }

                // Hinter dem CTB steht ein Endebit; die Zeile darunter liegt bei WPP
                // an ihrem eigenen Startpunkt, der nachste CTB dieser Zeile an der
                // Fortsetzung des laufenden Bitstroms.
                if (_cabac.DecodeTerminate() == 1)
                {
                    // An end-of-slice bin stops the whole picture decode, including any rows not
                    // yet reached.
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Reads the SAO parameters of one CTB. A left merge, read only when a left CTB exists, copies
    /// that CTB's entry. Otherwise an up merge, read only when a CTB above exists, copies the entry
    /// above. Both flags use the same context.
    /// </summary>
    void DecodeSao(int ctbX, int ctbY)
    {
        int ctbIdx = ctbY * _picWidthInCtbs + ctbX;
        if (ctbX > 0 && _cabac.DecodeDecision(ref _ctx.SaoMergeFlag[0]) == 1)
        {
            // The struct copy shares the offset arrays with the source CTB; later code only reads
            // them.
            _saoInfos[ctbIdx] = _saoInfos[ctbIdx - 1];
            return;
        }

        if (ctbY > 0 && _cabac.DecodeDecision(ref _ctx.SaoMergeFlag[0]) == 1)
        {
            _saoInfos[ctbIdx] = _saoInfos[ctbIdx - _picWidthInCtbs];
            return;
        }

        // Ohne Merge: Typ, Offsets und Band bzw. Klasse je eingeschalteter Komponente;
        // Cr uebernimmt Typ und Klasse von Cb.
        var info = default(SaoInfo);
        // Three components with chroma, otherwise luma only.
        int chromaComponents = _sps.ChromaFormatIdc != 0 ? 3 : 1;
        int lastChromaType = 0;
        int lastChromaEoClass = 0;
        for (int comp = 0; comp < chromaComponents; comp++)
        {
            if (comp == 0 && !_header.SaoLuma)
            {
                continue;
            }
            if (comp > 0 && !_header.SaoChroma)
            {
                continue;
            }

            int type;
            // Luma and Cb each read their own type; Cr takes the Cb type without reading.
            if (comp == 0)
            {
                type = ReadSaoTypeIdx();
            }
            else if (comp == 1)
            {
                type = ReadSaoTypeIdx();
                lastChromaType = type;
            }
            else
            {
                type = lastChromaType;
            }
            // Type 0 leaves the component's fields at their defaults, which the filters treat as
            // off.
            if (type == 0)
            {
                continue;
            }

            // cMax = (1 << min(bitDepth, 10) - 5) - 1
            int cMax = (1 << Math.Min(_sps.BitDepthLuma, 10) - 5) - 1;
            // cMax is 7 for 8 bit and 31 for 10 bit: (1 << (8 - 5)) - 1 and (1 << (10 - 5)) - 1,
            // since subtraction binds tighter than the shift.
            var offsets = new int[4];
            for (int index = 0; index < 4; index++)
            {
                // All four magnitudes come first, as unsigned values; signs follow only for band
                // offset.
                offsets[index] = ReadTruncatedRiceBypass(cMax);
            }

            if (type == 1)
            {
                var values = new int[4];
                for (int index = 0; index < 4; index++)
                {
                    int value = offsets[index];
                    // A sign bit is present only for non-zero magnitudes: magnitudes 3, 0, 2, 0
                    // read just two sign bits.
                    if (value != 0 && _cabac.DecodeBypass() == 1)
                    {
                        value = -value;
                    }
                    values[index] = value;
                }
                int bandPos = 0;
                // Five bypass bits, most significant first, give a band position from 0 to 31.
                for (int index = 0; index < 5; index++)
                {
                    bandPos = (bandPos << 1) | _cabac.DecodeBypass();
                }
                if (comp == 0)
                {
                    info.LumaType = 1;
                    info.LumaBandPos = bandPos;
                    info.LumaBandOffsets = values;
                }
                else if (comp == 1)
                {
                    // The chroma type is recorded only from Cb. Cr fills only its own offsets and
                    // band position.
                    info.ChromaType = 1;
                    info.CbBandPos = bandPos;
                    info.CbBandOffsets = values;
                }
                else
                {
                    info.CrBandPos = bandPos;
                    info.CrBandOffsets = values;
                }
            }
            else
            {
                // Der Klassenwert wird einmal fuer beide Chromakomponenten gelesen.
                int eoClass = comp == 2
                    ? lastChromaEoClass
                    : ((_cabac.DecodeBypass() << 1) | _cabac.DecodeBypass());
                // Cb stores its edge class so Cr can reuse it without reading bits.
                if (comp == 1)
                {
                    lastChromaEoClass = eoClass;
                }
                // Five entries with zero in the middle: the first two magnitudes stay positive and
                // the last two are negated. Magnitudes 3, 1, 2, 4 become 3, 1, 0, -2, -4.
                int[] edgeOffsets = { offsets[0], offsets[1], 0, -offsets[2], -offsets[3] };
                if (comp == 0)
                {
                    info.LumaType = 2;
                    info.LumaEoClass = eoClass;
                    info.LumaEdgeOffsets = edgeOffsets;
                }
                else if (comp == 1)
                {
                    info.ChromaType = 2;
                    info.ChromaEoClass = eoClass;
                    info.CbEdgeOffsets = edgeOffsets;
                }
                else
                {
                    info.CrEdgeOffsets = edgeOffsets;
                }
            }
        }

        // Components not enabled in the slice keep type 0 from the default struct.
        _saoInfos[ctbIdx] = info;
    }

    /// <summary>
    /// One context-coded bin decides whether SAO is off. If it is on, one bypass bit picks band (1)
    /// or edge (2).
    /// </summary>
    int ReadSaoTypeIdx()
    {
        if (_cabac.DecodeDecision(ref _ctx.SaoTypeIdx[0]) == 0)
        {
            return 0;
        }
        return _cabac.DecodeBypass() == 0 ? 1 : 2;
    }

    /// <summary>
    /// Counts leading one bits up to cMax. With cMax 7, bits 1, 1, 0 give 2, while seven ones give
    /// 7 and no closing zero is read.
    /// </summary>
    int ReadTruncatedRiceBypass(int cMax)
    {
        int value = 0;
        while (value < cMax && _cabac.DecodeBypass() == 1)
        {
            value++;
        }
        return value;
    }

    /// <summary>
    /// Recursive z-order walk of the coding tree. A quantisation group starts at each node at least
    /// as large as the group size: CTB size 64 with DiffCuQpDeltaDepth 1 starts groups at 32x32 and
    /// larger nodes.
    /// </summary>
    void DecodeCodingQuadtree(int x0, int y0, int log2CbSize, int cqtDepth)
    {
        // Beginn einer Quantisierungsgruppe: neuer QP-Vorhersager, CU-QP-Delta noch offen.
        if (_pps.CuQpDeltaEnabled && log2CbSize >= _log2CtbSize - _pps.DiffCuQpDeltaDepth)
        {
            _cuQpDeltaCoded = false;
            _qpYPred = PredictQp(x0, y0);
        }

        bool split = false;
        int minCb = _sps.Log2MinCbSize;
        // split_cu_flag is read only when the block lies fully inside the picture and is larger
        // than the minimum CB size.
        if (log2CbSize > minCb && x0 + (1 << log2CbSize) <= _width && y0 + (1 << log2CbSize) <= _height)
        {
            // The context depends on how deep the left and upper neighbours were split, so
            // StoreDepth must run for every CU.
            int ctx = SplitCuContext(x0, y0, cqtDepth);
            split = _cabac.DecodeDecision(ref _ctx.SplitCuFlag[ctx]) == 1;
        }
        else if (log2CbSize > minCb)
        {
            // A block crossing the right or bottom border and larger than the minimum size is
            // always split, with no bin read.
            split = true; // ueber den Rahmen hinaus: erzwungene Teilung
        }

        if (split)
        {
            // Quadrants whose origin lies outside the picture are skipped. For height 1080 and a
            // 64 CTB at y 1024, the block is forced to split; the lower halves start at 1056 and
            // are still decoded, because 1056 < 1080.
            int half = 1 << (log2CbSize - 1);
            DecodeCodingQuadtree(x0, y0, log2CbSize - 1, cqtDepth + 1);
            if (x0 + half < _width)
            {
                DecodeCodingQuadtree(x0 + half, y0, log2CbSize - 1, cqtDepth + 1);
            }
            if (y0 + half < _height)
            {
                DecodeCodingQuadtree(x0, y0 + half, log2CbSize - 1, cqtDepth + 1);
            }
            if (x0 + half < _width && y0 + half < _height)
            {
                DecodeCodingQuadtree(x0 + half, y0 + half, log2CbSize - 1, cqtDepth + 1);
            }
        }
        else
        {
            // Bis zum ersten CU-QP-Delta der Gruppe gilt der vorhergesagte QP.
            if (_pps.CuQpDeltaEnabled && !_cuQpDeltaCoded)
            {
                // Until a delta has been read in this group, each CU uses the group's predicted
                // QP.
                _qpY = _qpYPred;
            }
            DecodeCodingUnit(x0, y0, log2CbSize, cqtDepth);
            // Stored after the CU, so the QP grid receives the value after any delta read inside
            // that CU.
            StoreQp(x0, y0, log2CbSize);
        }
    }

    /// <summary>Kontext fuer split_cu_flag aus der Tiefe des linken und oberen Nachbarn.</summary>
    int SplitCuContext(int x0, int y0, int cqtDepth)
    {
        // Returns 0, 1 or 2: one for each of the left and upper neighbours that exist in the
        // picture and were split deeper than the current depth.
        int condL = 0;
        if (x0 > 0 && DepthAt(x0 - 1, y0) > cqtDepth)
        {
            condL = 1;
        }
        int condA = 0;
        if (y0 > 0 && DepthAt(x0, y0 - 1) > cqtDepth)
        {
            condA = 1;
        }
        return condL + condA;
    }

    int DepthAt(int x, int y)
    {
        // Cells not yet written read 0, so undecoded positions count as depth 0.
        return _cuDepth[(y >> 2) * _edgeStride + (x >> 2)];
    }

    /// <summary>
    /// Fills every 4x4 cell the CU covers, clipped to the picture.
    /// </summary>
    void StoreDepth(int x0, int y0, int log2CbSize, int depth)
    {
        int size = 1 << log2CbSize;
        for (int y = y0; y < y0 + size && y < _height; y += 4)
        {
            for (int x = x0; x < x0 + size && x < _width; x += 4)
            {
                _cuDepth[(y >> 2) * _edgeStride + (x >> 2)] = depth;
            }
        }
    }

    /// <summary>
    /// Reads the CU syntax in stream order: transquant bypass, part mode, luma mode, chroma mode,
    /// then the transform tree. The depth is stored first so later CUs see it.
    /// </summary>
    void DecodeCodingUnit(int x0, int y0, int log2CbSize, int cqtDepth)
    {
        StoreDepth(x0, y0, log2CbSize, cqtDepth);
        // The bypass flag is read only when the PPS enables it, and it stays set for all TUs of
        // this CU.
        _cuTransquantBypass = _pps.TransquantBypassEnabled
            && _cabac.DecodeDecision(ref _ctx.CuTransquantBypassFlag[0]) == 1;
        if (_cuTransquantBypass)
        {
            MarkBypass(x0, y0, log2CbSize);
        }
        // part_mode is coded only at the minimum CB size; a 0 bin selects the NxN split handled by
        // DecodeCodingUnitNxN.
        if (log2CbSize == _sps.Log2MinCbSize
            && _cabac.DecodeDecision(ref _ctx.PartMode[0]) == 0)
        {
            DecodeCodingUnitNxN(x0, y0, log2CbSize);
            return;
        }

        bool prevIntraLumaPredFlag = _cabac.DecodeDecision(ref _ctx.PrevIntraLumaPredFlag[0]) == 1;
        int mpmIdx = 0;
        int remIdx = 0;
        if (prevIntraLumaPredFlag)
        {
            // mpm_idx is truncated unary in bypass bits: 0 gives 0, 10 gives 1, 11 gives 2.
            if (_cabac.DecodeBypass() == 1)
            {
                mpmIdx = _cabac.DecodeBypass() == 1 ? 2 : 1;
            }
        }
        else
        {
            // Without an MPM hit, the remaining mode is a 5-bit bypass value from 0 to 31.
            for (int i = 0; i < 5; i++)
            {
                remIdx = (remIdx << 1) | _cabac.DecodeBypass();
            }
        }

        // Left and upper candidates come from the 4x4 mode grid; NeighbourMode substitutes DC
        // where a neighbour is unusable.
        int candA = NeighbourMode(x0 - 1, y0, x0, y0);
        int candB = NeighbourMode(x0, y0 - 1, x0, y0);
        int lumaMode = HevcIntraMode.DeriveLuma(candA, candB, prevIntraLumaPredFlag, mpmIdx, remIdx);
        // Stored before the transform tree so that later CUs can use it as a neighbour candidate.
        StoreMode(x0, y0, log2CbSize, lumaMode);

        // Without chroma the value mirrors luma; it then only feeds code paths that never run.
        _chromaMode = _hasChroma ? DecodeIntraChromaMode(lumaMode) : lumaMode;
        if (_chroma422)
        {
            // 4:2:2 chroma blocks are taller than wide, so the derived mode is remapped before
            // prediction.
            _chromaMode = HevcIntraMode.MapChroma422(_chromaMode);
        }
        // The transform tree starts at the CU origin, which is also its base, at depth 0 and block
        // index 0, with both parent chroma CBFs set to 1.
        DecodeTransformTree(x0, y0, x0, y0, log2CbSize, 0, 0, lumaMode, 1, 1);
    }

    /// <summary>
    /// A 0 bin inherits the luma mode. Otherwise two bypass bits pick planar, vertical, horizontal
    /// or DC, and a pick equal to the luma mode becomes 34: luma 26 with bits 01 gives 34.
    /// </summary>
    int DecodeIntraChromaMode(int lumaMode)
    {
        if (_cabac.DecodeDecision(ref _ctx.IntraChromaPredMode[0]) == 0)
        {
            return lumaMode;
        }
        int bypass = (_cabac.DecodeBypass() << 1) | _cabac.DecodeBypass();
        int[] modes = { 0, 26, 10, 1 };
        int chroma = modes[bypass];
        return chroma == lumaMode ? 34 : chroma;
    }

    /// <summary>CBF-Bits als Bitfeld: Bit 0 erste Farbkomponente, Bit 1 zweite.</summary>
    int ReadCbfChroma(int trafoDepth, bool second)
    {
        // Both bins share the context selected by trafoDepth; the second bin is read only when
        // second is true.
        int cbf = _cabac.DecodeDecision(ref _ctx.CbfChroma[trafoDepth]);
        if (second)
        {
            cbf |= _cabac.DecodeDecision(ref _ctx.CbfChroma[trafoDepth]) << 1;
        }
        return cbf;
    }

    /// <summary>
    /// Reads the QP delta, then luma residuals before reconstruction, then the chroma pair. Chroma
    /// is placed according to the format and, for 4x4 luma TUs outside 4:4:4, after the fourth
    /// sibling.
    /// </summary>
    void DecodeTransformUnit(int x0, int y0, int xBase, int yBase, int log2TrafoSize, int trafoDepth,
        int blkIdx, int lumaMode, bool cbfLuma, int cbfCb, int cbfCr)
    {
        // Der CU-QP-Delta kommt unmittelbar vor der ersten Koeffizientenaussage
        // der Quantisierungsgruppe.
        if ((cbfLuma || cbfCb != 0 || cbfCr != 0) && _pps.CuQpDeltaEnabled && !_cuQpDeltaCoded)
        {
            int absDelta = HevcResidualCoding.DecodeCuQpDeltaAbs(_cabac, _ctx);
            // Wraps the predicted QP plus the delta into the range -_qpBdOffset to 51. At 8 bit,
            // 30 + 5 gives (30 + 5 + 52) % 52 = 35. At 10 bit, (30 + 5 + 52 + 24) % 64 - 12 = 35.
            _qpY = (_qpYPred + absDelta + 52 + 2 * _qpBdOffset) % (52 + _qpBdOffset) - _qpBdOffset;
            _cuQpDeltaCoded = true;
        }

        // Luma-Koeffizienten kommen vor denen der Farbkomponenten.
        if (cbfLuma)
        {
            int scanIdx = HevcResidualCoding.ScanIndex(log2TrafoSize, lumaMode, 0, false);
            // Sign hiding and transform skip are both turned off for transquant-bypass CUs.
            int[] coeffs = HevcResidualCoding.DecodeResidual(_cabac, _ctx, log2TrafoSize, 0, scanIdx,
                _pps.SignDataHidingEnabled && !_cuTransquantBypass, _pps.TransformSkipEnabled && !_cuTransquantBypass, out bool tsLuma);
            ReconstructLumaBlock(x0, y0, 1 << log2TrafoSize, lumaMode, coeffs, tsLuma);
        }
        else
        {
            // Without a luma CBF, the block is still predicted, written, marked reconstructed and
            // edge-marked.
            ReconstructLumaBlock(x0, y0, 1 << log2TrafoSize, lumaMode, null);
        }

        if (!_hasChroma)
        {
            return;
        }

        if (_chroma444)
        {
            // 4:4:4 hat keine verkleinerten 4x4-Farb-TUs: log2CbSize == 2 bleibt 4x4.
            ReconstructChromaPair(x0, y0, 1 << log2TrafoSize, log2TrafoSize, cbfCb, cbfCr);
        }
        else if (log2TrafoSize > 2)
        {
            // For 4:2:0 and 4:2:2, the chroma TU is half the luma width. A 16x16 luma TU at (16,
            // 8) gives an 8x8 chroma TU at (8, 4) in 4:2:0, or at (8, 8) in 4:2:2.
            int log2C = log2TrafoSize - 1;
            ReconstructChromaPair(x0 / _subW, y0 / _subH, 1 << log2C, log2C, cbfCb, cbfCr);
        }
        else if (blkIdx == 3)
        {
            // Verkleinerte 4x4-Farb-TUs liegen nach dem vierten Luma-TU.
            ReconstructChromaPair(xBase / _subW, yBase / _subH, 4, 2, cbfCb, cbfCr);
        }
    }

    /// <summary>
    /// Farbkomponenten eines TU; bei 4:2:2 zwei uebereinanderliegende Bloecke je Komponente.
    /// </summary>
    void ReconstructChromaPair(int cx0, int cy0, int cs, int log2C, int cbfCb, int cbfCr)
    {
        // All Cb residuals are parsed before any Cr residual, matching stream order.
        // Reconstruction then runs Cb top to bottom before Cr, so a lower 4:2:2 block predicts
        // from the finished upper one.
        int chromaBlocks = _chroma422 ? 2 : 1;
        int scan = HevcResidualCoding.ScanIndex(log2C, _chromaMode, 1, _chroma444);
        var cbCoeffs = new int[chromaBlocks][];
        var crCoeffs = new int[chromaBlocks][];
        var tsCb = new bool[chromaBlocks];
        var tsCr = new bool[chromaBlocks];

        for (int block = 0; block < chromaBlocks; block++)
        {
            // Bit b of each CBF field belongs to block b, with the upper block at bit 0.
            if (((cbfCb >> block) & 1) != 0)
            {
                cbCoeffs[block] = HevcResidualCoding.DecodeResidual(_cabac, _ctx, log2C, 1, scan,
                    _pps.SignDataHidingEnabled && !_cuTransquantBypass, _pps.TransformSkipEnabled && !_cuTransquantBypass, out tsCb[block]);
            }
        }
        for (int block = 0; block < chromaBlocks; block++)
        {
            if (((cbfCr >> block) & 1) != 0)
            {
                crCoeffs[block] = HevcResidualCoding.DecodeResidual(_cabac, _ctx, log2C, 2, scan,
                    _pps.SignDataHidingEnabled && !_cuTransquantBypass, _pps.TransformSkipEnabled && !_cuTransquantBypass, out tsCr[block]);
            }
        }

        // Both components derive their QP from the same luma QP, each with its own PPS offset.
        int qpCb = ChromaQp(_qpY, _pps.CbQpOffset, _sps.ChromaFormatIdc);
        int qpCr = ChromaQp(_qpY, _pps.CrQpOffset, _sps.ChromaFormatIdc);
        for (int block = 0; block < chromaBlocks; block++)
        {
            int yc = cy0 + block * cs;
            ReconstructChromaBlock(_cb, cx0, yc, cs, qpCb, cbCoeffs[block], tsCb[block]);
            // Marking right after each Cb block makes its samples available as references for the
            // next block.
            MarkChromaReconstructed(cx0, yc, cs);
        }
        for (int block = 0; block < chromaBlocks; block++)
        {
            int yc = cy0 + block * cs;
            ReconstructChromaBlock(_cr, cx0, yc, cs, qpCr, crCoeffs[block], tsCr[block]);
        }
    }

    /// <summary>
    /// Marks the block's chroma samples as reconstructed, clipped to the chroma plane.
    /// </summary>
    void MarkChromaReconstructed(int cx0, int cy0, int cs)
    {
        for (int y = 0; y < cs; y++)
        {
            int yc = cy0 + y;
            if (yc >= _chromaHeight)
            {
                break;
            }
            for (int x = 0; x < cs; x++)
            {
                int xc = cx0 + x;
                if (xc >= _chromaWidth)
                {
                    break;
                }
                _reconstructedC[yc * _chromaWidth + xc] = true;
            }
        }
    }

    /// <summary>
    /// Predicts one chroma block, adds the residual when one is present, and writes it back clipped
    /// to the plane. With bypass, the coefficients are added unchanged; otherwise they go through
    /// inverse transform at qp plus the bit-depth offset.
    /// </summary>
    void ReconstructChromaBlock(int[] plane, int cx0, int cy0, int cs, int qp, int[]? coeffs, bool transformSkip = false)
    {
        // Referenzglaettung gilt fuer die Farbe nur bei 4:4:4.
        bool filterFlag = _chroma444 && ReferenceFilterFlag(_chromaMode, cs);
        // Availability comes from the chroma flags; reference smoothing is enabled only in 4:4:4.
        HevcReferenceSamples.References refs = HevcReferenceSamples.Build(plane, _chromaWidth, _chromaHeight,
            cx0, cy0, cs, IsReconstructedC, filterFlag, _bitDepth);

        int[] pred = coeffs == null
            ? HevcIntraPrediction.Predict(_chromaMode, cs, refs.Top, refs.Left, refs.Corner, 1, _bitDepth)
            : _cuTransquantBypass
            ? HevcReconstruction.AddResidual(
                HevcIntraPrediction.Predict(_chromaMode, cs, refs.Top, refs.Left, refs.Corner, 1, _bitDepth), coeffs, _bitDepth)
            : HevcIntraReconstruction.ReconstructIntraBlock(_chromaMode, cs, refs.Top, refs.Left, refs.Corner,
                coeffs, qp + _qpBdOffset, false, 1, _bitDepth, transformSkip);

        for (int y = 0; y < cs; y++)
        {
            int yc = cy0 + y;
            if (yc >= _chromaHeight)
            {
                break;
            }
            for (int x = 0; x < cs; x++)
            {
                int xc = cx0 + x;
                if (xc >= _chromaWidth)
                {
                    break;
                }
                plane[yc * _chromaWidth + xc] = pred[y * cs + x];
            }
        }
    }

    bool IsReconstructedC(int x, int y)
    {
        return _reconstructedC[y * _chromaWidth + x];
    }

    /// <summary>
    /// Chroma-QP aus Luma-QP und PPS-Offset; bei 4:2:0 ueber die Tabelle.
    /// </summary>
    static int ChromaQp(int qpY, int qpOffset, int chromaFormatIdc)
    {
        // qPi is clamped to 0..57. In 4:2:0 it maps to itself below 30, through the table from 30
        // to 43, and to qPi - 6 above: 35 gives 33, 45 gives 39, 57 gives 51. Other formats cap it
        // at 51.
        int qpi = Math.Clamp(qpY + qpOffset, 0, 57);
        if (chromaFormatIdc != 1)
        {
            return Math.Min(qpi, 51);
        }
        if (qpi < 30)
        {
            return qpi;
        }
        return qpi <= 43 ? ChromaQpTable420[qpi - 30] : qpi - 6;
    }

    /// <summary>
    /// Edges are marked before prediction, so every luma TU, coded or not, contributes to the
    /// deblocking grid.
    /// </summary>
    void ReconstructLumaBlock(int x0, int y0, int size, int mode, int[]? coeffs, bool transformSkip = false)
    {
        MarkTransformEdges(x0, y0, size);
        // Strong intra smoothing applies only to luma, and only when the SPS enables it.
        bool filterFlag = ReferenceFilterFlag(mode, size);
        HevcReferenceSamples.References refs = HevcReferenceSamples.Build(_luma, _width, _height,
            x0, y0, size, IsReconstructed, filterFlag, _bitDepth, _sps.StrongIntraSmoothingEnabled);

        int[] pred;
        if (coeffs == null)
        {
            pred = HevcIntraPrediction.Predict(mode, size, refs.Top, refs.Left, refs.Corner, 0, _bitDepth);
        }
        else if (_cuTransquantBypass)
        {
            // cu_transquant_bypass: die Koeffizienten sind das Residuum.
            pred = HevcReconstruction.AddResidual(
                HevcIntraPrediction.Predict(mode, size, refs.Top, refs.Left, refs.Corner, 0, _bitDepth), coeffs, _bitDepth);
        }
        else
        {
            // 4x4 luma intra blocks use the DST; all other sizes use the DCT path.
            bool useDst = size == 4;
            pred = HevcIntraReconstruction.ReconstructIntraBlock(mode, size, refs.Top, refs.Left, refs.Corner,
                coeffs, _qpY + _qpBdOffset, useDst, 0, _bitDepth, transformSkip);
        }

        for (int y = 0; y < size; y++)
        {
            int yc = y0 + y;
            if (yc >= _height)
            {
                break;
            }
            for (int x = 0; x < size; x++)
            {
                int xc = x0 + x;
                if (xc >= _width)
                {
                    break;
                }
                _luma[yc * _width + xc] = pred[y * size + x];
                // The flag is set together with the sample, so later blocks can treat this area as
                // available reference samples.
                _reconstructed[yc * _width + xc] = true;
            }
        }
    }

    bool IsReconstructed(int x, int y)
    {
        return _reconstructed[y * _width + x];
    }

    /// <summary>
    /// Marks the left cell column as vertical edges and the top cell row as horizontal edges, at
    /// least one cell each. A 16x16 block marks four cells in each direction. Its right and bottom
    /// borders get marked by the blocks that follow.
    /// </summary>
    void MarkTransformEdges(int x0, int y0, int size)
    {
        int cellX = x0 >> 2;
        int cellY = y0 >> 2;
        int cells = Math.Max(1, size >> 2);
        for (int i = 0; i < cells; i++)
        {
            // The row count of the grid is the array length divided by the stride; cells outside
            // the grid are skipped.
            if (cellY + i < _edgeVertical.Length / _edgeStride && cellX < _edgeStride)
            {
                _edgeVertical[(cellY + i) * _edgeStride + cellX] = true;
            }
            if (cellX + i < _edgeStride && cellY < _edgeHorizontal.Length / _edgeStride)
            {
                _edgeHorizontal[cellY * _edgeStride + cellX + i] = true;
            }
        }
    }

    bool IsTransformEdge(bool vertical, int x, int y)
    {
        int idx = (y >> 2) * _edgeStride + (x >> 2);
        // The unsigned comparison rejects negative indices as well as those past the end.
        return (uint)idx < (uint)_edgeVertical.Length && (vertical ? _edgeVertical[idx] : _edgeHorizontal[idx]);
    }

    /// <summary>
    /// DC and 4x4 blocks never filter. Otherwise the mode's distance from horizontal (10) or
    /// vertical (26) must exceed 7, 1 or 0 for sizes 8, 16 and 32: mode 2 at size 8 gives 8 and
    /// filters, mode 10 at size 32 gives 0 and does not. The largest distance is 10, so other sizes
    /// never filter.
    /// </summary>
    static bool ReferenceFilterFlag(int mode, int size)
    {
        if (mode == 1 || size == 4)
        {
            return false;
        }
        int distVerHor = Math.Min(Math.Abs(mode - 26), Math.Abs(mode - 10));
        int threshold = size switch { 8 => 7, 16 => 1, 32 => 0, _ => 10 };
        return distVerHor > threshold;
    }

    int NeighbourMode(int nx, int ny, int cux, int cuy)
    {
        // Out-of-picture or not-yet-reconstructed neighbours count as DC.
        if (nx < 0 || ny < 0 || nx >= _width || ny >= _height || !_reconstructed[ny * _width + nx])
        {
            return 1; // DC
        }
        // Kandidat aus der CTB-Zeile darueber → DC.
        if (ny < (cuy & ~(_ctbSize - 1)))
        {
            return 1; // DC
        }
        return _intraModes[(ny / 4) * _modeStride + nx / 4];
    }

    /// <summary>
    /// Fills the mode into every 4x4 cell the CU covers, clipped to the picture.
    /// </summary>
    void StoreMode(int x0, int y0, int log2CbSize, int mode)
    {
        int size = 1 << log2CbSize;
        for (int y = y0; y < y0 + size && y < _height; y += 4)
        {
            for (int x = x0; x < x0 + size && x < _width; x += 4)
            {
                _intraModes[(y / 4) * _modeStride + x / 4] = mode;
            }
        }
    }

    int QpAt(int x, int y)
    {
        // Returns the QP stored for the 4x4 cell containing the sample.
        return _qpMap[(y >> 2) * _edgeStride + (x >> 2)];
    }

    void ApplyDeblocking()
    {
        // All vertical edges are filtered before any horizontal one, so the horizontal pass works
        // on already-filtered columns.
        FilterEdges(vertical: true);
        FilterEdges(vertical: false);
    }

    void FilterEdges(bool vertical)
    {
        // Edges are tried every 8 samples, starting at 8, so the picture border at 0 is never
        // filtered. Each edge is handled in segments of 4 samples along it, and only where the 4x4
        // grid marks a TU edge.
        int imageLength = vertical ? _width : _height;
        int imageThickness = vertical ? _height : _width;
        // Kanten bei 8,16,...; HEVC-Bilder sind stets Vielfache von 8 Luma-Samples.
        for (int edgePos = 8; edgePos + 3 < imageLength; edgePos += 8)
        {
            for (int seg = 0; seg + 3 < imageThickness; seg += 4)
            {
                if (!(vertical ? IsTransformEdge(true, edgePos, seg) : IsTransformEdge(false, seg, edgePos)))
                {
                    continue;
                }
                FilterSegment(vertical, edgePos, seg);
            }
        }
    }

    void FilterSegment(bool vertical, int edgePos, int seg)
    {
        // Indexierung relativ zur Kante; offset 0 liegt rechts/unter der Kante (Q).
        int Index(int offset, int along)
        {
            // For vertical edges, the offset moves horizontally within the row; for horizontal
            // edges, it moves across rows within the column.
            return vertical ? along * _width + edgePos + offset : (edgePos + offset) * _width + along;
        }

        int[] Line(int along)
        {
            var line = new int[8];
            for (int i = 0; i < 8; i++)
            {
                // Indices 0..3 hold p3..p0 on the P side and 4..7 hold q0..q3, so index 4 is the
                // first sample past the edge.
                line[i] = _luma[Index(i - 4, along)];
            }
            return line;
        }

        // Second differences across p2, p1, p0 and across q2, q1, q0 measure activity on each
        // side.
        static int SecondDiffP(int[] y) => Math.Abs(y[1] - 2 * y[2] + y[3]);
        static int SecondDiffQ(int[] ac) => Math.Abs(ac[6] - 2 * ac[5] + ac[4]);

        int qP = vertical ? QpAt(edgePos - 1, seg) : QpAt(seg, edgePos - 1);
        int qQ = vertical ? QpAt(edgePos, seg) : QpAt(seg, edgePos);
        // The rounded mean of both sides' QP: 30 and 33 give 32.
        int qpC = (qP + qQ + 1) >> 1;
        // Beta- und tC-Tabelle bei 8-Bit; mit 2^(bitDepth-8) skaliert (10.4.4).
        int beta = HevcDeblock.Beta(qpC) << (_bitDepth - 8);
        // A zero beta means no filtering at this QP.
        if (beta == 0)
        {
            return;
        }
        // tC is looked up at qpC + 2 and scaled for higher bit depth, giving four times the value
        // at 10 bit.
        int tc = HevcDeblock.Tc(qpC + 2) << (_bitDepth - 8);

        int[] lineP = Line(seg);
        int[] lineQ = Line(seg + 3);
        int dp0 = SecondDiffP(lineP), dp3 = SecondDiffP(lineQ);
        int dq0 = SecondDiffQ(lineP), dq3 = SecondDiffQ(lineQ);
        // Segments whose summed activity reaches beta are left untouched.
        if (dp0 + dq0 + dp3 + dq3 >= beta)
        {
            return;
        }

        // The strong filter requires both decision lines to pass.
        bool strong = HevcDeblock.DecideStrong(lineP, beta, tc) && HevcDeblock.DecideStrong(lineQ, beta, tc);
        // Per-side threshold of 3 * beta / 16 using shifts: beta 40 gives (40 + 20) >> 3 = 7. It
        // decides whether the weak filter may also adjust p1 or q1.
        int sideThreshold = (beta + (beta >> 1)) >> 3;
        bool filterP = dp0 + dp3 < sideThreshold;
        bool filterQ = dq0 + dq3 < sideThreshold;

        for (int i = 0; i < 4; i++)
        {
            int along = seg + i;
            // Each line is read anew, so it reflects any edge filtered earlier in this pass.
            int[] line = Line(along);
            int[] filtered = strong
                ? HevcDeblock.FilterStrong(line, tc)
                : HevcDeblock.FilterWeak(line, tc, filterP, filterQ, _sps.BitDepthLuma);
            if (strong)
            {
                // Starker Filter: alle sechs Samples.
                for (int k = 1; k <= 6; k++)
                {
                    // The strong filter rewrites p2..q2, indices 1..6.
                    SetFiltered(Index(k - 4, along), filtered[k]);
                }
            }
            else
            {
                // Schwacher Filter: P1..Q1.
                for (int k = 2; k <= 5; k++)
                {
                    // The weak filter writes p1..q1, indices 2..5; whether the outer ones actually
                    // change was decided by filterP and filterQ.
                    SetFiltered(Index(k - 4, along), filtered[k]);
                }
            }
        }
    }

    // --- Deblocking und SAO der Chromakomponenten (8.7.2.4-5, 8.7.3) ---

    void ApplyChromaDeblocking()
    {
        // Same order as luma: all vertical chroma edges first, then horizontal ones.
        FilterChromaEdges(vertical: true);
        FilterChromaEdges(vertical: false);
    }

    /// <summary>
    /// Chromakanten liegen bei Vielfachen von 8 Chromasamples; gefiltert wird nur,
    /// wo die zugehoerige Luma-Position eine TU-Kante ist.
    /// </summary>
    void FilterChromaEdges(bool vertical)
    {
        // Edges lie every 8 chroma samples. Each line along an edge is tested separately, against
        // the luma TU grid at the matching position.
        int imageLength = vertical ? _chromaWidth : _chromaHeight;
        int imageThickness = vertical ? _chromaHeight : _chromaWidth;
        int acrossScale = vertical ? _subW : _subH;     // Kante ← Chromaposition
        int alongScale = vertical ? _subH : _subW;      // Laengslage ← Chromaposition
        for (int edgePos = 8; edgePos < imageLength; edgePos += 8)
        {
            for (int along = 0; along < imageThickness; along++)
            {
                // In 4:2:0, vertical chroma edge 8 maps to luma column 16, and along 5 rounds down
                // to 4 and maps to luma row 8. For horizontal edges, the two names swap roles,
                // which is why the arguments are swapped below.
                int xLuma = edgePos * acrossScale;
                int yLuma = (along >> 2 << 2) * alongScale;
                if (!(vertical ? IsTransformEdge(true, xLuma, yLuma) : IsTransformEdge(false, yLuma, xLuma)))
                {
                    continue;
                }
                FilterChromaLine(vertical, edgePos, along);
            }
        }
    }

    /// <summary>Chroma-QP aus dem Mittel der Luma-QP beider Seiten (8.7.2.5.3).</summary>
    void FilterChromaLine(bool vertical, int edgePos, int along)
    {
        int x0 = vertical ? edgePos * _subW : along * _subW;
        int y0 = vertical ? along * _subH : edgePos * _subH;
        // The P side is looked up one chroma sample across the edge, scaled back to luma
        // coordinates.
        int qP = vertical ? QpAt(x0 - _subW, y0) : QpAt(x0, y0 - _subH);
        int qQ = QpAt(x0, y0);
        int qpC = (qP + qQ + 1) >> 1;

        int Index(int offset) => vertical ? along * _chromaWidth + edgePos + offset : (edgePos + offset) * _chromaWidth + along;
        // Cb and Cr use the same averaged QP but different PPS offsets.
        FilterChromaComponent(_cb, Index, ChromaQp(qpC, _pps.CbQpOffset, _sps.ChromaFormatIdc));
        FilterChromaComponent(_cr, Index, ChromaQp(qpC, _pps.CrQpOffset, _sps.ChromaFormatIdc));
    }

    /// <summary>
    /// Chroma-Filter (8.7.2.5.5) mit <c>tC</c> aus der Tabelle, skaliert mit 2^(bitDepth-8).
    /// </summary>
    void FilterChromaComponent(int[] plane, Func<int, int> index, int qpC)
    {
        // Both the skip test and the clamp use tC, scaled like the luma one.
        int tc = HevcDeblock.Tc(qpC + 2) << (_bitDepth - 8);
        if (tc == 0)
        {
            return;
        }
        int p1 = plane[index(-2)], p0 = plane[index(-1)];
        int q0 = plane[index(0)], q1 = plane[index(1)];
        // With p1 = p0 = 100, q0 = q1 = 120 and tC 2: (80 + 100 - 120 + 4) >> 3 = 8, clamped to 2,
        // so p0 becomes 102 and q0 becomes 118.
        int delta = Math.Clamp((((q0 - p0) << 2) + p1 - q1 + 4) >> 3, -tc, tc);
        int maxValue = (1 << _bitDepth) - 1;
        // Samples of transquant-bypass areas keep their values.
        if (!IsBypassChroma(index(-1)))
        {
            plane[index(-1)] = Math.Clamp(p0 + delta, 0, maxValue);
        }
        if (!IsBypassChroma(index(0)))
        {
            plane[index(0)] = Math.Clamp(q0 - delta, 0, maxValue);
        }
    }

    /// <summary>
    /// Reads from a copy of the deblocked plane, so every CTB classifies against unfiltered
    /// neighbours. For each active CTB, the filter runs over the whole plane and only that CTB's
    /// samples are copied back.
    /// </summary>
    void ApplySao()
    {
        if (!_header.SaoLuma)
        {
            return;
        }
        int[] source = (int[])_luma.Clone();
        for (int ctbY = 0; ctbY < _picHeightInCtbs; ctbY++)
        {
            for (int ctbX = 0; ctbX < _picWidthInCtbs; ctbX++)
            {
                SaoInfo info = _saoInfos[ctbY * _picWidthInCtbs + ctbX];
                if (info.LumaType == 0)
                {
                    continue;
                }
                int[] filtered = info.LumaType == 1
                    ? HevcSao.ApplyBandOffset(source, _width, _height, info.LumaBandPos, info.LumaBandOffsets!, _sps.BitDepthLuma)
                    : HevcSao.ApplyEdgeOffset(source, _width, _height, info.LumaEoClass, info.LumaEdgeOffsets!, _sps.BitDepthLuma);
                int x0 = ctbX << _log2CtbSize;
                int y0 = ctbY << _log2CtbSize;
                for (int y = y0; y < y0 + _ctbSize && y < _height; y++)
                {
                    for (int x = x0; x < x0 + _ctbSize && x < _width; x++)
                    {
                        // Transquant-bypass samples keep their deblocked value.
                        if (!IsBypass(x, y))
                        {
                            _luma[y * _width + x] = filtered[y * _width + x];
                        }
                    }
                }
            }
        }
    }

    void ApplyChromaSao()
    {
        if (!_header.SaoChroma)
        {
            return;
        }
        // The CTB footprint in chroma: 64 luma samples become 32x32 in 4:2:0 and 32x64 in 4:2:2.
        ApplyChromaSaoComponent(_cb, _ctbSize / _subW, _ctbSize / _subH, cb: true);
        ApplyChromaSaoComponent(_cr, _ctbSize / _subW, _ctbSize / _subH, cb: false);
    }

    void ApplyChromaSaoComponent(int[] plane, int chromaCtbW, int chromaCtbH, bool cb)
    {
        int[] source = (int[])plane.Clone();
        for (int ctbY = 0; ctbY < _picHeightInCtbs; ctbY++)
        {
            for (int ctbX = 0; ctbX < _picWidthInCtbs; ctbX++)
            {
                SaoInfo info = _saoInfos[ctbY * _picWidthInCtbs + ctbX];
                if (info.ChromaType == 0)
                {
                    continue;
                }
                // Type and edge class come from Cb for both planes; only band position and offsets
                // differ per plane.
                int[] bandOffsets = cb ? info.CbBandOffsets! : info.CrBandOffsets!;
                int bandPos = cb ? info.CbBandPos : info.CrBandPos;
                int[] edgeOffsets = cb ? info.CbEdgeOffsets! : info.CrEdgeOffsets!;
                // A component whose arrays were never filled gets no filter, and its CTB is
                // skipped.
                int[] filtered = info.ChromaType == 1 && bandOffsets != null
                    ? HevcSao.ApplyBandOffset(source, _chromaWidth, _chromaHeight, bandPos, bandOffsets, _sps.BitDepthChroma)
                    : info.ChromaType == 2 && edgeOffsets != null
                        ? HevcSao.ApplyEdgeOffset(source, _chromaWidth, _chromaHeight, info.ChromaEoClass,
                            edgeOffsets, _sps.BitDepthChroma)
                        : null;
                if (filtered is null)
                {
                    continue;
                }
                int x0 = ctbX * chromaCtbW;
                int y0 = ctbY * chromaCtbH;
                for (int y = y0; y < y0 + chromaCtbH && y < _chromaHeight; y++)
                {
                    for (int x = x0; x < x0 + chromaCtbW && x < _chromaWidth; x++)
                    {
                        // Bypass is looked up at the matching luma position.
                        if (!IsBypass(x * _subW, y * _subH))
                        {
                            plane[y * _chromaWidth + x] = filtered[y * _chromaWidth + x];
                        }
                    }
                }
            }
        }
    }

    /// <param name="Width">Bildbreite in Luma-Samples.</param>
    /// <param name="Height">Bildhoehe in Luma-Samples.</param>
    /// <param name="Samples">Row-major, aufsteigend ab links oben.</param>
    public readonly record struct LumaPlane(int[] Samples, int Width, int Height);

    /// <summary>
    /// <c>Luma</c> im Wertebereich der Bittiefe; bei 8 Bit sind die Farbkomponenten
    /// zentriert (Mittelwert 128), bei 10 Bit um 512.
    /// </summary>
    public readonly record struct Picture(int[] Luma, int[]? Cb, int[]? Cr,
        int Width, int Height, int ChromaWidth, int ChromaHeight, int BitDepth = 8)
    {
        /// <summary>
        /// Umrechnung auf 16 Bit je Kanal und Pixel, mit voller Genauigkeit der Bittiefe.
        /// </summary>
        public Rgba64Image ToRgba64()
        {
            // 255 and 128 at 8 bit, 1023 and 512 at 10 bit.
            int maximum = (1 << BitDepth) - 1;
            int half = 1 << (BitDepth - 1);
            var pixels = new ushort[Width * Height * 4];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    double l = Luma[y * Width + x];
                    double g1 = l, g2 = l, g3 = l;
                    if (Cb != null && Cr != null && ChromaWidth > 0)
                    {
                        // Chroma is indexed at full resolution when sizes match, otherwise at
                        // half. The Min keeps odd widths and heights in range.
                        int cx = Math.Min(ChromaWidth == Width ? x : x >> 1, ChromaWidth - 1);
                        int cy = Math.Min(ChromaHeight == Height ? y : y >> 1, ChromaHeight - 1);
                        double cb = Cb[cy * ChromaWidth + cx] - half;
                        double cr = Cr[cy * ChromaWidth + cx] - half;
                        // Luma is used without an offset, and chroma is centred on half the range
                        // before the fixed coefficients are applied.
                        g1 = l + 1.402 * cr;
                        g2 = l - 0.344136 * cb - 0.714136 * cr;
                        g3 = l + 1.772 * cb;
                    }
                    int target = (y * Width + x) * 4;
                    pixels[target] = Sechzehn(g1, maximum);
                    pixels[target + 1] = Sechzehn(g2, maximum);
                    pixels[target + 2] = Sechzehn(g3, maximum);
                    // Alpha is always fully opaque.
                    pixels[target + 3] = 65535;
                }
            }
            return new Rgba64Image(Width, Height, pixels);
        }

        /// <summary>
        /// Scales to 16 bit with rounding: 1023 at 10 bit gives 65535, and 512 gives 32799.53,
        /// rounded to 32800.
        /// </summary>
        static ushort Sechzehn(double wert, int maximum)
        {
            return (ushort)Math.Clamp((int)Math.Round(wert * 65535 / maximum, MidpointRounding.AwayFromZero),
                0, 65535);
        }

        /// <summary>Wandelt YCbCr in RGBA (8 Bit je Kanal).</summary>
        public RgbaImage ToRgba()
        {
            var pixels = new byte[Width * Height * 4];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // All three components are reduced to 8 bit before conversion.
                    int luma = Auf8(Luma[y * Width + x]);
                    int r, g, b;
                    if (Cb != null && Cr != null && ChromaWidth > 0)
                    {
                        int cx = Math.Min(ChromaWidth == Width ? x : x >> 1, ChromaWidth - 1);
                        int cy = Math.Min(ChromaHeight == Height ? y : y >> 1, ChromaHeight - 1);
                        int cb = Auf8(Cb[cy * ChromaWidth + cx]);
                        int cr = Auf8(Cr[cy * ChromaWidth + cx]);
                        (r, g, b) = HevcReconstruction.YuvToRgb(luma, cb, cr);
                    }
                    else
                    {
                        (r, g, b) = (Math.Clamp(luma, 0, 255), Math.Clamp(luma, 0, 255),
                            Math.Clamp(luma, 0, 255));
                    }
                    int target = (y * Width + x) * 4;
                    pixels[target] = (byte)r;
                    pixels[target + 1] = (byte)g;
                    pixels[target + 2] = (byte)b;
                    // Alpha is always 255.
                    pixels[target + 3] = 255;
                }
            }
            return new RgbaImage(Width, Height, pixels);
        }

        /// <summary>
        /// Leaves 8-bit values unchanged. Others are shifted down with rounding and capped at 255:
        /// at 10 bit, 513 gives 515 &gt;&gt; 2 = 128, and 1022 gives 256, capped to 255.
        /// </summary>
        int Auf8(int wert)
        {
            return BitDepth == 8 ? wert : Math.Min(255, (wert + (1 << (BitDepth - 9))) >> (BitDepth - 8));
        }
    }

    /// <summary>
    /// 4:2:0-Chroma-QP-Tabelle (Tabelle 8-10 in ITU-T H.265, 8.7.2.5.3)
    /// ueber dem Bereich 30..43; das Argument ist qPi ohne Bittiefen-Offset.
    /// </summary>
    static readonly int[] ChromaQpTable420 = { 29, 30, 31, 32, 33, 33, 34, 34, 35, 35, 36, 36, 37, 37 };

    /// <summary>
    /// Type 0 means off, 1 band offset, 2 edge offset. Chroma type and edge class are shared by Cb
    /// and Cr; offset arrays stay null for components that were not coded.
    /// </summary>
    struct SaoInfo
    {
        public int LumaType;
        public int LumaEoClass;
        public int LumaBandPos;
        public int[]? LumaEdgeOffsets;
        public int[]? LumaBandOffsets;
        public int ChromaType;
        public int ChromaEoClass;
        public int CbBandPos;
        public int[]? CbEdgeOffsets;
        public int[]? CbBandOffsets;
        public int CrBandPos;
        public int[]? CrEdgeOffsets;
        public int[]? CrBandOffsets;
    }
}
