/*
 * Parses an HEVC picture parameter set NAL unit into an immutable record. It strips
 * emulation-prevention bytes and then reads every syntax element in bitstream order with a single
 * HevcBitReader. Elements the record does not keep are still read so that later fields stay
 * aligned: reference index defaults, weighted prediction flags, tile layout, deblocking offsets
 * and list modification. Scaling list data is skipped by
 * HevcSequenceParameterSet.SkipScalingListData, which advances the same reader.
 */
using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// HEVC-Bildparametersatz — <c>pic_parameter_set_rbsp()</c>.
///
/// Verweist auf einen Sequenzparametersatz und legt die bildweiten Codier-Flags
/// fest, unter anderem ob Tiles verwendet werden und ob
/// Entropy-Coding-Synchronisation aktiv ist.
/// </summary>
public sealed record HevcPictureParameterSet(
    int PicParameterSetId,
    int SeqParameterSetId,
    bool DependentSliceSegmentsEnabled,
    bool OutputFlagPresent,
    int NumExtraSliceHeaderBits,
    bool SignDataHidingEnabled,
    bool CabacInitPresent,
    int InitQp,
    bool ConstrainedIntraPred,
    bool TransformSkipEnabled,
    bool CuQpDeltaEnabled,
    int DiffCuQpDeltaDepth,
    int CbQpOffset,
    int CrQpOffset,
    bool SliceChromaQpOffsetsPresent,
    bool TransquantBypassEnabled,
    bool TilesEnabled,
    bool EntropyCodingSyncEnabled,
    bool LoopFilterAcrossSlices,
    bool DeblockingOverrideEnabled,
    bool DeblockingDisabled,
    int Log2ParallelMergeLevel,
    bool SliceSegmentHeaderExtensionPresent
)
{
    public static HevcPictureParameterSet Parse(ReadOnlySpan<byte> ppsNal)
    {
        // The first two bytes are the HEVC NAL unit header, so at least one payload byte must
        // follow them; shorter input throws InvalidDataException.
        if (ppsNal.Length < 3)
            throw new InvalidDataException("PPS: zu kurz.");

        // NAL-Header überspringen
        var reader = new HevcBitReader(HevcNal.RemoveEmulationPrevention(ppsNal.Slice(2)));

        // Each read advances the shared bit position, so the reads must follow the PPS syntax
        // exactly; a missing or reordered read shifts every later field.
        int picParameterSetId = (int)reader.ReadUe();
        int seqParameterSetId = (int)reader.ReadUe();

        bool dependentSliceSegmentsEnabled = reader.ReadFlag();
        bool outputFlagPresent = reader.ReadFlag();
        int numExtraSliceHeaderBits = (int)reader.ReadBits(3);
        bool signDataHidingEnabled = reader.ReadFlag();
        bool cabacInitPresent = reader.ReadFlag();

        reader.ReadUe();  // num_ref_idx_l0_default_active_minus1
        reader.ReadUe();  // num_ref_idx_l1_default_active_minus1

        // init_qp_minus26 is coded as a signed value, and adding 26 gives the initial QP; for
        // example, a coded -4 yields 22.
        int initQp = reader.ReadSe() + 26;

        bool constrainedIntraPred = reader.ReadFlag();
        bool transformSkipEnabled = reader.ReadFlag();
        bool cuQpDeltaEnabled = reader.ReadFlag();
        // diff_cu_qp_delta_depth is only present when cu_qp_delta_enabled_flag is set; otherwise
        // the record stores depth 0.
        int diffCuQpDeltaDepth = cuQpDeltaEnabled ? (int)reader.ReadUe() : 0;

        int cbQpOffset = reader.ReadSe();
        int crQpOffset = reader.ReadSe();
        bool sliceChromaQpOffsetsPresent = reader.ReadFlag();
        _ = reader.ReadFlag();  // weighted_pred_flag
        _ = reader.ReadFlag();  // weighted_bipred_flag

        bool transquantBypassEnabled = reader.ReadFlag();
        bool tilesEnabled = reader.ReadFlag();
        bool entropyCodingSyncEnabled = reader.ReadFlag();

        // Tile grid data is present only when tiles are enabled; it is consumed here but not
        // stored.
        if (tilesEnabled)
        {
            int numTileColumnsMinus1 = (int)reader.ReadUe();
            int numTileRowsMinus1 = (int)reader.ReadUe();

            // uniform_spacing_flag
            bool uniform = reader.ReadFlag();
            // With non-uniform spacing, explicit sizes follow for every column and row except the
            // last; for example, numTileColumnsMinus1 = 2 (three columns) means two column widths
            // are read.
            if (!uniform)
            {
                for (int i = 0; i < numTileColumnsMinus1; i++)
                    reader.ReadUe();
                for (int i = 0; i < numTileRowsMinus1; i++)
                    reader.ReadUe();
            }

            _ = reader.ReadFlag(); // loop_filter_across_tiles_enabled_flag
        }

        bool loopFilterAcrossSlices = reader.ReadFlag();

        bool deblockingOverrideEnabled = false;
        bool deblockingDisabled = false;

        // Without the deblocking control block, both deblocking fields in the record stay false.
        bool deblockingControlPresent = reader.ReadFlag();
        if (deblockingControlPresent)
        {
            deblockingOverrideEnabled = reader.ReadFlag();
            deblockingDisabled = reader.ReadFlag();
            // The beta and tc offsets are coded only when deblocking is not disabled for the
            // picture.
            if (!deblockingDisabled)
            {
                reader.ReadSe(); // pps_beta_offset_div2
                reader.ReadSe(); // pps_tc_offset_div2
            }
        }

        if (reader.ReadFlag()) // pps_scaling_list_data_present_flag
        {
            HevcSequenceParameterSet.SkipScalingListData(reader);
        }

        _ = reader.ReadFlag(); // lists_modification_present_flag
        // The bitstream carries log2_parallel_merge_level_minus2, so adding 2 gives the level; a
        // coded 0 yields 2.
        int log2ParallelMergeLevel = (int)reader.ReadUe() + 2;
        // Bits after this flag, such as PPS extensions and trailing bits, are not read.
        bool sliceSegmentHeaderExtensionPresent = reader.ReadFlag();

        return new HevcPictureParameterSet(
            picParameterSetId, seqParameterSetId,
            dependentSliceSegmentsEnabled, outputFlagPresent,
            numExtraSliceHeaderBits, signDataHidingEnabled,
            cabacInitPresent, initQp, constrainedIntraPred,
            transformSkipEnabled, cuQpDeltaEnabled,
            diffCuQpDeltaDepth, cbQpOffset, crQpOffset,
            sliceChromaQpOffsetsPresent, transquantBypassEnabled,
            tilesEnabled, entropyCodingSyncEnabled,
            loopFilterAcrossSlices, deblockingOverrideEnabled,
            deblockingDisabled, log2ParallelMergeLevel,
            sliceSegmentHeaderExtensionPresent);
    }
}
