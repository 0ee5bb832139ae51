using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>Rasterizes a <see cref="DisplayList"/> to an RGB <see cref="RasterCanvas"/> via scanline coverage with 4-fold vertical supersampling.</summary>
public static class PathRasterizer {
	/// <summary>Vertical supersampling factor of the scanline rasterizer.</summary>
	public const int SuperSampling = 4;

	/// <summary>Maximum pixel dimension of a rendered canvas.</summary>
	public const int MaxDimension = 6000;

	/// <summary>Maximum flattening error of a converted curve, in output pixels.</summary>
	private const double FlatnessPx = 0.25;

	/// <summary>Advance width (fraction of an em) below which the declared advance of a drawn glyph counts as degenerate and is replaced by the font's fallback advance.</summary>
	private const double MinDrawnGlyphAdvanceEm = 0.0001;

	/// <summary>Renders <paramref name="list"/> to an RGB canvas. <paramref name="scale"/> maps one PDF point to one output pixel; the canvas is capped at 6000 pixels per side.</summary>
	/// <remarks><paramref name="transparentBackground"/> gives the canvas an alpha channel instead of an opaque white background.</remarks>
	public static RasterCanvas Render(DisplayList list, double scale = 1.0, bool transparentBackground = false) {
		ArgumentNullException.ThrowIfNull(list);
		return RenderInternal(list, fonts: null, images: null, shadings: null, scale, transparentBackground);
	}

	/// <summary>Renders <paramref name="list"/> to an RGB canvas, drawing text, images and shadings from the page’s resources in <paramref name="document"/>. A resource set that cannot be built is skipped.</summary>
	public static RasterCanvas Render(DisplayList list, PdfDocument document, double scale = 1.0,
		bool transparentBackground = false) {
		ArgumentNullException.ThrowIfNull(list);
		ArgumentNullException.ThrowIfNull(document);
		Dictionary<string, RenderGlyphFont>? fonts = null;
		// Each resource set is built on its own, so a failure drops only its kind of operation.
		// Memory and stack exhaustion still propagate.
		try { fonts = RenderGlyphFonts.Build(document, list.PageIndex); }
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { fonts = null; }
		RenderImageSet? images = null;
		try { images = RenderImageSet.Build(document, list.PageIndex); }
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { images = null; }
		RenderShadingSet? shadings = null;
		try { shadings = RenderShadingSet.Build(document, list.PageIndex); }
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { shadings = null; }
		return RenderInternal(list, fonts, images, shadings, scale, transparentBackground);
	}

	/// <summary>Rasterizes the paths of <paramref name="list"/> onto a canvas that is transparent outside them.</summary>
	internal static RasterCanvas RenderCell(DisplayList list, double scale) =>
		RenderInternal(list, fonts: null, images: null, shadings: null, scale, transparentBackground: true);

	private static RasterCanvas RenderInternal(DisplayList list, IReadOnlyDictionary<string, RenderGlyphFont>? fonts,
		RenderImageSet? images, RenderShadingSet? shadings, double scale, bool transparentBackground) {
		double width = list.MediaX1 - list.MediaX0, height = list.MediaY1 - list.MediaY0;
		// The negated comparisons also reject NaN sizes.
		if (!(width > 0) || !(height > 0) || !double.IsFinite(width) || !double.IsFinite(height))
			return new RasterCanvas(1, 1, transparentBackground);
		// A non-positive, NaN or infinite scale falls back to 1.
		if (!(scale > 0) || !double.IsFinite(scale)) scale = 1.0;
		double effective = scale;
		// The cap scales the whole page down uniformly. A 14400-point-wide page at scale 1 renders
		// at 6000/14400 ≈ 0.417.
		if (Math.Max(width, height) * effective > MaxDimension) effective = MaxDimension / Math.Max(width, height);
		// Rounded, then kept within 1…6000. A 595 × 842 page at scale 2 gives 1190 × 1684.
		int pixelWidth = Math.Clamp((int)Math.Round(width * effective), 1, MaxDimension);
		int pixelHeight = Math.Clamp((int)Math.Round(height * effective), 1, MaxDimension);
		var canvas = new RasterCanvas(pixelWidth, pixelHeight, transparentBackground);
		// One map per soft mask for the whole render; MaskMapFor fills it on first use.
		var maskCache = new Dictionary<DisplaySoftMask, float[]?>();
		// The clip paths of consecutive operations rarely change; the per-pixel mask is rebuilt only when they do.
		var clipMasks = new ClipMaskCache();
		foreach (var operation in list.Operations) {
			// The soft mask is looked up first, and the non-rectangular clip is then folded into
			// it. The combined map is passed to every drawing routine as one multiplier.
			float[]? mask = MaskMapFor(operation.State.SoftMask, pixelWidth, pixelHeight, effective, maskCache);
			mask = clipMasks.Apply(operation.State.Clip, mask, pixelWidth, pixelHeight, list.MediaX0, list.MediaY1, effective);
			switch (operation) {
				case PathDisplayOp path:
					RenderPath(canvas, path, list.MediaX0, list.MediaY1, effective, mask);
					break;
				// An operation whose resource set is missing is skipped silently.
				case TextDisplayOp text when fonts != null:
					RenderText(canvas, text, fonts, list.MediaX0, list.MediaY1, effective, mask);
					break;
				case ImageDisplayOp image when images != null:
					RenderImageOp(canvas, image, images, list.MediaX0, list.MediaY1, effective, mask);
					break;
				case ShadingDisplayOp shade when shadings != null:
					RenderShadingOp(canvas, shade, shadings, list.MediaX0, list.MediaY1, effective, mask);
					break;
			}
		}
		return canvas;
	}

	/// <summary>Surface-coverage multipliers for the clip paths in force at an operation, combined with the soft mask: <see langword="null"/> means no clipping; a multiplier below 1 is a pixel clipped only partially by an antialiased clip path.</summary>
	private static float[]? BuildClipMask(IReadOnlyList<DisplayClipPath> clip, float[]? softMask, int width,
		int height, double mediaX0, double mediaY1, double scale) {
		try {
			// The soft mask is cloned because it may be the cached map of MaskMapFor. Multiplying
			// in place would darken every later operation that uses the same mask. A mask whose
			// size differs from the canvas is left out.
			float[]? multipliers = softMask is { Length: var n } && n == width * height ? (float[])softMask.Clone() : null;
			foreach (var clipPath in clip) {
				// ClipBox already intersects the bounding box of every clip path, and for an
				// axis-aligned rectangle that box is exact.
				if (IsAxisRectangle(clipPath)) continue; // Axis-aligned rectangles are handled by the clip box.
				var polygons = new List<IReadOnlyList<(double X, double Y)>>();
				foreach (var subpath in clipPath.Subpaths) {
					var points = FlattenSubpath(subpath, mediaX0, mediaY1, scale);
					// Fewer than three points enclose no area.
					if (points != null && points.Count >= 3) polygons.Add(points);
				}
				// Rasterize the clip shape at device resolution: its anti-aliased outline yields fractional coverage instead of a binary in/out.
				byte[] coverage = FillPolygonsToRgba(polygons, clipPath.EvenOdd, (255, 255, 255), 1, width, height, true);
				// Created only on the first non-rectangular clip when no soft mask was given.
				multipliers ??= Enumerable.Repeat(1f, width * height).ToArray();
				// Several clip paths multiply, giving their intersection. Pixels outside any one
				// of them drop to 0.
				for (int i = 0; i < multipliers.Length; i++) multipliers[i] *= coverage[i * 4 + 3] / 255f;
			}
			return multipliers;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return null; }
	}

