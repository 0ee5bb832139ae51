namespace AlnoTo.Layout;

/// <summary>
/// Converts layout coordinates into PDF content-stream coordinates for a given
/// <see cref="PageSize"/> and optional trim-origin offset.
/// </summary>
/// <remarks>
/// <para>
/// The trim origin is in PDF user space: <c>0,0</c> is the lower-left corner. Coordinates are
/// interpreted in the current unit and Y-axis direction relative to the current origin, and
/// converted results are in points.
/// </para>
/// </remarks>
public sealed class CoordinateSystem
{
    private readonly double trimOriginXPoints;
    private readonly double trimOriginYPoints;
    private readonly double height;
    private double originXPoints;
    private double originYPoints;
    private bool originSet;

    /// <summary>Creates a coordinate system for the given page size with the given trim-origin offset.</summary>
    /// <param name="size">Page box; its height defines the vertical extent used to seed the layout origin.</param>
    /// <param name="trimOriginXPoints">
    /// Trim-origin X offset in points from the lower-left corner of the outer page to the physical
    /// trim-edge origin. <c>0</c> for ordinary single pages.
    /// Non-finite values are treated as <c>0</c>.
    /// </param>
    /// <param name="trimOriginYPoints">
    /// Trim-origin Y offset in points from the lower-left corner of the outer page to the physical
    /// trim-edge origin (typically a bleed margin; <c>0</c> when there is no bleed). Non-finite values are <c>0</c>.
    /// </param>
    public CoordinateSystem(PageSize size, double trimOriginXPoints = 0.0, double trimOriginYPoints = 0.0)
    {
        // Non-finite offsets fall back to 0 so that later conversions stay finite for finite
        // input.
        this.trimOriginXPoints = double.IsFinite(trimOriginXPoints) ? trimOriginXPoints : 0.0;
        this.trimOriginYPoints = double.IsFinite(trimOriginYPoints) ? trimOriginYPoints : 0.0;
        height = size.HeightPoints;
        // The origin starts at the trim origin, which is the Y-up position. UseYAxis(Down) moves
        // it to the top.
        originXPoints = double.IsFinite(trimOriginXPoints) ? trimOriginXPoints : 0.0;
        originYPoints = double.IsFinite(trimOriginYPoints) ? trimOriginYPoints : 0.0;
    }

    /// <summary>Gets the configured trim-origin X offset in points (0 for ordinary pages).</summary>
    public double TrimOriginXPoints => trimOriginXPoints;
    /// <summary>Gets the configured source unit, such as points, millimetres, or inches.</summary>
    public LengthUnit Unit { get; private set; }
    /// <summary>Gets the configured Y-axis direction applied to future layout calls.</summary>
    public YAxisDirection YAxis { get; private set; }

    private double PointsPerCurrentUnit
    {
        get
        {
            if (!UnitConverter.TryGetPointsPer(Unit, out var result))
            {
                // An unknown unit scales by 1.0, so values are read as points instead of failing.
                return 1.0;
            }

            return result;
        }
    }

    /// <summary>Sets the unit interpreted by future <see cref="ToPointX"/> and <see cref="ToPointY"/> calls.</summary>
    public void UseUnit(LengthUnit unit)
    {
        if (!UnitConverter.TryGetPointsPer(unit, out _))
        {
            throw new ArgumentOutOfRangeException(nameof(unit), unit, $"Unit '{unit}' is not supported.");
        }

        Unit = unit;
    }

    /// <summary>Sets the Y-axis direction. Unless an origin was set explicitly, the implicit Y origin follows the new direction.</summary>
    public void UseYAxis(YAxisDirection direction)
    {
        if (direction is not (YAxisDirection.Down or YAxisDirection.Up))
        {
            throw new ArgumentOutOfRangeException(nameof(direction), direction, $"Y-axis direction '{direction}' is not supported.");
        }

        YAxis = direction;
        if (!originSet)
        {
            // With Y down the origin sits at the top edge. A 842 pt page with a 9 pt trim offset
            // gives 851. An explicitly set origin is left where it is.
            originYPoints = direction == YAxisDirection.Down ? trimOriginYPoints + height : trimOriginYPoints;
        }
    }

