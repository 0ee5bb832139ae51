using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// One series of a chart: the name, the numeric datasets, the category labels, the shape
/// properties, and the element the data was read from.
/// </summary>
public sealed record DrawingMlChartSeries(
    string? Name,
    IReadOnlyList<string> Values,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> CategoryStrings,
    IReadOnlyList<string> XValues,
    IReadOnlyList<string> YValues)
{
    public XElement? ShapeProperties { get; init; }
    /// <summary>The series index (c:idx).</summary>
    public int? Index { get; init; }
    public XElement? Element { get; init; }
}

/// <summary>
/// The plot inside a c:chart, read out read-only.
/// </summary>
public sealed record DrawingMlChart(string PlotElement, IReadOnlyList<DrawingMlChartSeries> Series);

public static class DrawingMlChartReader
{
    /// <summary>
    /// Reads the plot out of a chart part through the plot element, which differs for every
    /// type; the first of the given names found among the descendants is read.
    /// </summary>
    public static DrawingMlChart? Read(XElement? root, IReadOnlyList<string> plotElements)
    {
        ArgumentNullException.ThrowIfNull(plotElements);
        if (root is null) return null;
        // The list order sets priority: the first name with any match wins, even if another listed
        // plot comes earlier in the document.
        foreach (var name in plotElements)
            if (root.Descendants().FirstOrDefault(e => e.Name.LocalName == name) is { } plot)
                return ReadPlot(plot);
        return null;
    }

    public static DrawingMlChart? ReadPlot(XElement plot)
    {
        ArgumentNullException.ThrowIfNull(plot);
        var plotElement = plot.Name.LocalName;
        var series = new List<DrawingMlChartSeries>();
        // Only direct ser children are read, so series nested deeper are not picked up.
        foreach (var ser in plot.Elements().Where(e => e.Name.LocalName == "ser"))
        {
            var tx = Child(ser, "tx");
            var cat = Child(ser, "cat");
            // Name is null both when tx is absent and when it has no cached point.
            var name = tx is null ? null : CachePoints(tx).FirstOrDefault();
            var values = CachePoints(Child(ser, "val"));
            var categories = CachePoints(cat);
            // Holds only string-reference points, so it stays empty for numeric categories while
            // Categories still fills.
            var strCategories = CachePoints(cat is not null ? cat.Descendants().FirstOrDefault(e => e.Name.LocalName == "strRef") : null);
            var xValues = CachePoints(Child(ser, "xVal"));
            var yValues = CachePoints(Child(ser, "yVal"));
            series.Add(new DrawingMlChartSeries(name, values, categories, strCategories, xValues, yValues)
            {
                Element = ser,
                ShapeProperties = Child(ser, "spPr"),
                Index = int.TryParse(DrawingMlColors.Attr(Child(ser, "idx"), "val"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var index) && index is >= 0 and < 1000000 ? index : null,
            });
        }
        return new DrawingMlChart(plotElement, series);
    }

    /// <summary>
    /// The cached points of a reference or data container, ordered by their point index.
    /// </summary>
    public static IReadOnlyList<string> CachePoints(XElement? container)
    {
        if (container is null)
            return [];
        // Every pt below the container is collected, however deeply nested. A pt whose idx fails
        // to parse sorts as 0, and OrderBy is stable, so ties keep document order. A pt without v
        // yields an empty string.
        return container.Descendants().Where(e => e.Name.LocalName == "pt")
            .Select(e => (index: int.TryParse(DrawingMlColors.Attr(e, "idx"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : 0,
                value: e.Elements().FirstOrDefault(c => c.Name.LocalName == "v")?.Value ?? string.Empty))
            .OrderBy(p => p.index).Select(p => p.value).ToList();
    }

    private static XElement? Child(XElement? parent, string localName)
    {
        return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
    }
}
