/*
 * Holds the layout of one worksheet as a mutable snapshot: its name, cell contents, sizing, frozen
 * panes, filtering, formatting rules, images, charts, pivot tables, protection and page headers
 * and footers. Every list and dictionary except Protection is created empty when the sheet is
 * built and has no setter, so callers add items to the existing collections and never get null
 * from them. Protection is settable and starts null. Scalar settings use 0, false or null to mean
 * the feature is off, and sizes use the defaults for any column or row index not present in
 * ColumnWidths or RowHeights.
 */
namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;

/// <summary>
/// 描述单个 Excel 工作表的结构信息，包含单元格数据、列宽行高、冻结窗格、
/// 条件格式、合并单元格、图片、数据验证等布局特征。
/// </summary>
public sealed class XlsxSheetInfo
{
    /// <summary>获取或设置 Sheet 名称。</summary>
    public string Name { get; set; }

    /// <summary>获取 Sheet 内的单元格数据列表。</summary>
    public IList<XlsxCellInfo> Cells { get; } = new List<XlsxCellInfo>();

    /// <summary>获取合并单元格区域列表。</summary>
    public IList<XlsxMergeInfo> MergedRanges { get; } = new List<XlsxMergeInfo>();

    /// <summary>获取 Sheet 内的图片列表。</summary>
    public IList<XlsxImageInfo> Images { get; } = new List<XlsxImageInfo>();

    /// <summary>获取数据验证规则列表。</summary>
    public IList<XlsxValidationInfo> Validations { get; } = new List<XlsxValidationInfo>();

    /// <summary>获取条件格式规则列表。</summary>
    public IList<XlsxConditionalInfo> ConditionalRules { get; } = new List<XlsxConditionalInfo>();

    /// <summary>获取色阶规则列表。</summary>
    public IList<XlsxColorScaleInfo> ColorScaleRules { get; } = new List<XlsxColorScaleInfo>();

    /// <summary>获取数据条规则列表。</summary>
    public IList<XlsxDataBarInfo> DataBarRules { get; } = new List<XlsxDataBarInfo>();

    /// <summary>获取图标集规则列表。</summary>
    public IList<XlsxIconSetInfo> IconSetRules { get; } = new List<XlsxIconSetInfo>();

    /// <summary>获取或设置冻结窗格的上方行数（0 表示未冻结）。</summary>
    public int FrozenRows { get; set; } = 0;

    /// <summary>获取或设置冻结窗格的左侧列数（0 表示未冻结）。</summary>
    public int FrozenColumns { get; set; } = 0;

    /// <summary>获取或设置自动筛选应用范围（如 <c>"A1:E10"</c>，null 表示未启用）。</summary>
    public string? AutoFilterRange { get; set; }

    /// <summary>获取 Sheet 内的图表列表。</summary>
    public IList<XlsxChartInfo> Charts { get; } = new List<XlsxChartInfo>();

    /// <summary>获取自定义列宽字典（列索引 → 字符单位），未指定列使用默认宽度。</summary>
    public IDictionary<int, double> ColumnWidths { get; } = new Dictionary<int, double>();

    /// <summary>获取自定义行高字典（行索引 → 磅），未指定行使用默认高度。</summary>
    public IDictionary<int, double> RowHeights { get; } = new Dictionary<int, double>();

    /// <summary>获取或设置工作表是否处于"保护状态"。</summary>
    public bool Protected { get; set; }

    /// <summary>获取数据透视表列表。</summary>
    public IList<XlsxPivotInfo> PivotTables { get; } = new List<XlsxPivotInfo>();

    /// <summary>获取或设置奇数页页眉内容。</summary>
    public string? OddHeader { get; set; }

    /// <summary>获取或设置奇数页页脚内容。</summary>
    public string? OddFooter { get; set; }

    /// <summary>获取或设置偶数页页眉内容。</summary>
    public string? EvenHeader { get; set; }

    /// <summary>获取或设置偶数页页脚内容。</summary>
    public string? EvenFooter { get; set; }

    /// <summary>获取或设置首页页眉内容。</summary>
    public string? FirstHeader { get; set; }

    /// <summary>获取或设置首页页脚内容。</summary>
    public string? FirstFooter { get; set; }

    /// <summary>获取或设置奇偶页是否采用不同页眉页脚。</summary>
    public bool DifferentOddEven { get; set; }

    /// <summary>获取或设置首页是否采用不同页眉页脚。</summary>
    public bool DifferentFirst { get; set; }

    /// <summary>获取或设置工作表保护设置（key 和 value 分别为设置名称和值）。</summary>
    public IDictionary<string, string>? Protection { get; set; }

    /// <summary>
    /// 用 <see cref="Name"/> 构造一个空 Sheet。
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> 为 <c>null</c>。</exception>
    public XlsxSheetInfo(string name)
    {
        // The check runs before the assignment, so a sheet built through this constructor never
        // starts with a null Name; an empty string is still accepted.
        ArgumentNullException.ThrowIfNull(name);
        // The name is stored exactly as given: it is not trimmed, length-checked, or compared with
        // other sheets for duplicates.
        Name = name;
    }
}
