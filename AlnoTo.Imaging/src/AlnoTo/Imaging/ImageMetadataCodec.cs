/*
 * Reads and rewrites EXIF, IPTC and XMP metadata in JPEG, PNG, TIFF and WebP byte buffers by
 * walking each container's segments or chunks and passing payloads to ExifCodec, IptcCodec and
 * TiffDirectory. Each format has a private walker that records offsets into the input span instead
 * of copying, and the readers slice those offsets to decode payloads. The writers rebuild the file
 * in a List<byte>: they emit the new metadata blocks, copy every other segment or chunk byte for
 * byte, and drop old metadata blocks so each kind appears once.
 */
using System.Text;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

public static class ImageMetadataCodec {

    /// <summary>
    /// Prefix of an EXIF payload in a JPEG APP1 segment. It is matched on read, stripped before
    /// ExifCodec.TryDecode, and prepended again on write.
    /// </summary>
    private static readonly byte[] ExifMagic = "Exif\0\0"u8.ToArray();

    public static ImageMetadata ReadFromJpeg(ReadOnlyMemory<byte> jpeg) {
        var span = jpeg.Span;

        var segments = ExtractApp1JpegSegments(span, out _);
        ExifData? exif = null;
        IptcData? iptc = null;
        string? xmp = null;

        // Segments are visited in file order and each match overwrites the earlier result, so the
        // last block of each kind wins. An EXIF block that fails TryDecode leaves any earlier
        // result in place.
        foreach (var seg in segments) {
            var slice = span.Slice(seg.DataOffset, seg.DataLength);

            // 0xE1 is APP1, which carries both EXIF and XMP, so the payload prefix decides which
            // one it is. 0xED is APP13, where IPTC sits inside a Photoshop resource block.
            if (seg.Marker == 0xE1 && StartsWith(slice, ExifMagic)) {
                if (ExifCodec.TryDecode(slice.Slice(ExifMagic.Length), out var data)) {
                    exif = data;
                }
            } else if (seg.Marker == 0xE1 && StartsWith(slice, XmpImagePacket.JpegSignatureBytes)) {
                xmp = Encoding.UTF8.GetString(slice.Slice(XmpImagePacket.JpegSignatureBytes.Length));
            } else if (seg.Marker == 0xED && StartsWith(slice, IptcCodec.PhotoshopSignatureBytes)) {
                var iptcBytes = IptcCodec.FindIptcResource(slice);
                if (iptcBytes is not null) {
                    iptc = IptcCodec.Decode(iptcBytes);
                }
            }
        }

        return new ImageMetadata(exif, iptc, xmp);
    }

    public static byte[] WriteToJpeg(ReadOnlyMemory<byte> jpeg, ImageMetadata metadata) {
        var span = jpeg.Span;
        // The reader returns empty metadata for non-JPEG input, but the writer rejects anything
        // that does not start with the SOI bytes FF D8.
        if (span.Length < 2 || span[0] != 0xFF || span[1] != 0xD8) throw new InvalidDataException(Resources.Messages.hQ());

        // scanDataStart is where header parsing stopped. Everything from there on is appended
        // unchanged at the end.
        var segments = ExtractApp1JpegSegments(span, out var scanDataStart);

        // New metadata goes directly after SOI, ahead of all retained segments, in the order EXIF,
        // XMP, IPTC.
        var output = new List<byte> { 0xFF, 0xD8 };

        if (metadata.Exif is not null) {
            AppendJpegApp(output, 0xE1, Concat(ExifMagic, ExifCodec.Encode(metadata.Exif)));
        }

        if (metadata.XmpPacket is not null) {
            AppendJpegApp(output, 0xE1, Concat(XmpImagePacket.JpegSignatureBytes, Encoding.UTF8.GetBytes(metadata.XmpPacket)));
        }

        if (metadata.Iptc is not null) {
            AppendJpegApp(output, 0xED, IptcCodec.WrapAsPhotoshopResource(IptcCodec.Encode(metadata.Iptc)));
        }

        // Old EXIF, XMP and Photoshop segments are dropped even when the matching metadata field
        // is null, so a null field removes that metadata from the output. Every other segment is
        // copied whole, with its marker and length.
        foreach (var seg in segments) {
            var slice = span.Slice(seg.DataOffset, seg.DataLength);
            bool isExif = seg.Marker == 0xE1 && (StartsWith(slice, ExifMagic) || StartsWith(slice, XmpImagePacket.JpegSignatureBytes));
            bool isIptc = seg.Marker == 0xED && StartsWith(slice, IptcCodec.PhotoshopSignatureBytes);

            if (!isExif && !isIptc) {
                output.AddRange(span.Slice(seg.Offset, seg.SegmentLength).ToArray());
            }
        }

        output.AddRange(span.Slice(scanDataStart).ToArray());
        return output.ToArray();
    }

