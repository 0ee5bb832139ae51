using AlnoTo.Grafik;
using AlnoTo.Imaging;

namespace AlnoTo.Layout;

/// <summary>
/// Arten des gezeichneten Formframes.
/// </summary>
public enum ShapeKind
{
	/// <summary>
	/// Gefuelltes/umrandetes Rechteck (volle Frame-Groesse).
	/// </summary>
	Rectangle,

	/// <summary>
	/// Ellipse in der Frame-Box.
	/// </summary>
	Ellipse,

	/// <summary>
	/// Eine geneigte Linie oben links bis unten rechts.
	/// </summary>
	Line,

	/// <summary>
	/// Polygon aus lokalen Stuetzpunkten.
	/// </summary>
	Polygon,

	/// <summary>
	/// Mehrere geschlossene Teilpolygone als gemeinsamer zusammengesetzter Pfad.
	/// </summary>
	CompoundPath,

	/// <summary>
	/// Frei zusammengesetzter Pfad aus Linien- und Kurvensegmenten.
	/// </summary>
	Path,
}

/// <summary>
/// Zeichnet eine Form in die Frame-Box: Fuellung, Linie, Linienstil,
/// Kappung/Verbindung, Overprint und Linienenden.
/// </summary>
public sealed class ShapeFrame : LayoutObject
{
	/// <summary>
	/// Erstellt einen Formframe der angegebenen Art.
	/// </summary>
	public ShapeFrame(ShapeKind kind) => Kind = kind;

	/// <summary>
	/// Die Art der Form.
	/// </summary>
	public ShapeKind Kind { get; }

	/// <summary>
	/// RGB-Fuellfarbe 0..1, oder <c>null</c> ohne Fuellung.
	/// </summary>
	public IReadOnlyList<double>? FillColor { get; set; }

	/// <summary>
	/// RGB-Linienfarbe 0..1, oder <c>null</c> ohne Linie.
	/// </summary>
	public IReadOnlyList<double>? StrokeColor { get; set; }

	/// <summary>
	/// Linienbreite.
	/// </summary>
	public double LineWidth { get; set; } = 1.0;

	/// <summary>
	/// Lokale Stuetzpunkte eines Polygon-Formframes.
	/// </summary>
	public IReadOnlyList<(double X, double Y)>? Points { get; set; }

	/// <summary>
	/// Ob ein Polygon geschlossen wird; offen wird nur die Linie gezeichnet.
	/// </summary>
	public bool Closed { get; set; } = true;

	/// <summary>
	/// Die Konturen eines CompoundPath-Formframes. Jedes Element ist ein
	/// geschlossener Unterpfad im lokalen Koordinatensystem.
	/// </summary>
	public IReadOnlyList<IReadOnlyList<(double X, double Y)>>? Contours { get; set; }

	/// <summary>
	/// Der Geometriepfad eines Path-Formframes in lokalen Koordinaten.
	/// </summary>
	public IReadOnlyList<ShapePathSegment>? PathSegments { get; set; }

	/// <summary>
	/// Rendert Path mit der Regel gerader Zahl statt nonzero.
	/// </summary>
	public bool EvenOdd { get; set; }

	/// <summary>
	/// Linienstil der Kontur.
	/// </summary>
	public TableLineDash Dash { get; set; }

	/// <summary>
	/// Kappung offener Kanten; <see cref="LineCap.Butt"/> ist der Standardfall.
	/// </summary>
	public LineCap LineCap { get; set; }

	/// <summary>
	/// Eckenverbindung sichtbarer Kanten; <see cref="LineJoin.Miter"/> ist der
	/// Standardfall.
	/// </summary>
	public LineJoin LineJoin { get; set; }

	/// <summary>
	/// Farbraum der Fuellung, oder <c>null</c> fuer RGB.
	/// </summary>
	public Farbraum? FillColorSpace { get; set; }

	/// <summary>
	/// Tonwerte der Fuellung im <see cref="FillColorSpace"/>.
	/// </summary>
	public IReadOnlyList<double>? FillTints { get; set; }

	/// <summary>
	/// Verlaufsfuellung, oder <c>null</c>.
	/// </summary>
	public FrameGradient? FillGradient { get; set; }

