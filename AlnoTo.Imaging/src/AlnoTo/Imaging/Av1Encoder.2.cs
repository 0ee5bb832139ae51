/*
 * Turns an 8-bit or 16-bit RGBA image into a standalone AV1 stream made of a reduced still-picture
 * sequence header OBU followed by one frame OBU. Both Encode overloads bring pixels to a 16-bit
 * scale and hand a per-pixel callback to EncodeRgb, which builds colour planes and subsamples
 * chroma. EncodePlanes then writes and re-parses the sequence header, codes the tiles once under a
 * provisional frame header with all filters off, and optionally searches loop-filter and CDEF
 * settings by squared error against the padded source. The final frame header is written with the
 * chosen filters, the unchanged tiles are appended, and the result also carries a configuration
 * record that embeds the sequence header OBU.
 */
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// Encoder fuer einen eigenstaendigen AV1-Strom: reduzierter Standbild-Sequenzkopf und ein
/// einzelner Intra-Rahmen. Monochrom oder 4:2:0, 4:2:2, 4:4:4; 8, 10 und 12 Bit.
/// </summary>
public static class Av1Encoder
{
    /// <summary>Die fuer diesen Encoder zulaessige Hoechstbreite bzw. -hoehe in Pixeln.</summary>
    public const int MaxEdge = 65536;

    /// <summary>
    /// Kodiert ein 8-Bit-Bild.
    /// </summary>
    public static Av1EncodeResult Encode(RgbaImage image, Av1EncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The default options here differ from the 16-bit overload only in the last argument, 8
        // instead of 10.
        options ??= new Av1EncodeOptions(96, Av1ChromaFormat.Yuv420, false, true, 8);
        return EncodeRgb(image.Width, image.Height, options.BitDepth,
            (x, y) =>
            {
                ReadOnlySpan<byte> px = image.GetPixel(x, y);
                // Multiplying by 257 maps 0..255 exactly onto 0..65535 (255 * 257 = 65535), the
                // 16-bit scale EncodeRgb expects; the fourth channel is not read.
                return (px[0] * 257, px[1] * 257, px[2] * 257);
            }, options);
    }

    /// <summary>
    /// Kodiert ein 64-Bit-Bild.
    /// </summary>
    public static Av1EncodeResult Encode(Rgba64Image image, Av1EncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        options ??= new Av1EncodeOptions(96, Av1ChromaFormat.Yuv420, false, true, 10);
        return EncodeRgb(image.Width, image.Height, options.BitDepth,
            (x, y) =>
            {
                ReadOnlySpan<ushort> px = image.GetPixel(x, y);
                // The samples are already on the 16-bit scale, so they pass through unchanged; the
                // fourth channel is not read.
                return (px[0], px[1], px[2]);
            }, options);
    }

