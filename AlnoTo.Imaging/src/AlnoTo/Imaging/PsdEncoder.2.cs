namespace AlnoTo.Imaging;

/// <summary>Die Kompression des Bildteils.</summary>
public enum PsdCompression {
    /// <summary>Unkomprimiert, alle Kanäle hintereinander.</summary>
    None = 0,
    /// <summary>Die PackBits-Lauflängen, zeilenweise.</summary>
    Rle = 1,
    /// <summary>Flate im zlib-Rahmen, alle Kanäle als ein Strom.</summary>
    Zip = 2
}

/// <summary>Der Farbmodus der geschriebenen Datei.</summary>
public enum PsdColorMode {
    /// <summary>RGB: drei Kanäle, ein vierter für das Alpha, wenn das Bild Transparenz hat.</summary>
    Rgb,
    /// <summary>CMYK: vier Kanäle, der vierte das Schwarz, alle invertiert gespeichert.</summary>
    Cmyk,
    /// <summary>Graustufen: ein Kanal mit der Luminanz (0.299, 0.587, 0.114).</summary>
    Grayscale
}

/// <summary>Die Schreibereinstellungen des Photoshop-Dokumenten-Encoders.</summary>
public sealed record PsdEncodeOptions(
    PsdCompression Compression = PsdCompression.Rle,
    PsdColorMode Mode = PsdColorMode.Rgb);

/// <summary>
/// Der Photoshop-Dokumenten-Encoder: eine Datei nach Version 1 mit 8 Bit je Kanal, ohne Ebenen.
/// Der Farbmodus stammt aus <see cref="PsdEncodeOptions.Mode"/>, die Kompression aus
/// <see cref="PsdEncodeOptions.Compression"/>.
/// </summary>
public static class PsdEncoder {
    /// <summary>Das Wort des Farbmodus im Dokument.</summary>
    private static int DocumentMode(PsdColorMode mode) => mode switch {
        PsdColorMode.Grayscale => 1,
        PsdColorMode.Cmyk => 4,
        _ => 3
    };

    /// <summary>Das Dokument: 26 Byte Kopf, drei leere Abschnitte, dann die Kanäle.</summary>
    public static byte[] Encode(RgbaImage image, PsdEncodeOptions? options = null) {
        ArgumentNullException.ThrowIfNull(image);
        PsdEncodeOptions opt = options ?? new PsdEncodeOptions();
        byte[][] planes = Planes(image, opt.Mode);
        int colorMode = DocumentMode(opt.Mode);
        var document = new List<byte>();
        // The header matches what PsdDecoder reads: 26 bytes, big-endian.
        document.AddRange("8BPS"u8);                 // die Signatur
        Short(document, 1);                          // die Version
        document.AddRange(new byte[6]);               // sechs reservierte Byte, auf 0
        Short(document, planes.Length);              // die Anzahl der Kanäle
        Long(document, (uint)image.Height);          // Höhe, dann Breite
        Long(document, (uint)image.Width);
        // The depth is always 8, matching the one byte per sample in every plane.
        Short(document, 8);                          // Pixeltiefe und danach der Farbmodus
        Short(document, colorMode);
        Long(document, 0u);                          // die Farbmodus-Daten, Länge 0
        Long(document, 0u);                          // die Bildresourcen, Länge 0
        Long(document, 0u);                          // Ebenen und Masken, Länge 0
        Short(document, (int)opt.Compression);
        document.AddRange(PixelData(planes, image.Width, image.Height, opt.Compression));
        return document.ToArray();
    }

    /// <summary>Die Kanäle, in ihrer Anordnung.</summary>
    private static byte[][] Planes(RgbaImage image, PsdColorMode mode) {
        byte[] pixels = image.ToRgbaBytes();
        int count = image.Width * image.Height;
        bool transparent = false;
        // The scan stops at the first alpha below 255. Only the RGB branch uses the result, to add
        // a fourth channel.
        for (int i = 0; i < count && !transparent; i++) transparent = pixels[i * 4 + 3] != 255;
        switch (mode) {
            case PsdColorMode.Grayscale: {
                var gray = new byte[count];
                for (int i = 0; i < count; i++)
                    gray[i] = (byte)((pixels[i * 4] * 299 + pixels[i * 4 + 1] * 587 + pixels[i * 4 + 2] * 114) / 1000);
                return new[] { gray };
            }
            case PsdColorMode.Cmyk: {
                var c = new byte[count]; var m = new byte[count]; var y = new byte[count]; var k = new byte[count];
                for (int i = 0; i < count; i++) {
                    int r = pixels[i * 4], g = pixels[i * 4 + 1], b = pixels[i * 4 + 2];
                    // Volle Unterfarbenentfernung: das Schwarz ist 255 minus der hellste Kanal,
                    // gespeichert wird jeder Kanal invertiert.
                    int hell = Math.Max(r, Math.Max(g, b));
                    // For example, RGB (200, 100, 50) gives light 200, black 55 and separations 0,
                    // 127 and 191, stored as 255, 128, 64 and 200. PsdDecoder reads these back as
                    // 200, 100, 50.
                    int black = 255 - hell;
                    c[i] = (byte)(255 - Separation(r, hell));
                    m[i] = (byte)(255 - Separation(g, hell));
                    y[i] = (byte)(255 - Separation(b, hell));
                    k[i] = (byte)(255 - black);
                }
                return new[] { c, m, y, k };
            }
            default: {
                var r = new byte[count]; var g = new byte[count]; var b = new byte[count];
                byte[]? a = transparent ? new byte[count] : null;
                for (int i = 0; i < count; i++) {
                    r[i] = pixels[i * 4]; g[i] = pixels[i * 4 + 1]; b[i] = pixels[i * 4 + 2];
                    if (a is not null) a[i] = pixels[i * 4 + 3];
                }
                return a is null ? new[] { r, g, b } : new[] { r, g, b, a };
            }
        }
    }

