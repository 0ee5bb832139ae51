using System.Text;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// Liest und schreibt die Metadaten (EXIF, IPTC, XMP) eines Bildes aus und in
/// seine eigene Bilddatei — JPEG, PNG, TIFF, WebP.
/// </summary>
/// <remarks>
/// Schreiben muss die nicht betroffenen Teile der Datei unveraendert zurueck-
/// geben: ein PNG-<c>IDAT</c>-Chunk verlaesst sich zwar weder auf Position noch
/// Nachbarn, bei einem JPEG markiert ein falsch verschobenes Segment aber den
/// Rest der Datei als defekt — deshalb werden Segmente byteweise kopiert, nicht
/// neu erzeugt.
/// </remarks>
public static class ImageMetadataCodec
{
    /// <summary>
    /// Liest JPEG-Metadaten aus den <paramref name="jpeg"/>-Daten. Andere
    /// Segmente (COM oder andere Anwendungs-Marker) werden uebergangen.
    /// </summary>
    public static ImageMetadata ReadFromJpeg(ReadOnlyMemory<byte> jpeg)
    {
        var span = jpeg.Span;
        // Data that is not JPEG yields no segments and therefore all-null metadata instead of an
        // exception.
        var segments = EnumerateJpegSegments(span, out _);
        ExifData? exif = null;
        IptcData? iptc = null;
        string? xmp = null;
        foreach (var segment in segments)
        {
            // When several matching segments occur, the last one that decodes wins.
            var payload = span.Slice(segment.PayloadStart, segment.PayloadLength);
            if (segment.Marker == 0xE1 && StartsWith(payload, ExifSignatureBytes))
            {
                // A failed decode leaves any earlier EXIF value in place.
                if (ExifCodec.TryDecode(payload[ExifSignatureBytes.Length..], out var decoded))
                    exif = decoded;
            }
            else if (segment.Marker == 0xE1 && StartsWith(payload, XmpImagePacket.JpegSignatureBytes))
            {
                xmp = Encoding.UTF8.GetString(payload[XmpImagePacket.JpegSignatureBytes.Length..]);
            }
            else if (segment.Marker == 0xED && StartsWith(payload, IptcCodec.PhotoshopSignatureBytes))
            {
                var directory = IptcCodec.FindIptcResource(payload);
                if (directory is not null) iptc = IptcCodec.Decode(directory);
            }
        }

        return new ImageMetadata(exif, iptc, xmp);
    }

    /// <summary>
    /// Schreibt Metadaten in JPEG-Daten. APP1-EXIF- und -XMP-Segmente sowie das
    /// APP13-Photoshop-Segment werden entfernt und — bei angegebenem Wert —
    /// neu angelegt; Bildsegmente und Bilddaten bleiben unveraendert.
    /// </summary>
    public static byte[] WriteToJpeg(ReadOnlyMemory<byte> jpeg, ImageMetadata metadata)
    {
        var span = jpeg.Span;
        if (span.Length < 2 || span[0] != 0xFF || span[1] != 0xD8)
            throw new InvalidDataException("Keine JPEG-Datei (SOI-Marker fehlt).");

        var segments = EnumerateJpegSegments(span, out var scanStart);
        // New metadata segments follow SOI directly, in the order EXIF, XMP, IPTC, ahead of every
        // retained segment, including APP0.
        var output = new List<byte> { 0xFF, 0xD8 };

        if (metadata.Exif is { } exif)
            AppendJpegSegment(output, 0xE1, Concat(ExifSignatureBytes, ExifCodec.Encode(exif)));
        if (metadata.XmpPacket is { } xmp)
            AppendJpegSegment(output, 0xE1, Concat(XmpImagePacket.JpegSignatureBytes, Encoding.UTF8.GetBytes(xmp)));
        if (metadata.Iptc is { } iptc)
            AppendJpegSegment(output, 0xED, IptcCodec.WrapAsPhotoshopResource(IptcCodec.Encode(iptc)));

        foreach (var segment in segments)
        {
            var payload = span.Slice(segment.PayloadStart, segment.PayloadLength);
            bool replaced =
                (segment.Marker == 0xE1 && StartsWith(payload, ExifSignatureBytes)) ||
                (segment.Marker == 0xE1 && StartsWith(payload, XmpImagePacket.JpegSignatureBytes)) ||
                (segment.Marker == 0xED && StartsWith(payload, IptcCodec.PhotoshopSignatureBytes));
            if (!replaced)
                output.AddRange(span.Slice(segment.Start, segment.TotalLength).ToArray());
        }

        // Bildsegmente sowie Bilddaten (einschliesslich des abschliessenden
        // EOI-Marker-Paares) folgen byteweise unveraendert.
        output.AddRange(span[scanStart..].ToArray());
        return output.ToArray();
    }

