/*
 * Decodes a JBIG2 segment stream into one page bitmap. The optional globals stream is walked first
 * with the same page reference and the same symbol and pattern dictionaries, so segments in the
 * main data can use dictionaries defined there. Each segment is located from its header and data
 * length, dispatched on its type, and then stepped past, and unrecognised types are ignored.
 * Dictionary segments are stored under their segment number, while region segments are decoded and
 * combined onto the page.
 */
namespace AlnoTo.Imaging;

public static class Jbig2Decoder
{
    public static Jbig2Bitmap Decode(ReadOnlyMemory<byte> data)
    {
        return Decode(data, ReadOnlyMemory<byte>.Empty);
    }

    public static Jbig2Bitmap Decode(ReadOnlyMemory<byte> data, ReadOnlyMemory<byte> globals)
    {
        Jbig2Bitmap? page = null;
        var symbols = new Dictionary<uint, IReadOnlyList<Jbig2Bitmap>>();
        var patterns = new Dictionary<uint, IReadOnlyList<Jbig2Bitmap>>();
        if (!globals.IsEmpty)
        {
            Decode(globals.Span, ref page, symbols, patterns);
        }

        Decode(data.Span, ref page, symbols, patterns);
        // Page is still null only when neither stream held a page information segment or any
        // region segment.
        return page ?? throw new InvalidDataException("JBIG2 data does not include a page information segment.");
    }

    private static void Decode(
        ReadOnlySpan<byte> span,
        ref Jbig2Bitmap? page,
        Dictionary<uint, IReadOnlyList<Jbig2Bitmap>> symbols,
        Dictionary<uint, IReadOnlyList<Jbig2Bitmap>> patterns)
    {
        int offset = 0;
        while (offset < span.Length)
        {
            Jbig2SegmentHeader header = Jbig2SegmentReader.ReadHeader(span, offset);
            int dataOffset = offset + header.HeaderLength;
            // A data length of all ones is rejected because the loop needs a stated length to find
            // the next header.
            if (header.DataLength == uint.MaxValue)
            {
                throw new NotSupportedException("JBIG2 unknown-length segments are not supported for standalone stream decoding.");
            }

            // Adding a uint to an int yields a long, so a huge length cannot wrap before this
            // bounds check, and after it the cast back to int at the end of the loop fits.
            long next = dataOffset + header.DataLength;
            if (next > span.Length)
            {
                throw new InvalidDataException("JBIG2 segment data extends beyond the end of the stream.");
            }

            ReadOnlySpan<byte> segmentData = span.Slice(dataOffset, (int)header.DataLength);
            switch (header.Type)
            {
                case 48:
                {
                    // A page information segment replaces any page built earlier, so regions
                    // composed before it are discarded.
                    Jbig2PageInfo info = Jbig2PageInfo.Read(segmentData);
                    if (info.Height == uint.MaxValue)
                    {
                        throw new NotSupportedException("Unknown-height JBIG2 pages are not supported for image decoding.");
                    }

                    page = new Jbig2Bitmap((int)info.Width, (int)info.Height);
                    // With default pixel 1 every page pixel is set first, and later regions are
                    // combined over that background.
                    if (info.DefaultPixel == 1)
                    {
                        for (int y = 0; y < page.Height; y++)
                        {
                            for (int x = 0; x < page.Width; x++)
                            {
                                page.Set(x, y, 1);
                            }
                        }
                    }

                    break;
                }
                case 36:
                case 38:
                case 39:
                {
                    Jbig2GenericRegionSegmentResult result = Jbig2GenericRegionSegment.Decode(segmentData);
                    // Without a prior page information segment the page is sized to the region's
                    // far corner: a 20 by 30 region at X 10, Y 5 gives a 30 by 35 page. Later
                    // regions are clipped to this size.
                    page ??= new Jbig2Bitmap(
                        result.RegionInfo.X + (int)result.RegionInfo.Width,
                        result.RegionInfo.Y + (int)result.RegionInfo.Height);
                    Compose(page, result.Bitmap, result.RegionInfo);
                    break;
                }
                case 0:
                {
                    // Input symbols are the referred-to dictionaries concatenated in referral
                    // order, so a symbol's index depends on that order.
                    IReadOnlyList<Jbig2Bitmap> inputSymbols = CollectSymbols(header.ReferredToSegments, symbols);
                    symbols[header.SegmentNumber] = Jbig2SymbolDictionary.DecodeSegment(segmentData, inputSymbols);
                    break;
                }
                case 4:
                case 6:
                case 7:
                {
                    IReadOnlyList<Jbig2Bitmap> inputSymbols = CollectSymbols(header.ReferredToSegments, symbols);
                    Jbig2TextRegionSegmentResult result = Jbig2TextRegionSegment.Decode(segmentData, inputSymbols);
                    page ??= new Jbig2Bitmap(
                        result.RegionInfo.X + (int)result.RegionInfo.Width,
                        result.RegionInfo.Y + (int)result.RegionInfo.Height);
                    Compose(page, result.Bitmap, result.RegionInfo);
                    break;
                }
                case 16:
                    patterns[header.SegmentNumber] = Jbig2PatternDictionarySegment.Decode(segmentData);
                    break;
                case 20:
                case 22:
                case 23:
                {
                    // Halftone regions look only in the pattern dictionaries, which are stored
                    // apart from the symbol dictionaries.
                    IReadOnlyList<Jbig2Bitmap> inputPatterns = CollectSymbols(header.ReferredToSegments, patterns);
                    Jbig2HalftoneRegionSegmentResult result = Jbig2HalftoneRegionSegment.Decode(segmentData, inputPatterns);
                    page ??= new Jbig2Bitmap(
                        result.RegionInfo.X + (int)result.RegionInfo.Width,
                        result.RegionInfo.Y + (int)result.RegionInfo.Height);
                    Compose(page, result.Bitmap, result.RegionInfo);
                    break;
                }
            }

            offset = (int)next;
        }
    }

