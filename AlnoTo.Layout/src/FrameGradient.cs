using AlnoTo.Grafik;

using AlnoTo.Text;

using System.Runtime.InteropServices;

namespace AlnoTo.Layout;

/// <summary>
/// Ein Verlauf, der sich auf einen Rahmen bezieht statt auf einen festen Achsabschnitt.
/// Anfang und Ende liegen als Anteile der Box vor; die eigentliche
/// <see cref="Verlauf"/> entsteht, wenn der Rahmen seine Streckengeometrie kennt.
/// </summary>
public sealed class FrameGradient
{
	private readonly bool _radial;
	private readonly double _x0, _y0, _x1, _y1;
	private readonly double _radius;
	private readonly Farbraum _colorSpace;
	private readonly ColorStop[] _stops;
	private readonly bool _extendStart, _extendEnd;
	private readonly IReadOnlyList<double?>? _pointOffsets;
	private readonly ColorStop[]? _rawStops;
	private PathShape _pathShape;
	private bool _pathLinearLight;
	private double _pathRotationDeg;
	private bool _pathRingsRotate;

	private const int PathRingSteps = 24;
	private const int CircleSegments = 40;

	/// <summary>Die Zahl der Stufen, in die die Deckkraft-Maske zerlegt wird.</summary>
	public const int MaskenStufen = 64;

	private FrameGradient(bool radial, double x0, double y0, double x1, double y1, double radius,
		Farbraum colorSpace, ColorStop[] stops, bool extendStart, bool extendEnd,
		IReadOnlyList<double?>? pointOffsets = null, ColorStop[]? rawStops = null)
	{
		_radial = radial;
		_x0 = x0;
		_y0 = y0;
		_x1 = x1;
		_y1 = y1;
		_radius = radius;
		_colorSpace = colorSpace;
		_stops = stops;
		_extendStart = extendStart;
		_extendEnd = extendEnd;
		_pointOffsets = pointOffsets;
		_rawStops = rawStops;
	}

	/// <summary>Ob der Verlauf radial ist.</summary>
	public bool IsRadial => _radial;

	/// <summary>Ob der Verlauf einen geschlossenen Pfad aus der Rahmenform folgt.</summary>
	public bool IsPath => _pathShape != PathShape.None;

	/// <summary>Anfang X als Anteil der Box.</summary>
	public double StartX => _x0;

	/// <summary>Anfang Y als Anteil der Box.</summary>
	public double StartY => _y0;

	/// <summary>Ende X als Anteil der Box.</summary>
	public double EndX => _x1;

	/// <summary>Ende Y als Anteil der Box.</summary>
	public double EndY => _y1;

	/// <summary>Radius als Anteil der kuerzeren Kante; <c>0</c> fuer lineare Verlaeufe.</summary>
	public double Radius => _radius;

	/// <summary>Der Farbraum.</summary>
	public Farbraum ColorSpace => _colorSpace;

	/// <summary>Die Farbanschlaege.</summary>
	public IReadOnlyList<ColorStop> Stops => _stops;

	/// <summary>Ob ausserhalb des Bereichs der ersten Farbe folgt.</summary>
	public bool ExtendStart => _extendStart;

	/// <summary>Ob ausserhalb des Bereichs der letzten Farbe folgt.</summary>
	public bool ExtendEnd => _extendEnd;

	/// <summary>
	/// Ein linearer Verlauf entlang einer Strecke in der Box.
	/// </summary>
	public static FrameGradient Linear(double x0, double y0, double x1, double y1,
		Farbraum colorSpace, IReadOnlyList<ColorStop> stops, bool extendStart = true, bool extendEnd = true,
		IReadOnlyList<double?>? pointOffsets = null)
	{
		// Building the Verlauf checks the arguments and its exceptions reach the caller; only its
		// stops are kept.
		ColorStop[] checked_ = Validate(() => Verlauf.Achse(x0, y0, x1, y1, colorSpace,
			stops, extendStart, extendEnd));
		// Die Roh-Stops nur behalten, wenn Abstaende uebergeben sind.
		ColorStop[]? raw = pointOffsets != null ? stops.ToArray() : null;
		return new FrameGradient(false, x0, y0, x1, y1, 0d, colorSpace, checked_,
			extendStart, extendEnd, pointOffsets, raw);
	}

