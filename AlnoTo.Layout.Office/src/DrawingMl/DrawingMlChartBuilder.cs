/*
 * Turns a chart-space XML tree into a ChartFrame model, along with two lists of notes: one for
 * constructs that were read but are not drawn, and one for chart groups that are unsupported or
 * that failed to build. The public Build finds the chart element, the plot area and the plot
 * area's chart-group children, then hands off to the private Build inside a guard that turns
 * parse-type exceptions into a null frame. The private Build takes the frame's kind, plot
 * properties and axes from the first supported group. It then walks every supported group,
 * building each series with BuildSeries and taking the category labels from the very first series
 * only, and finally binds the title and legend. The note lists are passed down and filled by the
 * helpers. The small lookup helpers match children and attributes by local name only, ignoring
 * namespaces, and yield null at any missing step of a chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Builds a <see cref="ChartFrame"/> from a parsed <c>c:chartSpace</c> part (ECMA-376 Part 1 §21.2).
/// Every supported chart group of the plot area contributes its series, each keeping its own
/// <see cref="ChartKind"/>. The axes, the plot properties of the first group, the title, the legend,
/// data labels, markers, individual points, trendlines and error bars are bound onto the model.
/// Chart groups that cannot be built, and constructs the renderer does not draw, are reported as notes.
/// </summary>
public static class DrawingMlChartBuilder
{
	/// <summary>
	/// Caps point counts and indexes: PointTexts never grows a list beyond this many entries,
	/// data-point overrides outside 0..MaxPoints-1 are skipped, and per-point colours are generated
	/// for at most this many points.
	/// </summary>
	private const int MaxPoints = 10000;
	/// <summary>
	/// Counts series across all chart groups together; once reached, the remaining series of every
	/// later group are skipped too.
	/// </summary>
	private const int MaxSeries = 255;

	/// <summary>
	/// Group names the builder can turn into series; a plot-area child whose name has the chart
	/// suffix but is not listed here is reported in notes instead.
	/// </summary>
	private static readonly HashSet<string> plotAreaChartNames = new(StringComparer.Ordinal)
	{
		LocalNames.BarChart, LocalNames.AreaChart, LocalNames.Bar3DChart, LocalNames.Area3DChart,
		LocalNames.LineChart, LocalNames.Line3DChart, LocalNames.PieChart, LocalNames.Pie3DChart,
		LocalNames.DoughnutChart, LocalNames.RadarChart, LocalNames.StockChart,
		LocalNames.ScatterChart, LocalNames.BubbleChart, LocalNames.OfPieChart
	};

	/// <summary>
	/// Builds the chart plus a note per construct the bound model cannot carry.
	/// <paramref name="chartSpace"/> null gives a null chart.
	/// </summary>
	public static DrawingMlChartBuildResult Build(
		XElement? chartSpace, DrawingMlTheme? theme, Func<string, string>? sanitize = null)
	{
		// Filled with constructs that were read but are not drawn, such as gradients, display
		// units and extensions; notes holds unsupported groups and the build-failure message.
		var unrenderedNotes = new List<string>();
		var notes = new List<string>();

		theme ??= DrawingMlTheme.Office;
		// The default sanitizer keeps a string unchanged when it is fully WinAnsi-representable,
		// and otherwise drops each character that cannot be encoded.
		sanitize ??= SanitizeText;

		// The c:chart element itself, else the c:chart of the chart space, else any c:chart.
		XElement? chartElement = chartSpace is null
			? null
			: chartSpace.Name.LocalName == LocalNames.Chart
				? chartSpace
				: chartSpace.Descendants().FirstOrDefault(e => e.Name.LocalName == LocalNames.Chart
					&& e.Parent?.Name.LocalName == LocalNames.ChartSpace)
				?? chartSpace.Descendants().FirstOrDefault(e => e.Name.LocalName == LocalNames.Chart);
		// Searches under the chart element when one was found, else under the whole chart space,
		// and takes the first plot area in document order.
		XElement? plotArea = (chartElement ?? chartSpace)?.Descendants()
			.FirstOrDefault(e => e.Name.LocalName == LocalNames.PlotArea);
		// Unsupported groups are kept in this list so that the private Build can report them.
		var groups = plotArea?.Elements()
			.Where(e => e.Name.LocalName.EndsWith(LocalNames.ChartSuffix, StringComparison.Ordinal))
			.ToList() ?? [];

		// The diagnostic source is the group local names joined in document order, or a fixed
		// marker when the plot area has no groups.
		string diagnosticSource = groups.Count == 0
			? LocalNames.NoChartGroups
			: string.Join(LocalNames.ChartGroupSeparator, groups.Select(e => e.Name.LocalName));

		// Only these four exception types are caught; any other propagates to the caller. On
		// failure, the notes gathered so far are returned without deduplication.
		try
		{
			var frame = Build(plotArea, chartElement, groups, theme, sanitize, unrenderedNotes, notes);
			// Distinct collapses repeated notes, for example the same gradient note raised by
			// several series.
			return new DrawingMlChartBuildResult(frame, diagnosticSource, [.. unrenderedNotes.Distinct()], [.. notes.Distinct()]);
		}
		catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or InvalidOperationException)
		{
			notes.Add(LocalNames.ChartBuildFailedNote);
			return new DrawingMlChartBuildResult(null, diagnosticSource, unrenderedNotes, notes);
		}
	}

	/// <summary>
	/// Whole-string check first, so the common representable case returns the same string without
	/// allocating.
	/// </summary>
	private static string SanitizeText(string value) =>
		WinAnsiEncoding.IsRepresentable(value)
			? value
			: new string(value.Where(c => WinAnsiEncoding.TryEncode(c, out _)).ToArray());

	private static ChartFrame? Build(
		XElement? plotArea,
		XElement? chartElement,
		List<XElement> groups,
		DrawingMlTheme theme,
		Func<string, string> sanitize,
		List<string> unrenderedNotes,
		List<string> notes)
	{
		// Reported before the null return, so a chart with no supported group still explains why
		// nothing was built.
		foreach (XElement group in groups.Where(e => !plotAreaChartNames.Contains(e.Name.LocalName)))
			notes.Add(group.Name.LocalName + LocalNames.UnsupportedChartGroupNote);

		// One plot area's chart-groups; the first supported one names the frame.
		var supportedGroups = groups.Where(e => plotAreaChartNames.Contains(e.Name.LocalName)).ToList();
		// A null frame here still yields a result carrying the diagnostic source and the notes.
		if (plotArea is null || supportedGroups.Count == 0) return null;

		// The first supported group in document order is the primary. It alone sets the frame
		// kind, plot properties, 3-D view and primary axes.
		XElement primary = supportedGroups[0];
		ChartKind primaryKind = KindOf(primary.Name.LocalName);
		var frame = new ChartFrame(primaryKind);

		// Axes are keyed by their axId value, and an axis without one is keyed by the empty
		// string. When ids repeat, the first axis with that id wins.
		var axesById = plotArea.Elements()
			.Where(e => e.Name.LocalName is
				LocalNames.CategoryAxis or LocalNames.ValueAxis or LocalNames.DateAxis or LocalNames.SeriesAxis)
			.GroupBy(e => ElementValue(e, LocalNames.AxisId) ?? string.Empty)
			.ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
		// The order of ids matters: the second id is compared to tell a secondary value axis.
		List<string> primaryAxisIds = AxisIds(primary);

		ReadPlotProperties(primary, frame, unrenderedNotes);
		// An of-pie group builds as a plain pie (see KindOf) and is reported, since its secondary
		// pie or bar is not drawn.
		if (primary.Name.LocalName == LocalNames.OfPieChart) unrenderedNotes.Add(LocalNames.OfPieNote);

		// A 3-D chart group takes its view angles from the chart's c:view3D.
		if (primary.Name.LocalName.Contains(LocalNames.ThreeD, StringComparison.Ordinal))
		{
			// With no view3D element every value falls to its default: X rotation 30 for pie or
			// doughnut and 15 otherwise, Y rotation 20, depth 100.
			XElement? view3D = ElementFrom(chartElement, LocalNames.View3D);
			frame.View3D = new ChartView3D(
				ReadDouble(ElementValue(view3D, LocalNames.RotX)) ?? (primaryKind is ChartKind.Pie or ChartKind.Doughnut ? 30 : 15),
				ReadDouble(ElementValue(view3D, LocalNames.RotY)) ?? 20,
				ReadDouble(ElementValue(view3D, LocalNames.DepthPercent)) ?? 100);
			// Only the box shape, or no shape element at all, is drawn as authored; any other
			// shape is noted.
			string? shape = ElementValue(primary, LocalNames.Shape);
			if (shape is not null && shape != LocalNames.ShapeBox)
				unrenderedNotes.Add(LocalNames.ShapeNotePrefix + shape + LocalNames.ShapeNoteSuffix);
		}

		(XElement? catPrimaryAxis, XElement? valuePrimaryAxis) = SplitAxes(primaryAxisIds, axesById, primaryKind);

		// Pie and doughnut charts have no axes.
		var polar = primaryKind is ChartKind.Pie or ChartKind.Doughnut;
		// For pie and doughnut the frame's axes are left unassigned.
		if (!polar)
		{
			// Each axis is given the other one as well, because crossing position, crosses mode
			// and crossBetween are declared on the crossing axis.
			frame.CategoryAxis = BuildAxis(catPrimaryAxis, valuePrimaryAxis, theme, sanitize, unrenderedNotes, isCategory: true);
			frame.ValueAxis = BuildAxis(valuePrimaryAxis, catPrimaryAxis, theme, sanitize, unrenderedNotes, isCategory: false);
		}

		// One series list per chart-group, each group keeping its own kind so a combo's lines
		// and bars draw side by side.
		int seriesOrdinal = 0;
		foreach (XElement group in supportedGroups)
		{
			ChartKind groupKind = KindOf(group.Name.LocalName);
			bool isPrimary = group == primary;
			// A pie or doughnut primary drops every other group, and a pie or doughnut can never
			// join as a combo member. Skipped groups do not advance the series ordinal.
			if (!isPrimary && (groupKind is ChartKind.Pie or ChartKind.Doughnut || polar))
			{
				unrenderedNotes.Add(group.Name.LocalName + LocalNames.IgnoredComboGroupNote);
				continue;
			}

			// A group whose value axis differs from the primary group's draws on a secondary axis.
			List<string> axisIds = AxisIds(group);
			// The value-axis id is taken by position as the second axId. For example, primary ids
			// [10, 20] and group ids [10, 30] make the group secondary, while a group with fewer
			// than two ids never is.
			bool secondary = !isPrimary && axisIds.Count >= 2 && primaryAxisIds.Count >= 2 && axisIds[1] != primaryAxisIds[1];
			// Only the first secondary group builds the secondary axis; later secondary groups
			// share it, even when they name a different axis.
			if (secondary && frame.SecondaryValueAxis is null)
			{
				(XElement? cat, XElement? pva) = SplitAxes(axisIds, axesById, groupKind);
				frame.SecondaryValueAxis = BuildAxis(pva, cat, theme, sanitize, unrenderedNotes, isCategory: false);
			}

			// Frame grouping comes from the primary alone, so a stacked combo member over an
			// unstacked primary is drawn unstacked and noted.
			if (!isPrimary
				&& ElementValue(group, LocalNames.Grouping) is LocalNames.Stacked or LocalNames.PercentStacked
				&& ElementValue(primary, LocalNames.Grouping) is not (LocalNames.Stacked or LocalNames.PercentStacked))
				unrenderedNotes.Add(group.Name.LocalName + LocalNames.GroupingMismatchNote);
			if (ElementFrom(group, LocalNames.UpDownBars) is not null) unrenderedNotes.Add(LocalNames.UpDownBarsNote);
			// High-low lines from any group switch the flag on for the whole frame.
			if (ElementFrom(group, LocalNames.HiLowLines) is not null) frame.HighLowLines = true;

			DrawingMlChart read = DrawingMlChartReader.ReadPlot(group);
			// Markers count as shown unless the group's marker value is explicitly false; a
			// missing element also counts as shown.
			bool showMarkers = ElementValue(group, LocalNames.Marker) != LocalNames.False;
			string? scatterStyle = ElementValue(group, LocalNames.ScatterStyle);
			// Read per group, unlike frame.VaryColors, which comes from the primary group only.
			bool varyColors = ElementValue(group, LocalNames.VaryColors) == LocalNames.True;
			foreach (DrawingMlChartSeries source in read.Series)
			{
				if (seriesOrdinal >= MaxSeries) break;
				// Primary-group series get a null kind so they follow the frame kind; series of
				// other groups carry their own group kind.
				frame.Series.Add(BuildSeries(source, group, groupKind, isPrimary ? null : (ChartKind?)groupKind, secondary,
					seriesOrdinal, theme, sanitize, showMarkers, scatterStyle, varyColors,
					read.Series.Count, unrenderedNotes));

				// Categories come only from the first series built overall. If that series has
				// none, no later series supplies them.
				if (frame.Categories.Count == 0 && seriesOrdinal == 0)
					foreach (string category in Categories(source.Element, groupKind))
						frame.Categories.Add(sanitize(category));
				seriesOrdinal++;
			}
		}
		// With no series, the title and legend are not bound.
		if (frame.Series.Count == 0) return frame;

		BindChartProperties(frame, chartElement, theme, sanitize);

		// Without a legend element, or with a deleted one, frame.Legend is left untouched. A
		// missing or unknown position becomes Right.
		XElement? legend = ElementFrom(chartElement, LocalNames.Legend);
		if (legend is not null && ElementValue(legend, LocalNames.Delete) != LocalNames.True)
			frame.Legend = (ElementValue(legend, LocalNames.LegendPosition) ?? LocalNames.Right) switch
			{
				LocalNames.Bottom => ChartLegendPosition.Bottom,
				LocalNames.Top => ChartLegendPosition.Top,
				LocalNames.Left => ChartLegendPosition.Left,
				LocalNames.TopRight => ChartLegendPosition.TopRight,
				_ => ChartLegendPosition.Right
			};

		return frame;
	}

	/// <summary>
	/// Every name not listed, which covers bar and 3-D bar groups, maps to Bar.
	/// </summary>
	private static ChartKind KindOf(string localName) => localName switch
	{
		LocalNames.LineChart or LocalNames.Line3DChart => ChartKind.Line,
		LocalNames.PieChart or LocalNames.Pie3DChart or LocalNames.OfPieChart => ChartKind.Pie,
		LocalNames.DoughnutChart => ChartKind.Doughnut,
		LocalNames.AreaChart or LocalNames.Area3DChart => ChartKind.Area,
		LocalNames.ScatterChart => ChartKind.Scatter,
		LocalNames.BubbleChart => ChartKind.Bubble,
		LocalNames.RadarChart => ChartKind.Radar,
		LocalNames.StockChart => ChartKind.Stock,
		_ => ChartKind.Bar
	};

	/// <summary>
	/// Numeric properties overwrite the frame only when present and finite, so the frame's own
	/// defaults survive otherwise. Grouping, radar style and VaryColors are always assigned.
	/// </summary>
	private static void ReadPlotProperties(XElement group, ChartFrame frame, List<string> unrenderedNotes)
	{
		// Only the bar value turns bars horizontal; any other or missing direction leaves the
		// frame's direction as it was.
		if (ElementValue(group, LocalNames.BarDirection) == LocalNames.BarDirectionBar)
			frame.BarDirection = ChartBarDirection.Horizontal;
		frame.Grouping = ElementValue(group, LocalNames.Grouping) switch
		{
			LocalNames.Stacked => ChartGrouping.Stacked,
			LocalNames.PercentStacked => ChartGrouping.PercentStacked,
			_ => ChartGrouping.Standard
		};
		frame.VaryColors = ElementValue(group, LocalNames.VaryColors) == LocalNames.True;
		if (ReadDouble(ElementValue(group, LocalNames.GapWidth)) is { } gapWidth) frame.GapWidth = gapWidth;
		if (ReadDouble(ElementValue(group, LocalNames.Overlap)) is { } overlap) frame.Overlap = overlap;
		if (ReadDouble(ElementValue(group, LocalNames.HoleSize)) is { } holeSize) frame.HoleSize = holeSize;
		if (ReadDouble(ElementValue(group, LocalNames.FirstSliceAngle)) is { } firstSliceAngle)
			frame.FirstSliceAngle = firstSliceAngle;
		if (ReadDouble(ElementValue(group, LocalNames.BubbleScale)) is { } bubbleScale) frame.BubbleScale = bubbleScale;
		frame.RadarStyle = ElementValue(group, LocalNames.RadarStyle) switch
		{
			LocalNames.RadarFilled => ChartRadarStyle.Filled,
			LocalNames.Marker => ChartRadarStyle.Marker,
			_ => ChartRadarStyle.Standard
		};
		// Group-level labels that are deleted or show nothing leave frame.DataLabels unchanged.
		if (ElementFrom(group, LocalNames.DataLabels) is { } dLabels
			&& ReadDataLabels(dLabels, unrenderedNotes) is { } labels)
			frame.DataLabels = labels;
	}

	/// <summary>
	/// Direct axId children in document order. A missing val becomes the empty string, matching how
	/// axesById keys an axis without an id.
	/// </summary>
	private static List<string> AxisIds(XElement group) =>
		group.Elements()
			.Where(e => e.Name.LocalName == LocalNames.AxisId)
			.Select(e => Value(e) ?? string.Empty)
			.ToList();

	private static (XElement? Category, XElement? Value) SplitAxes(
		List<string> ids, Dictionary<string, XElement> axesById, ChartKind kind)
	{
		// Ids with no matching axis are dropped, so the list may be shorter than ids.
		List<XElement> axes = ids
			.Select(id => axesById.TryGetValue(id, out XElement? axis) ? axis : null)
			.Where(axis => axis is not null)
			.Select(axis => axis!)
			.ToList();

		// Example: ids naming an axis on the left and one on the bottom give X = the bottom axis
		// and Y = the left one. With a single axis, that axis is X and Y is null.
		if (kind is ChartKind.Scatter or ChartKind.Bubble)
		{
			// An XY chart has two value axes; the horizontal one carries the X values.
			XElement? xAxis = axes.FirstOrDefault(a =>
					ElementValue(a, LocalNames.AxisPosition) is LocalNames.Bottom or LocalNames.Top)
				?? axes.FirstOrDefault();
			XElement? yAxis = axes.FirstOrDefault(a => a != xAxis);
			return (xAxis, yAxis);
		}

		// Other kinds take the first category or date axis and the first value axis; a series axis
		// is never chosen.
		return (axes.FirstOrDefault(a => a.Name.LocalName is LocalNames.CategoryAxis or LocalNames.DateAxis),
			axes.FirstOrDefault(a => a.Name.LocalName == LocalNames.ValueAxis));
	}

	private static ChartAxis? BuildAxis(
		XElement? axis, XElement? other, DrawingMlTheme theme, Func<string, string> sanitize,
		List<string> unrenderedNotes, bool isCategory)
	{
		// A missing axis gives a null ChartAxis rather than a default one.
		if (axis is null) return null;

		XElement? scaling = ElementFrom(axis, LocalNames.Scaling);
		XElement? formatElement = ElementFrom(axis, LocalNames.NumberFormat);
		string? numberFormat = null;
		// A source-linked number format is ignored. An unsupported format code is noted but still
		// stored on the axis.
		if (formatElement is not null && AttributeValue(formatElement, LocalNames.SourceLinked) != LocalNames.True)
		{
			numberFormat = AttributeValue(formatElement, LocalNames.FormatCode);
			if (numberFormat is not null && !ChartNumberFormat.IsSupported(numberFormat))
				unrenderedNotes.Add(LocalNames.UnsupportedFormatPrefix + numberFormat + LocalNames.UnsupportedFormatSuffix);
		}
		if (ElementFrom(axis, LocalNames.DisplayUnits) is not null) unrenderedNotes.Add(LocalNames.DisplayUnitsNote);

		// Where this axis crosses is declared on the crossing axis.
		double? crossesAt = ReadDouble(ElementValue(other, LocalNames.CrossesAt));
		ChartAxisCrosses crosses = ElementValue(other, LocalNames.Crosses) switch
		{
			LocalNames.Min => ChartAxisCrosses.Min,
			LocalNames.Max => ChartAxisCrosses.Max,
			_ => ChartAxisCrosses.AutoZero
		};
		XElement? titleElement = ElementFrom(axis, LocalNames.Title);
		XElement? line = ElementFrom(ElementFrom(axis, LocalNames.ShapeProperties), LocalNames.Line);

		// Deleted is also set when tick labels are positioned none. The line is hidden only by
		// spPr/ln/noFill. A category axis always gets AutoZero and no crossesAt, and it is between
		// categories unless the crossing axis says midCat. A value axis is always between
		// categories.
		return new ChartAxis
		{
			Title = titleElement is null ? null : AxisTitle(titleElement, theme, sanitize),
			Min = ReadDouble(ElementValue(scaling, LocalNames.Min)),
			Max = ReadDouble(ElementValue(scaling, LocalNames.Max)),
			Reversed = ElementValue(scaling, LocalNames.Orientation) == LocalNames.MaxMin,
			LogBase = ReadDouble(ElementValue(scaling, LocalNames.LogBase)),
			MajorUnit = ReadDouble(ElementValue(axis, LocalNames.MajorUnit)),
			MinorUnit = ReadDouble(ElementValue(axis, LocalNames.MinorUnit)),
			MajorGridlines = ElementFrom(axis, LocalNames.MajorGridlines) is not null,
			MinorGridlines = ElementFrom(axis, LocalNames.MinorGridlines) is not null,
			MajorTickMark = ElementValue(axis, LocalNames.MajorTickMark) switch
			{
				LocalNames.TickOut => ChartTickMark.Out,
				LocalNames.TickCross => ChartTickMark.Cross,
				LocalNames.TickIn => ChartTickMark.In,
				_ => ChartTickMark.None
			},
			NumberFormat = numberFormat,
			Deleted = ElementValue(axis, LocalNames.Delete) == LocalNames.True
				|| ElementValue(axis, LocalNames.TickLabelPosition) == LocalNames.None,
			LineVisible = ElementFrom(line, LocalNames.NoFill) is null,
			Crosses = isCategory ? ChartAxisCrosses.AutoZero : crosses,
			CrossesAt = isCategory ? null : crossesAt,
			BetweenCategories = !isCategory || ElementValue(other, LocalNames.CrossBetween) != LocalNames.MidCategory
		};
	}

	/// <summary>
	/// Only rich-text titles are read; the runs' texts are joined and trimmed, and a title that
	/// ends up empty or has no rich body gives null.
	/// </summary>
	private static string? AxisTitle(XElement titleElement, DrawingMlTheme theme, Func<string, string> sanitize)
	{
		XElement? rich = ElementFrom(ElementFrom(titleElement, LocalNames.Tx), LocalNames.Rich);
		if (rich is null) return null;
		string title = string.Concat(DrawingMlTextReader.ReadTextBody(rich, null, theme, sanitize).Runs.Select(r => r.Text)).Trim();
		return title.Length == 0 ? null : title;
	}

	private static void BindChartProperties(
		ChartFrame frame, XElement? chartElement, DrawingMlTheme theme, Func<string, string> sanitize)
	{
		// The chart title is drawn once for the chart object, however many chart-groups it has.
		XElement? authored = ElementFrom(chartElement, LocalNames.Title);
		// autoTitleDeleted set to true suppresses even an explicitly authored title.
		if (authored is not null && ElementValue(chartElement, LocalNames.AutoTitleDeleted) != LocalNames.True)
		{
			XElement? rich = ElementFrom(ElementFrom(authored, LocalNames.Tx), LocalNames.Rich);
			// A title element without rich text falls back to the series name, but only when the
			// chart has exactly one series whose name is non-empty.
			if (rich is not null)
			{
				DrawingMlText title = DrawingMlTextReader.ReadTextBody(rich, null, theme, sanitize);
				if (title.Runs.Count > 0)
				{
					frame.TitleRuns = title.Runs;
					// The title size is the largest run size, with 14 for runs that have none. For
					// example, runs of 18 and unset give 18.
					frame.TitleSize = title.Runs.Max(r => r.Style?.FontSize ?? 14);
				}
			}
			else if (frame.Series.Count == 1 && !string.IsNullOrEmpty(frame.Series[0].Name))
				frame.Title = frame.Series[0].Name;
		}
	}

	private static ChartSeries BuildSeries(
		DrawingMlChartSeries source, XElement group, ChartKind kind, ChartKind? ownKind, bool secondary,
		int ordinal, DrawingMlTheme theme, Func<string, string> sanitize,
		bool showMarkers, string? scatterStyle, bool varyColors, int seriesCount,
		List<string> unrenderedNotes)
	{
		XElement ser = source.Element;
		// XY series read their values from yVal and all others from val. A missing source gives an
		// empty list, not an error.
		List<double> values = NumericValues(ElementFrom(ser,
			kind is ChartKind.Scatter or ChartKind.Bubble ? LocalNames.YValues : LocalNames.Val));

		XElement? spPr = source.ShapeProperties;
		XElement? line = ElementFrom(spPr, LocalNames.Line);
		// These kinds draw a stroke, so their colour, width and noFill come from the outline.
		bool lineStyled = kind is ChartKind.Line or ChartKind.Scatter or ChartKind.Radar or ChartKind.Stock;
		// A gradient is noted, yet FillElement still takes its first stop as the series colour.
		if (ElementFrom(spPr, LocalNames.GradientFill) is not null)
			unrenderedNotes.Add(LocalNames.GradientNote);
		if (ElementFrom(spPr, LocalNames.PatternFill) is not null || ElementFrom(spPr, LocalNames.BlipFill) is not null)
			unrenderedNotes.Add(LocalNames.FillNote);

		// A line-styled series takes its colour from its outline first, every other one from its fill;
		// without either, the theme's accent for the series index.
		XElement? colorElement = !lineStyled
			? FillElement(spPr) ?? ElementFrom(line, LocalNames.SolidFill)
			: ElementFrom(line, LocalNames.SolidFill) ?? FillElement(spPr);
		// The palette index is the series' own idx when present, else the ordinal. For example,
		// ordinal 7 with no idx gives 7 % 6 = 1, which is the second accent.
		IReadOnlyList<double> handoff = ReadColor(colorElement, theme) ?? PaletteColor(theme, source.Index ?? ordinal);
		IReadOnlyList<double>? outlineColor = null;
		// Filled series keep any solid outline colour separately from the fill used as their main
		// colour.
		if (!lineStyled && ReadColor(ElementFrom(line, LocalNames.SolidFill), theme) is { } outline)
			outlineColor = outline;

		// a:ln/@w is in EMU, 12700 per point.
		double? lineWidth = ReadDouble(AttributeValue(line, LocalNames.Width)) is { } width ? width / 12700 : null;
		// noFill on the outline hides the line only for line-styled kinds, and a marker-only
		// scatter style always hides it. The width is converted from EMU, so 19050 gives 1.5
		// points.
		bool noLine = ElementFrom(line, LocalNames.NoFill) is not null && lineStyled;
		if (kind == ChartKind.Scatter && scatterStyle == LocalNames.Marker) noLine = true;

		ChartMarker? marker = null;
		// Marker precedence: the series' own marker element; otherwise an automatic marker for a
		// line series when the group has a marker element and markers are shown; otherwise a
		// scatter line or smooth style gets an explicit None marker.
		XElement? markerElement = ElementFrom(ser, LocalNames.Marker);
		if (markerElement is not null)
		{
			string? symbolName = ElementValue(markerElement, LocalNames.Symbol);
			XElement? markerSpPr = ElementFrom(markerElement, LocalNames.ShapeProperties);
			double? markerSize = ReadDouble(ElementValue(markerElement, LocalNames.Size));
			// A missing size gives 5. A missing or unknown symbol cycles by ordinal, and marker
			// colours stay null when the marker has no fill or outline.
			marker = new ChartMarker(ReadMarkerSymbol(symbolName, ordinal), markerSize ?? 5,
				ReadColor(FillElement(markerSpPr), theme),
				ReadColor(ElementFrom(ElementFrom(markerSpPr, LocalNames.Line), LocalNames.SolidFill), theme));
		}
		else if (kind == ChartKind.Line && showMarkers && ElementFrom(group, LocalNames.Marker) is not null)
			marker = new ChartMarker(ReadMarkerSymbol(null, ordinal), 5, null, null);
		else if (kind == ChartKind.Scatter
			&& scatterStyle is "line" or LocalNames.Smooth)
			marker = new ChartMarker(ChartMarkerSymbol.None, 5, null, null);

		// With c:varyColors, a single series or a pie/doughnut colours each point by its own accent;
		// a c:dPt's own fill and explosion then override that one point.
		Dictionary<int, IReadOnlyList<double>>? pointColors = null;
		Dictionary<int, double>? pointExplosions = null;
		// values is already no longer than MaxPoints, since PointTexts caps it; this bounds the
		// per-point colour loop.
		int pointCount = Math.Min(MaxPoints, values.Count);
		// Per-point colours are indexed by point, not by series. Point 0 takes the first accent,
		// point 6 wraps back to it.
		if (varyColors && (seriesCount == 1 || kind is ChartKind.Pie or ChartKind.Doughnut))
		{
			pointColors = new Dictionary<int, IReadOnlyList<double>>();
			for (int c = 0; c < pointCount; c++)
				pointColors[c] = PaletteColor(theme, c);
		}
		// Each data point reads its idx as a number. A missing, negative or too-large index is
		// skipped, and a fraction is truncated, so 2.7 becomes point 2. A later dPt with the same
		// index overwrites an earlier one, and dPt colours apply even without varyColors.
		foreach (XElement dPt in ser.Elements().Where(e => e.Name.LocalName == LocalNames.DataPoint))
		{
			if (ReadDouble(ElementValue(dPt, LocalNames.Index)) is not { } dIndexValue
				|| dIndexValue < 0 || dIndexValue >= MaxPoints) continue;
			int dIndex = (int)dIndexValue;
			IReadOnlyList<double>? color = ReadColor(FillElement(ElementFrom(dPt, LocalNames.ShapeProperties)), theme);
			if (color is not null)
			{
				pointColors ??= new Dictionary<int, IReadOnlyList<double>>();
				pointColors[dIndex] = color;
			}
			if (ReadDouble(ElementValue(dPt, LocalNames.Explosion)) is { } explosion)
			{
				pointExplosions ??= new Dictionary<int, double>();
				pointExplosions[dIndex] = explosion;
			}
		}

		// Stays null when the series has no dLbls of its own.
		ChartDataLabels? dLabels = null;
		if (ElementFrom(ser, LocalNames.DataLabels) is { } serLabels)
		{
			// A series' own labels that show nothing still hide the chart group's labels.
			dLabels = ReadDataLabels(serLabels, unrenderedNotes) ?? new ChartDataLabels(false, false, false, false, ChartLabelPosition.Default, null);
		}

		ChartTrendline? trendline = null;
		XElement? trendlineElement = ElementFrom(ser, LocalNames.Trendline);
		if (trendlineElement is not null)
		{
			ChartTrendlineKind trendlineKind = ElementValue(trendlineElement, LocalNames.TrendlineType) switch
			{
				LocalNames.Exponential => ChartTrendlineKind.Exponential,
				LocalNames.Logarithmic => ChartTrendlineKind.Logarithmic,
				LocalNames.Polynomial => ChartTrendlineKind.Polynomial,
				LocalNames.Power => ChartTrendlineKind.Power,
				LocalNames.MovingAverage => ChartTrendlineKind.MovingAverage,
				_ => ChartTrendlineKind.Linear
			};
			// Order is clamped to 2..6 and period to 2..255, each defaulting to 2, then truncated.
			// For example, order 7 gives 6 and period 3.9 gives 3.
			int order = (int)Math.Clamp(ReadDouble(ElementValue(trendlineElement, LocalNames.TrendlineOrder)) ?? 2, 2, 6);
			int period = (int)Math.Clamp(
				ReadDouble(ElementValue(trendlineElement, LocalNames.Period)) ?? 2, 2, 255);
			// The name is the element's full text; when empty it becomes null, otherwise it is
			// sanitized.
			string? trendlineName = ElementFrom(trendlineElement, LocalNames.Name)?.Value;
			trendline = new ChartTrendline(trendlineKind, order, period,
				trendlineName is { Length: > 0 } ? sanitize(trendlineName) : null);
		}

		// Only Y error bars with a computed value are drawn; X and custom error bars become notes.
		ChartErrorBars? errBars = null;
		// Each qualifying errBars element replaces the previous one, so the last Y-direction,
		// non-custom element wins.
		foreach (XElement errElement in ser.Elements().Where(e => e.Name.LocalName == LocalNames.ErrorBars))
		{
			if (ElementValue(errElement, LocalNames.ErrorDirection) == LocalNames.X)
				unrenderedNotes.Add(LocalNames.XErrorBarsNote);
			else
			{
				string? valueType = ElementValue(errElement, LocalNames.ErrorValueType);
				if (valueType == LocalNames.Custom)
					unrenderedNotes.Add(LocalNames.CustomErrorBarsNote);
				else
				{
					ChartErrorBarKind errKind = valueType switch
					{
						LocalNames.Percentage => ChartErrorBarKind.Percentage,
						LocalNames.StandardDeviation => ChartErrorBarKind.StandardDeviation,
						LocalNames.StandardError => ChartErrorBarKind.StandardError,
						_ => ChartErrorBarKind.FixedValue
					};
					// A missing or non-finite value gives 1, and an unknown value type is treated
					// as a fixed value.
					double errValue = ReadDouble(ElementValue(errElement, LocalNames.Val)) ?? 1;
					ChartErrorBarDirection errorBarDirection = ElementValue(errElement, LocalNames.ErrorBarType) switch
					{
						LocalNames.Plus => ChartErrorBarDirection.Plus,
						LocalNames.Minus => ChartErrorBarDirection.Minus,
						_ => ChartErrorBarDirection.Both
					};
					errBars = new ChartErrorBars(errKind, errValue, errorBarDirection,
						ElementValue(errElement, LocalNames.NoEndCap) == LocalNames.True);
				}
			}
		}

		// Only numeric X values give point positions.
		IReadOnlyList<double>? xValues = null;
		IReadOnlyList<double>? bubbleSizes = null;
		// String-typed X values give no positions here. Categories reads them as labels instead.
		if (kind is ChartKind.Scatter or ChartKind.Bubble)
		{
			XElement? xVal = ElementFrom(ser, LocalNames.XValues);
			if (xVal is not null
				&& xVal.Descendants().Any(e => e.Name.LocalName is LocalNames.NumCache or LocalNames.NumLit))
				xValues = NumericValues(xVal);
			if (kind == ChartKind.Bubble)
				bubbleSizes = NumericValues(ElementFrom(ser, LocalNames.BubbleSize));
		}

		// A series without a name gets the sanitized empty string.
		string name = sanitize(source.Name ?? string.Empty);
		// Pie and doughnut series carry no series colour, and LineWidth is kept only for
		// line-styled kinds. Series-level explosion defaults to 0.
		ChartSeries result = new(name, values, kind is ChartKind.Pie or ChartKind.Doughnut ? null : handoff)
		{
			Kind = ownKind,
			Secondary = secondary,
			XValues = xValues,
			BubbleSizes = bubbleSizes,
			Marker = marker,
			Smooth = ElementValue(ser, LocalNames.Smooth) == LocalNames.True
				|| (kind == ChartKind.Scatter && scatterStyle is LocalNames.Smooth or LocalNames.SmoothMarker),
			NoLine = noLine,
			LineWidth = lineStyled ? lineWidth : null,
			OutlineColor = outlineColor,
			PointColors = pointColors,
			Explosion = ReadDouble(ElementValue(ser, LocalNames.Explosion)) ?? 0,
			PointExplosions = pointExplosions,
			DataLabels = dLabels,
			Trendline = trendline,
			ErrorBars = errBars
		};
		return result;
	}

	/// <summary>
	/// <c>dLbls</c>' flags, number format and <c>dLblPos</c>. Returns <c>null</c>, no labels, when
	/// the element is deleted or shows nothing.
	/// </summary>
	private static ChartDataLabels? ReadDataLabels(XElement dLbls, List<string> ignoredExtensions)
	{
		// A deleted element returns before the extension check, so it raises no extension note.
		if (ElementValue(dLbls, LocalNames.Delete) == LocalNames.True) return null;
		if (dLbls.Elements().Any(e => e.Name.LocalName == LocalNames.ExtensionList))
			ignoredExtensions.Add(LocalNames.ExtensionNote);

		XElement? formatElement = ElementFrom(dLbls, LocalNames.NumberFormat);
		// A source-linked format gives null, so the labels carry no format code of their own.
		string? numberFormat = formatElement is not null
			&& AttributeValue(formatElement, LocalNames.SourceLinked) != LocalNames.True
				? AttributeValue(formatElement, LocalNames.FormatCode) : null;

		// Each flag is true only when its val is explicitly true, so a missing flag counts as
		// false. Unknown positions map to Default.
		ChartDataLabels labels = new(
			ElementValue(dLbls, LocalNames.ShowVal) == LocalNames.True,
			ElementValue(dLbls, LocalNames.ShowCatName) == LocalNames.True,
			ElementValue(dLbls, LocalNames.ShowSerName) == LocalNames.True,
			ElementValue(dLbls, LocalNames.ShowPercent) == LocalNames.True,
			ElementValue(dLbls, LocalNames.LabelPosition) switch
			{
				LocalNames.Center => ChartLabelPosition.Center,
				LocalNames.InsideEnd => ChartLabelPosition.InsideEnd,
				LocalNames.InsideBase => ChartLabelPosition.InsideBase,
				LocalNames.OutsideEnd => ChartLabelPosition.OutsideEnd,
				"t" => ChartLabelPosition.Top,
				"b" => ChartLabelPosition.Bottom,
				"l" => ChartLabelPosition.Left,
				"r" => ChartLabelPosition.Right,
				_ => ChartLabelPosition.Default
			},
			numberFormat);

		return labels.ShowsAnything ? labels : null;
	}

	/// <summary>A marker symbol by name; an automatic one cycles diamond, square, triangle and x by series.</summary>
	private static ChartMarkerSymbol ReadMarkerSymbol(string? name, int vary) =>
		name switch
		{
			LocalNames.None => ChartMarkerSymbol.None,
			LocalNames.Circle => ChartMarkerSymbol.Circle,
			LocalNames.Square => ChartMarkerSymbol.Square,
			LocalNames.Diamond => ChartMarkerSymbol.Diamond,
			LocalNames.Triangle => ChartMarkerSymbol.Triangle,
			LocalNames.X => ChartMarkerSymbol.X,
			LocalNames.Star => ChartMarkerSymbol.Star,
			LocalNames.Dash => ChartMarkerSymbol.Dash,
			LocalNames.Dot => ChartMarkerSymbol.Dot,
			LocalNames.Plus => ChartMarkerSymbol.Plus,
			_ => (vary % 4) switch
			{
				0 => ChartMarkerSymbol.Diamond, 1 => ChartMarkerSymbol.Square,
				2 => ChartMarkerSymbol.Triangle, _ => ChartMarkerSymbol.X
			}
		};

	/// <summary>
	/// XY charts take labels from xVal and others from cat. The lookup order is multi-level cache,
	/// then string cache or literal, then (for non-XY only) numbers formatted with the cache's
	/// format code.
	/// </summary>
	private static IEnumerable<string> Categories(XElement series, ChartKind kind)
	{
		bool xy = kind is ChartKind.Scatter or ChartKind.Bubble;
		XElement? source = ElementFrom(series, xy ? LocalNames.XValues : LocalNames.Category);
		if (source is null) return [];

		// A multi-level category source labels by its first level.
		XElement? multiLevel = source.Descendants().FirstOrDefault(e => e.Name.LocalName == LocalNames.MultiLevelStrCache);
		// The point count for multi-level labels is read from the multi-level cache itself, not
		// from the level.
		if (multiLevel is not null)
			return PointTexts(multiLevel.Elements().FirstOrDefault(e => e.Name.LocalName == LocalNames.Level), multiLevel);

		XElement? text = source.Descendants().FirstOrDefault(e => e.Name.LocalName is LocalNames.StrCache or LocalNames.StrLit);
		if (text is not null) return PointTexts(text, text);

		// Numeric X values are positions rather than labels, so XY charts stop here.
		if (xy) return [];

		XElement? numbers = source.Descendants().FirstOrDefault(e => e.Name.LocalName is LocalNames.NumCache or LocalNames.NumLit);
		if (numbers is null) return [];
		string? formatCode = numbers.Elements().FirstOrDefault(e => e.Name.LocalName == LocalNames.FormatCode)?.Value;
		// A non-numeric cached point becomes an empty label instead of a formatted NaN.
		return NumericValues(numbers)
			.Select(v => double.IsFinite(v) ? ChartNumberFormat.Format(v, formatCode) : string.Empty)
			.ToList();
	}

	/// <summary>The cached point texts by their <c>idx</c>, padded to the declared point count.</summary>
	private static List<string> PointTexts(XElement? points, XElement container)
	{
		// The declared count is clamped to 0..MaxPoints, and a missing count means 0.
		int declared = (int)Math.Clamp(ReadDouble(ElementValue(container, LocalNames.PointCount)) ?? 0, 0, MaxPoints);
		var texts = new List<string>();
		// Points land at their idx, padding gaps with empty strings, and a repeated idx
		// overwrites. A point without idx goes at the current end. For example, idx 0 and 3 with
		// ptCount 5 give [a, "", "", d, ""].
		foreach (XElement point in points?.Elements().Where(e => e.Name.LocalName == LocalNames.Point) ?? [])
		{
			// The index is clamped to MaxPoints - 1, so an oversized idx overwrites the last slot
			// rather than growing the list.
			int index = (int)Math.Clamp(ReadDouble(AttributeValue(point, LocalNames.Index)) ?? texts.Count, 0, MaxPoints - 1);
			while (texts.Count <= index) texts.Add(string.Empty);
			texts[index] = point.Elements().FirstOrDefault(e => e.Name.LocalName == LocalNames.PointValue)?.Value ?? string.Empty;
		}
		while (texts.Count < declared) texts.Add(string.Empty);
		return texts;
	}

	/// <summary>The cached values as numbers; a missing or non-numeric point is NaN.</summary>
	private static List<double> NumericValues(XElement? container)
	{
		// The first cache or literal at or below the container is used, in document order; string
		// caches are accepted too, and their texts are parsed as numbers.
		XElement? cache = container?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName is
			LocalNames.NumCache or LocalNames.NumLit or LocalNames.StrCache or LocalNames.StrLit);
		// With no cache, a fresh empty element supplies a zero point count, so the result is an
		// empty list. Parsing uses the invariant culture without thousands separators, so "1,5" or
		// an overflowing "1e400" becomes NaN.
		return PointTexts(cache, cache ?? new XElement(LocalNames.EmptyCache))
			.Select(text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
				&& double.IsFinite(value) ? value : double.NaN)
			.ToList();
	}

	/// <summary>The solid fill, none for <c>noFill</c>, else a gradient's first stop.</summary>
	private static XElement? FillElement(XElement? properties)
	{
		// Order matters: a solid fill wins, an explicit noFill means no colour even when a
		// gradient is present, and only then is a gradient's first stop used.
		XElement? solid = ElementFrom(properties, LocalNames.SolidFill);
		if (solid is not null) return solid;
		if (ElementFrom(properties, LocalNames.NoFill) is not null) return null;
		XElement? stops = ElementFrom(ElementFrom(properties, LocalNames.GradientFill), LocalNames.GradientStops);
		return stops?.Elements().FirstOrDefault();
	}

	private static IReadOnlyList<double>? ReadColor(XElement? colorElement, DrawingMlTheme theme) =>
		colorElement is not null
			? DrawingMlColors.ToRgb(DrawingMlColors.ReadColor(colorElement, theme.Colors))
			: null;

	/// <summary>The theme's six accents, cycled by index.</summary>
	private static IReadOnlyList<double> PaletteColor(DrawingMlTheme theme, int index)
	{
		// The double modulo keeps negative indexes in range: -1 gives 5, the sixth accent. A fixed
		// blue-ish fallback is used when the theme cannot resolve the accent.
		int accent = (index % 6 + 6) % 6;
		return DrawingMlColors.ToRgb(theme.Colors.Resolve(
				LocalNames.AccentPrefix + (accent + 1).ToString(CultureInfo.InvariantCulture)))
			?? [0.2, 0.4, 0.7];
	}

	/// <summary>
	/// Null text, unparsable text, NaN and infinities all give null, so callers fall to their
	/// defaults.
	/// </summary>
	private static double? ReadDouble(string? text) =>
		double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
			? value
			: null;

	/// <summary>
	/// Direct children only, first match, with namespaces ignored. A null parent gives null, which
	/// lets lookups chain safely through missing elements.
	/// </summary>
	private static XElement? ElementFrom(XElement? parent, string localName) =>
		parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

	private static string? AttributeValue(XElement? element, string localName) =>
		element?.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value;

	private static string? Value(XElement? element) => AttributeValue(element, LocalNames.Val);

	/// <summary>
	/// Reads the val attribute of the named child element, the common shape of chart property
	/// elements.
	/// </summary>
	private static string? ElementValue(XElement? parent, string localName) =>
		AttributeValue(ElementFrom(parent, localName), LocalNames.Val);
}
