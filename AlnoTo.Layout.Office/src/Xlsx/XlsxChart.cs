namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Gráfico embutido em uma planilha.
/// </summary>
/// <param name="Type">Tipo do gráfico.</param>
/// <param name="Series">Séries plotadas.</param>
/// <param name="Categories">Categorias do eixo X (rótulos).</param>
public sealed record XlsxChart(
    XlsxChartType Type,
    IReadOnlyList<XlsxChartSeries> Series,
    IReadOnlyList<string> Categories)
{
    /// <summary>Referência de faixa para as categorias (opcional).</summary>
    public string? CategoriesRef { get; init; }

    /// <summary>Posição e tamanho do gráfico na planilha.</summary>
    public ChartFrame Frame { get; init; }
}
