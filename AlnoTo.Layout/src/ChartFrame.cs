/*
 * Draws a chart into an IZeichenflaeche at its frame position, with y growing upwards, so a box's
 * Y is its bottom edge and Top is Y + H. Draw checks the frame, wraps the work in Save/Restore
 * when there is a rotation, opacity or flip, and then picks a renderer. The simple path draws
 * axes, bars or a polyline, category labels and one maximum label, or a polygon pie. The extended
 * path takes the title and legend out of the frame's box, then hands what is left to DrawCircular,
 * DrawRadar or DrawCartesian. DrawCartesian builds a Plane that maps categories and values to
 * points, draws each series by kind, and queues data labels so they are drawn last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// A chart drawn directly onto an <see cref="IZeichenflaeche"/>. Plain bar, line and
/// pie charts use a simple renderer; a chart with any further option (other chart
/// kinds, titles, legends, axes, labels, 3-D) goes through the extended renderer.
/// </summary>
public sealed class ChartFrame : LayoutObject
{
    /// <summary>
    /// One-component colour lists for the white slice outlines and the two gridline shades. The
    /// minor gridline value is higher than the major one, so minor lines come out lighter.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<double> White = new double[] { 1 };

    /// <summary>
    /// Fallback colours. A series or point without its own colour takes entry index % 5, so the
    /// sixth series (index 5) reuses the first entry.
    /// </summary>
    private static readonly IReadOnlyList<double>[] Palette =
    {
        new[] { 0.20, 0.40, 0.70 },
        new[] { 0.80, 0.30, 0.20 },
        new[] { 0.30, 0.65, 0.30 },
        new[] { 0.75, 0.60, 0.15 },
        new[] { 0.45, 0.30, 0.65 },
    };

    private static readonly System.Collections.Generic.IReadOnlyList<double> GridColor = new double[] { 0.85 };

    private static readonly System.Collections.Generic.IReadOnlyList<double> MinorGridColor = new double[] { 0.93 };

    /// <summary>
    /// Insets of the simple renderer's plot box from the frame. The left inset is the widest so the
    /// maximum-value label fits beside the vertical axis.
    /// </summary>
    private const double LeftMargin = 34;
    private const double BottomMargin = 16;
    private const double TopMargin = 8;
    private const double RightMargin = 8;
    private const double Pad = 4;
    /// <summary>
    /// Legend text size in points. It is used both for measuring legend entries and for drawing
    /// them.
    /// </summary>
    private const double LegendSize = 9;
    /// <summary>
    /// Upper limit on the points per series that the extended renderer reads, so a very long series
    /// cannot make the loops unbounded.
    /// </summary>
    private const int MaxPoints = 10_000;

    /// <summary>
    /// The kind is fixed at construction. Every other setting is a mutable property, and most
    /// default to the values IsExtended treats as plain.
    /// </summary>
    public ChartFrame(ChartKind kind)
    {
        Kind = kind;
    }

    public ChartKind Kind { get; }

    /// <summary>
    /// Series are drawn in list order, and each series' palette colour depends on its index here.
    /// </summary>
    public IList<ChartSeries> Series { get; } = new List<ChartSeries>();

    /// <summary>
    /// Category names, matched to values by index. Their count may differ from the series lengths:
    /// missing names become empty strings, and surplus names are not drawn by the simple renderer.
    /// </summary>
    public IList<string> Categories { get; } = new List<string>();

    /// <summary>
    /// Used for axis lines, tick marks and high-low lines. Text also uses it as the default colour
    /// for every label.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<double> AxisColor { get; set; } = new double[] { 0 };

    public double LabelSize { get; set; } = 8;

    public string? Title { get; set; }

    public System.Collections.Generic.IReadOnlyList<StyledRun>? TitleRuns { get; set; }

    public double TitleSize { get; set; } = 14;

    public ChartLegendPosition? Legend { get; set; }

    public ChartBarDirection BarDirection { get; set; }

    public ChartGrouping Grouping { get; set; }

    public ChartRadarStyle RadarStyle { get; set; }

    /// <summary>
    /// Percent of the outer radius left empty in a doughnut. DrawCircular clamps it to 10–90, and
    /// any value other than 50 selects the extended renderer.
    /// </summary>
    public double HoleSize { get; set; } = 50;

    public double FirstSliceAngle { get; set; }

    /// <summary>
    /// Percent values. When null, DrawBars uses 150 for the gap, and for the overlap 0 on clustered
    /// bars or 100 on stacked ones.
    /// </summary>
    public double? GapWidth { get; set; }

    public double? Overlap { get; set; }

    /// <summary>
    /// Percent applied to the largest bubble's diameter. DrawXy clamps it to 0–300.
    /// </summary>
    public double BubbleScale { get; set; } = 100;

    public ChartView3D? View3D { get; set; }

    public bool VaryColors { get; set; }

    public ChartDataLabels? DataLabels { get; set; }

    public ChartAxis? ValueAxis { get; set; }

    public ChartAxis? CategoryAxis { get; set; }

    public ChartAxis? SecondaryValueAxis { get; set; }

    public bool HighLowLines { get; set; }

    /// <summary>Whether anything beyond the classic bar/line/pie options is configured,
    /// which selects the extended renderer.</summary>
    public bool IsExtended
    {
        // Each check compares a setting with its default, so a change to any default must be made
        // both here and in the property initialiser. For example, setting Title alone moves a
        // plain bar chart to the extended renderer. The Kind > Pie test relies on every richer
        // chart kind being declared after Pie in ChartKind.
        get
        {
            if (Kind > ChartKind.Pie || Title is not null || TitleRuns is not null
                || Legend is not null || BarDirection != ChartBarDirection.Column
                || Grouping != ChartGrouping.Clustered || RadarStyle != ChartRadarStyle.Standard
                || HoleSize != 50 || FirstSliceAngle != 0 || GapWidth is not null
                || Overlap is not null || BubbleScale != 100 || View3D is not null
                || VaryColors || DataLabels is not null || ValueAxis is not null
                || CategoryAxis is not null || SecondaryValueAxis is not null || HighLowLines
                || Series.Any(s => s.HasExtensions))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// A null name becomes an empty string. The values are copied into a new array, so the caller's
    /// list can change afterwards without affecting the chart. The colour list is kept as passed.
    /// Returns this so calls can be chained.
    /// </summary>
    public ChartFrame AddSeries(string name, System.Collections.Generic.IReadOnlyList<double> values, System.Collections.Generic.IReadOnlyList<double>? color = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        Series.Add(new ChartSeries(name ?? string.Empty, values.ToArray(), color));
        return this;
    }

    /// <summary>
    /// Title runs, series values and series colours get new arrays. The other reference-typed
    /// settings (axes, labels, 3-D view, axis colour) are assigned to the clone as the same
    /// instances.
    /// </summary>
    public override LayoutObject Clone()
    {
        var clone = new ChartFrame(Kind)
        {
            AxisColor = AxisColor,
            LabelSize = LabelSize,
            Title = Title,
            TitleRuns = TitleRuns?.ToArray(),
            TitleSize = TitleSize,
            Legend = Legend,
            BarDirection = BarDirection,
            Grouping = Grouping,
            RadarStyle = RadarStyle,
            HoleSize = HoleSize,
            FirstSliceAngle = FirstSliceAngle,
            GapWidth = GapWidth,
            Overlap = Overlap,
            BubbleScale = BubbleScale,
            View3D = View3D,
            VaryColors = VaryColors,
            DataLabels = DataLabels,
            ValueAxis = ValueAxis,
            CategoryAxis = CategoryAxis,
            SecondaryValueAxis = SecondaryValueAxis,
            HighLowLines = HighLowLines,
        };
        foreach (var series in Series)
        {
            // A `with` copy of the series record, with fresh arrays, so later edits to the clone's
            // values do not reach this chart.
            clone.Series.Add(series with { Values = series.Values.ToArray(),
                Color = series.Color is { } color ? color.ToArray() : null });
        }

        foreach (var category in Categories)
        {
            clone.Categories.Add(category);
        }

        // Hands the base-class state over to the clone, so the clone is complete only after this
        // call.
        CopyBaseTo(clone);
        return clone;
    }

    /// <summary>
    /// The chart takes its FrameSize whatever space is offered. The available size is not read.
    /// </summary>
    public override LayoutResult Layout(Size available)
    {
        return new LayoutResult(FrameSize, FrameSize, null);
    }

    /// <summary>
    /// Largest finite value over all series, never below 0. If every value is negative or not
    /// finite the result is 0, and DrawBars, DrawLines and DrawMaxLabel then draw nothing.
    /// </summary>
    private double MaxValue()
    {
        double max = 0;
        foreach (var series in Series)
        {
            foreach (double v in series.Values)
            {
                if (double.IsFinite(v) && v > max)
                {
                    max = v;
                }
            }
        }

        return max;
    }

    /// <summary>
    /// Linear height from a zero baseline. For example, value 30 with a maximum of 120 in a
    /// 200-point plot gives 50. Non-finite or non-positive values, and a non-positive maximum, give
    /// 0.
    /// </summary>
    private static double ScaleValue(double value, double maxValue, double plotHeight)
    {
        if (!double.IsFinite(value) || value <= 0 || maxValue <= 0)
        {
            return 0;
        }

        return (value / maxValue) * plotHeight;
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        // The frame's offset is added to the caller's origin, so every drawing below works in
        // absolute canvas coordinates.
        double absX = originX + X;
        double absY = originY + Y;

        // Leaves before Save, so nothing is drawn and no canvas state is pushed for a non-finite
        // position or an empty or non-finite frame.
        if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(FrameSize.Width)
            || !double.IsFinite(FrameSize.Height) || FrameSize.Width <= 0 || FrameSize.Height <= 0)
        {
            return;
        }

        // A non-finite rotation or opacity is treated as none, so one bad value cannot prevent the
        // chart from being drawn.
        double rotation = double.IsFinite(Rotation) ? Rotation : 0;
        double opacity = double.IsFinite(Opacity) ? Opacity : 1;
        // The canvas state is saved only when something changes it, and the Restore at the end is
        // guarded by the same flag so the two calls stay paired.
        bool hasTransform = rotation != 0 || opacity != 1 || FlipH || FlipV;
        if (hasTransform)
        {
            canvas.Save();
            // Rotation and flips pivot on the frame centre, so the chart turns in place rather
            // than around its corner.
            ApplyObjectTransform(canvas, rotation, absX + FrameSize.Width / 2, absY + FrameSize.Height / 2);

            if (opacity != 1)
            {
                canvas.SetOpacity(opacity);
            }
        }

        // The extended check comes first, so a pie with any extra option is drawn by DrawCircular,
        // not by DrawPie.
        if (IsExtended)
        {
            DrawExtended(canvas, absX, absY);
        }
        else if (Kind == ChartKind.Pie)
        {
            DrawPie(canvas, absX, absY);
        }
        else
        {
            DrawAxes(canvas, absX, absY);

            // The plot's bottom-left corner sits one margin in from the frame's bottom-left,
            // because y grows upwards.
            double plotX = absX + LeftMargin;
            double plotY = absY + BottomMargin;
            double plotW = FrameSize.Width - LeftMargin - RightMargin;
            double plotH = FrameSize.Height - TopMargin - BottomMargin;

            // A frame 42 points wide or less, or 24 points tall or less, leaves an empty plot.
            // Only the two axis lines are drawn then.
            if (plotW > 0 && plotH > 0)
            {
                if (Kind == ChartKind.Bar)
                {
                    DrawBars(canvas, plotX, plotY, plotW, plotH);
                }
                else
                {
                    DrawLines(canvas, plotX, plotY, plotW, plotH);
                }

                DrawCategoryLabels(canvas, plotX, plotY, plotW);
                DrawMaxLabel(canvas, absX, plotY, plotH);
            }
        }

        if (hasTransform)
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// Length of the longest series. This decides how many category slots exist, independent of
    /// Categories.Count.
    /// </summary>
    private int CategoryCount()
    {
        int count = 0;
        foreach (var series in Series)
        {
            if (series.Values.Count > count)
            {
                count = series.Values.Count;
            }
        }

        return count;
    }

    /// <summary>
    /// The series' own colour wins. Otherwise the palette is indexed by series position.
    /// </summary>
    private IReadOnlyList<double> SeriesColor(int index)
    {
        return Series[index].Color ?? Palette[index % Palette.Length];
    }

    /// <summary>
    /// Two lines meeting at the plot's bottom-left corner: one up to the top margin, one right to
    /// the right margin.
    /// </summary>
    private void DrawAxes(IZeichenflaeche canvas, double absX, double absY)
    {
        double axisX = absX + LeftMargin;
        double axisY = absY + BottomMargin;
        double topY = absY + FrameSize.Height - TopMargin;
        double rightX = absX + FrameSize.Width - RightMargin;

        canvas.SetStrokeColor(AxisColor);
        canvas.SetLineWidth(0.75);
        canvas.DrawLine(axisX, axisY, axisX, topY);
        canvas.DrawLine(axisX, axisY, rightX, axisY);
    }

    /// <summary>
    /// Each category gets an equal slot, 80 % of which is shared by the series side by side. For
    /// example, plotW 200, three categories and two series give slotW 66.67, groupW 53.33, barW
    /// 26.67 and offset 6.67, so series 1 of category 2 starts at plotX + 133.33 + 6.67 + 26.67.
    /// Bars rise from the plot bottom, and non-positive values draw no bar.
    /// </summary>
    private void DrawBars(IZeichenflaeche canvas, double plotX, double plotY, double plotW, double plotH)
    {
        int categories = CategoryCount();
        double maxValue = MaxValue();
        // A non-zero category count implies at least one series, so the division by seriesCount
        // below is not by zero.
        if (categories == 0 || maxValue <= 0)
        {
            return;
        }

        double slotW = plotW / categories;
        int seriesCount = Series.Count;
        double groupW = slotW * 0.8;
        double barW = groupW / seriesCount;
        double offset = (slotW - groupW) / 2;

        for (int c = 0; c < categories; c++)
        {
            for (int s = 0; s < seriesCount; s++)
            {
                // A shorter series simply has no bar in the trailing categories. Its slot position
                // is kept, so the other series do not shift.
                if (c >= Series[s].Values.Count)
                {
                    continue;
                }

                double h = ScaleValue(Series[s].Values[c], maxValue, plotH);
                if (h <= 0)
                {
                    continue;
                }

                double bx = plotX + (c * slotW) + offset + (s * barW);
                canvas.SetFillColor(SeriesColor(s));
                canvas.DrawRectangle(bx, plotY, barW, h, true, false);
            }
        }
    }

    /// <summary>
    /// Each series is one stroked path through the slot centres. Missing or non-positive values are
    /// not skipped: ScaleValue returns 0, so the line drops to the baseline at that point.
    /// </summary>
    private void DrawLines(IZeichenflaeche canvas, double plotX, double plotY, double plotW, double plotH)
    {
        int categories = CategoryCount();
        double maxValue = MaxValue();
        if (categories == 0 || maxValue <= 0)
        {
            return;
        }

        double slotW = plotW / categories;

        for (int s = 0; s < Series.Count; s++)
        {
            var values = Series[s].Values;
            if (values.Count == 0)
            {
                continue;
            }

            // Colour and width are set before each path, so each series can differ.
            canvas.SetStrokeColor(SeriesColor(s));
            canvas.SetLineWidth(1.2);

            bool started = false;
            for (int c = 0; c < values.Count; c++)
            {
                double px = plotX + (c * slotW) + (slotW / 2);
                double py = plotY + ScaleValue(values[c], maxValue, plotH);

                if (!started)
                {
                    canvas.MoveTo(px, py);
                    started = true;
                }
                else
                {
                    canvas.LineTo(px, py);
                }
            }

            canvas.StrokePath();
        }
    }

    /// <summary>
    /// Names are centred under their slots on a baseline LabelSize + 2 below the plot bottom. Only
    /// as many names as both the list and the slot count allow are drawn, and empty names are
    /// skipped.
    /// </summary>
    private void DrawCategoryLabels(IZeichenflaeche canvas, double plotX, double plotY, double plotW)
    {
        if (Categories.Count == 0)
        {
            return;
        }

        int categories = CategoryCount();
        if (categories == 0)
        {
            return;
        }

        double slotW = plotW / categories;
        int count = Math.Min(Categories.Count, categories);

        for (int c = 0; c < count; c++)
        {
            string label = Categories[c];
            if (string.IsNullOrEmpty(label))
            {
                continue;
            }

            // Measured with the standard Helvetica metrics so that the centring matches the font
            // DrawText uses.
            double width = Standard14Fonts.Measure(StandardFont.Helvetica, label, LabelSize);
            double cx = plotX + (c * slotW) + (slotW / 2) - (width / 2);
            double baseline = plotY - LabelSize - 2;
            canvas.DrawText(label, cx, baseline, StandardFont.Helvetica, LabelSize, AxisColor);
        }
    }

    /// <summary>
    /// The only value label of the simple renderer: the maximum, right-aligned 3 points left of the
    /// axis at the plot top, and pushed right to the frame edge if it is too wide. Nothing is drawn
    /// when the maximum is 0.
    /// </summary>
    private void DrawMaxLabel(IZeichenflaeche canvas, double absX, double plotY, double plotH)
    {
        double maxValue = MaxValue();
        if (maxValue <= 0)
        {
            return;
        }

        string label = FormatValue(maxValue);
        double width = Standard14Fonts.Measure(StandardFont.Helvetica, label, LabelSize);
        double x = absX + LeftMargin - 3 - width;
        if (x < absX)
        {
            x = absX;
        }

        canvas.DrawText(label, x, plotY + plotH - (LabelSize / 2), StandardFont.Helvetica, LabelSize, AxisColor);
    }

    /// <summary>
    /// Whole numbers print without decimals and others with up to two, always with invariant
    /// culture. For example, 12.0 gives "12" and 2.5 gives "2.5".
    /// </summary>
    private static string FormatValue(double value)
    {
        return value == Math.Floor(value)
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the first series is drawn. Its positive finite values share the circle, starting at the
    /// top (π/2) and running clockwise as the angle decreases. The radius is 90 % of half the
    /// shorter frame side.
    /// </summary>
    private void DrawPie(IZeichenflaeche canvas, double absX, double absY)
    {
        if (Series.Count == 0)
        {
            return;
        }

        var values = Series[0].Values;
        double total = 0;
        foreach (double v in values)
        {
            if (double.IsFinite(v) && v > 0)
            {
                total += v;
            }
        }

        // Returns when no value is positive, which also keeps the division by total below from
        // being by zero.
        if (total <= 0)
        {
            return;
        }

        double cx = absX + (FrameSize.Width / 2);
        double cy = absY + (FrameSize.Height / 2);
        double r = (Math.Min(FrameSize.Width, FrameSize.Height) / 2) * 0.9;
        if (r <= 0)
        {
            return;
        }

        double angle = Math.PI / 2;
        for (int i = 0; i < values.Count; i++)
        {
            double v = values[i];
            if (!double.IsFinite(v) || v <= 0)
            {
                continue;
            }

            double sweep = (v / total) * 2 * Math.PI;
            // short polyline arc
            int steps = Math.Max(2, (int) Math.Ceiling(sweep / 0.10471975511965977));
            var first = Series[0];
            // A colour set on the first series fills every slice. Without it each slice takes the
            // palette entry for its index.
            canvas.SetFillColor(first.Color ?? Palette[i % Palette.Length]);
            canvas.MoveTo(cx, cy);

            // steps + 1 points, so the slice edge reaches both its start and its end angle before
            // ClosePath returns to the centre.
            for (int s = 0; s <= steps; s++)
            {
                double a = angle - (sweep * s / steps);
                canvas.LineTo(cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a)));
            }

            canvas.ClosePath();
            canvas.FillPath();
            // The next slice starts where this one ended, so the slices tile the circle without
            // overlap.
            angle -= sweep;
        }
    }

    #region Extended rendering

    /// <summary>Every extended chart renders through the same title → legend →
    /// plot-area pipeline, then draws its own plot inside whatever is left.</summary>
    private void DrawExtended(IZeichenflaeche canvas, double absX, double absY)
    {
        // A 4-point inset on each side. A frame of 9 points or less in either direction leaves no
        // usable area, and nothing is drawn.
        var area = new Box(absX + 4, absY + 4, FrameSize.Width - 8, FrameSize.Height - 8);
        if (area.W <= 1 || area.H <= 1)
        {
            return;
        }

        // The title and legend each return the part of the box they leave over, so the plot is
        // fitted into what remains. The legend is skipped without series because LegendItems reads
        // Series[0].
        area = DrawTitle(canvas, area);
        if (Legend is { } position && Series.Count > 0)
        {
            area = DrawLegend(canvas, area, position, LegendItems());
        }

        // The size is checked again, because the title and legend may have used up the box.
        if (area.W <= 1 || area.H <= 1 || Series.Count == 0)
        {
            return;
        }

        // Pie and doughnut go to the ring renderer and radar to the polar one. Every other kind,
        // including combined charts, goes through the Cartesian plane.
        switch (Kind)
        {
            case ChartKind.Pie:
            case ChartKind.Doughnut:
                DrawCircular(canvas, area);
                break;
            case ChartKind.Radar:
                DrawRadar(canvas, area);
                break;
            default:
                DrawCartesian(canvas, area);
                break;
        }
    }

    /// <summary>
    /// A series may carry its own kind, which lets one chart mix bars, lines and other kinds.
    /// Without it the chart's kind applies.
    /// </summary>
    private ChartKind KindOf(ChartSeries series) => series.Kind ?? Kind;

    private IReadOnlyList<double> ColorOf(int seriesIndex) =>
        Series[seriesIndex].Color ?? Palette[seriesIndex % Palette.Length];

    /// <summary>
    /// Precedence: an explicit per-point colour, then the palette by point index when colours vary,
    /// then the series colour.
    /// </summary>
    private IReadOnlyList<double> PointColor(ChartSeries series, int seriesIndex, int point, bool vary)
    {
        if (series.PointColors is { } colors && colors.TryGetValue(point, out var color))
        {
            return color;
        }

        return vary ? Palette[point % Palette.Length] : ColorOf(seriesIndex);
    }

    /// <summary>
    /// Out of range and non-finite entries both become NaN. Callers treat NaN as a missing point,
    /// so a short series needs no separate length checks.
    /// </summary>
    private static double Value(IReadOnlyList<double> values, int index)
    {
        return index >= 0 && index < values.Count && double.IsFinite(values[index])
            ? values[index]
            : double.NaN;
    }

    /// <summary>
    /// The longest series length, capped at MaxPoints.
    /// </summary>
    private int CategoryCountExtended() => Math.Min(MaxPoints, CategoryCount());

    /// <summary>
    /// An explicit width is clamped to 0.25–20 points, so 40 draws at 20. A missing or non-finite
    /// width gives 2.25.
    /// </summary>
    private double LineWidthOf(ChartSeries series) =>
        series.LineWidth is { } width && double.IsFinite(width) ? Math.Clamp(width, 0.25, 20) : 2.25;

    /// <summary>Whether a series takes part in the chart's stacking.</summary>
    private bool Stacks(ChartSeries series) =>
        Grouping != ChartGrouping.Clustered && KindOf(series) == Kind
        && Kind is ChartKind.Bar or ChartKind.Line or ChartKind.Area;

    /// <summary>The value range a stacked point covers: positive values stack
    /// upwards, negative ones downwards, and a 100 % stack is normalised.</summary>
    private (double, double) StackRange(int seriesIndex, int category)
    {
        // A series stacks only when grouping is not clustered, its effective kind equals the
        // chart's kind, and that kind is bar, line or area. A line series in a stacked bar chart
        // therefore draws on its own. When the requested series does not stack, the second loop
        // skips it and (0, 0) is returned.
        var own = Series[seriesIndex];
        double positive = 0, negative = 0, total = 0;
        // The 100 % divisor sums the absolute values of every stacking series on the same axis,
        // whatever its kind.
        foreach (var series in Series)
        {
            if (Stacks(series) && series.Secondary == own.Secondary)
            {
                double v = Value(series.Values, category);
                if (double.IsFinite(v))
                {
                    total += Math.Abs(v);
                }
            }
        }

        double divisor = Grouping == ChartGrouping.PercentStacked && total > 0 ? total : 1;
        // Only earlier series of the same kind and axis are stacked below. For example, with A =
        // 3, B = −2 and C = 5 at one category, C covers (3, 8) and B covers (0, −2). In a 100 %
        // stack the total is 10, so C covers (0.3, 0.8).
        for (int i = 0; i <= seriesIndex; i++)
        {
            var series = Series[i];
            if (!Stacks(series) || series.Secondary != own.Secondary || KindOf(series) != KindOf(own))
            {
                continue;
            }

            double v = Value(series.Values, category);
            if (!double.IsFinite(v))
            {
                // A missing value stacks as zero, so the series above keep their positions.
                v = 0;
            }

            v /= divisor;
            if (i == seriesIndex)
            {
                return v >= 0 ? (positive, positive + v) : (negative, negative + v);
            }

            if (v >= 0)
            {
                positive += v;
            }
            else
            {
                negative += v;
            }
        }

        return (0, 0);
    }

    /// <summary>
    /// Without explicit X values a point's x is its 1-based index. Trend and error-bar code later
    /// subtracts 1 to get back to category positions.
    /// </summary>
    private double XOf(ChartSeries series, int index) =>
        series.XValues is { } xs ? Value(xs, index) : index + 1;

    /// <summary>The data range of one value axis, including stacks and error bars.</summary>
    private (double Min, double Max) ValueRange(bool secondary, int categories)
    {
        // Minimum and maximum of one axis's series. Stacked points add both ends of their span, so
        // the stack base counts too, and error bars widen the range by their reach. With no finite
        // value the range is (0, 1), so the scale is never empty.
        double min = double.PositiveInfinity, max = double.NegativeInfinity;

        void Take(double v)
        {
            if (double.IsFinite(v))
            {
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
        }

        for (int s = 0; s < Series.Count; s++)
        {
            var series = Series[s];
            if (series.Secondary != secondary)
            {
                continue;
            }

            // Capped at MaxPoints, like every other extended loop over series values.
            int count = Math.Min(MaxPoints, series.Values.Count);
            for (int c = 0; c < count; c++)
            {
                if (Stacks(series))
                {
                    var (from, to) = StackRange(s, c);
                    Take(from);
                    Take(to);
                }
                else
                {
                    double v = Value(series.Values, c);
                    Take(v);
                    if (series.ErrorBars is { } bars && double.IsFinite(v))
                    {
                        var (lo, hi) = ErrorExtent(series, bars, v);
                        Take(v - lo);
                        Take(v + hi);
                    }
                }
            }
        }

        return double.IsFinite(min) ? (min, max) : (0, 1);
    }

    /// <summary>How far an error bar reaches below and above a value.</summary>
    private static (double Minus, double Plus) ErrorExtent(ChartSeries series, ChartErrorBars bars, double value)
    {
        // Reach of one error bar. Percentage: 10 on a value of 40 reaches 4. StandardDeviation:
        // the amount times the series' deviation. StandardError: the deviation over the square
        // root of the finite count, with the amount not used. Any other kind reaches the amount
        // itself. Non-finite amounts or results become 0, and the direction keeps one side or
        // both.
        double amount = double.IsFinite(bars.Value) ? Math.Abs(bars.Value) : 0;
        double extent = bars.Kind switch
        {
            ChartErrorBarKind.Percentage => Math.Abs(value) * amount / 100,
            ChartErrorBarKind.StandardDeviation => amount * StandardDeviation(series.Values),
            ChartErrorBarKind.StandardError => StandardDeviation(series.Values)
                / Math.Sqrt(Math.Max(1, series.Values.Count(double.IsFinite))),
            _ => amount,
        };
        if (!double.IsFinite(extent))
        {
            extent = 0;
        }

        return bars.Direction switch
        {
            ChartErrorBarDirection.Plus => (0, extent),
            ChartErrorBarDirection.Minus => (extent, 0),
            _ => (extent, extent),
        };
    }

    /// <summary>
    /// Sample standard deviation of the finite values (dividing by n − 1). For example, 2, 4 and 6
    /// have mean 4 and squared deviations summing to 8, so 8 / 2 = 4 and the result is 2. Fewer
    /// than two finite values give 0.
    /// </summary>
    private static double StandardDeviation(IReadOnlyList<double> values)
    {
        var finite = values.Where(double.IsFinite).ToList();
        if (finite.Count < 2)
        {
            return 0;
        }

        double mean = finite.Average();
        return Math.Sqrt(finite.Sum(v => (v - mean) * (v - mean)) / (finite.Count - 1));
    }

    /// <summary>The value at which the other axis crosses this one.</summary>
    private static double CrossValue(ChartAxisScale scale, ChartAxis axis)
    {
        // An explicit crossing value is clamped into the scale. Otherwise the setting picks the
        // minimum or maximum, and the automatic case uses 0 clamped into range: a 20–80 scale
        // crosses at 20. A logarithmic scale always crosses at its minimum, since 0 cannot be
        // placed on it.
        if (axis.CrossesAt is { } at && double.IsFinite(at))
        {
            return Math.Clamp(at, scale.Min, scale.Max);
        }

        return axis.Crosses switch
        {
            ChartAxisCrosses.Min => scale.Min,
            ChartAxisCrosses.Max => scale.Max,
            _ => scale.LogBase is not null ? scale.Min : Math.Clamp(0, scale.Min, scale.Max),
        };
    }

    /// <summary>
    /// If the font metrics reject the text, half the size per character is assumed. For example, 10
    /// characters at 8 points count as 40 points.
    /// </summary>
    private double TextWidth(string text, double size)
    {
        try
        {
            return Standard14Fonts.Measure(StandardFont.Helvetica, text, size);
        }
        catch (ArgumentException)
        {
            return text.Length * size * 0.5;
        }
    }

    /// <summary>
    /// Drops empty text and non-finite positions before they reach the canvas. An ArgumentException
    /// from drawing is swallowed so one label cannot stop the chart.
    /// </summary>
    private void Text(IZeichenflaeche canvas, string text, double x, double y, double size,
        IReadOnlyList<double>? color = null)
    {
        if (string.IsNullOrEmpty(text) || !double.IsFinite(x) || !double.IsFinite(y))
        {
            return;
        }

        try
        {
            canvas.DrawText(text, x, y, StandardFont.Helvetica, size, color ?? AxisColor);
        }
        catch (ArgumentException)
        {
            // An unencodable text is skipped.
        }
    }

    private void TextCentered(IZeichenflaeche canvas, string text, double cx, double cy, double size,
        IReadOnlyList<double>? color = null)
    {
        // Centred horizontally by the measured width. The baseline is lowered by 0.35 × size so
        // the letters sit roughly centred on cy.
        Text(canvas, text, cx - (TextWidth(text, size) / 2), cy - (size * 0.35), size, color);
    }

    private void TextRotated(IZeichenflaeche canvas, string text, double cx, double cy, double size)
    {
        // Reads bottom-to-top, i.e. rotated 90° anticlockwise.
        canvas.Save();
        // Rotates about the same point that is then used as the centre, so the text stays centred
        // on (cx, cy) after turning. Save/Restore keeps the rotation from affecting later drawing.
        canvas.RotateAround(90, cx, cy);
        TextCentered(canvas, text, cx, cy, size);
        canvas.Restore();
    }

    /// <summary>
    /// Title runs win. Otherwise a plain Title becomes one Helvetica run at TitleSize. The title
    /// frame is placed flush with the area top and full width, and the area handed back is shorter
    /// by the title height plus 4.
    /// </summary>
    private Box DrawTitle(IZeichenflaeche canvas, Box area)
    {
        IReadOnlyList<StyledRun>? runs = TitleRuns;
        if ((runs is null || runs.Count == 0) && !string.IsNullOrEmpty(Title))
        {
            runs = new[] { new StyledRun(Title!, new TextStyle(StandardFont.Helvetica, TitleSize)) };
        }

        if (runs is null || runs.Count == 0)
        {
            return area;
        }

        // The title takes one line of its largest run, at most a third of the chart.
        double baseSize = runs.Max(r => r.Style?.FontSize ?? TitleSize);
        // A run set to a non-finite or non-positive font size falls back to TitleSize, so the
        // height computed next stays usable.
        if (!double.IsFinite(baseSize) || baseSize <= 0)
        {
            baseSize = TitleSize;
        }

        // For example, a 14-point title in a 300-point area takes 19.6 points, under the 100-point
        // cap, leaving 300 − 19.6 − 4 = 276.4 for the rest.
        double height = Math.Min(baseSize * 1.4, area.H / 3);
        var title = new TextFrame(runs,
            new TextStyle(StandardFont.Helvetica, baseSize, null, TextAlignment.Center))
        {
            FrameSize = new Size(Math.Max(1, area.W), height),
            X = area.X,
            Y = area.Top - height,
        };

        // The canvas offset is 0, 0 because the frame already has absolute X and Y.
        try
        {
            title.Draw(canvas, 0, 0);
        }
        catch (ArgumentException)
        {
            // An unencodable rune — keeping the plot area is better than failing.
        }

        return area with { H = area.H - height - 4 };
    }

    /// <summary>
    /// Builds the legend entries. Category legends get one entry per point, named from Categories
    /// or by 1-based number, each coloured as DrawCircular or DrawBars would colour that point.
    /// Otherwise there is one entry per series, followed by one per trendline. The caller
    /// guarantees at least one series, so Series[0] exists.
    /// </summary>
    private List<LegendItem> LegendItems()
    {
        var items = new List<LegendItem>();
        bool single = Series.Count == 1;

        // Pie and doughnut charts legend their categories, not their series.
        if (Kind == ChartKind.Pie || Kind == ChartKind.Doughnut
            || (VaryColors && single && Kind == ChartKind.Bar))
        {
            var only = Series[0];
            int count = Math.Min(MaxPoints, only.Values.Count);
            for (int i = 0; i < count; i++)
            {
                string name = i < Categories.Count ? Categories[i] : (i + 1).ToString(CultureInfo.InvariantCulture);
                items.Add(new LegendItem(name, PointColor(only, 0, i, true), false, null, false));
            }

            return items;
        }

        for (int i = 0; i < Series.Count; i++)
        {
            var series = Series[i];
            var kind = KindOf(series);
            // Line-like kinds show a line swatch, except filled radar, which draws areas. A series
            // with NoLine falls back to a box swatch, and its marker is then not drawn.
            bool line = kind is ChartKind.Line or ChartKind.Scatter or ChartKind.Radar;
            bool asLine = line && !(kind == ChartKind.Radar && RadarStyle == ChartRadarStyle.Filled);
            items.Add(new LegendItem(series.Name, ColorOf(i), asLine && !series.NoLine, EffectiveMarker(series), false));
        }

        // A clustered horizontal bar chart lists its series bottom-to-top.
        if (Kind == ChartKind.Bar && BarDirection == ChartBarDirection.Bar && Grouping == ChartGrouping.Clustered)
        {
            items.Reverse();
        }

        for (int i = 0; i < Series.Count; i++)
        {
            var trend = Series[i].Trendline;
            if (trend is not null)
            {
                // An unnamed trendline is labelled from its kind and series, for example "Linear
                // (Sales)". Trend entries come after the possible reversal, so they stay in series
                // order.
                string name = trend.Name ?? TrendName(trend.Kind) + " (" + Series[i].Name + ")";
                items.Add(new LegendItem(name, ColorOf(i), true, null, true));
            }
        }

        return items;
    }

    /// <summary>
    /// Display names for the trendline kinds. Any kind not listed, linear included, shows the
    /// linear name.
    /// </summary>
    private static string TrendName(ChartTrendlineKind kind) => kind switch
    {
        ChartTrendlineKind.Exponential => "Exponentiell",
        ChartTrendlineKind.Logarithmic => "Logarithmisch",
        ChartTrendlineKind.Polynomial => "Polynomisch",
        ChartTrendlineKind.Power => "Potenz",
        ChartTrendlineKind.MovingAverage => "Gleitender Durchschnitt",
        _ => "Linear",
    };

    /// <summary>
    /// An explicit marker wins, and one with symbol None suppresses markers completely. Without
    /// one, scatter series and marker-style radar series get a 5-point circle, and every other
    /// series gets none.
    /// </summary>
    private ChartMarker? EffectiveMarker(ChartSeries series)
    {
        var explicitMarker = series.Marker;
        if (explicitMarker is not null)
        {
            return explicitMarker.Symbol == ChartMarkerSymbol.None ? null : explicitMarker;
        }

        var kind = KindOf(series);
        if (kind == ChartKind.Scatter || (kind == ChartKind.Radar && RadarStyle == ChartRadarStyle.Marker))
        {
            return new ChartMarker(ChartMarkerSymbol.Circle, 5, null, null);
        }

        return null;
    }

    /// <summary>
    /// Each entry's width is 13 points of swatch and spacing plus its text, and 8 more for a line
    /// swatch. Side legends are at most half the area wide and are stacked downward from a start
    /// that vertically centres the block, or from the top for TopRight. Rows that would fall below
    /// the area are dropped. Top and bottom legends run in one centred row with 12-point gaps and
    /// stop once past the right edge.
    /// </summary>
    private Box DrawLegend(IZeichenflaeche canvas, Box area, ChartLegendPosition position, List<LegendItem> items)
    {
        if (items.Count == 0)
        {
            return area;
        }

        const double rowHeight = 12.6;
        var measured = items.Select(i => (Item: i, Width: 13 + TextWidth(i.Name, LegendSize) + (i.AsLine ? 8 : 0))).ToList();
        switch (position)
        {
            case ChartLegendPosition.Left:
            case ChartLegendPosition.Right:
            case ChartLegendPosition.TopRight:
            {
                double width = Math.Min(measured.Max(m => m.Width), area.W / 2);
                double x = position == ChartLegendPosition.Left ? area.X : area.Right - width;
                // For example, 3 rows in an area from 0 to 200 start at (0 + 200 + 37.8) / 2 =
                // 118.9, giving rows at 106.3, 93.7 and 81.1 — a block centred on 100.
                double y = position == ChartLegendPosition.TopRight ? area.Top : (area.Y + area.Top + (items.Count * rowHeight)) / 2;
                foreach (var (item, _) in measured)
                {
                    y -= rowHeight;
                    if (y < area.Y)
                    {
                        break;
                    }

                    DrawLegendItem(canvas, item, x, y, rowHeight);
                }

                // The legend's width plus 4 is removed from the side it sits on. TopRight takes it
                // from the right, like Right.
                return position == ChartLegendPosition.Left
                    ? area with { X = area.X + width + 4, W = area.W - width - 4 }
                    : area with { W = area.W - width - 4 };
            }
            default:
            {
                double total = measured.Sum(m => m.Width) + ((items.Count - 1) * 12);
                double x = area.X + Math.Max(0, (area.W - total) / 2);
                double y = position == ChartLegendPosition.Top ? area.Top - rowHeight : area.Y;
                foreach (var (item, width) in measured)
                {
                    if (x > area.Right)
                    {
                        break;
                    }

                    DrawLegendItem(canvas, item, x, y, rowHeight);
                    x += width + 12;
                }

                // A top legend takes a row plus 4 from the area's top. Any other position in this
                // branch takes it from the bottom by raising Y.
                return position == ChartLegendPosition.Top
                    ? area with { H = area.H - rowHeight - 4 }
                    : area with { Y = area.Y + rowHeight + 4, H = area.H - rowHeight - 4 };
            }
        }
    }

    /// <summary>
    /// A line swatch is 14 points long at mid-row, thin and dashed for trendlines, with its marker
    /// capped at 6 points and centred on it; the text then starts 18 points in. A box swatch is 7 ×
    /// 7, vertically centred, with the text 10 points in. The text frame is 2 points wider than the
    /// measured name.
    /// </summary>
    private void DrawLegendItem(IZeichenflaeche canvas, LegendItem item, double x, double rowBottom, double rowHeight)
    {
        double textX = x + 10;
        double textY = rowBottom + (rowHeight / 2);
        if (item.AsLine)
        {
            // Save/Restore limits the dash pattern and width to the swatch, so later strokes are
            // not dashed.
            canvas.Save();
            canvas.SetStrokeColor(item.Color);
            canvas.SetLineWidth(item.Dashed ? 1.0 : 2.0);
            if (item.Dashed)
            {
                canvas.SetDashPattern(new[] { 1.5d, 1.5d }, 0);
            }

            canvas.DrawLine(x, textY, x + 14, textY);
            canvas.Restore();
            if (item.Marker is { } marker)
            {
                DrawMarker(canvas, marker with { Size = Math.Min(marker.Size, 6) }, x + 7, textY, item.Color);
            }

            textX = x + 18;
        }
        else
        {
            canvas.SetFillColor(item.Color);
            canvas.DrawRectangle(x, rowBottom + (rowHeight - 7) / 2, 7, 7, true, false);
        }

        var text = new TextFrame(
            new[] { new StyledRun(item.Name, new TextStyle(StandardFont.Helvetica, LegendSize)) },
            new TextStyle(StandardFont.Helvetica, LegendSize))
        {
            FrameSize = new Size(Math.Max(1, TextWidth(item.Name, LegendSize) + 2), rowHeight),
            X = textX,
            Y = rowBottom,
        };

        try
        {
            text.Draw(canvas, 0, 0);
        }
        catch (ArgumentException)
        {
            // An unencodable name — keeping the chart is better than failing.
        }
    }

    /// <summary>
    /// The size is clamped to 1–72 with 5 as the default, and fill and stroke default to the series
    /// colour. The canvas state is saved and restored around it, so markers leave colours and width
    /// unchanged for the caller. Dot is a filled circle at half size, Dash a 1.5-point-high bar,
    /// and Star the two diagonals of X plus a vertical stroke.
    /// </summary>
    private void DrawMarker(IZeichenflaeche canvas, ChartMarker marker, double cx, double cy,
        IReadOnlyList<double> seriesColor)
    {
        double size = double.IsFinite(marker.Size) ? Math.Clamp(marker.Size, 1, 72) : 5;
        double half = size / 2;
        var fill = marker.Fill ?? seriesColor;
        var stroke = marker.Stroke ?? seriesColor;
        canvas.Save();
        canvas.SetFillColor(fill);
        canvas.SetStrokeColor(stroke);
        canvas.SetLineWidth(0.75);
        switch (marker.Symbol)
        {
            case ChartMarkerSymbol.Circle:
                canvas.DrawEllipse(cx - half, cy - half, size, size, fill: true, stroke: true);
                break;
            case ChartMarkerSymbol.Dot:
                canvas.DrawEllipse(cx - (half / 2), cy - (half / 2), half, half, fill: true, stroke: false);
                break;
            case ChartMarkerSymbol.Square:
                canvas.DrawRectangle(cx - half, cy - half, size, size, fill: true, stroke: true);
                break;
            case ChartMarkerSymbol.Diamond:
                // The path calls return the canvas, so a closed shape is built in one chain and
                // filled then outlined.
                canvas.MoveTo(cx, cy + half).LineTo(cx + half, cy).LineTo(cx, cy - half)
                    .LineTo(cx - half, cy).ClosePath().FillThenStrokePath();
                break;
            case ChartMarkerSymbol.Triangle:
                canvas.MoveTo(cx, cy + half).LineTo(cx + half, cy - half).LineTo(cx - half, cy - half)
                    .ClosePath().FillThenStrokePath();
                break;
            case ChartMarkerSymbol.X:
                canvas.DrawLine(cx - half, cy - half, cx + half, cy + half);
                canvas.DrawLine(cx - half, cy + half, cx + half, cy - half);
                break;
            case ChartMarkerSymbol.Star:
                canvas.DrawLine(cx - half, cy - half, cx + half, cy + half);
                canvas.DrawLine(cx - half, cy + half, cx + half, cy - half);
                canvas.DrawLine(cx, cy - half, cx, cy + half);
                break;
            case ChartMarkerSymbol.Plus:
                canvas.DrawLine(cx - half, cy, cx + half, cy);
                canvas.DrawLine(cx, cy - half, cx, cy + half);
                break;
            case ChartMarkerSymbol.Dash:
                canvas.DrawRectangle(cx - half, cy - 0.75, size, 1.5, fill: true, stroke: false);
                break;
        }

        canvas.Restore();
    }

    /// <summary>
    /// Labels set on the series replace the chart-wide ones. A set that shows nothing counts as no
    /// labels, so callers need only one null check.
    /// </summary>
    private ChartDataLabels? LabelsOf(ChartSeries series)
    {
        var labels = series.DataLabels ?? DataLabels;
        return labels is not null && labels.ShowsAnything ? labels : null;
    }

    /// <summary>
    /// Joins the requested parts with ", " in a fixed order: series name, category, value, share.
    /// For example, name and value give "Sales, 42". The value uses the labels' own format or else
    /// the axis format, and the share is a fraction printed with "0%". A NaN value or share leaves
    /// that part out.
    /// </summary>
    private string LabelText(ChartDataLabels labels, ChartSeries series, int point, double value, double share,
        string? axisFormat)
    {
        var parts = new List<string>(4);
        if (labels.ShowSeriesName && !string.IsNullOrEmpty(series.Name))
        {
            parts.Add(series.Name);
        }

        if (labels.ShowCategory && point < Categories.Count && !string.IsNullOrEmpty(Categories[point]))
        {
            parts.Add(Categories[point]);
        }

        if (labels.ShowValue && double.IsFinite(value))
        {
            parts.Add(ChartNumberFormat.Format(value, labels.NumberFormat ?? axisFormat));
        }

        if (labels.ShowPercent && double.IsFinite(share))
        {
            parts.Add(ChartNumberFormat.Format(share, "0%"));
        }

        return string.Join(", ", parts);
    }

    /// <summary>One resolved drawing plane: the plot rectangle plus the mapping
    /// from category/value onto it. Everything downstream stays independent of
    /// which way the categories are laid out.</summary>
    private sealed class Plane
    {
        /// <summary>
        /// Plot rectangle after margins and 3-D depth. All series, gridlines and tick marks are
        /// placed inside it.
        /// </summary>
        public required Box Plot { get; init; }

        /// <summary>
        /// Number of category bands, at least 1, so positions below never divide by zero.
        /// </summary>
        public required int Categories { get; init; }

        /// <summary>
        /// True for horizontal bar charts. Categories then run up the y axis and values along x,
        /// and every position method swaps its roles.
        /// </summary>
        public required bool Horizontal { get; init; }

        /// <summary>
        /// Whether points sit in the middle of their bands rather than on band edges.
        /// </summary>
        public required bool Between { get; init; }

        public required bool CategoryReversed { get; init; }

        /// <summary>
        /// The value scales of the two axes. ScaleFor picks one from the series' Secondary flag.
        /// </summary>
        public required ChartAxisScale Primary { get; init; }

        public required ChartAxisScale SecondaryScale { get; init; }

        /// <summary>Present only for numeric category axes (scatter/bubble).</summary>
        public ChartAxisScale? X { get; init; }

        /// <summary>Depth of a 3-D view in device points (0 for a flat chart).</summary>
        public double DepthX { get; init; }

        /// <summary>
        /// Offset of the back wall in y. It pairs with DepthX, and both are 0 for a flat chart,
        /// which callers test to skip the 3-D faces.
        /// </summary>
        public double DepthY { get; init; }

        public ChartAxisScale ScaleFor(ChartSeries s) => s.Secondary ? SecondaryScale : Primary;

        /// <summary>Position of a value along the value axis.</summary>
        public double ValuePos(ChartAxisScale scale, double value)
        {
            // The scale's Fraction gives the share of the plot length. It is laid along x for
            // horizontal bars and along y otherwise.
            return Horizontal
                ? Plot.X + (Plot.W * scale.Fraction(value))
                : Plot.Y + (Plot.H * scale.Fraction(value));
        }

        /// <summary>Position of a category band (<paramref name="index"/> is 0-based).</summary>
        public double CategoryPos(double index)
        {
            // Reversal mirrors the index, so index 1 of 4 becomes 2. Between (or a single
            // category): 4 bands over 200 points put index 1 at 1.5 × 50 = 75. On edges, the first
            // and last indexes touch the ends, so index 1 sits at 200 / 3 = 66.7.
            double i = CategoryReversed ? Categories - 1 - index : index;
            double length = Horizontal ? Plot.H : Plot.W;
            double origin = Horizontal ? Plot.Y : Plot.X;
            if (Between || Categories <= 1)
            {
                return origin + ((i + 0.5) * length / Math.Max(1, Categories));
            }

            return origin + (i * length / (Categories - 1));
        }

        /// <summary>Width of one category band in plot points.</summary>
        public double SlotSize => (Horizontal ? Plot.H : Plot.W) / Math.Max(1, Categories);

        /// <summary>A point of a value series, placed by its category and value.</summary>
        public (double X, double Y) At(ChartAxisScale scale, double category, double value)
        {
            // Scatter and bubble planes place x through the numeric X scale. Other planes use the
            // category position, which may be fractional. The pair is swapped for horizontal bars.
            double across = X is { } xs ? Plot.X + (Plot.W * xs.Fraction(category)) : CategoryPos(category);
            double along = ValuePos(scale, value);
            return Horizontal ? (along, across) : (across, along);
        }
    }

    /// <summary>
    /// X and Y are the bottom-left corner, so Top is Y + H.
    /// </summary>
    private readonly record struct Box(double X, double Y, double W, double H)
    {
        public double Right => X + W;

        public double Top => Y + H;
    }

    private sealed record LegendItem(string Name, IReadOnlyList<double> Color, bool AsLine, ChartMarker? Marker, bool Dashed);

    /// <summary>The tick marks a c:majorTickMark value reserves room for.</summary>
    internal static (double Outer, double Inner) TickExtent(ChartTickMark mark) => mark switch
    {
        ChartTickMark.Outside => (4, 0),
        ChartTickMark.Inside => (0, 4),
        ChartTickMark.Cross => (4, 4),
        _ => (0, 0),
    };

    /// <summary>
    /// Computes the scales and axis labels first, because their widths decide the margins. Then it
    /// fits the plot, optionally shrinks it for 3-D depth, and draws in layers: gridlines, areas,
    /// bars per axis, high-low lines, lines, XY series, trendlines and error bars, axis lines,
    /// ticks, tick labels, axis titles, and finally the queued data labels.
    /// </summary>
    private void DrawCartesian(IZeichenflaeche canvas, Box area)
    {
        int categories = CategoryCountExtended();
        // Only a chart whose own kind is bar turns horizontal. Series that override the kind
        // follow the swapped plane too.
        bool horizontalBars = Kind == ChartKind.Bar && BarDirection == ChartBarDirection.Bar;
        bool valueSeries = Series.Any(s =>
        {
            var kind = KindOf(s);
            return kind is ChartKind.Scatter or ChartKind.Bubble;
        });
        var category = CategoryAxis ?? new ChartAxis();
        var value = ValueAxis ?? new ChartAxis();
        var secondary = SecondaryValueAxis ?? new ChartAxis();
        bool hasSecondary = Series.Any(s => s.Secondary);
        bool threeD = View3D is not null;
        bool percent = Grouping == ChartGrouping.PercentStacked;

        // A 100 % stacked chart without an explicit scale spans exactly 0–100 %.
        var (primaryMin, primaryMax) = ValueRange(false, categories);
        // The values 0–1 stand for 0–100 %, matching StackRange's normalised spans. An explicit
        // positive major unit is kept, otherwise ticks fall every 10 %.
        var primary = percent && value.Min is null && value.Max is null && value.LogBase is null
            ? new ChartAxisScale(0, 1, value.MajorUnit is > 0 ? value.MajorUnit.Value : 0.1,
                0.02, null, value.Reversed)
            : ChartAxisScale.Compute(primaryMin, primaryMax, value, pad: !threeD);

        var (secMin, secMax) = ValueRange(true, categories);
        var secondaryScale = ChartAxisScale.Compute(secMin, secMax, secondary, pad: !threeD);

        // Percent-stacked charts default their value labels to "0%" unless the axis names a
        // format.
        string? valFormat = value.NumberFormat ?? (percent ? "0%" : null);

        // Category X axis for scatter/bubble — found before the size pass, which
        // needs its width to reserve.
        ChartAxisScale? xScale = null;
        // The X range reads every series, not only the scatter and bubble ones, each capped at
        // MaxPoints. With no finite x the range falls back to 0–1.
        if (valueSeries)
        {
            double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
            foreach (var s in Series)
            {
                for (int i = 0; i < Math.Min(MaxPoints, s.Values.Count); i++)
                {
                    double x = XOf(s, i);
                    if (double.IsFinite(x))
                    {
                        xMin = Math.Min(xMin, x);
                        xMax = Math.Max(xMax, x);
                    }
                }
            }

            xScale = ChartAxisScale.Compute(double.IsFinite(xMin) ? xMin : 0, double.IsFinite(xMax) ? xMax : 1,
                category, pad: true);
        }

        var primaryTicks = primary.MajorTicks();
        // A deleted axis yields an empty label list. That both hides the labels and shrinks its
        // margin below.
        var primaryLabels = value.Deleted
            ? new List<string>()
            : primaryTicks.Select(t => ChartNumberFormat.Format(t, valFormat)).ToList();
        var secondaryTicks = secondaryScale.MajorTicks();
        var secondaryLabels = hasSecondary && !secondary.Deleted
            ? secondaryTicks.Select(t => ChartNumberFormat.Format(t, secondary.NumberFormat)).ToList()
            : new List<string>();
        // Category labels are the X scale's ticks for a numeric axis. Otherwise there is one name
        // per category, padded with empty strings when there are fewer names than categories.
        var categoryLabels = category.Deleted
            ? new List<string>()
            : xScale is not null
                ? xScale.MajorTicks().Select(t => ChartNumberFormat.Format(t, category.NumberFormat)).ToList()
                : Enumerable.Range(0, categories)
                    .Select(i => i < Categories.Count ? Categories[i] : string.Empty).ToList();

        // Vertical space for an axis title line and a tick-label row. top reserves half a label so
        // the highest tick label is not clipped.
        double titleLine = LabelSize * 1.3 + 2;
        double lineHeight = LabelSize + 4;
        double top = (LabelSize / 2) + 1;

        double MaxWidth(IEnumerable<string> texts) =>
            texts.Select(t => TextWidth(t, LabelSize)).DefaultIfEmpty(0).Max();

        // The left margin holds the labels beside the plot, the bottom margin
        // those below it, plus the axis titles.
        double left, bottom, right;
        // For example, in a vertical chart whose widest value label is 20 points at size 8, with a
        // value title, left = 24 + 12.4 = 36.4. The right margin holds secondary labels when
        // present. Otherwise it is half the last numeric X label, so that label is not cut, and at
        // least 4.
        if (horizontalBars)
        {
            left = (categoryLabels.Count > 0 ? MaxWidth(categoryLabels) + 4 : 2) + (category.Title is null ? 0 : titleLine);
            bottom = (primaryLabels.Count > 0 ? lineHeight : 2) + (value.Title is null ? 0 : titleLine);
            right = Math.Max(4, primaryLabels.Count > 0 ? TextWidth(primaryLabels[^1], LabelSize) / 2 : 4);
        }
        else
        {
            left = (primaryLabels.Count > 0 ? MaxWidth(primaryLabels) + 4 : 2) + (value.Title is null ? 0 : titleLine);
            bottom = (categoryLabels.Count > 0 ? lineHeight : 2) + (category.Title is null ? 0 : titleLine);
            right = secondaryLabels.Count > 0
                ? MaxWidth(secondaryLabels) + 4 + (secondary.Title is null ? 0 : titleLine)
                : Math.Max(4, categoryLabels.Count > 0 && xScale is not null ? TextWidth(categoryLabels[^1], LabelSize) / 2 : 4);
        }

        double plotW = area.W - left - right;
        double plotH = area.H - top - bottom;

        // In 3-D the far wall is drawn displaced by the depth offset, so the
        // plot shrinks by that displacement. DepthX/DepthY are that displacement.
        double depthX = 0, depthY = 0;
        if (threeD && View3D is { } view3D)
        {
            // A non-finite rotation falls back to 15° for x and 20° for y. X is clamped to ±90°
            // and y to 0–90° before the sine.
            double sx = Math.Sin(Math.Clamp(double.IsFinite(view3D.RotationX) ? view3D.RotationX : 15, -90, 90) * Math.PI / 180);
            double sy = Math.Sin(Math.Clamp(double.IsFinite(view3D.RotationY) ? view3D.RotationY : 20, 0, 90) * Math.PI / 180);
            double advance = horizontalBars ? plotH : plotW;
            // For example, a vertical 300 × 200 plot with 5 categories and the default view gives
            // depth = min(300 / 5 × 0.25, 200 / 4) = 15. That makes depthX ≈ 15 × sin 20° × 0.6 ≈
            // 3.1 and depthY ≈ 15 × sin 15° × 0.6 ≈ 2.3.
            double depth = Math.Min(advance / Math.Max(1, categories) * 0.25
                    * Math.Clamp(double.IsFinite(view3D.DepthPercent) ? view3D.DepthPercent : 100, 20, 2000) / 100,
                Math.Min(plotW, plotH) / 4);
            depthX = depth * Math.Abs(sy) * 0.6;
            depthY = depth * Math.Abs(sx) * 0.6;
            plotW -= depthX;
            plotH -= depthY;
        }

        // When margins and depth leave 2 points or less, only the title and legend appear.
        if (plotW <= 2 || plotH <= 2)
        {
            return;
        }

        var plotBox = new Box(area.X + left, area.Y + bottom, plotW, plotH);
        var plane = new Plane
        {
            Plot = plotBox,
            Categories = Math.Max(1, categories),
            Horizontal = horizontalBars,
            Between = category.BetweenCategories,
            CategoryReversed = category.Reversed,
            Primary = primary,
            SecondaryScale = secondaryScale,
            X = xScale,
            DepthX = depthX,
            DepthY = depthY,
        };
        var plot = plane.Plot;

        double crossValue = CrossValue(primary, value);
        // Gridlines come first, so every series is painted over them.
        DrawGridlines(canvas, plane, value, category, xScale);

        // Data labels from every series are collected here and drawn at the end, so no later bar
        // or line covers them.
        var jobs = new List<(string Text, double X, double Y, bool Centered)>();
        var areas = new List<int>();
        var bars = new List<int>();
        var lines = new List<int>();
        var bubbles = new List<int>();
        // Series are grouped by effective kind, so each layer is drawn in one pass. Stock series
        // join the lines. Any kind not listed falls into no group and is not drawn on this plane.
        for (int s = 0; s < Series.Count; s++)
        {
            switch (KindOf(Series[s]))
            {
                case ChartKind.Area:
                    areas.Add(s);
                    break;
                case ChartKind.Bar:
                    bars.Add(s);
                    break;
                case ChartKind.Line:
                case ChartKind.Stock:
                    lines.Add(s);
                    break;
                case ChartKind.Scatter:
                case ChartKind.Bubble:
                    bubbles.Add(s);
                    break;
            }
        }

        // Areas are filled first, so bars, lines and markers stay visible over them.
        DrawAreas(canvas, plane, areas, value, secondary, jobs, valFormat);

        // Column groups are laid out independently for each value axis.
        foreach (var group in new[] { false, true })
        {
            var members = bars.Where(s => Series[s].Secondary == group).ToList();
            if (members.Count > 0)
            {
                var groupScale = group ? secondaryScale : primary;
                // Each axis's bars grow from where the other axis crosses that axis's own scale.
                DrawBars(canvas, plane, members, groupScale,
                    CrossValue(groupScale, group ? secondary : value), jobs, valFormat);
            }
        }

        if (Kind == ChartKind.Stock || HighLowLines)
        {
            // Drawn before the lines, so the price markers sit over the high-low strokes.
            DrawHighLow(canvas, plane, lines);
        }

        DrawLines(canvas, plane, lines, jobs, valFormat);
        DrawXy(canvas, plane, bubbles, jobs, valFormat);
        DrawTrendsAndErrors(canvas, plane);

        canvas.SetStrokeColor(AxisColor);
        canvas.SetLineWidth(0.75);
        // The category axis line lies at the value axis's crossing point, not always at the plot
        // edge. A 20–80 scale therefore puts it at 20, the bottom.
        double cross = plane.ValuePos(primary, crossValue);
        if (!category.Deleted && category.LineVisible)
        {
            if (horizontalBars)
            {
                canvas.DrawLine(cross, plot.Y, cross, plot.Top);
            }
            else
            {
                canvas.DrawLine(plot.X, cross, plot.Right, cross);
            }
        }

        if (!value.Deleted && value.LineVisible)
        {
            if (horizontalBars)
            {
                canvas.DrawLine(plot.X, plot.Y, plot.Right, plot.Y);
            }
            else
            {
                canvas.DrawLine(plot.X, plot.Y, plot.X, plot.Top);
            }
        }

        // The secondary axis line is on the right edge, and only for vertical layouts. Horizontal
        // bars get no secondary axis line.
        if (hasSecondary && !secondary.Deleted && secondary.LineVisible && !horizontalBars)
        {
            canvas.DrawLine(plot.Right, plot.Y, plot.Right, plot.Top);
        }

        DrawTickMarks(canvas, plane, value, category, secondary, hasSecondary, cross);

        // The label and tick lists have the same length unless the axis is deleted, in which case
        // the label list is empty and the loop does nothing.
        for (int i = 0; i < primaryLabels.Count; i++)
        {
            double pos = plane.ValuePos(primary, primaryTicks[i]);
            string label = primaryLabels[i];
            if (horizontalBars)
            {
                Text(canvas, label, pos - TextWidth(label, LabelSize) / 2, plot.Y - LabelSize - 2, LabelSize);
            }
            else
            {
                Text(canvas, label, plot.X - 3 - TextWidth(label, LabelSize), pos - (LabelSize * 0.35), LabelSize);
            }
        }

        for (int i = 0; i < secondaryLabels.Count; i++)
        {
            double pos = plane.ValuePos(secondaryScale, secondaryTicks[i]);
            Text(canvas, secondaryLabels[i], plot.Right + 3, pos - (LabelSize * 0.35), LabelSize);
        }

        if (xScale is not null)
        {
            var ticks = xScale.MajorTicks();
            // X labels sit just below the crossing line, but never below the area bottom.
            double plotBottom = Math.Max(area.Y, cross - LabelSize - 2);
            for (int i = 0; i < Math.Min(ticks.Count, categoryLabels.Count); i++)
            {
                double pos = plot.X + (plot.W * xScale.Fraction(ticks[i]));
                Text(canvas, categoryLabels[i], pos - TextWidth(categoryLabels[i], LabelSize) / 2, plotBottom, LabelSize);
            }
        }
        else if (categoryLabels.Count > 0)
        {
            // Horizontal bars put their names right-aligned left of the crossing point or the plot
            // edge, whichever is further left. Vertical charts put them under the crossing line,
            // clamped to the area.
            double baseline = horizontalBars
                ? Math.Min(cross, plot.X)
                : Math.Max(area.Y, cross - LabelSize - 2);
            for (int i = 0; i < categories; i++)
            {
                string label = categoryLabels[i];
                double pos = plane.CategoryPos(i);
                if (horizontalBars)
                {
                    Text(canvas, label, baseline - 3 - TextWidth(label, LabelSize), pos - (LabelSize * 0.35), LabelSize);
                }
                else
                {
                    Text(canvas, label, pos - (TextWidth(label, LabelSize) / 2), baseline, LabelSize);
                }
            }
        }

        string valueTitle = value.Title!;
        string categoryTitle = category.Title!;
        // The left margin's title is rotated and the bottom margin's title is centred. Which axis
        // owns which swaps with the layout.
        string widthTitle = horizontalBars ? categoryTitle : valueTitle;
        string heightTitle = horizontalBars ? valueTitle : categoryTitle;
        if (!string.IsNullOrEmpty(widthTitle))
        {
            TextRotated(canvas, widthTitle, area.X + (LabelSize * 0.65), plot.Y + (plot.H / 2), LabelSize);
        }

        if (!string.IsNullOrEmpty(heightTitle))
        {
            TextCentered(canvas, heightTitle, plot.X + (plot.W / 2), area.Y + (LabelSize * 0.65), LabelSize);
        }

        // The secondary title is drawn only when secondary labels exist, because only then was
        // right-hand room reserved for it.
        if (!string.IsNullOrEmpty(secondary.Title) && secondaryLabels.Count > 0)
        {
            TextRotated(canvas, secondary.Title!, area.Right - (LabelSize * 0.65), plot.Y + (plot.H / 2), LabelSize);
        }

        // Data labels go on top of everything else.
        foreach (var (text, x, y, centered) in jobs)
        {
            // Centred labels come from bars and areas. The others, placed beside a point, start at
            // x with their baseline lowered by 0.35 × size.
            if (centered)
            {
                TextCentered(canvas, text, x, y, LabelSize);
            }
            else
            {
                Text(canvas, text, x, y - (LabelSize * 0.35), LabelSize);
            }
        }
    }

    /// <summary>
    /// Across draws a full-width or full-height line at pos. When the axis that pos measures is
    /// horizontal the line is vertical, otherwise horizontal. In 3-D, value gridlines and category
    /// band lines are shifted onto the back wall, while numeric X gridlines stay unshifted.
    /// </summary>
    private void DrawGridlines(IZeichenflaeche canvas, Plane plane, ChartAxis valAxis, ChartAxis catAxis,
        ChartAxisScale? xScale)
    {
        var plot = plane.Plot;

        void Across(double pos, bool alongValue, double dx, double dy)
        {
            if (plane.Horizontal == alongValue)
            {
                canvas.DrawLine(pos + dx, plot.Y + dy, pos + dx, plot.Top + dy);
            }
            else
            {
                canvas.DrawLine(plot.X + dx, pos + dy, plot.Right + dx, pos + dy);
            }
        }

        canvas.SetLineWidth(0.75);

        // In 3-D the value gridlines lie on the back wall, moved by the depth offset.
        double dx = plane.DepthX;
        double dy = plane.DepthY;
        if (valAxis.MinorGridlines)
        {
            canvas.SetStrokeColor(MinorGridColor);
            foreach (double tick in plane.Primary.MinorTicks())
            {
                Across(plane.ValuePos(plane.Primary, tick), true, dx, dy);
            }
        }

        if (valAxis.MajorGridlines)
        {
            canvas.SetStrokeColor(GridColor);
            foreach (double tick in plane.Primary.MajorTicks())
            {
                double pos = plane.ValuePos(plane.Primary, tick);
                Across(pos, true, dx, dy);

                // In 3-D the gridline continues across the side wall to the front.
                if (dx != 0 || dy != 0)
                {
                    if (plane.Horizontal)
                    {
                        canvas.DrawLine(pos, plot.Y, pos + dx, plot.Y + dy);
                    }
                    else
                    {
                        canvas.DrawLine(plot.X, pos, plot.X + dx, pos + dy);
                    }
                }
            }
        }

        if (xScale is not null)
        {
            if (catAxis.MinorGridlines)
            {
                canvas.SetStrokeColor(MinorGridColor);
                foreach (double tick in xScale.MinorTicks())
                {
                    Across(plot.X + (plot.W * xScale.Fraction(tick)), false, 0, 0);
                }
            }

            if (catAxis.MajorGridlines)
            {
                canvas.SetStrokeColor(GridColor);
                foreach (double tick in xScale.MajorTicks())
                {
                    Across(plot.X + (plot.W * xScale.Fraction(tick)), false, 0, 0);
                }
            }
        }
        else if (catAxis.MajorGridlines || catAxis.MinorGridlines)
        {
            // Category bands have no finer ticks than their boundaries.
            canvas.SetStrokeColor(GridColor);
            double origin = plane.Horizontal ? plot.Y : plot.X;
            // Categories + 1 lines mark both outer edges and every boundary between bands.
            for (int i = 0; i <= plane.Categories; i++)
            {
                Across(origin + (i * plane.SlotSize), false, dx, dy);
            }
        }
    }

    /// <summary>Tick marks — short strokes across each axis line.</summary>
    private void DrawTickMarks(IZeichenflaeche canvas, Plane plane, ChartAxis valAxis, ChartAxis catAxis,
        ChartAxis secAxis, bool hasSecondary, double crossPos)
    {
        // TickExtent gives 4 points outward for Outside, 4 inward for Inside, both for Cross, and
        // none otherwise. Value ticks sit on the plot's left (or bottom) edge, so an Outside tick
        // runs from plot.X − 4 to plot.X. Category ticks sit on the crossing line at band
        // boundaries or numeric X ticks. Secondary ticks appear only on vertical layouts.
        var plot = plane.Plot;
        var (outer, inner) = TickExtent(valAxis.MajorTickMark);
        if (!valAxis.Deleted && (outer > 0 || inner > 0))
        {
            foreach (double tick in plane.Primary.MajorTicks())
            {
                double pos = plane.ValuePos(plane.Primary, tick);
                if (plane.Horizontal)
                {
                    canvas.DrawLine(pos, plot.Y - outer, pos, plot.Y + inner);
                }
                else
                {
                    canvas.DrawLine(plot.X - outer, pos, plot.X + inner, pos);
                }
            }
        }

        var (secOuter, secInner) = TickExtent(secAxis.MajorTickMark);
        if (hasSecondary && !secAxis.Deleted && !plane.Horizontal && (secOuter > 0 || secInner > 0))
        {
            foreach (double tick in plane.SecondaryScale.MajorTicks())
            {
                double pos = plane.ValuePos(plane.SecondaryScale, tick);
                canvas.DrawLine(plot.Right - secInner, pos, plot.Right + secOuter, pos);
            }
        }

        var (catOuter, catInner) = TickExtent(catAxis.MajorTickMark);
        if (!catAxis.Deleted && (catOuter > 0 || catInner > 0))
        {
            var positions = new List<double>();
            if (plane.X is { } xScale)
            {
                positions.AddRange(xScale.MajorTicks().Select(t => plot.X + (plot.W * xScale.Fraction(t))));
            }
            else
            {
                double origin = plane.Horizontal ? plot.Y : plot.X;
                for (int i = 0; i <= plane.Categories; i++)
                {
                    positions.Add(origin + (i * plane.SlotSize));
                }
            }

            foreach (double pos in positions)
            {
                if (plane.Horizontal)
                {
                    canvas.DrawLine(crossPos - catOuter, pos, crossPos + catInner, pos);
                }
                else
                {
                    canvas.DrawLine(pos, crossPos - catOuter, pos, crossPos + catInner);
                }
            }
        }
    }

    private void DrawBars(IZeichenflaeche canvas, Plane plane, List<int> group, ChartAxisScale scale,
        double cross, List<(string Text, double X, double Y, bool Centered)> labelJobs, string? valFormat)
    {
        // The first member decides stacking for the whole group. All members share the chart's
        // kind, so the result is the same for each.
        bool stacked = Stacks(Series[group[0]]);
        // Gap and overlap arrive as percentages and are turned into fractions of a bar width: the
        // gap is clamped to 0–5 and the overlap to −1 to 1.
        double gap = Math.Clamp((double.IsFinite(GapWidth ?? double.NaN) ? GapWidth!.Value : 150) / 100, 0, 5);
        double overlap = Math.Clamp((double.IsFinite(Overlap ?? double.NaN)
            ? Overlap!.Value
            : (stacked ? 100 : 0)) / 100, -1, 1);
        int n = group.Count;
        // Clustered bars take n − (n − 1) × overlap widths. For example, 2 series with no overlap
        // and the default 1.5 gap give width = slot / 3.5, which is 20 in a 70-point slot, at
        // offsets 15 and 35. Stacked bars take one width: slot / 2.5, or 28 here, at offset 21.
        // The 0.1 floor keeps the width finite.
        double step = stacked ? 1 : (n - ((n - 1) * overlap));
        double slot = plane.SlotSize;
        double width = slot / Math.Max(0.1, step + gap);
        // Varied colours apply only when the chart has a single series.
        bool vary = VaryColors && Series.Count == 1;

        for (int c = 0; c < plane.Categories; c++)
        {
            double center = plane.CategoryPos(c);
            double start = center - (slot / 2);
            for (int b = 0; b < n; b++)
            {
                int i = group[b];
                var series = Series[i];
                double raw = Value(series.Values, c);
                if (!double.IsFinite(raw))
                {
                    continue;
                }

                double from, to;
                if (stacked)
                {
                    (from, to) = StackRange(i, c);
                }
                else
                {
                    // Unstacked bars span from the crossing value to the value, so negative values
                    // extend below the crossing.
                    from = cross;
                    to = raw;
                }

                double start0 = plane.ValuePos(scale, from);
                double end0 = plane.ValuePos(scale, to);

                // Columns step along the category axis; bars keep the exact mirror.
                double offset = width * gap / 2 + (stacked ? 0 : b * width * (1 - overlap));
                double along = Math.Min(start0, end0);
                double thickness = Math.Abs(end0 - start0);
                var color = PointColor(series, i, c, vary);
                (double X, double Y, double W, double H) bar = plane.Horizontal
                    ? (along, start + offset, thickness, width)
                    : (start + offset, along, width, thickness);
                // A zero-length bar draws nothing, but its label is still queued.
                if (thickness > 0)
                {
                    DrawBox(canvas, bar.X, bar.Y, bar.W, bar.H, color,
                        series.OutlineColor, plane.DepthX, plane.DepthY);
                }

                var labels = LabelsOf(series);
                if (labels is not null)
                {
                    string text = LabelText(labels, series, c, raw, double.NaN, valFormat);
                    // Position 0 means unset. The default is centred in stacked bars and beyond
                    // the end otherwise. `up` flips the inside/outside offsets for bars pointing
                    // down or left. OutsideEnd on horizontal bars moves by half the text width
                    // plus 3, since the label is centred.
                    var position = labels.Position == 0 ? (stacked ? ChartLabelPosition.Center : ChartLabelPosition.OutsideEnd) : labels.Position;
                    bool up = end0 >= start0;
                    double along2 = position switch
                    {
                        ChartLabelPosition.InsideBase => start0 + ((up ? 1 : -1) * LabelSize * 0.8),
                        ChartLabelPosition.InsideEnd => end0 - ((up ? 1 : -1) * LabelSize * 0.8),
                        ChartLabelPosition.OutsideEnd => end0 + ((up ? 1 : -1) * (plane.Horizontal ? TextWidth(text, LabelSize) / 2 + 3 : LabelSize * 0.8)),
                        _ => (start0 + end0) / 2,
                    };
                    double across = offset + (width / 2);
                    labelJobs.Add(plane.Horizontal
                        ? (text, along2, start + across, true)
                        : (text, start + across, along2, true));
                }
            }
        }
    }

    /// <summary>A bar, optionally extruded by the chart's 3-D depth offset.</summary>
    private static void DrawBox(IZeichenflaeche canvas, double x, double y, double w, double h,
        IReadOnlyList<double> color, IReadOnlyList<double>? outline, double dx, double dy)
    {
        // The top face is 25 % toward white and the side face at 70 % of the colour. They extend
        // from the box's top and right edges by the depth offset, and the front rectangle, drawn
        // last, covers where they meet it.
        if (dx > 0 || dy > 0)
        {
            // Top and side faces, drawn under the front so they only show as a
            // sliver of depth. The lit/shaded tones are derived, not authored.
            canvas.SetFillColor(Shade(color, 1.25));
            canvas.MoveTo(x, y + h).LineTo(x + dx, y + h + dy).LineTo(x + w + dx, y + h + dy)
                .LineTo(x + w, y + h).ClosePath().FillPath();
            canvas.SetFillColor(Shade(color, 0.7));
            canvas.MoveTo(x + w, y).LineTo(x + w + dx, y + dy).LineTo(x + w + dx, y + h + dy)
                .LineTo(x + w, y + h).ClosePath().FillPath();
        }

        canvas.SetFillColor(color);
        if (outline is not null)
        {
            canvas.SetStrokeColor(outline);
            canvas.SetLineWidth(0.75);
            canvas.DrawRectangle(x, y, w, h, fill: true, stroke: true);
        }
        else
        {
            canvas.DrawRectangle(x, y, w, h, fill: true, stroke: false);
        }
    }

    /// <summary>
    /// Each area is one polygon along the tops, then back along the bottoms. Unstacked areas run
    /// from the crossing value, and a missing value drops to the crossing. Stacked areas take
    /// StackRange spans, where a missing value adds nothing. Labels go midway between top and
    /// bottom, and missing values get none.
    /// </summary>
    private void DrawAreas(IZeichenflaeche canvas, Plane plane, List<int> group, ChartAxis valAxis,
        ChartAxis secAxis, List<(string Text, double X, double Y, bool Centered)> labelJobs, string? valFormat)
    {
        foreach (int i in group)
        {
            var series = Series[i];
            var scale = plane.ScaleFor(series);
            var yLine = series.Secondary ? secAxis : valAxis;
            double cross = CrossValue(scale, yLine);

            // Points beyond the category count are not drawn.
            int count = Math.Min(plane.Categories, series.Values.Count);
            if (count == 0)
            {
                continue;
            }

            var top = new (double X, double Y)[count];
            var bottom = new (double X, double Y)[count];
            for (int c = 0; c < count; c++)
            {
                double raw = Value(series.Values, c);
                double from, to;
                if (!Stacks(series))
                {
                    from = cross;
                    double v = double.IsFinite(raw) ? raw : cross;
                    to = v;
                }
                else
                {
                    (from, to) = StackRange(i, c);
                }

                top[c] = plane.At(scale, c, to);
                bottom[c] = plane.At(scale, c, from);
            }

            var color = ColorOf(i);
            if (plane.DepthX > 0 || plane.DepthY > 0)
            {
                // One wall of the ribbon, drawn before the front so only its edges peek out.
                canvas.SetFillColor(Shade(color, 0.7));
                // The back copy reuses the front outline shifted by the depth, so the ribbon keeps
                // the same shape.
                Polygon(canvas, top.Select(p => (p.X + plane.DepthX, p.Y + plane.DepthY))
                    .Concat(bottom.Reverse().Select(p => (p.X + plane.DepthX, p.Y + plane.DepthY))));
                canvas.FillPath();
            }

            canvas.SetFillColor(color);
            Polygon(canvas, top.Concat(bottom.Reverse()));
            canvas.FillPath();

            var labels = LabelsOf(series);
            if (labels is not null)
            {
                for (int c = 0; c < count; c++)
                {
                    double raw = Value(series.Values, c);
                    if (!double.IsFinite(raw))
                    {
                        continue;
                    }

                    labelJobs.Add((LabelText(labels, series, c, raw, double.NaN, valFormat),
                        (top[c].X + bottom[c].X) / 2, (top[c].Y + bottom[c].Y) / 2, true));
                }
            }
        }
    }

    /// <summary>
    /// Starts the path at the first point and closes it. The caller chooses how to fill it.
    /// </summary>
    private static void Polygon(IZeichenflaeche canvas, IEnumerable<(double X, double Y)> points)
    {
        bool first = true;
        foreach (var (x, y) in points)
        {
            if (first)
            {
                canvas.MoveTo(x, y);
                first = false;
            }
            else
            {
                canvas.LineTo(x, y);
            }
        }

        canvas.ClosePath();
    }

    /// <summary>
    /// The list must be non-empty, because the first point is read unconditionally. Smoothing makes
    /// the curve pass through every point. The first segment reuses its start point as p0, and the
    /// last reuses its end point as p3, so the curve does not overshoot the ends.
    /// </summary>
    private static void Polyline(IZeichenflaeche canvas, IReadOnlyList<(double X, double Y)> points, bool smooth)
    {
        canvas.MoveTo(points[0].X, points[0].Y);
        for (int i = 1; i < points.Count; i++)
        {
            if (!smooth)
            {
                canvas.LineTo(points[i].X, points[i].Y);
                continue;
            }

            // Catmull-Rom, expressed as cubic Beziers.
            var p0 = points[Math.Max(0, i - 2)];
            var p1 = points[i - 1];
            var p2 = points[i];
            var p3 = points[Math.Min(points.Count - 1, i + 1)];
            canvas.CurveTo(p1.X + ((p2.X - p0.X) / 6), p1.Y + ((p2.Y - p0.Y) / 6),
                p2.X - ((p3.X - p1.X) / 6), p2.Y - ((p3.Y - p1.Y) / 6),
                p2.X, p2.Y);
        }
    }

    /// <summary>Joins the consecutive non-null points of a series into strokes, so a
    /// span with a missing value leaves a gap instead of a chord across it.</summary>
    private void StrokeRuns(IZeichenflaeche canvas, List<(double X, double Y)?> points, bool smooth,
        double dx = 0, double dy = 0)
    {
        // Splits the points into runs at each null. For [A, B, null, C], only A–B is stroked. C
        // alone makes no stroke, though markers still show it. dx and dy shift every point, which
        // is how the 3-D copy is drawn.
        var run = new List<(double X, double Y)>();
        void Flush()
        {
            if (run.Count >= 2)
            {
                Polyline(canvas, run.Select(p => (p.X + dx, p.Y + dy)).ToList(), smooth);
                canvas.StrokePath();
            }

            run.Clear();
        }

        foreach (var point in points)
        {
            if (point is { } p)
            {
                run.Add(p);
            }
            else
            {
                Flush();
            }
        }

        Flush();
    }

    private void DrawLines(IZeichenflaeche canvas, Plane plane, List<int> group,
        List<(string Text, double X, double Y, bool Centered)> labelJobs, string? valFormat)
    {
        // In a stock chart, only series whose own kind is Stock lose their line. Other line series
        // in the same chart still draw theirs.
        bool stockPrices = Kind == ChartKind.Stock;
        for (int gi = 0; gi < group.Count; gi++)
        {
            int i = group[gi];
            var series = Series[i];
            var scale = plane.ScaleFor(series);
            int count = Math.Min(plane.Categories, series.Values.Count);
            var points = new List<(double X, double Y)?>(count);
            for (int c = 0; c < count; c++)
            {
                double raw = Value(series.Values, c);
                if (!double.IsFinite(raw))
                {
                    points.Add(null);
                    continue;
                }

                // In a stacked line the point sits on top of the series below it.
                double v = Stacks(series) ? StackRange(i, c).Item2 : raw;
                points.Add(plane.At(scale, c, v));
            }

            var color = ColorOf(i);
            bool stockSeries = stockPrices && KindOf(series) == ChartKind.Stock;

            // Stock series show no connecting line.
            if (!series.NoLine && !stockSeries)
            {
                canvas.SetLineWidth(LineWidthOf(series));

                // The 3-D ribbon — a copy of the line, offset back by the depth —
                // is stroked first so the front line draws over it.
                if (plane.DepthX > 0 || plane.DepthY > 0)
                {
                    canvas.SetStrokeColor(Shade(color, 0.7));
                    StrokeRuns(canvas, points, series.Smooth, plane.DepthX, plane.DepthY);
                }

                canvas.SetStrokeColor(color);
                StrokeRuns(canvas, points, series.Smooth);
            }

            var marker = EffectiveMarker(series);
            // Of the stock series, only the last one in the line group gets a default dash marker,
            // and only when it has no marker of its own.
            if (stockSeries && marker is null && gi == group.Count - 1)
            {
                marker = new ChartMarker(ChartMarkerSymbol.Dash, 6, null, null);
            }

            for (int p = 0; p < points.Count; p++)
            {
                if (points[p] is not { } point)
                {
                    continue;
                }
                if (marker is not null)
                {
                    DrawMarker(canvas, marker, point.X, point.Y, color);
                }

                // Point labels default to the right of the point.
                var labels = LabelsOf(series);
                if (labels is not null)
                {
                    string text = LabelText(labels, series, p, Value(series.Values, p), double.NaN, valFormat);
                    labelJobs.Add(PointLabel(text, point, labels.Position, ChartLabelPosition.Right));
                }
            }
        }
    }

    /// <summary>A point label placed relative to its marker: <paramref name="auto"/>
    /// is the chart-type default when the series does not name one.</summary>
    private (string Text, double X, double Y, bool Centered) PointLabel(string text, (double X, double Y) p,
        ChartLabelPosition position, ChartLabelPosition auto)
    {
        // Position 0 means unset and takes the chart type's default. Above adds LabelSize because
        // y grows upwards. Left right-aligns the text 4 points before the point, and the default
        // places it 4 points after the point, left-aligned.
        var effective = position == 0 ? auto : position;
        return effective switch
        {
            ChartLabelPosition.Above => (text, p.X, p.Y + LabelSize, true),
            ChartLabelPosition.Below => (text, p.X, p.Y - LabelSize, true),
            ChartLabelPosition.Left => (text, p.X - 4 - TextWidth(text, LabelSize), p.Y, false),
            ChartLabelPosition.Center => (text, p.X, p.Y, true),
            _ => (text, p.X + 4, p.Y, false),
        };
    }

    /// <summary>Stock high–low lines: one stroke per category between the lowest
    /// and highest series of the plot.</summary>
    private void DrawHighLow(IZeichenflaeche canvas, Plane plane, List<int> group)
    {
        // Fewer than two series give nothing to connect. A stock chart with four or more series
        // uses only the second and third, as the inline note says. Otherwise every line series
        // counts, and each category gets one stroke from its lowest to its highest finite value,
        // on the scale of the first series that has one. Equal extremes draw nothing.
        if (group.Count < 2)
        {
            return;
        }

        var extremes = Kind == ChartKind.Stock && group.Count >= 4
            ? group.Skip(1).Take(2).ToList() // open-high-low-close: the high and low pair
            : group;

        canvas.SetStrokeColor(AxisColor);
        canvas.SetLineWidth(0.75);
        for (int c = 0; c < plane.Categories; c++)
        {
            double low = double.PositiveInfinity, high = double.NegativeInfinity;
            ChartAxisScale? scale = null;
            foreach (int i in extremes)
            {
                double v = Value(Series[i].Values, c);
                if (!double.IsFinite(v))
                {
                    continue;
                }

                low = Math.Min(low, v);
                high = Math.Max(high, v);
                scale ??= plane.ScaleFor(Series[i]);
            }

            if (scale is null || high <= low)
            {
                continue;
            }

            var lo = plane.At(scale, c, low);
            var hi = plane.At(scale, c, high);
            canvas.DrawLine(lo.X, lo.Y, hi.X, hi.Y);
        }
    }

    private void DrawXy(IZeichenflaeche canvas, Plane plane, List<int> group,
        List<(string Text, double X, double Y, bool Centered)> labelJobs, string? valFormat)
    {
        // The largest absolute bubble size across the group. A bubble series without sizes counts
        // as size 1.
        double sizeMax = 0;
        foreach (int i in group)
        {
            var sizes = Series[i].BubbleSizes
                ?? (KindOf(Series[i]) == ChartKind.Bubble ? new double[] { 1 } : Array.Empty<double>());
            foreach (double s in sizes)
            {
                if (double.IsFinite(s))
                {
                    sizeMax = Math.Max(sizeMax, Math.Abs(s));
                }
            }
        }

        // The diameter given to the largest size. For example, a 400 × 300 plot at scale 100 gives
        // 75, and a bubble of size 25 against a maximum of 100 then gets 75 × √0.25 = 37.5.
        double minDiameter = Math.Min(plane.Plot.W, plane.Plot.H) * 0.25
            * Math.Clamp(double.IsFinite(BubbleScale) ? BubbleScale : 100, 0, 300) / 100;
        foreach (int i in group)
        {
            var series = Series[i];
            var scale = plane.ScaleFor(series);
            var color = ColorOf(i);
            int count = Math.Min(MaxPoints, series.Values.Count);

            var points = new List<(double X, double Y)?>(count);
            for (int p = 0; p < count; p++)
            {
                double x = XOf(series, p), y = Value(series.Values, p);
                // A point missing either coordinate becomes null, which breaks the line and skips
                // its marker and label.
                points.Add(double.IsFinite(x) && double.IsFinite(y) ? plane.At(scale, x, y) : null);
            }

            if (KindOf(series) == ChartKind.Bubble)
            {
                canvas.SetFillColor(color);
                for (int p = 0; p < count; p++)
                {
                    double size = series.BubbleSizes is { } sizes ? Value(sizes, p) : 1;

                    if (points[p] is not { } point)
                    {
                        continue;
                    }
                    if (!double.IsFinite(size) || size <= 0 || sizeMax <= 0)
                    {
                        continue;
                    }

                    // The diameter tracks sqrt(size), so the disc's AREA tracks the value.
                    double diameter = minDiameter * Math.Sqrt(size / sizeMax);
                    canvas.DrawEllipse(point.X - (diameter / 2), point.Y - (diameter / 2), diameter, diameter, fill: true, stroke: false);
                }
            }
            else
            {
                if (!series.NoLine)
                {
                    canvas.SetStrokeColor(color);
                    canvas.SetLineWidth(LineWidthOf(series));
                    StrokeRuns(canvas, points, series.Smooth);
                }

                var marker = EffectiveMarker(series);
                if (marker is not null)
                {
                    foreach (var p in points)
                    {
                        if (p is { } pt)
                        {
                            DrawMarker(canvas, marker, pt.X, pt.Y, color);
                        }
                    }
                }
            }

            var labels = LabelsOf(series);
            if (labels is not null)
            {
                for (int p = 0; p < count; p++)
                {
                    if (points[p] is not { } point)
                    {
                        continue;
                    }

                    string text = LabelText(labels, series, p, Value(series.Values, p), double.NaN, valFormat);
                    labelJobs.Add(PointLabel(text, point, labels.Position,
                        KindOf(series) == ChartKind.Bubble ? ChartLabelPosition.Center : ChartLabelPosition.Right));
                }
            }
        }
    }

    /// <summary>
    /// Drawn after every series layer, so trendlines and error bars lie over bars and areas.
    /// Category series use 1-based x values that place shifts back to band indexes. Scatter and
    /// bubble series use their own X values. Error bars on bar series take the axis colour rather
    /// than the series colour.
    /// </summary>
    private void DrawTrendsAndErrors(IZeichenflaeche canvas, Plane plane)
    {
        for (int i = 0; i < Series.Count; i++)
        {
            var series = Series[i];
            var kind = KindOf(series);
            if (series.Trendline is null && series.ErrorBars is null)
            {
                continue;
            }

            var scale = plane.ScaleFor(series);
            bool xy = kind is ChartKind.Scatter or ChartKind.Bubble;
            // Category series are limited to the bands shown, and scatter and bubble series to
            // MaxPoints.
            int n = Math.Min(xy ? MaxPoints : plane.Categories, series.Values.Count);
            var color = ColorOf(i);

            (double X, double Y) place(double x, double y)
            {
                return xy ? plane.At(scale, x, y) : plane.At(scale, x - 1, y);
            }

            if (series.ErrorBars is { } bars)
            {
                DrawErrorBars(canvas, series, bars, n, xy,
                    kind == ChartKind.Bar ? AxisColor : color, place, cap: 4);
            }

            if (series.Trendline is not { } trend)
            {
                continue;
            }

            var xs = new List<double>();
            var ys = new List<double>();
            for (int p = 0; p < n; p++)
            {
                double x = xy ? XOf(series, p) : p + 1;
                double y = Value(series.Values, p);
                if (double.IsFinite(x) && double.IsFinite(y))
                {
                    xs.Add(x);
                    ys.Add(y);
                }
            }

            // Only points with both coordinates finite are passed in, and a curve of fewer than
            // two points is not drawn.
            var curve = ChartTrend.Evaluate(trend, xs, ys, 48);
            if (curve.Count < 2)
            {
                continue;
            }

            canvas.Save();
            canvas.SetStrokeColor(color);
            canvas.SetLineWidth(1.5);
            canvas.SetDashPattern(new[] { 1.5, 1.5 }, 0);
            // The clip keeps a curve that runs past the data range inside the plot. Restore lifts
            // the clip and the dash pattern again.
            canvas.ClipRectangle(plane.Plot.X, plane.Plot.Y, plane.Plot.W, plane.Plot.H);
            Polyline(canvas, curve.Select(placeCurve).ToList(), smooth: false);
            canvas.StrokePath();
            canvas.Restore();

            (double X, double Y) placeCurve((double X, double Y) p) => place(p.X, p.Y);
        }
    }

    /// <summary>
    /// Standard-deviation bars are centred on the series mean. Every other kind is centred on its
    /// own point. Caps run across the bar: a bar taller than it is wide gets horizontal caps of
    /// ±cap, otherwise vertical ones.
    /// </summary>
    private void DrawErrorBars(IZeichenflaeche canvas, ChartSeries series, ChartErrorBars bars, int count,
        bool xy, IReadOnlyList<double> color, Func<double, double, (double X, double Y)> place, double cap)
    {
        canvas.SetStrokeColor(color);
        canvas.SetLineWidth(0.75);
        double mean = series.Values.Where(double.IsFinite).DefaultIfEmpty(0).Average();
        for (int p = 0; p < count; p++)
        {
            double x = xy ? XOf(series, p) : p + 1;
            double y = Value(series.Values, p);
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                continue;
            }

            double center = bars.Kind == ChartErrorBarKind.StandardDeviation ? mean : y;
            var (lo, hi) = ErrorExtent(series, bars, y);
            var a = place(x, center - lo);
            var b = place(x, center + hi);
            canvas.DrawLine(a.X, a.Y, b.X, b.Y);
            if (!bars.NoEndCap)
            {
                bool horizontalBar = Math.Abs(b.X - a.X) < Math.Abs(b.Y - a.Y);
                foreach (var (cx, cy) in new[] { a, b })
                {
                    if (horizontalBar)
                    {
                        canvas.DrawLine(cx - cap, cy, cx + cap, cy);
                    }
                    else
                    {
                        canvas.DrawLine(cx, cy - cap, cx, cy + cap);
                    }
                }
            }
        }
    }

    /// <summary>Appends a circular arc as cubic Beziers, split so no piece spans
    /// more than a right angle; <paramref name="scaleY"/> flattens it for 3-D pies.</summary>
    private static void AppendArc(IZeichenflaeche canvas, double cx, double cy, double r,
        double a0, double a1, double scaleY)
    {
        // Splits the sweep into pieces of at most 90°. A −π sweep, for example, becomes two −π/2
        // pieces, and the negative tangent keeps the handles pointing clockwise. It only appends
        // curves, so the caller must already have moved to the arc's start. scaleY squashes the y
        // offsets for a tilted pie.
        double sweep = a1 - a0;
        int pieces = Math.Max(1, (int) Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2)));
        double step = sweep / pieces;

        // k = r * 4/3 * tan(step / 4), the Bezier handle length for one piece.
        double k = r * 1.3333333333333333 * Math.Tan(step / 4);
        for (int i = 0; i < pieces; i++)
        {
            double a = a0 + (i * step), b = a + step;
            double px = cx + (r * Math.Cos(a)), py = cy + (r * Math.Sin(a) * scaleY);
            double qx = cx + (r * Math.Cos(b)), qy = cy + (r * Math.Sin(b) * scaleY);
            canvas.CurveTo(px - (k * Math.Sin(a)), py + (k * Math.Cos(a) * scaleY),
                qx + (k * Math.Sin(b)), qy - (k * Math.Cos(b) * scaleY), qx, qy);
        }
    }

    /// <summary>A colour driven towards white or black. No lighting model exists,
    /// so these are derived shades for the faces of a 3-D object, not authored
    /// values.</summary>
    private static IReadOnlyList<double> Shade(IReadOnlyList<double> color, double factor)
    {
        // Factors of at least 1 move each component toward 1: 1.25 turns 0.4 into 0.55. Smaller
        // factors scale toward 0: 0.7 turns 0.4 into 0.28. Results are clamped to 0–1.
        var shaded = new double[color.Count];
        for (int i = 0; i < color.Count; i++)
        {
            shaded[i] = factor >= 1
                ? Math.Clamp(color[i] + ((1 - color[i]) * (factor - 1)), 0, 1)
                : Math.Clamp(color[i] * factor, 0, 1);
        }

        return shaded;
    }

    private void DrawCircular(IZeichenflaeche canvas, Box area)
    {
        // A pie draws its first series only. A doughnut draws up to 64 series as concentric rings.
        var series = Kind == ChartKind.Pie ? Series.Take(1).ToList() : Series.Take(64).ToList();
        bool outside = series.Any(s =>
        {
            var labels = LabelsOf(s);
            return labels is not null && labels.Position == ChartLabelPosition.OutsideEnd;
        });

        double cx = area.X + (area.W / 2), cy = area.Y + (area.H / 2);

        // A 3-D pie is a vertically squashed ellipse with its side face hanging below.
        double yScale = 1, depth = 0;
        // Labels placed outside take two label sizes off the radius, so they stay inside the area.
        double r = Math.Min(area.W, area.H) / 2 - (outside ? LabelSize * 2 : 0);
        var view = View3D;
        if (view is not null && Kind == ChartKind.Pie)
        {
            // A 3-D pie's y scale is the sine of its tilt (10–90°, default 30°, giving 0.5). The
            // side face is then 0.2 × r × depth% × (1 − 0.5), or 0.1 r at the defaults. Raising
            // the centre by half of that keeps the whole pie centred.
            yScale = Math.Sin((double.IsFinite(view.RotationX) ? Math.Clamp(view.RotationX, 10, 90) : 30) * Math.PI / 180);
            r = Math.Min(area.W / 2, area.H / (2 * yScale) * 0.85);
            depth = r * 0.2 * Math.Clamp(double.IsFinite(view.DepthPercent) ? view.DepthPercent : 100, 20, 500) / 100 * (1 - yScale);
            cy += depth / 2;
        }

        double explode = 0;
        foreach (var s in series)
        {
            explode = Math.Max(explode, Finite0(s.Explosion));
            foreach (double extra in s.PointExplosions?.Values ?? Array.Empty<double>())
            {
                explode = Math.Max(explode, Finite0(extra));
            }
        }

        explode = Math.Min(explode, 400);
        // The largest explosion shrinks every ring, so pulled-out slices stay inside. For example,
        // 25 % divides the radius by 1.25.
        r /= 1 + (explode / 100);
        if (r <= 1)
        {
            return;
        }

        // Rings divide the band between hole and rim evenly. For example, r 100, hole 50 % and 2
        // series give rings of 25: 100 to 75 and 75 to 50. A pie has no hole and one ring.
        double inner = Kind == ChartKind.Doughnut ? r * Math.Clamp(double.IsFinite(HoleSize) ? HoleSize : 50, 10, 90) / 100 : 0;
        double ringOuter = (r - inner) / Math.Max(1, series.Count);
        // FirstSliceAngle is measured clockwise from the top. For example, 30 starts the first
        // slice at 60° in the mathematical sense.
        double angle = (90 - (double.IsFinite(FirstSliceAngle) ? FirstSliceAngle : 0)) * Math.PI / 180;
        var jobs = new List<(string Text, double X, double Y)>();

        for (int s = 0; s < series.Count; s++)
        {
            var one = series[s];
            double ro = r - (s * ringOuter);
            double ri = Kind == ChartKind.Doughnut ? ro - ringOuter : 0;
            int count = Math.Min(MaxPoints, one.Values.Count);
            double total = 0;
            for (int i = 0; i < count; i++)
            {
                double v = Value(one.Values, i);
                if (v > 0)
                {
                    total += v;
                }
            }

            if (total <= 0)
            {
                continue;
            }

            var labels = LabelsOf(one);
            // The index within the full series list, so ring colours match the legend.
            int seriesIndex = Series.IndexOf(one);

            // With a depth offset the side faces go down first, so the top faces
            // are drawn over them.
            for (int pass = depth > 0 ? 0 : 1; pass < 2; pass++)
            {
            double a = angle;
            for (int i = 0; i < count; i++)
            {
                double v = Value(one.Values, i);
                if (v <= 0)
                {
                    continue;
                }

                double sweep = (v / total) * 2 * Math.PI;
                double mid = a - (sweep / 2);
                double offset = one.PointExplosions is { } exploded && exploded.TryGetValue(i, out double pull)
                    ? Finite0(pull) : Finite0(one.Explosion);
                offset = Math.Min(offset, 400);
                // An exploded slice's centre moves out along its middle angle by offset % of the
                // radius, scaled in y like the outline.
                double x = cx + (Math.Cos(mid) * r * offset / 100), y = cy + (Math.Sin(mid) * r * offset / 100 * yScale);
                var color = PointColor(one, seriesIndex, i, true);

                if (pass == 0)
                {
                    // The shaded side face of the slice.
                    canvas.SetFillColor(Shade(color, 0.7));
                    // The side face outlines the rim twice: once at the lowered depth and once
                    // back at the top level, joined by straight edges into one closed band.
                    canvas.MoveTo(x + (ro * Math.Cos(a)), y - depth + (ro * Math.Sin(a) * yScale));
                    AppendArc(canvas, x, y - depth, ro, a, a - sweep, yScale);
                    canvas.LineTo(x + (ro * Math.Cos(a - sweep)), y + (ro * Math.Sin(a - sweep) * yScale));
                    AppendArc(canvas, x, y, ro, a - sweep, a, yScale);
                    canvas.ClosePath();
                    canvas.FillPath();
                }
                else
                {
                    canvas.SetFillColor(color);
                    // A thin white outline separates neighbouring slices.
                    canvas.SetStrokeColor(White);
                    canvas.SetLineWidth(0.75);
                    canvas.MoveTo(x + (ro * Math.Cos(a)), y + (ro * Math.Sin(a) * yScale));
                    AppendArc(canvas, x, y, ro, a, a - sweep, yScale);
                    // A doughnut ring returns along its inner arc. A pie slice closes back at its
                    // (possibly shifted) centre.
                    if (ri > 0)
                    {
                        canvas.LineTo(x + (ri * Math.Cos(a - sweep)), y + (ri * Math.Sin(a - sweep) * yScale));
                        AppendArc(canvas, x, y, ri, a - sweep, a, yScale);
                    }
                    else
                    {
                        canvas.LineTo(x, y);
                    }

                    canvas.ClosePath();
                    canvas.FillThenStrokePath();

                    if (labels is not null)
                    {
                        string text = LabelText(labels, one, i, v, v / total, ValueAxis?.NumberFormat);
                        // Centred labels go to the ring middle, or half the radius on a pie.
                        // Outside labels go one label size beyond the rim. Any other setting uses
                        // 72 % of the radius, or the ring middle on a doughnut.
                        double radius = labels.Position switch
                        {
                            ChartLabelPosition.Center => Kind == ChartKind.Doughnut ? (ri + ro) / 2 : ro * 0.5,
                            ChartLabelPosition.OutsideEnd => ro + LabelSize,
                            _ => Kind == ChartKind.Doughnut ? (ri + ro) / 2 : ro * 0.72,
                        };
                        jobs.Add((text, x + (Math.Cos(mid) * radius), y + (Math.Sin(mid) * radius * yScale)));
                    }
                }

                a -= sweep;
            }
            }
        }

        // Labels are drawn after every ring, so no later slice covers them.
        foreach (var (text, x, y) in jobs)
        {
            TextCentered(canvas, text, x, y, LabelSize);
        }
    }

    /// <summary>
    /// Treats a non-finite or non-positive explosion as none.
    /// </summary>
    private static double Finite0(double value) =>
        double.IsFinite(value) && value > 0 ? value : 0;

    /// <summary>
    /// Categories are spokes starting at the top and running clockwise, each value plotted at its
    /// scale fraction of the radius. For n = 4, category 1 points right and category 2 down. The
    /// radius leaves 1.8 label sizes for the spoke names, and the scale covers the finite values of
    /// every series, with at most 5 intervals.
    /// </summary>
    private void DrawRadar(IZeichenflaeche canvas, Box area)
    {
        int n = CategoryCountExtended();
        if (n < 1)
        {
            return;
        }

        double cx = area.X + (area.W / 2), cy = area.Y + (area.H / 2);
        double radius = Math.Min(area.W, area.H) / 2 - (LabelSize * 1.8);
        if (radius <= 2)
        {
            return;
        }

        double minValue = double.PositiveInfinity, maxValue = double.NegativeInfinity;
        foreach (var s in Series)
        {
            foreach (double v in s.Values)
            {
                if (double.IsFinite(v))
                {
                    minValue = Math.Min(minValue, v);
                    maxValue = Math.Max(maxValue, v);
                }
            }
        }

        if (!double.IsFinite(minValue))
        {
            return;
        }

        // Without a value axis, rings are drawn at the major ticks by default.
        var value = ValueAxis ?? new ChartAxis { MajorGridlines = true };

        // A radar's value axis is always linear.
        var scale = ChartAxisScale.Compute(minValue, maxValue, value with { LogBase = null }, pad: false, maxIntervals: 5);

        double Angle(int c) => (Math.PI / 2) - (c * 2 * Math.PI / n);

        (double X, double Y) Point(int c, double v)
        {
            // The scale's minimum sits at the centre, not zero, so a range from 20 to 80 starts at
            // 20 in the middle.
            double r = radius * scale.Fraction(v);
            return (cx + (r * Math.Cos(Angle(c))), cy + (r * Math.Sin(Angle(c))));
        }

        canvas.SetStrokeColor(GridColor);
        canvas.SetLineWidth(0.75);
        if (value.MajorGridlines)
        {
            foreach (double tick in scale.MajorTicks())
            {
                // Runs to c == n and wraps to spoke 0, so each ring closes on itself.
                for (int c = 0; c <= n; c++)
                {
                    var (px, py) = Point(c % n, tick);
                    if (c == 0)
                    {
                        canvas.MoveTo(px, py);
                    }
                    else
                    {
                        canvas.LineTo(px, py);
                    }
                }

                canvas.StrokePath();
            }
        }

        // Spokes and their names are drawn unless the category axis is deleted. A missing category
        // axis counts as shown.
        if (CategoryAxis?.Deleted != true)
        {
            for (int c = 0; c < n; c++)
            {
                var (px, py) = Point(c, scale.Max);
                canvas.DrawLine(cx, cy, px, py);
                string label = c < Categories.Count ? Categories[c] : string.Empty;
                TextCentered(canvas, label, cx + ((radius + (LabelSize * 1.1)) * Math.Cos(Angle(c))), cy + ((radius + (LabelSize * 1.1)) * Math.Sin(Angle(c))), LabelSize);
            }
        }

        if (!value.Deleted)
        {
            foreach (double tick in scale.MajorTicks())
            {
                string text = ChartNumberFormat.Format(tick, value.NumberFormat);
                // Tick labels are right-aligned just left of the centre, at the heights of the
                // upward spoke.
                Text(canvas, text, cx - TextWidth(text, LabelSize) - 2, cy + (radius * scale.Fraction(tick)) - (LabelSize * 0.35), LabelSize);
            }
        }

        for (int i = 0; i < Series.Count; i++)
        {
            var series = Series[i];
            var color = ColorOf(i);
            int n1 = Math.Min(n, series.Values.Count);
            if (n1 == 0)
            {
                continue;
            }

            // Filled radar fills a closed polygon even for NoLine series, and skips markers. In
            // the outline styles missing values are drawn at the scale minimum, the centre.
            // Markers and labels skip missing values.
            bool closed = RadarStyle == ChartRadarStyle.Filled;
            if (closed || !series.NoLine)
            {
                for (int c = 0; c < n1; c++)
                {
                    double v = Value(series.Values, c);
                    var (px, py) = Point(c, double.IsFinite(v) ? v : scale.Min);
                    if (c == 0)
                    {
                        canvas.MoveTo(px, py);
                    }
                    else
                    {
                        canvas.LineTo(px, py);
                    }
                }

                canvas.ClosePath();
                if (closed)
                {
                    canvas.SetFillColor(color);
                    canvas.FillPath();
                }
                else
                {
                    canvas.SetStrokeColor(color);
                    canvas.SetLineWidth(LineWidthOf(series));
                    canvas.StrokePath();
                }
            }

            var marker = EffectiveMarker(series);
            if (marker is not null && RadarStyle != ChartRadarStyle.Filled)
            {
                for (int c = 0; c < n1; c++)
                {
                    double v = Value(series.Values, c);
                    if (!double.IsFinite(v))
                    {
                        continue;
                    }

                    var (px, py) = Point(c, v);
                    DrawMarker(canvas, marker, px, py, color);
                }
            }

            var labels = LabelsOf(series);
            if (labels is not null)
            {
                for (int c = 0; c < n1; c++)
                {
                    double v = Value(series.Values, c);
                    if (!double.IsFinite(v))
                    {
                        continue;
                    }

                    var (px, py) = Point(c, v);
                    // Radar labels sit 3 points right of and 2 points above their point and use
                    // the value axis format, since there is no bar or line position to follow.
                    Text(canvas, LabelText(labels, series, c, v, double.NaN, value.NumberFormat),
                        px + 3, py + 2, LabelSize);
                }
            }
        }
    }

    #endregion
}
