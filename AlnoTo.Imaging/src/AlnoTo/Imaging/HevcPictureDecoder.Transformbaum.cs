namespace AlnoTo.Imaging;

public sealed partial class HevcPictureDecoder
{
    /// <summary>QpY je 4x4-Luma-Block, fuer die QP-Vorhersage und das Deblocking.</summary>
    readonly int[] _qpMap;

    /// <summary>
    /// qPY_PRED einer Quantisierungsgruppe (8.6.1): Mittel der QP links und oben, soweit sie im
    /// selben CTB liegen, sonst der QP des zuletzt dekodierten CU (am Zeilen- bzw. Slice-Anfang
    /// der Slice-QP, den der Aufrufer dann in <c>_qpY</c> haelt).
    /// </summary>
    int PredictQp(int xQg, int yQg)
    {
        int prev = _qpY;
        int mask = _ctbSize - 1;
        int qpA = (xQg & mask) != 0 ? QpAt(xQg - 1, yQg) : prev;
        int qpB = (yQg & mask) != 0 ? QpAt(xQg, yQg - 1) : prev;
        return (qpA + qpB + 1) >> 1;
    }

    void StoreQp(int x0, int y0, int log2CbSize)
    {
        int size = 1 << log2CbSize;
        for (int y = y0; y < y0 + size && y < _height; y += 4)
        {
            for (int x = x0; x < x0 + size && x < _width; x += 4)
            {
                _qpMap[(y >> 2) * _edgeStride + (x >> 2)] = _qpY;
            }
        }
    }

    /// <summary>cu_transquant_bypass_flag des laufenden CU.</summary>
    bool _cuTransquantBypass;
    /// <summary>Je 4x4-Luma-Block: CU ohne Quantisierung und Transformation; die Schleifenfilter lassen ihn unberuehrt.</summary>
    bool[]? _bypass;

    void MarkBypass(int x0, int y0, int log2CbSize)
    {
        _bypass ??= new bool[_edgeVertical.Length];
        int size = 1 << log2CbSize;
        for (int y = y0; y < y0 + size && y < _height; y += 4)
        {
            for (int x = x0; x < x0 + size && x < _width; x += 4)
            {
                _bypass[(y >> 2) * _edgeStride + (x >> 2)] = true;
            }
        }
    }

    bool IsBypass(int x, int y) => _bypass is not null && _bypass[(y >> 2) * _edgeStride + (x >> 2)];

    bool IsBypassChroma(int index) => IsBypass(index % _chromaWidth * _subW, index / _chromaWidth * _subH);

    /// <summary>Schreibt ein Deblocking-Ergebnis in die Luma, ausser in Bypass-Bloecke.</summary>
    void SetFiltered(int index, int value)
    {
        if (!IsBypass(index % _width, index / _width))
        {
            _luma[index] = value;
        }
    }

    /// <summary>NxN-Aufteilung des laufenden CU (IntraSplitFlag).</summary>
    bool _intraSplit;
    int _cuX, _cuY, _cuHalf;
    /// <summary>Farbmodi der vier Vorhersageeinheiten bei NxN in 4:4:4.</summary>
    readonly int[] _chromaModesNxN = new int[4];

    /// <summary>
    /// Intra-CU mit part_mode NxN (7.3.8.5): erst die vier prev_intra_luma_pred_flag, dann je
    /// Einheit mpm_idx bzw. rem_intra_luma_pred_mode, dann intra_chroma_pred_mode (bei 4:4:4
    /// viermal). Einheiten desselben CU gelten fuer die Modusvorhersage als verfuegbar.
    /// </summary>
    void DecodeCodingUnitNxN(int x0, int y0, int log2CbSize)
    {
        int half = 1 << (log2CbSize - 1);
        var prevFlag = new bool[4];
        for (int k = 0; k < 4; k++)
        {
            prevFlag[k] = _cabac.DecodeDecision(ref _ctx.PrevIntraLumaPredFlag[0]) == 1;
        }

        var modes = new int[4];
        for (int k = 0; k < 4; k++)
        {
            int mpmIdx = 0, remIdx = 0;
            if (prevFlag[k])
            {
                if (_cabac.DecodeBypass() == 1)
                {
                    mpmIdx = _cabac.DecodeBypass() == 1 ? 2 : 1;
                }
            }
            else
            {
                for (int i = 0; i < 5; i++)
                {
                    remIdx = (remIdx << 1) | _cabac.DecodeBypass();
                }
            }

            int xP = x0 + (k & 1) * half, yP = y0 + (k >> 1) * half;
            int candA = xP > x0 ? _intraModes[(yP >> 2) * _modeStride + ((xP - 1) >> 2)] : NeighbourMode(xP - 1, yP, xP, yP);
            int candB = yP > y0 ? _intraModes[((yP - 1) >> 2) * _modeStride + (xP >> 2)] : NeighbourMode(xP, yP - 1, xP, yP);
            modes[k] = HevcIntraMode.DeriveLuma(candA, candB, prevFlag[k], mpmIdx, remIdx);
            StoreMode(xP, yP, log2CbSize - 1, modes[k]);
        }

        if (_chroma444)
        {
            for (int k = 0; k < 4; k++)
            {
                _chromaModesNxN[k] = DecodeIntraChromaMode(modes[k]);
            }
            _chromaMode = _chromaModesNxN[0];
        }
        else
        {
            _chromaMode = _hasChroma ? DecodeIntraChromaMode(modes[0]) : modes[0];
            if (_chroma422)
            {
                _chromaMode = HevcIntraMode.MapChroma422(_chromaMode);
            }
        }

        _intraSplit = true;
        _cuX = x0;
        _cuY = y0;
        _cuHalf = half;
        DecodeTransformTree(x0, y0, x0, y0, log2CbSize, 0, 0, modes[0], 1, 1);
        _intraSplit = false;
    }

