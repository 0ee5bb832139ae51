/*
 * Table description: column values, rows of cells, hyphenation, borders, header rows and columns,
 * merges, and per-row or per-column fills and edge lines. Every list is get-only and starts empty.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocTable
{
  public List<double> Columns { get; } = new();
  public List<List<KdocTableCell>> Rows { get; } = new();
  public List<KdocColumnHyphenation> ColumnHyphenation { get; } = new();
  public bool? HyphenationEnabled { get; set; }
  public string? HyphenationLanguage { get; set; }
  public double BorderWidth { get; set; } = 0.75;
  public IReadOnlyList<double>? BorderColor { get; set; }

  public bool HasHeader { get; set; }
  public bool HasHeaderColumn { get; set; }
  public IReadOnlyList<double>? HeaderBackground { get; set; }
  public double BorderSpacing { get; set; }

  /// <summary>
  /// HeaderRows and HeaderColumns start at -1, which no real count can equal. HasHeader and
  /// HasHeaderColumn are separate flags.
  /// </summary>
  public int HeaderRows { get; set; } = -1;
  public bool RepeatHeader { get; set; } = true;
  public IReadOnlyList<double>? HeaderColumnBackground { get; set; }

  public int HeaderColumns { get; set; } = -1;

  /// <summary>
  /// Each outer side and each inner direction has its own nullable line.
  /// </summary>
  public KdocLine? OuterTop { get; set; }
  public KdocLine? OuterRight { get; set; }
  public KdocLine? OuterBottom { get; set; }
  public KdocLine? OuterLeft { get; set; }
  public KdocLine? InnerHorizontal { get; set; }
  public KdocLine? InnerVertical { get; set; }

  public List<KdocMerge> Merges { get; } = new();
  public List<KdocAreaFill> RowBackgrounds { get; } = new();
  public List<KdocAreaFill> ColumnBackgrounds { get; } = new();

  public List<KdocEdgeLine> RowBottomLines { get; } = new();

  public List<KdocEdgeLine> ColumnRightLines { get; } = new();
}
