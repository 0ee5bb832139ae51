/*
 * Turns RGBA images into HEIF byte streams by coding each picture with HevcIntraEncoder, wrapping
 * its decoder configuration and bitstream in a HeifWriteItem, and handing the items to HeifWriter.
 * A single image with any non-opaque pixel gets a second, grayscale item built from its alpha
 * channel, which is written as an auxiliary image; a fully opaque image is written alone.
 * Collections code every image with the same settings and let the caller pick the primary one.
 * Grids cut a large frame into equal square tiles, padding the edge tiles by repeating the last
 * row and column. 10-bit items are marked by overriding BitDepth with a record with-expression,
 * since AsHeifItem always yields the default of 8.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace AlnoTo.Imaging;

public static class HeifEncoder
{
      public const int FeinsteStufe = 0;

      /// <summary>
      /// The main picture uses the caller's qp, chroma format and rate-distortion choice, while the
      /// alpha plane uses alphaQp and the encoder's own defaults for everything else. A single
      /// alpha byte below 255 is enough to add the auxiliary item; an opaque image goes through the
      /// plain Write path instead.
      /// </summary>
      public static byte[] Encode(RgbaImage image, int qp = 26, int alphaQp = 0,
            HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, bool rateDistortion = false)
      {
            ArgumentNullException.ThrowIfNull(image);
            var main = AsHeifItem(HevcIntraEncoder.Encode(image, qp,
                  chromaFormat: chromaFormat, rateDistortion: rateDistortion), image.Width, image.Height);
            if (HasAlphaChannel(image))
            {
                  var aux = AsHeifItem(HevcIntraEncoder.Encode(GrayscaleAlphaImage(image), alphaQp),
                        image.Width, image.Height);
                  return HeifWriter.WriteWithAlpha(main, aux);
            }
            return HeifWriter.Write(main.DecoderConfiguration.Span, main.Bitstream.Span,
                  image.Width, image.Height);
      }

      public static byte[] Encode10Bit(Rgba64Image image, int qp = 26, int alphaQp = 0,
            HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, bool rateDistortion = false)
      {
            ArgumentNullException.ThrowIfNull(image);
            var main = AsHeifItem(HevcIntraEncoder.Encode10Bit(image, qp,
                  chromaFormat: chromaFormat, rateDistortion: rateDistortion), image.Width, image.Height) with
            { BitDepth = 10 };
            var samples = image.Samples;
            var grayAlpha = new ushort[samples.Length];
            var hasAlpha = false;
            // Builds the alpha plane and runs the opacity test in one pass over the 16-bit
            // samples, which hold four values per pixel with alpha at offset 3. Each output pixel
            // repeats alpha in R, G and B and is fully opaque, so the alpha values travel as the
            // luminance of the auxiliary picture.
            for (var i = 0; i < samples.Length; i += 4)
            {
                  var a = samples[i + 3];
                  hasAlpha |= a != ushort.MaxValue;
                  grayAlpha[i] = a;
                  grayAlpha[i + 1] = a;
                  grayAlpha[i + 2] = a;
                  grayAlpha[i + 3] = ushort.MaxValue;
            }
            // An opaque image is written as a one-item collection with index 0 as primary. This
            // passes the whole item, including BitDepth 10, whereas Write takes only the raw
            // configuration, bitstream and size.
            if (!hasAlpha)
            {
                  return HeifWriter.WriteCollection([main], 0);
            }
            // The alpha item is coded at alphaQp with rate-distortion off, whatever the caller
            // chose for the main picture, and is also tagged as 10-bit.
            var aux = AsHeifItem(HevcIntraEncoder.Encode10Bit(new Rgba64Image(image.Width, image.Height,
                  grayAlpha), alphaQp, rateDistortion: false), image.Width, image.Height) with
            { BitDepth = 10 };
            return HeifWriter.WriteWithAlpha(main, aux);
      }

      // Encode multiple images as a HEIF collection with explicit primary selection.
      public static byte[] EncodeCollection(IReadOnlyList<RgbaImage> images, int qp = 26, int primaryIndex = 0,
            HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420)
      {
            ArgumentNullException.ThrowIfNull(images);
            if (images.Count == 0)
            {
                  throw new ArgumentException(
                        "Collection must contain at least one image.", nameof(images));
            }
            // Items keep the input order, so primaryIndex is a position in images. A null entry
            // throws partway through, after the earlier images have already been coded.
            var items = new List<HeifWriteItem>(images.Count);
            foreach (var image in images)
            {
                  ArgumentNullException.ThrowIfNull(image);
                  items.Add(AsHeifItem(HevcIntraEncoder.Encode(image, qp, chromaFormat: chromaFormat),
                        image.Width, image.Height));
            }
            return HeifWriter.WriteCollection(items, primaryIndex);
      }

      // Encode an oversized frame as a grid of independently coded tile images.
      public static byte[] EncodeGrid(RgbaImage image, int tileSize = 512, int qp = 26,
            HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, int bitDepth = 8)
      {
            if (bitDepth is not 8 and not 10)
            {
                  throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth,
                        "Bit depth must be 8 or 10.");
            }
            ArgumentNullException.ThrowIfNull(image);
            if (tileSize <= 0 || tileSize % 16 != 0)
            {
                  throw new ArgumentException(
                        $"Tile size must be positive and a multiple of 16, got {tileSize}.",
                        nameof(tileSize));
            }
            // Ceiling division counts the grid cells. A 1000 by 700 image with 512-pixel tiles
            // gives (1000+511)/512 = 2 columns and (700+511)/512 = 2 rows, so four tiles cover
            // 1024 by 1024, while WriteGrid still receives the true 1000 by 700 size.
            var columns = (image.Width + tileSize - 1) / tileSize;
            var rows = (image.Height + tileSize - 1) / tileSize;
            var items = new List<HeifWriteItem>(columns * rows);
            // Tiles are appended row by row and left to right, so the item at index ty * columns +
            // tx holds the tile at column tx and row ty.
            for (var ty = 0; ty < rows; ty++)
            {
                  for (var tx = 0; tx < columns; tx++)
                  {
                        var tile = ExtractTile(image, tx * tileSize, ty * tileSize, tileSize);
                        // For 10-bit output each 8-bit tile is widened with Rgba64Image.FromRgba
                        // before coding; the source image stays 8-bit either way.
                        items.Add(bitDepth == 8
                              ? AsHeifItem(HevcIntraEncoder.Encode(tile, qp, chromaFormat: chromaFormat),
                                    tileSize, tileSize)
                              : AsHeifItem(HevcIntraEncoder.Encode10Bit(Rgba64Image.FromRgba(tile), qp,
                                          chromaFormat: chromaFormat), tileSize, tileSize) with
                              { BitDepth = 10 });
                  }
            }
            return HeifWriter.WriteGrid(items, columns, rows, image.Width, image.Height);
      }

      /// <summary>
      /// Every item starts out 8-bit with 3 channels, and callers that need 10 bits override
      /// BitDepth afterwards.
      /// </summary>
      private static HeifWriteItem AsHeifItem(HevcEncodeResult item, int width, int height) =>
            new(item.DecoderConfiguration, item.Bitstream, width, height);

      /// <summary>
      /// Scans the RGBA bytes at offsets 3, 7, 11 and so on. It returns true at the first alpha
      /// byte below 255, and false for a fully opaque or empty image.
      /// </summary>
      private static bool HasAlphaChannel(RgbaImage image)
      {
            ReadOnlySpan<byte> pixels = image.ToRgbaBytes();
            for (var i = 3; i < pixels.Length; i += 4)
            {
                  if (pixels[i] != byte.MaxValue)
                  {
                        return true;
                  }
            }
            return false;
      }

      /// <summary>
      /// Alpha is copied into red, green and blue, and the new pixel's own alpha is set to 255.
      /// This gives an opaque gray picture that the 8-bit encoder codes like any other.
      /// </summary>
      private static RgbaImage GrayscaleAlphaImage(RgbaImage image)
      {
            ReadOnlySpan<byte> pixels = image.ToRgbaBytes();
            var grayAlpha = new byte[pixels.Length];
            for (var i = 0; i < pixels.Length; i += 4)
            {
                  var alpha = pixels[i + 3];
                  grayAlpha[i] = alpha;
                  grayAlpha[i + 1] = alpha;
                  grayAlpha[i + 2] = alpha;
                  grayAlpha[i + 3] = byte.MaxValue;
            }
            return new RgbaImage(image.Width, image.Height, grayAlpha);
      }

      // Copy a square tile out of the source, replicating the right and bottom
      // edges into padding so every grid cell codes a full tile.
      private static RgbaImage ExtractTile(RgbaImage image, int x, int y, int tileSize)
      {
            // Source indices are clamped to the last row and column. In the 1000-pixel-wide
            // example, the tile at x = 512 maps its columns 1000 to 1023 onto source column 999.
            // The full byte array is fetched again for every tile.
            var pixels = image.ToRgbaBytes();
            var tile = new byte[tileSize * tileSize * 4];
            for (var row = 0; row < tileSize; row++)
            {
                  var sourceRow = Math.Min(y + row, image.Height - 1);
                  for (var col = 0; col < tileSize; col++)
                  {
                        var sourceColumn = Math.Min(x + col, image.Width - 1);
                        var source = (sourceRow * image.Width + sourceColumn) * 4;
                        var destination = (row * tileSize + col) * 4;
                        tile[destination] = pixels[source];
                        tile[destination + 1] = pixels[source + 1];
                        tile[destination + 2] = pixels[source + 2];
                        tile[destination + 3] = pixels[source + 3];
                  }
            }
            return new RgbaImage(tileSize, tileSize, tile);
      }
}

/// <summary>
/// Carries one coded picture to HeifWriter: its decoder configuration, bitstream and pixel size,
/// plus init-only properties that a with-expression can change.
/// </summary>
public sealed record HeifWriteItem(ReadOnlyMemory<byte> DecoderConfiguration,
      ReadOnlyMemory<byte> Bitstream, int Width, int Height)
{
      public HeifCodec Codec { get; init; }

      // 8 for Main-profile items, 10 for Main 10 items.
      public int BitDepth { get; init; } = 8;

      public int Channels { get; init; } = 3;

      public int MatrixCoefficients { get; init; } = 6;
}
