namespace AlnoTo.Fonts;

/// <summary>
/// An anti-aliased glyph bitmap in flipped y-down image space. Coverage 255 is
/// solid interior; edge pixels carry fractional values. Anchored at the pen:
/// <see cref="Left"/> px right of the pen and <see cref="Top"/> px above the
/// baseline.
/// </summary>
public sealed class GlyphBitmap
{
	/// <summary>Creates a bitmap from its row-major coverage buffer.</summary>
	public GlyphBitmap(int width, int height, byte[] coverage, int left, int top)
	{
		Width = width;
		Height = height;
		Coverage = coverage;
		Left = left;
		Top = top;
	}

	/// <summary>Bitmap width in pixels.</summary>
	public int Width { get; }

	/// <summary>Bitmap height in pixels.</summary>
	public int Height { get; }

	/// <summary>Row-major coverage (length = Width * Height).</summary>
	public byte[] Coverage { get; }

	/// <summary>Pixels from the pen origin to the bitmap left.</summary>
	public int Left { get; }

	/// <summary>Pixels from the baseline up to the bitmap top.</summary>
	public int Top { get; }

	/// <summary>True for a glyph without ink (e.g. space).</summary>
	public bool IsEmpty => Width == 0 || Height == 0;

	/// <summary>Coverage at (x, y), 0 outside the bitmap.</summary>
	public byte At(int x, int y)
	{
		// The unsigned cast sends negative coordinates to large values, so one comparison per axis
		// covers both bounds.
		if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) return 0;
		return Coverage[y * Width + x];
	}
}

/// <summary>
/// Stateless fill rasterizer: a scanline rasterizer with vertical supersampling.
/// </summary>
public static class GlyphRasterizer
{
	/// <summary>
	/// Vertical sample rate inside one scanline (1/4-row resolution
	/// supersampling).
	/// </summary>
	private const int SupersampleY = 4;

	/// <summary>
	/// Rasterizes glyph <paramref name="glyphId"/> at <paramref name="pixelSize"/>
	/// px per em. Baseline-relative outline points (<c>+y</c> up) are scaled and
	/// flipped to image space (<c>y</c> down), then filled with the non-zero
	/// rule over their pixel bounding box; the returned bitmap is
	/// origin-anchored (<see cref="GlyphBitmap.Left"/> right of the pen,
	/// <see cref="GlyphBitmap.Top"/> above the baseline).
	/// <paramref name="hinting"/> applies TrueType glyf hinting on the pixel
	/// grid; off by default.
	/// </summary>
	public static GlyphBitmap Rasterize(
		TrueTypeFont font,
		int glyphId,
		double pixelSize,
		bool hinting = false)
	{
		ArgumentNullException.ThrowIfNull(font);
		if (!double.IsFinite(pixelSize) || pixelSize <= 0)
			throw new ArgumentOutOfRangeException(nameof(pixelSize), pixelSize, "Die Pixelgroesse muss positiv und endlich sein.");

		var bounds = GlyphBoundsReader.Create(font);
		var sink = new GlyphContourSink();
		// An unknown glyph and a glyph with no contours both yield the empty bitmap rather than an
		// error.
		if (!bounds.TryGetOutline(glyphId, sink) || sink.Contours.Count == 0)
			return Empty();

		// For example, 16 px on a 2048-unit em gives a scale of 0.0078125 px per unit.
		var scale = pixelSize / font.UnitsPerEm;
		var imageContours = new List<(double X, double Y)[]>(sink.Contours.Count);
		foreach (var raw in sink.Contours)
		{
			var scaled = new (double X, double Y)[raw.Count];
			for (var i = 0; i < raw.Count; i++)
				scaled[i] = (raw[i].Item1 * scale, -raw[i].Item2 * scale);
			imageContours.Add(scaled);
		}

		if (hinting)
			ApplyHinting(font, glyphId, pixelSize, imageContours);

		double mnX = double.MaxValue, mnY = double.MaxValue, mxX = double.MinValue, mxY = double.MinValue;
		foreach (var c in imageContours)
			foreach (var p in c)
			{
				if (p.X < mnX) mnX = p.X;
				if (p.Y < mnY) mnY = p.Y;
				if (p.X > mxX) mxX = p.X;
				if (p.Y > mxY) mxY = p.Y;
			}

		// A degenerate box, with all points on one horizontal or vertical line, has no fillable
		// area.
		if (mxX <= mnX || mxY <= mnY) return Empty();

		// Floor and ceiling expand the box to whole pixels. mnX = 0.4 and mxX = 5.2 give left 0
		// and width 6.
		var left = (int)Math.Floor(mnX);
		var top = (int)Math.Floor(mnY);
		var width = (int)Math.Ceiling(mxX) - left;
		var height = (int)Math.Ceiling(mxY) - top;
		if (width <= 0 || height <= 0) return Empty();

		var coverage = Fill(imageContours, width, height, left, top);
		// Top is negated because image y grows downward. mnY = -7.3 gives top -8, so the bitmap
		// starts 8 px above the baseline.
		return new GlyphBitmap(width, height, coverage, left, -top);
	}