	/// <summary>Recognises the rectangles <c>re … W n</c> produces: a single subpath of straight segments with four corners (an optional closing point repeating the start is ignored) whose sides are all horizontal or vertical.</summary>
	private static bool IsAxisRectangle(DisplayClipPath clipPath) {
		if (clipPath.Subpaths.Count != 1) return false;
		var subpath = clipPath.Subpaths[0];
		var corners = new List<(double X, double Y)> { (subpath.StartX, subpath.StartY) };
		foreach (var segment in subpath.Segments) {
			if (segment is not LineSegment line) return false;
			corners.Add((line.X, line.Y));
		}
		// Drop a redundant closing point, then require four corners whose consecutive sides are horizontal or vertical.
		if (corners.Count > 1 && corners[^1] == corners[0]) corners.RemoveAt(corners.Count - 1);
		if (corners.Count != 4) return false;
		for (int i = 0; i < 4; i++) {
			var (ax, ay) = corners[i];
			var (bx, by) = corners[(i + 1) % 4];
			// A side is rejected only when it moves in both x and y by more than 1e-6.
			if (Math.Abs(ax - bx) > 1e-6 && Math.Abs(ay - by) > 1e-6) return false;
		}
		return true;
	}

	/// <summary>The per-pixel luminance multipliers of a soft mask on the canvas grid, rendered once per mask; <see langword="null"/> when the mask group cannot be rendered (the object then paints unmasked).</summary>
	private static float[]? MaskMapFor(DisplaySoftMask? mask, int width, int height, double scale,
		Dictionary<DisplaySoftMask, float[]?> cache) {
		if (mask == null) return null;
		// Failed masks are cached as null too, so an unrenderable mask group is not rendered again
		// for each operation.
		if (cache.TryGetValue(mask, out var cached)) return cached;
		var map = BuildMaskMap(mask, width, height, scale);
		cache[mask] = map;
		return map;
	}

	private static float[]? BuildMaskMap(DisplaySoftMask mask, int width, int height, double scale) {
		try {
			// The mask group is drawn without fonts, images or shadings, so only its paths
			// contribute.
			var canvas = RenderInternal(mask.MaskList, fonts: null, images: null, shadings: null, scale, transparentBackground: true);
			// The mask list is sized by its own media box. A mask whose canvas differs from the
			// page canvas is dropped, and the object paints unmasked.
			if (canvas.Width != width || canvas.Height != height) return null;
			var rgba = canvas.Rgba;
			var map = new float[width * height];
			for (int i = 0; i < map.Length; i++) {
				float alpha = rgba[i * 4 + 3] / 255f;
				if (mask.Luminosity) {
					// Luminance weights 0.3/0.59/0.11: opaque white gives 1, opaque mid-gray (128)
					// gives about 0.5.
					float luma = (0.3f * rgba[i * 4] + 0.59f * rgba[i * 4 + 1] + 0.11f * rgba[i * 4 + 2]) / 255f;
					map[i] = luma * alpha; // A transparent mask backdrop counts as black.
				}
				else map[i] = alpha;
			}
			return map;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return null; }
	}

	/// <summary>Fills closed polygons (top-left-origin pixel coordinates) straight into an RGBA buffer with the scanline rasterizer at 4-fold vertical supersampling, unclipped beyond the buffer.</summary>
	internal static byte[] FillPolygonsToRgba(IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons,
		bool evenOdd, (byte R, byte G, byte B) color, double alpha, int width, int height, bool transparentBackground) =>
		FillPolygonsToRgba(polygons, evenOdd, color, alpha, width, height, transparentBackground, null);

	/// <summary>Fills closed polygons (top-left-origin pixel coordinates) straight into an RGBA buffer with the scanline rasterizer at 4-fold vertical supersampling, limited to <paramref name="clipRect"/> when given.</summary>
	internal static byte[] FillPolygonsToRgba(IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons,
		bool evenOdd, (byte R, byte G, byte B) color, double alpha, int width, int height, bool transparentBackground,
		(int Left, int Top, int Right, int Bottom)? clipRect) {
		var canvas = new RasterCanvas(width, height, transparentBackground);
		var pixelPaths = new List<PixelPath>(polygons.Count);
		foreach (var polygon in polygons) {
			var points = new List<(double X, double Y)>(polygon.Count);
			foreach (var p in polygon) points.Add(p);
			// Two points are kept because BuildEdges closes every polyline here.
			if (points.Count >= 2) pixelPaths.Add(new PixelPath(points, true));
		}
		var edges = BuildEdges(pixelPaths, true);
		var clip = clipRect is { } r ? new ClipRect(r.Left, r.Top, r.Right, r.Bottom) : new ClipRect(0, 0, width, height);
		FillCoverage(canvas, edges, evenOdd, color, alpha, clip);
		return canvas.Rgba.ToArray();
	}

	/// <summary>The expanded outline of stroked polylines: each segment fattened into a rectangle and the vertices covered by 12-gon pen discs. The outline fills with the engine’s non-zero rule, so overlapping pieces produce no seams.</summary>
	internal static IReadOnlyList<IReadOnlyList<(double X, double Y)>> BuildStrokeOutline(
		IReadOnlyList<IReadOnlyList<(double X, double Y)>> polylines, bool closed, double widthPx,
		DisplayLineCap cap) {
		var pixelPaths = new List<PixelPath>(polylines.Count);
		foreach (var polyline in polylines) {
			var points = new List<(double X, double Y)>(polyline.Count);
			foreach (var p in polyline) points.Add(p);
			// Single points are kept so that BuildStrokePolygons can turn them into round dots.
			if (points.Count >= 1) pixelPaths.Add(new PixelPath(points, closed));
		}
		var stroke = BuildStrokePolygons(pixelPaths, widthPx, cap);
		var outline = new List<IReadOnlyList<(double X, double Y)>>(stroke.Count);
		foreach (var piece in stroke) outline.Add(piece.Points);
		return outline;
	}

