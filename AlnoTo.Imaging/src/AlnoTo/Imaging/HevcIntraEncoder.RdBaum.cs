namespace AlnoTo.Imaging;

public static partial class HevcIntraEncoder
{
    private sealed partial class Bildcodierer
    {
        /// <summary>
        /// Ein Blatt des RD-Transformationsbaums: Luma in voller Größe und, wo das Blatt die
        /// Farbe trägt (4:4:4 immer, sonst ab 8×8 Luma), die Farbblöcke. Die Rekonstruktion
        /// bleibt in den Ebenen stehen; die Kosten sind Verzerrung plus Lambda mal Bits.
        /// </summary>
        private RdKnoten RechneBlatt(int x, int y, int log2, int tiefe, int lumaModus, int farbModus)
        {
            double lambda = LambdaRd;
            (int[]? koeff, bool skip, double verzerrung, double bits)
                = SetzeBlockRd(_quelleY, _luma, _width, _height, x, y, log2, lumaModus, 0);
            // cbf_luma: Kontext 1 an der Wurzel, sonst 0.
            bits += HevcCabacEncoder.GeschaetzteBits(_ctx.CbfLuma[tiefe == 0 ? 1 : 0], koeff is not null ? 1 : 0);
            double kosten = verzerrung + lambda * bits;

            LumaTu[]? cb = null, cr = null;
            if (Voll || log2 > 2)
            {
                (cb, cr, double farbKosten, double farbBits) = RechneFarbe(x, y, Voll ? log2 : log2 - 1, farbModus);
                kosten += farbKosten + lambda * farbBits;
            }
            return new RdKnoten { Geteilt = false, Luma = koeff, LumaSkip = skip, Cb = cb, Cr = cr, Kosten = kosten };
        }

        /// <summary>
        /// Schreibt einen entschiedenen RD-Transformationsbaum so, wie der Decoder transform_tree
        /// liest: split_transform_flag, cbf_cb/cbf_cr (bei 4:2:2 am Blatt und bei 8×8 je zwei),
        /// dann Kinder oder cbf_luma mit den Residuen. <paramref name="traeger"/> ist der
        /// Elternknoten, der bei 4:2:0/4:2:2 die Farbe seiner 4×4-Kinder trägt; sie wird nach
        /// dem vierten Kind (<paramref name="blkIdx"/> 3) geschrieben.
        /// </summary>
        private void SchreibeRdBaum(RdKnoten knoten, int log2, int tiefe, int cbfCbEltern, int cbfCrEltern,
            int modus, int farbModus, RdKnoten? traeger, int blkIdx)
        {
            if (log2 > 2 && tiefe < MaxTrafoTiefe)
                _cabac.EncodeDecision(ref _ctx.SplitTransformFlag[5 - log2], knoten.Geteilt ? 1 : 0);

            int cbfCb, cbfCr;
            if (Voll || log2 > 2)
            {
                bool zweiKennzeichen = Zwei && (!knoten.Geteilt || log2 == 3);
                cbfCb = Kennzeichen(zweiKennzeichen ? knoten.Cb : null, knoten.IrgendCb);
                cbfCr = Kennzeichen(zweiKennzeichen ? knoten.Cr : null, knoten.IrgendCr);
                if (tiefe == 0 || cbfCbEltern != 0)
                    SchreibeFarbkennzeichen(tiefe, cbfCb, zweiKennzeichen);
                else
                    cbfCb = 0;
                if (tiefe == 0 || cbfCrEltern != 0)
                    SchreibeFarbkennzeichen(tiefe, cbfCr, zweiKennzeichen);
                else
                    cbfCr = 0;
            }
            else
            {
                cbfCb = cbfCbEltern;
                cbfCr = cbfCrEltern;
            }

            if (knoten.Geteilt)
            {
                for (int k = 0; k < 4; k++)
                    SchreibeRdBaum(knoten.Kinder![k], log2 - 1, tiefe + 1, cbfCb, cbfCr, modus, farbModus, knoten, k);
                return;
            }

            _cabac.EncodeDecision(ref _ctx.CbfLuma[tiefe == 0 ? 1 : 0], knoten.Luma is not null ? 1 : 0);
            if (knoten.Luma is not null)
                HevcResidualEncoder.EncodeResidual(_cabac, _ctx, knoten.Luma, log2, 0,
                    HevcResidualCoding.ScanIndex(log2, modus, 0, false), _transformSkip, knoten.LumaSkip);

            if (Voll || log2 > 2)
            {
                if (knoten.Cb is not null)
                    SchreibeFarbbloecke(knoten, Voll ? log2 : log2 - 1, farbModus);
            }
            else if (blkIdx == 3 && traeger?.Cb is not null)
            {
                SchreibeFarbbloecke(traeger, 2, farbModus);
            }
        }

        /// <summary>Ein cbf-Kennzeichen, bei 4:2:2 zwei (Bit 0 oberer, Bit 1 unterer Block).</summary>
        private void SchreibeFarbkennzeichen(int tiefe, int bits, bool zwei)
        {
            _cabac.EncodeDecision(ref _ctx.CbfChroma[tiefe], bits & 1);
            if (zwei)
                _cabac.EncodeDecision(ref _ctx.CbfChroma[tiefe], (bits >> 1) & 1);
        }
    }
}