    /// <summary>
    /// transform_tree (7.3.8.8): split_transform_flag, cbf_cb/cbf_cr (bei 4:2:2 je zwei als
    /// Bitfeld), Kinder in Z-Reihenfolge oder cbf_luma und die Transformationseinheit.
    /// <paramref name="parentCbfCb"/> und <paramref name="parentCbfCr"/> sind die Kennzeichen
    /// des Elternknotens (an der Wurzel 1).
    /// </summary>
    void DecodeTransformTree(int x0, int y0, int xBase, int yBase, int log2TrafoSize, int trafoDepth,
        int blkIdx, int lumaMode, int parentCbfCb, int parentCbfCr)
    {
        // Bei NxN (IntraSplitFlag) ist die erste Teilung vorgegeben und der Baum eine Stufe tiefer.
        bool split;
        int maxTrafoDepth = _sps.MaxTransformHierarchyDepthIntra + (_intraSplit ? 1 : 0);
        if (log2TrafoSize <= _sps.Log2MaxTbSize && log2TrafoSize > _sps.Log2MinTbSize
            && trafoDepth < maxTrafoDepth && !(_intraSplit && trafoDepth == 0))
        {
            split = _cabac.DecodeDecision(ref _ctx.SplitTransformFlag[5 - log2TrafoSize]) == 1;
        }
        else
        {
            split = log2TrafoSize > _sps.Log2MaxTbSize || (_intraSplit && trafoDepth == 0);
        }

        int cbfCb = 0, cbfCr = 0;
        bool chromaHere = _hasChroma && (log2TrafoSize > 2 || _chroma444);
        if (chromaHere)
        {
            bool second = _chroma422 && (!split || log2TrafoSize == 3);
            if (trafoDepth == 0 || parentCbfCb != 0)
            {
                cbfCb = ReadCbfChroma(trafoDepth, second);
            }
            if (trafoDepth == 0 || parentCbfCr != 0)
            {
                cbfCr = ReadCbfChroma(trafoDepth, second);
            }
        }
        else if (_hasChroma)
        {
            // 4x4-Luma bei 4:2:0/4:2:2: die Farbe gehoert zum Elternknoten.
            cbfCb = parentCbfCb;
            cbfCr = parentCbfCr;
        }

        if (split)
        {
            int half = 1 << (log2TrafoSize - 1);
            DecodeTransformTree(x0, y0, x0, y0, log2TrafoSize - 1, trafoDepth + 1, 0, lumaMode, cbfCb, cbfCr);
            DecodeTransformTree(x0 + half, y0, x0, y0, log2TrafoSize - 1, trafoDepth + 1, 1, lumaMode, cbfCb, cbfCr);
            DecodeTransformTree(x0, y0 + half, x0, y0, log2TrafoSize - 1, trafoDepth + 1, 2, lumaMode, cbfCb, cbfCr);
            DecodeTransformTree(x0 + half, y0 + half, x0, y0, log2TrafoSize - 1, trafoDepth + 1, 3, lumaMode, cbfCb, cbfCr);
            return;
        }

        if (_intraSplit)
        {
            // NxN: jeder Teilblock nimmt den Modus seiner Vorhersageeinheit, bei 4:4:4 auch die Farbe.
            lumaMode = _intraModes[(y0 >> 2) * _modeStride + (x0 >> 2)];
            if (_chroma444)
            {
                _chromaMode = _chromaModesNxN[(y0 >= _cuY + _cuHalf ? 2 : 0) + (x0 >= _cuX + _cuHalf ? 1 : 0)];
            }
        }

        // Intra: cbf_luma steht immer im Strom; Kontext 1 an der Wurzel, sonst 0.
        bool cbfLuma = _cabac.DecodeDecision(ref _ctx.CbfLuma[trafoDepth == 0 ? 1 : 0]) == 1;
        DecodeTransformUnit(x0, y0, xBase, yBase, log2TrafoSize, trafoDepth, blkIdx, lumaMode, cbfLuma, cbfCb, cbfCr);
    }
}
