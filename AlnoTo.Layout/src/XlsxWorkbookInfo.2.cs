/*
 * Groups sheets and defined names; IsEmpty is true only when both lists have no entries.
 */
namespace AlnoTo.Layout;

public sealed class XlsxWorkbookInfo
{
    public IList<XlsxSheetInfo> Sheets { get; } = [];
    public IList<XlsxDefinedNameInfo> DefinedNames { get; } = [];

    public bool IsEmpty => Sheets.Count == 0 && DefinedNames.Count == 0;
}
