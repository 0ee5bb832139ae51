/*
 * Immutable records holding chart settings for error bars, the 3D view and each axis. Properties
 * are init-only, so a changed setting means building a new record, for example with a `with`
 * expression.
 */
namespace AlnoTo.Layout;
using AlnoTo.Grafik;

public sealed record ChartErrorBars(ChartErrorBarKind Kind, double Value, ChartErrorBarDirection Direction = ChartErrorBarDirection.Both, bool NoEndCap = false);

/// <summary>
/// Omitted arguments give a 15 by 20 rotation at 100 percent depth.
/// </summary>
public sealed record ChartView3D(double RotationX = 15.0, double RotationY = 20.0, double DepthPercent = 100.0);

/// <summary>
/// Nullable members such as Min, Max and LogBase stay null when left unset.
/// </summary>
public sealed record ChartAxis
{
    public string? Title { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public bool Reversed { get; init; }
    public double? LogBase { get; init; }
    public double? MajorUnit { get; init; }
    public double? MinorUnit { get; init; }
    public bool MajorGridlines { get; init; }
    public bool MinorGridlines { get; init; }
    public ChartTickMark MajorTickMark { get; init; } = ChartTickMark.Outside;
    public string? NumberFormat { get; init; }
    public bool Deleted { get; init; }
    public bool LineVisible { get; init; } = true;
    /// <summary>
    /// CrossesAt is a separate nullable value and does not change Crosses.
    /// </summary>
    public ChartAxisCrosses Crosses { get; init; } = ChartAxisCrosses.AutoZero;
    public double? CrossesAt { get; init; }
    public bool BetweenCategories { get; init; } = true;
}
