namespace AlnoTo.Layout;

using System.Collections.Generic;

/// <summary>
/// 描述一个完整 Excel 工作簿的结构，包含所有工作表与已定义名称。
/// </summary>
public sealed class XlsxWorkbookInfo
{
    /// <summary>获取工作簿内的所有工作表。</summary>
    public IList<XlsxSheetInfo> Sheets { get; } = new List<XlsxSheetInfo>();

    /// <summary>获取已定义名称列表。</summary>
    public IList<XlsxDefinedNameInfo> DefinedNames { get; } = new List<XlsxDefinedNameInfo>();

    /// <summary>工作簿既无工作表也无已定义名称时为 <c>true</c>。</summary>
    public bool IsEmpty => Sheets.Count == 0 && DefinedNames.Count == 0;
}
