namespace AlnoTo.Imaging;

/// <summary>
/// Baut die Parameter Sets fuer den eigenen HEVC-Encoder: VPS (32), SPS (33)
/// und PPS (34), dazu den vereinfachten Slice-Header und den
/// HEVCDecoderConfigurationRecord.
/// </summary>
public static class HevcParameterSetEncoder
{
    /// <summary>CTB-Kantenlaenge (Luma-Samples): 16x16.</summary>
    public const int CtbSize = 16;

    /// <summary>NAL-Einheitstyp eines IDR-Slice ohne fuehrende Bilder.</summary>
    public const int SliceNalType = 20;

    /// <summary>
    /// Video-Parameter-Set: ein Layer, eine temporale Schicht, Profil nach
    /// Chroma-Format und Bittiefe.
    /// </summary>
    public static byte[] WriteVps(HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420,
        int bitDepth = 8)
    {
        // The depth is checked before anything is written, so an invalid call yields no partial
        // unit.
        PruefeTiefe(bitDepth);
        var w = new HevcRbspWriter();
        // Id 0 must match sps_video_parameter_set_id in WriteSps.
        w.WriteBits(0, 4); // vps_video_parameter_set_id
        w.WriteBits(1, 1); // base_layer_internal_flag = 1
        w.WriteBits(1, 1); // base_layer_available_flag = 1
        w.WriteBits(0, 6); // vps_max_layers_minus1
        w.WriteBits(0, 3); // vps_max_sub_layers_minus1
        w.WriteBits(1, 1); // vps_temporal_id_nesting_flag
        // The standard requires these 16 bits to be all ones.
        w.WriteBits(0xFFFF, 16); // vps_reserved_0xffff_16bits

        WriteProfileTierLevel(w, chromaFormat, bitDepth);

        w.WriteFlag(true); // vps_sub_layer_ordering_info_present_flag
        // One picture buffer and no reordering fit a single still picture. A latency value of 0
        // sets no limit.
        w.WriteUe(0);      // vps_max_dec_pic_buffering_minus1
        w.WriteUe(0);      // vps_max_num_reorder_pics
        w.WriteUe(0);      // vps_max_latency_increase_plus1
        w.WriteBits(0, 6); // vps_max_layer_id
        w.WriteUe(0);      // vps_num_layer_sets_minus1
        w.WriteFlag(false); // vps_timing_info_present_flag
        w.WriteFlag(false); // vps_extension_flag

        w.WriteTrailingBits();
        return w.ToNalUnit(32);
    }