    /// <summary>
    /// Each segment with a length is FF, a marker byte, a big-endian 16-bit length that counts its
    /// own two bytes, then the data. For FF E1 00 10 the length is 16, so the segment has 14 data
    /// bytes starting 4 bytes past FF and spans 18 bytes in all. The walk stops at SOS or EOI, at a
    /// byte other than FF, or at a length below 2 or past the buffer.
    /// </summary>
    private static List<JpegSegment> ExtractApp1JpegSegments(ReadOnlySpan<byte> span, out int scanDataStart) {
        var segments = new List<JpegSegment>();
        scanDataStart = span.Length;

        if (span.Length < 2 || span[0] != 0xFF || span[1] != 0xD8) return segments;

        int pos = 2;

        while (pos + 2 <= span.Length) {
            if (span[pos] != 0xFF) break;
            byte marker = span[pos + 1];

            // Standalone markers with no length
            if (marker == 0x01 || marker == 0xD8 || (marker >= 0xD0 && marker <= 0xD7)) {
                pos += 2;
                continue;
            }

            // End of image or start of scan — stop parsing segments
            if (marker == 0xD9 || marker == 0xDA) {
                // The position of the SOS or EOI marker itself is stored, so the copied tail
                // begins with that marker.
                scanDataStart = pos;
                break;
            }

            // A truncated or inconsistent length ends the walk, and the bytes from pos onward
            // become tail data for the writer.
            if (pos + 4 > span.Length) break;
            int segLength = (span[pos + 2] << 8) | span[pos + 3];
            if (segLength < 2 || pos + 2 + segLength > span.Length) break;

            segments.Add(new JpegSegment(pos, marker, pos + 4, segLength - 2, 2 + segLength));
            pos += 2 + segLength;
        }

        scanDataStart = pos;
        return segments;
    }

    /// <summary>
    /// The stored length counts its own two bytes, so data may be at most 65533 bytes. A 100-byte
    /// payload is written as length 102, or 00 66.
    /// </summary>
    private static void AppendJpegApp(List<byte> output, byte marker, byte[] data) {
        int segLength = data.Length + 2;
        if (segLength > 0xFFFF) throw new InvalidDataException("JPEG segment data is larger than a 16-bit length can describe.");
        output.Add(0xFF);
        output.Add(marker);
        output.Add((byte)((segLength >> 8) & 0xFF));
        output.Add((byte)(segLength & 0xFF));
        output.AddRange(data);
    }

    public static ImageMetadata ReadFromPng(ReadOnlyMemory<byte> png) {
        var span = png.Span;
        var chunks = ExtractPngChunks(span);
        ExifData? exif = null;
        string? xmp = null;

        foreach (var chunk in chunks) {
            var slice = span.Slice(chunk.DataOffset, chunk.DataLength);

            // Any chunk of this type is passed to ExifCodec without a prefix. The last one that
            // decodes wins.
            if (chunk.Type == Resources.Messages.hq()) {
                if (ExifCodec.TryDecode(slice, out var data)) {
                    exif = data;
                }
            } else if (chunk.Type == Resources.Messages.hR()) {
                // Only a chunk that parses and whose keyword equals Resources.Messages.hr() is
                // taken as XMP. Other chunks of this type are ignored.
                if (TryDecodePngItxt(slice, out var keyword, out var text) && keyword == Resources.Messages.hr()) {
                    xmp = text;
                }
            }
        }

        // PNG is not searched for IPTC, so that slot is always null.
        return new ImageMetadata(exif, null, xmp);
    }