	/// <summary>
	/// Runs the glyph's TrueType instructions over the scaled contour points
	/// and writes the hinted positions back. Glyphs without instructions and
	/// failed hinting keep the outline unchanged.
	/// </summary>
	private static void ApplyHinting(
		TrueTypeFont font,
		int glyphId,
		double pixelSize,
		List<(double, double)[]> imageContours)
	{
		if (!TryGetGlyphInstructions(font, glyphId, out var instructions) || instructions.Length == 0)
			return;

		var fpgm = TryReadTable(font, "fpgm");
		var prep = TryReadTable(font, "prep");
		var cvtt = TryReadTable(font, "cvt ");
		var emScale = pixelSize / font.UnitsPerEm;
		List<double> cvt = null;
		if (cvtt != null && cvtt.Length >= 2)
		{
			cvt = new List<double>(cvtt.Length / 2);
			// Each entry is a big-endian signed 16-bit value. An odd trailing byte is ignored.
			for (var i = 0; i + 1 < cvtt.Length; i += 2)
			{
				var raw = (short)((cvtt[i] << 8) | cvtt[i + 1]);
				// Entries are pre-scaled to pixels so they match the image-space points sent to
				// the hinter.
				cvt.Add(raw * emScale);
			}
		}

		// Image-space points for the hinter; a closing point that duplicates
		// the first is not sent and is restored from the hinted first point
		// afterwards.
		var duplicate = new bool[imageContours.Count];
		var flatX = new List<double>();
		var flatY = new List<double>();
		var first = new List<int>();
		for (var ci = 0; ci < imageContours.Count; ci++)
		{
			var contour = imageContours[ci];
			var duplicated = contour.Length > 1 &&
							 contour[0].Item1 == contour[^1].Item1 &&
							 contour[0].Item2 == contour[^1].Item2;
			duplicate[ci] = duplicated;
			var count = duplicated ? contour.Length - 1 : contour.Length;
			for (var i = 0; i < count; i++)
			{
				flatX.Add(contour[i].Item1);
				flatY.Add(contour[i].Item2);
			}

			// Records the flat index of each contour's last sent point.
			first.Add(flatX.Count - 1);
		}

		// The pixel size is rounded to a whole ppem, so 12.6 becomes 13.
		var ppem = (int)Math.Round(pixelSize);
		var result = TrueTypeHinting.Hint(
			fpgm, prep, instructions,
			flatX, flatY, first, cvt,
			ppem);
		// Nothing has been written back yet, so a failed run leaves the outline as scaled.
		if (!result.Ok) return;

		// The write-back must walk contours and points in the same order as the flattening,
		// because the hinter's results are indexed by that flat position.
		var idx = 0;
		for (var ci = 0; ci < imageContours.Count; ci++)
		{
			var c = imageContours[ci];
			var count = duplicate[ci] ? c.Length - 1 : c.Length;
			for (var i = 0; i < count; i++)
			{
				c[i] = (result.X[idx], result.Y[idx]);
				idx++;
			}

			// The dropped closing point is restored from the hinted first point so the contour
			// stays closed.
			if (duplicate[ci]) c[^1] = c[0];
		}
	}

	/// <summary>
	/// Reads one simple glyph's instruction bytes from the glyf table;
	/// composite glyphs yield none.
	/// </summary>
	private static bool TryGetGlyphInstructions(
		TrueTypeFont font,
		int glyphId,
		out byte[] instructions)
	{
		instructions = Array.Empty<byte>();
		if (!font.TryGlyphLocation(glyphId, out var loc, out var len) || len < 10)
			return false;

		var data = font.Bytes.Span;
		if (loc < 0 || loc + 10 > data.Length) return false;
		// A negative contour count marks a composite glyph, which yields no instructions here.
		if (((short)((data[loc] << 8) | data[loc + 1])) < 0)
			return false;

		var endPts = loc + 10 + 2 * (short)((data[loc] << 8) | data[loc + 1]);
		var end = loc + len; // exclusive end of this glyph's glyf record
		// Every read must stay inside this glyph's record, so a truncated record yields no
		// instructions.
		if (endPts + 2 > end) return false;
		var insLen = (data[endPts] << 8) | data[endPts + 1];
		var insLoc = endPts + 2;
		if (insLen < 0 || insLoc + insLen > end) return false;

		instructions = data.Slice(insLoc, insLen).ToArray();
		return true;
	}

