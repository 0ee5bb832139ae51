using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Repräsentiert einen HEVC/H.265 Sequence Parameter Set (SPS).
/// Der SPS enthält grundlegende Videoeigenschaften, die für die gesamte CVS
/// (Coded Video Sequence) gelten.
/// </summary>
public sealed record HevcSequenceParameterSet(
    int VideoParameterSetId,         // VPS-Referenz
    int MaxSubLayersMinus1,          // Temporale Sublayer - 1
    int SeqParameterSetId,           // SPS-ID (0–15)
    int ChromaFormatIdc,             // 1 = 4:2:0, 2 = 4:2:2, 3 = 4:4:4
    int PicWidthInLumaSamples,       // Bildbreite in Luma-Samples
    int PicHeightInLumaSamples,      // Bildhöhe in Luma-Samples
    int BitDepthLuma,                // Luma-Bittiefe (8, 10, 12)
    int BitDepthChroma,              // Chroma-Bittiefe (8, 10, 12)
    int Log2MaxPocLsb,               // Log2 des maximalen POC-LSB-Werts
    int Log2MinCbSize,               // Log2 minimale Coding-Block-Größe
    int Log2CtbSize,                 // Log2 Coding-Tree-Block-Größe (CTU)
    int Log2MinTbSize,               // Log2 minimale Transform-Block-Größe
    int Log2MaxTbSize,               // Log2 maximale Transform-Block-Größe
    int MaxTransformHierarchyDepthIntra,
    int MaxTransformHierarchyDepthInter,
    bool ScalingListEnabled,         // Scaling-Listen aktiviert
    bool AmpEnabled,                 // Asymmetrische Partitionierung
    bool SampleAdaptiveOffsetEnabled,// SAO-Filter aktiviert
    bool PcmEnabled,                 // PCM-Coding aktiviert
    int NumShortTermRefPicSets,      // Anzahl Kurz-Referenz-Bildsätze
    bool TemporalMvpEnabled,         // Temporale Motion-Vector-Prediction
    bool StrongIntraSmoothingEnabled) // Starke Intra-Glättung
{
    /// <summary>
    /// Separate_colour_plane_flag (HEVC §7.3.2.2.1): nur bei chroma_format_idc == 3.
    /// True = Luma und Chroma werden mit getrennten Parsing-Pfaden dekodiert.
    /// </summary>
    public bool SeparateColourPlane { get; init; }

    /// <summary>
    /// NumDeltaPocs je Kurz-Referenz-Bildsatz des SPS (HEVC §7.4.8); ein im Slice vorhergesagter
    /// Satz liest so viele Einträge plus eins wie sein Referenzsatz.
    /// </summary>
    public IReadOnlyList<int> NumDeltaPocs { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Parst einen SPS-NAL-Unit (inkl. 2-Byte-Header, ohne Startcode).
    /// </summary>
    public static HevcSequenceParameterSet Parse(ReadOnlySpan<byte> spsNal)
    {
        if (spsNal.Length < 3) throw new InvalidDataException("SPS: zu kurz.");

        // The two-byte NAL header is dropped before emulation-prevention bytes are removed. The
        // length check above guarantees at least one payload byte.
        var payload = HevcNal.RemoveEmulationPrevention(spsNal[2..]);
        var reader = new HevcBitReader(payload);

        int vpsId          = (int)reader.ReadBits(4); // sps_video_parameter_set_id
        int maxSubLayers   = (int)reader.ReadBits(3); // sps_max_sub_layers_minus1
        reader.ReadFlag();                            // sps_temporal_id_nesting_flag (unused)

        // Profile-Tier-Level (vollständig, HEVC §7.3.3)
        SkipProfileTierLevel(reader, maxSubLayers);

        int spsId              = (int)reader.ReadUe();
        int chromaFormatIdc    = (int)reader.ReadUe();
        bool separateColourPlane = false;
        if (chromaFormatIdc == 3)
            separateColourPlane = reader.ReadFlag(); // separate_colour_plane_flag
        int pwil = (int)reader.ReadUe();
        int phil = (int)reader.ReadUe();

        // Conformance-Window
        if (reader.ReadFlag())
        {
            // Cropping offsets are read only to advance the reader. PicWidth and PicHeight stay
            // the full coded size.
            reader.ReadUe(); // left
            reader.ReadUe(); // right
            reader.ReadUe(); // top
            reader.ReadUe(); // bottom
        }

        // Example: a coded 2 gives a bit depth of 10.
        int bdl  = (int)reader.ReadUe() + 8; // bit_depth_luma_minus8
        int bdc  = (int)reader.ReadUe() + 8; // bit_depth_chroma_minus8
        int l2mp = (int)reader.ReadUe() + 4; // log2_max_pic_order_cnt_lsb_minus4
        // The lower bound also rejects a ue value whose int cast came out negative.
        if (l2mp < 4 || l2mp > 16)
            throw new InvalidDataException("SPS: log2_max_pic_order_cnt_lsb außerhalb des gültigen Bereichs.");

        // sps_sub_layer_ordering_info (für alle Sublayer)
        for (int i = reader.ReadFlag() ? 0 : maxSubLayers; i <= maxSubLayers; i++)
        {
            // If the ordering-info flag is clear, i starts at maxSubLayers and the body runs once,
            // for the highest sub-layer only.
            reader.ReadUe(); // sps_max_dec_pic_buffering_minus1[i]
            reader.ReadUe(); // sps_max_num_reorder_pics[i]
            reader.ReadUe(); // sps_max_latency_increase_plus1[i]
        }

        int l2minCb = (int)reader.ReadUe() + 3; // log2_min_luma_coding_block_size_minus3
        // Example: coded values 0 and 3 give l2minCb 3 and l2ctb 6, that is 8×8 minimum coding
        // blocks inside 64×64 CTBs.
        int l2ctb   = l2minCb + (int)reader.ReadUe(); // log2_diff_max_min_luma_coding_block_size

        int l2minTb          = (int)reader.ReadUe() + 2; // log2_min_luma_transform_block_size_minus2
        int l2maxTb          = l2minTb + (int)reader.ReadUe();

        // The bitstream carries inter before intra, but the record takes intra first. The
        // constructor call below swaps them back, so keep both orders as they are.
        int maxTuDepthInter  = (int)reader.ReadUe(); // max_transform_hierarchy_depth_inter
        int maxTuDepthIntra  = (int)reader.ReadUe(); // max_transform_hierarchy_depth_intra

        bool scalingLists = reader.ReadFlag(); // scaling_list_enabled_flag
        if (scalingLists && reader.ReadFlag()) // sps_scaling_list_data_present_flag
            SkipScalingListData(reader);

        bool amp   = reader.ReadFlag(); // amp_enabled_flag
        bool sao   = reader.ReadFlag(); // sample_adaptive_offset_enabled_flag
        bool pcm   = reader.ReadFlag(); // pcm_enabled_flag

        // The PCM fields are discarded but must be consumed to keep the bit position aligned for
        // what follows.
        if (pcm)
        {
            reader.ReadBits(4); // pcm_sample_bit_depth_luma_minus1
            reader.ReadBits(4); // pcm_sample_bit_depth_chroma_minus1
            reader.ReadUe();    // log2_min_pcm_luma_coding_block_size_minus3
            reader.ReadUe();    // log2_diff_max_min_pcm_luma_coding_block_size
            reader.ReadFlag();  // pcm_loop_filter_disabled_flag
        }

        int numStRefPicSets = (int)reader.ReadUe(); // num_short_term_ref_pic_sets
        // The unsigned compare also rejects a count whose int cast went negative.
        if ((uint)numStRefPicSets > 64)
            throw new InvalidDataException("SPS: num_short_term_ref_pic_sets außerhalb des gültigen Bereichs.");
        // Short-term RefPicSets muessen sequenziell geparst werden (HEVC 7.3.7):
        // inter_ref_pic_set_prediction hängt von numDeltaPocs des vorherigen Sets ab.
        var numDeltaPocs = new int[numStRefPicSets];
        for (int i = 0; i < numStRefPicSets; i++)
        {
            // Each set's numDeltaPocs feeds the next call, because a predicted set loops over the
            // previous set's count plus one. Within this loop idx stays below numStRefPicSets, so
            // delta_idx_minus1 is never read here.
            numDeltaPocs[i] = ParseShortTermRefPicSet(
                reader, idx: i, numStRps: numStRefPicSets,
                numDeltaPocs: numDeltaPocs);
        }

        if (reader.ReadFlag()) // long_term_ref_pics_present_flag
        {
            int n = (int)reader.ReadUe();
            if ((uint)n > 32)
                throw new InvalidDataException("SPS: num_long_term_ref_pics_sps außerhalb des gültigen Bereichs.");
            for (int i = 0; i < n; i++)
            {
                // Each entry is l2mp bits wide, so this relies on the 4..16 check above having run
                // first.
                reader.ReadBits(l2mp); // lt_ref_pic_poc_lsb_sps
                reader.ReadFlag();     // used_by_curr_pic_lt_sps_flag
            }
        }

        bool temporalMvp = reader.ReadFlag(); // sps_temporal_mvp_enabled_flag
        bool strongSmooth = reader.ReadFlag(); // strong_intra_smoothing_enabled_flag

        // Nothing after strong_intra_smoothing_enabled_flag is read; the remaining bits of the
        // payload are left unparsed.
        return new HevcSequenceParameterSet(
            vpsId, maxSubLayers, spsId, chromaFormatIdc, pwil, phil,
            bdl, bdc, l2mp, l2minCb, l2ctb, l2minTb, l2maxTb,
            maxTuDepthIntra, maxTuDepthInter,
            scalingLists, amp, sao, pcm, numStRefPicSets, temporalMvp, strongSmooth)
        { SeparateColourPlane = separateColourPlane, NumDeltaPocs = numDeltaPocs };
    }

    // ── Scaling-list-Daten ───────────────────────────────────────────────────

    /// <summary>
    /// Überspringt sps/pps_scaling_list_data() gemäß HEVC §7.3.4.
    /// Struktur: 4 size_id × matrix_id, jeweils Kopie oder DPCM-Koeffizienten.
    /// </summary>
    internal static void SkipScalingListData(HevcBitReader reader)
    {
        for (int sizeId = 0; sizeId < 4; sizeId++)
        {
            // sizeId 3 carries only two matrices, the others six.
            int numMatrices = sizeId == 3 ? 2 : 6;
            for (int matrixId = 0; matrixId < numMatrices; matrixId++)
            {
                if (!reader.ReadFlag()) // scaling_list_pred_mode_flag == 0 → copy
                {
                    reader.ReadUe(); // scaling_list_pred_matrix_id_delta
                    continue;
                }
                // DPCM-Modus
                int coefNum = Math.Min(64, 1 << (4 + (sizeId << 1)));
                // The DC coefficient is present only for sizeId 2 and 3.
                if (sizeId > 1)
                    reader.ReadSe(); // scaling_list_dc_coef_minus8
                for (int i = 0; i < coefNum; i++)
                    reader.ReadSe(); // scaling_list_delta_coef
            }
        }
    }

    // ── Short-term RefPicSet-Parser (HEVC §7.3.7) ───────────────────────────

    /// <summary>
    /// Parst einen st_ref_pic_set(stRpsIdx)-Block sequenziell und gibt
    /// numDeltaPocs dieses Sets zurück (für inter_ref_pic_set_prediction_flag-Ableitung
    /// späterer Sets, die es als RefRpsIdx nennen).
    /// </summary>
    private static int ParseShortTermRefPicSet(
        HevcBitReader reader, int idx, int numStRps, IReadOnlyList<int> numDeltaPocs)
    {
        // inter_ref_pic_set_prediction_flag — nur für st_rps_idx > 0 (HEVC §7.3.7)
        if (idx > 0 && reader.ReadFlag())
        {
            // delta_idx_minus1 nur wenn st_rps_idx == num_short_term_ref_pic_sets;
            // RefRpsIdx = st_rps_idx − (delta_idx_minus1 + 1)
            int refIdx = idx - 1 - (idx == numStRps ? (int)reader.ReadUe() : 0);
            if ((uint)refIdx >= (uint)idx)
                throw new InvalidDataException("RPS: delta_idx_minus1 außerhalb des gültigen Bereichs.");
            reader.ReadFlag(); // delta_rps_sign
            reader.ReadUe();   // abs_delta_rps_minus1
            int num = 0;
            // Runs NumDeltaPocs[RefRpsIdx] + 1 times. An entry counts toward this set's numDeltaPocs
            // when either flag is set. Example: a reference count of 2 means 3 entries are read.
            for (int j = 0; j <= numDeltaPocs[refIdx]; j++)
            {
                if (reader.ReadFlag()) num++;        // used_by_curr_pic_flag[j]
                else if (reader.ReadFlag()) num++;   // use_delta_flag[j]
            }
            return num;
        }

        int numNeg = (int)reader.ReadUe();
        if ((uint)numNeg > 16)
            throw new InvalidDataException("RPS: num_negative_pics außerhalb des gültigen Bereichs.");
        int numPos = (int)reader.ReadUe();
        // numNeg is already at most 16, so the subtraction is never negative. Both counts together
        // stay at most 16.
        if ((uint)numPos > (uint)(16 - numNeg))
            throw new InvalidDataException("RPS: num_positive_pics außerhalb des gültigen Bereichs.");
        for (int i = 0; i < numNeg; i++)
        {
            reader.ReadUe();   // delta_poc_s0_minus1
            reader.ReadFlag(); // used_by_curr_pic_s0_flag
        }
        for (int i = 0; i < numPos; i++)
        {
            reader.ReadUe();   // delta_poc_s1_minus1
            reader.ReadFlag(); // used_by_curr_pic_s1_flag
        }
        return numNeg + numPos;
    }

    /// <summary>
    /// Überspringt short_term_ref_pic_set(idx) im Slice-Header (HEVC 7.3.7).
    /// </summary>
    internal static void SkipShortTermRefPicSetInSlice(HevcBitReader reader, int numStRps,
                                                       IReadOnlyList<int> numDeltaPocs)
    {
        // Slice-eigene RPS haben immer stRpsIdx == numStRps (mit delta_idx_minus1).
        ParseShortTermRefPicSet(reader, idx: numStRps, numStRps: numStRps,
                                numDeltaPocs: numDeltaPocs);
    }

    private static void SkipProfileTierLevel(HevcBitReader reader, int maxSubLayersMinus1)
    {
        // The general part is a fixed 96 bits: 2+1+5+32+4+44+8.
        reader.ReadBits(2);  // general_profile_space
        reader.ReadBits(1);  // general_tier_flag
        reader.ReadBits(5);  // general_profile_idc
        for (int i = 0; i < 32; i++) reader.ReadBits(1); // general_profile_compatibility_flag
        reader.ReadBits(4);  // progressive/interlaced/non_packed/frame_only
        for (int i = 0; i < 44; i++) reader.ReadBits(1); // reserved
        reader.ReadBits(8);  // general_level_idc

        // maxSubLayersMinus1 comes from 3 bits, so it is 0..7. The arrays are empty when it is 0.
        bool[] profilePresent = new bool[maxSubLayersMinus1];
        bool[] levelPresent   = new bool[maxSubLayersMinus1];
        for (int i = 0; i < maxSubLayersMinus1; i++)
        {
            profilePresent[i] = reader.ReadFlag();
            levelPresent[i]   = reader.ReadFlag();
        }
        // When sub-layers exist, 2 bits per unused slot pad the flag pairs up to eight slots.
        if (maxSubLayersMinus1 > 0)
            for (int i = maxSubLayersMinus1; i < 8; i++)
                reader.ReadBits(2);

        for (int i = 0; i < maxSubLayersMinus1; i++)
        {
            if (profilePresent[i])
            {
                // Per sub-layer profile data has the same 88-bit layout as the general part, minus
                // the level byte.
                reader.ReadBits(2);
                reader.ReadBits(1);
                reader.ReadBits(5);
                for (int j = 0; j < 32; j++) reader.ReadBits(1);
                reader.ReadBits(4);
                for (int j = 0; j < 44; j++) reader.ReadBits(1);
            }
            if (levelPresent[i]) reader.ReadBits(8);
        }
    }
}
