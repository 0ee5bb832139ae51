using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>One <c>c:ser</c> of a chart plot, with its resolved caches.</summary>
/// <param name="Name">The <c>c:tx</c> literal name, or <see langword="null"/> when absent.</param>
/// <param name="Values">The <c>c:val</c> cache, in point order.</param>
/// <param name="Categories">The <c>c:cat</c> cache, numeric or string alike.</param>
/// <param name="CategoryStrings">The <c>c:cat</c>/<c>c:strCache</c> cache alone — empty when the categories are numeric.</param>
/// <param name="XValues">The <c>c:xVal</c> numeric cache of a scatter or bubble chart.</param>
/// <param name="YValues">The <c>c:yVal</c> numeric cache of a scatter or bubble chart.</param>
public sealed record DrawingMlChartSeries(
    string? Name,
    IReadOnlyList<string> Values,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> CategoryStrings,
    IReadOnlyList<string> XValues,
    IReadOnlyList<string> YValues)
{
    /// <summary>Gets the <c>c:spPr</c> element, or <see langword="null"/> when absent.</summary>
    public XElement? ShapeProperties { get; init; }

    /// <summary>Gets the <c>c:idx</c> value, or <see langword="null"/> when absent, unparseable or out of range.</summary>
    public int? Index { get; init; }

    /// <summary>Gets the underlying <c>c:ser</c> element.</summary>
    public XElement Element { get; init; } = null!;
}

/// <summary>One chart plot, enough to classify it and place its data.</summary>
/// <param name="PlotElement">The plot element name as written, namespace stripped.</param>
/// <param name="Series">The plot's series, in document order.</param>
public sealed record DrawingMlChart(string PlotElement, IReadOnlyList<DrawingMlChartSeries> Series);

/// <summary>Reads a chart's plot and its data caches off a parsed chart-part root.</summary>
/// <remarks>
/// Every helper works off <see cref="XElement.Name"/> <c>.LocalName</c>, never a fixed prefix, so a
/// chart written with any prefix binding reads the same as one written with the conventional
/// <c>c:</c> prefix. The cached literals live in <c>c:strCache</c>/<c>c:numCache</c>, with the point
/// values in <c>c:pt</c><c> → </c><c>c:v</c>.
/// </remarks>
public static class DrawingMlChartReader
{
    /// <summary>
    /// Gets the chart's plot, taking the first one present in <paramref name="plotElements"/>' order.
    /// </summary>
    /// <param name="root">The parsed chart-part root (<c>c:chartSpace</c>).</param>
    /// <param name="plotElements">The plot element names to search for, in preference order.</param>
    /// <returns>The chart, or <see langword="null"/> when none of the named plots is present.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="plotElements"/> is <see langword="null"/>.</exception>
    public static DrawingMlChart? Read(XElement? root, IReadOnlyList<string> plotElements)
    {
        ArgumentNullException.ThrowIfNull(plotElements);
        // The list is checked first, so a null list throws even when the root is null.
        if (root == null) return null;
        foreach (string name in plotElements)
        {
            // Preference order beats document order: with barChart listed before lineChart, a
            // barChart late in the file still wins over an earlier lineChart. Descendants finds a
            // plot at any depth, taking the first match in document order.
            XElement? plot = root.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
            if (plot != null) return ReadPlot(plot);
        }
        return null;
    }

    /// <summary>Gets the supplied plot parsed into its kind and series.</summary>
    /// <param name="plot">The plot element.</param>
    /// <returns>The classification, possibly with zero series.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="plot"/> is <see langword="null"/>.</exception>
    public static DrawingMlChart ReadPlot(XElement plot)
    {
        ArgumentNullException.ThrowIfNull(plot);

        string plotElement = plot.Name.LocalName;
        List<DrawingMlChartSeries> series = [];
        foreach (XElement ser in plot.Elements().Where(e => e.Name.LocalName == "ser"))
        {
            XElement? tx = Child(ser, "tx");
            XElement? cat = Child(ser, "cat");
            // The name is the first point of the tx cache, so a missing tx and a tx with no pt
            // both give null.
            series.Add(new DrawingMlChartSeries(
                Name: tx == null ? null : CachePoints(tx).FirstOrDefault(),
                Values: CachePoints(Child(ser, "val")),
                Categories: CachePoints(cat),
                CategoryStrings: CachePoints(cat?.Descendants().FirstOrDefault(e => e.Name.LocalName == "strCache")),
                XValues: CachePoints(Child(ser, "xVal")),
                YValues: CachePoints(Child(ser, "yVal")))
            {
                // Index accepts only 0 through 999999. "-1", "1000000" or text give null, and
                // NumberStyles.Integer allows whitespace and a sign, so " +3" gives 3.
                Element = ser,
                ShapeProperties = Child(ser, "spPr"),
                Index = int.TryParse(DrawingMlColors.Attr(Child(ser, "idx"), "val"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int i) && i is >= 0 and < 1_000_000 ? i : null,
            });
        }
        // A plot with no ser children still yields a chart, with an empty Series list.
        return new DrawingMlChart(plotElement, series);
    }

    /// <summary>
    /// Gets the points of a cache element — <c>c:strCache</c>, <c>c:numCache</c>, or a
    /// <c>c:tx</c> wrapper around either — in <c>c:pt/@idx</c> order, missing positions
    /// dropped rather than invented.
    /// </summary>
    /// <param name="container">The cache element, or <see langword="null"/>.</param>
    /// <returns>The point values, empty when <paramref name="container"/> is <see langword="null"/>.</returns>
    public static IReadOnlyList<string> CachePoints(XElement? container)
    {
        if (container == null) return [];
        // Descendants reaches pt at any depth, so a tx wrapper or a whole cat or val works. A
        // missing or unparseable idx sorts as 0, and a missing v becomes an empty string. Equal
        // idx keep document order because OrderBy is stable. Gaps are not filled: idx 0 and 2 give
        // two items, so list position need not equal idx.
        return container.Descendants()
            .Where(e => e.Name.LocalName == "pt")
            .Select(pt => (idx: int.TryParse(DrawingMlColors.Attr(pt, "idx"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int i) ? i : 0,
                v: pt.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value ?? string.Empty))
            .OrderBy(p => p.idx)
            .Select(p => p.v)
            .ToList();
    }

    /// <summary>
    /// Takes the first direct child only, and returns null for a null parent so lookups on absent
    /// elements can chain.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
}
