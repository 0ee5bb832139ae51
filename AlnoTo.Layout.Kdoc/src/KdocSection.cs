namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Ein Abschnitt des Dokuments: Seitenmasse, Raender, Spalten und die Zahl der Seiten,
/// die er in der Lesereihenfolge traegt.
/// </summary>
public sealed class KdocSection
{
  public string Name { get; set; } = string.Empty;
  /// <summary>
  /// The default page is A4 in points: 210 mm × 72 / 25.4 ≈ 595.276, and 297 mm gives 841.89.
  /// </summary>
  public double PageWidth { get; set; } = 595.276;
  public double PageHeight { get; set; } = 841.89;
  /// <summary>
  /// 56 points is about 19.8 mm (56 / 72 × 25.4).
  /// </summary>
  public double MarginTop { get; set; } = 56;
  public double MarginRight { get; set; } = 56;
  public double MarginBottom { get; set; } = 56;
  public double MarginLeft { get; set; } = 56;
  public int ColumnCount { get; set; } = 1;
  public double ColumnGutter { get; set; } = 12;
  /// <summary>Die Zahl der Seiten dieses Abschnitts.</summary>
  public int PageCount { get; set; }
  public int ContainerCount { get; set; }
  /// <summary>Der Kopf-/Fusslauf des Abschnitts; <c>null</c> ist keiner.</summary>
  public KdocRunningText? RunningText { get; set; }
  /// <summary>Der Kopf-/Fusslauf der ersten Seite des Abschnitts.</summary>
  public KdocRunningText? FirstPageRunningText { get; set; }
  /// <summary>Der Kopf-/Fusslauf der geraden Seiten.</summary>
  public KdocRunningText? EvenPageRunningText { get; set; }
  /// <summary>Ob die Seitenzaehlung mit diesem Abschnitt neu beginnt.</summary>
  public bool RestartPageNumbering { get; set; }
  public int StartPageNumber { get; set; } = 1;
}
