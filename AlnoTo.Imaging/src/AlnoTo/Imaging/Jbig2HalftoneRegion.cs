/*
 * Decodes and encodes JBIG2 halftone regions. The segment codec reads or writes the region info
 * and the halftone header, then passes the MQ-coded rest to Jbig2HalftoneRegion. Decoding reads a
 * grid of gray values through Jbig2GrayscaleImage, using a bit width derived from the pattern
 * count. It then stamps the indexed pattern of each grid cell into the region bitmap at a
 * fixed-point grid position. Encoding writes only the gray grid, because the patterns themselves
 * travel in a separate dictionary segment. Encoding and decoding share the same size and count
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Grid origin and vector are in 1/256 pixel units; Width and Height are the region size in pixels.
/// Template selects the generic template of the gray-plane coder.
/// </summary>
public sealed record Jbig2HalftoneRegionParameters(
	int Width,
	int Height,
	int GridWidth,
	int GridHeight,
	int GridX,
	int GridY,
	int GridVectorX,
	int GridVectorY,
	int DefaultPixel,
	int CombinationOperator,
	int Template);

public static class Jbig2HalftoneRegion
{
	/// <summary>
	/// Example: 17 patterns give log2(17) ≈ 4.09, so 5 bits per value. A single pattern gives
	/// log2(1) = 0, which the Math.Max lifts to 1 bit.
	/// </summary>
	private static int BitsPerValue(int patternCount)
	{
		// JBIG2-Spec: Anzahl Bits pro Graustufen-Wert = max(1, ceil(log2(patterndictionary size)))
		return Math.Max(1, (int)Math.Ceiling(Math.Log2(patternCount)));
	}

	/// <summary>
	/// Decodes a halftone region. <paramref name="decoder"/> must already be initialised and is continued past this region.
	/// </summary>
	public static Jbig2Bitmap Decode(MqDecoder decoder, Jbig2HalftoneRegionParameters p, IReadOnlyList<Jbig2Bitmap> patterns)
	{
		ArgumentNullException.ThrowIfNull(decoder);
		ArgumentNullException.ThrowIfNull(p);
		ArgumentNullException.ThrowIfNull(patterns);
		ValidateDecodeParameters(p, patterns.Count);

		// The encoder must derive the same bit width from the same pattern count, or the gray
		// planes are read with the wrong depth.
		int bpp = BitsPerValue(patterns.Count);
		var grayValues = Jbig2GrayscaleImage.Decode(decoder, p.GridWidth, p.GridHeight, bpp, p.Template);

		var result = new Jbig2Bitmap(p.Width, p.Height);
		// The region is pre-filled with the default pixel so that cells outside the grid, or gaps
		// between cells, keep it.
		if (p.DefaultPixel is 1)
			for (var y = 0; y < result.Height; y++)
				for (var x = 0; x < result.Width; x++)
					result.Set(x, y, 1);

		for (var m = 0; m < p.GridHeight; m++)
		{
			for (var n = 0; n < p.GridWidth; n++)
			{
				int value = grayValues[(m * p.GridWidth) + n];
				// The unsigned cast also rejects negative values with a single comparison.
				if ((uint)value >= (uint)patterns.Count)
					throw new InvalidDataException("Halbton-Pattern-Index ausserhalb des Dictionaries.");

				// Zell-Platzierung: 8-bit-Fixpunkt, abgerundet auf die ganzzahlige Pixel-Position.
				int gx = p.GridX + (m * p.GridVectorY) + (n * p.GridVectorX);
				// The grid vector is applied rotated: X grows by GridVectorX per column and Y by
				// GridVectorX per row. The arithmetic shift floors toward negative infinity.
				// Example: GridVectorX = 1024 (cell size 4) at n = 2 gives gx = 2048, which is
				// pixel 8.
				int gy = p.GridY + (m * p.GridVectorX) - (n * p.GridVectorY);
				Combine(result, patterns[value], gx >> 8, gy >> 8, p.CombinationOperator);
			}
		}

		return result;
	}

	/// <summary>
	/// Encodes the halftone grid <paramref name="grayValues"/> (<c>GridWidth * GridHeight</c>, row-major).
	/// </summary>
	public static void Encode(MqEncoder encoder, Jbig2HalftoneRegionParameters p, int patternCount, int[] grayValues)
	{
		ArgumentNullException.ThrowIfNull(encoder);
		ArgumentNullException.ThrowIfNull(p);
		ArgumentNullException.ThrowIfNull(grayValues);
		ValidateDecodeParameters(p, patternCount);
		if (grayValues.Length != p.GridWidth * p.GridHeight)
			throw new ArgumentException("grayValues hat nicht GridWidth * GridHeight Eintraege.", nameof(grayValues));

		int bpp = BitsPerValue(patternCount);
		Jbig2GrayscaleImage.Encode(encoder, grayValues, p.GridWidth, p.GridHeight, bpp, p.Template);
	}

	/// <summary>
	/// Pattern pixels that fall outside the region are clipped rather than raising an error. Any
	/// operator value above 3 is treated as REPLACE.
	/// </summary>
	private static void Combine(Jbig2Bitmap result, Jbig2Bitmap patt, int offsetX, int offsetY, int op)
	{
		for (var y = 0; y < patt.Height; y++)
		{
			int yy = offsetY + y;
			// The unsigned cast skips both negative rows and rows past the bottom edge.
			if ((uint)yy >= (uint)result.Height)
				continue;
			for (var x = 0; x < patt.Width; x++)
			{
				int xx = offsetX + x;
				if ((uint)xx >= (uint)result.Width)
					continue;
				int a = result.Get(xx, yy);
				int b = patt.Get(x, y);
				int v = op switch
				{
					0 => a | b, // OR
					1 => a & b, // AND
					2 => a ^ b, // XOR
					3 => 1 - (a ^ b), // XNOR
					_ => b, // REPLACE
				};
				result.Set(xx, yy, v);
			}
		}
	}

	/// <summary>
	/// Encode uses the same limits, so the encoder cannot write a region that this decoder would
	/// refuse. Each limit caps the area at 64 million, computed in long so the product cannot
	/// overflow.
	/// </summary>
	private static void ValidateDecodeParameters(Jbig2HalftoneRegionParameters p, int patternCount)
	{
		if (p.Width <= 0 || p.Height <= 0)
			throw new InvalidDataException("Ungueltige Halbton-Zielgroesse.");
		if (p.GridWidth <= 0 || p.GridHeight <= 0)
			throw new InvalidDataException("Ungueltiges Halbton-Raster.");
		if (patternCount <= 0)
			throw new InvalidDataException("Leeres Halbton-Pattern-Dictionary.");
		if ((long)p.Width * p.Height > 64_000_000L)
			throw new InvalidDataException("Halbton-Bild ist zu gross fuer die Dekodierung.");
		if ((long)p.GridWidth * p.GridHeight > 64_000_000L)
			throw new InvalidDataException("Halbton-Raster ist zu gross fuer die Dekodierung.");
	}
}

public sealed record Jbig2HalftoneRegionSegmentResult(Jbig2RegionSegmentInfo RegionInfo, Jbig2Bitmap Bitmap);

/// <summary>
/// Codec of the halftone region segment; ITU-T T.88 6.6. Without MMR.
/// </summary>
public static class Jbig2HalftoneRegionSegment
{
	/// <summary>
	/// Decodes the segment; <paramref name="patterns"/> is the pattern dictionary resolved via the segment headers (PatternDictionarySegment.Decode).
	/// </summary>
	public static Jbig2HalftoneRegionSegmentResult Decode(ReadOnlySpan<byte> data, IReadOnlyList<Jbig2Bitmap> patterns)
	{
		ArgumentNullException.ThrowIfNull(patterns);

		var offset = 0;
		var region = Jbig2RegionSegmentInfo.Read(data, ref offset);
		// The check covers 21 bytes: one flags byte, four 32-bit grid fields and two 16-bit vector
		// fields.
		if (offset + 1 + 4 * 5 > data.Length)
			throw new InvalidDataException("Halbton-Segment zu kurz.");

		byte flags = data[offset++];
		bool isMmr = (flags & 0x01) != 0;
		int template = (flags >> 1) & 0x03;
		bool skipPatternContext = (flags & 0x08) != 0;
		int combinationOperator = (flags >> 4) & 0x07;
		int defaultPixel = (flags >> 7) & 0x01;
		if (isMmr)
			throw new NotSupportedException("MMR-codierte Halbton-Segmente (HMMR) werden nicht unterstuetzt.");
		if (skipPatternContext)
			throw new NotSupportedException("SKIP fuer Halbton-Segmente wird nicht unterstuetzt.");

		// Width, height and origin are read as signed 32-bit big-endian values, so a negative grid
		// origin is kept.
		int gridWidth = ReadInt32(data, ref offset);
		int gridHeight = ReadInt32(data, ref offset);
		int gridX = ReadInt32(data, ref offset);
		int gridY = ReadInt32(data, ref offset);
		int gridVectorX = ReadUInt16(data, ref offset);
		int gridVectorY = ReadUInt16(data, ref offset);

		var parameters = new Jbig2HalftoneRegionParameters(
			(int)region.Width,
			(int)region.Height,
			gridWidth,
			gridHeight,
			gridX,
			gridY,
			gridVectorX,
			gridVectorY,
			defaultPixel,
			combinationOperator,
			template);

		// The MQ decoder receives everything after the header as its own array.
		var decoder = new MqDecoder(data.Slice(offset).ToArray());
		Jbig2Bitmap bitmap = Jbig2HalftoneRegion.Decode(decoder, parameters, patterns);
		return new Jbig2HalftoneRegionSegmentResult(region, bitmap);
	}

	/// <summary>
	/// Encodes a halftone region segment as the segment data block (without the segment header; segment type 22).
	/// </summary>
	public static byte[] EncodeSegmentData(int regionX, int regionY, Jbig2HalftoneRegionParameters p, int patternCount, int[] grayValues)
	{
		ArgumentNullException.ThrowIfNull(p);
		ArgumentNullException.ThrowIfNull(grayValues);

		var data = new List<byte>();
		// These 17 bytes form the region info block that Jbig2RegionSegmentInfo.Read parses on
		// decoding.
		AppendInt32((uint)p.Width, data);
		AppendInt32((uint)p.Height, data);
		AppendInt32((uint)regionX, data);
		AppendInt32((uint)regionY, data);
		data.Add(0x00); // region flags: external combination operator OR

		// The MMR bit (bit 0) and the SKIP bit (bit 3) stay clear, matching the two cases Decode
		// rejects.
		byte flags = (byte)(((p.Template & 0x03) << 1) | ((p.CombinationOperator & 0x07) << 4) | ((p.DefaultPixel & 0x01) << 7));
		data.Add(flags);
		AppendInt32((uint)p.GridWidth, data);
		AppendInt32((uint)p.GridHeight, data);
		AppendInt32((uint)p.GridX, data);
		AppendInt32((uint)p.GridY, data);
		// Only the low 16 bits are written, so a vector larger than 65535 is truncated.
		AppendUInt16(p.GridVectorX, data);
		AppendUInt16(p.GridVectorY, data);

		var encoder = new MqEncoder();
		Jbig2HalftoneRegion.Encode(encoder, p, patternCount, grayValues);
		data.AddRange(Jbig2Encoder.FinishMqData(encoder));
		return [.. data];
	}

	private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
	{
		int v = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
		offset += 4;
		return v;
	}

	private static int ReadUInt16(ReadOnlySpan<byte> data, ref int offset)
	{
		int v = (data[offset] << 8) | data[offset + 1];
		offset += 2;
		return v;
	}

	private static void AppendInt32(uint value, List<byte> data)
	{
		data.Add((byte)(value >> 24));
		data.Add((byte)(value >> 16));
		data.Add((byte)(value >> 8));
		data.Add((byte)value);
	}

	private static void AppendUInt16(int value, List<byte> data)
	{
		data.Add((byte)(value >> 8));
		data.Add((byte)value);
	}
}
