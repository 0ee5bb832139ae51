/*
 * Reads an ISOBMFF image container held in memory and returns a HeifImageInfo with the primary
 * item's id, type and size, any decoded RGBA image, an optional 16-bit image, a thumbnail and a
 * diagnostic string. Parse splits the top-level boxes, finds meta, and from its children builds
 * three lookups that the helpers below are handed: the primary item id, a map from item id to
 * four-character item type, and the property box list with each item's 1-based property indices.
 * It then branches on item type into an HEVC single-image path, a grid path that stitches HEVC
 * tiles, or an AV1 path. Each path locates coded bytes through iloc and finds companion items
 * through iref. Structural faults in required boxes raise InvalidDataException, while decode
 * failures inside the per-path helpers mostly come back as null, so Parse can still return
 * metadata.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlnoTo.Imaging;

public static partial class HeifDecoder
{
    private const string AlphaAuxiliaryType = "urn:mpeg:hevc:2015:auxid:1";
    private const string DepthAuxiliaryType = "urn:mpeg:hevc:2015:auxid:2";

    /// <summary>
    /// Parses a HEIF/HEIC container and returns one displayable primary image plus alpha when exposed as an HEVC auxiliary item.
    /// </summary>
    public static HeifImageInfo Parse(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        // The top-level walk covers the whole input. ParseBoxes throws InvalidDataException on a
        // box whose declared size is below 8 or runs past the end, so a truncated file fails here
        // before any item lookup.
        var boxes = ParseBoxes(span, 0, span.Length);
        // Real-world HEIF/HEIC uploads are container files, not raw codec bitstreams. We need to walk the ISOBMFF
        // boxes, resolve the primary item through `pitm`/`iloc`/`iprp`, and carry any companion alpha item through the
        // same decoder pipeline instead of pretending the `ftyp` box is already pixels.
        var ftyp = boxes.Find(x => x.BoxType == Resources.Messages.Ko());
        // List<T>.Find on a list of structs returns default(BoxEntry) when nothing matches, so a
        // null BoxType is the "not found" signal used throughout this class. A missing box of this
        // type raises InvalidDataException.
        if (ftyp.BoxType is null)
        {
            throw new InvalidDataException(Resources.Messages.FE());
        }

        var meta = boxes.Find(x => x.BoxType == Resources.Messages.qN());
        // Without a meta box there are no items to resolve, so parsing stops here too.
        if (meta.BoxType is null)
        {
            throw new InvalidDataException(Resources.Messages.Fe());
        }

        // BoxEntry.Start already points past the box header. The extra 4 bytes skip meta's version
        // and flags word, so its children are split from the right offset.
        var metaChildren = ParseBoxes(span, meta.Start + 4, meta.End);
        // ParsePrimaryItemId throws when pitm is absent or too short. ParseInfeTypes records only
        // infe entries of version 2 or above, so a primary item described by an older infe reaches
        // the throw just below.
        var primaryItemId = ParsePrimaryItemId(span, metaChildren);
        var infeTypes = ParseInfeTypes(span, metaChildren);
        // properties keeps the ipco children in file order, and associations maps each item id to
        // 1-based indices into that list, which is why every lookup below subtracts one.
        var (properties, associations) = ParseItemProperties(span, metaChildren);
        if (!infeTypes.TryGetValue(primaryItemId, out var itemType))
        {
            throw new InvalidDataException(Resources.Messages.FF());
        }
        // ParseDimensions throws when no ispe-type property exists at all, whatever the item type.
        // For grid and AV1 items these values are replaced by the decoded image size when decoding
        // succeeds.
        var dimensions = ParseDimensions(span, primaryItemId, properties, associations);
        var width = dimensions.Width;
        var height = dimensions.Height;
        HevcSequenceParameterSet? sequence = null;
        var itemDataLength = 0;
        // alpha holds the decoded RGBA image of the primary item, with alpha merged from an
        // auxiliary mask when one decodes. It stays null whenever decoding fails, and that null
        // drives the diagnostic choice below.
        RgbaImage? alpha = null;
        RgbaImage? thumbnail = null;
        // Filled only when the decoded picture's bit depth exceeds 8, so samples keep 16 bits per
        // channel instead of being cut to bytes.
        Rgba64Image? tief480 = null;
        Av1SequenceHeader? av1Sequence = null;
        Av1Configuration? av1Configuration = null;
        // Stays empty unless the AV1 branch runs, where ParseAv1Frame sets it.
        var av1ReconstructionStatus = string.Empty;

        // Both item types accepted here go through the hvcC-based HEVC path.
        if (itemType == Resources.Messages.Ff() || itemType == Resources.Messages.FG())
        {
            // A null sequence (no configuration property, no SPS, or a parse error) skips decoding
            // but still leaves itemDataLength for the diagnostic.
            sequence = ParseFirstSequence(span, primaryItemId, properties, associations);
            // This is the sum of all iloc extent lengths for the item, or 0 when iloc is missing
            // or malformed.
            itemDataLength = GetItemDataLength(span, primaryItemId, metaChildren);
            HevcPictureDecoder.Picture? reconstructed = null;
            if (sequence is not null)
            {
                // The ispe width and height are passed so HasUsableHevcDimensions can reject an
                // SPS whose coded size does not cover the item, or overshoots it by a full CTU.
                reconstructed = ParseReconstructedPicture(span, primaryItemId, metaChildren, properties, associations, sequence, width, height);
                alpha = reconstructed?.ToRgba();
            }

            // Looks for an item that points at the primary item through the
            // Resources.Messages.FU() reference type and whose auxiliary type string equals
            // Resources.Messages.Fg(). That item is decoded as HEVC.
            var auxiliary = ParseAuxiliaryPicture(span, primaryItemId, Resources.Messages.Fg(), metaChildren, properties, associations);
            var mask = auxiliary?.ToRgba();
            if (alpha is not null && mask is not null)
            {
                // The mask's weighted luma becomes the alpha channel. A mask of a different size
                // leaves the color image unchanged.
                alpha = WithIntensityAlpha(alpha, mask);
            }

            // The deep image is built from the raw picture, not from the 8-bit RGBA. Its alpha
            // therefore comes from the auxiliary picture's own first 16-bit channel, not from the
            // luma formula.
            if (reconstructed is { } picture && picture.BitDepth > 8)
            {
                tief480 = picture.ToRgba64();
                if (auxiliary is { } auxiliaryPicture)
                {
                    tief480 = WithIntensityAlpha(tief480, auxiliaryPicture.ToRgba64());
                }
            }

            // The thumbnail uses the same auxiliary lookup with Resources.Messages.FH() as the
            // wanted type. It is attempted whether or not the primary picture decoded.
            thumbnail = ParseAuxiliaryImagePicture(span, primaryItemId, Resources.Messages.FH(), metaChildren, properties, associations);
        }
        else if (itemType == Resources.Messages.Fh())
        {
            // For grids, the size that matters is the grid descriptor's output size, so width and
            // height are replaced by the stitched image's size.
            alpha = ParseGridImage(span, primaryItemId, metaChildren, properties, associations, out tief480);
            if (alpha is not null)
            {
                width = alpha.Width;
                height = alpha.Height;
            }
        }
        else if (itemType == Resources.Messages.FI())
        {
            itemDataLength = GetItemDataLength(span, primaryItemId, metaChildren);
            // Parse errors in the configuration property yield null rather than an exception.
            av1Configuration = ParseAv1Configuration(span, primaryItemId, properties, associations);
            // The sequence header is taken from the configuration's OBUs first and, failing that,
            // from the item's own coded bytes.
            av1Sequence = ParseAv1SequenceHeader(span, primaryItemId, metaChildren, av1Configuration);
            // status gets a message even when no iloc entry lists the item, because ParseAv1Frame
            // sets it before searching.
            var reconstructed = ParseAv1Frame(span, primaryItemId, metaChildren, out av1ReconstructionStatus);
            if (reconstructed is not null)
            {
                alpha = Av1Reconstruction.ToRgba(reconstructed);
                // The decoded frame size replaces the ispe size, as in the grid branch.
                width = alpha.Width;
                height = alpha.Height;
                var auxiliary = ParseAv1AuxiliaryFrame(span, primaryItemId, metaChildren, properties, associations);
                if (auxiliary is not null)
                {
                    alpha = WithIntensityAlpha(alpha, Av1Reconstruction.ToRgba(auxiliary));
                }
                if (reconstructed.BitDepth > 8)
                {
                    tief480 = Av1Reconstruction.ToRgba64(reconstructed);
                    if (auxiliary is not null)
                    {
                        tief480 = WithIntensityAlpha(tief480, Av1Reconstruction.ToRgba64(auxiliary));
                    }
                }
            }
        }

        // Each branch here mirrors one item-type branch above, building the message from resource
        // fragments plus the decoded or declared sizes.
        string diagnostic;
        if (itemType == Resources.Messages.Ff() || itemType == Resources.Messages.FG())
        {
            if (alpha is not null)
            {
                // sequence cannot be null here: in this branch alpha is only set from a
                // reconstructed picture, and decoding only runs after sequence was parsed.
                diagnostic = $"{Resources.Messages.Fi()}{alpha.Width}{Resources.Messages.u()}{alpha.Height}{Resources.Messages.FJ()}{FormatChroma(sequence!.ChromaFormatIdc)}{Resources.Messages.Fj()}{sequence.BitDepthLuma}{Resources.Messages.FK()}";
            }
            else if (sequence is not null)
            {
                // SPS parsed but decoding failed: reports the SPS coded size, chroma format, luma
                // bit depth and the item's byte count from iloc.
                diagnostic = $"{Resources.Messages.Fk()}{sequence.PicWidthInLumaSamples}{Resources.Messages.u()}{sequence.PicHeightInLumaSamples}{Resources.Messages.Fj()}{Resources.Messages.FL()}{FormatChroma(sequence.ChromaFormatIdc)}{Resources.Messages.Fj()}{sequence.BitDepthLuma}{Resources.Messages.Fl()}{itemDataLength}{Resources.Messages.FM()}" + Resources.Messages.Fm();
            }
            else
            {
                diagnostic = Resources.Messages.FN();
            }
        }
        else if (itemType == Resources.Messages.Fh())
        {
            diagnostic = alpha is not null
                ? $"{Resources.Messages.Fn()}{alpha.Width}{Resources.Messages.u()}{alpha.Height}{Resources.Messages.aI()}"
                : Resources.Messages.FO();
        }
        else if (itemType == Resources.Messages.FI())
        {
            if (alpha is not null)
            {
                // If no sequence header was parsed, Resources.Messages.bd() and a bit depth of 8
                // stand in.
                diagnostic = $"{Resources.Messages.Fo()}{alpha.Width}{Resources.Messages.u()}{alpha.Height}{Resources.Messages.Fj()}{Resources.Messages.FL()}{av1Sequence?.ChromaFormatName ?? Resources.Messages.bd()}{Resources.Messages.Fj()}{av1Sequence?.BitDepth ?? 8}{Resources.Messages.FK()}";
            }
            else if (av1Sequence is not null)
            {
                // Appends the status text set by ParseAv1Frame after the header and byte-count
                // details.
                diagnostic = $"{Resources.Messages.FP()}{av1Sequence.MaxFrameWidth}{Resources.Messages.u()}{av1Sequence.MaxFrameHeight}{Resources.Messages.Fj()}{Resources.Messages.FL()}{av1Sequence.ChromaFormatName}{Resources.Messages.Fj()}{av1Sequence.BitDepth}{Resources.Messages.Fl()}{itemDataLength}{Resources.Messages.FM()}{Resources.Messages.Fp()}{av1ReconstructionStatus}";
            }
            else
            {
                diagnostic = Resources.Messages.FQ();
            }
        }
        else
        {
            // Any other item type is reported by name. width and height stay at the ispe values,
            // and no image is returned.
            diagnostic = Resources.Messages.Fq() + itemType + Resources.Messages.FR();
        }

        // The fifth argument is true exactly when an RGBA image was produced on one of the three
        // paths.
        return new HeifImageInfo(primaryItemId, width, height, itemType, alpha is not null, alpha, diagnostic, sequence, itemDataLength, av1Sequence, av1Configuration, thumbnail, tief480);
    }

    /// <summary>
    /// Converts the HEVC decode result to 8-bit RGBA, passing null through.
    /// </summary>
    private static RgbaImage? ParsePrimaryReconstructedPicture(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> metaChildren, List<BoxEntry> properties, Dictionary<int, List<int>> associations, HevcSequenceParameterSet sequence, int itemWidth, int itemHeight)
    {
        return ParseReconstructedPicture(span, itemId, metaChildren, properties, associations, sequence, itemWidth, itemHeight)?.ToRgba();
    }

    /// <summary>
    /// Decodes one HEVC-coded item using the first SPS and PPS from its configuration property and
    /// the first coded-slice NAL unit from its iloc bytes. Every failure, including the decoder
    /// exceptions listed in the filter, becomes null.
    /// </summary>
    private static HevcPictureDecoder.Picture? ParseReconstructedPicture(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> metaChildren, List<BoxEntry> properties, Dictionary<int, List<int>> associations, HevcSequenceParameterSet sequence, int itemWidth, int itemHeight)
    {
        // The long multiply avoids int overflow. A picture above 64,000,000 luma samples, such as
        // 10000 x 8000 = 80,000,000, is refused before any decoding.
        long pictureSamples = (long)sequence.PicWidthInLumaSamples * sequence.PicHeightInLumaSamples;
        if (pictureSamples <= 0 || pictureSamples > 64_000_000 || !HasUsableHevcDimensions(sequence, itemWidth, itemHeight))
        {
            return null;
        }
        try
        {
            // Only the first SPS and PPS are used, even if the configuration carries more.
            var config = ParseHvccConfiguration(span, itemId, properties, associations);
            if (config is null || config.SequenceParameterSets.Count == 0 || config.PictureParameterSets.Count == 0)
            {
                return null;
            }
            // Only the first iloc-type child of meta is consulted.
            var iloc = metaChildren.Find(x => x.BoxType == Resources.Messages.Fs());
            if (iloc.BoxType is null)
            {
                return null;
            }
            // The item's first extent must be non-empty and lie inside the input buffer.
            if (ResolveItemLocation(span, iloc, itemId) is not { } range || range.Length <= 0 || range.Offset < 0 || range.Offset + range.Length > span.Length)
            {
                return null;
            }
            // The length-prefix width comes from the configuration record, so the item bytes can
            // be split into NAL units.
            var networkNals = ExtractLengthDelimitedNalPayload(span.Slice(range.Offset, range.Length), config.NalLengthSize);
            if (networkNals is null)
            {
                return null;
            }
            // The decoder receives the single slice NAL unit chosen by
            // ExtractLengthDelimitedNalPayload, together with the raw parameter sets.
            return HevcPictureDecoder.DecodePicture(config.SequenceParameterSets[0], config.PictureParameterSets[0], networkNals);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException or IndexOutOfRangeException or OverflowException or InvalidOperationException)
        {
            // Only the exception types in the filter become null; any other exception from the
            // decoder propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Checks that the SPS block sizes are within the ranges tested here and that its coded size
    /// fits the item's declared size.
    /// </summary>
    private static bool HasUsableHevcDimensions(HevcSequenceParameterSet sequence, long picWidth, long picHeight)
    {
        // Log2MinCbSize must be 3..6 (8 to 64 samples), Log2CtbSize 4..6 (16 to 64 samples), and
        // the CTB must not be smaller than the minimum coding block.
        if (sequence.Log2MinCbSize is < 3 or > 6 || sequence.Log2CtbSize is < 4 or > 6 || sequence.Log2CtbSize < sequence.Log2MinCbSize)
        {
            return false;
        }
        var minCbSize = 1 << sequence.Log2MinCbSize;
        // The coded width and height must be whole multiples of the minimum coding block. For
        // example, 1088 passes with a minimum block of 8, while 1090 fails.
        if (sequence.PicWidthInLumaSamples % minCbSize != 0 || sequence.PicHeightInLumaSamples % minCbSize != 0)
        {
            return false;
        }
        // Non-positive item dimensions mean the size is unknown (ParseDimensionsOrEmpty returns
        // (0,0)), so only the SPS checks above apply.
        if (picWidth <= 0 || picHeight <= 0)
        {
            return true;
        }
        var ctuSize = 1 << sequence.Log2CtbSize;
        // Example: SPS 1920x1088, CTB 64, item 1920x1080 gives 1920>=1920 and 1088>=1080, with
        // differences 0 and 8, both below 64, so the result is true. An item of 1920x1000 gives a
        // difference of 88, which is 64 or more, so the result is false.
        return (long)sequence.PicWidthInLumaSamples >= picWidth &&
            (long)sequence.PicHeightInLumaSamples >= picHeight &&
            (long)sequence.PicWidthInLumaSamples - picWidth < ctuSize &&
            (long)sequence.PicHeightInLumaSamples - picHeight < ctuSize;
    }

    /// <summary>
    /// Turns a missing or short ispe into (0,0), which HasUsableHevcDimensions treats as "size
    /// unknown".
    /// </summary>
    private static (int Width, int Height) ParseDimensionsOrEmpty(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> properties, Dictionary<int, List<int>> associations)
    {
        try
        {
            return ParseDimensions(span, itemId, properties, associations);
        }
        catch (InvalidDataException)
        {
            return (0, 0);
        }
    }

    private static HevcConfiguration? ParseHvccConfiguration(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> properties, Dictionary<int, List<int>> associations)
    {
        // The property is looked up first among the item's own associations and then anywhere in
        // ipco.
        var box = FindAssociatedProperty(itemId, properties, associations, Resources.Messages.Fr());
        if (box?.BoxType is null)
        {
            return null;
        }
        // The payload is handed to the parser from Start, without skipping a version/flags word.
        // Exceptions from HevcConfiguration.Parse are not caught here and reach the caller's
        // handler.
        var payloadOffset = box.Value.Start;
        return HevcConfiguration.Parse(span[payloadOffset..box.Value.End]);
    }

    private static Av1Configuration? ParseAv1Configuration(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> properties, Dictionary<int, List<int>> associations)
    {
        var box = FindAssociatedProperty(itemId, properties, associations, Resources.Messages.FS());
        if (box?.BoxType is null)
        {
            return null;
        }
        // Only InvalidDataException is mapped to null; other parse exceptions propagate.
        try
        {
            var payloadOffset = box.Value.Start;
            return Av1Configuration.Parse(span[payloadOffset..box.Value.End]);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private static Av1SequenceHeader? ParseAv1SequenceHeader(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> metaChildren, Av1Configuration? configuration)
    {
        // Sequence-header OBUs stored in the configuration are preferred because they need no item
        // data.
        if (configuration?.ConfigObus is { Length: > 0 } && TryParseAv1SequenceFromObus(configuration.ConfigObus, out var configured))
        {
            return configured;
        }
        // Falls back to scanning meta children of the iloc type. The first one that lists the item
        // decides the result, and an InvalidDataException from ResolveItemLocation is not caught
        // here.
        foreach (var child in metaChildren)
        {
            if (child.BoxType != Resources.Messages.Fs())
            {
                continue;
            }
            var location = ResolveItemLocation(span, child, itemId);
            if (location is null)
            {
                continue;
            }
            // A range reaching outside the input ends the search with null instead of trying
            // another iloc box.
            if (!FitsWithin(location.Value, span.Length))
            {
                return null;
            }
            return TryParseAv1SequenceFromObus(span.Slice(location.Value.Offset, location.Value.Length), out var header) ? header : null;
        }
        return null;
    }

    private static Av1DecodedFrame? ParseAv1Frame(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> metaChildren, out string status)
    {
        // Set before the search so status always holds a message, even when no iloc entry lists
        // the item.
        status = Resources.Messages.FT();
        foreach (var child in metaChildren)
        {
            if (child.BoxType != Resources.Messages.Fs())
            {
                continue;
            }
            var location = ResolveItemLocation(span, child, itemId);
            if (location is null)
            {
                continue;
            }
            if (!FitsWithin(location.Value, span.Length))
            {
                return null;
            }
            // Av1Reconstruction.Decode overwrites status with its own result text.
            return Av1Reconstruction.Decode(span.Slice(location.Value.Offset, location.Value.Length), out status);
        }
        return null;
    }

    private static bool FitsWithin(ByteRange range, int length)
    {
        // The long sum avoids int wrap-around. For example, offset 2,000,000,000 plus length
        // 500,000,000 gives 2,500,000,000, which correctly exceeds any int length and returns
        // false.
        return range.Offset >= 0 && range.Length >= 0 && (long)range.Offset + range.Length <= length;
    }

    private static bool TryParseAv1SequenceFromObus(ReadOnlySpan<byte> data, out Av1SequenceHeader? header)
    {
        header = null;
        // Only the first sequence-header OBU that Av1Obu.TryFind locates is parsed.
        if (!Av1Obu.TryFind(data, Av1ObuType.SequenceHeader, out var obu))
        {
            return false;
        }
        try
        {
            // The parser gets just the OBU payload, past the OBU header and size fields.
            header = Av1SequenceHeader.Parse(data.Slice(obu.PayloadOffset, obu.PayloadLength));
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers properties the item is associated with, in association order, then falls back to the
    /// first property of that type anywhere in ipco. So an item with no such association can still
    /// pick up a property it shares with other items.
    /// </summary>
    private static BoxEntry? FindAssociatedProperty(int itemId, List<BoxEntry> properties, Dictionary<int, List<int>> associations, string type)
    {
        if (associations.TryGetValue(itemId, out var list))
        {
            foreach (var propertyIndex in list)
            {
                // Indices outside 1..properties.Count are skipped rather than treated as errors.
                if (propertyIndex >= 1 && propertyIndex <= properties.Count && properties[propertyIndex - 1].BoxType == type)
                {
                    var property = properties[propertyIndex - 1];
                    // An empty first match returns null without trying later candidates.
                    return property.Start >= property.End ? null : property;
                }
            }
        }
        foreach (var property in properties)
        {
            if (property.BoxType == type)
            {
                return property.Start >= property.End ? null : property;
            }
        }
        return null;
    }

    /// <summary>
    /// Walks NAL units prefixed by big-endian lengths of nalLengthSize bytes and returns a copy of
    /// the first unit whose type is 31 or below, the range HEVC assigns to coded-slice NAL units.
    /// Parameter-set and other non-slice units before it are skipped.
    /// </summary>
    private static byte[]? ExtractLengthDelimitedNalPayload(ReadOnlySpan<byte> item, int nalLengthSize)
    {
        var offset = 0;
        while (offset + nalLengthSize <= item.Length)
        {
            long length = 0;
            for (var i = 0; i < nalLengthSize; ++i)
            {
                length = (length << 8) | item[offset + i];
            }
            offset += nalLengthSize;
            // An HEVC NAL header is two bytes, so shorter units are rejected, as is any unit
            // running past the item.
            if (length < 2 || offset + length > item.Length)
            {
                return null;
            }
            // nal_unit_type is bits 1 to 6 of the first header byte. For example, 0x40 gives 32
            // and is skipped, while 0x26 gives 19 and is returned.
            var nalType = (item[offset] >> 1) & 0x3F;
            if (nalType is <= 31)
            {
                return item.Slice(offset, (int)length).ToArray();
            }
            offset += (int)length;
        }
        // Returns null when the item has no slice NAL unit or ends in a partial length prefix.
        return null;
    }

    /// <summary>
    /// Finds the item's entry in an iloc box and returns its absolute byte range. Header fields are
    /// read with EnsureRange, so a truncated box throws InvalidDataException instead of returning
    /// null.
    /// </summary>
    private static ByteRange? ResolveItemLocation(ReadOnlySpan<byte> span, BoxEntry iloc, int itemId)
    {
        var offset = iloc.Start;
        EnsureRange(offset, 4, iloc.End);
        var version = span[offset];
        offset += 4;
        EnsureRange(offset, 2, iloc.End);
        // The first header byte packs offset_size and length_size as nibbles. The second byte
        // packs base_offset_size and, from version 1 on, index_size.
        var offsetSize = (span[offset] >> 4) & 0x0F;
        var lengthSize = span[offset] & 0x0F;
        var baseOffsetSize = (span[offset + 1] >> 4) & 0x0F;
        var indexSize = version >= 1 ? span[offset + 1] & 0x0F : 0;
        offset += 2;
        int itemCount;
        // Versions 0 and 1 use 16-bit item counts and ids; version 2 widens both to 32 bits.
        if (version < 2)
        {
            EnsureRange(offset, 2, iloc.End);
            itemCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
            offset += 2;
        }
        else
        {
            EnsureRange(offset, 4, iloc.End);
            itemCount = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
            offset += 4;
        }
        // Every entry is parsed fully, even when it is not the wanted item, because entries are
        // variable-length and the next one starts only after this one's extents.
        for (var i = 0; i < itemCount; i++)
        {
            int currentItemId;
            if (version < 2)
            {
                EnsureRange(offset, 2, iloc.End);
                currentItemId = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
                offset += 2;
            }
            else
            {
                EnsureRange(offset, 4, iloc.End);
                currentItemId = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
                offset += 4;
            }
            var constructionMethod = 0;
            if (version >= 1)
            {
                EnsureRange(offset, 2, iloc.End);
                // construction_method is the low 4 bits of a 16-bit field that exists only in
                // versions 1 and 2.
                constructionMethod = span[offset + 1] & 0x0F;
                offset += 2;
            }
            EnsureRange(offset, 2, iloc.End);
            offset += 2; // data_reference_index
            var baseOffset = ReadSizedValue(span, ref offset, baseOffsetSize, iloc.End);
            EnsureRange(offset, 2, iloc.End);
            var extentCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
            offset += 2;
            long firstOffset = 0;
            long firstLength = 0;
            // All extents are read to keep the offset aligned, but only the first extent's
            // position and length are kept. A multi-extent item therefore resolves to its first
            // piece only.
            for (var extent = 0; extent < extentCount; extent++)
            {
                // extent_index is skipped without its own range check; the ReadSizedValue calls
                // right after it check bounds from the advanced offset.
                offset += indexSize;
                var extentOffset = ReadSizedValue(span, ref offset, offsetSize, iloc.End);
                var extentLength = ReadSizedValue(span, ref offset, lengthSize, iloc.End);
                if (extent == 0)
                {
                    // Example: base offset 1000 and extent offset 24 with length 500 give
                    // ByteRange(1024, 500).
                    firstOffset = baseOffset + extentOffset;
                    firstLength = extentLength;
                }
            }
            if (currentItemId == itemId)
            {
                // Only file-offset construction (method 0) is resolved. Data stored inside meta or
                // built from other items, and offsets or lengths beyond int range, give null.
                if (constructionMethod != 0 || firstOffset < 0 || firstOffset > int.MaxValue || firstLength > int.MaxValue)
                {
                    return null;
                }
                return new ByteRange((int)firstOffset, (int)firstLength);
            }
        }
        // An item id not listed in iloc yields null.
        return null;
    }

    /// <summary>
    /// Maps the four values HEVC defines for chroma_format_idc to resource strings; any other value
    /// gets Resources.Messages.Ft().
    /// </summary>
    private static string FormatChroma(int chromaFormatIdc)
    {
        return chromaFormatIdc switch
        {
            0 => Resources.Messages.bb(),
            1 => Resources.Messages.bC(),
            2 => Resources.Messages.bc(),
            3 => Resources.Messages.bD(),
            _ => Resources.Messages.Ft()
        };
    }

    /// <summary>
    /// Finds the item's configuration property (its first associated match, else the first of that
    /// type in ipco) and parses the first SPS it holds. A missing or empty property, a
    /// configuration without SPS, or an InvalidDataException all give null.
    /// </summary>
    private static HevcSequenceParameterSet? ParseFirstSequence(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> properties, Dictionary<int, List<int>> associations)
    {
        BoxEntry hvcC = default;
        if (associations.TryGetValue(itemId, out var list))
        {
            foreach (var propertyIndex in list)
            {
                if (propertyIndex >= 1 && propertyIndex <= properties.Count)
                {
                    if (properties[propertyIndex - 1].BoxType == Resources.Messages.Fr())
                    {
                        hvcC = properties[propertyIndex - 1];
                        break;
                    }
                }
            }
        }
        if (hvcC.BoxType is null)
        {
            foreach (var child in properties)
            {
                if (child.BoxType == Resources.Messages.Fr())
                {
                    hvcC = child;
                    break;
                }
            }
        }
        // An associated property with an empty payload gives null here, even though ipco may hold
        // another of the same type.
        if (hvcC.BoxType is null || hvcC.Start >= hvcC.End)
        {
            return null;
        }
        try
        {
            var payloadOffset = hvcC.Start;
            var config = HevcConfiguration.Parse(span[payloadOffset..hvcC.End]);
            if (config.SequenceParameterSets.Count == 0)
            {
                return null;
            }
            return HevcSequenceParameterSet.Parse(config.SequenceParameterSets[0]);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the summed extent length for the item, or 0 when iloc is missing, the item is
    /// unlisted or the box is malformed. The value is used only for diagnostics.
    /// </summary>
    private static int GetItemDataLength(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> metaChildren)
    {
        var iloc = metaChildren.Find(x => x.BoxType == Resources.Messages.Fs());
        if (iloc.BoxType is null)
        {
            return 0;
        }
        try
        {
            return ParseItemDataLengths(span, iloc).TryGetValue(itemId, out var length) ? length : 0;
        }
        catch (InvalidDataException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Rebuilds a grid item by decoding each referenced tile with the HEVC path and copying it into
    /// one RGBA canvas. A parallel 16-bit canvas is filled when tiles exceed 8 bits. Any tile that
    /// fails makes the whole grid null.
    /// </summary>
    private static RgbaImage? ParseGridImage(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> metaChildren, List<BoxEntry> properties, Dictionary<int, List<int>> associations, out Rgba64Image? tief)
    {
        tief = null;
        try
        {
            var iloc = metaChildren.Find(x => x.BoxType == Resources.Messages.Fs());
            if (iloc.BoxType is null)
            {
                return null;
            }
            if (ParseGrid(span, iloc, itemId) is not { } grid)
            {
                return null;
            }
            var tileIds = ParseGridTileIds(span, metaChildren, itemId);
            // The tile count must equal columns times rows. For example, a descriptor of 2 columns
            // and 3 rows needs exactly 6 tile ids.
            if (tileIds.Count != grid.Columns * grid.Rows || tileIds.Count == 0)
            {
                return null;
            }
            // Capping the canvas at 64,000,000 pixels also keeps the 4-bytes-per-pixel array, at
            // most 256,000,000 entries, within int range.
            if ((long)grid.Width * grid.Height > 64_000_000)
            {
                return null;
            }
            var pixels = new byte[grid.Width * grid.Height * 4];
            ushort[]? deepPixels = null;
            var tileWidth = 0;
            var tileHeight = 0;
            for (var tileIndex = 0; tileIndex < tileIds.Count; tileIndex++)
            {
                // Every tile needs its own parsable SPS; the lookup falls back to a shared ipco
                // property when the tile has no association.
                var sequence = ParseFirstSequence(span, tileIds[tileIndex], properties, associations);
                if (sequence is null)
                {
                    return null;
                }
                // A tile without ispe still decodes; its SPS alone is then checked.
                var (itemWidth, itemHeight) = ParseDimensionsOrEmpty(span, tileIds[tileIndex], properties, associations);
                if (ParseReconstructedPicture(span, tileIds[tileIndex], metaChildren, properties, associations, sequence, itemWidth, itemHeight) is not { } picture)
                {
                    return null;
                }
                var tile = picture.ToRgba();
                var deepTile = picture.BitDepth > 8 ? picture.ToRgba64() : null;
                // The deep canvas is allocated only when the first tile deeper than 8 bits
                // appears; areas covered by 8-bit tiles stay zero in it.
                if (deepTile is not null && deepPixels is null)
                {
                    deepPixels = new ushort[grid.Width * grid.Height * 4];
                }
                // The first decoded tile fixes the tile size, and every later tile must match it
                // exactly.
                if (tileIndex == 0)
                {
                    tileWidth = tile.Width;
                    tileHeight = tile.Height;
                }
                else if (tile.Width != tileWidth || tile.Height != tileHeight)
                {
                    return null;
                }
                var left = tileIndex % grid.Rows * tileWidth;
                var top = tileIndex / grid.Rows * tileHeight;
                var tileBytes = tile.ToRgbaBytes();
                for (var y = 0; y < tile.Height; y++)
                {
                    var targetY = top + y;
                    // Tile rows and columns that land outside the grid are dropped, which crops
                    // the overhang of edge tiles.
                    if (targetY < 0 || targetY >= grid.Height)
                    {
                        continue;
                    }
                    for (var x = 0; x < tile.Width; x++)
                    {
                        var targetX = left + x;
                        if (targetX < 0 || targetX >= grid.Width)
                        {
                            continue;
                        }
                        // Example: with tile width 512, pixel x=3, y=2 reads from index
                        // (2*512+3)*4 = 4108.
                        var source = (y * tile.Width + x) * 4;
                        var target = (targetY * grid.Width + targetX) * 4;
                        pixels[target] = tileBytes[source];
                        pixels[target + 1] = tileBytes[source + 1];
                        pixels[target + 2] = tileBytes[source + 2];
                        pixels[target + 3] = tileBytes[source + 3];
                        if (deepTile is not null)
                        {
                            // Deep samples use the same four-per-pixel layout as the byte canvas,
                            // so source and target indices are shared.
                            ReadOnlySpan<ushort> samples = deepTile.Samples;
                            for (var channel = 0; channel < 4; channel++)
                            {
                                deepPixels![target + channel] = samples[source + channel];
                            }
                        }
                    }
                }
            }
            // Canvas pixels not covered by any tile stay zero in both outputs.
            tief = deepPixels is null ? null : new Rgba64Image(grid.Width, grid.Height, deepPixels);
            return new RgbaImage(grid.Width, grid.Height, pixels);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
            // Only these two exception types are mapped to null here; decoder failures are already
            // turned into null inside ParseReconstructedPicture.
            return null;
        }
    }

    /// <summary>
    /// Copies the color samples and sets each pixel's alpha to the mask's first-channel sample. A
    /// size mismatch returns the color image itself, unchanged.
    /// </summary>
    private static Rgba64Image WithIntensityAlpha(Rgba64Image color, Rgba64Image mask)
    {
        if (mask.Width != color.Width || mask.Height != color.Height)
        {
            return color;
        }
        var alpha = color.Samples.ToArray();
        ReadOnlySpan<ushort> plane = mask.Samples;
        for (var p = 0; p < color.Width * color.Height; ++p) alpha[p * 4 + 3] = plane[p * 4];
        return new Rgba64Image(color.Width, color.Height, alpha);
    }

    private static RgbaImage? ParseAuxiliaryImagePicture(ReadOnlySpan<byte> span, int itemId, string auxiliaryType, List<BoxEntry> metaChildren, List<BoxEntry> properties, Dictionary<int, List<int>> associations)
    {
        // Same lookup as ParseAuxiliaryPicture, converted to 8-bit RGBA.
        return ParseAuxiliaryPicture(span, itemId, auxiliaryType, metaChildren, properties, associations)?.ToRgba();
    }

    /// <summary>
    /// Scans items that reference itemId with the Resources.Messages.FU() type, in iref order. The
    /// first one whose auxiliary type matches is decoded; if its SPS cannot be parsed, null is
    /// returned without trying later candidates.
    /// </summary>
    private static HevcPictureDecoder.Picture? ParseAuxiliaryPicture(ReadOnlySpan<byte> span, int itemId, string auxiliaryType, List<BoxEntry> metaChildren, List<BoxEntry> properties, Dictionary<int, List<int>> associations)
    {
        try
        {
            foreach (var candidateId in FindReferencingItems(span, metaChildren, Resources.Messages.FU(), itemId))
            {
                if (ResolveAuxiliaryType(span, candidateId, properties, associations) != auxiliaryType) continue;
                var sequence = ParseFirstSequence(span, candidateId, properties, associations);
                if (sequence is null) return null;
                var dimensions = ParseDimensionsOrEmpty(span, candidateId, properties, associations);
                return ParseReconstructedPicture(span, candidateId, metaChildren, properties, associations, sequence, dimensions.Width, dimensions.Height);
            }
            return null;
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Works on a clone of the color bytes, so the color image passed in keeps its own alpha, and
    /// writes a weighted luma of each mask pixel into alpha.
    /// </summary>
    private static RgbaImage WithIntensityAlpha(RgbaImage color, RgbaImage mask)
    {
        if (mask.Width != color.Width || mask.Height != color.Height)
        {
            return color;
        }
        var pixels = (byte[])color.ToRgbaBytes().Clone();
        var plane = mask.ToRgbaBytes();
        for (var p = 0; p < color.Width * color.Height; ++p)
        {
            // The 299/587/114 weights sum to 1000, so a white mask pixel (255,255,255) gives
            // 255000/1000 = 255 and a grey (100,100,100) gives 100.
            var intensity = (plane[p * 4] * 299 + plane[p * 4 + 1] * 587 + plane[p * 4 + 2] * 114) / 1000;
            pixels[p * 4 + 3] = (byte)Math.Clamp(intensity, 0, 255);
        }
        return new RgbaImage(color.Width, color.Height, pixels);
    }

    /// <summary>
    /// Returns the auxiliary type string from the first associated property of the
    /// Resources.Messages.FV() type, or null when the item has none.
    /// </summary>
    private static string? ResolveAuxiliaryType(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> properties, Dictionary<int, List<int>> associations)
    {
        if (!associations.TryGetValue(itemId, out var list))
        {
            return null;
        }
        foreach (var propertyIndex in list)
        {
            if (propertyIndex < 1 || propertyIndex > properties.Count)
            {
                continue;
            }
            var property = properties[propertyIndex - 1];
            if (property.BoxType != Resources.Messages.FV())
            {
                continue;
            }
            // The 4 bytes skipped are the property's version and flags. The type is read as ASCII
            // up to a NUL byte or the box end, and an empty string gives null.
            var start = property.Start + 4;
            var end = start;
            while (end < property.End && span[end] != 0)
            {
                ++end;
            }
            return end > start ? Encoding.ASCII.GetString(span.Slice(start, end - start)) : null;
        }
        return null;
    }

    /// <summary>
    /// Returns every item that lists targetItemId among its references of the given type. The
    /// result is empty when iref is missing or too short.
    /// </summary>
    private static List<int> FindReferencingItems(ReadOnlySpan<byte> span, List<BoxEntry> metaChildren, string referenceType, int targetItemId)
    {
        var result = new List<int>();
        var iref = metaChildren.Find(x => x.BoxType == Resources.Messages.qn());
        if (iref.BoxType is null)
        {
            return result;
        }
        var offset = iref.Start;
        if (offset + 4 > iref.End)
        {
            return result;
        }
        // iref version 0 stores item ids in 16 bits; any other version uses 32.
        var idSize = span[offset] == 0 ? 2 : 4;
        offset += 4;
        foreach (var child in ParseBoxes(span, offset, iref.End))
        {
            if (child.BoxType != referenceType)
            {
                continue;
            }
            var payload = child.Start;
            // A reference box too short for its from-id and count is skipped rather than treated
            // as an error.
            if (payload + idSize + 2 > child.End)
            {
                continue;
            }
            var fromItemId = ReadItemId(span, payload, idSize);
            payload += idSize;
            var count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(payload, 2));
            payload += 2;
            // The loop stops at the declared count or the box end, whichever comes first. A
            // from-id is added once for each matching to-id.
            for (var i = 0; i < count && payload + idSize <= child.End; i++, payload += idSize)
            {
                if (ReadItemId(span, payload, idSize) == targetItemId)
                {
                    result.Add(fromItemId);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Reads a 2- or 4-byte big-endian item id; callers check that the bytes are present.
    /// </summary>
    private static int ReadItemId(ReadOnlySpan<byte> span, int offset, int size)
    {
        if (size != 2)
        {
            return (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
        }
        return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
    }

    /// <summary>
    /// Reads the grid descriptor stored as the item's data. Columns come from byte 2 plus one and
    /// rows from byte 3 plus one, so 1 and 2 give 2 columns and 3 rows.
    /// </summary>
    private static TileGrid? ParseGrid(ReadOnlySpan<byte> span, BoxEntry iloc, int itemId)
    {
        if (ResolveItemLocation(span, iloc, itemId) is not { } range || range.Length < 8 || range.Offset < 0 || range.Offset + range.Length > span.Length)
        {
            return null;
        }
        var payload = span.Slice(range.Offset, range.Length);
        var flags = payload[1];
        var columns = payload[2] + 1;
        var rows = payload[3] + 1;
        int width;
        int height;
        // Flag bit 0 selects 32-bit output width and height at bytes 4 to 11, otherwise 16-bit
        // values at bytes 4 to 7. The 8-byte minimum above only covers the 16-bit form, hence the
        // 12-byte check.
        if ((flags & 1) != 0)
        {
            if (payload.Length < 12)
            {
                return null;
            }
            width = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(4, 4));
            height = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(8, 4));
        }
        else
        {
            width = BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(4, 2));
            height = BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(6, 2));
        }
        // A zero width or height yields null.
        return width > 0 && height > 0 ? new TileGrid(columns, rows, width, height) : null;
    }

    /// <summary>
    /// Collects the to-ids of the grid item's references of the Resources.Messages.Fv() type, in
    /// stored order. If several such boxes start from the grid item, their lists are concatenated.
    /// </summary>
    private static List<int> ParseGridTileIds(ReadOnlySpan<byte> span, List<BoxEntry> metaChildren, int gridItemId)
    {
        var result = new List<int>();
        var iref = metaChildren.Find(x => x.BoxType == Resources.Messages.qn());
        if (iref.BoxType is null)
        {
            return result;
        }
        var offset = iref.Start;
        if (offset + 4 > iref.End)
        {
            return result;
        }
        var idSize = span[offset] == 0 ? 2 : 4;
        offset += 4;
        foreach (var child in ParseBoxes(span, offset, iref.End))
        {
            if (child.BoxType != Resources.Messages.Fv())
            {
                continue;
            }
            var payload = child.Start;
            if (payload + idSize + 2 > child.End)
            {
                continue;
            }
            var fromItemId = ReadItemId(span, payload, idSize);
            payload += idSize;
            var count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(payload, 2));
            payload += 2;
            // Counts are read for every box so that a malformed one is skipped, but ids are taken
            // only from boxes whose from-id is the grid item.
            if (fromItemId == gridItemId)
            {
                for (var i = 0; i < count && payload + idSize <= child.End; payload += idSize, i++)
                {
                    result.Add(ReadItemId(span, payload, idSize));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Splits [offset, end) into consecutive boxes. Each entry's Start is the first payload byte
    /// after the 8- or 16-byte header, and End is the exclusive end of the box.
    /// </summary>
    private static List<BoxEntry> ParseBoxes(ReadOnlySpan<byte> span, int offset, int end)
    {
        var result = new List<BoxEntry>();
        var cursor = offset;
        var count = 0;
        while (cursor + 8 <= end)
        {
            // More than 100,000 boxes in one level is rejected to bound work on hostile input.
            if (count++ > 100000)
            {
                throw new InvalidDataException(Resources.Messages.FW());
            }
            long size = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(cursor, 4));
            var type = Encoding.ASCII.GetString(span.Slice(cursor + 4, 4));
            var payloadStart = cursor + 8;
            // A size of 1 means a 64-bit size follows the type, which moves the payload start to
            // 16 bytes in.
            if (size == 1)
            {
                if (cursor + 16 > end)
                {
                    throw new InvalidDataException(Resources.Messages.Fw());
                }
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(span.Slice(cursor + 8, 8));
                payloadStart = cursor + 16;
            }
            else if (size == 0)
            {
                // A size of 0 means the box runs to the end of the enclosing range.
                size = end - cursor;
            }
            // Any size below a bare header, past the range end, or smaller than its own header
            // throws. Because cursor plus size stays within end, the casts that follow fit in int.
            if (size < 8 || cursor + size > end || payloadStart > cursor + size)
            {
                throw new InvalidDataException(Resources.Messages.FX() + type + Resources.Messages.Fx());
            }
            result.Add(new BoxEntry(type, payloadStart, (int)(cursor + size)));
            cursor += (int)size;
        }
        return result;
    }

    /// <summary>
    /// Reads the primary item id from pitm: 16-bit for version 0, 32-bit otherwise. A missing or
    /// truncated box throws.
    /// </summary>
    private static int ParsePrimaryItemId(ReadOnlySpan<byte> span, List<BoxEntry> metaChildren)
    {
        var pitm = metaChildren.Find(x => x.BoxType == Resources.Messages.qO());
        if (pitm.BoxType is null)
        {
            throw new InvalidDataException(Resources.Messages.FY());
        }
        var offset = pitm.Start;
        if (offset + 4 > pitm.End)
        {
            throw new InvalidDataException(Resources.Messages.Fy());
        }
        var version = span[offset];
        offset += 4;
        if (version == 0)
        {
            EnsureRange(offset, 2, pitm.End);
            return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
        }
        EnsureRange(offset, 4, pitm.End);
        return (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
    }

    /// <summary>
    /// Maps item ids to their four-character item types from iinf. An absent iinf gives an empty
    /// map, which later makes Parse throw for the primary item.
    /// </summary>
    private static Dictionary<int, string> ParseInfeTypes(ReadOnlySpan<byte> span, List<BoxEntry> metaChildren)
    {
        var result = new Dictionary<int, string>();
        var iinf = metaChildren.Find(x => x.BoxType == Resources.Messages.qo());
        if (iinf.BoxType is null)
        {
            return result;
        }
        var offset = iinf.Start;
        EnsureRange(offset, 4, iinf.End);
        var version = span[offset];
        offset += 4;
        // The entry count is skipped; the child boxes are walked directly instead.
        if (version == 0)
        {
            EnsureRange(offset, 2, iinf.End);
            offset += 2;
        }
        else
        {
            EnsureRange(offset, 4, iinf.End);
            offset += 4;
        }
        foreach (var child in ParseBoxes(span, offset, iinf.End))
        {
            if (child.BoxType != Resources.Messages.FZ())
            {
                continue;
            }
            var payload = child.Start;
            EnsureRange(payload, 4, child.End);
            var infeVersion = span[payload];
            payload += 4;
            // infe versions 0 and 1 carry no item type field, so those entries are left out.
            if (infeVersion < 2)
            {
                continue;
            }
            int itemId;
            if (infeVersion == 2)
            {
                EnsureRange(payload, 2, child.End);
                itemId = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(payload, 2));
                payload += 2;
            }
            else
            {
                EnsureRange(payload, 4, child.End);
                itemId = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(payload, 4));
                payload += 4;
            }
            // item_protection_index is skipped without its own check; the next EnsureRange covers
            // it.
            payload += 2; // item_protection_index
            EnsureRange(payload, 4, child.End);
            var itemType = Encoding.ASCII.GetString(span.Slice(payload, 4));
            // If two infe boxes share an id, the later one wins.
            result[itemId] = itemType;
        }
        return result;
    }

    /// <summary>
    /// Returns the ipco children and the ipma associations; a missing iprp, ipco or ipma yields an
    /// empty list or map.
    /// </summary>
    private static (List<BoxEntry> Properties, Dictionary<int, List<int>> Associations) ParseItemProperties(ReadOnlySpan<byte> span, List<BoxEntry> metaChildren)
    {
        var iprp = metaChildren.Find(x => x.BoxType == Resources.Messages.qP());
        if (iprp.BoxType is null)
        {
            return (new List<BoxEntry>(), new Dictionary<int, List<int>>());
        }
        // iprp and ipco are split from Start directly, with no version/flags skip.
        var iprpChildren = ParseBoxes(span, iprp.Start, iprp.End);
        var ipco = iprpChildren.Find(x => x.BoxType == Resources.Messages.qp());
        var ipma = iprpChildren.Find(x => x.BoxType == Resources.Messages.qQ());
        var properties = ipco.BoxType is null ? new List<BoxEntry>() : ParseBoxes(span, ipco.Start, ipco.End);
        var associations = ipma.BoxType is null ? new Dictionary<int, List<int>>() : ParseItemPropertyAssociations(span, ipma);
        return (properties, associations);
    }

    /// <summary>
    /// Builds item id to 1-based property index lists from ipma, keeping the association order.
    /// </summary>
    private static Dictionary<int, List<int>> ParseItemPropertyAssociations(ReadOnlySpan<byte> span, BoxEntry ipma)
    {
        var result = new Dictionary<int, List<int>>();
        var offset = ipma.Start;
        EnsureRange(offset, 4, ipma.End);
        var version = span[offset];
        var flags = (span[offset + 1] << 16) | (span[offset + 2] << 8) | span[offset + 3];
        offset += 4;
        EnsureRange(offset, 4, ipma.End);
        // entryCount is read as 32 bits; an oversized count fails at the first EnsureRange past
        // the box end.
        var entryCount = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
        offset += 4;
        // Flag bit 0 switches property indices from 7 to 15 bits.
        var usesWideProperties = (flags & 1) != 0;
        for (var i = 0; i < entryCount; i++)
        {
            int itemId;
            if (version < 1)
            {
                EnsureRange(offset, 2, ipma.End);
                itemId = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
                offset += 2;
            }
            else
            {
                EnsureRange(offset, 4, ipma.End);
                itemId = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
                offset += 4;
            }
            EnsureRange(offset, 1, ipma.End);
            var associationCount = span[offset++];
            var list = new List<int>(associationCount);
            for (var j = 0; j < associationCount; j++)
            {
                int propertyIndex;
                if (usesWideProperties)
                {
                    EnsureRange(offset, 2, ipma.End);
                    // The top bit of each index is the essential flag and is masked off; in the
                    // narrow form, byte 0x83 gives index 3.
                    propertyIndex = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2)) & 0x7FFF;
                    offset += 2;
                }
                else
                {
                    EnsureRange(offset, 1, ipma.End);
                    propertyIndex = span[offset] & 0x7F;
                    offset++;
                }
                list.Add(propertyIndex);
            }
            // A repeated item id replaces the earlier list.
            result[itemId] = list;
        }
        return result;
    }

    /// <summary>
    /// Returns the first ispe-type property associated with the item, else the first in ipco, and
    /// throws when none exists.
    /// </summary>
    private static (int Width, int Height) ParseDimensions(ReadOnlySpan<byte> span, int itemId, List<BoxEntry> properties, Dictionary<int, List<int>> associations)
    {
        if (associations.TryGetValue(itemId, out var list))
        {
            foreach (var propertyIndex in list)
            {
                if (propertyIndex >= 1 && propertyIndex <= properties.Count)
                {
                    var property = properties[propertyIndex - 1];
                    if (property.BoxType == Resources.Messages.Fz())
                    {
                        return ReadIspe(span, property);
                    }
                }
            }
        }
        foreach (var property in properties)
        {
            if (property.BoxType == Resources.Messages.Fz())
            {
                return ReadIspe(span, property);
            }
        }
        throw new InvalidDataException(Resources.Messages.fA());
    }

    private static (int Width, int Height) ReadIspe(ReadOnlySpan<byte> span, BoxEntry box)
    {
        // Skips the property's version and flags, then reads width and height as 32-bit big-endian
        // values.
        var offset = box.Start + 4;
        EnsureRange(offset, 8, box.End);
        var width = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset + 4, 4));
        return ((int)width, (int)height);
    }

    /// <summary>
    /// Maps each iloc item to the sum of its extent lengths, without resolving offsets. Two extents
    /// of 300 and 200 bytes give 500.
    /// </summary>
    private static Dictionary<int, int> ParseItemDataLengths(ReadOnlySpan<byte> span, BoxEntry iloc)
    {
        var result = new Dictionary<int, int>();
        var offset = iloc.Start;
        EnsureRange(offset, 4, iloc.End);
        var version = span[offset];
        offset += 4;
        EnsureRange(offset, 2, iloc.End);
        var offsetSize = (span[offset] >> 4) & 0x0F;
        var lengthSize = span[offset] & 0x0F;
        var baseOffsetSize = (span[offset + 1] >> 4) & 0x0F;
        var indexSize = version >= 1 ? span[offset + 1] & 0x0F : 0;
        offset += 2;
        int itemCount;
        if (version < 2)
        {
            EnsureRange(offset, 2, iloc.End);
            itemCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
            offset += 2;
        }
        else
        {
            EnsureRange(offset, 4, iloc.End);
            itemCount = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
            offset += 4;
        }
        for (var i = 0; i < itemCount; i++)
        {
            int itemId;
            if (version < 2)
            {
                EnsureRange(offset, 2, iloc.End);
                itemId = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
                offset += 2;
            }
            else
            {
                EnsureRange(offset, 4, iloc.End);
                itemId = (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));
                offset += 4;
            }
            if (version >= 1)
            {
                EnsureRange(offset, 2, iloc.End);
                offset += 2; // construction_method
            }
            EnsureRange(offset, 2, iloc.End);
            offset += 2; // data_reference_index
            // The base offset and each extent offset are skipped unread; only lengths matter here.
            offset += baseOffsetSize;
            EnsureRange(offset, 2, iloc.End);
            var extentCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
            offset += 2;
            var total = 0;
            for (var extent = 0; extent < extentCount; extent++)
            {
                offset += indexSize;
                offset += offsetSize;
                total += (int)ReadSizedValue(span, ref offset, lengthSize, iloc.End);
            }
            result[itemId] = total;
        }
        return result;
    }

    /// <summary>
    /// Reads a big-endian unsigned value of size bytes and advances offset. A size of 0 returns 0
    /// and leaves offset unchanged; bytes 00 00 01 F4 give 500.
    /// </summary>
    private static long ReadSizedValue(ReadOnlySpan<byte> span, ref int offset, int size, int end)
    {
        EnsureRange(offset, size, end);
        long value = 0;
        for (var i = 0; i < size; i++)
        {
            value = (value << 8) | span[offset + i];
        }
        offset += size;
        return value;
    }

    /// <summary>
    /// end is exclusive, so a field ending exactly at end passes; any overrun or negative offset
    /// throws InvalidDataException.
    /// </summary>
    private static void EnsureRange(int offset, int length, int end)
    {
        if (offset < 0 || offset + length > end)
        {
            throw new InvalidDataException(Resources.Messages.fa());
        }
    }

    /// <summary>
    /// An absolute byte range within the whole input buffer.
    /// </summary>
    private readonly record struct ByteRange(int Offset, int Length);

    /// <summary>
    /// Tile counts and the output canvas size read from a grid descriptor.
    /// </summary>
    private readonly record struct TileGrid(int Columns, int Rows, int Width, int Height);

    /// <summary>
    /// A box's four-character type, its payload start after the header, and its exclusive end; a
    /// default value with null BoxType means "not found".
    /// </summary>
    private readonly record struct BoxEntry(string BoxType, int Start, int End);
}
