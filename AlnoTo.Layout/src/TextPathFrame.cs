/*
 * Places a string along a polyline, drawing each character at the arc-length distance reached by
 * adding up the widths of the characters before it, turned to the direction of the segment it
 * lands on. OnCircle builds such a polyline from a circular arc. Draw offsets the points to canvas
 * coordinates, drops non-finite ones, and wraps the work in the object transform. DrawCore walks
 * the text, and SampleAt turns each distance into a point and a tangent.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Fonts;

namespace AlnoTo.Layout;

public sealed class TextPathFrame : LayoutObject
	{
	private readonly List<(double x, double y)> _path;
	private readonly string _text;

	public TextPathFrame(string text, IReadOnlyList<(double x, double y)> path)
	{
		ArgumentNullException.ThrowIfNull(text);
		ArgumentNullException.ThrowIfNull(path);

		_text = text;
		// Copies the points into a new list, so later changes to the caller's list don't move this
		// frame's path.
		_path = [.. path];
	}

	public string Text
	{
		get
		{
			return _text;
		}
	}
	
	
	public IReadOnlyList<(double x, double y)> Path
	{
		get
		{
			return _path;
		}
	}

	public StandardFont? Font { get; set; }
	public double FontSize { get; set; } = 12;

	public IReadOnlyList<double>? Color { get; set; } = [0];

	public static TextPathFrame OnCircle(
		string text,
		double centerX,
		double centerY,
		double radius,
		double startAngleDeg = 90,
		double sweepDeg = -360)
		{
		List<(double X, double Y)> points = [];
		// One segment per 4 degrees of sweep, with at least 8. The default -360° sweep gives 90
		// steps and 91 points, the first and last at the same place. A 10° sweep gives
		// ceil(2.5)=3, which is raised to 8.
		int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweepDeg) / 4.0));

		double startAngle = startAngleDeg * Math.PI / 180.0;
		double sweep = sweepDeg * Math.PI / 180.0;

		// Uses <= so the point at the end angle itself is included.
		for (int i = 0; i <= steps; i++)
			{
			double angle = startAngle + (sweep * i / steps);

			points.Add((
				X: centerX + (radius * Math.Cos(angle)),
				Y: centerY + (radius * Math.Sin(angle))
				));
			}

		return new TextPathFrame(text, points);
		}

	public override LayoutObject Clone()
		{
		// The constructor copies _path again, so the clone gets its own point list, while Color is
		// the same list reference.
		TextPathFrame clone = new TextPathFrame(Text, _path)
			{
			Font = Font,
			FontSize = FontSize,
			Color = Color
			};

		CopyBaseTo(clone);
		return clone;
		}

	public override LayoutResult Layout(Size available)
		{
		// Both sizes are the FrameSize already set, whatever space is available; nothing is
		// measured from the text or the path.
		return new LayoutResult(FrameSize, FrameSize);
		}


	public override void Draw(IZeichenflaeche canvas, double originX, double originY)
		{
		ArgumentNullException.ThrowIfNull(canvas);

		double baseX = originX + X;
		double baseY = originY + Y;

		if (!double.IsFinite(baseX) || !double.IsFinite(baseY) || !double.IsFinite(FontSize) || FontSize <= 0)
			return;

		List<(double x, double y)> pts = [];

		foreach ((double x, double y) in _path)
			{
			double px = baseX + x;
			double py = baseY + y;

			// Only points whose stored coordinates are finite are kept; their neighbours are then
			// joined by a straight segment.
			if (double.IsFinite(x) && double.IsFinite(y))
				pts.Add((px, py));

			}

		// A segment is needed for both length and tangent, and SampleAt's fallback reads pts[Count
		// - 2].
		if (pts.Count < 2)
			return;

		double rot = double.IsFinite(Rotation) ? Rotation : 0.0;
		double opacity = double.IsFinite(Opacity) ? Opacity : 1.0;

		// The same flag decides both Save and Restore, so they stay paired, and the canvas state
		// is touched only when some transform or opacity applies.
		bool useTransform = rot != 0 || opacity != 1.0 || FlipH || FlipV;

		if (useTransform)
		{
			canvas.Save();
			// Rotation and flips pivot on the frame's centre in canvas coordinates.
			ApplyObjectTransform(canvas, rot, baseX + FrameSize.Width / 2.0, baseY + FrameSize.Height / 2.0);

			if (opacity != 1)
				canvas.SetOpacity(opacity);
		}

		DrawCore(canvas, pts);

		if (useTransform)
			canvas.Restore();
		}


	private void DrawCore(IZeichenflaeche f, List<(double x, double y)> pts)
		{
		// Gesamte Pfadlänge:
		double total = 0;

		for (int p = 1; p < pts.Count; p++)
			total += Dist(pts[p - 1], pts[p]);

		// A total of zero means every point coincides, so there is no direction to place
		// characters along.
		if (total <= 0)
			return;

		// Buchstaben von Anfang bis Ende laufen lassen:
		double traveled = 0;

		foreach (char ch in Text)
			{
			// Glyph widths are per 1000 units of font size: a width of 500 at size 12 advances 6.
			double w = (Standard14Fonts.GlyphWidth(Font!, ch) / 1000.0) * FontSize;

			// The check runs before drawing, so a character starting exactly at the end is still
			// drawn and the remaining text is cut off.
			if (traveled > total)
				break; // schon am Ende angekommen?

			(double x, double y, double tangent) = SampleAt(pts, traveled);

			// Each glyph gets its own Save and Restore so translations and rotations don't pile up
			// from one character to the next.
			f.Save();
			f.Translate(x, y);
			double angle = tangent * 180 / Math.PI;

			if (Math.Abs(angle) > 0.01)
				f.Rotate(angle);

			f.DrawText(ch.ToString(), 0, 0, Font!, FontSize, Color);
			f.Restore();

			traveled += w;
			}
		}

	// Liest Position und Tangente des Pfads über eine gegebene Distanz ab:
	private static (double x, double y, double tangent) SampleAt(List<(double x, double y)> pts, double distance)
	{
		double remaining = distance;

		for (int p = 1; p < pts.Count; p++)
			{
			(double x, double y) a = pts[p - 1];
			(double x, double y) b = pts[p];
			double segLen = Dist(a, b);

			// Skips zero-length segments from duplicate points, which would divide by zero and
			// have no direction.
			if (segLen <= 0)
				continue;

			// On the last segment t is clamped to 1, so distances past the end stay at the final
			// point.
			if (remaining <= segLen || p == pts.Count - 1)
				{
				double t = Math.Clamp(remaining / segLen, 0, 1);
				double x = a.x + ((b.x - a.x) * t);
				double y = a.y + ((b.y - a.y) * t);
				double tan = Math.Atan2(b.y - a.y, b.x - a.x);

				return (x, y, tan);
				}

			remaining -= segLen;
			}

		// Past end – freeze at final point
		(double x, double y) last = pts[pts.Count - 1];
		(double x, double y) prev = pts[pts.Count - 2];
		
		// Reached only when the last segment has zero length and was skipped; Atan2 of two
		// coinciding points gives 0.
		return (last.x, last.y, Math.Atan2(last.y - prev.y, last.x - prev.x));
	}
	
	private static double Dist((double x, double y) a, (double x, double y) b)
	{
		return Math.Sqrt(((b.x - a.x) * (b.x - a.x)) + ((b.y - a.y) * (b.y - a.y)));
	}
	}
