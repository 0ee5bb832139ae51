namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Série de um chart (uma coluna ou linha dos dados).
/// </summary>
/// <param name="Name">Nome exibido na legenda.</param>
/// <param name="Values">Valores numéricos da série.</param>
public sealed record XlsxChartSeries(string Name, IReadOnlyList<double> Values)
{
    /// <summary>Referência de célula para o nome (opcional).</summary>
    public string? NameRef { get; init; }

    /// <summary>Referência de faixa para os valores (opcional).</summary>
    public string? ValuesRef { get; init; }
}
