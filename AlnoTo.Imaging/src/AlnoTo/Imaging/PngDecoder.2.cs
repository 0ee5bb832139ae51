namespace AlnoTo.Imaging;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Dekodiert PNG-Dateien (RFC 2083 + PNG 1.2) in Safe-Code.
///
/// <para><b>Interlacing:</b> Die Adam7-Interlace-Methode wird vollstaendig
/// unterstuetzt — gelesene Zeilen werden nach dem Schema passweise ausgepackt
/// und zurueck-Interlaced.</para>
/// </summary>
public static class PngDecoder
{
    /// <summary>Obergrenze fuer die Bildflaeche (Breite mal Hoehe, in Pixeln).</summary>
    public const int MaxPixels = 64 * 1000 * 1000;
    /// <summary>Obergrenze fuer die entpackten Rohbilddaten und das Pixelband (in Bytes).</summary>
    private const long MaxPixelBytes = 128L * 1024 * 1024;
    /// <summary>Obergrenze fuer die summierten IDAT-Payload-Bytes.</summary>
    private const int MaxIdat = 64 * 1024 * 1024;

    /// <summary>Standardmaessig definierte PNG-Signatur (PNG 1.2).</summary>
    private static ReadOnlySpan<byte> Signature => new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>Prueft, ob ein Bereich mit der PNG-Signatur beginnt.</summary>
    public static bool IsPng(ReadOnlySpan<byte> data)
    => data.Length >= 8 && data[..8].SequenceEqual(Signature);

    /// <summary>
    /// Liest die Chunk-Folge ein (den Kopf, die unterstuetzten Paletten- und
    /// Transparenz-Chunks und alle IDAT-Daten, intern zusammengehaengt).
    /// Unbekannte oder nicht benoetigte Chunks werden uebersprungen.
    /// </summary>
    public static PngChunks ReadChunks(ReadOnlySpan<byte> data)
    {
        if (!IsPng(data))
        {
            throw new InvalidDataException("Kein PNG (Signatur fehlt).");
        }

        var width = 0;
        var height = 0;
        var bitDepth = 0;
        var colorType = -1;
        var interlace = 0;
        var compression = 0;
        var filter = 0;
        var haveIhdr = false;
        byte[]? palette = null;
        byte[]? transparency = null;
        var idatRanges = new List<(int Offset, int Length)>();
        long idatTotal = 0;

        var offset = 8;
        while (offset + 8 <= data.Length)
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
            // Lengths of 2^31 or more turn negative in the int cast and are rejected here; the 12
            // bytes cover length, type and CRC around the data.
            if (length < 0 || length > data.Length - offset - 12)
            {
                throw new InvalidDataException("PNG-Chunk abgeschnitten.");
            }

            var type = data.Slice(offset + 4, 4);
            var chunk = data.Slice(offset + 8, length);
            if (type.SequenceEqual("IHDR"u8))
            {
                if (length < 13)
                {
                    throw new InvalidDataException("IHDR zu kurz.");
                }

                // Widths or heights of 2^31 or more turn negative here and are rejected after the
                // loop.
                width = (int)BinaryPrimitives.ReadUInt32BigEndian(chunk);
                height = (int)BinaryPrimitives.ReadUInt32BigEndian(chunk[4..]);
                bitDepth = chunk[8];
                colorType = chunk[9];
                compression = chunk[10];
                filter = chunk[11];
                interlace = chunk[12];
                // A repeated IHDR overwrites the earlier values, so the last one wins.
                haveIhdr = true;
            }
            else if (type.SequenceEqual("PLTE"u8))
            {
                // Only the first PLTE and the first tRNS are kept; later duplicates are ignored.
                palette ??= chunk.ToArray();
            }
            else if (type.SequenceEqual("tRNS"u8))
            {
                transparency ??= chunk.ToArray();
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                // Checked before adding, with a long total, so the sum cannot overflow and the
                // limit holds across all IDAT chunks.
                if (idatTotal + length > MaxIdat)
                {
                    throw new InvalidDataException("PNG-IDAT ueberschreitet das Speicherbudget.");
                }

                idatTotal += length;
                // Only offsets are recorded, so the payload is copied once into a buffer of
                // exactly idatTotal bytes.
                idatRanges.Add((offset + 8, length));
            }
            else if (type.SequenceEqual("IEND"u8))
            {
                // Chunks after IEND are ignored; trailing bytes shorter than a chunk header also
                // end the loop.
                break;
            }

            offset += length + 12;
        }