    /// <summary>
    /// Sequenz-Parameter-Set fuer ein Bild der Groesse width x height
    /// (Vielfache von <see cref="CtbSize"/>).
    /// </summary>
    public static byte[] WriteSps(int width, int height,
        int maxTransformHierarchyDepthIntra = 0,
        HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420,
        int bitDepth = 8)
    {
        PruefeTiefe(bitDepth);
        // The conformance window is off, so the coded size is the picture size and must be whole
        // CTBs.
        if (width <= 0 || height <= 0 || width % CtbSize != 0 || height % CtbSize != 0)
            throw new ArgumentException(
                $"Breite und Hoehe muessen positive Vielfache von {CtbSize} sein (waren {width}x{height}).");

        var w = new HevcRbspWriter();
        w.WriteBits(0, 4); // sps_video_parameter_set_id
        w.WriteBits(0, 3); // sps_max_sub_layers_minus1
        w.WriteBits(1, 1); // sps_temporal_id_nesting_flag

        WriteProfileTierLevel(w, chromaFormat, bitDepth);

        w.WriteUe(0); // sps_seq_parameter_set_id
        // The enum's numeric value is written directly as chroma_format_idc.
        // WriteDecoderConfiguration casts it back.
        w.WriteUe((int)chromaFormat); // chroma_format_idc
        // This flag exists only for chroma_format_idc 3.
        if (chromaFormat == HevcChromaFormat.Yuv444) // separate_colour_plane_flag
            w.WriteFlag(false);
        w.WriteUe(width);  // pic_width_in_luma_samples
        w.WriteUe(height); // pic_height_in_luma_samples
        w.WriteFlag(false); // conformance_window_flag

        // A depth of 8 or 10 gives 0 or 2. Luma and chroma always share the depth.
        w.WriteUe(bitDepth - 8); // bit_depth_luma_minus8
        w.WriteUe(bitDepth - 8); // bit_depth_chroma_minus8

        // IDR slices carry no POC bits, so this field length is never used.
        w.WriteUe(0); // log2_max_pic_order_cnt_lsb_minus4

        w.WriteFlag(true); // sps_sub_layer_ordering_info_present_flag
        w.WriteUe(0);      // sps_max_dec_pic_buffering_minus1
        w.WriteUe(0);      // sps_max_num_reorder_pics
        w.WriteUe(0);      // sps_max_latency_increase_plus1

        // Blockstruktur: kleinster CB 8x8, CTB 16x16, TB 4x4 bis 16x16.
        w.WriteUe(0); // log2_min_luma_coding_block_size_minus3
        // Minimum CB is 2^(0+3) = 8 and CTB is 2^(3+1) = 16. The CTB must stay equal to CtbSize.
        w.WriteUe(1); // log2_diff_max_min_luma_coding_block_size
        w.WriteUe(0); // log2_min_luma_transform_block_size_minus2
        // Transform blocks range from 2^2 = 4 to 2^(2+2) = 16.
        w.WriteUe(2); // log2_diff_max_min_luma_transform_block_size
        w.WriteUe(0); // max_transform_hierarchy_depth_inter
        w.WriteUe(maxTransformHierarchyDepthIntra); // max_transform_hierarchy_depth_intra

        w.WriteFlag(false); // scaling_list_enabled_flag
        w.WriteFlag(false); // amp_enabled_flag
        // With SAO enabled, every slice header must carry slice_sao_luma_flag and
        // slice_sao_chroma_flag.
        w.WriteFlag(true);  // sample_adaptive_offset_enabled_flag
        w.WriteFlag(false); // pcm_enabled_flag

        // Intra only, so there are no reference picture sets.
        w.WriteUe(0);          // num_short_term_ref_pic_sets
        w.WriteFlag(false);    // long_term_ref_pics_present_flag
        w.WriteFlag(false);    // sps_temporal_mvp_enabled_flag
        w.WriteFlag(false);    // strong_intra_smoothing_enabled_flag
        w.WriteFlag(false);    // vui_parameters_present_flag
        w.WriteFlag(false);    // sps_extension_present_flag

        w.WriteTrailingBits();
        return w.ToNalUnit(33);
    }

    /// <summary>
    /// Der <b>HEVCDecoderConfigurationRecord</b> fuer Bildcontainer: Profil nach
    /// Chroma-Format und Bittiefe aus dem SPS, Level 4.0, Chroma-/Bittiefe und je
    /// ein NAL-Array fuer VPS (Typ 32), SPS (33) und PPS (34).
    /// </summary>
    public static byte[] WriteDecoderConfiguration(byte[] vps, byte[] sps, byte[] pps)
    {
        ArgumentNullException.ThrowIfNull(vps);
        ArgumentNullException.ThrowIfNull(sps);
        ArgumentNullException.ThrowIfNull(pps);

        // Profile and depth come from the SPS itself, so the record describes that SPS.
        var daten = HevcSequenceParameterSet.Parse(sps);
        var chromaFormat = (HevcChromaFormat)daten.ChromaFormatIdc;
        var bitDepth = daten.BitDepthLuma;

        var profilraum = Profil(chromaFormat, bitDepth);
        var config = new List<byte>(64)
        {
            1,                                // configurationVersion
            (byte)profilraum.Praeambel,       // general_profile_space(2)+tier(1)+profile_idc(5)
        };
        config.AddRange(profilraum.Kompatibilitaet);
        config.AddRange(profilraum.Beschraenkungen);
        // level_idc is 30 times the level, so 4.0 gives 120, the same value as in
        // profile_tier_level.
        config.Add(120);                      // general_level_idc = 4,0
        // Four reserved one-bits followed by a 12-bit idc of 0.
        config.AddRange(new byte[] { 0xF0, 0x00 }); // min_spatial_segmentation_idc
        config.Add(0xFC);                     // parallelismType = 0 (unbekannt)
        // Six reserved one-bits, then the 2-bit chroma_format_idc.
        config.Add((byte)(0xFC | (int)chromaFormat));
        // Five reserved one-bits, then bitDepth-8 in 3 bits (0 or 2).
        config.Add((byte)(0xF8 | (bitDepth - 8)));
        config.Add((byte)(0xF8 | (bitDepth - 8)));
        config.AddRange(new byte[] { 0x00, 0x00 }); // avgFrameRate
        // The bit groups are 00, 001, 1 and 11: no constant rate, one temporal layer, nested, and
        // 4-byte NAL length fields.
        config.Add(0x0F); // constantFrameRate | numTemporalLayers | temporalIdNested | lengthSizeMinusOne(3)
        config.Add(3);   // numOfArrays

        // The arrays are written in the order VPS, SPS, PPS, each holding one unit with its 2-byte
        // header.
        SchreibeNalArray(config, 32, vps);
        SchreibeNalArray(config, 33, sps);
        SchreibeNalArray(config, 34, pps);

        return config.ToArray();
    }

