/*
 * Holds layout and chart settings as plain mutable objects: a box's spacing, borders, background,
 * sizing, clipping, outline and transform, plus shadow, flex, grid, column and chart options.
 * Every property reads and writes its backing field directly, with no validation, clamping or
 * copying, so whatever a caller assigns is exactly what later readers get. Optional parts use
 * nullable types, where null means the part was not set. The grid's columns and the chart's
 * series, categories and axis color lists are created once per instance and exposed without
 * setters, so callers fill them in place. Non-zero defaults come only from field initializers.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout.Kdoc;
/// <summary>
/// Each list-valued property (padding, margin, background color, corner radii) stores the caller's
/// list reference as given, so later changes made through an underlying array or list show through
/// here.
/// </summary>
public sealed class KdocBox {
    private IReadOnlyList<double> padding;
    private IReadOnlyList<double> margin;
    /// <summary>
    /// The four borders are separate nullable lines, so any one side can be set or cleared without
    /// touching the others.
    /// </summary>
    private KdocLine? borderTop;
    private KdocLine? borderRight;
    private KdocLine? borderBottom;
    private KdocLine? borderLeft;
    private IReadOnlyList<double> backgroundColor;
    private KdocGradient? backgroundGradient;
    private KdocShadow? shadow;
    private bool collapseChildMargins;
    private double width;
    private BoxAlignment alignment;
    private double spacing;
    private ClipShape clipPathShape;
    private bool clipOverflow;
    private double cornerRadius;
    private IReadOnlyList<double> cornerRadiiPoints;
    private IReadOnlyList<double> cornerRadiiPercent;
    /// <summary>
    /// Minimum, exact and maximum sizes are stored independently. Nothing here checks that minimum
    /// is at most maximum or reconciles them with width and height.
    /// </summary>
    private double minWidth;
    private double maxWidth;
    private double minHeight;
    private double height;
    private double maxHeight;
    private KdocLine? outline;
    private double outlineOffset;
    private BoxTransform? transform;
    /// <summary>
    /// The transform origin starts at 0.5 on both axes. Most other box fields start at their type's
    /// default: zero, false, null or the enum's zero-valued member.
    /// </summary>
    private double transformOriginX = 0.5;
    private double transformOriginY = 0.5;

    public IReadOnlyList<double> Padding { get => this.padding; set => this.padding = value; }
    public IReadOnlyList<double> Margin { get => this.margin; set => this.margin = value; }
    public KdocLine? BorderTop { get => this.borderTop; set => this.borderTop = value; }
    public KdocLine? BorderRight { get => this.borderRight; set => this.borderRight = value; }
    public KdocLine? BorderBottom { get => this.borderBottom; set => this.borderBottom = value; }
    public KdocLine? BorderLeft { get => this.borderLeft; set => this.borderLeft = value; }
    public IReadOnlyList<double> BackgroundColor { get => this.backgroundColor; set => this.backgroundColor = value; }
    public KdocGradient? BackgroundGradient { get => this.backgroundGradient; set => this.backgroundGradient = value; }
    public KdocShadow? Shadow { get => this.shadow; set => this.shadow = value; }
    public bool CollapseChildMargins { get => this.collapseChildMargins; set => this.collapseChildMargins = value; }
    public double Width { get => this.width; set => this.width = value; }
    public BoxAlignment Alignment { get => this.alignment; set => this.alignment = value; }
    public double Spacing { get => this.spacing; set => this.spacing = value; }
    public ClipShape ClipPathShape { get => this.clipPathShape; set => this.clipPathShape = value; }
    public bool ClipOverflow { get => this.clipOverflow; set => this.clipOverflow = value; }
    public double CornerRadius { get => this.cornerRadius; set => this.cornerRadius = value; }
    public IReadOnlyList<double> CornerRadiiPoints { get => this.cornerRadiiPoints; set => this.cornerRadiiPoints = value; }
    public IReadOnlyList<double> CornerRadiiPercent { get => this.cornerRadiiPercent; set => this.cornerRadiiPercent = value; }
    public double MinWidth { get => this.minWidth; set => this.minWidth = value; }
    public double MaxWidth { get => this.maxWidth; set => this.maxWidth = value; }
    public double MinHeight { get => this.minHeight; set => this.minHeight = value; }
    public double Height { get => this.height; set => this.height = value; }
    public double MaxHeight { get => this.maxHeight; set => this.maxHeight = value; }
    public KdocLine? Outline { get => this.outline; set => this.outline = value; }
    public double OutlineOffset { get => this.outlineOffset; set => this.outlineOffset = value; }
    public BoxTransform? Transform { get => this.transform; set => this.transform = value; }
    public double TransformOriginX { get => this.transformOriginX; set => this.transformOriginX = value; }
    public double TransformOriginY { get => this.transformOriginY; set => this.transformOriginY = value; }
}

/// <summary>
/// Opacity defaults to 0.35, while offsets and blur start at zero.
/// </summary>
public sealed class KdocShadow {
    private double offsetX;
    private double offsetY;
    /// <summary>
    /// The initializer runs per instance, so each shadow gets its own one-element color array
    /// rather than sharing one.
    /// </summary>
    private IReadOnlyList<double> color = new[] { 0.0 };
    private double opacity = 0.35;
    private double blur;

    public double OffsetX { get => this.offsetX; set => this.offsetX = value; }
    public double OffsetY { get => this.offsetY; set => this.offsetY = value; }
    public IReadOnlyList<double> Color { get => this.color; set => this.color = value; }
    public double Opacity { get => this.opacity; set => this.opacity = value; }
    public double Blur { get => this.blur; set => this.blur = value; }
}

/// <summary>
/// Direction, justify and item alignment start at their enums' zero-valued members and the gap at 0
/// until set.
/// </summary>
public sealed class KdocFlex {
    private FlexDirection direction;
    private FlexJustify justify;
    private FlexAlign alignItems;
    private double gap;

    public FlexDirection Direction { get => this.direction; set => this.direction = value; }
    public FlexJustify Justify { get => this.justify; set => this.justify = value; }
    public FlexAlign AlignItems { get => this.alignItems; set => this.alignItems = value; }
    public double Gap { get => this.gap; set => this.gap = value; }
}

public sealed class KdocGrid {
    /// <summary>
    /// The readonly list is created with the grid and returned as-is by Columns, so Add or Clear on
    /// it changes this grid directly. The list itself cannot be replaced.
    /// </summary>
    private readonly List<KdocGridTrack> columns = new();
    private double columnGap;
    private double rowGap;

    public List<KdocGridTrack> Columns => this.columns;
    public double ColumnGap { get => this.columnGap; set => this.columnGap = value; }
    public double RowGap { get => this.rowGap; set => this.rowGap = value; }
}

public sealed class KdocColumns {
    /// <summary>
    /// The column count starts at 1 rather than 0. The setter stores any int as given.
    /// </summary>
    private int count = 1;
    private double gap;

    public int Count { get => this.count; set => this.count = value; }
    public double Gap { get => this.gap; set => this.gap = value; }
}

/// <summary>
/// Label size 8, title size 14, hole size 50 and bubble scale 100 are the non-zero numeric
/// defaults. Every other chart setting starts at zero, false or null.
/// </summary>
public sealed class KdocChart {
    private ChartKind kind;
    /// <summary>
    /// Series, categories and axis color are readonly lists owned by the chart and mutated in place
    /// through their getters.
    /// </summary>
    private readonly List<KdocChartSeries> series = new();
    private readonly List<string> categories = new();
    private readonly List<double> axisColor = new();
    private double labelSize = 8.0;
    private string? title;
    /// <summary>
    /// Unlike the readonly lists, TitleRuns is nullable and replaceable. It is stored independently
    /// of Title.
    /// </summary>
    private List<KdocRun>? titleRuns;
    private double titleSize = 14.0;
    private ChartLegendPosition? legend;
    private ChartBarDirection barDirection;
    private ChartGrouping grouping;
    private ChartRadarStyle radarStyle;
    private double holeSize = 50.0;
    private double firstSliceAngle;
    /// <summary>
    /// Gap width and overlap are nullable so an unset value stays distinguishable from an explicit
    /// 0.
    /// </summary>
    private double? gapWidth;
    private double? overlap;
    private double bubbleScale = 100.0;
    private ChartView3D? view3D;
    private bool varyColors;
    private ChartDataLabels? dataLabels;
    /// <summary>
    /// The value, category and secondary value axes are each nullable and set independently of one
    /// another.
    /// </summary>
    private ChartAxis? valueAxis;
    private ChartAxis? categoryAxis;
    private ChartAxis? secondaryValueAxis;
    private bool highLowLines;

    public ChartKind Kind { get => this.kind; set => this.kind = value; }
    public List<KdocChartSeries> Series => this.series;
    public List<string> Categories => this.categories;
    public List<double> AxisColor => this.axisColor;
    public double LabelSize { get => this.labelSize; set => this.labelSize = value; }
    public string? Title { get => this.title; set => this.title = value; }
    public List<KdocRun>? TitleRuns { get => this.titleRuns; set => this.titleRuns = value; }
    public double TitleSize { get => this.titleSize; set => this.titleSize = value; }
    public ChartLegendPosition? Legend { get => this.legend; set => this.legend = value; }
    public ChartBarDirection BarDirection { get => this.barDirection; set => this.barDirection = value; }
    public ChartGrouping Grouping { get => this.grouping; set => this.grouping = value; }
    public ChartRadarStyle RadarStyle { get => this.radarStyle; set => this.radarStyle = value; }
    public double HoleSize { get => this.holeSize; set => this.holeSize = value; }
    public double FirstSliceAngle { get => this.firstSliceAngle; set => this.firstSliceAngle = value; }
    public double? GapWidth { get => this.gapWidth; set => this.gapWidth = value; }
    public double? Overlap { get => this.overlap; set => this.overlap = value; }
    public double BubbleScale { get => this.bubbleScale; set => this.bubbleScale = value; }
    public ChartView3D? View3D { get => this.view3D; set => this.view3D = value; }
    public bool VaryColors { get => this.varyColors; set => this.varyColors = value; }
    public ChartDataLabels? DataLabels { get => this.dataLabels; set => this.dataLabels = value; }
    public ChartAxis? ValueAxis { get => this.valueAxis; set => this.valueAxis = value; }
    public ChartAxis? CategoryAxis { get => this.categoryAxis; set => this.categoryAxis = value; }
    public ChartAxis? SecondaryValueAxis { get => this.secondaryValueAxis; set => this.secondaryValueAxis = value; }
    public bool HighLowLines { get => this.highLowLines; set => this.highLowLines = value; }
}