    /// <summary>
    /// Listet die Segmente vom Anfang einer JPEG-Datei bis zum eigentlichen
    /// Bildinhalt auf. <paramref name="scanStart"/> wird mit dem Byte-Offset des
    /// ersten Segments ohne Laengenangabe belegt (<c>SOS</c>- oder
    /// <c>EOI</c>-Marker — dort beginnen die Bilddaten).
    /// </summary>
    private static List<JpegSegment> EnumerateJpegSegments(ReadOnlySpan<byte> span, out int scanStart)
    {
        var segments = new List<JpegSegment>();
        // If no SOS or EOI is reached, scanStart is where the walk stopped, and WriteToJpeg
        // copies everything from there on unchanged.
        scanStart = span.Length;
        if (span.Length < 2 || span[0] != 0xFF || span[1] != 0xD8) return segments;
        int offset = 2;
        while (offset + 2 <= span.Length)
        {
            if (span[offset] != 0xFF) break;   // kein Marker-Beginn — Datei-Ende/Defekt
            byte marker = span[offset + 1];
            // These markers stand alone with no length field, so only the two marker bytes are
            // skipped.
            bool noLength = marker == 0x01 || marker == 0xD8
                || (marker >= 0xD0 && marker <= 0xD7);
            if (noLength) { offset += 2; continue; }       // TEM, SOI, RST: nur Marker
            if (marker == 0xD9 || marker == 0xDA) { scanStart = offset; break; }  // EOI/SOS
            if (offset + 4 > span.Length) break;
            // The JPEG length is big-endian and counts its own two bytes but not the marker. A
            // length of 16 gives a 14-byte payload and an 18-byte segment.
            int length = (span[offset + 2] << 8) | span[offset + 3];
            // Any length below 2 cannot even cover the length field itself.
            if (length < 2 || offset + 2 + length > span.Length) break;       // defekte Datei
            segments.Add(new JpegSegment(offset, marker, offset + 4, length - 2, 2 + length));
            offset += 2 + length;
        }
        scanStart = offset;
        return segments;
    }

    private static void AppendJpegSegment(List<byte> output, byte marker, byte[] payload)
    {
        // The 16-bit length field counts its own two bytes, so the payload must stay at or below
        // 65533 bytes.
        int length = payload.Length + 2;
        if (length > 0xFFFF) throw new InvalidDataException("JPEG-Segment ist zu gross (mehr als 65533 Byte Nutzdaten).");
        output.Add(0xFF);
        output.Add(marker);
        output.Add((byte)(length >> 8 & 0xFF));
        output.Add((byte)(length & 0xFF));
        output.AddRange(payload);
    }

    /// <summary>Liest PNG-Metadaten aus den <paramref name="png"/>-Daten (<c>eXIf</c>- und XMP-<c>iTXt</c>-Chunk).</summary>
    public static ImageMetadata ReadFromPng(ReadOnlyMemory<byte> png)
    {
        var span = png.Span;
        var chunks = EnumeratePngChunks(span);
        ExifData? exif = null;
        string? xmp = null;
        foreach (var chunk in chunks)
        {
            var data = span.Slice(chunk.DataStart, chunk.DataLength);
            if (chunk.Type == "eXIf")
            {
                // Der PNG-<c>eXIf</c>-Chunk traegt den TIFF-Block ohne
                // <c>Exif\0\0</c>-Kennung.
                if (ExifCodec.TryDecode(data, out var decoded)) exif = decoded;
            }
            else if (chunk.Type == "iTXt" && TryParseITxt(data, out var keyword, out var text))
            {
                // A later XMP chunk overrides an earlier one. A compressed iTXt fails to parse and
                // is ignored.
                if (keyword == "XML:com.adobe.xmp") xmp = text;
            }
        }

        return new ImageMetadata(exif, null, xmp);
    }