	/// <summary>
	/// Ein radialer Verlauf um einen Mittelpunkt.
	/// </summary>
	public static FrameGradient Radial(double centerX, double centerY, double radius,
		Farbraum colorSpace, IReadOnlyList<ColorStop> stops, bool extendStart = true, bool extendEnd = true,
		IReadOnlyList<double?>? pointOffsets = null)
	{
		ColorStop[] checked_ = Validate(() => Verlauf.Kreis(centerX, centerY, 0d, centerX, centerY, radius,
			colorSpace, stops, extendStart, extendEnd));
		ColorStop[]? raw = pointOffsets != null ? stops.ToArray() : null;
		return new FrameGradient(true, centerX, centerY, centerX, centerY, radius,
			colorSpace, checked_, extendStart, extendEnd, pointOffsets, raw);
	}

	/// <summary>
	/// Ein Verlauf entlang des Rahmenpfads: Mittelpunkt ist der Anfang, Umfang das Ende.
	/// </summary>
	public static FrameGradient Path(double centerX, double centerY, bool circle,
		IReadOnlyList<ColorStop> stops, bool linearLight = true, double rotationDeg = 0,
		bool ringsRotate = true)
	{
		// The axis Verlauf is built only to have the stops checked, then discarded.
		ColorStop[] checked_ = Validate(() => Verlauf.Achse(0, 0, centerX, centerY,
			Farbraum.Rgb, stops, true, true));
		if (!double.IsFinite(rotationDeg))
		{
			throw new ArgumentException("Die Drehung muss endlich sein.", nameof(rotationDeg));
		}
		// Start and end both hold the centre, and PathMesh and RingUmriss read it from the end
		// fields.
		var gradient = new FrameGradient(false, centerX, centerY, centerX, centerY, 0,
			Farbraum.Rgb, checked_, true, true) { _pathShape = circle ? PathShape.Circle : PathShape.Rectangle };
		gradient._pathLinearLight = linearLight;
		gradient._pathRotationDeg = rotationDeg;
		gradient._pathRingsRotate = ringsRotate;
		return gradient;
	}

	private static ColorStop[] Validate(Func<Verlauf> build)
	{
		Verlauf verlauf = build();
		return verlauf switch
		{
			AchsenVerlauf g => g.Stopps.ToArray(),
			KreisVerlauf r => r.Stopps.ToArray(),
			_ => throw new InvalidOperationException("Nur Achsen- und Kreisverlaeufe tragen Farbstopps."),
		};
	}

	/// <summary>
	/// Baut die eigentliche Zeichnung fuer eine Box, oder <c>null</c> bei ungueltiger Box oder leerem Radius.
	/// </summary>
	public Verlauf? ForBox(double x, double y, double width, double height)
	{
		return ForBox(x, y, width, height, null);
	}

	/// <summary>
	/// Baut die eigentliche Zeichnung fuer eine Box; mit Umriss folgt ein Pfadverlauf der Form.
	/// </summary>
	public Verlauf? ForBox(double x, double y, double width, double height,
		IReadOnlyList<IReadOnlyList<(double X, double Y)>>? outline)
	{
		if (!double.IsFinite(x) || !double.IsFinite(y) || width <= 0 || height <= 0
			|| !double.IsFinite(width) || !double.IsFinite(height))
		{
			return null;
		}
		if (_pathShape != PathShape.None)
		{
			return PathMesh(x, y, width, height, outline);
		}
		if (_radial)
		{
			double cx = x + _x0 * width;
			double cy = y + _y0 * height;
			// The radius is a fraction of the shorter edge: 0.5 in a 200 by 100 box gives 50.
			double rad = _radius * Math.Min(width, height);
			return rad > 0
				? Verlauf.Kreis(cx, cy, 0, cx, cy, rad, _colorSpace, ResolveLengthStops(rad), _extendStart, _extendEnd)
				: null;
		}
		// This is the axis length in box units, which turns offsets into fractions. From (0,0) to
		// (1,1) in a 300 by 400 box it is 500.
		double length = Math.Sqrt((_x1 - _x0) * width * ((_x1 - _x0) * width)
			+ (_y1 - _y0) * height * ((_y1 - _y0) * height));
		ColorStop[] lengthStops = ResolveLengthStops(length);
		return Verlauf.Achse(x + _x0 * width, y + _y0 * height, x + _x1 * width, y + _y1 * height,
			_colorSpace, lengthStops, _extendStart, _extendEnd);
	}

