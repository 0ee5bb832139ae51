using System;
using System.Collections.Generic;
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Kdoc;

/// <summary>A data series of a chart element (<c>&lt;k-chart&gt;</c> series).</summary>
public sealed class KdocChartSeries
{
    /// <summary>The series name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The series values.</summary>
    public List<double> Values { get; } = new();

    /// <summary>The series colour components; empty = the chart element's own default palette.</summary>
    public List<double> Color { get; } = new();

    /// <summary>This series' own chart kind, overriding the chart element's container type; <c>null</c> when the
    /// container's single type applies.</summary>
    public ChartKind? Kind { get; set; }

    /// <summary>Whether this series is drawn against the chart element's secondary (right-hand) value axis instead
    /// of the primary one.</summary>
    public bool Secondary { get; set; }

    /// <summary>An <c>XY</c> series' own X values; <c>null</c> until assigned.</summary>
    public List<double> XValues { get; set; }

    /// <summary>A bubble chart series' own bubble sizes; <c>null</c> until assigned.</summary>
    public List<double> BubbleSizes { get; set; }

    /// <summary>A data-point marker's own shape and size.</summary>
    public ChartMarker Marker { get; set; }

    /// <summary>Whether a line/area/XY series is drawn smoothed rather than with straight segments.</summary>
    public bool Smooth { get; set; }

    /// <summary>Whether the series' connecting line is left out (markers only).</summary>
    public bool NoLine { get; set; }

    /// <summary>A line/area/XY series' own line width; <c>null</c> keeps the chart element's own default.</summary>
    public double? LineWidth { get; set; }

    /// <summary>The series' own outline colour components; <c>null</c> until assigned.</summary>
    public List<double> OutlineColor { get; set; }

    /// <summary>Per-data-point colour components, keyed by the zero-based data-point index; <c>null</c> = every
    /// point takes the series' own colour.</summary>
    public System.Collections.Generic.SortedDictionary<int, System.Collections.Generic.IReadOnlyList<double>>? PointColors { get; set; }

    /// <summary>A pie chart slice's own radial offset ("explode") as a fraction of the outer radius.</summary>
    public double Explosion { get; set; }

    /// <summary>A pie chart's own per-point explode fractions (0-based, gaps fall back to <see cref="Explosion"/>).</summary>
    public System.Collections.Generic.SortedDictionary<int, double>? PointExplosions { get; set; }

    /// <summary>This series' own on-the-chart value labels.</summary>
    public ChartDataLabels DataLabels { get; set; }

    /// <summary>This series' own trend line.</summary>
    public ChartTrendline Trendline { get; set; }

    /// <summary>This series' own error bars.</summary>
    public ChartErrorBars ErrorBars { get; set; }
}

/// <summary>A <c>k-textpath</c> caption set along a curve.</summary>
public sealed class KdocTextPath
{
    /// <summary>The caption text.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>The path coordinates, two per point ((X, Y) pairs).</summary>
    public List<double> Path { get; } = new();

    /// <summary>The standard font the caption is set in.</summary>
    public StandardFont Font { get; set; }

    /// <summary>The caption's own font size; defaults to 12 pt.</summary>
    public double FontSize { get; set; } = 12d;

    /// <summary>The caption's own colour components; empty keeps the element's own colour.</summary>
    public List<double> Color { get; } = new();
}

/// <summary>One grid track of a <c>k-table</c> element's grid column/row: a fixed length ("3.5 in") or a
/// fraction of the remaining space ("1fr").</summary>
public sealed class KdocGridTrack
{
    /// <summary><c>true</c> = a fraction of the remaining space (CSS "fr"), measured in <see cref="Value"/>.</summary>
    public bool IsFraction { get; set; }

    /// <summary>The track's own length or fraction units.</summary>
    public double Value { get; set; }
}

/// <summary>A <c>k-dropcap</c> element's own drop cap ("initial letter"): the opening <see cref="LineCount"/>
/// lines wrap around the letter made from the first <see cref="CharacterCount"/> characters.</summary>
public sealed class KdocDropCap
{
    /// <summary>The drop cap's own characters.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>The number of lines ("drop height") the letter spans.</summary>
    public int LineCount { get; set; } = 3;

    /// <summary>The number of leading characters that drop.</summary>
    public int CharacterCount { get; set; } = 1;

    /// <summary>The text style the letter itself is shaped with.</summary>
    public TextStyle Style { get; set; } = new(StandardFont.Helvetica, 12d);

    /// <summary>The letter's own colour components; <c>null</c> = the <see cref="Style"/>'s own colour.</summary>
    public System.Collections.Generic.IReadOnlyList<double>? InitialColor { get; set; }
}

/// <summary>A named spot colour space: a set of colorants mapped to CMYK <see cref="Solids">solids</see>
/// (one per colorant, in the colorants' order).</summary>
public sealed class KdocColorSpace
{
    /// <summary>The colour space kind.</summary>
    public KdocColorSpaceKind Kind { get; set; }

    /// <summary>The colour space name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The colorant names, in order.</summary>
    public List<string> Colorants { get; } = new();

    /// <summary>The CMYK solid of each colorant: 4 components each.</summary>
    public List<IReadOnlyList<double>> Solids { get; } = new();
}

/// <summary>A linear, radial or path-shaped gradient.</summary>
public sealed class KdocGradient
{
    /// <summary>A radial gradient instead of the default linear one.</summary>
    public bool Radial { get; set; }

    /// <summary>The gradient line's own first point, X.</summary>
    public double StartX { get; set; }

    /// <summary>The gradient line's own first point, Y.</summary>
    public double StartY { get; set; }

    /// <summary>The gradient line's own last point, X.</summary>
    public double EndX { get; set; }

    /// <summary>The gradient line's own last point, Y.</summary>
    public double EndY { get; set; }

    /// <summary>The radial gradient's own outer-circle radius.</summary>
    public double Radius { get; set; }

    /// <summary>The gradient's own colour space; <c>null</c> = the default one.</summary>
    public KdocColorSpace? ColorSpace { get; set; }

    /// <summary>The gradient's own colour stops, in file order.</summary>
    public List<KdocColorStop> Stops { get; } = new();

    /// <summary>Whether the gradient extends before its first stop.</summary>
    public bool ExtendStart { get; set; } = true;

    /// <summary>Whether the gradient extends past its last stop.</summary>
    public bool ExtendEnd { get; set; } = true;

    /// <summary>The shape of a path gradient, given as a path string; overrides <see cref="Radial"/>.</summary>
    public string? Path { get; set; }

    /// <summary>Whether colours are blended in linear light; on by default.</summary>
    public bool LinearLight { get; set; } = true;

    /// <summary>The path gradient's own rotation, in degrees.</summary>
    public double PathRotation { get; set; }

    /// <summary>Whether the rings of a path gradient rotate with each pixel's angle around the centre; on by default.</summary>
    public bool RingsRotate { get; set; } = true;

    /// <summary>The gradient's own opacity stops; <c>null</c> = fully opaque.</summary>
    public IReadOnlyList<OpacityStop>? OpacityStops { get; set; }

    /// <summary>How the gradient is placed on the shape.</summary>
    public GradientPlacement Placement { get; set; }
}

/// <summary>One colour stop of a gradient: a position and its colour components.</summary>
public sealed record KdocColorStop(double Position, IReadOnlyList<double> Components);

/// <summary>An area chart's own gradient fill for the colour at <c>Index</c>.</summary>
public sealed record KdocAreaFill(int Index, IReadOnlyList<double> Color, KdocGradient Gradient);
