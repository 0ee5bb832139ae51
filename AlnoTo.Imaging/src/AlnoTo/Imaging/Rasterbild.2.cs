namespace AlnoTo.Imaging;

/// <summary>
/// Dekodierung über die Formate hinweg: jedes selbst gelesene Format zu RGBA8.
/// </summary>
public static class Rasterbild {
    /// <summary>Erkennt das Format an den ersten Byten.</summary>
    public static Rasterformat Erkenne(ReadOnlySpan<byte> span) {
        // JPEG beginnt mit ff d8.
        if (span.Length >= 2 && span[0] == 0xff && span[1] == 0xd8) return Rasterformat.Jpeg;
        // PNG beginnt mit der Acht-Byte-Signatur; geprüft werden ihre ersten vier Byte.
        if (span.Length >= 8 && span[0] == 0x89 && span[1] == 'P' && span[2] == 'N' && span[3] == 'G') return Rasterformat.Png;
        // TIFF beginnt mit II oder MM und 42 (BigTIFF 43) in der jeweiligen Byte-Ordnung;
        // ein DNG ist ebenfalls ein TIFF und wird hier herausgesucht.
        if (span.Length >= 4 && ((span[0] == 'I' && span[1] == 'I' && (span[2] == 42 || span[2] == 43) && span[3] == 0) ||
                                  (span[0] == 'M' && span[1] == 'M' && span[2] == 0 && (span[3] == 42 || span[3] == 43)))) {
            // A DNG has the TIFF signature, so it is separated here.
            return DngReader.IsDng(span) ? Rasterformat.Dng : Rasterformat.Tiff;
        }
        // GIF: GIF87a oder GIF89a.
        if (span.Length >= 6 && span[0] == 'G' && span[1] == 'I' && span[2] == 'F' && span[3] == '8' && (span[4] == '7' || span[4] == '9') && span[5] == 'a') {
            return Rasterformat.Gif;
        }
        // WebP: RIFF....WEBP. RIFF allein tragen auch AVI und WAV, darum wird WEBP mitgeprüft.
        if (span.Length >= 12 && span[0] == 'R' && span[1] == 'I' && span[2] == 'F' && span[3] == 'F' &&
            span[8] == 'W' && span[9] == 'E' && span[10] == 'B' && span[11] == 'P') {
            return Rasterformat.WebP;
        }
        // ANI, der animierte Cursor.
        if (AniDecoder.IstAni(span)) return Rasterformat.Ani;
        // HEIF und AVIF: ein ISO-BMFF-Kasten 'ftyp' ab Byte 4; die Marke prüft erst der Dekoder.
        if (span.Length >= 12 && span[4] == 'f' && span[5] == 't' && span[6] == 'y' && span[7] == 'p') return Rasterformat.Heif;
        // JPEG XL: der nackte Strom 0xff 0x0a, oder der Behälter, dessen erstes Fach eine
        // JXL-Angabe ist (die bekannte Zwölf-Byte-Folge).
        if (JpegXlContainer.IsJpegXl(span)) return Rasterformat.JpegXl;
        // JPEG 2000, 0xff 0x4f 0xff 0x51 im Strom, 0x6a 0x50 0x20 0x20 im Behälter.
        if (span.Length >= 4 && span[0] == 0xff && span[1] == 0x4f && span[2] == 0xff && span[3] == 0x51 ||
            span.Length >= 12 && span[4] == 0x6a && span[5] == 0x50 && span[6] == 0x20 && span[7] == 0x20) {
            // && binds tighter than ||, so each alternative carries its own length check. The
            // container form tests the box type at bytes 4 to 7.
            return Rasterformat.Jpeg2000;
        }
        // ICO und CUR: zwei Nullbyte, Typ 1 oder 2, eine Bildanzahl über null, deren
        // Verzeichnis in die Datei passt.
        if (span.Length >= 22 && span[0] == 0 && span[1] == 0 && (span[2] == 1 || span[2] == 2) && span[3] == 0 &&
            (span[4] | (span[5] << 8)) > 0 && 6 + (span[4] | (span[5] << 8)) * 16 <= span.Length) {
            // Beyond the zero bytes there is no real signature, so the directory must also fit: 6
            // header bytes plus 16 per image, which is 38 bytes for two images. This weak test
            // runs only after the stricter signatures.
            return Rasterformat.Ico;
        }
        // PSD: die Signatur 8BPS.
        if (span.Length >= 26 && span[0] == '8' && span[1] == 'B' && span[2] == 'P' && span[3] == 'S') return Rasterformat.Psd;
        // PNM: P1 bis P6.
        if (span.Length >= 2 && span[0] == 'P' && span[1] >= '1' && span[1] <= '6') return Rasterformat.Pnm;
        // BMP: die Signatur BM.
        if (span.Length >= 26 && span[0] == 0x42 && span[1] == 0x4D) return Rasterformat.Bmp;
        // ICNS: die Signatur icns.
        if (span.Length >= 8 && span[0] == 0x69 && span[1] == 0x63 && span[2] == 0x6E && span[3] == 0x73) return Rasterformat.Icns;
        // TGA hat keine Signatur am Anfang und wird darum zuletzt geprüft.
        if (span.Length >= 18 && LooksLikeTga(span)) return Rasterformat.Tga;
        // This is reached only when no test matched, including the TGA heuristic.
        throw new InvalidDataException("Unbekanntes Bildformat (weder JPEG, PNG, TIFF, GIF, WebP, JPEG 2000, BMP, ICO, PSD, PNM, TGA, ICNS noch HEIF/HEIC).");
    }

