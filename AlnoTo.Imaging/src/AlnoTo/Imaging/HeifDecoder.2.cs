/*
 * Reads a HEIF or AVIF container from memory and decodes its primary item into RGBA pixels where
 * it can. Parse reads the top-level boxes and the children of the meta box. From those children it
 * builds the primary item id, the item-type map, the ipco property list and the ipma association
 * map, and it passes these four structures to almost every helper. The primary item type then
 * selects one of three paths: HEVC decoding with optional alpha and depth auxiliary items, a grid
 * assembled from HEVC tiles, or AV1 decoding. The decode helpers turn most unsupported or
 * malformed data into null, which becomes a note in the result. Every Box and Extent holds
 * absolute offsets into the same span, so a helper can slice item data directly from the whole
 * buffer.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlnoTo.Imaging;

/// <summary>
/// Oeffnet eine HEIF-Bilddatei (Containerformat ISO/IEC 23008-12) und spricht das primaere Bild an.
/// </summary>
/// <remarks>
/// Der Containerteil (<c>ftyp</c>-/<c>meta</c>-Boxen, <c>pitm</c>, <c>iinf</c>, <c>iprp</c>/<c>ipma</c>,
/// <c>iloc</c>) wird innerhalb eines v1-Schnitts selbst gelesen. Die
/// Pixeldekodierung liegt in den eigenen Codecs: <see cref="HevcPictureDecoder"/> fuer
/// HEVC-Intra-Bilder, <see cref="Av1Reconstruction"/> fuer AV1-Einzelbilder; Grid-Bilder
/// (<c>grid</c>, ISO/IEC 23008-12 Absatz 6.6.2.3) werden aus
/// decodierten Einzelbildern zusammengesetzt. <c>hidd</c>-Derived-Items und scalable
/// HEVC/AV1 bleiben außerhalb der v1-Grenze.
/// </remarks>
public static partial class HeifDecoder
{
    /// <summary>Auxiliary-Typ fuer eine Deckkraftebene (ISO/IEC 23008-12).</summary>
    private const string AlphaUrn = "urn:mpeg:hevc:2015:auxid:1";

    /// <summary>Alpha-Urn der AVIF-Deckkraftebene.</summary>
    private const string AvifAlphaUrn = "urn:mpeg:mpegB:cicp:systems:auxiliary:alpha";

    /// <summary>Auxiliary-Typ fuer eine Entfernungsebene (ISO/IEC 23008-12).</summary>
    private const string DepthUrn = "urn:mpeg:hevc:2015:auxid:2";

    /// <summary>Liest die HEIF-Datei aus dem angegebenen Speicherabbild.</summary>
    /// <param name="data">Das HEIF-Speicherabbild.</param>
    /// <returns>Technischer Auszug mit dem primaeren Bild, soweit es dekodiert wurde.</returns>
    public static HeifImageInfo Parse(ReadOnlyMemory<byte> data)
    {
        // ReadBoxes throws InvalidDataException on a malformed box size, so a corrupt top level
        // aborts Parse before any item is examined.
        var span = data.Span;
        var topLevel = ReadBoxes(span, 0, span.Length);
        // List.Find returns default(Box) when nothing matches, and that Type is null; the whole
        // file uses this test to detect a missing box.
        if (topLevel.Find(b => b.Type == "ftyp").Type is null)
        {
            throw new InvalidDataException("Kein HEIF (ftyp-Box fehlt).");
        }

        int metaIndex = topLevel.FindIndex(b => b.Type == "meta");
        if (metaIndex < 0)
        {
            throw new InvalidDataException("HEIF ohne meta-Box.");
        }

        // In der meta-Box folgen nach den 4 Byte Version/Flags die Item-Boxen.
        var meta = topLevel[metaIndex];
        // The range ends at meta.End, so children never reach past the meta box. If the meta
        // content is shorter than 4 bytes the list is empty, and the missing pitm then raises the
        // exception in ReadPrimaryItemId.
        var metaChildren = ReadBoxes(span, meta.ContentStart + 4, meta.End);

        // ReadPrimaryItemId throws when pitm is missing, but ReadItemTypes returns an empty map
        // when iinf is missing; that case is turned into the explicit exception below.
        int primaryId = ReadPrimaryItemId(span, metaChildren);
        var itemTypes = ReadItemTypes(span, metaChildren);
        // Without an iprp box both structures are empty, so every later property lookup simply
        // finds nothing instead of failing.
        var (properties, associations) = ReadItemProperties(span, metaChildren);

        if (!itemTypes.TryGetValue(primaryId, out string? primaryType))
        {
            throw new InvalidDataException("HEIF: primaeres Item hat keinen Typ (iinf fehlt).");
        }

        // FindPrimarySize throws when no ispe box exists at all, so Parse needs some ispe even for
        // grid and AV1 items. Their width and height are replaced later by the decoded picture
        // size.
        var (width, height) = FindPrimarySize(span, primaryId, properties, associations);
        // Each branch below fills only the locals for its item type. The note and the result
        // record read whatever the branch left, so an unhandled type keeps null and 0 in all of
        // them.
        HevcSequenceParameterSet? sps = null;
        int bitstreamLength = 0;
        RgbaImage? picture = null;
        RgbaImage? disparity = null;
        Rgba64Image? high = null;
        Av1SequenceHeader? av1Sequence = null;
        Av1Configuration? av1Configuration = null;
        // TryDecodeAv1Frame fills this through its out parameter; it appears in the note only when
        // AV1 pixels could not be produced.
        string av1Reason = string.Empty;
        // Both HEVC item types take the same path; whether parameter sets also occur inside the
        // bitstream is not examined here.
        bool hevc = primaryType is "hvc1" or "hev1";

        if (hevc)
        {
            // A null SPS skips the pixel attempt, but the iloc length is still read so that the
            // note can report the bitstream size.
            sps = TryParseSps(span, primaryId, properties, associations);
            bitstreamLength = TryGetBitstreamLength(span, primaryId, metaChildren);
            // HEVC-Pixel aus dem eigenen HEVC-Decodierer.
            var main = sps is null ? null
                : TryDecodeHevcPicture(span, primaryId, metaChildren, properties, associations,
                    sps, width, height);
            // main is kept in its decoder form as well, because the 16-bit copy below is built
            // from it and not from the 8-bit RGBA image.
            picture = main is null ? null : main.Value.ToRgba();
            // Optionale HEVC-Zusatzebenen (ISO/IEC 23008-12): die Deckkraft wird ins Bild
            // uebernommen, die Entfernung als eigene Ebene geliefert.
            var alphaPicture = TryDecodeAuxiliaryPicture(span, primaryId, AlphaUrn,
                metaChildren, properties, associations);
            // The alpha item goes through the same HEVC decoder. ApplyAlphaAuxiliary uses it only
            // when its size equals the main picture size; otherwise the picture stays as it is.
            RgbaImage? alpha = alphaPicture is null ? null : alphaPicture.Value.ToRgba();
            if (picture is not null && alpha is not null)
            {
                // Alpha is merged only when both images exist, so a missing or undecodable alpha
                // item leaves the opaque main picture in place.
                picture = ApplyAlphaAuxiliary(picture, alpha);
            }
            // Hoechste Genauigkeit: Bilder mit mehr als 8 Bit liegen zusaetzlich mit 16 Bit
            // je Kanal vor, die Deckkraftebene ebenso.
            if (main is { BitDepth: > 8 } p)
            {
                // For 8-bit sources high stays null, and consumers then have only the RGBA
                // picture.
                high = p.ToRgba64();
                if (alphaPicture is { } ap)
                {
                    // The 16-bit merge copies the first channel of the alpha picture, whereas the
                    // 8-bit merge derives alpha from weighted luma; the two alpha values can
                    // therefore differ slightly.
                    high = ApplyAlphaAuxiliary64(high, ap.ToRgba64());
                }
            }
            // The depth item is found and decoded like the alpha item but is returned separately
            // as disparity and never merged into the picture.
            disparity = TryDecodeAuxiliary(span, primaryId, DepthUrn,
                metaChildren, properties, associations);

            // Die Entfernungsebene bleibt als eigene Ebene neben dem Bild verfuegbar.
        }
        else if (primaryType == "grid")
        {
            // TryComposeGrid returns null as soon as any tile fails, and it sets gridHigh only
            // when the grid is complete and at least one tile has more than 8 bits.
            var grid = TryComposeGrid(span, primaryId, metaChildren, properties, associations,
                out Rgba64Image? gridHigh);
            // Assigning before the null check is harmless: on every failure path TryComposeGrid
            // leaves its out value null.
            high = gridHigh;
            if (grid is not null)
            {
                picture = grid;
                // The grid descriptor decides the output size, which replaces the ispe size read
                // earlier, since the tiles may cover more than the canvas.
                width = grid.Width;
                height = grid.Height;
                // Die Deckkraftebene eines Gitters ist selbst ein Gitter (oder ein HEVC-Bild).
                var gridAlpha = TryDecodeGridAlpha(span, primaryId, metaChildren, properties, associations,
                    itemTypes, out Rgba64Image? gridAlphaHigh);
                if (gridAlpha is not null)
                {
                    // The 16-bit alpha is merged only when both 16-bit images exist; otherwise
                    // high keeps the colour without alpha.
                    picture = ApplyAlphaAuxiliary(picture, gridAlpha);
                    if (high is not null && gridAlphaHigh is not null)
                    {
                        high = ApplyAlphaAuxiliary64(high, gridAlphaHigh);
                    }
                }
            }
        }
        else if (primaryType == "av01")
        {
            // The length is read before decoding, so the note can still report it when AV1
            // decoding fails.
            bitstreamLength = TryGetBitstreamLength(span, primaryId, metaChildren);
            av1Configuration = TryParseAv1Config(span, primaryId, properties, associations);
            // Der Sequenzkopf wird zuerst aus der av1C-Konfiguration, sonst aus dem
            // Datenstrom gelesen.
            av1Sequence = TryParseAv1Sequence(span, primaryId, metaChildren, av1Configuration);
            // av1Reason receives the decoder's explanation; the note includes it when no picture
            // results.
            var av1 = TryDecodeAv1Frame(span, primaryId, metaChildren, out av1Reason);
            if (av1 is not null)
            {
                picture = Av1Reconstruction.ToRgba(av1);
                // As in the grid case, the decoded frame size overrides the ispe size.
                width = picture.Width;
                height = picture.Height;
                var av1Alpha = TryDecodeAv1Auxiliary(span, primaryId, metaChildren,
                    properties, associations);
                if (av1Alpha is not null)
                {
                    // The AV1 alpha frame is converted to RGBA first, so ApplyAlphaAuxiliary takes
                    // its alpha from the weighted luma of those RGB values.
                    picture = ApplyAlphaAuxiliary(picture, Av1Reconstruction.ToRgba(av1Alpha));
                }
                // A 16-bit image is produced only for frames deeper than 8 bits, as in the HEVC
                // path.
                if (av1.BitDepth > 8)
                {
                    high = Av1Reconstruction.ToRgba64(av1);
                    if (av1Alpha is not null)
                    {
                        high = ApplyAlphaAuxiliary64(high, Av1Reconstruction.ToRgba64(av1Alpha));
                    }
                }
            }
        }

        // For HEVC, picture can be non-null only when sps was non-null, because
        // TryDecodeHevcPicture is skipped without an SPS; this makes the sps! in the success text
        // sound.
        string note = primaryType switch
        {
            "hvc1" or "hev1" => picture is null
                ? (sps is null
                    ? "HEVC-Container geparst, SPS nicht lesbar; Pixel nicht dekodiert (v1-Grenze)."
                    : $"HEVC-Container + SPS geparst (kodiert {sps.PicWidthInLumaSamples}x" +
                        $"{sps.PicHeightInLumaSamples}, " +
                        $"Chroma {ChromaName(sps.ChromaFormatIdc)}, {sps.BitDepthLuma} bit; " +
                        $"Bitstrom {bitstreamLength} Bytes). " +
                        $"Pixel nicht dekodiert (nicht unterstuetzter Merkmalssatz; v1-Grenze).")
                : $"HEVC-Intra-Bild dekodiert ({picture.Width}x{picture.Height}, " +
                    $"Chroma {ChromaName(sps!.ChromaFormatIdc)}, {sps.BitDepthLuma} bit).",
            "grid" => picture is null
                ? "Kachelgitter nicht zusammengesetzt: mindestens eine Kachel liess sich nicht dekodieren."
                : $"Kachelgitter zusammengesetzt ({picture.Width}x{picture.Height}).",
            "av01" => picture is null
                ? (av1Sequence is null
                    ? "AVIF-Container geparst, AV1-Sequenzkopf nicht lesbar; Pixel nicht dekodiert (v1-Grenze)."
                    : $"AV1-Container + Sequenzkopf geparst (kodiert {av1Sequence.MaxFrameWidth}x" +
                        $"{av1Sequence.MaxFrameHeight}, Chroma {av1Sequence.ChromaFormatName}, " +
                        $"{av1Sequence.BitDepth} bit; Bitstrom {bitstreamLength} Bytes). " +
                        $"Pixel nicht dekodiert: {av1Reason}")
                : $"AV1-Einzelbild dekodiert ({picture.Width}x{picture.Height}, " +
                    $"Chroma {av1Sequence?.ChromaFormatName ?? "unbekannt"}, " +
                    $"{av1Sequence?.BitDepth ?? 8} bit).",
            _ => $"Item-Typ '{primaryType}' nicht dekodiert (v1-Grenze; Container geparst)."
        };
        // The boolean argument records whether decoding succeeded, so callers can test it without
        // checking the picture for null.
        return new HeifImageInfo(primaryId, width, height, primaryType, picture is not null, picture, note,
            sps, bitstreamLength, av1Sequence, av1Configuration, disparity, high);
    }

    /// <summary>Versucht einen volldekodierten HEVC-Bildabzug aus dem Item-Datenstrom.</summary>
    private static RgbaImage? TryDecodeHevcPixels(
        ReadOnlySpan<byte> span, int primaryId,
        List<Box> metaChildren, List<Box> properties,
        Dictionary<int, List<int>> associations, HevcSequenceParameterSet sps,
        int ispeWidth, int ispeHeight)
    {
        // Wraps TryDecodeHevcPicture and converts its result to 8-bit RGBA; null passes through.
        var picture = TryDecodeHevcPicture(span, primaryId, metaChildren, properties,
            associations, sps, ispeWidth, ispeHeight);
        return picture is null ? null : picture.Value.ToRgba();
    }

    /// <summary>
    /// Versucht einen HEVC-Bildabzug: SPS/PPS aus der <c>hvcC</c>-Eigenschaftsbox, die erste
    /// Bildscheibe des Items ueber die <c>iloc</c>-Box, Dekodierung durch
    /// <see cref="HevcPictureDecoder"/>.
    /// </summary>
    /// <remarks>
    /// Was der Decoder nicht unterstuetzt oder was nicht zur <c>ispe</c>-Groesse passt,
    /// liefert null.
    /// </remarks>
    private static HevcPictureDecoder.Picture? TryDecodeHevcPicture(
        ReadOnlySpan<byte> span, int primaryId,
        List<Box> metaChildren, List<Box> properties,
        Dictionary<int, List<int>> associations, HevcSequenceParameterSet sps,
        int ispeWidth, int ispeHeight)
    {
        // v1-Schnitt-Grenze: hoechstens 64 Millionen Bildpunkte.
        long total = (long)sps.PicWidthInLumaSamples * sps.PicHeightInLumaSamples;
        // Multiplying in long keeps large SPS dimensions from overflowing; for example 8000x8000
        // equals 64 000 000 and passes, while 8001x8000 or a zero dimension is rejected.
        if (total <= 0 || total > 64_000_000)
        {
            return null;
        }
        // Die kodierte Groesse muss zur ispe-Groesse passen.
        if (!KodierteGroessePasstZurIspe(sps, ispeWidth, ispeHeight))
        {
            // A coded size that breaks the block rules or does not fit the ispe size gives null
            // before any bitstream parsing.
            return null;
        }
        try
        {
            // Only the first SPS and the first PPS in hvcC are used later, so the item needs at
            // least one of each.
            var hevc = FindHvcCConfig(span, primaryId, properties, associations);
            if (hevc is null || hevc.SequenceParameterSets.Count == 0
                || hevc.PictureParameterSets.Count == 0)
            {
                return null;
            }

            // Only the first iloc box among the meta children is consulted.
            var iloc = metaChildren.Find(b => b.Type == "iloc");
            if (iloc.Type is null)
            {
                return null;
            }
            // No idat start is passed here, so an item stored with construction method 1 yields
            // null. Only the first extent of the item is returned.
            var extent = ReadPrimaryItemExtent(span, iloc, primaryId);
            // The slice below must lie inside the buffer, so a zero-length, negative or
            // overrunning extent gives null instead of an exception.
            if (extent is not { } found || found.Length <= 0 || found.Offset < 0
                || found.Offset + found.Length > span.Length)
            {
                return null;
            }

            // Only the first VCL NAL unit of the item data reaches the decoder; NAL units in front
            // of it, such as parameter sets, are skipped.
            byte[]? slice = ExtractFirstSliceNal(span.Slice(found.Offset, found.Length),
                hevc.NalLengthSize);
            if (slice is null)
            {
                return null;
            }

            // The first parameter sets from hvcC are paired with the extracted slice; the
            // decoder's own result size is compared with ispe below.
            var bild = HevcPictureDecoder.DecodePicture(
                hevc.SequenceParameterSets[0], hevc.PictureParameterSets[0], slice);
            // Die kodierte Groesse kann die ispe-Groesse uebersteigen; geliefert wird die ispe-Groesse.
            return ispeWidth > 0 && ispeHeight > 0 && (ispeWidth, ispeHeight) != (bild.Width, bild.Height)
                ? Zuschneiden(bild, ispeWidth, ispeHeight) : bild;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or ArgumentException or IndexOutOfRangeException or OverflowException
            or InvalidOperationException)
        {
            // v1-Schnitt-Grenze: nicht unterstuetzte Bitstroeme liefern kein Bild.
            return null;
        }
    }

    /// <summary>Schneidet die Ebenen eines Bildes links oben auf <paramref name="w"/> x <paramref name="h"/> zu.</summary>
    private static HevcPictureDecoder.Picture Zuschneiden(HevcPictureDecoder.Picture p, int w, int h)
    {
        // For 4:4:4 the chroma plane is as wide as luma, so it takes w. Otherwise it takes half of
        // w rounded up, capped at the existing chroma width. For example, w = 101 with 4:2:0 gives
        // min(ChromaWidth, 51).
        int cw = p.ChromaWidth == p.Width ? w : Math.Min(p.ChromaWidth, (w + 1) / 2);
        // The same rule applies vertically, so 4:2:2 (full-height chroma) keeps h, while 4:2:0
        // halves it rounded up.
        int ch = p.ChromaHeight == p.Height ? h : Math.Min(p.ChromaHeight, (h + 1) / 2);
        // The with expression keeps all other fields of the picture; Cb and Cr stay null for a
        // monochrome picture.
        return p with { Luma = Ebene(p.Luma, p.Width, w, h), Cb = p.Cb is null ? null : Ebene(p.Cb, p.ChromaWidth, cw, ch),
            Cr = p.Cr is null ? null : Ebene(p.Cr, p.ChromaWidth, cw, ch), Width = w, Height = h, ChromaWidth = cw, ChromaHeight = ch };

        // Copies the first w samples of each of the first h rows from a source with row stride
        // breite. It relies on w not exceeding breite, which holds because the crop is only ever
        // to a smaller or equal size.
        static int[] Ebene(int[] quelle, int breite, int w, int h)
        {
            var ziel = new int[w * h];
            for (int y = 0; y < h; y++)
                Array.Copy(quelle, y * breite, ziel, y * w, w);
            return ziel;
        }
    }

    /// <summary>
    /// Prueft die von ISO/IEC 23008-12 zugelassene Konstellation zwischen
    /// kodierter Groesse und Dekodierbildgroesse (ispe).
    /// </summary>
    /// <remarks>
    /// Die kodierte Groesse ist ein Vielfaches der minimalen Codierblockgroesse und hoechstens
    /// weniger als einen CTB groesser als die ispe-Groesse; ohne ispe genuegt die Blockpruefung.
    /// </remarks>
    private static bool KodierteGroessePasstZurIspe(
        HevcSequenceParameterSet sps, int ispeWidth, int ispeHeight)
    {
        // Zulaessige Codierblock- und CTB-Groessen.
        if (sps.Log2MinCbSize < 3 || sps.Log2MinCbSize > 6
            || sps.Log2CtbSize < 4 || sps.Log2CtbSize > 6
            || sps.Log2CtbSize < sps.Log2MinCbSize)
        {
            // Rejects SPS values outside the accepted ranges (minimum CB 8 to 64, CTB 16 to 64)
            // and a CTB smaller than the minimum CB.
            return false;
        }
        int minCb = 1 << sps.Log2MinCbSize;
        // The coded size must be a whole number of minimum coding blocks; with minCb = 8, a width
        // of 4032 passes and 4030 fails.
        if (sps.PicWidthInLumaSamples % minCb != 0 || sps.PicHeightInLumaSamples % minCb != 0)
        {
            return false;
        }
        if (ispeWidth <= 0 || ispeHeight <= 0)
        {
            return true; // ohne ispe: nur die Blockpruefung
        }
        int ctb = 1 << sps.Log2CtbSize;
        // The coded size may exceed the ispe size by less than one CTB. With ispe 4000x3000 and
        // CTB 64, coded 4032x3008 passes (differences 32 and 8), while coded 4064 fails because a
        // difference of 64 is not below 64.
        return sps.PicWidthInLumaSamples >= ispeWidth
            && sps.PicHeightInLumaSamples >= ispeHeight
            && sps.PicWidthInLumaSamples - ispeWidth < ctb
            && sps.PicHeightInLumaSamples - ispeHeight < ctb;
    }

    /// <summary>Groesse (ispe) eines Items; ohne ispe (0, 0).</summary>
    private static (int Width, int Height) IspeOderNull(
        ReadOnlySpan<byte> span, int itemId, List<Box> properties,
        Dictionary<int, List<int>> associations)
    {
        try
        {
            // FindPrimarySize falls back to the first ispe box of any item, so an item without its
            // own ispe may get another item's size; only the case with no ispe at all becomes (0,
            // 0).
            return FindPrimarySize(span, itemId, properties, associations);
        }
        catch (InvalidDataException)
        {
            return (0, 0); // ohne ispe
        }
    }

    /// <summary>Liest die <c>hvcC</c>-Eigenschaftsbox des Items.</summary>
    private static HevcConfiguration? FindHvcCConfig(
        ReadOnlySpan<byte> span, int primaryId, List<Box> properties,
        Dictionary<int, List<int>> associations)
    {
        // FindProperty already returns null for an empty box, so the Type test here only guards
        // the nullable access.
        var hvcC = FindProperty(primaryId, properties, associations, "hvcC");
        if (hvcC?.Type is not null)
        {
            int cs = hvcC.Value.ContentStart;
            // Parse exceptions are not caught here; TryDecodeHevcPicture, the only caller,
            // converts them to null.
            return HevcConfiguration.Parse(span.Slice(cs, hvcC.Value.End - cs));
        }
        return null;
    }

    /// <summary>Liest die <c>av1C</c>-Eigenschaftsbox des primaeren Items.</summary>
    private static Av1Configuration? TryParseAv1Config(
        ReadOnlySpan<byte> span, int primaryId, List<Box> properties,
        Dictionary<int, List<int>> associations)
    {
        // The same lookup as for hvcC: the associated box first, otherwise the first av1C in ipco.
        var av1C = FindProperty(primaryId, properties, associations, "av1C");
        if (av1C?.Type is null)
        {
            return null;
        }
        try
        {
            int cs = av1C.Value.ContentStart;
            // Only InvalidDataException becomes null; any other exception from the parser reaches
            // Parse.
            return Av1Configuration.Parse(span.Slice(cs, av1C.Value.End - cs));
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Liest den AV1-Sequenzkopf: zuerst aus der Konfiguration, sonst aus dem Datenstrom (AVIF, AOM AV1-Bilddateiformat).</summary>
    private static Av1SequenceHeader? TryParseAv1Sequence(
        ReadOnlySpan<byte> span, int primaryId, List<Box> metaChildren,
        Av1Configuration? config)
    {
        // The configOBUs in av1C are tried first, since they need no iloc lookup; if they hold no
        // readable sequence header, the item data is searched.
        if (config is not null && config.ConfigObus is { Length: > 0 } &&
            TryReadSequence(config.ConfigObus, out var fromConfig))
        {
            return fromConfig;
        }
        // The first iloc that lists the item decides. An extent outside the buffer ends the search
        // with null instead of trying another iloc box.
        foreach (var iloc in metaChildren.Where(b => b.Type == "iloc"))
        {
            var extent = ReadPrimaryItemExtent(span, iloc, primaryId);
            if (extent is { } found)
            {
                if (!LiegtImPuffer(found, span.Length))
                {
                    return null;
                }
                // The sequence header is searched across the whole item extent, not only its first
                // OBU.
                return TryReadSequence(span.Slice(found.Offset, found.Length),
                    out var fromBitstream) ? fromBitstream : null;
            }
        }
        return null;
    }

    /// <summary>Dekodiert das AV1-Einzelbild des primaeren Items; der Datenbereich kommt aus der <c>iloc</c>-Box.</summary>
    private static Av1DecodedFrame? TryDecodeAv1Frame(
        ReadOnlySpan<byte> span, int primaryId, List<Box> metaChildren,
        out string reason)
    {
        // This default explains the case where no iloc lists the item or its extent lies outside
        // the buffer; once decoding starts, Av1Reconstruction.Decode replaces it.
        reason = "die Bilddaten liessen sich nicht finden.";
        foreach (var iloc in metaChildren.Where(b => b.Type == "iloc"))
        {
            var extent = ReadPrimaryItemExtent(span, iloc, primaryId);
            if (extent is { } found)
            {
                if (!LiegtImPuffer(found, span.Length))
                {
                    return null;
                }
                // The decoder receives only the item's first extent, as bytes sliced from the file
                // buffer.
                return Av1Reconstruction.Decode(
                    span.Slice(found.Offset, found.Length), out reason);
            }
        }
        return null;
    }

    /// <summary>Liest den AV1-Sequenzkopf (<c>sequence header</c>) aus einem Datenstrom.</summary>
    private static bool TryReadSequence(ReadOnlySpan<byte> bitstream,
        out Av1SequenceHeader? header)
    {
        header = null;
        // The payload offset and length of the found OBU are relative to the given bitstream, so
        // the slice below stays within it.
        if (!Av1Obu.TryFind(bitstream, Av1ObuType.SequenceHeader, out var unit))
        {
            return false;
        }
        try
        {
            // Only InvalidDataException from the header parser is turned into false.
            header = Av1SequenceHeader.Parse(
                bitstream.Slice(unit.PayloadOffset, unit.PayloadLength));
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>Liest eine dem Item zugeordnete Eigenschaftsbox; sonst die erste des Typs.</summary>
    private static Box? FindProperty(int primaryId, List<Box> properties,
        Dictionary<int, List<int>> associations, string type)
    {
        // ipma indices are 1-based, so index 0 and any index past the ipco count are skipped. The
        // first associated box of the requested type wins, and an empty one returns null without
        // trying the fallback.
        if (associations.TryGetValue(primaryId, out var indices))
        {
            foreach (int index in indices)
            {
                if (index >= 1 && index <= properties.Count && properties[index - 1].Type == type)
                {
                    var found = properties[index - 1];
                    return found.ContentStart >= found.End ? null : found;
                }
            }
        }
        // The fallback takes the first box of the type in ipco whether or not it is associated
        // with the item, so it can belong to another item.
        foreach (var box in properties)
        {
            if (box.Type == type)
            {
                return box.ContentStart >= box.End ? null : box;
            }
        }
        return null;
    }

    /// <summary>Schneidet die erste VCL-NAL-Einheit (nal_unit_type 0..31) aus dem Item-Bitstrom.</summary>
    private static byte[]? ExtractFirstSliceNal(ReadOnlySpan<byte> bitstream, int nalLengthSize)
    {
        // The item data is a sequence of NAL units, each prefixed by a big-endian length of
        // nalLengthSize bytes; for example, size 4 with bytes 00 00 00 1A gives a 26-byte unit.
        int pos = 0;
        while (pos + nalLengthSize <= bitstream.Length)
        {
            long length = 0;
            for (int i = 0; i < nalLengthSize; i++)
            {
                length = (length << 8) | bitstream[pos + i];
            }
            pos += nalLengthSize;
            // A length below 2 cannot hold the two-byte H.265 NAL header, and a length past the
            // end means a truncated stream; both stop the whole search with null.
            if (length < 2 || pos + length > bitstream.Length)
            {
                return null;
            }
            // nal_unit_type sits in bits 1 to 6 of the first header byte. Header byte 0x26 gives
            // 19, a VCL type, so the unit is returned; 0x40 gives 32, a parameter set, so it is
            // skipped.
            if (((bitstream[pos] >> 1) & 0x3F) <= 31) // VCL-NAL-Einheit (H.265)
            {
                // ToArray copies the unit, so the decoder holds its own buffer, independent of the
                // span.
                return bitstream.Slice(pos, (int)length).ToArray();
            }
            // Non-VCL units are skipped by their length; the cast is bounded because the length
            // was checked against the buffer size above.
            pos += (int)length;
        }
        return null;
    }

    /// <summary>Erster Datenbereich des Items aus der <c>iloc</c>-Box als absolute Dateiposition; nur construction_method 0.</summary>
    private static Extent? ReadPrimaryItemExtent(ReadOnlySpan<byte> span, Box iloc, int primaryId,
        int idatStart = -1)
    {
        // iloc is a FullBox: the version byte is followed by three flag bytes, which are not used.
        int p = iloc.ContentStart;
        RequireBytes(p, 4, iloc.End);
        byte version = span[p];
        p += 4;
        RequireBytes(p, 2, iloc.End);
        // Each size is a 4-bit byte count (0, 4 or 8 in practice); index_size exists only from
        // version 1 and is otherwise treated as 0.
        int offsetSize = (span[p] >> 4) & 0xF;
        int lengthSize = span[p] & 0xF;
        int baseOffsetSize = (span[p + 1] >> 4) & 0xF;
        int indexSize = version >= 1 ? span[p + 1] & 0xF : 0;
        p += 2;
        int itemCount;
        // Version 2 widens both the item count and the item ids to 32 bits; earlier versions use
        // 16 bits.
        if (version < 2)
        {
            RequireBytes(p, 2, iloc.End);
            itemCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2)); p += 2;
        }
        else
        {
            RequireBytes(p, 4, iloc.End);
            itemCount = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4)); p += 4;
        }

        for (int i = 0; i < itemCount; i++)
        {
            int id;
            if (version < 2)
            {
                RequireBytes(p, 2, iloc.End);
                id = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2));
                p += 2;
            }
            else
            {
                RequireBytes(p, 4, iloc.End);
                id = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4));
                p += 4;
            }
            // construction_method is the low 4 bits of a 16-bit field present from version 1; in
            // version 0 every item is addressed by file offset, so it stays 0.
            int constructionMethod = 0;
            if (version >= 1)
            {
                RequireBytes(p, 2, iloc.End);
                constructionMethod = span[p + 1] & 0xF;
                p += 2;
            }
            RequireBytes(p, 2, iloc.End);
            p += 2; // data_reference_index
            // A base_offset_size of 0 reads no bytes and yields 0, so extent offsets are then
            // absolute.
            long baseOffset = ReadSizedValue(span, ref p, baseOffsetSize, iloc.End);
            RequireBytes(p, 2, iloc.End);
            ushort extentCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2));
            p += 2;
            long firstOffset = 0;
            long firstLength = 0;
            // Every extent must be read, even though only the first is kept, so that p lands on
            // the next item entry.
            for (int e = 0; e < extentCount; e++)
            {
                // extent_index is skipped without its own check; the RequireBytes inside
                // ReadSizedValue reports any overrun.
                p += indexSize; // extent_index
                long extentOffset = ReadSizedValue(span, ref p, offsetSize, iloc.End);
                long extentLength = ReadSizedValue(span, ref p, lengthSize, iloc.End);
                if (e == 0)
                {
                    // The item position is the base offset plus the extent offset; base 1000 and
                    // extent offset 24 give 1024.
                    firstOffset = baseOffset + extentOffset;
                    firstLength = extentLength;
                }
            }
            if (id == primaryId)
            {
                // Construction method 1 addresses the item data box (idat), when the caller
                // passes its content start; other methods do not address the file directly, so
                // they yield null. The range checks make the casts to int below lossless.
                if (constructionMethod == 1 && idatStart >= 0)
                {
                    // With method 1 the offset is relative to the idat content, so idatStart 500
                    // and offset 0 give file position 500; the method is then treated as a file
                    // offset.
                    firstOffset += idatStart;
                    constructionMethod = 0;
                }
                if (constructionMethod != 0 || firstOffset < 0 ||
                    firstOffset > int.MaxValue || firstLength > int.MaxValue)
                {
                    return null; // v1-Schnitt-Grenze
                }
                // Only the int range is checked here; callers still check the extent against the
                // buffer length before slicing.
                return new Extent((int)firstOffset, (int)firstLength);
            }
        }
        // An item that iloc does not list yields null, just like an unsupported construction
        // method.
        return null;
    }

    /// <summary>Benennung von chroma_format_idc (H.265).</summary>
    private static string ChromaName(int chromaFormatIdc) => chromaFormatIdc switch
    {
        0 => "monochrom",
        1 => "4:2:0",
        2 => "4:2:2",
        3 => "4:4:4",
        _ => "?"
    };

    /// <summary>Versucht die Sequenz-SPS aus der <c>hvcC</c>-Eigenschaftsbox des Items zu lesen; die zugeordnete Box (ipma), sonst die erste <c>hvcC</c>.</summary>
    private static HevcSequenceParameterSet? TryParseSps(ReadOnlySpan<byte> span, int primaryId,
        IReadOnlyList<Box> properties, IReadOnlyDictionary<int, List<int>> associations)
    {
        // Die ipma-Indizes sind 1-basiert und beziehen sich auf die Eigenschaften in ipco.
        Box hvcC = default;
        // This mirrors FindProperty, but the empty-box test comes only after both lookups, at the
        // end.
        if (associations.TryGetValue(primaryId, out var indices))
        {
            foreach (int index in indices)
            {
                if (index >= 1 && index <= properties.Count && properties[index - 1].Type == "hvcC")
                {
                    hvcC = properties[index - 1];
                    break;
                }
            }
        }
        // Without an associated hvcC, the first hvcC in ipco is used, even if it belongs to
        // another item.
        if (hvcC.Type is null)
        {
            foreach (var box in properties)
            {
                if (box.Type == "hvcC")
                {
                    hvcC = box;
                    break;
                }
            }
        }
        if (hvcC.Type is null || hvcC.ContentStart >= hvcC.End)
        {
            return null;
        }
        try
        {
            int start = hvcC.ContentStart;
            // Only the first SPS is parsed; an empty SPS list gives null, and InvalidDataException
            // from either parser is turned into null below.
            var config = HevcConfiguration.Parse(span.Slice(start, hvcC.End - start));
            return config.SequenceParameterSets.Count == 0
                ? null
                : HevcSequenceParameterSet.Parse(config.SequenceParameterSets[0]);
        }
        catch (InvalidDataException)
        {
            return null; // v1-Schnitt-Grenze: SPS-Satz nicht vollstaendig lesbar
        }
    }

    /// <summary>Summe der Datenbereichslaengen des Items laut <c>iloc</c>; 0 bei Unregelmaessigkeiten (v1-Schnitt-Grenze).</summary>
    private static int TryGetBitstreamLength(ReadOnlySpan<byte> span, int primaryId, List<Box> metaChildren)
    {
        // The length is read from the first iloc only, and all extents of the item are summed.
        var ilocBox = metaChildren.Find(b => b.Type == "iloc");
        if (ilocBox.Type is null)
        {
            return 0;
        }
        try
        {
            // An item that iloc does not list reports 0, the same as a malformed iloc.
            return ReadItemLocations(span, ilocBox).TryGetValue(primaryId, out int length) ? length : 0;
        }
        catch (InvalidDataException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Setzt ein Grid-Bild (<c>grid</c>-Item, ISO/IEC 23008-12 6.6.2.3) aus den decodierten
    /// Kacheln zusammen; die Kacheln sind die <c>dimg</c>-Ziele in gleicher Folge.
    /// </summary>
    private static RgbaImage? TryComposeGrid(ReadOnlySpan<byte> span, int gridId,
        List<Box> metaChildren, List<Box> properties,
        Dictionary<int, List<int>> associations, out Rgba64Image? high)
    {
        // The out value stays null unless the grid is complete and at least one tile carried more
        // than 8 bits.
        high = null;
        try
        {
            var iloc = metaChildren.Find(b => b.Type == "iloc");
            if (iloc.Type is null)
            {
                return null;
            }
            // Gitterbeschreibung: Version, Flags, Zeilen-/Spaltenzahl minus 1 (je 8 Bit),
            // Breite/Hoehe mit 16 oder 32 Bit (Flags Bit 0).
            // The grid descriptor usually lies in idat (construction method 1).
            var idat = metaChildren.Find(b => b.Type == "idat");
            // The descriptor normally lies in idat, so the idat content start is passed to let
            // construction method 1 resolve to a file position.
            var grid = ReadGridDescriptor(span, iloc, gridId, idat.Type is null ? -1 : idat.ContentStart);
            if (grid is not { } g)
            {
                return null;
            }
            // The dimg targets are taken in reference order and placed row by row, left to right.
            var tiles = ReadDerivedFrom(span, metaChildren, gridId);
            // The tile count must equal rows times columns exactly; 2 rows by 3 columns needs
            // exactly 6 dimg targets.
            if (tiles.Count != g.Rows * g.Columns || tiles.Count == 0)
            {
                return null;
            }
            // Uses the same 64-million-pixel limit as single HEVC pictures; it also keeps width
            // times height times 4 below int overflow for the canvas allocation.
            if ((long)g.Width * g.Height > 64_000_000)
            {
                return null;
            }

            var canvas = new byte[g.Width * g.Height * 4];
            ushort[]? canvasHigh = null;
            int tw = 0;
            int th = 0;
            for (int i = 0; i < tiles.Count; i++)
            {
                // Each tile is decoded independently with its own hvcC, SPS and ispe; any failing
                // tile discards the whole grid.
                var tileSps = TryParseSps(span, tiles[i], properties, associations);
                if (tileSps is null)
                {
                    return null;
                }
                var (ispeW, ispeH) = IspeOderNull(span, tiles[i], properties, associations);
                var tile = TryDecodeHevcPicture(span, tiles[i], metaChildren, properties,
                    associations, tileSps, ispeW, ispeH);
                if (tile is null)
                {
                    return null;
                }
                var tileImage = tile.Value.ToRgba();
                var tileHigh = tile.Value.BitDepth > 8 ? tile.Value.ToRgba64() : null;
                // The 16-bit canvas is created on the first tile deeper than 8 bits; tiles without
                // 16-bit data write nothing into it, so their area stays zero there.
                if (tileHigh is not null && canvasHigh is null)
                {
                    canvasHigh = new ushort[g.Width * g.Height * 4];
                }
                // The first tile sets the tile size, and every later tile must match it.
                if (i == 0)
                {
                    tw = tileImage.Width;
                    th = tileImage.Height;
                }
                else if (tileImage.Width != tw || tileImage.Height != th)
                {
                    return null; // abweichende Kachelgroesse ist v1-Schnitt-Grenze
                }
                // The tile position follows from its index; with 3 columns and 512x512 tiles, tile
                // 4 lands in column 1 and row 1, at (512, 512).
                int x0 = (i % g.Columns) * tw;
                int y0 = (i / g.Columns) * th;
                var tBytes = tileImage.ToRgbaBytes();
                for (int y = 0; y < tileImage.Height; y++)
                {
                    int oy = y0 + y;
                    // Tiles may reach past the right or bottom edge of the canvas, and the excess
                    // is dropped; 3 columns of 512 on a 1500-wide canvas lose the last 36 columns.
                    if (oy < 0 || oy >= g.Height)
                    {
                        continue;
                    }
                    for (int x = 0; x < tileImage.Width; x++)
                    {
                        int ox = x0 + x;
                        if (ox < 0 || ox >= g.Width)
                        {
                            continue;
                        }
                        // Both buffers hold 4 interleaved RGBA values per pixel: so indexes the
                        // tile and doffset the canvas.
                        int so = (y * tileImage.Width + x) * 4;
                        int doffset = (oy * g.Width + ox) * 4;
                        canvas[doffset] = tBytes[so];
                        canvas[doffset + 1] = tBytes[so + 1];
                        canvas[doffset + 2] = tBytes[so + 2];
                        canvas[doffset + 3] = tBytes[so + 3];
                        if (tileHigh is not null)
                        {
                            for (int k = 0; k < 4; k++)
                            {
                                // The 16-bit tile samples use the same 4-values-per-pixel layout,
                                // so the same offsets apply.
                                canvasHigh![doffset + k] = tileHigh.Samples[so + k];
                            }
                        }
                    }
                }
            }
            // The 16-bit canvas is returned only when at least one tile provided it.
            high = canvasHigh is null ? null : new Rgba64Image(g.Width, g.Height, canvasHigh);
            return new RgbaImage(g.Width, g.Height, canvas);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uebernimmt die Deckkraftebene mit 16 Bit je Kanal in den Alphakanal; bei abweichender
    /// Groesse bleibt das Bild unveraendert.
    /// </summary>
    private static Rgba64Image ApplyAlphaAuxiliary64(Rgba64Image image, Rgba64Image alpha)
    {
        if (alpha.Width != image.Width || alpha.Height != image.Height)
        {
            return image;
        }
        // The samples are copied so that the input image stays unchanged; red, green and blue are
        // kept.
        var bytes = image.Samples.ToArray();
        var alphaBytes = alpha.Samples;
        // Only the alpha slot of each pixel is written, in a single pass over width times height
        // pixels.
        for (int p = 0; p < image.Width * image.Height; p++)
        {
            bytes[p * 4 + 3] = alphaBytes[p * 4]; // erster Kanal der Zusatzebene als Deckkraft
        }
        return new Rgba64Image(image.Width, image.Height, bytes);
    }

    /// <summary>
    /// Sucht die dem Bild-Item zugeordnete HEVC-Zusatzebene mit dem passenden
    /// <c>auxC</c>-Urn und dekodiert sie als volles Einzelbild.
    /// </summary>
    /// <remarks>
    /// Die Zuordnung erfolgt ueber die Item-Referenzbox (<c>iref 'auxl'</c>)
    /// vom Zusatzebenen-Item auf das Bild-Item. Was nicht dekodiert wird,
    /// liefert null (v1-Schnitt-Grenze).
    /// </remarks>
    private static RgbaImage? TryDecodeAuxiliary(ReadOnlySpan<byte> span, int imageId, string urn,
        List<Box> metaChildren, List<Box> properties, Dictionary<int, List<int>> associations)
    {
        // Converts the auxiliary picture to 8-bit RGBA; a missing or undecodable item gives null.
        var picture = TryDecodeAuxiliaryPicture(span, imageId, urn, metaChildren,
            properties, associations);
        return picture is null ? null : picture.Value.ToRgba();
    }

    /// <summary>Bildabzug einer zugeordneten Zusatzebene (ISO/IEC 23008-12).</summary>
    private static HevcPictureDecoder.Picture? TryDecodeAuxiliaryPicture(
        ReadOnlySpan<byte> span, int imageId, string urn, List<Box> metaChildren,
        List<Box> properties, Dictionary<int, List<int>> associations)
    {
        try
        {
            // auxl references point from the auxiliary item to the image, so the items wanted are
            // those whose reference list contains imageId.
            foreach (int auxId in ReadReferencesTo(span, metaChildren, "auxl", imageId))
            {
                // The URN must match exactly; an item without an associated auxC yields null and
                // is skipped.
                if (ReadAuxiliaryUrn(span, auxId, properties, associations) != urn)
                {
                    continue;
                }
                var auxSps = TryParseSps(span, auxId, properties, associations);
                if (auxSps is null)
                {
                    // The first matching item decides: an unreadable SPS ends the search with null
                    // instead of trying another matching item.
                    return null;
                }
                // The auxiliary item's own ispe is used, or no size check beyond the block rules
                // when (0, 0) comes back.
                var (w, h) = IspeOderNull(span, auxId, properties, associations);
                return TryDecodeHevcPicture(span, auxId, metaChildren,
                    properties, associations, auxSps, w, h);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Deckkraftebene eines Gitterbildes: das erste <c>auxl</c>-Item mit Alpha-Urn, als Gitter
    /// zusammengesetzt oder als HEVC-Bild dekodiert; sonst null.
    /// </summary>
    private static RgbaImage? TryDecodeGridAlpha(ReadOnlySpan<byte> span, int gridId,
        List<Box> metaChildren, List<Box> properties, Dictionary<int, List<int>> associations,
        Dictionary<int, string> itemTypes, out Rgba64Image? high)
    {
        high = null;
        try
        {
            // The alpha of a grid can itself be a grid or a single HEVC image; the first auxl item
            // with the alpha URN decides.
            foreach (int auxId in ReadReferencesTo(span, metaChildren, "auxl", gridId))
            {
                if (ReadAuxiliaryUrn(span, auxId, properties, associations) != AlphaUrn)
                {
                    continue;
                }
                // A grid-type alpha item is assembled recursively from its own dimg tiles and
                // descriptor.
                if (itemTypes.TryGetValue(auxId, out string? type) && type == "grid")
                {
                    return TryComposeGrid(span, auxId, metaChildren, properties, associations, out high);
                }
                // Otherwise the HEVC auxiliary lookup runs again for the grid item, taking its
                // first alpha-URN item.
                var picture = TryDecodeAuxiliaryPicture(span, gridId, AlphaUrn, metaChildren, properties, associations);
                // 16-bit alpha is produced only for pictures deeper than 8 bits.
                high = picture is { BitDepth: > 8 } p ? p.ToRgba64() : null;
                return picture?.ToRgba();
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Deckkraftebene eines AVIF-Bildes: das erste <c>auxl</c>-Item mit Alpha-Urn (AVIF- oder
    /// HEVC-Schreibweise), als AV1-Einzelbild dekodiert; sonst null.
    /// </summary>
    private static Av1DecodedFrame? TryDecodeAv1Auxiliary(
        ReadOnlySpan<byte> span, int imageId, List<Box> metaChildren,
        List<Box> properties, Dictionary<int, List<int>> associations)
    {
        try
        {
            foreach (int auxId in ReadReferencesTo(span, metaChildren, "auxl", imageId))
            {
                string? urn = ReadAuxiliaryUrn(span, auxId, properties, associations);
                // Both the AVIF and the HEVC spellings of the alpha URN are accepted.
                if (urn != AvifAlphaUrn && urn != AlphaUrn)
                {
                    continue;
                }
                // The first matching item decides; the decoder's failure reason is discarded here.
                return TryDecodeAv1Frame(span, auxId, metaChildren, out _);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Uebernimmt die Luma der Deckkraftebene je Bildpunkt in den Alphakanal des Bildes;
    /// bei abweichender Groesse bleibt das Bild unveraendert.
    /// </summary>
    private static RgbaImage ApplyAlphaAuxiliary(RgbaImage image, RgbaImage alpha)
    {
        // A size mismatch returns the input unchanged, so callers need no check of their own.
        if (alpha.Width != image.Width || alpha.Height != image.Height)
        {
            return image;
        }
        // Cloning keeps the input image's bytes unchanged.
        var bytes = (byte[])image.ToRgbaBytes().Clone();
        var alphaBytes = alpha.ToRgbaBytes();
        for (int p = 0; p < image.Width * image.Height; p++)
        {
            // Alpha is the weighted luma of the auxiliary RGB with weights 299, 587 and 114 per
            // thousand, truncated. Gray (200, 200, 200) gives 200, and pure red 255 gives 76.
            int luma = (alphaBytes[p * 4] * 299 + alphaBytes[p * 4 + 1] * 587
                + alphaBytes[p * 4 + 2] * 114) / 1000;
            bytes[p * 4 + 3] = (byte)System.Math.Clamp(luma, 0, 255);
        }
        return new RgbaImage(image.Width, image.Height, bytes);
    }

    /// <summary>Liest das <c>auxType</c>-Urn aus der <c>auxC</c>-Eigenschaftsbox des Items.</summary>
    private static string? ReadAuxiliaryUrn(ReadOnlySpan<byte> span, int itemId,
        List<Box> properties, Dictionary<int, List<int>> associations)
    {
        // Only properties associated with the item are searched; unlike FindProperty there is no
        // fallback to unassociated boxes.
        if (!associations.TryGetValue(itemId, out var indices))
        {
            return null;
        }
        foreach (int index in indices)
        {
            if (index < 1 || index > properties.Count)
            {
                continue;
            }
            var box = properties[index - 1];
            if (box.Type != "auxC")
            {
                continue;
            }
            // auxC is a FullBox, and its aux_type is a NUL-terminated ASCII string right after the
            // version and flags.
            int cs = box.ContentStart + 4; // Version/Flags
            int c = cs;
            // The scan stops at the first NUL or at the box end, so a missing terminator takes the
            // rest of the box.
            while (c < box.End && span[c] != 0)
            {
                c++;
            }
            // An empty string gives null; the first associated auxC decides even if another one
            // follows.
            return c > cs ? Encoding.ASCII.GetString(span.Slice(cs, c - cs)) : null;
        }
        return null;
    }

    /// <summary>Quell-Items einer <c>iref</c>-Referenzart, die auf das angegebene Item verweisen (Kennungsbreite nach iref-Version).</summary>
    private static List<int> ReadReferencesTo(ReadOnlySpan<byte> span, List<Box> metaChildren,
        string type, int toId)
    {
        var result = new List<int>();
        var iref = metaChildren.Find(b => b.Type == "iref");
        if (iref.Type is null)
        {
            return result;
        }
        int p = iref.ContentStart;
        if (p + 4 > iref.End)
        {
            return result;
        }
        // iref version 0 uses 16-bit item ids; any other version uses 32-bit ids.
        int idSize = span[p] == 0 ? 2 : 4;
        p += 4;
        // Each child is a reference box: from_item_ID, a 16-bit reference count, then that many
        // to_item_IDs.
        foreach (var reference in ReadBoxes(span, p, iref.End))
        {
            if (reference.Type != type)
            {
                continue;
            }
            int c = reference.ContentStart;
            // A child too short for its id and count is skipped, not treated as an error.
            if (c + idSize + 2 > reference.End)
            {
                continue;
            }
            int fromId = ReadId(span, c, idSize);
            c += idSize;
            ushort count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(c, 2));
            c += 2;
            // The loop stops at the stated count or at the box end, whichever comes first, so
            // truncated lists are read only partly.
            for (int i = 0; i < count && c + idSize <= reference.End; i++, c += idSize)
            {
                if (ReadId(span, c, idSize) == toId)
                {
                    // An item is added once for every matching target, so an item listing the same
                    // target twice appears twice.
                    result.Add(fromId);
                }
            }
        }
        return result;
    }

    /// <summary>Item-Kennung mit 16 oder 32 Bit (iref-Version 0/1).</summary>
    private static int ReadId(ReadOnlySpan<byte> span, int at, int width) =>
        width == 2
            ? BinaryPrimitives.ReadUInt16BigEndian(span.Slice(at, 2))
            : (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(at, 4));

    /// <summary>Zeilen-, Spalten- und Bildgroessenangaben einer <c>grid</c>-Beschreibung (ISO/IEC 23008-12, 6.6.2.3).</summary>
    private readonly record struct GridDescriptor(int Rows, int Columns, int Width, int Height);

    /// <summary>
    /// Reads the grid descriptor from the grid item's own data, either in the file or in idat, and
    /// returns rows, columns and output size, or null when the data is short or missing.
    /// </summary>
    private static GridDescriptor? ReadGridDescriptor(ReadOnlySpan<byte> span, Box iloc, int gridId,
        int idatStart)
    {
        var extent = ReadPrimaryItemExtent(span, iloc, gridId, idatStart);
        // The 16-bit form needs 8 bytes: version, flags, rows minus one, columns minus one, and
        // two 16-bit sizes.
        if (extent is not { Length: >= 8 } found || !LiegtImPuffer(found, span.Length))
        {
            return null;
        }
        var desc = span.Slice(found.Offset, found.Length);
        // Flags Bit 0 waehlt 16- oder 32-Bit-Felder fuer Breite und Hoehe (ISO/IEC 23008-12, 6.6.2.3).
        byte flags = desc[1];
        // Rows and columns are stored minus one, so 0 means 1 and the largest grid is 256 by 256
        // tiles.
        int rows = desc[2] + 1;
        int columns = desc[3] + 1;
        int width;
        int height;
        if ((flags & 1) != 0) // 32-Bit-Felder fuer Breite und Hoehe
        {
            // The 32-bit form needs 12 bytes: the same 4-byte head followed by two 32-bit sizes.
            if (desc.Length < 12)
            {
                return null;
            }
            // Values of 2^31 or more become negative through the cast and are rejected by the
            // positive-size test below.
            width = (int)BinaryPrimitives.ReadUInt32BigEndian(desc.Slice(4, 4));
            height = (int)BinaryPrimitives.ReadUInt32BigEndian(desc.Slice(8, 4));
        }
        else
        {
            width = BinaryPrimitives.ReadUInt16BigEndian(desc.Slice(4, 2));
            height = BinaryPrimitives.ReadUInt16BigEndian(desc.Slice(6, 2));
        }
        // A zero or negative size gives null, so TryComposeGrid never allocates an empty canvas.
        return width > 0 && height > 0 ? new GridDescriptor(rows, columns, width, height) : null;
    }

    /// <summary>Die Ziel-Items der <c>dimg</c>-Referenzen des Grid-Items (ISO/IEC 23008-12, 6.6.2.3).</summary>
    private static List<int> ReadDerivedFrom(ReadOnlySpan<byte> span, List<Box> metaChildren, int fromId)
    {
        var result = new List<int>();
        var iref = metaChildren.Find(b => b.Type == "iref");
        if (iref.Type is null)
        {
            return result;
        }
        int p = iref.ContentStart;
        if (p + 4 > iref.End)
        {
            return result;
        }
        // Same id width rule as in ReadReferencesTo: version 0 means 16-bit ids.
        int idSize = span[p] == 0 ? 2 : 4;
        p += 4;
        foreach (var reference in ReadBoxes(span, p, iref.End))
        {
            if (reference.Type != "dimg")
            {
                continue;
            }
            int c = reference.ContentStart;
            if (c + idSize + 2 > reference.End)
            {
                continue;
            }
            int fromItem = ReadId(span, c, idSize);
            // The id and count are skipped together; the count is read back two bytes behind c
            // below.
            c += idSize + 2; // Kennung und 16-Bit-Referenzzahl
            // Only dimg boxes whose source is the grid item are used; other dimg boxes are
            // skipped.
            if (fromItem != fromId)
            {
                continue;
            }
            ushort count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(c - 2, 2));
            for (int i = 0; i < count && c + idSize <= reference.End; i++, c += idSize)
            {
                // Targets are appended in stored order, and a second dimg box for the same grid
                // appends to the same list.
                result.Add(ReadId(span, c, idSize));
            }
        }
        return result;
    }

    /// <summary>Liest aufeinanderfolgende Boxen des angegebenen Bereichs.</summary>
    private static List<Box> ReadBoxes(ReadOnlySpan<byte> span, int start, int end)
    {
        var boxes = new List<Box>();
        int p = start;
        // The guard allows at most about 100 000 boxes per range, which bounds the work on
        // degenerate input.
        int guard = 0;
        while (p + 8 <= end)
        {
            if (guard++ > 100_000)
            {
                throw new InvalidDataException("HEIF: zu viele Boxen.");
            }
            // The 32-bit size includes the header; the value 1 means a 64-bit largesize follows
            // the type, and 0 means the box runs to the end of the range.
            long size = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4));
            string type = Encoding.ASCII.GetString(span.Slice(p + 4, 4));
            int content = p + 8;
            if (size == 1)
            {
                if (p + 16 > end)
                {
                    throw new InvalidDataException("HEIF-Box (64-Bit-Groesse) abgeschnitten.");
                }
                // Casting ulong to long turns huge values negative, which the size test below
                // rejects.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(span.Slice(p + 8, 8));
                content = p + 16;
            }
            else if (size == 0)
            {
                size = end - p;
            }
            // A size must cover at least its header and stay inside the range; size 4, or a box
            // running past end, raises an exception.
            if (size < 8 || p + size > end || content > p + size)
            {
                throw new InvalidDataException($"HEIF-Box '{type}' hat eine ungueltige Groesse.");
            }
            // The cast is lossless because p + size was just checked against end, which is an int.
            boxes.Add(new Box(type, content, p + (int)size));
            p += (int)size;
        }
        return boxes;
    }

    /// <summary>Liest die <c>pitm</c>-Box (durch Version 0 oder 1 abhaengige Feldgroesse).</summary>
    private static int ReadPrimaryItemId(ReadOnlySpan<byte> span, List<Box> metaChildren)
    {
        var pitm = metaChildren.Find(b => b.Type == "pitm");
        if (pitm.Type is null)
        {
            throw new InvalidDataException("HEIF ohne pitm-Box (kein primaeres Item benannt).");
        }
        int p = pitm.ContentStart;
        if (p + 4 > pitm.End)
        {
            throw new InvalidDataException("HEIF pitm-Box abgeschnitten.");
        }
        // pitm version 0 stores a 16-bit item id; any other version stores 32 bits.
        byte version = span[p];
        p += 4;
        if (version == 0)
        {
            RequireBytes(p, 2, pitm.End);
            return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2));
        }
        RequireBytes(p, 4, pitm.End);
        return (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4));
    }

    /// <summary>Liest den Item-Typ jedes Items aus iinf/infe (infe ab Version 2).</summary>
    private static Dictionary<int, string> ReadItemTypes(ReadOnlySpan<byte> span, List<Box> metaChildren)
    {
        var map = new Dictionary<int, string>();
        var iinf = metaChildren.Find(b => b.Type == "iinf");
        if (iinf.Type is null)
        {
            return map;
        }
        int p = iinf.ContentStart;
        RequireBytes(p, 4, iinf.End);
        byte version = span[p];
        p += 4;
        // The entry count is skipped; the infe entries are instead found by reading boxes up to
        // the end of iinf.
        if (version == 0)
        {
            RequireBytes(p, 2, iinf.End);
            p += 2; // Item-Zähler
        }
        else
        {
            RequireBytes(p, 4, iinf.End);
            p += 4;
        }
        foreach (var entry in ReadBoxes(span, p, iinf.End))
        {
            if (entry.Type != "infe")
            {
                continue;
            }
            int q = entry.ContentStart;
            RequireBytes(q, 4, entry.End);
            byte entryVersion = span[q];
            q += 4;
            // infe versions 0 and 1 have no item_type field and are skipped, so such items get no
            // type.
            if (entryVersion >= 2)
            {
                int id;
                if (entryVersion == 2)
                {
                    RequireBytes(q, 2, entry.End);
                    id = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(q, 2));
                    q += 2;
                }
                else
                {
                    RequireBytes(q, 4, entry.End);
                    id = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(q, 4));
                    q += 4;
                }
                // protection_index is skipped; the RequireBytes below also covers these two bytes.
                q += 2; // protection_index
                RequireBytes(q, 4, entry.End);
                string itemType = Encoding.ASCII.GetString(span.Slice(q, 4));
                // A repeated item id keeps the type of its last entry.
                map[id] = itemType;
            }
        }
        return map;
    }

    /// <summary>Liest aus der iprp-Box die Eigenschaften (ipco) und die Zuordnungstabelle (ipma).</summary>
    private static (List<Box> properties, Dictionary<int, List<int>> associations)
        ReadItemProperties(ReadOnlySpan<byte> span, List<Box> metaChildren)
    {
        var iprp = metaChildren.Find(b => b.Type == "iprp");
        if (iprp.Type is null)
        {
            return (new List<Box>(), new Dictionary<int, List<int>>());
        }
        // iprp is a plain box, not a FullBox, so its children start right at the content.
        var inner = ReadBoxes(span, iprp.ContentStart, iprp.End);
        var ipco = inner.Find(b => b.Type == "ipco");
        var ipma = inner.Find(b => b.Type == "ipma");
        // The order of boxes in ipco defines the 1-based indices that ipma refers to.
        var properties = ipco.Type is null ? new List<Box>() : ReadBoxes(span, ipco.ContentStart, ipco.End);
        var associations = ipma.Type is null ? new Dictionary<int, List<int>>() : ReadAssociations(span, ipma);
        return (properties, associations);
    }

    /// <summary>Liest die Item-Eigenschaften-Zuordnung (ipma, Version 0/1, Flags bei Bedarf).</summary>
    private static Dictionary<int, List<int>> ReadAssociations(ReadOnlySpan<byte> span, Box ipma)
    {
        var map = new Dictionary<int, List<int>>();
        int p = ipma.ContentStart;
        RequireBytes(p, 4, ipma.End);
        byte version = span[p];
        // The three flag bytes form a 24-bit value; only bit 0 is used.
        int flags = (span[p + 1] << 16) | (span[p + 2] << 8) | span[p + 3];
        p += 4;
        RequireBytes(p, 4, ipma.End);
        int entryCount = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4));
        p += 4;
        // Flag bit 0 selects 16-bit association entries with a 15-bit index; otherwise entries are
        // 8-bit with a 7-bit index. The top bit is the essential flag and is masked off.
        bool wide = (flags & 1) != 0;
        for (int e = 0; e < entryCount; e++)
        {
            int itemId;
            if (version < 1)
            {
                RequireBytes(p, 2, ipma.End);
                itemId = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2));
                p += 2;
            }
            else
            {
                RequireBytes(p, 4, ipma.End);
                itemId = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4));
                p += 4;
            }
            RequireBytes(p, 1, ipma.End);
            byte assocCount = span[p];
            p++;
            var indices = new List<int>(assocCount);
            for (int a = 0; a < assocCount; a++)
            {
                int index;
                if (wide)
                {
                    RequireBytes(p, 2, ipma.End);
                    // The entry 0x8003, for example, is an essential association with property
                    // index 3.
                    index = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2)) & 0x7FFF;
                    p += 2;
                }
                else
                {
                    RequireBytes(p, 1, ipma.End);
                    index = span[p] & 0x7F;
                    p++;
                }
                indices.Add(index);
            }
            // A repeated item id replaces its earlier association list.
            map[itemId] = indices;
        }
        return map;
    }

    /// <summary>Bestimmt die <c>ispe</c>-Eigenschaftsbox des Items; ohne Zuordnung gilt die erste ispe-Box.</summary>
    private static (int Width, int Height) FindPrimarySize(ReadOnlySpan<byte> span, int primaryId,
        List<Box> properties, Dictionary<int, List<int>> associations)
    {
        // Only the first associated ispe is read; associated entries of other types are passed
        // over.
        if (associations.TryGetValue(primaryId, out var indices))
        {
            foreach (int index in indices)
            {
                if (index >= 1 && index <= properties.Count)
                {
                    var box = properties[index - 1];
                    if (box.Type == "ispe")
                    {
                        return ReadIspe(span, box);
                    }
                }
            }
        }
        // Fallback: erste ispe-Eigenschaftsbox (ausreichend fuer den Einzel-Item-Fall).
        foreach (var box in properties)
        {
            if (box.Type == "ispe")
            {
                return ReadIspe(span, box);
            }
        }
        // Parse depends on this exception; IspeOderNull turns it into (0, 0) for auxiliary and
        // tile items.
        throw new InvalidDataException("HEIF: keine ispe-Eigenschaft fuer das primaere Item.");
    }

    /// <summary>Liest Breite und Hoehe (je 32 Bit) einer ispe-Box nach Version/Flags.</summary>
    private static (int Width, int Height) ReadIspe(ReadOnlySpan<byte> span, Box ispe)
    {
        // ispe is a FullBox: after version and flags come the 32-bit width and height.
        int p = ispe.ContentStart + 4; // Version/Flags
        RequireBytes(p, 8, ispe.End);
        uint width = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4));
        int height = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p + 4, 4));
        return ((int)width, height);
    }

    /// <summary>Liest die iloc-Box und liefert je Item die Summe seiner Datenbereichslaengen.</summary>
    private static Dictionary<int, int> ReadItemLocations(ReadOnlySpan<byte> span, Box iloc)
    {
        var map = new Dictionary<int, int>();
        int p = iloc.ContentStart;
        RequireBytes(p, 4, iloc.End);
        byte version = span[p];
        p += 4;
        RequireBytes(p, 2, iloc.End);
        int offsetSize = (span[p] >> 4) & 0xF;
        int lengthSize = span[p] & 0xF;
        int baseOffsetSize = (span[p + 1] >> 4) & 0xF;
        int indexSize = version >= 1 ? span[p + 1] & 0xF : 0;
        p += 2;
        int itemCount;
        if (version < 2)
        {
            RequireBytes(p, 2, iloc.End);
            itemCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2));
            p += 2;
        }
        else
        {
            RequireBytes(p, 4, iloc.End);
            itemCount = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4));
            p += 4;
        }
        for (int i = 0; i < itemCount; i++)
        {
            int id;
            if (version < 2)
            {
                RequireBytes(p, 2, iloc.End);
                id = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2));
                p += 2;
            }
            else
            {
                RequireBytes(p, 4, iloc.End);
                id = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p, 4));
                p += 4;
            }
            if (version >= 1)
            {
                RequireBytes(p, 2, iloc.End);
                p += 2; // construction_method
            }
            RequireBytes(p, 2, iloc.End);
            p += 2; // data_reference_index
            // base_offset is skipped without its own check; the next RequireBytes catches an
            // overrun.
            p += baseOffsetSize; // base_offset: fuer die Summe nicht noetig
            RequireBytes(p, 2, iloc.End);
            ushort extentCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p, 2));
            p += 2;
            int total = 0;
            for (int e = 0; e < extentCount; e++)
            {
                p += indexSize; // extent_index
                p += offsetSize; // extent_offset
                // Each extent length is cast to int and added to the item's total.
                int extentLength = (int)ReadSizedValue(span, ref p, lengthSize, iloc.End);
                total += extentLength;
            }
            // A repeated item id replaces its earlier total.
            map[id] = total;
        }
        return map;
    }

    /// <summary>Liest einen Big-Endian-Wert aus <paramref name="size"/> Bytes und rueckt die Position vor.</summary>
    private static long ReadSizedValue(ReadOnlySpan<byte> span, ref int p, int size, int end)
    {
        // A size of 0 reads nothing and returns 0 without moving p; larger sizes are read as a
        // big-endian value.
        RequireBytes(p, size, end);
        long value = 0;
        for (int i = 0; i < size; i++)
        {
            value = (value << 8) | span[p + i];
        }
        p += size;
        return value;
    }

    /// <summary>Prueft, dass der Datenbereich vollstaendig im Speicherabbild der Laenge <paramref name="length"/> liegt.</summary>
    private static bool LiegtImPuffer(Extent extent, int length) =>
        extent.Offset >= 0 && extent.Length >= 0
        && (long)extent.Offset + extent.Length <= length;

    /// <summary>Prueft, dass <paramref name="count"/> Bytes ab <paramref name="pos"/> vor <paramref name="end"/> liegen; sonst gilt die Box als abgeschnitten.</summary>
    private static void RequireBytes(int pos, int count, int end)
    {
        // The check rejects a negative position and any read past end; every parser in this file
        // calls it before touching the span.
        if (pos < 0 || pos + count > end)
        {
            throw new InvalidDataException("HEIF-Box abgeschnitten.");
        }
    }

    /// <summary>
    /// Datenbereich eines Items, absolut ab Dateianfang.
    /// </summary>
    /// <param name="Offset">Position ab Dateianfang in Bytes.</param>
    /// <param name="Length">Laenge in Bytes.</param>
    private readonly record struct Extent(int Offset, int Length);

    /// <summary>
    /// Type is the four-character box type, ContentStart points just past the 8- or 16-byte header,
    /// and End is the exclusive end; all three are absolute positions in the parsed span.
    /// </summary>
    private readonly record struct Box(string Type, int ContentStart, int End);
}