    /// <summary>
    /// Schreibt Metadaten in PNG-Daten. Sie landen direkt hinter dem
    /// <c>IHDR</c>-Chunk; vorhandene Chunks werden byteweise
    /// unveraendert uebernommen.
    /// </summary>
    public static byte[] WriteToPng(ReadOnlyMemory<byte> png, ImageMetadata metadata)
    {
        var span = png.Span;
        if (!IsPngSignature(span)) throw new InvalidDataException("Keine PNG-Datei (Signatur fehlt).");
        var chunks = EnumeratePngChunks(span);
        if (chunks.Count == 0 || chunks[0].Type != "IHDR")
            throw new InvalidDataException("PNG beginnt nicht mit IHDR.");

        var output = new List<byte>();
        output.AddRange(span.Slice(0, 8).ToArray());                       // Signatur
        // The new chunks are placed right after IHDR, so they precede PLTE and IDAT.
        output.AddRange(span.Slice(chunks[0].Start, chunks[0].TotalLength).ToArray());  // IHDR
        // PNG has no IPTC slot here; metadata.Iptc is not written.
        if (metadata.Exif is { } exif) AppendPngChunk(output, "eXIf", ExifCodec.Encode(exif));
        if (metadata.XmpPacket is { } xmp) AppendPngChunk(output, "iTXt", BuildITxt("XML:com.adobe.xmp", xmp));

        for (int i = 1; i < chunks.Count; i++)
        {
            var chunk = chunks[i];
            // An existing eXIf is always dropped, so a null Exif removes it from the file.
            if (chunk.Type == "eXIf") continue;
            if (chunk.Type == "iTXt" && TryParseITxt(span.Slice(chunk.DataStart, chunk.DataLength), out var keyword, out _)
                && keyword == "XML:com.adobe.xmp") continue;
            output.AddRange(span.Slice(chunk.Start, chunk.TotalLength).ToArray());
        }
        return output.ToArray();
    }

    private static bool IsPngSignature(ReadOnlySpan<byte> span) =>
        span.Length >= 8 && span[0] == 0x89 && span[1] == 0x50 && span[2] == 0x4E && span[3] == 0x47
        && span[4] == 0x0D && span[5] == 0x0A && span[6] == 0x1A && span[7] == 0x0A;

    private static List<PngChunk> EnumeratePngChunks(ReadOnlySpan<byte> span)
    {
        var chunks = new List<PngChunk>();
        if (!IsPngSignature(span)) return chunks;
        int offset = 8;
        while (offset + 8 <= span.Length)
        {
            // PNG lengths are big-endian. A length with the top bit set turns negative and stops
            // the scan.
            int dataLength = (span[offset] << 24) | (span[offset + 1] << 16) | (span[offset + 2] << 8) | span[offset + 3];
            // Each chunk needs 12 bytes beyond its data: 4 for the length, 4 for the type and 4
            // for the CRC.
            if (dataLength < 0 || offset + 12 + dataLength > span.Length) break;
            string type = Encoding.ASCII.GetString(span.Slice(offset + 4, 4));
            chunks.Add(new PngChunk(offset, type, offset + 8, dataLength, 12 + dataLength));
            offset += 12 + dataLength;
            // Bytes after IEND are not listed, so WriteToPng does not carry them over.
            if (type == "IEND") break;
        }
        return chunks;
    }

    private static void AppendPngChunk(List<byte> output, string type, byte[] data)
    {
        int length = data.Length;
        output.Add((byte)(length >> 24 & 0xFF));
        output.Add((byte)(length >> 16 & 0xFF));
        output.Add((byte)(length >> 8 & 0xFF));
        output.Add((byte)(length & 0xFF));
        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.AddRange(typeBytes);
        output.AddRange(data);
        // The PNG CRC covers the type and data but not the length field.
        uint crc = Crc32.Compute(Concat(typeBytes, data));
        output.Add((byte)(crc >> 24 & 0xFF));
        output.Add((byte)(crc >> 16 & 0xFF));
        output.Add((byte)(crc >> 8 & 0xFF));
        output.Add((byte)(crc & 0xFF));
    }

    /// <summary>
    /// Baut einen unkomprimierten internationalen Textchunk (iTXt) mit
    /// <paramref name="keyword"/> — der Nutzdarstellung für XMP nach Adobe.
    /// </summary>
    private static byte[] BuildITxt(string keyword, string text)
    {
        var output = new List<byte>();
        output.AddRange(Encoding.UTF8.GetBytes(keyword));
        output.Add(0);    // Keyword-Trennzeichen
        output.Add(0);    // Compression-Flag: unkomprimiert
        output.Add(0);    // Compression-Methode
        output.Add(0);    // leere Sprachangabe
        output.Add(0);    // leeres übersetztes Keyword
        output.AddRange(Encoding.UTF8.GetBytes(text));
        return output.ToArray();
    }

