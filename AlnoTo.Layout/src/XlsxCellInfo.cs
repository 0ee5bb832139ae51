namespace AlnoTo.Layout;

/// <summary>
/// Plattformübergreifende Zell-Info für Excel-Arbeitsblätter.
/// </summary>
public sealed record XlsxCellInfo(
    int Row,
    int Column,
    string? Value,
    XlsxCellTypeInfo Type)
{
    /// <summary>Gibt die Formel zurück (ohne führendes '=').</summary>
    public string? Formula { get; init; }

    /// <summary>Gibt das Zahlenformat zurück (Excel-Format-String).</summary>
    public string? NumberFormat { get; init; }

    /// <summary>Gibt <see langword="true"/> zurück, wenn der Text fett ist.</summary>
    public bool Bold { get; init; }

    /// <summary>Gibt die HEX-Hintergrundfarbe zurück.</summary>
    public string? BackgroundHex { get; init; }

    /// <summary>Gibt die HEX-Textfarbe zurück.</summary>
    public string? TextColorHex { get; init; }

    /// <summary>Gibt den linken Rahmen zurück.</summary>
    public XlsxBorderInfo? BorderLeft { get; init; }

    /// <summary>Gibt den rechten Rahmen zurück.</summary>
    public XlsxBorderInfo? BorderRight { get; init; }

    /// <summary>Gibt den oberen Rahmen zurück.</summary>
    public XlsxBorderInfo? BorderTop { get; init; }

    /// <summary>Gibt den unteren Rahmen zurück.</summary>
    public XlsxBorderInfo? BorderBottom { get; init; }

    /// <summary>Gibt die horizontale Ausrichtung zurück.</summary>
    public XlsxAlignInfo HorizontalAlign { get; init; }

    /// <summary>Gibt die vertikale Ausrichtung zurück.</summary>
    public XlsxAlignInfo VerticalAlign { get; init; }
}
