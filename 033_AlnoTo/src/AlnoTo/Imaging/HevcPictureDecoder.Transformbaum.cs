namespace AlnoTo.Imaging;

public sealed partial class HevcPictureDecoder
{
    /// <summary>
    /// transform_tree (7.3.8.8): split_transform_flag, cbf_cb/cbf_cr (bei 4:2:2 je zwei als
    /// Bitfeld), Kinder in Z-Reihenfolge oder cbf_luma und die Transformationseinheit.
    /// <paramref name="parentCbfCb"/> und <paramref name="parentCbfCr"/> sind die Kennzeichen
    /// des Elternknotens (an der Wurzel 1).
    /// </summary>
    void DecodeTransformTree(int x0, int y0, int xBase, int yBase, int log2TrafoSize, int trafoDepth,
        int blkIdx, int lumaMode, int parentCbfCb, int parentCbfCr)
    {
        // Nur Intra 2Nx2N: IntraSplitFlag ist 0, da NxN oben abgelehnt wird.
        bool split;
        if (log2TrafoSize <= _sps.Log2MaxTbSize && log2TrafoSize > _sps.Log2MinTbSize
            && trafoDepth < _sps.MaxTransformHierarchyDepthIntra)
        {
            split = _cabac.DecodeDecision(ref _ctx.SplitTransformFlag[5 - log2TrafoSize]) == 1;
        }
        else
        {
            split = log2TrafoSize > _sps.Log2MaxTbSize;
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

        // Intra: cbf_luma steht immer im Strom; Kontext 1 an der Wurzel, sonst 0.
        bool cbfLuma = _cabac.DecodeDecision(ref _ctx.CbfLuma[trafoDepth == 0 ? 1 : 0]) == 1;
        DecodeTransformUnit(x0, y0, xBase, yBase, log2TrafoSize, trafoDepth, blkIdx, lumaMode, cbfLuma, cbfCb, cbfCr);
    }
}
