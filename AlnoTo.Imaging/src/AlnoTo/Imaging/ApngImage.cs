/*
 * Reads and writes animated PNG (APNG) data. IsAnimated only scans chunk headers. DecodeAnimation
 * walks every chunk and collects the IHDR, the colour helper chunks, the acTL loop count and one
 * FrameControl per fcTL with its IDAT/fdAT data. It then turns each frame into a standalone PNG,
 * decodes it with PngDecoder, composites it onto a shared RGBA canvas and stores a full-canvas
 * copy before applying the frame's dispose operation. EncodeAnimation writes full-size 8-bit RGBA
 * frames: the first in IDAT and the rest in fdAT, all numbered by one shared sequence counter.
 */
using System.Buffers.Binary;
using System.IO;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// Erkennung, Dekodierung und Enkodierung von APNG-Animationen.
/// </summary>
public static partial class ApngImage
{
    /// <summary>Erwartete Signatur eines PNG-Dateianfangs.</summary>
    private static ReadOnlySpan<byte> PngSignature => new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// Prüft, ob die Datendatei aus APNG-Animation besteht (acTL-Block vor dem ersten IDAT).
    /// </summary>
    /// <param name="data">Datei als Datenfolge.</param>
    /// <returns>Wahrheitswert, ob eine gültige APNG-Animation erkannt wurde.</returns>
    public static bool IsAnimated(ReadOnlySpan<byte> data)
    {
        // Shorter input or a wrong 8-byte signature means not a PNG at all, so the answer is false
        // rather than an exception.
        if (data.Length < 8 || !data[..8].SequenceEqual(PngSignature))
        {
            return false;
        }

        // Chunks start right after the signature. Each chunk is a 4-byte length, a 4-byte type,
        // the payload and a 4-byte CRC, hence the step of 12 + length. The offset is a long so
        // that adding a 32-bit length cannot overflow.
        long offset = 8;
        // The loop stops as soon as a full 8-byte chunk header no longer fits. Only types are
        // inspected here; payloads and CRCs are skipped.
        while (offset + 8 <= data.Length)
        {
            long length = BinaryPrimitives.ReadUInt32BigEndian(data.Slice((int)offset, 4));
            ReadOnlySpan<byte> type = data.Slice((int)offset + 4, 4);

            if (type.SequenceEqual("acTL"u8))
            {
                return true;
            }
            // An acTL is only honoured before the image data, so reaching IDAT or IEND first means
            // a static PNG.
            if (type.SequenceEqual("IDAT"u8) || type.SequenceEqual("IEND"u8))
            {
                return false;
            }

            offset += 12 + length;
        }

        return false;
    }