	/// <summary>Strokes polylines (device pixel coordinates) straight into an RGBA buffer in a constant color.</summary>
	internal static byte[] StrokePolylinesToRgba(IReadOnlyList<IReadOnlyList<(double X, double Y)>> polylines,
		bool closed, double widthPx, DisplayLineCap cap, (byte R, byte G, byte B) color, double alpha, int width,
		int height, bool transparentBackground, (int Left, int Top, int Right, int Bottom)? clipRect) {
		// Non-zero filling: with even-odd, overlapping quads and discs would cancel each other
		// out.
		return FillPolygonsToRgba(BuildStrokeOutline(polylines, closed, widthPx, cap), false, color, alpha, width, height,
			transparentBackground, clipRect);
	}

	/// <summary>Fills polygons (device pixel coordinates) straight into an RGBA buffer through the scanline rasterizer, point-sampling <paramref name="sampler"/> at each pixel center mapped through the affine <paramref name="pixelToShading"/> matrix.</summary>
	internal static byte[] FillShadingToRgba(IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons,
		bool evenOdd, IShadingSampler sampler, double[] pixelToShading, double alpha, int width, int height,
		bool transparentBackground, (int Left, int Top, int Right, int Bottom)? clipRect) {
		var canvas = new RasterCanvas(width, height, transparentBackground);
		var pixelPaths = new List<PixelPath>(polygons.Count);
		foreach (var polygon in polygons) {
			var points = new List<(double X, double Y)>(polygon.Count);
			foreach (var p in polygon) points.Add(p);
			if (points.Count >= 2) pixelPaths.Add(new PixelPath(points, true));
		}
		var edges = BuildEdges(pixelPaths, true);
		var clip = clipRect is { } r ? new ClipRect(r.Left, r.Top, r.Right, r.Bottom) : new ClipRect(0, 0, width, height);
		// The matrix is read as [a b c d e f] and applied at pixel centers.
		double pa = pixelToShading[0], pb = pixelToShading[1], pc = pixelToShading[2],
			pd = pixelToShading[3], pe = pixelToShading[4], pf = pixelToShading[5];
		FillCoverageShaded(canvas, edges, evenOdd, (px, py) => {
			double sx = pa * (px + 0.5) + pc * (py + 0.5) + pe;
			double sy = pb * (px + 0.5) + pd * (py + 0.5) + pf;
			return sampler.TryColorAt(sx, sy, out var color) ? color : null;
		}, alpha, clip, null, false);
		return canvas.Rgba.ToArray();
	}

	/// <summary>Fills and/or strokes one path operation according to its paint operator, clipped to the clip box and weighted by the soft mask.</summary>
	private static void RenderPath(RasterCanvas image, PathDisplayOp path, double mediaX0, double mediaY1, double scale,
		float[]? softMask) {
		var pixelPaths = new List<PixelPath>(path.Subpaths.Count);
		foreach (var subpath in path.Subpaths) {
			var points = FlattenSubpath(subpath, mediaX0, mediaY1, scale);
			// Lone points are kept so that a stroked zero-length subpath can still give a dot.
			if (points != null && points.Count >= 1) pixelPaths.Add(new PixelPath(points, subpath.Closed));
		}
		if (pixelPaths.Count == 0) return;
		// Only the bounding-box clip is applied here; the finer clip shape arrives inside
		// softMask.
		var clip = ClipBox(path.State.Clip, mediaX0, mediaY1, scale, image.Width, image.Height);
		var paint = path.Paint;
		string blendMode = path.State.BlendMode;
		if (paint is PathPaint.Fill or PathPaint.EoFill or PathPaint.FillStroke or PathPaint.EoFillStroke) {
			var color = Resolve(path.State.FillColor);
			if (color is { } c) {
				bool evenOdd = paint is PathPaint.EoFill or PathPaint.EoFillStroke;
				var edges = BuildEdges(pixelPaths, true);
				// The fill is drawn before the stroke, so the stroke paints over it.
				FillCoverage(image, edges, evenOdd, c, path.State.FillAlpha, clip, blendMode, FillOverprint(path.State), softMask);
			}
		}
		if (paint is PathPaint.Stroke or PathPaint.FillStroke or PathPaint.EoFillStroke) {
			var color = Resolve(path.State.StrokeColor);
			if (color is { } c) {
				double width = StrokeWidthPx(path.State, scale);
				var dash = path.State.DashArray;
				// The dash pattern is in user space, so it is scaled to pixels before the
				// flattened points are split.
				var strokePaths = dash is { Count: > 0 } ? ApplyDash(pixelPaths, dash, path.State.DashPhase, UserToPixelScale(path.State, scale)) : pixelPaths;
				var outline = BuildStrokePolygons(strokePaths, width, path.State.LineCap);
				// The stroke outline always fills non-zero, whatever the paint rule.
				var edges = BuildEdges(outline, true);
				FillCoverage(image, edges, false, c, path.State.StrokeAlpha, clip, blendMode, StrokeOverprint(path.State), softMask);
			}
		}
	}

	private static void RenderText(RasterCanvas image, TextDisplayOp text,
		IReadOnlyDictionary<string, RenderGlyphFont> fonts, double mediaX0, double mediaY1, double scale,
		float[]? softMask) {
		int mode = text.State.TextRenderMode;
		// Modes 3 and 7 paint no fill.
		if (mode is 3 or 7) return; // Invisible (Tr 3) and clip-only (Tr 7) text paints nothing.
		if (!RenderGlyphFonts.TryFind(fonts, text.XObjectPath, text.FontResource, out var font)) return;
		var color = Resolve(text.State.FillColor);
		if (color is not { } rgb) return;
		double alpha = text.State.FillAlpha;
		if (!(alpha > 0)) return;
		var clip = ClipBox(text.State.Clip, mediaX0, mediaY1, scale, image.Width, image.Height);
		var codes = text.Codes;
		int codeUnit = font.CodeUnitLength;
		double size = text.FontSize, penU = 0;
		// A trailing partial code unit is ignored. With 5 bytes and 2-byte codes, bytes 0–1 and
		// 2–3 are read and byte 4 is skipped.
		for (int i = 0; i + codeUnit <= codes.Length; i += codeUnit) {
			var unit = codes.AsSpan(i, codeUnit);
			double advanceEm = font.Width(unit);
			// Word spacing applies only to the single-byte code 32, never to multi-byte codes.
			double wordSpacing = codeUnit == 1 && codes[i] == 32 ? text.WordSpacing : 0;
			// The fallback advance replaces the declared one only when the glyph was actually
			// drawn and its width is below the threshold.
			if (font.TryGid(unit, out int gid) && DrawGlyph(image, font, gid, text.RenderMatrix, penU, mediaX0, mediaY1,
					scale, rgb, alpha, clip, text.State.BlendMode, FillOverprint(text.State), softMask)
				&& Math.Abs(advanceEm) < MinDrawnGlyphAdvanceEm)
				advanceEm = font.FallbackAdvanceEm(gid); // A drawn glyph with a degenerate declared advance uses the font's fallback advance.
			// Spacing is in text space and the pen advances in em, so it is divided by the font
			// size. At size 12, Tc = 0.6 adds 0.05 em. At size 0, only the glyph advance counts.
			double advanceU = size != 0 ? advanceEm + (text.CharSpacing + wordSpacing) / size : advanceEm;
			penU += advanceU;
		}
	}

