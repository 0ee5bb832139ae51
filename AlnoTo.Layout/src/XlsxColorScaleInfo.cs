namespace AlnoTo.Layout;

/// <summary>
/// 色阶规则的快照（<c>&lt;cfRule type="colorScale"&gt;</c>）。
/// </summary>
/// <param name="SqRef">应用范围。</param>
/// <param name="MinHex">最小值颜色（不含 <c>#</c>）。</param>
/// <param name="MaxHex">最大值颜色（不含 <c>#</c>）。</param>
/// <param name="MidHex">中间值颜色（不含 <c>#</c>）。</param>
public sealed record XlsxColorScaleInfo(string SqRef, string MinHex, string MaxHex, string MidHex);