    /// <summary>
    /// Dekodiert eine Animation vollständig. Dateien ohne acTL werden als Animation aus genau einem Bild behandelt.
    /// </summary>
    /// <param name="data">Datei als Datenfolge.</param>
    /// <param name="maxTotalPixels">Obergrenze der Gesamtpixel aller dekodierten Einzelbilder; weitere Bilder werden nach spätestens
    /// dieser Obergrenze abgeschnitten. Standardmäßig unbegrenzt.</param>
    /// <returns>Die dekodierte Animation.</returns>
    public static ApngAnimation DecodeAnimation(ReadOnlyMemory<byte> data, long maxTotalPixels = long.MaxValue)
    {
        ReadOnlySpan<byte> bytes = data.Span;
        if (bytes.Length < 8 || !bytes[..8].SequenceEqual(PngSignature))
        {
            throw new InvalidDataException("Die Datendatei ist kein gültiges APNG.");
        }

        // Decoding state. helpers holds chunks replayed into every per-frame PNG. currentFrame is
        // the frame of the latest fcTL, and it is only moved into frames when the next fcTL
        // arrives or the loop ends.
        byte[]? ihdr = null;
        List<(string Type, byte[] Data)> helpers = [];
        List<FrameControl> frames = [];
        int loopCount = 0;
        bool isAnimated = false;
        FrameControl? currentFrame = null;
        List<byte> currentIdat = [];
        bool hasIdat = false;

        int offset = 8;
        while (offset + 8 <= bytes.Length)
        {
            // Lengths above int.MaxValue are clamped, so the bounds check below rejects them as
            // truncated instead of wrapping to a negative number.
            int length = (int)long.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset, 4)));
            if (length < 0 || offset + 12L + length > bytes.Length)
            {
                throw new InvalidDataException("Beschädigte PNG-Block-Längenangabe.");
            }

            string type = System.Text.Encoding.ASCII.GetString(bytes.Slice(offset + 4, 4));
            // The payload is copied because it outlives the span and is kept in the lists.
            byte[] payload = bytes.Slice(offset + 8, length).ToArray();
            offset += 12 + length;

            switch (type)
            {
                case "IHDR":
                    ihdr = payload;
                    break;
                // These chunks are kept in file order so that each rebuilt frame file decodes with
                // the same palette, transparency and colour information.
                case "PLTE": case "tRNS": case "gAMA": case "cHRM": case "sRGB":
                    helpers.Add((type, payload));
                    break;
                case "acTL":
                    // The first four acTL bytes (frame count) are ignored; frames are counted from
                    // fcTL chunks instead. An acTL shorter than 8 bytes does not mark the file as
                    // animated.
                    if (payload.Length >= 8)
                    {
                        isAnimated = true;
                        loopCount = (int)long.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(4, 4)));
                    }
                    break;
                case "fcTL":
                    // An fcTL shorter than 26 bytes is ignored, so any following fdAT data is
                    // appended to the previous frame.
                    if (payload.Length >= 26)
                    {
                        if (currentFrame != null)
                        {
                            frames.Add(currentFrame);
                        }
                        currentFrame = ReadFrameControl(payload);
                    }
                    break;
                case "IDAT":
                    hasIdat = true;
                    currentIdat.AddRange(payload);
                    // Ein IDAT nach dem ersten fcTL gehoert zum ersten Einzelbild.
                    if (currentFrame is { } leadingFrame && frames.Count == 0)
                    {
                        // If IDAT comes before any fcTL, currentFrame is null and only hasIdat is
                        // set. That default image then belongs to no frame and is not shown in the
                        // animation.
                        leadingFrame.CompressedData.AddRange(payload);
                    }
                    break;
                case "fdAT":
                    // The first four fdAT bytes are a sequence number and are stripped. fdAT data
                    // before any fcTL is dropped.
                    if (payload.Length >= 4 && currentFrame != null)
                    {
                        currentFrame.CompressedData.AddRange(payload.AsSpan(4).ToArray());
                    }
                    break;
                case "IEND":
                    // Setting the offset to the end ends the while loop.
                    offset = bytes.Length; // Dateiende erreicht; restliche Bytes werden nicht mehr ausgewertet.
                    break;
            }
        }

        if (currentFrame != null)
        {
            frames.Add(currentFrame);
        }

        // IHDR must hold at least the 13 bytes read below, and at least one IDAT must exist, even
        // for animations.
        if (ihdr == null || ihdr.Length < 13 || !hasIdat)
        {
            throw new InvalidDataException("Die Datendatei enthält keine gültige PNG-Animation.");
        }

        int width = (int)long.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(ihdr.AsSpan(0, 4)));
        int height = (int)long.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(ihdr.AsSpan(4, 4)));
        // The canvas is capped at 64,000,000 pixels. For example, 8000×8000 passes, but 8001×8000
        // throws.
        if (width <= 0 || height <= 0 || (long)width * height > 64_000_000L)
        {
            throw new InvalidDataException($"Die Animation überschreitet die zulässige Bildgröße ({width}×{height}).");
        }

        // Frames whose fcTL had no data are dropped before the animation is built.
        List<FrameControl> animatedFrames = frames.Where(static f => f.CompressedData.Count > 0).ToList();
        if (!isAnimated || animatedFrames.Count == 0)
        {
            // Ohne acTL oder ohne Einzelbilddaten: ein einziges Voll-Einzelbild.
            RgbaImage single = PngDecoder.Decode(data.Span);
            // The fallback decodes the whole file once, with delay 0 and loop count 0.
            return new ApngAnimation(width, height, [new AnimationFrame(single, 0)], 0);
        }

        // The canvas starts as transparent black (all zero bytes). The size cap above keeps
        // width*height*4 within int range.
        byte[] canvas = new byte[width * height * 4];
        List<AnimationFrame> decoded = [];
        byte[]? previousCanvas = null;

        foreach (FrameControl frame in animatedFrames)
        {
            // The first frame is always decoded. Later frames stop once the pixel total would
            // exceed the limit: on a 100×100 canvas with a limit of 25,000, a third frame would
            // need 30,000, so two frames are returned.
            if (decoded.Count > 0 && (long)width * height * (decoded.Count + 1) > maxTotalPixels)
            {
                break;
            }
            // Each frame is decoded as its own PNG whose size is the frame's sub-rectangle.
            RgbaImage frameImage = PngDecoder.Decode(BuildFrameFile(ihdr, helpers, frame));
            // For dispose op 2 the canvas is saved before drawing, so it can be restored after
            // this frame's snapshot.
            if (frame.DisposeOp == 2)
            {
                previousCanvas = (byte[])canvas.Clone();
            }

            // Blend op 1 blends over the canvas; any other value overwrites the covered pixels.
            ComposeFrame(canvas, width, height, frameImage, frame.XOffset, frame.YOffset, frame.BlendOp == 1);
            // The canvas is cloned because later frames keep changing it. Every output frame
            // therefore has the full canvas size.
            decoded.Add(new AnimationFrame(new RgbaImage(width, height, (byte[])canvas.Clone()), frame.DelayMilliseconds));

            // Disposal happens after the snapshot and only affects the next frame. Op 1 clears the
            // frame rectangle, sized from the decoded image; op 2 restores the saved canvas; other
            // values keep the canvas.
            switch (frame.DisposeOp)
            {
                case 1:
                    ClearRegion(canvas, width, height, frame.XOffset, frame.YOffset, frameImage.Width, frameImage.Height);
                    break;
                case 2:
                    if (previousCanvas != null)
                    {
                        canvas = (byte[])previousCanvas.Clone();
                    }
                    break;
            }
        }

        return new ApngAnimation(width, height, decoded, loopCount);
    }

    /// <summary>
    /// Kodiert Einzelbilder zu einer APNG-Animation.
    /// </summary>
    /// <param name="frames">Einzelbilder in Abspielreihenfolge; alle müssen gleich groß sein.</param>
    /// <param name="loopCount">Wiederholungsanzahl der Animation; <see langword="0"/> bedeutet unendlich.</param>
    /// <returns>Die kodierte APNG-Datei.</returns>
    public static byte[] EncodeAnimation(IReadOnlyList<AnimationFrame> frames, int loopCount = 0)
    {
        // Besides the null checks, every frame must match the size of frames[0], because the fcTL
        // written below always covers the full canvas.
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count == 0)
        {
            throw new ArgumentException("Die Animation muss mindestens ein Einzelbild enthalten.", nameof(frames));
        }
        int width = frames[0].Image.Width;
        int height = frames[0].Image.Height;
        foreach (AnimationFrame frame in frames)
        {
            ArgumentNullException.ThrowIfNull(frame);
            if (frame.Image.Width != width || frame.Image.Height != height)
            {
                throw new ArgumentException("Alle Einzelbilder der Animation müssen die gleiche Größe haben.", nameof(frames));
            }
        }

        using MemoryStream output = new();
        output.Write(PngSignature);

        byte[] ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(0, 4), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4, 4), (uint)height);
        // Bit depth 8 and colour type 6 (truecolour with alpha). The compression, filter and
        // interlace bytes stay 0.
        ihdr[8] = 8;
        ihdr[9] = 6;
        WriteChunk(output, "IHDR", ihdr);

        byte[] actl = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(actl.AsSpan(0, 4), (uint)frames.Count);
        // The frame count is the list length. A negative loop count becomes 0, which means
        // infinite.
        BinaryPrimitives.WriteUInt32BigEndian(actl.AsSpan(4, 4), (uint)Math.Max(0, loopCount));
        WriteChunk(output, "acTL", actl);

        // fcTL and fdAT share this counter. Frame 0 uses fcTL 0. Frame 1 uses fcTL 1 and fdAT 2.
        // Frame 2 uses fcTL 3 and fdAT 4.
        uint sequence = 0;
        for (int i = 0; i < frames.Count; i++)
        {
            WriteChunk(output, "fcTL", WriteFrameControl(sequence++, width, height, frames[i].DelayMilliseconds));
            byte[] compressed = Zlib.Deflate(BuildFilteredRows(frames[i].Image));
            // The first frame goes into IDAT, so it is also the static image that plain PNG
            // readers display.
            if (i == 0)
            {
                WriteChunk(output, "IDAT", compressed);
            }
            else
            {
                // An fdAT payload is the 4-byte sequence number followed by the same zlib stream
                // an IDAT would hold.
                byte[] fdAT = new byte[4 + compressed.Length];
                BinaryPrimitives.WriteUInt32BigEndian(fdAT.AsSpan(0, 4), sequence++);
                compressed.CopyTo(fdAT, 4);
                WriteChunk(output, "fdAT", fdAT);
            }
        }

        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    /// <summary>
    /// Interpretiert einen fcTL-Block (Seriennummer 4, Breite 4, Höhe 4, X/Y-Versatz 8, Verzögerungszähler 2, Verzögerungsnenner 2, DisposeOp 1, BlendOp 1) als Animations-Steuerung.
    /// Der Verzögerungsnenner <c>0</c> gilt gemäß der APNG-Spezifikation als <c>100</c> (Hundertstelsekunden).
    /// </summary>
    /// <param name="payload">Inhalt des fcTL-Blocks.</param>
    /// <returns>Animations-Steuerung mit Verzögerungswert in Millisekunden.</returns>
    private static FrameControl ReadFrameControl(byte[] payload)
    {
        // The delay is numerator/denominator seconds, rounded to whole milliseconds. For example,
        // 1/0 becomes 1000/100 = 10 ms, and 33/1000 becomes 33 ms. Bytes 0–3 (sequence number) are
        // not read.
        ushort delayNumerator = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(20, 2));
        ushort delayDenominator = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(22, 2));
        double delayMilliseconds = delayNumerator * 1000.0;
        int denominator = delayDenominator != 0 ? delayDenominator : 100;
        int delayValue = (int)Math.Round(delayMilliseconds / denominator);

        FrameControl frame = new()
        {
            Width = (int)long.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(4, 4))),
            Height = (int)long.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(8, 4))),
            XOffset = (int)long.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(12, 4))),
            YOffset = (int)long.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(16, 4))),
            DelayMilliseconds = delayValue,
            DisposeOp = payload[24],
            BlendOp = payload[25],
        };
        return frame;
    }

    /// <summary>
    /// The denominator is fixed at 1000, so the numerator is the delay in milliseconds, clamped to
    /// 65,535. The offsets are zero and both dispose and blend are 0, so each frame fully replaces
    /// the canvas.
    /// </summary>
    private static byte[] WriteFrameControl(uint sequence, int width, int height, int delayMilliseconds)
    {
        byte[] block = new byte[26];
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(0, 4), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(4, 4), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(8, 4), (uint)height);
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(12, 4), 0);
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(16, 4), 0);
        BinaryPrimitives.WriteUInt16BigEndian(block.AsSpan(20, 2), (ushort)Math.Clamp(delayMilliseconds, 0, 65535));
        BinaryPrimitives.WriteUInt16BigEndian(block.AsSpan(22, 2), 1000);
        block[24] = 0;
        block[25] = 0;
        return block;
    }

    /// <summary>
    /// Wraps one frame's compressed data as a minimal PNG: the IHDR with the frame's size (at least
    /// 1×1), the helper chunks, one IDAT and IEND.
    /// </summary>
    private static byte[] BuildFrameFile(byte[] ihdr, List<(string Type, byte[] Data)> helpers, FrameControl frame)
    {
        // IHDR wiederverwenden, aber Bild-Größe auf die Unter-Rechteck-Größe anpassen.
        byte[] adjusted = (byte[])ihdr.Clone();
        // Breite und Höhe des Unter-Rechtecks schreiben, um für die Dekodierung gültig zu sein.
        BinaryPrimitives.WriteUInt32BigEndian(adjusted.AsSpan(0, 4), (uint)Math.Max(1, frame.Width));
        BinaryPrimitives.WriteUInt32BigEndian(adjusted.AsSpan(4, 4), (uint)Math.Max(1, frame.Height));

        using MemoryStream output = new();
        output.Write(PngSignature);
        WriteChunk(output, "IHDR", adjusted);
        foreach ((string type, byte[] payload) in helpers)
        {
            WriteChunk(output, type, payload);
        }
        WriteChunk(output, "IDAT", frame.CompressedData.ToArray());
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    /// <summary>
    /// Pixels falling outside the canvas are skipped, so frames extending past the edges are
    /// clipped rather than causing an error.
    /// </summary>
    private static void ComposeFrame(byte[] canvas, int canvasWidth, int canvasHeight, RgbaImage frame, int xOffset, int yOffset, bool overlay)
    {
        byte[] source = frame.ToRgbaBytes();

        for (int y = 0; y < frame.Height; y++)
        {
            int canvasY = yOffset + y;
            if (canvasY < 0 || canvasY >= canvasHeight)
            {
                continue;
            }
            for (int x = 0; x < frame.Width; x++)
            {
                int canvasX = xOffset + x;
                if (canvasX < 0 || canvasX >= canvasWidth)
                {
                    continue;
                }

                int sourceIndex = (y * frame.Width + x) * 4;
                int target = (canvasY * canvasWidth + canvasX) * 4;

                if (!overlay)
                {
                    // Overwrite mode copies alpha too, so transparent source pixels also clear the
                    // canvas.
                    canvas[target] = source[sourceIndex];
                    canvas[target + 1] = source[sourceIndex + 1];
                    canvas[target + 2] = source[sourceIndex + 2];
                    canvas[target + 3] = source[sourceIndex + 3];
                }
                else
                {
                    // APNG "source over" samples each color at its own coverage alpha
                    // (non-premultiplied); the canvas alpha accumulates the coverage as well.
                    double sourceAlpha = source[sourceIndex + 3] / 255.0;
                    double canvasAlpha = canvas[target + 3] / 255.0;
                    // Example: source alpha 128 over an opaque canvas gives outAlpha 1. Each
                    // colour is then about 0.502·source + 0.498·canvas, and the stored alpha
                    // becomes 128 + 255·0.498 ≈ 255.
                    double outAlpha = sourceAlpha + canvasAlpha * (1 - sourceAlpha);
                    for (int channel = 0; channel < 3; channel++)
                    {
                        // If both alphas are 0 the result is fully transparent, and its colour is
                        // set to 0 to avoid dividing by zero.
                        canvas[target + channel] = outAlpha > 0
                            ? (byte)Math.Min(255, Math.Round((source[sourceIndex + channel] * sourceAlpha + canvas[target + channel] * canvasAlpha * (1 - sourceAlpha)) / outAlpha))
                            : (byte)0;
                    }
                    canvas[target + 3] = (byte)Math.Min(255, source[sourceIndex + 3] + canvas[target + 3] * (1 - sourceAlpha));
                }
            }
        }
    }

    /// <summary>
    /// Sets the clipped rectangle to transparent black (all four bytes zero), matching the initial
    /// canvas.
    /// </summary>
    private static void ClearRegion(byte[] canvas, int canvasWidth, int canvasHeight, int xOffset, int yOffset, int width, int height)
    {
        for (int y = 0; y < height; y++)
        {
            int canvasY = yOffset + y;
            if (canvasY < 0 || canvasY >= canvasHeight)
            {
                continue;
            }
            for (int x = 0; x < width; x++)
            {
                int canvasX = xOffset + x;
                if (canvasX < 0 || canvasX >= canvasWidth)
                {
                    continue;
                }
                int index = (canvasY * canvasWidth + canvasX) * 4;
                Array.Clear(canvas, index, 4);
            }
        }
    }

    /// <summary>
    /// Produces the raw scanline stream for zlib. Each row is prefixed with filter type 0 (None),
    /// which is left as the zero from allocation. A 2-pixel-wide image therefore has 8-byte rows
    /// stored as 9 bytes each.
    /// </summary>
    private static byte[] BuildFilteredRows(RgbaImage image)
    {
        byte[] rgba = image.ToRgbaBytes();
        int stride = image.Width * 4;
        byte[] output = new byte[image.Height * (stride + 1)];

        for (int y = 0; y < image.Height; y++)
        {
            Array.Copy(rgba, y * stride, output, y * (stride + 1) + 1, stride);
        }
        return output;
    }

    /// <summary>
    /// Steuerung eines APNG-Animations-Einzelbilds.
    /// </summary>
    private sealed class FrameControl
    {
        /// <summary>Spalte des oberen linken Ecks im Animations-Canvas.</summary>
        public int XOffset { get; set; }
        /// <summary>Zeile des oberen linken Ecks im Animations-Canvas.</summary>
        public int YOffset { get; set; }
        /// <summary>Breite des Einzelbildes.</summary>
        public int Width { get; set; }
        /// <summary>Höhe des Einzelbildes.</summary>
        public int Height { get; set; }
        /// <summary>Anzeigedauer in Millisekunden.</summary>
        public int DelayMilliseconds { get; set; }
        /// <summary>APNG <c>dispose_op</c> – wie der Umfang nach dem Einzelbild entfernt wird.</summary>
        public int DisposeOp { get; set; }
        /// <summary>APNG <c>blend_op</c> – Überlagerung oder Überschreiben des Canvas.</summary>
        public int BlendOp { get; set; }
        /// <summary>IDAT- bzw. fdAT-Daten des Einzelbildes.</summary>
        public List<byte> CompressedData { get; } = [];
    }
}