    public static byte[] WriteToPng(ReadOnlyMemory<byte> png, ImageMetadata metadata) {
        var span = png.Span;
        if (!IsPng(span)) throw new InvalidDataException(Resources.Messages.hS());

        var chunks = ExtractPngChunks(span);
        // The first chunk must be of type Resources.Messages.O(). It is copied first, and the new
        // metadata chunks go right after it.
        if (chunks.Count == 0 || chunks[0].Type != Resources.Messages.O()) throw new InvalidDataException(Resources.Messages.hs());

        var output = new List<byte>();
        output.AddRange(span.Slice(0, 8).ToArray()); // Signature

        // IHDR is always the first chunk immediately after the signature
        output.AddRange(span.Slice(chunks[0].Offset, chunks[0].SegmentLength).ToArray());

        // Insert new metadata chunks right after IHDR
        if (metadata.Exif is not null) {
            AppendPngChunk(output, Resources.Messages.hq(), ExifCodec.Encode(metadata.Exif));
        }

        if (metadata.XmpPacket is not null) {
            AppendPngChunk(output, Resources.Messages.hR(), BuildPngItxtData(Resources.Messages.hr(), metadata.XmpPacket));
        }

        // Chunk 0 was already written, so copying resumes at index 1 and keeps the original order.
        for (int i = 1; i < chunks.Count; i++) {
            var chunk = chunks[i];

            // Skip existing metadata chunks since we've rewritten them above
            if (chunk.Type == Resources.Messages.hq()) continue;
            // Chunks of this type with another keyword, or that fail to parse, are kept. Only the
            // one with the XMP keyword is replaced.
            if (chunk.Type == Resources.Messages.hR() && TryDecodePngItxt(span.Slice(chunk.DataOffset, chunk.DataLength), out var k, out _) && k == Resources.Messages.hr()) continue;

            // ExtractPngChunks stops after the chunk of type Resources.Messages.T(), so any bytes
            // after that chunk do not reach the output.
            output.AddRange(span.Slice(chunk.Offset, chunk.SegmentLength).ToArray());
        }

        return output.ToArray();
    }

    private static bool IsPng(ReadOnlySpan<byte> span) {
        return span.Length >= 8 && span[0] == 0x89 && span[1] == 0x50 && span[2] == 0x4E && span[3] == 0x47
            && span[4] == 0x0D && span[5] == 0x0A && span[6] == 0x1A && span[7] == 0x0A;
    }

    /// <summary>
    /// Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC. A chunk
    /// with 13 data bytes therefore spans 25 bytes, with its data 8 bytes in. A length with the top
    /// bit set reads as negative and ends the walk, as does a chunk that runs past the buffer. CRCs
    /// are not checked here.
    /// </summary>
    private static List<PngChunk> ExtractPngChunks(ReadOnlySpan<byte> span) {
        var chunks = new List<PngChunk>();
        if (!IsPng(span)) return chunks;

        int pos = 8;
        while (pos + 8 <= span.Length) {
            int length = (span[pos] << 24) | (span[pos + 1] << 16) | (span[pos + 2] << 8) | span[pos + 3];
            if (length < 0 || pos + 12 + length > span.Length) break;

            string type = Encoding.ASCII.GetString(span.Slice(pos + 4, 4));
            chunks.Add(new PngChunk(pos, type, pos + 8, length, 12 + length));
            pos += 12 + length;
            if (type == Resources.Messages.T()) break;
        }

        return chunks;
    }