	/// <summary>
	/// Der Pfadverlauf als Gitter aus Ringsegmenten.
	/// </summary>
	private Verlauf PathMesh(double x, double y, double width, double height,
		IReadOnlyList<IReadOnlyList<(double X, double Y)>>? umriss)
	{
		double boxCx = x + width / 2;
		double boxCy = y + height / 2;
		// The box is turned by minus the path rotation around its centre.
		double rad = -_pathRotationDeg * Math.PI / 180;
		double cos = Math.Cos(rad);
		double sin = Math.Sin(rad);
		(double X, double Y) rotate((double X, double Y) p)
			=> (boxCx + (p.X - boxCx) * cos - (p.Y - boxCy) * sin,
				boxCy + (p.X - boxCx) * sin + (p.Y - boxCy) * cos);
		// Der Mittelpunkt dreht mit dem Rahmen.
		var (mx, my) = rotate((x + _x1 * width, y + _y1 * height));
		// Ohne mitdrehende Ringe: Ecke des achsenbuendigen Rahmens, der die gedrehte Box umschliesst.
		(double X, double Y) rectBox((double X, double Y) c)
		{
			// This is the half size of the axis-aligned box around the rotated box: width 100 and
			// height 50 at 90 degrees give halfW 25 and halfH 50. The corner is picked by which
			// side of the centre the unrotated corner lies on.
			double halfW = (Math.Abs(width * cos) + Math.Abs(height * sin)) / 2;
			double halfH = (Math.Abs(width * sin) + Math.Abs(height * cos)) / 2;
			return (c.X < boxCx ? boxCx - halfW : boxCx + halfW, c.Y < boxCy ? boxCy - halfH : boxCy + halfH);
		}
		(double X, double Y) ringCorner((double X, double Y) c)
			=> _pathRingsRotate ? rotate(c) : rectBox(c);
		var corners = new (double X, double Y)[] { (x, y), (x + width, y), (x + width, y + height), (x, y + height) };
		// Im Umriss-Modus ersetzt die groesste Kontur die Rechteckspitzen: Die Ringe
		// enden damit auf der Silhouette.
		(double X, double Y)[] loop;
		// With no usable contour, an outline gradient falls through to the rectangle branch.
		var outlineContour = _pathShape == PathShape.Outline ? LargestContour(umriss) : null;
		if (outlineContour != null)
		{
			loop = outlineContour;
		}
		else if (_pathShape == PathShape.Circle)
		{
			// Kreis um den Mittelpunkt, der alle gedrehten Ecken einschliesst.
			double weite = 0d;
			foreach (var k in corners)
			{
				var r = rotate(k);
				weite = Math.Max(weite, Math.Sqrt((r.X - mx) * (r.X - mx) + (r.Y - my) * (r.Y - my)));
			}
			loop = new (double, double)[CircleSegments];
			for (int i = 0; i < CircleSegments; i++)
			{
				double a = 2 * Math.PI * i / CircleSegments;
				loop[i] = (mx + weite * Math.Cos(a), my + weite * Math.Sin(a));
			}
		}
		else
		{
			loop = corners.Select(ringCorner).ToArray();
		}
		// Ring positions are the 25 even steps plus every stop position clamped to 0..1, so each
		// stop falls on a ring edge. The set drops duplicates and keeps them ascending.
		var t = new SortedSet<double> { 0d, 1d };
		for (int i = 0; i <= PathRingSteps; i++)
		{
			t.Add(i / (double)PathRingSteps);
		}
		foreach (var s in _stops)
		{
			t.Add(Math.Clamp(s.Position, 0, 1));
		}
		double[] ringStops = t.ToArray();
		var cells = new List<(double X, double Y, (byte R, byte G, byte B))>();
		for (int band = 0; band + 1 < ringStops.Length; band++)
		{
			var c0 = RingColor(ringStops[band]);
			var c1 = RingColor(ringStops[band + 1]);
			for (int i = 0; i < loop.Length; i++)
			{
				var p = loop[i];
				// The modulo closes the loop from the last point back to the first.
				var q = loop[(i + 1) % loop.Length];
				// Each ring is the loop scaled toward the centre by its position, so position 0
				// collapses onto the centre and 1 is the loop itself.
				var (p0x, p0y) = Lerp((mx, my), p, ringStops[band]);
				var (q0x, q0y) = Lerp((mx, my), q, ringStops[band]);
				var (p1x, p1y) = Lerp((mx, my), p, ringStops[band + 1]);
				var (q1x, q1y) = Lerp((mx, my), q, ringStops[band + 1]);
				// Two triangles per loop edge and band: inner vertices take c0, outer ones c1.
				cells.Add((p0x, p0y, c0)); cells.Add((q0x, q0y, c0)); cells.Add((q1x, q1y, c1));
				cells.Add((p0x, p0y, c0)); cells.Add((q1x, q1y, c1)); cells.Add((p1x, p1y, c1));
			}
		}
		double minX = cells.Min(c => c.X), maxX = cells.Max(c => c.X);
		double minY = cells.Min(c => c.Y), maxY = cells.Max(c => c.Y);
		// A zero extent would divide by zero below. Widening it by one unit puts every vertex at 0
		// instead.
		maxX = maxX > minX ? maxX : minX + 1;
		maxY = maxY > minY ? maxY : minY + 1;
		// Eight bytes per vertex: a flag byte of 0, X and Y as 16-bit big-endian values, then R, G
		// and B. Each triangle is written as three whole vertices and shares none with the one
		// before.
		var data = new byte[cells.Count * 8];
		int q2 = 0;
		foreach (var (cx, cy, rgb) in cells)
		{
			// Coordinates are scaled to 0..65535 across minX..maxX, and the decode range passed to
			// Gitter maps them back. A point halfway across gives 32767.5, which rounds to 32768.
			int hx = (int)Math.Round((cx - minX) / (maxX - minX) * 65535d);
			int hy = (int)Math.Round((cy - minY) / (maxY - minY) * 65535d);
			data[q2++] = 0;
			data[q2++] = (byte)(hx >> 8);
			data[q2++] = (byte)hx;
			data[q2++] = (byte)(hy >> 8);
			data[q2++] = (byte)hy;
			data[q2++] = rgb.R; data[q2++] = rgb.G; data[q2++] = rgb.B;
		}
		return Verlauf.Gitter(4, Farbraum.Rgb, 16, 8, 8,
			new double[] { minX, maxX, minY, maxY, 0d, 1d, 0d, 1d, 0d, 1d }, null, data);
	}

