using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// What a die line IS — a kind, a colourant name, a dash pattern and its unit, a line width,
/// overprint, a preview colour and a layer name — as plain data, with no reference to any
/// PDF type.
///
/// <para>The unit is a <see cref="DieLine"/> PROPERTY, not an argument: the dash pattern is
/// stated in <see cref="Unit"/> and converted by <see cref="DashPatternPoints"/>.</para>
/// </summary>
public sealed class DieLine
{
    /// <summary>
    /// Only the kind is fixed at construction; every other property stays settable after a factory
    /// returns.
    /// </summary>
    private readonly DieLineKind kind;

    public DieLineKind Kind { get { return kind; } }
    public string? ColorantName { get; set; }
    public IReadOnlyList<double>? DashPattern { get; set; }
    public LengthUnit Unit { get; set; } = LengthUnit.Millimeters;
    /// <summary>
    /// This is read as points as it stands, because LineWidthPoints returns it without applying
    /// Unit.
    /// </summary>
    public double LineWidth { get; set; } = 0.25;
    public bool Overprint { get; set; } = true;
    /// <summary>
    /// CMYK components run from 0 to 1, and the default is full magenta with no other ink.
    /// </summary>
    public IReadOnlyList<double> PreviewCmyk { get; set; } = new[] { 0d, 1d, 0d, 0d };
    public string? LayerName { get; set; }

    /// <summary>
    /// The constructor is private, so the three factories below are the only way to create a die
    /// line.
    /// </summary>
    private DieLine(DieLineKind kind, string colorantName, IReadOnlyList<double> dashPattern)
    {
        this.kind = kind;
        ColorantName = colorantName;
        DashPattern = dashPattern;
    }

    /// <summary>
    /// All three kinds share one colorant name and differ only in kind and pattern. In the default
    /// millimetres this pattern is 2 on, 1 off.
    /// </summary>
    public static DieLine Perforation() =>
        new(DieLineKind.Perforation, "Cutter Guide", new double[] { 2, 1 });
    /// <summary>
    /// An empty pattern is a solid stroke.
    /// </summary>
    public static DieLine Cut() =>
        new(DieLineKind.Cut, "Cutter Guide", System.Array.Empty<double>());
    /// <summary>
    /// Dash 4, gap 1, dash 0.5, gap 1, in Unit, repeated along the line.
    /// </summary>
    public static DieLine Crease() =>
        new(DieLineKind.Crease, "Cutter Guide", new double[] { 4, 1, 0.5, 1 });

    /// <summary>The dash pattern converted to PostScript points. An entry that is not finite
    /// or is negative becomes 0; a unit with no conversion is an
    /// <see cref="InvalidOperationException"/> naming the unit.</summary>
    public double[] DashPatternPoints
    {
        get
        {
            // This is checked before the unit lookup, so a solid line never throws for a unit that
            // has no conversion.
            if (DashPattern == null || DashPattern.Count == 0)
            {
                return System.Array.Empty<double>();
            }

            double pointsPer;
            if (!UnitConverter.TryGetPointsPer(Unit, out pointsPer))
            {
                throw new System.InvalidOperationException("DieLine.DashPatternPoints: no \u00FFpoints\u00fe conversion is defined for the unit " + Unit);
            }

            // A fresh array is built on every read, so a caller may change it without touching
            // DashPattern.
            var result = new double[DashPattern.Count];
            for (int i = 0; i < DashPattern.Count; i++)
            {
                double v = DashPattern[i];
                // A bad entry is replaced rather than dropped, so dashes and gaps keep alternating
                // in their places. In millimetres, 2 becomes 2 × 72 / 25.4 ≈ 5.67 points.
                result[i] = double.IsFinite(v) && v >= 0 ? v * pointsPer : 0d;
            }
            return result;
        }
    }

    /// <summary>The stroke width. Throws an <see cref="InvalidOperationException"/> when the
    /// width is not finite or not positive.</summary>
    public double LineWidthPoints
    {
        get
        {
            // NaN and infinities fail the first test, and the second rejects zero and negative
            // widths.
            if (!double.IsFinite(LineWidth) || !(LineWidth > 0))
            {
                throw new System.InvalidOperationException("DieLine.LineWidthPoints: the line width is not an enabled strictly-positive finite width.");
            }

            return LineWidth;
        }
    }
}

