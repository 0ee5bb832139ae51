/*
 * Parses an HEVC sequence parameter set NAL unit into an immutable record by reading its RBSP
 * field by field with a bit reader, stopping after strong_intra_smoothing_enabled_flag. Parse
 * drives the walk and keeps the values it needs, while the private helpers consume the
 * variable-length blocks whose contents are dropped: profile_tier_level, scaling_list_data and
 * each short-term reference picture set. Every read has to happen in bitstream order, because
 * skipping one field shifts all later ones. The short-term set helper returns each set's delta POC
 * count so that later sets, and a slice header set parsed through the internal overload, can be
 * predicted from earlier ones.
 */
using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Partial Sequence Parameter Set for HEVC (ITU-T H.265, clause 7.3.2.2 seq_parameter_set_rbsp).
/// The parser walks the SPS up to <c>strong_intra_smoothing_enabled_flag</c>; later fields are not captured.
/// </summary>
/// <param name="VideoParameterSetId">sps_video_parameter_set_id.</param>
/// <param name="MaxSubLayersMinus1">sps_max_sub_layers_minus1.</param>
/// <param name="SeqParameterSetId">sps_seq_parameter_set_id (ue).</param>
/// <param name="ChromaFormatIdc">chroma_format_idc (ue).</param>
/// <param name="PicWidthInLumaSamples">pic_width_in_luma_samples (ue).</param>
/// <param name="PicHeightInLumaSamples">pic_height_in_luma_samples (ue).</param>
/// <param name="BitDepthLuma">bit_depth_luma_minus8 + 8 (ue).</param>
/// <param name="BitDepthChroma">bit_depth_chroma_minus8 + 8 (ue).</param>
/// <param name="Log2MaxPocLsb">log2_max_pic_order_cnt_lsb_minus4 + 4.</param>
/// <param name="Log2MinCbSize">log2_min_luma_coding_block_size_minus3 + 3.</param>
/// <param name="Log2CtbSize">Derived: log2_min_luma_coding_block_size + log2_diff_max_min_luma_coding_block_size.</param>
/// <param name="Log2MinTbSize">log2_min_luma_transform_block_size_minus2 + 2.</param>
/// <param name="Log2MaxTbSize">Derived: log2_min_luma_transform_block_size + log2_diff_max_min_luma_transform_block_size.</param>
/// <param name="MaxTransformHierarchyDepthIntra">max_transform_hierarchy_depth_intra (ue).</param>
/// <param name="MaxTransformHierarchyDepthInter">max_transform_hierarchy_depth_inter (ue).</param>
/// <param name="ScalingListEnabled">scaling_list_enabled_flag.</param>
/// <param name="AmpEnabled">amp_enabled_flag.</param>
/// <param name="SampleAdaptiveOffsetEnabled">sample_adaptive_offset_enabled_flag.</param>
/// <param name="PcmEnabled">pcm_enabled_flag.</param>
/// <param name="NumShortTermRefPicSets">num_short_term_ref_pic_sets (ue).</param>
/// <param name="TemporalMvpEnabled">sps_temporal_mvp_enabled_flag.</param>
/// <param name="StrongIntraSmoothingEnabled">strong_intra_smoothing_enabled_flag.</param>
public sealed record HevcSequenceParameterSet(
    int VideoParameterSetId,
    int MaxSubLayersMinus1,
    int SeqParameterSetId,
    int ChromaFormatIdc,
    int PicWidthInLumaSamples,
    int PicHeightInLumaSamples,
    int BitDepthLuma,
    int BitDepthChroma,
    int Log2MaxPocLsb,
    int Log2MinCbSize,
    int Log2CtbSize,
    int Log2MinTbSize,
    int Log2MaxTbSize,
    int MaxTransformHierarchyDepthIntra,
    int MaxTransformHierarchyDepthInter,
    bool ScalingListEnabled,
    bool AmpEnabled,
    bool SampleAdaptiveOffsetEnabled,
    bool PcmEnabled,
    int NumShortTermRefPicSets,
    bool TemporalMvpEnabled,
    bool StrongIntraSmoothingEnabled)
{
    /// <summary>
    /// separate_colour_plane_flag; only present when chroma_format_idc is 3 (4:4:4).
    /// </summary>
    public bool SeparateColourPlane { get; init; }

    /// <summary>
    /// NumDeltaPocs of each short-term set in the SPS (7.4.8); a set predicted in a slice header
    /// reads its reference set's count plus one entries.
    /// </summary>
    public IReadOnlyList<int> NumDeltaPocs { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Parses a raw SPS NAL byte span (NAL unit header + RBSP, start code already stripped).
    /// Performs emulation-prevention removal internally.
    /// </summary>
    public static HevcSequenceParameterSet Parse(ReadOnlySpan<byte> spsNal)
    {
        // The HEVC NAL unit header is two bytes, so at least one further byte is needed before
        // there is any RBSP to read.
        if (spsNal.Length < 3)
            throw new InvalidDataException("SPS NAL too short to contain NAL header + RBSP.");

        // Slicing at 2 drops the two-byte NAL header, and the rest has its emulation prevention
        // bytes removed so the bit reader sees the plain RBSP.
        var rsbp = HevcNal.RemoveEmulationPrevention(spsNal[2..]);
        var reader = new HevcBitReader(rsbp);

        // The 4-bit VPS id, the 3-bit sub-layer count and the 1-bit nesting flag together fill the
        // first RBSP byte.
        var vps_id = (int)reader.ReadBits(4);
        var max_sub_layers_minus1 = (int)reader.ReadBits(3);
        _ = reader.ReadFlag();                                              // temporal_id_nesting_flag
        // The sub-layer count read above decides how long profile_tier_level is, so it must be
        // known before this skip.
        SkipProfileTierLevel(reader, max_sub_layers_minus1);

        var sps_id = (int)reader.ReadUe();
        var chroma_format_idc = (int)reader.ReadUe();
        var separate_colour_plane_flag = false;
        // The flag exists in the bitstream only for chroma_format_idc 3, so for any other format
        // nothing is read and the value stays false.
        if (chroma_format_idc == 3)
            separate_colour_plane_flag = reader.ReadFlag();
        var pic_w = (int)reader.ReadUe();
        var pic_h = (int)reader.ReadUe();

        // The cropping offsets are read only to advance the reader, so the stored width and height
        // are the coded sizes before cropping.
        var conformance_window_flag = reader.ReadFlag();
        if (conformance_window_flag)
        {
            // conf_win_left/right/top/bottom_offset
            _ = reader.ReadUe();
            _ = reader.ReadUe();
            _ = reader.ReadUe();
            _ = reader.ReadUe();
        }

        // The stored values are actual bit depths: a coded 0 gives 8 and a coded 2 gives 10.
        var bit_depth_luma = (int)reader.ReadUe() + 8;
        var bit_depth_chroma = (int)reader.ReadUe() + 8;
        var log2_max_poc_lsb = (int)reader.ReadUe() + 4;
        // The range 4 to 16 matters later, because this value is also the bit width read for each
        // lt_ref_pic_poc_lsb_sps.
        if (log2_max_poc_lsb is < 4 or > 16)
            throw new InvalidDataException("SPS log2_max_pic_order_cnt_lsb_minus4 out of range.");

        var sub_layer_ordering_info_present = reader.ReadFlag();
        // With the flag clear only the top sub-layer's triple is coded; for example
        // max_sub_layers_minus1 = 2 gives a single pass with i = 2, while a set flag gives three
        // passes.
        int from = sub_layer_ordering_info_present ? 0 : max_sub_layers_minus1;
        for (int i = from; i <= max_sub_layers_minus1; i++)
        {
            _ = reader.ReadUe();                                            // max_dec_pic_buffering_minus1
            _ = reader.ReadUe();                                            // max_num_reorder_pics
            _ = reader.ReadUe();                                            // max_latency_increase_plus1
        }

        // Log2CtbSize is derived in the constructor call below; for example coded values 0 and 3
        // give 3 + 3 = 6, a 64x64 CTB.
        var log2_min_cb_size = (int)reader.ReadUe() + 3;
        var log2_diff_max_min_cb_size = (int)reader.ReadUe();

        // Log2MaxTbSize is derived the same way; coded values 0 and 3 give 2 + 3 = 5, a 32x32
        // maximum transform block.
        var log2_min_tb_size = (int)reader.ReadUe() + 2;
        var log2_diff_max_min_tb_size = (int)reader.ReadUe();

        // The inter depth precedes the intra depth in the bitstream; the record arguments are
        // passed by name, so their order there does not matter.
        var max_tf_inter = (int)reader.ReadUe();
        var max_tf_intra = (int)reader.ReadUe();

        var scaling_list_enabled = reader.ReadFlag();
        // When the list is enabled but no data flag is set, no scaling list bits follow in the
        // SPS.
        if (scaling_list_enabled)
        {
            var scaling_list_data_present = reader.ReadFlag();
            if (scaling_list_data_present)
                ReadScalingListData(reader);
        }

        var amp_enabled = reader.ReadFlag();
        var sao_enabled = reader.ReadFlag();
        var pcm_enabled = reader.ReadFlag();

        // The two PCM bit depths are fixed 4-bit fields, whereas the PCM block sizes are
        // Exp-Golomb coded.
        if (pcm_enabled)
        {
            _ = reader.ReadBits(4);                                     // pcm_sample_bit_depth_luma_minus1
            _ = reader.ReadBits(4);                                     // pcm_sample_bit_depth_chroma_minus1
            _ = reader.ReadUe();                                        // log2_min_pcm_luma_coding_block_size_minus3
            _ = reader.ReadUe();                                        // log2_diff_max_min_pcm_luma_coding_block_size
            _ = reader.ReadFlag();                                      // pcm_loop_filter_disabled_flag
        }

        var num_short_term_ref_pic_sets = (int)reader.ReadUe();
        // Up to 64 sets are accepted; the count also sizes the array that keeps each set's delta
        // POC count.
        if (num_short_term_ref_pic_sets is < 0 or > 64)
            throw new InvalidDataException("SPS num_short_term_ref_pic_sets out of range.");
        // Each set in the list can only predict from the one right before it; the counts are kept
        // for the set in a slice header, which may predict from any of them.
        var numDeltaPocs = new int[num_short_term_ref_pic_sets];
        // Set i may only read entries 0 to i-1 of the array, which are already filled because the
        // sets are parsed in order.
        for (int i = 0; i < num_short_term_ref_pic_sets; i++)
            numDeltaPocs[i] = ReadShortTermRefPicSet(reader, i, num_short_term_ref_pic_sets, numDeltaPocs);

        var long_term_ref_pics_present = reader.ReadFlag();
        if (long_term_ref_pics_present)
        {
            var num_long_term_ref_pics_sps = (int)reader.ReadUe();
            if (num_long_term_ref_pics_sps is < 0 or > 32)
                throw new InvalidDataException("SPS num_long_term_ref_pics_sps out of range.");
            for (int i = 0; i < num_long_term_ref_pics_sps; i++)
            {
                // Each entry is a fixed-width field whose width comes from log2_max_poc_lsb,
                // checked above to lie between 4 and 16.
                _ = reader.ReadBits(log2_max_poc_lsb);                  // lt_ref_pic_poc_lsb_sps
                _ = reader.ReadFlag();                                  // used_by_curr_pic_flag
            }
        }

        var sps_temporal_mvp_enabled_flag = reader.ReadFlag();
        // This is the last field read; everything after it in the RBSP is left unread.
        var strong_intra_smoothing_enabled_flag = reader.ReadFlag();

        // The two properties that are not constructor parameters are set through the object
        // initializer.
        return new HevcSequenceParameterSet(
            VideoParameterSetId: vps_id,
            MaxSubLayersMinus1: max_sub_layers_minus1,
            SeqParameterSetId: sps_id,
            ChromaFormatIdc: chroma_format_idc,
            PicWidthInLumaSamples: pic_w,
            PicHeightInLumaSamples: pic_h,
            BitDepthLuma: bit_depth_luma,
            BitDepthChroma: bit_depth_chroma,
            Log2MaxPocLsb: log2_max_poc_lsb,
            Log2MinCbSize: log2_min_cb_size,
            Log2CtbSize: log2_min_cb_size + log2_diff_max_min_cb_size,
            Log2MinTbSize: log2_min_tb_size,
            Log2MaxTbSize: log2_min_tb_size + log2_diff_max_min_tb_size,
            MaxTransformHierarchyDepthIntra: max_tf_intra,
            MaxTransformHierarchyDepthInter: max_tf_inter,
            ScalingListEnabled: scaling_list_enabled,
            AmpEnabled: amp_enabled,
            SampleAdaptiveOffsetEnabled: sao_enabled,
            PcmEnabled: pcm_enabled,
            NumShortTermRefPicSets: num_short_term_ref_pic_sets,
            TemporalMvpEnabled: sps_temporal_mvp_enabled_flag,
            StrongIntraSmoothingEnabled: strong_intra_smoothing_enabled_flag)
        {
            SeparateColourPlane = separate_colour_plane_flag,
            NumDeltaPocs = numDeltaPocs
        };
    }

    /// <summary>
    /// Skips profile_tier_level(1, sps_max_sub_layers_minus1) (7.3.3).
    /// Only the length of this block matters for parsing; its contents are not kept.
    /// </summary>
    private static void SkipProfileTierLevel(HevcBitReader reader, int maxSubLayersMinus1)
    {
        // The general part is 2 + 1 + 5 + 32 + 4 + 44 + 8 = 96 bits, always read whatever the
        // sub-layer count.
        _ = reader.ReadBits(2);                                  // general_profile_space
        _ = reader.ReadBits(1);                                  // general_tier_flag
        _ = reader.ReadBits(5);                                  // general_profile_idc
        for (int i = 0; i < 32; i++)
            _ = reader.ReadBits(1);                              // general_profile_compatibility_flag
        // These four bits are the progressive source, interlaced source, non-packed constraint and
        // frame-only constraint flags.
        _ = reader.ReadBits(4);                                  // progressive/interlaced/non_packed/frame_only
        for (int i = 0; i < 44; i++)
            _ = reader.ReadBits(1);                              // general_reserved_zero_44bits
        _ = reader.ReadBits(8);                                  // general_level_idc

        // The arrays have one slot per sub-layer below the highest, so they are empty when there
        // is a single layer.
        bool[] levelIdcPresent = new bool[maxSubLayersMinus1];
        bool[] profilePresent = new bool[maxSubLayersMinus1];
        for (int i = 0; i < maxSubLayersMinus1; i++)
        {
            profilePresent[i] = reader.ReadFlag();
            levelIdcPresent[i] = reader.ReadFlag();
        }
        // The presence flags are padded to eight pairs; for example maxSubLayersMinus1 = 2 reads
        // two pairs of flags followed by six 2-bit reserved fields.
        if (maxSubLayersMinus1 > 0)
        {
            for (int i = maxSubLayersMinus1; i < 8; i++)
                _ = reader.ReadBits(2);                          // reserved_zero_2bits
        }

        // The per-sub-layer blocks come after every presence flag, so the flags must be collected
        // first and only then used here.
        for (int i = 0; i < maxSubLayersMinus1; i++)
        {
            if (profilePresent[i])
            {
                _ = reader.ReadBits(2);                          // profile_space
                _ = reader.ReadBits(1);                          // tier_flag
                _ = reader.ReadBits(5);                          // profile_idc
                for (int j = 0; j < 32; j++)
                    _ = reader.ReadBits(1);                      // profile_compatibility_flag
                _ = reader.ReadBits(4);                          // progressive/interlaced/non_packed/frame_only
                for (int j = 0; j < 44; j++)
                    _ = reader.ReadBits(1);                      // reserved_zero_44bits
            }
            if (levelIdcPresent[i])
                _ = reader.ReadBits(8);                          // sub_layer_level_idc
        }
    }

    /// <summary>
    /// Skips scaling_list_data() (7.3.4).
    /// </summary>
    internal static void ReadScalingListData(HevcBitReader reader)
    {
        // There are four size classes, from 4x4 (sizeId 0) up to 32x32 (sizeId 3).
        for (int sizeId = 0; sizeId < 4; sizeId++)
        {
            int matrixCountForSize = sizeId < 3 ? 6 : 6;
            for (int matrixId = 0; matrixId < matrixCountForSize;)
            {
                // A clear flag means the matrix is copied or predicted from another matrix, so
                // only a delta index follows and no coefficients are read.
                var pred_mode_flag = reader.ReadFlag();
                if (!pred_mode_flag)
                {
                    _ = reader.ReadUe();                         // scaling_list_pred_matrix_id_delta
                }
                else
                {
                    // The coefficient count is 16 for 4x4 and capped at 64 for larger sizes:
                    // sizeId 1 gives 64 and sizeId 2 gives min(64, 256) = 64.
                    int coefNum = Math.Min(64, 1 << (4 + (sizeId << 1)));
                    // The separate DC coefficient exists only for the 16x16 and 32x32 classes.
                    if (sizeId > 1)
                        _ = reader.ReadSe();                    // scaling_list_dc_coef_minus8
                    for (int i = 0; i < coefNum; i++)
                        _ = reader.ReadSe();                    // scaling_list_delta_coef
                }
                // For 32x32 the step of 3 visits only matrixId 0 and 3, so two matrices are read
                // instead of six.
                matrixId += (sizeId == 3 ? 3 : 1);
            }
        }
    }

    /// <summary>
    /// Skips st_ref_pic_set(stRpsIdx) (7.3.7) and returns its number of delta POCs,
    /// which the following set needs when it is predicted from this one.
    /// </summary>
    private static int ReadShortTermRefPicSet(HevcBitReader reader, int stRpsIdx, int numSets, IReadOnlyList<int> setNumDeltaPocs)
    {
        // The short-circuit matters: set 0 has no earlier set to predict from, so its prediction
        // flag is absent and must not be read.
        if (stRpsIdx != 0 && reader.ReadFlag())                // inter_ref_pic_set_prediction_flag
        {
            // delta_idx_minus1 is coded only for the set with index numSets, the slice header
            // case; for example numSets = 5 and a coded value of 2 give refRpsIdx = 5 - 1 - 2 = 2,
            // while any SPS set predicts from the set just before it.
            int refRpsIdx = stRpsIdx - 1 - (stRpsIdx == numSets ? (int)reader.ReadUe() : 0); // delta_idx_minus1
            // The unsigned comparison rejects both a negative index and one at or above stRpsIdx
            // in a single test, before the array is indexed.
            if ((uint)refRpsIdx >= (uint)stRpsIdx)
                throw new InvalidDataException("st_ref_pic_set delta_idx_minus1 out of range.");
            int refNumDeltaPocs = setNumDeltaPocs[refRpsIdx];
            _ = reader.ReadFlag();                             // delta_rps_sign
            _ = reader.ReadUe();                               // abs_delta_rps_minus1
            int numDeltaPocs = 0;
            // The loop runs refNumDeltaPocs + 1 times, one more than the reference count, and an
            // entry counts when either flag is set.
            for (int j = 0; j <= refNumDeltaPocs; j++)
            {
                if (reader.ReadFlag())                         // used_by_curr_pic_flag
                    numDeltaPocs++;
                else if (reader.ReadFlag())                    // use_delta_flag
                    numDeltaPocs++;
            }
            return numDeltaPocs;
        }

        int numNegative = (int)reader.ReadUe();
        int numPositive = (int)reader.ReadUe();
        // Each direction is limited to 16 pictures before its entries are read.
        if (numNegative is < 0 or > 16 || numPositive is < 0 or > 16)
            throw new InvalidDataException("st_ref_pic_set picture count out of range.");
        for (int j = 0; j < numNegative; j++)
        {
            _ = reader.ReadUe();                               // delta_poc_s0_minus1
            _ = reader.ReadFlag();                             // used_by_curr_pic_s0_flag
        }
        for (int j = 0; j < numPositive; j++)
        {
            _ = reader.ReadUe();                               // delta_poc_s1_minus1
            _ = reader.ReadFlag();                             // used_by_curr_pic_s1_flag
        }
        // An explicitly coded set has one delta POC per negative and per positive entry.
        return numNegative + numPositive;
    }

    /// <summary>Skips the st_ref_pic_set(num_short_term_ref_pic_sets) that follows the SPS list.</summary>
    internal static void ReadShortTermRefPicSet(HevcBitReader reader, int numShortTermRefPicSets, IReadOnlyList<int> numDeltaPocs)
    {
        // Passing the set count as both the index and numSets puts the parse on the slice header
        // path, where delta_idx_minus1 is read and any SPS set can serve as the reference.
        ReadShortTermRefPicSet(reader, numShortTermRefPicSets, numShortTermRefPicSets, numDeltaPocs);
    }
}