    /// <summary>
    /// For a black pixel light is 0. Returning 0 avoids the division and leaves all ink in the
    /// black channel.
    /// </summary>
    private static int Separation(int channel, int light)
        => light == 0 ? 0 : (light - channel) * 255 / light;

    /// <summary>
    /// Der Bildteil, kanalweise hintereinander. Bei PackBits stehen vorab die Zeilenlängen aller
    /// Kanäle, je zwei Byte.
    /// </summary>
    private static byte[] PixelData(byte[][] planes, int width, int height, PsdCompression kind) {
        switch (kind) {
            case PsdCompression.Rle: {
                // All rows are packed first because the length table of every row must come before
                // any data. The order is channel-major, matching the decoder's c * height + y.
                var rows = new List<byte[]>();
                foreach (byte[] plane in planes)
                    for (int y = 0; y < height; y++)
                        rows.Add(PackBits(plane.AsSpan(y * width, width)));
                var rle = new List<byte>();
                foreach (byte[] row in rows) Short(rle, row.Length);
                foreach (byte[] row in rows) rle.AddRange(row);
                return rle.ToArray();
            }
            case PsdCompression.Zip: {
                using var packed = new MemoryStream();
                // leaveOpen keeps the memory stream alive after the zlib stream. Disposing the
                // zlib stream at the end of this using writes the final block and checksum, and
                // that must happen before ToArray.
                using (var zip = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, true))
                    foreach (byte[] plane in planes) zip.Write(plane, 0, plane.Length);
                return packed.ToArray();
            }
            default: {
                var raw = new List<byte>();
                foreach (byte[] plane in planes) raw.AddRange(plane);
                return raw.ToArray();
            }
        }
    }

    /// <summary>
    /// Die PackBits-Lauflängen einer Zeile: Läufe aus mindestens zwei gleichen Byte werden
    /// zusammengefasst, höchstens 128 lang; alles dazwischen geht als Literal von höchstens 128 Byte.
    /// </summary>
    private static byte[] PackBits(ReadOnlySpan<byte> row) {
        var output = new List<byte>();
        int at = 0;
        while (at < row.Length) {
            int run = 1;
            while (at + run < row.Length && run < 128 && row[at + run] == row[at]) run++;
            if (run >= 2) {
                // The header is 1 - run. A run of 5 writes 0xFC, and the longest run of 128 writes
                // 0x81.
                output.Add(unchecked((byte)(sbyte)(1 - run)));
                output.Add(row[at]);
                at += run;
            } else {
                // Das Literal reicht höchstens 128 Byte weit oder bis ein Lauf aus drei
                // gleichen Byte ansteht.
                int start = at;
                while (at < row.Length && at - start < 128) {
                    // Two equal bytes stay inside the literal, and only three or more end it.
                    if (at + 2 < row.Length && row[at] == row[at + 1] && row[at] == row[at + 2]) break;
                    at++;
                }
                // On entry run is 1, so the first byte cannot begin a triple and the literal holds
                // at least one byte. Header values 0 to 127 stand for 1 to 128 bytes.
                output.Add((byte)(at - start - 1));
                for (int j = start; j < at; j++) output.Add(row[j]);
            }
        }
        return output.ToArray();
    }

    private static void Short(List<byte> target, int value) {
        // This writes big-endian and keeps only the low 16 bits.
        target.Add((byte)(value >> 8));
        target.Add((byte)value);
    }

    private static void Long(List<byte> target, uint value) {
        for (int shift = 24; shift >= 0; shift -= 8) target.Add((byte)(value >> shift));
    }
}