/// <summary>
/// One die-line SHAPE for the drawing pass: a line, rectangle, or polyline/polygon in
/// artwork coordinates and a <see cref="DieLine"/>, with no reference to any PDF type.
/// </summary>
public sealed class DieLineShape
{
    private readonly DieLine dieLine;
    private readonly IReadOnlyList<(double X, double Y)> points;
    private readonly bool close;
    private readonly bool isRectangle;

    /// <summary>
    /// Values already in points come back unchanged without passing through the converter.
    /// </summary>
    private static double ToPoints(double value, LengthUnit unit)
    {
        if (unit == LengthUnit.Points)
        {
            return value;
        }

        return UnitConverter.Convert(value, unit, LengthUnit.Points);
    }

    private DieLineShape(DieLine dieLine, IReadOnlyList<(double X, double Y)> points,
                         bool close, bool isRectangle)
    {
        this.dieLine = dieLine;
        this.points = points;
        this.close = close;
        this.isRectangle = isRectangle;
    }

    public DieLine DieLine { get { return dieLine; } }
    public IReadOnlyList<(double X, double Y)> Points { get { return points; } }
    public bool Close { get { return close; } }

    /// <summary>True for a <see cref="Rectangle(DieLine,double,double,double,double)"/> shape,
    /// whose two points are its anchor and its size rather than two corners.</summary>
    public bool IsRectangle { get { return isRectangle; } }

    /// <summary>A single line segment (2 points).</summary>
    public static DieLineShape Line(DieLine dieLine, double x1, double y1, double x2, double y2)
    {
        ArgumentNullException.ThrowIfNull(dieLine);
        return new DieLineShape(dieLine, new[] { (x1, y1), (x2, y2) }, false, false);
    }

    /// <summary>An axis-aligned rectangle: (x, y) is its ANCHOR (the lower-left corner) and
    /// (width, height) its size.</summary>
    public static DieLineShape Rectangle(DieLine dieLine, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(dieLine);
        // The second tuple holds the width and height, not a second corner.
        return new DieLineShape(dieLine, new[] { (x, y), (width, height) }, false, true);
    }

    /// <summary>A polyline through the given points, optionally closed into a polygon.</summary>
    /// <exception cref="ArgumentException">Fewer than 2 points.</exception>
    public static DieLineShape Path(DieLine dieLine, IReadOnlyList<(double X, double Y)> points,
                                    bool close = false)
    {
        ArgumentNullException.ThrowIfNull(dieLine);
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
        {
            throw new ArgumentException("A die-line paths need at least 2 points", nameof(points));
        }

        // The points are copied, so later changes to the caller's list do not move the shape.
        return new DieLineShape(dieLine, points.ToArray(), close, false);
    }

    // Unit-converting overloads: the geometry is converted to points and handed to the
    // point-based factories above.

    /// <summary>As <see cref="Line(DieLine,double,double,double,double)"/>, with the geometry
    /// given in <paramref name="unit"/> units.</summary>
    public static DieLineShape Line(DieLine dieLine, double x1, double y1, double x2, double y2,
                                    LengthUnit unit) =>
        Line(dieLine, ToPoints(x1, unit), ToPoints(y1, unit), ToPoints(x2, unit), ToPoints(y2, unit));

    /// <summary>As <see cref="Rectangle(DieLine,double,double,double,double)"/>, with the
    /// geometry given in <paramref name="unit"/> units.</summary>
    public static DieLineShape Rectangle(DieLine dieLine, double x, double y, double width,
                                         double height, LengthUnit unit) =>
        Rectangle(dieLine, ToPoints(x, unit), ToPoints(y, unit), ToPoints(width, unit), ToPoints(height, unit));

    /// <summary>As <see cref="Path(DieLine,IReadOnlyList{ValueTuple{double, double}},bool)"/>,
    /// with every point given in <paramref name="unit"/> units.</summary>
    public static DieLineShape Path(DieLine dieLine, IReadOnlyList<(double X, double Y)> points,
                                    LengthUnit unit, bool close = false)
    {
        // This is checked here so the exception names points rather than the LINQ source.
        ArgumentNullException.ThrowIfNull(points);
        // The whole list is converted before Path runs, and Path then applies its null and count
        // checks to the converted list.
        IReadOnlyList<(double X, double Y)> converted = points.Select(p => (ToPoints(p.X, unit), ToPoints(p.Y, unit))).ToList();
        return Path(dieLine, converted, close);
    }
}
