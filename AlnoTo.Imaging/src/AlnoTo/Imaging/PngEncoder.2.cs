/*
 * Builds a complete PNG file in memory: the eight-byte signature, an IHDR header, optional PLTE,
 * tRNS and pHYs chunks, one zlib-compressed IDAT chunk and an empty IEND chunk. WriteIndexed packs
 * palette indices into scanlines itself. WriteTrueColor and WriteTrueColor16 first interleave the
 * channels and optional alpha into one flat byte array and pass it to Zusammenbauen, which lays
 * out plain or Adam7-interlaced rows. Every scanline starts with filter byte 0, so no prediction
 * filter is applied. WriteChunk frames each chunk with a big-endian length and a CRC32, using
 * WriteBigEndian.
 */
using System.IO;
using System.Text;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>Schreibt PNG-Dateien nach ISO/IEC 15948.</summary>
public static class PngEncoder
{
    /// <summary>
    /// The fixed eight-byte PNG signature, written before the first chunk.
    /// </summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Adam7-Durchgaenge als (Start, Schritt).</summary>
    private static readonly (int StartSpalte, int StartZeile, int Spalten, int Zeilen)[] Adam7 =
    [
        (0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2)
    ];

    /// <summary>Schreibt ein indiziertes PNG: Indizes in <paramref name="indices"/>, <paramref name="palette"/> mit bis zu 256 Farben und optional Deckkraft je Eintrag.</summary>
    public static byte[] WriteIndexed(int width, int height, ReadOnlySpan<byte> indices,
        IReadOnlyList<(byte R, byte G, byte B)> palette, IReadOnlyList<byte>? alpha = null, double? dpi = null)
    {
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // The index bit depth is derived from the palette size, and PLTE may hold at most 256
        // entries, the range an 8-bit index can address.
        if (palette.Count > 256 || palette.Count == 0)
        {
            throw new ArgumentException($"Die Palette hat {palette.Count} Eintraege; zulaessig sind 1 bis 256.", nameof(palette));
        }
        // The cast to long keeps width*height from overflowing int. One byte per pixel is expected
        // whatever the bit depth, because packing happens later in BuildScanlines.
        if (indices.Length != (long)width * height)
        {
            throw new ArgumentException($"Es wurden {indices.Length} Indizes fuer {width} x {height} Pixel uebergeben.", nameof(indices));
        }
        // Fewer alpha values than palette entries are allowed; PNG treats entries beyond the tRNS
        // list as fully opaque.
        if (alpha is not null && alpha.Count > palette.Count)
        {
            throw new ArgumentException("Es sind mehr Deckkraftwerte als Paletteneintraege angegeben.", nameof(alpha));
        }

        // Example: 5 colors give bit depth 4, so two pixels share each byte.
        byte bitDepth = BitDepthFor(palette.Count);
        using var target = new MemoryStream();
        target.Write(Signature);
        // The chunk order follows the PNG rules: IHDR first, PLTE and tRNS before IDAT, IEND last.
        WriteChunk(target, "IHDR", BuildHeader(width, height, bitDepth));
        WriteChunk(target, "PLTE", BuildPalette(palette));
        if (alpha is not null)
        {
            WriteChunk(target, "tRNS", [.. alpha]);
        }
        if (dpi is { } aufloesung)
        {
            WriteChunk(target, "pHYs", BuildPhysical(aufloesung));
        }
        // The whole scanline buffer, filter bytes included, is deflated at once into a single IDAT
        // chunk.
        WriteChunk(target, "IDAT", Zlib.Deflate(BuildScanlines(width, height, indices, bitDepth)));
        WriteChunk(target, "IEND", Array.Empty<byte>());
        return target.ToArray();
    }

