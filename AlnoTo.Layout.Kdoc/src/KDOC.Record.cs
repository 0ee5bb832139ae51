/*
 * Declares plain data holders for a table and list layout model: merged-cell ranges, ruled lines,
 * per-column hyphenation settings, table cells, and lists with their levels and items. The types
 * hold values only, with some defaults set here.
 */
using AlnoTo.Fonts;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;
public sealed record KdocMerge( int Row1, int Col1, int Row2, int Col2);
public sealed record KdocEdgeLine( int Index, KdocLine Line);
public sealed class KdocLine
{
    public double Width { get; set; }
    public IReadOnlyList<double> Color { get; set; }
    public TableLineDash Dash { get; set; }
    public KdocColorSpace ColorSpace { get; set; }
    public IReadOnlyList<double> Tints { get; set; }
}
public sealed record KdocColumnHyphenation( int Column, bool? Enabled, string? Language);
public sealed class KdocTableCell
{
    public bool? HyphenationEnabled { get; set; }
    public string? HyphenationLanguage { get; set; }
    /// <summary>
    /// Get-only and created empty, so callers add objects rather than replace the list.
    /// </summary>
    public List<KdocObject> Objects { get; } = [];
    public IReadOnlyList<double>? Background { get; set; }
    public KdocGradient? BackgroundGradient { get; set; }
    public string? BackgroundImageSource { get; set; }
    /// <summary>
    /// A new cell starts with Cover image fit and 4 units of padding; borders and backgrounds start
    /// null.
    /// </summary>
    public ImageFit BackgroundImageFit { get; set; } = ImageFit.Cover;
    public double Padding { get; set; } = 4;
    public double Spacing { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public KdocLine? BorderTop { get; set; }
    public KdocLine? BorderRight { get; set; }
    public KdocLine? BorderBottom { get; set; }
    public KdocLine? BorderLeft { get; set; }
}
public sealed class KdocList
{
    public ListMarker Marker { get; set; }
    public double Indent { get; set; }
    /// <summary>
    /// A new list starts with an 18-wide marker column, 4 between items, numbering from 1, 12-point
    /// Helvetica, and an 18 indent step per level.
    /// </summary>
    public double MarkerWidth { get; set; } = 18;
    public double ItemSpacing { get; set; } = 4;
    public int StartNumber { get; set; } = 1;
    public TextStyle Style { get; set; } = new(StandardFont.Helvetica, 12);
    public List<KdocListLevel> Levels { get; } = [];
    public double LevelIndentStep { get; set; } = 18;
    public List<KdocListItem> Items { get; } = [];
}
public sealed record KdocListLevel( ListMarker Marker, double? Indent, int StartNumber);
public sealed record KdocListItem( string Text, TextStyle Style)
{
    public int Level { get; init; }
    public List<KdocRun>? Runs { get; set; }
}
