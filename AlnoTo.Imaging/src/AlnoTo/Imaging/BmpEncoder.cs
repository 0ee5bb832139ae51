/*
 * Writes an RGBA image as a Windows BMP with a 14-byte file header and a 40-byte info header. With
 * default options, the public Encode stores bottom-up 24-bit BGR rows, or 32-bit BGRA when any
 * pixel's alpha is not 255. For 1, 4 or 8 bits, the private overload calls Quantise to build an
 * exact palette in order of first appearance. It then packs the indices into padded rows or
 * replaces them with EncodeRle output, and writes the palette and headers around the pixel bytes.
 * No colour reduction is done: an image with more distinct colours than the depth allows is
 * rejected.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging
{
    /// <summary>
    /// Options pour l'encodage BMP.
    /// </summary>
    /// <param name="BitsPerPixel">0 (24/32 bits selon l'alpha), ou 1, 4, 8 (avec palette).</param>
    /// <param name="Rle">Compression RLE (seulement pour 4/8 bits).</param>
    public sealed record BmpEncodeOptions(int BitsPerPixel = 0, bool Rle = false);

    /// <summary>
    /// Encodeur BMP pur (Windows BMP, BITMAPINFOHEADER).
    /// </summary>
    public static class BmpEncoder
    {
        private const int taille_trousseau = 14;

        private const int taille_image_headers = 40;

        /// <summary>
        /// Encode RGBA sans perte (format BMP non compressé, 32 bits si l'image contient de l'alpha, sinon 24 bits).
        /// </summary>
        /// <param name="image">Image RGBA à encoder (non nulle).</param>
        /// <returns>Tableau d'octets du fichier BMP.</returns>
        public static byte[] Encode(RgbaImage image) => Encode(image, options: null);

        /// <summary>
        /// Encode RGBA avec options BMP (profondeur, RLE).
        /// </summary>
        /// <param name="image">Image source.</param>
        /// <param name="options">Options de profondeur et compression. Si null: 24/32 bits, pas de RLE.</param>
        /// <returns>Tableau d'octets du fichier BMP.</returns>
        /// <exception cref="System.ArgumentException">Profondeur invalide ou RLE non supporté pour cette profondeur.</exception>
        public static byte[] Encode(RgbaImage image, BmpEncodeOptions? options)
        {
            ArgumentNullException.ThrowIfNull(image, nameof(image));

            // Null options mean depth 0 (24 or 32 bits chosen from the alpha) and no RLE.
            var opts = options ?? new BmpEncodeOptions();
            if (opts.BitsPerPixel is not (0 or 1 or 4 or 8))
            {
                throw new System.ArgumentException($"Profondeur BMP non supportée : {opts.BitsPerPixel}. Valeurs valides : 0, 1, 4, 8.", nameof(options));
            }

            // RLE is allowed only with 4 or 8 bits, matching the RLE4 and RLE8 compression codes.
            if (opts.Rle && opts.BitsPerPixel is not (4 or 8))
            {
                throw new System.ArgumentException("RLE est supporté uniquement pour les BMP 4 et 8 bits.", nameof(options));
            }

            if (opts.BitsPerPixel != 0)
            {
                return Encode(image, opts.BitsPerPixel, opts.Rle);
            }

            // Alpha is kept only when some pixel is not fully opaque, which picks 4 bytes per
            // pixel instead of 3.
            var hasAlpha = HasAlpha(image);
            var pixelStride = hasAlpha ? 4 : 3;
            // Rows are padded to 4 bytes. For example, width 5 at 3 bytes is 15 bytes, rounded up
            // to 16. Padding bytes stay zero from the allocation.
            var rowStride = (image.Width * pixelStride + 3) / 4 * 4;
            var pixelDataSize = rowStride * image.Height;
            var totalSize = 14 + 40 + pixelDataSize;

            var result = new byte[totalSize];

            // BITMAPFILEHEADER (14 bytes)
            result[0] = (byte)'B';
            result[1] = (byte)'M';
            WriteUInt32(result, 2, (uint)result.Length);
            // The pixel data starts right after the two headers, since no palette is written here.
            WriteUInt32(result, 10, 14 + 40);

            // BITMAPINFOHEADER (40 bytes)
            WriteUInt32(result, 14, 40);
            WriteInt32(result, 18, image.Width);
            // A positive height declares bottom-up rows, which the loop below produces.
            WriteInt32(result, 22, image.Height);
            WriteUInt16(result, 26, 1);
            WriteUInt16(result, 28, (ushort)(pixelStride * 8));
            WriteUInt32(result, 30, 0); // BI_RGB
            WriteUInt32(result, 34, (uint)pixelDataSize);

            // Pixel data
            var pixelOffset = 14 + 40;
            // Starting from the last source row makes the first stored row the bottom of the
            // image.
            for (var srcY = image.Height - 1; srcY >= 0; srcY--)
            {
                var dstOffset = pixelOffset;
                for (var x = 0; x < image.Width; x++)
                {
                    var srcOffset = (srcY * image.Width + x) * 4;
                    // Source pixels are R,G,B,A and are written as B,G,R, plus A when alpha is
                    // kept.
                    result[dstOffset] = image.Pixels[srcOffset + 2];
                    result[dstOffset + 1] = image.Pixels[srcOffset + 1];
                    result[dstOffset + 2] = image.Pixels[srcOffset];
                    if (hasAlpha)
                    {
                        result[dstOffset + 3] = image.Pixels[srcOffset + 3];
                    }

                    dstOffset += pixelStride;
                }

                pixelOffset += rowStride;
            }

            return result;
        }

        private static byte[] Encode(RgbaImage image, int bitsPerPixel, bool rle)
        {
            // Quantise either maps every pixel to an index below 2^bits or throws. Its palette may
            // hold fewer entries than the table size.
            var (src, palette) = Quantise(image, 1 << bitsPerPixel);
            // The row stride is padded to 4 bytes. For example, width 5 at 4 bits gives (20 + 31)
            // / 32 * 4 = 4 bytes.
            var rowStride = (image.Width * bitsPerPixel + 31) / 32 * 4;
            var dst = new byte[rowStride * image.Height];
            for (var y = 0; y < image.Height; y++)
            {
                var dstY = (image.Height - 1 - y) * rowStride;
                for (var x = 0; x < image.Width; x++)
                {
                    var index = src[y * image.Width + x];
                    if (bitsPerPixel == 8)
                    {
                        dst[dstY + x] = index;
                    }
                    else
                    {
                        var pixelsPerByte = 8 / bitsPerPixel;
                        // The first pixel goes in the most significant bits. For example, at 4
                        // bits x = 3 gives shift 8 - 4 * 2 = 0, the low nibble of byte 1, and at 1
                        // bit x = 0 gives shift 7.
                        var shift = 8 - (bitsPerPixel * ((x % pixelsPerByte) + 1));
                        // OR-ing is valid because dst starts zeroed and each pixel owns its own
                        // bits.
                        dst[dstY + (x / pixelsPerByte)] |= (byte)((index & ((1 << bitsPerPixel) - 1)) << shift);
                    }
                }
            }

            // With RLE, the packed rows are not used: EncodeRle works from the unpacked indices
            // and does its own bottom-up ordering.
            var pixels = rle ? EncodeRle(src, image.Width, image.Height, bitsPerPixel) : dst;
            // A full 2^bits-entry table is always reserved. Entries beyond the colours used stay
            // zero.
            var paletteSize = (1 << bitsPerPixel) * 4;
            var dataOffset = 14 + 40 + paletteSize;
            var result = new byte[dataOffset + pixels.Length];
            result[0] = (byte)'B';
            result[1] = (byte)'M';
            WriteUInt32(result, 2, (uint)result.Length);
            WriteUInt32(result, 10, (uint)dataOffset);
            WriteUInt32(result, 14, 40);
            WriteInt32(result, 18, image.Width);
            WriteInt32(result, 22, image.Height);
            WriteUInt16(result, 26, 1);
            WriteUInt16(result, 28, (ushort)bitsPerPixel);
            // Compression 1 is RLE8 and 2 is RLE4. Otherwise 0 is written for uncompressed data.
            WriteUInt32(result, 30, rle ? (uint)(bitsPerPixel == 8 ? 1 : 2) : 0);
            WriteUInt32(result, 34, (uint)pixels.Length);
            // The colours-used field is set to the full table size, matching the reserved palette
            // area.
            WriteUInt32(result, 46, (uint)(1 << bitsPerPixel));

            for (var i = 0; i < palette.Count; i++)
            {
                var offset = 14 + 40 + (i * 4);
                (result[offset], result[offset + 1], result[offset + 2]) = (palette[i].B, palette[i].G, palette[i].R);
            }

            pixels.CopyTo(result, dataOffset);
            return result;
        }

        /// <summary>
        /// Assigns each distinct RGB colour an index in order of first appearance, ignoring alpha.
        /// It returns one index per pixel plus the palette, and throws once more than max colours
        /// are needed.
        /// </summary>
        private static (byte[] Indices, List<(byte R, byte G, byte B)> Palette) Quantise(RgbaImage image, int max)
        {
            var pixels = image.Pixels;
            var count = image.Width * image.Height;
            var src = new byte[count];
            var palette = new List<(byte R, byte G, byte B)>();
            var indexByColor = new Dictionary<int, byte>();
            for (var i = 0; i < count; i++)
            {
                // The key packs R, G and B into 24 bits, so colours differing only in alpha share
                // an index.
                var key = (pixels[i * 4] << 16) | (pixels[(i * 4) + 1] << 8) | pixels[(i * 4) + 2];
                if (!indexByColor.TryGetValue(key, out var index))
                {
                    if (palette.Count >= max)
                    {
                        throw new System.ArgumentException($"L'image contient plus de {max} couleurs. " + "Utilisez une profondeur BMP plus élevée.", nameof(image));
                    }

                    // max is at most 256, so every index fits in a byte.
                    index = (byte)palette.Count;
                    palette.Add((pixels[i * 4], pixels[(i * 4) + 1], pixels[(i * 4) + 2]));
                    indexByColor[key] = index;
                }

                src[i] = index;
            }

            return (src, palette);
        }

        /// <summary>
        /// Emits each row from the bottom up as RLE commands, ends every row with (0, 0) and the
        /// whole bitmap with (0, 1).
        /// </summary>
        private static byte[] EncodeRle(byte[] src, int width, int height, int bitsPerPixel)
        {
            var result = new List<byte>();
            for (var y = height - 1; y >= 0; y--)
            {
                var row = y * width;
                for (var x = 0; x < width;)
                {
                    // Counts identical indices starting at x, capped at 255 so the count fits in
                    // one byte.
                    var count = 1;
                    while (x + count < width)
                    {
                        if (count >= 255)
                        {
                            break;
                        }

                        if (src[row + x + count] != src[row + x])
                        {
                            break;
                        }

                        count++;
                    }

                    // A run of 3 or more, or one that reaches the end of the row, becomes an
                    // encoded pair. At 4 bits the index is copied into both nibbles, e.g. 5
                    // becomes 0x55, so alternating nibbles repeat the same value.
                    if (count >= 3 || x + count >= width)
                    {
                        var value = bitsPerPixel == 8 ? src[row + x] : (byte)((src[row + x] << 4) | src[row + x]);
                        result.Add((byte)count);
                        result.Add(value);
                        x += count;
                        continue;
                    }

                    var start = x;
                    // Collects literal pixels, up to 255, until a run of three identical indices
                    // begins.
                    while (x < width && x - start < 255)
                    {
                        if (x + 2 < width && src[row + x] == src[row + x + 1] && src[row + x] == src[row + x + 2])
                        {
                            break;
                        }

                        x++;
                    }

                    var literal = x - start;
                    // At 4 bits an odd literal of two or more is shortened by one, and x steps
                    // back so that pixel is scanned again on the next pass.
                    if (bitsPerPixel == 4 && (literal & 1) != 0 && literal >= 2)
                    {
                        literal--;
                        x--;
                    }

                    // Fewer than 3 literals are written as runs of length 1, because an absolute
                    // run's count byte cannot be 0, 1 or 2, which are escape codes.
                    if (literal < 3)
                    {
                        for (var i = 0; i < literal; i++)
                        {
                            var value = bitsPerPixel == 8 ? src[row + start + i] : (byte)((src[row + start + i] << 4) | src[row + start + i]);
                            result.Add((byte)1);
                            result.Add(value);
                        }
                    }
                    else
                    {
                        // Absolute mode is a zero byte, the pixel count, then the pixels
                        // themselves.
                        result.Add((byte)0);
                        result.Add((byte)literal);
                        var dataStart = result.Count;
                        if (bitsPerPixel == 8)
                        {
                            for (var i = 0; i < literal; i++)
                            {
                                result.Add(src[row + start + i]);
                            }
                        }
                        else
                        {
                            for (var i = 0; i < literal; i += 2)
                            {
                                // Two indices are packed per byte with the first in the high
                                // nibble, and a trailing odd pixel gets a zero low nibble.
                                var value = (src[row + start + i] << 4) | (i + 1 < literal ? src[row + start + i + 1] : 0);
                                result.Add((byte)value);
                            }
                        }

                        // Absolute data is padded to an even byte count so the next command starts
                        // on a 16-bit boundary.
                        if ((result.Count - dataStart) % 2 != 0)
                        {
                            result.Add(0);
                        }
                    }
                }

                result.Add(0);
                result.Add(0);
            }

            result.Add(0);
            result.Add(1);
            return [.. result];
        }

        /// <summary>
        /// Checks every fourth byte, starting at the first alpha byte. An image with no pixels
        /// counts as opaque.
        /// </summary>
        private static bool HasAlpha(RgbaImage image)
        {
            for (var i = 3; i < image.Pixels.Length; i += 4)
            {
                if (image.Pixels[i] != 255)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes value in little-endian byte order.
        /// </summary>
        private static void WriteUInt32(Span<byte> buffer, int offset, uint value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Writes the two's-complement bits of value, so a negative int is stored as its 32-bit
        /// pattern.
        /// </summary>
        private static void WriteInt32(byte[] buffer, int offset, int value) => WriteUInt32(buffer, offset, (uint)value);

        /// <summary>
        /// Writes value in little-endian byte order.
        /// </summary>
        private static void WriteUInt16(Span<byte> buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }
    }
}