    /// <summary>
    /// Referred-to segments with no stored entry add nothing instead of failing, so the combined
    /// list holds only matched dictionaries.
    /// </summary>
    private static IReadOnlyList<Jbig2Bitmap> CollectSymbols(
        uint[] referredSegments,
        Dictionary<uint, IReadOnlyList<Jbig2Bitmap>> symbols)
    {
        var result = new List<Jbig2Bitmap>();
        foreach (uint referred in referredSegments)
        {
            if (symbols.TryGetValue(referred, out IReadOnlyList<Jbig2Bitmap>? value))
            {
                result.AddRange(value);
            }
        }

        return result;
    }

    /// <summary>
    /// Clips the region to the page row by row and column by column, then merges each pixel with
    /// the page using the region's combination operator.
    /// </summary>
    private static void Compose(Jbig2Bitmap page, Jbig2Bitmap region, Jbig2RegionSegmentInfo info)
    {
        int op = info.CombinationOperator;
        for (int y = 0; y < region.Height; y++)
        {
            int pageY = info.Y + y;
            if ((uint)pageY >= (uint)page.Height)
            {
                continue;
            }

            for (int x = 0; x < region.Width; x++)
            {
                int pageX = info.X + x;
                if ((uint)pageX >= (uint)page.Width)
                {
                    continue;
                }

                int source = region.Get(x, y);
                int destination = page.Get(pageX, pageY);
                // For 0/1 pixels, 0 is OR, 1 AND, 2 XOR and 3 XNOR (destination 1 and source 0
                // give 1 - 1 = 0), and any other value replaces the page pixel with the source.
                int output = op switch
                {
                    0 => destination | source,
                    1 => destination & source,
                    2 => destination ^ source,
                    3 => 1 - (destination ^ source),
                    _ => source,
                };
                page.Set(pageX, pageY, output);
            }
        }
    }
}