	/// <summary>
	/// Farbraum der Linie, oder <c>null</c> fuer RGB.
	/// </summary>
	public Farbraum? StrokeColorSpace { get; set; }

	/// <summary>
	/// Tonwerte der Linie im <see cref="StrokeColorSpace"/>.
	/// </summary>
	public IReadOnlyList<double>? StrokeTints { get; set; }

	/// <summary>
	/// Ueberdrucken der Fuellung.
	/// </summary>
	public bool FillOverprint { get; set; }

	/// <summary>
	/// Ueberdrucken der Linie.
	/// </summary>
	public bool StrokeOverprint { get; set; }

	/// <summary>
	/// Deckkraft der Fuellung 0..1.
	/// </summary>
	public double FillOpacity { get; set; } = 1.0;

	/// <summary>
	/// Deckkraft der Linie und aller Linienbaender 0..1.
	/// </summary>
	public double StrokeOpacity { get; set; } = 1.0;

	/// <summary>
	/// Strichlaengen der eigenen Kontur; wird mit <see cref="LineWidth"/> skaliert.
	/// </summary>
	public IReadOnlyList<double>? DashLengths { get; set; }

	/// <summary>
	/// Weitere versetzte Konturen in der Linienfarbe, je mit Versatz und Breite.
	/// Strichlaengen wie <see cref="DashLengths"/>, skaliert mit der Bandbreite.
	/// </summary>
	public IReadOnlyList<(double Offset, double Width)>? StrokeBands
	{ get; set; }

	/// <summary>
	/// Wiederholungsmuster oder <c>null</c>.
	/// </summary>
	public TilingPattern? FillPattern { get; set; }

	/// <summary>
	/// MeshShading-Fuellung dieser Form, oder <c>null</c>.
	/// </summary>
	public MeshShadingFill? FillMeshShading { get; set; }

	/// <summary>
	/// Bildinhalt, der auf den Formpfad abgeschnitten wird.
	/// </summary>
	public ShapeImageFill? FillImage { get; set; }

	/// <summary>
	/// Schraffurmuster, das auf den Formpfad abgeschnitten wird.
	/// </summary>
	public ShapeHatch? FillHatch { get; set; }

	/// <summary>
	/// Schnittbereich, auf den die ganze Form geclippt wird.
	/// </summary>
	public ClipShape? ClipPathShape { get; set; }

	/// <summary>
	/// Zeichnet den Schatten im Formumriss statt im Rechteck.
	/// </summary>
	public bool DropShadowFollowsOutline { get; set; }

	/// <summary>
	/// Linienende am Ursprung offener Polygon/Form-Pfade. <c>null</c> bedeutet "none".
	/// </summary>
	public LineEnd? StartLineEnd { get; set; }

	/// <summary>
	/// Linienende am Ende offener Polygon/Form-Pfade. <c>null</c> bedeutet "none".
	/// </summary>
	public LineEnd? EndLineEnd { get; set; }

	/// <summary>
	/// Line ends apply only to open geometry, and only when at least one end is visible.
	/// </summary>
	private bool HasLineEnds
	 => (StartLineEnd is { IsVisible: true }
	 || EndLineEnd is { IsVisible: true }) && (Kind is ShapeKind.Line
	 || (Kind == ShapeKind.Polygon && !Closed) || IsOpenPath);

	/// <summary>
	/// Open means a single subpath: it starts with MoveTo, has at least two segments and no Close.
	/// </summary>
	private bool IsOpenPath => Kind == ShapeKind.Path
	 && PathSegments is { Count: >= 2 } segments
	 && segments[0].Operation == ShapePathOperation.MoveTo
	 && segments.Count(s => s.Operation == ShapePathOperation.MoveTo) == 1
	 && segments.All(s => s.Operation != ShapePathOperation.Close);

	/// <summary>
	/// Die eigene Strichlaengen-Sequenz des Frames.
	/// </summary>
	public IReadOnlyList<double> DashPattern() => new TableLineStyle(
		LineWidth, null, Dash).DashPattern();

