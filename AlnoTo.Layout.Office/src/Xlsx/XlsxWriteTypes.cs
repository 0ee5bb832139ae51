namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Konfigurations-View einer einzelnen Excel-Zelle für den XLSX-Schreibzugriff.
/// Repräsentiert die gekapselten Koordinaten, den Datentyp und die formatbezogenen
/// Attribute einer Zelle, die im Rahmen der Dokumentenerzeugung direkt konfiguriert werden können.
/// </summary>
public sealed record XlsxWriteCell(
    int Row,
    int Column,
    string Value,
    XlsxCellType Type = XlsxCellType.Text,
    bool Bold = false)
{
    /// <summary>Excel-Formel der Zelle.</summary>
    public string? Formula { get; init; }

    /// <summary>Excel-Zellformat (z. B. <c>0,00</c>, <c>dd.mm.yyyy</c>).</summary>
    public string? NumberFormat { get; init; }

    /// <summary>Hintergrundfarbe als RGB-Hex-String.</summary>
    public string? BackgroundHex { get; init; }

    /// <summary>Textfarbe als RGB-Hex-String.</summary>
    public string? TextColorHex { get; init; }

    /// <summary>Linke Zellkante.</summary>
    public XlsxWriteBorder? BorderLeft { get; init; }

    /// <summary>Rechte Zellkante.</summary>
    public XlsxWriteBorder? BorderRight { get; init; }

    /// <summary>Obere Zellkante.</summary>
    public XlsxWriteBorder? BorderTop { get; init; }

    /// <summary>Untere Zellkante.</summary>
    public XlsxWriteBorder? BorderBottom { get; init; }

    /// <summary>Horizontale Textausrichtung der Zelle.</summary>
    public XlsxHorizontalAlign? HorizontalAlign { get; init; }

    /// <summary>Vertikale Textausrichtung der Zelle.</summary>
    public XlsxVerticalAlign? VerticalAlign { get; init; }
}

/// <summary>
/// Stil einer einzelnen Zellkante: Linienstil und optionale Farbe.
/// </summary>
public sealed record XlsxWriteBorder(XlsxBorderStyle Style, string? ColorHex = null);

/// <summary>
/// Einzelner Datenreihe-Wertesatz für eine Excel-Diagrammausgabe.
/// </summary>
public sealed record XlsxWriteSeries(
    string Name,
    IReadOnlyList<double> Values,
    string? NameRef = null,
    string? ValuesRef = null);

/// <summary>
/// Domänenspezifischer View eines XLSX-Diagramms für den Exportpfad.
/// </summary>
public sealed record XlsxWriteChart(
    XlsxChartType Type,
    string SeriesName,
    IReadOnlyList<double> Values,
    IReadOnlyList<string>? Categories = null)
{
    /// <summary>
    /// Referenz-Formel für den Serientitel im bearbeitbaren Modus
    /// (z. B. <c>Diagramm_PT_49_20_05!$C$38</c>).
    /// </summary>
    public string? NameRef { get; init; }

    /// <summary>
    /// Referenz-Formel für die Werte-Range im bearbeitbaren Modus.
    /// </summary>
    public string? ValuesRef { get; init; }

    /// <summary>
    /// Referenz-Formel für die Kategorienachse-Range im bearbeitbaren Modus.
    /// </summary>
    public string? CategoriesRef { get; init; }

    /// <summary>
    /// Optionale Serien. Wenn gesetzt und nicht leer, ersetzen sie die durch
    /// <see cref="SeriesName"/>/<see cref="Values"/> beschriebene Einzelserie.
    /// </summary>
    public IReadOnlyList<XlsxWriteSeries>? Series { get; init; }

    /// <summary>Die effektiven Diagrammserien: <see cref="Series"/>, sonst die Einzelserie.</summary>
    public IReadOnlyList<XlsxWriteSeries> EffectiveSeries => Series is { Count: > 0 }
        ? Series
        : [new XlsxWriteSeries(SeriesName, Values, NameRef, ValuesRef)];
}
