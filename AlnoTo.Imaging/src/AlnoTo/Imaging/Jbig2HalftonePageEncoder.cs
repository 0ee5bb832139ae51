using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>
/// Encodes grayscale images as a JBIG2 halftone region.
/// </summary>
public static class Jbig2HalftonePageEncoder
{
	/// <summary>
	/// Largest cellSize; the halftone pattern dictionary holds cellSize² + 1 patterns.
	/// </summary>
	public const int GroessteZelle = 16;

	/// <summary>
	/// Encodes an 8-bit grayscale raster (0 = black .. 255 = white) as halftone jBIG2 (PDF/JBIG2Decode).
	/// </summary>
	/// <param name="width">image width in pixels</param>
	/// <param name="height">image height in pixels</param>
	/// <param name="cellSize">halftone cell size in pixels (2..16)</param>
	/// <param name="template">generic template fuer gray plane and pattern dictionary (2 = compact)</param>
	public static byte[] EncodeGrayscale(ReadOnlySpan<byte> gray, int width, int height, int cellSize = 4, int template = 0)
	{
		if (width <= 0 || height <= 0)
			throw new ArgumentOutOfRangeException(nameof(width), $"{width}x{height}", "Bildmasse muessen positiv sein.");
		if (cellSize is < 2 or > GroessteZelle)
			throw new ArgumentOutOfRangeException(nameof(cellSize), cellSize, $"cellSize muss zwischen 2 und {GroessteZelle} liegen.");
		if (template is < 0 or > 3)
			throw new ArgumentOutOfRangeException(nameof(template), template, "Template muss 0..3 sein.");
		// Multiplying as long keeps width * height from wrapping before the comparison.
		if (gray.Length != (long)width * height)
			throw new ArgumentException($"gray hat {gray.Length} Bytes, erwartet {(long)width * height}.", nameof(gray));

		IReadOnlyList<Jbig2Bitmap> pattern = Raster(cellSize);
		int vmax = pattern.Count - 1; // cellSize²
		int gridWidth = (width + cellSize - 1) / cellSize;
		int gridHeight = (height + cellSize - 1) / cellSize;
		var vs = new int[gridWidth * gridHeight];

		for (var m = 0; m < gridHeight; m++)
		{
			for (var n = 0; n < gridWidth; n++)
			{
				long tint = 0;
				var count = 0;
				// Edge cells are clipped to the image, so their average covers only the pixels
				// that exist. The ceiling division gives every cell at least one pixel.
				for (int y = m * cellSize; y < Math.Min((m + 1) * cellSize, height); y++)
					for (int x = n * cellSize; x < Math.Min((n + 1) * cellSize, width); x++)
					{
						// The value is inverted so that darkness counts up: black adds 255 and
						// white adds 0, matching set bits being black.
						tint += 255 - gray[(y * width) + x];
						count++;
					}

				var fraction = count == 0 ? 0d : tint / (count * 255d); // 0..1
				// Gray value v selects pattern v, which has v dots set. Example: a 4x4 cell of
				// gray 64 gives 191/255 ≈ 0.749, times 16 ≈ 11.98, so the value is 12.
				vs[(m * gridWidth) + n] = Math.Clamp((int)Math.Round(fraction * vmax, MidpointRounding.AwayFromZero), 0, vmax);
			}
		}

		// The grid vector is 8-bit fixed point, so cellSize << 8 steps exactly one cell per column
		// and cells tile without gaps. OR onto the white default page reproduces each pattern
		// unchanged.
		var hparams = new Jbig2HalftoneRegionParameters(width, height, gridWidth, gridHeight, 0, 0, cellSize << 8, 0, DefaultPixel: 0, CombinationOperator: 0, template);

		var all = new List<byte>();
		Jbig2Encoder.AppendPageInfoSegment(all, width, height, 0);
		// Segment 2 refers to segment 1, so the dictionary has to come first in the stream.
		Jbig2Encoder.AppendSegmentHeader(all, 1, 16 /* pattern dictionary */,
			Jbig2PatternDictionarySegment.EncodeSegmentData(pattern, template), [], 1);
		Jbig2Encoder.AppendSegmentHeader(all, 2, 22 /* immediate halftone region */,
			Jbig2HalftoneRegionSegment.EncodeSegmentData(0, 0, hparams, pattern.Count, vs), [1], 1);
		Jbig2Encoder.AppendSegmentHeader(all, 3, 49 /* end of page */, [], [], 1);
		return all.ToArray();
	}

	/// <summary>
	/// The cellSize² + 1 halftone raster patterns (v = 0 .. cellSize²): pattern v has its first v pixels in dot order set.
	/// </summary>
	public static IReadOnlyList<Jbig2Bitmap> Raster(int cellSize)
	{
		if (cellSize is < 2 or > GroessteZelle)
			throw new ArgumentOutOfRangeException(nameof(cellSize), cellSize, $"cellSize muss zwischen 2 und {GroessteZelle} liegen.");

		// clustered-dot halftone: circulärer Dot (wächst vom Zell-Zentrum nach aussen), Punkte in Einschalt-Ordnung
		double cx = (cellSize - 1) / 2d;
		var dots = new List<(double, int, int)>(cellSize * cellSize); // (Radius², x, y)
		for (var y = 0; y < cellSize; y++)
			for (var x = 0; x < cellSize; x++)
			{
				var dx = x - cx;
				var dy = y - cx;
				dots.Add((dx * dx + dy * dy, x, y));
			}

		// List.Sort is not stable. Equal radii therefore need the row/column tie-break to keep the
		// dot order, and so the patterns, deterministic.
		dots.Sort((a, b) => a.Item1 == b.Item1
			? a.Item3 == b.Item3 ? a.Item2.CompareTo(b.Item2) : a.Item3.CompareTo(b.Item3) // gleicher Radius: zeilenweise
			: a.Item1.CompareTo(b.Item1));

		var patterns = new List<Jbig2Bitmap>(dots.Count + 1);
		var cell = new Jbig2Bitmap(cellSize, cellSize); // v=0 ganz weiß
		// Each entry is a copy because cell keeps changing. Storing cell itself would leave every
		// entry showing the final, fully set cell.
		patterns.Add(Copy(cell));
		foreach ((_, int x, int y) in dots)
		{
			cell.Set(x, y, 1);
			patterns.Add(Copy(cell)); // v Punkte gesetzt
		}

		return patterns;
	}

	private static Jbig2Bitmap Copy(Jbig2Bitmap source)
	{
		var copy = new Jbig2Bitmap(source.Width, source.Height);
		for (var y = 0; y < source.Height; y++)
			for (var x = 0; x < source.Width; x++)
				copy.Set(x, y, source.Get(x, y));
		return copy;
	}
}