	/// <inheritdoc />
	public override LayoutObject Clone()
	{
		// List properties are assigned by reference, so the clone and the original share the same
		// point, contour and segment lists.
		var frame = new ShapeFrame(Kind)
		{
			FillColor = FillColor,
			StrokeColor = StrokeColor,
			LineWidth = LineWidth,
			Dash = Dash,
			LineCap = LineCap,
			LineJoin = LineJoin,
			FillColorSpace = FillColorSpace,
			FillTints = FillTints,
			FillGradient = FillGradient,
			StrokeColorSpace = StrokeColorSpace,
			StrokeTints = StrokeTints,
			FillOverprint = FillOverprint,
			StrokeOverprint = StrokeOverprint,
			Points = Points,
			Closed = Closed,
			Contours = Contours,
			PathSegments = PathSegments,
			EvenOdd = EvenOdd,
			FillOpacity = FillOpacity,
			StrokeOpacity = StrokeOpacity,
			DashLengths = DashLengths,
			StrokeBands = StrokeBands,
			FillPattern = FillPattern,
			FillMeshShading = FillMeshShading,
			FillImage = FillImage,
			FillHatch = FillHatch,
			ClipPathShape = ClipPathShape,
			DropShadowFollowsOutline = DropShadowFollowsOutline,
			StartLineEnd = StartLineEnd,
			EndLineEnd = EndLineEnd,
		};
		CopyBaseTo(frame);
		return frame;
	}

	/// <summary>
	/// Die Form belegt genau ihre Frame-Groesse.
	/// </summary>
	public override LayoutResult Layout(Size available)
	{
		// The available size is ignored; the frame always occupies its own size.
		return new(FrameSize, FrameSize, null);
	}

	/// <summary>
	/// A one-value list used whenever no stroke colour is set.
	/// </summary>
	private static readonly IReadOnlyList<double> DefaultStrokeColor = new double[] { 0 };
	private IReadOnlyList<double> StrokeColorOrDefault => StrokeColor ?? DefaultStrokeColor;

