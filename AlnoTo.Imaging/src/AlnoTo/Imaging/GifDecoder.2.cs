/*
 * Decodes GIF bytes into RGBA images. Decode reads the header and optional global color table,
 * walks blocks up to the first image descriptor, and returns that single image, using the
 * transparency from any graphic control extension seen before it. DecodeAnimation walks every
 * block, draws each decoded image onto a shared canvas at its offset, stores a copy of the canvas
 * per frame, applies the frame's disposal afterwards, and reads the loop count from a NETSCAPE2.0
 * extension. Both paths share DecodeImage, which turns one image into palette indices via LZW and
 * then into RGBA through BuildRgba. The read position is passed by ref through every helper, and
 * each helper leaves it just past the bytes it consumed.
 */
using System.Buffers.Binary;

namespace AlnoTo.Imaging;

/// <summary>
/// Dekodiert GIF-Stills (GIF87a/89a) ohne Fremdpakete. Eine GIF liefert das erste
/// Bild; Animationen werden nicht abgespielt.
/// </summary>
public static class GifDecoder
{
    /// <summary>Startzeilen und Schrittweiten der vier Interlace-Durchgaenge.</summary>
    private static readonly int[] InterlaceStartRows = { 0, 4, 2, 1 };
    /// <summary>
    /// Pass 0 takes rows 0, 8, 16…, pass 1 rows 4, 12…, pass 2 rows 2, 6…, pass 3 the odd rows; for
    /// height 5 the stored row order is 0, 4, 2, 1, 3.
    /// </summary>
    private static readonly int[] InterlaceStepRows  = { 8, 8, 4, 2 };

    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        // Thirteen bytes cover the six-byte "GIF87a"/"GIF89a" signature plus the seven-byte
        // logical screen descriptor that is read next.
        if (span.Length < 13 || span[0] != (byte)'G' || span[1] != (byte)'I' || span[2] != (byte)'F'
            || span[3] != (byte)'8' || (span[4] != (byte)'7' && span[4] != (byte)'9') || span[5] != (byte)'a')
            throw new InvalidDataException("Kein GIF (Signatur fehlt).");

        var packed = span[10];
        bool hasGlobal = (packed & 0x80) != 0;
        // The low three bits N give 2^(N+1) entries, so N = 7 yields 256 entries and 768 table
        // bytes; bit 7 says whether the table is present at all.
        int globalEntries = 2 << (packed & 0x07);
        int pos = 13;
        byte[]? globalTable = null;
        if (hasGlobal) globalTable = ReadColorTable(span, ref pos, globalEntries);

        // -1 means no transparency; a palette index byte is 0..255 and can never equal it. A later
        // graphic control extension overwrites an earlier one before the image.
        int transparentIndex = -1;
        // Das erste Bild eines Animations-GIF ist seine Basis.
        while (pos < span.Length)
        {
            var block = span[pos++];
            switch (block)
            {
                case 0x21: // Extension.
                    if (pos >= span.Length) throw new InvalidDataException("GIF-Erweiterung abgeschnitten.");
                    var label = span[pos++];
                    // Only the transparent index is kept here; delay and disposal are read past
                    // but ignored for a single still.
                    if (label == 0xF9) transparentIndex = ReadGraphicControl(span, ref pos);
                    else                SkipSubBlocks(span, ref pos);
                    break;
                case 0x2C: // Image Descriptor.
                    // Returns on the first image, so any blocks after it are never looked at.
                    return DecodeImage(span, ref pos, globalTable, transparentIndex);
                case 0x3B: // Trailer ohne Bild.
                    throw new InvalidDataException("GIF endet ohne Bilddaten.");
                default:
                    throw new InvalidDataException($"Unbekannter GIF-Blockkennung 0x{block:X2}.");
            }
        }

