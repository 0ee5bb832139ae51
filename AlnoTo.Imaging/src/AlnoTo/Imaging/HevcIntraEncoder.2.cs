/*
 * Encodes an 8-bit or 10-bit RGBA image as one intra-coded HEVC picture: VPS, SPS and PPS, a slice
 * NAL unit with a 4-byte length prefix, and a decoder configuration built from the three parameter
 * sets. Both public methods feed one shared Encode. It runs Bildcodierer once, decodes that slice
 * with HevcPictureDecoder, picks SAO per 64×64 region and, if any region uses it, encodes again
 * with those parameters. Bildcodierer converts to YCbCr, then writes SAO syntax and a single-CU or
 * rate-distortion-searched coding tree for each 16×16 CTB in raster order. Its reconstruction
 * planes, availability flags and mode grid feed later predictions, so every trial is bracketed by
 * snapshot and restore.
 */
using System.IO.Compression;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// Intra-only-HEVC-Encoder – spiegelbildlich zu <see cref="HevcPictureDecoder"/>.
/// Erzeugt VPS, SPS, PPS und eine Slice-NAL-Einheit (mit 4-Byte-Längenpräfix).
/// Das Ergebnis wird von unserem eigenen Decoder ohne Interop dekodiert.
/// </summary>
public static partial class HevcIntraEncoder
{
    /// <summary>
    /// Side of every coding tree block in luma samples. CTB counts are taken by integer division of
    /// the picture size, so a 70-sample width gives 4 CTB columns covering 64 samples.
    /// </summary>
    public const int CtbSize = 16;
    /// <summary>
    /// Edge length, in CTBs, of the square regions in which WaehleSao makes one SAO decision. Four
    /// CTBs span 64×64 luma samples, and regions at the right or bottom border shrink to the CTBs
    /// that remain.
    /// </summary>
    public const int RegionInCtbs = 4;

    /// <summary>
    /// The 8-bit entry point wraps the image as a Quellbild with bit depth 8 and only the first
    /// slot filled, so WandleNachYuv later reads pixels through RgbaImage.GetPixel. qp is checked
    /// against 0..51 in the shared overload.
    /// </summary>
    public static HevcEncodeResult Encode(RgbaImage image, int qp = 26, bool sao = true, bool transformSkip = false, HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, bool rateDistortion = false)
    {
        ArgumentNullException.ThrowIfNull(image);
        return Encode(new Quellbild(image, null, 8, image.Width, image.Height),
            qp, sao, transformSkip, chromaFormat, rateDistortion);
    }

    /// <summary>Wie Encode, aber mit 10-Bit-Stichproben.</summary>
    public static HevcEncodeResult Encode10Bit(Rgba64Image image, int qp = 26, bool sao = true, bool transformSkip = false, HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, bool rateDistortion = false)
    {
        // Same path with the 16-bit image in the second slot and bit depth 10. Bildcodierer then
        // adds 6·(10−8) = 12 to every quantizer QP internally, while qp here stays on the 8-bit
        // scale.
        ArgumentNullException.ThrowIfNull(image);
        return Encode(new Quellbild(null, image, 10, image.Width, image.Height),
            qp, sao, transformSkip, chromaFormat, rateDistortion);
    }

    private static HevcEncodeResult Encode(Quellbild image, int qp, bool sao,
        bool transformSkip, HevcChromaFormat chromaFormat, bool rateDistortion)
    {
        // Validation runs before any parameter set is built, so an out-of-range QP throws without
        // producing partial output; 0 and 51 themselves are accepted.
        if (qp is < 0 or > 51)
            throw new ArgumentException($"Der Quantisierungsparameter muss zwischen 0 und 51 liegen (war {qp}).", nameof(qp));
        // Only the three listed subsampling formats pass; any other enum value, including one cast
        // from an unlisted integer, throws ArgumentOutOfRangeException.
        if (chromaFormat is not (HevcChromaFormat.Yuv420 or HevcChromaFormat.Yuv422 or HevcChromaFormat.Yuv444))
            throw new ArgumentOutOfRangeException(nameof(chromaFormat), chromaFormat, "Unbekannte Farbunterabtastung.");

        // The parameter sets are written once and shared by both encoding passes; the SAO choice
        // changes only the slice data, not VPS, SPS or PPS.
        byte[] vps = HevcParameterSetEncoder.WriteVps(chromaFormat, image.BitDepth);
        // Transform skip and rate-distortion mode both produce transform trees split down to 4×4
        // leaves, which the plain path never does; the SPS writer receives 2 when either option is
        // on and 0 otherwise.
        byte[] sps = HevcParameterSetEncoder.WriteSps(image.Width, image.Height,
            (transformSkip || rateDistortion) ? 2 : 0,
            chromaFormat, image.BitDepth);
        // The same transformSkip flag later decides inside Bildcodierer whether
        // split_transform_flag is coded for unsplit CUs and whether 4×4 skip candidates are tried.
        byte[] pps = HevcParameterSetEncoder.WritePps(qp, transformSkip);

        // First pass with no SAO parameters (null): each CTB codes merge flags of 0 wherever a
        // neighbour exists and SAO type 0, and the reconstruction of this pass is what WaehleSao
        // compares with the source.
        Bildcodierer codierer = new(image, qp, null, transformSkip, chromaFormat, rateDistortion);
        byte[] cabac = codierer.CodiereBild();
        // The slice header and the CABAC bytes are joined into one RBSP and packed into a NAL unit
        // by BaueSliceNal.
        byte[] sliceNal = BaueSliceNal(qp, cabac);

        if (sao)
        {
            // SAO is chosen from the decoded output of the first pass, so the decision sees what
            // the decoder actually reconstructs. A null result (decoding failed, monochrome
            // picture, or no region chose a filter) keeps the first pass unchanged.
            SaoBlock[]? sp = WaehleSao(codierer, sps, pps, sliceNal, qp);
            if (sp is not null)
            {
                // A new Bildcodierer is built because the old one's CABAC encoder, context models
                // and reconstruction planes already hold the finished first pass; the second pass
                // encodes the same source again with the chosen SAO syntax in front of each CTB.
                cabac = new Bildcodierer(image, qp, sp, transformSkip, chromaFormat, rateDistortion).CodiereBild();
                sliceNal = BaueSliceNal(qp, cabac);
            }
        }

        // The slice is stored with its length as 4 bytes in big-endian order in front; a 300-byte
        // NAL unit gets the prefix 00 00 01 2C.
        byte[] layered = new byte[sliceNal.Length + 4];
        layered[0] = (byte)(sliceNal.Length >> 24);
        layered[1] = (byte)(sliceNal.Length >> 16);
        layered[2] = (byte)(sliceNal.Length >> 8);
        layered[3] = (byte)sliceNal.Length;
        sliceNal.CopyTo(layered, 4);

        // VPS, SPS and PPS are returned raw and also combined by WriteDecoderConfiguration; only
        // the slice carries the length prefix.
        return new HevcEncodeResult(vps, sps, pps, layered,
            HevcParameterSetEncoder.WriteDecoderConfiguration(vps, sps, pps));
    }