    /// <summary>Schreibt ein Ganzfarbbild: Farbtyp 0 bei einem Kanal (Grau), Farbtyp 2 bei drei (RGB), optional mit Alphakanal. <paramref name="samples"/> enthaelt je Pixel die Kanaele in Zeilenfolge.</summary>
    public static byte[] WriteTrueColor(int width, int height, ReadOnlySpan<byte> samples, int components,
        ReadOnlySpan<byte> alpha = default, double? dpi = null, bool interlace = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if (components is not (1 or 3))
        {
            throw new ArgumentException($"Es sind {components} Kanaele angegeben; zulaessig sind 1 (Grau) und 3 (RGB).", nameof(components));
        }
        long pixel = (long)width * height;
        if (samples.Length != pixel * components)
        {
            throw new ArgumentException($"Es wurden {samples.Length} Bytes fuer {width} x {height} Pixel a {components} Kanaele uebergeben.", nameof(samples));
        }
        bool mitAlpha = !alpha.IsEmpty;
        if (mitAlpha && alpha.Length != pixel)
        {
            throw new ArgumentException($"Es wurden {alpha.Length} Deckkraftwerte fuer {pixel} Pixel uebergeben.", nameof(alpha));
        }

        // PNG color types are 0 for gray and 2 for RGB, plus 4 for an alpha channel. So RGB with
        // alpha yields type 6 and a stride of 4 bytes per pixel.
        byte colorType = (byte)((components == 1 ? 0 : 2) + (mitAlpha ? 4 : 0));
        int stride = components + (mitAlpha ? 1 : 0);
        long zeile_bytes = (long)width * stride;
        // Rejects images whose plain row layout, with one filter byte per row, would not fit in
        // one array, before the interleaved copy is allocated.
        long gesamt = height * (zeile_bytes + 1);
        if (gesamt > int.MaxValue)
        {
            throw new ArgumentException($"Das Bild braucht {gesamt} Bytes und ist damit zu gross fuer einen zusammenhaengenden Puffer.", nameof(width));
        }
        // Channels and optional alpha are interleaved per pixel: for RGB with alpha, each pixel
        // gets its three sample bytes and then its alpha byte.
        var flach = new byte[pixel * stride];
        for (long i = 0; i < pixel; i++)
        {
            int quelle = (int)(i * components);
            int ziel = (int)(i * stride);
            for (int k = 0; k < components; k++)
            {
                flach[ziel + k] = samples[quelle + k];
            }
            if (mitAlpha)
            {
                flach[ziel + components] = alpha[(int)i];
            }
        }
        return Zusammenbauen(width, height, flach, stride, 1, colorType, dpi, interlace);
    }

    /// <summary>Schreibt ein 16-Bit-Ganzfarbbild: Farbtyp 0 bei einem Kanal (Grau), Farbtyp 2 bei drei (RGB), optional mit Alphakanal. <paramref name="samples"/> enthaelt je Pixel die Kanaele in Zeilenfolge.</summary>
    public static byte[] WriteTrueColor16(int width, int height, ReadOnlySpan<ushort> samples, int components,
        ReadOnlySpan<ushort> alpha = default, double? dpi = null, bool interlace = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if (components is not (1 or 3))
        {
            throw new ArgumentException($"Es sind {components} Kanaele angegeben; zulaessig sind 1 (Grau) und 3 (RGB).", nameof(components));
        }
        long pixel = (long)width * height;
        if (samples.Length != pixel * components)
        {
            throw new ArgumentException($"Es wurden {samples.Length} Werte fuer {width} x {height} Pixel a {components} Kanaele uebergeben.", nameof(samples));
        }
        bool mitAlpha = !alpha.IsEmpty;
        if (mitAlpha && alpha.Length != pixel)
        {
            throw new ArgumentException($"Es wurden {alpha.Length} Deckkraftwerte fuer {pixel} Pixel uebergeben.", nameof(alpha));
        }

        byte colorType = (byte)((components == 1 ? 0 : 2) + (mitAlpha ? 4 : 0));
        int stride = components + (mitAlpha ? 1 : 0);
        // Each 16-bit value is stored big-endian, high byte first, as PNG requires; for example,
        // 0x1234 becomes 0x12, 0x34.
        var flach = new byte[pixel * stride * 2];
        for (long i = 0; i < pixel; i++)
        {
            int quelle = (int)(i * components);
            int ziel = (int)(i * stride * 2);
            for (int k = 0; k < components; k++)
            {
                flach[ziel + k * 2] = (byte)(samples[quelle + k] >> 8);
                flach[ziel + k * 2 + 1] = (byte)samples[quelle + k];
            }
            if (mitAlpha)
            {
                flach[ziel + components * 2] = (byte)(alpha[(int)i] >> 8);
                flach[ziel + components * 2 + 1] = (byte)alpha[(int)i];
            }
        }
        return Zusammenbauen(width, height, flach, stride, 2, colorType, dpi, interlace);
    }