	private static (double X, double Y) Lerp((double X, double Y) from, (double X, double Y) to, double t)
		=> (from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);

	private (byte R, byte G, byte B) RingColor(double t)
	{
		int i = 0;
		// Stops below t are skipped, and a is the stop before the first one at or above t. Before
		// the first stop a and b coincide, and equal positions give u = 1, so the later stop's
		// colour wins.
		while (i < _stops.Length - 1 && _stops[i].Position < t)
		{
			i++;
		}
		var a = _stops[Math.Max(0, i - 1)];
		var b = _stops[i];
		double span = b.Position - a.Position;
		double u = span > 0 ? Math.Clamp((t - a.Position) / span, 0d, 1d) : 1d;
		byte Channel(int ch)
		{
			double left = a.Components[ch];
			double right = b.Components[ch];
			// In linear light the channels are blended after removing the sRGB curve, then
			// converted back. Channels 0 to 2 need at least three components, which the RGB space
			// set by Path supplies.
			double value = _pathLinearLight
				? LinearToSrgb(SrgbToLinear(left) + (SrgbToLinear(right) - SrgbToLinear(left)) * u)
				: left + (right - left) * u;
			return (byte)Math.Round(Math.Clamp(value, 0, 1) * 255d);
		}
		return (Channel(0), Channel(1), Channel(2));
	}

	private static double SrgbToLinear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

	/// <summary>
	/// Max keeps Pow away from negative input, which would give NaN.
	/// </summary>
	private static double LinearToSrgb(double c) => c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(Math.Max(c, 0), 1 / 2.4) - 0.055;

