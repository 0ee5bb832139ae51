using System.Buffers.Binary;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>Writes PNG files: non-interlaced, or Adam7-interlaced when <c>interlace</c> is set; grayscale and RGB, with or without alpha, at 8 or 16 bits per sample, or a 1/2/4/8-bit indexed palette.</summary>
public static class PngEncoder
{
    /// <summary>Writes an indexed (color type 3) PNG — one byte 0..255 per pixel, a palette of up to 256 truecolor entries, optional per-entry alpha, and an optional physical resolution (<paramref name="dpi"/>).</summary>
    public static byte[] WriteIndexed(int width, int height, ReadOnlySpan<byte> indices,
        IReadOnlyList<(byte R, byte G, byte B)> palette, IReadOnlyList<byte>? alpha = null, double? dpi = null)
    {
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // More than 256 entries cannot be addressed by an 8-bit index, and an empty palette is not
        // a valid PLTE chunk.
        if (palette.Count is > 256 or 0) { throw new ArgumentException($"1..256 palette entries required (got {palette.Count}).", nameof(palette)); }
        if (indices.Length != (long)width * height) { throw new ArgumentException($"Indices length {indices.Length} does not match a {width}x{height} image.", nameof(indices)); }
        // A tRNS list shorter than the palette is allowed, and PNG treats the entries it does not
        // cover as fully opaque.
        if (alpha != null && alpha.Count > palette.Count) { throw new ArgumentException("Cannot have more transparency entries than palette entries.", nameof(alpha)); }
        // This is the smallest packed depth that holds every index: 2 entries use 1 bit, 3 or 4
        // use 2, 5 to 16 use 4, and 17 to 256 use 8.
        byte depth = BitDepthFor(palette.Count);
        using var output = new MemoryStream();
        output.Write(_signature);
        WriteChunk(output, "IHDR", IndexedHeader(width, height, depth));
        // PNG requires PLTE before tRNS and IDAT, and pHYs before IDAT, so this chunk order must
        // be kept.
        WriteChunk(output, "PLTE", BuildPalette(palette));
        if (alpha != null) { WriteChunk(output, "tRNS", alpha.ToArray()); }
        if (dpi is { } d) { WriteChunk(output, "pHYs", Dpi(d)); }
        WriteChunk(output, "IDAT", Zlib.Deflate(BuildIndexedData(width, height, indices, depth)));
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    /// <summary>Writes a grayscale (1 component) or RGB (3 components) PNG at 16 bits per sample, with an optional alpha sample per pixel. Samples are row-major, left to right then top to bottom. PNG stores the 16-bit samples big-endian.</summary>
    public static byte[] WriteTrueColor16(int width, int height, ReadOnlySpan<ushort> samples, int components,
        ReadOnlySpan<ushort> alpha = default, double? dpi = null, bool interlace = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if (components is not (1 or 3)) { throw new ArgumentException($"{components} components (1 = grayscale, 3 = RGB) supported.", nameof(components)); }
        long pixels = (long)width * height;
        if (samples.Length != pixels * components) { throw new ArgumentException($"Sample count {samples.Length} is not {width}x{height} pixels x {components} components.", nameof(samples)); }
        bool hasAlpha = !alpha.IsEmpty;
        if (hasAlpha && alpha.Length != pixels) { throw new ArgumentException($"Alpha has {alpha.Length} samples (need {pixels}).", nameof(alpha)); }
        byte colorType = (byte)((components == 1 ? 0 : 2) + (hasAlpha ? 4 : 0)); // 0 = gray, 2 = RGB, 4 = gray+A, 6 = RGBA.
        int outChannels = components + (hasAlpha ? 1 : 0);

        // PNG stores 16-bit samples big-endian, high byte first.
        var rows = new byte[pixels * outChannels * 2];
        for (long p = 0; p < pixels; p++)
        {
            // Output offsets count bytes: an RGBA pixel takes 4 x 2 = 8 bytes, so pixel 1 starts
            // at byte 8 and its alpha at 8 + 3*2 = 14.
            int i = (int)(p * components), o = (int)(p * outChannels * 2);
            for (int c = 0; c < components; c++)
            {
                rows[o + c*2]     = (byte)(samples[i + c] >> 8);
                rows[o + c*2 + 1] = (byte)samples[i + c];
            }
            // Alpha is always the last sample of a pixel, after its gray or RGB samples.
            if (hasAlpha) { rows[o + components*2]     = (byte)(alpha[(int)p] >> 8); rows[o + components*2 + 1] = (byte)alpha[(int)p]; }
        }
        return SerializeScanlines(width, height, rows, outChannels, 2, colorType, dpi, interlace);
    }

    /// <summary>Writes a grayscale (1 component) or RGB (3 components) PNG at 8 bits per sample, with an optional alpha sample per pixel. Samples are row-major, left to right then top to bottom.</summary>
    public static byte[] WriteTrueColor(int width, int height, ReadOnlySpan<byte> samples, int components,
        ReadOnlySpan<byte> alpha = default, double? dpi = null, bool interlace = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if (components is not (1 or 3)) { throw new ArgumentException($"{components} components (1 = grayscale, 3 = RGB) supported.", nameof(components)); }
        long pixels = (long)width * height;
        if (samples.Length != pixels * components) { throw new ArgumentException($"Sample count {samples.Length} is not {width}x{height} pixels x {components} components.", nameof(samples)); }
        bool hasAlpha = !alpha.IsEmpty;
        if (hasAlpha && alpha.Length != pixels) { throw new ArgumentException($"Alpha has {alpha.Length} samples (need {pixels}).", nameof(alpha)); }
        byte colorType = (byte)((components == 1 ? 0 : 2) + (hasAlpha ? 4 : 0)); // 0 = gray, 2 = RGB, 4 = gray+A, 6 = RGBA.
        int outChannels = components + (hasAlpha ? 1 : 0);

        // Each row gains one filter-type byte, so 100 RGB pixels give 301 bytes per row. The size
        // is checked before the interleaved buffer is allocated, and SerializeScanlines checks it
        // again.
        long rowBytes = (long)width * outChannels;
        long rawSize = height * (rowBytes + 1);
        if (rawSize > int.MaxValue) { throw new ArgumentException($"Image data size {rawSize} exceeds the maximum allowed for an IDAT chunk ({int.MaxValue} bytes, [DOM-IDAT-SHARED]).", nameof(width)); }

        // Interleaves the samples with the per-pixel alpha, 'pixels' x 'outChannels' bytes.
        var rows = new byte[pixels * outChannels];
        for (long p = 0; p < pixels; p++)
        {
            int i = (int)(p * components), o = (int)(p * outChannels);
            for (int c = 0; c < components; c++) { rows[o + c] = samples[i + c]; }
            if (hasAlpha) { rows[o + components] = alpha[(int)p]; }
        }
        return SerializeScanlines(width, height, rows, outChannels, 1, colorType, dpi, interlace);
    }

    /// <summary>Builds the scanlines (a filter byte per row; the seven Adam7 passes one after another when <paramref name="interlace"/> is set, the whole
    /// image otherwise) and serializes them: the 8-byte signature, the IHDR chunk, an optional <c>pHYs</c> chunk, the deflated data in one <c>IDAT</c>
    /// chunk, then the <c>IEND</c> chunk.
    /// </summary>
    private static byte[] SerializeScanlines(int width, int height, byte[] raw, int channels, int bytesPerSample,
        byte colorType, double? dpi, bool interlace)
    {
        // This is bytes per whole pixel, e.g. 8 for 16-bit RGBA, and every copy below moves whole
        // pixels.
        int bpp = channels * bytesPerSample;
        byte[] data;
        if (!interlace)
        {
            long rowBytes = (long)width * bpp;
            long rawSize = height * (rowBytes + 1);
            if (rawSize > int.MaxValue) { throw new ArgumentException($"Image data size {rawSize} exceeds the maximum allowed for an IDAT chunk ({int.MaxValue} bytes, [DOM-IDAT-SHARED]).", nameof(width)); }
            // The array starts zeroed, so each row's first byte stays 0 (filter type None) and the
            // rows are copied unchanged.
            data = new byte[rawSize];
            for (int y = 0; y < height; y++)
            {
                int rowStart = (int)(y * (rowBytes + 1));
                Array.Copy(raw, (long)y * width * bpp, data, rowStart + 1, rowBytes);
            }
        }
        else
        {
            // Adam7: the seven reduced images are stored (preceded by their own filter byte each) one after another, so the total
            // uncompressed size comes from the seven pass dimensions rather than from the whole image -- see 'AdamPasses'.
            long total = 0;
            foreach (var (xStart, yStart, xStep, yStep) in AdamPasses)
            {
                // This is a ceiling division over the pixels at or after the pass origin. With
                // width 10 in pass 2 (start 4, step 8) it gives (10-4+7)/8 = 1, and with width 3
                // it gives 0.
                int passWidth = (width - xStart + xStep - 1) / xStep;
                int passHeight = (height - yStart + yStep - 1) / yStep;
                // Small images leave some passes empty, and PNG stores nothing for such a pass,
                // not even a filter byte.
                if (passWidth <= 0 || passHeight <= 0) { continue; }
                total += (long)passHeight * (passWidth * bpp + 1);
            }
            // The first walk sums the sizes so the buffer is allocated once at its exact size. The
            // second walk must skip the same passes to fill it exactly.
            if (total > int.MaxValue) { throw new ArgumentException($"Image data size {total} exceeds the maximum allowed for an IDAT chunk ({int.MaxValue} bytes, [DOM-IDAT-SHARED]).", nameof(width)); }
            data = new byte[total];
            int o = 0;
            foreach (var (xStart, yStart, xStep, yStep) in AdamPasses)
            {
                int passWidth = (width - xStart + xStep - 1) / xStep;
                int passHeight = (height - yStart + yStep - 1) / yStep;
                if (passWidth <= 0 || passHeight <= 0) { continue; }
                for (int py = 0; py < passHeight; py++)
                {
                    // This is filter type None for each row of the pass.
                    data[o++] = 0;
                    int y = yStart + py * yStep;
                    for (int px = 0; px < passWidth; px++)
                    {
                        int x = xStart + px * xStep;
                        // The offset into the row-major source is computed in long, so it does not
                        // overflow before the multiply by bpp.
                        Array.Copy(raw, ((long)y * width + x) * bpp, data, o, bpp);
                        o += bpp;
                    }
                }
            }
        }

        using var output = new MemoryStream();
        output.Write(_signature);

        // Bytes 10 and 11 (compression and filter method) stay 0, the only values PNG defines.
        var header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)height);
        header[8] = (byte)(bytesPerSample * 8);
        header[9] = colorType;
        // Interlace method 1 is Adam7.
        header[12] = interlace ? (byte)1 : (byte)0;
        WriteChunk(output, "IHDR", header);