	/// <inheritdoc />
	public override void Draw(IZeichenflaeche canvas, double originX, double originY)
	{
		ArgumentNullException.ThrowIfNull(canvas, nameof(canvas));

		var absoluteX = originX + X;
		var absoluteY = originY + Y;
		// A non-finite position, size or line width draws nothing at all.
		if (!double.IsFinite(absoluteX) || !double.IsFinite(absoluteY)
		 || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height)
		 || !double.IsFinite(LineWidth)) return;
		// Non-finite rotation or opacity fall back to the identity, so the shape is still drawn.
		var rotation = double.IsFinite(Rotation) ? Rotation : 0;
		var opacity = double.IsFinite(Opacity) ? Opacity : 1;
		// The clip is applied only to a box with positive width and height.
		var clip = ClipPathShape is not null && FrameSize.Width > 0 && FrameSize.Height > 0;
		// Save/Restore is paired only when some state changes, so a plain shape leaves the canvas
		// stack untouched.
		var transformed = rotation != 0 || opacity != 1 || BlendMode is not null
		 || DropShadow is not null || clip || FlipH || FlipV;
		if (transformed)
		{
			canvas.Save();
			var centerX = absoluteX + FrameSize.Width / 2;
			var centerY = absoluteY + FrameSize.Height / 2;
			// Rotation and flips pivot on the frame centre.
			ApplyObjectTransform(canvas, rotation, centerX, centerY);
			if (opacity != 1) canvas.SetOpacity(opacity);
			if (BlendMode is not null) canvas.SetBlendMode(BlendMode);
			if (clip) ClipShapeRenderer.Apply(
				canvas, ClipPathShape!, absoluteX, absoluteY, FrameSize.Width, FrameSize.Height);
		}
		// Drawn inside the saved state, so the shadow gets the same rotation, flip, opacity and
		// clip as the content. A line has no area, so it always falls back to the rectangular
		// shadow.
		if (DropShadowFollowsOutline && DropShadow is { } outlineShadow
		 && Kind != ShapeKind.Line)
			SilhouetteShadow.Draw(canvas, AbsoluteOutlineContours(absoluteX, absoluteY),
				Kind == ShapeKind.CompoundPath || EvenOdd,
				outlineShadow.OffsetX, outlineShadow.OffsetY, outlineShadow.Color,
				outlineShadow.Opacity, outlineShadow.Blur);
		else DrawDropShadow(canvas, absoluteX, absoluteY,
			FrameSize.Width, FrameSize.Height);
		// Painted back to front: shadow, glow, content, then front effects.
		DrawGlowBehind(canvas, absoluteX, absoluteY, FrameSize.Width, FrameSize.Height);
		DrawFeathered(canvas, absoluteX, absoluteY, FrameSize.Width, FrameSize.Height,
			(ox, oy) => DrawContent(canvas, ox, oy));
		DrawFrontEffects(canvas, absoluteX, absoluteY, FrameSize.Width, FrameSize.Height);
		if (transformed) canvas.Restore();
	}

	/// <summary>
	/// Inhalt der Form; Koordinaten sind absolut.
	/// </summary>
	private void DrawContent(IZeichenflaeche f, double originX, double originY)
	{
		if (UsesSegmentedPaint) { DrawSegmentedContent(f, originX, originY); return; }
		// Styles are applied inside Save/Restore so dash, cap, join and overprint do not carry
		// over to later objects.
		var segmented = HasOutlineStyles;
		if (segmented) f.Save();
		ApplyOutlineStyles(f);
		DrawShape(f, originX, originY, fill: true, stroke: true);
		if (segmented) f.Restore();
	}

	private bool HasOutlineStyles
		=> Dash != TableLineDash.None || DashLengths is { Count: > 0 }
		|| LineCap != LineCap.Butt || LineJoin != LineJoin.Miter
		|| FillOverprint || StrokeOverprint;

	/// <summary>
	/// A gradient that needs its own paint pass takes the segmented path only with a positive box.
	/// Otherwise it is set as a plain fill shading.
	/// </summary>
	private bool UsesSegmentedPaint
		=> FillOpacity < 1 || StrokeOpacity < 1 || StrokeBands is { Count: > 0 }
		|| FillImage is not null || FillHatch is not null
		|| (FillGradient is { NeedsPaint: true } && HasGradientBox);

	/// <summary>
	/// Zeichnet Fuellung und Linie getrennt, jede mit ihrer eigenen Deckkraft.
	/// </summary>
	private void DrawSegmentedContent(IZeichenflaeche f, double originX, double originY)
	{
		// Opacities are clamped to 0..1, and NaN or infinity counts as fully opaque.
		var fillOpacity = double.IsFinite(FillOpacity) ? Math.Clamp(FillOpacity, 0, 1) : 1;
		var strokeOpacity = double.IsFinite(StrokeOpacity) ? Math.Clamp(StrokeOpacity, 0, 1) : 1;
		// A line is never filled, and a fill at opacity 0 is skipped entirely.
		if (fillOpacity > 0 && Kind != ShapeKind.Line)
		{
			f.Save();
			if (fillOpacity < 1) f.SetOpacity(fillOpacity);
			if (FillImage is { } image) DrawImageFill(f, originX, originY, image);
			else if (FillHatch is { } hatch) DrawHatchFill(f, originX, originY, hatch, fillOpacity);
			else if (FillGradient is { NeedsPaint: true } gradient && HasGradientBox)
				DrawGradientFill(f, originX, originY, gradient);
			else
			{
				// Outline styles are applied for the fill as well, because fill overprint is set
				// there.
				ApplyOutlineStyles(f); DrawShape(f, originX, originY, true, false);
			}
			f.Restore();
		}
		// The stroke is drawn after the fill, so it sits on top of it.
		if (strokeOpacity > 0)
		{
			f.Save();
			if (strokeOpacity < 1) f.SetOpacity(strokeOpacity);
			ApplyOutlineStyles(f);
			if (StrokeBands is { Count: > 0 } bands) DrawStrokeBands(f, originX, originY, bands);
			else DrawShape(f, originX, originY, false, true);
			f.Restore();
		}
	}

	/// <summary>
	/// Clippt auf die Formkonturen und zeichnet das Bild in die Frame-Box.
	/// </summary>
	private void DrawImageFill(
		IZeichenflaeche f,
		double originX,
		double originY,
		ShapeImageFill image)
	{
		var contours = OutlineContours();
		// Nothing is drawn for an empty outline or a box without area.
		if (contours.Count == 0 || FrameSize.Width <= 0 || FrameSize.Height <= 0) return;
		f.Save();
		AppendContours(f, originX, originY, contours);
		// Compound paths clip even-odd, so their holes stay free of the image.
		if (Kind == ShapeKind.CompoundPath || EvenOdd) f.ClipPathEvenOdd();
		else f.ClipPath();
		image.Draw(f, originX, originY, FrameSize.Width, FrameSize.Height);
		f.Restore();
	}

	private void DrawHatchFill(
		IZeichenflaeche f,
		double originX,
		double originY,
		ShapeHatch hatch,
		double opacity)
	{
		var contours = OutlineContours();
		if (contours.Count == 0 || FrameSize.Width <= 0 || FrameSize.Height <= 0) return;
		f.Save();
		AppendContours(f, originX, originY, contours);
		if (Kind == ShapeKind.CompoundPath || EvenOdd) f.ClipPathEvenOdd();
		else f.ClipPath();
		hatch.Draw(f, originX, originY, FrameSize.Width, FrameSize.Height, opacity);
		f.Restore();
	}

	/// <summary>Clippt auf die reine Formgeometrie und spannt das Muster ueber die Frame-Box.</summary>
	private void DrawGradientFill(
		IZeichenflaeche f,
		double originX,
		double originY,
		FrameGradient gradient)
	{
		var contours = AbsoluteOutlineContours(originX, originY);
		if (contours.Count == 0) return;
		f.Save();
		// The contours are already absolute, so the origin is zero, and every contour is closed
		// for the clip.
		AppendContours(f, 0, 0, [.. contours.Select(contour => (contour, true))]);
		if (Kind == ShapeKind.CompoundPath || EvenOdd) f.ClipPathEvenOdd();
		else f.ClipPath();
		gradient.Paint(f, originX, originY, FrameSize.Width, FrameSize.Height, contours);
		f.Restore();
	}

	/// <summary>
	/// Contours with fewer than two points are dropped.
	/// </summary>
	private List<IReadOnlyList<(double X, double Y)>> AbsoluteOutlineContours(
		double originX, double originY) =>
		[.. OutlineContours().Where(contour => contour.Contour.Count >= 2)
			.Select(contour => (IReadOnlyList<(double X, double Y)>)contour.Contour
				.Select(point => (point.X + originX, point.Y + originY)).ToList())];

	private void DrawStrokeBands(
		IZeichenflaeche f,
		double originX,
		double originY,
		IReadOnlyList<(double Offset, double Width)> bands)
	{
		// Same rule as in DrawShape: bands use the default stroke colour only when the shape has
		// no fill at all; with a fill and no stroke colour, no band is drawn.
		var hasFill = FillColor is not null || FillColorSpace is not null
		 || HasGradientBox
		 || FillPattern is not null || FillMeshShading is not null
		 || FillImage is not null || FillHatch is not null;
		if (StrokeColor is null && StrokeColorSpace is null && hasFill) return;
		SetStrokeColor(f);
		var contours = OutlineContours();
		foreach (var band in bands)
		{
			if (!double.IsFinite(band.Offset) || !double.IsFinite(band.Width)
			 || band.Width <= 0) continue;
			f.SetLineWidth(band.Width);
			// Band dashes scale with the band width, e.g. lengths [3, 1] with width 2 give [6, 2].
			// Without DashLengths, the dash set by ApplyOutlineStyles stays in effect.
			var lengths = DashLengths;
			if (lengths is { Count: > 0 })
				f.SetDashPattern([.. lengths.Select(value => value * band.Width)], 0);
			var comparable = contours.Select(contour =>
				(PathOffset.Offset(contour.Contour, contour.Closed, band.Offset), contour.Closed))
				.ToList();
			// With close false, only contours flagged as closed get ClosePath, so an open polygon
			// or open path keeps an open band.
			AppendContours(f, originX, originY, comparable, close: false);
			f.StrokePath();
		}
	}

	private static void AppendContours(
		IZeichenflaeche f,
		double originX,
		double originY,
		IReadOnlyList<(IReadOnlyList<(double X, double Y)> Contour, bool Closed)> contours,
		bool close = true)
	{
		foreach (var contour in contours)
		{
			if (contour.Contour.Count < 2) continue;
			f.MoveTo(originX + contour.Contour[0].X, originY + contour.Contour[0].Y);
			for (var i = 1; i < contour.Contour.Count; i++)
				f.LineTo(originX + contour.Contour[i].X, originY + contour.Contour[i].Y);
			if (close || contour.Closed) f.ClosePath();
		}
	}

	/// <summary>
	/// Alle Umrisszyklen im lokalen Koordinatensystem. Der zweite Wert beschreibt,
	/// ob der Zyklus geschlossen ist.
	/// </summary>
	public IReadOnlyList<(IReadOnlyList<(double X, double Y)> Contour, bool Closed)> OutlineContours()
	{
		var width = FrameSize.Width;
		var height = FrameSize.Height;
		var contours = new List<(IReadOnlyList<(double X, double Y)>, bool)>();
		switch (Kind)
		{
			case ShapeKind.Rectangle:
				contours.Add(((IReadOnlyList<(double, double)>)new[] {
					(0, 0), (width, 0), (width, height), (0, height) }, true));
				break;
			case ShapeKind.Ellipse:
				// The ellipse becomes a 64-point polygon starting at the right middle. For a 100 x
				// 50 frame, point 0 is (100, 25) and point 16 is (50, 50).
				const int segments = 64;
				var ellipse = new (double, double)[segments];
				for (var i = 0; i < segments; i++)
				{
					var angle = 2 * Math.PI * i / segments;
					ellipse[i] = (width / 2 + width / 2 * Math.Cos(angle),
						height / 2 + height / 2 * Math.Sin(angle));
				}
				contours.Add(((IReadOnlyList<(double, double)>)ellipse, true));
				break;
			case ShapeKind.Line:
				// From top left to bottom right of the frame; the contour stays open.
				contours.Add(((IReadOnlyList<(double, double)>)new[] {
					(0, 0), (width, height), }, false));
				break;
			case ShapeKind.Polygon:
				if (Points is { Count: >= 2 }) contours.Add((Points, Closed));
				break;
			case ShapeKind.CompoundPath:
				if (Contours is { Count: > 0 } compound)
					foreach (var contour in compound)
						if (contour.Count >= 2) contours.Add((contour, true));
				break;
			case ShapeKind.Path:
				if (PathSegments is { Count: > 0 } path)
					contours.AddRange(ShapePathGeometry.Flatten(path));
				break;
		}
		return contours;
	}

	/// <summary>
	/// Setzt Strichmuster, Kappung, Eckenverbindung und Overprint.
	/// </summary>
	private void ApplyOutlineStyles(IZeichenflaeche f)
	{
		var laengen = DashLengths;
		// Lengths scale with the line width, e.g. [4, 2] at width 0.5 give [2, 1]. With a width of
		// zero or less, the named Dash style is used instead.
		if (laengen is { Count: > 0 } && LineWidth > 0)
			f.SetDashPattern([.. laengen.Select(value => value * LineWidth)], 0);
		else if (Dash != TableLineDash.None)
			f.SetDashPattern(DashPattern(), 0);
		// Only values that differ from the defaults are set, so default styles leave the canvas
		// state untouched.
		if (LineCap != LineCap.Butt) f.SetLineCap(LineCap);
		if (LineJoin != LineJoin.Miter) f.SetLineJoin(LineJoin);
		if (FillOverprint || StrokeOverprint) f.SetOverprint(FillOverprint, StrokeOverprint, 1);
	}

	/// <summary>
	/// Setzt die Linienfarbe in ihrem Farbraum; nur ohne diesen wird die
	/// RGB-Farbe verwendet.
	/// </summary>
	private void SetStrokeColor(IZeichenflaeche f)
	{
		// Without tints, a single tint of 1 is used.
		if (StrokeColorSpace is { } space)
			f.SetStrokeColor(space, (StrokeTints ?? [1]).ToArray());
		else f.SetStrokeColor(StrokeColorOrDefault);
	}

	private bool HasGradientBox
		=> FillGradient is not null && FrameSize.Width > 0
		&& FrameSize.Height > 0;

	private void SetCurrentFillColor(IZeichenflaeche f, double originX, double originY)
	{
		// A gradient takes precedence over pattern, mesh, colour space and RGB colour.
		var gradient = FillGradient?.ForBox(originX, originY,
			FrameSize.Width, FrameSize.Height);
		if (gradient is not null) f.SetFillShading(gradient);
		else if (FillPattern is { } pattern) f.SetFillPattern(pattern);
		else if (FillMeshShading is { } mesh) f.SetFillShading(mesh.BuildShading());
		else if (FillColorSpace is not null)
			f.SetFillColor(FillColorSpace, (FillTints ?? [1]).ToArray());
		else f.SetFillColor(FillColor);
	}

	private void DrawOpenPath(
		IZeichenflaeche f,
		IReadOnlyList<(double X, double Y)> punkte)
	{
		// The stroke follows the shortened points, while the line ends sit on the original end
		// points and point towards the neighbouring point. At least two points are required.
		var drawn = LineEndRenderer.Shorten(punkte, StartLineEnd, EndLineEnd);
		f.MoveTo(drawn[0].X, drawn[0].Y);
		for (var i = 1; i < drawn.Count; i++) f.LineTo(drawn[i].X, drawn[i].Y);
		f.StrokePath();
		f.Save();
		// Line ends are drawn undashed. Save/Restore brings the stroke dash back afterwards.
		f.SetDashPattern(Array.Empty<double>(), 0);
		var color = StrokeColorOrDefault;
		if (EndLineEnd is { } end) LineEndRenderer.Draw(f,
			punkte[^1], punkte[^2], end, color, LineWidth);
		if (StartLineEnd is { } start) LineEndRenderer.Draw(
			f, punkte[0], punkte[1], start, color, LineWidth);
		f.Restore();
	}

	private void DrawShape(
		IZeichenflaeche f,
		double originX,
		double originY,
		bool fill,
		bool stroke)
	{
		if (Kind == ShapeKind.Line)
		{
			if (!stroke) return;
			SetStrokeColor(f);
			f.SetLineWidth(LineWidth);
			// Without line ends, the direct line call is used instead of a path.
			if (HasLineEnds)
				DrawOpenPath(f, new (double, double)[]
				{ (originX, originY), (originX + FrameSize.Width,
					originY + FrameSize.Height) });
			else f.DrawLine(originX, originY, originX + FrameSize.Width,
				originY + FrameSize.Height);
			return;
		}
		// True for any fill source, not only gradients. Image and hatch fills are left out because
		// they are drawn through a clip in the segmented pass.
		var hasGradient = FillColor is not null || FillColorSpace is not null
		 || HasGradientBox || FillPattern is not null
		 || FillMeshShading is not null;
		// With neither a stroke colour nor any fill source, the shape still gets a stroke in the
		// default colour, so it cannot end up invisible. Image and hatch fills count as a fill
		// here even though they are drawn elsewhere.
		var strokes = StrokeColor is not null || StrokeColorSpace is not null
		 || (!hasGradient && FillImage is null && FillHatch is null);
		// Masked only after the default-stroke decision above, so a fill-only or stroke-only pass
		// decides on the same colours as a combined pass.
		hasGradient &= fill;
		strokes &= stroke;
		if (!hasGradient && !strokes) return;
		// An open polygon is never filled, so without a stroke there is nothing to draw.
		if (Kind == ShapeKind.Polygon && !Closed && !strokes) return;
		if (hasGradient) SetCurrentFillColor(f, originX, originY);
		if (strokes) SetStrokeColor(f);
		f.SetLineWidth(LineWidth);
		switch (Kind)
		{
			case ShapeKind.Rectangle:
				f.DrawRectangle(originX, originY, FrameSize.Width, FrameSize.Height,
					hasGradient, strokes);
				break;
			case ShapeKind.Ellipse:
				f.DrawEllipse(originX, originY, FrameSize.Width, FrameSize.Height,
					hasGradient, strokes);
				break;
			case ShapeKind.Polygon:
				// An open polygon with line ends is stroked only, through DrawOpenPath.
				if (Points is { Count: >= 2 } && !Closed && HasLineEnds)
				{ DrawOpenPath(f, [.. Points.Select(p => (originX + p.X,
					originY + p.Y))]); break; }
				if (Points is not { Count: >= 2 }) break;
				f.MoveTo(originX + Points[0].X, originY + Points[0].Y);
				for (var i = 1; i < Points.Count; i++)
					f.LineTo(originX + Points[i].X, originY + Points[i].Y);
				if (Closed)
				{
					f.ClosePath();
					if (hasGradient && strokes) f.FillThenStrokePath();
					else if (hasGradient) f.FillPath();
					else f.StrokePath();
				}
				else f.StrokePath();
				break;
			case ShapeKind.CompoundPath:
				if (Contours is not { Count: > 0 }) break;
				foreach (var contour in Contours)
				{
					if (contour.Count < 2) continue;
					f.MoveTo(originX + contour[0].X, originY + contour[0].Y);
					for (var i = 1; i < contour.Count; i++)
						f.LineTo(originX + contour[i].X, originY + contour[i].Y);
					f.ClosePath();
				}
				// Compound paths always fill even-odd, so nested contours form holes.
				if (hasGradient && strokes) f.FillThenStrokePathEvenOdd();
				else if (hasGradient) f.FillPathEvenOdd();
				else f.StrokePath();
				break;
			case ShapeKind.Path:
				if (PathSegments is { Count: > 0 } segments)
					DrawPathSegments(f, originX, originY, segments, hasGradient, strokes);
				break;
		}
	}

	/// <summary>
	/// Zeichnet die Pfadsegmente mit ihren Kurven unveraendert auf die Zeichenflaeche.
	/// </summary>
	private void DrawPathSegments(
		IZeichenflaeche f,
		double originX,
		double originY,
		IReadOnlyList<ShapePathSegment> segments,
		bool fill,
		bool stroke)
	{
		var drawing = false;
		foreach (var segment in segments)
		{
			// Non-finite segments are skipped. LineTo, CurveTo and Close before the first MoveTo
			// are ignored.
			if (!segment.IsFinite) continue;
			switch (segment.Operation)
			{
				case ShapePathOperation.MoveTo:
					f.MoveTo(originX + segment.X, originY + segment.Y);
					drawing = true;
					break;
				case ShapePathOperation.LineTo:
					if (drawing) f.LineTo(originX + segment.X, originY + segment.Y);
					break;
				case ShapePathOperation.CurveTo:
					if (drawing)
						f.CurveTo(originX + segment.C1X, originY + segment.C1Y,
							originX + segment.C2X, originY + segment.C2Y,
							originX + segment.X, originY + segment.Y);
					break;
				case ShapePathOperation.Close:
					if (drawing) f.ClosePath();
					break;
			}
		}
		// Without any MoveTo, no paint operation is issued.
		if (!drawing) return;
		if (fill && stroke)
		{
			if (EvenOdd) f.FillThenStrokePathEvenOdd(); else f.FillThenStrokePath();
		}
		else if (fill) { if (EvenOdd) f.FillPathEvenOdd(); else f.FillPath(); }
		else f.StrokePath();
		if (stroke && HasLineEnds)
		{
			// Only finite segments are used, matching what was drawn. The start direction comes
			// from the first control point of a curve or the end point of a line. The end
			// direction comes from the last second control point or the previous end point.
			var points = segments.Where(s => s.IsFinite).ToList();
			if (points.Count >= 2)
			{
				var last = points[^1];
				var preceding = last.Operation == ShapePathOperation.CurveTo
					? (last.C2X, last.C2Y) : (points[^2].X, points[^2].Y);
				var first = points[1];
				var following = first.Operation == ShapePathOperation.CurveTo
					? (first.C1X, first.C1Y) : (first.X, first.Y);
				f.Save();
				f.SetDashPattern(Array.Empty<double>(), 0);
				var color = StrokeColorOrDefault;
				if (EndLineEnd is { } end) LineEndRenderer.Draw(f, (originX + last.X,
					originY + last.Y), (originX + preceding.Item1, originY + preceding.Item2),
					end, color, LineWidth);
				if (StartLineEnd is { } start) LineEndRenderer.Draw(
					f, (originX + points[0].X, originY + points[0].Y),
					(originX + following.Item1, originY + following.Item2), start, color,
					LineWidth);
				f.Restore();
			}
		}
	}
}
