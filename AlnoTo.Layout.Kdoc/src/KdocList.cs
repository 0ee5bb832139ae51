namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Ordered and unordered lists.
/// </summary>
public sealed class KdocList {
  private ListMarker _marker;
  /// <summary>
  /// Matches the default LevelIndentStep of 18, so a nested level moves in by one marker width.
  /// </summary>
  private double _markerWidth = 18.0;
  private double _indent = 0.0;
  private double _itemSpacing = 4.0;
  /// <summary>
  /// Any integer is stored as given, including zero or negative values.
  /// </summary>
  private int _startNumber = 1;
  /// <summary>
  /// Defaults to 12 points in the default StandardFont. It styles both marker and body text, so
  /// changing the size affects both.
  /// </summary>
  private TextStyle _style = new TextStyle(default(AlnoTo.Fonts.StandardFont), 12.0, null, TextAlignment.Left, 0.0, 0.0, null, null);
  /// <summary>
  /// Applied once per nesting depth. With the default step, an item two levels deeper sits 36
  /// points further in.
  /// </summary>
  private double _levelIndentStep = 18.0;
  private readonly List<KdocListLevel> _levels = new List<KdocListLevel>();
  private readonly List<KdocListItem> _items = new List<KdocListItem>();
  /// <summary>
  /// Marker style.
  /// </summary>
  public ListMarker Marker {
    get => this._marker;
    set => this._marker = value;
  }
  /// <summary>
  /// Default horizontal width used for the marker column. Default 18 points.
  /// </summary>
  public double MarkerWidth {
    get => this._markerWidth;
    set => this._markerWidth = value;
  }
  /// <summary>
  /// Indent in points.
  /// </summary>
  public double Indent {
    get => this._indent;
    set => this._indent = value;
  }
  /// <summary>
  /// Vertical spacing between items in points. Default 4.
  /// </summary>
  public double ItemSpacing {
    get => this._itemSpacing;
    set => this._itemSpacing = value;
  }
  /// <summary>
  /// First ordered-list number. Default 1.
  /// </summary>
  public int StartNumber {
    get => this._startNumber;
    set => this._startNumber = value;
  }
  /// <summary>
  /// Style applied to item body text and marker text.
  /// </summary>
  public TextStyle Style {
    get => this._style;
    set => this._style = value;
  }
  /// <summary>
  /// Per-level settings by nesting depth.
  /// </summary>
  public List<KdocListLevel> Levels => this._levels;
  /// <summary>
  /// Points of indent per nesting depth. Default 18.
  /// </summary>
  public double LevelIndentStep {
    get => this._levelIndentStep;
    set => this._levelIndentStep = value;
  }
  /// <summary>
  /// Items, in order.
  /// </summary>
  public List<KdocListItem> Items => this._items;
}
