using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Represents an AV1 sequence header OBU.
/// Parses the minimal subset needed to interpret an AV1 stream: chroma subsampling,
/// bit depth, and color description.
/// Per AOM spec section 5.5 "Sequence header OBU syntax".
/// This class is immutable.
/// </summary>
/// <param name="Profile"> Profile (3 bits, 0=Main, 1=High, 2=Professional). <c>seq_profile</c>. </param>
/// <param name="StillPicture"> True if the stream contains only one still image. </param>
/// <param name="ReducedStillPictureHeader"> True if the simplified header subset is used. </param>
/// <param name="MaxFrameWidth"> Maximum frame width in luma samples. <c>max_frame_width_minus_1 + 1</c>. </param>
/// <param name="MaxFrameHeight"> Maximum frame height in luma samples. <c> max_frame_height_minus_1 + 1</c>. </param>
/// <param name="FrameWidthBits"> Bit length of the width syntax element. </param>
/// <param name="FrameHeightBits"> Bit length of the height syntax element. </param>
/// <param name="Use128x128Superblock"> True if superblock size is 128×128; false = 64×64. </param>
/// <param name="EnableFilterIntra"> Whether <c>use_filter_intra</c> may be signalled in intra blocks. </param>
/// <param name="EnableIntraEdgeFilter"> Whether <c>intra_edge_filter_type</c> may be signalled. </param>
/// <param name="EnableSuperres"> Whether <c>superres_params</c> may be present. </param>
/// <param name="EnableCdef"> Whether the CDEF filter is enabled for this sequence. </param>
/// <param name="EnableRestoration"> Whether in-loop restoration is enabled. </param>
/// <param name="EnableOrderHint"> Whether order-hint tracking is enabled. </param>
/// <param name="OrderHintBits"> Number of bits used for the order hint element. </param>
/// <param name="ForceScreenContentTools"> Force screen-content tools mode (0, 1, or 2=auto). </param>
/// <param name="ForceIntegerMv"> Force integer MV mode (0, 1, or 2=auto). </param>
/// <param name="FilmGrainParamsPresent"> True if film grain parameters may be present in frame headers. </param>
/// <param name="BitDepth"> Active bit depth: 8, 10, or 12. </param>
/// <param name="Monochrome"> True for monochrome (luma-only) streams. </param>
/// <param name="SubsamplingX"> Chroma horizontal subsampling flag: 1 if width is halved. </param>
/// <param name="SubsamplingY"> Chroma vertical subsampling flag: 1 if height is halved. </param>
/// <param name="ColorPrimaries"> ITU-T H.273 colour primaries code. </param>
/// <param name="TransferCharacteristics"> ITU-T H.273 transfer characteristic code. </param>
/// <param name="MatrixCoefficients"> ITU-T H.273 matrix coefficient code. </param>
/// <param name="FullRangeColor"> True for full-range (0–255) colour samples; false for video range. </param>
/// <param name="ChromaSamplePosition"> <c>chroma_sample_position</c> code; 0 when not signalled. </param>
/// <param name="SeparateUvDeltaQ"> True if separate delta-Q values are specified for U and V. </param>
public sealed record Av1SequenceHeader(
	int Profile,
	bool StillPicture,
	bool ReducedStillPictureHeader,
	int MaxFrameWidth,
	int MaxFrameHeight,
	int FrameWidthBits,
	int FrameHeightBits,
	bool Use128x128Superblock,
	bool EnableFilterIntra,
	bool EnableIntraEdgeFilter,
	bool EnableSuperres,
	bool EnableCdef,
	bool EnableRestoration,
	bool EnableOrderHint,
	int OrderHintBits,
	int ForceScreenContentTools,
	int ForceIntegerMv,
	bool FilmGrainParamsPresent,
	int BitDepth,
	bool Monochrome,
	int SubsamplingX,
	int SubsamplingY,
	int ColorPrimaries,
	int TransferCharacteristics,
	int MatrixCoefficients,
	bool FullRangeColor,
	int ChromaSamplePosition,
	bool SeparateUvDeltaQ)
{
	/// <summary>
	/// Human-readable description of the chroma subsampling format.
	/// "4:2:0", "4:2:2", "4:4:4", or "Monochrome".
	/// </summary>
	public string ChromaFormatName
	{
		get
		{
			// Monochrome must be checked first, because monochrome headers store SubsamplingX and
			// SubsamplingY as 1, which would otherwise be reported as 4:2:0.
			if (Monochrome) return "Monochrome";
			var sx = SubsamplingX;
			var sy = SubsamplingY;
			return (sx, sy) switch
			{
				(0, 0) => "4:4:4",
				(1, 0) => "4:2:2",
				(1, 1) => "4:2:0",
				_ => $"4:{sx}:{sy}",
			};
		}
	}

	// ════════════════════════════════════════════════════════════════════════
	// Static factory: parse from sequence header OBU payload bytes
	// ════════════════════════════════════════════════════════════════════════

	/// <summary>
	/// Parses an AV1 sequence header OBU payload (the content bytes only, no header).
	/// </summary>
	/// <param name="payload"> The raw OBU payload bytes starting at <c>seq_profile</c>. </param>
	/// <returns> Parsed sequence header metadata. </returns>
	public static Av1SequenceHeader Parse(ReadOnlySpan<byte> payload)
	{
		// Fields are read strictly in syntax order with no markers between them, so dropping or
		// reordering any Read or Skip shifts every later field.
		var r = new Av1BitReader(payload);

		// 3 bits : seq_profile
		var profile = (int)r.Read(3);
		// The 3-bit field can hold 0 to 7, but only 0 to 2 are accepted. Later layout depends on
		// the profile, so other values are rejected before anything else is read.
		if (profile > 2)
			throw new System.IO.InvalidDataException($"Unsupported AV1 seq_profile {profile}; expected 0..2.");

		// 1 bit : still_picture
		var stillPicture = r.ReadFlag();
		// 1 bit : reduced_still_picture_header
		var reduced = r.ReadFlag();

		// Timing / decoder model only when NOT reduced_still_picture_header
		var decoderModelInfo = false;
		// This stays 0 unless decoder model info is present, and it is only used as a width in
		// that case.
		var bufferDelayLength = 0;
		if (reduced)
		{
			// A reduced header carries only this one level index, with no timing info and no
			// operating point loop.
			r.Skip(5); // 5 bits : seq_level_idx[0]
		}
		else
		{
			if (r.ReadFlag()) // 1 bit : timing_info_present_flag
			{
				// Timing info has variable length because it can end in a uvlc value.
				SkipTimingInfo(ref r);
				decoderModelInfo = r.ReadFlag(); // 1 bit : decoder_model_info_present_flag
				if (decoderModelInfo)
				{
					// The stored value is 0 to 31, so the delay fields below are 1 to 32 bits
					// wide.
					bufferDelayLength = (int)r.Read(5) + 1; // buffer_delay_length_minus_1
					r.Skip(32); // num_units_in_decoding_tick
					r.Skip(5);  // buffer_removal_time_length_minus_1
					r.Skip(5);  // frame_presentation_time_length_minus_1
				}
			}

			var initialDisplayDelay = r.ReadFlag(); // 1 bit : initial_display_delay_present_flag
			// This gives 1 to 32 operating points.
			var opCount = (int)r.Read(5) + 1;       // operating_points_cnt_minus_1
			for (var i = 0; i < opCount; i++)
			{
				r.Skip(12); // operating_point_idc
				// seq_tier is coded only when seq_level_idx exceeds 7.
				if ((int)r.Read(5) > 7) // seq_level_idx
					r.Skip(1); // seq_tier
				// Short-circuit evaluation matters here: the per-operating-point flag is coded
				// only when decoder model info is present, so no bit is consumed otherwise.
				if (decoderModelInfo && r.ReadFlag()) // decoder_model_present_for_this_op
				{
					r.Skip(bufferDelayLength); // decoder_buffer_delay
					r.Skip(bufferDelayLength); // encoder_buffer_delay
					r.Skip(1);                 // low_delay_mode_flag
				}
				if (initialDisplayDelay && r.ReadFlag()) // initial_display_delay_present_for_this_op
					r.Skip(4); // initial_display_delay_minus_1
			}
		}

		// ── Frame dimensions ──────────────────────────────────────────────
		// 4 bits : frame_width_bits_minus_1 ; 4 bits : frame_height_bits_minus_1
		var wBits = (int)r.Read(4) + 1;
		var hBits = (int)r.Read(4) + 1;
		// n bits : max_frame_width_minus_1 ; n bits : max_frame_height_minus_1
		var maxW = (int)r.Read(wBits) + 1;
		// Each width is 1 to 16 bits. For example, wBits = 16 and an all-ones field of 65535 give
		// a maximum of 65536.
		var maxH = (int)r.Read(hBits) + 1;

		// frame_id_numbers_present_flag (only when not reduced)
		if (!reduced && r.ReadFlag()) // 1 bit : frame_id_numbers_present_flag
			r.Skip(4 + 3); // delta_frame_id_length_minus_2 + additional_frame_id_length_minus_1

		// ── Feature flags ─────────────────────────────────────────────────
		// 1 bit : use_128x128_superblock
		// 1 bit : enable_filter_intra
		// 1 bit : enable_intra_edge_filter
		var use128 = r.ReadFlag();
		var filterIntra = r.ReadFlag();
		var intraEdge = r.ReadFlag();

		// Inter-frame feature flags (only when not reduced)
		bool orderHint = false;
		int orderHintBits = 0;
		// Reduced headers carry none of the inter-frame fields, so they keep these values: order
		// hint off, 0 hint bits, and both force modes at 2.
		int forceScreenTools = 2; // SELECT_SCREEN_CONTENT_TOOLS
		int forceIntegerMv = 2;  // SELECT_INTEGER_MV
		if (!reduced)
		{
			// These flags are not kept, but they must still be consumed to stay aligned.
			r.Skip(1);    // 1 bit : enable_interintra_compound
			r.Skip(1);    // 1 bit : enable_masked_compound
			r.Skip(1);    // 1 bit : enable_warped_motion
			r.Skip(1);    // 1 bit : enable_dual_filter
			orderHint = r.ReadFlag();
			if (orderHint)
			{
				r.Skip(1); // 1 bit : enable_jnt_comp
				r.Skip(1); // 1 bit : enable_ref_frame_mvs
			}

			// forceScreenTools: 1 bit; if set -> seq_choose_screen_content_tools (2), else 0/1
			forceScreenTools = (int)(r.ReadFlag() ? 2u : r.Read(1));
			// forceIntegerMv: only parsed when forceScreenTools > 0
			forceIntegerMv = forceScreenTools > 0
				? (int)(r.ReadFlag() ? 2u : r.Read(1))
				: 2; // SELECT_INTEGER_MV implied

			// order_hint_bits_minus_1 comes after the force flags, not next to enable_order_hint.
			// For example, a value of 6 gives 7 bits.
			if (orderHint)
				orderHintBits = (int)r.Read(3) + 1;
		}

		var superres = r.ReadFlag();    // 1 bit : enable_superres
		var cdef = r.ReadFlag();        // 1 bit : enable_cdef
		var restoration = r.ReadFlag(); // 1 bit : enable_restoration

		// ── Color config ──────────────────────────────────────────────────
		var colorConfig = ParseColorConfig(ref r, profile);

		var filmGrain = r.ReadFlag(); // 1 bit : film_grain_params_present

		return new(
			Profile: profile,
			StillPicture: stillPicture,
			ReducedStillPictureHeader: reduced,
			MaxFrameWidth: maxW,
			MaxFrameHeight: maxH,
			FrameWidthBits: wBits,
			FrameHeightBits: hBits,
			Use128x128Superblock: use128,
			EnableFilterIntra: filterIntra,
			EnableIntraEdgeFilter: intraEdge,
			EnableSuperres: superres,
			EnableCdef: cdef,
			EnableRestoration: restoration,
			EnableOrderHint: orderHint,
			OrderHintBits: orderHintBits,
			ForceScreenContentTools: (int)forceScreenTools,
			ForceIntegerMv: (int)forceIntegerMv,
			FilmGrainParamsPresent: filmGrain,
			BitDepth: colorConfig.BitDepth,
			Monochrome: colorConfig.Monochrome,
			SubsamplingX: colorConfig.SubsamplingX,
			SubsamplingY: colorConfig.SubsamplingY,
			ColorPrimaries: colorConfig.ColorPrimaries,
			TransferCharacteristics: colorConfig.TransferCharacteristics,
			MatrixCoefficients: colorConfig.MatrixCoefficients,
			FullRangeColor: colorConfig.FullRangeColor,
			ChromaSamplePosition: colorConfig.ChromaSamplePosition,
			SeparateUvDeltaQ: colorConfig.SeparateUvDeltaQ
		);
	}

	private static void SkipTimingInfo(ref Av1BitReader r)
	{
		r.Skip(32); // num_units_in_display_tick
		r.Skip(32); // time_scale
		if (r.ReadFlag()) // equal_picture_interval
			r.ReadUvlc(); // num_ticks_per_picture_minus_1
	}

	// color_config()
	private static ColorConfig ParseColorConfig(ref Av1BitReader r, int profile)
	{
		// 1 bit : high_bitdepth
		var high = r.ReadFlag();
		var highBd = 8;
		if (profile == 2 && high)
		{
			// The twelve_bit flag exists only in profile 2.
			highBd = r.ReadFlag() ? 12 : 10;
		}
		else if (high)
		{
			// Profiles 0 and 1 reach at most 10 bits, and no extra bit is read.
			highBd = 10;
		}

		// if (profile == 1) mono = 0 else 1 bit
		var mono = profile != 1 && r.ReadFlag();

		// 1 bit : color_description_present_flag
		var cd = 2;
		var t = 2;
		var m = 2;   // CP_UNSPECIFIED, TC_UNSPECIFIED, MC_UNSPECIFIED
		var colorDesc = r.ReadFlag();
		if (colorDesc)
		{
			cd = (int)r.Read(8); // color_primaries
			t = (int)r.Read(8); // transfer_characteristics
			m = (int)r.Read(8); // matrix_coefficients
		}

		// Monochrome: only color_range follows
		if (mono)
			return new(highBd, true, 1, 1, cd, t, m, r.ReadFlag(), 0, false);

		// profile 0 forces sub_x=sub_y=1; profile 1 forces sub_x=sub_y=0; profile 2 at 12 bits reads them
		bool fullRange;
		int sx, sy;
		// Codes 1, 13 and 0 together select the sRGB identity case. No color_range or subsampling
		// bits are coded here, and chroma_sample_position is skipped below because sx is 0.
		// separate_uv_delta_q still follows.
		if (cd == 1 && t == 13 && m == 0)
		{
			// sRGB identity: 4:4:4, full range
			fullRange = true;
			sx = 0;
			sy = 0;
		}
		else
		{
			fullRange = r.ReadFlag(); // color_range
			if (profile == 0)
			{
				sx = 1;
				sy = 1;
			}
			else if (profile == 1)
			{
				sx = 0;
				sy = 0;
			}
			else if (highBd == 12)
			{
				sx = (int)r.Read(1);                  // 1 bit : subsampling_x
				// subsampling_y is coded only when subsampling_x is 1, so (0, 1) is never
				// produced.
				sy = sx == 1 ? (int)r.Read(1) : 0;    // 1 bit : subsampling_y
			}
			else
			{
				// At 8 or 10 bits, profile 2 is fixed at 4:2:2.
				sx = 1;
				sy = 0;
			}
		}

		// AV1 sequence header: 2 bits : chroma_sample_position (only when sub_x == 1 && sub_y == 1)
		var csp = sx == 1 && sy == 1 ? (int)r.Read(2) : 0;

		// Separate-UV-delta-q flag
		var uvq = r.ReadFlag();

		// Only this path reads separate_uv_delta_q. The monochrome path returns false for it
		// without consuming a bit.
		return new(highBd, false, sx, sy, cd, t, m, fullRange, csp, uvq);
	}

	/// <summary>
	/// color_config() return result from <see cref="Av1SequenceHeader.ParseColorConfig"/>.
	/// </summary>
	private readonly record struct ColorConfig(
		int BitDepth,
		bool Monochrome,
		int SubsamplingX,         // 1 = 4:2:2  or  4:2:0 (horizontal halved)
		int SubsamplingY,         // 1 = 4:2:0 (vertical halved)
		int ColorPrimaries,
		int TransferCharacteristics,
		int MatrixCoefficients,
		bool FullRangeColor,
		int ChromaSamplePosition,
		bool SeparateUvDeltaQ);
}
