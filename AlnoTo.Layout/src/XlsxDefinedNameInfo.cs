namespace AlnoTo.Layout;

/// <summary>
/// 描述一个工作簿级的已定义名称（<c>&lt;definedName&gt;</c>）。
/// </summary>
public sealed record XlsxDefinedNameInfo(string Name, string Reference);