        if (dpi is { } d) { WriteChunk(output, "pHYs", Dpi(d)); }
        WriteChunk(output, "IDAT", Zlib.Deflate(data));
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    private static byte BitDepthFor(int entries) =>
        entries <= 2 ? (byte)1 : entries <= 4 ? (byte)2 : entries <= 16 ? (byte)4 : (byte)8;

    private static byte[] IndexedHeader(int width, int height, byte depth)
    {
        var header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)height);
        header[8] = depth;
        header[9] = 3; // Color type: indexed.
        return header;
    }

    private static byte[] BuildPalette(IReadOnlyList<(byte R, byte G, byte B)> palette)
    {
        var plte = new byte[palette.Count * 3];
        for (int i = 0; i < palette.Count; i++)
        {
            plte[i * 3] = palette[i].R;
            plte[i * 3 + 1] = palette[i].G;
            plte[i * 3 + 2] = palette[i].B;
        }
        return plte;
    }

    private static byte[] Dpi(double dpi)
    {
        // This converts dots per inch to pixels per meter: 300 dpi / 0.0254 = 11811.02, which
        // rounds to 11811. Using the same value for X and Y declares square pixels.
        int pxPerMeter = (int)Math.Round(dpi / 0.0254);
        var chunk = new byte[9];
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(0), (uint)pxPerMeter);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(4), (uint)pxPerMeter);
        chunk[8] = 1; // Unit specifier: meters.
        return chunk;
    }

    private static byte[] BuildIndexedData(int width, int height, ReadOnlySpan<byte> indices, byte depth)
    {
        // Depth 2 packs 4 pixels per byte, so a 10-pixel row needs (10 + 3) / 4 = 3 bytes plus the
        // filter byte.
        int pixelsPerByte = 8 / depth;
        int rowBytes = (width + pixelsPerByte - 1) / pixelsPerByte;
        long totalLength = (long)height * (rowBytes + 1);
        if (totalLength > int.MaxValue) { throw new ArgumentException($"Image data size {totalLength} exceeds the maximum allowed for an IDAT chunk ({int.MaxValue} bytes, [DOM-IDAT-SHARED]).", nameof(width)); }
        // The buffer is zero-filled, so the filter bytes stay 0 and the OR below can build each
        // packed byte from its pixels.
        var raw = new byte[totalLength];
        for (int row = 0; row < height; row++)
        {
            int rowStart = row * (rowBytes + 1) + 1; // After the row's filter byte.
            for (int col = 0; col < width; col++)
            {
                byte index = indices[row * width + col];
                if (depth == 8) { raw[rowStart + col] = index; continue; } // No packing for 8-bit indexes.
                // At depth 2, column 0 lands at shift 6, column 1 at shift 4, and column 3 at
                // shift 0.
                int shift = 8 - depth - depth * (col % pixelsPerByte); // MSB-first: earlier pixel in the high bits.
                raw[rowStart + col / pixelsPerByte] |= (byte)((index & ((1 << depth) - 1)) << shift);
            }
        }
        return raw;
    }

    private static void WriteChunk(MemoryStream output, string type, byte[] data)
    {
        var lengthBytes = new byte[4];
        // The length counts the data only; the type and CRC are excluded.
        PutUInt32(lengthBytes, 0, data.Length);
        output.Write(lengthBytes);

        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);

        // The CRC covers the type and data bytes but not the length field.
        uint crc = Crc32.Finish(Crc32.Update(Crc32.Update(Crc32.Start(), typeBytes), data));

        var crcBytes = new byte[4];
        // The cast to int keeps all 32 bits, and PutUInt32 writes them big-endian.
        PutUInt32(crcBytes, 0, (int)crc);
        output.Write(crcBytes);
    }

    private static void PutUInt32(byte[] b, int i, int v)
    {
        b[i] = (byte)(v >> 24);
        b[i + 1] = (byte)(v >> 16);
        b[i + 2] = (byte)(v >> 8);
        b[i + 3] = (byte)v;
    }

    /// <summary>
    /// This is the fixed signature every PNG file starts with.
    /// </summary>
    private static readonly byte[] _signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// These are the Adam7 pass origins and steps in pass order. Decoders expect passes in exactly
    /// this order, so it must not change.
    /// </summary>
    private static readonly (int XStart, int YStart, int XStep, int YStep)[] AdamPasses =
    [
        (0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2),
    ];
}
