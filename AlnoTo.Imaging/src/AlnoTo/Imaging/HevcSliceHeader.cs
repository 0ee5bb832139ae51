namespace AlnoTo.Imaging;

/// <summary>
///     Represents an HEVC slice segment header (VCL NAL payload).
/// </summary>
public sealed record HevcSliceHeader(
    int SliceType,
    bool FirstSliceSegmentInPic,
    bool SaoLuma,
    bool SaoChroma,
    int SliceQpY,
    int CabacDataByteOffset,
    IReadOnlyList<int> EntryPointOffsets)
{
    /// <summary>
    ///     Indicates whether this slice uses intra prediction.
    /// </summary>
    public bool IsIntra => SliceType == 2;

    /// <summary>
    ///     Parses an HEVC slice segment header from a VCL NAL unit payload (NAL header inclusive).
    /// </summary>
    /// <param name="sliceNal">The slice NAL data, including the 2-byte NAL unit header.</param>
    /// <param name="sps">The governing sequence parameter set.</param>
    /// <param name="pps">The governing picture parameter set.</param>
    /// <returns>The parsed slice header.</returns>
    public static HevcSliceHeader Parse(ReadOnlySpan<byte> sliceNal, HevcSequenceParameterSet sps, HevcPictureParameterSet pps)
    {
        // Two NAL header bytes plus at least one payload byte are required before any header field
        // can be read.
        ArgumentNullException.ThrowIfNull(sps);
        ArgumentNullException.ThrowIfNull(pps);
        if (sliceNal.Length < 3)
        {
            throw new InvalidDataException("HEVC slice NAL unit is too short.");
        }

        // The NAL unit type is bits 1 to 6 of the first header byte; a first byte of 0x26 gives
        // type 19.
        int nalType = (sliceNal[0] >> 1) & 0x3F;
        // IRAP types 16 to 23 carry no_output_of_prior_pics_flag, and IDR types 19 and 20 omit the
        // picture order count and reference picture set fields.
        bool isIrap = nalType >= 16 && nalType <= 23;
        bool isIdr = nalType is 19 or 20;

        // Data after the NAL header, with emulation-prevention bytes removed.
        byte[] rbsp = HevcNal.RemoveEmulationPrevention(sliceNal[2..]);
        // Every position, including the returned CABAC offset, counts within rbsp after the NAL
        // header, not within sliceNal.
        var bits = new HevcBitReader(rbsp);

        bool firstSliceSegmentInPic = bits.ReadFlag();
        if (isIrap)
        {
            bits.ReadFlag(); // no_output_of_prior_pics_flag
        }

        bits.ReadUe(); // slice_pic_parameter_set_id

        bool dependentSliceSegment = false;
        if (!firstSliceSegmentInPic)
        {
            if (pps.DependentSliceSegmentsEnabled)
            {
                dependentSliceSegment = bits.ReadFlag();
            }

            // Ceiling division gives whole CTBs per row and column; 1920x1080 with 64-sample CTBs
            // is 30 x 17 = 510 CTBs, so the address takes 9 bits.
            int ctbsX = (sps.PicWidthInLumaSamples + (1 << sps.Log2CtbSize) - 1) >> sps.Log2CtbSize;
            int ctbsY = (sps.PicHeightInLumaSamples + (1 << sps.Log2CtbSize) - 1) >> sps.Log2CtbSize;
            int ctbsAddrBits = Log2Ceil(ctbsX * ctbsY);
            bits.ReadBits(ctbsAddrBits); // segment_address
        }

        // A dependent segment does not code these fields, so for it the returned values stay at
        // these defaults.
        int sliceType = 2;
        bool saoLuma = false;
        bool saoChroma = false;
        int sliceQpY = pps.InitQp;

        if (!dependentSliceSegment)
        {
            for (int i = 0; i < pps.NumExtraSliceHeaderBits; i++)
            {
                bits.ReadFlag();
            }

            // Slice type 2 is what IsIntra treats as intra.
            sliceType = (int)bits.ReadUe();
            if (pps.OutputFlagPresent)
            {
                bits.ReadFlag(); // pic_output_flag
            }

            if (!isIdr)
            {
                bits.ReadBits(sps.Log2MaxPocLsb); // slice_pic_order_cnt_lsb

                bool shortTermRefPicSps = bits.ReadFlag();
                if (!shortTermRefPicSps)
                {
                    HevcSequenceParameterSet.ReadShortTermRefPicSet(bits, sps.NumShortTermRefPicSets, sps.NumDeltaPocs);
                }
                else if (sps.NumShortTermRefPicSets > 1)
                {
                    // The SPS set index takes Ceil(Log2(count)) bits; with 5 sets it is 3 bits,
                    // and with one set nothing is read.
                    bits.ReadBits(Log2Ceil(sps.NumShortTermRefPicSets));
                }

                if (sps.TemporalMvpEnabled)
                {
                    bits.ReadFlag(); // slice_temporal_mvp_enabled_flag
                }
            }

            if (sps.SampleAdaptiveOffsetEnabled)
            {
                saoLuma = bits.ReadFlag();
                if (sps.ChromaFormatIdc != 0)
                {
                    saoChroma = bits.ReadFlag();
                }
            }

            // slice_qp_delta is signed and relative to InitQp, so 26 and -3 give 23; the result is
            // not clamped here.
            sliceQpY = pps.InitQp + bits.ReadSe();

            if (pps.SliceChromaQpOffsetsPresent)
            {
                bits.ReadSe();
                bits.ReadSe();
            }

            // Short-circuit order matters: the disabled flag is read only after an override flag
            // of one, and the two offsets only when filtering stays enabled.
            bool sliceDeblockingDisabled = pps.DeblockingDisabled;
            if (pps.DeblockingOverrideEnabled && bits.ReadFlag()
                    && !(sliceDeblockingDisabled = bits.ReadFlag())) // slice_deblocking_filter_disabled_flag
            {
                bits.ReadSe();
                bits.ReadSe();
            }

            if (pps.LoopFilterAcrossSlices && (saoLuma || saoChroma || !sliceDeblockingDisabled))
            {
                bits.ReadFlag();
            }
        }

        List<int> entryPointOffsets = [];
        if (pps.TilesEnabled || pps.EntropyCodingSyncEnabled)
        {
            int numEntryPoints = (int)bits.ReadUe();
            if (numEntryPoints < 0)
            {
                throw new InvalidDataException("HEVC slice header has an invalid entry point count.");
            }

            if (numEntryPoints > 0)
            {
                int offsetLenMinus1 = (int)bits.ReadUe();
                if (offsetLenMinus1 < 0 || offsetLenMinus1 > 31)
                {
                    throw new InvalidDataException("HEVC slice header has an invalid entry point offset length.");
                }

                // Checked before the loop so a corrupt count fails at once; the long product
                // cannot overflow even for the largest count at 32 bits each.
                if ((long)numEntryPoints * (offsetLenMinus1 + 1) > RemainingBits(rbsp, bits))
                {
                    throw new InvalidDataException("HEVC slice header entry point offsets exceed the slice data.");
                }

                for (int i = 0; i < numEntryPoints; i++)
                {
                    // Offsets are coded minus one.
                    entryPointOffsets.Add((int)bits.ReadBits(offsetLenMinus1 + 1) + 1);
                }
            }
        }

        if (pps.SliceSegmentHeaderExtensionPresent)
        {
            int extLen = (int)bits.ReadUe();
            if (extLen < 0 || (long)extLen * 8 > RemainingBits(rbsp, bits))
            {
                throw new InvalidDataException("HEVC slice header extension exceeds the slice data.");
            }

            for (int i = 0; i < extLen; i++)
            {
                bits.ReadBits(8);
            }
        }

        // The alignment is one set bit followed by zero bits up to a byte boundary.
        bits.ReadFlag(); // byte_alignment_reserved_one_bit

        // Skip the remaining alignment bits up to the CABAC data.
        while (bits.BitPosition % 8 != 0)
        {
            bits.ReadFlag();
        }

        // The position is byte aligned here, so dividing by 8 is exact.
        return new HevcSliceHeader(
            sliceType,
            firstSliceSegmentInPic,
            saoLuma,
            saoChroma,
            sliceQpY,
            bits.BitPosition / 8,
            entryPointOffsets);
    }

    /// <summary>
    ///     Returns the number of bits left in the RBSP after the reader's current position.
    /// </summary>
    /// <param name="rbsp">The RBSP data being read.</param>
    /// <param name="bits">The reader positioned within the RBSP.</param>
    /// <returns>The remaining bit count.</returns>
    private static long RemainingBits(byte[] rbsp, HevcBitReader bits)
    {
        return ((long)rbsp.Length * 8) - bits.BitPosition;
    }

    /// <summary>
    ///     Returns the minimal bit width needed to represent <c>n</c> values (<c>Ceil(Log2(n))</c>).
    /// </summary>
    /// <param name="value">The number of values.</param>
    /// <returns>The bit width.</returns>
    private static int Log2Ceil(int value)
    {
        // Zero or one values need no bits.
        if (value <= 1)
        {
            return 0;
        }

        int bits = 0;
        // This counts the bits of value minus one, so 510 gives 9 and 4 gives 2.
        for (int v = value - 1; v > 0; v >>= 1)
        {
            bits++;
        }

        return bits;
    }
}