    /// <summary>
    /// Turns the interleaved pixel bytes into the raw scanline stream and the finished PNG.
    /// komponenten is the number of values per pixel, alpha included. bytesJeWert is 1 or 2 and
    /// also sets the header bit depth to 8 or 16.
    /// </summary>
    private static byte[] Zusammenbauen(int width, int height, byte[] flach, int komponenten, int bytesJeWert,
        byte colorType, double? dpi, bool interlace)
    {
        int stride = komponenten * bytesJeWert;
        byte[] rohdaten;
        if (!interlace)
        {
            long zeilenBytes = (long)width * stride;
            long gesamt = height * (zeilenBytes + 1);
            if (gesamt > int.MaxValue)
            {
                throw new ArgumentException($"Das Bild braucht {gesamt} Bytes und ist damit zu gross fuer einen zusammenhaengenden Puffer.", nameof(width));
            }
            // A new array is zeroed, so the first byte of each row already holds filter type 0
            // (None).
            rohdaten = new byte[gesamt];
            for (int y = 0; y < height; y++)
            {
                // Row y starts after y full rows of zeilenBytes plus one byte each, and after its
                // own filter byte.
                int ziel = (int)(y * (zeilenBytes + 1) + 1);
                Array.Copy(flach, (long)y * width * stride, rohdaten, ziel, zeilenBytes);
            }
        }
        else
        {
            // Beim versetzten Laden hat jeder Durchgang kleinere Zeilen. Die Ge-
            // samtgroesse wird vor dem Anlegen des Puffers bestimmt und geprueft.
            long gesamt = 0;
            foreach (var (startSpalte, startZeile, spaltenSchritt, zeilenSchritt) in Adam7)
            {
                // Ceiling division counts the pixels a pass hits in each direction. Example: width
                // 5 in pass 2 (start 4, step 8) gives (5-4+7)/8 = 1 column, and height 3 in pass 3
                // (start row 4) gives 0 rows, so that pass is left out entirely, as PNG requires
                // for empty passes.
                int spalten = (width - startSpalte + spaltenSchritt - 1) / spaltenSchritt;
                int zeilen = (height - startZeile + zeilenSchritt - 1) / zeilenSchritt;
                if (spalten <= 0 || zeilen <= 0)
                {
                    continue;
                }
                gesamt += (long)zeilen * (spalten * stride + 1);
            }
            if (gesamt > int.MaxValue)
            {
                throw new ArgumentException($"Das Bild braucht {gesamt} Bytes und ist damit zu gross fuer einen zusammenhaengenden Puffer.", nameof(width));
            }
            rohdaten = new byte[gesamt];
            // Write position in rohdaten. The loop below repeats the same pass sizes, so it fills
            // exactly the byte count computed above.
            int wo = 0;
            foreach (var (startSpalte, startZeile, spaltenSchritt, zeilenSchritt) in Adam7)
            {
                int spalten = (width - startSpalte + spaltenSchritt - 1) / spaltenSchritt;
                int zeilen = (height - startZeile + zeilenSchritt - 1) / zeilenSchritt;
                if (spalten <= 0 || zeilen <= 0)
                {
                    continue;
                }
                for (int zeile = 0; zeile < zeilen; zeile++)
                {
                    // Stepping over one byte leaves the zero filter byte of this reduced row in
                    // place.
                    wo++;
                    int y = startZeile + zeile * zeilenSchritt;
                    for (int spalte = 0; spalte < spalten; spalte++)
                    {
                        int x = startSpalte + spalte * spaltenSchritt;
                        // Copies one whole pixel, with all channels and both bytes for 16-bit
                        // data, from its position in the full image.
                        Array.Copy(flach, ((long)y * width + x) * stride, rohdaten, wo, stride);
                        wo += stride;
                    }
                }
            }
        }
        using var target = new MemoryStream();
        target.Write(Signature);
        // Bytes 10 and 11 (compression and filter method) stay 0, the only values PNG defines.
        var header = new byte[13];
        WriteBigEndian(header, 0, width);
        WriteBigEndian(header, 4, height);
        header[8] = (byte)(bytesJeWert * 8);
        header[9] = colorType;
        // Interlace method 1 means Adam7.
        header[12] = (byte)(interlace ? 1 : 0);
        WriteChunk(target, "IHDR", header);
        if (dpi is { } aufloesung)
        {
            WriteChunk(target, "pHYs", BuildPhysical(aufloesung));
        }
        WriteChunk(target, "IDAT", Zlib.Deflate(rohdaten));
        WriteChunk(target, "IEND", Array.Empty<byte>());
        return target.ToArray();
    }

    /// <summary>Kleinste Bittiefe, die den Index jedes Eintrags traegt.</summary>
    private static byte BitDepthFor(int entries) => entries switch
    {
        <= 2 => 1,
        <= 4 => 2,
        <= 16 => 4,
        _ => 8,
    };

