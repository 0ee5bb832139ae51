/*
 * Recognises a raster format from its leading bytes and routes decoding, size queries and opacity
 * queries by that format. Erkenne is the entry point for Masse and Deckkraft, and Dekodiere
 * dispatches to one decoder per format. JPEG and TIFF are never decoded here, and PNG is handled
 * at chunk level. JPEG XL and JPEG 2000 results are converted to RGBA locally by clamping their
 * samples to 8 bits. TGA has no signature, so it is tested last through a header plausibility
 * check.
 */
namespace AlnoTo.Imaging;

/// <summary>Erkennt ein Standbild an seiner Kennung, dekodiert es nach RGBA und liefert Maße und
/// Deckkraft. JPEG, PNG und TIFF werden hier nur vermessen, nicht dekodiert. Akzeptierte Eingabe
/// ist immer ein geladenes Byte-Array.</summary>
public static class Rasterbild
{
    public static Rasterformat Erkenne(ReadOnlySpan<byte> span)
    {
        // Signatures are tested in a fixed order and the first match wins, so a byte pattern
        // shared by two formats goes to the earlier one.
        if (span.Length >= 2 && span[0] == 0xFF && span[1] == 0xD8) return Rasterformat.Jpeg;
        if (span.Length >= 8 && span[0] == 0x89 && span[1] == 0x50 && span[2] == 0x4E && span[3] == 0x47) return Rasterformat.Png;
        if (span.Length >= 4 && (
            span[0] == 0x49 && span[1] == 0x49 && span[2] is 0x2a or 0x2b && span[3] == 0x00 ||
            span[0] == 0x4D && span[1] == 0x4D && span[2] == 0x00 && span[3] is 0x2a or 0x2b))
            return DngReader.IsDng(span) ? Rasterformat.Dng : Rasterformat.Tiff;
        if (span.Length >= 6 && span[0] == 0x47 && span[1] == 0x49 && span[2] == 0x46 && span[3] == 0x38 &&
            span[4] is 0x37 or 0x39 && span[5] == 0x61) return Rasterformat.Gif;
        if (span.Length >= 12 && span[0] == 0x52 && span[1] == 0x49 && span[2] == 0x46 && span[3] == 0x46 &&
            span[8] == 0x57 && span[9] == 0x45 && span[10] == 0x42 && span[11] == 0x50) return Rasterformat.WebP;
        if (AniDecoder.IstAni(span)) return Rasterformat.Ani;
        // An ISO base media "ftyp" box at offset 4 is taken as HEIF. The JPEG XL test comes after
        // it, and ANI is checked before it.
        if (span.Length >= 12 && span[4] == 0x66 && span[5] == 0x74 && span[6] == 0x79 && span[7] == 0x70)
            return Rasterformat.Heif;
        if (JpegXlContainer.IsJpegXl(span)) return Rasterformat.JpegXl;
        if ((span.Length >= 4 && span[0] == 0xFF && span[1] == 0x4F && span[2] == 0xFF && span[3] == 0x51) ||
            (span.Length >= 12 && span[4] == 0x6A && span[5] == 0x50 && span[6] == 0x20 && span[7] == 0x20))
            return Rasterformat.Jpeg2000;
        // An icon directory needs reserved zero, type 1 or 2, and a nonzero image count whose
        // 16-byte entries after the 6-byte header fit in the data.
        if (span.Length >= 22 && span[0] == 0 && span[1] == 0 && span[2] is 1 or 2 && span[3] == 0 &&
            (span[4] | (span[5] << 8)) > 0 && 6 + (span[4] | (span[5] << 8)) * 16 <= span.Length)
            return Rasterformat.Ico;
        if (span.Length >= 26 && span[0] == 0x38 && span[1] == 0x42 && span[2] == 0x50 && span[3] == 0x53)
            return Rasterformat.Psd;
        // PNM is "P" followed by a digit from 1 to 6.
        if (span.Length >= 2 && span[0] == 0x50 && span[1] >= 0x31 && span[1] <= 0x36)
            return Rasterformat.Pnm;
        if (span.Length >= 26 && span[0] == 0x42 && span[1] == 0x4D) return Rasterformat.Bmp;
        if (span.Length >= 8 && span[0] == 0x69 && span[1] == 0x63 && span[2] == 0x6E && span[3] == 0x73)
            return Rasterformat.Icns;
        // Anything that matched no signature is tried as TGA, and if that fails the input is
        // rejected.
        if (span.Length >= 18 && TgaKopfOk(span)) return Rasterformat.Tga;
        throw new InvalidDataException("Format nicht erkannt.");
    }