    /// <summary>Gemeinsamer RGB-Pfad; Eingabe im 16-Bit-Massstab.</summary>
    internal static Av1EncodeResult EncodeRgb(int width, int height, int bitDepth,
                                              Func<int, int, (int R, int G, int B)> rgb,
                                              Av1EncodeOptions options)
    {
        // The size is validated here, before width * height arrays are allocated.
        PruefeMasse(width, height);
        if (bitDepth is not (8 or 10 or 12))
            throw new ArgumentOutOfRangeException(nameof(options), bitDepth,
                "AV1: 8, 10 oder 12 Bit.");
        Av1ChromaFormat format = options.ChromaFormat;
        // Matrix 6 is the AV1 matrix_coefficients code that is written verbatim into the sequence
        // header.
        int matrix = 6;                                              // BT.601
        // Lossless colour output switches to 4:4:4 with the identity matrix, so neither a colour
        // transform nor chroma subsampling can lose information; monochrome keeps its format and
        // BT.601.
        if (options.Lossless && format != Av1ChromaFormat.Monochrome)
        {
            format = Av1ChromaFormat.Yuv444;
            matrix = 0;                                              // Identitaet (GBR)
        }

        (int subX, int subY) = Unterabtastung(format);
        int total = width * height;
        int[] plane0 = new int[total];
        int[] plane1 = new int[total];
        int[] plane2 = new int[total];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                (int r, int g, int b) = rgb(x, y);
                int index = y * width + x;
                // With the identity matrix, G, B and R go into the three planes in that order,
                // which is the GBR plane order AV1 uses for matrix 0.
                if (matrix == 0)
                {
                    plane0[index] = Rgba64Image.ToDepth(g, bitDepth);
                    plane1[index] = Rgba64Image.ToDepth(b, bitDepth);
                    plane2[index] = Rgba64Image.ToDepth(r, bitDepth);
                }
                else if (bitDepth == 8)
                {
                    (plane0[index], plane1[index], plane2[index]) =
                        YCbCrWandlung.Bt601Voll8(Rgba64Image.ToDepth(r, 8),
                            Rgba64Image.ToDepth(g, 8), Rgba64Image.ToDepth(b, 8));
                }
                else
                {
                    (plane0[index], plane1[index], plane2[index])
                        = YCbCrWandlung.Bt601Voll(r, g, b, bitDepth);
                }
            }
        }

        // Chroma planes are reduced by the shift pair from Unterabtastung, so 4:4:4 passes shifts
        // (0, 0) and 4:2:0 passes (1, 1); monochrome keeps only the first plane.
        int[][] ebenen = format == Av1ChromaFormat.Monochrome
            ? [plane0]
            : [plane0,
               YCbCrWandlung.Unterabtasten(plane1, width, height, subX, subY),
               YCbCrWandlung.Unterabtasten(plane2, width, height, subX, subY)];
        return EncodePlanes(width, height, bitDepth, format, matrix, ebenen, options);
    }

    /// <summary>
    /// Kodiert fertig farbgetrennte Ebenen; der RGB-Weg teilt sich diesen Kern.
    /// </summary>
    internal static Av1EncodeResult EncodePlanes(int width, int height, int bitDepth,
                                                 Av1ChromaFormat format, int matrix, int[][] ebenen,
                                                 Av1EncodeOptions options)
    {
        // EncodePlanes is also an entry point of its own, so it repeats the size check.
        PruefeMasse(width, height);
        // QIndex is only checked when lossy; lossless always codes base_q_idx 0, which with every
        // delta-q written as zero makes the frame coded lossless.
        if (!options.Lossless && options.QIndex is < 1 or > 255)
            throw new ArgumentOutOfRangeException(nameof(options), options.QIndex,
                "Der Quantisierungsindex muss zwischen 1 und 255 liegen.");
        int qIndex = options.Lossless ? 0 : options.QIndex;
        (int subX, int subY) = Unterabtastung(format);
        bool mono = format == Av1ChromaFormat.Monochrome;

        // The sequence header is parsed back so that the frame header writer, the reconstructor
        // and the configuration record all work from the same decoded fields.
        byte[] sequenz = SchreibeSequenzkopf(width, height, bitDepth, format, matrix, options.Lossless);
        Av1SequenceHeader sequenzKopf = Av1SequenceHeader.Parse(sequenz);
        // The provisional header has all loop-filter levels and CDEF strengths at zero; the tiles
        // coded under it are reused unchanged with the final header, so filter choice only changes
        // header bits.
        var zwischenfilter = new Filterwahl(new int[4], 3, 0, 0, 0, 0);
        Av1FrameHeader vorlaeufig = Av1FrameHeader.Parse(
            SchreibeRahmenkopf(sequenzKopf, qIndex, zwischenfilter), sequenzKopf);
        // Padding needs MiCols and MiRows, which are only known once a frame header has been
        // parsed.
        Av1FramePlane[] quelle = Quellebenen(vorlaeufig, width, height, subX, subY, mono, ebenen);

        // The AC step at the target depth is shifted back to the 8-bit scale, e.g. by 2 at 10
        // bits, so lambda = 0.08 * step stays comparable across depths.
        int dequantisiert = Av1Dequantization.AcQuant(qIndex, bitDepth) >> (bitDepth - 8);
        var tuning = new Av1EncoderTuning
        {
            Source = quelle,
            Lambda = options.Lossless ? 1d : 0.08 * dequantisiert,
            AcRounding = options.Lossless ? 0.5d : 0.4d,
            DcRounding = 0.5d
        };
        Av1FrameReconstructor.EncodedFrame coded = Av1FrameReconstructor.Encode(sequenzKopf, vorlaeufig, tuning);
        Filterwahl filter = zwischenfilter;
        // When the header reports coded lossless or loop filters are switched off, the all-zero
        // provisional choice is written.
        if (!vorlaeufig.CodedLossless && options.LoopFilters)
            filter = WaehleFilter(sequenzKopf, qIndex, coded.Reconstructor, quelle, width, height, subX, subY);

        // The final header is parsed again because the tile group needs its TileSizeBytes.
        byte[] rahmenkopfDaten = SchreibeRahmenkopf(sequenzKopf, qIndex, filter);
        Av1FrameHeader rahmenkopf = Av1FrameHeader.Parse(rahmenkopfDaten, sequenzKopf);
        // The frame OBU payload is the byte-aligned frame header followed directly by the tile
        // group.
        var frameObu = new List<byte>(rahmenkopfDaten);
        HaengeKachelgruppeAn(frameObu, rahmenkopf, coded.Tiles);
        byte[] sequenzObu = Av1BitWriter.Obu(Av1ObuType.SequenceHeader, sequenz);
        byte[] rahmenObu = Av1BitWriter.Obu(Av1ObuType.Frame, frameObu.ToArray());
        var strom = new byte[sequenzObu.Length + rahmenObu.Length];
        sequenzObu.CopyTo(strom, 0);
        rahmenObu.CopyTo(strom, sequenzObu.Length);
        return new Av1EncodeResult(strom, Konfiguration(sequenzKopf, sequenzObu),
                                   width, height, bitDepth, format, matrix);
    }

    private static void PruefeMasse(int width, int height)
    {
        // Each edge must be in 1..65536; 65536 is the largest size whose bit count minus one still
        // fits the 4-bit width field of the sequence header.
        if (width is < 1 or > MaxEdge || height is < 1 or > MaxEdge)
            throw new ArgumentOutOfRangeException(nameof(width), $"{width}x{height}",
                $"AV1: Breite und Hoehe muessen zwischen 1 und {MaxEdge} liegen.");
    }

    /// <summary>
    /// Returns horizontal and vertical chroma shifts; monochrome falls into the default (1, 1), the
    /// subsampling AV1 assigns to monochrome.
    /// </summary>
    private static (int SubX, int SubY) Unterabtastung(Av1ChromaFormat format) => format switch
    {
        Av1ChromaFormat.Yuv422 => (1, 0),
        Av1ChromaFormat.Yuv444 => (0, 0),
        _ => (1, 1)         // 4:2:0 und 4:0:0
    };

    private static byte[] SchreibeSequenzkopf(int width, int height, int bitDepth,
                                              Av1ChromaFormat format, int matrix, bool lossless)
    {
        // Profile 0 covers 8- and 10-bit 4:2:0 and monochrome. Profile 1 covers 8- and 10-bit
        // 4:4:4. 4:2:2 and all 12-bit formats need profile 2.
        int profil = format switch
        {
            Av1ChromaFormat.Yuv422 => 2,
            Av1ChromaFormat.Yuv444 => bitDepth == 12 ? 2 : 1,
            _ => bitDepth == 12 ? 2 : 0
        };

        var writer = new Av1BitWriter();
        writer.Write(3, profil);
        writer.WriteBit(true);                  // still_picture
        writer.WriteBit(true);                  // reduced_still_picture_header
        // The level is the smallest table entry that fits the picture size, see Stufe.
        writer.Write(5, Stufe(width, height));  // seq_level_idx[0]
        // Bit count for frame_width_minus_1: width 1920 gives 1919, which needs 11 bits, so 10
        // goes into the 4-bit field.
        int breitenBits = BitLaenge(width - 1);
        int hoehenBits = BitLaenge(height - 1);
        writer.Write(4, breitenBits - 1);
        writer.Write(4, hoehenBits - 1);
        writer.Write(breitenBits, width - 1);
        writer.Write(hoehenBits, height - 1);
        writer.WriteBit(false);                 // use_128x128_superblock
        writer.WriteBit(false);                 // enable_filter_intra
        writer.WriteBit(true);                  // enable_intra_edge_filter
        writer.WriteBit(false);                 // enable_superres
        writer.WriteBit(!lossless);             // enable_cdef
        writer.WriteBit(false);                 // enable_restoration
        writer.WriteBit(bitDepth > 8);          // high_bitdepth
        // twelve_bit is only present in profile 2 with high_bitdepth set.
        if (profil == 2 && bitDepth > 8)
            writer.WriteBit(bitDepth == 12);    // twelve_bit
        bool mono = format == Av1ChromaFormat.Monochrome;
        // Profile 1 carries no mono_chrome flag, since that profile cannot be monochrome.
        if (profil != 1)
            writer.WriteBit(mono);              // mono_chrome
        writer.WriteBit(true);                  // color_description_present_flag
        writer.Write(8, 1);                     // color_primaries = BT.709
        writer.Write(8, 13);                    // transfer_characteristics = sRGB
        writer.Write(8, matrix);                // matrix_coefficients
        if (mono)
        {
            writer.WriteBit(true);              // color_range
        }
        else if (matrix != 0)
        {
            writer.WriteBit(true);              // color_range = Full
            // Subsampling is explicit only in 12-bit profile 2; profiles 0 and 1 and 10-bit
            // profile 2 imply it.
            if (profil == 2 && bitDepth == 12)
            {
                (int subX, int subY) = Unterabtastung(format);
                writer.WriteBit(subX == 1);     // subsampling_x
                if (subX == 1)
                    writer.WriteBit(subY == 1); // subsampling_y
            }
            // chroma_sample_position exists only when both directions are subsampled, i.e. 4:2:0.
            if (format == Av1ChromaFormat.Yuv420)
                writer.Write(2, 0);             // chroma_sample_position = unbekannt
        }
        if (!mono)
            writer.WriteBit(false);             // separate_uv_delta_q
        writer.WriteBit(false);                 // film_grain_params_present
        writer.TrailingBits();
        return writer.ToArray();
    }

    private static byte[] SchreibeRahmenkopf(Av1SequenceHeader sequenz, int qIndex, Filterwahl filter)
    {
        var writer = new Av1BitWriter();
        int planes = sequenz.Monochrome ? 1 : 3;
        // With the reduced still-picture header the frame type and show flags are implied, so the
        // uncompressed header starts here.
        writer.WriteBit(false);                 // disable_cdf_update
        writer.WriteBit(false);                 // allow_screen_content_tools
        writer.WriteBit(false);                 // render_and_frame_size_different
        // Gleichmaessige Kachelung mit der kleinsten zulaessigen Kachelzahl.
        int superW = 2 * ((sequenz.MaxFrameWidth + 7) >> 3);
        int superH = 2 * ((sequenz.MaxFrameHeight + 7) >> 3);
        int miCols = (superW + 15) >> 4;
        int miRows = (superH + 15) >> 4;
        // tileLog2 is the smallest column log2 allowed by the maximum tile width, minLog2Cols and
        // minLog2Rows are the upper bounds, and maxLog2Cols is the least total log2 needed by the
        // tile area limit; for 30x17 superblocks all the lower values are 0 and one tile results.
        int tileLog2 = TileLog2(64, miCols);
        int minLog2Cols = TileLog2(1, Math.Min(miCols, 64));
        int minLog2Rows = TileLog2(1, Math.Min(miRows, 64));
        int maxLog2Cols = Math.Max(tileLog2, TileLog2(2304, miRows * miCols));
        writer.WriteBit(true);                  // uniform_tile_spacing_flag
        // A single false increment bit stops at the smallest allowed count; the bit is only
        // present while the value is below its upper bound.
        if (tileLog2 < minLog2Cols)
            writer.WriteBit(false);             // increment_tile_cols_log2
        int minLog2Rows2 = Math.Max(maxLog2Cols - tileLog2, 0);
        if (minLog2Rows2 < minLog2Rows)
            writer.WriteBit(false);             // increment_tile_rows_log2
        // These fields exist only when there is more than one tile; four-byte tile sizes are
        // declared and later written by HaengeKachelgruppeAn.
        if (tileLog2 + minLog2Rows2 > 0)
        {
            writer.Write(tileLog2 + minLog2Rows2, 0);  // context_update_tile_id
            writer.Write(2, 3);                 // tile_size_bytes_minus_1 = 3
        }
        writer.Write(8, qIndex);
        writer.WriteBit(false);                 // DeltaQYDc = 0
        if (planes > 1)
        {
            writer.WriteBit(false);             // DeltaQUDc = 0
            writer.WriteBit(false);             // DeltaQUAc = 0
        }
        writer.WriteBit(false);                 // using_qmatrix
        writer.WriteBit(false);                 // segmentation_enabled
        // delta_q_params are only present when base_q_idx is above zero.
        if (qIndex > 0)
            writer.WriteBit(false);             // delta_q_present = 0
        // qIndex 0 with all deltas zero and segmentation off means coded lossless, for which
        // loop-filter and CDEF parameters and the tx_mode_select bit are absent.
        if (qIndex != 0)
        {
            writer.Write(6, filter.Pegel[0]);   // loop_filter_level[0] vertikal
            writer.Write(6, filter.Pegel[1]);   // loop_filter_level[1] horizontal
            // The U and V levels are only present when a luma level is nonzero.
            if (planes > 1 && (filter.Pegel[0] != 0 || filter.Pegel[1] != 0))
            {
                writer.Write(6, filter.Pegel[2]);   // loop_filter_level[u]
                writer.Write(6, filter.Pegel[3]);   // loop_filter_level[v]
            }
            writer.Write(3, 0);                 // lf_sharpness_level = 0
            writer.WriteBit(false);             // lf_mode_ref_delta_enabled
            if (sequenz.EnableCdef)
            {
                // cdef_bits 0 leaves a single strength set for the whole frame.
                writer.Write(2, filter.CdefDaempfung - 3);  // cdef_damping_minus_3
                writer.Write(2, 0);             // cdef_bits = 0
                writer.Write(4, filter.CdefY);
                // The 2-bit secondary strength codes 3 for strength 4, so only 0, 1, 2 and 4 can
                // be expressed.
                writer.Write(2, filter.CdefYSekundaer == 4 ? 3 : filter.CdefYSekundaer);
                if (planes > 1)
                {
                    writer.Write(4, filter.CdefUv);
                    writer.Write(2, filter.CdefUvSekundaer == 4 ? 3 : filter.CdefUvSekundaer);
                }
            }
            writer.WriteBit(false);             // tx_mode_select
        }
        writer.WriteBit(false);                 // reduced_tx_set
        // The frame header inside a frame OBU ends byte-aligned before the tile group starts.
        writer.ByteAlign();
        return writer.ToArray();
    }

    // tile_log2: kleinste n mit (blockSize << n) >= target.
    private static int TileLog2(int blockSize, int target)
    {
        // Example: TileLog2(64, 30) is 0 and TileLog2(1, 30) is 5.
        int n = 0;
        while ((blockSize << n) < target)
            n++;
        return n;
    }

    // Kachelgruppe: vor jeder Kachel ausser der letzten steht ihre Groesse minus eins.
    private static void HaengeKachelgruppeAn(List<byte> ziel, Av1FrameHeader kopf, IReadOnlyList<byte[]> kacheln)
    {
        // With several tiles the tile group opens with tile_start_and_end_present_flag = 0 padded
        // to a full byte.
        if (kacheln.Count > 1)
            ziel.Add(0);
        for (int i = 0; i < kacheln.Count; i++)
        {
            if (i < kacheln.Count - 1)
            {
                // The size minus one is written little-endian in TileSizeBytes bytes; the last
                // tile carries no size.
                int wert = kacheln[i].Length - 1;
                for (int k = 0; k < kopf.TileSizeBytes; k++)
                    ziel.Add((byte)(wert >> (8 * k)));
            }
            ziel.AddRange(kacheln[i]);
        }
    }

    // AV1-Spezifikation, Anhang A: kleinste Stufe je Bildgroesse, Bitrate ohne Belang.
    private static readonly (int Stufe, long PixelMax, int BreiteMax, int HoeheMax)[] Stufen =
    [
        (0, 147_456, 2048, 1152),
        (1, 278_784, 2816, 1584),
        (4, 665_856, 4352, 2448),
        (5, 1_065_024, 5504, 3096),
        (8, 2_359_296, 6144, 3456),
        (12, 8_912_896, 8192, 4352),
        (16, 35_651_584, 16384, 8704)
    ];

    /// <summary>
    /// Returns the first level whose pixel count, width and height limits all hold: 1920x1080 has
    /// 2,073,600 pixels and gets level 8; anything larger than every entry gets 31.
    /// </summary>
    private static int Stufe(int width, int height)
    {
        foreach ((int stufe, long pixelMax, int breiteMax, int hoeheMax) in Stufen)
            if ((long)width * height <= pixelMax && width <= breiteMax && height <= hoeheMax)
                return stufe;
        return 31;
    }

    private static int BitLaenge(int value)
    {
        // Starts at 1, so value 0 (a 1-pixel edge) still gets one bit.
        int length = 1;
        while (value >> length != 0)
            length++;
        return length;
    }

    private static byte[] Konfiguration(Av1SequenceHeader sequenz, byte[] sequenzObu)
    {
        // Four fixed bytes followed by the sequence header OBU, in the av1C layout of the ISO
        // media file binding of AV1.
        var konfig = new byte[4 + sequenzObu.Length];
        // 0x81 sets the marker bit and version 1.
        konfig[0] = 0x81;                                                       // version 1
        // Three bits of profile and five bits of level, recomputed from the parsed maximum frame
        // size; the tier bit stays zero.
        konfig[1] = (byte)((sequenz.Profile << 5)
                  | Stufe(sequenz.MaxFrameWidth, sequenz.MaxFrameHeight));
        konfig[2] = (byte)(((sequenz.BitDepth > 8 ? 1 : 0) << 6)
                  | ((sequenz.BitDepth == 12 ? 1 : 0) << 5)
                  | ((sequenz.Monochrome ? 1 : 0) << 4)
                  | (sequenz.SubsamplingX << 3) | (sequenz.SubsamplingY << 2)
                  | sequenz.ChromaSamplePosition);
        konfig[3] = 0;                                                          // keine Praesentationsverzoegerung
        sequenzObu.CopyTo(konfig, 4);
        return konfig;
    }

    /// <summary>Quellebenen auf das Mindestgeviert ergaenzt, Rand repliziert.</summary>
    private static Av1FramePlane[] Quellebenen(Av1FrameHeader kopf, int width, int height,
                                               int subX, int subY, bool mono, int[][] ebenen)
    {
        // Frame header MiCols and MiRows count 4-pixel units rounded to 8 pixels: width 1921 gives
        // 1928 luma and 964 chroma samples at 4:2:0.
        int padW = kopf.MiCols * 4;
        int padH = kopf.MiRows * 4;
        Av1FramePlane[] quelle = new Av1FramePlane[mono ? 1 : 3];
        for (int p = 0; p < quelle.Length; p++)
        {
            int sub = p == 0 ? 0 : subX;
            int subV = p == 0 ? 0 : subY;
            // Visible plane size rounds up, e.g. 1921 luma columns give 961 at a shift of 1.
            int ebW = (width + sub) >> sub;
            int ebH = (height + subV) >> subV;
            var plane = new Av1FramePlane(padW >> sub, padH >> subV);
            for (int y = 0; y < plane.Height; y++)
            {
                // Rows and columns past the visible edge repeat the last visible sample.
                int ey = Math.Min(y, ebH - 1);
                for (int x = 0; x < plane.Width; x++)
                    plane.Samples[y * plane.Width + x] = ebenen[p][ey * ebW + Math.Min(x, ebW - 1)];
            }
            quelle[p] = plane;
        }
        return quelle;
    }

    /// <summary>
    /// Waehlt die Filterpegel und danach die CDEF-Staerken nach dem kleinsten Quadratfehler
    /// der gefilterten Rekonstruktion gegen die Quelle.
    /// </summary>
    private static Filterwahl WaehleFilter(Av1SequenceHeader sequenz, int qIndex,
                                           Av1FrameReconstructor rekonstruktion,
                                           Av1FramePlane[] quelle, int width, int height,
                                           int subX, int subY)
    {
        // Each candidate is serialized and re-parsed, so its error is measured through the same
        // bit layout the final header will have, e.g. U and V levels dropped when luma levels are
        // zero.
        double Fehler(Filterwahl wahl)
        {
            Av1FrameHeader kopf = Av1FrameHeader.Parse(SchreibeRahmenkopf(sequenz, qIndex, wahl), sequenz);
            return Quadratfehler(rekonstruktion.FilteredWith(kopf), quelle, width, height, subX, subY);
        }
        // The base level is qIndex / 6 rounded and kept in 1..63: qIndex 96 gives 16, and the
        // factors then try 8, 12, 16, 20 and 24 for all four levels.
        int basispegel = Math.Clamp((int)Math.Round(qIndex / 6.0), 1, 63);
        var bestWahl = new Filterwahl([0, 0, 0, 0], 3, 0, 0, 0, 0);
        // The unfiltered error is the baseline, and a candidate only wins when strictly lower, so
        // no filtering is kept if nothing helps.
        double best = Fehler(bestWahl);
        foreach (double faktor in new[] { 0.5, 0.75, 1.0, 1.25, 1.5 })
        {
            int pegel = Math.Clamp((int)Math.Round(basispegel * faktor), 1, 63);
            var waehl = bestWahl with { Pegel = [pegel, pegel, pegel, pegel] };
            double fehler = Fehler(waehl);
            if (fehler < best)
                (best, bestWahl) = (fehler, waehl);
        }
        if (sequenz.EnableCdef)
        {
            var bestFuerPegel = bestWahl;
            foreach ((int prim, int sek) in new[] { (1, 0), (2, 1), (4, 1), (6, 2), (9, 2), (12, 4) })
            {
                // CDEF candidates start from the best levels; damping is 3 + min(3, qIndex / 64),
                // e.g. 4 at qIndex 96, chroma primary strength is half the luma one and secondary
                // strength 4 becomes 2.
                var waehl = bestFuerPegel with
                {
                    CdefDaempfung = 3 + Math.Min(3, qIndex / 64),
                    CdefY = prim,
                    CdefYSekundaer = sek,
                    CdefUv = prim / 2,
                    CdefUvSekundaer = sek == 4 ? 2 : sek
                };
                double fehler = Fehler(waehl);
                if (fehler < best)
                    (best, bestWahl) = (fehler, waehl);
            }
        }
        return bestWahl;
    }

    /// <summary>Summierter Quadratfehler ueber die sichtbaren Bereiche der Ebenen.</summary>
    internal static double Quadratfehler(Av1FramePlane[] a, Av1FramePlane[] b,
                                         int width, int height, int subX, int subY)
    {
        // Only visible samples count, so padding never affects the choice; each plane is indexed
        // with its own stride.
        double summe = 0;
        for (int p = 0; p < a.Length; p++)
        {
            int sub = p == 0 ? 0 : subX;
            int subV = p == 0 ? 0 : subY;
            int ebW = (width + sub) >> sub;
            int ebH = (height + subV) >> subV;
            int wa = a[p].Width;
            int wb = b[p].Width;
            for (int y = 0; y < ebH; y++)
                for (int x = 0; x < ebW; x++)
                {
                    double diff = a[p].Samples[y * wa + x] - b[p].Samples[y * wb + x];
                    summe += diff * diff;
                }
        }
        return summe;
    }

    /// <summary>
    /// Pegel holds the vertical and horizontal luma levels followed by the U and V levels, in the
    /// order the frame header writes them; the secondary strengths use 0, 1, 2 or 4.
    /// </summary>
    private readonly record struct Filterwahl(int[] Pegel, int CdefDaempfung,
                                              int CdefY, int CdefYSekundaer,
                                              int CdefUv, int CdefUvSekundaer);
}
