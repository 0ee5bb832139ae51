namespace AlnoTo.Imaging;

/// <summary>
/// Der Photoshop-Dokumentendekoder: liest das flach zusammengesetzte Bild, ohne die
/// Ebenentabelle zu öffnen. Was steht drin: der Kopf (Breite, Höhe, Kanäle,
/// Farbmodus, Farbtiefe), die drei Abschnitte davor (Farbmodus-Daten mit der
/// Palette, Bildresourcen, Ebenen und Masken) und die kanalweisen Daten,
/// roh, im PackBits-Lauflängenverfahren oder als ZIP (Flate).
///
/// Die Farbmodi LAB und MultiChannel werden nicht umgerechnet, sie gehen als Graustufen des ersten Kanals.
/// </summary>
public static class PsdDecoder {
    /// <summary>Zerlegt ein PSD zu RGBA.</summary>
    /// <param name="data">Die Datei.</param>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data) {
        // The signature is checked before any field is read, and at least the 26-byte header must
        // be present, so the fixed offsets below stay in range.
        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < 26 || span[0] != (byte)'8' || span[1] != (byte)'B' || span[2] != (byte)'P' || span[3] != (byte)'S')
            throw new InvalidDataException("Kein PSD: die Signatur '8BPS' fehlt.");
        // All multi-byte fields are big-endian. The header holds the version at 4, six reserved
        // bytes at 6, channels at 12, height at 14, width at 18, depth at 22 and colour mode at
        // 24.
        int version = ReadU16(span, 4);
        if (version is not (1 or 2))
            throw new InvalidDataException($"PSD-Version {version} wird nicht unterstuetzt.");
        int channels = ReadU16(span, 12);
        // A stored size of 2^31 or more turns negative through the cast, and the check below
        // rejects it.
        int height = (int)ReadU32(span, 14);
        int width = (int)ReadU32(span, 18);
        int depth = ReadU16(span, 22);
        int mode = ReadU16(span, 24);
        if (width <= 0 || height <= 0 || channels <= 0)
            throw new InvalidDataException($"PSD: unbrauchbare Angaben {width}x{height}, {channels} Kanaele.");
        // The product is taken as long so that two large dimensions cannot wrap before the cap is
        // compared. At 64,000,000 pixels, the RGBA buffer in Compose stays at 256,000,000 bytes.
        if ((long)width * height > 64_000_000L)
            throw new InvalidDataException($"PSD: {width}x{height} ueberschreitet den Pixel-Deckel.");
        if (depth is not (1 or 8 or 16))
            throw new NotSupportedException($"PSD mit {depth} Bit je Kanal wird nicht unterstuetzt.");
        // The three sections after the header must be walked in this order, because each one moves
        // at past its own length. Only the colour mode data is kept, since it holds the palette
        // for indexed images.
        int at = 26;
        byte[] palette = ReadSection(span, ref at);      // die Farbmodus-Daten
        SkipSection(span, ref at);                       // die Bildresourcen
        if (version == 2) {                              // Ebenen und Masken, im PSB mit Achtbyte-Länge
            if (at + 8 > span.Length) throw new InvalidDataException("PSD: ein Abschnitt fehlt.");
            ulong layers = ((ulong)ReadU32(span, at) << 32) | ReadU32(span, at + 4); at += 8;
            if (layers > (ulong)(span.Length - at)) throw new InvalidDataException("PSD: ein Abschnitt reicht ueber das Dateiende hinaus.");
            at += (int)layers;
        }
        else SkipSection(span, ref at);                  // Ebenen und Masken
        if (at + 2 > span.Length) throw new InvalidDataException("PSD: der Bilddaten-Abschnitt fehlt.");
        // The compression word directly precedes the channel data, so after this at points at the
        // first data byte.
        int compression = ReadU16(span, at); at += 2;
        byte[][] planes = ReadPlanes(span, at, compression, channels, width, height, depth);
        return Compose(planes, width, height, mode, palette, depth);
    }

    /// <summary>
    /// Die Bilddaten Kanal für Kanal: roh, PackBits je Zeile oder ZIP als ein Strom.
    /// </summary>
    private static byte[][] ReadPlanes(ReadOnlySpan<byte> span, int at, int compression, int channels, int width, int height, int depth) {
        int bytesPerSample = depth == 16 ? 2 : 1;
        // For example, width 10 at depth 1 packs eight pixels per byte and gives 2 bytes, while at
        // depth 16 it gives 20.
        int rowBytes = depth == 1 ? (width + 7) / 8 : width * bytesPerSample;
        // Der Mindestbedarf im günstigsten Fall wird geprüft, bevor die Kanäle als
        // Felder angelegt werden: Maße, die die Datei nicht tragen kann, scheitern so früh.
        long available = span.Length - at;
        long floor = MindestBytes(compression, rowBytes, height, channels);
        if (floor > available)
            throw new InvalidDataException(
                $"PSD: die angegebenen Masse {width}x{height} mit {channels} Kanaelen brauchen selbst " +
                $"im guenstigsten Fall {floor} Byte Bilddaten, vorhanden sind {available}.");
        byte[][] planes = new byte[channels][];
        switch (compression) {
            case 0:
                for (int c = 0; c < channels; c++) {
                    int need = rowBytes * height;
                    if (at + need > span.Length) throw new InvalidDataException("PSD: die Bilddaten sind kuerzer als angegeben.");
                    planes[c] = span.Slice(at, need).ToArray();
                    at += need;
                }
                break;
            case 1: {                                    // PackBits, je Zeile mit eigener Länge
                // The table holds one 16-bit length (32-bit in PSB) for every row of every channel,
                // stored channel-major, so entry c * height + y belongs to channel c, row y. The
                // floor check above has already ensured at least 2 bytes per entry before this
                // array is allocated.
                int[] lengths = new int[channels * height];
                int lengthSize = ReadU16(span, 4) == 2 ? 4 : 2;
                for (int i = 0; i < lengths.Length; i++) {
                    if (at + lengthSize > span.Length) throw new InvalidDataException("PSD: die Zeilenlaengen-Tabelle ist zu kurz.");
                    lengths[i] = lengthSize == 4 ? (int)ReadU32(span, at) : ReadU16(span, at); at += lengthSize;
                }
                for (int c = 0; c < channels; c++) {
                    // Rows that decode short stay zero-filled.
                    byte[] raw = new byte[rowBytes * height];
                    for (int y = 0; y < height; y++) {
                        int len = lengths[c * height + y];
                        if (len < 0 || at + len > span.Length) throw new InvalidDataException("PSD: eine kodierte Zeile liegt ausserhalb der Datei.");
                        UnpackBits(span.Slice(at, len), raw.AsSpan(y * rowBytes, rowBytes));
                        at += len;
                    }
                    planes[c] = raw;
                }
                break;
            }
            case 2:                                      // ZIP, alle Kanäle als ein Strom
            case 3: {
                // Compression 2 and 3 are both inflated as a single stream with all channels back
                // to back. The result is then cut into planes of rowBytes * height each.
                long total = (long)rowBytes * height * channels;
                if (total > Array.MaxLength) throw new InvalidDataException($"PSD: die ZIP-Kanaldaten sind zu gross ({total} Byte).");
                byte[] raw = Inflate(span.Slice(at), (int)total);
                // Compression 3 stores each row as differences to the previous sample, which are
                // summed back here.
                if (compression == 3) {
                    for (int row = 0; row < height * channels; row++) {
                        int o = row * rowBytes;
                        if (depth == 8) {
                            for (int x = 1; x < width; x++) raw[o + x] += raw[o + x - 1];
                        }
                        else if (depth == 16) {
                            for (int x = 1; x < width; x++) {
                                int v = ((raw[o + 2 * x] << 8) | raw[o + 2 * x + 1]) + ((raw[o + 2 * x - 2] << 8) | raw[o + 2 * x - 1]);
                                raw[o + 2 * x] = (byte)(v >> 8); raw[o + 2 * x + 1] = (byte)v;
                            }
                        }
                    }
                }
                for (int c = 0; c < channels; c++) {
                    planes[c] = raw.AsSpan(c * rowBytes * height, rowBytes * height).ToArray();
                }
                break;
            }
            default:
                throw new NotSupportedException($"PSD-Kompression {compression} wird nicht unterstuetzt.");
        }
        return planes;
    }

    /// <summary>
    /// Das Maß, das die Masse im günstigsten Fall brauchen: roh <c>rowBytes · height · channels</c>,
    /// PackBits 2 Byte Zeilenlänge je Zeile plus 2 Byte je angefangene <c>128</c> Byte einer Zeile,
    /// ZIP eins auf 1032.
    /// </summary>
    private static long MindestBytes(int compression, int rowBytes, int height, int channels) {
        long rows = (long)height * channels;
        // For example, a 300-byte PackBits row needs at least 2 length bytes plus 3 runs of 2
        // bytes, which is 8 bytes. Deflate expands at most 1032 to 1, so 1,032,000 raw bytes need
        // at least 1,000 compressed bytes. An unknown compression returns 0, passes this check and
        // is rejected later by the switch.
        return compression switch {
            0 => rowBytes * rows,
            1 => 2L * rows + ((rowBytes + 127) / 128) * 2L * rows,
            2 or 3 => (rowBytes * rows + 1031L) / 1032L,
            _ => 0L
        };
    }

    /// <summary>
    /// A header n from 0 to 127 copies the next n + 1 bytes, a header from -1 to -127 repeats the
    /// next byte 1 - n times, and -128 is skipped. Output stops when the target row is full, so
    /// surplus input is ignored.
    /// </summary>
    private static void UnpackBits(ReadOnlySpan<byte> source, Span<byte> target) {
        int i = 0, o = 0;
        while (i < source.Length && o < target.Length) {
            sbyte count = (sbyte)source[i++];
            if (count >= 0) {
                int run = count + 1;
                for (int j = 0; j < run && o < target.Length && i < source.Length; j++) target[o++] = source[i++];
            }
            else if (count != -128) {
                // For example, header 0xFD is -3 and gives a run of 4.
                int run = 1 - count;
                if (i >= source.Length) break;
                byte value = source[i++];
                for (int j = 0; j < run && o < target.Length; j++) target[o++] = value;
            }
        }
    }

    private static byte[] Inflate(ReadOnlySpan<byte> source, int expected) {
        try {
            using var input = new MemoryStream(source.ToArray());
            using var zip = new System.IO.Compression.ZLibStream(input, System.IO.Compression.CompressionMode.Decompress);
            // The buffer is allocated at the expected size. A stream that ends early leaves
            // trailing zeros, and a longer one is cut off.
            var output = new byte[expected];
            int done = 0;
            while (done < expected) {
                int read = zip.Read(output, done, expected - done);
                if (read <= 0) break;
                done += read;
            }
            return output;
        }
        catch (InvalidDataException) {
            // ZLibStream reports damaged data as InvalidDataException, which is rethrown here with
            // a PSD message.
            throw new InvalidDataException("PSD: der ZIP-komprimierte Kanal ist unbrauchbar.");
        }
    }

    /// <summary>Setzt die Kanäle zu RGBA zusammen: indiziert über die Palette, CMYK mit dem Schwarz verrechnet.</summary>
    private static RgbaImage Compose(byte[][] planes, int width, int height, int mode, byte[] palette, int depth) {
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++) {
            byte r, g, b, a = 255;
            switch (mode) {
                // Without a full 768-byte palette, an indexed image falls through to the grayscale
                // branch. Likewise, CMYK needs four planes and RGB needs three.
                case 2 when palette.Length >= 768: // Farbmodus "Indiziert", je 256 Rot-, Grün- und Blauwerte hintereinander
                    byte index = Sample(planes[0], i, width, depth);
                    r = palette[index]; g = palette[256 + index]; b = palette[512 + index];
                    break;
                case 4 when planes.Length >= 4: {    // CMYK, die Kanäle mit dem Schwarz verrechnet
                    // Here c and 255 - c cancel each other out, so red = cyan sample * black
                    // sample / 255. For example, a cyan sample of 255 with a black sample of 200
                    // gives red 200.
                    int c = 255 - Sample(planes[0], i, width, depth);
                    int m = 255 - Sample(planes[1], i, width, depth);
                    int y = 255 - Sample(planes[2], i, width, depth);
                    int k = 255 - Sample(planes[3], i, width, depth);
                    r = (byte)((255 - c) * (255 - k) / 255);
                    g = (byte)((255 - m) * (255 - k) / 255);
                    b = (byte)((255 - y) * (255 - k) / 255);
                    break;
                }
                case 3 when planes.Length >= 3:      // RGB, der vierte Kanal als Alpha
                    r = Sample(planes[0], i, width, depth);
                    g = Sample(planes[1], i, width, depth);
                    b = Sample(planes[2], i, width, depth);
                    if (planes.Length >= 4) a = Sample(planes[3], i, width, depth);
                    break;
                default: {                      // Graustufen, Einfarbig und alles Übrige
                    byte v = Sample(planes[0], i, width, depth);
                    r = g = b = v;
                    break;
                }
            }
            pixels[i * 4] = r; pixels[i * 4 + 1] = g; pixels[i * 4 + 2] = b; pixels[i * 4 + 3] = a;
        }
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>
    /// Eine Probe als Byte: im Einfarbigkanal steht ein gesetztes Bit für Schwarz,
    /// vom Sechzehn-Bit-Kanal zählt das höherwertige Byte.
    /// </summary>
    private static byte Sample(byte[] plane, int index, int width, int depth) {
        switch (depth) {
            case 1: {
                // Every row starts on a byte boundary. For example, x = 10 lies in byte 1 of its
                // row at bit 5, counting from the most significant bit.
                int rowBytes = (width + 7) / 8;
                int x = index % width, y = index / width;
                int p = y * rowBytes + (x >> 3);
                // Reads past the plane return 0 instead of throwing.
                if (p >= plane.Length) return 0;
                int bit = (plane[p] >> (7 - (x & 7))) & 1;
                return bit == 1 ? (byte)0 : (byte)255; // eine 1 ist schwarz
            }
            case 16: {
                if (index * 2 >= plane.Length) return 0;
                // Samples are big-endian, so the high byte comes first and the low byte is
                // dropped.
                return plane[index * 2]; // das höherwertige Byte
            }
            default:
                return index < plane.Length ? plane[index] : (byte)0;
        }
    }

    /// <summary>Ein Abschnitt mit Vierbyte-Länge: seine Nutzlast; die Position steht danach hinter ihm.</summary>
    private static byte[] ReadSection(ReadOnlySpan<byte> span, ref int at) {
        if (at + 4 > span.Length) throw new InvalidDataException("PSD: ein Abschnitt fehlt.");
        // A length of 2^31 or more turns negative through the cast and is rejected.
        int length = (int)ReadU32(span, at); at += 4;
        if (length < 0 || at + length > span.Length) throw new InvalidDataException("PSD: ein Abschnitt reicht ueber das Dateiende hinaus.");
        var data = span.Slice(at, length).ToArray();
        at += length;
        return data;
    }

    private static void SkipSection(ReadOnlySpan<byte> span, ref int at) => ReadSection(span, ref at);

    private static int ReadU16(ReadOnlySpan<byte> span, int at) => (span[at] << 8) | span[at + 1];
    private static uint ReadU32(ReadOnlySpan<byte> span, int at) =>
        ((uint)span[at] << 24) | ((uint)span[at + 1] << 16) | ((uint)span[at + 2] << 8) | span[at + 3];
}
