namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// One table cell. Each nullable property left null falls back to the
/// table's value.
/// </summary>
public sealed class KdocTableCell {
  /// <summary>
  /// Created once per cell and never replaced, so content is added through Objects. A new cell
  /// starts with an empty list rather than null.
  /// </summary>
  private readonly List<KdocObject> _objects = new List<KdocObject>();
  /// <summary>
  /// Cell body content. I.e., rich text, nested tables, lists, etc.
  /// </summary>
  public List<KdocObject> Objects => this._objects;
  /// <summary>
  /// Cell hyphenation enabled value. Null inherits table's value.
  /// </summary>
  public bool? HyphenationEnabled { get; set; }
  /// <summary>
  /// Cell hyphenation language. Null inherits table's value.
  /// </summary>
  public string? HyphenationLanguage { get; set; }
  /// <summary>
  /// RGB background in 0.0..1.0; alpha optional. Null is no fill.
  /// </summary>
  public IReadOnlyList<double>? Background { get; set; }
  /// <summary>
  /// Background gradient. Null if no gradient.
  /// </summary>
  public KdocGradient BackgroundGradient { get; set; }
  /// <summary>
  /// Background image source.
  /// </summary>
  public string? BackgroundImageSource { get; set; }
  /// <summary>
  /// Background image fit.
  /// </summary>
  public ImageFit BackgroundImageFit { get; set; } = ImageFit.Stretch;
  /// <summary>
  /// Cell interior padding in points. Default 4.
  /// </summary>
  public double Padding { get; set; } = 4.0;
  /// <summary>
  /// Inter-object vertical spacing inside the cell, in points.
  /// </summary>
  public double Spacing { get; set; } = 0.0;
  /// <summary>
  /// Vertical alignment of cell content within the cell height.
  /// </summary>
  public VerticalAlignment VerticalAlignment { get; set; }
  /// <summary>
  /// Top border. Null inherits the table border.
  /// </summary>
  public KdocLine BorderTop { get; set; }
  /// <summary>
  /// Right border. Null inherits the table border.
  /// </summary>
  public KdocLine BorderRight { get; set; }
  /// <summary>
  /// Bottom border. Null inherits the table border.
  /// </summary>
  public KdocLine BorderBottom { get; set; }
  /// <summary>
  /// Left border. Null inherits the table border.
  /// </summary>
  public KdocLine BorderLeft { get; set; }
}