    private static void SchreibeNalArray(List<byte> ziel, int nalType, byte[] nal)
    {
        // For the SPS this gives 0x80 | 33 = 0xA1.
        ziel.Add((byte)(0x80 | nalType)); // array_completeness=1, reserved=0
        ziel.Add(0);                       // numNalus (hoeheres Byte)
        ziel.Add(1);                       // numNalus = 1
        // The length is 16-bit big-endian, so a unit must stay at or below 65535 bytes.
        ziel.Add((byte)(nal.Length >> 8));
        ziel.Add((byte)nal.Length);
        ziel.AddRange(nal);
    }

    /// <summary>
    /// Bild-Parameter-Set. <paramref name="qp"/> legt init_qp_minus26 = qp - 26 fest.
    /// </summary>
    public static byte[] WritePps(int qp, bool transformSkipEnabled = false)
    {
        // For qp 0..51, init_qp_minus26 stays within -26..25.
        if (qp is < 0 or > 51)
            throw new ArgumentException(
                $"Der Quantisierungsparameter muss zwischen 0 und 51 liegen (war {qp}).",
                nameof(qp));
        var w = new HevcRbspWriter();
        // Id 0 is what the slice header references. Id 0 in the next field refers to the SPS.
        w.WriteUe(0);  // pps_pic_parameter_set_id
        w.WriteUe(0);  // pps_seq_parameter_set_id
        w.WriteFlag(false); // dependent_slice_segments_enabled_flag
        w.WriteFlag(false); // output_flag_present_flag
        w.WriteBits(0, 3);  // num_extra_slice_header_bits
        w.WriteFlag(false); // sign_data_hiding_enabled_flag
        w.WriteFlag(false); // cabac_init_present_flag

        w.WriteUe(0); // num_ref_idx_l0_default_active_minus1
        w.WriteUe(0); // num_ref_idx_l1_default_active_minus1
        // For example, qp 22 gives -4, coded as se(v) value 8.
        w.WriteSe(qp - 26); // init_qp_minus26
        w.WriteFlag(false); // constrained_intra_pred_flag
        // This must be true whenever any block is reconstructed with transformSkip.
        w.WriteFlag(transformSkipEnabled); // transform_skip_enabled_flag
        // Without cu_qp_delta, every block uses the slice QP.
        w.WriteFlag(false); // cu_qp_delta_enabled_flag
        w.WriteSe(0); // pps_cb_qp_offset
        w.WriteSe(0); // pps_cr_qp_offset

        w.WriteFlag(false); // pps_slice_chroma_qp_offsets_present_flag
        w.WriteFlag(false); // weighted_pred_flag
        w.WriteFlag(false); // weighted_bipred_flag
        w.WriteFlag(false); // transquant_bypass_enabled_flag
        w.WriteFlag(false); // tiles_enabled_flag
        w.WriteFlag(false); // entropy_coding_sync_enabled_flag
        w.WriteFlag(false); // pps_loop_filter_across_slices_enabled_flag
        // Control is present, override is off and the filter is on. Deblocking therefore runs with
        // zero offsets, and the slice header carries no deblocking fields.
        w.WriteFlag(true);  // deblocking_filter_control_present_flag
        w.WriteFlag(false); // deblocking_filter_override_enabled_flag
        w.WriteFlag(false); // pps_deblocking_filter_disabled_flag
        w.WriteSe(0); // pps_beta_offset_div2
        w.WriteSe(0); // pps_tc_offset_div2
        w.WriteFlag(false); // pps_scaling_list_data_present_flag
        w.WriteFlag(false); // lists_modification_present_flag
        w.WriteUe(0); // log2_parallel_merge_level_minus2
        w.WriteFlag(false); // slice_segment_header_extension_present_flag
        w.WriteFlag(false); // pps_extension_present_flag

        w.WriteTrailingBits();
        return w.ToNalUnit(34);
    }

