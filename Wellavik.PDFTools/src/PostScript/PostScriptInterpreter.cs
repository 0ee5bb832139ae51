using Fonts = AlnoTo.Fonts;

namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// A line leaves the control-point fields at zero and only X and Y carry meaning; readers must
/// check IsCurve before using X1, Y1, X2 or Y2.
/// </summary>
internal readonly record struct PostScriptSegment(bool IsCurve, double X1, double Y1, double X2, double Y2, double X, double Y)
{
	public static PostScriptSegment Line(double x, double y) => new(false, 0, 0, 0, 0, x, y);

	/// <summary>
	/// The two control points come first and the end point last, so X and Y are always the
	/// segment's end whether it is a line or a curve.
	/// </summary>
	public static PostScriptSegment Curve(double x1, double y1, double x2, double y2, double x, double y) =>
		new(true, x1, y1, x2, y2, x, y);
}

internal sealed class PostScriptSubpath(double startX, double startY)
{
	public double StartX { get; } = startX;
	public double StartY { get; } = startY;
	public List<PostScriptSegment> Segments { get; } = [];
	/// <summary>
	/// Closed is settable so the owner can mark the subpath closed after its segments are built.
	/// </summary>
	public bool Closed { get; set; }
}

/// <summary>
/// EvenOdd selects the even-odd rule; when false, the nonzero winding rule applies.
/// </summary>
internal sealed record PostScriptClip(IReadOnlyList<PostScriptSubpath> Subpaths, bool EvenOdd);

internal sealed class PostScriptPaintedPath(
	IReadOnlyList<PostScriptSubpath> subpaths,
	PostScriptPaint paint,
	IReadOnlyList<double> color,
	double lineWidth,
	IReadOnlyList<PostScriptClip>? clips = null,
	IReadOnlyList<double>? dash = null,
	double dashPhase = 0)
{
	public IReadOnlyList<PostScriptSubpath> Subpaths { get; } = subpaths;
	public PostScriptPaint Paint { get; } = paint;
	public IReadOnlyList<double> Color { get; } = color;
	public double LineWidth { get; } = lineWidth;
	/// <summary>
	/// A missing clip list becomes an empty list, so consumers never need a null check here.
	/// </summary>
	public IReadOnlyList<PostScriptClip> Clips { get; } = clips ?? [];
	/// <summary>
	/// A missing dash array becomes an empty list, so Dash is never null.
	/// </summary>
	public IReadOnlyList<double> Dash { get; } = dash ?? [];
	public double DashPhase { get; } = dashPhase;
}

internal readonly record struct PostScriptTextRun(
	string Text,
	Fonts.StandardFont Font,
	double Size,
	double X,
	double Y,
	double RotationDegrees,
	IReadOnlyList<double> Color,
	IReadOnlyList<PostScriptClip> Clips)
{
	public bool IsText => true;
}

/// <summary>
///     Ein Bild, auf seine Darstellungsdaten reduziert: Pixelmaße, RGB- oder Graustufen-Samples sowie
///     die Device-Matrix zum Zeitpunkt des Aufrufs. <paramref name="rgb" /> gibt den Kanalaufbau der
///     Samples an.
/// </summary>
internal sealed class PostScriptImage(
	int width,
	int height,
	bool rgb,
	byte[] samples,
	PostScriptMatrix deviceMatrix,
	IReadOnlyList<PostScriptClip> clips,
	byte[]? alpha = null)
{
	/// <summary>
	///     Optionale Alpha-Maske je Pixel; ohne Angabe deckt das Bild vollflächig.
	/// </summary>
	public byte[]? Alpha { get; } = alpha;

	public int Width { get; } = width;
	public int Height { get; } = height;
	public bool Rgb { get; } = rgb;
	public byte[] Samples { get; } = samples;
	public PostScriptMatrix DeviceMatrix { get; } = deviceMatrix;
	public IReadOnlyList<PostScriptClip> Clips { get; } = clips;
}

/// <summary>
///     Ein Stopp eines Verlaufs, mit <c>[0,1]</c>-Parameter und Farbkomponenten; die Kanalzahl folgt
///     aus dem Farbraum des zugehörigen Verlaufs.
/// </summary>
internal readonly record struct PostScriptShadingStop(double Offset, double[] Color);

/// <summary>
///     Ein stetiger axialer oder radialer Verlauf, mit Koordinaten in Geräteeinheiten: axial
///     <c>[x0, y0, x1, y1]</c>, radial <c>[x0, y0, r0, x1, y1, r1]</c>.
/// </summary>
internal sealed class PostScriptShading(
	bool radial,
	double[] coords,
	int components,
	IReadOnlyList<PostScriptShadingStop> stops,
	bool extendStart,
	bool extendEnd,
	IReadOnlyList<PostScriptClip> clips)
{
	public bool Radial { get; } = radial;
	public double[] Coords { get; } = coords;

	/// <summary>
	///     Farbkomponenten je Stopp (3 = RGB, 4 = CMYK, 1 = Graustufen).
	/// </summary>
	public int Components { get; } = components;

	public IReadOnlyList<PostScriptShadingStop> Stops { get; } = stops;
	public bool ExtendStart { get; } = extendStart;
	public bool ExtendEnd { get; } = extendEnd;
	public IReadOnlyList<PostScriptClip> Clips { get; } = clips;
}

/// <summary>
///     Ein Dreiecksgitter-Verlauf (<c>ShadingType</c> 4 mit freien Dreieckspunkten, 5 als Gitter mit
///     <see cref="VerticesPerRow" />), mit undekodiertem Datenstrom und der Device-Matrix.
/// </summary>
internal sealed class PostScriptMeshShading(
	int shadingType,
	int components,
	int bitsPerCoordinate,
	int bitsPerComponent,
	int bitsPerFlag,
	double[] decode,
	int? verticesPerRow,
	byte[] data,
	PostScriptMatrix deviceMatrix,
	IReadOnlyList<PostScriptClip> clips)
{
	public int ShadingType { get; } = shadingType;
	public int Components { get; } = components;
	public int BitsPerCoordinate { get; } = bitsPerCoordinate;
	public int BitsPerComponent { get; } = bitsPerComponent;
	public int BitsPerFlag { get; } = bitsPerFlag;
	public double[] Decode { get; } = decode;
	/// <summary>
	/// Per the summary above, this is null for free triangles (type 4) and set for lattice meshes
	/// (type 5).
	/// </summary>
	public int? VerticesPerRow { get; } = verticesPerRow;
	public byte[] Data { get; } = data;
	public PostScriptMatrix DeviceMatrix { get; } = deviceMatrix;
	public IReadOnlyList<PostScriptClip> Clips { get; } = clips;
}

/// <summary>
/// Each factory below fills exactly one payload and leaves the rest null, so consumers can branch
/// on whichever field is set.
/// </summary>
internal readonly record struct PostScriptElement(
	PostScriptPaintedPath? Path,
	PostScriptTextRun? Text,
	PostScriptImage? Image = null,
	PostScriptShading? Shading = null,
	PostScriptMeshShading? Mesh = null)
{
	public static PostScriptElement OfPath(PostScriptPaintedPath path) => new(path, null);

	public static PostScriptElement OfText(PostScriptTextRun text) => new(null, text);

	public static PostScriptElement OfImage(PostScriptImage image) => new(null, null, image);

	public static PostScriptElement OfShading(PostScriptShading shading) => new(null, null, null, shading);

	public static PostScriptElement OfMesh(PostScriptMeshShading mesh) => new(null, null, null, null, mesh);
}