        if (!haveIhdr || width <= 0 || height <= 0)
        {
            throw new InvalidDataException("PNG ohne gueltigen IHDR.");
        }

        if (compression != 0)
        {
            throw new NotSupportedException(
                $"PNG mit Kompressionsverfahren {compression} wird nicht unterstuetzt "
                + "(der Standard kennt nur 0 = Deflate).");
        }

        if (filter != 0)
        {
            throw new NotSupportedException(
                $"PNG mit Filterverfahren {filter} wird nicht unterstuetzt (der Standard kennt nur 0).");
        }

        if (interlace is > 1)
        {
            throw new NotSupportedException(
                $"PNG mit Interlace-Verfahren {interlace} wird nicht unterstuetzt "
                + "(der Standard kennt nur 0 = keines und 1 = Adam7).");
        }

        // Validated before the IDAT buffer is allocated.
        PruefeKopf(width, height, bitDepth, colorType, palette);

        var idat = new byte[idatTotal];
        var copied = 0;
        foreach (var (start, len) in idatRanges)
        {
            data.Slice(start, len).CopyTo(idat.AsSpan(copied));
            copied += len;
        }

        return new PngChunks(width, height, bitDepth, colorType, interlace == 1,
            palette, transparency, idat);
    }

    /// <summary>
    /// Prueft den Kopf: Breite und Hoehe gueltig und innerhalb von
    /// <see cref="MaxPixels"/>, die Kombination aus Bit-Tiefe und Farbtyp im
    /// Standard (RFC 2083, PNG 1.2) zulaessig, und bei Indexfarben eine gueltige PLTE.
    /// </summary>
    private static void PruefeKopf(int width, int height, int bitDepth, int colorType, byte[]? palette)
    {
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException("PNG ohne gueltigen IHDR.");
        }

        // The product is taken in long to avoid int overflow; e.g. 8000x8000 = 64,000,000 is still
        // allowed.
        if ((long)width * height > MaxPixels)
        {
            throw new InvalidDataException(
                $"PNG ist zu gross: {width}x{height} Pixel ueberschreitet die Grenze von {MaxPixels} Pixeln.");
        }

        ValidateColorTypeAndDepth(colorType, bitDepth);

        // Indexed-PNGs muessen eine gueltige PLTE haben.
        if (colorType == 3 && (palette == null || palette.Length < 3 || palette.Length % 3 != 0))
        {
            throw new InvalidDataException("Indexed-PNG mit fehlender/ungueltiger PLTE.");
        }
    }

    /// <summary>
    /// Dekomprimiert die Chunk-Folge zu Farbabtastwerten auf Pixelebene — ein Byte
    /// je Abtastwert (Graustufen auf 8 Bit gestreckt, Palettenindizes wie gespeichert),
    /// Alpha bzw. transparente Farben stehen im Transparenz-Band <see cref="PngSamples.Mask"/>.
    /// Fuer das .NET-Abbild ist <see cref="RgbaImage"/> (ueber <see cref="Decode"/>)
    /// der bequemere Weg.
    /// </summary>
    public static PngSamples DecodeSamples(PngChunks png)
    {
        ArgumentNullException.ThrowIfNull(png);

        // Checked again here so a PngChunks passed in directly meets the same limits as one from
        // ReadChunks.
        PruefeKopf(png.Width, png.Height, png.BitDepth, png.ColorType, png.Palette);
        if (png.Idat == null)
        {
            throw new InvalidDataException("PNG ohne Bilddaten.");
        }

        var pixels = DecodeRaw(png);
        // Fits in int because the area is at most MaxPixels.
        var count = png.Width * png.Height;
        var channels = png.Channels;

        int color;
        byte[]? inlineMask = null;
        switch (png.ColorType)
        {
            case 2 or 6:
                color = 3;
                break;
            default:
                color = 1;
                break;
        }

        byte[] colorSamples;
        switch (png.ColorType)
        {
            // Splits interleaved samples: type 6 has 4 channels with alpha at offset 3, type 4 has
            // 2 channels with alpha at offset 1.
            case 4 or 6:
                // Farbtypen mit Alpha-Kanal: Farbe und Alpha in getrennte Baender aufteilen.
                colorSamples = new byte[(long)count * color];
                inlineMask = new byte[count];
                for (var i = 0; i < count; i++)
                {
                    for (var j = 0; j < color; j++)
                    {
                        colorSamples[i * color + j] = pixels[i * channels + j];
                    }
                    inlineMask[i] = pixels[i * channels + color];
                }
                break;
            default:
                // Shares the array with pixels, so StretchGray below changes it in place.
                colorSamples = pixels;
                break;
        }

        // The stretch must come before TransparencyMask, because ScaleKey brings the tRNS key to
        // the same stretched 8-bit scale, so both sides compare equal.
        if (png.ColorType == 0)
        {
            StretchGray(colorSamples, png.BitDepth);
        }

        // Only for types without an alpha channel, which already got their mask above.
        if (png.Transparency != null && inlineMask == null)
        {
            inlineMask = TransparencyMask(
                colorSamples, count, png.ColorType, png.Transparency,
                png.Palette, png.BitDepth);
        }

        return new PngSamples(png.Width, png.Height, png.ColorType,
            colorSamples, inlineMask,
            png.ColorType == 3 ? png.Palette : null);
    }

    /// <summary>
    /// Entpackt und entfiltert die Bilddaten <i>vor</i> der farblichen Ausrichtung
    /// (Graustufenstreckung, tRNS-Farbschluessel, Palette): je Pixel
    /// <c>channels</c> Bytes, ein Byte je Abtastwert (bei 16 Bit das hoeherwertige
    /// Byte, bei 1, 2 oder 4 Bit der ungestreckte Wert). Interlaced-Bilder
    /// werden passweise ausgepackt und am Original-Bildraster ausgerichtet.
    /// </summary>
    internal static byte[] DecodeRaw(PngChunks png)
    {
        ArgumentNullException.ThrowIfNull(png);
        var width = png.Width;
        var height = png.Height;
        var bitDepth = png.BitDepth;
        var channels = png.Channels;
        var interlaced = png.Interlaced;
        long declaredPixelBytes = 0;
        // Sums filter byte plus packed row bytes over all passes; e.g. 10x10 RGB at 8 bit, not
        // interlaced: stride 30, so 10 * 31 = 310 bytes.
        var passes = interlaced ? 7 : 1;
        for (var p = 0; p < passes; p++)
        {
            var (pw, ph) = PassSize(width, height, p, interlaced);
            if (pw != 0 && ph != 0)
            {
                var passStride = ((long)pw * channels * bitDepth + 7) / 8;
                declaredPixelBytes += ph * (passStride + 1); // je Zeile ein Filter-Byte plus Zeilendaten
            }
        }
        // The first limit bounds the inflated buffer, the second the one-byte-per-sample output.
        if (declaredPixelBytes > MaxPixelBytes
            || (long)width * height * channels > MaxPixelBytes)
        {
            throw new InvalidDataException("PNG-Bild ueberschreitet das Speicherbudget.");
        }

        // Inflates exactly the declared size; any decompressed data beyond it is never read.
        var raw = Inflate(png.Idat, declaredPixelBytes);
        // One byte per sample at every bit depth, so 16-bit images take half the bytes of their
        // raw data.
        var pixels = new byte[(long)width * height * channels];

        // The offset is shared by reference across passes, because the seven Adam7 passes lie back
        // to back in the inflated buffer.
        long offset = 0;
        for (var p = 0; p < passes; p++)
        {
            var (pw, ph) = PassSize(width, height, p, interlaced);
            if (pw == 0 || ph == 0)
            {
                continue;
            }

            // The cast is within range because the total was bounded by MaxPixelBytes.
            var stride = (int)(((long)pw * channels * bitDepth + 7) / 8);
            var unfiltered = Unfilter(raw, ref offset, ph, stride, channels, bitDepth);
            
            ScatterPass(
                unfiltered, pixels, width,
                pw, ph, stride, channels, bitDepth,
                interlaced ? PassOriginX[p] : 0, interlaced ? PassOriginY[p] : 0,
                interlaced ? PassStepX[p] : 1, interlaced ? PassStepY[p] : 1);
        }

        return pixels;
    }

    /// <summary>Streckt ein Graustufenband mit weniger als 8 Bit auf den ganzen 8-Bit-Bereich.</summary>
    internal static void StretchGray(byte[] gray, int bitDepth)
    {
        ArgumentNullException.ThrowIfNull(gray);
        if (bitDepth >= 8 || bitDepth <= 0)
        {
            return;
        }

        var max = (1 << bitDepth) - 1;
        for (var i = 0; i < gray.Length; i++)
        {
            // Exact for 1, 2 and 4 bit; e.g. 2 bit: max 3, value 2 becomes 170, value 3 becomes
            // 255.
            gray[i] = (byte)((gray[i] * 255) / max);
        }
    }

    /// <summary>
    /// Wendet den tRNS-Chunk auf das Farbband an und liefert die Alpha-Maske.
    /// Null, wenn nichts transparent ist.
    /// </summary>
    internal static byte[]? TransparencyMask(byte[] color, int pixelCount, int colorType, byte[] transparency, byte[]? palette, int bitDepth)
    {
        ArgumentNullException.ThrowIfNull(color);
        ArgumentNullException.ThrowIfNull(transparency);

        byte[]? mask = null;
        switch (colorType)
        {
            case 3:
                var paletteEntries = palette?.Length / 3 ?? 0;
                for (var i = 0; i < pixelCount; i++)
                {
                    var index = color[i];
                    // Indices beyond the tRNS entries or the palette stay opaque, as do entries of
                    // 255.
                    if (index < transparency.Length && index < paletteEntries
                        && transparency[index] != 255)
                    {
                        // Allocated only at the first non-opaque pixel, so a null result means
                        // fully opaque.
                        mask ??= NeueMaske(pixelCount);
                        mask[i] = transparency[index];
                    }
                }

                break;
            case 0:
                if (transparency.Length < 2)
                {
                    return null;
                }

                // At 16 bit only the high bytes of key and sample are compared, so every sample
                // sharing the key's high byte counts as transparent.
                var gray = ScaleKey(BinaryPrimitives.ReadUInt16BigEndian(transparency), bitDepth);
                for (var i = 0; i < pixelCount; i++)
                {
                    if (color[i] == gray)
                    {
                        mask ??= NeueMaske(pixelCount);
                        mask[i] = 0;
                    }
                }

                break;
            case 2:
                if (transparency.Length < 6)
                {
                    return null;
                }

                var r = ScaleKey(BinaryPrimitives.ReadUInt16BigEndian(transparency), bitDepth);
                var g = ScaleKey(BinaryPrimitives.ReadUInt16BigEndian(transparency.AsSpan(2)), bitDepth);
                var b = ScaleKey(BinaryPrimitives.ReadUInt16BigEndian(transparency.AsSpan(4)), bitDepth);
                for (var i = 0; i < pixelCount; i++)
                {
                    if (color[i * 3] == r && color[i * 3 + 1] == g && color[i * 3 + 2] == b)
                    {
                        mask ??= NeueMaske(pixelCount);
                        mask[i] = 0;
                    }
                }

                break;
            default:
                return null; // Farbtyp 4 und 6 fuehren den Alphakanal selbst im Band.
        }

        return mask;
    }

    /// <summary>
    /// Dekomprimiert und dekodiert die Chunk-Folge zu einem <see cref="RgbaImage"/>
    /// — unabhaengig vom Farbtyp (Graustufen, Graustufen-Alpha, Palette, Kolor,
    /// Kolor-Alpha), mit allen Bit-Tiefen, interlaced (Adam7) oder nicht, und
    /// transparenten Farben (tRNS).
    /// </summary>
    /// <exception cref="System.IO.InvalidDataException">
    /// Datei defekt (Signatur, Chunks, Kopf, Deflate).
    /// </exception>
    /// <exception cref="System.NotSupportedException">
    /// Kompressions-, Filter- oder Interlace-Methode unbekannt.
    /// </exception>
    public static RgbaImage Decode(ReadOnlySpan<byte> data)
    {
        var png = ReadChunks(data);
        var pixels = DecodeRaw(png);
        var count = png.Width * png.Height;
        if (png.ColorType == 0)
        {
            StretchGray(pixels, png.BitDepth);
        }

        byte[]? mask =
            png.Transparency != null && png.ColorType is 0 or 2 or 3
            ? TransparencyMask(pixels, count, png.ColorType,
                png.Transparency, png.Palette, png.BitDepth)
            : null;

        // Type 6 samples are already four bytes per pixel in RGBA order, so the band is returned
        // as is.
        if (png.ColorType == 6)
        {
            return new RgbaImage(png.Width, png.Height, pixels);
        }

        var rgba = new byte[count * 4L];
        var palette = png.Palette;
        var paletteEntries = palette?.Length / 3 ?? 0;
        for (var i = 0; i < count; i++)
        {
            var o = i * 4;
            switch (png.ColorType)
            {
                case 0:
                    rgba[o] = rgba[o + 1] = rgba[o + 2] = pixels[i];
                    rgba[o + 3] = 255;
                    break;
                case 2:
                    rgba[o] = pixels[i * 3];
                    rgba[o + 1] = pixels[i * 3 + 1];
                    rgba[o + 2] = pixels[i * 3 + 2];
                    rgba[o + 3] = 255;
                    break;
                case 3:
                    var index = pixels[i];
                    // An out-of-range index leaves the colour at zero from the allocation, with
                    // alpha 255 unless the mask says otherwise.
                    if (index < paletteEntries)
                    {
                        rgba[o] = palette![index * 3];
                        rgba[o + 1] = palette[index * 3 + 1];
                        rgba[o + 2] = palette[index * 3 + 2];
                    }
                    rgba[o + 3] = 255;
                    break;
                // Type 4, gray plus alpha; it has no depths below 8, so no stretch is needed.
                default:
                    rgba[o] = rgba[o + 1] = rgba[o + 2] = pixels[i * 2];
                    rgba[o + 3] = pixels[i * 2 + 1];
                    break;
            }

            if (mask != null)
            {
                // tRNS transparency overrides the opaque alpha set above.
                rgba[o + 3] = mask[i];
            }
        }

        return new RgbaImage(png.Width, png.Height, rgba);
    }

    /// <summary>
    /// Prueft, ob Farbtyp und Bit-Tiefe eine im PNG-Standard (1.2) vorgesehene
    /// Kombination bilden.
    /// </summary>
    private static void ValidateColorTypeAndDepth(int colorType, int bitDepth)
    {
        var colorAndDepthValid = colorType switch
        {
            0 => bitDepth is 1 or 2 or 4 or 8 or 16,
            2 => bitDepth is 8 or 16,
            3 => bitDepth is 1 or 2 or 4 or 8,
            4 => bitDepth is 8 or 16,
            6 => bitDepth is 8 or 16,
            _ => false,
        };
        var isSupported = colorType switch
        {
            0 or 2 or 3 or 4 or 6 => true,
            _ => false,
        };

        // An unknown type raises InvalidDataException; a known type with a wrong depth raises
        // NotSupportedException.
        if (!isSupported)
        {
            throw new InvalidDataException($"Unbekannter PNG-Farbtyp {colorType}.");
        }

        if (!colorAndDepthValid)
        {
            throw new NotSupportedException(
                $"PNG mit Farbtyp {colorType} und {bitDepth} Bit wird nicht unterstuetzt — "
                + "diese Kombination ist im PNG-Standard nicht vorgesehen.");
        }
    }

    // Adam7: Ursprung (x0,y0) und Schrittweite (dx,dy) der sieben Passes.

    private static readonly int[] PassOriginX = [0, 4, 0, 2, 0, 1, 0];
    private static readonly int[] PassOriginY = [0, 0, 4, 0, 2, 0, 1];
    private static readonly int[] PassStepX = [8, 8, 4, 4, 2, 2, 1];
    private static readonly int[] PassStepY = [8, 8, 8, 4, 4, 2, 2];

    /// <summary>Die Breite und Hoehe eines Passes (ohne Interlacing: das ganze Bild).</summary>
    private static (int Width, int Height) PassSize(int width, int height, int pass, bool interlaced)
    {
        // Ceiling division over the pass grid; e.g. width 5 in pass 1 (origin 4, step 8) gives (5
        // - 4 + 7) / 8 = 1 column.
        return interlaced
            ? (Math.Max(0, (width - PassOriginX[pass] + PassStepX[pass] - 1) / PassStepX[pass]),
               Math.Max(0, (height - PassOriginY[pass] + PassStepY[pass] - 1) / PassStepY[pass]))
            : (width, height);
    }

    /// <summary>Macht die Zeilenfilter eines Passes aus dem entpackten Puffer rueckgaengig.</summary>
    private static byte[] Unfilter(byte[] raw, ref long offset, int passHeight, int stride, int channels, int bitDepth)
    {
        // Bytes per whole pixel, at least 1 for depths below 8; e.g. RGBA at 16 bit gives 8.
        var bpp = Math.Max(1, (channels * bitDepth) / 8);
        var result = new byte[(long)stride * passHeight];
        for (var row = 0; row < passHeight; row++)
        {
            // Each row needs its filter byte plus stride data bytes.
            if (offset + 1 + stride > raw.Length)
            {
                throw new InvalidDataException("PNG-Bilddaten zu kurz.");
            }

            var filter = raw[offset++];
            var rowStart = (long)row * stride;
            // Negative on row 0, but only read when row > 0.
            var priorStart = rowStart - stride;
            for (var i = 0; i < stride; i++)
            {
                int a = i >= bpp ? result[rowStart + i - bpp] : 0;
                int b = row > 0 ? result[priorStart + i] : 0;
                int c = row > 0 && i >= bpp ? result[priorStart + i - bpp] : 0;
                var x = raw[offset + i];
                int value = filter switch
                {
                    0 => x,
                    1 => x + a,
                    2 => x + b,
                    3 => x + ((a + b) / 2),
                    4 => x + Paeth(a, b, c),
                    _ => throw new InvalidDataException($"Unbekannter PNG-Zeilenfilter {filter}."),
                };
                // Filter arithmetic is modulo 256.
                result[rowStart + i] = (byte)(value & 0xFF);
            }

            offset += stride;
        }

        return result;
    }

    /// <summary>
    /// Schreibt einen ausgepackten, ungefilterten Pass am Schema in das
    /// Bildband — <i>immer</i> ein Byte je Abtastwert (Sample); die Farbauswertung
    /// folgt danach am Band, wie bei nicht-interlaced.
    /// </summary>
    private static void ScatterPass(byte[] unfiltered, byte[] samples, int imageWidth, int passWidth,
        int passHeight, int stride, int channels, int bitDepth, int originX, int originY, int stepX, int stepY)
    {
        for (var row = 0; row < passHeight; row++)
        {
            var rowStart = (long)row * stride;
            var y = originY + (row * stepY);
            for (var px = 0; px < passWidth; px++)
            {
                var x = originX + (px * stepX);
                // Position in the full image, so pass pixels land on their Adam7 grid cell.
                var destination = (((long)y * imageWidth) + x) * channels;
                for (var channel = 0; channel < channels; channel++)
                {
                    var sampleIndex = (px * channels) + channel;
                    samples[destination + channel] = bitDepth switch
                    {
                        8 => unfiltered[rowStart + sampleIndex],
                        16 => unfiltered[rowStart + (sampleIndex * 2)]
                        , // hoeherwertiges Byte (Big Endian)
                        _ => ReadSubByte(unfiltered, rowStart, sampleIndex, bitDepth), // 1, 2 oder 4
                    };
                }
            }
        }
    }

    /// <summary>Liest einen 1-, 2- oder 4-Bit-Abtastwert (Sample) aus einem Zeilenband — MSB zu LSB.</summary>
    private static byte ReadSubByte(byte[] row, long rowStart, int index, int bitDepth)
    {
        // E.g. 2 bit, index 5: byte 1, shift 8 - 2 - 2 = 4, so bits 5 and 4 are read.
        var perByte = 8 / bitDepth;
        var value = row[rowStart + (index / perByte)];
        var shift = 8 - bitDepth - ((index % perByte) * bitDepth);
        return (byte)((value >> shift) & ((1 << bitDepth) - 1));
    }

    /// <summary>Bringt einen tRNS-Wert auf die 8-Bit-Stufe des Bandes.</summary>
    private static byte ScaleKey(ushort raw, int bitDepth) => bitDepth switch
    {
        8 => (byte)(raw & 0xFF),
        16 => (byte)(raw >> 8),
        _ => (byte)(((raw & ((1 << bitDepth) - 1)) * 255) / ((1 << bitDepth) - 1)),
    };

    /// <summary>Eine neue Maske — voll undurchsichtig vorbelegt.</summary>
    private static byte[] NeueMaske(int pixelCount)
    {
        var mask = new byte[pixelCount];
        Array.Fill(mask, (byte)255);
        return mask;
    }

    /// <summary>
    /// Entpackt die zusammengehaengten IDAT-Daten (zlib) auf genau die erwartete
    /// Laenge; beschaedigte oder zu kurze Daten fuehren zu einer
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    private static byte[] Inflate(byte[] idat, long expected)
    {
        // The cast is within range because the caller bounds expected by MaxPixelBytes.
        var result = new byte[(int)expected];
        var read = 0;
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(idat), CompressionMode.Decompress);
            int len;
            // Reads until the buffer is full or the stream ends; Read may return fewer bytes than
            // requested.
            while (read < result.Length && (len = zlib.Read(result, read, result.Length - read)) > 0)
            {
                read += len;
            }
        }
        catch (InvalidDataException badDeflate)
        {
            throw new InvalidDataException("PNG-Bilddaten (Deflate) sind beschaedigt.", badDeflate);
        }
        catch (IOException badDeflate)
        {
            throw new InvalidDataException("PNG-Bilddaten (Deflate) sind beschaedigt.", badDeflate);
        }

        // A stream that ends early is reported as too short, not as corrupt.
        if (read < result.Length)
        {
            throw new InvalidDataException("PNG-Bilddaten zu kurz.");
        }

        return result;
    }

    /// <summary>
    /// Paeth predictor over left (a), up (b) and upper-left (c); ties go to a, then b, then c.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
