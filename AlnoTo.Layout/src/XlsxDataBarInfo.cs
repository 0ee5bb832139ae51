namespace AlnoTo.Layout;

/// <summary>
/// 数据条规则的快照。
/// </summary>
/// <param name="SqRef">应用范围。</param>
/// <param name="ColorHex">条形颜色（不含 <c>#</c>）。</param>
public sealed record XlsxDataBarInfo(string SqRef, string ColorHex);
