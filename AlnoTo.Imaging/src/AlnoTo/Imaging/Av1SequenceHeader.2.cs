/*
 * Turns the payload of an AV1 sequence header into an immutable record by reading its fields bit
 * by bit, in the order they are coded, through one Av1BitReader. The reader is passed by ref to
 * ReadTimingInfo and ReadColorConfig, so their reads advance the caller's position and every later
 * read stays aligned. Parse reads the profile and flags, skips timing, decoder-model and
 * operating-point data it does not keep, then reads size limits and tool switches. The colour
 * fields are gathered in a private ColorConfig value and copied into the record, and
 * ChromaFormatName turns the stored subsampling back into a label.
 */
using System;
using System.IO;

namespace AlnoTo.Imaging
{
    /// <summary>
    /// Die Parameter des AV1-Sequenzkopfes, darunter Auflösung, Bit-Tiefe
    /// und Farbunterabtastung.
    /// </summary>
    public sealed record Av1SequenceHeader(int Profile, bool StillPicture,
        bool ReducedStillPictureHeader, int MaxFrameWidth, int MaxFrameHeight,
        int FrameWidthBits, int FrameHeightBits, bool Use128x128Superblock,
        bool EnableFilterIntra, bool EnableIntraEdgeFilter, bool EnableSuperres,
        bool EnableCdef, bool EnableRestoration, bool EnableOrderHint,
        int OrderHintBits, int ForceScreenContentTools, int ForceIntegerMv,
        bool FilmGrainParamsPresent, int BitDepth, bool Monochrome,
        int SubsamplingX, int SubsamplingY, int ColorPrimaries,
        int TransferCharacteristics, int MatrixCoefficients, bool FullRangeColor,
        int ChromaSamplePosition, bool SeparateUvDeltaQ)
    {
        /// <summary>Liest den Sequenzkopf – den Nutzlast-Inhalt eines OBU-Kopfes des Typs 1.</summary>
        public static Av1SequenceHeader Parse(ReadOnlySpan<byte> payload)
        {
            /*
             * AV1 §5.5: reduced_still_picture_header lässt große Teile
             * des Kopfes weg (Zeitangaben, Betriebspunkte); das muss der
             * Leser nachvollziehen.
             */
            var reader = new Av1BitReader(payload);
            // The profile is a 3-bit field, so values 0 to 7 arrive; 3 to 7 are rejected before
            // anything else is read, because ReadColorConfig only handles 0, 1 and 2.
            var profile = (int)reader.Read(3);
            if (profile > 2) throw new System.IO.InvalidDataException($"AV1: Profil {profile} ist nicht vorgesehen.");
            var stillPicture = reader.ReadFlag();
            var reduced = reader.ReadFlag();

            // These are set in the timing block and used later in the operating-point loop, where
            // each point's delay fields are sized by decoderBufferDelayLength.
            var decoderModelPresent = false;
            var decoderBufferDelayLength = 0;
            if (reduced)
            {
                // The reduced form has no timing block and no operating-point list, only this
                // single 5-bit value.
                reader.Skip(5); // Haupt-Betriebspunkt
            }
            else
            {
                // Decoder-model data can only appear after timing info, so both are read only when
                // this flag is set.
                if (reader.ReadFlag())
                {
                    ReadTimingInfo(ref reader);
                    decoderModelPresent = reader.ReadFlag();
                    if (decoderModelPresent)
                    {
                        // Coded minus one, so a coded 4 gives 5-bit delay fields per operating
                        // point; the three skips that follow drop one 32-bit and two 5-bit fields
                        // that Parse does not keep.
                        decoderBufferDelayLength = (int)reader.Read(5) + 1;
                        reader.Skip(32);
                        reader.Skip(5);
                        reader.Skip(5);
                    }
                }

                var displayModelPresent = reader.ReadFlag();
                // The count is coded minus one: a coded 0 means one operating point and 31 means
                // 32.
                var operatingPoints = (int)reader.Read(5) + 1;
                for (var index = 0; index < operatingPoints; index++)
                {
                    // A 12-bit per-point value is skipped; a level read above 7 carries one more
                    // tier bit, so the value read decides whether an extra bit is consumed.
                    reader.Skip(12);
                    if (reader.Read(5) > 7) reader.Skip(1); // seq_tier
                    // This per-point flag exists only when the sequence has a decoder model; two
                    // delay fields of decoderBufferDelayLength bits follow, e.g. 5 bits each for a
                    // coded 4.
                    if (decoderModelPresent && reader.ReadFlag())
                    {
                        reader.Skip(decoderBufferDelayLength);
                        reader.Skip(decoderBufferDelayLength);
                        reader.Skip(1); // low_delay_mode_flag
                    }

                    if (displayModelPresent && reader.ReadFlag())
                    {
                        reader.Skip(4); // initial_display_delay_minus_1
                    }
                }
            }

            // Both bit counts and sizes are coded minus one: a width-bits field of 10 gives 11
            // bits, and a width field of 1919 then yields 1920.
            var widthBits = (int)reader.Read(4) + 1;
            var heightBits = (int)reader.Read(4) + 1;
            var maxWidth = (int)reader.Read(widthBits) + 1;
            var maxHeight = (int)reader.Read(heightBits) + 1;

            // The frame-id flag exists only in the full form; when it is set, 7 bits of length
            // fields follow.
            if (!reduced && reader.ReadFlag())
            {
                reader.Skip(7); // frame_id_numbers_present: delta_frame_id_length_minus_2 + len
            }

            var use128x128Superblock = reader.ReadFlag();
            var filterIntra = reader.ReadFlag();
            var intraEdgeFilter = reader.ReadFlag();

            // These are the values kept for a reduced header: order hints off, and 2 for both
            // force values, the same value the full path yields when a select flag is set.
            var orderHint = false;
            var orderHintBits = 0;
            var forceScreen = 2;
            var forceMv = 2;
            if (!reduced)
            {
                reader.Skip(4); // vier überspringbare Werkzeug-Schalter
                orderHint = reader.ReadFlag();
                if (orderHint) reader.Skip(2); // enable_jnt_comp, enable_ref_frame_mvs
                // A set select flag maps to 2 without reading more; a clear flag is followed by
                // one bit giving 0 or 1.
                forceScreen = (int)(reader.ReadFlag() ? 2u : reader.Read(1));
                // The integer-MV setting is coded only when forceScreen is nonzero; with
                // forceScreen 0 it stays 2 and no bits are read.
                forceMv = forceScreen > 0 ? (int)(reader.ReadFlag() ? 2u : reader.Read(1)) : 2;
                // Read after the force values and coded minus one, so a coded 6 gives 7 bits.
                if (orderHint) orderHintBits = (int)reader.Read(3) + 1;
            }

            var superResolution = reader.ReadFlag();
            var cdef = reader.ReadFlag();
            var restoration = reader.ReadFlag();

            // The colour block and the film-grain flag come last; the profile is passed because
            // bit depth and subsampling depend on it.
            var color = ReadColorConfig(ref reader, profile);
            var filmGrain = reader.ReadFlag();

            return new Av1SequenceHeader(profile, stillPicture, reduced, maxWidth, maxHeight,
                widthBits, heightBits, use128x128Superblock, filterIntra, intraEdgeFilter, superResolution, cdef,
                restoration, orderHint, orderHintBits, forceScreen, forceMv, filmGrain,
                color.BitDepth, color.Monochrome, color.SubsamplingX, color.SubsamplingY,
                color.ColorPrimaries, color.TransferCharacteristics, color.MatrixCoefficients,
                color.FullRange, color.ChromaSamplePosition, color.SeparateUvDeltaQ);
        }

        /// <summary>
        /// Consumes 64 bits plus, only when the following flag is set, one variable-length value;
        /// nothing is stored.
        /// </summary>
        private static void ReadTimingInfo(ref Av1BitReader reader)
        {
            reader.Skip(32); // num_units_in_display_tick
            reader.Skip(32); // time_scale
            if (reader.ReadFlag()) reader.ReadUvlc(); // num_ticks_per_picture_minus_1
        }

        /*
         * AV1 §5.5.2: Tiefe, Monochrom-Flag und die Farbunterabtastung
         * (4:2:0 / 4:2:2 / 4:4:4) der codierten Folge.
         */
        private static ColorConfig ReadColorConfig(ref Av1BitReader reader, int profile)
        {
            // Profile 2 with the high flag reads one more bit (set gives 12, clear gives 10);
            // profiles 0 and 1 with the high flag give 10; otherwise 8.
            var highBitDepth = reader.ReadFlag();
            var bitDepth = 8;
            if (profile == 2 && highBitDepth)
            {
                bitDepth = reader.ReadFlag() ? 12 : 10;
            }
            else if (highBitDepth)
            {
                bitDepth = 10;
            }

            // Profile 1 has no monochrome bit; the short-circuit skips the read there, keeping the
            // following reads aligned.
            var monochrome = profile != 1 && reader.ReadFlag();
            // All three stay 2 when the description flag below is clear.
            var colorPrimaries = 2;
            var transferCharacteristics = 2;
            var matrixCoefficients = 2;
            if (reader.ReadFlag())
            {
                colorPrimaries = (int)reader.Read(8);
                transferCharacteristics = (int)reader.Read(8);
                matrixCoefficients = (int)reader.Read(8);
            }

            // Monochrome ends the block early: only a range bit follows, subsampling is reported
            // as 1 and 1, chroma position as 0 and no separate UV delta.
            if (monochrome)
            {
                var monochromeRange = reader.ReadFlag();
                return new ColorConfig(bitDepth, true, 1, 1,
                    colorPrimaries, transferCharacteristics, matrixCoefficients,
                    monochromeRange, 0, false);
            }

            bool fullRange;
            int subsamplingX;
            int subsamplingY;
            // For exactly this triple no range or subsampling bits are coded; any other triple
            // reads a range bit first.
            if (colorPrimaries == 1 && transferCharacteristics == 13
                && matrixCoefficients == 0)
            {
                /* sRGB-Folge: immer Vollbereich, 4:4:4. */
                fullRange = true;
                subsamplingX = 0;
                subsamplingY = 0;
            }
            else
            {
                fullRange = reader.ReadFlag();
                // Subsampling follows from the profile, except for 12-bit profile 2, where it is
                // read.
                switch (profile)
                {
                    case 0: /* Main: immer 4:2:0 */
                        subsamplingX = 1;
                        subsamplingY = 1;
                        break;
                    case 1: /* High: immer 4:4:4 */
                        subsamplingX = 0;
                        subsamplingY = 0;
                        break;
                    default: /* Professional */
                        if (bitDepth == 12)
                        {
                            // Y is read only when x is 1: x 0 gives 4:4:4, x 1 with y 1 gives
                            // 4:2:0, x 1 with y 0 gives 4:2:2.
                            subsamplingX = (int)reader.Read(1);
                            subsamplingY = subsamplingX == 1 ? (int)reader.Read(1) : 0;
                            break;
                        }
                        // Profile 2 at 8 or 10 bits is always 4:2:2, with no bits read.
                        subsamplingX = 1;
                        subsamplingY = 0; // 4:2:2
                        break;
                }
            }

            // Two bits are read only for 4:2:0; every other layout stores 0.
            var chromaSamplePosition = subsamplingX == 1 && subsamplingY == 1
                ? (int)reader.Read(2) : 0;
            var separateUvDeltaQ = reader.ReadFlag();

            return new ColorConfig(bitDepth, false, subsamplingX, subsamplingY,
                colorPrimaries, transferCharacteristics, matrixCoefficients,
                fullRange, chromaSamplePosition, separateUvDeltaQ);
        }

        /// <summary>
        /// Bundles the colour fields so ReadColorConfig can return them as one value.
        /// </summary>
        private readonly record struct ColorConfig(int BitDepth, bool Monochrome,
            int SubsamplingX, int SubsamplingY, int ColorPrimaries,
            int TransferCharacteristics, int MatrixCoefficients, bool FullRange,
            int ChromaSamplePosition, bool SeparateUvDeltaQ);

        /// <summary>Bezeichnung der Farbunterabtastung.</summary>
        public string ChromaFormatName => Monochrome ? "monochrom"
            : (SubsamplingX, SubsamplingY) switch
            {
                (1, 1) => "4:2:0",
                (1, 0) => "4:2:2",
                (0, 0) => "4:4:4",
                _ => "unbekannt",
            };
    }
}