    /// <summary>Zerlegt einen iTXt-Chunk in Keyword und UTF-8-Text (nur unkomprimiert).</summary>
    private static bool TryParseITxt(ReadOnlySpan<byte> data, out string keyword, out string text)
    {
        keyword = string.Empty;
        text = string.Empty;
        int end = data.IndexOf((byte)0);
        if (end < 0) return false;
        keyword = Encoding.UTF8.GetString(data[..end]);
        int position = end + 1;
        // The compression flag and method must both be present after the keyword terminator.
        if (position + 2 > data.Length) return false;
        byte compressionFlag = data[position];
        // This skips both the flag byte and the method byte.
        position += 2;                                           // Methode überspringen
        int languageEnd = data[position..].IndexOf((byte)0);
        if (languageEnd < 0) return false;
        position += languageEnd + 1;
        int translatedEnd = data[position..].IndexOf((byte)0);
        if (translatedEnd < 0) return false;
        position += translatedEnd + 1;
        // This check runs only after the full header has parsed, so compressed chunks still
        // validate their layout first.
        if (compressionFlag != 0) return false;                  // komprimiert — hier nicht ausgewertet
        text = Encoding.UTF8.GetString(data[position..]);
        return true;
    }
    /// <summary>
    /// Liest TIFF-Metadaten aus den <paramref name="tiff"/>-Daten: EXIF sowie
    /// das XMP-Paket aus dem ersten IFD der Datei (Tag 700).
    /// </summary>
    public static ImageMetadata ReadFromTiff(ReadOnlyMemory<byte> tiff)
    {
        var span = tiff.Span;
        // A TIFF file has the same structure an EXIF block carries, so the whole file is passed to
        // the decoder.
        ExifCodec.TryDecode(span, out var exif);
        string? xmp = null;
        if (TiffDirectory.TryReadHeader(span, out var littleEndian, out var firstIfd, out var bigTiff))
        {
            // Only InvalidDataException is caught; any other exception from the IFD reader
            // propagates.
            try
            {
                var ifd0 = TiffDirectory.Read(span, firstIfd, littleEndian, bigTiff);
                if (ifd0.ContainsKey(700))                       // Tag 700: XMP
                {
                    var xmpBytes = TiffDirectory.ReadBytes(span, ifd0, 700);
                    // Trailing NUL padding in the tag value is removed.
                    if (xmpBytes.Length > 0) xmp = Encoding.UTF8.GetString(xmpBytes).TrimEnd('\0');
                }
            }
            catch (InvalidDataException)
            {
                // defektes IFD — ohne XMP weiter
            }
        }

        return new ImageMetadata(exif, null, xmp);
    }

    /// <summary>
    /// Liest das XMP-Paket aus dem <c>XMP </c>-Chunk einer WebP-Datei
    /// (RIFF/WEBP); ohne solchen Chunk <c>null</c>.
    /// </summary>
    public static string? ReadXmpFromWebP(ReadOnlyMemory<byte> webp)
    {
        var span = webp.Span;
        foreach (var chunk in EnumerateWebPChunks(span))
        {
            // The first XMP chunk is returned and any later ones are ignored.
            if (chunk.FourCc == "XMP ")
                return Encoding.UTF8.GetString(span.Slice(chunk.DataStart, chunk.DataLength));
        }
        return null;
    }

