/*
 * Parses an H.265 slice segment NAL unit up to the start of the CABAC data, keeping only the slice
 * type, the first-segment flag, the SAO flags, the slice QP, the byte offset of the CABAC data and
 * the entry point offsets. Parse drops the two-byte NAL header and the emulation prevention bytes,
 * then reads the fields in syntax order with a HevcBitReader and discards most of them; SPS and
 * PPS flags decide which fields are present. The returned offset counts bytes in that unescaped
 * data after the NAL header, not in the raw NAL.
 */
namespace AlnoTo.Imaging;

/// <summary>
///     Der für die Dekodierung nötige Ausschnitt eines Slice-Segment-Headers.
/// </summary>
/// <param name="SliceType">0 = B, 1 = P, 2 = I.</param>
/// <param name="FirstSliceSegmentInPic">Ob das Segment am Bildanfang beginnt.</param>
/// <param name="SaoLuma">SAO für die Luma-Komponente.</param>
/// <param name="SaoChroma">SAO für die Chroma-Komponenten.</param>
/// <param name="SliceQpY">Slice-Quantisierer.</param>
/// <param name="CabacDataByteOffset">Byte-Anfang der CABAC-Daten (byteausgerichtet).</param>
/// <param name="EntryPointOffsets">Byte-Versätze der Entropie-Absätze ab den CABAC-Daten.</param>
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
    ///     Ob es ein I-Slice ist.
    /// </summary>
    public bool IsIntra => SliceType == 2;

    /// <summary>
    ///     Liest einen Slice-Header (ITU‑T H.265, 7.3.6).
    /// </summary>
    public static HevcSliceHeader Parse(
        ReadOnlySpan<byte> sliceNal,
        HevcSequenceParameterSet sps,
        HevcPictureParameterSet pps)
    {
        ArgumentNullException.ThrowIfNull(sps);
        ArgumentNullException.ThrowIfNull(pps);
        // Fewer than three bytes cannot hold the two-byte NAL header plus any slice data.
        if (sliceNal.Length < 3)
        {
            throw new InvalidDataException("Slice: zu kurz.");
        }

        // The NAL unit type is bits 1..6 of the first byte; types 16..23 mark IRAP units and 19 or
        // 20 IDR, e.g. a first byte of 0x26 gives 19.
        var nutzArt = sliceNal[0] >> 1 & 0b111111;
        var irapAktiv = nutzArt is >= 16 and <= 23;
        var idr = nutzArt is 19 or 20;
        var reader = new HevcBitReader(HevcNal.RemoveEmulationPrevention(sliceNal[2..]));

        var first = reader.ReadFlag();
        if (irapAktiv)
        {
            // IRAP slices carry one extra flag here, which is read and discarded.
            reader.ReadFlag();
        }

        // The PPS id is read and ignored; the pps argument is used regardless.
        reader.ReadUe();

        var dependentSegment = false;
        if (!first)
        {
            if (pps.DependentSliceSegmentsEnabled)
            {
                dependentSegment = reader.ReadFlag();
            }

            // Adresse des Segments im Bild.
            var ctbW = (sps.PicWidthInLumaSamples + (1 << sps.Log2CtbSize) - 1) >> sps.Log2CtbSize;
            var ctbH = (sps.PicHeightInLumaSamples + (1 << sps.Log2CtbSize) - 1) >> sps.Log2CtbSize;
            // The address width is CeilLog2 of the CTB count; e.g. 1920×1080 with 64-sample CTBs
            // gives 30×17 = 510 CTBs and 9 bits.
            var adressBits = CeilLog2(ctbW * ctbH);
            reader.ReadBits(adressBits);
        }

        // Dependent segments skip the block below and keep these values: type I, SAO off, QP from
        // the PPS.
        var type = 2;
        var saoLuma = false;
        var saoCb = false;
        var qpY = pps.InitQp;

        if (!dependentSegment)
        {
            for (var i = 0; i < pps.NumExtraSliceHeaderBits; i++)
            {
                reader.ReadFlag();
            }

            type = (int)reader.ReadUe();
            if (pps.OutputFlagPresent)
            {
                reader.ReadFlag();
            }

            // Only non-IDR slices carry POC LSBs and reference picture set fields.
            if (!idr)
            {
                reader.ReadBits(sps.Log2MaxPocLsb);
                if (!reader.ReadFlag())
                {
                    // Kurzfristige Referenzbilder, im Slice aufgeschriebene Menge.
                    HevcSequenceParameterSet.SkipShortTermRefPicSetInSlice(reader,
                        sps.NumShortTermRefPicSets, sps.NumDeltaPocs);
                }
                else if (sps.NumShortTermRefPicSets > 1)
                {
                    // When an SPS set is chosen, its index takes CeilLog2(count) bits and is
                    // absent when there is only one set.
                    reader.ReadBits(CeilLog2(sps.NumShortTermRefPicSets));
                }

                if (sps.TemporalMvpEnabled)
                {
                    reader.ReadFlag();
                }
            }

            if (sps.SampleAdaptiveOffsetEnabled)
            {
                saoLuma = reader.ReadFlag();
                if (sps.ChromaFormatIdc != 0)
                {
                    saoCb = reader.ReadFlag();
                }
            }

            // The slice QP is the PPS initial QP plus a signed delta.
            qpY = pps.InitQp + reader.ReadSe();
            if (pps.SliceChromaQpOffsetsPresent)
            {
                reader.ReadSe();
                reader.ReadSe();
            }

            var deblockingDisabled = pps.DeblockingDisabled;
            // Deblocking fields are read only when overriding is enabled and signalled, and the
            // offsets that follow are discarded.
            if (pps.DeblockingOverrideEnabled && reader.ReadFlag())
            {
                deblockingDisabled = reader.ReadFlag();
                if (!deblockingDisabled)
                {
                    reader.ReadSe();
                    reader.ReadSe();
                }
            }

            // This flag is present only when some in-loop filter stays active.
            if (pps.LoopFilterAcrossSlices && (saoLuma || saoCb || !deblockingDisabled))
            {
                reader.ReadFlag();
            }
        }

        var entryOffsets = new List<int>();
        if (pps.TilesEnabled || pps.EntropyCodingSyncEnabled)
        {
            var anzahl = (int)reader.ReadUe();
            // A count at or above the NAL length is rejected before any offsets are read.
            if (anzahl < 0 || anzahl >= sliceNal.Length)
            {
                throw new InvalidDataException("Slice: ungültige Anzahl der Einsprungpunkte.");
            }

            if (anzahl > 0)
            {
                // The offset width is coded minus one, so widths of 1..32 bits are accepted.
                var offsetBits = (int)reader.ReadUe() + 1;
                if (offsetBits is < 1 or > 32)
                {
                    throw new InvalidDataException("Slice: ungültige Breite der Einsprungversätze.");
                }

                for (var i = 0; i < anzahl; i++)
                {
                    // Each offset is stored as its coded value plus one.
                    entryOffsets.Add((int)reader.ReadBits(offsetBits) + 1);
                }
            }
        }

        if (pps.SliceSegmentHeaderExtensionPresent)
        {
            // Extension bytes are skipped, and a length above the NAL size is rejected.
            var laenge = (int)reader.ReadUe();
            if (laenge < 0 || laenge > sliceNal.Length)
            {
                throw new InvalidDataException("Slice: ungültige Länge der Header-Erweiterung.");
            }

            for (var i = 0; i < laenge; i++)
            {
                reader.ReadBits(8);
            }
        }

        // Byte-Ausrichtung vor den CABAC-Daten.
        reader.ReadFlag();
        // After the alignment bit read just above, padding bits up to the next byte boundary are
        // consumed, so BitPosition / 8 is exact.
        while (reader.BitPosition % 8 != 0)
        {
            reader.ReadFlag();
        }

        return new HevcSliceHeader(type, first, saoLuma, saoCb, qpY,
            reader.BitPosition / 8, entryOffsets);
    }

    /// <summary>
    /// Returns the bits needed to code the values 0..value−1, and 0 for value 1 or less; e.g. 5
    /// shifts 4, 2, 1 and gives 3.
    /// </summary>
    private static int CeilLog2(int value)
    {
        if (value <= 1)
        {
            return 0;
        }

        var bits = 0;
        for (var v = value - 1; v > 0; v >>= 1)
        {
            bits++;
        }

        return bits;
    }
}