	/// <summary>
	/// Rechnet absolute Stopp-Abstaende in Anteile der Achslaenge um.
	/// </summary>
	/// <param name="axisLength">Gesamtlaenge der Verlaufsachse.</param>
	/// <returns>Die Stopps mit feststehenden Positionen.</returns>
	public ColorStop[] ResolveLengthStops(double axisLength)
	{
		// Without offsets, or without a positive length, the validated stops stand unchanged.
		if (_pointOffsets == null || _rawStops == null || axisLength <= 0)
		{
			return _stops;
		}
		var resolved = new ColorStop[_rawStops.Length];
		for (int i = 0; i < _rawStops.Length; i++)
		{
			// An offset is an absolute distance along the axis: 25 on an axis of 100 gives 0.25. A
			// null offset, or a list shorter than the stops, keeps the stop's own position.
			double position = _pointOffsets.Count > i && _pointOffsets[i] is { } offset
				? Math.Clamp(offset / axisLength, 0d, 1d)
				: _rawStops[i].Position;
			resolved[i] = new ColorStop(position, _rawStops[i].Components);
		}
		return resolved;
	}

	/// <summary>Ob der Verlauf der Rahmensilhouette folgt.</summary>
	public bool IsOutlinePath => _pathShape == PathShape.Outline;

	/// <summary>Ob der Verlauf das Kreisprofil nutzt.</summary>
	public bool IsCirclePath => _pathShape == PathShape.Circle;

	/// <summary>Ob im linearen Licht gemischt wird.</summary>
	public bool PathLinearLight => _pathLinearLight;

	/// <summary>Drehwinkel in Grad.</summary>
	public double PathRotation => _pathRotationDeg;

	/// <summary>Ob die Ringe mitdrehen.</summary>
	public bool PathRingsRotate => _pathRingsRotate;

	// Zwei Zusaetze: eine Deckkraft-Rampe, die ein Band des Bildes
	// ausblendet, und eine frei gesetzte Lage im Rahmen.
	private IReadOnlyList<OpacityStop>? _opacityStops;
	private GradientPlacement? _placement;

	/// <summary>Die Stufen der Deckkraft-Rampe.</summary>
	public IReadOnlyList<OpacityStop>? OpacityStops => _opacityStops;

	/// <summary>Die gesetzte Lage des Bildes im Rahmen.</summary>
	public GradientPlacement? Placement => _placement;

	/// <summary>
	/// Ob der Verlauf ueber <see cref="Paint"/> gezeichnet werden muss.
	/// </summary>
	public bool NeedsPaint => _pathShape == PathShape.Outline || _placement != null || _opacityStops != null;

	/// <summary>
	/// Ein Pfadverlauf entlang der Rahmensilhouette.
	/// </summary>
	public static FrameGradient Outline(double centerX, double centerY, IReadOnlyList<ColorStop> stops, bool linearLight = true)
	{
		// This is built as a rectangle path, so rotation is 0 and rings rotate; only the shape is
		// switched afterwards.
		var path = Path(centerX, centerY, false, stops, linearLight);
		path._pathShape = PathShape.Outline;
		return path;
	}

	/// <summary>Setzt die Deckkraft-Rampe.</summary>
	public FrameGradient WithOpacityStops(IReadOnlyList<OpacityStop> stops)
	{
		ArgumentNullException.ThrowIfNull(stops);
		if (stops.Count < 2)
		{
			throw new ArgumentException("Eine Deckkraft-Rampe braucht mindestens zwei Punkte.", nameof(stops));
		}
		foreach (var s in stops)
		{
			ArgumentNullException.ThrowIfNull(s, nameof(stops));
			if (!double.IsFinite(s.Position) || !double.IsFinite(s.Opacity))
			{
				throw new ArgumentException("Stelle und Deckkraft muessen endlich sein.", nameof(stops));
			}
		}
		// This is a shallow copy: the original keeps its state and the stop arrays are shared.
		var copy = (FrameGradient)MemberwiseClone();
		// Positions and opacities are clamped to 0..1. OrderBy is stable, so equal positions keep
		// their input order.
		copy._opacityStops = stops
			.Select(s => new OpacityStop(Math.Clamp(s.Position, 0, 1), Math.Clamp(s.Opacity, 0, 1)))
			.OrderBy(s => s.Position).ToArray();
		return copy;
	}

