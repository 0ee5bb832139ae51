/*
 * Converts the RGB-painted content of a PDF into DeviceCMYK, using an ICC chain from a
 * caller-supplied RGB profile to a destination profile. ConvertRgbToCmyk parses both profiles and
 * opens the document. It then walks each page's content stream and every form XObject reachable
 * from page resources, replacing rg/RG with k/K. It also replaces sc/scn/SC/SCN when the current
 * named space has a converter from BuildConvertibleSpaces. Those converters come from BuildSpace
 * and its ICCBased, Separation and DeviceN builders, memoised by object number in a cache shared
 * by all pages. Finally ConvertImages re-encodes decodable image XObjects as Flate-compressed
 * DeviceCMYK, and the saved document is returned with counts of rewritten operators and images.
 */
using AlnoTo.Imaging.Farbe;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

/// <summary>Translates a PDF's RGB content into CMYK operators.</summary>
public static class PdfColorConverter
{
    /// <summary>
    /// Upper bound of 2^28 bytes (256 MiB), passed to the stream decoder when a form XObject's
    /// content is decoded.
    /// </summary>
    private const long MaxDecodedBytes = 268_435_456L;

    /// <summary>
    /// Converts a PDF's RGB content into DeviceCMYK through ICC profiles: the caller's
    /// source RGB profile into the destination profile, with the given rendering intent.
    /// <c>rg</c>/<c>RG</c> operators become <c>k</c>/<c>K</c>; <c>sc</c>/<c>scn</c> and
    /// <c>SC</c>/<c>SCN</c> operators painting in a named ICCBased, Separation or DeviceN
    /// space are rewritten the same way.  Decodable images are re-encoded as CMYK.
    /// </summary>
    public static PdfColorConversionResult ConvertRgbToCmyk(ReadOnlyMemory<byte> pdf,
        ReadOnlyMemory<byte> sourceRgbProfile, ReadOnlyMemory<byte> destinationProfile,
        IccRenderingIntent intent = IccRenderingIntent.MediaRelativeColorimetric)
    {
        // A copy of the input, returned unchanged on the early exits where the profiles are
        // unusable or the document cannot be opened.
        var original = pdf.ToArray();
        IccProfile destination;
        IccColorConverter? converter;
        try
        {
            var source = IccProfile.Parse(sourceRgbProfile);
            destination = IccProfile.Parse(destinationProfile);
            converter = IccColorConverter.Create(source, destination, intent);
        }
        catch (InvalidDataException) { destination = null!; converter = null; }
        // The whole pass needs a three-channel source and a four-channel destination; any other
        // pairing stops here.
        if (destination is null || converter is null
            || converter.SourceChannels != 3 || converter.DestinationChannels != 4)
        {
            return new PdfColorConversionResult(original, 0, PdfColorConversionStatus.ProfilesUnusable, 0);
        }
        var editor = PdfEditor.TryOpen(pdf);
        if (editor is null)
        {
            return new PdfColorConversionResult(original, 0, PdfColorConversionStatus.NotLoadable, 0);
        }

        var resolver = editor.Document.Resolver;
        // Page object ids in document order, used to find the ColorSpace resources for the page at
        // the same index of editor.PageIds.
        IReadOnlyList<PdfObjectId> pageIds = PageEditing.EnumeratePages(resolver, editor.Document.Catalog);
        // Keyed by the object number of an indirectly referenced color space; a null value records
        // a space already found unconvertible, so it is not built again.
        var spaceCache = new Dictionary<int, ScnToCmyk?>();
        // Counts operators replaced across every page and form, reported in the result.
        var converted = 0;
        // The operators of a page, or of a form XObject it draws; null when none was replaced.
        List<ContentOperation>? Rewrite(IReadOnlyList<ContentOperation> operations, Dictionary<string, ScnToCmyk> spaces)
        {
            // Every operator goes into this list, replaced or not, so the stream keeps its order
            // and operator count.
            var rewritten = new List<ContentOperation>(operations.Count);
            var changed = false;
            // The current space name is tracked per content stream and starts unset. A cs/CS whose
            // operand is not a single name resets it to null, so following sc/scn operators are kept
            // unchanged.
            var fillSpace = (string?)null;
            var strokeSpace = (string?)null;
            // q saves the pair of current fill and stroke space names and Q restores it, following
            // the graphics state stack; a Q with nothing saved leaves the names as they are.
            var spaceStack = new Stack<(string?, string?)>();
            foreach (ContentOperation op in operations)
            {
                switch (op.Operator)
                {
                    case "rg" or "RG":
                        // rg/RG select device RGB, so a later sc or SC must not be read against an
                        // earlier named space.
                        if (op.Operator == "RG") strokeSpace = null; else fillSpace = null;
                        // An rg with anything other than three numeric operands falls through and
                        // is kept as written.
                        if (TryReadRgb(op.Operands, out var r, out var g, out var b))
                        {
                            // Example: "1 0 0 rg" sends [1, 0, 0] through the converter, and its
                            // four outputs become the operands of a k operator that takes the
                            // place of the rg.
                            var cmyk = converter.Convert(
                            [
                                r,
                                g,
                                b
                            ]);
                            var stroke = op.Operator == "RG";
                            rewritten.Add(CmykOp(stroke, cmyk));
                            changed = true;
                            converted++;
                            continue;
                        }
                        break;
                    // cs/CS are kept as written; only the tracked name changes, and a non-name
                    // operand clears it.
                    case "cs": fillSpace = NameOperand(op.Operands); rewritten.Add(op); continue;
                    case "CS": strokeSpace = NameOperand(op.Operands); rewritten.Add(op); continue;
                    // Gray and CMYK operators select a device space; they are kept unchanged and
                    // end any tracked named space.
                    case "g" or "k": fillSpace = null; break;
                    case "G" or "K": strokeSpace = null; break;
                    case "q": spaceStack.Push((fillSpace, strokeSpace)); rewritten.Add(op); continue;
                    case "Q":
                        if (spaceStack.Count > 0) (fillSpace, strokeSpace) = spaceStack.Pop();
                        rewritten.Add(op);
                        continue;
                    case "sc" or "scn":
                        // Converted only when the current fill space is a known name whose
                        // converter accepts these operands; otherwise, for example with a name
                        // operand to scn, the operator is kept.
                        if (fillSpace is not null && spaces.TryGetValue(fillSpace, out ScnToCmyk? fillConv)
                            && fillConv(op.Operands) is { } fillCmyk)
                        {
                            rewritten.Add(CmykOp(false, fillCmyk));
                            changed = true;
                            converted++;
                            continue;
                        }
                        break;
                    case "SC" or "SCN":
                        if (strokeSpace is not null && spaces.TryGetValue(strokeSpace, out ScnToCmyk? strokeConv)
                            && strokeConv(op.Operands) is { } strokeCmyk)
                        {
                            rewritten.Add(CmykOp(true, strokeCmyk));
                            changed = true;
                            converted++;
                            continue;
                        }
                        break;
                }
                rewritten.Add(op);
            }
            // Returning null for an untouched stream lets callers skip writing it back.
            return changed ? rewritten : null;
        }
        // Forms are shared across pages like images, so each is rewritten once.
        var formsSeen = new HashSet<int>();
        // A page that cannot be opened for content editing is skipped, and so are the forms in its
        // resources.
        for (var index = 0; index < editor.PageIds.Count; index++)
        {
            var page = PageContentEditor.TryOpenPage(editor, index);
            if (page is null) continue;
            // A page index past the enumerated list gets an empty map, so only rg/RG are converted
            // on that page.
            var spaces = index < pageIds.Count
                ? BuildConvertibleSpaces(resolver, pageIds[index], destination, intent, converter, spaceCache)
                : new Dictionary<string, ScnToCmyk>(StringComparer.Ordinal);
            if (Rewrite(page.Read(), spaces) is { } rewritten) page.Write(rewritten, true);
            var forms = new List<ValueTuple<PdfObjectId, PdfStream>>();
            if (editor.Get(editor.PageIds[index]) is PdfDictionary pageDictionary
                && PageEditing.EffectiveResources(resolver, pageDictionary) is { } pageResources)
            {
                // The page's effective resources are wrapped so CollectFrom finds them under
                // Resources; the image list passed here is discarded, and only the forms list is
                // used.
                CollectFrom(editor, new PdfDictionary { ["Resources"] = pageResources }, [], formsSeen, 0, forms);
            }
            foreach ((PdfObjectId formId, PdfStream form) in forms)
            {
                // A form with its own Resources names its spaces there; one without uses the page's.
                var formSpaces = form.Dictionary.ContainsKey("Resources")
                    ? BuildConvertibleSpaces(resolver, formId, destination, intent, converter, spaceCache)
                    : spaces;
                byte[] content;
                // A form whose decoding throws InvalidDataException or NotSupportedException is
                // left unchanged.
                try { content = PdfStreamDecoder.Decode(form, resolver.Resolve, resolver.Options.Filters, MaxDecodedBytes); }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) { continue; }
                // A form with no replaced operator is not rewritten.
                if (Rewrite(ContentStreamParser.Parse(content), formSpaces) is not { } formOperations) continue;
                // The form keeps its entries under the same id, with its operators written unpacked as on a page.
                var raw = ContentStreamWriter.Write(formOperations);
                // Filter and DecodeParms are dropped because the new content is written
                // uncompressed; every other entry is copied as is.
                var formDictionary = new PdfDictionary();
                foreach ((var key, PdfObject value) in form.Dictionary.Entries)
                {
                    if (key is not ("Filter" or "DecodeParms")) formDictionary[key] = value;
                }
                // Length is reset to the new content size, since the old value described the
                // encoded stream.
                formDictionary["Length"] = new PdfInteger(raw.Length);
                editor.Update(formId, new PdfStream(formDictionary, raw));
            }
        }