    /// <summary>Dekodiert das Bild einmal und entscheidet je Region über SAO.</summary>
    private static SaoBlock[]? WaehleSao(Bildcodierer codierer, byte[] sps, byte[] pps, byte[] sliceNal, int qp)
    {
        HevcPictureDecoder.Picture rekon;
        // An InvalidDataException from the decoder makes Encode fall back to the output without
        // SAO instead of failing the whole encode.
        try { rekon = HevcPictureDecoder.DecodePicture(sps, pps, sliceNal); }
        catch (InvalidDataException) { return null; }
        if (rekon.Cb is null || rekon.Cr is null)
            return null; // Monochrom: keine Farbe zu filtern
        // The region grid counts whole CTBs only, matching the CTB loop in CodiereBild.
        int ctbsX = rekon.Width / CtbSize, ctbsY = rekon.Height / CtbSize;
        // Chroma samples per CTB in each direction, derived from the plane sizes: with a 64-wide
        // picture at 4:2:0, 16·32/64 = 8 horizontally and 8 vertically; 4:2:2 gives 8 and 16,
        // 4:4:4 gives 16 and 16.
        int subW = CtbSize * rekon.ChromaWidth / rekon.Width, subH = CtbSize * rekon.ChromaHeight / rekon.Height;
        // One entry per CTB in raster order, using the same index cy·ctbsX + cx that SchreibeSao
        // reads.
        SaoBlock[] sao = new SaoBlock[ctbsX * ctbsY];
        bool irgendwo = false;
        // The decision lambda is taken on the bit-depth-extended QP scale: qp 26 on a 10-bit
        // picture becomes 26 + 12 = 38.
        double lambda = HevcSaoDecision.Lambda(qp + 6 * (codierer.BitDepth - 8));
        for (int oy = 0; oy < ctbsY; oy += RegionInCtbs)
            for (int ox = 0; ox < ctbsX; ox += RegionInCtbs)
            {
                // Border regions shrink. With 6 CTB columns, regions start at ox 0 with width 4
                // and at ox 4 with width 2.
                int b = Math.Min(RegionInCtbs, ctbsX - ox), h = Math.Min(RegionInCtbs, ctbsY - oy);
                // Luma offsets are chosen once for the whole region rectangle in luma samples,
                // comparing the source plane kept by the first-pass Bildcodierer with the decoded
                // luma.
                HevcSaoChoice luma = HevcSaoDecision.Choose(codierer.QuelleY, rekon.Luma, rekon.Width, rekon.Height,
                    ox * CtbSize, oy * CtbSize, b * CtbSize, h * CtbSize, codierer.BitDepth, lambda);
                (HevcSaoChoice cb, HevcSaoChoice cr) = HevcSaoDecision.ChooseChroma(codierer.QuelleCb, rekon.Cb,
                    codierer.QuelleCr, rekon.Cr, rekon.ChromaWidth, rekon.ChromaHeight,
                    ox * subW, oy * subH, b * subW, h * subH, codierer.BitDepth, lambda);
                // A region counts as filtered when luma or the shared chroma type is on. If no
                // region qualifies, null is returned and Encode skips the second pass.
                bool wirksam = luma.Type != 0 || cb.Type != 0;
                irgendwo |= wirksam;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < b; x++)
                    {
                        // In a filtered region only the top-left CTB codes its parameters. CTBs
                        // with x > 0 merge left (1); CTBs in the region's first column below its
                        // top merge up (2). A 2×2 region gets 0, 1 in its first row and 2, 1 in
                        // its second. Unfiltered regions keep merge 0, so every CTB there codes
                        // type 0 explicitly.
                        int merge = wirksam ? x > 0 ? 1 : y > 0 ? 2 : 0 : 0;
                        sao[(oy + y) * ctbsX + ox + x] = new SaoBlock(luma, cb, cr, merge);
                    }
            }
        return irgendwo ? sao : null;
    }

    /// <summary>
    /// The slice header depends only on qp, so both passes emit the same header bytes in front of
    /// their CABAC data.
    /// </summary>
    private static byte[] BaueSliceNal(int qp, byte[] cabacBytes)
    {
        byte[] sliceHeader = HevcParameterSetEncoder.WriteSliceHeader(qp);
        byte[] sliceRbsp = new byte[sliceHeader.Length + cabacBytes.Length];
        sliceHeader.CopyTo(sliceRbsp, 0);
        cabacBytes.CopyTo(sliceRbsp, sliceHeader.Length);
        return HevcRbspWriter.PackNalUnit(20, sliceRbsp);
    }

    /// <summary>QP'_C = Qp_C(QpY + qpOffset): unter 30 identisch, danach für 4:2:0 laut Tabelle, sonst höchstens 51.</summary>
    private static int ChromaQp(int qpY, int qpOffset, HevcChromaFormat format)
    {
        // The chroma QP index is clamped to 0..57 first. For 4:2:2 and 4:4:4 it is then capped at
        // 51, so 55 becomes 51.
        int qI = Math.Clamp(qpY + qpOffset, 0, 57);
        if (format != HevcChromaFormat.Yuv420)
            return Math.Min(qI, 51);
        // For 4:2:0, values below 30 pass unchanged, 30..43 are looked up in the table (qI 36 →
        // index 6 → 34), and values above 43 drop by 6 (45 → 39).
        return qI < 30 ? qI : qI <= 43 ? ChromaQpTable420[qI - 30] : qI - 6;
    }

    /// <summary>
    /// Fourteen entries, indexed by qI − 30 for qI from 30 to 43.
    /// </summary>
    private static readonly int[] ChromaQpTable420 = [29, 30, 31, 32, 33, 33, 34, 34, 35, 35, 36, 36, 37, 37];

    // ------------------------------------------------------------------

    private sealed record Quellbild(RgbaImage? Acht, Rgba64Image? Hoch, int BitDepth, int Width, int Height);

    /// <summary>
    /// Per-CTB SAO parameters for the second pass: Merge 0 codes the three choices, 1 copies the
    /// left CTB and 2 copies the CTB above.
    /// </summary>
    private sealed record SaoBlock(HevcSaoChoice Luma, HevcSaoChoice Cb, HevcSaoChoice Cr, int Merge);

    // ------------------------------------------------------------------
    // Bildcodierer – spiegelbildlich zu HevcSliceDecoder.DecodeCodingTree,
    // schreibt alle CTBs des Bildes in den CABAC-Strom.
    // ------------------------------------------------------------------
    private sealed partial class Bildcodierer
    {
        /// <summary>
        /// Picture and chroma plane sizes in samples, the slice QP on the 8-bit scale and _qpBd =
        /// 6·(bitDepth − 8), which Quant and Rek add on top.
        /// </summary>
        private readonly int _width, _height, _chromaWidth, _chromaHeight, _qp, _bitDepth, _qpBd;
        /// <summary>
        /// Source planes after colour conversion; chroma is already subsampled to _chromaWidth ×
        /// _chromaHeight.
        /// </summary>
        private readonly int[] _quelleY, _quelleCb, _quelleCr;
        /// <summary>
        /// Reconstruction planes as the decoder rebuilds them. Prediction of later blocks takes its
        /// reference samples from these, never from the source, which keeps encoder and decoder
        /// predictions equal.
        /// </summary>
        private readonly int[] _luma, _cb, _cr;
        /// <summary>
        /// Per-sample availability used when building references: a neighbour counts only once its
        /// flag is set. Cb and Cr share _rekonstruiertC, so each chroma position is marked once for
        /// both planes.
        /// </summary>
        private readonly bool[] _rekonstruiert, _rekonstruiertC;
        /// <summary>
        /// Luma intra mode per 4×4 unit, read by NachbarModus when building the most-probable-mode
        /// list; each row holds _modeStride units.
        /// </summary>
        private readonly int[] _intraModi;
        private readonly int _modeStride;
        /// <summary>
        /// CABAC context models, initialised from qp and advanced by every EncodeDecision.
        /// ZaehleKoeffizienten counts bits on a clone, so estimation leaves these states untouched.
        /// </summary>
        private readonly HevcContextModels _ctx;
        /// <summary>
        /// SAO parameters per CTB, or null during the first pass.
        /// </summary>
        private readonly SaoBlock[]? _sao;
        private readonly bool _transformSkip, _mitRd;
        private readonly HevcChromaFormat _format;
        /// <summary>
        /// Chroma subsampling factors (1 or 2) and the chroma size of one CTB: 8×8 for 4:2:0, 8
        /// wide and 16 high for 4:2:2, 16×16 for 4:4:4.
        /// </summary>
        private readonly int _subW, _subH, _cw, _ch;
        /// <summary>
        /// Number of modes kept from the Hadamard pre-selection in EntscheideCu before the MPM
        /// candidates are appended.
        /// </summary>
        private const int GrobeKandidaten = 3;
        /// <summary>
        /// Deepest transform level the RD search may reach below a CU; from a 16×16 CU that ends at
        /// 4×4 leaves.
        /// </summary>
        private const int MaxTrafoTiefe = 2;
        /// <summary>
        /// One CABAC encoder for the whole picture; CodiereBild returns its finished bytes, so one
        /// instance serves one picture.
        /// </summary>
        private readonly HevcCabacEncoder _cabac = new();

        public int BitDepth => _bitDepth;
        /// <summary>
        /// Callers pass QPs on the 8-bit scale and the bit-depth offset is added here: qp 26 at 10
        /// bits quantizes with 38.
        /// </summary>
        private int[] Quant(int[] koeff, int groesse, int qp) => HevcQuant.Quantize(koeff, size: groesse, qp: qp + _qpBd, bitDepth: _bitDepth);

        /// <summary>
        /// useDst selects the discrete sine transform, which this class requests only for 4×4 luma
        /// blocks.
        /// </summary>
        private int[] Fwd(int[] rest, int groesse, bool useDst) => HevcFdct.Forward(rest, groesse, useDst, _bitDepth);

        private int[] FwdSkip(int[] rest, int groesse) => HevcFdct.ForwardSkip(rest, groesse, _bitDepth);

        /// <summary>
        /// Reconstruction as the decoder performs it, from the same references and coefficients,
        /// with the same bit-depth offset added to qp as in Quant; cIdx 0 is luma, 1 and 2 are
        /// chroma.
        /// </summary>
        private int[] Rek(int modus, int groesse, int[] top, int[] left, int corner, int[] koeff, int qp, bool useDst, int cIdx = 0, bool transformSkip = false)
            => HevcIntraReconstruction.ReconstructIntraBlock(modus, groesse, top, left, corner,koeff, qp + _qpBd, useDst, cIdx, _bitDepth, transformSkip);

        public int[] QuelleY => _quelleY;
        public int[] QuelleCb => _quelleCb;
        public int[] QuelleCr => _quelleCr;

        /// <summary>Voll = 4:4:4, Zwei = 4:2:2.</summary>
        private bool Voll => _format == HevcChromaFormat.Yuv444;
        private bool Zwei => _format == HevcChromaFormat.Yuv422;

        /// <summary>Farbmodus zum Lumamodus; bei 4:2:2 über die Umrechnungstabelle.</summary>
        private int FarbModus(int modus) => Zwei ? HevcIntraMode.MapChroma422(modus) : modus;

        /// <summary>
        /// Sizes are derived in dependency order: subsampling factors before chroma sizes, and
        /// source planes are allocated before WandleNachYuv fills them. The reconstruction and
        /// availability arrays start zeroed, so no neighbour is available until a block has been
        /// written back.
        /// </summary>
        public Bildcodierer(Quellbild image, int qp, SaoBlock[]? sao, bool transformSkip, HevcChromaFormat format, bool mitRd)
        {
            _bitDepth = image.BitDepth;
            // 10-bit input gives _qpBd 12, 8-bit input gives 0.
            _qpBd = 6 * (_bitDepth - 8);
            _mitRd = mitRd;
            _sao = sao;
            _transformSkip = transformSkip;
            _format = format;
            // Factors per format: 4:2:0 → 2 and 2, 4:2:2 → 2 and 1, 4:4:4 → 1 and 1.
            _subW = format == HevcChromaFormat.Yuv444 ? 1 : 2;
            _subH = format == HevcChromaFormat.Yuv420 ? 2 : 1;
            _cw = CtbSize / _subW;
            _ch = CtbSize / _subH;
            _width = image.Width;
            _height = image.Height;
            _chromaWidth = _width / _subW;
            _chromaHeight = _height / _subH;
            _qp = qp;
            // Contexts start from the slice QP, so the second pass in Encode begins from the same
            // states as the first.
            _ctx = new HevcContextModels(qp);
            _quelleY = new int[_width * _height];
            _quelleCb = new int[_chromaWidth * _chromaHeight];
            _quelleCr = new int[_chromaWidth * _chromaHeight];
            WandleNachYuv(image);
            _luma = new int[_width * _height];
            _cb = new int[_chromaWidth * _chromaHeight];
            _cr = new int[_chromaWidth * _chromaHeight];
            _rekonstruiert = new bool[_width * _height];
            _rekonstruiertC = new bool[_chromaWidth * _chromaHeight];
            // Mode grid in 4×4 units with one spare column and one spare row: a 64×48 picture
            // gives a stride of 17 and 13 rows.
            _modeStride = (_width + 3) / 4 + 1;
            _intraModi = new int[_modeStride * ((_height + 3) / 4 + 1)];
        }

        /// <summary>
        /// Walks the CTBs in raster order. For each, the SAO syntax comes first, then the coding
        /// tree, which is the order the decoder parses them in. Only the last CTB ends with a
        /// terminate bin of 1, for example index 11 of a 4×3 grid.
        /// </summary>
        public byte[] CodiereBild()
        {
            int ctbsX = _width / CtbSize, ctbsY = _height / CtbSize;
            int letzte = ctbsX * ctbsY - 1, ctu = 0;
            for (int ctbY = 0; ctbY < ctbsY; ctbY++)
                for (int ctbX = 0; ctbX < ctbsX; ctbX++)
                {
                    SchreibeSao(ctbX, ctbY, ctbsX);
                    // The RD path may split the CTB into four 8×8 CUs with deeper transform trees;
                    // the plain path always writes one 16×16 CU.
                    if (_mitRd)
                        CodiereBaumblockRd(ctbX * CtbSize, ctbY * CtbSize);
                    else
                        CodiereKodiereinheit(ctbX * CtbSize, ctbY * CtbSize);
                    _cabac.EncodeTerminate(ctu == letzte ? 1 : 0);
                    ctu++;
                }

            return _cabac.Finish();
        }

        /// <summary>
        /// sao_merge_left is coded only when a CTB exists to the left, sao_merge_up only when one
        /// exists above, and a set merge flag ends this CTB's SAO syntax. Both flags share context
        /// 0. With _sao null, both flags are 0 and all types are coded as 0.
        /// </summary>
        private void SchreibeSao(int cx, int cy, int ctbsX)
        {
            SaoBlock? eigene = _sao?[cy * ctbsX + cx];
            if (cx > 0)
            {
                bool merge = eigene?.Merge == 1;
                _cabac.EncodeDecision(ref _ctx.SaoMergeFlag[0], merge ? 1 : 0);
                if (merge) return;
            }
            if (cy > 0)
            {
                bool merge = eigene?.Merge == 2;
                _cabac.EncodeDecision(ref _ctx.SaoMergeFlag[0], merge ? 1 : 0);
                if (merge) return;
            }
            // Luma, Cb; Cr übernimmt die Art von Cb.
            SchreibeSaoArt(eigene?.Luma.Type ?? 0); SchreibeSaoWerte(eigene?.Luma ?? HevcSaoChoice.Aus, true);
            SchreibeSaoArt(eigene?.Cb.Type ?? 0); SchreibeSaoWerte(eigene?.Cb ?? HevcSaoChoice.Aus, true);
            SchreibeSaoWerte(eigene?.Cr ?? HevcSaoChoice.Aus, false);
        }

        /// <summary>
        /// Type 0 is a single context-coded 0. Any other type is a context-coded 1 followed by one
        /// bypass bin, which is 1 for type 2 and 0 for type 1.
        /// </summary>
        private void SchreibeSaoArt(int art)
        {
            if (art == 0)
            { _cabac.EncodeDecision(ref _ctx.SaoTypeIdx[0], 0); return; }
            _cabac.EncodeDecision(ref _ctx.SaoTypeIdx[0], 1);
            _cabac.EncodeBypass(art == 2 ? 1 : 0);
        }

        /// <summary>
        /// Magnitudes come first. Band offset (type 1) then adds a sign bin for each non-zero
        /// offset and a 5-bit band position. Edge offset adds a 2-bit class only for luma and Cb,
        /// because Cr reuses Cb's class.
        /// </summary>
        private void SchreibeSaoWerte(HevcSaoChoice wahl, bool klasseSchreiben)
        {
            if (wahl.Type == 0) return;
            foreach (int offset in wahl.Offsets)
                SchreibeGekuerztUnaer(Math.Abs(offset), (1 << Math.Min(_bitDepth, 10) - 5) - 1);
            if (wahl.Type == 1)
            {
                foreach (int offset in wahl.Offsets)
                    if (offset != 0) _cabac.EncodeBypass(offset < 0 ? 1 : 0);
                _cabac.EncodeBypassBits(wahl.BandPosition, 5);
            }
            else if (klasseSchreiben)
                _cabac.EncodeBypassBits(wahl.EoClass, 2);
        }

        /// <summary>
        /// Truncated unary in bypass bins: value ones, then a terminating zero unless value reached
        /// cMax. With cMax 7, 3 gives 1110 and 7 gives 1111111.
        /// </summary>
        private void SchreibeGekuerztUnaer(int wert, int cMax)
        {
            for (int i = 0; i < wert; i++) _cabac.EncodeBypass(1);
            if (wert < cMax) _cabac.EncodeBypass(0);
        }

        /// <summary>
        /// True as soon as one coefficient is non-zero; an empty array counts as no content.
        /// </summary>
        private static bool HatInhalt(int[] werte)
        {
            foreach (int wert in werte)
                if (wert != 0) return true;
            return false;
        }

        /// <summary>
        /// Converts every pixel at full resolution from its first three channels, then subsamples
        /// both chroma planes into the source arrays. teilX and teilY are 1 where a direction is
        /// halved: 4:2:0 → 1 and 1, 4:2:2 → 1 and 0, 4:4:4 → 0 and 0.
        /// </summary>
        private void WandleNachYuv(Quellbild quelle)
        {
            RgbaImage? acht = quelle.Acht;
            int[] y = new int[_width * _height];
            int[] cb = new int[_width * _height];
            int[] cr = new int[_width * _height];
            for (int py = 0; py < _height; py++)
                for (int px = 0; px < _width; px++)
                {
                    int idx = py * _width + px;
                    if (acht is not null)
                    {
                        ReadOnlySpan<byte> p = acht.GetPixel(px, py);
                        (y[idx], cb[idx], cr[idx]) = YCbCrWandlung.Bt601Voll8(p[0], p[1], p[2]);
                    }
                    else
                    {
                        // The 8-bit slot is null here; the two public Encode methods each fill
                        // exactly one slot, so the 16-bit image is present.
                        ReadOnlySpan<ushort> p = quelle.Hoch!.GetPixel(px, py);
                        (y[idx], cb[idx], cr[idx]) = YCbCrWandlung.Bt601Voll(p[0], p[1], p[2], _bitDepth);
                    }
                }
            y.CopyTo(_quelleY, 0);
            // 4:4:4 halves neither direction, 4:2:2 only the horizontal one, and 4:2:0 both.
            int teilX = Voll ? 0 : 1, teilY = Voll || Zwei ? 0 : 1;
            YCbCrWandlung.Unterabtasten(cb, _width, _height, teilX, teilY).CopyTo(_quelleCb, 0);
            YCbCrWandlung.Unterabtasten(cr, _width, _height, teilX, teilY).CopyTo(_quelleCr, 0);
        }

        // ------------------------------------------------------------------
        // Kodierungseinheiten-Ebene (16×16, ungeteilte CU, PART_2Nx2N)
        // ------------------------------------------------------------------
        private void CodiereKodiereinheit(int x0, int y0)
        {
            // split_cu_flag 0 with context 0: in this path the whole 16×16 CTB is one CU.
            _cabac.EncodeDecision(ref _ctx.SplitCuFlag[0], 0);

            // Intramodus mit der geringsten Summe absoluter Abweichungen wählen.
            int modus = WaehleLumaModus(x0, y0);

            // The mode is written before it is stored, so the MPM derivation sees only earlier
            // CUs; SpeichereModus then makes it visible to later neighbours.
            SchreibeLumaModus(x0, y0, modus);
            SpeichereModus(x0, y0, CtbSize, modus);

            _cabac.EncodeDecision(ref _ctx.IntraChromaPredMode[0], 0); // DM-Modus

            // Mit Transformationsüberspringung: ungeteilte und geteilte Fassung vergleichen.
            CuDaten daten;
            // Without transform skip, only the unsplit leaf is computed; Berechne leaves its
            // reconstruction in the planes as a side effect.
            if (!_transformSkip)
                daten = Berechne(x0, y0, modus, false);
            else
            {
                (int[] lumaAlt, bool[] rekAlt, int[] cbAlt, int[] crAlt, bool[] rekCAlt) stand = Sichere(x0, y0);
                // Each trial overwrites the CTB's reconstruction, so the state is saved once and
                // restored before the split trial. If the unsplit variant wins, ties included, the
                // state is restored and the variant computed again because the planes now hold the
                // split result; a winning split result is used as it stands.
                CuDaten loco = Berechne(x0, y0, modus, false);
                StelleHer(x0, y0, stand);
                CuDaten ts = Berechne(x0, y0, modus, true);
                if (loco.Kosten <= ts.Kosten)
                {
                    StelleHer(x0, y0, stand);
                    daten = Berechne(x0, y0, modus, false);
                }
                else
                    daten = ts;
            }
            // Bitstream writing starts only here, once the chosen variant's reconstruction is in
            // the planes.
            SchreibeTransformbaum(daten, modus);
        }

        /// <summary>
        /// Searches all 35 modes by the sum of absolute differences against the luma prediction. On
        /// equal SAD the lower mode stays, and mode 0 always replaces the initial 1 because its SAD
        /// is below long.MaxValue.
        /// </summary>
        private int WaehleLumaModus(int x0, int y0)
        {
            int bestModus = 1;
            long best = long.MaxValue;
            for (int modus = 0; modus <= 34; modus++)
            {
                int[] pred = SageLumaVoraus(x0, y0, modus);
                long sad = 0;
                for (int y = 0; y < CtbSize; y++)
                    for (int x = 0; x < CtbSize; x++)
                        sad += Math.Abs(pred[y * CtbSize + x] - _quelleY[(y0 + y) * _width + x0 + x]);
                if (sad < best) { best = sad; bestModus = modus; }
            }
            return bestModus;
        }

        /// <summary>Luma-Vorhersage aus den bisher rekonstruierten Nachbarn.</summary>
        private int[] SageLumaVoraus(int x0, int y0, int modus)
        {
            // References come from _luma and the availability flags, with the smoothing decision
            // for a 16×16 block of this mode.
            HevcReferenceSamples.References r = BaueLumaReferenzen(x0, y0, modus);
            return HevcIntraPrediction.Predict(modus, CtbSize, r.Top, r.Left, r.Corner, 0, _bitDepth);
        }

        // ------------------------------------------------------------------
        // Referenzbildung exakt wie HevcIntraReconstruction.ReconstructIntraBlock
        // ------------------------------------------------------------------
        private HevcReferenceSamples.References BaueLumaReferenzen(int x0, int y0, int modus)
            => HevcReferenceSamples.Build(_luma, _width, _height, x0, y0, CtbSize, IstRekonstruiert, ReferenzFilter(modus, CtbSize), _bitDepth);

        private bool IstRekonstruiert(int x, int y) => _rekonstruiert[y * _width + x];

        private bool IstRekonstruiertC(int x, int y) => _rekonstruiertC[y * _chromaWidth + x];

        /// <summary>
        /// Reference smoothing never applies to DC or 4×4 blocks. Otherwise the mode's distance to
        /// the nearer of modes 10 and 26 must exceed a size threshold (8 → 7, 16 → 1, 32 → 0, other
        /// sizes → 10). At 16×16, mode 2 has distance 8 and is filtered, while mode 10 has distance
        /// 0 and is not. At 8×8, mode 18 (distance 8) is filtered and mode 19 (distance 7) is not.
        /// </summary>
        private static bool ReferenzFilter(int modus, int groesse)
        {
            if (modus == HevcIntraMode.Dc || groesse == 4)
                return false;

            int abstand = Math.Min(Math.Abs(modus - 26), Math.Abs(modus - 10));
            int schwelle = groesse switch { 8 => 7, 16 => 1, 32 => 0, _ => 10 };
            return abstand > schwelle;
        }

        // ------------------------------------------------------------------
        // Blatt-Berechnung: Vorhersage + Transformation + rekonstruktionstreue Quantisierung.
        // Berechnung und Schreiben sind getrennt – im loco/ts-Modus kommt ein
        // Blatt erst auf die Bitstrom-Reise, wenn die Kosten der Fassung bekannt sind.
        // ------------------------------------------------------------------
        private (int[]? koeff, bool irgendwo) BereiteLumaVor(int x0, int y0, int modus)
        {
            // Prediction reads the current reconstruction, so this must run before the block's own
            // write-back.
            int[] vorhersage = SageLumaVoraus(x0, y0, modus);
            int[] rest = new int[CtbSize * CtbSize];
            for (int y = 0; y < CtbSize; y++)
                for (int x = 0; x < CtbSize; x++)
                    rest[y * CtbSize + x] = _quelleY[(y0 + y) * _width + x0 + x] - vorhersage[y * CtbSize + x];

            // Unsplit luma uses the regular transform without DST at 16×16 and the slice QP.
            int[] koeff = Quant(Fwd(rest, CtbSize, false), CtbSize, _qp);
            return (koeff, HatInhalt(koeff));
        }

        /// <summary>
        /// Chroma leaf of _cw × _cw samples (8 for 4:2:0, 16 for 4:4:4). qpOffset is added to the
        /// luma QP before ChromaQp maps the sum.
        /// </summary>
        private (int[]? koeff, bool irgendwo) BereiteChromaVor(int[] quelle, int[] ebene, int cx0, int cy0, int modus, int qpOffset)
        {
            int c = _cw;
            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(ebene, _chromaWidth, _chromaHeight, cx0, cy0, c, IstRekonstruiertC, ChromaFilter(modus, c), _bitDepth);
            int[] pred = HevcIntraPrediction.Predict(modus, c, refs.Top, refs.Left, refs.Corner, 1, _bitDepth);
            int[] rest = new int[c * c];
            for (int y = 0; y < c; y++)
                for (int x = 0; x < c; x++)
                    rest[y * c + x] = quelle[(cy0 + y) * _chromaWidth + cx0 + x] - pred[y * c + x];

            int[] koeff = Quant(Fwd(rest, c, false), c, ChromaQp(_qp, qpOffset, _format));
            return (koeff, HatInhalt(koeff));
        }

        /// <summary>4:4:4-Farbbilder unterliegen der Referenzglättung, die übrigen Formate nie.</summary>
        private bool ChromaFilter(int modus, int groesse) => Voll && ReferenzFilter(modus, groesse);

        /// <summary>
        /// Writes the final reconstruction of the 16×16 luma block and marks it available. With
        /// null coefficients the prediction alone is stored, as a decoder does for cbf 0. The
        /// references are rebuilt exactly as in BereiteLumaVor, which saw the same neighbourhood.
        /// </summary>
        private void SchreibeLumaZurueck(int x0, int y0, int modus, int[]? koeffizienten)
        {
            HevcReferenceSamples.References r = BaueLumaReferenzen(x0, y0, modus);
            int[] rek = koeffizienten is null
                ? HevcIntraPrediction.Predict(modus, CtbSize, r.Top, r.Left, r.Corner, 0, _bitDepth)
                : Rek(modus, CtbSize, r.Top, r.Left, r.Corner, koeffizienten, _qp, false, transformSkip: false);
            for (int y = 0; y < CtbSize; y++)
                for (int x = 0; x < CtbSize; x++)
                {
                    int idx = (y0 + y) * _width + x0 + x;
                    _luma[idx] = rek[y * CtbSize + x];
                    _rekonstruiert[idx] = true;
                }
        }

        /// <summary>
        /// Writes one chroma block without touching availability flags, so Cr is predicted from the
        /// same neighbourhood as Cb; the caller marks the position afterwards.
        /// </summary>
        private void SchreibeChromaZurueck(int[] ebene, int cx0, int cy0, int modus, int[]? koeffizienten, int qp)
        {
            int c = _cw;
            HevcReferenceSamples.References r = HevcReferenceSamples.Build(ebene, _chromaWidth, _chromaHeight, cx0, cy0, c, IstRekonstruiertC, ChromaFilter(modus, c), _bitDepth);
            int[] rek = koeffizienten is null
                ? HevcIntraPrediction.Predict(modus, c, r.Top, r.Left, r.Corner, 1, _bitDepth)
                : Rek(modus, c, r.Top, r.Left, r.Corner, koeffizienten, qp, false, cIdx: 1);
            for (int y = 0; y < c; y++)
                for (int x = 0; x < c; x++)
                    ebene[(cy0 + y) * _chromaWidth + cx0 + x] = rek[y * c + x];
        }

        /// <summary>
        /// Marks a _cw × _cw square, the chroma leaf size of the unsplit path.
        /// </summary>
        private void MarkiereChromaRekonstruiert(int cx0, int cy0)
        {
            int c = _cw;
            for (int y = 0; y < c; y++)
                for (int x = 0; x < c; x++)
                    _rekonstruiertC[(cy0 + y) * _chromaWidth + cx0 + x] = true;
        }

        // ------------------------------------------------------------------
        // Modussyntax + MPM-Bestimmung wie der Decoder
        // ------------------------------------------------------------------
        private void SchreibeLumaModus(int x0, int y0, int modus)
        {
            // Left and above neighbour modes feed the three-entry candidate list.
            int nebenL = NachbarModus(x0 - 1, y0, x0, y0);
            int nebenO = NachbarModus(x0, y0 - 1, x0, y0);
            int[] kandidaten = HevcIntraMode.BuildCandidateList(nebenL, nebenO);
            // An MPM hit is coded as flag 1 plus mpm_idx in bypass bins: index 0 → 0, index 1 →
            // 10, index 2 → 11.
            int index = Array.IndexOf(kandidaten, modus);

            if (index >= 0)
            {
                _cabac.EncodeDecision(ref _ctx.PrevIntraLumaPredFlag[0], 1);
                if (index == 0) _cabac.EncodeBypass(0);
                else
                {
                    _cabac.EncodeBypass(1);
                    _cabac.EncodeBypass(index == 2 ? 1 : 0);
                }
            }
            else
            {
                _cabac.EncodeDecision(ref _ctx.PrevIntraLumaPredFlag[0], 0);
                // For other modes the candidates are sorted, and the mode is lowered by one for
                // each candidate below it, checked from the largest down. With candidates {0, 1,
                // 26}, mode 30 becomes 29, then 28, then 27, sent as 5 bypass bits. The 32
                // remaining modes fit exactly into 0..31.
                int[] sortiert = (int[])kandidaten.Clone();
                Array.Sort(sortiert);
                int rest = modus;
                for (int k = 2; k >= 0; k--)
                    if (rest > sortiert[k]) rest--;
                _cabac.EncodeBypassBits(rest, 5);
            }
        }

        /// <summary>
        /// Returns DC for neighbours outside the picture, not yet reconstructed, or in a CTB row
        /// above the current one; for cuy 24 the CTB row starts at 16, so ny 15 yields DC.
        /// Otherwise the stored mode of the neighbour's 4×4 unit is returned.
        /// </summary>
        private int NachbarModus(int nx, int ny, int cux, int cuy)
        {
            if (nx < 0 || ny < 0 || nx >= _width || ny >= _height)
                return HevcIntraMode.Dc;
            if (!_rekonstruiert[ny * _width + nx])
                return HevcIntraMode.Dc;
            // oberhalb des aktuellen CTB gilt DC
            if (ny < (cuy & ~(CtbSize - 1)))
                return HevcIntraMode.Dc;
            return _intraModi[(ny >> 2) * _modeStride + (nx >> 2)];
        }

        /// <summary>
        /// Fills the mode grid for every 4×4 unit of the block, clipped at the picture border.
        /// </summary>
        private void SpeichereModus(int x0, int y0, int groesse, int modus)
        {
            for (int y = y0; y < y0 + groesse && y < _height; y += 4)
                for (int x = x0; x < x0 + groesse && x < _width; x += 4)
                    _intraModi[(y >> 2) * _modeStride + (x >> 2)] = modus;
        }

        /// <summary>
        /// Computes one candidate for the non-RD path, writes its reconstruction into the planes
        /// and returns coefficients with cost SSD + lambda·bits. The bits come from the rough
        /// Bitkosten estimate plus a few fixed flag bits. Unsplit 4:2:2 has its own method; split
        /// means four 8×8 nodes, each with four 4×4 luma blocks.
        /// </summary>
        private CuDaten Berechne(int x0, int y0, int modus, bool split)
        {
            // lambda = 0.57 · 2^((QP − 12)/3) on the bit-depth-extended QP; at qp 26 with 8 bits
            // that is 0.57 · 2^(14/3) ≈ 14.5.
            double lambda = 0.57 * Math.Pow(2, (_qp + _qpBd - 12) / 3.0);
            long kosten = 0;
            int bits = 0;
            if (!split && Zwei)
                return BerechneUngeteiltVierZweiZwei(x0, y0, modus, lambda);

            TuKnoten[] knoten;
            if (!split)
            {
                (int[]? lumaKoeff, _) = BereiteLumaVor(x0, y0, modus);
                (int[]? cbKoeff, _) = BereiteChromaVor(_quelleCb, _cb, x0 / _subW, y0 / _subH, modus, 0);
                (int[]? crKoeff, _) = BereiteChromaVor(_quelleCr, _cr, x0 / _subW, y0 / _subH, modus, 0);
                // A block whose coefficients are all zero is treated as cbf 0 and reconstructed
                // from prediction alone.
                bool lg = lumaKoeff is not null && HatInhalt(lumaKoeff), cg = cbKoeff is not null && HatInhalt(cbKoeff), rg = crKoeff is not null && HatInhalt(crKoeff);
                SchreibeLumaZurueck(x0, y0, modus, lg ? lumaKoeff : null);
                SchreibeChromaZurueck(_cb, x0 / _subW, y0 / _subH, modus, cg ? cbKoeff : null, ChromaQp(_qp, 0, _format));
                SchreibeChromaZurueck(_cr, x0 / _subW, y0 / _subH, modus, rg ? crKoeff : null, ChromaQp(_qp, 0, _format));
                // Chroma availability is marked only after both planes are written, keeping Cr's
                // references equal to Cb's.
                MarkiereChromaRekonstruiert(x0 / _subW, y0 / _subH);

                kosten += VerzerrungLuma(x0, y0, CtbSize);
                kosten += VerzerrungChroma(_quelleCb, _cb, x0 / _subW, y0 / _subH, _cw);
                kosten += VerzerrungChroma(_quelleCr, _cr, x0 / _subW, y0 / _subH, _cw);
                // Three bits stand for the cbf flags; each coded block adds its Bitkosten
                // estimate.
                bits += 3 + Bitkosten(lg ? lumaKoeff : null) + Bitkosten(cg ? cbKoeff : null) + Bitkosten(rg ? crKoeff : null);

                TuKnoten einziger = new([new LumaTu(lg ? lumaKoeff : null, false)], cg ? cbKoeff : null, rg ? crKoeff : null, false, false);
                return new CuDaten(false, [einziger], kosten + lambda * bits);
            }

            // geteilt: vier 8×8-Knoten mit je vier 4×4-Lumablöcken
            knoten = new TuKnoten[4];
            for (int tu = 0; tu < 4; tu++)
            {
                // Z-order placement of the 8×8 nodes: tu 0 to 3 start at offsets (0,0), (8,0),
                // (0,8) and (8,8).
                int tx = x0 + ((tu & 1) << 3), ty = y0 + ((tu >> 1) << 3);
                LumaTu[] luma = new LumaTu[4];
                LumaTu cbTu, crTu;

                // At 4:4:4, chroma has luma resolution, so each 4×4 luma block gets a Cb and a Cr
                // 4×4 block at the same coordinates, processed in the order
                // SchreibeGeteiltVierVierVier writes them.
                if (Voll)
                {
                    LumaTu[] cbTus = new LumaTu[4], crTus = new LumaTu[4];
                    for (int q = 0; q < 4; q++)
                    {
                        int qx = tx + ((q & 1) << 2), qy = ty + ((q >> 1) << 2);
                        luma[q] = SetzeLumaViererblock(qx, qy, modus);
                        cbTus[q] = SetzeChromaViererblock(_quelleCb, _cb, qx, qy, modus);
                        crTus[q] = SetzeChromaViererblock(_quelleCr, _cr, qx, qy, modus);
                        MarkiereRekonstruiertC(qx, qy, 4);
                        bits += 4 + Bitkosten(luma[q].Koeff) + Bitkosten(cbTus[q].Koeff) + Bitkosten(crTus[q].Koeff);
                    }
                    kosten += VerzerrungChroma(_quelleCb, _cb, tx, ty, 8);
                    kosten += VerzerrungChroma(_quelleCr, _cr, tx, ty, 8);
                    bits += 3;
                    knoten[tu] = new TuKnoten(luma, null, null, false, false, cbTus, crTus);
                    continue;
                }

                // At 4:2:2, an 8×8 luma node covers 4 chroma columns and 8 rows, coded as two
                // stacked 4×4 blocks per plane with the mapped chroma mode. Cb blocks are marked
                // one after the other; Cr then reuses those flags.
                if (Zwei)
                {
                    for (int q = 0; q < 4; q++)
                    {
                        int qx = tx + ((q & 1) << 2), qy = ty + ((q >> 1) << 2);
                        luma[q] = SetzeLumaViererblock(qx, qy, modus);
                        bits += 2 + Bitkosten(luma[q].Koeff);
                    }

                    int fModus = FarbModus(modus);
                    LumaTu[] cbPaar = new LumaTu[2], crPaar = new LumaTu[2];
                    for (int t = 0; t < 2; t++)
                    {
                        // Chroma x is halved and y is not: the node at luma (8,8) has its chroma
                        // blocks at (4,8) and (4,12).
                        cbPaar[t] = SetzeChromaViererblock(_quelleCb, _cb, tx / 2, ty + t * 4, fModus);
                        MarkiereRekonstruiertC(tx / 2, ty + t * 4, 4);
                    }
                    for (int t = 0; t < 2; t++)
                        crPaar[t] = SetzeChromaViererblock(_quelleCr, _cr, tx / 2, ty + t * 4, fModus);
                    bits += 6 + Bitkosten(cbPaar[0].Koeff) + Bitkosten(cbPaar[1].Koeff) + Bitkosten(crPaar[0].Koeff) + Bitkosten(crPaar[1].Koeff);
                    kosten += VerzerrungChroma(_quelleCb, _cb, tx / 2, ty, 4, 8);
                    kosten += VerzerrungChroma(_quelleCr, _cr, tx / 2, ty, 4, 8);
                    knoten[tu] = new TuKnoten(luma, null, null, false, false, cbPaar, crPaar);
                    continue;
                }

                // At 4:2:0, each node has four 4×4 luma blocks and one 4×4 block per chroma plane
                // at half the node coordinates.
                for (int q = 0; q < 4; q++)
                {
                    int qx = tx + ((q & 1) << 2), qy = ty + ((q >> 1) << 2);
                    luma[q] = SetzeLumaViererblock(qx, qy, modus);
                    bits += 2 + Bitkosten(luma[q].Koeff);
                }
                cbTu = SetzeChromaViererblock(_quelleCb, _cb, tx / 2, ty / 2, modus);
                crTu = SetzeChromaViererblock(_quelleCr, _cr, tx / 2, ty / 2, modus);
                MarkiereRekonstruiertC(tx / 2, ty / 2, 4);
                bits += 5 + Bitkosten(cbTu.Koeff) + Bitkosten(crTu.Koeff);
                kosten += VerzerrungChroma(_quelleCb, _cb, tx / 2, ty / 2, 4);
                kosten += VerzerrungChroma(_quelleCr, _cr, tx / 2, ty / 2, 4);
                // In this layout the single chroma blocks go into CbKoeff/CrKoeff with their skip
                // flags, not into Cb4/Cr4.
                knoten[tu] = new TuKnoten(luma, cbTu.Koeff, crTu.Koeff, cbTu.Skip, crTu.Skip);
            }

            // Luma distortion is taken once over the whole CTB after all four nodes are
            // reconstructed.
            kosten += VerzerrungLuma(x0, y0, CtbSize);
            bits += 3;
            return new CuDaten(true, knoten, kosten + lambda * bits);
        }

        /// <summary>Ungeteiltes 4:2:2-Blatt: ein 16×16-Lumablock und je Farbebene zwei
        /// übereinanderliegende Farbblöcke.</summary>
        private CuDaten BerechneUngeteiltVierZweiZwei(int x0, int y0, int modus, double lambda)
        {
            (int[]? lumaKoeff, _) = BereiteLumaVor(x0, y0, modus);
            // Unsplit 4:2:2: the CTB covers 8 chroma columns and 16 rows, coded per plane as two
            // stacked 8×8 blocks at chroma rows y0 and y0 + 8.
            bool lg = lumaKoeff is not null && HatInhalt(lumaKoeff);
            SchreibeLumaZurueck(x0, y0, modus, lg ? lumaKoeff : null);

            // tx is the chroma x of the CTB. Chroma y equals luma y0 because 4:2:2 keeps full
            // vertical resolution.
            int fModus = FarbModus(modus), cqp = ChromaQp(_qp, 0, _format), tx = x0 / _subW;
            LumaTu[] cbPaar = new LumaTu[2], crPaar = new LumaTu[2];
            for (int t = 0; t < 2; t++)
            {
                (int[]? k, _) = BereiteChromaVor(_quelleCb, _cb, tx, y0 + t * _cw, fModus, 0);
                bool has = k is not null && HatInhalt(k);
                SchreibeChromaZurueck(_cb, tx, y0 + t * _cw, fModus, has ? k : null, cqp);
                // Each Cb block is marked before the next is predicted, so the lower block uses
                // the upper one as reference; Cr then runs with these flags already set.
                MarkiereRekonstruiertC(tx, y0 + t * _cw, _cw);
                cbPaar[t] = new LumaTu(has ? k : null, false);
            }
            for (int t = 0; t < 2; t++)
            {
                (int[]? k, _) = BereiteChromaVor(_quelleCr, _cr, tx, y0 + t * _cw, fModus, 0);
                bool has = k is not null && HatInhalt(k);
                SchreibeChromaZurueck(_cr, tx, y0 + t * _cw, fModus, has ? k : null, cqp);
                crPaar[t] = new LumaTu(has ? k : null, false);
            }

            long kosten = VerzerrungLuma(x0, y0, CtbSize)
                + VerzerrungChroma(_quelleCb, _cb, tx, y0, _cw, _ch)
                + VerzerrungChroma(_quelleCr, _cr, tx, y0, _cw, _ch);
            // Five bits stand for the cbf flags of luma and of the two chroma pairs.
            int bits = 5 + Bitkosten(lg ? lumaKoeff : null) + Bitkosten(cbPaar[0].Koeff) + Bitkosten(cbPaar[1].Koeff) +
                Bitkosten(crPaar[0].Koeff) + Bitkosten(crPaar[1].Koeff);
            TuKnoten einziger = new([new LumaTu(lg ? lumaKoeff : null, false)], null, null, false, false, cbPaar, crPaar);
            return new CuDaten(false, [einziger], kosten + lambda * bits);
        }

        /// <summary>Ein 4×4-Viererblock der Luma – wahlweise gewöhnlich oder transformationsübersprungen (bestimmt über RDO).</summary>
        private LumaTu SetzeLumaViererblock(int x0, int y0, int modus)
        {
            // References are rebuilt from the current reconstruction, so the four blocks of a node
            // must be processed in z-order.
            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(_luma, _width, _height, x0, y0, 4, IstRekonstruiert, ReferenzFilter(modus, 4), _bitDepth);
            int[] pred = HevcIntraPrediction.Predict(modus, 4, refs.Top, refs.Left, refs.Corner, 0, _bitDepth);
            // 16 entries, one per sample of the 4×4 block; CtbSize equals 16 = 4·4.
            int[] rest = new int[CtbSize];
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                    rest[y * 4 + x] = _quelleY[(y0 + y) * _width + x0 + x] - pred[y * 4 + x];

            // The regular candidate uses the DST. A transform-skip candidate is added only when
            // the option is on.
            int[] koeff = Quant(Fwd(rest, 4, true), 4, _qp);
            int[]? skipKoeff = _transformSkip ? Quant(FwdSkip(rest, 4), 4, _qp) : null;

            (int[]? koeff, bool skip, int[] rek, double kosten) gewaehlt = Waehle(pred, koeff, true, false, _qp, 4, 0, refs, modus);
            // Skip replaces the regular transform only when strictly cheaper.
            if (skipKoeff is not null)
            {
                var ts = Waehle(pred, skipKoeff, true, true, _qp, 4, 0, refs, modus);
                if (ts.kosten < gewaehlt.kosten) gewaehlt = ts;
            }
            // The chosen reconstruction is written and marked at once and becomes the reference
            // for the next 4×4 block.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                {
                    int idx = (y0 + y) * _width + x0 + x;
                    _luma[idx] = gewaehlt.rek[y * 4 + x];
                    _rekonstruiert[idx] = true;
                }
            return new LumaTu(gewaehlt.koeff, gewaehlt.skip);
        }

        /// <summary>Ein 4×4-Farbviererblock – wahlweise gewöhnlich oder transformationsübersprungen.</summary>
        private LumaTu SetzeChromaViererblock(int[] quelle, int[] ebene, int cx0, int cy0, int modus)
        {
            // Chroma 4×4 leaf: no reference smoothing, the regular transform without DST, and the
            // chroma QP from ChromaQp with offset 0.
            int qp = ChromaQp(_qp, 0, _format);
            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(ebene, _chromaWidth, _chromaHeight, cx0, cy0, 4, IstRekonstruiertC, false, _bitDepth);
            int[] pred = HevcIntraPrediction.Predict(modus, 4, refs.Top, refs.Left, refs.Corner, 1, _bitDepth);
            int[] rest = new int[CtbSize];
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                    rest[y * 4 + x] = quelle[(cy0 + y) * _chromaWidth + cx0 + x] - pred[y * 4 + x];

            int[] koeff = Quant(Fwd(rest, 4, false), 4, qp);
            int[]? skipKoeff = _transformSkip ? Quant(FwdSkip(rest, 4), 4, qp) : null;

            (int[]? koeff, bool skip, int[] rek, double kosten) gewaehlt = Waehle(pred, koeff, false, false, qp, 4, 1, refs, modus);
            if (skipKoeff is not null)
            {
                var ts = Waehle(pred, skipKoeff, false, true, qp, 4, 1, refs, modus);
                if (ts.kosten < gewaehlt.kosten) gewaehlt = ts;
            }
            // Samples are written, but marking is left to the caller, which marks once after Cb so
            // that Cr sees the same availability.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                    ebene[(cy0 + y) * _chromaWidth + cx0 + x] = gewaehlt.rek[y * 4 + x];
            return new LumaTu(gewaehlt.koeff, gewaehlt.skip);
        }

        /// <summary>
        /// Scores one quantized candidate by rate alone: lambda for this QP times 1 plus the
        /// Bitkosten estimate. An all-zero block returns no coefficients, the unchanged prediction
        /// as reconstruction and cost lambda, so zero results are never coded as residuals.
        /// </summary>
        private (int[]? koeff, bool skip, int[] rek, double kosten) Waehle(int[] pred, int[] koeff, bool useDst, bool skip, int qp, int groesse, int cIdx, HevcReferenceSamples.References refs, int modus)
        {
            // This lambda uses the QP passed in, without the bit-depth offset that Rek adds.
            double lambda = 0.57 * Math.Pow(2, (qp - 12) / 3.0);
            if (!HatInhalt(koeff))
                return (null, false, pred, lambda * 1.0);
            int[] rek = Rek(modus, groesse, refs.Top, refs.Left, refs.Corner, koeff, qp, useDst, cIdx, transformSkip: skip);
            int bits = Bitkosten(koeff);
            return (koeff, skip, rek, lambda * (1 + bits));
        }

        /// <summary>Grobe Bitkosten der Residuen: je Koeffizient Zeichen + Betrag-Rest.</summary>
        private static int Bitkosten(int[]? koeff)
        {
            // Rough estimate: 8 bits per coded block plus 2 + 2n per non-zero coefficient, where n
            // is the bit length of its magnitude. Coefficients 5 and −1 give 8 + (2 + 6) + (2 + 2)
            // = 20; null gives 0.
            if (koeff is null)
                return 0;
            int bits = 8;
            foreach (int v in koeff)
                if (v != 0)
                {
                    // n ends as the bit length of the magnitude: 1 for 1, 2 for 2 and 3, 3 for 4
                    // to 7.
                    int a = Math.Abs(v), n = 0;
                    while (1 << n <= a) n++;
                    bits += 2 + 2 * n;
                }
            return bits;
        }

        /// <summary>
        /// Sum of squared errors between source and reconstruction over a square luma block.
        /// </summary>
        private long VerzerrungLuma(int x0, int y0, int groesse)
        {
            long summe = 0;
            for (int y = 0; y < groesse; y++)
                for (int x = 0; x < groesse; x++)
                {
                    int idx = (y0 + y) * _width + x0 + x;
                    long d = _quelleY[idx] - _luma[idx];
                    summe += d * d;
                }
            return summe;
        }

        private long VerzerrungChroma(int[] quelle, int[] ebene, int cx0, int cy0, int groesse)
            => VerzerrungChroma(quelle, ebene, cx0, cy0, groesse, groesse);

        /// <summary>
        /// Rectangular variant for 4:2:2 chroma, where a CTB's chroma area is twice as high as it
        /// is wide.
        /// </summary>
        private long VerzerrungChroma(int[] quelle, int[] ebene, int cx0, int cy0, int breite, int hoehe)
        {
            long summe = 0;
            for (int y = 0; y < hoehe; y++)
                for (int x = 0; x < breite; x++)
                {
                    int idx = (cy0 + y) * _chromaWidth + cx0 + x;
                    long d = quelle[idx] - ebene[idx];
                    summe += d * d;
                }
            return summe;
        }

        /// <summary>
        /// Marks a groesse × groesse chroma square as available.
        /// </summary>
        private void MarkiereRekonstruiertC(int cx0, int cy0, int groesse)
        {
            for (int y = 0; y < groesse; y++)
                for (int x = 0; x < groesse; x++)
                    _rekonstruiertC[(cy0 + y) * _chromaWidth + cx0 + x] = true;
        }

        /// <summary>
        /// Snapshot of one CTB for the non-RD transform-skip comparison: 16×16 luma samples and
        /// flags plus the _cw × _ch area of both chroma planes and their shared flags. The mode
        /// grid is not saved, since both trials use the same mode.
        /// </summary>
        private (int[] luma, bool[] rek, int[] cb, int[] cr, bool[] rekC) Sichere(int x0, int y0)
        {
            int[] luma = new int[CtbSize * CtbSize];
            bool[] rek = new bool[CtbSize * CtbSize];
            int c = _cw, h = _ch;
            int[] cb = new int[c * h], cr = new int[c * h];
            bool[] rekC = new bool[c * h];
            for (int y = 0; y < CtbSize; y++)
                for (int x = 0; x < CtbSize; x++)
                {
                    int idx = (y0 + y) * _width + x0 + x;
                    luma[y * CtbSize + x] = _luma[idx];
                    rek[y * CtbSize + x] = _rekonstruiert[idx];
                }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < c; x++)
                {
                    int idx = (y0 / _subH + y) * _chromaWidth + x0 / _subW + x;
                    cb[y * c + x] = _cb[idx];
                    cr[y * c + x] = _cr[idx];
                    rekC[y * c + x] = _rekonstruiertC[idx];
                }
            return (luma, rek, cb, cr, rekC);
        }

        /// <summary>
        /// Inverse of Sichere: writes the saved areas back at the same coordinates.
        /// </summary>
        private void StelleHer(int x0, int y0, (int[] luma, bool[] rek, int[] cb, int[] cr, bool[] rekC) stand)
        {
            int c = _cw, h = _ch;
            for (int y = 0; y < CtbSize; y++)
                for (int x = 0; x < CtbSize; x++)
                {
                    int idx = (y0 + y) * _width + x0 + x;
                    _luma[idx] = stand.luma[y * CtbSize + x];
                    _rekonstruiert[idx] = stand.rek[y * CtbSize + x];
                }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < c; x++)
                {
                    int idx = (y0 / _subH + y) * _chromaWidth + x0 / _subW + x;
                    _cb[idx] = stand.cb[y * c + x];
                    _cr[idx] = stand.cr[y * c + x];
                    _rekonstruiertC[idx] = stand.rekC[y * c + x];
                }
        }

        /// <summary>
        /// Writes the non-RD transform tree in the decoder's parse order. cbOben and crOben are the
        /// top-level chroma cbfs, true when any node holds coefficients for that plane; 4:2:2 uses
        /// its own layout.
        /// </summary>
        private void SchreibeTransformbaum(CuDaten daten, int modus)
        {
            bool cbOben = daten.Knoten.Any(k => k.HatCb), crOben = daten.Knoten.Any(k => k.HatCr);
            if (Zwei)
            {
                SchreibeVierZweiZwei(daten, modus, cbOben, crOben);
                return;
            }

            bool voll = Voll;
            // Chroma transform size of the unsplit leaf in log2: 4 (16×16) for 4:4:4, 3 (8×8) for
            // 4:2:0.
            int farbLog = voll ? 4 : 3;
            int chromaScan = HevcResidualCoding.ScanIndex(farbLog, modus, cIdx: 1, voll);

            if (!daten.Split)
            {
                // Teilungskennzeichen nur mit Transformationsüberspringung; CBFs vor den Residuen
                if (_transformSkip)
                    _cabac.EncodeDecision(ref _ctx.SplitTransformFlag[1], 0);
                // Order of an unsplit leaf: cbf_cb, cbf_cr, cbf_luma, then the residuals of luma,
                // Cb and Cr.
                TuKnoten knoten = daten.Knoten[0];
                _cabac.EncodeDecision(ref _ctx.CbfChroma[0], cbOben ? 1 : 0);
                _cabac.EncodeDecision(ref _ctx.CbfChroma[0], crOben ? 1 : 0);
                // Luma cbf uses context 1 at this level; the split levels below use context 0.
                _cabac.EncodeDecision(ref _ctx.CbfLuma[1], knoten.Luma[0].Koeff is not null ? 1 : 0);
                if (knoten.Luma[0].Koeff is not null)
                    HevcResidualEncoder.EncodeResidual(_cabac, _ctx, knoten.Luma[0].Koeff!, 4, 0,
                        HevcResidualCoding.ScanIndex(4, modus, 0, false), _transformSkip);
                if (knoten.CbKoeff is not null)
                    HevcResidualEncoder.EncodeResidual(_cabac, _ctx, knoten.CbKoeff, farbLog, 1, chromaScan, _transformSkip);
                if (knoten.CrKoeff is not null)
                    HevcResidualEncoder.EncodeResidual(_cabac, _ctx, knoten.CrKoeff, farbLog, 2, chromaScan, _transformSkip);
                return;
            }

            // split_transform_flag 1 at CTB level, followed by the top-level chroma cbfs that gate
            // the per-node chroma cbfs.
            _cabac.EncodeDecision(ref _ctx.SplitTransformFlag[1], 1);
            _cabac.EncodeDecision(ref _ctx.CbfChroma[0], cbOben ? 1 : 0);
            _cabac.EncodeDecision(ref _ctx.CbfChroma[0], crOben ? 1 : 0);

            // Scan orders for 4×4 blocks (log2 2), derived from the luma mode for both luma and
            // chroma.
            int lumaScan = HevcResidualCoding.ScanIndex(2, modus, 0, false);
            int cScan = HevcResidualCoding.ScanIndex(2, modus, 1, false);

            if (voll)
            {
                SchreibeGeteiltVierVierVier(daten, cbOben, crOben, lumaScan, cScan);
                return;
            }

            foreach (TuKnoten knoten in daten.Knoten)
            {
                // Each 8×8 node splits again into four 4×4 luma leaves; its chroma cbfs are coded
                // only when the parent flag of that plane is set.
                _cabac.EncodeDecision(ref _ctx.SplitTransformFlag[2], 1);
                if (cbOben) _cabac.EncodeDecision(ref _ctx.CbfChroma[1], knoten.CbKoeff is not null ? 1 : 0);
                if (crOben) _cabac.EncodeDecision(ref _ctx.CbfChroma[1], knoten.CrKoeff is not null ? 1 : 0);
                for (int t = 0; t < 4; t++)
                {
                    LumaTu lt = knoten.Luma[t];
                    _cabac.EncodeDecision(ref _ctx.CbfLuma[0], lt.Koeff is not null ? 1 : 0);
                    if (lt.Koeff is not null)
                        HevcResidualEncoder.EncodeResidual(_cabac, _ctx, lt.Koeff, 2, 0, lumaScan, _transformSkip, lt.Skip);
                    // The node's 4×4 chroma residuals follow the fourth luma block, the position
                    // the decoder expects for 4:2:0 chroma of an 8×8 node.
                    if (t == 3)
                    {
                        if (knoten.CbKoeff is not null)
                            HevcResidualEncoder.EncodeResidual(_cabac, _ctx, knoten.CbKoeff, 2, 1, cScan, _transformSkip, knoten.CbSkip);
                        if (knoten.CrKoeff is not null)
                            HevcResidualEncoder.EncodeResidual(_cabac, _ctx, knoten.CrKoeff, 2, 2, cScan, _transformSkip, knoten.CrSkip);
                    }
                }
            }
        }

        /// <summary>
        /// 4:4:4 split layout: every 4×4 quadrant carries its own Cb and Cr cbfs at context 2,
        /// coded only when the node flag is set, followed by the luma cbf and the three residuals.
        /// </summary>
        private void SchreibeGeteiltVierVierVier(CuDaten daten, bool cbfCbOben, bool cbfCrOben, int lumaScan, int chromaScan)
        {
            foreach (TuKnoten knoten in daten.Knoten)
            {
                _cabac.EncodeDecision(ref _ctx.SplitTransformFlag[2], 1);
                // Here HatCb and HatCr come from the Cb4/Cr4 arrays, so the node flag is 1 when
                // any of the four quadrants holds coefficients.
                bool cb = knoten.HatCb, cr = knoten.HatCr;
                if (cbfCbOben) _cabac.EncodeDecision(ref _ctx.CbfChroma[1], cb ? 1 : 0);
                if (cbfCrOben) _cabac.EncodeDecision(ref _ctx.CbfChroma[1], cr ? 1 : 0);
                for (int q = 0; q < 4; q++)
                {
                    LumaTu cbk = knoten.Cb4![q], crk = knoten.Cr4![q];
                    if (cb) _cabac.EncodeDecision(ref _ctx.CbfChroma[2], cbk.Koeff is not null ? 1 : 0);
                    if (cr) _cabac.EncodeDecision(ref _ctx.CbfChroma[2], crk.Koeff is not null ? 1 : 0);
                    LumaTu lk = knoten.Luma[q];
                    _cabac.EncodeDecision(ref _ctx.CbfLuma[0], lk.Koeff is not null ? 1 : 0);
                    if (lk.Koeff is not null)
                        HevcResidualEncoder.EncodeResidual(_cabac, _ctx, lk.Koeff, 2, 0, lumaScan, _transformSkip, lk.Skip);
                    if (cbk.Koeff is not null)
                        HevcResidualEncoder.EncodeResidual(_cabac, _ctx, cbk.Koeff, 2, 1, chromaScan, _transformSkip, cbk.Skip);
                    if (crk.Koeff is not null)
                        HevcResidualEncoder.EncodeResidual(_cabac, _ctx, crk.Koeff, 2, 2, chromaScan, _transformSkip, crk.Skip);
                }
            }
        }

        /// <summary>
        /// 4:2:2 layout: each chroma area is two stacked blocks with two cbfs per plane, and the
        /// chroma scans use the mode mapped by FarbModus.
        /// </summary>
        private void SchreibeVierZweiZwei(CuDaten daten, int modus, bool cbfCbOben, bool cbfCrOben)
        {
            int fModus = FarbModus(modus);
            if (!daten.Split)
            {
                if (_transformSkip)
                    _cabac.EncodeDecision(ref _ctx.SplitTransformFlag[1], 0);
                TuKnoten knoten = daten.Knoten[0];
                // Unsplit: two cbfs per plane at context 0, then the luma cbf and residual, then
                // both 8×8 Cb residuals and both 8×8 Cr residuals.
                SchreibeKennzeichenpaar(knoten.Cb4!, 0);
                SchreibeKennzeichenpaar(knoten.Cr4!, 0);
                _cabac.EncodeDecision(ref _ctx.CbfLuma[1], knoten.Luma[0].Koeff is not null ? 1 : 0);
                if (knoten.Luma[0].Koeff is not null)
                    HevcResidualEncoder.EncodeResidual(_cabac, _ctx, knoten.Luma[0].Koeff!, 4, 0,
                        HevcResidualCoding.ScanIndex(4, modus, 0, false), _transformSkip);
                SchreibeFarbpaar(knoten.Cb4!, 3, 1, HevcResidualCoding.ScanIndex(3, fModus, 1, false));
                SchreibeFarbpaar(knoten.Cr4!, 3, 2, HevcResidualCoding.ScanIndex(3, fModus, 1, false));
                return;
            }

            // Split: a top-level cbf per plane, then for each 8×8 node the pair cbfs at context 1
            // (only when the top flag is set), four 4×4 luma leaves and the two 4×4 blocks of each
            // chroma plane.
            _cabac.EncodeDecision(ref _ctx.SplitTransformFlag[1], 1);
            _cabac.EncodeDecision(ref _ctx.CbfChroma[0], cbfCbOben ? 1 : 0);
            _cabac.EncodeDecision(ref _ctx.CbfChroma[0], cbfCrOben ? 1 : 0);
            int lumaScan = HevcResidualCoding.ScanIndex(2, modus, 0, false);
            int chromaScan = HevcResidualCoding.ScanIndex(2, fModus, 1, false);
            foreach (TuKnoten knoten in daten.Knoten)
            {
                _cabac.EncodeDecision(ref _ctx.SplitTransformFlag[2], 1);
                if (cbfCbOben) SchreibeKennzeichenpaar(knoten.Cb4!, 1);
                if (cbfCrOben) SchreibeKennzeichenpaar(knoten.Cr4!, 1);
                for (int q = 0; q < 4; q++)
                {
                    LumaTu lk = knoten.Luma[q];
                    _cabac.EncodeDecision(ref _ctx.CbfLuma[0], lk.Koeff is not null ? 1 : 0);
                    if (lk.Koeff is not null)
                        HevcResidualEncoder.EncodeResidual(_cabac, _ctx, lk.Koeff, 2, 0, lumaScan, _transformSkip, lk.Skip);
                }
                SchreibeFarbpaar(knoten.Cb4!, 2, 1, chromaScan);
                SchreibeFarbpaar(knoten.Cr4!, 2, 2, chromaScan);
            }
        }

        /// <summary>
        /// Two cbfs with the context of the given depth, upper block first.
        /// </summary>
        private void SchreibeKennzeichenpaar(LumaTu[] paar, int tiefe)
        {
            _cabac.EncodeDecision(ref _ctx.CbfChroma[tiefe], paar[0].Koeff is not null ? 1 : 0);
            _cabac.EncodeDecision(ref _ctx.CbfChroma[tiefe], paar[1].Koeff is not null ? 1 : 0);
        }

        /// <summary>
        /// Writes residuals for those blocks of a pair that carry coefficients, upper block first.
        /// </summary>
        private void SchreibeFarbpaar(LumaTu[] paar, int log2, int cIdx, int scan)
        {
            foreach (LumaTu lt in paar)
                if (lt.Koeff is not null)
                    HevcResidualEncoder.EncodeResidual(_cabac, _ctx, lt.Koeff, log2, cIdx, scan, _transformSkip, lt.Skip);
        }

        // ------------------------------------------------------------------
        // Verzerrungs-Bitraten-Optimierung
        private double LambdaRd => 0.57 * Math.Pow(2, (_qp + _qpBd - 12) / 3.0);

        /// <summary>
        /// CU depth per 4×4 unit (0 for 16×16, 1 for 8×8), laid out like _intraModi. It is
        /// allocated on first use in CodiereBaumblockRd, and SichereBereich and StelleBereichHer
        /// copy it, so they need that allocation.
        /// </summary>
        private int[] _cuTiefe = null!;

        /// <summary>
        /// Compares one 16×16 CU with four 8×8 CUs. The split context is taken before any trial
        /// changes depths. Each trial starts from the saved state, and the unsplit result is saved
        /// so it can be restored if it wins. Split wins only when strictly cheaper, and then the
        /// planes already hold its trials. Syntax is written only after the decision.
        /// </summary>
        private void CodiereBaumblockRd(int x0, int y0)
        {
            _cuTiefe ??= new int[_modeStride * ((_height + 3) / 4 + 1)];
            double lambda = LambdaRd;
            int kontext = SplitCuKontext(x0, y0);
            Bereich ausgangsstand = SichereBereich(x0, y0, CtbSize);
            CuWahl ganz = EntscheideCu(x0, y0, 4, 0);
            // Estimated bits of split flag 0 from the current context state, weighted by lambda.
            double kostenGanz = ganz.Kosten + lambda * HevcCabacEncoder.GeschaetzteBits(_ctx.SplitCuFlag[kontext], 0);
            Bereich ganzStand = SichereBereich(x0, y0, CtbSize);
            StelleBereichHer(ausgangsstand);
            CuWahl[] viertel = new CuWahl[4];
            double kostenGeteilt = lambda * HevcCabacEncoder.GeschaetzteBits(_ctx.SplitCuFlag[kontext], 1);
            for (int k = 0; k < 4; k++)
            {
                viertel[k] = EntscheideCu(x0 + ((k & 1) << 3), y0 + ((k >> 1) << 3), 3, 1);
                // Each 8×8 CU adds the estimated bits of part_mode bin 1, which SchreibeCuRd
                // writes for 8×8 CUs. The quarters are decided in z-order, each seeing the
                // reconstruction the previous ones left.
                kostenGeteilt += viertel[k].Kosten + lambda * HevcCabacEncoder.GeschaetzteBits(_ctx.PartMode[0], 1);
            }
            bool teilen = kostenGeteilt < kostenGanz;
            if (!teilen)
                StelleBereichHer(ganzStand);
            _cabac.EncodeDecision(ref _ctx.SplitCuFlag[kontext], teilen ? 1 : 0);
            if (!teilen)
            {
                SchreibeCuRd(ganz);
                return;
            }
            foreach (CuWahl cu in viertel)
                SchreibeCuRd(cu);
        }

        /// <summary>Kontext des split_cu_flag: Anzahl der tiefer geteilten Nachbarn links und oben.</summary>
        private int SplitCuKontext(int x0, int y0)
        {
            // Counts the left and above neighbours with depth > 0; neighbours outside the picture
            // do not count. A split left neighbour with an unsplit one above gives 1.
            int kontext = 0;
            if (x0 > 0 && _cuTiefe[(y0 >> 2) * _modeStride + ((x0 - 1) >> 2)] > 0)
                kontext++;
            if (y0 > 0 && _cuTiefe[((y0 - 1) >> 2) * _modeStride + (x0 >> 2)] > 0)
                kontext++;
            return kontext;
        }

        /// <summary>
        /// Records the depth for every 4×4 unit of the CU, for later context derivation.
        /// </summary>
        private void SetzeTiefe(int x0, int y0, int groesse, int tiefe)
        {
            for (int y = y0; y < y0 + groesse; y += 4)
                for (int x = x0; x < x0 + groesse; x += 4)
                    _cuTiefe[(y >> 2) * _modeStride + (x >> 2)] = tiefe;
        }

        /// <summary>Wählt den Intra-Modus einer CU: Vorauswahl über Hadamard-Kosten,
        /// dann volle Verzerrungs-Bitraten-Kosten der Kandidaten.</summary>
        private CuWahl EntscheideCu(int x0, int y0, int log2, int tiefe)
        {
            int groesse = 1 << log2;
            double lambda = LambdaRd;
            // The MPM list is built once from the neighbours and reused for every mode cost
            // estimate.
            int[] mpm = HevcIntraMode.BuildCandidateList(NachbarModus(x0 - 1, y0, x0, y0), NachbarModus(x0, y0 - 1, x0, y0));

            (double kosten, int modus)[] mitTeilung = new (double, int)[35];
            // Stage one: for all 35 modes, the Hadamard cost of the residual plus sqrt(lambda)
            // times the estimated mode bits.
            for (int m = 0; m <= 34; m++)
            {
                HevcReferenceSamples.References refs = HevcReferenceSamples.Build(
                    _luma, _width, _height, x0, y0, groesse, IstRekonstruiert, ReferenzFilter(m, groesse), _bitDepth);
                int[] pred = HevcIntraPrediction.Predict(m, groesse, refs.Top, refs.Left, refs.Corner, 0, _bitDepth);
                mitTeilung[m] = (Hadamard(x0, y0, groesse, pred) + Math.Sqrt(lambda) * ModusBits(m, mpm), m);
            }
            // Keeps the three cheapest modes (ties broken by lower mode), appends the three MPMs
            // and removes duplicates, giving 3 to 6 candidates in that order.
            int[] modi = mitTeilung.OrderBy(k => k.kosten).ThenBy(k => k.modus).Take(GrobeKandidaten)
                .Select(k => k.modus).Concat(mpm).Distinct().ToArray();

            // Kandidaten mit vollen Kosten vergleichen und den Stand des besten behalten.
            Bereich ausgangsstand = SichereBereich(x0, y0, groesse);
            CuWahl? beste = null;
            Bereich? bester = null;
            foreach (int modus in modi)
            {
                // Every candidate starts from the same state. Its mode and depth are stored before
                // the tree is computed, so the winner's snapshot carries them.
                StelleBereichHer(ausgangsstand);
                SpeichereModus(x0, y0, groesse, modus);
                SetzeTiefe(x0, y0, groesse, tiefe);
                RdKnoten baum = BerechneRdBaum(x0, y0, log2, 0, modus, FarbModus(modus));
                // Full cost is the tree cost plus lambda times the mode bits; since only a
                // strictly lower cost replaces the best, the earlier candidate wins ties.
                double split = baum.Kosten + lambda * ModusBits(modus, mpm);
                if (beste is null || split < beste.Kosten)
                {
                    beste = new CuWahl(x0, y0, log2, modus, baum, split);
                    // The winning state is saved right away, because later candidates overwrite
                    // the planes.
                    bester = SichereBereich(x0, y0, groesse);
                }
            }
            // Leaves planes, flags, modes and depths exactly as the best candidate produced them.
            StelleBereichHer(bester!);
            return beste!;
        }

        /// <summary>Geschätzte Bits des Luma-Modus: MPM-Kennzeichen plus 1, 2 oder 5 Bypass-Bits.</summary>
        private double ModusBits(int modus, int[] mpm)
        {
            // Mirrors SchreibeLumaModus: the flag estimate plus 1 bit for MPM index 0, 2 for index
            // 1 or 2, and 5 for all other modes.
            int index = Array.IndexOf(mpm, modus);
            return HevcCabacEncoder.GeschaetzteBits(_ctx.PrevIntraLumaPredFlag[0], index >= 0 ? 1 : 0) +
                (index < 0 ? 5.0 : index == 0 ? 1.0 : 2.0);
        }

        /// <summary>
        /// SATD over all 4×4 sub-blocks of the block, halved at the end; a residual of 1 in every
        /// sample of one 4×4 block sums to 16 and gives 8.
        /// </summary>
        private double Hadamard(int x0, int y0, int groesse, int[] pred)
        {
            double summe = 0;
            // One 16-element buffer reused for each 4×4 sub-block.
            int[] rest = new int[CtbSize];
            for (int by = 0; by < groesse; by += 4)
                for (int bx = 0; bx < groesse; bx += 4)
                {
                    for (int y = 0; y < 4; y++)
                        for (int x = 0; x < 4; x++)
                            rest[y * 4 + x] = _quelleY[(y0 + by + y) * _width + x0 + bx + x] - pred[(by + y) * groesse + bx + x];
                    summe += Hadamard4(rest);
                }

            return summe / 2;
        }

        /// <summary>
        /// Unnormalised 4×4 Hadamard transform: butterflies along each row into tmp, then down each
        /// column, summing the absolute results.
        /// </summary>
        private static int Hadamard4(int[] d)
        {
            Span<int> tmp = stackalloc int[16];
            for (int r = 0; r < 4; r++)
            {
                int a0 = d[r * 4], a1 = d[r * 4 + 1], a2 = d[r * 4 + 2], a3 = d[r * 4 + 3];
                int s0 = a0 + a1, s1 = a2 + a3, d0 = a0 - a1, d1 = a2 - a3;
                tmp[r * 4] = s0 + s1; tmp[r * 4 + 1] = s0 - s1; tmp[r * 4 + 2] = d0 + d1; tmp[r * 4 + 3] = d0 - d1;
            }
            int summe = 0;
            for (int j = 0; j < 4; j++)
            {
                int t0 = tmp[j], t1 = tmp[4 + j], t2 = tmp[8 + j], t3 = tmp[12 + j];
                int s0 = t0 + t1, s1 = t2 + t3, d0 = t0 - t1, d1 = t2 - t3;
                summe += Math.Abs(s0 + s1) + Math.Abs(s0 - s1) + Math.Abs(d0 + d1) + Math.Abs(d0 - d1);
            }
            return summe;
        }

        /// <summary>Entscheidung im Transformationsbaum: Blatt gegen Teilung in vier Kinder.</summary>
        private RdKnoten BerechneRdBaum(int x, int y, int log2, int tiefe, int lumaModus, int farbModus)
        {
            double lambda = LambdaRd;
            int groesse = 1 << log2;
            // Splitting is allowed while the block is larger than 4×4 and depth is below
            // MaxTrafoTiefe, so a 16×16 CU can go to 8×8 and then to 4×4.
            bool darfSplit = log2 > 2 && tiefe < MaxTrafoTiefe;

            // The entry state is saved only when a split will be tried.
            Bereich? eingangsstand = darfSplit ? SichereBereich(x, y, groesse) : null;
            RdKnoten blatt = RechneBlatt(x, y, log2, tiefe, lumaModus, farbModus);
            if (!darfSplit)
                return blatt;

            // The cost of split flag 0 uses context 5 − log2: 1 for 16×16, 2 for 8×8.
            blatt.Kosten += lambda * HevcCabacEncoder.GeschaetzteBits(_ctx.SplitTransformFlag[5 - log2], 0);

            // The leaf result is saved and the entry state restored, so the children predict from
            // the same neighbourhood the leaf saw.
            Bereich blattstand = SichereBereich(x, y, groesse);
            StelleBereichHer(eingangsstand!);
            int halb = groesse >> 1;
            RdKnoten[] kinder = new RdKnoten[4];
            double geteilt = lambda * HevcCabacEncoder.GeschaetzteBits(_ctx.SplitTransformFlag[5 - log2], 1);
            for (int k = 0; k < 4; k++)
            {
                // Children in z-order at half size; each recursion leaves its reconstruction in
                // place for the next child.
                kinder[k] = BerechneRdBaum(x + (k & 1) * halb, y + (k >> 1) * halb, log2 - 1, tiefe + 1, lumaModus, farbModus);
                geteilt += kinder[k].Kosten;
            }
            RdKnoten teil = new() { Geteilt = true, Kinder = kinder };
            if (!Voll && log2 == 3)
            {
                // Farbe wird bei 8×8 nicht weiter geteilt; die 4×4-Farbblöcke gehören zum Elternknoten
                (LumaTu[] cbTus, LumaTu[] crTus, double cbKosten, double crKosten) = RechneFarbe(x, y, 2, farbModus);
                teil.Cb = cbTus;
                teil.Cr = crTus;
                // RechneFarbe returns the summed distortion and summed bits of both planes as its
                // third and fourth values, so this adds distortion plus lambda times bits.
                geteilt += cbKosten + lambda * crKosten;
            }
            teil.Kosten = geteilt;

            // Ties keep the leaf; choosing it restores the saved leaf state over the children's
            // reconstruction.
            if (blatt.Kosten <= teil.Kosten)
            {
                StelleBereichHer(blattstand);
                return blatt;
            }
            return teil;
        }

        /// <summary>
        /// Chroma leaves of both planes at chroma coordinates x/_subW and y/_subH; 4:2:2 codes two
        /// vertically stacked blocks per plane, other formats one. Each block adds one bit for its
        /// cbf. Only Cb blocks mark availability, which Cr then shares.
        /// </summary>
        private (LumaTu[] cb, LumaTu[] cr, double kosten, double bits) RechneFarbe(int x, int y, int log2C, int farbModus)
        {
            int paar = Zwei ? 2 : 1, c = 1 << log2C, cx0 = x / _subW, cy0 = y / _subH;
            LumaTu[] cb = new LumaTu[paar], cr = new LumaTu[paar];
            double kosten = 0, bits = 0;
            for (int t = 0; t < paar; t++)
            {
                (int[]? koeff, bool skip, double kosten2, double bits2)
                    = SetzeBlockRd(_quelleCb, _cb, _chromaWidth, _chromaHeight, cx0, cy0 + t * c, log2C, farbModus, 1);
                MarkiereRekonstruiertC(cx0, cy0 + t * c, c);
                cb[t] = new LumaTu(koeff, skip);
                kosten += kosten2;
                bits += bits2 + 1;
            }
            for (int t = 0; t < paar; t++)
            {
                (int[]? koeff, bool skip, double kosten2, double bits2)
                    = SetzeBlockRd(_quelleCr, _cr, _chromaWidth, _chromaHeight, cx0, cy0 + t * c, log2C, farbModus, 2);
                cr[t] = new LumaTu(koeff, skip);
                kosten += kosten2;
                bits += bits2 + 1;
            }
            return (cb, cr, kosten, bits);
        }

        /// <summary>Ein Transformationsblatt: wahlweise gewöhnlich oder transformationsübersprungen.</summary>
        private (int[]? koeff, bool skip, double verzerrung, double bits) SetzeBlockRd(int[] quelle, int[] ebene, int breite, int hoehe, int x0, int y0, int log2, int modus, int cIdx)
        {
            // Generic RD leaf for any plane and size: luma uses ReferenzFilter and the luma flags,
            // chroma uses ChromaFilter and the chroma flags.
            int groesse = 1 << log2;
            double lambda = LambdaRd;
            bool filter = cIdx == 0 ? ReferenzFilter(modus, groesse) : ChromaFilter(modus, groesse);
            Func<int, int, bool> istRek = cIdx == 0 ? IstRekonstruiert : IstRekonstruiertC;

            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(
                ebene, breite, hoehe, x0, y0, groesse, istRek, filter, _bitDepth);
            int[] pred = HevcIntraPrediction.Predict(modus, groesse, refs.Top, refs.Left, refs.Corner, cIdx, _bitDepth);

            int[] rest = new int[groesse * groesse];
            for (int y = 0; y < groesse; y++)
                for (int x = 0; x < groesse; x++)
                    rest[y * groesse + x] = quelle[(y0 + y) * breite + x0 + x] - pred[y * groesse + x];

            int qpFarb = cIdx == 0 ? _qp : ChromaQp(_qp, 0, _format);
            bool useDst = cIdx == 0 && groesse == 4; // Luma-4×4-Intra ⇒ DST

            int[]? besteKoeffs = null;
            bool besteSkip = false;
            int[] beste = pred;
            double besteBits = 0;
            // The baseline is prediction with no residual; a coded candidate must beat this SSD.
            double kosten = Verzerrung(quelle, breite, x0, y0, groesse, pred); // CBF-Bits ohne Koeffizienten zählen wir nicht

            // Zunächst die klassische Transformation prüfen, die Transformationsüberspringung
            // nur als Alternative wählen, wenn ihre Kosten kleiner sind.
            var versuche = new List<(int[] koeff, bool skip)> { (Quant(Fwd(rest, groesse, useDst), groesse, qpFarb), false) };
            // Transform skip is tried only for 4×4 blocks and only when the option is on.
            if (_transformSkip && groesse == 4)
                versuche.Add((Quant(FwdSkip(rest, 4), 4, qpFarb), true));

            foreach ((int[] koeff, bool skip) in versuche)
            {
                // An all-zero quantization cannot be coded as a residual and would reproduce the
                // baseline, so it is skipped.
                if (!HatInhalt(koeff))
                    continue;
                int[] rek = Rek(modus, groesse, refs.Top, refs.Left, refs.Corner, koeff, qpFarb, useDst, cIdx, skip);
                // Bits come from a counting-only run of the real residual coder.
                double bits = ZaehleKoeffizienten(koeff, log2, cIdx, modus, skip);
                double kosten2 = Verzerrung(quelle, breite, x0, y0, groesse, rek) + lambda * bits;
                // Only strictly lower cost replaces the current best, so on a tie the earlier
                // entry (baseline, then regular transform) stays.
                if (kosten2 < kosten)
                {
                    kosten = kosten2;
                    beste = rek;
                    besteKoeffs = koeff;
                    besteSkip = skip;
                    besteBits = bits;
                }
            }

            // Luma marks its own availability here; chroma positions are marked by the caller once
            // for both planes.
            for (int y = 0; y < groesse; y++)
                for (int x = 0; x < groesse; x++)
                {
                    int idx = (y0 + y) * breite + x0 + x;
                    ebene[idx] = beste[y * groesse + x];
                    if (cIdx == 0)
                        _rekonstruiert[idx] = true;
                }

            // Returns the distortion without the lambda term, so callers combine distortion and
            // bits with their own weights.
            return (besteKoeffs, besteSkip, Verzerrung(quelle, breite, x0, y0, groesse, beste), besteBits);
        }

        /// <summary>
        /// SSD of a square block; the compared array is laid out groesse × groesse, the source with
        /// stride breite.
        /// </summary>
        private static double Verzerrung(int[] quelle, int breite, int x0, int y0, int groesse, int[] rek)
        {
            long summe = 0;
            for (int y = 0; y < groesse; y++)
                for (int x = 0; x < groesse; x++)
                {
                    long d = quelle[(y0 + y) * breite + x0 + x] - rek[y * groesse + x];
                    summe += d * d;
                }
            return summe;
        }

        /// <summary>Zählt die Bits der Residuenkodierung mit einer Kopie der Kontextmodelle.</summary>
        private double ZaehleKoeffizienten(int[] koeff, int log2, int cIdx, int modus, bool skip)
        {
            // Runs the real residual coder on a counting-only encoder with cloned contexts, so the
            // live contexts and output stay unchanged while the count reflects the current context
            // states.
            var z = HevcCabacEncoder.NurZaehlen();
            int scan = HevcResidualCoding.ScanIndex(log2, modus, cIdx, Voll);
            HevcResidualEncoder.EncodeResidual(z, _ctx.Clone(), koeff, log2, cIdx, scan, _transformSkip, skip);
            return z.GezaehlteBits;
        }

        /// <summary>Schreibt eine entschiedene CU in den CABAC-Strom.</summary>
        private void SchreibeCuRd(CuWahl cu)
        {
            // part_mode is coded only for 8×8 CUs, matching the part_mode bits estimated in
            // CodiereBaumblockRd.
            if (cu.Log2 == 3)
                _cabac.EncodeDecision(ref _ctx.PartMode[0], 1); // PART_2Nx2N

            // Mode syntax is written in coding order, so the MPM derivation sees the same
            // neighbour modes the decisions used.
            SchreibeLumaModus(cu.X, cu.Y, cu.Modus);
            _cabac.EncodeDecision(ref _ctx.IntraChromaPredMode[0], 0); // DM-Modus

            // Writes the decided transform tree from depth 0, with the chroma mode given by
            // FarbModus.
            SchreibeRdBaum(cu.Baum, cu.Log2, 0, 1, 1, cu.Modus, FarbModus(cu.Modus), null, 0);
        }

        /// <summary>
        /// Writes the residuals of the chroma blocks a node holds, all Cb blocks first and then all
        /// Cr blocks, with one scan order from the chroma mode and size.
        /// </summary>
        private void SchreibeFarbbloecke(RdKnoten traeger, int log2C, int farbModus)
        {
            int scan = HevcResidualCoding.ScanIndex(log2C, farbModus, 1, Voll);
            (LumaTu[] bloecke, int cIdx)[] farbebenen =
            [
                (traeger.Cb!, 1),
                (traeger.Cr!, 2),
            ];
            foreach ((LumaTu[] bloecke, int cIdx) in farbebenen)
                foreach (LumaTu b in bloecke)
                    if (b.Koeff is not null)
                        HevcResidualEncoder.EncodeResidual(_cabac, _ctx, b.Koeff, log2C, cIdx, scan, _transformSkip, b.Skip);
        }

        /// <summary>
        /// Packs the cbfs of a block list into bits, block q at bit q: [coded, none] gives 1 and
        /// [none, coded] gives 2. Without a list, the given flag becomes 0 or 1.
        /// </summary>
        private static int Kennzeichen(LumaTu[]? eigene, bool irgendwo)
        {
            if (eigene is null)
                return irgendwo ? 1 : 0;
            int bits = 0;
            for (int q = 0; q < eigene.Length; q++)
                if (eigene[q].Koeff is not null)
                    bits |= 1 << q;
            return bits;
        }

        /// <summary>Sichert Luma, beide Farbebenen, die Rekonstruktionskennzeichen sowie Modi und Tiefen eines Bereichs.</summary>
        private Bereich SichereBereich(int x0, int y0, int groesse)
        {
            // The chroma area follows the subsampling: an 8×8 luma block at (8,8) in 4:2:0 maps to
            // a 4×4 chroma block at (4,4).
            int c = groesse / _subW, h = groesse / _subH, cx0 = x0 / _subW, cy0 = y0 / _subH;

            int[] luma = new int[groesse * groesse];
            bool[] rek = new bool[groesse * groesse];
            for (int y = 0; y < groesse; y++)
            {
                Array.Copy(_luma, (y0 + y) * _width + x0, luma, y * groesse, groesse);
                Array.Copy(_rekonstruiert, (y0 + y) * _width + x0, rek, y * groesse, groesse);
            }

            int[] cb = new int[c * h], cr = new int[c * h];
            bool[] rekC = new bool[c * h];
            for (int y = 0; y < h; y++)
            {
                Array.Copy(_cb, (cy0 + y) * _chromaWidth + cx0, cb, y * c, c);
                Array.Copy(_cr, (cy0 + y) * _chromaWidth + cx0, cr, y * c, c);
                Array.Copy(_rekonstruiertC, (cy0 + y) * _chromaWidth + cx0, rekC, y * c, c);
            }

            // Modes and depths are copied per 4×4 unit, n = groesse / 4 units per row.
            int n = groesse / 4;
            int[] modi = new int[n * n], tiefen = new int[n * n];
            for (int y = 0; y < n; y++)
            {
                Array.Copy(_intraModi, ((y0 >> 2) + y) * _modeStride + (x0 >> 2), modi, y * n, n);
                Array.Copy(_cuTiefe, ((y0 >> 2) + y) * _modeStride + (x0 >> 2), tiefen, y * n, n);
            }
            return new Bereich(x0, y0, groesse, luma, rek, cb, cr, rekC, modi, tiefen);
        }

        private void StelleBereichHer(Bereich b)
        {
            // Copies every saved array back row by row to the same coordinates; one Bereich can be
            // restored several times.
            int c = b.Groesse / _subW, h = b.Groesse / _subH, cx0 = b.X / _subW, cy0 = b.Y / _subH;
            for (int y = 0; y < b.Groesse; y++)
            {
                Array.Copy(b.Luma, y * b.Groesse, _luma, (b.Y + y) * _width + b.X, b.Groesse);
                Array.Copy(b.Rek, y * b.Groesse, _rekonstruiert, (b.Y + y) * _width + b.X, b.Groesse);
            }
            for (int y = 0; y < h; y++)
            {
                Array.Copy(b.Cb, y * c, _cb, (cy0 + y) * _chromaWidth + cx0, c);
                Array.Copy(b.Cr, y * c, _cr, (cy0 + y) * _chromaWidth + cx0, c);
                Array.Copy(b.RekC, y * c, _rekonstruiertC, (cy0 + y) * _chromaWidth + cx0, c);
            }
            int n = b.Groesse / 4;
            for (int y = 0; y < n; y++)
            {
                Array.Copy(b.Modi, y * n, _intraModi, ((b.Y >> 2) + y) * _modeStride + (b.X >> 2), n);
                Array.Copy(b.Tiefen, y * n, _cuTiefe, ((b.Y >> 2) + y) * _modeStride + (b.X >> 2), n);
            }
        }

        /// <summary>
        /// Coefficients of one transform block and its skip flag; null means cbf 0. Chroma blocks
        /// use this type too.
        /// </summary>
        private sealed record LumaTu(int[]? Koeff, bool Skip);

        /// <summary>
        /// One node of the non-RD transform tree. Luma holds one 16×16 block or four 4×4 blocks;
        /// single chroma blocks go into CbKoeff/CrKoeff, while 4:4:4 quadrants and 4:2:2 pairs go
        /// into Cb4/Cr4.
        /// </summary>
        private sealed record TuKnoten(LumaTu[] Luma, int[]? CbKoeff, int[]? CrKoeff, bool CbSkip, bool CrSkip,
            LumaTu[]? Cb4 = null, LumaTu[]? Cr4 = null)
        {
            public bool HatCb => CbKoeff is not null || Cb4 is not null && Array.Exists(Cb4, t => t.Koeff is not null);
            public bool HatCr => CrKoeff is not null || Cr4 is not null && Array.Exists(Cr4, t => t.Koeff is not null);
        }

        /// <summary>
        /// A complete non-RD candidate for a CU: split choice, nodes and cost SSD + lambda·bits.
        /// </summary>
        private sealed record CuDaten(bool Split, TuKnoten[] Knoten, double Kosten);

        /// <summary>
        /// Node of the RD transform tree. Kosten stays settable because a parent adds split-flag
        /// bits after construction, and Cb and Cr are attached after the children exist.
        /// </summary>
        private sealed class RdKnoten
        {
            public bool Geteilt { get; init; }
            public RdKnoten[]? Kinder { get; init; }
            public int[]? Luma { get; init; }
            public bool LumaSkip { get; init; }
            public LumaTu[]? Cb { get; set; }
            public LumaTu[]? Cr { get; set; }
            public double Kosten { get; set; }
            /// <summary>
            /// True when this node or any descendant holds a coded Cb block; IrgendCr does the same
            /// for Cr.
            /// </summary>
            public bool IrgendCb => (Cb?.Any(b => b.Koeff is not null) == true) || Kinder?.Any(k => k.IrgendCb) == true;
            public bool IrgendCr => (Cr?.Any(b => b.Koeff is not null) == true) || Kinder?.Any(k => k.IrgendCr) == true;
        }

        /// <summary>
        /// A decided CU: position, size in log2, luma mode, transform tree and total cost including
        /// mode bits.
        /// </summary>
        private sealed record CuWahl(int X, int Y, int Log2, int Modus, RdKnoten Baum, double Kosten);

        /// <summary>
        /// Saved state of a square area: luma and chroma samples, availability flags, and the modes
        /// and depths of its 4×4 units.
        /// </summary>
        private sealed record Bereich(int X, int Y, int Groesse, int[] Luma, bool[] Rek, int[] Cb, int[] Cr, bool[] RekC,
            int[] Modi, int[] Tiefen);
    }
}
