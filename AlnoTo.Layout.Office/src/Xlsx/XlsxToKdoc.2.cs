/*
 * Converts an .xlsx byte buffer into a KdocDocument. XlsxReader parses the workbook and XlsxFlow
 * turns it into an unrendered layout. ToWorkbookInfo then copies sheet-level detail that the flow
 * does not carry into info records attached to that layout. The raw custom-properties part rides
 * along as an original part. Pivot tables that cannot be written back are kept, but each adds a
 * warning to the returned report. Colours arrive as 0..1 RGB components and leave as six-digit hex
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Office.Xlsx;

public sealed record XlsxToKdocResult(KdocDocument Kdoc, XlsxKdocReport Report);

public static class XlsxToKdoc
{
	/// <summary>
	/// Returns at most one entry, docProps/custom.xml, as a fully read copy. The method builds a
	/// list rather than yielding, so every archive read happens inside the try block. A corrupt or
	/// unreadable zip therefore ends in the catch and yields an empty list instead of failing
	/// Convert.
	/// </summary>
	private static IEnumerable<(string Relationship, ReadOnlyMemory<byte> Bytes)> LiesOriginalteile(ReadOnlyMemory<byte> xlsx)
	{
		try
		{
			using var stream = new MemoryStream(xlsx.ToArray(), false);
			using var archiv = new ZipArchive(stream, ZipArchiveMode.Read);

			ZipArchiveEntry? custom = archiv.GetEntry("docProps/custom.xml");
			if (custom is not null)
			{
				using Stream datei = custom.Open();
				using var rohpuffer = new MemoryStream();
				datei.CopyTo(rohpuffer);
				// A present but empty part is treated like a missing one and falls through to the
				// empty list.
				if (rohpuffer.Length > 0)
				{
					return new List<(string, ReadOnlyMemory<byte>)> { ("docProps/custom.xml", (ReadOnlyMemory<byte>)rohpuffer.ToArray()) };
				}
			}
		}
		catch (Exception ausnahme) when (ausnahme is IOException or InvalidDataException
			or ArgumentException or NotSupportedException)
		{
			// Die Begleitdaten sind Verwaltungsmetadaten: kaputt oder fehlend, ohne Bedeutung.
		}

		return new List<(string, ReadOnlyMemory<byte>)>();
	}

	/// <summary>
	/// Reads a workbook into a .kdoc document: the sheets set as XlsxFlow's tables give the flow
	/// regions; sheets, names and pivot tables travel as the layout's XlsxWorkbook, the
	/// custom-properties part as an original part of format "xlsx", so that KdocToXlsx writes both back.
	/// </summary>
	public static XlsxToKdocResult Convert(ReadOnlyMemory<byte> xlsx)
	{
		var report = new XlsxKdocReport();
		XlsxWorkbook workbook = XlsxReader.Read(xlsx);
		// The layout is built from the flow tables first; workbook info and original parts are
		// then attached to that same layout object.
		LayoutDocument layout = XlsxFlow.BuildFlow(workbook).ToUnrenderedLayout(out _);
		layout.XlsxWorkbook = ToWorkbookInfo(workbook, report);
		foreach (var (relationship, bytes) in LiesOriginalteile(xlsx))
		{
			layout.OriginalParts[relationship] = bytes;
			// The format is set only when at least one part was copied, so a workbook without
			// custom.xml leaves OriginalPartsFormat as the layout had it.
			layout.OriginalPartsFormat = "xlsx";
		}

		return new XlsxToKdocResult(new KdocDocument(layout), report);
	}

	/// <summary>
	/// Builds one XlsxSheetInfo per sheet, in sheet order, plus the workbook's defined names. The
	/// report is only written to for pivot tables that fail the write check.
	/// </summary>
	public static XlsxWorkbookInfo ToWorkbookInfo(XlsxWorkbook workbook, XlsxKdocReport report)
	{
		var info = new XlsxWorkbookInfo();
		foreach (XlsxDefinedName name in workbook.DefinedNames)
		{
			info.DefinedNames.Add(new XlsxDefinedNameInfo(name.Name, name.Reference));
		}

		foreach (XlsxSheet sheet in workbook.Sheets)
		{
			var sheetInfo = new XlsxSheetInfo(sheet.Name)
			{
				FrozenRows = sheet.FrozenRows,
				FrozenColumns = sheet.FrozenColumns,
				AutoFilterRange = sheet.AutoFilterRange
			};
			foreach (XlsxCell cell in sheet.Cells)
			{
				sheetInfo.Cells.Add(ToCellInfo(cell));
			}

			foreach (XlsxMergedRange range in sheet.MergedRanges)
			{
				sheetInfo.MergedRanges.Add(new XlsxMergeInfo(range.Row1, range.Column1, range.Row2, range.Column2));
			}

			foreach (XlsxDataValidation validation in sheet.DataValidations)
			{
				sheetInfo.Validations.Add(new XlsxValidationInfo(
					validation.SqRef,
					validation.Options.ToArray(),
					ToValidationInfo(validation.ValidationType),
					ToCompareInfo(validation.Operator),
					validation.Formula1,
					validation.Formula2));
			}

			foreach (XlsxConditionalRule rule in sheet.ConditionalRules)
			{
				sheetInfo.ConditionalRules.Add(new XlsxConditionalInfo(
					rule.SqRef,
					ToCompareInfo(rule.Operator),
					rule.Value,
					rule.Value2));
			}

			foreach (XlsxColorScaleRule scale in sheet.ColorScaleRules)
			{
				// Min and max fall back to white and black when the source colour is missing or
				// has fewer than three components. The mid colour stays null in that case, so a
				// two-colour scale stays two-colour.
				sheetInfo.ColorScaleRules.Add(new XlsxColorScaleInfo(
					scale.SqRef,
					Hex(scale.MinColor) ?? "FFFFFF",
					Hex(scale.MaxColor) ?? "000000",
					Hex(scale.MidColor)));
			}

			foreach (XlsxDataBarRule bar in sheet.DataBarRules)
			{
				sheetInfo.DataBarRules.Add(new XlsxDataBarInfo(bar.SqRef, Hex(bar.Color) ?? "638EC6"));
			}

			foreach (XlsxIconSetRule icon in sheet.IconSetRules)
			{
				sheetInfo.IconSetRules.Add(new XlsxIconSetInfo(icon.SqRef, icon.IconSetName));
			}

			foreach (XlsxImage image in sheet.Images)
			{
				sheetInfo.Images.Add(new XlsxImageInfo(image.Bytes, image.AnchorRow, image.AnchorColumn)
				{
					SourcePath = BildName(image.Bytes)
				});
			}

			foreach (XlsxChart chart in sheet.Charts)
			{
				// The first series fills the chart's flat fields. With no series at all, the name
				// and refs are null and the values are an empty array.
				XlsxChartSeries? first = chart.Series.Count > 0 ? chart.Series[0] : null;
				sheetInfo.Charts.Add(new XlsxChartInfo(
					chart.Type.ToString(),
					first?.Name,
					first?.Values ?? Array.Empty<double>(),
					chart.Categories,
					first?.NameRef,
					first?.ValuesRef,
					chart.CategoriesRef)
				{
					Series = chart.Series.Count > 1
						? chart.Series.Select(r => new XlsxChartSeriesInfo(r.Name, r.Values, r.NameRef, r.ValuesRef)).ToArray()
						: null
				});
			}

			foreach (KeyValuePair<int, double> width in sheet.ColumnWidths)
			{
				sheetInfo.ColumnWidths[width.Key] = width.Value;
			}

			foreach (KeyValuePair<int, double> height in sheet.RowHeights)
			{
				sheetInfo.RowHeights[height.Key] = height.Value;
			}

			sheetInfo.Protected = sheet.Protected;
			sheetInfo.OddHeader = sheet.OddHeader;
			sheetInfo.OddFooter = sheet.OddFooter;
			sheetInfo.EvenHeader = sheet.EvenHeader;
			sheetInfo.EvenFooter = sheet.EvenFooter;
			sheetInfo.FirstHeader = sheet.FirstHeader;
			sheetInfo.FirstFooter = sheet.FirstFooter;
			sheetInfo.DifferentOddEven = sheet.DifferentOddEven;
			sheetInfo.DifferentFirst = sheet.DifferentFirst;
			// A null or empty protection map becomes null; otherwise it is copied with an ordinal
			// key comparer.
			sheetInfo.Protection = sheet.Protection is { Count: > 0 }
				? new Dictionary<string, string>(sheet.Protection, StringComparer.Ordinal)
				: null;

			foreach (XlsxPivotTable pivot in sheet.PivotTables)
			{
				XlsxPivotInfo pivotInfo = ZuBestand(pivot);
				sheetInfo.PivotTables.Add(pivotInfo);

				// The check runs on the same write view KdocToXlsx would use, so the warning
				// predicts exactly which pivots the return trip drops.
				if (!XlsxPivotWriteSupport.IstSchreibbar(ZuSchreibsicht(pivotInfo), out string? grund))
				{
					report.Add(XlsxKdocFindingSeverity.Warning, "XLSX_KDOC_PIVOT_NOT_WRITABLE",
						"Die Pivot-Tabelle auf Blatt '" + sheet.Name +
						"' steht im Bestand, wird aber beim Rueckweg nach .xlsx uebergangen: " + grund);
				}
			}

			info.Sheets.Add(sheetInfo);
		}

		return info;
	}

	/// <summary>
	/// Bildet eine <see cref="XlsxPivotTable"/> des Bestands auf den KDOC-Bestandseintrag ab.
	/// Eine Tabelle ohne Zielkoordinaten wandert auf A1.
	/// </summary>
	private static XlsxPivotInfo ZuBestand(XlsxPivotTable pivot)
	{
		// Starting at 1/1 means an empty or unparsable Location places the table at A1. Only the
		// first two outputs of TryParseRange are used.
		int targetRow = 1;
		int targetColumn = 1;
		if (!string.IsNullOrEmpty(pivot.Location)
			&& XlsxPivotPartBuilder.TryParseRange(pivot.Location!, out int zRow, out int zSpalte, out int _, out int _))
		{
			targetRow = zRow;
			targetColumn = zSpalte;
		}

		return new XlsxPivotInfo(
			pivot.SourceSheet,
			pivot.SourceRange,
			pivot.RowFields.ToArray(),
			pivot.ColumnFields.ToArray(),
			pivot.DataFields.Select(d => new XlsxPivotDataFieldInfo(d.FieldName, d.Aggregation)).ToList(),
			targetRow,
			targetColumn);
	}

	/// <summary>
	/// Baut aus dem Bestandseintrag die Schreibsicht.
	/// </summary>
	public static XlsxWritePivotTable ZuSchreibsicht(XlsxPivotInfo info)
	{
		string sheet = info.SourceSheet;
		string range = info.SourceRange;
		IReadOnlyList<string> rowFields = info.RowFields.ToArray();
		IReadOnlyList<XlsxPivotDataField> dataFields = info.DataFields
			.Select(d => new XlsxPivotDataField(d.FieldName, d.Aggregation)).ToArray();
		int targetRow = info.TargetRow;
		int targetColumn = info.TargetColumn;
		// An empty column-field list is passed as null rather than an empty array.
		IReadOnlyList<string>? columnFields = info.ColumnFields.Count > 0 ? info.ColumnFields.ToArray() : null;
		return new XlsxWritePivotTable(sheet, range, rowFields, dataFields, targetRow, targetColumn, columnFields);
	}

	private static string BildName(ReadOnlyMemory<byte> bytes)
	{
		// Images with no derivable name get an empty SourcePath rather than null.
		return KdocFormat.ImplicitImageName(bytes.Span) ?? string.Empty;
	}

	private static XlsxCellInfo ToCellInfo(XlsxCell cell)
	{
		// Alignment values other than the three listed per axis map to Unset, and both axes share
		// the Start/Center/End scale.
		return new XlsxCellInfo(cell.Row, cell.Column, cell.Value, ToTypeInfo(cell.Type))
		{
			Formula = cell.Formula,
			NumberFormat = cell.NumberFormat,
			Bold = cell.Bold,
			BackgroundHex = Hex(cell.Background),
			TextColorHex = Hex(cell.TextColor),
			BorderLeft = ToBorderInfo(cell.BorderLeft),
			BorderRight = ToBorderInfo(cell.BorderRight),
			BorderTop = ToBorderInfo(cell.BorderTop),
			BorderBottom = ToBorderInfo(cell.BorderBottom),
			HorizontalAlign = cell.HorizontalAlign switch
			{
				XlsxHorizontalAlign.Left => XlsxAlignInfo.Start,
				XlsxHorizontalAlign.Center => XlsxAlignInfo.Center,
				XlsxHorizontalAlign.Right => XlsxAlignInfo.End,
				_ => XlsxAlignInfo.Unset
			},
			VerticalAlign = cell.VerticalAlign switch
			{
				XlsxVerticalAlign.Top => XlsxAlignInfo.Start,
				XlsxVerticalAlign.Center => XlsxAlignInfo.Center,
				XlsxVerticalAlign.Bottom => XlsxAlignInfo.End,
				_ => XlsxAlignInfo.Unset
			}
		};
	}

	private static XlsxBorderInfo? ToBorderInfo(XlsxCellBorder? border)
	{
		if (border is null)
		{
			return null;
		}

		// Any style other than Medium or Thick, including unknown ones, is written as Thin.
		return new XlsxBorderInfo(border.Style switch
		{
			XlsxBorderStyle.Medium => XlsxBorderStyleInfo.Medium,
			XlsxBorderStyle.Thick => XlsxBorderStyleInfo.Thick,
			_ => XlsxBorderStyleInfo.Thin
		}, Hex(border.Color));
	}

	public static XlsxCellTypeInfo ToTypeInfo(XlsxCellType type)
	{
		// Every cell type not listed, including any added later, falls back to Text.
		return type switch
		{
			XlsxCellType.Empty => XlsxCellTypeInfo.Empty,
			XlsxCellType.Number => XlsxCellTypeInfo.Number,
			XlsxCellType.Date => XlsxCellTypeInfo.Date,
			XlsxCellType.Bool => XlsxCellTypeInfo.Bool,
			_ => XlsxCellTypeInfo.Text
		};
	}

	public static XlsxCompareInfo ToCompareInfo(XlsxConditionalOperator op)
	{
		// Every operator not listed, including any added later, falls back to Between.
		return op switch
		{
			XlsxConditionalOperator.GreaterThan => XlsxCompareInfo.GreaterThan,
			XlsxConditionalOperator.LessThan => XlsxCompareInfo.LessThan,
			XlsxConditionalOperator.Equal => XlsxCompareInfo.Equal,
			XlsxConditionalOperator.NotEqual => XlsxCompareInfo.NotEqual,
			XlsxConditionalOperator.GreaterThanOrEqual => XlsxCompareInfo.GreaterThanOrEqual,
			XlsxConditionalOperator.LessThanOrEqual => XlsxCompareInfo.LessThanOrEqual,
			_ => XlsxCompareInfo.Between
		};
	}

	public static XlsxValidationTypeInfo ToValidationInfo(XlsxValidationType type)
	{
		// Every validation type not listed, including any added later, falls back to List.
		return type switch
		{
			XlsxValidationType.Whole => XlsxValidationTypeInfo.Whole,
			XlsxValidationType.Decimal => XlsxValidationTypeInfo.Decimal,
			XlsxValidationType.Date => XlsxValidationTypeInfo.Date,
			XlsxValidationType.TextLength => XlsxValidationTypeInfo.TextLength,
			_ => XlsxValidationTypeInfo.List
		};
	}

	/// <summary>
	/// Only the first three components are used, so a fourth value such as alpha is ignored. For
	/// example, (1, 0.5, 0) gives "FF" + "80" + "00" = "FF8000".
	/// </summary>
	private static string? Hex(IReadOnlyList<double>? rgb)
	{
		if (rgb is null || rgb.Count < 3)
		{
			return null;
		}

		return HexKomponente(rgb[0]) + HexKomponente(rgb[1]) + HexKomponente(rgb[2]);
	}

	internal static string HexKomponente(double wert)
	{
		// NaN and infinities become 0, and other values are clamped to 0..1 before scaling.
		// Math.Round uses round-half-to-even here, so 0.5 * 255 = 127.5 rounds to 128 ("80").
		// Inputs of 1.2 and -0.3 give "FF" and "00".
		int roh = (int)Math.Round(Math.Clamp(double.IsFinite(wert) ? wert : 0, 0, 1) * 255);
		return roh.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
	}
}