    /// <summary>
    /// Slice-Header eines IDR-Slice, der im Bild als erster beginnt; endet mit
    /// byte_alignment().
    /// </summary>
    public static byte[] WriteSliceHeader(int qp)
    {
        var w = new HevcRbspWriter();
        // As the first slice it carries no segment address or dependent-slice flag.
        w.WriteFlag(true);     // first_slice_segment_in_pic_flag
        // This flag is present because the slice NAL type (20) is an IRAP type.
        w.WriteFlag(false);    // no_output_of_prior_pics_flag
        w.WriteUe(0);          // slice_pic_parameter_set_id
        // num_extra_slice_header_bits is 0 and output_flag_present_flag is false, so slice_type
        // follows directly. An IDR slice has no POC or RPS fields.
        w.WriteUe(2);          // slice_type (I)
        // These flags are required because the SPS enables SAO.
        w.WriteFlag(true);     // slice_sao_luma_flag
        w.WriteFlag(true);     // slice_sao_chroma_flag
        // Slice QP = 26 + init_qp_minus26 + 0, which is the qp given to WritePps.
        w.WriteSe(0);          // slice_qp_delta
        w.WriteByteAlignment();
        // No NAL header is added here. Slice data is appended before packing as SliceNalType.
        return w.ToRbsp();
    }

    private static void PruefeTiefe(int bitDepth)
    {
        // Limiting depth to 8 or 10 keeps bitDepth-8 within the 3-bit record fields.
        if (bitDepth != 8 && bitDepth != 10)
            throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth,
                "HEVC: 8 oder 10 Bit.");
    }

    /// <summary>
    /// Profil-Kennung, Kompatibilitaets- und Beschraenkungsbytes nach Chroma-Format
    /// und Bittiefe: 4:2:2 und 4:4:4 als Format-Range-Extensions (4), sonst
    /// Main 10 (2) bei 10 Bit bzw. Main (1).
    /// </summary>
    private static (int Praeambel, byte[] Kompatibilitaet, byte[] Beschraenkungen)
        Profil(HevcChromaFormat chromaFormat, int bitDepth) => (bitDepth, chromaFormat) switch
    {
        (_, HevcChromaFormat.Yuv422) =>
            (4, new byte[] { 8, 0, 0, 0 },
                new byte[] { 0b10011101, 8, 0, 0, 0, 0 }),
        (_, HevcChromaFormat.Yuv444) when bitDepth == 10 =>
            (4, new byte[] { 8, 0, 0, 0 },
                new byte[] { 0b10011100, 8, 0, 0, 0, 0 }),
        (_, HevcChromaFormat.Yuv444) =>
            (4, new byte[] { 8, 0, 0, 0 },
                new byte[] { 0b10011110, 8, 0, 0, 0, 0 }),
        (10, _) =>
            (2, new byte[] { 0b00100000, 0, 0, 0 },
                new byte[] { 0b10010000, 0, 0, 0, 0, 0 }),
        _ =>
            (1, new byte[] { 0b01100000, 0, 0, 0 },
                new byte[] { 0b10010000, 0, 0, 0, 0, 0 })
    };

    /// <summary>
    /// profile_tier_level(): general_profile_space = 0, general_tier_flag = Main (0),
    /// Profil nach <see cref="Profil"/> mit gesetztem Kompatibilitaetsbit nur fuer
    /// das eigene Profil, die Beschraenkungsbytes und general_level_idc = 120 (4.0);
    /// keine Teilschichten.
    /// </summary>
    private static void WriteProfileTierLevel(HevcRbspWriter w,
        HevcChromaFormat chromaFormat, int bitDepth)
    {
        var (profilidc, kompat, beschraenkung) = Profil(chromaFormat, bitDepth);
        // general_profile_space is 0 and general_tier_flag is 0 (Main).
        w.WriteBits(0, 2);
        w.WriteBits(0, 1);
        w.WriteBits(profilidc, 5);
        // Of the 32 flags, only the one at index profile_idc is set.
        for (var i = 0; i < 32; i++)
            w.WriteBits(i == profilidc ? 1 : 0, 1); // profile_compatibility_flag
        // Six bytes make up the 48 source and constraint flag bits.
        foreach (var b in beschraenkung)
            w.WriteBits(b, 8);
        w.WriteBits(120, 8);
    }
}