    /// <summary>
    /// The CRC covers the type and the data but not the length field. All four-byte fields are
    /// big-endian.
    /// </summary>
    private static void AppendPngChunk(List<byte> output, string type, byte[] data) {
        int length = data.Length;
        output.Add((byte)((length >> 24) & 0xFF));
        output.Add((byte)((length >> 16) & 0xFF));
        output.Add((byte)((length >> 8) & 0xFF));
        output.Add((byte)(length & 0xFF));

        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.AddRange(typeBytes);
        output.AddRange(data);

        uint crc = Crc32.Compute(Concat(typeBytes, data));
        output.Add((byte)((crc >> 24) & 0xFF));
        output.Add((byte)((crc >> 16) & 0xFF));
        output.Add((byte)((crc >> 8) & 0xFF));
        output.Add((byte)(crc & 0xFF));
    }

    /// <summary>
    /// The four zero bytes after the keyword's terminator mean no compression, an empty language
    /// tag and an empty translated keyword. TryDecodePngItxt expects exactly this layout.
    /// </summary>
    private static byte[] BuildPngItxtData(string keyword, string text) {
        var output = new List<byte>();
        output.AddRange(Encoding.UTF8.GetBytes(keyword));
        output.Add(0); // Keyword null terminator
        output.Add(0); // Compression flag (0 = uncompressed)
        output.Add(0); // Compression method
        output.Add(0); // Language tag null terminator
        output.Add(0); // Translated keyword null terminator
        output.AddRange(Encoding.UTF8.GetBytes(text));
        return output.ToArray();
    }

    /// <summary>
    /// For the bytes "k\0\0\0en\0\0hello", the keyword "k" ends at index 1, and the flag and method
    /// bytes are at indexes 2 and 3. The language tag "en" ends at index 6, the empty translated
    /// keyword ends at index 7, and the text is "hello". The keyword stays set even when a later
    /// step returns false.
    /// </summary>
    private static bool TryDecodePngItxt(ReadOnlySpan<byte> data, out string keyword, out string text) {
        keyword = string.Empty;
        text = string.Empty;

        int nullIdx = data.IndexOf((byte)0);
        if (nullIdx < 0) return false;

        keyword = Encoding.UTF8.GetString(data.Slice(0, nullIdx));
        int pos = nullIdx + 1;

        if (pos + 2 > data.Length) return false;
        byte compFlag = data[pos];
        pos += 2; // Skip compression flag and method byte

        int langIdx = data.Slice(pos).IndexOf((byte)0);
        if (langIdx < 0) return false;
        pos += langIdx + 1;

        int transIdx = data.Slice(pos).IndexOf((byte)0);
        if (transIdx < 0) return false;
        pos += transIdx + 1;

        // The flag is read early but checked only after all separators are found, so a compressed
        // chunk still yields its keyword while returning false.
        if (compFlag != 0) return false; // Compressed iTXt is not supported
        text = Encoding.UTF8.GetString(data.Slice(pos));
        return true;
    }

    public static ImageMetadata ReadFromTiff(ReadOnlyMemory<byte> tiff) {
        var span = tiff.Span;
        // The return value is ignored. exif is whatever TryDecode leaves in its out value.
        ExifCodec.TryDecode(span, out var exif);

        string? xmp = null;
        // The XMP bytes are read from tag 700 of the first IFD, decoded as UTF-8, and stripped of
        // trailing NULs. Only InvalidDataException is caught, which leaves xmp null; other
        // exceptions propagate.
        if (TiffDirectory.TryReadHeader(span, out var bigEndian, out var firstIfdOffset, out var isBigTiff)) {
            try {
                var directory = TiffDirectory.Read(span, firstIfdOffset, bigEndian, isBigTiff);
                if (directory.ContainsKey(700)) {
                    var xmpBytes = TiffDirectory.ReadBytes(span, directory, 700);
                    if (xmpBytes.Length > 0) {
                        xmp = Encoding.UTF8.GetString(xmpBytes).TrimEnd('\0');
                    }
                }
            } catch (InvalidDataException) { }
        }

        return new ImageMetadata(exif, null, xmp);
    }