	/// <summary>Setzt die Lage des Verlaufs im Rahmen.</summary>
	public FrameGradient WithPlacement(GradientPlacement placement)
	{
		ArgumentNullException.ThrowIfNull(placement);
		if (!double.IsFinite(placement.CenterX) || !double.IsFinite(placement.CenterY)
			|| !double.IsFinite(placement.RotationDegrees) || placement.Width <= 0 || placement.Height <= 0
			|| !double.IsFinite(placement.Width) || !double.IsFinite(placement.Height))
		{
			throw new ArgumentException("Die Lage braucht endliche Werte und eine positive Groesse.", nameof(placement));
		}
		var copy = (FrameGradient)MemberwiseClone();
		copy._placement = placement;
		return copy;
	}

	/// <summary>
	/// Zeichnet den Verlauf im Bildraum des Rahmens.
	/// </summary>
	/// <remarks>
	/// Die Lage hat ihren Mittelpunkt als Rahmenanteil (0,5 ist zentriert), die Groesse als
	/// Rahmenanteil, dazu Winkel und Spiegelung. Die Deckkraft-Rampe liegt als weiche Maske
	/// unter dem Verlauf.
	/// </remarks>
	public void Paint(IZeichenflaeche canvas, double x, double y, double width, double height,
		IReadOnlyList<IReadOnlyList<(double X, double Y)>>? outline)
	{
		if (!double.IsFinite(x) || !double.IsFinite(y) || width <= 0 || height <= 0
			|| !double.IsFinite(width) || !double.IsFinite(height))
		{
			return;
		}
		var placement = _placement ?? new GradientPlacement(0.5, 0.5, 1, 1, 0, false);
		double w = width * placement.Width;
		double h = height * placement.Height;
		double rad = placement.RotationDegrees * Math.PI / 180;
		double cos = Math.Cos(rad);
		double sin = Math.Sin(rad);
		double m = placement.Mirrored ? -1 : 1;
		// These are the matrix columns. Mirroring flips only the x axis; the y axis is the plain
		// rotated unit vector.
		double xx = cos * m, xy = sin * m, yx = -sin, yy = cos;
		double cx = x + placement.CenterX * width;
		double cy = y + placement.CenterY * height;
		// The origin is chosen so the w by h rectangle is centred on (cx, cy). With the default
		// placement, tx = x + width/2 - width/2 = x.
		double tx = cx - xx * w / 2 - yx * h / 2;
		double ty = cy - xy * w / 2 - yy * h / 2;
		if (!new double[] { xx, xy, yx, yy, tx, ty, w, h }.All(double.IsFinite) || w <= 0 || h <= 0)
		{
			return;
		}
		// Umriss in den Verlaufsraum drehen (volle Matrix, auch gespiegelt); Bildkoordinaten.
		List<IReadOnlyList<(double X, double Y)>>? local = null;
		if (outline != null)
		{
			local = new List<IReadOnlyList<(double X, double Y)>>();
			foreach (var c in outline)
			{
				local.Add(new List<(double X, double Y)>(c.Select(p =>
				{
					double dx = p.X - tx, dy = p.Y - ty;
					// This inverts the matrix. The two axes are orthogonal, so each coordinate is
					// the projection onto its axis divided by that axis's squared length, which
					// also undoes the mirroring.
					return ((xx * dx + xy * dy) / (xx * xx + xy * xy), (yx * dx + yy * dy) / (yx * yx + yy * yy));
				})));
			}
		}
		// The shading is built at the origin with the placed size, and the matrix moves it into
		// place.
		var shading = ForBox(0, 0, w, h, local);
		if (shading == null)
		{
			return;
		}
		// Save and Restore sit around a finally so the matrix and mask do not outlast the call,
		// even when drawing throws.
		canvas.Save();
		try
		{
			canvas.ConcatMatrix(xx, xy, yx, yy, tx, ty);
			bool needsMask = _opacityStops != null;
			if (needsMask)
			{
				// Die Maske um einen Rand erweitern, damit sie den Verlauf auch
				// ueber seinen Rahmen hinaus deckt.
				double rand = Math.Max(w, h);
				// The mask's drawing adds rand to every point, so shifting by -rand first lines it
				// up with the gradient space. Shifting back before the fill keeps the shading at
				// its own origin.
				canvas.Translate(-rand, -rand);
				canvas.SetSoftMask(BuildOpacityMask(w, h, rand, local));
				canvas.Translate(rand, rand);
			}
			canvas.FillWithShading(shading);
			if (needsMask)
			{
				canvas.ClearSoftMask();
			}
		}
		finally
		{
			canvas.Restore();
		}
	}