    /// <summary>Kopf fuer Farbtyp 3, indizierte Farben.</summary>
    private static byte[] BuildHeader(int width, int height, byte bitDepth)
    {
        var header = new byte[13];
        WriteBigEndian(header, 0, width);
        WriteBigEndian(header, 4, height);
        header[8] = bitDepth;
        header[9] = 3;
        header[10] = 0; // Kompressionsverfahren: Deflate
        header[11] = 0; // Filterverfahren: das PNG-Grundverfahren
        header[12] = 0; // Ladevorgang: nicht versetzt
        return header;
    }

    /// <summary>Der PLTE-Chunk traegt die Farben je Index als RGB-Folge, ohne Deckkraft – die liegt in tRNS.</summary>
    private static byte[] BuildPalette(IReadOnlyList<(byte R, byte G, byte B)> palette)
    {
        var data = new byte[palette.Count * 3];
        for (int i = 0; i < palette.Count; i++)
        {
            data[i * 3] = palette[i].R;
            data[i * 3 + 1] = palette[i].G;
            data[i * 3 + 2] = palette[i].B;
        }
        return data;
    }

    /// <summary>pHYs misst in Metern: eine Punktzahl je Zoll geht mit 1/0,0254 in Bildpunkte je Meter ueber.</summary>
    private static byte[] BuildPhysical(double dpi)
    {
        // Example: 300 dpi gives 300/0.0254 = 11811.02, rounded to 11811 pixels per meter and
        // written for both axes.
        var perMeter = (int)Math.Round(dpi / 0.0254);
        var data = new byte[9];
        WriteBigEndian(data, 0, perMeter);
        WriteBigEndian(data, 4, perMeter);
        // Unit specifier 1 marks the two values as pixels per meter.
        data[8] = 1;
        return data;
    }

    /// <summary>Rohdaten je Bildzeile vor der Deflate-Stufe: ein Filterbyte voran, Indizes dicht gepackt, der erste Pixel in den hoechstwertigen Bits.</summary>
    private static byte[] BuildScanlines(int width, int height, ReadOnlySpan<byte> indices, byte bitDepth)
    {
        // Example: bit depth 1 packs 8 pixels per byte, so width 10 needs 2 bytes plus the filter
        // byte, 3 bytes per row.
        int perByte = 8 / bitDepth;
        int streifen = (width + perByte - 1) / perByte;
        long gesamt = (long)height * (streifen + 1);
        if (gesamt > int.MaxValue)
        {
            throw new ArgumentException($"Das Bild braucht {gesamt} Bytes und ist damit zu gross fuer einen zusammenhaengenden Puffer.", nameof(width));
        }
        // The zeroed buffer gives each row filter byte 0 and lets the packing below combine pixels
        // with OR.
        var raw = new byte[gesamt];
        for (int y = 0; y < height; y++)
        {
            int zeile = y * (streifen + 1) + 1;
            for (int x = 0; x < width; x++)
            {
                byte index = indices[(y * width) + x];
                if (bitDepth == 8)
                {
                    raw[zeile + x] = index;
                }
                else
                {
                    // Links steht der Pixel mit dem hoechsten Anteil.
                    int shift = 8 - bitDepth - (bitDepth * (x % perByte));
                    // The mask keeps only the low bitDepth bits of the index, so its higher bits
                    // cannot reach neighbouring pixels in the same byte.
                    raw[zeile + (x / perByte)] |= (byte)((index & ((1 << bitDepth) - 1)) << shift);
                }
            }
        }
        return raw;
    }

    /// <summary>
    /// Writes the value most significant byte first, as PNG stores all multi-byte integers.
    /// Negative ints keep their two's-complement bits, which the CRC output relies on.
    /// </summary>
    private static void WriteBigEndian(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    /// <summary>Laenge, Bezeichner, Daten und die CRC32 ueber Bezeichner und Daten.</summary>
    private static void WriteChunk(Stream target, string type, byte[] data)
    {
        var length = new byte[4];
        // The length counts only the data, not the type or the CRC.
        WriteBigEndian(length, 0, data.Length);
        target.Write(length);
        byte[] kennung = Encoding.ASCII.GetBytes(type);
        target.Write(kennung);
        target.Write(data);
        // The CRC covers the four type bytes and the data, not the length field.
        uint crc = Crc32.Finish(Crc32.Update(Crc32.Update(Crc32.Start(), kennung), data));
        var ergebnis = new byte[4];
        // The cast to int keeps all 32 bits of the CRC for the big-endian output.
        WriteBigEndian(ergebnis, 0, (int)crc);
        target.Write(ergebnis);
    }
}
