/*
 * Encodes an 8- or 10-bit RGBA picture as a single-slice intra HEVC still. Colour conversion and
 * chroma subsampling first fill source planes. A SliceEncoder then walks the 16×16 CTBs in raster
 * order, writing SAO syntax and a coding tree per CTB through one CABAC engine, and the slice data
 * is wrapped with a slice header into an IDR NAL unit. Each block decision reconstructs into
 * shared buffers (samples, availability flags, a 4×4-cell mode map and, for RDO, a depth map), so
 * later blocks predict from what a decoder rebuilds; trial decisions save and restore those
 * buffers. With SAO on, the first encode is decoded, SAO is chosen per CTB group and a second
 * SliceEncoder encodes again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Vp8Codec;

namespace AlnoTo.Imaging;

/// <summary>
/// Hand-rolled intra-only HEVC encoder for still pictures.
/// Produces VPS + SPS + PPS + one coded IDR slice made of 16×16 CTBs.
///
/// Scope:
/// <list type="bullet">
/// <item>4:2:0, 4:2:2 and 4:4:4 chroma, 8- and 10-bit input.</item>
/// <item>Default path: one 16×16 CU per CTB, luma mode picked by SAD over
/// DC, planar and the 33 angular directions; chroma uses the luma mode.
/// With transform skip enabled the encoder also tries four 8×8 transform
/// units of 4×4 blocks (per-block choice between transform and skip) and
/// keeps the tree with the lower <c>D + λ·R</c> estimate.</item>
/// <item><b>Encoder RDO</b> (opt-in <c>rateDistortion: true</c>): 16×16 CU
/// against four 8×8 CUs, SATD-based mode shortlist plus the most probable
/// modes, recursive transform-tree split decisions, all costed with CABAC
/// bit estimates.</item>
/// <item><b>SAO</b> (<c>sao: true</c>): the first encode is decoded again,
/// SAO parameters are chosen for groups of up to 4×4 CTBs (the other CTBs
/// of a group merge left or up), and the picture is re-encoded with them.
/// When no group gains from SAO the first encode is kept.</item>
/// </list>
/// </summary>
public static partial class HevcIntraEncoder
{
    /// <summary>CTB edge length in luma samples.</summary>
    public const int CtbSize = 16;

    /// <summary>Region edge length in CTBs.</summary>
    public const int RegionInCtbs = 4;

    /// <summary>
    /// Encodes a picture (must be a whole number of 16-pixel CTBs on each
    /// axis) into HEVC parameter sets and one coded slice.
    /// </summary>
    public static HevcEncodeResult Encode(RgbaImage image, int qp = 26, bool sao = true, bool transformSkip = false,
        HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, bool rateDistortion = false)
    {
        // Null images are rejected before any size is read. The 8 passed here is the bit depth
        // that the SPS, the quantiser offset and the colour conversion will all use.
        ArgumentNullException.ThrowIfNull(image);
        return Encode(new EncodeInput(image, null, 8, image.Width, image.Height), qp, sao, transformSkip, chromaFormat, rateDistortion);
    }

    /// <summary>
    /// 10-bit variant: 16-bit RGBA source, coded with 10-bit samples.
    /// </summary>
    public static HevcEncodeResult Encode10Bit(Rgba64Image image, int qp = 26, bool sao = true, bool transformSkip = false,
        HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, bool rateDistortion = false)
    {
        // The 8-bit image slot is left null, which makes ConvertSource take the scaled 16-bit
        // conversion branch.
        ArgumentNullException.ThrowIfNull(image);
        return Encode(new EncodeInput(null, image, 10, image.Width, image.Height), qp, sao, transformSkip, chromaFormat, rateDistortion);
    }

    private static HevcEncodeResult Encode(EncodeInput source, int qp, bool sao, bool transformSkip,
        HevcChromaFormat chromaFormat, bool rateDistortion)
    {
        // QP outside 0..51 is rejected before any bitstream is written. For 10-bit input the
        // quantiser, reconstruction and lambda later add qpBdOffset (12) on top of this value.
        if (qp is < 0 or > 51) throw new ArgumentException($"qp {qp} invalid for HEVC.", nameof(qp));
        // The range check relies on the enum order, with 4:2:0 lowest and 4:4:4 highest.
        if (chromaFormat is < HevcChromaFormat.Yuv420 or > HevcChromaFormat.Yuv444)
            throw new ArgumentOutOfRangeException(nameof(chromaFormat), chromaFormat, "Unsupported chroma format.");
        // Parameter sets are built once and serve both passes, because none of their arguments
        // depend on the SAO decision.
        var vps = HevcParameterSetEncoder.WriteVps(chromaFormat, source.BitDepth);
        // The third argument is 2 exactly when the slice data can contain split transform flags:
        // both the transform-skip tree choice in EncodeCtu and the RDO transform trees split below
        // the coding unit, while the plain default path codes one transform per CU.
        var sps = HevcParameterSetEncoder.WriteSps(
            source.Width,
            source.Height,
            transformSkip || rateDistortion ? 2 : 0,
            chromaFormat,
            source.BitDepth);
        var pps = HevcParameterSetEncoder.WritePps(qp, transformSkip);

        // First pass. Null SAO parameters make every CTB code SAO as off, with no merges.
        var encoder = new SliceEncoder(source, qp, null, transformSkip, chromaFormat, rateDistortion);
        var rbsp = encoder.EncodeSlice();
        var nal = PackIdr(qp, rbsp);
        if (sao)
        {
            // Second pass: decode the first encode, choose SAO per CTB group and
            // re-encode the picture carrying those parameters.
            var refined = PickRefinedSao(encoder, sps, pps, nal, qp);
            // Null means the decode failed, chroma was missing or no CTB group gained from SAO;
            // the first-pass NAL then stands.
            if (refined is not null)
            {
                // A fresh SliceEncoder is needed because the first one's CABAC output, context
                // states and reconstruction buffers are already used up. Its source conversion
                // runs on the same input, so the samples match those the SAO choice was measured
                // against.
                rbsp = new SliceEncoder(source, qp, refined, transformSkip, chromaFormat, rateDistortion).EncodeSlice();
                nal = PackIdr(qp, rbsp);
            }
        }

        // The sample is the NAL unit preceded by its length as a 4-byte big-endian integer.
        // Example: a 1000-byte NAL gets the prefix 00 00 03 E8.
        var sample = new byte[nal.Length + 4];
        sample[0] = (byte)(nal.Length >> 24);
        sample[1] = (byte)(nal.Length >> 16);
        sample[2] = (byte)(nal.Length >> 8);
        sample[3] = (byte)nal.Length;
        nal.CopyTo(sample, 4);

        // The configuration record bundles the three parameter sets; the result returns them raw
        // as well, next to the sample.
        var config = HevcParameterSetEncoder.WriteDecoderConfiguration(vps, sps, pps);
        return new HevcEncodeResult(vps, sps, pps, sample, config);
    }

    /// <summary>
    /// Chooses SAO parameters per CTB by comparing the encoder's source planes with a decode of the
    /// first-pass NAL. Returns null when SAO would change nothing.
    /// </summary>
    private static CtbSaoParams[]? PickRefinedSao(SliceEncoder encoder, byte[] sps, byte[] pps, byte[] nal, int qp)
    {
        HevcPictureDecoder.Picture picture;
        try
        {
            // The decode yields the reconstruction a decoder sees, which is what SAO is applied
            // to. Any InvalidDataException abandons refinement.
            picture = HevcPictureDecoder.DecodePicture(sps, pps, nal);
        }
        catch (InvalidDataException)
        {
            return null;
        }

        // Without decoded chroma planes ChooseChroma has nothing to measure, so SAO is skipped
        // altogether.
        if (picture.Cb is null || picture.Cr is null) return null;

        var ctusWide = picture.Width / CtbSize;
        var ctusHigh = picture.Height / CtbSize;
        // Chroma CTB size in chroma samples, derived from the decoded plane sizes: 8 wide for
        // 4:2:0 and 4:2:2 and 16 for 4:4:4. The vertical value is 8 only for 4:2:0.
        var chromaSub = CtbSize * picture.ChromaWidth / picture.Width;
        var chromaSubY = CtbSize * picture.ChromaHeight / picture.Height;
        var choices = new CtbSaoParams[ctusWide * ctusHigh];
        var anyActive = false;
        // The SAO lambda uses the bit-depth-adjusted QP. Example: 10-bit input at qp 26 is
        // evaluated at 38.
        var lambda = HevcSaoDecision.Lambda(qp + 6 * (encoder.GetBitDepth() - 8));
        // Each group of up to 4×4 CTBs shares one SAO choice: its first CTB carries
        // the parameters, the others merge left or, in the first column, up.

        for (var startY = 0; startY < ctusHigh; startY += 4)
        {
            // Groups start every 4 CTBs and are clipped at the right and bottom edges. Example: a
            // 5×3-CTB picture gives one 4×3 group and one 1×3 group.
            for (var startX = 0; startX < ctusWide; startX += 4)
            {
                var blockW = Math.Min(4, ctusWide - startX);
                var blockH = Math.Min(4, ctusHigh - startY);
                // Luma and chroma decisions each span the whole group's sample rectangle, so one
                // set of offsets is fitted to all of its CTBs, and each CTB stores that same set.
                var luma = HevcSaoDecision.Choose(
                    encoder.SourceLuma,
                    picture.Luma,
                    picture.Width,
                    picture.Height,
                    startX * CtbSize,
                    startY * CtbSize,
                    blockW * CtbSize,
                    blockH * CtbSize,
                    encoder.GetBitDepth(),
                    lambda
                );
                var (cb, cr) = HevcSaoDecision.ChooseChroma(
                    encoder.SourceCb,
                    picture.Cb,
                    encoder.SourceCr,
                    picture.Cr,
                    picture.ChromaWidth,
                    picture.ChromaHeight,
                    startX * chromaSub,
                    startY * chromaSubY,
                    blockW * chromaSub,
                    blockH * chromaSubY,
                    encoder.GetBitDepth(),
                    lambda
                );
                // A group is active when the luma or Cb choice is not off. Cb's type stands for
                // both chroma planes, since EncodeSao codes a single chroma type.
                var blockActive = luma.Type != 0 || cb.Type != 0;
                anyActive |= blockActive;
                for (var y = 0; y < blockH; y++)
                {
                    for (var x = 0; x < blockW; x++)
                    {
                        // Merge code stored in ClassIndex: 0 codes parameters, 1 merges left, 2
                        // merges up. In an active group the top-left CTB codes, the rest of the
                        // top row and every later column merge left, and the first column merges
                        // up, so every merge reaches a CTB of the same group. Example in a 4×4
                        // group: (0,0) → 0, (2,0) → 1, (0,3) → 2, (3,3) → 1. CTBs of inactive
                        // groups all code SAO explicitly as off.
                        var merge = blockActive
                            ? x == 0 && y == 0 ? 0 : x > 0 ? 1 : 2
                            : 0;
                        choices[(startY + y) * ctusWide + startX + x] =
                            new CtbSaoParams(luma, cb, cr, merge);
                    }
                }
            }
        }

        // Null when no group gained, which lets Encode keep the first encode.
        return anyActive ? choices : null;
    }

    /// <summary>
    /// Prefixes the slice data with the slice header for this QP and hands header and data to
    /// PackNalUnit as one payload.
    /// </summary>
    private static byte[] PackIdr(int qp, byte[] rbsp)
    {
        var header = HevcParameterSetEncoder.WriteSliceHeader(qp);
        var payload = new byte[header.Length + rbsp.Length];
        header.CopyTo(payload, 0);
        rbsp.CopyTo(payload, header.Length);
        // NAL unit type 20: IDR_N_LP.
        return HevcRbspWriter.PackNalUnit(20, payload);
    }

    /// <summary>QpC for 4:2:0 as a function of qPi:
    /// qPi &lt; 30 maps to itself, qPi=30..43 ↔ {29,30,31,32,33,33,34,34,35,35,36,36,37,37},
    /// qPi &gt; 43: qPc = qPi - 6.</summary>
    private static readonly int[] ChromaQpTable = [29, 30, 31, 32, 33, 33, 34, 34, 35, 35, 36, 36, 37, 37];

    /// <summary>
    /// Maps luma QP plus an offset to chroma QP; every call shown passes an offset of 0. The sum is
    /// clamped to 0..57; 4:2:2 and 4:4:4 then only cap it at 51, while 4:2:0 uses the table.
    /// Examples for 4:2:0: 26 → 26, 35 → 33 (table entry 5), 45 → 39.
    /// </summary>
    private static int ChromaQp(int qp, int deltaChromaQp, HevcChromaFormat chroma)
    {
        var qPi = Math.Clamp(qp + deltaChromaQp, 0, 57);
        if (chroma != HevcChromaFormat.Yuv420) return Math.Min(qPi, 51);
        if (qPi < 30) return qPi;
        return qPi <= 43 ? ChromaQpTable[qPi - 30] : qPi - 6;
    }

    /// <summary>
    /// Exactly one of the two images is set. BitDepth is 8 or 10, and ConvertSource reads whichever
    /// image is non-null.
    /// </summary>
    private sealed record EncodeInput(RgbaImage? RgbaImage, Rgba64Image? Rgba64Image, int BitDepth, int Width, int Height);

    /// <summary>
    /// Per-CTB SAO choice. ClassIndex holds the merge code (0 explicit, 1 left, 2 up), not an SAO
    /// class.
    /// </summary>
    private sealed record CtbSaoParams(HevcSaoChoice LumaSao, HevcSaoChoice CbSao, HevcSaoChoice CrSao, int ClassIndex);

    private sealed partial class SliceEncoder
    {
        /// <summary>
        /// Picture size in luma samples. EncodeSlice counts CTBs by integer division, so only whole
        /// 16-sample CTBs are coded.
        /// </summary>
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// Chroma plane size: luma size divided by chromaScaleX and chromaScaleY.
        /// </summary>
        private readonly int chromaWidth;
        private readonly int chromaHeight;
        private readonly int qp;
        private readonly int bitDepth;
        /// <summary>
        /// 6 × (bitDepth − 8), which is 0 for 8-bit and 12 for 10-bit. It is added to every QP
        /// passed to the quantiser, to reconstruction and to the lambda formula.
        /// </summary>
        private readonly int qpBdOffset;
        /// <summary>
        /// Source planes after colour conversion and subsampling. They are only written during
        /// construction and are exposed for the SAO decision.
        /// </summary>
        private readonly int[] sourceLuma;
        private readonly int[] sourceCb;
        private readonly int[] sourceCr;
        /// <summary>
        /// Reconstructed planes, written block by block as choices are made. Intra prediction reads
        /// neighbours only from these, never from the source.
        /// </summary>
        private readonly int[] reconLuma;
        private readonly int[] reconCb;
        private readonly int[] reconCr;
        /// <summary>
        /// Per-sample flags set once a sample is reconstructed. Reference-sample building treats
        /// unset neighbours as unavailable, so a block never predicts from samples that are not yet
        /// coded.
        /// </summary>
        private readonly bool[] lumaAvailable;
        private readonly bool[] chromaAvailable;
        /// <summary>
        /// Intra luma mode per 4×4 luma cell, row-major with stride modeMapStride. NeighbourMode
        /// reads it to build the most-probable-mode list.
        /// </summary>
        private readonly int[] modeMap;
        private readonly int modeMapStride;
        /// <summary>
        /// Adaptive CABAC context states for every syntax element of the slice, initialised from
        /// qp. RDO estimates read them without updating them, or work on a clone.
        /// </summary>
        private readonly HevcContextModels contexts;
        /// <summary>
        /// SAO parameters per CTB in raster order; null on the first pass.
        /// </summary>
        private readonly CtbSaoParams[]? saoParams;
        private readonly bool transformSkip;
        private readonly bool rateDistortion;
        private readonly HevcChromaFormat chromaFormat;
        /// <summary>
        /// Luma-to-chroma subsampling factors: 2×2 for 4:2:0, 2×1 for 4:2:2 and 1×1 for 4:4:4. The
        /// chroma CTB follows as 8×8, 8×16 or 16×16.
        /// </summary>
        private readonly int chromaScaleX;
        private readonly int chromaScaleY;
        private readonly int chromaCtbWidth;
        private readonly int chromaCtbHeight;
        /// <summary>
        /// Smallest CU and TU sizes as log2 values: 8 and 4 samples.
        /// </summary>
        private const int MinCuLog2Size = 3;
        private const int MinTuLog2Size = 2;
        /// <summary>
        /// CU depth per 4×4 luma cell, laid out like modeMap. It is allocated on the first RDO CTU
        /// and read only by the RDO path to pick split-flag contexts.
        /// </summary>
        private int[]? depthMap;

        public int GetBitDepth() => bitDepth;

        /// <summary>
        /// All quantisation passes through here, so the bit-depth offset is added exactly once to
        /// the block QP.
        /// </summary>
        private int[] Quantize(int[] coefficients, int size, int blockQp)
        {
            return HevcQuant.Quantize(coefficients, size, blockQp + qpBdOffset, bitDepth);
        }

        /// <summary>
        /// useDst selects the 4×4 DST. Callers request it only for 4×4 luma blocks; every other
        /// block uses the DCT.
        /// </summary>
        private int[] Forward(int[] residual, int size, bool useDst)
        {
            return HevcFdct.Forward(residual, size, useDst, bitDepth);
        }

        /// <summary>
        /// Transform-skip forward path: the residual is scaled without a transform. Callers request
        /// it only for 4×4 blocks.
        /// </summary>
        private int[] ForwardSkip(int[] residual, int size)
        {
            return HevcFdct.ForwardSkip(residual, size, bitDepth);
        }

        /// <summary>
        /// Rebuilds a block from quantised levels and the prediction formed by these reference
        /// samples. blockQp comes without the bit-depth offset, which is added here just as in
        /// Quantize.
        /// </summary>
        private int[] Reconstruct(int mode, int size, int[] top, int[] left, int corner, int[] levels, int blockQp,
            bool useDst, int cIdx = 0, bool skip = false)
        {
            return HevcIntraReconstruction.ReconstructIntraBlock(mode, size, top, left, corner, levels,
                blockQp + qpBdOffset, useDst, cIdx, bitDepth, skip);
        }

        public int[] SourceLuma => sourceLuma;

        public int[] SourceCb => sourceCb;

        public int[] SourceCr => sourceCr;

        private bool IsYuv444 => chromaFormat == HevcChromaFormat.Yuv444;

        private bool IsYuv422 => chromaFormat == HevcChromaFormat.Yuv422;

        /// <summary>
        /// Chroma reuses the luma mode, because intra_chroma_pred_mode is always coded as the
        /// derived mode. In 4:2:2 the angle is remapped by MapChroma422 for the half-width chroma
        /// grid.
        /// </summary>
        private int ChromaMode(int lumaMode)
        {
            if (!IsYuv422) return lumaMode;
            return HevcIntraMode.MapChroma422(lumaMode);
        }

        /// <summary>
        /// One CABAC engine carries the whole slice, from the first SAO bin to Finish in
        /// EncodeSlice.
        /// </summary>
        private readonly HevcCabacEncoder cabac = new HevcCabacEncoder();

        /// <summary>
        /// Sets up all buffers for one slice. Source conversion runs here, so the source planes are
        /// ready both for EncodeSlice and for Encode's SAO decision.
        /// </summary>
        public SliceEncoder(EncodeInput input, int qp, CtbSaoParams[]? sao, bool transformSkip,
            HevcChromaFormat chromaFormat, bool rateDistortion)
        {
            bitDepth = input.BitDepth;
            qpBdOffset = 6 * (bitDepth - 8);
            this.rateDistortion = rateDistortion;
            saoParams = sao;
            this.transformSkip = transformSkip;
            this.chromaFormat = chromaFormat;
            chromaScaleX = chromaFormat == HevcChromaFormat.Yuv444 ? 1 : 2;
            chromaScaleY = chromaFormat == HevcChromaFormat.Yuv420 ? 2 : 1;
            chromaCtbWidth = CtbSize / chromaScaleX;
            chromaCtbHeight = CtbSize / chromaScaleY;
            width = input.Width;
            height = input.Height;
            chromaWidth = width / chromaScaleX;
            chromaHeight = height / chromaScaleY;
            this.qp = qp;
            contexts = new HevcContextModels(qp);
            sourceLuma = new int[width * height];
            sourceCb = new int[chromaWidth * chromaHeight];
            sourceCr = new int[chromaWidth * chromaHeight];
            ConvertSource(input);
            reconLuma = new int[width * height];
            reconCb = new int[chromaWidth * chromaHeight];
            reconCr = new int[chromaWidth * chromaHeight];
            lumaAvailable = new bool[width * height];
            chromaAvailable = new bool[chromaWidth * chromaHeight];
            // Mode and depth maps hold one entry per 4×4 luma cell, with one extra cell per row
            // and column. Example: a 64×32 picture gives stride 17 and 9 rows.
            modeMapStride = (width + 3) / 4 + 1;
            modeMap = new int[modeMapStride * ((height + 3) / 4 + 1)];
        }

        /// <summary>
        /// Codes every CTB in raster order: SAO syntax first, then the coding tree, then
        /// end_of_slice_segment_flag. That flag is 0 after each CTB except the last, where 1
        /// terminates the arithmetic code.
        /// </summary>
        public byte[] EncodeSlice()
        {
            int ctbsWide = width / CtbSize;
            int ctbsHigh = height / CtbSize;
            int lastCtb = ctbsWide * ctbsHigh - 1;
            int index = 0;
            for (int ctbY = 0; ctbY < ctbsHigh; ctbY++)
            {
                for (int ctbX = 0; ctbX < ctbsWide; ctbX++)
                {
                    EncodeSao(ctbX, ctbY, ctbsWide);
                    if (rateDistortion)
                    {
                        EncodeCtuRdo(ctbX * CtbSize, ctbY * CtbSize);
                    }
                    else
                    {
                        EncodeCtu(ctbX * CtbSize, ctbY * CtbSize);
                    }

                    cabac.EncodeTerminate(index == lastCtb ? 1 : 0);
                    index++;
                }
            }

            return cabac.Finish();
        }

        /// <summary>
        /// Writes the SAO syntax of one CTB. A merge-left flag is coded only when a left CTB exists
        /// and merge-up only when a CTB above exists, and either merge ends the syntax. With null
        /// parameters every flag is 0 and every type is off. Chroma has a single type shared by Cb
        /// and Cr, so Cr codes only its offsets and does not repeat the edge class.
        /// </summary>
        private void EncodeSao(int ctbX, int ctbY, int ctbsWide)
        {
            CtbSaoParams? parameters = saoParams?[ctbY * ctbsWide + ctbX];
            if (ctbX > 0)
            {
                // Both merge flags use context 0 of SaoMergeFlag.
                bool mergeLeft = parameters?.ClassIndex == 1;
                cabac.EncodeDecision(ref contexts.SaoMergeFlag[0], mergeLeft ? 1 : 0);
                if (mergeLeft) return;
            }

            if (ctbY > 0)
            {
                bool mergeUp = parameters?.ClassIndex == 2;
                cabac.EncodeDecision(ref contexts.SaoMergeFlag[0], mergeUp ? 1 : 0);
                if (mergeUp) return;
            }

            // Luma type and offsets come first, then the Cb type that also governs Cr.
            EncodeSaoType(parameters is not null ? parameters.LumaSao.Type : 0);
            EncodeSaoOffsets(parameters?.LumaSao ?? HevcSaoChoice.Disabled, true);
            EncodeSaoType(parameters is not null ? parameters.CbSao.Type : 0);
            EncodeSaoOffsets(parameters?.CbSao ?? HevcSaoChoice.Disabled, true);
            EncodeSaoOffsets(parameters?.CrSao ?? HevcSaoChoice.Disabled, false);
        }

        /// <summary>
        /// sao_type_idx: a context-coded first bin (0 = off), then a bypass bin that is 1 for edge
        /// offset (type 2) and 0 for band offset (type 1).
        /// </summary>
        private void EncodeSaoType(int type)
        {
            if (type == 0)
            {
                cabac.EncodeDecision(ref contexts.SaoTypeIdx[0], 0);
                return;
            }

            cabac.EncodeDecision(ref contexts.SaoTypeIdx[0], 1);
            cabac.EncodeBypass(type == 2 ? 1 : 0);
        }

        /// <summary>
        /// Offset magnitudes are coded first. For band offset (type 1), the signs of the non-zero
        /// offsets follow, then the 5-bit band position. Edge offsets carry no signs here, and
        /// their 2-bit class is written only when codeEoClass is true.
        /// </summary>
        private void EncodeSaoOffsets(HevcSaoChoice choice, bool codeEoClass)
        {
            if (choice.Type == 0) return;
            foreach (int offset in choice.Offsets)
            {
                // Largest magnitude (1 << (min(bitDepth, 10) − 5)) − 1: 7 for 8-bit and 31 for
                // 10-bit. A magnitude equal to it omits the terminating zero.
                EncodeTruncatedUnary(Math.Abs(offset), (1 << (Math.Min(bitDepth, 10) - 5)) - 1);
            }

            if (choice.Type == 1)
            {
                foreach (int offset in choice.Offsets)
                {
                    if (offset != 0)
                    {
                        cabac.EncodeBypass(offset < 0 ? 1 : 0);
                    }
                }

                cabac.EncodeBypassBits(choice.BandPosition, 5);
                return;
            }

            if (codeEoClass)
            {
                cabac.EncodeBypassBits(choice.EoClass, 2);
            }
        }

        /// <summary>
        /// Truncated unary in bypass bins: value ones, then a zero unless value has reached max.
        /// Example: value 3, max 7 → 1110; value 7, max 7 → 1111111.
        /// </summary>
        private void EncodeTruncatedUnary(int value, int max)
        {
            for (int i = 0; i < value; i++)
            {
                cabac.EncodeBypass(1);
            }

            if (value < max)
            {
                cabac.EncodeBypass(0);
            }
        }

        /// <summary>
        /// Default path: one 16×16 CU predicted as a whole, so split_cu_flag is 0. No part_mode is
        /// coded, because 16 is above the minimum CU size of 8.
        /// </summary>
        private void EncodeCtu(int x, int y)
        {
            cabac.EncodeDecision(ref contexts.SplitCuFlag[0], 0);
            int mode = ChooseLumaMode(x, y);
            EncodeLumaMode(x, y, mode);
            // Storing the mode before the residual is coded lets the next CTB's NeighbourMode find
            // it as its left candidate.
            StoreMode(x, y, CtbSize, mode);
            // A first bin of 0 in intra_chroma_pred_mode selects the mode derived from luma.
            cabac.EncodeDecision(ref contexts.IntraChromaPredMode[0], 0);
            CodingTree tree;
            // Without transform skip, the single-TU tree is built directly.
            if (!transformSkip)
            {
                tree = BuildCodingTree(x, y, mode, false);
            }
            else
            {
                // Both trees reconstruct into the shared buffers, so the CTB is saved first and
                // restored before each alternative. Equal cost keeps the unsplit tree. If it wins
                // it is built a second time, because the split trial overwrote its reconstruction;
                // from the restored state the rebuild repeats the same levels.
                var saved = SaveCtuState(x, y);
                CodingTree whole = BuildCodingTree(x, y, mode, false);
                RestoreCtuState(x, y, saved);
                CodingTree split = BuildCodingTree(x, y, mode, true);
                if (whole.Cost <= split.Cost)
                {
                    RestoreCtuState(x, y, saved);
                    tree = BuildCodingTree(x, y, mode, false);
                }
                else
                {
                    tree = split;
                }
            }

            // Only now does the chosen tree reach CABAC. Building a tree changes reconstruction
            // but never the coder.
            WriteCodingTree(tree, mode);
        }

        /// <summary>
        /// Full search over the 35 intra modes (0 planar, 1 DC, 2..34 angular) by SAD against the
        /// source over the 16×16 block. The strict comparison keeps the lowest-numbered mode on
        /// ties.
        /// </summary>
        private int ChooseLumaMode(int x, int y)
        {
            int bestMode = 1;
            long bestSad = long.MaxValue;
            for (int mode = 0; mode <= 34; mode++)
            {
                int[] prediction = PredictLuma16(x, y, mode);
                long sad = 0L;
                for (int row = 0; row < CtbSize; row++)
                {
                    for (int col = 0; col < CtbSize; col++)
                    {
                        sad += Math.Abs(prediction[row * CtbSize + col] - sourceLuma[(y + row) * width + x + col]);
                    }
                }

                if (sad < bestSad)
                {
                    bestSad = sad;
                    bestMode = mode;
                }
            }

            return bestMode;
        }

        /// <summary>
        /// Predicts a 16×16 luma block from the current reconstruction, applying the mode's
        /// smoothing rule to the references.
        /// </summary>
        private int[] PredictLuma16(int x, int y, int mode)
        {
            HevcReferenceSamples.References refs = BuildLumaReferences16(x, y, mode);
            return HevcIntraPrediction.Predict(mode, CtbSize, refs.Top, refs.Left, refs.Corner, 0, bitDepth);
        }

        private HevcReferenceSamples.References BuildLumaReferences16(int x, int y, int mode)
        {
            return HevcReferenceSamples.Build(reconLuma, width, height, x, y, CtbSize, IsLumaAvailable,
                UseLumaFilter(mode, CtbSize), bitDepth);
        }

        private bool IsLumaAvailable(int x, int y)
        {
            return lumaAvailable[y * width + x];
        }

        private bool IsChromaAvailable(int x, int y)
        {
            return chromaAvailable[y * chromaWidth + x];
        }

        /// <summary>
        /// Intra reference smoothing rule. No filtering for DC or 4×4 blocks; otherwise filter when
        /// the mode's distance from pure horizontal (10) or vertical (26) exceeds the size
        /// threshold. Example at 16×16: mode 2 has distance 8 &gt; 1 and is filtered, mode 11 has
        /// distance 1 and is not. Planar (distance 10) is filtered at 8, 16 and 32.
        /// </summary>
        private static bool UseLumaFilter(int mode, int size)
        {
            if (mode == 1 || size == 4) return false;
            int distance = Math.Min(Math.Abs(mode - 26), Math.Abs(mode - 10));
            int threshold = size switch
            {
                8 => 7,
                16 => 1,
                32 => 0,
                _ => 10,
            };
            return distance > threshold;
        }

        /// <summary>
        /// Forward path for the whole 16×16 luma block: residual against the prediction, DCT,
        /// quantisation at qp. The flag reports whether any level is non-zero.
        /// </summary>
        private (int[] Levels, bool HasResidual) TransformLuma16(int x, int y, int mode)
        {
            int[] prediction = PredictLuma16(x, y, mode);
            int[] residual = new int[256];
            for (int row = 0; row < CtbSize; row++)
            {
                for (int col = 0; col < CtbSize; col++)
                {
                    residual[row * CtbSize + col] = sourceLuma[(y + row) * width + x + col] - prediction[row * CtbSize + col];
                }
            }

            int[] levels = Quantize(Forward(residual, CtbSize, false), CtbSize, qp);
            return (levels, HasNonZero(levels));
        }

        /// <summary>
        /// Square chroma block of chromaCtbWidth (8, or 16 in 4:4:4), predicted with the given mode
        /// and quantised at the mapped chroma QP. It serves the unsplit 4:2:0 and 4:4:4 trees and
        /// each 8×8 half of the unsplit 4:2:2 tree.
        /// </summary>
        private (int[] Levels, bool HasResidual) TransformChroma(int[] source, int[] recon, int cx, int cy, int mode, int qpOffset)
        {
            int size = chromaCtbWidth;
            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(recon, chromaWidth, chromaHeight, cx, cy, size,
                IsChromaAvailable, UseChromaFilter(mode, size), bitDepth);
            int[] prediction = HevcIntraPrediction.Predict(mode, size, refs.Top, refs.Left, refs.Corner, 1, bitDepth);
            int[] residual = new int[size * size];
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    residual[row * size + col] = source[(cy + row) * chromaWidth + cx + col] - prediction[row * size + col];
                }
            }

            int[] levels = Quantize(Forward(residual, size, false), size, ChromaQp(qp, qpOffset, chromaFormat));
            return (levels, HasNonZero(levels));
        }

        /// <summary>
        /// Chroma references are smoothed only in 4:4:4, using the luma rule.
        /// </summary>
        private bool UseChromaFilter(int mode, int size)
        {
            return IsYuv444 && UseLumaFilter(mode, size);
        }

        /// <summary>
        /// Writes the 16×16 luma reconstruction and marks it available. Null levels mean no coded
        /// residual, so the prediction alone is the reconstruction, as a decoder seeing cbf_luma 0
        /// would rebuild it.
        /// </summary>
        private void ReconstructLuma16(int x, int y, int mode, int[]? levels)
        {
            HevcReferenceSamples.References refs = BuildLumaReferences16(x, y, mode);
            int[] reconstruction = levels == null
                ? HevcIntraPrediction.Predict(mode, CtbSize, refs.Top, refs.Left, refs.Corner, 0, bitDepth)
                : Reconstruct(mode, CtbSize, refs.Top, refs.Left, refs.Corner, levels, qp, false, 0, false);
            for (int row = 0; row < CtbSize; row++)
            {
                for (int col = 0; col < CtbSize; col++)
                {
                    int index = (y + row) * width + x + col;
                    reconLuma[index] = reconstruction[row * CtbSize + col];
                    lumaAvailable[index] = true;
                }
            }
        }

        /// <summary>
        /// Works like ReconstructLuma16 for a square chroma block, but leaves chromaAvailable
        /// untouched; callers mark it.
        /// </summary>
        private void ReconstructChroma(int[] recon, int cx, int cy, int mode, int[]? levels, int blockQp)
        {
            int size = chromaCtbWidth;
            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(recon, chromaWidth, chromaHeight, cx, cy, size,
                IsChromaAvailable, UseChromaFilter(mode, size), bitDepth);
            int[] reconstruction = levels == null
                ? HevcIntraPrediction.Predict(mode, size, refs.Top, refs.Left, refs.Corner, 1, bitDepth)
                : Reconstruct(mode, size, refs.Top, refs.Left, refs.Corner, levels, blockQp, false, 1, false);
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    recon[(cy + row) * chromaWidth + cx + col] = reconstruction[row * size + col];
                }
            }
        }

        private void MarkChromaAvailable(int cx, int cy)
        {
            int size = chromaCtbWidth;
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    chromaAvailable[(cy + row) * chromaWidth + cx + col] = true;
                }
            }
        }

        /// <summary>
        /// Codes the luma mode against the three most probable modes from the left and above
        /// neighbours. A hit writes prev_intra_luma_pred_flag 1 and mpm_idx as truncated unary: 0 →
        /// 0, 1 → 10, 2 → 11. A miss writes 0 and then the mode's rank among the 32 remaining modes
        /// in 5 bypass bits.
        /// </summary>
        private void EncodeLumaMode(int x, int y, int mode)
        {
            int left = NeighbourMode(x - 1, y, x, y);
            int above = NeighbourMode(x, y - 1, x, y);
            int[] candidates = HevcIntraMode.BuildCandidateList(left, above);
            int index = Array.IndexOf(candidates, mode);
            if (index >= 0)
            {
                cabac.EncodeDecision(ref contexts.PrevIntraLumaPredFlag[0], 1);
                if (index == 0)
                {
                    cabac.EncodeBypass(0);
                    return;
                }

                cabac.EncodeBypass(1);
                cabac.EncodeBypass(index == 2 ? 1 : 0);
                return;
            }

            cabac.EncodeDecision(ref contexts.PrevIntraLumaPredFlag[0], 0);
            // The rank drops by one for each candidate below the mode, checked from the largest
            // down. Example: candidates {0, 1, 26} and mode 10: 26 is not below, 1 and 0 are,
            // giving 8.
            int[] sorted = (int[])candidates.Clone();
            Array.Sort(sorted);
            int remaining = mode;
            for (int i = 2; i >= 0; i--)
            {
                if (remaining > sorted[i])
                {
                    remaining--;
                }
            }

            cabac.EncodeBypassBits(remaining, 5);
        }

        /// <summary>
        /// Returns the neighbour's stored mode, or DC (1) when the neighbour is outside the picture
        /// or not yet reconstructed.
        /// </summary>
        private int NeighbourMode(int nx, int ny, int x, int y)
        {
            if (nx < 0 || ny < 0 || nx >= width || ny >= height || !lumaAvailable[ny * width + nx])
            {
                return 1;
            }

            // The row above the current CTB is not used for the candidate list.
            if (ny < (y & -16))
            {
                // Example: at y = 16 the above neighbour on row 15 gives 15 < 16 and falls back to
                // DC. At y = 24, row 23 lies in the same CTB row and its stored mode is used.
                return 1;
            }

            return modeMap[ny / 4 * modeMapStride + nx / 4];
        }

        /// <summary>
        /// Stamps the mode on every 4×4 cell the block covers, clipped to the picture.
        /// </summary>
        private void StoreMode(int x, int y, int size, int mode)
        {
            for (int row = y; row < y + size && row < height; row += 4)
            {
                for (int col = x; col < x + size && col < width; col += 4)
                {
                    modeMap[row / 4 * modeMapStride + col / 4] = mode;
                }
            }
        }

        /// <summary>
        /// Builds a default-path tree for one 16×16 CU, reconstructing as it goes but never
        /// touching CABAC. Returns its cost D + λ·R, where D is the squared error of all planes and
        /// R a rough estimate from EstimateBits plus fixed counts. Unsplit: one 16×16 luma TU and
        /// one chroma TU per plane (two 8×8 halves in 4:2:2). Split: four 8×8 quadrants, each made
        /// of four 4×4 luma blocks plus 4×4 chroma blocks laid out for the format.
        /// </summary>
        private CodingTree BuildCodingTree(int x, int y, int mode, bool split)
        {
            // λ = 0.57 · 2^((qp + qpBdOffset − 12) / 3). Example: 8-bit at qp 26 gives 0.57 ·
            // 2^(14/3) ≈ 14.5.
            double lambda = 0.57 * Math.Pow(2d, (qp + qpBdOffset - 12) / 3d);
            long distortion = 0L;
            int bits = 0;
            if (!split && IsYuv422)
            {
                return BuildCodingTree422(x, y, mode, lambda);
            }

            if (!split)
            {
                int cx = x / chromaScaleX;
                int cy = y / chromaScaleY;
                int[] luma = TransformLuma16(x, y, mode).Levels;
                int[] cb = TransformChroma(sourceCb, reconCb, cx, cy, mode, 0).Levels;
                int[] cr = TransformChroma(sourceCr, reconCr, cx, cy, mode, 0).Levels;
                // TransformLuma16 and TransformChroma always return arrays, so these flags come
                // down to whether any level is non-zero. An all-zero block is rebuilt from
                // prediction alone and recorded as null.
                bool codeLuma = luma != null && HasNonZero(luma);
                bool codeCb = cb != null && HasNonZero(cb);
                bool codeCr = cr != null && HasNonZero(cr);
                ReconstructLuma16(x, y, mode, codeLuma ? luma : null);
                ReconstructChroma(reconCb, cx, cy, mode, codeCb ? cb : null, ChromaQp(qp, 0, chromaFormat));
                ReconstructChroma(reconCr, cx, cy, mode, codeCr ? cr : null, ChromaQp(qp, 0, chromaFormat));
                // Cb and Cr share one availability map, so a single mark after both are
                // reconstructed covers both planes.
                MarkChromaAvailable(cx, cy);
                distortion += LumaSse(x, y, CtbSize);
                distortion += ChromaSse(sourceCb, reconCb, cx, cy, chromaCtbWidth);
                distortion += ChromaSse(sourceCr, reconCr, cx, cy, chromaCtbWidth);
                // Rate is a fixed 3 plus EstimateBits of each coded block; null blocks add
                // nothing.
                bits += 3 + EstimateBits(codeLuma ? luma : null) + EstimateBits(codeCb ? cb : null) + EstimateBits(codeCr ? cr : null);
                var unit = new TransformUnit(new[] { new TransformBlock(codeLuma ? luma : null, false) },
                    codeCb ? cb : null, codeCr ? cr : null, false, false, null, null);
                return new CodingTree(false, new[] { unit }, distortion + lambda * bits);
            }

            var units = new TransformUnit[4];
            for (int quadrant = 0; quadrant < 4; quadrant++)
            {
                // Quadrant origin in luma: bit 0 of quadrant selects the right half and bit 1 the
                // lower half. Example: quadrant 2 of the CTB at (16, 0) starts at (16, 8). The 4×4
                // blocks inside use the same layout with a step of 4.
                int qx = x + ((quadrant & 1) << 3);
                int qy = y + (quadrant >> 1 << 3);
                var luma = new TransformBlock[4];
                // In 4:4:4 chroma follows the luma grid, so every 4×4 luma block has co-located
                // 4×4 Cb and Cr blocks at the same coordinates. They are coded in interleaved
                // order and marked available block by block.
                if (IsYuv444)
                {
                    var cb4 = new TransformBlock[4];
                    var cr4 = new TransformBlock[4];
                    for (int block = 0; block < 4; block++)
                    {
                        int bx = qx + ((block & 1) << 2);
                        int by = qy + (block >> 1 << 2);
                        luma[block] = CodeLuma4(bx, by, mode);
                        cb4[block] = CodeChroma4(sourceCb, reconCb, bx, by, mode);
                        cr4[block] = CodeChroma4(sourceCr, reconCr, bx, by, mode);
                        MarkChromaAvailable(bx, by, 4);
                        bits += 4 + EstimateBits(luma[block].Coefficients) + EstimateBits(cb4[block].Coefficients) +
                                EstimateBits(cr4[block].Coefficients);
                    }

                    distortion += ChromaSse(sourceCb, reconCb, qx, qy, 8);
                    distortion += ChromaSse(sourceCr, reconCr, qx, qy, 8);
                    bits += 3;
                    units[quadrant] = new TransformUnit(luma, null, null, false, false, cb4, cr4);
                }
                else if (IsYuv422)
                {
                    // In 4:2:2 an 8×8 luma quadrant covers 4×8 chroma samples, coded as two
                    // stacked 4×4 blocks per plane at x = qx / 2 and the luma y.
                    for (int block = 0; block < 4; block++)
                    {
                        int bx = qx + ((block & 1) << 2);
                        int by = qy + (block >> 1 << 2);
                        luma[block] = CodeLuma4(bx, by, mode);
                        bits += 2 + EstimateBits(luma[block].Coefficients);
                    }

                    int chromaMode = ChromaMode(mode);
                    var cb = new TransformBlock[2];
                    var cr = new TransformBlock[2];
                    for (int half = 0; half < 2; half++)
                    {
                        // Each Cb half is marked before the next, so the lower half predicts from
                        // the upper one. The Cr loop runs after all marks and finds the same
                        // neighbours available.
                        cb[half] = CodeChroma4(sourceCb, reconCb, qx >> 1, qy + half * 4, chromaMode);
                        MarkChromaAvailable(qx >> 1, qy + half * 4, 4);
                    }

                    for (int half = 0; half < 2; half++)
                    {
                        cr[half] = CodeChroma4(sourceCr, reconCr, qx >> 1, qy + half * 4, chromaMode);
                    }

                    bits += 6 + EstimateBits(cb[0].Coefficients) + EstimateBits(cb[1].Coefficients) +
                            EstimateBits(cr[0].Coefficients) + EstimateBits(cr[1].Coefficients);
                    distortion += ChromaSse(sourceCb, reconCb, qx >> 1, qy, 4, 8);
                    distortion += ChromaSse(sourceCr, reconCr, qx >> 1, qy, 4, 8);
                    units[quadrant] = new TransformUnit(luma, null, null, false, false, cb, cr);
                }
                else
                {
                    // 4:2:0: an 8×8 luma quadrant maps to one 4×4 block per chroma plane at half
                    // the luma coordinates.
                    for (int block = 0; block < 4; block++)
                    {
                        int bx = qx + ((block & 1) << 2);
                        int by = qy + (block >> 1 << 2);
                        luma[block] = CodeLuma4(bx, by, mode);
                        bits += 2 + EstimateBits(luma[block].Coefficients);
                    }

                    TransformBlock cb = CodeChroma4(sourceCb, reconCb, qx >> 1, qy >> 1, mode);
                    TransformBlock cr = CodeChroma4(sourceCr, reconCr, qx >> 1, qy >> 1, mode);
                    MarkChromaAvailable(qx >> 1, qy >> 1, 4);
                    bits += 5 + EstimateBits(cb.Coefficients) + EstimateBits(cr.Coefficients);
                    distortion += ChromaSse(sourceCb, reconCb, qx >> 1, qy >> 1, 4);
                    distortion += ChromaSse(sourceCr, reconCr, qx >> 1, qy >> 1, 4);
                    // The Cb and Cr skip flags come from each block's second field, which
                    // CodeChroma4 fills with its transform-skip choice.
                    units[quadrant] = new TransformUnit(luma, cb.Coefficients, cr.Coefficients, cb.HasResidual, cr.HasResidual, null, null);
                }
            }

            // Luma distortion is measured once over the whole CTB, after all sixteen 4×4 blocks
            // are reconstructed.
            distortion += LumaSse(x, y, CtbSize);
            bits += 3;
            return new CodingTree(true, units, distortion + lambda * bits);
        }

        /// <summary>
        /// Unsplit 4:2:2 tree: one 16×16 luma TU, and an 8×16 chroma area per plane coded as two
        /// 8×8 TUs with the remapped chroma mode. Cb halves are marked available one at a time, so
        /// the lower half and both Cr halves predict from reconstructed neighbours.
        /// </summary>
        private CodingTree BuildCodingTree422(int x, int y, int mode, double lambda)
        {
            int[] luma = TransformLuma16(x, y, mode).Levels;
            bool codeLuma = luma != null && HasNonZero(luma);
            ReconstructLuma16(x, y, mode, codeLuma ? luma : null);
            int chromaMode = ChromaMode(mode);
            int chromaQp = ChromaQp(qp, 0, chromaFormat);
            int cx = x / chromaScaleX;
            var cb = new TransformBlock[2];
            var cr = new TransformBlock[2];
            for (int half = 0; half < 2; half++)
            {
                int[]? levels = TransformChroma(sourceCb, reconCb, cx, y + half * chromaCtbWidth, chromaMode, 0).Levels;
                levels = levels != null && HasNonZero(levels) ? levels : null;
                ReconstructChroma(reconCb, cx, y + half * chromaCtbWidth, chromaMode, levels, chromaQp);
                MarkChromaAvailable(cx, y + half * chromaCtbWidth, chromaCtbWidth);
                cb[half] = new TransformBlock(levels, false);
            }

            for (int half = 0; half < 2; half++)
            {
                int[]? levels = TransformChroma(sourceCr, reconCr, cx, y + half * chromaCtbWidth, chromaMode, 0).Levels;
                levels = levels != null && HasNonZero(levels) ? levels : null;
                ReconstructChroma(reconCr, cx, y + half * chromaCtbWidth, chromaMode, levels, chromaQp);
                cr[half] = new TransformBlock(levels, false);
            }

            long distortion = LumaSse(x, y, CtbSize);
            distortion += ChromaSse(sourceCb, reconCb, cx, y, chromaCtbWidth, chromaCtbHeight);
            distortion += ChromaSse(sourceCr, reconCr, cx, y, chromaCtbWidth, chromaCtbHeight);
            int bits = 5 + EstimateBits(codeLuma ? luma : null) + EstimateBits(cb[0].Coefficients) + EstimateBits(cb[1].Coefficients) +
                       EstimateBits(cr[0].Coefficients) + EstimateBits(cr[1].Coefficients);
            var unit = new TransformUnit(new[] { new TransformBlock(codeLuma ? luma : null, false) }, null, null, false, false, cb, cr);
            return new CodingTree(false, new[] { unit }, distortion + lambda * bits);
        }

        /// <summary>
        /// Codes one 4×4 luma block. A DST candidate and, when enabled, a transform-skip candidate
        /// are scored by EvaluateCandidate; skip must be strictly cheaper to win. The winner's
        /// reconstruction is written and marked available at once, so the next 4×4 block can
        /// predict from it.
        /// </summary>
        private TransformBlock CodeLuma4(int x, int y, int mode)
        {
            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(reconLuma, width, height, x, y, 4,
                IsLumaAvailable, UseLumaFilter(mode, 4), bitDepth);
            int[] prediction = HevcIntraPrediction.Predict(mode, 4, refs.Top, refs.Left, refs.Corner, 0, bitDepth);
            int[] residual = new int[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    residual[row * 4 + col] = sourceLuma[(y + row) * width + x + col] - prediction[row * 4 + col];
                }
            }

            int[] transformed = Quantize(Forward(residual, 4, true), 4, qp);
            int[]? skipped = transformSkip ? Quantize(ForwardSkip(residual, 4), 4, qp) : null;
            var best = EvaluateCandidate(prediction, transformed, true, false, qp, 4, 0, refs, mode);
            if (skipped != null)
            {
                var alternative = EvaluateCandidate(prediction, skipped, true, true, qp, 4, 0, refs, mode);
                if (alternative.Cost < best.Cost)
                {
                    best = alternative;
                }
            }

            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    int index = (y + row) * width + x + col;
                    reconLuma[index] = best.Reconstruction[row * 4 + col];
                    lumaAvailable[index] = true;
                }
            }

            return new TransformBlock(best.Levels, best.Skip);
        }

        /// <summary>
        /// Chroma counterpart of CodeLuma4, at the mapped chroma QP, with the DCT and without
        /// reference smoothing. Availability is left to callers.
        /// </summary>
        private TransformBlock CodeChroma4(int[] source, int[] recon, int cx, int cy, int mode)
        {
            int chromaQp = ChromaQp(qp, 0, chromaFormat);
            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(recon, chromaWidth, chromaHeight, cx, cy, 4,
                IsChromaAvailable, false, bitDepth);
            int[] prediction = HevcIntraPrediction.Predict(mode, 4, refs.Top, refs.Left, refs.Corner, 1, bitDepth);
            int[] residual = new int[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    residual[row * 4 + col] = source[(cy + row) * chromaWidth + cx + col] - prediction[row * 4 + col];
                }
            }

            int[] transformed = Quantize(Forward(residual, 4, false), 4, chromaQp);
            int[]? skipped = transformSkip ? Quantize(ForwardSkip(residual, 4), 4, chromaQp) : null;
            var best = EvaluateCandidate(prediction, transformed, false, false, chromaQp, 4, 1, refs, mode);
            if (skipped != null)
            {
                var alternative = EvaluateCandidate(prediction, skipped, false, true, chromaQp, 4, 1, refs, mode);
                if (alternative.Cost < best.Cost)
                {
                    best = alternative;
                }
            }

            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    recon[(cy + row) * chromaWidth + cx + col] = best.Reconstruction[row * 4 + col];
                }
            }

            return new TransformBlock(best.Levels, best.Skip);
        }

        /// <summary>
        /// Scores one set of quantised levels. With all levels zero the block is coded without
        /// residual: the prediction is the reconstruction and the cost is λ for a single flag.
        /// Otherwise the block is reconstructed and costed at λ · (1 + EstimateBits).
        /// </summary>
        private (int[]? Levels, bool Skip, int[] Reconstruction, double Cost) EvaluateCandidate(int[] prediction, int[] levels,
            bool useDst, bool skip, int blockQp, int size, int cIdx, HevcReferenceSamples.References refs, int mode)
        {
            double lambda = 0.57 * Math.Pow(2d, (blockQp - 12) / 3d);
            if (!HasNonZero(levels))
            {
                return (null, false, prediction, lambda * 1d);
            }

            int[] reconstruction = Reconstruct(mode, size, refs.Top, refs.Left, refs.Corner, levels, blockQp, useDst, cIdx, skip);
            return (levels, skip, reconstruction, lambda * (1 + EstimateBits(levels)));
        }

        /// <summary>
        /// Rough rate model: 8 bits for any coded block, plus 2 + 2·bit length for each non-zero
        /// level. Example: levels {5, −1} cost 8 + (2 + 6) + (2 + 2) = 20. A null block costs 0.
        /// </summary>
        private static int EstimateBits(int[]? levels)
        {
            if (levels == null)
            {
                return 0;
            }

            int bits = 8;
            foreach (int level in levels)
            {
                if (level != 0)
                {
                    int magnitude = Math.Abs(level);
                    int length = 0;
                    for (; 1 << length <= magnitude; length++)
                    {
                    }

                    bits += 2 + 2 * length;
                }
            }

            return bits;
        }

        /// <summary>
        /// Sum of squared source-minus-reconstruction differences over a square luma block,
        /// accumulated in long.
        /// </summary>
        private long LumaSse(int x, int y, int size)
        {
            long sum = 0L;
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    int index = (y + row) * width + x + col;
                    long diff = sourceLuma[index] - reconLuma[index];
                    sum += diff * diff;
                }
            }

            return sum;
        }

        private long ChromaSse(int[] source, int[] recon, int cx, int cy, int size)
        {
            return ChromaSse(source, recon, cx, cy, size, size);
        }

        /// <summary>
        /// Chroma version over a rectangle, which 4:2:2 needs for its 4×8 and 8×16 areas.
        /// </summary>
        private long ChromaSse(int[] source, int[] recon, int cx, int cy, int blockWidth, int blockHeight)
        {
            long sum = 0L;
            for (int row = 0; row < blockHeight; row++)
            {
                for (int col = 0; col < blockWidth; col++)
                {
                    int index = (cy + row) * chromaWidth + cx + col;
                    long diff = source[index] - recon[index];
                    sum += diff * diff;
                }
            }

            return sum;
        }

        private void MarkChromaAvailable(int cx, int cy, int size)
        {
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    chromaAvailable[(cy + row) * chromaWidth + cx + col] = true;
                }
            }
        }

        /// <summary>
        /// Snapshots the CTB's reconstructed samples and availability flags in all three planes for
        /// the transform-skip tree trial. The mode map is left out because both trials use the same
        /// mode.
        /// </summary>
        private (int[] Luma, bool[] LumaAvailable, int[] Cb, int[] Cr, bool[] ChromaAvailable) SaveCtuState(int x, int y)
        {
            int[] luma = new int[256];
            bool[] lumaFlags = new bool[256];
            int chromaW = chromaCtbWidth;
            int chromaH = chromaCtbHeight;
            int[] cb = new int[chromaW * chromaH];
            int[] cr = new int[chromaW * chromaH];
            bool[] chromaFlags = new bool[chromaW * chromaH];
            for (int row = 0; row < CtbSize; row++)
            {
                for (int col = 0; col < CtbSize; col++)
                {
                    int index = (y + row) * width + x + col;
                    luma[row * CtbSize + col] = reconLuma[index];
                    lumaFlags[row * CtbSize + col] = lumaAvailable[index];
                }
            }

            for (int row = 0; row < chromaH; row++)
            {
                for (int col = 0; col < chromaW; col++)
                {
                    int index = (y / chromaScaleY + row) * chromaWidth + x / chromaScaleX + col;
                    cb[row * chromaW + col] = reconCb[index];
                    cr[row * chromaW + col] = reconCr[index];
                    chromaFlags[row * chromaW + col] = chromaAvailable[index];
                }
            }

            return (luma, lumaFlags, cb, cr, chromaFlags);
        }

        /// <summary>
        /// Writes a snapshot back over the same CTB area.
        /// </summary>
        private void RestoreCtuState(int x, int y, (int[] Luma, bool[] LumaAvailable, int[] Cb, int[] Cr, bool[] ChromaAvailable) state)
        {
            int chromaW = chromaCtbWidth;
            int chromaH = chromaCtbHeight;
            for (int row = 0; row < CtbSize; row++)
            {
                for (int col = 0; col < CtbSize; col++)
                {
                    int index = (y + row) * width + x + col;
                    reconLuma[index] = state.Luma[row * CtbSize + col];
                    lumaAvailable[index] = state.LumaAvailable[row * CtbSize + col];
                }
            }

            for (int row = 0; row < chromaH; row++)
            {
                for (int col = 0; col < chromaW; col++)
                {
                    int index = (y / chromaScaleY + row) * chromaWidth + x / chromaScaleX + col;
                    reconCb[index] = state.Cb[row * chromaW + col];
                    reconCr[index] = state.Cr[row * chromaW + col];
                    chromaAvailable[index] = state.ChromaAvailable[row * chromaW + col];
                }
            }
        }

        /// <summary>
        /// Writes a default-path tree to CABAC. The CU-level cbf_cb and cbf_cr are 1 when any unit
        /// carries residual for that plane. 4:2:2 has its own writer because it codes chroma cbfs
        /// in pairs.
        /// </summary>
        private void WriteCodingTree(CodingTree tree, int mode)
        {
            bool cbfCb = tree.Units.Any(unit => unit.HasCbResidual);
            bool cbfCr = tree.Units.Any(unit => unit.HasCrResidual);
            if (IsYuv422)
            {
                WriteCodingTree422(tree, mode, cbfCb, cbfCr);
                return;
            }

            // Unsplit chroma TUs are 8×8 (log2 3), except in 4:4:4 where they are 16×16.
            int chromaLog2Size = IsYuv444 ? 4 : 3;
            // The chroma scan order for the unsplit tree is derived from the luma mode at the
            // chroma TU size.
            int chromaScan = HevcResidualCoding.ScanIndex(chromaLog2Size, mode, 1, IsYuv444);
            if (!tree.IsSplit)
            {
                // split_transform_flag is present only when the SPS allows deeper transform trees,
                // which Encode requests whenever transform skip is on. Otherwise a decoder infers
                // 0.
                if (transformSkip)
                {
                    cabac.EncodeDecision(ref contexts.SplitTransformFlag[1], 0);
                }

                TransformUnit unit = tree.Units[0];
                cabac.EncodeDecision(ref contexts.CbfChroma[0], cbfCb ? 1 : 0);
                cabac.EncodeDecision(ref contexts.CbfChroma[0], cbfCr ? 1 : 0);
                // cbf_luma uses context 1 at transform depth 0 and context 0 deeper down.
                cabac.EncodeDecision(ref contexts.CbfLuma[1], unit.LumaBlocks[0].Coefficients != null ? 1 : 0);
                if (unit.LumaBlocks[0].Coefficients != null)
                {
                    HevcResidualEncoder.EncodeResidual(cabac, contexts, unit.LumaBlocks[0].Coefficients, 4, 0,
                        HevcResidualCoding.ScanIndex(4, mode, 0, false), transformSkip, false);
                }

                if (unit.Cb != null)
                {
                    HevcResidualEncoder.EncodeResidual(cabac, contexts, unit.Cb, chromaLog2Size, 1, chromaScan, transformSkip, false);
                }

                if (unit.Cr != null)
                {
                    HevcResidualEncoder.EncodeResidual(cabac, contexts, unit.Cr, chromaLog2Size, 2, chromaScan, transformSkip, false);
                }

                return;
            }

            // Split: the 16×16 TU divides into four 8×8 units, each split again into 4×4 blocks.
            // Every 4×4 block uses scans derived at log2 size 2.
            cabac.EncodeDecision(ref contexts.SplitTransformFlag[1], 1);
            cabac.EncodeDecision(ref contexts.CbfChroma[0], cbfCb ? 1 : 0);
            cabac.EncodeDecision(ref contexts.CbfChroma[0], cbfCr ? 1 : 0);
            int lumaScan = HevcResidualCoding.ScanIndex(2, mode, 0, false);
            int chromaScan4 = HevcResidualCoding.ScanIndex(2, mode, 1, false);
            if (IsYuv444)
            {
                WriteCodingTree444(tree, cbfCb, cbfCr, lumaScan, chromaScan4);
                return;
            }

            // For each 8×8 unit: split flag 1, chroma cbfs only where the CU-level flag was 1 (a
            // zero parent forces zero children), then four luma cbf and residual pairs.
            foreach (TransformUnit unit in tree.Units)
            {
                cabac.EncodeDecision(ref contexts.SplitTransformFlag[2], 1);
                if (cbfCb)
                {
                    cabac.EncodeDecision(ref contexts.CbfChroma[1], unit.Cb != null ? 1 : 0);
                }

                if (cbfCr)
                {
                    cabac.EncodeDecision(ref contexts.CbfChroma[1], unit.Cr != null ? 1 : 0);
                }

                for (int block = 0; block < 4; block++)
                {
                    TransformBlock luma = unit.LumaBlocks[block];
                    cabac.EncodeDecision(ref contexts.CbfLuma[0], luma.Coefficients != null ? 1 : 0);
                    if (luma.Coefficients != null)
                    {
                        HevcResidualEncoder.EncodeResidual(cabac, contexts, luma.Coefficients, 2, 0, lumaScan, transformSkip, luma.HasResidual);
                    }

                    // 4:2:0 chroma of an 8×8 region is one 4×4 block per plane, written after the
                    // fourth luma block, where a decoder reads it.
                    if (block == 3)
                    {
                        if (unit.Cb != null)
                        {
                            HevcResidualEncoder.EncodeResidual(cabac, contexts, unit.Cb, 2, 1, chromaScan4, transformSkip, unit.CbTransformSkip);
                        }

                        if (unit.Cr != null)
                        {
                            HevcResidualEncoder.EncodeResidual(cabac, contexts, unit.Cr, 2, 2, chromaScan4, transformSkip, unit.CrTransformSkip);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 4:4:4 split writer. For each 8×8 unit the depth-1 chroma cbfs depend on the CU-level
        /// flags and the depth-2 cbfs of each 4×4 block on the unit flags; each block's residuals
        /// then follow in luma, Cb, Cr order.
        /// </summary>
        private void WriteCodingTree444(CodingTree tree, bool cbfCb, bool cbfCr, int lumaScan, int chromaScan)
        {
            foreach (TransformUnit unit in tree.Units)
            {
                cabac.EncodeDecision(ref contexts.SplitTransformFlag[2], 1);
                bool unitCb = unit.HasCbResidual;
                bool unitCr = unit.HasCrResidual;
                if (cbfCb)
                {
                    cabac.EncodeDecision(ref contexts.CbfChroma[1], unitCb ? 1 : 0);
                }

                if (cbfCr)
                {
                    cabac.EncodeDecision(ref contexts.CbfChroma[1], unitCr ? 1 : 0);
                }

                for (int block = 0; block < 4; block++)
                {
                    TransformBlock cb = unit.Cb4Blocks![block];
                    TransformBlock cr = unit.Cr4Blocks![block];
                    if (unitCb)
                    {
                        cabac.EncodeDecision(ref contexts.CbfChroma[2], cb.Coefficients != null ? 1 : 0);
                    }

                    if (unitCr)
                    {
                        cabac.EncodeDecision(ref contexts.CbfChroma[2], cr.Coefficients != null ? 1 : 0);
                    }

                    TransformBlock luma = unit.LumaBlocks[block];
                    cabac.EncodeDecision(ref contexts.CbfLuma[0], luma.Coefficients != null ? 1 : 0);
                    if (luma.Coefficients != null)
                    {
                        HevcResidualEncoder.EncodeResidual(cabac, contexts, luma.Coefficients, 2, 0, lumaScan, transformSkip, luma.HasResidual);
                    }

                    if (cb.Coefficients != null)
                    {
                        HevcResidualEncoder.EncodeResidual(cabac, contexts, cb.Coefficients, 2, 1, chromaScan, transformSkip, cb.HasResidual);
                    }

                    if (cr.Coefficients != null)
                    {
                        HevcResidualEncoder.EncodeResidual(cabac, contexts, cr.Coefficients, 2, 2, chromaScan, transformSkip, cr.HasResidual);
                    }
                }
            }
        }

        /// <summary>
        /// 4:2:2 writer. Unsplit, each chroma plane codes two cbfs for its stacked 8×8 halves at
        /// depth 0, then the luma residual, then the chroma residuals at log2 3 with a scan from
        /// the remapped mode. Split follows the 4:2:0 layout, but each unit codes a cbf pair per
        /// plane and two 4×4 chroma residuals per plane after its four luma blocks.
        /// </summary>
        private void WriteCodingTree422(CodingTree tree, int mode, bool cbfCb, bool cbfCr)
        {
            int chromaMode = ChromaMode(mode);
            if (!tree.IsSplit)
            {
                if (transformSkip)
                {
                    cabac.EncodeDecision(ref contexts.SplitTransformFlag[1], 0);
                }

                TransformUnit unit = tree.Units[0];
                EncodeChromaCbfPair(unit.Cb4Blocks!, 0);
                EncodeChromaCbfPair(unit.Cr4Blocks!, 0);
                cabac.EncodeDecision(ref contexts.CbfLuma[1], unit.LumaBlocks[0].Coefficients != null ? 1 : 0);
                if (unit.LumaBlocks[0].Coefficients != null)
                {
                    HevcResidualEncoder.EncodeResidual(cabac, contexts, unit.LumaBlocks[0].Coefficients, 4, 0,
                        HevcResidualCoding.ScanIndex(4, mode, 0, false), transformSkip, false);
                }

                EncodeResiduals(unit.Cb4Blocks!, 3, 1, HevcResidualCoding.ScanIndex(3, chromaMode, 1, false));
                EncodeResiduals(unit.Cr4Blocks!, 3, 2, HevcResidualCoding.ScanIndex(3, chromaMode, 1, false));
                return;
            }

            cabac.EncodeDecision(ref contexts.SplitTransformFlag[1], 1);
            cabac.EncodeDecision(ref contexts.CbfChroma[0], cbfCb ? 1 : 0);
            cabac.EncodeDecision(ref contexts.CbfChroma[0], cbfCr ? 1 : 0);
            int lumaScan = HevcResidualCoding.ScanIndex(2, mode, 0, false);
            int chromaScan = HevcResidualCoding.ScanIndex(2, chromaMode, 1, false);
            foreach (TransformUnit unit in tree.Units)
            {
                cabac.EncodeDecision(ref contexts.SplitTransformFlag[2], 1);
                if (cbfCb)
                {
                    EncodeChromaCbfPair(unit.Cb4Blocks!, 1);
                }

                if (cbfCr)
                {
                    EncodeChromaCbfPair(unit.Cr4Blocks!, 1);
                }

                for (int block = 0; block < 4; block++)
                {
                    TransformBlock luma = unit.LumaBlocks[block];
                    cabac.EncodeDecision(ref contexts.CbfLuma[0], luma.Coefficients != null ? 1 : 0);
                    if (luma.Coefficients != null)
                    {
                        HevcResidualEncoder.EncodeResidual(cabac, contexts, luma.Coefficients, 2, 0, lumaScan, transformSkip, luma.HasResidual);
                    }
                }

                EncodeResiduals(unit.Cb4Blocks!, 2, 1, chromaScan);
                EncodeResiduals(unit.Cr4Blocks!, 2, 2, chromaScan);
            }
        }

        /// <summary>
        /// Two cbfs for the upper and lower chroma blocks of one plane, sharing the context of that
        /// depth.
        /// </summary>
        private void EncodeChromaCbfPair(TransformBlock[] blocks, int depth)
        {
            cabac.EncodeDecision(ref contexts.CbfChroma[depth], blocks[0].Coefficients != null ? 1 : 0);
            cabac.EncodeDecision(ref contexts.CbfChroma[depth], blocks[1].Coefficients != null ? 1 : 0);
        }

        private void EncodeResiduals(TransformBlock[] blocks, int log2Size, int cIdx, int scanIdx)
        {
            foreach (TransformBlock block in blocks)
            {
                if (block.Coefficients != null)
                {
                    HevcResidualEncoder.EncodeResidual(cabac, contexts, block.Coefficients, log2Size, cIdx, scanIdx, transformSkip, block.HasResidual);
                }
            }
        }

        private static bool HasNonZero(int[] levels)
        {
            foreach (int level in levels)
            {
                if (level != 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts the input to full-resolution Y, Cb and Cr, then box-downsamples chroma with
        /// per-format shifts: (1,1) for 4:2:0, (1,0) for 4:2:2 and (0,0) for 4:4:4. Luma is copied
        /// into its source plane unchanged.
        /// </summary>
        private void ConvertSource(EncodeInput input)
        {
            RgbaImage? rgba = input.RgbaImage;
            int[] luma = new int[width * height];
            int[] cb = new int[width * height];
            int[] cr = new int[width * height];
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    int index = row * width + col;
                    if (rgba != null)
                    {
                        ReadOnlySpan<byte> pixel = rgba.GetPixel(col, row);
                        (luma[index], cb[index], cr[index]) = ColorMath.RgbToYCbCr(pixel[0], pixel[1], pixel[2]);
                    }
                    else
                    {
                        // 16-bit input is converted straight to samples scaled for bitDepth.
                        ReadOnlySpan<ushort> pixel = input.Rgba64Image!.GetPixel(col, row);
                        (luma[index], cb[index], cr[index]) = ColorMath.RgbToScaledYCbCr(pixel[0], pixel[1], pixel[2], bitDepth);
                    }
                }
            }

            luma.CopyTo(sourceLuma, 0);
            int shiftX = !IsYuv444 ? 1 : 0;
            int shiftY = IsYuv444 || IsYuv422 ? 0 : 1;
            ColorMath.BoxDownsample(cb, width, height, shiftX, shiftY).CopyTo(sourceCb, 0);
            ColorMath.BoxDownsample(cr, width, height, shiftX, shiftY).CopyTo(sourceCr, 0);
        }

        /// <summary>
        /// Same λ formula as BuildCodingTree, shared by every RDO decision.
        /// </summary>
        private double Lambda => 0.57 * Math.Pow(2d, (qp + qpBdOffset - 12) / 3d);

        /// <summary>
        /// RDO CTU: one 16×16 CU against four 8×8 CUs, each evaluated by DecideCu. Bin costs read
        /// the split_cu_flag and part_mode contexts without updating them, and the real bins are
        /// written only after the decision.
        /// </summary>
        private void EncodeCtuRdo(int x, int y)
        {
            // Only RDO needs the depth map, so it is allocated on the first RDO CTU.
            depthMap ??= new int[modeMapStride * ((height + 3) / 4 + 1)];
            double lambda = Lambda;
            int splitContext = SplitContext(x, y);
            BlockState initial = SaveBlockState(x, y, CtbSize);
            // The unsplit CU is depth 0 at log2 4; the quarters are depth 1 at log2 3.
            CuDecision whole = DecideCu(x, y, 4, 0);
            double wholeCost = whole.Cost + lambda * HevcCabacEncoder.BinCost(in contexts.SplitCuFlag[splitContext], 0);
            // The 16×16 result is snapshotted before the restore, since the split trial overwrites
            // the same area; it comes back only if the unsplit CU wins.
            BlockState afterWhole = SaveBlockState(x, y, CtbSize);
            RestoreBlockState(initial);
            var quarters = new CuDecision[4];
            double splitCost = lambda * HevcCabacEncoder.BinCost(in contexts.SplitCuFlag[splitContext], 1);
            for (int quadrant = 0; quadrant < 4; quadrant++)
            {
                quarters[quadrant] = DecideCu(x + ((quadrant & 1) << 3), y + (quadrant >> 1 << 3), 3, 1);
                // Each 8×8 CU also pays a part_mode bin for whole-CU prediction, which is coded
                // only at the minimum CU size.
                splitCost += quarters[quadrant].Cost + lambda * HevcCabacEncoder.BinCost(in contexts.PartMode[0], 1);
            }

            // The strict comparison keeps the 16×16 CU on equal cost.
            bool split = splitCost < wholeCost;
            if (!split)
            {
                RestoreBlockState(afterWhole);
            }

            cabac.EncodeDecision(ref contexts.SplitCuFlag[splitContext], split ? 1 : 0);
            if (!split)
            {
                WriteCu(whole);
                return;
            }

            foreach (CuDecision quarter in quarters)
            {
                WriteCu(quarter);
            }
        }

        /// <summary>
        /// split_cu_flag context: counts the left and above neighbours whose stored depth exceeds
        /// 0, the depth of the current CU. Range 0..2; at the left or top picture edge that side
        /// adds nothing.
        /// </summary>
        private int SplitContext(int x, int y)
        {
            int context = 0;
            if (x > 0 && depthMap![(y >> 2) * modeMapStride + ((x - 1) >> 2)] > 0)
            {
                context++;
            }

            if (y > 0 && depthMap![((y - 1) >> 2) * modeMapStride + (x >> 2)] > 0)
            {
                context++;
            }

            return context;
        }

        private void StoreDepth(int x, int y, int size, int depth)
        {
            for (int row = y; row < y + size; row += 4)
            {
                for (int col = x; col < x + size; col += 4)
                {
                    depthMap![(row >> 2) * modeMapStride + (col >> 2)] = depth;
                }
            }
        }

        /// <summary>
        /// Decides the luma mode and transform tree of one CU. A cheap pass rates all 35 modes by
        /// halved Hadamard SATD plus √λ times the mode bits. The three cheapest (ties go to the
        /// lower mode) are joined by the three most probable modes, giving 3 to 6 distinct
        /// candidates. Each candidate is fully coded from the same saved state and costed as tree
        /// cost plus λ · mode bits, and the winner's state is restored last so the buffers match
        /// the returned decision.
        /// </summary>
        private CuDecision DecideCu(int x, int y, int log2Size, int depth)
        {
            int size = 1 << log2Size;
            double lambda = Lambda;
            int[] candidates = HevcIntraMode.BuildCandidateList(NeighbourMode(x - 1, y, x, y), NeighbourMode(x, y - 1, x, y));
            var costs = new (double Cost, int Mode)[35];
            for (int mode = 0; mode <= 34; mode++)
            {
                HevcReferenceSamples.References refs = HevcReferenceSamples.Build(reconLuma, width, height, x, y, size,
                    IsLumaAvailable, UseLumaFilter(mode, size), bitDepth);
                int[] prediction = HevcIntraPrediction.Predict(mode, size, refs.Top, refs.Left, refs.Corner, 0, bitDepth);
                costs[mode] = (SatdCost(x, y, size, prediction) + Math.Sqrt(lambda) * ModeBits(mode, candidates), mode);
            }

            // Example: if the cheapest three are 26, 0 and 25 and the candidates are 0, 1 and 26,
            // the shortlist is 26, 0, 25, 1.
            int[] shortlist = costs
                .OrderBy(entry => entry.Cost)
                .ThenBy(entry => entry.Mode)
                .Take(3)
                .Select(entry => entry.Mode)
                .Concat(candidates)
                .Distinct()
                .ToArray();
            BlockState start = SaveBlockState(x, y, size);
            CuDecision? best = null;
            BlockState? bestState = null;
            foreach (int mode in shortlist)
            {
                RestoreBlockState(start);
                // Mode and depth are stamped before the tree is built, so the snapshot taken for a
                // winner already holds them for later neighbours and split contexts.
                StoreMode(x, y, size, mode);
                StoreDepth(x, y, size, depth);
                TransformTree tree = BuildTransformTree(x, y, log2Size, 0, mode, ChromaMode(mode));
                double cost = tree.Cost + lambda * ModeBits(mode, candidates);
                if (best is null || cost < best.Cost)
                {
                    best = new CuDecision(x, y, log2Size, mode, tree, cost);
                    bestState = SaveBlockState(x, y, size);
                }
            }

            RestoreBlockState(bestState!);
            return best!;
        }

        /// <summary>
        /// Approximate mode rate: the prev_intra_luma_pred_flag bin cost plus bypass bins, 1 for
        /// the first candidate, 2 for the other candidates and 5 for any other mode.
        /// </summary>
        private double ModeBits(int mode, int[] candidates)
        {
            int index = Array.IndexOf(candidates, mode);
            return HevcCabacEncoder.BinCost(in contexts.PrevIntraLumaPredFlag[0], index >= 0 ? 1 : 0) +
                   (index < 0 ? 5 : index == 0 ? 1 : 2);
        }

        /// <summary>
        /// Hadamard cost of the prediction error, summed over 4×4 sub-blocks and halved. Example:
        /// an error of 1 at every sample of a 4×4 block gives a transform total of 16, so the cost
        /// is 8.
        /// </summary>
        private double SatdCost(int x, int y, int size, int[] prediction)
        {
            double total = 0d;
            int[] diff = new int[16];
            for (int blockY = 0; blockY < size; blockY += 4)
            {
                for (int blockX = 0; blockX < size; blockX += 4)
                {
                    for (int row = 0; row < 4; row++)
                    {
                        for (int col = 0; col < 4; col++)
                        {
                            diff[row * 4 + col] = sourceLuma[(y + blockY + row) * width + x + blockX + col] -
                                                  prediction[(blockY + row) * size + blockX + col];
                        }
                    }

                    total += Satd4x4(diff);
                }
            }

            return total / 2d;
        }

        /// <summary>
        /// Unnormalised 4-point Hadamard butterflies along rows, then along columns, summing the
        /// absolute outputs. The intermediate rows live in a stack buffer.
        /// </summary>
        private static int Satd4x4(int[] diff)
        {
            Span<int> rows = stackalloc int[16];
            for (int row = 0; row < 4; row++)
            {
                int d0 = diff[row * 4];
                int d1 = diff[row * 4 + 1];
                int d2 = diff[row * 4 + 2];
                int d3 = diff[row * 4 + 3];
                int sum01 = d0 + d1;
                int sum23 = d2 + d3;
                int diff01 = d0 - d1;
                int diff23 = d2 - d3;
                rows[row * 4] = sum01 + sum23;
                rows[row * 4 + 1] = sum01 - sum23;
                rows[row * 4 + 2] = diff01 + diff23;
                rows[row * 4 + 3] = diff01 - diff23;
            }

            int total = 0;
            for (int col = 0; col < 4; col++)
            {
                int r0 = rows[col];
                int r1 = rows[4 + col];
                int r2 = rows[8 + col];
                int r3 = rows[12 + col];
                int sum01 = r0 + r1;
                int sum23 = r2 + r3;
                int diff01 = r0 - r1;
                int diff23 = r2 - r3;
                total += Math.Abs(sum01 + sum23) + Math.Abs(sum01 - sum23) + Math.Abs(diff01 + diff23) + Math.Abs(diff01 - diff23);
            }

            return total;
        }

        /// <summary>
        /// Recursive transform-tree decision. Leaves come from BuildTransformLeaf. A split is tried
        /// while the block is larger than 4×4 and depth is below 2, so a 16×16 CU can reach 4×4
        /// TUs. Leaf and split each pay their split_transform_flag bin (context 5 − log2Size), and
        /// ties keep the leaf.
        /// </summary>
        private TransformTree BuildTransformTree(int x, int y, int log2Size, int depth, int lumaMode, int chromaMode)
        {
            double lambda = Lambda;
            int size = 1 << log2Size;
            bool trySplit = log2Size > 2 && depth < 2;
            // The pre-leaf state is saved only when a split will be tried, because the children
            // must start from it rather than from the leaf's reconstruction.
            BlockState? start = trySplit ? SaveBlockState(x, y, size) : null;
            TransformTree leaf = BuildTransformLeaf(x, y, log2Size, depth, lumaMode, chromaMode);
            if (!trySplit)
            {
                return leaf;
            }

            // The leaf pays for a split flag of 0 only when a split was possible; 4×4 leaves and
            // depth-2 leaves carry no such flag.
            leaf.Cost = leaf.Cost + lambda * HevcCabacEncoder.BinCost(in contexts.SplitTransformFlag[5 - log2Size], 0);
            BlockState afterLeaf = SaveBlockState(x, y, size);
            RestoreBlockState(start!);
            int half = size >> 1;
            var children = new TransformTree[4];
            double splitCost = lambda * HevcCabacEncoder.BinCost(in contexts.SplitTransformFlag[5 - log2Size], 1);
            for (int quadrant = 0; quadrant < 4; quadrant++)
            {
                children[quadrant] = BuildTransformTree(x + (quadrant & 1) * half, y + (quadrant >> 1) * half,
                    log2Size - 1, depth + 1, lumaMode, chromaMode);
                splitCost += children[quadrant].Cost;
            }

            var split = new TransformTree { IsLeaf = false, Children = children };
            // Outside 4:4:4, an 8×8 region's chroma cannot split below 4×4, so when the 8×8 is
            // split its chroma is coded once at this level as 4×4 blocks (two stacked in 4:2:2).
            if (!IsYuv444 && log2Size == 3)
            {
                var (cb, cr, distortion, bits) = CodeChromaPair4(x, y, 2, chromaMode);
                split.CbBlocks = cb;
                split.CrBlocks = cr;
                splitCost += distortion + lambda * bits;
            }

            split.Cost = splitCost;
            if (leaf.Cost <= split.Cost)
            {
                // Choosing the leaf restores its reconstruction, which the children overwrote.
                RestoreBlockState(afterLeaf);
                return leaf;
            }

            return split;
        }

        /// <summary>
        /// Codes the 4×4 chroma blocks of a split 8×8 luma region: one per plane in 4:2:0, two
        /// stacked per plane in 4:2:2. Each block adds 1 bit to the rate for its cbf.
        /// </summary>
        private (TransformBlock[] Cb, TransformBlock[] Cr, double Distortion, double Bits) CodeChromaPair4(int x, int y, int log2Size, int chromaMode)
        {
            int count = IsYuv422 ? 2 : 1;
            int size = 1 << log2Size;
            int cx = x / chromaScaleX;
            int cy = y / chromaScaleY;
            var cb = new TransformBlock[count];
            var cr = new TransformBlock[count];
            double distortion = 0d;
            double bits = 0d;
            for (int part = 0; part < count; part++)
            {
                var (levels, skip, partDistortion, partBits) = RdoTransformBlock(sourceCb, reconCb, chromaWidth, chromaHeight,
                    cx, cy + part * size, log2Size, chromaMode, 1);
                // Each Cb block is marked before the next, so the lower block uses the upper one
                // as reference; Cr finds the same area already marked.
                MarkChromaAvailable(cx, cy + part * size, size);
                cb[part] = new TransformBlock(levels, skip);
                distortion += partDistortion;
                bits += partBits + 1d;
            }

            for (int part = 0; part < count; part++)
            {
                var (levels, skip, partDistortion, partBits) = RdoTransformBlock(sourceCr, reconCr, chromaWidth, chromaHeight,
                    cx, cy + part * size, log2Size, chromaMode, 2);
                cr[part] = new TransformBlock(levels, skip);
                distortion += partDistortion;
                bits += partBits + 1d;
            }

            return (cb, cr, distortion, bits);
        }

        /// <summary>
        /// Rate-distortion choice of residual for one block of any plane. The baseline codes no
        /// residual. The transform candidate (DST for 4×4 luma) and, for 4×4 blocks with transform
        /// skip on, the skip candidate compete at SSE + λ · bits, with bits counted by a CABAC dry
        /// run. The winner goes into recon; only luma availability is marked here.
        /// </summary>
        private (int[]? Levels, bool Skip, double Distortion, double Bits) RdoTransformBlock(int[] source, int[] recon, int stride,
            int planeHeight, int bx, int by, int log2Size, int mode, int cIdx)
        {
            int size = 1 << log2Size;
            double lambda = Lambda;
            bool filter = cIdx == 0 ? UseLumaFilter(mode, size) : UseChromaFilter(mode, size);
            Func<int, int, bool> available = cIdx == 0 ? IsLumaAvailable : IsChromaAvailable;
            HevcReferenceSamples.References refs = HevcReferenceSamples.Build(recon, stride, planeHeight, bx, by, size, available, filter, bitDepth);
            int[] prediction = HevcIntraPrediction.Predict(mode, size, refs.Top, refs.Left, refs.Corner, cIdx, bitDepth);
            int[] residual = new int[size * size];
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    residual[row * size + col] = source[(by + row) * stride + bx + col] - prediction[row * size + col];
                }
            }

            int blockQp = cIdx == 0 ? qp : ChromaQp(qp, 0, chromaFormat);
            bool useDst = cIdx == 0 && size == 4;
            int[] bestReconstruction = prediction;
            int[]? bestLevels = null;
            bool bestSkip = false;
            double bestBits = 0d;
            // The baseline cost has no rate term, so a residual is chosen only if it lowers
            // distortion by more than λ times its bits.
            double bestCost = BlockSse(source, stride, bx, by, size, prediction);
            var candidates = new List<(int[] Levels, bool Skip)>
            {
                (Quantize(Forward(residual, size, useDst), size, blockQp), false)
            };
            if (transformSkip && size == 4)
            {
                candidates.Add((Quantize(ForwardSkip(residual, 4), 4, blockQp), true));
            }

            foreach (var (levels, skip) in candidates)
            {
                if (HasNonZero(levels))
                {
                    int[] reconstruction = Reconstruct(mode, size, refs.Top, refs.Left, refs.Corner, levels, blockQp, useDst, cIdx, skip);
                    double bits = ResidualBits(levels, log2Size, cIdx, mode, skip);
                    double cost = BlockSse(source, stride, bx, by, size, reconstruction) + lambda * bits;
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestReconstruction = reconstruction;
                        bestLevels = levels;
                        bestSkip = skip;
                        bestBits = bits;
                    }
                }
            }

            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    int index = (by + row) * stride + bx + col;
                    recon[index] = bestReconstruction[row * size + col];
                    if (cIdx == 0)
                    {
                        lumaAvailable[index] = true;
                    }
                }
            }

            // Distortion is returned apart from bits, so callers can add their own flag costs
            // before weighting.
            return (bestLevels, bestSkip, BlockSse(source, stride, bx, by, size, bestReconstruction), bestBits);
        }

        private static double BlockSse(int[] source, int stride, int bx, int by, int size, int[] block)
        {
            long sum = 0L;
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    long diff = source[(by + row) * stride + bx + col] - block[row * size + col];
                    sum += diff * diff;
                }
            }

            return sum;
        }

        /// <summary>
        /// Rate in CABAC cost units, from running the residual encoder into a counting engine on a
        /// clone of the contexts. The real contexts keep the states the final write starts from.
        /// </summary>
        private double ResidualBits(int[] levels, int log2Size, int cIdx, int mode, bool skip)
        {
            HevcCabacEncoder counter = HevcCabacEncoder.CreateCounter();
            int scanIdx = HevcResidualCoding.ScanIndex(log2Size, mode, cIdx, IsYuv444);
            HevcResidualEncoder.EncodeResidual(counter, contexts.Clone(), levels, log2Size, cIdx, scanIdx, transformSkip, skip);
            return counter.GetCost();
        }

        /// <summary>
        /// Writes one RDO CU: part_mode only at 8×8, then the luma mode, the derived chroma mode
        /// and the chosen transform tree.
        /// </summary>
        private void WriteCu(CuDecision decision)
        {
            if (decision.Log2Size == 3)
            {
                cabac.EncodeDecision(ref contexts.PartMode[0], 1);
            }

            EncodeLumaMode(decision.X, decision.Y, decision.Mode);
            cabac.EncodeDecision(ref contexts.IntraChromaPredMode[0], 0);
            WriteTransformTree(decision.Tree, decision.Log2Size, 0, 1, 1, decision.Mode, ChromaMode(decision.Mode), null, 0);
        }

        /// <summary>
        /// Writes all Cb blocks, then all Cr blocks, stored at one transform-tree node, using a
        /// single size and scan.
        /// </summary>
        private void WriteChromaResiduals(TransformTree tree, int log2Size, int chromaMode)
        {
            int scanIdx = HevcResidualCoding.ScanIndex(log2Size, chromaMode, 1, IsYuv444);
            foreach (var (blocks, cIdx) in new[] { (tree.CbBlocks, 1), (tree.CrBlocks, 2) })
            {
                foreach (TransformBlock block in blocks!)
                {
                    if (block.Coefficients != null)
                    {
                        HevcResidualEncoder.EncodeResidual(cabac, contexts, block.Coefficients, log2Size, cIdx, scanIdx, transformSkip, block.HasResidual);
                    }
                }
            }
        }

        /// <summary>
        /// Bit i is set when block i has coefficients; a null array yields the fallback as 1 or 0.
        /// Example: [coded, null] → 1, [null, coded] → 2.
        /// </summary>
        private static int ChromaCbfMask(TransformBlock[]? blocks, bool fallback)
        {
            if (blocks == null)
            {
                return fallback ? 1 : 0;
            }

            int mask = 0;
            for (int i = 0; i < blocks.Length; i++)
            {
                if (blocks[i].Coefficients != null)
                {
                    mask |= 1 << i;
                }
            }

            return mask;
        }

        /// <summary>
        /// Snapshots a size×size luma square, its chroma area, and its mode and depth cells for RDO
        /// trials. It reads depthMap, so it is used only on the RDO path. Example: an 8×8 block at
        /// (8, 0) in 4:2:0 saves a 4×4 chroma area at (4, 0) and 2×2 map cells.
        /// </summary>
        private BlockState SaveBlockState(int x, int y, int size)
        {
            int chromaW = size / chromaScaleX;
            int chromaH = size / chromaScaleY;
            int cx = x / chromaScaleX;
            int cy = y / chromaScaleY;
            int[] luma = new int[size * size];
            bool[] lumaFlags = new bool[size * size];
            for (int row = 0; row < size; row++)
            {
                Array.Copy(reconLuma, (y + row) * width + x, luma, row * size, size);
                Array.Copy(lumaAvailable, (y + row) * width + x, lumaFlags, row * size, size);
            }

            int[] cb = new int[chromaW * chromaH];
            int[] cr = new int[chromaW * chromaH];
            bool[] chromaFlags = new bool[chromaW * chromaH];
            for (int row = 0; row < chromaH; row++)
            {
                Array.Copy(reconCb, (cy + row) * chromaWidth + cx, cb, row * chromaW, chromaW);
                Array.Copy(reconCr, (cy + row) * chromaWidth + cx, cr, row * chromaW, chromaW);
                Array.Copy(chromaAvailable, (cy + row) * chromaWidth + cx, chromaFlags, row * chromaW, chromaW);
            }

            int cells = size / 4;
            int[] modes = new int[cells * cells];
            int[] depths = new int[cells * cells];
            for (int row = 0; row < cells; row++)
            {
                Array.Copy(modeMap, ((y >> 2) + row) * modeMapStride + (x >> 2), modes, row * cells, cells);
                Array.Copy(depthMap!, ((y >> 2) + row) * modeMapStride + (x >> 2), depths, row * cells, cells);
            }

            return new BlockState(x, y, size, luma, lumaFlags, cb, cr, chromaFlags, modes, depths);
        }

        /// <summary>
        /// Copies a snapshot back over exactly the area it came from.
        /// </summary>
        private void RestoreBlockState(BlockState state)
        {
            int chromaW = state.Size / chromaScaleX;
            int chromaH = state.Size / chromaScaleY;
            int cx = state.X / chromaScaleX;
            int cy = state.Y / chromaScaleY;
            for (int row = 0; row < state.Size; row++)
            {
                Array.Copy(state.Luma, row * state.Size, reconLuma, (state.Y + row) * width + state.X, state.Size);
                Array.Copy(state.LumaAvailable, row * state.Size, lumaAvailable, (state.Y + row) * width + state.X, state.Size);
            }

            for (int row = 0; row < chromaH; row++)
            {
                Array.Copy(state.Cb, row * chromaW, reconCb, (cy + row) * chromaWidth + cx, chromaW);
                Array.Copy(state.Cr, row * chromaW, reconCr, (cy + row) * chromaWidth + cx, chromaW);
                Array.Copy(state.ChromaAvailable, row * chromaW, chromaAvailable, (cy + row) * chromaWidth + cx, chromaW);
            }

            int cells = state.Size / 4;
            for (int row = 0; row < cells; row++)
            {
                Array.Copy(state.Modes, row * cells, modeMap, ((state.Y >> 2) + row) * modeMapStride + (state.X >> 2), cells);
                Array.Copy(state.Depths, row * cells, depthMap!, ((state.Y >> 2) + row) * modeMapStride + (state.X >> 2), cells);
            }
        }

        /// <summary>
        /// Null Coefficients means no coded residual (cbf 0). The second field holds the
        /// transform-skip choice, as set by CodeLuma4, CodeChroma4 and RdoTransformBlock, and is
        /// passed to EncodeResidual as the skip flag.
        /// </summary>
        private sealed record TransformBlock(int[]? Coefficients, bool HasResidual);

        /// <summary>
        /// One default-path transform unit. Luma holds one 16×16 block or four 4×4 blocks. Chroma
        /// sits either in Cb/Cr (single arrays: 4:2:0, and unsplit 4:4:4) or in Cb4Blocks/Cr4Blocks
        /// (4:2:2 pairs, split 4:4:4 quads).
        /// </summary>
        private sealed record TransformUnit(
            TransformBlock[] LumaBlocks,
            int[]? Cb,
            int[]? Cr,
            bool CbTransformSkip,
            bool CrTransformSkip,
            TransformBlock[]? Cb4Blocks = null,
            TransformBlock[]? Cr4Blocks = null)
        {
            /// <summary>
            /// True when either chroma form holds coefficients; this drives the parent cbf.
            /// </summary>
            public bool HasCbResidual => Cb != null || (Cb4Blocks?.Any(block => block.Coefficients != null) ?? false);

            public bool HasCrResidual => Cr != null || (Cr4Blocks?.Any(block => block.Coefficients != null) ?? false);
        }

        /// <summary>
        /// Default-path tree: an unsplit tree holds one unit, a split tree four, one per 8×8
        /// quadrant. Cost is D + λ·R.
        /// </summary>
        private sealed record CodingTree(bool IsSplit, TransformUnit[] Units, double Cost);

        /// <summary>
        /// RDO transform-tree node. Split nodes have Children; CbBlocks and CrBlocks hold chroma
        /// coded at this node, including the 4×4 chroma of a split 8×8 region. Cost is settable, so
        /// a leaf can add its split-flag bin cost after it is built.
        /// </summary>
        private sealed class TransformTree
        {
            public bool IsLeaf { get; set; }

            public TransformTree[]? Children { get; init; }

            public int[]? Modes { get; set; }

            public bool TransformSkipFlag { get; set; }

            public TransformBlock[]? CbBlocks { get; set; }

            public TransformBlock[]? CrBlocks { get; set; }

            public double Cost { get; set; }

            /// <summary>
            /// Recursive: a node has Cb residual if its own blocks or any descendant's blocks do.
            /// </summary>
            public bool HasCbResidual =>
                (CbBlocks?.Any(block => block.Coefficients != null) ?? false) ||
                (Children?.Any(child => child.HasCbResidual) ?? false);

            public bool HasCrResidual =>
                (CrBlocks?.Any(block => block.Coefficients != null) ?? false) ||
                (Children?.Any(child => child.HasCrResidual) ?? false);
        }

        /// <summary>
        /// DecideCu's result: position, size, mode, tree and full rate-distortion cost.
        /// </summary>
        private sealed record CuDecision(int X, int Y, int Log2Size, int Mode, TransformTree Tree, double Cost);

        /// <summary>
        /// Snapshot of one square area: luma samples and flags, chroma samples and flags over the
        /// subsampled area, and the mode and depth cells.
        /// </summary>
        private sealed record BlockState(
            int X,
            int Y,
            int Size,
            int[] Luma,
            bool[] LumaAvailable,
            int[] Cb,
            int[] Cr,
            bool[] ChromaAvailable,
            int[] Modes,
            int[] Depths);
    }
}