	/// <summary>Die Deckkraft an der Stelle t (0 bis 1): lineare Rampe ueber den Stufen.</summary>
	public double DeckkraftBei(double t)
	{
		var stufen = _opacityStops;
		if (stufen == null || stufen.Count == 0)
		{
			return 1;
		}
		t = Math.Clamp(t, 0, 1);
		// Below the first stop its opacity holds, and past the last stop the last one's holds.
		if (t <= stufen[0].Position)
		{
			return stufen[0].Opacity;
		}
		for (int i = 1; i < stufen.Count; i++)
		{
			if (t <= stufen[i].Position)
			{
				// Equal positions give span 0 and u = 1, so the later stop applies. For example,
				// stops (0.2, 1) and (0.6, 0) give 0.5 at t = 0.4.
				double span = stufen[i].Position - stufen[i - 1].Position;
				double u = span > 0 ? (t - stufen[i - 1].Position) / span : 1;
				return stufen[i - 1].Opacity + (stufen[i].Opacity - stufen[i - 1].Opacity) * u;
			}
		}
		return stufen[^1].Opacity;
	}

	private SoftMask BuildOpacityMask(double lw, double lh, double rand, IReadOnlyList<IReadOnlyList<(double X, double Y)>>? umriss)
	{
		// Achsenverlauf: Baender quer zur Verlaufsachse. Sonst: verkleinerte Ringe der
		// Verlaufsform um ihren Mittelpunkt, jeder mit der Deckkraft seiner Stufe.
		return SoftMask.Luminosity(lw + 2 * rand, lh + 2 * rand, zelle =>
		{
			double deck(double t) => DeckkraftBei(t);
			void Ring(IReadOnlyList<(double X, double Y)> punkte, double deckkraft)
			{
				// A ring with fewer than three points encloses nothing, so it is skipped.
				if (punkte.Count < 3)
				{
					return;
				}
				zelle.SetFillGray(Math.Clamp(deckkraft, 0, 1)).MoveTo(punkte[0].X + rand, punkte[0].Y + rand);
				for (int i = 1; i < punkte.Count; i++)
				{
					zelle.LineTo(punkte[i].X + rand, punkte[i].Y + rand);
				}
				zelle.ClosePath().Fill();
			}
			// Band half-width and run-out are far larger than the enlarged mask, so the bands
			// cover it across and beyond both ends of the axis.
			double weite = 4 * (lw + lh + rand);
			if (!_radial && _pathShape == PathShape.None)
			{
				// Axial: Baender senkrecht zur Verlaufsachse, vor und hinter der Achse verlaengert.
				double sx = _x0 * lw, sy = _y0 * lh;
				double dx = (_x1 - _x0) * lw, dy = (_y1 - _y0) * lh;
				double l = Math.Sqrt(dx * dx + dy * dy);
				// A zero-length axis has no direction, so the whole mask takes the end opacity.
				if (l <= 1e-9)
				{
					Ring(new[] { (-rand, -rand), (lw + rand, -rand), (lw + rand, lh + rand), (-rand, lh + rand) }, deck(1));
					return;
				}
				double nx = -dy / l * weite, ny = dx / l * weite;
				double vorlauf = weite / l;
				IReadOnlyList<(double X, double Y)> Band(double t0, double t1) => new[]
				{
					(sx + dx * t0 + nx, sy + dy * t0 + ny),
					(sx + dx * t0 - nx, sy + dy * t0 - ny),
					(sx + dx * t1 - nx, sy + dy * t1 - ny),
					(sx + dx * t1 + nx, sy + dy * t1 + ny),
				};
				Ring(Band(-vorlauf, 0), deck(0));
				for (int i = 0; i < MaskenStufen; i++)
				{
					double t0 = i / (double)MaskenStufen, t1 = (i + 1) / (double)MaskenStufen;
					// Each band runs half a step past its end (32/64/64 = 1/128), so neighbouring
					// bands overlap and no seam is left. The next band paints over the overlap.
					Ring(Band(t0, t1 + MaskenStufen / 2d / MaskenStufen / MaskenStufen), deck((t0 + t1) / 2));
				}
				Ring(Band(1, 1 + vorlauf), deck(1));
				return;
			}
			// Grund mit der Enddeckkraft; darauf von aussen nach innen die verkleinerten Ringe.
			Ring(new[] { (-rand, -rand), (lw + rand, -rand), (lw + rand, lh + rand), (-rand, lh + rand) }, deck(1));
			var (mitte, kurven) = RingUmriss(lw, lh, umriss);
			// Rings are painted from outside in, each smaller one over the last. Ring i reaches
			// (i+1)/64 of the shape and takes the opacity at its middle, (i+0.5)/64.
			for (int i = MaskenStufen - 1; i >= 0; i--)
			{
				double t = (i + 1) / (double)MaskenStufen;
				var ring = new List<(double X, double Y)>(kurven.Select(p => (mitte.X + (p.X - mitte.X) * t, mitte.Y + (p.Y - mitte.Y) * t)));
				Ring(ring, deck((i + 0.5) / MaskenStufen));
			}
		});
	}