        throw new InvalidDataException("GIF ohne Bildrahmen.");
    }

    /// <summary>
    /// Dekodiert ein GIF mit allen Bildrahmen samt Versatz, Teildarstellung (Disposal)
    /// und Schleifenzahl (Netscape-Erweiterung). Teilweise sichtbare Bilder werden auf
    /// der Leinwand gestapelt; Disposal: 0/1 lassen das Bild, 2 loescht den
    /// Rahmenbereich auf transparent, 3 stellt die Leinwand vor dem Bild wieder her.
    /// </summary>
    /// <param name="maxTotalPixels">
    /// Flaechensumme (Bild × Rahmenzahl), ab der weitere Rahmen nicht mehr dekodiert werden.
    /// </param>
    public static GifAnimation DecodeAnimation(ReadOnlyMemory<byte> data,
                                               long maxTotalPixels = long.MaxValue)
    {
        var span = data.Span;
        if (span.Length < 13 || span[0] != (byte)'G' || span[1] != (byte)'I' || span[2] != (byte)'F'
            || span[3] != (byte)'8' || (span[4] != (byte)'7' && span[4] != (byte)'9') || span[5] != (byte)'a')
            throw new InvalidDataException("Kein GIF (Signatur fehlt).");

        // Canvas size comes from the logical screen descriptor, little-endian at offsets 6 and 8.
        ushort canvasW = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(6, 2));
        ushort canvasH = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(8, 2));
        var packed = span[10];
        bool hasGlobal = (packed & 0x80) != 0;
        int globalEntries = 2 << (packed & 0x07);
        int pos = 13;
        byte[]? globalTable = null;
        if (hasGlobal) globalTable = ReadColorTable(span, ref pos, globalEntries);

        // These values belong only to the next image descriptor and are reset after it is drawn.
        int pendingTransparent = -1;
        int pendingDelayMs = 0;
        int pendingDisposal = 0;
        // -1 marks that no NETSCAPE2.0 extension was found, which is kept apart from a real count
        // of 0.
        int loopCount = -1;
        // The frame count also drives the pixel budget: with a 100×100 canvas and a 25,000 budget,
        // frame 1 is always decoded, frame 2 passes (20,000), and frame 3 stops the loop (30,000).
        var frameList = new List<AnimationFrame>();
        byte[]? canvas = null;
        byte[]? preFrame = null;

        while (pos < span.Length)
        {
            var block = span[pos++];
            // The trailer ends decoding; frames gathered so far are returned.
            if (block == 0x3B)
                break;
            if (block == 0x21)
            {
                if (pos >= span.Length) throw new InvalidDataException("GIF-Erweiterung abgeschnitten.");
                var label = span[pos++];
                if (label == 0xF9)
                {
                    var ctl = ReadGraphicControlFull(span, ref pos);
                    pendingTransparent = ctl.transparent;
                    pendingDelayMs  = ctl.delayMs;
                    pendingDisposal = ctl.disposal;
                }
                else if (label == 0xFF) loopCount = ReadApplicationExtension(span, ref pos, loopCount);
                else SkipSubBlocks(span, ref pos);
            }
            else if (block == 0x2C)
            {
                // Oberhalb der Summenobergrenze werden keine weiteren Rahmen dekodiert.
                if (frameList.Count > 0 && (long)canvasW * canvasH * (frameList.Count + 1) > maxTotalPixels)
                    break;
                // Image Descriptor: Versatz und Groesse des Rahmens.
                if (pos + 9 > span.Length) throw new InvalidDataException("GIF Image Descriptor abgeschnitten.");
                // Left and top are read at pos before DecodeImage, which reads only width and
                // height from the same descriptor and then moves pos past its nine bytes.
                ushort left = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(pos, 2));
                ushort top  = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(pos + 2, 2));
                var frame = DecodeImage(span, ref pos, globalTable, pendingTransparent);

                // Ohne Bildschirmdeskriptor gilt die erste Bildgroesse als Leinwand
                // (mehrere Animations-GIFs lassen die Groesse in beiden Feldern auf 0).
                if (canvasW == 0 || canvasH == 0)
                {
                    // The values came from ushort descriptor fields, so the cast back cannot lose
                    // bits.
                    canvasW = (ushort)frame.Width;
                    canvasH = (ushort)frame.Height;
                }
                // Der Pixel-Deckel gilt auch fuer die Leinwand — ein riesiger
                // Bildschirmdeskriptor kaeme sonst um den rahmenbegrenzten Deckel herum.
                if ((long)canvasW * canvasH > 64_000_000L)
                    throw new InvalidDataException("GIF-Flaeche ueberschreitet den Pixel-Deckel.");
                // The canvas is allocated once, at the first frame, and starts as all zeros,
                // meaning transparent black; the 64,000,000-pixel cap above keeps the byte count
                // within int range.
                canvas ??= new byte[canvasW * canvasH * 4];
                // Leinwand vor dem Rahmen sichern (Disposal 3).
                if (pendingDisposal == 3) preFrame = (byte[])canvas.Clone();

                // A pixel with alpha 0 here is exactly one whose index matched the transparent
                // index, so it leaves the canvas pixel beneath untouched.
                var patch = frame.ToRgbaBytes();
                for (int fy = 0; fy < frame.Height; fy++)
                {
                    int cy = top + fy;
                    if (cy < 0 || cy >= canvasH) continue;
                    // Pixels past the canvas edge are dropped: with a 10-wide canvas, left 8 and a
                    // 4-wide frame, fx 0 and 1 land on columns 8 and 9 and fx 2 and 3 are skipped.
                    for (int fx = 0; fx < frame.Width; fx++)
                    {
                        int cx = left + fx;
                        if (cx < 0 || cx >= canvasW) continue;
                        int s = (fy * frame.Width + fx) * 4;
                        if (patch[s + 3] == 0) continue; // transparenter Index laesst den Hintergrund
                        int d = (cy * canvasW + cx) * 4;
                        canvas[d] = patch[s]; canvas[d + 1] = patch[s + 1];
                        canvas[d + 2] = patch[s + 2]; canvas[d + 3] = patch[s + 3];
                    }
                }

                // Each stored frame is a full-canvas copy, so later drawing and disposal on the
                // canvas do not change frames already in the list.
                frameList.Add(new AnimationFrame(new RgbaImage(canvasW, canvasH, (byte[])canvas.Clone()), pendingDelayMs));

                // Disposal runs after the snapshot, so it only shapes what the next frame is drawn
                // over; values 0, 1 and 4–7 leave the canvas as drawn.
                switch (pendingDisposal)
                {
                    case 2: // Rahmenbereich loeschen.
                        for (int fy = 0; fy < frame.Height; fy++)
                        {
                            int cy = top + fy;
                            if (cy < 0 || cy >= canvasH) continue;
                            for (int fx = 0; fx < frame.Width; fx++)
                            {
                                int cx = left + fx;
                                if (cx < 0 || cx >= canvasW) continue;
                                // Four zero bytes make the pixel transparent black, using the same
                                // clipping as the drawing loop.
                                Array.Clear(canvas, (cy * canvasW + cx) * 4, 4);
                            }
                        }
                        break;
                    case 3: // Leinwand vor dem Rahmen wiederherstellen.
                        // preFrame was cloned before this frame was drawn, only when its disposal
                        // was 3, so restoring it removes exactly this frame.
                        if (preFrame is not null) canvas = (byte[])preFrame.Clone();
                        break;
                }

                pendingTransparent = -1;
                pendingDelayMs = 0;
                pendingDisposal = 0;
            }
            else
            {
                throw new InvalidDataException($"Unbekannter GIF-Blockkennung 0x{block:X2}.");
            }
        }

        // Reached when the stream holds no image descriptor, for example a trailer right after the
        // header.
        if (frameList.Count == 0) throw new InvalidDataException("GIF ohne Bildrahmen.");
        // A missing extension and an explicit 0 both give a loop count of 0; HasLoopExtension
        // tells them apart.
        return new GifAnimation(canvasW, canvasH, frameList, Math.Max(loopCount, 0))
        {
            HasLoopExtension = loopCount >= 0,
        };
    }

    /// <summary>Graphic Control Extension: Zeit, Disposal, Transparenz.</summary>
    private static (int transparent, int delayMs, int disposal) ReadGraphicControlFull(ReadOnlySpan<byte> span, ref int pos)
    {
        // The extension is six bytes: size byte 4, packed flags, two delay bytes, transparent
        // index, then the block terminator, which pos steps over.
        if (pos + 6 > span.Length || span[pos] != 4)
            throw new InvalidDataException("GIF Graphic Control Extension beschaedigt.");
        var packedGce = span[pos + 1];
        int transparent = (packedGce & 0x01) != 0 ? span[pos + 4] : -1;
        // Disposal sits in bits 2–4: packed 0x09 gives disposal 2 with the transparency flag (bit
        // 0) set.
        int disposal = (packedGce >> 2) & 0x07;
        // A stored delay of 5 becomes 50 ms; the largest value, 65535, becomes 655,350 ms.
        int delayMs = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(pos + 2, 2)) * 10; // Zentisekunden zu Millisekunden
        pos += 6;
        return (transparent, delayMs, disposal);
    }

    /// <summary>NETSCAPE2.0-Extension: Schleifenzahl (0 = endlos).</summary>
    private static int ReadApplicationExtension(ReadOnlySpan<byte> span, ref int pos, int bisher)
    {
        // Block: 0x0B "NETSCAPE2.0", dann Sub-Block: 0x03 0x01 lo hi.
        int start = pos;
        // All sub-blocks are skipped first, so pos ends past the whole extension whether or not it
        // is the NETSCAPE one.
        SkipSubBlocks(span, ref pos);
        // Expected layout from start: 0x0B, the 11 identifier bytes, sub-block size 3, sub-block
        // id 1, count low and high, terminator; bytes 03 01 05 00 give a loop count of 5.
        if (start + 14 <= span.Length && span[start] == 0x0B
            && span.Slice(start + 1, 11).SequenceEqual("NETSCAPE2.0"u8)
            && start + 17 <= span.Length && span[start + 12] == 0x03 && span[start + 13] == 0x01)
            return BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(start + 14, 2));
        // Any other application extension leaves a previously read loop count in place.
        return bisher;
    }

    // ── Block-Hilfen ────────────────────────────────────────────────────────

    private static byte[] ReadColorTable(ReadOnlySpan<byte> span, ref int pos, int entries)
    {
        // Each entry is an RGB triplet, so 256 entries need 768 bytes.
        int len = entries * 3;
        if (pos + len > span.Length) throw new InvalidDataException("GIF-Farbtabelle abgeschnitten.");
        var table = span.Slice(pos, len).ToArray();
        pos += len;
        return table;
    }

    /// <summary>Graphic Control Extension: liefert den transparenten Index (oder -1).</summary>
    private static int ReadGraphicControl(ReadOnlySpan<byte> span, ref int pos)
    {
        // Block: Groesse 0x04, packed 1 Byte, delay 2 Byte, transparent 1 Byte, terminator 0x00.
        if (pos + 6 > span.Length || span[pos] != 0x04) throw new InvalidDataException("GIF Graphic Control Extension beschaedigt.");
        // Only bit 0 of the packed byte matters here; without it, the index byte is ignored.
        int transparent = (span[pos + 1] & 0x01) != 0 ? span[pos + 4] : -1;
        pos += 6;
        return transparent;
    }

    /// <summary>
    /// Sub-blocks are length-prefixed runs ended by a zero-length block; pos ends just after that
    /// terminator.
    /// </summary>
    private static void SkipSubBlocks(ReadOnlySpan<byte> span, ref int pos)
    {
        while (true)
        {
            if (pos >= span.Length) throw new InvalidDataException("GIF-Sub-Bloecke abgeschnitten.");
            var size = span[pos++];
            if (size == 0) return;
            if (pos + size > span.Length) throw new InvalidDataException("GIF-Sub-Block abgeschnitten.");
            pos += size;
        }
    }

    private static RgbaImage DecodeImage(ReadOnlySpan<byte> span, ref int pos, byte[]? globalTable, int transparentIndex)
    {
        // The descriptor is nine bytes: left, top, width and height as little-endian ushorts, then
        // one packed byte.
        if (pos + 9 > span.Length) throw new InvalidDataException("GIF Image Descriptor abgeschnitten.");
        // Left/Top (0..3) werden hier nicht ausgewertet; nur die Groesse.
        ushort width    = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(pos + 4, 2));
        ushort height   = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(pos + 6, 2));
        byte  packed    = span[pos + 8];
        pos += 9;
        // Zero sizes and areas over 64,000,000 pixels are rejected before any index buffer is
        // allocated.
        if (width == 0 || height == 0) throw new InvalidDataException("GIF-Bild mit Groesse 0.");
        // Pixeldeckel vor der LZW-Dekodierung.
        if ((long)width * height > 64_000_000L)
            throw new InvalidDataException($"GIF ist zu gross: {width}x{height} ueberschreitet die Grenze von {64000000} Pixeln.");
        // Bit 7 flags a local color table, bit 6 interlacing, and the low three bits size the
        // local table, which overrides the global table for this image only.
        bool localTable = (packed & 0x80) != 0;
        bool interlaced = (packed & 0x40) != 0;
        var table = globalTable;
        if (localTable)
        {
            int entries = 2 << (packed & 0x07);
            table = ReadColorTable(span, ref pos, entries);
        }
        if (table is null) throw new NotSupportedException("GIF ohne Farbtabelle (weder global noch lokal) wird nicht unterstuetzt.");

        if (pos >= span.Length) throw new InvalidDataException("GIF-Bilddaten fehlen.");
        var minCodeSize = span[pos++];
        // GIF spezifiziert 2-8.
        if (minCodeSize < 2 || minCodeSize > 8)
            throw new InvalidDataException($"Ungueltige GIF-LZW-Mindestcodebreite {minCodeSize}.");
        // LZW codes run across sub-block borders, so all data sub-blocks are joined into one
        // stream before decoding.
        var lzw = GatherImageSubBlocks(span, ref pos);
        // Exactly width × height indices are requested; LzwDecode fails if the stream yields
        // fewer.
        var indices = LzwDecode(lzw, minCodeSize, width * height);

        return BuildRgba(indices, width, height, table, transparentIndex, interlaced);
    }

    private static byte[] GatherImageSubBlocks(ReadOnlySpan<byte> span, ref int pos)
    {
        var data = new List<byte>();
        while (true)
        {
            if (pos >= span.Length) throw new InvalidDataException("GIF-Bild-Sub-Bloecke abgeschnitten.");
            var size = span[pos++];
            if (size == 0) return data.ToArray();
            if (pos + size > span.Length) throw new InvalidDataException("GIF-Bild-Sub-Block abgeschnitten.");
            for (int i = 0; i < size; i++) data.Add(span[pos + i]);
            pos += size;
        }
    }

    /// <summary>LZW-Dekodierung des GIF-Image-Streams.</summary>
    private static byte[] LzwDecode(byte[] data, int minCodeSize, int pixelCount)
    {
        // With minCodeSize 2, the clear code is 4, the end code is 5, the first free code is 6 and
        // codes start 3 bits wide.
        int clearCode = 1 << minCodeSize;
        int endCode = clearCode + 1;

        // 4096 is the largest 12-bit code count. Each entry stores its prefix code, its last byte
        // and its first byte; roots below clearCode are single bytes with prefix -1.
        var prefix = new int[4096];
        var suffixChar = new byte[4096];
        var root = new byte[4096];
        for (int i = 0; i < clearCode; i++)
        {
            root[i] = (byte)i;
            suffixChar[i] = (byte)i;
            prefix[i] = -1;
        }

        var output = new byte[pixelCount];
        int outPos = 0;
        var stack = new byte[4096];

        int codeSize = minCodeSize + 1;
        int nextCode = endCode + 1;
        int oldCode = -1;
        long bitPos = 0;
        long bitTotal = (long)data.Length * 8;

        while (outPos < pixelCount)
        {
            // Running out of bits stops decoding quietly; the length check after the loop decides
            // whether that is an error.
            if (bitPos + codeSize > bitTotal) break; // Stream zu Ende.
            int code = ReadCode(data, ref bitPos, codeSize);
            // A clear code resets width and dictionary, and the next code must be a literal root.
            if (code == clearCode)
            {
                codeSize = minCodeSize + 1;
                nextCode = endCode + 1;
                oldCode = -1;
                continue;
            }
            if (code == endCode) break;

            if (oldCode == -1)
            {
                if (code >= clearCode) throw new InvalidDataException("GIF-LZW: ungueltiger erster Code.");
                output[outPos++] = root[code];
                oldCode = code;
                continue;
            }

            int entry;
            byte firstChar;
            // A code equal to nextCode is not yet defined; its string is the previous string plus
            // that string's first byte, so after "ab" it expands to "aba".
            if (code < nextCode)          { entry = code; firstChar = root[code]; }
            else if (code == nextCode)    { entry = oldCode; firstChar = root[oldCode]; }
            else throw new InvalidDataException("GIF-LZW: Code ausserhalb des Woerterbuchs.");

            // Kettenauflösung von hinten (das bekannte Woerterbuch enthaelt hoechstens
            // 4096 Eintraege; eine zyklische/beschädigte Kette bricht ab statt geratener
            // Bytes am Ende des Ausgangspuffers).
            int sp = 0;
            // walked limits the chain walk, so a prefix chain that loops ends in an exception.
            int walked = 0;
            int e = entry;
            // In the nextCode case, the trailing first byte is pushed first so it comes out last
            // once the stack is popped.
            if (code == nextCode) stack[sp++] = firstChar;
            while (e != -1)
            {
                if (sp >= stack.Length || walked++ > 4096)
                    throw new InvalidDataException("GIF-LZW: beschaedigte Woerterbuchkette.");
                stack[sp++] = suffixChar[e];
                e = prefix[e];
            }
            while (sp > 0 && outPos < pixelCount) output[outPos++] = stack[--sp];

            // The new entry is old string plus firstChar. Width grows when nextCode reaches
            // 2^codeSize, for example from 3 to 4 bits at 8, up to 12 bits; at 4096 no entries are
            // added until a clear code arrives.
            if (nextCode < 4096)
            {
                prefix[nextCode] = oldCode;
                suffixChar[nextCode] = firstChar;
                root[nextCode] = root[oldCode];
                nextCode++;
                if (nextCode == (1 << codeSize) && codeSize < 12) codeSize = codeSize + 1;
            }
            oldCode = code;
        }

        if (outPos < pixelCount) throw new InvalidDataException("GIF-Bilddaten zu kurz (LZW-Strom liefert zu wenige Pixel).");
        return output;
    }

    /// <summary>Liest einen LSB-first-LZW-Code der Länge codeSize aus dem Bitstrom.</summary>
    private static int ReadCode(byte[] data, ref long bitPos, int codeSize)
    {
        // Bits are taken least significant first: byte 0xAC at bitPos 0 with codeSize 3 gives bits
        // 0, 0, 1, so code 4. The caller checks that enough bits remain.
        int code = 0;
        for (int i = 0; i < codeSize; i++)
        {
            int byteIndex = (int)((bitPos + i) / 8);
            int bitIndex  = (int)((bitPos + i) % 8);
            int bit = (data[byteIndex] >> bitIndex) & 0x01;
            code |= bit << i;
        }
        bitPos += codeSize;
        return code;
    }

    private static RgbaImage BuildRgba(byte[] indices, int width, int height, byte[] table, int transparentIndex, bool interlaced)
    {
        int entries = table.Length / 3;
        // The area was capped at 64,000,000 pixels earlier, so the byte count fits an array.
        var rgba = new byte[(long)width * height * 4];
        if (!interlaced)
        {
            // Non-interlaced indices are already in row order and map one to one onto pixels.
            for (int i = 0; i < indices.Length; i++) WritePixel(rgba, i, indices[i], entries, table, transparentIndex);
            return new RgbaImage(width, height, rgba);
        }
        // row counts stream rows in order, while y jumps through the rows of each pass, reordering
        // the image.
        int row = 0;
        for (int pass = 0; pass < 4; pass++)
        {
            for (int y = InterlaceStartRows[pass]; y < height; y += InterlaceStepRows[pass])
            {
                int srcRow = row * width;
                int dstRow = y * width;
                for (int x = 0; x < width; x++) WritePixel(rgba, dstRow + x, indices[srcRow + x], entries, table, transparentIndex);
                row++;
            }
        }
        return new RgbaImage(width, height, rgba);
    }

    private static void WritePixel(byte[] rgba, int pixel, byte index, int entries, byte[] table, int transparentIndex)
    {
        int o = pixel * 4;
        // An index past the table leaves RGB at the array's zero fill, but alpha is still written
        // below.
        if (index < entries)
        {
            rgba[o]     = table[index * 3];
            rgba[o + 1] = table[index * 3 + 1];
            rgba[o + 2] = table[index * 3 + 2];
        }
        // Only the transparent index gets alpha 0; with -1, every pixel is opaque.
        rgba[o + 3] = index == transparentIndex ? (byte)0 : (byte)255;
    }
}