    /// <summary>
    /// Schreibt ein XMP-Paket in eine WebP-Datei (RIFF/WEBP): Ein vorhandener
    /// <c>XMP </c>-Chunk wird ersetzt, sonst frisch angelegt; ein vorhandener
    /// <c>VP8X</c>-Kopf bekommt das XMP-Bit gesetzt, andernfalls wird der Kopf
    /// aus den Bildmassen erzeugt (eine reine
    /// <c>VP8L</c>/<c>VP8 </c>-Datei ohne <c>VP8X</c> darf kein XMP-Chunk haben).
    /// Alle uebrigen Chunks bleiben byteweise unveraendert.
    /// </summary>
    public static byte[] WriteXmpToWebP(ReadOnlyMemory<byte> webp, string xmpPacket)
    {
        var span = webp.Span;
        var chunks = EnumerateWebPChunks(span);
        // No chunks means either the RIFF/WEBP header is missing or not even one chunk fits.
        if (chunks.Count == 0) throw new InvalidDataException("Keine WebP-Datei (RIFF/WEBP-Kopf fehlt).");

        var xmpData = Encoding.UTF8.GetBytes(xmpPacket);
        int vp8x = chunks.FindIndex(c => c.FourCc == "VP8X");
        byte[] headerData;
        if (vp8x >= 0)
        {
            headerData = span.Slice(chunks[vp8x].DataStart, chunks[vp8x].DataLength).ToArray();
            // VP8X data holds a flag byte, three reserved bytes, then two 3-byte size fields.
            // Fewer than 10 bytes cannot hold both sizes.
            if (headerData.Length < 10) throw new InvalidDataException("VP8X-Block ist zu kurz.");
        }
        else
        {
            // Ohne VP8X-Kopf liegen Breite und Hoehe in der Bitstrom-Kopfzeile
            // (VP8L bzw. VP8).
            if (!TryGetWebPDimensions(span, chunks, out int width, out int height))
                throw new InvalidDataException("WebP-Bildmasse konnten nicht ermittelt werden (kein VP8X, kein VP8/VP8L).");
            // A freshly built header leaves the flag byte and the three reserved bytes at zero, so
            // only the XMP bit ends up set.
            headerData = new byte[10];
            // VP8X stores width and height minus one as 24-bit little-endian values. A width of
            // 1920 becomes 1919 = 0x00077F, written as bytes 7F 07 00.
            int w = width - 1, h = height - 1;          // Felder halten die Breite/Hoehe minus eins
            headerData[4] = (byte)(w & 0xFF);
            headerData[5] = (byte)(w >> 8 & 0xFF);
            headerData[6] = (byte)(w >> 16 & 0xFF);
            headerData[7] = (byte)(h & 0xFF);
            headerData[8] = (byte)(h >> 8 & 0xFF);
            headerData[9] = (byte)(h >> 16 & 0xFF);
        }
        // The OR keeps any flags the existing VP8X already carries.
        headerData[0] = (byte)(headerData[0] | 0x04);  // XMP-Bit

        var output = new List<byte>();
        output.AddRange("RIFF"u8.ToArray());
        // This is a placeholder, overwritten once the total size is known.
        output.AddRange(new byte[4]);                           // Dateigroesse — unten eingetragen
        output.AddRange("WEBP"u8.ToArray());
        // VP8X must be the first chunk after the RIFF header, so it is written before every
        // retained chunk.
        AppendWebPChunk(output, "VP8X", headerData);
        foreach (var chunk in chunks)
        {
            if (chunk.FourCc is "VP8X" or "XMP ") continue;     // beide werden neu geschrieben
            output.AddRange(span.Slice(chunk.Start, chunk.TotalLength).ToArray());
            if ((chunk.TotalLength & 1) != 0) output.Add(0);  // fehlendes Fuellbyte ergaenzen
        }
        // The XMP chunk goes last, after the image data and any other chunks, so it follows the
        // image data as the extended layout expects.
        AppendWebPChunk(output, "XMP ", xmpData);

        // The RIFF size counts everything after the "RIFF" tag and the size field, so it includes
        // the "WEBP" form type. For example, a 1000-byte output stores 992.
        int fileSize = output.Count - 8;                        // nach den ersten acht Byte: Kennung + Chunks
        output[4] = (byte)(fileSize & 0xFF);
        output[5] = (byte)(fileSize >> 8 & 0xFF);
        output[6] = (byte)(fileSize >> 16 & 0xFF);
        output[7] = (byte)(fileSize >> 24 & 0xFF);
        return output.ToArray();
    }

