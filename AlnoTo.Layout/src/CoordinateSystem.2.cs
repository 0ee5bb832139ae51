namespace AlnoTo.Layout;

/// <summary>
/// Koordinatensystem mit einstellbarer Einheit, Y-Richtung und Ursprung.
/// Der Ursprung wird in Punkten gehalten.
/// </summary>
public sealed class CoordinateSystem
{
    private readonly double _trimOriginX, _trimOriginY, _pageHeightPoints;
    private double _originX, _originY;
    private bool _originIsExplicit;

    /// <param name="trimOriginXPoints">x des aktuellen Schnitts links (Punkte)</param>
    /// <param name="trimOriginYPoints">y des aktuellen Schnitts unten (Punkte)</param>
    public CoordinateSystem(PageSize size, double trimOriginXPoints = 0, double trimOriginYPoints = 0)
    {
        // A non-finite trim origin falls back to 0, so Reset and UseYAxis always work from finite
        // values.
        _trimOriginX = double.IsFinite(trimOriginXPoints) ? trimOriginXPoints : 0;
        _trimOriginY = double.IsFinite(trimOriginYPoints) ? trimOriginYPoints : 0;
        _pageHeightPoints = size.HeightPoints;
        _originX = double.IsFinite(trimOriginXPoints) ? trimOriginXPoints : 0;
        _originY = double.IsFinite(trimOriginYPoints) ? trimOriginYPoints : 0;
    }

    public double TrimOriginXPoints => _trimOriginX;
    public LengthUnit Unit { get; private set; } = LengthUnit.Points;
    public YAxisDirection YAxis { get; private set; } = YAxisDirection.Up;

    /// <summary>
    /// Falls back to 1 when the unit has no factor; UseUnit never sets such a unit.
    /// </summary>
    private double UnitFactor =>
        UnitConverter.TryGetPointsPer(Unit, out var points) ? points : 1;

    public void UseUnit(LengthUnit unit)
    {
        if (!UnitConverter.TryGetPointsPer(unit, out _))
            throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unbekannte Einheit.");

        Unit = unit;
    }

    public void UseYAxis(YAxisDirection direction)
    {
        if (direction is not (YAxisDirection.Up or YAxisDirection.Down))
            throw new ArgumentOutOfRangeException(nameof(direction), direction, "Unbekannte Y-Richtung.");

        YAxis = direction;
        // Ein Wechsel legt nur einen noch nicht explizit gesetzten Ursprung auf die zum Modus
        // passende Seitenkante (Up: Unterkante, Down: Oberkante).
        if (!_originIsExplicit)
            _originY = direction == YAxisDirection.Down ? _trimOriginY + _pageHeightPoints : _trimOriginY;
    }

    public void SetOrigin(double x, double y)
    {
        var xPoints = ToLength(x);
        var yPoints = ToLength(y);
        // If either value is not finite after conversion, the origin stays as it was and still
        // counts as not explicit.
        if (!double.IsFinite(xPoints) || !double.IsFinite(yPoints)) return;

        _originX = xPoints;
        _originY = yPoints;
        _originIsExplicit = true;
    }

    /// <summary>Setzt den x-Ursprung direkt in Punkten.</summary>
    public void SetOriginXPoints(double points)
    {
        // This does not mark the origin as explicit, so a later UseYAxis can still move the y
        // origin.
        if (double.IsFinite(points))
            _originX = points;
    }

    public void Reset()
    {
        Unit = LengthUnit.Points;
        YAxis = YAxisDirection.Up;
        // Y returns to the bottom trim edge because YAxis is reset to Up at the same time.
        _originX = _trimOriginX;
        _originY = _trimOriginY;
        _originIsExplicit = false;
    }

    /// <summary>
    /// <c>using var x = system.RohePunkte();</c> — schaltet fuer die Lebenszeit auf reine Punkte
    /// (Y nach oben, Ursprung 0/0) und stellt beim Dispose exakt <b>die vorigen
    /// Einstellungen</b> wieder her.
    /// </summary>
    public IDisposable RohePunkte()
    {
        // The snapshot is taken before anything changes, so Dispose restores the caller's unit,
        // direction and origin exactly.
        var vorher = (Unit, YAxis, _originX, _originY, _originIsExplicit);
        Unit = LengthUnit.Points;
        YAxis = YAxisDirection.Up;
        _originX = 0; _originY = 0;
        // Marking the origin explicit stops UseYAxis inside the scope from moving it off 0/0.
        _originIsExplicit = true;
        return new Rueckgabe(() =>
        {
            (Unit, YAxis, _originX, _originY, _originIsExplicit) = vorher;
        });
    }

    private sealed class Rueckgabe(Action zurueck) : IDisposable
    {
        private Action? _zurueck = zurueck;

        public void Dispose()
        {
            _zurueck?.Invoke();
            // Clearing the action makes a second Dispose do nothing, so the old state cannot be
            // restored twice.
            _zurueck = null;
        }
    }

    public double ToLength(double value) => value * UnitFactor;
    public double ToUnit(double points) => points / UnitFactor;

    /// <summary>
    /// Horizontale Koordinate in Punkten, relativ zum Ursprung.
    /// </summary>
    public double ToPointX(double x) => _originX + ToLength(x);
    /// <summary>
    /// In Down mode y grows downward from the origin. Example: page height 842 with an implicit
    /// origin gives origin 842, so y = 100 maps to 742.
    /// </summary>
    public double ToPointY(double y) => YAxis == YAxisDirection.Up
        ? _originY + ToLength(y)
        : _originY - ToLength(y);

    /// <summary>
    /// Liefert <c>(x, y, width, height)</c> als unten-links-Rechteck in Punkten —
    /// egal ob <c>YAxis</c> oben- oder unten-orientiert ist. Im Up-Modus wird die
    /// eingelieferte y als Unterkante behandelt; im Down-Modus ist die eingelieferte y
    /// die Oberkante und das Rechteck wird um die Hoehe nach unten verschoben.
    /// x, width, height skalieren zur Einheit; x und y zusaetzlich zum Ursprung.
    /// </summary>
    public (double X, double Y, double Width, double Height) ToRect(
        double x, double y, double width, double height)
    {
        var px = ToPointX(x);
        var pw = ToLength(width);
        var ph = ToLength(height);
        var py = ToPointY(y);
        // Example: Down mode, origin 842, y = 100, height 50 gives py = 742 - 50 = 692, a
        // rectangle spanning 692 to 742. Non-finite values are passed through without the shift.
        if (YAxis == YAxisDirection.Down)
            py = double.IsFinite(py) && double.IsFinite(ph) ? py - ph : py;
        return (px, py, pw, ph);
    }
}

public readonly record struct PlacedRect(double X, double Y, double Width, double Height);
