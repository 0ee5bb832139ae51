using System;

namespace AlnoTo.Layout;

/// <summary>
/// One guideline, already resolved in <see cref="SpaceUnit.Point"/> coordinates.
/// </summary>
public sealed record LayoutGuide
{
    private readonly GuideOrientation _orientation;
    private readonly double _position;
    private readonly string? _name;
    private readonly bool _isLiquid;

    public LayoutGuide(GuideOrientation orientation, double position, string? name = null, bool isLiquid = false)
    {
        // Assigning through the properties rather than the fields runs the init checks here too.
        // Constructor calls, object initializers and with-expressions therefore share one
        // validation.
        Orientation = orientation;
        Position = position;
        Name = name;
        IsLiquid = isLiquid;
    }

    /// <summary>Whether <see cref="Position"/> is the x or y coordinate of the line.</summary>
    public GuideOrientation Orientation
    {
        get => _orientation;
        init
        {
            // Rejects integers cast to GuideOrientation that match no named member.
            if (!Enum.IsDefined(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown guide orientation.");
            _orientation = value;
        }
    }

    /// <summary>Coordinate along the perpendicular axis, in points, y-bottom coordinate space.</summary>
    public double Position
    {
        get => _position;
        init
        {
            // NaN and both infinities are rejected. Any finite value, including a negative one, is
            // accepted.
            if (!double.IsFinite(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, "Guide position must be finite.");
            _position = value;
        }
    }

    /// <summary>Designer-visible name, or <c>null</c> if unnamed.</summary>
    public string? Name
    {
        get => _name;
        init => _name = value;
    }

    /// <summary>True for liquid guides.</summary>
    public bool IsLiquid
    {
        get => _isLiquid;
        init => _isLiquid = value;
    }
}