	private ((double X, double Y) Mitte, (double X, double Y)[] Kurven)
		RingUmriss(double lw, double lh, IReadOnlyList<IReadOnlyList<(double X, double Y)>>? umriss)
	{
		(double X, double Y)[] Circle(double mx, double my, double rx, double ry) => Enumerable.Range(0, MaskenStufen)
			.Select(i => (mx + rx * Math.Cos(2 * Math.PI * i / MaskenStufen), my + ry * Math.Sin(2 * Math.PI * i / MaskenStufen))).ToArray();
		if (_radial)
		{
			var mitte = (_x0 * lw, _y0 * lh);
			double r = _radius * Math.Min(lw, lh);
			return (mitte, Circle(mitte.Item1, mitte.Item2, r, r));
		}
		// Pfadverlauf: die Rahmenform um ihren Mittelpunkt.
		var zentrum = (_x1 * lw, _y1 * lh);
		if (_pathShape == PathShape.Outline)
		{
			var silhouette = LargestContour(umriss);
			if (silhouette != null)
			{
				return (zentrum, silhouette);
			}
		}
		var kurven = new (double X, double Y)[] { (0, 0), (lw, 0), (lw, lh), (0, lh) };
		if (_pathShape != PathShape.Circle)
		{
			return (zentrum, kurven);
		}
		// The circle radius is the distance from the centre to the farthest corner, as in
		// PathMesh, but here without rotation.
		double weite = kurven.Max(p => Math.Sqrt((p.X - zentrum.Item1) * (p.X - zentrum.Item1)
			+ (p.Y - zentrum.Item2) * (p.Y - zentrum.Item2)));
		return (zentrum, Circle(zentrum.Item1, zentrum.Item2, weite, weite));
	}

	private static (double X, double Y)[]? LargestContour(IReadOnlyList<IReadOnlyList<(double X, double Y)>>? konturen)
	{
		(double X, double Y)[]? best = null;
		double bestArea = 0;
		foreach (var kontur in konturen ?? Array.Empty<IReadOnlyList<(double X, double Y)>>())
		{
			// Contours with fewer than three points or with non-finite points are ignored. Null or
			// empty input yields null.
			if (kontur.Count < 3 || !kontur.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)))
			{
				continue;
			}
			// This is the shoelace sum, twice the signed area. Taking its absolute value makes the
			// winding direction irrelevant.
			double flaeche = 0;
			for (int i = 0; i < kontur.Count; i++)
			{
				var p = kontur[i];
				var n = kontur[(i + 1) % kontur.Count];
				flaeche += p.X * n.Y - n.X * p.Y;
			}
			// The comparison is strict: on equal area the first contour stays, and a contour of
			// zero area is never chosen.
			if (Math.Abs(flaeche) > bestArea)
			{
				bestArea = Math.Abs(flaeche);
				best = kontur.ToArray();
			}
		}
		return best;
	}

	private enum PathShape
	{
		None = 0,
		Rectangle = 1,
		Circle = 2,
		Outline = 3,
	}
}