    /// <summary>Sets the origin from coordinates given in the current unit; non-finite results leave it unchanged.</summary>
    public void SetOrigin(double x, double y)
    {
        // Only the unit is applied, not the current origin or Y direction. The new origin is
        // measured in points from the outer page's lower-left corner, not from the trim origin.
        var xPoints = ToLength(x);
        var yPoints = ToLength(y);
        if (!double.IsFinite(xPoints) || !double.IsFinite(yPoints))
        {
            return;
        }

        originXPoints = xPoints;
        originYPoints = yPoints;
        // From here on UseYAxis no longer reseeds the Y origin until Reset.
        originSet = true;
    }

    /// <summary>Sets the current point-space X origin without changing unit or Y handling.</summary>
    public void SetOriginXPoints(double points)
    {
        // This does not mark the origin as set, so a later UseYAxis still reseeds Y.
        if (double.IsFinite(points))
        {
            originXPoints = points;
        }
    }

    /// <summary>Restores points, Y-up, trim-edge-left/bottom origin, and the implicit Y seed.</summary>
    public void Reset()
    {
        Unit = LengthUnit.Points;
        YAxis = YAxisDirection.Up;
        originXPoints = trimOriginXPoints;
        originYPoints = trimOriginYPoints;
        originSet = false;
    }

    /// <summary>Clears the current origin, forces Points and Y-up interpretation, and restores the state on dispose.</summary>
    public IDisposable RohePunkte()
    {
        // The snapshot is taken before any change, and disposing the scope restores exactly these
        // five values.
        var snapshot = (Unit, YAxis, originXPoints, originYPoints, originSet);
        Unit = LengthUnit.Points;
        YAxis = YAxisDirection.Up;
        // Zero is the outer page corner, not the trim origin. Setting originSet stops UseYAxis
        // from moving Y inside the scope.
        originXPoints = 0;
        originYPoints = 0;
        originSet = true;
        return new QualityControlScope(() =>
        {
            (Unit, YAxis, originXPoints, originYPoints, originSet) = snapshot;
        });
    }

    /// <summary>Converts a length from the current unit convention to points.</summary>
    public double ToLength(double value)
    {
        return value * PointsPerCurrentUnit;
    }

    /// <summary>Converts a point length back to the current unit convention.</summary>
    public double ToUnit(double points)
    {
        return points / PointsPerCurrentUnit;
    }

    /// <summary>Converts an X coordinate from the current unit and origin convention to content-stream X in points.</summary>
    public double ToPointX(double x)
    {
        return originXPoints + ToLength(x);
    }

    /// <summary>Converts Y from the current unit and Y-axis convention to content-stream Y in points.</summary>
    public double ToPointY(double y)
    {
        return YAxis == YAxisDirection.Up
            ? originYPoints + ToLength(y)
            : originYPoints - ToLength(y);
    }

    /// <summary>
    /// Converts a rectangle into the <c>(x, y, width, height)</c> form PDF expects, where y is the
    /// bottom edge. With a downward Y-axis the supplied y is taken as the <b>top</b> edge.
    /// </summary>
    public (double X, double Y, double W, double H) ToRect(double x, double y, double width, double height)
    {
        var px = ToPointX(x);
        var pw = ToLength(width);
        var ph = ToLength(height);
        var top = ToPointY(y);
        // Example with Y down, points and origin Y 842: y 100 and height 50 give a top of 742 and
        // a bottom of 692. Non-finite input leaves the bottom equal to the top.
        var bottom = YAxis == YAxisDirection.Down && double.IsFinite(top) && double.IsFinite(ph)
            ? top - ph
            : top;
        return (px, bottom, pw, ph);
    }

    private sealed class QualityControlScope(Action restore) : IDisposable
    {
        private Action? restore = restore;

        public void Dispose()
        {
            restore?.Invoke();
            // Clearing the action makes a second Dispose a no-op, so the state is never restored
            // twice.
            restore = null;
        }
    }
}