    /// <summary>Zerlegt einen WebP-Dateiinhalt in seine Chunks.</summary>
    private static List<WebPChunk> EnumerateWebPChunks(ReadOnlySpan<byte> span)
    {
        var chunks = new List<WebPChunk>();
        if (span.Length < 12 || span[0] != 'R' || span[1] != 'I' || span[2] != 'F' || span[3] != 'F'
            || span[8] != 'W' || span[9] != 'E' || span[10] != 'B' || span[11] != 'P') return chunks;
        int offset = 12;
        while (offset + 8 <= span.Length)
        {
            var fourCc = Encoding.ASCII.GetString(span.Slice(offset, 4));
            // RIFF sizes are little-endian, unlike the big-endian PNG and JPEG lengths.
            int dataLength = span[offset + 4] | span[offset + 5] << 8 | span[offset + 6] << 16 | span[offset + 7] << 24;
            // A size with the top bit set becomes negative as an int and is rejected here, as is a
            // chunk running past the end.
            if (dataLength < 0 || offset + 8 + dataLength > span.Length) break;   // defekte Datei
            // RIFF chunks are padded to an even length, and the pad byte is not counted in the
            // size field. A 5-byte payload occupies 8 + 5 + 1 = 14 bytes.
            int padding = Math.Min(dataLength & 1, span.Length - offset - 8 - dataLength);
            chunks.Add(new WebPChunk(offset, fourCc, offset + 8, dataLength, 8 + dataLength + padding));
            offset += 8 + dataLength + padding;
        }
        return chunks;
    }

    private static void AppendWebPChunk(List<byte> output, string fourCc, byte[] data)
    {
        output.AddRange(Encoding.ASCII.GetBytes(fourCc));
        int size = data.Length;
        output.Add((byte)(size & 0xFF));
        output.Add((byte)(size >> 8 & 0xFF));
        output.Add((byte)(size >> 16 & 0xFF));
        output.Add((byte)(size >> 24 & 0xFF));
        output.AddRange(data);
        // The size field written above stays odd; only the stored bytes are padded.
        if ((size & 1) != 0) output.Add(0);            // Fuellbyte nach einem ungeraden Chunk
    }

    /// <summary>Breite und Hoehe aus der Bitstrom-Kopfzeile des ersten Bild-Chunks.</summary>
    private static bool TryGetWebPDimensions(ReadOnlySpan<byte> span, List<WebPChunk> chunks, out int width, out int height)
    {
        width = 0;
        height = 0;
        // The first chunk that matches either format decides the dimensions.
        foreach (var chunk in chunks)
        {
            var data = span.Slice(chunk.DataStart, chunk.DataLength);
            if (chunk.FourCc == "VP8L" && data.Length >= 5 && data[0] == 0x2F)
            {
                // VP8L: 14 Bit Breite-1, 14 Bit Hoehe-1 (LSB-zuerst).
                uint bits = (uint)(data[1] | data[2] << 8 | data[3] << 16 | data[4] << 24);
                // The 28 bits after the 0x2F signature hold width-1 in bits 0–13 and height-1 in
                // bits 14–27. bits = 0x0004_3C00 gives width 0x3C00+1 = 15361 and height 1+1 = 2.
                width = (int)(bits & 0x3FFF) + 1;
                height = (int)(bits >> 14 & 0x3FFF) + 1;
                return true;
            }
            if (chunk.FourCc == "VP8 " && data.Length >= 10 && data[3] == 0x9D && data[4] == 0x01 && data[5] == 0x2A)
            {
                // Bytes 3–5 are the key-frame start code. The top two bits of each 16-bit field
                // are a scale value and are masked off, so 0x8280 gives width 0x0280 = 640.
                width = (data[6] | data[7] << 8) & 0x3FFF;
                height = (data[8] | data[9] << 8) & 0x3FFF;
                return true;
            }
        }
        return false;
    }

    private static bool StartsWith(ReadOnlySpan<byte> span, ReadOnlySpan<byte> prefix) =>
        span.Length >= prefix.Length && span[..prefix.Length].SequenceEqual(prefix);

    private static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var result = new byte[a.Length + b.Length];
        a.CopyTo(result);
        b.CopyTo(result.AsSpan(a.Length));
        return result;
    }

    /// <summary>Segment einer JPEG-Datei.</summary>
    private readonly record struct JpegSegment(int Start, byte Marker, int PayloadStart, int PayloadLength, int TotalLength);

    /// <summary>Chunk einer WebP-Datei.</summary>
    private readonly record struct WebPChunk(int Start, string FourCc, int DataStart, int DataLength, int TotalLength);

    /// <summary>Chunk einer PNG-Datei.</summary>
    private readonly record struct PngChunk(int Start, string Type, int DataStart, int DataLength, int TotalLength);
    private static readonly byte[] ExifSignatureBytes = "Exif\0\0"u8.ToArray();
}