    /// <summary>
    /// JPEG, PNG and TIFF have no case here and throw ArgumentOutOfRangeException; a HEIF parse
    /// without pixels is reported with the parser's message.
    /// </summary>
    public static RgbaImage Dekodiere(Rasterformat format, ReadOnlyMemory<byte> data) => format switch
    {
        Rasterformat.Dng => DngReader.Decode(data.Span),
        Rasterformat.Gif => GifDecoder.Decode(data),
        Rasterformat.WebP => WebPDecoder.Decode(data),
        // Bei ANI ist das Standbild der erste Rahmen.
        Rasterformat.Ani => AniDecoder.Decode(data).Frames[0].Image,
        Rasterformat.Heif => HeifDecoder.Parse(data) is var h && h.Pixels is { } p
            ? p : throw new NotSupportedException("Kein HEIF/AVIF dekodierbar: " + h.Message),
        Rasterformat.JpegXl => JpegXlToRgba(data),
        Rasterformat.Jpeg2000 => Jpeg2000ToRgba(data),
        Rasterformat.Ico => IcoDecoder.Decode(data),
        Rasterformat.Psd => PsdDecoder.Decode(data),
        Rasterformat.Pnm => PnmDecoder.Decode(data),
        Rasterformat.Bmp => BmpDecoder.Decode(data),
        Rasterformat.Icns => IcnsDecoder.Decode(data),
        Rasterformat.Tga => TgaDecoder.Decode(data),
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Format wird hier nicht dekodiert."),
    };

    public static (int Breite, int Hoehe) Masse(ReadOnlyMemory<byte> data)
    {
        var format = Erkenne(data.Span);
        switch (format)
        {
            case Rasterformat.Jpeg:
                // JPEG and TIFF sizes come from their headers without decoding pixels.
                var kopf = JpegKopf.Lies(data.Span);
                return (kopf.Breite, kopf.Hoehe);
            case Rasterformat.Png:
                var png = PngDecoder.ReadChunks(data.Span);
                // For PNGs that need a full decode the samples are decoded too, but the returned
                // size always comes from the chunk data.
                if (MussDekodiert(png)) PngDecoder.DecodeSamples(png);
                return (png.Width, png.Height);
            case Rasterformat.Tiff:
                var tiff = TiffBild.Parse(data);
                return (tiff.Width, tiff.Height);
            default:
                // Übrige Formate: vollständig dekodieren.
                var bild = Dekodiere(format, data);
                return (bild.Width, bild.Height);
        }
    }

    /// <summary>Deckkraft je Pixel als <c>byte[w*h]</c> samt Maßen, falls das Bild nicht vollständig
    /// deckend ist, sonst <c>null</c>. JPEG und TIFF liefern immer <c>null</c>.</summary>
    public static (byte[] Ergebnis, int Breite, int Hoehe)? Deckkraft(ReadOnlyMemory<byte> data)
    {
        var format = Erkenne(data.Span);
        switch (format)
        {
            case Rasterformat.Jpeg or Rasterformat.Tiff:  // ohne Alpha: kein Aufwand
                return null;
            case Rasterformat.Png:
                var png = PngDecoder.ReadChunks(data.Span);
                // A PNG without an alpha colour type, a transparency chunk or interlacing reports
                // no transparency, and the samples are never decoded.
                if (!MussDekodiert(png)) return null;
                var samples = PngDecoder.DecodeSamples(png);
                // An interlaced PNG whose decoded samples carry no alpha also yields null.
                return samples.Alpha is { } a ? (a, samples.Width, samples.Height) : null;
            default:
                // Übrige Formate: vollständig dekodieren.
                var bild = Dekodiere(format, data);
                var n = bild.Width * bild.Height;
                var alpha = new byte[n];
                var vollDeckend = false;
                for (var i = 0; i < n; i++)
                {
                    alpha[i] = bild.Pixels[i * 4 + 3];
                    // The flag turns true on the first pixel whose alpha is not 255, so the alpha
                    // array is returned only when at least one pixel is not fully opaque.
                    vollDeckend |= alpha[i] != 255;
                }
                return vollDeckend ? (alpha, bild.Width, bild.Height) : null;
        }
    }

    /// <summary>Ob ein PNG Alpha, Transparenz oder Interlacing trägt und deshalb vollständig
    /// dekodiert werden muss.</summary>
    public static bool MussDekodiert(PngChunks png)
    {
        ArgumentNullException.ThrowIfNull(png);
        var ct = png.ColorType;
        // PNG colour types 4 (grey with alpha) and 6 (RGBA) carry an alpha channel.
        return ct is 4 or 6 || png.Transparency != null || png.Interlaced;
    }

