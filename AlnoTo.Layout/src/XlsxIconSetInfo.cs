namespace AlnoTo.Layout;

/// <summary>
/// 图标集规则的快照。
/// </summary>
/// <param name="SqRef">应用范围。</param>
/// <param name="IconSetName">图标集名称（如 <c>"3Arrows"</c>）。</param>
public sealed record XlsxIconSetInfo(string SqRef, string IconSetName);