	/// <summary>Paints one glyph outline: font units map through the text rendering matrix (device space, PDF y-up) onto the pixel grid; the contours fill with the non-zero rule. Returns <see langword="false"/> when nothing was drawn.</summary>
	private static bool DrawGlyph(RasterCanvas image, RenderGlyphFont font, int gid, TextMatrix render, double penU,
		double mediaX0, double mediaY1, double scale, (byte R, byte G, byte B) color, double alpha, ClipRect clip,
		string blendMode, bool overprint, float[]? softMask) {
		var contours = font.Outline(gid);
		if (contours.Count == 0) return false;
		// For a font with 1000 units per em, a unit is 0.001 em.
		double unitScale = 1.0 / font.UnitsPerEm;
		var pixelPaths = new List<PixelPath>(contours.Count);
		foreach (var contour in contours) {
			var points = new List<(double X, double Y)>(contour.Count);
			bool contourFinite = true;
			foreach (var (ux, uy) in contour) {
				// The pen offset is added in em before the rendering matrix, which carries the
				// font size and position.
				var (dx, dy) = render.Apply(penU + ux * unitScale, uy * unitScale);
				// One non-finite point drops its whole contour; the other contours still draw.
				if (!double.IsFinite(dx) || !double.IsFinite(dy)) { contourFinite = false; break; }
				// PDF y grows upward and pixel y grows downward, hence mediaY1 − dy.
				points.Add(((dx - mediaX0) * scale, (mediaY1 - dy) * scale));
			}
			if (contourFinite && points.Count >= 2) pixelPaths.Add(new PixelPath(points, true));
		}
		if (pixelPaths.Count == 0) return false;
		var edges = BuildEdges(pixelPaths, true);
		FillCoverage(image, edges, false, color, alpha, clip, blendMode, overprint, softMask);
		return true;
	}