	private static byte[] TryReadTable(TrueTypeFont font, string tag)
	{
		if (!font.TryGetTable(tag, out var off, out var len) || len <= 0)
			return null;
		var data = font.Bytes.Span;
		if (off < 0 || off + len > data.Length) return null;
		return data.Slice(off, len).ToArray();
	}

	private static GlyphBitmap Empty() =>
		new(0, 0, Array.Empty<byte>(), 0, 0);

	/// <summary>
	/// Scanline fill. Each pixel row is sampled at <see cref="SupersampleY"/>
	/// horizontal lines; the sorted edge crossings give the spans inside the
	/// non-zero (or, with <paramref name="evenOdd"/>, even-odd) region, and each
	/// span adds its exact horizontal pixel overlap. Coverage is the average
	/// over the samples. Coordinates are relative to
	/// <paramref name="left"/>/<paramref name="top"/> (floor of the bbox
	/// minimum); the field is <c>+y</c> down image space.
	/// </summary>
	public static byte[] Fill(
		IReadOnlyList<(double X, double Y)[]> contours,
		int width,
		int height,
		int left,
		int top,
		bool evenOdd = false)
	{
		var accum = new double[width * height];
		var edges = new List<(double X0, double Y0, double X1, double Y1)>();
		foreach (var contour in contours)
		{
			var n = contour.Length;
			for (var i = 0; i < n; i++)
			{
				var p0 = contour[i];
				// The index wraps so the last point connects back to the first. A duplicated
				// closing point produces a zero-length edge that the horizontal check drops.
				var p1 = contour[(i + 1) % n];
				// Horizontal edges never cross a scanline.
				if (p0.Y != p1.Y)
					edges.Add((p0.X, p0.Y, p1.X, p1.Y));
			}
		}

		var pts = new List<(double X, int Dir)>();
		for (var row = 0; row < height; row++)
		{
			for (var s = 0; s < SupersampleY; s++)
			{
				// Samples sit at sub-row centres: 0.125, 0.375, 0.625 and 0.875 within each row.
				var scanY = top + row + (s + 0.5) / SupersampleY;
				pts.Clear();
				foreach (var (x0, y0, x1, y1) in edges)
				{
					var up = y0 < y1;
					var lo = up ? y0 : y1;
					var hi = up ? y1 : y0;
					// The half-open range counts a vertex shared by two edges only once.
					if (scanY < lo || scanY >= hi) continue;
					var tt = (scanY - y0) / (y1 - y0);
					pts.Add((x0 + tt * (x1 - x0), up ? 1 : -1));
				}

				if (pts.Count < 2) continue;
				pts.Sort((a, b) => a.X.CompareTo(b.X));

				if (evenOdd)
				{
					// Sorted crossings pair up as inside spans: 1st to 2nd, 3rd to 4th, and so on.
					for (var k = 0; k + 1 < pts.Count; k += 2)
						AddSpan(accum, row, width, left, pts[k].X, pts[k + 1].X);
				}
				else
				{
					var wind = 0;
					var runStart = 0.0;
					foreach (var p in pts)
					{
						var before = wind;
						wind += p.Dir;
						// Upward edges add 1 and downward edges subtract 1. A span runs while the
						// winding number is non-zero.
						if (before == 0 && wind != 0) runStart = p.X;
						else if (before != 0 && wind == 0)
							AddSpan(accum, row, width, left, runStart, p.X);
					}
				}
			}
		}

		var result = new byte[width * height];
		for (var i = 0; i < accum.Length; i++)
		{
			// Four accumulated passes per image row → an average of four.
			var v = (int)Math.Round(accum[i] / SupersampleY * 255);
			result[i] = (byte)Math.Clamp(v, 0, 255);
		}
		return result;
	}

	/// <summary>
	/// Adds the exact pixel overlap of one scanline span <c>[a, b]</c> to the
	/// row.
	/// </summary>
	private static void AddSpan(double[] accum, int row, int width, int left, double a, double b)
	{
		if (b <= a) return;
		// With a = 2.25, b = 4.5 and left = 2, cells 0 to 2 get overlaps of 0.75, 1 and 0.5.
		var i0 = (int)Math.Floor(a) - left;
		var i1 = (int)Math.Ceiling(b) - left - 1;
		// Clamping keeps spans that reach past the bitmap edge from writing outside the row.
		if (i0 < 0) i0 = 0;
		if (i1 >= width) i1 = width - 1;
		for (var i = i0; i <= i1; i++)
		{
			var cell = left + i;
			var overlap = Math.Min(b, cell + 1) - Math.Max(a, cell);
			if (overlap > 0) accum[row * width + i] += overlap;
		}
	}

}