    private static RgbaImage JpegXlToRgba(ReadOnlyMemory<byte> b)
    {
        var image = JpegXlDecoder.Decode(b.Span);
        var samples = image.SamplesPerPixel;
        // For 16-bit samples the shift is 8, so 0xABCD becomes 0xAB. At 8 bits or fewer the value
        // is only clamped, not scaled up.
        var shift = image.BitsPerSample - 8;
        var pixels = new byte[image.Width * image.Height * 4];
        for (var i = 0; i < image.Width * image.Height; i++)
        {
            var s = i * samples;
            var r = Channel(image.Samples[s], shift);
            var g = image.ColourChannels == 1 ? r : Channel(image.Samples[s + 1], shift);
            var bl = image.ColourChannels == 1 ? r : Channel(image.Samples[s + 2], shift);
            var a = (byte)255;
            // Samples are interleaved per pixel with SamplesPerPixel values each; the alpha sample
            // sits after the colour samples at AlphaChannel.
            if (image.AlphaChannel >= 0) a = Channel(image.Samples[s + image.ColourChannels + image.AlphaChannel], shift);
            pixels[i * 4] = r;
            pixels[i * 4 + 1] = g;
            pixels[i * 4 + 2] = bl;
            pixels[i * 4 + 3] = a;
        }
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>Über 8 Bit nach rechts schieben, sonst nur auf 0 bis 255 begrenzen.</summary>
    private static byte Channel(int v, int shift)
        => (byte)(shift > 0 ? Math.Clamp(v >> shift, 0, 255) : Math.Clamp(v, 0, 255));

    /// <summary>JPEG 2000 → RGBA: ab drei Komponenten Farbe, sonst Grau; bei genau vier
    /// Komponenten ist die vierte Alpha.</summary>
    private static RgbaImage Jpeg2000ToRgba(ReadOnlyMemory<byte> b)
    {
        // Here Samples holds one array per component, indexed by pixel, unlike the interleaved
        // JPEG XL layout.
        var image = Jpeg2000ImageDecoder.Decode(b.Span);
        var pixels = new byte[image.Width * image.Height * 4];
        for (var i = 0; i < image.Width * image.Height; i++)
        {
            byte r, g, bl;
            if (image.Components >= 3)
            {
                r = Jp2Channel(image.Samples[0][i]);
                g = Jp2Channel(image.Samples[1][i]);
                bl = Jp2Channel(image.Samples[2][i]);
            }
            else
                r = g = bl = Jp2Channel(image.Samples[0][i]);
            pixels[i * 4] = r;
            pixels[i * 4 + 1] = g;
            pixels[i * 4 + 2] = bl;
            pixels[i * 4 + 3] = image.Components == 4 ? Jp2Channel(image.Samples[3][i]) : (byte)255;
        }
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// Values are clamped to 0 to 255 without any scaling for higher bit depths.
    /// </summary>
    private static byte Jp2Channel(int v) => (byte)Math.Clamp(v, 0, 255);

    /// <summary>TGA hat keine feste Kennung; die Kopfprüfung prüft Bildtyp, Bittiefe, Maße und
    /// Farbtabellentyp, sodass <see cref="Erkenne"/> nichts anderes annimmt, als
    /// <see cref="Dekodiere"/> dekodieren kann.</summary>
    private static bool TgaKopfOk(ReadOnlySpan<byte> b)
    {
        // 44 bytes is the smallest input holding an 18-byte header and a 26-byte footer, whose
        // signature starts 18 bytes from the end.
        if (b.Length >= 44 && b[^18] == 0x54 && b[^17] == 0x52 && b[^16] == 0x55)
            return true;  // Fuß „TRUEVISION“
        // All header fields are little-endian. Byte 2 is the image type, 1 to 3 uncompressed and 9
        // to 11 RLE. Byte 16 is the bits per pixel, and bytes 12 to 15 hold width and height.
        var imageType = b[2];
        var bpp = b[16];
        var width = b[12] | (b[13] << 8);
        var height = b[14] | (b[15] << 8);
        return imageType is 1 or 2 or 3 or 9 or 10 or 11 &&
            bpp is 8 or 15 or 16 or 24 or 32 &&
            width > 0 && height > 0 &&
            b[1] <= 1;  // Farbtabellentyp 0 oder 1
    }
}
