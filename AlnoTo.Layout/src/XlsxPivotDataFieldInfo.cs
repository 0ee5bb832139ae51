namespace AlnoTo.Layout;

/// <summary>
/// 数据透视表中的一个值字段（字段名 + 聚合函数）。
/// </summary>
public sealed record XlsxPivotDataFieldInfo(string FieldName, string Aggregation)
{
    /// <summary>获取或设置字段名。</summary>
    public string FieldName { get; init; } = FieldName;

    /// <summary>获取或设置聚合函数名（如 <c>"sum"</c>、<c>"average"</c>、<c>"max"</c>、<c>"min"</c>）。</summary>
    public string Aggregation { get; init; } = Aggregation;
}
