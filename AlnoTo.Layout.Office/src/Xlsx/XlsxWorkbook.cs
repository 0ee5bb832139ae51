using AlnoTo.Layout.Office.Xlsx;
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// An xlsx workbook as xldo sees it — a read result. Each sheet holds
/// its sparse cell collection and its own metadata; the workbook adds the
/// globally-scoped defined names.
/// </summary>
public sealed class XlsxWorkbook
{
    /// <summary>
    /// Sheets must not be null, though an empty list is accepted; a missing defined-name list
    /// becomes an empty array.
    /// </summary>
    public XlsxWorkbook(IReadOnlyList<XlsxSheet> sheets, IReadOnlyList<XlsxDefinedName>? definedNames = null)
    {
        System.ArgumentNullException.ThrowIfNull(sheets, nameof(sheets));
        Sheets = sheets;
        DefinedNames = definedNames ?? Array.Empty<XlsxDefinedName>();
    }

    public IReadOnlyList<XlsxSheet> Sheets { get; }

    /// <summary>
    /// Globally-scoped defined names from <c>&lt;definedNames&gt;</c>.
    /// </summary>
    public IReadOnlyList<XlsxDefinedName> DefinedNames { get; }

    /// <summary>
    /// One shared instance, created once, with no sheets and no defined names.
    /// </summary>
    public static XlsxWorkbook Empty { get; } = new XlsxWorkbook(Array.Empty<XlsxSheet>());
}
