using System.Runtime.CompilerServices;
using System.Collections.Frozen;

namespace AlnoTo.Layout.Svg;

/// <summary>The four kinds of paint an SVG element may be filled or stroked with.</summary>
public enum SvgPaintKind
{
	/// <summary>No paint at all (<c>fill="none"</c>).</summary>
	None,

	/// <summary>An opaque sRGB color.</summary>
	Color,

	/// <summary>
	/// <c>currentColor</c> — resolved against the element's inherited
	/// <c>color</c> property.
	/// </summary>
	CurrentColor,

	/// <summary>
	/// <c>url(#id)</c> — a gradient or pattern defined in <c>defs</c>, with an
	/// optional permitted fallback paint after the fragment reference.
	/// </summary>
	Reference,
}

/// <summary>
/// A parsed paint value. A <c>url(#id)</c> reference keeps the referenced id
/// in <see cref="ReferenceId"/> together with its optional fallback paint.
/// </summary>
public sealed record SvgPaint(
	SvgPaintKind Kind,
	double Red = 0,
	double Green = 0,
	double Blue = 0,
	string? ReferenceId = null,
	SvgPaint? Fallback = null)
{
	/// <summary>The paint that draws nothing.</summary>
	public static SvgPaint None { get; } = new(SvgPaintKind.None);

	/// <summary>Opaque black — the SVG initial value for <c>fill</c>.</summary>
	public static SvgPaint Black { get; } = new(SvgPaintKind.Color);

	/// <summary>
	/// A color paint from red, green and blue channels in the range 0 to 1.
	/// </summary>
	public static SvgPaint Rgb(double red, double green, double blue) =>
		new(SvgPaintKind.Color, red, green, blue);
}