    /// <summary>
    /// Returns the first chunk whose id equals Resources.Messages.hT(). It returns null when no
    /// such chunk exists or when the RIFF/WEBP header is missing.
    /// </summary>
    public static string? ReadXmpFromWebP(ReadOnlyMemory<byte> webp) {
        var span = webp.Span;
        var chunks = ExtractRiffChunks(span);

        foreach (var chunk in chunks) {
            if (chunk.Id == Resources.Messages.hT()) {
                return Encoding.UTF8.GetString(span.Slice(chunk.DataOffset, chunk.DataLength));
            }
        }

        return null;
    }

    public static byte[] WriteXmpToWebP(ReadOnlyMemory<byte> webp, string xmpPacket) {
        var span = webp.Span;
        var chunks = ExtractRiffChunks(span);

        if (chunks.Count == 0) throw new InvalidDataException(Resources.Messages.ht());

        var xmpBytes = Encoding.UTF8.GetBytes(xmpPacket);
        // If this chunk exists, its data is reused with only the flag byte changed. Otherwise a
        // new 10-byte block is built from the bitstream dimensions.
        int vp8xIdx = chunks.FindIndex(c => c.Id == Resources.Messages.hV());

        byte[] vp8xData;
        if (vp8xIdx >= 0) {
            // Copy existing VP8X and enable XMP flag
            vp8xData = span.Slice(chunks[vp8xIdx].DataOffset, chunks[vp8xIdx].DataLength).ToArray();
            if (vp8xData.Length < 10) throw new InvalidDataException(Resources.Messages.hU());
        } else {
            // Look up dimensions from the VP8 or VP8L bitstream chunk
            if (!TryGetWebPDimensions(span, chunks, out int w, out int h)) throw new InvalidDataException(Resources.Messages.hu());

            // Bytes 0–3 hold the flags and start at zero. Width−1 and height−1 are each 24-bit
            // little-endian, so 640×480 stores 7F 02 00 and DF 01 00.
            vp8xData = new byte[10];
            int widthMinusOne = w - 1;
            int heightMinusOne = h - 1;
            vp8xData[4] = (byte)(widthMinusOne & 0xFF);
            vp8xData[5] = (byte)((widthMinusOne >> 8) & 0xFF);
            vp8xData[6] = (byte)((widthMinusOne >> 16) & 0xFF);
            vp8xData[7] = (byte)(heightMinusOne & 0xFF);
            vp8xData[8] = (byte)((heightMinusOne >> 8) & 0xFF);
            vp8xData[9] = (byte)((heightMinusOne >> 16) & 0xFF);
        }
        vp8xData[0] = (byte)(vp8xData[0] | 0x04); // Flag 0x04 is XMP

        // The output is the header, the extended chunk, the other original chunks in order, and
        // the XMP chunk last. Old copies of either id are skipped.
        var output = new List<byte>();
        output.AddRange("RIFF"u8.ToArray());
        output.AddRange(new byte[4]); // File size placeholder
        output.AddRange("WEBP"u8.ToArray());

        AppendRiffChunk(output, Resources.Messages.hV(), vp8xData);

        foreach (var chunk in chunks) {
            if (chunk.Id == Resources.Messages.hV() || chunk.Id == Resources.Messages.hT()) continue;
            output.AddRange(span.Slice(chunk.Offset, chunk.SegmentLength).ToArray());
        }

        AppendRiffChunk(output, Resources.Messages.hT(), xmpBytes);

        // The RIFF size counts everything after the first eight bytes and is stored little-endian.
        // A 1000-byte output stores 992.
        int totalSize = output.Count - 8;
        output[4] = (byte)(totalSize & 0xFF);
        output[5] = (byte)((totalSize >> 8) & 0xFF);
        output[6] = (byte)((totalSize >> 16) & 0xFF);
        output[7] = (byte)((totalSize >> 24) & 0xFF);

        return output.ToArray();
    }

