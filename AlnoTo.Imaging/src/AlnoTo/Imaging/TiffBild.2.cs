/*
 * Decodes a TIFF byte buffer into an immutable image of interleaved samples, or wraps 8-bit
 * samples the caller has already prepared. Parse checks the byte-order mark and the header, then
 * hands the first directory to Decode. Decode validates the tags and allocates the output buffer.
 * It then calls ReadPlane once per plane; ReadPlane walks strips, or delegates to ReadTiles. Each
 * block goes through ReadBlock and Decompress, and StoreRow writes its rows into the buffer.
 * Planar input is interleaved as it is stored. Inversion for photometric 0 and the colour map come
 * last, after all planes are filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Ein dekodiertes TIFF-Bild: Reihen von Sample-Bytes, eine Ebene nach der anderen, die Kanaele eines
/// Pixels nacheinander.
/// </summary>
public sealed class TiffBild
{
    /// <summary>
    /// Obergrenze fuer die Bildflaeche, in Pixeln (64 Millionen). Sie wird geprueft, bevor der
    /// Bildpuffer angelegt wird.
    /// </summary>
    public const int MaxPixels = 64_000_000;

    /// <summary>
    /// Always interleaved pixel by pixel, one sample (16-bit: two big-endian bytes) per channel,
    /// row-major from the top-left pixel.
    /// </summary>
    private readonly byte[] _samples;
    /// <summary>
    /// Non-null only for indexed images; both construction paths drop any palette for other colour
    /// spaces.
    /// </summary>
    private readonly byte[]? _palette;

    /// <summary>
    /// Stores the arrays by reference without copying; Samples and Palette expose the same arrays
    /// read-only, so callers of FromSamples must not modify them afterwards.
    /// </summary>
    private TiffBild(int width, int height, TiffColorSpace colorSpace, int bitsPerSample, byte[] samples, byte[]? palette)
    {
        Width = width;
        Height = height;
        ColorSpace = colorSpace;
        BitsPerSample = bitsPerSample;
        _samples = samples;
        _palette = palette;
    }

    /// <summary>Breite in Pixeln.</summary>
    public int Width { get; }

    /// <summary>Hoehe in Pixeln.</summary>
    public int Height { get; }

    /// <summary>Der Farbraum der angelieferten Bytes.</summary>
    public TiffColorSpace ColorSpace { get; }

    /// <summary>
    /// Bits je Sample: <c>8</c> oder <c>16</c> (16-Bit-Samples liegen als Big-Endian vor).
    /// </summary>
    public int BitsPerSample { get; }

    /// <summary>Kanaele je Pixel (1 Grau/Palette · 3 RGB · 4 CMYK).</summary>
    public int ComponentCount => ColorSpace switch
    {
        TiffColorSpace.Rgb => 3,
        TiffColorSpace.Cmyk => 4,
        _ => 1,
    };

    /// <summary>Die Bildwerte, Breite × Hoehe Pixel zu <see cref="ComponentCount"/> Samples.</summary>
    public ReadOnlyMemory<byte> Samples => _samples;

    /// <summary>Die Farbtabelle (3 Bytes je Eintrag, RGB) bei <see cref="TiffColorSpace.Indexed"/>, sonst leer.</summary>
    public ReadOnlyMemory<byte> Palette => _palette ?? ReadOnlyMemory<byte>.Empty;

    /// <summary>Baut ein <see cref="TiffBild"/> aus fertigen 8-Bit-Sample-Bytes.</summary>
    public static TiffBild FromSamples(int width, int height, TiffColorSpace colorSpace, byte[] samples, byte[]? palette)
    {
        // Validation runs before any use of the arrays, so a bad call never yields a half-built
        // image.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(samples);

        // Mirrors ComponentCount; Gray and Indexed both fall to the default of one channel.
        var components = colorSpace switch
        {
            TiffColorSpace.Rgb => 3,
            TiffColorSpace.Cmyk => 4,
            _ => 1,
        };
        // Computed in long so large dimensions cannot wrap; e.g. 4 × 3 RGB expects 4·3·3 = 36
        // bytes and any other length throws.
        var expected = (long)width * height * components;
        if (samples.Length != expected)
        {
            throw new ArgumentException($"Erwartet {expected} Sample-Bytes, erhalten {samples.Length}.", nameof(samples));
        }

        // The palette length must be a positive multiple of three, e.g. 768 bytes for 256 RGB
        // entries; the entry count is not matched against the sample values.
        if (colorSpace == TiffColorSpace.Indexed && (palette == null || palette.Length == 0 || palette.Length % 3 != 0))
        {
            throw new ArgumentException("Ein Palettenbild braucht eine RGB-Farbtabelle (3 Bytes je Eintrag).", nameof(palette));
        }

        // BitsPerSample is fixed at 8 here, because this path only accepts one byte per sample.
        return new TiffBild(
            width, height, colorSpace, 8, samples,
            colorSpace == TiffColorSpace.Indexed ? palette : null);
    }

    // --- Dekodieren -----------------------------------------------------

    private const int TagImageWidth = 256;
    /// <summary>
    /// TIFF tag identifiers used as keys into the directory dictionary returned by TiffDirectory.
    /// </summary>
    private const int TagImageLength = 257;
    private const int TagBitsPerSample = 258;
    private const int TagCompression = 259;
    private const int TagPhotometric = 262;
    private const int TagFillOrder = 266;
    private const int TagStripOffsets = 273;
    private const int TagT4Options = 292;
    private const int TagSamplesPerPixel = 277;
    private const int TagRowsPerStrip = 278;
    private const int TagStripByteCounts = 279;
    private const int TagPlanarConfiguration = 284;
    private const int TagPredictor = 317;
    private const int TagColorMap = 320;
    private const int TagTileWidth = 322;
    private const int TagTileLength = 323;
    private const int TagTileOffsets = 324;
    private const int TagTileByteCounts = 325;
    private const int TagExtraSamples = 338;
    private const int TagJpegTables = 347;

    /// <summary>
    /// Dekodiert ein vollstaendiges TIFF zu einem Bild. Die Bildflaeche wird geprueft, bevor der
    /// Bildpuffer angelegt wird.
    /// </summary>
    /// <exception cref="InvalidDataException">Die Bytes sind kein verwertbares TIFF.</exception>
    /// <exception cref="NotSupportedException">
    /// Das TIFF ist gueltig, aber in einer Form, die der Dekoder nicht unterstuetzt.
    /// </exception>
    public static TiffBild Parse(ReadOnlyMemory<byte> data)
    {
        // Eight bytes is the smallest classic header: two byte-order bytes, two magic bytes, four
        // offset bytes.
        var span = data.Span;
        if (span.Length < 8)
        {
            throw new InvalidDataException("Kein TIFF (Datei zu kurz fuer den Header).");
        }

        bool bigEndian;
        // This early check gives a specific error for a wrong byte-order mark; TryReadHeader then
        // supplies the byte order actually used from here on.
        if (span[0] == 0x49 && span[1] == 0x49)
        {
            bigEndian = false; // II — Intel, Little-Endian.
        }
        else if (span[0] == 0x4D && span[1] == 0x4D)
        {
            bigEndian = true; // MM — Motorola, Big-Endian.
        }
        else
        {
            throw new InvalidDataException("Kein TIFF (weder II- noch MM-Byte-Reihenfolge).");
        }

        // Besides the byte order, this yields the offset of the first directory and whether the
        // file is BigTIFF (magic 43), which changes how the directory is read.
        if (!TiffDirectory.TryReadHeader(span, out bigEndian, out var firstOffset, out var bigTiff))
        {
            throw new InvalidDataException("Kein TIFF (Magic-Zahl 42 bzw. 43 fehlt).");
        }

        // Only the first directory is decoded; the result is the tag dictionary consumed by
        // Decode.
        var ifds = TiffDirectory.Read(span, firstOffset, bigEndian, bigTiff);
        return Decode(span, ifds, bigEndian);
    }

    /// <summary>
    /// Liest ein Verzeichnis ueber <see cref="TiffDirectory"/>.
    /// </summary>
    private static Dictionary<int, TiffTagEntry> ReadIfd(ReadOnlySpan<byte> span, long offset, bool bigEndian)
    {
        // Reads a directory in the classic layout, as it passes no BigTIFF flag.
        return TiffDirectory.Read(span, offset, bigEndian);
    }

    /// <summary>Wie <see cref="TiffDirectory.TypeSize"/>.</summary>
    private static int TypeSize(int type)
    {
        return TiffDirectory.TypeSize(type);
    }

    /// <summary>
    /// Liest die Werte eines Eintrags — <see cref="TiffDirectory.ReadValues"/>.
    /// </summary>
    private static long[] ReadValues(ReadOnlySpan<byte> span, TiffTagEntry tag, bool bigEndian)
    {
        return TiffDirectory.ReadValues(span, tag, bigEndian);
    }

    /// <summary>
    /// Each call passes the value to use when the tag is absent, e.g. compression 1, planar
    /// configuration 1 and photometric -1, so that a missing photometric tag ends in the
    /// unsupported-photometric error.
    /// </summary>
    private static long Scalar(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int tag, bool bigEndian, long fallback)
    {
        return TiffDirectory.Scalar(span, tags, tag, bigEndian, fallback);
    }

    /// <summary>
    /// Baut aus den Ifd-Fakten das Bild. Die Flaeche wird geprueft, bevor der Bildpuffer angelegt wird.
    /// </summary>
    private static TiffBild Decode(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian)
    {
        // A missing width or height falls back to 0 and is rejected by the next check.
        var width = Scalar(span, tags, TagImageWidth, bigEndian, 0);
        var height = Scalar(span, tags, TagImageLength, bigEndian, 0);
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException("TIFF ohne gueltige Bildmasse.");
        }
        // width and height are long, so the product cannot overflow here; e.g. 10000 × 7000 = 70
        // 000 000 exceeds the limit and throws before allocation.
        if (width > MaxPixels || height > MaxPixels || width * height > MaxPixels)
        {
            throw new InvalidDataException($"TIFF ist zu gross: {width}x{height} Pixel ueberschreitet die Grenze von {MaxPixels} Pixeln.");
        }

        var photometric = Scalar(span, tags, TagPhotometric, bigEndian, -1);
        // Compression 1 means uncompressed and is the fallback when the tag is missing.
        var compression = Scalar(span, tags, TagCompression, bigEndian, 1);
        var planarConfig = Scalar(span, tags, TagPlanarConfiguration, bigEndian, 1);
        if (compression == 6)
        {
            throw new NotSupportedException("TIFF mit old-style-JPEG (Kompression 6) wird nicht unterstuetzt — nur die neue Form (Kompression 7, JPEG-in-TIFF). Die alte Form ist seit TIFF Technical Note #2 abgekuendigt.");
        }
        // Compression 7 is the newer JPEG-in-TIFF form; the shared JPEGTables are read only for it
        // and stay empty otherwise.
        var isJpeg = compression == 7;
        // Gemeinsame JPEG-Tabellen, nur von JPEG-in-TIFF genutzt.
        var jpegTables = isJpeg ? ReadTagBytes(span, tags, TagJpegTables) : [];

        // 1 means chunky (channels interleaved in each block), 2 means planar (one plane per
        // channel, stored one after another).
        if (planarConfig is not (1 or 2))
        {
            throw new NotSupportedException($"TIFF mit PlanarConfiguration {planarConfig} wird nicht unterstuetzt (der Standard kennt nur 1 und 2).");
        }

        // Any non-empty ExtraSamples entry is refused, because the colour-space table below counts
        // only colour channels.
        if (tags.TryGetValue(TagExtraSamples, out var extraTag) && extraTag.Count > 0)
        {
            throw new NotSupportedException("TIFF mit ExtraSamples (Alpha-/Zusatzkanal, etwa RGBA) wird nicht unterstuetzt.");
        }

        // Without a BitsPerSample tag the TIFF default of one value of 1 bit applies; this also
        // makes samplesPerPixel default to 1.
        var bitsPerSampleValues = tags.TryGetValue(TagBitsPerSample, out var bitsTag)
            ? ReadValues(span, bitsTag, bigEndian) : [1];
        // All channels must share one depth, because the output buffer uses a single sample width.
        var bits = bitsPerSampleValues.Length > 0 ? bitsPerSampleValues[0] : 1;
        foreach (var value in bitsPerSampleValues)
        {
            if (value != bits)
            {
                throw new NotSupportedException("TIFF mit unterschiedlichen Bittiefen je Kanal wird nicht unterstuetzt.");
            }
        }

        if (bits is not (1 or 2 or 4 or 8 or 16))
        {
            throw new NotSupportedException(
                $"TIFF mit {bits} Bit je Kanal wird nicht unterstuetzt — unterstuetzt sind 1, 2, 4, 8 und 16 Bit. " +
                "Die krummen Tiefen 6, 10, 12, 14, 24 und 32 Bit bleiben bewusst aussen vor: sie sind praktisch " +
                "bedeutungslos, und es gab keinen unabhaengigen Leser, gegen den sich eine Umsetzung haette belegen " +
                "lassen.");
        }

        // Falls back to the number of BitsPerSample values, so an RGB file with three entries of 8
        // and no SamplesPerPixel tag gets 3.
        var samplesPerPixel = (int)Scalar(span, tags, TagSamplesPerPixel, bigEndian, bitsPerSampleValues.Length);
        if (samplesPerPixel <= 0)
        {
            throw new InvalidDataException("TIFF mit ungueltigem SamplesPerPixel.");
        }

        // YCbCr is accepted only for JPEG, where it is mapped to RGB, so the decoded pixels are
        // taken to be RGB already.
        var effectivePhotometric = isJpeg && photometric == 6 ? 2 : photometric; // JPEG-in-TIFF, YCbCr → RGB
        var (colorSpace, expectedComponents) = effectivePhotometric switch
        {
            0 or 1 => (TiffColorSpace.Gray, 1),
            2 => (TiffColorSpace.Rgb, 3),
            3 => (TiffColorSpace.Indexed, 1),
            5 => (TiffColorSpace.Cmyk, 4),
            4 => throw new NotSupportedException("TIFF-Transparenzmasken (Photometric 4) werden nicht unterstuetzt."),
            6 => throw new NotSupportedException("TIFF im YCbCr-Farbraum (Photometric 6) wird nur zusammen mit JPEG-Kompression (7) unterstuetzt."),
            8 or 9 or 10 => throw new NotSupportedException("TIFF im CIELab-Farbraum wird nicht unterstuetzt."),
            _ => throw new NotSupportedException($"TIFF mit Photometric {photometric} wird nicht unterstuetzt."),
        };
        var planarConfigIsPlanar = planarConfig == 2;
        // In planar files each block carries one channel, so StoreRow reads one sample per pixel
        // from it.
        var componentsPerPlane = planarConfigIsPlanar ? 1 : samplesPerPixel;

        if (isJpeg)
        {
            // JPEG-in-TIFF liegt mit genau 8 Bit je Kanal vor, als Graustufen oder RGB.
            if (bits != 8) { throw new NotSupportedException($"JPEG-in-TIFF hat 8 Bit je Kanal, angegeben wurde {bits}."); }
            // Combined with the checks above, JPEG output is 8-bit with one or three channels.
            if (colorSpace is not (TiffColorSpace.Gray or TiffColorSpace.Rgb)) { throw new NotSupportedException("JPEG-in-TIFF wird nur fuer Graustufen und RGB/YCbCr unterstuetzt (nicht CMYK/Palette)."); }
        }

        // The channel count must match the colour space exactly, e.g. photometric 2 with 4 samples
        // is refused.
        if (samplesPerPixel != expectedComponents)
        {
            throw new NotSupportedException(
                $"TIFF mit Photometric {photometric} und {samplesPerPixel} Kanaelen wird nicht unterstuetzt " +
                $"(erwartet {expectedComponents}).");
        }

        // Sub-byte depths are packed several samples per byte and only unpacked for single-channel
        // images.
        if (bits < 8 && colorSpace != TiffColorSpace.Gray && colorSpace != TiffColorSpace.Indexed)
        {
            throw new NotSupportedException($"TIFF mit {bits} Bit je Kanal wird nur fuer Graustufen und Palettenbilder unterstuetzt.");
        }

        var predictor = Scalar(span, tags, TagPredictor, bigEndian, 1);
        // This check runs before the general predictor check, so a 16-bit file with predictor 2
        // gets the more specific message.
        if (predictor == 2 && bits != 8)
        {
            throw new NotSupportedException("TIFF-Praediktor 2 wird nur bei 8 Bit je Kanal unterstuetzt.");
        }
        if (predictor is not (1 or 2))
        {
            throw new NotSupportedException($"TIFF-Praediktor {predictor} wird nicht unterstuetzt (nur 1 und 2).");
        }
        if (isJpeg && predictor != 1)
        {
            throw new NotSupportedException("JPEG-in-TIFF verwendet keinen TIFF-Praediktor (nur 1 ist gueltig).");
        }

        // 16-Bit-Samples bleiben bei 16 Bit, alle anderen Tiefen werden zu 8 Bit.
        var (outputBits, bytesPerSample) = bits == 16 ? (16, 2) : (8, 1);
        // Total channels in the output, used by StoreRow as the stride between pixels.
        var totalChannels = samplesPerPixel;
        // Planar files need one ReadPlane pass per channel; chunky files a single pass that fills
        // all channels at once.
        var planeCount = planarConfigIsPlanar ? samplesPerPixel : 1;

        // Non-null only for CCITT compressions 3 and 4; fax data decodes to one bit per pixel,
        // hence the bilevel gray requirement just after.
        var contexts = ComputeCcittContext(span, tags, bigEndian, compression);
        if (contexts.HasValue)
        {
            if (bits != 1 || colorSpace != TiffColorSpace.Gray)
            {
                throw new NotSupportedException("CCITT-Fax-Kompression wird nur fuer Bilevel-Bilder (1 Bit, Graustufen) unterstuetzt.");
            }
        }

        // Allocated only after every check above, so oversized or unsupported files fail before
        // memory is committed; e.g. 100 × 50 RGB at 16 bits is 100·50·3·2 = 30 000 bytes.
        var samples = new byte[width * height * samplesPerPixel * bytesPerSample];

        for (var plane = 0; plane < planeCount; plane++)
        {
            // Each pass fills its own channel slot of every pixel (planar) or all slots (chunky),
            // so together the passes cover the whole buffer.
            ReadPlane(span, tags, bigEndian, compression, (int)width, (int)height, componentsPerPlane, (int)bits, bytesPerSample,
                plane, planeCount, totalChannels, (int)predictor,
                colorSpace == TiffColorSpace.Gray, jpegTables, contexts,
                samples);
        }

        // Runs only after all planes are stored, on the uniform output format; photometric 0
        // (WhiteIsZero) is turned into the black-is-zero convention used by Gray.
        if (photometric == 0)
        {
            Invert(samples, outputBits);
        }

        byte[]? palette = null;
        if (colorSpace == TiffColorSpace.Indexed)
        {
            // Palette depth follows the sample depth: a 4-bit indexed image needs a 16-entry
            // colour map.
            palette = ReadColorMap(span, tags, bigEndian, (int)bits);
        }

        return new TiffBild((int)width, (int)height, colorSpace, outputBits, samples, palette);
    }

    /// <summary>
    /// 16-bit samples are inverted as whole big-endian values, not byte by byte.
    /// </summary>
    private static void Invert(byte[] samples, int outputBits)
    {
        if (outputBits == 16)
        {
            for (var o = 0; o + 1 < samples.Length; o += 2)
            {
                // E.g. bytes 0x01 0x02 give 258, and 65535 − 258 = 65277, stored as 0xFE 0xFD.
                var max = 65535 - ((samples[o] << 8) | samples[o + 1]);
                samples[o] = (byte)(max >> 8);
                samples[o + 1] = (byte)max;
            }
            return;
        }

        for (var o = 0; o < samples.Length; o++)
        {
            // 8-bit values mirror around 255, so 0 becomes 255 and 200 becomes 55.
            samples[o] = (byte)(255 - samples[o]);
        }
    }

    /// <summary>
    /// Die Ifd-Fakten der CCITT-Kompressionen 2/3/4; fuer andere Kompressionen <c>null</c>.
    /// </summary>
    private static CcittContext? ComputeCcittContext(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian, long compression)
    {
        // Non-fax compressions get null, which ReadPlane and Decompress take as "no CCITT
        // decoding".
        if (compression is not (2 or 3 or 4))
        {
            return null;
        }

        if (compression == 2)
        {
            throw new NotSupportedException("TIFF mit CCITT Modified Huffman (Kompression 2) wird nicht unterstuetzt — nur Group 4 (Kompression 4) und Group 3 1D (Kompression 3 ohne 2D-Kodierung). Fuer Modified Huffman gibt es kein unabhaengiges Orakel, gegen das sich eine Umsetzung belegen liesse.");
        }

        int k;
        bool byteAlign;
        if (compression == 4)
        {
            // K = -1 selects Group 4 in Decompress; Group 4 uses no byte alignment here.
            k = -1;
            byteAlign = false;
        }
        else
        {
            var t4Options = Scalar(span, tags, TagT4Options, bigEndian, 0);
            // Bit 0 of T4Options marks 2D coding, which is refused; only 1D Group 3 (K = 0)
            // remains.
            if ((t4Options & 0x1) != 0)
            {
                throw new NotSupportedException("TIFF mit CCITT Group 3 gemischt 2D (T4Options Bit 0) wird nicht unterstuetzt — nur Group 3 1D und Group 4. Fuer den gemischten 2D-Modus gibt es kein unabhaengiges Orakel.");
            }
            k = 0;
            // Bit 2 of T4Options requests fill bits so that each coded row starts on a byte
            // boundary.
            byteAlign = (t4Options & 0x4) != 0;
        }

        // FillOrder 2 means the least significant bit comes first; such data is bit-reversed with
        // the BitReverse table before decoding.
        var reverseBits = Scalar(span, tags, TagFillOrder, bigEndian, 1) == 2;
        // BlackIs1 is set for WhiteIsZero files, which are flipped afterwards through the
        // photometric-0 inversion. BlackIsZero files keep black as 0.
        var blackIs1 = Scalar(span, tags, TagPhotometric, bigEndian, -1) == 0;
        return new CcittContext(k, BlackIs1: blackIs1, byteAlign, reverseBits);
    }

    /// <summary>
    /// Liest die Bilddaten einer Ebene — Streifen oder Kacheln, Kompression gesetzt.
    /// </summary>
    private static void ReadPlane(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian, long compression,
        int width, int height, int channelsPerPlane, int bits, int bytesPerSample,
        int planeIndex, int planeCount, int totalChannels,
        int predictor, bool stretchSubByte, byte[] jpegTables, CcittContext? ccitt,
        byte[] samples)
    {
        // The presence of TileWidth alone decides between the tile and strip layouts.
        if (tags.ContainsKey(TagTileWidth))
        {
            if (ccitt.HasValue)
            {
                throw new NotSupportedException("TIFF mit CCITT-Fax-Kompression in Kacheln wird nicht unterstuetzt — nur in Streifen.");
            }
            ReadTiles(span, tags, bigEndian, compression, width, height, channelsPerPlane, bits, bytesPerSample,
                planeIndex, planeCount, totalChannels, predictor, stretchSubByte, jpegTables, samples);
            return;
        }

        if (!tags.TryGetValue(TagStripOffsets, out var offsetsTag))
        {
            throw new InvalidDataException("TIFF ohne StripOffsets.");
        }
        var stripOffsets = ReadValues(span, offsetsTag, bigEndian);
        if (!tags.TryGetValue(TagStripByteCounts, out var countsTag))
        {
            throw new InvalidDataException("TIFF ohne StripByteCounts.");
        }
        var stripByteCounts = ReadValues(span, countsTag, bigEndian);
        // Offsets and byte counts are matched by index, so their counts must be equal and
        // non-zero.
        if (stripOffsets.Length != stripByteCounts.Length || stripOffsets.Length == 0)
        {
            throw new InvalidDataException("TIFF: StripOffsets und StripByteCounts passen nicht zusammen.");
        }

        // RowsPerStrip outside 1..height (missing, zero or the common "infinite" value) is treated
        // as a single strip for the whole plane.
        var rowsPerStrip = Scalar(span, tags, TagRowsPerStrip, bigEndian, height);
        if (rowsPerStrip <= 0 || rowsPerStrip > height)
        {
            rowsPerStrip = height;
        }
        // Ceiling division; e.g. height 100 with 32 rows per strip gives 4 strips, the last
        // holding 4 rows.
        var stripsPerPlane = (height + rowsPerStrip - 1) / rowsPerStrip;
        // Planar files list all strips of plane 0 first, then plane 1, and so on; 4 strips per
        // plane for RGB expects 12 entries.
        var expectedStrips = stripsPerPlane * planeCount;
        if (stripOffsets.Length != expectedStrips)
        {
            throw new InvalidDataException($"TIFF: {stripOffsets.Length} Streifen, aus Hoehe, RowsPerStrip und Ebenenzahl folgen aber {expectedStrips}.");
        }

        // Rows are padded to whole bytes; e.g. width 10 at 1 bit and one channel needs (10 + 7) /
        // 8 = 2 bytes.
        var rowBytes = ((long)width * channelsPerPlane * bits + 7) / 8;

        for (var strip = 0; strip < stripsPerPlane; strip++)
        {
            // Index into the offset list; plane 1, strip 2 with 4 strips per plane is entry 6.
            var i = (int)(planeIndex * stripsPerPlane + strip);
            // The last strip may be shorter, so the expected size and the row loop both use this
            // clipped height.
            var stripHeight = (int)Math.Min(rowsPerStrip, height - strip * rowsPerStrip);

            // Fax options are built per strip because each strip is decoded as its own image of
            // stripHeight rows.
            CcittFaxOptions? ccittOptions = ccitt.HasValue
                ? new CcittFaxOptions(ccitt.Value.K, width, stripHeight, ccitt.Value.BlackIs1, ccitt.Value.ByteAlign)
                : null;
            // The expected size is the padded row length times the strip's rows; ReadBlock rejects
            // anything shorter.
            var block = ReadBlock(span, stripOffsets[i], stripByteCounts[i], compression, rowBytes * stripHeight, jpegTables,
                ccittOptions, ccitt.HasValue ? ccitt.Value.ReverseBits : false);
            if (predictor == 2)
            {
                // The predictor result replaces the block before any row is copied, so StoreRow
                // only ever sees the bytes after Predictor.Apply.
                block = AlnoTo.Kompression.Predictor.Apply(block, 2, channelsPerPlane, bits, width);
            }

            for (var y = 0; y < stripHeight; y++)
            {
                // Strips always span the full image width, so each row starts at x 0 and copies
                // width pixels.
                StoreRow(block, y * rowBytes, width, (int)(strip * rowsPerStrip + y), 0, width, width,
                    channelsPerPlane, bits, bytesPerSample, planeIndex, planeCount, totalChannels,
                    stretchSubByte, samples, bigEndian);
            }
        }
    }

    /// <summary>
    /// Gekachelte TIFFs.
    /// </summary>
    private static void ReadTiles(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian, long compression,
        int width, int height, int channelsPerPlane, int bits, int bytesPerSample,
        int planeIndex, int planeCount, int totalChannels,
        int predictor, bool stretchSubByte, byte[] jpegTables, byte[] samples)
    {
        var tileWidth = Scalar(span, tags, TagTileWidth, bigEndian, 0);
        var tileHeight = Scalar(span, tags, TagTileLength, bigEndian, 0);
        if (tileWidth <= 0 || tileHeight <= 0)
        {
            throw new InvalidDataException("TIFF mit ungueltigen Kachelmassen.");
        }
        // Guards the later int casts of tile dimensions.
        if (tileWidth > int.MaxValue || tileHeight > int.MaxValue)
        {
            throw new InvalidDataException("TIFF-Kachel ueberschreitet das Speicherbudget.");
        }
        // Falls back to the strip tags when the tile tags are missing, as some files store tile
        // offsets under them.
        if (!tags.TryGetValue(TagTileOffsets, out var offsetsTag) && !tags.TryGetValue(TagStripOffsets, out offsetsTag))
        {
            throw new InvalidDataException("Gekacheltes TIFF ohne TileOffsets bzw. StripOffsets.");
        }
        if (!tags.TryGetValue(TagTileByteCounts, out var countsTag) && !tags.TryGetValue(TagStripByteCounts, out countsTag))
        {
            throw new InvalidDataException("Gekacheltes TIFF ohne TileByteCounts bzw. StripByteCounts.");
        }
        var tileOffsets = ReadValues(span, offsetsTag, bigEndian);
        var tileByteCounts = ReadValues(span, countsTag, bigEndian);
        if (tileOffsets.Length != tileByteCounts.Length || tileOffsets.Length == 0)
        {
            throw new InvalidDataException("TIFF: TileOffsets und TileByteCounts passen nicht zusammen.");
        }

        // Tiles may overhang the image; e.g. width 100 with tiles 64 wide needs 2 columns, the
        // second holding only 36 real pixels.
        var tilesAcross = (width + tileWidth - 1) / tileWidth;
        var tilesDown = (height + tileHeight - 1) / tileHeight;
        var tilesPerPlane = tilesAcross * tilesDown;
        if (tileOffsets.Length != tilesPerPlane * planeCount)
        {
            throw new InvalidDataException($"TIFF: {tileOffsets.Length} Kacheln, aus Bildmassen, Kachelmassen und Ebenenzahl folgen aber {tilesPerPlane * planeCount}.");
        }

        // A tile row is padded to whole bytes over the full tile width, including overhang.
        var tileRowBytes = (tileWidth * channelsPerPlane * bits + 7) / 8;
        // Compared by division so the product cannot overflow; caps a single decoded tile at about
        // 256 million bytes.
        if (tileRowBytes > 256_000_000 / tileHeight)
        {
            throw new InvalidDataException("TIFF-Kachel ueberschreitet das Speicherbudget.");
        }
        var tileBytes = tileRowBytes * tileHeight;

        for (var row = 0; row < tilesDown; row++)
        {
            for (var column = 0; column < tilesAcross; column++)
            {
                // Tiles are numbered row by row within a plane, planes one after another, as with
                // strips.
                var i = (int)(planeIndex * tilesPerPlane + row * tilesAcross + column);
                // Fax options are absent here because ReadPlane refuses CCITT in tiles.
                var block = ReadBlock(span, tileOffsets[i], tileByteCounts[i], compression, tileBytes, jpegTables, default, false);
                if (predictor == 2)
                {
                    // The full tile width is the row length here, because tile rows include the
                    // overhanging pixels.
                    block = AlnoTo.Kompression.Predictor.Apply(block, 2, channelsPerPlane, bits, (int)tileWidth);
                }

                var tileStartX = (int)(column * tileWidth);
                // Only the pixels inside the image are copied; with the 100-pixel example, column
                // 1 copies min(64, 36) = 36.
                var pixelsThisTileRow = (int)Math.Min(tileWidth, width - column * tileWidth);
                for (var tileY = 0; tileY < tileHeight; tileY++)
                {
                    var outY = (int)(row * tileHeight + tileY);
                    // Tile rows below the image's last row are overhang and are skipped.
                    if (outY >= height)
                    {
                        break;
                    }
                    // Rows are stepped by the padded tile row width, so overhang bytes at the end
                    // of each row are passed over.
                    StoreRow(block, tileY * tileRowBytes, width, outY, tileStartX, pixelsThisTileRow, (int)tileWidth,
                        channelsPerPlane, bits, bytesPerSample, planeIndex, planeCount, totalChannels,
                        stretchSubByte, samples, bigEndian);
                }
            }
        }
    }

    /// <summary>
    /// Holt einen Block (Streifen oder Kachel) und entpackt ihn gemaess der Kompression.
    /// </summary>
    private static byte[] ReadBlock(ReadOnlySpan<byte> span, long offset, long count, long compression,
        long expected, byte[] jpegTables, CcittFaxOptions? ccitt, bool reverseBits)
    {
        // Written as count > length − offset so that offset + count cannot overflow.
        if (offset < 0 || count < 0 || offset > span.Length || count > span.Length - offset)
        {
            throw new InvalidDataException("TIFF-Streifen bzw. -Kachel liegt ausserhalb der Datei.");
        }
        // The casts fit into int because both values were just bounded by the span length.
        var data = Decompress(span.Slice((int)offset, (int)count), compression, expected, jpegTables, ccitt, reverseBits);
        // Longer output is accepted and its surplus ignored; shorter output means truncated or
        // corrupt data.
        if (data.Length < expected)
        {
            throw new InvalidDataException($"TIFF-Block liefert {data.Length} statt {expected} Bytes (Datei abgeschnitten?).");
        }

        return data;
    }

    /// <summary>
    /// Uebertraegt eine gelesene Blockzeile in den Bildpuffer: 8 Bit unveraendert, 16 Bit als Big-Endian,
    /// 1/2/4 Bit entpackt und bei Graustufen auf 0..255 gestreckt.
    /// </summary>
    private static void StoreRow(byte[] row, long rowStart, int imageWidth, int y, int x0,
        int pixelCount, int sourceRowPixels, int channelsPerPlane, int bits, int bytesPerSample,
        int planeIndex, int planeCount, int totalChannels, bool stretchSubByte,
        byte[] samples, bool bigEndian)
    {
        // Works per sample: the source position comes from the block row layout, the target from
        // the image coordinates.
        for (var x = 0; x < pixelCount; x++)
        {
            for (var c = 0; c < channelsPerPlane; c++)
            {
                var sourceIndex = x * channelsPerPlane + c;
                // In planar mode the block carries only the current plane's channel, which lands
                // in that channel's slot.
                var outChannel = planeCount == 1 ? c : planeIndex;
                // E.g. planar RGB, plane 2, width 10, y 1, x0 0, x 4 gives (1·10 + 4)·3 + 2 = 44;
                // at 16 bits the byte offset is 88.
                var outOffset = ((long)y * imageWidth + x0 + x) * totalChannels + outChannel;

                if (bits == 16 && bytesPerSample == 2)
                {
                    // Reads the value in the file's byte order and always writes it big-endian, as
                    // BitsPerSample promises.
                    var value = bigEndian
                        ? (ushort)((row[rowStart + sourceIndex * 2] << 8) | row[rowStart + sourceIndex * 2 + 1])
                        : (ushort)(row[rowStart + sourceIndex * 2 + 1] << 8 | row[rowStart + sourceIndex * 2]);
                    samples[outOffset * 2] = (byte)(value >> 8);
                    samples[outOffset * 2 + 1] = (byte)value;
                }
                else if (bits == 8)
                {
                    samples[outOffset] = row[rowStart + sourceIndex];
                }
                else // 1, 2 oder 4 Bit.
                {
                    // Samples are packed from the most significant bit; e.g. at 2 bits, sample 5
                    // lies in byte 1 with shift 8 − 2 − 1·2 = 4.
                    var perSample = 8 / bits;
                    var packed = row[rowStart + sourceIndex / perSample];
                    var shift = 8 - bits - (sourceIndex % perSample) * bits;
                    var code = (packed >> shift) & ((1 << bits) - 1);
                    // Gray codes are stretched to full range (2 bits: 1 → 85, 3 → 255); palette
                    // indices stay raw so they still address the colour map.
                    samples[outOffset] = stretchSubByte ? (byte)(code * 255 / ((1 << bits) - 1)) : (byte)code;
                }
            }
        }
    }

    /// <summary>
    /// Liest die Rohbytes eines Eintrags ueber <see cref="TiffDirectory"/>.
    /// </summary>
    private static byte[] ReadTagBytes(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int tag)
    {
        return TiffDirectory.ReadBytes(span, tags, tag);
    }

    /// <summary>
    /// Dekodiert den Rohstrom eines JPEG-in-TIFF-Streifens: die gemeinsamen Tabellen (JPEGTables) ohne ihr
    /// EOI voranstellen und das SOI des Streifens weglassen, sodass ein einziger JPEG-Strom entsteht.
    /// </summary>
    private static byte[] DecodeJpegStrip(ReadOnlySpan<byte> strip, byte[] jpegTables)
    {
        // The tables must start with SOI (FF D8) and end with EOI (FF D9) to be merged.
        var tablesValid = jpegTables.Length >= 4 && jpegTables[0] == 0xFF && jpegTables[1] == 0xD8
                          && jpegTables[^2] == 0xFF && jpegTables[^1] == 0xD9;
        byte[] stream;
        // E.g. tables of 100 bytes and a strip of 5000 give a stream of 98 + 4998 = 5096 bytes:
        // the tables' EOI and the strip's SOI are dropped.
        if (tablesValid && strip.Length >= 2 && strip[0] == 0xFF && strip[1] == 0xD8)
        {
            stream = new byte[jpegTables.Length - 2 + (strip.Length - 2)];
            jpegTables.AsSpan(0, jpegTables.Length - 2).CopyTo(stream);
            strip.Slice(2).CopyTo(stream.AsSpan(jpegTables.Length - 2));
        }
        else
        {
            // Without usable tables or an SOI at the strip start, the strip is decoded on its own.
            stream = strip.ToArray();
        }

        DecodedImage decoded;
        try
        {
            decoded = JpegDecoder.Decode(stream);
        }
        catch (InvalidDataException)
        {
            // Invalid data and unsupported forms pass through unchanged so callers still see the
            // two documented exception types.
            throw;
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Other decoder failures are wrapped as invalid data; out-of-memory and stack overflow
            // are left alone.
            throw new InvalidDataException("JPEG-in-TIFF-Streifen liess sich nicht dekodieren.", exception);
        }

        // The decoded pixels are returned as the block; ReadBlock then checks their length against
        // the expected strip size.
        return decoded.Pixels.ToArray();
    }

    /// <summary>
    /// Tabelle, die die Bitreihenfolge eines Bytes umkehrt (fuer FillOrder 2).
    /// </summary>
    private static readonly byte[] BitReverse = BuildBitReverse();

    /// <summary>
    /// Reads the bits of i from least to most significant and shifts each in from the right,
    /// mirroring the byte; e.g. 0x01 becomes 0x80 and 0x06 becomes 0x60.
    /// </summary>
    private static byte[] BuildBitReverse()
    {
        var table = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var mirrored = 0;
            for (var b = 0; b < 8; b++)
            {
                mirrored = (mirrored << 1) | ((i >> b) & 1);
            }
            table[i] = (byte)mirrored;
        }
        return table;
    }

    /// <summary>Kehrt die Bitreihenfolge jedes Bytes um.</summary>
    private static byte[] ReverseBits(ReadOnlySpan<byte> data)
    {
        // Works on a copy, so the input file bytes are never changed.
        var output = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            output[i] = BitReverse[data[i]];
        }
        return output;
    }

    /// <summary>
    /// Entpackt einen Block (Streifen oder Kachel) gemaess der TIFF-Kompression.
    /// </summary>
    private static byte[] Decompress(ReadOnlySpan<byte> data, long compression, long expected, byte[] jpegTables, CcittFaxOptions? ccitt, bool reverseBits)
    {
        switch (compression)
        {
            case 1:
                // Uncompressed blocks are copied so that Predictor.Apply and later steps work on
                // their own array.
                return data.ToArray();
            case 7:
                return DecodeJpegStrip(data, jpegTables);
            case 5:
            {
                try
                {
                    // Failures here are turned into NotSupportedException and not invalid data,
                    // since the message blames a different bit packing and not corruption.
                    return AlnoTo.Kompression.LzwDecoder.Decode(data, expected, true);
                }
                catch (InvalidDataException exception)
                {
                    throw new NotSupportedException(
                        "Der LZW-Streifen liess sich nicht dekodieren. Wahrscheinliche Ursache: das TIFF wurde von einem alten " +
                        "Schreiber mit LSB-zuerst gepackten LZW-Codes erzeugt (\"old-style LZW\"), die diese Bibliothek nicht " +
                        "liest.",
                        exception);
                }
            }
            case 3 or 4:
            {
                if (ccitt is not { } context)
                {
                    throw new NotSupportedException($"TIFF mit CCITT-Fax-Kompression ({compression}) ohne aufgeloesten Kontext.");
                }
                // FillOrder 2 streams are mirrored bit by bit first, because the fax decoders are
                // given the data in most-significant-bit-first order.
                var stream = reverseBits ? ReverseBits(data) : data;
                // K = 0 (Group 3 1D) and K = -1 (Group 4) come from ComputeCcittContext.
                return context.K >= 0
                    ? CcittFaxDecoder.DecodeGroup3OneDimensional(stream, context, expected)
                    : CcittFaxDecoder.DecodeGroup4(stream, context, expected);
            }
            // Both codes are zlib-wrapped Deflate in TIFF, hence ZLibStream in Inflate.
            case 8 or 32946:
                return Inflate(data, expected);
            case 32773:
                return UnpackBits(data, expected);
            default:
                throw new NotSupportedException($"TIFF mit Kompression {compression} wird nicht unterstuetzt.");
        }
    }

    private static byte[] Inflate(ReadOnlySpan<byte> data, long expected)
    {
        // The output is sized to the expected block length, so extra compressed data beyond it is
        // never decoded.
        var output = new byte[expected];
        var filled = 0;
        try
        {
            using var stream = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress);
            int read;
            // Stream.Read may return fewer bytes than asked, so reading repeats until the buffer
            // is full or the stream ends.
            while (filled < output.Length && (read = stream.Read(output, filled, output.Length - filled)) > 0)
            {
                filled += read;
            }
        }
        catch (InvalidDataException exception)
        {
            throw new InvalidDataException("TIFF-Streifen (Deflate) ist beschaedigt.", exception);
        }

        // A stream that ends early leaves the buffer part-empty, which is reported as too few
        // bytes.
        if (filled < output.Length)
        {
            throw new InvalidDataException("TIFF-Streifen (Deflate) liefert zu wenige Bytes.");
        }
        return output;
    }

    /// <summary>
    /// PackBits (TIFF-Kompression 32773): Marker-Byte n≥0 ⇒ (n+1) rohe Bytes folgen, n&lt;0 (ausser -128)
    /// ⇒ das naechste Byte wird (1-n)-mal wiederholt.
    /// </summary>
    private static byte[] UnpackBits(ReadOnlySpan<byte> data, long expected)
    {
        // The output is capped at the expected length; runs that would pass it are cut.
        var output = new byte[expected];
        var outIndex = 0;
        var pos = 0;
        while (pos < data.Length && outIndex < output.Length)
        {
            // The marker is read as signed: 0x02 gives n = 2, three literal bytes; 0xFE gives n =
            // −2, the next byte repeated three times.
            var n = (sbyte)data[pos++];
            if (n >= 0)
            {
                var count = n + 1;
                // A literal run cut off by the end of the data is shortened to what remains.
                if (pos + count > data.Length)
                {
                    count = data.Length - pos;
                }
                count = Math.Min(count, output.Length - outIndex);
                data.Slice(pos, count).CopyTo(output.AsSpan(outIndex));
                outIndex += count;
                pos += count;
            }
            else if (n != -128)
            {
                // A repeat marker as the last byte has no value to repeat, so decoding stops.
                if (pos >= data.Length)
                {
                    break;
                }
                var value = data[pos++];
                var count = Math.Min(1 - n, output.Length - outIndex);
                output.AsSpan(outIndex, count).Fill(value);
                outIndex += count;
            }
        }
        // The strip has to fill the whole expected length; a short result is treated as corrupt.
        if (outIndex < output.Length)
        {
            throw new InvalidDataException("TIFF-Streifen (PackBits) liefert zu wenige Bytes.");
        }
        return output;
    }

    /// <summary>
    /// Farbtabelle (ColorMap): 2^BitsPerSample Eintraege je Rot/Gruen/Blau als 16-Bit-Werte
    /// (<c>0..65535</c>), ein Block je Farbe, auf 8 Bit verkleinert (&gt;&gt; 8).
    /// </summary>
    private static byte[] ReadColorMap(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, bool bigEndian, int bits)
    {
        if (!tags.TryGetValue(TagColorMap, out var tag))
        {
            throw new InvalidDataException("Palettenfarbiges TIFF ohne ColorMap.");
        }
        // E.g. 8 bits gives 256 entries, so the tag has to hold exactly 768 values.
        var entries = 1 << bits;
        var values = ReadValues(span, tag, bigEndian);
        if (values.Length != entries * 3)
        {
            throw new InvalidDataException($"TIFF-ColorMap hat {values.Length} Eintraege, erwartet {entries * 3}.");
        }

        var palette = new byte[entries * 3];
        for (var i = 0; i < entries; i++)
        {
            // The tag stores all reds, then all greens, then all blues; the output interleaves
            // them as RGB triples.
            palette[i * 3 + 0] = Scale16To8(values[i]);
            palette[i * 3 + 1] = Scale16To8(values[entries + i]);
            palette[i * 3 + 2] = Scale16To8(values[2 * entries + i]);
        }
        return palette;
    }

    private static byte Scale16To8(long value)
    {
        // Keeps the high byte after clamping to the 16-bit range; e.g. 0x1234 becomes 0x12 and
        // 65535 becomes 255.
        return (byte)(Math.Clamp(value, 0, 65535) >> 8);
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> span, int offset, bool bigEndian)
    {
        return TiffDirectory.ReadUInt16(span, offset, bigEndian);
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> span, int offset, bool bigEndian)
    {
        return TiffDirectory.ReadUInt32(span, offset, bigEndian);
    }

    /// <summary>
    /// Die CCITT-Fax-Ifd-Fakten je Bilevel-Bild: <c>K</c> die Kodierung (-1 = Group 4, 0 = Group 3 1D),
    /// <c>BlackIs1</c> die Tintenform, <c>ByteAlign</c> ob Zeilen an Bytegrenzen beginnen
    /// (T4Options Bit 2, nur Group 3), <c>ReverseBits</c> die umgekehrte Bitreihenfolge (FillOrder 2).
    /// </summary>
    private readonly record struct CcittContext(int K, bool BlackIs1, bool ByteAlign, bool ReverseBits);
}
