/*
 * Builds a complete JBIG2 page as one byte array of segments: page information, one generic region
 * covering the whole bitmap, and an end-of-page segment, each framed by AppendSegment with
 * big-endian header fields. All segments are appended to one shared List<byte> in call order, so
 * the helpers must be called in page order. Encode can also ask Jbig2SymbolPageEncoder for
 * symbol-dictionary pages, with and without refinement, and then returns whichever page is
 * shortest.
 */
namespace AlnoTo.Imaging;

/// <summary>Kodiert 1-Bit-Bilder als verlustfreie JBIG2-Segmente für PDF-Streams.</summary>
public static class Jbig2Encoder
{
    /// <summary>Erzeugt einen JBIG2-PDFStream aus Seiteninformation und generischer Region.</summary>
    public static byte[] Encode(Jbig2Bitmap bitmap, Jbig2EncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // A null options argument falls back to default options; the template is checked here so a
        // bad value fails before any bytes are built.
        Jbig2EncodeOptions resolved = options ?? new Jbig2EncodeOptions();
        if (resolved.Template is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(options), resolved.Template, "Das GB-Template muss 0 bis 3 sein.");
        // Zero width or height is rejected here, although Jbig2Bitmap itself allows an empty
        // bitmap.
        if (bitmap.Width <= 0 || bitmap.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(bitmap), $"{bitmap.Width}x{bitmap.Height}", "Das Bild hat keine Flaeche.");

        List<byte> stream = new();
        AppendPageInformation(stream, bitmap.Width, bitmap.Height, 0);
        AppendGenericRegion(stream, bitmap, resolved.Template, resolved.Tpgdon, 1, resolved.Mmr);
        // Ende der Seite.
        AppendSegment(stream, 2, 49, Array.Empty<byte>(), Array.Empty<byte>());
        // MMR pages and callers without symbol dictionaries get the generic page as is; the symbol
        // encoders are tried only for arithmetic coding.
        if (!resolved.UseSymbolDictionary || resolved.Mmr)
            return stream.ToArray();
        byte[]? symbolPage = Jbig2SymbolPageEncoder.TryEncode(bitmap, resolved.Template, resolved.Tpgdon, resolved.Components);
        byte[]? refinedPage = resolved.RefineSimilarSymbols
            ? Jbig2SymbolPageEncoder.TryEncodeMitVerfeinerung(bitmap, resolved.Template, resolved.Tpgdon, resolved.Components) : null;
        byte[] genericPage = stream.ToArray();
        byte[]? page = symbolPage;
        // The shorter symbol page wins, and it is kept only if strictly shorter than the generic
        // page; e.g. symbol 900, refined 850 and generic 1000 bytes return the refined page, while
        // a tie with the generic page returns the generic one.
        if (refinedPage != null && (page == null || refinedPage.Length < page.Length)) page = refinedPage;
        return page != null && page.Length < genericPage.Length ? page : genericPage;
    }

    internal static void AppendPageInformation(List<byte> stream, int width, int height, uint segmentNumber = 0)
    {
        List<byte> payload = new();
        AddU32(payload, (uint)width);
        AddU32(payload, (uint)height);
        AddU32(payload, 0); // horizontale Auflösung unbekannt
        AddU32(payload, 0); // vertikale Auflösung unbekannt
        payload.Add(0);     // keine Seitensegmentflaggen
        AddU16(payload, 0); // keine Streifung
        AppendSegment(stream, segmentNumber, 48, payload, Array.Empty<byte>());
    }

    internal static void AppendGenericRegion(List<byte> stream, Jbig2Bitmap bitmap, int template, bool tpgdon, uint segmentNumber, bool mmr = false)
    {
        // The first 17 payload bytes are width, height, zero X and Y offsets and a
        // combination-operator byte, the layout that Jbig2RegionSegmentInfo.Read parses.
        List<byte> payload = new();
        AddU32(payload, (uint)bitmap.Width);
        AddU32(payload, (uint)bitmap.Height);
        AddU32(payload, 0); AddU32(payload, 0);
        payload.Add(0); // Kombinationsoperator ODER
        if (mmr)
        {
            // MMR payloads carry no AT-pixel bytes; the Group 4 data follows the flag byte
            // directly.
            payload.Add(1); // Flags: MMR, Template 0, kein TPGDON, keine AT-Pixel
            payload.AddRange(Jbig2GenericRegion.EncodeMmr(bitmap));
            AppendSegment(stream, segmentNumber, 39, payload, Array.Empty<byte>());
            return;
        }
        Jbig2GenericRegionParameters p = Jbig2GenericRegionParameters.Nominal(bitmap.Width, bitmap.Height, template) with { Tpgdon = tpgdon };
        // The template goes in bits 1 and 2 and TPGDON in bit 3, e.g. template 2 with TPGDON gives
        // 0x0C.
        payload.Add((byte)((template << 1) | (tpgdon ? 0x08 : 0)));
        // Writes each AT pixel as an X, Y byte pair, 8 bytes for template 0 and 2 otherwise; the
        // same parameters drive the coder, so the stored AT pixels match the coded contexts.
        for (int i = 0; i < p.AtX.Length; i++) { payload.Add((byte)p.AtX[i]); payload.Add((byte)p.AtY[i]); }
        MqEncoder encoder = new();
        Jbig2GenericRegion.Encode(encoder, bitmap, p);
        payload.AddRange(FinishWithMarker(encoder));
        AppendSegment(stream, segmentNumber, 39, payload, Array.Empty<byte>());
    }

    // Nach dem ARITH-Flush folgt der Endmarker 0xFF 0xAC.
    internal static byte[] FinishWithMarker(MqEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        byte[] coded = encoder.Finish();
        // The result is exactly two bytes longer than the flushed MQ data.
        byte[] data = new byte[coded.Length + 2];
        coded.CopyTo(data, 0);
        data[^2] = 0xFF;
        data[^1] = 0xAC;
        return data;
    }

    /// <summary>
    /// Writes a 4-byte segment number, a type byte keeping the low 6 bits, a byte holding the
    /// referred-to count in its top three bits, the referred-to bytes, one page-association byte, a
    /// 4-byte data length, and then the data.
    /// </summary>
    internal static void AppendSegment(List<byte> stream, uint segmentNumber, int type, IReadOnlyList<byte> data, IReadOnlyList<byte> referredTo, byte pageAssociation = 1)
    {
        AddU32(stream, segmentNumber);
        stream.Add((byte)(type & 0x3f));
        stream.Add((byte)((referredTo.Count & 7) << 5));
        foreach (byte value in referredTo) stream.Add(value);
        stream.Add(pageAssociation);
        AddU32(stream, (uint)data.Count);
        stream.AddRange(data);
    }

    private static void AddU32(List<byte> target, uint value)
    {
        // Big-endian, e.g. 300 becomes 00 00 01 2C.
        Span<byte> bytes = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        target.AddRange(bytes);
    }
    /// <summary>
    /// High byte first, matching AddU32.
    /// </summary>
    private static void AddU16(List<byte> target, ushort value) { target.Add((byte)(value >> 8)); target.Add((byte)value); }
}
