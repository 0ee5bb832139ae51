using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>A workbook built for spreadsheet emission: ordered worksheets and an
/// optional list of defined names.</summary>
public sealed class XlsxWorkbook
{
	public XlsxWorkbook(
		IReadOnlyList<XlsxSheet> sheets,
		IReadOnlyList<XlsxDefinedName>? definedNames = null)
	{
		// Sheets is required and stored without copying; a null definedNames becomes empty, so
		// DefinedNames is never null.
		ArgumentNullException.ThrowIfNull(sheets);
		Sheets = sheets;
		DefinedNames = definedNames ?? Array.Empty<XlsxDefinedName>();
	}

	public IReadOnlyList<XlsxSheet> Sheets { get; }

	public IReadOnlyList<XlsxDefinedName> DefinedNames { get; }

	/// <summary>The empty workbook: no sheets, no defined names.</summary>
	public static XlsxWorkbook Empty { get; } = new(Array.Empty<XlsxSheet>());
}