    /// <summary>Dekodiert die Formate, die hier selbst gelesen werden, zu RGBA.</summary>
    public static RgbaImage Dekodiere(Rasterformat format, ReadOnlyMemory<byte> data) => format switch {
        Rasterformat.Dng => DngReader.Decode(data.Span),
        Rasterformat.Gif => GifDecoder.Decode(data),
        Rasterformat.WebP => WebPDecoder.Decode(data),
        // ANI: das erste Bild der Animation.
        Rasterformat.Ani => AniDecoder.Decode(data).Frames[0].Image,
// HEIF and JPEG XL are decoded only when those codecs are in the build (symbols HEIF, JPEGXL; see AlnoTo.Imaging/README.md).
#if HEIF
        Rasterformat.Heif => HeifDecoder.Parse(data) switch {
            { Pixels: { } heif } => heif,
            var info => throw new NotSupportedException("HEIF/HEIC nicht einbettbar: " + info.Message)
        },
#endif
#if JPEGXL
        Rasterformat.JpegXl => FromJpegXl(data),
#endif
        Rasterformat.Jpeg2000 => FromJpeg2000(data),
        Rasterformat.Ico => IcoDecoder.Decode(data),
        Rasterformat.Psd => PsdDecoder.Decode(data),
        Rasterformat.Pnm => PnmDecoder.Decode(data),
        Rasterformat.Bmp => BmpDecoder.Decode(data),
        Rasterformat.Icns => IcnsDecoder.Decode(data),
        Rasterformat.Tga => TgaDecoder.Decode(data),
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "JPEG, PNG und TIFF werden nicht zu RGBA dekodiert.")
    };

    /// <summary>Breite und Höhe eines Bildes; JPEG, PNG und TIFF über ihre Kopfdaten.</summary>
    public static (int Width, int Height) Masse(ReadOnlyMemory<byte> data) {
        // Unrecognised data throws here before any reader runs.
        Rasterformat format = Erkenne(data.Span);
        switch (format) {
            case Rasterformat.Jpeg: {
                JpegKopf header = JpegKopf.Lies(data.Span);
                return (header.Breite, header.Hoehe);
            }
            case Rasterformat.Png: {
                PngChunks png = PngDecoder.ReadChunks(data.Span);
                if (MussDekodiert(png)) PngDecoder.DecodeSamples(png);
                return (png.Width, png.Height);
            }
            case Rasterformat.Tiff: {
                TiffBild tiff = TiffBild.Parse(data);
                return (tiff.Width, tiff.Height);
            }
            default: {
                // Formats without a header reader here are fully decoded just to learn their size.
                RgbaImage image = Dekodiere(format, data);
                return (image.Width, image.Height);
            }
        }
    }

    /// <summary>Der Alphakanal, ein Byte je Pixel, mit Breite und Höhe; null, wenn das Bild voll deckt.</summary>
    public static (byte[] Alpha, int Width, int Height)? Deckkraft(ReadOnlyMemory<byte> data) {
        Rasterformat format = Erkenne(data.Span);
        switch (format) {
            // JPEG and TIFF are reported as opaque without being read.
            case Rasterformat.Jpeg or Rasterformat.Tiff:
                return null; // kein Alpha
            case Rasterformat.Png: {
                PngChunks png = PngDecoder.ReadChunks(data.Span);
                // A PNG without an alpha colour type, transparency data or interlacing returns
                // null without decoding.
                if (!MussDekodiert(png)) return null; // ohne Alpha und Transparenz
                PngSamples s = PngDecoder.DecodeSamples(png);
                return s.Alpha is null ? null : (s.Alpha, s.Width, s.Height);
            }
            default: {
                RgbaImage image = Dekodiere(format, data);
                int count = image.Width * image.Height;
                var alpha = new byte[count];
                bool transparent = false;
                // The loop never stops early, because the whole alpha array is returned.
                for (int i = 0; i < count; i++) { alpha[i] = image.Pixels[i * 4 + 3]; transparent |= alpha[i] != 255; }
                return transparent ? (alpha, image.Width, image.Height) : null;
            }
        }
    }

    /// <summary>
    /// Ob ein PNG erst dekodiert werden muss: bei Alpha, Transparenzangabe oder Zeilensprung.
    /// </summary>
    public static bool MussDekodiert(PngChunks png) {
        ArgumentNullException.ThrowIfNull(png);
        // Colour types 4 and 6 are grayscale with alpha and RGBA in PNG.
        return png.ColorType is 4 or 6 || png.Transparency is not null || png.Interlaced;
    }

