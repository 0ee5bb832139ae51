namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Máscara de destino e critério da regra condicional.
/// </summary>
/// <param name="SqRef">Faixa de células no formato <c>A1:A10</c> ou múltiplas separadas por espaço.</param>
/// <param name="Type">Tipo de critério (cellIs, expression, colorScale, ...).</param>
/// <param name="Format">Formato diferencial aplicado quando a regra vence.</param>
public sealed record XlsxFormatRule(
    string SqRef,
    XlsxFormatRuleType Type,
    XlsxDifferentialFormat Format)
{
    /// <summary>Fórmula usada em <see cref="XlsxFormatRuleType.Expression"/>; nula para outros tipos.</summary>
    public string? Formula { get; init; }

    /// <summary>Posição (topN/bottomN). Default <c>10</c>.</summary>
    public int Rank { get; init; } = 10;

    /// <summary>Se o critério usa percentil ao invés de valor absoluto.</summary>
    public bool Percent { get; init; }

    /// <summary>Invertido para bottomN quando <c>true</c>.</summary>
    public bool Bottom { get; init; }

    /// <summary>Verdadeiro para "abaixo da média" em outros tipos.</summary>
    public bool BelowAverage { get; init; }

    /// <summary>Inclui valores iguais à média como "abaixo da média".</summary>
    public bool EqualAverage { get; init; }

    /// <summary>Para de avaliar regras de menor prioridade quando esta vencer.</summary>
    public bool StopIfTrue { get; init; }
}