	/// <summary>Fills an image’s device-space quadrilateral: each covered pixel within the clip box is inverse-mapped to the image’s unit square, point-sampled, and composited with the graphics state’s alpha, blend mode and soft mask.</summary>
	private static void RenderImageOp(RasterCanvas image, ImageDisplayOp op, RenderImageSet images,
		double mediaX0, double mediaY1, double scale, float[]? softMask) {
		var info = op.ResourceName is { } resourceName ? images.TryGet(op.XObjectPath, resourceName) : null;
		if (info is not { Width: > 0, Height: > 0 }) return;
		double alpha = op.State.FillAlpha;
		if (!(alpha > 0)) return;
		var m = op.DeviceMatrix;
		double det = m.A * m.D - m.C * m.B;
		// A singular or non-finite matrix has no inverse and draws nothing.
		if (!double.IsFinite(det) || Math.Abs(det) < 1e-12) return;
		// Inverse of the linear part [a b; c d]. The determinant test above keeps the division
		// finite.
		double invA = m.D / det, invB = -m.B / det, invC = -m.C / det, invD = m.A / det;
		var clip = ClipBox(op.State.Clip, mediaX0, mediaY1, scale, image.Width, image.Height);
		double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
		// The corners of the unit square give the device-space bounding box that bounds the pixel
		// loop.
		foreach (var (ux, uy) in new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) }) {
			var (dx, dy) = m.Apply(ux, uy);
			double px = (dx - mediaX0) * scale, py = (mediaY1 - dy) * scale;
			minX = Math.Min(minX, px);
			maxX = Math.Max(maxX, px);
			minY = Math.Min(minY, py);
			maxY = Math.Max(maxY, py);
		}
		// A non-finite corner makes the bounds unusable, so nothing is drawn.
		if (!double.IsFinite(minX) || !double.IsFinite(minY)) return;
		int left = Math.Max((int)Math.Floor(Math.Max(minX, clip.Left)), 0);
		int right = Math.Min((int)Math.Ceiling(Math.Min(maxX, clip.Right)), image.Width);
		int top = Math.Max((int)Math.Floor(Math.Max(minY, clip.Top)), 0);
		int bottom = Math.Min((int)Math.Ceiling(Math.Min(maxY, clip.Bottom)), image.Height);
		for (int py = top; py < bottom; py++) {
			// The translation is removed first; only the 2×2 inverse is applied below.
			double deviceY = mediaY1 - (py + 0.5) / scale - m.F;
			for (int px = left; px < right; px++) {
				double deviceX = mediaX0 + (px + 0.5) / scale - m.E;
				double u = deviceX * invA + deviceY * invC, v = deviceX * invB + deviceY * invD;
				// The unit square is half-open, so adjacent images sharing an edge do not both
				// paint it.
				if (u < 0 || u >= 1 || v < 0 || v >= 1) continue;
				// Image rows run top-down while v = 0 is the bottom of the unit square, hence 1 −
				// v. With height 100, v = 0.999 reads row 0.
				int ix = (int)(u * info.Width), iy = (int)((1 - v) * info.Height);
				// The unsigned cast also catches negative indices. Clamping guards u or v that
				// round up to the full size.
				if ((uint)ix >= info.Width) ix = info.Width - 1;
				if ((uint)iy >= info.Height) iy = info.Height - 1;
				int s = (iy * info.Width + ix) * 4;
				double a = info.Rgba[s + 3] / 255.0 * alpha * MaskAt(softMask, px, py, image.Width);
				if (a > 0) image.Blend(px, py, info.Rgba[s], info.Rgba[s + 1], info.Rgba[s + 2], a, op.State.BlendMode, FillOverprint(op.State));
			}
		}
	}

	/// <summary>Remembers the clip mask of the last clip path list and soft mask, so consecutive operations sharing them reuse it.</summary>
	private sealed class ClipMaskCache {
		private IReadOnlyList<DisplayClipPath>? _clip;
		private float[]? _softMask;
		private float[]? _result;

		public float[]? Apply(IReadOnlyList<DisplayClipPath> clip, float[]? softMask, int width, int height,
			double mediaX0, double mediaY1, double scale) {
			// This path leaves the cache untouched, so the next non-rectangular clip is compared
			// against the previous one.
			if (clip.Count == 0 || clip.All(PathRasterizer.IsAxisRectangle)) return softMask; // No clip, or only rectangles, which the clip box handles.
			// Reference comparison: a clip list that is equal in content but is a different
			// instance rebuilds the mask.
			if (!ReferenceEquals(clip, _clip) || !ReferenceEquals(softMask, _softMask)) {
				_clip = clip;
				_softMask = softMask;
				_result = BuildClipMask(clip, softMask, width, height, mediaX0, mediaY1, scale);
			}
			// When the clip mask cannot be built, only the soft mask and the clip box limit the
			// paint.
			return _result ?? softMask;
		}
	}

	/// <summary>Paints a shading by point-sampling it at each pixel center mapped through the inverse of the pattern matrix (pattern shadings) or of the operation’s Ctm (<c>sh</c> shadings), composited with the state’s alpha, blend mode and soft mask. A pattern shading with a recorded fill region fills that region; otherwise the whole clip box is painted.</summary>
	private static void RenderShadingOp(RasterCanvas image, ShadingDisplayOp op, RenderShadingSet shadings,
		double mediaX0, double mediaY1, double scale, float[]? softMask) {
		double alpha = op.State.FillAlpha;
		if (!(alpha > 0)) return;
		TextMatrix localToDevice;
		IShadingSampler? sampler;
		if (op.FromPattern) {
			var pattern = shadings.GetPattern(op.ResourceName);
			if (pattern == null) return;
			sampler = pattern.Sampler;
			localToDevice = pattern.Matrix;
		}
		else {
			sampler = shadings.GetShading(op.ResourceName);
			if (sampler == null) return;
			localToDevice = op.Ctm;
		}
		double det = localToDevice.A * localToDevice.D - localToDevice.C * localToDevice.B;
		if (!double.IsFinite(det) || Math.Abs(det) < 1e-12) return;
		double iA = localToDevice.D / det, iB = -localToDevice.B / det, iC = -localToDevice.C / det, iD = localToDevice.A / det;
		// Inverse translation: with an identity linear part and E = 10, iE = −10.
		double iE = (localToDevice.C * localToDevice.F - localToDevice.D * localToDevice.E) / det;
		double iF = (localToDevice.B * localToDevice.E - localToDevice.A * localToDevice.F) / det;
		var clip = ClipBox(op.State.Clip, mediaX0, mediaY1, scale, image.Width, image.Height);
		string blendMode = op.State.BlendMode;
		bool overprint = FillOverprint(op.State);
		// The inverse of the shading matrix: device space → shading space.
		(double X, double Y) ToShading(double ux, double uy) { var (dx, dy) = (ux * iA + uy * iC + iE, ux * iB + uy * iD + iF); return (dx, dy); }
		(byte R, byte G, byte B)? At(int px, int py) {
			double deviceX = mediaX0 + (px + 0.5) / scale, deviceY = mediaY1 - (py + 0.5) / scale;
			var (sx, sy) = ToShading(deviceX, deviceY);
			return sampler.TryColorAt(sx, sy, out var color) ? color : null;
		}
		// A pattern without a recorded region paints the whole clip box below.
		if (op.FromPattern && op.FillRegion is { } region) {
			// A pattern fill is limited to the operator’s own target region.
			var polygons = new List<PixelPath>(region.Count);
			foreach (var subpath in region) {
				var points = FlattenSubpath(subpath, mediaX0, mediaY1, scale);
				if (points != null && points.Count >= 2) polygons.Add(new PixelPath(points, subpath.Closed));
			}
			if (polygons.Count == 0) return;
			var edges = BuildEdges(polygons, true);
			FillCoverageShaded(image, edges, op.FillEvenOdd, At, alpha, clip, blendMode, overprint, softMask);
			return;
		}
		// A paint shading fills the whole clip box.
		int left = Math.Max((int)Math.Floor(clip.Left), 0), right = Math.Min((int)Math.Ceiling(clip.Right), image.Width);
		int top = Math.Max((int)Math.Floor(clip.Top), 0), bottom = Math.Min((int)Math.Ceiling(clip.Bottom), image.Height);
		for (int py = top; py < bottom; py++)
			for (int px = left; px < right; px++) {
				var color = At(px, py);
				if (color is {} c) image.Blend(px, py, c.R, c.G, c.B, alpha * MaskAt(softMask, px, py, image.Width), blendMode, overprint);
			}
	}

	/// <summary>The scanline rasterizer of <see cref="FillCoverage"/> with a per-pixel color source: supersampled edge crossings fold into per-pixel coverage counts out of 16 subsamples, and each covered pixel is blended with the color <paramref name="colorAt"/> gives for it.</summary>
	private static void FillCoverageShaded(RasterCanvas image, List<Edge> edges, bool evenOdd, Func<int, int, (byte R, byte G, byte B)?> colorAt, double alpha,
		ClipRect clip, string? blendMode, bool overprint = false, float[]? softMask = null) {
		if (edges.Count == 0 || !(alpha > 0)) return;
		int n = 4, width = image.Width;
		double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
		foreach (var e in edges) { minY = Math.Min(minY, e.Y0); maxY = Math.Max(maxY, e.Y1); }
		int yStart = Math.Max((int)Math.Floor(Math.Max(minY, clip.Top)), 0);
		int yEnd = Math.Min((int)Math.Ceiling(Math.Min(maxY, clip.Bottom)), image.Height);
		if (yStart >= yEnd) return;
		double left = Math.Max(clip.Left, 0.0), right = Math.Min(clip.Right, width);
		if (left >= right) return;
		var coverage = new int[width];
		var crossings = new List<(double X, int Dir)>();
		for (int py = yStart; py < yEnd; py++) {
			Array.Clear(coverage, 0, coverage.Length);
			for (int sub = 0; sub < n; sub++) {
				// Subrow samples at py + 0.125, 0.375, 0.625 and 0.875.
				double sy = py + (sub + 0.5) / n;
				crossings.Clear();
				foreach (var edge in edges) {
					// The edge interval is half-open, so a vertex shared by two edges is counted
					// once.
					if (sy < edge.Y0 || sy >= edge.Y1) continue;
					double x = edge.X0 + (sy - edge.Y0) / (edge.Y1 - edge.Y0) * (edge.X1 - edge.X0);
					crossings.Add((x, edge.Dir));
				}
				// A single crossing cannot bound a span.
				if (crossings.Count < 2) continue;
				crossings.Sort((a, b) => a.X.CompareTo(b.X));
				// Each span between neighbouring crossings is inside by the even-odd or non-zero winding rule.
				int winding = 0;
				for (int k = 0; k + 1 < crossings.Count; k++) {
					// Even-odd: the span after crossing k is inside when k is even. Non-zero:
					// inside while the running direction sum is not 0.
					bool inside = evenOdd ? ((k + 1) & 1) == 1 : (winding += crossings[k].Dir) != 0;
					if (!inside) continue;
					double xa = Math.Max(crossings[k].X, left), xb = Math.Min(crossings[k + 1].X, right);
					if (xb <= xa) continue;
					AccumulateSpan(coverage, xa, xb, n, width);
				}
			}
			int full = 4 * n;
			// The loop starts at the truncated clip edge.
			for (int px = Math.Max((int)left, 0); px < right; px++) {
				int c = coverage[px];
				if (c <= 0) continue;
				var color = colorAt(px, py);
				if (color is { } rgb) image.Blend(px, py, rgb.R, rgb.G, rgb.B, alpha * c / full * MaskAt(softMask, px, py, width), blendMode, overprint);
			}
		}
	}

	/// <summary>Maps a subpath from PDF coordinates to pixel coordinates (top-left origin), linearizing Bézier segments by adaptive subdivision. Returns <see langword="null"/> should a mapped coordinate be non-finite.</summary>
	private static List<(double X, double Y)>? FlattenSubpath(DisplaySubpath sub, double mediaX0, double mediaY1, double scale) {
		(double X, double Y) Device(double dx, double dy) =>
			((dx - mediaX0) * scale, (mediaY1 - dy) * scale);
		var start = Device(sub.StartX, sub.StartY);
		if (!Finite(start)) return null;
		var points = new List<(double X, double Y)> { start };
		var current = start;
		foreach (var segment in sub.Segments) {
			var end = Device(segment.EndX, segment.EndY);
			if (!Finite(end)) return null;
			if (segment is CurveSegment curve) {
				var control1 = Device(curve.C1X, curve.C1Y);
				var control2 = Device(curve.C2X, curve.C2Y);
				if (!Finite(control1) || !Finite(control2)) return null;
				FlattenCubic(points, current, control1, control2, end, 0);
			}
			else points.Add(end);
			current = end;
		}
		return points;
	}

	/// <summary>Appends the flattened curve (start point excluded) to <paramref name="output"/> via adaptive midpoint subdivision: a piece is emitted once its control points deviate from the chord by at most <see cref="FlatnessPx"/> or the maximal bisection depth is reached.</summary>
	private static void FlattenCubic(List<(double X, double Y)> output, (double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, int depth) {
		// The depth cap bounds the recursion even for control points that never flatten, such as
		// very large coordinates.
		if (depth >= 24 || Flat(p0, p1, p2, p3)) {
			output.Add(p3);
			return;
		}
		(double X, double Y) p01 = Mid(p0, p1), p12 = Mid(p1, p2), p23 = Mid(p2, p3);
		(double X, double Y) p012 = Mid(p01, p12), p123 = Mid(p12, p23);
		var mid = Mid(p012, p123);
		FlattenCubic(output, p0, p01, p012, mid, depth + 1);
		FlattenCubic(output, mid, p123, p23, p3, depth + 1);
	}

	private static bool Flat((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3) {
		double d1 = PointToLine(p1, p0, p3), d2 = PointToLine(p2, p0, p3);
		return d1 <= FlatnessPx && d2 <= FlatnessPx;
	}

	private static double PointToLine((double X, double Y) p, (double X, double Y) a, (double X, double Y) b) {
		double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
		// When the chord collapses, the distance to p0 is used.
		if (len2 <= 1e-12) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
		return Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / Math.Sqrt(len2);
	}

	private static (double X, double Y) Mid((double X, double Y) a, (double X, double Y) b) => ((a.X + b.X) / 2, (a.Y + b.Y) / 2);

	private static bool Finite((double X, double Y) p) => double.IsFinite(p.X) && double.IsFinite(p.Y);

	/// <summary>Expands polylines of stroke width <paramref name="widthPx"/> into filled polygons: every segment becomes a quad, every interior vertex (all vertices of a closed polyline) a 12-gon pen disc, and the end points of open polylines get discs too unless the cap is butt. A lone point yields a disc unless the cap is butt. Filling the result with the non-zero rule draws the stroke without seams.</summary>
	private static List<PixelPath> BuildStrokePolygons(List<PixelPath> polys, double widthPx, DisplayLineCap cap) {
		double half = widthPx / 2;
		var output = new List<PixelPath>();
		foreach (var poly in polys) {
			var points = poly.Points;
			int count = points.Count;
			if (count == 1) {
				if (cap != DisplayLineCap.Butt) output.Add(Disc(points[0], half));
				continue;
			}
			// A closed polyline also gets the segment from its last point back to the first.
			int segments = poly.Closed ? count : count - 1;
			for (int i = 0; i < segments; i++) {
				var a = points[i];
				var b = points[(i + 1) % count];
				AddSegmentQuad(output, a, b, half);
			}
			// Interior vertices always get a disc, which gives round joins. Endpoints get one only
			// for a non-butt cap, so square caps also draw round.
			int first = poly.Closed ? 0 : 1, end = poly.Closed ? count : count - 1;
			for (int i = first; i < end; i++) output.Add(Disc(points[i], half));
			if (!poly.Closed && cap != DisplayLineCap.Butt) {
				output.Add(Disc(points[0], half));
				output.Add(Disc(points[^1], half));
			}
		}
		return output;
	}

	private static bool AddSegmentQuad(List<PixelPath> output, (double X, double Y) a, (double X, double Y) b, double half) {
		double dx = b.X - a.X, dy = b.Y - a.Y;
		double len = Math.Sqrt(dx * dx + dy * dy);
		// A zero-length segment has no direction and yields no quad.
		if (len <= 1e-9) return false;
		// The unit normal is scaled to half the width. From (0,0) to (10,0) with half = 2, the
		// offset is (0, 2).
		double nx = -dy / len * half, ny = dx / len * half;
		// Wound the same way round as the discs, so overlaps add up under the non-zero rule.
		var quad = new List<(double X, double Y)> {
			(a.X - nx, a.Y - ny), (b.X - nx, b.Y - ny), (b.X + nx, b.Y + ny), (a.X + nx, a.Y + ny)
		};
		output.Add(new PixelPath(quad, true));
		return true;
	}

	/// <summary>A 12-gon disc around an outline point — the pen tip of a round join or cap.</summary>
	private static PixelPath Disc((double X, double Y) center, double radius) {
		var points = new List<(double X, double Y)>(12);
		for (int i = 0; i < 12; i++) {
			// The disc has 12 vertices at 30° steps on the circle of the given radius.
			double angle = 2 * Math.PI * i / 12;
			points.Add((center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
		}
		return new PixelPath(points, true);
	}

	/// <summary>User-space to pixel scale factor (the Ctm estimate <c>√|ad−bc|</c> times <paramref name="scale"/>): the dash pattern, which PDF specifies in user space, resolves with it.</summary>
	private static double UserToPixelScale(DisplayGraphicsState state, double scale) {
		var m = state.Ctm;
		// sqrt(|det|) is the geometric mean scale. For a = 2 and d = 0.5 it is 1.
		double factor = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
		return double.IsFinite(factor) && factor > 0 ? factor * scale : scale;
	}

	/// <summary>Splits polylines into on/off dash pieces walking the pattern along arc length (<paramref name="unitToPx"/> resolves the user-space pattern to device pixels). Each piece is a separate open polyline, so dash endpoints take the line cap; closed polylines repeat their first point under the pattern.</summary>
	private static List<PixelPath> ApplyDash(List<PixelPath> polys, IReadOnlyList<double> dash, double phase, double unitToPx) {
		// An odd-length pattern is repeated once so that on and off still alternate: [3] becomes
		// [3, 3], and [2, 1, 3] becomes [2, 1, 3, 2, 1, 3].
		var pattern = new double[dash.Count % 2 == 0 ? dash.Count : dash.Count * 2];
		for (int i = 0; i < pattern.Length; i++) {
			double length = dash[i % dash.Count];
			// Non-finite and non-positive lengths become 0 and are skipped while walking.
			pattern[i] = double.IsFinite(length) && length > 0 ? length * unitToPx : 0;
		}
		double period = pattern.Sum();
		// Patterns shorter than 0.05 pixel per period, or non-finite ones, stroke solid.
		if (!(period > 0.05) || !double.IsFinite(period)) return polys; // Degenerate patterns draw solid.
		var pieces = new List<PixelPath>();
		foreach (var poly in polys) {
			var points = poly.Points;
			if (poly.Closed && points.Count >= 2) {
				var extended = new List<(double X, double Y)>(points.Count + 1);
				extended.AddRange(points);
				extended.Add(points[0]);
				points = extended;
			}
			// Each polyline restarts the pattern at the phase. The modulo wraps large phases, and
			// negative ones are moved into [0, period).
			double offset = (double.IsFinite(phase) ? phase * unitToPx : 0) % period;
			if (offset < 0) offset += period;
			int elementIndex = 0;
			// Terminates because period > 0. With pattern [3, 2] and offset 4, it skips the 3,
			// lands on the gap with 1 pixel remaining.
			while (offset >= pattern[elementIndex]) {
				offset -= pattern[elementIndex];
				elementIndex = (elementIndex + 1) % pattern.Length;
			}
			double elementRemaining = pattern[elementIndex] - offset;
			// Even indices are dashes (pen down), odd indices are gaps.
			List<(double X, double Y)>? current = elementIndex % 2 == 0 ? [points[0]] : null;
			for (int i = 1; i < points.Count; i++) {
				var (ax, ay) = points[i - 1];
				var (bx, by) = points[i];
				double segment = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
				double walked = 0;
				// The comparison is strict, so a break that falls exactly on a vertex is taken at
				// the start of the next segment.
				while (segment - walked > elementRemaining) {
					walked += elementRemaining;
					double t = walked / segment;
					var break_ = (ax + (bx - ax) * t, ay + (by - ay) * t);
					if (current != null) {
						current.Add(break_);
						pieces.Add(new PixelPath(current, false));
						current = null;
					}
					else current = [break_];
					// Past 200 000 pieces, the undashed polylines are returned.
					if (pieces.Count > 200_000) return polys; // Pathological dash frequency falls back to the solid stroke.
					elementIndex = (elementIndex + 1) % pattern.Length;
					elementRemaining = pattern[elementIndex];
				}
				elementRemaining -= segment - walked;
				current?.Add((bx, by));
			}
			// A dash that ends as a single point is dropped.
			if (current is { Count: >= 2 }) pieces.Add(new PixelPath(current, false));
		}
		return pieces;
	}

	private static double StrokeWidthPx(DisplayGraphicsState state, double scale) {
		// Scale by the Ctm estimate sqrt(|det|) for non-uniform transforms; never below one device pixel so hairlines stay drawn.
		var m = state.Ctm;
		double factor = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
		if (!double.IsFinite(factor) || factor <= 0) factor = 1;
		double device = state.LineWidth;
		// A negative or non-finite line width counts as 1. Together with the minimum below, width
		// 0 draws one pixel wide.
		if (!double.IsFinite(device) || device < 0) device = 1;
		return Math.Max(device * factor * scale, 1.0);
	}

	/// <summary>Turns consecutive pixel-space vertices into non-horizontal edges; every polyline is closed when <paramref name="closeAll"/> is set, otherwise only the closed ones.</summary>
	private static List<Edge> BuildEdges(List<PixelPath> polys, bool closeAll) {
		var edges = new List<Edge>();
		foreach (var poly in polys) {
			var points = poly.Points;
			int count = points.Count;
			if (count < 2) continue;
			// With closeAll, open polylines are closed too, as a fill needs.
			int verts = closeAll || poly.Closed ? count : count - 1;
			for (int i = 0; i < verts; i++) {
				var a = points[i];
				var b = points[(i + 1) % count];
				AddEdge(edges, a, b);
			}
		}
		return edges;
	}

	private static void AddEdge(List<Edge> edges, (double X, double Y) a, (double X, double Y) b) {
		if (Math.Abs(a.Y - b.Y) < 1e-12) return; // Horizontal edges never cross a horizontal sampling line.
		// Edges are stored with Y0 < Y1. Dir keeps the original direction: +1 when the edge runs
		// down in pixel space.
		if (a.Y < b.Y) edges.Add(new Edge(a.X, a.Y, b.X, b.Y, 1));
		else edges.Add(new Edge(b.X, b.Y, a.X, a.Y, -1));
	}

	private static void FillCoverage(RasterCanvas image, List<Edge> edges, bool evenOdd,
		(byte R, byte G, byte B) color, double alpha, ClipRect clip, string? blendMode = null, bool overprint = false, float[]? softMask = null) {
		if (edges.Count == 0 || !(alpha > 0)) return;
		int n = 4, width = image.Width;
		double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
		foreach (var e in edges) { minY = Math.Min(minY, e.Y0); maxY = Math.Max(maxY, e.Y1); }
		int yStart = Math.Max((int)Math.Floor(Math.Max(minY, clip.Top)), 0);
		int yEnd = Math.Min((int)Math.Ceiling(Math.Min(maxY, clip.Bottom)), image.Height);
		if (yStart >= yEnd) return;
		double left = Math.Max(clip.Left, 0.0), right = Math.Min(clip.Right, width);
		if (left >= right) return;
		var coverage = new int[width];
		var crossings = new List<(double X, int Dir)>();
		for (int py = yStart; py < yEnd; py++) {
			Array.Clear(coverage, 0, coverage.Length);
			for (int sub = 0; sub < n; sub++) {
				double sy = py + (sub + 0.5) / n;
				crossings.Clear();
				foreach (var edge in edges) {
					if (sy < edge.Y0 || sy >= edge.Y1) continue; // Half-open edge interval: a shared sampling line is counted by exactly one edge.
					double x = edge.X0 + (sy - edge.Y0) / (edge.Y1 - edge.Y0) * (edge.X1 - edge.X0);
					crossings.Add((x, edge.Dir));
				}
				if (crossings.Count < 2) continue;
				crossings.Sort((a, b) => a.X.CompareTo(b.X));
				int winding = 0;
				for (int k = 0; k + 1 < crossings.Count; k++) {
					bool inside;
					if (evenOdd) inside = ((k + 1) & 1) == 1;
					else { winding += crossings[k].Dir; inside = winding != 0; }
					if (!inside) continue;
					double xa = Math.Max(crossings[k].X, left), xb = Math.Min(crossings[k + 1].X, right);
					if (xb <= xa) continue;
					AccumulateSpan(coverage, xa, xb, n, width);
				}
			}
			// With 16 as the denominator, a count of 8 blends at half the requested alpha.
			int full = n * 4; // n subrows, 4 fractional columns per pixel.
			for (double px = Math.Max(left, 0); px < right; px++) {
				int c = coverage[(int)px];
				if (c <= 0) continue;
				image.Blend((int)px, py, color.R, color.G, color.B, alpha * c / full * MaskAt(softMask, (int)px, py, width), blendMode, overprint);
			}
		}
	}

	/// <summary>Adds the horizontal subsamples of <c>[xa, xb)</c> to the per-pixel coverage counters of the current scanline.</summary>
	private static void AccumulateSpan(int[] coverage, double xa, double xb, int n, int width) {
		if (xb <= xa) return;
		// Subsample column u covers the point (u + 0.5) / n, so a column counts when its center
		// lies in [xa, xb). With n = 4, xa = 1.3 and xb = 2.0: ia = 5, ib = 7, and pixel 1 gains 3
		// of its 4 columns.
		int ia = (int)Math.Ceiling(xa * n - 0.5);
		int ib = (int)Math.Ceiling(xb * n - 0.5) - 1;
		int lo = Math.Max(ia, 0);
		ib = Math.Min(ib, width * n - 1);
		// Column u belongs to pixel u / n. The bounds keep every index inside the canvas row, so
		// each subrow adds at most n per pixel.
		for (int u = lo; u <= ib; u++) coverage[u / n]++;
	}

	/// <summary>Intersection of the canvas with the bounding boxes of the clip paths, in pixel space; the whole canvas when no clip is active.</summary>
	private static ClipRect ClipBox(IReadOnlyList<DisplayClipPath> clip, double mediaX0, double mediaY1, double scale, int width, int height) {
		// Control points are included, so a curved clip gives a box at least as large as the
		// curve.
		double left = 0, top = 0, right = width, bottom = height;
		foreach (var path in clip) {
			double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
			void Add(double dx, double dy) {
				double px = (dx - mediaX0) * scale, py = (mediaY1 - dy) * scale;
				minX = Math.Min(minX, px);
				minY = Math.Min(minY, py);
				maxX = Math.Max(maxX, px);
				maxY = Math.Max(maxY, py);
			}
			foreach (var subpath in path.Subpaths) {
				Add(subpath.StartX, subpath.StartY);
				foreach (var segment in subpath.Segments) {
					Add(segment.EndX, segment.EndY);
					if (segment is CurveSegment curve) { Add(curve.C1X, curve.C1Y); Add(curve.C2X, curve.C2Y); }
				}
			}
			// Such a path leaves the box unchanged.
			if (!double.IsFinite(minX)) continue; // A clip path without finite points is ignored.
			left = Math.Max(left, minX);
			top = Math.Max(top, minY);
			right = Math.Min(right, maxX);
			bottom = Math.Min(bottom, maxY);
		}
		return new ClipRect(left, top, right, bottom);
	}

	/// <summary>
	/// Overprint counts only in overprint mode 1.
	/// </summary>
	private static bool FillOverprint(DisplayGraphicsState state) =>
		state.OverprintFill && state.OverprintMode == 1;

	private static bool StrokeOverprint(DisplayGraphicsState state) =>
		state.OverprintStroke && state.OverprintMode == 1;

	private static double MaskAt(float[]? softMask, int px, int py, int width) {
		if (softMask == null) return 1;
		int index = py * width + px;
		// An index outside the map reads as 0, which paints nothing there.
		return (uint)index < (uint)softMask.Length ? softMask[index] : 0;
	}

	/// <summary>Public wrapper for the color space conversion; see <see cref="Resolve"/>.</summary>
	public static (byte R, byte G, byte B)? ResolveRgb(DisplayColor color) => Resolve(color);

	/// <summary>Converts a paint color to RGB: device spaces convert directly, Pattern yields <see langword="null"/> (nothing painted here), a separation tint maps to gray <c>1 − tint</c>, and other spaces are read by their component count.</summary>
	private static (byte R, byte G, byte B)? Resolve(DisplayColor color) {
		var c = color.Components;
		switch (color.Kind) {
			case DisplayColorSpaceKind.DeviceGray:
				// Missing components give black.
				return Gray(c.Count > 0 ? c[0] : 0);
			case DisplayColorSpaceKind.DeviceRgb:
				return c.Count >= 3 ? Rgb(c[0], c[1], c[2]) : Gray(0);
			case DisplayColorSpaceKind.DeviceCmyk:
				return c.Count >= 4 ? Cmyk(c[0], c[1], c[2], c[3]) : Gray(0);
			case DisplayColorSpaceKind.Pattern:
				return null;
			case DisplayColorSpaceKind.SeparationTint when c.Count >= 1:
				// The tint is clamped. Tint 1 gives black and tint 0 gives white.
				double tint = Math.Clamp(c[0], 0, 1);
				return Gray(1 - tint);
			default:
				// Any other space is read by component count. Counts other than 1, 3 or 4 give
				// black.
				return c.Count switch { 1 => Gray(c[0]), 3 => Rgb(c[0], c[1], c[2]), 4 => Cmyk(c[0], c[1], c[2], c[3]), _ => Gray(0) };
		}
	}

	private static (byte, byte, byte) Gray(double g) { byte v = Channel(g); return (v, v, v); }
	private static (byte, byte, byte) Rgb(double r, double g, double b) => (Channel(r), Channel(g), Channel(b));

	private static (byte, byte, byte) Cmyk(double c, double m, double y, double k) {
		c = Clamp01(c); m = Clamp01(m); y = Clamp01(y); k = Clamp01(k);
		// Each channel is (1 − ink)(1 − k). Cyan 1 with k = 0 gives (0, 255, 255).
		return (Channel((1 - c) * (1 - k)), Channel((1 - m) * (1 - k)), Channel((1 - y) * (1 - k)));
	}

	/// <summary>
	/// Clamp01 also maps NaN and infinities to 0.
	/// </summary>
	private static byte Channel(double value) => (byte)Math.Clamp(Math.Round(Clamp01(value) * 255), 0, 255);

	private static double Clamp01(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

	private readonly record struct Edge(double X0, double Y0, double X1, double Y1, int Dir);

	/// <summary>Pixel-space clip bounds; an empty intersection has left ≥ right or top ≥ bottom.</summary>
	private readonly record struct ClipRect(double Left, double Top, double Right, double Bottom);

	private sealed record PixelPath(List<(double X, double Y)> Points, bool Closed);
}