    /// <summary>
    /// A chunk is a four-character id, a little-endian 32-bit length, and data padded to an even
    /// size. The pad byte is counted in SegmentLength but not in DataLength, so a 5-byte payload
    /// spans 14 bytes. The RIFF size field at offset 4 is not read.
    /// </summary>
    private static List<WebpChunk> ExtractRiffChunks(ReadOnlySpan<byte> span) {
        var chunks = new List<WebpChunk>();
        if (span.Length < 12 || span[0] != 'R' || span[1] != 'I' || span[2] != 'F' || span[3] != 'F' || span[8] != 'W' || span[9] != 'E' || span[10] != 'B' || span[11] != 'P') return chunks;

        int pos = 12;
        while (pos + 8 <= span.Length) {
            string type = Encoding.ASCII.GetString(span.Slice(pos, 4));
            int length = span[pos + 4] | (span[pos + 5] << 8) | (span[pos + 6] << 16) | (span[pos + 7] << 24);
            if (length < 0 || pos + 8 + length > span.Length) break;

            int padding = length & 1;
            chunks.Add(new WebpChunk(pos, type, pos + 8, length, 8 + length + padding));
            pos += 8 + length + padding;
        }

        return chunks;
    }

    /// <summary>
    /// The pad byte keeps the next chunk on an even offset and is not counted in the stored length.
    /// </summary>
    private static void AppendRiffChunk(List<byte> output, string type, byte[] data) {
        output.AddRange(Encoding.ASCII.GetBytes(type));
        int length = data.Length;
        output.Add((byte)(length & 0xFF));
        output.Add((byte)((length >> 8) & 0xFF));
        output.Add((byte)((length >> 16) & 0xFF));
        output.Add((byte)((length >> 24) & 0xFF));
        output.AddRange(data);
        if ((length & 1) != 0) output.Add(0);
    }

    /// <summary>
    /// Takes the first chunk in file order that matches either layout.
    /// </summary>
    private static bool TryGetWebPDimensions(ReadOnlySpan<byte> span, List<WebpChunk> chunks, out int width, out int height) {
        width = 0;
        height = 0;
        foreach (var chunk in chunks) {
            var slice = span.Slice(chunk.DataOffset, chunk.DataLength);
            // Byte 0 must be 0x2F. The next little-endian word holds width−1 in bits 0–13 and
            // height−1 in bits 14–27, so the word 0x0001C063 gives width 100 and height 8.
            if (chunk.Id == Resources.Messages.hv() && slice.Length >= 5 && slice[0] == 0x2F) {
                uint bits = (uint)slice[1] | ((uint)slice[2] << 8) | ((uint)slice[3] << 16) | ((uint)slice[4] << 24);
                width = ((int)bits & 0x3FFF) + 1;
                height = (((int)bits >>> 14) & 0x3FFF) + 1;
                return true;
            } else if (chunk.Id == Resources.Messages.hW() && slice.Length >= 10 && slice[3] == 0x9D && slice[4] == 0x01 && slice[5] == 0x2A) {
                width = (slice[6] | (slice[7] << 8)) & 0x3FFF;
                height = (slice[8] | (slice[9] << 8)) & 0x3FFF;
                return true;
            }
        }
        return false;
    }

    private static bool StartsWith(ReadOnlySpan<byte> data, ReadOnlySpan<byte> test) {
        return data.Length >= test.Length && data.Slice(0, test.Length).SequenceEqual(test);
    }

    private static byte[] Concat(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right) {
        var output = new byte[left.Length + right.Length];
        left.CopyTo(output);
        right.CopyTo(output.AsSpan(left.Length));
        return output;
    }

    /// <summary>
    /// Offset is where the marker or length field starts. SegmentLength is the whole span to copy,
    /// including any header, CRC or padding.
    /// </summary>
    private readonly record struct JpegSegment(int Offset, byte Marker, int DataOffset, int DataLength, int SegmentLength);
    private readonly record struct PngChunk(int Offset, string Type, int DataOffset, int DataLength, int SegmentLength);
    private readonly record struct WebpChunk(int Offset, string Id, int DataOffset, int DataLength, int SegmentLength);
}