        // Images are handled in a separate pass after all pages and forms, and their count is
        // reported apart from the operator count.
        var images = ConvertImages(editor, resolver, converter);
        return new PdfColorConversionResult(editor.Save(), converted, PdfColorConversionStatus.Converted, images);
    }

    /// <summary>
    /// Builds k for fill or K for stroke from the first four converted values; callers pass
    /// four-element arrays.
    /// </summary>
    private static ContentOperation CmykOp(bool stroke, double[] cmyk) => new(
        stroke ? "K" : "k",
        new PdfObject[] { new PdfReal(cmyk[0]), new PdfReal(cmyk[1]), new PdfReal(cmyk[2]), new PdfReal(cmyk[3]) });

    /// <summary>
    /// Yields the name only for a single name operand; anything else gives null, which clears the
    /// tracked space.
    /// </summary>
    private static string? NameOperand(IReadOnlyList<PdfObject> operands) =>
        operands.Count == 1 && operands[0] is PdfName name ? name.Value : null;

    /// <summary>
    /// Maps the page or form resources' named <c>ColorSpace</c> entries to converters for the spaces
    /// this pass understands.  Spaces shared by indirect reference are built once per
    /// conversion through the space cache.
    /// </summary>
    private static Dictionary<string, ScnToCmyk> BuildConvertibleSpaces(
        ObjectResolver resolver, PdfObjectId pageId, IccProfile destination,
        IccRenderingIntent intent, IccColorConverter converter, Dictionary<int, ScnToCmyk?> spaceCache)
    {
        // Ordinal comparison, because resource names are matched exactly against cs/CS operands.
        var result = new Dictionary<string, ScnToCmyk>(StringComparer.Ordinal);
        // A form XObject's id stands for its stream dictionary.
        if ((resolver.GetObject(pageId) is PdfStream form ? form.Dictionary : resolver.GetObject(pageId))
            is not PdfDictionary page) return result;
        PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
        // Missing resources, a missing ColorSpace entry, or one that does not resolve to a
        // dictionary yields an empty map, which disables sc/scn conversion but not rg/RG.
        if (resources is null || resources["ColorSpace"] is not { } spaceValue) return result;
        if (resolver.Resolve(spaceValue) is not PdfDictionary spaces) return result;
        foreach ((var key, PdfObject value) in spaces.Entries)
        {
            // Direct color-space arrays get -1 and are rebuilt on each call; only indirect ones
            // use the cache.
            var id = value is PdfReference reference ? reference.Id.Number : -1;
            if (id >= 0 && spaceCache.TryGetValue(id, out ScnToCmyk? cached))
            {
                // A cached null marks a space already found unconvertible, so its name stays out
                // of the map.
                if (cached is not null) result[key] = cached;
                continue;
            }
            ScnToCmyk? built = BuildSpace(resolver, resolver.Resolve(value), destination, intent, converter);
            if (id >= 0) spaceCache[id] = built;
            if (built is not null) result[key] = built;
        }
        return result;
    }

    private static ScnToCmyk? BuildSpace(ObjectResolver resolver, PdfObject? resolved,
        IccProfile destination, IccRenderingIntent intent, IccColorConverter converter)
    {
        // Only array-form spaces with a family name and at least one parameter reach a builder;
        // bare names and other families such as Indexed or Pattern yield null.
        if (resolved is not PdfArray array || array.Count < 2
            || resolver.Resolve(array[0]) is not PdfName family) return null;
        return family.Value switch
        {
            "ICCBased" => BuildIccBased(resolver, array, destination, intent),
            "Separation" => BuildSeparation(resolver, array, destination, intent, converter),
            "DeviceN" => BuildDeviceN(resolver, array, destination, intent, converter),
            _ => null
        };
    }

    /// <summary>
    /// Four-component ICC spaces pass their operands through; three-component spaces go
    /// through a chain built from the embedded profile.  Other component counts are skipped.
    /// </summary>
    private static ScnToCmyk? BuildIccBased(ObjectResolver resolver, PdfArray array,
        IccProfile destination, IccRenderingIntent intent)
    {
        // The second array entry must resolve to the embedded profile stream, whose N entry gives
        // the component count.
        if (resolver.Resolve(array[1]) is not PdfStream iccStream) return null;
        // A missing or non-integer N counts as 0, and the space is skipped.
        long components = iccStream.Dictionary["N"] is { } nValue
            && resolver.Resolve(nValue) is PdfInteger n ? n.Value : 0;
        if (components == 4)
        {
            // The four operands become k/K operands after clamping, with no profile conversion.
            return operands => DirectCmyk(operands, 4);
        }
        if (components != 3) return null;
        // A three-component profile gets its own chain to the destination in place of the caller's
        // source profile.
        IccColorConverter? chain = BuildChain(resolver, iccStream, destination, intent);
        return chain is null ? null : operands => ChainToCmyk(operands, 3, chain);
    }

    /// <summary>
    /// Separation and DeviceN spaces evaluate their tint operands through the tintTransform
    /// and convert the result through the alternate space; spaces whose alternate or
    /// tintTransform cannot be built are skipped.
    /// </summary>
    private static ScnToCmyk? BuildSeparation(ObjectResolver resolver, PdfArray array,
        IccProfile destination, IccRenderingIntent intent, IccColorConverter converter)
    {
        // The array must hold the family, a colorant name, an alternate space and a tint
        // transform, so fewer than four entries cannot be used.
        if (array.Count < 4) return null;
        Alternate? alternate = BuildAlternate(resolver, resolver.Resolve(array[2]), destination, intent, converter);
        if (alternate is null) return null;
        // The evaluator is built for the alternate's component count, and the resulting converter
        // accepts exactly one tint operand.
        TintFunctionEvaluator? tint = TintFunctionEvaluator.TryBuild(resolver, array[3], alternate.Components);
        return tint is null ? null : operands => TintToCmyk(operands, 1, tint, alternate);
    }

    private static ScnToCmyk? BuildDeviceN(ObjectResolver resolver, PdfArray array,
        IccProfile destination, IccRenderingIntent intent, IccColorConverter converter)
    {
        // The second entry must be a non-empty array of colorant names; its length fixes how many
        // operands each sc/scn must carry.
        if (array.Count < 4
            || resolver.Resolve(array[1]) is not PdfArray names || names.Count == 0) return null;
        Alternate? alternate = BuildAlternate(resolver, resolver.Resolve(array[2]), destination, intent, converter);
        if (alternate is null) return null;
        TintFunctionEvaluator? tint = TintFunctionEvaluator.TryBuild(resolver, array[3], alternate.Components);
        return tint is null ? null : operands => TintToCmyk(operands, names.Count, tint, alternate);
    }

    /// <summary>
    /// The alternate of a tint-driven space: gray and RGB alternates cross the RGB-to-CMYK
    /// chain, CMYK alternates pass through, and RGB ICC alternates use a chain built from
    /// their own profile.
    /// </summary>
    private static Alternate? BuildAlternate(ObjectResolver resolver, PdfObject? resolved,
        IccProfile destination, IccRenderingIntent intent, IccColorConverter converter)
    {
        // Example: a Separation with a DeviceGray alternate whose tint transform yields [0.3] is
        // converted as RGB [0.3, 0.3, 0.3] through the caller's chain.
        switch (resolved)
        {
            // Gray is expanded to equal red, green and blue before crossing the caller's RGB
            // chain.
            case PdfName { Value: "DeviceGray" or "CalGray" or "G" }:
                return new Alternate(1, comps => converter.Convert([Gray(comps), Gray(comps), Gray(comps)]));
            case PdfName { Value: "DeviceRGB" or "CalRGB" or "RGB" }:
                return new Alternate(3, comps => converter.Convert([At(comps, 0), At(comps, 1), At(comps, 2)]));
            case PdfName { Value: "DeviceCMYK" or "CMYK" }:
                // Four values pass through, and missing ones are filled with 0.
                return new Alternate(4, comps => Take4(comps));
            case PdfArray alternateArray when alternateArray.Count >= 1:
                switch (resolver.Resolve(alternateArray[0]))
                {
                    // An ICCBased alternate is chosen by its N entry; only 1, 3 and 4 are
                    // accepted.
                    case PdfName { Value: "ICCBased" }
                        when alternateArray.Count >= 2
                             && resolver.Resolve(alternateArray[1]) is PdfStream altIccStream
                             && altIccStream.Dictionary["N"] is { } altNValue
                             && resolver.Resolve(altNValue) is PdfInteger altN:
                        switch (altN.Value)
                        {
                            case 4: return new Alternate(4, Take4);
                            // A one-component ICC alternate is treated as gray through the
                            // caller's chain, not through its embedded profile.
                            case 1:
                                return new Alternate(1,
                                    comps => converter.Convert([Gray(comps), Gray(comps), Gray(comps)]));
                            case 3:
                                // Returns null, which skips the whole space, when the embedded
                                // profile cannot form a three-to-four chain.
                                IccColorConverter? chain = BuildChain(resolver, altIccStream, destination, intent);
                                return chain is null ? null :
                                    new Alternate(3, comps => chain.Convert([At(comps, 0), At(comps, 1), At(comps, 2)]));
                            default: return null;
                        }
                    // Array-form CalGray and CalRGB are handled like the device names, and their
                    // parameter entries are not read.
                    case PdfName { Value: "CalGray" }:
                        return new Alternate(1, comps => converter.Convert([Gray(comps), Gray(comps), Gray(comps)]));
                    case PdfName { Value: "CalRGB" }:
                        return new Alternate(3, comps => converter.Convert([At(comps, 0), At(comps, 1), At(comps, 2)]));
                    default: return null;
                }
            default: return null;
        }
    }

    /// <summary>
    /// An empty tint result reads as 0; for example, [1.4] gives 1.
    /// </summary>
    private static double Gray(double[] comps) => comps.Length == 0 ? 0 : Math.Clamp(comps[0], 0, 1);

    /// <summary>
    /// Missing components read as 0 and present ones are clamped, so [0.5, -0.2] read at 0, 1 and 2
    /// gives 0.5, 0 and 0.
    /// </summary>
    private static double At(double[] comps, int i) => i < comps.Length ? Math.Clamp(comps[i], 0, 1) : 0;

    /// <summary>
    /// Example: [0.2, 0.3] becomes [0.2, 0.3, 0, 0].
    /// </summary>
    private static double[] Take4(double[] comps)
    {
        var cmyk = new double[4];
        for (var i = 0; i < 4; i++) cmyk[i] = At(comps, i);
        return cmyk;
    }

    private static double[]? TintToCmyk(IReadOnlyList<PdfObject> operands, int inputCount,
        TintFunctionEvaluator tint, Alternate alternate)
    {
        // An operand count other than the number of colorants leaves the operator unchanged.
        if (operands.Count != inputCount) return null;
        var input = new double[inputCount];
        for (var i = 0; i < inputCount; i++)
        {
            if (!TryNumber(operands[i], out var value)) return null;
            // Non-finite tints become 0, and the rest are clamped into 0..1 before the tint
            // transform.
            input[i] = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
        }
        var components = tint.Evaluate(input);
        // The alternate must produce exactly four values, which are clamped again into 0..1, with
        // non-finite ones set to 0.
        return alternate.ToCmyk(components) is { Length: 4 } cmyk ? Clamp4(cmyk) : null;
    }

    /// <summary>Reads exactly <paramref name="count"/> numeric operands, clamped to 0..1.</summary>
    private static double[]? DirectCmyk(IReadOnlyList<PdfObject> operands, int count)
    {
        // Used both for four-component pass-through and to prepare three inputs for a chain.
        if (operands.Count != count) return null;
        var result = new double[count];
        for (var i = 0; i < count; i++)
        {
            if (!TryNumber(operands[i], out var value)) return null;
            result[i] = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
        }
        return result;
    }

    private static double[]? ChainToCmyk(IReadOnlyList<PdfObject> operands, int count, IccColorConverter chain)
    {
        var input = DirectCmyk(operands, count);
        if (input is null) return null;
        var cmyk = chain.Convert(input);
        // A chain result of any length other than four leaves the operator unchanged.
        return cmyk.Length == 4 ? cmyk : null;
    }

    private static double[] Clamp4(double[] cmyk)
    {
        var result = new double[4];
        for (var i = 0; i < 4; i++) result[i] = double.IsFinite(cmyk[i]) ? Math.Clamp(cmyk[i], 0, 1) : 0;
        return result;
    }

    /// <summary>
    /// Builds the profile-to-destination chain from an embedded profile stream; returns null
    /// when the stream cannot be decoded or parsed, or the chain is not three-to-four channels.
    /// </summary>
    private static IccColorConverter? BuildChain(ObjectResolver resolver, PdfStream stream,
        IccProfile destination, IccRenderingIntent intent)
    {
        try
        {
            // Embedded profiles are decoded with a 2^26 byte (64 MiB) limit.
            var bytes = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, 67_108_864L);
            if (bytes.Length == 0
                || !IccProfile.TryParse(bytes, out IccProfile? profile) || profile is null) return null;
            IccColorConverter? chain = IccColorConverter.Create(profile, destination, intent);
            // A chain with any other channel counts is rejected.
            return chain is { SourceChannels: 3, DestinationChannels: 4 } ? chain : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Decodable images are re-encoded as DeviceCMYK through the conversion profiles.</summary>
    private static int ConvertImages(PdfEditor editor, ObjectResolver resolver, IccColorConverter converter)
    {
        var converted = 0;
        // Each image comes once, even when it is drawn on several pages or through several forms.
        foreach ((PdfObjectId id, PdfStream stream) in CollectImages(editor))
        {
            PdfDictionary dictionary = stream.Dictionary;
            // The ImageMask flag may be an indirect reference, so it is resolved before the test.
            if (dictionary.TryGetValue("ImageMask", out PdfObject? maskValue)
                && resolver.Resolve(maskValue) is PdfBoolean { Value: true })
            {
                continue;            // stencil masks carry no color
            }
            // A color-key Mask refers to the original color values, so such images are left as they are.
            if (dictionary.TryGetValue("Mask", out PdfObject? explicitMask)
                && Resolve(editor, explicitMask) is not PdfStream)
            {
                continue;
            }
            ValueTuple<int, int, byte[]>? decoded;
            // A decoding failure of any of these four exception types skips the image and leaves
            // it in its original color space.
            try { decoded = ImageExporter.TryDecodeRgba(resolver, stream); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException or OverflowException)
            {
                continue;
            }
            // A null result or a non-positive size skips the image.
            if (decoded is not var (width, height, rgba) || width <= 0 || height <= 0) continue;
            // Alpha carried in the image data has no place in the replacement without an SMask.
            if (!dictionary.TryGetValue("SMask", out _) && explicitMask is null && HasTranslucentPixel(rgba, (long)width * height)) continue;

            // rgba holds four bytes per pixel in red, green, blue, alpha order; alpha is not
            // written to the output.
            var pixelCount = (long)width * height;
            // checked makes an oversized buffer size throw instead of wrapping around.
            var cmyk = new byte[checked(pixelCount * 4)];
            for (long p = 0; p < pixelCount; p++)
            {
                var o = p * 4;
                // Example: a pixel 255, 128, 0 goes in as [1.0, 0.50196, 0.0].
                var cmykValues = converter.Convert([rgba[o] / 255.0, rgba[o + 1] / 255.0, rgba[o + 2] / 255.0]);
                var c = p * 4;
                cmyk[c] = ToByte(cmykValues, 0);
                cmyk[c + 1] = ToByte(cmykValues, 1);
                cmyk[c + 2] = ToByte(cmykValues, 2);
                cmyk[c + 3] = ToByte(cmykValues, 3);
            }
            // Only these entries, SMask and Mask are carried over. Any other entry of the old image
            // dictionary is not copied into the replacement.
            var updated = new PdfDictionary
            {
                ["Type"] = new PdfName("XObject"),
                ["Subtype"] = new PdfName("Image"),
                ["Width"] = new PdfInteger(width),
                ["Height"] = new PdfInteger(height),
                ["ColorSpace"] = new PdfName("DeviceCMYK"),
                ["BitsPerComponent"] = new PdfInteger(8),
                ["Filter"] = new PdfName("FlateDecode")
            };
            if (dictionary.TryGetValue("SMask", out PdfObject? sMask))
            {
                updated["SMask"] = sMask;        // the soft mask is colorspace-neutral alpha
            }
            if (explicitMask is not null)
            {
                // The mask object is reused under the new dictionary exactly as it appeared in the
                // old one.
                updated["Mask"] = explicitMask;
            }
            // The new stream replaces the old one under the same id, so references from pages and
            // forms still point at it.
            editor.Update(id, new PdfStream(updated, FlateEncoder.Encode(cmyk)));
            converted++;
        }
        return converted;
    }

    /// <summary>
    /// Reads the fourth byte of each of the first pixelCount pixels; any value below 255 counts as
    /// translucent.
    /// </summary>
    private static bool HasTranslucentPixel(byte[] rgba, long pixelCount)
    {
        for (long p = 0; p < pixelCount; p++)
        {
            if (rgba[p * 4 + 3] != 255) return true;
        }
        return false;
    }

    /// <summary>
    /// Example: 0.5 gives 127.5, which Math.Round rounds to 128 under its default
    /// round-half-to-even; a missing channel yields 0.
    /// </summary>
    private static byte ToByte(double[] cmyk, int i)
    {
        var value = i < cmyk.Length ? Math.Clamp(cmyk[i], 0, 1) : 0;
        return (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);
    }

    /// <summary>
    /// Gathers image XObjects from each page's effective resources, with one seen set across all
    /// pages so each object number appears once.
    /// </summary>
    private static List<ValueTuple<PdfObjectId, PdfStream>> CollectImages(PdfEditor editor)
    {
        var result = new List<ValueTuple<PdfObjectId, PdfStream>>();
        var seen = new HashSet<int>();
        foreach (PdfObjectId id in editor.PageIds)
        {
            if (editor.Get(id) is PdfDictionary page)
            {
                PdfDictionary? inherited = PageEditing.EffectiveResources(editor.Document.Resolver, page);
                // Without effective resources the page dictionary itself is passed, and
                // CollectFrom looks for its own Resources entry.
                CollectFrom(editor, inherited is null ? page : new PdfDictionary { ["Resources"] = inherited },
                    result, seen, 0);
            }
        }
        return result;
    }

    private static void CollectFrom(PdfEditor editor, PdfDictionary container,
        List<ValueTuple<PdfObjectId, PdfStream>> result, HashSet<int> seen, int depth,
        List<ValueTuple<PdfObjectId, PdfStream>>? forms = null)
    {
        // Limits form nesting to depth 8, and the seen set stops a form that draws itself from
        // being visited again.
        if (depth > 8) return;
        if (Resolve(editor, container.TryGetValue("Resources", out PdfObject? resources) ? resources : null)
            is not PdfDictionary res) return;
        if (Resolve(editor, res.TryGetValue("XObject", out PdfObject? xobjects) ? xobjects : null)
            is not PdfDictionary xObjects) return;
        foreach ((var _, PdfObject value) in xObjects.Entries)
        {
            // Only indirectly referenced XObjects are collected, since an object id is needed to
            // update them.
            if (value is not PdfReference reference) continue;
            if (editor.Get(reference) is not PdfStream xObject) continue;
            if (Resolve(editor, xObject.Dictionary.TryGetValue("Subtype", out PdfObject? subtype) ? subtype : null)
                is not PdfName name) continue;
            if (name.Value == "Image")
            {
                // seen holds object numbers only, without the generation.
                if (seen.Add(reference.Id.Number)) result.Add((reference.Id, xObject));
            }
            else if (name.Value == "Form" && seen.Add(reference.Id.Number))
            {
                forms?.Add((reference.Id, xObject));
                CollectFrom(editor, xObject.Dictionary, result, seen, depth + 1, forms);
            }
        }
    }

    /// <summary>
    /// Resolves one level of indirection through the editor; any other object is returned as given.
    /// </summary>
    private static PdfObject? Resolve(PdfEditor editor, PdfObject? o) => o is PdfReference r ? editor.Get(r) : o;

    private static bool TryReadRgb(IReadOnlyList<PdfObject> operands, out double r, out double g, out double b)
    {
        r = g = b = 0;
        if (operands.Count != 3) return false;
        return TryNumber(operands[0], out r) && TryNumber(operands[1], out g) && TryNumber(operands[2], out b);
    }

    /// <summary>
    /// Accepts integer and real operands only; names, strings and null give false.
    /// </summary>
    private static bool TryNumber(PdfObject? value, out double number)
    {
        switch (value)
        {
            case PdfReal real: number = real.Value; return true;
            case PdfInteger integer: number = integer.Value; return true;
            default: number = 0; return false;
        }
    }

    /// <summary>
    /// Turns sc/scn operands into four CMYK values, or into null when the operands do not fit,
    /// which keeps the operator as written.
    /// </summary>
    private delegate double[]? ScnToCmyk(IReadOnlyList<PdfObject> operands);

    /// <summary>A parsed tint-driven color space: channel count plus tint-values-to-CMYK conversion.</summary>
    private sealed record Alternate(int Components, Func<double[], double[]> ToCmyk);
}
