using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Represents a Visio connection point on a shape.
/// </summary>
/// <param name="Name">The connection point name.</param>
/// <param name="Position">The connection point location.</param>
public sealed record VisioConnectionPoint(
    string Name,
    VisioPoint Position)
{
    public double DirectionX { get; init; }

    public double DirectionY { get; init; }

    public int Type { get; init; }

    /// <summary>
    /// Prompt has no initializer, so it stays null unless set, unlike the empty-string defaults on
    /// VisioConnectorLink.
    /// </summary>
    public string Prompt { get; init; }
}

/// <summary>
/// Represents connector endpoint and waypoint cells.
/// </summary>
public sealed record VisioConnectorLink
{
    public string BeginShapeId { get; init; } = string.Empty;

    public string BeginCell { get; init; } = string.Empty;

    public string EndShapeId { get; init; } = string.Empty;

    public string EndCell { get; init; } = string.Empty;

    /// <summary>
    /// Record equality compares this list by reference, so two links holding equal points in
    /// separate lists are not equal.
    /// </summary>
    public IReadOnlyList<VisioPoint> Waypoints { get; init; } = [];
}

/// <summary>
/// Represents editable text rendered in a Visio text block.
/// </summary>
/// <param name="Paragraph">The zero-based paragraph index.</param>
/// <param name="Run">The zero-based run index.</param>
/// <param name="Value">The rendered field value.</param>
public sealed record VisioTextField(
    int Paragraph,
    int Run,
    string Value)
{
    public int Type { get; init; }

    public int Category { get; init; }

    /// <summary>
    /// Format and Formula have no initializer and stay null unless set.
    /// </summary>
    public string Format { get; init; }

    public string Formula { get; init; }
}

/// <summary>
/// Represents Visio theme color references.
/// </summary>
public sealed record VisioThemeReference
{
    /// <summary>
    /// Null compares unequal to zero, so an unset reference stays distinct from index 0 in
    /// equality.
    /// </summary>
    public int? FillColor { get; init; }

    public int? LineColor { get; init; }

    public int? FontColor { get; init; }

    public int? ShadowColor { get; init; }

    public int? FillMatrix { get; init; }

    public int? LineMatrix { get; init; }

    public int? EffectsMatrix { get; init; }

    public int? Type { get; init; }

    public int? Variation { get; init; }
}

/// <summary>
/// Represents reflection cell values visible as drawing effects.
/// </summary>
/// <param name="DistancePt">The reflection distance.</param>
/// <param name="StartAlpha">The starting reflection alpha.</param>
/// <param name="StartPosition">The starting reflection position.</param>
/// <param name="EndAlpha">The ending reflection alpha.</param>
/// <param name="EndPosition">The ending reflection position.</param>
/// <param name="BlurPt">The reflection blur.</param>
public sealed record VisioReflection(
    double DistancePt,
    double StartAlpha,
    double StartPosition,
    double EndAlpha,
    double EndPosition,
    double BlurPt);