#if JPEGXL
    private static RgbaImage FromJpegXl(ReadOnlyMemory<byte> data) {
        JpegXlDecodedImage image = JpegXlDecoder.Decode(data.Span);
        int channels = image.SamplesPerPixel;
        // For example, 16-bit samples give shift 8, so 0xABCD becomes 0xAB. Below 8 bits the shift
        // is negative, and values are only clamped, not scaled up.
        int shift = image.BitsPerSample - 8; // die Bits über acht fallen weg
        var rgba = new byte[image.Width * image.Height * 4];
        for (int i = 0; i < image.Width * image.Height; i++) {
            // Samples are interleaved with SamplesPerPixel per pixel. Alpha sits after the colour
            // channels, and a negative AlphaChannel means there is none.
            int at = i * channels;
            byte r = Auf8Bit(image.Samples[at], shift);
            // A single colour channel is gray and is copied to green and blue.
            byte g = image.ColourChannels == 1 ? r : Auf8Bit(image.Samples[at + 1], shift);
            byte b = image.ColourChannels == 1 ? r : Auf8Bit(image.Samples[at + 2], shift);
            byte a = 255;
            if (image.AlphaChannel >= 0)
                a = Auf8Bit(image.Samples[at + image.ColourChannels + image.AlphaChannel], shift);
            rgba[i * 4] = r; rgba[i * 4 + 1] = g; rgba[i * 4 + 2] = b; rgba[i * 4 + 3] = a;
        }
        return new RgbaImage(image.Width, image.Height, rgba);
    }

    /// <summary>Bringt eine Probe auf 8 Bit: die Bits über acht fallen weg, dann wird auf 0 bis 255 begrenzt.</summary>
    private static byte Auf8Bit(int wert, int schub) => schub > 0 ? (byte)Math.Clamp(wert >> schub, 0, 255) : (byte)Math.Clamp(wert, 0, 255);

#endif
    private static RgbaImage FromJpeg2000(ReadOnlyMemory<byte> data) {
        Jpeg2000Image image = Jpeg2000ImageDecoder.Decode(data.Span);
        int wieWolle = image.Width * image.Height;
        var rgba = new byte[wieWolle * 4];
        for (int i = 0; i < wieWolle; i++) {
            byte r, g, b;
            // Samples are clamped, not rescaled, so values above 255 saturate. Alpha is taken only
            // with exactly four components; any other count stays opaque.
            if (image.Components >= 3) {
                r = Clamp(image.Samples[0][i]);
                g = Clamp(image.Samples[1][i]);
                b = Clamp(image.Samples[2][i]);
            } else {
                byte gray = Clamp(image.Samples[0][i]);
                r = g = b = gray;
            }
            rgba[i * 4] = r; rgba[i * 4 + 1] = g; rgba[i * 4 + 2] = b;
            rgba[i * 4 + 3] = image.Components == 4 ? Clamp(image.Samples[3][i]) : (byte)255;
        }
        return new RgbaImage(image.Width, image.Height, rgba);
    }

    /// <summary>Begrenzt auf 0 bis 255.</summary>
    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>
    /// Ob die Byte nach einem TGA aussehen: die Fußzeile einer TGA-2.0-Datei oder ein stimmiger Kopf
    /// (Bildtyp 1 bis 3 oder 9 bis 11, Pixeltiefe 8/15/16/24/32, Breite und Höhe positiv,
    /// Farbtabellentyp 0 oder 1).
    /// </summary>
    private static bool LooksLikeTga(ReadOnlySpan<byte> span) {
        // Die Fußzeile von TGA 2.0 steht in den letzten 18 Byte; geprüft werden ihre ersten drei.
        if (span.Length >= 44 && span[^18] == 'T' && span[^17] == 'R' && span[^16] == 'U') {
            return true;
        }
        // Sonst der Kopf:
        byte tgaTyp = span[2];
        byte bitsProPixel = span[16];
        int w = span[12] | (span[13] << 8);
        int h = span[14] | (span[15] << 8);
        bool typOk = tgaTyp is 1 or 2 or 3 or 9 or 10 or 11;
        bool depthOk = bitsProPixel is 8 or 15 or 16 or 24 or 32;
        // sizeOk also carries the colour map type test, so a size alone does not pass.
        bool sizeOk = w > 0 && h > 0 && span[1] <= 1; // Farbtabellentyp 0 oder 1
        return typOk && depthOk && sizeOk;
    }
}
